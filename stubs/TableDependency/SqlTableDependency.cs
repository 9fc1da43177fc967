// Stand-in for the TableDependency library (SqlTableDependency), which NuGet does not serve: only
// what CashPOSMQManager calls. It works through System.Data.SqlClient against the database behind
// the SQL Server stand-in (stubs/SqlServer), so its SQL is PostgreSQL's: Start adds a change table
// and a trigger that copies each changed row into it, a thread reads and empties that table, and
// Stop removes both.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Reflection;
using System.Threading;
using TableDependency.SqlClient.Base.Enums;
using TableDependency.SqlClient.Base.EventArgs;

namespace TableDependency.SqlClient.Base.Enums
{
    public enum ChangeType
    {
        None,
        Delete,
        Insert,
        Update
    }
}

namespace TableDependency.SqlClient.Base.EventArgs
{
    public class RecordChangedEventArgs<T> : System.EventArgs where T : class, new()
    {
        public RecordChangedEventArgs(T entity, ChangeType changeType)
        {
            Entity = entity;
            ChangeType = changeType;
        }

        public T Entity { get; }

        public ChangeType ChangeType { get; }
    }
}

namespace TableDependency.SqlClient
{
    /// <summary>
    /// Raises OnChanged once for each committed insert, update and delete on the table named
    /// typeof(T).Name, in order, with the row (the old row for a delete) mapped to T by column name.
    /// </summary>
    public class SqlTableDependency<T> where T : class, new()
    {
        readonly string _connectionString;
        readonly string _tableName = typeof(T).Name;

        // Change table, trigger function and trigger of the running watch share this name.
        string _name;
        Thread _watcher;
        ManualResetEvent _stopping;

        public event EventHandler<RecordChangedEventArgs<T>> OnChanged;

        public SqlTableDependency(string connectionString)
        {
            _connectionString = connectionString;
            Execute("SELECT * FROM " + _tableName + " WHERE 1 = 0");
        }

        /// <summary>
        /// This stand-in polls its change table, so it has no use for the two timeouts.
        /// </summary>
        public void Start(int timeOut, int watchDogTimeOut)
        {
            _name = "td_" + Guid.NewGuid().ToString("N");
            Execute("CREATE TABLE " + _name + " (td_change text, LIKE " + _tableName + ", td_id bigserial)");
            Execute("CREATE FUNCTION " + _name + "() RETURNS trigger AS $$ BEGIN " +
                    "IF TG_OP = 'DELETE' THEN INSERT INTO " + _name + " SELECT TG_OP, OLD.*; " +
                    "ELSE INSERT INTO " + _name + " SELECT TG_OP, NEW.*; END IF; RETURN NULL; END $$ LANGUAGE plpgsql");
            Execute("CREATE TRIGGER " + _name + " AFTER INSERT OR UPDATE OR DELETE ON " + _tableName +
                    " FOR EACH ROW EXECUTE FUNCTION " + _name + "()");
            _stopping = new ManualResetEvent(false);
            _watcher = new Thread(Watch) { IsBackground = true };
            _watcher.Start();
        }

        public void Stop()
        {
            if (_watcher == null)
                return;
            // Without the trigger no change is added; the watcher then hands on what is left.
            Execute("DROP FUNCTION " + _name + "() CASCADE");
            _stopping.Set();
            _watcher.Join();
            _watcher = null;
            Execute("DROP TABLE " + _name);
        }

        void Watch()
        {
            bool last;
            do
            {
                last = _stopping.WaitOne(200);
                foreach (var change in ReadChanges())
                {
                    try
                    {
                        OnChanged?.Invoke(this, change);
                    }
                    catch (Exception)
                    {
                        // A failing handler must not end the process or the watch.
                    }
                }
            } while (!last);
        }

        List<RecordChangedEventArgs<T>> ReadChanges()
        {
            var changes = new List<RecordChangedEventArgs<T>>();
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand("WITH changes AS (DELETE FROM " + _name + " RETURNING *) SELECT * FROM changes ORDER BY td_id", connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var entity = new T();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            PropertyInfo property = typeof(T).GetProperty(reader.GetName(i), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                            if (property == null || reader.IsDBNull(i))
                                continue;
                            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                            property.SetValue(entity, Convert.ChangeType(reader.GetValue(i), type, CultureInfo.InvariantCulture));
                        }
                        var changeType = (ChangeType)Enum.Parse(typeof(ChangeType), reader.GetString(0), true);
                        changes.Add(new RecordChangedEventArgs<T>(entity, changeType));
                    }
                }
            }
            return changes;
        }

        void Execute(string sql)
        {
            using (var connection = new SqlConnection(_connectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }
    }
}
