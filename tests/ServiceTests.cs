// The service's jobs, through the service as Program creates it. They need the hosts that run.sh
// starts: PostgreSQL with the schema, RabbitMQ with myExchange, and the SQL Server stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Npgsql;
using RabbitMQ.Client;
using TableDependency.SqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CashPOSMQManager
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the constructor and Dispose run around every
    /// test, and the assembly attribute makes the tests run one at a time, since they share the
    /// database tables, Debuglog.txt and the event log.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        const string InsertPurchaseOrder = "INSERT INTO Purchase_Order (Purchase_Order_ID, Supplier_ID, Create_Date, Initiator_ID, Purchase_Order_Status_ID, Purchase_Order_Type_ID, Server_Uploaded) VALUES ($1, $2, $3, $4, $5, $6, $7)";
        const string InsertStockReceipt = "INSERT INTO Stock_Receipt (Stock_Receipt_ID, Created, System_User_ID, is_Consignment, Store_ID, Stock_Receipt_Status_ID, Supplier_ID) VALUES ($1, $2, $3, $4, $5, $6, $7)";
        /// <summary>
        /// Values are in the column order of InsertPurchaseOrder, so row[0] is the ID that
        /// AssertEachChangePublished expects in the insert message.
        /// </summary>
        static readonly object[] PurchaseOrder = { 11L, 2L, new DateTime(2026, 12, 13), 3L, 1, 1, true };
        /// <summary>
        /// Values are in the column order of InsertStockReceipt, with the receipt's ID first.
        /// </summary>
        static readonly object[] StockReceipt = { 21L, new DateTime(2026, 12, 13), 3L, false, 7L, 1, 2L };
        static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Debuglog.txt");

        readonly CashPOSMQManager service = new CashPOSMQManager();
        readonly EventLog eventLog = new EventLog("CashPOSMQManagerEventLog");
        readonly IConnection broker = new ConnectionFactory() { HostName = "localhost" }.CreateConnection();
        readonly IModel channel;
        /// <summary>
        /// A server-named queue bound to myExchange with routing key myMessage, so each test
        /// receives only what is published while it runs.
        /// </summary>
        readonly string queue;
        /// <summary>
        /// Messages taken from the queue that no NextMessage call has matched yet, kept so a later
        /// call with another prefix can still find them.
        /// </summary>
        readonly List<string> received = new List<string>();
        /// <summary>
        /// Where NewLog and NewEvents start reading; the constructor sets both past what earlier
        /// tests wrote.
        /// </summary>
        long logRead;
        int eventsRead;

        public ServiceTests()
        {
            channel = broker.CreateModel();
            queue = channel.QueueDeclare().QueueName;
            channel.QueueBind(queue, "myExchange", "myMessage");
            // With no log file yet, reading starts at its beginning.
            logRead = File.Exists(LogPath) ? new FileInfo(LogPath).Length : 0;
            eventsRead = eventLog.Entries.Count;
        }

        public void Dispose()
        {
            broker.Dispose();
        }

        [Fact]
        public void OnStart_LogsTheStoreIdAndStarts()
        {
            // Three cases: a numeric Main_Store_ID, one that is not a number, and no row at all.
            Sql("DELETE FROM system_default");
            Sql("INSERT INTO system_default (Default_Name, Default_Value) VALUES ($1, $2)", "Main_Store_ID", "7");
            Run("OnStart");
            string log = NewLog();
            Assert.Contains("Store ID is 7", log);
            Assert.Contains("CashPOS MQ Manager Started", log);
            Assert.Contains("CashPOS MQ Manager Started", NewEvents());
            Run("OnStop");

            // "seven" is not a number, so the service logs Store ID 0 and writes an error event.
            Sql("UPDATE system_default SET Default_Value = $1", "seven");
            Run("OnStart");
            Assert.Contains("Store ID is 0", NewLog());
            Assert.Contains(NewEvents(), e => e.StartsWith("Error while attempting to retrieve Store ID. "));
            Run("OnStop");

            // With the row gone the ID is again 0, but no error event is expected.
            Sql("DELETE FROM system_default");
            Run("OnStart");
            Assert.Contains("Store ID is 0", NewLog());
            Assert.DoesNotContain(NewEvents(), e => e.StartsWith("Error"));
            Run("OnStop");
        }

        [Fact]
        public void OnStart_PublishesEachPurchaseOrderChange()
        {
            Run("OnStart");
            AssertEachChangePublished("Purchase_Order", InsertPurchaseOrder, PurchaseOrder, "Purchase_Order - ");
            Run("OnStop");
        }

        [Fact]
        public void OnStart_PublishesEachStockReceiptChange()
        {
            Run("OnStart");
            AssertEachChangePublished("Stock_Receipt", InsertStockReceipt, StockReceipt, "Stock_Receipt - ");
            Run("OnStop");
        }

        [Fact]
        public void OnStop_StopsBothListeners()
        {
            Run("OnStart");
            Run("OnStop");
            Assert.Contains("CashPOS MQ Manager Stopped", NewLog());
            Assert.Contains("CashPOS MQ Manager Stopped", NewEvents());

            Sql(InsertPurchaseOrder, PurchaseOrder);
            Sql(InsertStockReceipt, StockReceipt);
            // Two seconds give both inserts time to publish; the second check then takes only what
            // has already arrived, since a wait of 0 seconds makes one pass over the queue.
            Assert.Null(NextMessage("Purchase_Order - ", 2));
            Assert.Null(NextMessage("Stock_Receipt - ", 0));
            // Removes the rows so later tests start from empty tables; with the listeners stopped
            // this publishes nothing.
            Sql("DELETE FROM Purchase_Order");
            Sql("DELETE FROM Stock_Receipt");
        }

        [Fact]
        public void StartListening_CountsAssessmentTypeChangesUntilStopListening()
        {
            service.StartListening();
            Sql("INSERT INTO AssessmentType (AssessmentTypeId, Description) VALUES ($1, $2)", 5L, "Cash");
            // Count goes up with each change the listener sees: 1 after the insert, 2 after the
            // update.
            Assert.Equal("DML operation: Insert, ID: 5, nName: Cash, Count: 1", NextMessage("DML operation: "));
            Sql("UPDATE AssessmentType SET Description = $1", "Card");
            Assert.Equal("DML operation: Update, ID: 5, nName: Card, Count: 2", NextMessage("DML operation: "));
            Assert.Contains("DML operation: Update, ID: 5, nName: Card, Count: 2", NewLog());

            service.StopListening();
            Sql("DELETE FROM AssessmentType");
            // The delete comes after StopListening, so no message may arrive within two seconds.
            Assert.Null(NextMessage("DML operation: ", 2));
        }

        [Fact]
        public void StartListening_PurchaseOrder_PublishesBesideTheServiceListenerUntilStopped()
        {
            Run("OnStart");
            service.StartListening_PurchaseOrder();
            // Both the OnStart listener and the one started here publish each change, each with
            // its own prefix.
            AssertEachChangePublished("Purchase_Order", InsertPurchaseOrder, PurchaseOrder, "Purchase Order - ", "Purchase_Order - ");

            service.StopListening_PurchaseOrder();
            Sql(InsertPurchaseOrder, PurchaseOrder);
            // After StopListening_PurchaseOrder only the OnStart listener still publishes.
            Assert.NotNull(NextMessage("Purchase_Order - "));
            Assert.Null(NextMessage("Purchase Order - ", 2));
            Run("OnStop");
            Sql("DELETE FROM Purchase_Order");
        }

        [Fact]
        public void StartListening_StockReceipt_PublishesEachChange()
        {
            service.StartListening_StockReceipt();
            AssertEachChangePublished("Stock_Receipt", InsertStockReceipt, StockReceipt, "Stock Receipt - ");

            // The service has no call that stops this watcher; ending it here keeps it from
            // writing beside the other tests' watchers.
            ((SqlTableDependency<Stock_Receipt>)typeof(CashPOSMQManager).GetField("depStockReceipt", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Stop();
        }

        /// <summary>
        /// Inserts a row, updates it and deletes it, and checks that each change brings one message
        /// for each prefix, filled from the row, and an entry in Debuglog.txt.
        /// </summary>
        void AssertEachChangePublished(string table, string insert, object[] row, params string[] prefixes)
        {
            Sql(insert, row);
            AssertPublished("Insert", table + "_ID: " + row[0], prefixes);
            // The update covers every row, but the table holds only the inserted one, as each test
            // deletes its rows before ending.
            Sql("UPDATE " + table + " SET Supplier_ID = $1", 99L);
            AssertPublished("Update", "Supplier_ID: 99", prefixes);
            Sql("DELETE FROM " + table);
            // The delete message still shows Supplier_ID 99, the value the row had when it was
            // deleted.
            AssertPublished("Delete", "Supplier_ID: 99", prefixes);
        }

        void AssertPublished(string changeType, string line, string[] prefixes)
        {
            foreach (string prefix in prefixes)
            {
                string message = NextMessage(prefix);
                // Each message is the prefix, then "DML operation: " and the change type on a line
                // of its own.
                Assert.StartsWith(prefix + "DML operation: " + changeType + "\n", message);
                // Newlines on both sides make the line match a whole line in the middle of the
                // message, not a fragment of a longer one.
                Assert.Contains("\n" + line + "\n", message);
            }
            // The log is checked once for each change, not for each prefix; NewLog moves logRead
            // on, so a later check sees only later text.
            Assert.Contains("DML operation: " + changeType + "\n", NewLog());
        }

        /// <summary>
        /// Calls OnStart or OnStop, as the Service Control Manager does.
        /// </summary>
        void Run(string method)
        {
            // OnStart takes the service's string[] arguments and OnStop takes none, hence the
            // empty array for one and null for the other.
            typeof(CashPOSMQManager).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, method == "OnStart" ? new object[] { new string[0] } : null);
        }

        static void Sql(string sql, params object[] values)
        {
            using (var connection = new NpgsqlConnection("Host=localhost;Username=cashpos;Password=cashpos;Database=cashpos"))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                foreach (object value in values)
                    command.Parameters.Add(new NpgsqlParameter { Value = value });
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first message not yet taken that starts with the prefix, waiting for it up to the
        /// given seconds; null if none comes.
        /// </summary>
        string NextMessage(string prefix, int seconds = 10)
        {
            // Each pass drains the queue and then checks the deadline, so even a wait of 0 seconds
            // makes one pass; passes are 100 ms apart.
            for (DateTime until = DateTime.Now.AddSeconds(seconds); ; Thread.Sleep(100))
            {
                BasicGetResult result;
                // Auto-acknowledge removes each message from the queue as it is fetched; all of
                // them go into received.
                while ((result = channel.BasicGet(queue, true)) != null)
                    received.Add(Encoding.UTF8.GetString(result.Body.ToArray()));
                string message = received.FirstOrDefault(m => m.StartsWith(prefix));
                if (message != null || DateTime.Now > until)
                {
                    // On a timeout message is null, and removing null leaves the list unchanged.
                    received.Remove(message);
                    return message;
                }
            }
        }

        string NewLog()
        {
            // FileShare.ReadWrite lets the file be opened while the service still has it open for
            // writing.
            using (var stream = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // The seek happens before the reader has read anything, so the reader starts at
                // logRead.
                stream.Seek(logRead, SeekOrigin.Begin);
                string text = reader.ReadToEnd();
                logRead = stream.Length;
                return text;
            }
        }

        List<string> NewEvents()
        {
            // Entries counted by the constructor or earlier calls are skipped, so only new
            // messages come back.
            List<string> messages = eventLog.Entries.Cast<EventLogEntry>().Skip(eventsRead).Select(e => e.Message).ToList();
            eventsRead += messages.Count;
            return messages;
        }
    }
}
