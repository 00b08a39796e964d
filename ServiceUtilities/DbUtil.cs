/*
 * Each call opens its own connection from the Metrics connection string, builds a command with the
 * given text, type and timeout, runs it, and disposes command and then connection when the using
 * blocks end. GetFromDb returns the first column of the first row converted to T, while
 * ExecuteScript discards any results. No connection or transaction outlives a call, so two calls
 * never share state.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace ServiceUtilities
{
    /// <summary>
    /// Runs SQL on the Metrics connection string, through the ADO.NET provider that its providerName names.
    /// </summary>
    public static class DbUtil
    {
        private const string connectionStringName = "Metrics";

        public static T GetFromDb<T>(string sql, CommandType commandType, int timeout)
        {
            using (var connection = Open())
            using (var command = CreateCommand(connection, sql, commandType, timeout))
            {
                // ExecuteScalar gives null when no row comes back, and Convert.ChangeType cannot
                // turn null into a value type such as int or long, so that case throws.
                return (T)Convert.ChangeType(command.ExecuteScalar(), typeof(T));
            }
        }

        public static void ExecuteScript(string sql, CommandType commandType, int timeout)
        {
            using (var connection = Open())
            using (var command = CreateCommand(connection, sql, commandType, timeout))
            {
                command.ExecuteNonQuery();
            }
        }

        private static DbConnection Open()
        {
            // An absent Metrics entry makes this null, and reading ProviderName on the next line
            // then throws.
            var settings = ConfigurationManager.ConnectionStrings[connectionStringName];
            var connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            connection.ConnectionString = settings.ConnectionString;
            connection.Open();
            return connection;
        }

        private static DbCommand CreateCommand(DbConnection connection, string sql, CommandType commandType, int timeout)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandType = commandType;
            // CommandTimeout counts seconds, not milliseconds.
            command.CommandTimeout = timeout;
            return command;
        }
    }
}
