// Stand-in for SQL Server: a command that runs T-SQL on SQLite, answering @@IDENTITY with SQLite's last inserted row id.
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class StandInCommand : DbCommand
    {
        private readonly StandInConnection connection;
        private readonly SqliteCommand sqlite;

        public StandInCommand(StandInConnection connection, SqliteCommand sqlite)
        {
            this.connection = connection;
            this.sqlite = sqlite;
        }

        public override string CommandText { get { return this.sqlite.CommandText; } set { this.sqlite.CommandText = value.Replace("@@IDENTITY", "last_insert_rowid()"); } }

        public override int CommandTimeout { get { return this.sqlite.CommandTimeout; } set { this.sqlite.CommandTimeout = value; } }

        public override CommandType CommandType { get { return this.sqlite.CommandType; } set { this.sqlite.CommandType = value; } }

        public override UpdateRowSource UpdatedRowSource { get { return this.sqlite.UpdatedRowSource; } set { this.sqlite.UpdatedRowSource = value; } }

        /// <summary>
        /// Always false here, and assignments are ignored, unlike SqlCommand, whose
        /// DesignTimeVisible can be set.
        /// </summary>
        public override bool DesignTimeVisible { get { return false; } set { } }

        /// <summary>
        /// Assigning a connection throws here, unlike SqlCommand, whose Connection can be changed
        /// after the command is created.
        /// </summary>
        protected override DbConnection DbConnection { get { return this.connection; } set { throw new NotSupportedException(); } }

        protected override DbParameterCollection DbParameterCollection { get { return this.sqlite.Parameters; } }

        protected override DbTransaction DbTransaction { get { return this.sqlite.Transaction; } set { this.sqlite.Transaction = (SqliteTransaction)value; } }

        public override int ExecuteNonQuery()
        {
            return this.sqlite.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return this.sqlite.ExecuteScalar();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return this.sqlite.ExecuteReader(behavior);
        }

        protected override DbParameter CreateDbParameter()
        {
            return this.sqlite.CreateParameter();
        }

        public override void Cancel()
        {
            this.sqlite.Cancel();
        }

        public override void Prepare()
        {
            this.sqlite.Prepare();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.sqlite.Dispose();
            base.Dispose(disposing);
        }
    }
}
