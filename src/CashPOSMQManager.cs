/*
 * Runs as a Windows service that watches SQL Server tables for inserted, updated and deleted rows
 * and forwards each change as UTF-8 text to a RabbitMQ broker on localhost, also appending it to a
 * debug file. The constructor prepares the event log and two generic listeners, for purchase
 * orders and stock receipts. OnStart reads the main store ID from the database and then starts
 * those listeners, and OnStop stops them. The StartListening methods wire up their own table
 * dependencies, with handlers that do the same formatting and publishing inline. The three entity
 * classes give the row shapes that changes are mapped onto.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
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
    public partial class CashPOSMQManager : ServiceBase
    {
       
        /// <summary>
        /// These dependencies are assigned only by the StartListening methods and stay null until
        /// then, so each matching Stop method needs its Start method to have run first.
        /// </summary>
        SqlTableDependency<AssessmentType> depAssessmentType;
        SqlTableDependency<Purchase_Order> depPurchaseOrder;
        SqlTableDependency<Stock_Receipt> depStockReceipt;

        /// <summary>
        /// Built in the constructor and started and stopped by OnStart and OnStop.
        /// </summary>
        MyListener<Purchase_Order> depP;
        MyListener<Stock_Receipt> depR;

        /// <summary>
        /// Counts AssessmentType change events handled by this service object; the running total is
        /// appended to each such message.
        /// </summary>
        long cnt = 0;
        /// <summary>
        /// Connection string from application settings, shared by every dependency and by the store
        /// ID query.
        /// </summary>
        string _con = Properties.Settings.Default.ConnectionString;

        /// <summary>
        /// Set in OnStart; holds 0 when the lookup fails or finds no row.
        /// </summary>
        long _StoreID;

        public CashPOSMQManager()
        {
            InitializeComponent();

            eventLog = new System.Diagnostics.EventLog();

            depP = new MyListener<Purchase_Order>();
            depR = new MyListener<Stock_Receipt>();

            // Registers the event source on first run; creating a source needs administrative
            // rights, so that first start must run with them.
            if (!System.Diagnostics.EventLog.SourceExists("CashPOSMQManagerEventSource"))
            {
                System.Diagnostics.EventLog.CreateEventSource("CashPOSMQManagerEventSource", "CashPOSMQManagerEventLog");
            }
            // Source and log name are set before any WriteEntry call, so entries land in the
            // custom log.
            eventLog.Source = "CashPOSMQManagerEventSource";
            eventLog.Log = "CashPOSMQManagerEventLog";

        }

        public void StartListening()
        {
            // The library reports each insert, update or delete on the mapped table and raises
            // OnChanged with the row values as an AssessmentType.
            depAssessmentType = new SqlTableDependency<AssessmentType>(_con);
            depAssessmentType.OnChanged += (object sender, RecordChangedEventArgs<AssessmentType> e) =>
            {

                // mq            
                AssessmentType at = e.Entity;

                cnt += 1;

                // The same text goes to the debug file and, below, to the broker.
                DebugLog("DML operation: " + e.ChangeType + ", ID: " + at.AssessmentTypeId + ", nName: " + at.Description + ", Count: " + cnt, "Debuglog.txt");            
                // A new broker connection and channel are opened for each change and disposed
                // right after the single publish.
                var factory = new ConnectionFactory() { HostName = "localhost" };
                using (var connection = factory.CreateConnection())
                using (var channel = connection.CreateModel())
                {
                    string message = "DML operation: " + e.ChangeType +  ", ID: " + at.AssessmentTypeId + ", nName: " + at.Description + ", Count: " + cnt;
                    var body = Encoding.UTF8.GetBytes(message);

                    // Publishes with a fixed routing key and no message properties; the exchange
                    // is not declared here, so it must already exist on the broker.
                    channel.BasicPublish(exchange: "myExchange",
                                         routingKey: "myMessage",
                                         basicProperties: null,
                                         body: body);
                }
            };

            // Starts notification with 120 and 180 as the timeout and watchdog timeout values.
            depAssessmentType.Start(120, 180);
        }

        public void StartListening_StockReceipt()
        {
            depStockReceipt = new SqlTableDependency<Stock_Receipt>(_con);
            depStockReceipt.OnChanged += (object sender, RecordChangedEventArgs<Stock_Receipt> e) =>
            {

                // mq            
                Stock_Receipt receipt = e.Entity;
                StringBuilder sb = new StringBuilder();
                // Each public property becomes an entry: the leading newline plus AppendLine
                // leaves a blank line between entries, so a Stock_Receipt_ID of 7 gives a newline,
                // then "Stock_Receipt_ID: 7", then a newline; null values print as empty text.
                foreach (PropertyInfo pi in typeof(Stock_Receipt).GetProperties())
                {
                    sb.AppendLine(  String.Format("\n{0}: {1}", pi.Name, pi.GetValue(receipt))  );
                }

                DebugLog("DML operation: " + e.ChangeType +"\n" + sb.ToString(), "Debuglog.txt");
                var factory = new ConnectionFactory() { HostName = "localhost" };
                using (var connection = factory.CreateConnection())
                using (var channel = connection.CreateModel())
                {
                    // The published message is the debug text with a table label in front.
                    string message = "Stock Receipt - DML operation: " + e.ChangeType + "\n" + sb.ToString();
                    var body = Encoding.UTF8.GetBytes(message);

                    channel.BasicPublish(exchange: "myExchange",
                                         routingKey: "myMessage",
                                         basicProperties: null,
                                         body: body);
                }
            };

            depStockReceipt.Start(120, 180);
        }

        public void StartListening_PurchaseOrder()
        {
            // Same pattern as StartListening_StockReceipt, applied to the Purchase_Order row
            // shape.
            depPurchaseOrder = new SqlTableDependency<Purchase_Order>(_con);
            depPurchaseOrder.OnChanged += (object sender, RecordChangedEventArgs<Purchase_Order> e) =>
            {
                
                // mq            
                Purchase_Order pur = e.Entity;
                StringBuilder sb = new StringBuilder();
                foreach (PropertyInfo pi in typeof(Purchase_Order).GetProperties())
                {
                    sb.AppendLine(  String.Format("\n{0}: {1}", pi.Name, pi.GetValue(pur))  );
                }

                DebugLog("DML operation: " + e.ChangeType +"\n" + sb.ToString(), "Debuglog.txt");
                var factory = new ConnectionFactory() { HostName = "localhost" };
                using (var connection = factory.CreateConnection())
                using (var channel = connection.CreateModel())
                {
                    string message = "Purchase Order - DML operation: " + e.ChangeType + "\n" + sb.ToString();
                    var body = Encoding.UTF8.GetBytes(message);

                    channel.BasicPublish(exchange: "myExchange",
                                         routingKey: "myMessage",
                                         basicProperties: null,
                                         body: body);
                }
            };

            depPurchaseOrder.Start(120, 180);
        }

        public void StopListening_PurchaseOrder()
        {
            // depPurchaseOrder is assigned only in StartListening_PurchaseOrder, so calling this
            // before it throws.
            depPurchaseOrder.Stop();
        }
        
        public void StopListening()
        {
            // Needs StartListening to have run, since depAssessmentType is assigned only there.
            depAssessmentType.Stop();
        }

        protected override void OnStart(string[] args)
        {
            // The store ID is read before the listeners start, so the logged value reflects the
            // database at startup.
            _StoreID = GetStoreID();

            DebugLog("Store ID is "+_StoreID, "Debuglog.txt");

            depP.Start();
            depR.Start();

            eventLog.WriteEntry("CashPOS MQ Manager Started");
            DebugLog("CashPOS MQ Manager Started", "Debuglog.txt");
        }

        protected override void OnStop()
        {
            // Listeners are stopped before the stop is recorded, so no change messages follow the
            // stop entry.
            depP.Stop();
            depR.Stop();

            eventLog.WriteEntry("CashPOS MQ Manager Stopped");
            DebugLog("CashPOS MQ Manager Stopped", "Debuglog.txt");
        }

        /// <summary>
        /// Appends one entry to the named file in the service's base directory: a line break, a
        /// timestamp in day/month/year 24-hour form, then "  : " and the text, then a dashed
        /// separator line.
        /// </summary>
        public void DebugLog(String p, String filename)
        {
            // Any error opening or writing the file is swallowed, so logging can never interrupt
            // startup, shutdown or change handling.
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

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, or null when no row matches,
        /// which Convert.ToInt64 turns into 0; a database null, non-numeric text or a connection
        /// failure throws instead, is written to the event log, and also leaves 0.
        /// </summary>
        private long GetStoreID()
        {
            long _value = 0;

            string _query = "select Default_Value from [system_default] where Default_Name = 'Main_Store_ID'";
            using (SqlConnection conn = new SqlConnection(_con))
            {
                SqlCommand command = new SqlCommand(_query, conn);

                try
                {
                    conn.Open();
                    _value = Convert.ToInt64(command.ExecuteScalar());

                }
                catch (Exception ex)
                {
                    // Update the eventviewer with error here;
                    eventLog.WriteEntry("Error while attempting to retrieve Store ID. Error Message: " + ex.Message);
                }
                
                // Returning inside the using block still disposes the connection after the value
                // is read.
                return _value;
            }
        }

    }

    /// <summary>
    /// Row shape for the AssessmentType handler; its two properties carry the values of each
    /// changed row.
    /// </summary>
    public class AssessmentType
    {
        public long AssessmentTypeId { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Row shape for purchase order changes; nullable properties let null column values map without
    /// failing.
    /// </summary>
    public class Purchase_Order
    {
        public Int64 Purchase_Order_ID { get; set; }
        public Int64 Supplier_ID { get; set; }
        public DateTime Create_Date { get; set; }
        public DateTime? Authorized_Date { get; set; }
        public Int64 Initiator_ID { get; set; }
        public Int64? Authorizer_ID { get; set; }
        public string Supplier_Contact { get; set; }
        public string Terms { get; set; }
        public int? Payment_Method_ID { get; set; }
        public string Special_Instructions { get; set; }
        public DateTime? Sent_To_Supplier { get; set; }
        public int Purchase_Order_Status_ID { get; set; }
        public string Supplier_Reference { get; set; }
        public bool? Is_Consignement { get; set; }
        public int Purchase_Order_Type_ID { get; set; }
        public decimal? Vat_Percentage { get; set; }
        public decimal? Consignment_Percentage { get; set; }
        public int? Consignment_Type_ID { get; set; }
        public Int64? Store_ID { get; set; }
        public string Purchase_Order_No { get; set; }
        public bool Server_Uploaded { get; set; }
        public decimal? Keyline_Availability { get; set; }
        public decimal? Keyline_Availability_PostOrder { get; set; }
        public decimal? Keyline_Availability_Projected { get; set; }
        public decimal? General_Availability { get; set; }
        public decimal? General_Availability_PostOrder { get; set; }
        public decimal? General_Availability_Projected { get; set; }
        public decimal? Promo_Availability { get; set; }
        public decimal? Promo_Availability_PostOrder { get; set; }
        public decimal? Promo_Availability_Projected { get; set; }
        public Int64? Promotion_ID { get; set; }
    }

    /// <summary>
    /// Row shape for stock receipt changes; nullable properties let null column values map without
    /// failing.
    /// </summary>
    public class Stock_Receipt
    {
        public Int64 Stock_Receipt_ID { get; set; }
        public DateTime Created { get; set; }
        public Int64 System_User_ID { get; set; }
        public Int64? Purchase_Order_ID { get; set; }
        public DateTime? Back_Order_Date { get; set; }
        public string Invoice_Number { get; set; }
        public string Comments { get; set; }
        public int? Payment_Method_ID { get; set; }
        public bool is_Consignment { get; set; }
        public Int64? Authoriser_ID { get; set; }
        public Int64 Store_ID { get; set; }
        public int Stock_Receipt_Status_ID { get; set; }
        public Int64 Supplier_ID { get; set; }
        public decimal? Consignment_Percentage { get; set; }
        public decimal? Supplier_Disc { get; set; }
        public DateTime? Authorised_Date { get; set; }
        public bool? is_IBT_Transfer { get; set; }
        public Int64? Online_IBT_ID { get; set; }
        public bool? is_Online_Invoice { get; set; }
        public string CCW_Last_Status { get; set; }
        public Int64? Online_Invoice_ID { get; set; }
        public decimal? Keyline_Availability { get; set; }
        public decimal? General_Availability { get; set; }
        public decimal? Promo_Availability { get; set; }
    }
}
