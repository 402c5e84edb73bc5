// Stand-in for Mono.Data.Sqlite (Mono's ADO.NET provider for SQLite, as shipped with Unity).
// Every call is handed on to Microsoft.Data.Sqlite. Differences from Microsoft's provider that Mono
// code relies on are smoothed here:
// - Mono connection strings (`URI=file:path`, `Data Source=path;Version=3`, `Timeout=`/`Default Timeout=`,
//   `Read Only=`, `FailIfMissing=`) are turned into Microsoft's form (see SqliteConnection.ToMicrosoft);
// - a command created on a connection with an open transaction takes part in it without setting
//   `Transaction` (Microsoft's provider would throw);
// - SQLite errors surface as Mono.Data.Sqlite.SqliteException (a subclass of Microsoft's).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MS = Microsoft.Data.Sqlite;

namespace Mono.Data.Sqlite
{
    public class SqliteException : MS.SqliteException
    {
        internal SqliteException(MS.SqliteException inner) : base(inner.Message, inner.SqliteErrorCode, inner.SqliteExtendedErrorCode) { }

        internal static T Wrap<T>(Func<T> f)
        {
            try { return f(); }
            catch (MS.SqliteException e) when (!(e is SqliteException)) { throw new SqliteException(e); }
        }

        internal static async Task<T> WrapAsync<T>(Func<Task<T>> f)
        {
            try { return await f().ConfigureAwait(false); }
            catch (MS.SqliteException e) when (!(e is SqliteException)) { throw new SqliteException(e); }
        }
    }

    public class SqliteConnection : MS.SqliteConnection
    {
        internal SqliteTransaction Current;

        public SqliteConnection() { }
        public SqliteConnection(string connectionString) : base(connectionString) { }

        // Takes Mono's form; keeps Microsoft's form (read it back to see the translation).
        public override string ConnectionString
        {
            get { return base.ConnectionString; }
            set { base.ConnectionString = ToMicrosoft(value); }
        }

        // Mono's keys -> Microsoft.Data.Sqlite's keys. Unknown keys (Version, Pooling handled, ...) are dropped.
        public static string ToMicrosoft(string mono)
        {
            if (string.IsNullOrEmpty(mono)) return mono;
            var b = new MS.SqliteConnectionStringBuilder();
            bool readOnly = false, failIfMissing = false;
            foreach (var part in mono.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string key = part.Substring(0, eq).Trim().ToLowerInvariant().Replace(" ", "");
                string val = part.Substring(eq + 1).Trim();
                // Keys outside these cases are dropped, including ones such as Synchronous that
                // Mono's provider applies when it opens the database.
                switch (key)
                {
                    case "uri":
                        if (val.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) val = val.Substring(7);
                        else if (val.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) val = val.Substring(5);
                        b.DataSource = Uri.UnescapeDataString(val);
                        break;
                    case "datasource":
                    case "filename":
                        b.DataSource = val;
                        break;
                    case "timeout":
                    case "defaulttimeout":
                    case "busytimeout":
                        if (int.TryParse(val, out int t)) b.DefaultTimeout = t;
                        break;
                    case "readonly":
                        readOnly = IsTrue(val);
                        break;
                    case "failifmissing":
                        failIfMissing = IsTrue(val);
                        break;
                    case "pooling":
                        b.Pooling = IsTrue(val);
                        break;
                    case "foreignkeys":
                        b.ForeignKeys = IsTrue(val);
                        break;
                }
            }
            b.Mode = readOnly ? MS.SqliteOpenMode.ReadOnly : failIfMissing ? MS.SqliteOpenMode.ReadWrite : MS.SqliteOpenMode.ReadWriteCreate;
            return b.ToString();
        }

        static bool IsTrue(string v) { return v.Equals("true", StringComparison.OrdinalIgnoreCase) || v == "1" || v.Equals("yes", StringComparison.OrdinalIgnoreCase); }

        public override void Open()
        {
            SqliteException.Wrap(() => { base.Open(); return 0; });
        }

        public new SqliteCommand CreateCommand()
        {
            return new SqliteCommand { Connection = this };
        }

        protected override DbCommand CreateDbCommand() { return CreateCommand(); }

        public new SqliteTransaction BeginTransaction() { return BeginTransaction(IsolationLevel.Unspecified); }

        public new SqliteTransaction BeginTransaction(IsolationLevel level)
        {
            var inner = SqliteException.Wrap(() => base.BeginTransaction(level));
            return Current = new SqliteTransaction(this, inner);
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel level) { return BeginTransaction(level); }

        internal MS.SqliteTransaction LiveTransaction
        {
            get { return Current != null && Current.Inner.Connection != null ? Current.Inner : null; }
        }
    }

    public class SqliteTransaction : DbTransaction
    {
        internal readonly MS.SqliteTransaction Inner;
        readonly SqliteConnection _connection;

        internal SqliteTransaction(SqliteConnection connection, MS.SqliteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        public new SqliteConnection Connection { get { return Inner.Connection != null ? _connection : null; } }
        protected override DbConnection DbConnection { get { return Connection; } }
        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        public override void Commit() { SqliteException.Wrap(() => { Inner.Commit(); return 0; }); }
        /// <summary>
        /// Unlike Commit, Rollback is not passed through SqliteException.Wrap, so an error here
        /// surfaces as Microsoft's SqliteException, not as the Mono type that Mono's provider
        /// throws.
        /// </summary>
        public override void Rollback() { Inner.Rollback(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class SqliteCommand : MS.SqliteCommand
    {
        readonly SqliteParameterCollection _parameters;

        public SqliteCommand() { _parameters = new SqliteParameterCollection(base.Parameters); }

        public new SqliteConnection Connection
        {
            get { return base.Connection as SqliteConnection; }
            set { base.Connection = value; if (value != null) CommandTimeout = value.DefaultTimeout; }
        }

        protected override DbConnection DbConnection
        {
            get { return base.Connection; }
            set { base.Connection = (MS.SqliteConnection)value; }
        }

        SqliteTransaction _transaction;

        public new SqliteTransaction Transaction
        {
            get { return _transaction; }
            set { _transaction = value; base.Transaction = value?.Inner; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return (DbTransaction)_transaction ?? base.Transaction; }
            set
            {
                if (value is SqliteTransaction mono) Transaction = mono;
                else { _transaction = null; base.Transaction = (MS.SqliteTransaction)value; }
            }
        }

        public new SqliteParameterCollection Parameters { get { return _parameters; } }

        public new SqliteParameter CreateParameter() { return new SqliteParameter(); }
        protected override DbParameter CreateDbParameter() { return CreateParameter(); }

        // Mono's provider lets a command without Transaction run inside the connection's open transaction.
        void Enlist()
        {
            if (base.Transaction == null && base.Connection is SqliteConnection c && c.LiveTransaction != null)
                base.Transaction = c.LiveTransaction;
            else if (base.Transaction != null && base.Transaction.Connection == null)
                base.Transaction = null; // finished transaction: run on its own, as Mono does
        }

        public override int ExecuteNonQuery() { Enlist(); return SqliteException.Wrap(() => base.ExecuteNonQuery()); }
        public override object ExecuteScalar() { Enlist(); return SqliteException.Wrap(() => base.ExecuteScalar()); }

        public new SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            Enlist();
            return new SqliteDataReader(SqliteException.Wrap(() => base.ExecuteReader(behavior)));
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return ExecuteReader(behavior); }

        public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken)
        {
            Enlist();
            return SqliteException.WrapAsync(() => base.ExecuteNonQueryAsync(cancellationToken));
        }

        public override Task<object> ExecuteScalarAsync(CancellationToken cancellationToken)
        {
            Enlist();
            return SqliteException.WrapAsync(() => base.ExecuteScalarAsync(cancellationToken));
        }

        public new Task<SqliteDataReader> ExecuteReaderAsync() { return ExecuteReaderAsync(CommandBehavior.Default, CancellationToken.None); }

        public new async Task<SqliteDataReader> ExecuteReaderAsync(CommandBehavior behavior, CancellationToken ct)
        {
            Enlist();
            return new SqliteDataReader(await SqliteException.WrapAsync(() => base.ExecuteReaderAsync(behavior, ct)).ConfigureAwait(false));
        }

        protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken ct)
        {
            return await ExecuteReaderAsync(behavior, ct).ConfigureAwait(false);
        }
    }

    public class SqliteParameter : MS.SqliteParameter
    {
        public SqliteParameter() { }
        public SqliteParameter(string name, object value) : base(name, value) { }
    }

    // Mono's parameter collection shape over Microsoft's collection.
    public class SqliteParameterCollection : IEnumerable<MS.SqliteParameter>
    {
        readonly MS.SqliteParameterCollection _inner;
        internal SqliteParameterCollection(MS.SqliteParameterCollection inner) { _inner = inner; }
        /// <summary>
        /// Only Add, AddWithValue and enumeration exist here; Mono's collection is a
        /// DbParameterCollection that also offers Count, Clear, Remove and indexers.
        /// </summary>
        public SqliteParameter Add(SqliteParameter parameter) { _inner.Add(parameter); return parameter; }
        public SqliteParameter AddWithValue(string name, object value) { return Add(new SqliteParameter(name, value ?? DBNull.Value)); }

        public IEnumerator<MS.SqliteParameter> GetEnumerator()
        {
            for (int i = 0; i < _inner.Count; i++) yield return _inner[i];
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class SqliteDataReader : DbDataReader
    {
        readonly MS.SqliteDataReader _r;
        internal SqliteDataReader(MS.SqliteDataReader inner) { _r = inner; }

        public override int Depth { get { return _r.Depth; } }
        public override int FieldCount { get { return _r.FieldCount; } }
        public override bool HasRows { get { return _r.HasRows; } }
        public override bool IsClosed { get { return _r.IsClosed; } }
        public override int RecordsAffected { get { return _r.RecordsAffected; } }
        public override object this[int ordinal] { get { return _r[ordinal]; } }
        public override object this[string name] { get { return _r[name]; } }
        public override bool Read() { return SqliteException.Wrap(() => _r.Read()); }
        public override bool NextResult() { return SqliteException.Wrap(() => _r.NextResult()); }
        public override void Close() { _r.Close(); }
        public override string GetName(int i) { return _r.GetName(i); }
        public override int GetOrdinal(string name) { return _r.GetOrdinal(name); }
        public override string GetDataTypeName(int i) { return _r.GetDataTypeName(i); }
        public override Type GetFieldType(int i) { return _r.GetFieldType(i); }
        public override bool IsDBNull(int i) { return _r.IsDBNull(i); }
        public override bool GetBoolean(int i) { return _r.GetBoolean(i); }
        public override byte GetByte(int i) { return _r.GetByte(i); }
        public override char GetChar(int i) { return _r.GetChar(i); }
        public override DateTime GetDateTime(int i) { return _r.GetDateTime(i); }
        public override decimal GetDecimal(int i) { return _r.GetDecimal(i); }
        public override double GetDouble(int i) { return _r.GetDouble(i); }
        public override float GetFloat(int i) { return _r.GetFloat(i); }
        public override Guid GetGuid(int i) { return _r.GetGuid(i); }
        public override short GetInt16(int i) { return _r.GetInt16(i); }
        public override int GetInt32(int i) { return _r.GetInt32(i); }
        public override long GetInt64(int i) { return _r.GetInt64(i); }
        public override string GetString(int i) { return _r.GetString(i); }
        public override long GetBytes(int i, long o, byte[] b, int bo, int n) { return _r.GetBytes(i, o, b, bo, n); }
        public override long GetChars(int i, long o, char[] b, int bo, int n) { return _r.GetChars(i, o, b, bo, n); }
        public override Stream GetStream(int i) { return _r.GetStream(i); }
        public override TextReader GetTextReader(int i) { return _r.GetTextReader(i); }
        public override T GetFieldValue<T>(int i) { return _r.GetFieldValue<T>(i); }
        public override object GetValue(int i) { return _r.GetValue(i); }
        public override int GetValues(object[] values) { return _r.GetValues(values); }
        public override DataTable GetSchemaTable() { return _r.GetSchemaTable(); }
        public override IEnumerator GetEnumerator() { return _r.GetEnumerator(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _r.Dispose();
            base.Dispose(disposing);
        }
    }
}
