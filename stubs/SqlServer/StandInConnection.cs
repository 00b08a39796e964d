// Stand-in for SQL Server: a connection that keeps dbo.Metrics in the SQLite file that the connection string names.
using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class StandInConnection : DbConnection
    {
        private const string sqlCreateMetrics = "CREATE TABLE IF NOT EXISTS dbo.Metrics(MetricId INTEGER PRIMARY KEY AUTOINCREMENT, Scenario TEXT, LocalIp TEXT, StartedOn TEXT, EndedOn TEXT, Exception TEXT)";

        private readonly SqliteConnection sqlite = new SqliteConnection("Data Source=:memory:");
        private string connectionString;

        static StandInConnection()
        {
            SqliteFunction.RegisterFunction(typeof(SysUtcDateTime));
        }

        public override string ConnectionString { get { return this.connectionString; } set { this.connectionString = value; } }

        /// <summary>
        /// Always "dbo" here, unlike SqlConnection, which reports the current database named by the
        /// connection string or the server.
        /// </summary>
        public override string Database { get { return "dbo"; } }

        public override string DataSource { get { return new SqliteConnectionStringBuilder(this.connectionString).DataSource; } }

        public override string ServerVersion { get { return this.sqlite.ServerVersion; } }

        public override ConnectionState State { get { return this.sqlite.State; } }

        public override void Open()
        {
            this.sqlite.Open();
            using (var command = this.sqlite.CreateCommand())
            {
                command.CommandText = "PRAGMA busy_timeout=30000; ATTACH DATABASE @path AS dbo";
                command.Parameters.AddWithValue("@path", this.DataSource);
                command.ExecuteNonQuery();
                command.CommandText = sqlCreateMetrics;
                command.ExecuteNonQuery();
            }
        }

        public override void Close()
        {
            this.sqlite.Close();
        }

        public override void ChangeDatabase(string databaseName)
        {
            // Throws here, unlike SqlConnection, which switches to the named database.
            throw new NotSupportedException();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return this.sqlite.BeginTransaction(isolationLevel);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new StandInCommand(this, this.sqlite.CreateCommand());
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.sqlite.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// SQL Server's SYSUTCDATETIME(): the current UTC time, as datetime2 text.
        /// </summary>
        [SqliteFunction(Name = "SYSUTCDATETIME", Arguments = 0, FuncType = FunctionType.Scalar)]
        private sealed class SysUtcDateTime : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture);
            }
        }
    }
}
