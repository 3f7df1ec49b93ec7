// Stand-in for SQL Server: a small ADO.NET provider (factory, connection, command, data adapter) that
// rewrites the T-SQL the project sends into MariaDB SQL and hands it to MySqlConnector. Registered in
// App.config under system.data/DbProviderFactories; the project's code never names these types.
using MySqlConnector;
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        public override DbConnection CreateConnection() { return new StandInConnection(); }
        public override DbCommand CreateCommand() { return new StandInCommand(); }
        public override DbParameter CreateParameter() { return new MySqlParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new StandInDataAdapter(); }
    }

    public sealed class StandInDataAdapter : DbDataAdapter { }

    public sealed class StandInConnection : DbConnection
    {
        internal readonly MySqlConnection Inner = new MySqlConnection();

        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new StandInCommand { Connection = this }; }
        protected override void Dispose(bool disposing) { if (disposing) { Inner.Dispose(); } base.Dispose(disposing); }
    }

    public sealed class StandInCommand : DbCommand
    {
        readonly MySqlCommand inner = new MySqlCommand();
        StandInConnection connection;

        public override string CommandText { get; set; }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (StandInConnection)value; inner.Connection = connection == null ? null : connection.Inner; }
        }
        protected override DbTransaction DbTransaction
        {
            get { return inner.Transaction; }
            set { inner.Transaction = (MySqlTransaction)value; }
        }

        public override void Cancel() { inner.Cancel(); }
        /// <summary>
        /// Prepare does nothing in this stub, whereas SQL Server's SqlCommand.Prepare prepares the
        /// command on the server.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }

        MySqlCommand Rewritten() { inner.CommandText = TSql.ToMariaDb(CommandText); return inner; }
        public override int ExecuteNonQuery() { return Rewritten().ExecuteNonQuery(); }
        public override object ExecuteScalar() { return Rewritten().ExecuteScalar(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return Rewritten().ExecuteReader(behavior); }
    }

    /// <summary>Rewrites the T-SQL that the project sends, and nothing more.</summary>
    public static class TSql
    {
        const RegexOptions I = RegexOptions.IgnoreCase;

        public static string ToMariaDb(string sql)
        {
            // Table hints such as (nolock) are dropped, so reads follow MariaDB's default
            // isolation, unlike SQL Server, where nolock also reads uncommitted rows.
            sql = Regex.Replace(sql, @"\s*(with\s*)?\(\s*nolock\s*\)", "", I);
            sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", I);
            sql = Regex.Replace(sql, @"\[([^\]]+)\]", "`$1`");
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "ifnull(", I);
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "now()", I);
            // last_insert_id() gives an integer here, while SQL Server's scope_identity() returns
            // numeric(38,0), a decimal.
            sql = Regex.Replace(sql, @"\bscope_identity\s*\(\s*\)", "last_insert_id()", I);
            sql = Regex.Replace(sql, @"(substring\s*\([^()]*\))\s*\+\s*(substring\s*\([^()]*\))", "concat($1,$2)", I);
            // statements that follow one another on new lines without ';'
            sql = Regex.Replace(sql, @";?[ \t]*\r?\n(?=\s*(update|insert|delete)\b)", ";\n", I);
            sql = Regex.Replace(sql, @"(^|;)(\s*)exec\s+([\w.`]+)\s*([^;]*?)\s*(?=;|$)", "$1$2call $3($4)", I);
            sql = Regex.Replace(sql, @"(^|;)(\s*)select\s+top\s+(\d+)\s+([^;]*?)\s*(?=;|$)", "$1$2select $4 limit $3", I);
            return sql;
        }
    }
}
