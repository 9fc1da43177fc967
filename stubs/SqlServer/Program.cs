// Stand-in for SQL Server, which these machines cannot have. It listens on localhost port 1433,
// answers the TDS that System.Data.SqlClient sends (pre-login, login and SQL batches; any login is
// accepted, with no encryption) and runs each batch on PostgreSQL, whose connection string is its
// argument, with bracketed names unbracketed. Result sets go back as NVARCHAR columns holding
// invariant-culture text, and PostgreSQL's errors as SQL errors.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;

namespace SqlServer
{
    /// <summary>
    /// Every PostgreSQL error goes back as error number 50000 with severity 16 and state 1, where
    /// SQL Server sends the number, severity and state of the error that occurred.
    /// </summary>
    static class Program
    {
        const byte PreLogin = 0x12, Login = 0x10, SqlBatch = 0x01;

        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, args[0])) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client, string postgres)
        {
            using (client)
            using (var database = new NpgsqlConnection(postgres))
            {
                try
                {
                    Stream stream = client.GetStream();
                    while (true)
                    {
                        // A client message may span several packets; the last has status bit 0x01.
                        var message = new MemoryStream();
                        byte[] header;
                        do
                        {
                            header = Read(stream, 8);
                            byte[] body = Read(stream, (header[2] << 8 | header[3]) - 8);
                            message.Write(body, 0, body.Length);
                        } while ((header[1] & 0x01) == 0);

                        // Other message types, such as RPC requests and attention signals, get no
                        // reply here, while SQL Server answers them.
                        if (header[0] == PreLogin)
                            Send(stream, PreLoginReply());
                        else if (header[0] == Login)
                            Send(stream, LoginReply());
                        else if (header[0] == SqlBatch)
                            Send(stream, Run(database, BatchText(message.ToArray())));
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    throw new EndOfStreamException();
            return buffer;
        }

        /// <summary>
        /// Sends a reply as tabular result packets of at most 4096 bytes.
        /// </summary>
        static void Send(Stream stream, byte[] payload)
        {
            const int most = 4096 - 8;
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(most, payload.Length - offset);
                bool last = offset + length == payload.Length;
                int total = length + 8;
                stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 }, 0, 8);
                stream.Write(payload, offset, length);
                offset += length;
            } while (offset < payload.Length);
            stream.Flush();
        }

        static byte[] PreLoginReply()
        {
            // Version, encryption (not supported), instance, thread id, MARS.
            byte[][] options = { new byte[] { 0x0F, 0x00, 0x07, 0xD0, 0x00, 0x00 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
            var payload = new MemoryStream();
            int offset = options.Length * 5 + 1;
            for (int token = 0; token < options.Length; token++)
            {
                payload.Write(new byte[] { (byte)token, (byte)(offset >> 8), (byte)offset, 0, (byte)options[token].Length }, 0, 5);
                offset += options[token].Length;
            }
            payload.WriteByte(0xFF);
            foreach (byte[] option in options)
                payload.Write(option, 0, option.Length);
            return payload.ToArray();
        }

        static byte[] LoginReply()
        {
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            byte[] program = Encoding.Unicode.GetBytes("SqlServer");
            writer.Write((byte)0xAD);
            writer.Write((ushort)(1 + 4 + 1 + program.Length + 4));
            writer.Write((byte)0x01);
            writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            writer.Write((byte)(program.Length / 2));
            writer.Write(program);
            writer.Write(new byte[] { 0x0F, 0x00, 0x00, 0x00 });
            Done(writer, 0, 0, 0);
            return reply.ToArray();
        }

        static string BatchText(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            return Encoding.Unicode.GetString(message, headers, message.Length - headers);
        }

        static byte[] Run(NpgsqlConnection database, string sql)
        {
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            try
            {
                if (database.State != System.Data.ConnectionState.Open)
                    database.Open();
                using (var command = new NpgsqlCommand(Regex.Replace(sql, @"\[(\w+)\]", "$1"), database))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                            continue;
                        writer.Write((byte)0x81);
                        writer.Write((ushort)reader.FieldCount);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            writer.Write(0);
                            writer.Write((ushort)0x0009);
                            writer.Write((byte)0xE7);
                            writer.Write((ushort)8000);
                            writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
                            WriteText(writer, reader.GetName(i), false);
                        }
                        long rows = 0;
                        while (reader.Read())
                        {
                            writer.Write((byte)0xD1);
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                if (reader.IsDBNull(i))
                                    writer.Write((ushort)0xFFFF);
                                else
                                    WriteText(writer, Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture), true);
                            }
                            rows++;
                        }
                        Done(writer, 0x0011, 0xC1, rows);
                    } while (reader.NextResult());
                    Done(writer, 0x0010, 0, Math.Max(reader.RecordsAffected, 0));
                }
            }
            catch (NpgsqlException e)
            {
                reply.SetLength(0);
                byte[] text = Encoding.Unicode.GetBytes(e.Message);
                writer.Write((byte)0xAA);
                writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
                writer.Write(50000);
                writer.Write((byte)1);
                writer.Write((byte)16);
                writer.Write((ushort)(text.Length / 2));
                writer.Write(text);
                writer.Write((byte)0);
                writer.Write((byte)0);
                writer.Write(0);
                Done(writer, 0x0002, 0, 0);
            }
            return reply.ToArray();
        }

        /// <summary>
        /// Writes text in UTF-16LE after its length: a byte count in two bytes for a value, a
        /// character count in one byte for a name.
        /// </summary>
        static void WriteText(BinaryWriter writer, string text, bool value)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(text);
            if (value)
                writer.Write((ushort)bytes.Length);
            else
                writer.Write((byte)text.Length);
            writer.Write(bytes);
        }

        static void Done(BinaryWriter writer, ushort status, ushort command, long count)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write(command);
            writer.Write(count);
        }
    }
}
