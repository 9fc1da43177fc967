/*
 * Generalises the per-table change forwarding: for any entity type T it builds a
 * SqlTableDependency, formats each reported row change as one entry per public property, appends
 * it to a debug file and publishes it to the local RabbitMQ exchange. The constructor wires the
 * handler once, and Start and Stop control when notifications flow, so one instance serves one
 * table.
 */
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Data.SqlClient;

using RabbitMQ.Client;
using RabbitMQ.Client.Events;

using TableDependency;
using TableDependency.SqlClient;
using TableDependency.SqlClient.Base.Enums;
using TableDependency.SqlClient.Base.EventArgs;

using System.Configuration.Install;



namespace CashPOSMQManager
{
    /// <summary>
    /// The class and new() constraint match what SqlTableDependency&lt;T&gt; requires of its entity
    /// type.
    /// </summary>
    class MyListener<T> where T : class, new()
    {
        SqlTableDependency<T> myDep;

        public MyListener()
        {
            myDep = new SqlTableDependency<T>(Properties.Settings.Default.ConnectionString);            
            myDep.OnChanged += (object sender, RecordChangedEventArgs<T> e) =>
            {                               
                T entity = e.Entity;
                StringBuilder sb = new StringBuilder();
                foreach (PropertyInfo pi in typeof(T).GetProperties())
                {
                    // Entries start with a newline and end with AppendLine's newline, giving a
                    // blank line between properties; null values print as empty text.
                    sb.AppendLine(String.Format("\n{0}: {1}", pi.Name, pi.GetValue(entity)));
                }

                // The type name labels the entry, so purchase order and stock receipt changes can
                // be told apart in one shared file.
                DebugLog(typeof(T).Name + " DML operation: " + e.ChangeType + "\n" + sb.ToString(), "Debuglog.txt");
                // A fresh connection and channel per event, disposed once the message is
                // published.
                var factory = new ConnectionFactory() { HostName = "localhost" };
                using (var connection = factory.CreateConnection())
                using (var channel = connection.CreateModel())
                {
                    string message = typeof(T).Name + " - DML operation: " + e.ChangeType + "\n" + sb.ToString();
                    var body = Encoding.UTF8.GetBytes(message);

                    channel.BasicPublish(exchange: "myExchange",
                                         routingKey: "myMessage",
                                         basicProperties: null,
                                         body: body);
                }
            };
        }

        public void Start()
        {
            // Stopping first means a repeated Start call restarts the dependency instead of
            // starting it on top of a running one.
            myDep.Stop();
            myDep.Start(120, 180);
        }

        public void Stop()
        {
            myDep.Stop();
        }

        /// <summary>
        /// Same entry format as the service's DebugLog; errors are swallowed so a failed write
        /// never stops the change handler.
        /// </summary>
        public void DebugLog(String p, String filename)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "\\" + filename, true))
                {
                    writer.Write("\r\n");
                    writer.Write(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));
                    writer.WriteLine("  : {0}", p);
                    writer.WriteLine("--------------------------------------------------------------");
                    writer.Flush();
                    writer.Close();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
