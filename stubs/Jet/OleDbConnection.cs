// Stand-in for the Jet OLE DB provider (System.Data.OleDb), which Mono lacks: the file named by the
// connection string's Data Source is opened as an SQLite database through Mono.Data.Sqlite.
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : DbConnection
    {
        private readonly SqliteConnection _db;

        public OleDbConnection(string connectionString)
        {
            // Throws, as OLE DB does, on a string that isn't a connection string.
            DbConnectionStringBuilder keys = new DbConnectionStringBuilder();
            keys.ConnectionString = connectionString;
            object path;
            keys.TryGetValue("Data Source", out path);
            SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder();
            sqlite.DataSource = (string)path;
            sqlite.FailIfMissing = true;
            _db = new SqliteConnection(sqlite.ToString());
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string Database { get { return _db.Database; } }
        public override string DataSource { get { return _db.DataSource; } }
        public override string ServerVersion { get { return _db.ServerVersion; } }
        public override ConnectionState State { get { return _db.State; } }
        public override void ChangeDatabase(string databaseName) { _db.ChangeDatabase(databaseName); }
        public override void Open() { _db.Open(); }
        public override void Close() { _db.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return _db.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return _db.CreateCommand(); }
    }
}
