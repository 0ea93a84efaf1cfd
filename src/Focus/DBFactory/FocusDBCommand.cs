/*
 * Runs SQL and entity reads and writes through one lazily opened DbConnection, picking the ADO.NET
 * provider from the configured DbType. Text SQL written for SQL Server passes through ToEngineSql
 * for other engines, while Update and the entity writers build parameterised statements and switch
 * @ to : on Oracle through Marker. Parameters from AddParameter stay listed until ClearPrameter,
 * and a transaction from BeginTransAction is attached to later commands until it ends or Close
 * runs. Entity SQL is built by reflection from the TableName, FieldName, NotField, KeyField and
 * OnlySelect attributes.
 */
using Dapper;
using Focus.Options;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using DbType = Focus.Options.DbType;
using System.Threading.Tasks;

namespace Focus.DBFactory
{
    /// <summary>
    /// One connection per command object, opened on first use and closed by Close(). The given
    /// SQL is SQL Server's; for other engines the few SQL Server forms it uses are rewritten
    /// before it runs.
    /// </summary>
    public class FocusDBCommand
    {
        public static string DateFormat = "yyyy-MM-dd HH:mm:ss";
        public static string DateFormat1 = "yyyy-MM-dd HH:mm:ss";

        DbSetting _setting;
        DbConnection _conn;
        /// <summary>
        /// Shared by every command this object runs: NewCommand adds all of them, and each run
        /// detaches them again afterward, so they repeat on the next run until ClearPrameter.
        /// </summary>
        List<DbParameter> _params = new List<DbParameter>();
        DbTransaction _trans;

        public FocusDBCommand() : this(DBOption.Option) { }

        public FocusDBCommand(IOptions<DbSetting> option) : this(option.Value) { }

        FocusDBCommand(DbSetting setting)
        {
            _setting = setting;
        }

        public string CommandText { get; set; }

        public CommandType CommandType { get; set; } = CommandType.Text;

        /// <summary>
        /// 表名前缀
        /// </summary>
        public string TablePre { get; set; } = "";

        public DbType DbModel { get { return _setting.DbModel; } }

        /// <summary>
        /// Set by BeginTransAction; a committed or rolled back transaction counts as none.
        /// </summary>
        public DbTransaction Transaction
        {
            get
            {
                // A DbTransaction's Connection becomes null once it is committed or rolled back,
                // which is how a finished transaction is dropped here.
                if (_trans != null && _trans.Connection == null) { _trans = null; }
                return _trans;
            }
        }

        DbProviderFactory Factory
        {
            get
            {
                // Highgo uses the PostgreSQL provider Npgsql; any value not listed here, MySql
                // included, falls to MySqlConnector.
                switch (DbModel)
                {
                    case DbType.SqlServer: return Microsoft.Data.SqlClient.SqlClientFactory.Instance;
                    case DbType.Oracle: return Oracle.ManagedDataAccess.Client.OracleClientFactory.Instance;
                    case DbType.Highgo: return Npgsql.NpgsqlFactory.Instance;
                    case DbType.DaMeng: throw new NotSupportedException("DaMeng: no provider is served for this database");
                    default: return MySqlConnector.MySqlConnectorFactory.Instance;
                }
            }
        }

        DbConnection Conn
        {
            get
            {
                // Created once per object; later reads reopen it if it was closed, so every caller
                // of Conn gets an open connection.
                if (_conn == null)
                {
                    _conn = Factory.CreateConnection();
                    _conn.ConnectionString = _setting.ConnectionString;
                }
                if (_conn.State != ConnectionState.Open) { _conn.Open(); }
                return _conn;
            }
        }

        public void Close()
        {
            if (_conn != null)
            {
                // After Close, the next use of Conn creates and opens a fresh connection.
                _conn.Dispose();
                _conn = null;
            }
            _trans = null;
        }

        public void BeginTransAction()
        {
            // Later commands pick this up through NewCommand, and the entity methods through
            // transaction ?? Transaction.
            _trans = Conn.BeginTransaction();
        }

        public void ClearPrameter()
        {
            _params.Clear();
        }

        public void AddParameter(string name, object value)
        {
            var p = Factory.CreateParameter();
            // SQL Server names get an @ prefix when it is missing, so "id" becomes "@id"; other
            // engines keep the name as given.
            p.ParameterName = (DbModel == DbType.SqlServer && !name.StartsWith("@")) ? "@" + name : name;
            // ADO.NET sends SQL NULL only for DBNull.Value, not for a plain null.
            p.Value = value ?? DBNull.Value;
            _params.Add(p);
        }

        public void AddOracleCursorParameter(string name)
        {
            // Ignored on other engines, so callers can add it without checking the engine.
            if (DbModel != DbType.Oracle) { return; }
            // The RefCursor output lets a stored procedure return rows that Fill reads into the
            // DataSet.
            var p = new Oracle.ManagedDataAccess.Client.OracleParameter(name, Oracle.ManagedDataAccess.Client.OracleDbType.RefCursor);
            p.Direction = ParameterDirection.Output;
            _params.Add(p);
        }

        /// <summary>
        /// Rewrites the SQL Server forms that the given SQL uses for the engine in use.
        /// </summary>
        string ToEngineSql(string sql)
        {
            if (sql == null || DbModel == DbType.SqlServer) { return sql; }
            // Table hints are dropped wherever they appear: "from t with(nolock)" becomes "from t
            // ".
            sql = Regex.Replace(sql, @"with\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
            // ISNULL( becomes ifnull( on MySql, nvl( on Oracle and coalesce( on the rest.
            string isnull = DbModel == DbType.MySql ? "ifnull(" : DbModel == DbType.Oracle ? "nvl(" : "coalesce(";
            string now = DbModel == DbType.Oracle ? "sysdate" : "now()";
            sql = Regex.Replace(sql, @"\bisnull\s*\(", isnull, RegexOptions.IgnoreCase);
            string concat = DbModel == DbType.MySql ? "concat($1,$2)" : "$1||$2";
            // Only an identifier followed by + and a quoted literal is rewritten: a.name+'x'
            // becomes concat(a.name,'x') on MySql and a.name||'x' elsewhere, while sums of numbers
            // and literal+column stay as they are.
            sql = Regex.Replace(sql, @"\b([A-Za-z_][\w.]*)\s*\+\s*('[^']*')", concat);
            // GETDATE() becomes sysdate on Oracle and now() on the other engines.
            return Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", now, RegexOptions.IgnoreCase);
        }

        DbCommand NewCommand()
        {
            var c = Conn.CreateCommand();
            c.CommandType = CommandType;
            // Stored procedure names pass unchanged; only text SQL is rewritten.
            c.CommandText = CommandType == CommandType.Text ? ToEngineSql(CommandText) : CommandText;
            // Null when no live transaction exists, so the command then runs on its own.
            c.Transaction = Transaction;
            // BindByName makes Oracle match parameters by name instead of by position, which the
            // named parameters here rely on.
            if (c is Oracle.ManagedDataAccess.Client.OracleCommand oc) { oc.BindByName = true; }
            foreach (var p in _params)
            {
                c.Parameters.Add(p);
            }
            return c;
        }

        DataSet Fill()
        {
            using (var c = NewCommand())
            {
                // Conn is already open, so the adapter leaves the connection open after Fill.
                var da = Factory.CreateDataAdapter();
                da.SelectCommand = c;
                var ds = new DataSet();
                da.Fill(ds);
                // Detaches the shared parameter objects so the next command can take them; they
                // stay in _params.
                c.Parameters.Clear();
                return ds;
            }
        }

        public DataSet ReturnDataSet()
        {
            return Fill();
        }

        public Task<DataSet> ReturnDataSetAsync()
        {
            // Runs synchronously, so the Task is already complete when it is returned.
            return Task.FromResult(Fill());
        }

        /// <summary>
        /// Fills the rows that Update writes back by their key field. The table's constraints are
        /// left out: callers add a new row before they set its key.
        /// </summary>
        public Task<DataSet> ReturnDataSetAsync1()
        {
            // Runs the same synchronous Fill as ReturnDataSetAsync.
            return Task.FromResult(Fill());
        }

        public int ExeNonQuery()
        {
            using (var c = NewCommand())
            {
                int i = c.ExecuteNonQuery();
                c.Parameters.Clear();
                return i;
            }
        }

        public async Task<int> ExeNonQueryAsync()
        {
            using (var c = NewCommand())
            {
                int i = await c.ExecuteNonQueryAsync();
                c.Parameters.Clear();
                return i;
            }
        }

        public async Task<object> ExecuteScalarAsync()
        {
            using (var c = NewCommand())
            {
                // Gives the first column of the first row, or null when there are no rows.
                object o = await c.ExecuteScalarAsync();
                c.Parameters.Clear();
                return o;
            }
        }

        /// <summary>
        /// Writes the added, changed and deleted rows of the first table of ds into table,
        /// finding each row by keyField.
        /// </summary>
        public void Update(DataSet ds, string table, string keyField)
        {
            // Only the first table is written, and values are taken by column position, so the
            // DataSet's column order sets the SQL column order.
            DataTable dt = ds.Tables[0];
            string[] cols = dt.Columns.Cast<DataColumn>().Select(a => a.ColumnName).ToArray();
            foreach (DataRow r in dt.Rows)
            {
                var p = new DynamicParameters();
                string sql;
                if (r.RowState == DataRowState.Added)
                {
                    // Values bind as p0, p1 and so on by column index: columns (id,name) give
                    // insert into t (id,name) values (@p0,@p1).
                    for (int i = 0; i < cols.Length; i++) { p.Add("p" + i, Value(r[i])); }
                    sql = "insert into " + table + " (" + string.Join(",", cols) + ") values (" + string.Join(",", cols.Select((a, i) => "@p" + i)) + ")";
                }
                else if (r.RowState == DataRowState.Modified)
                {
                    for (int i = 0; i < cols.Length; i++) { p.Add("p" + i, Value(r[i])); }
                    // The original key value finds the row, so a changed key is written by the
                    // update as well.
                    p.Add("pkey", r[keyField, DataRowVersion.Original]);
                    // Every column is set, the key included: update t set id=@p0,name=@p1 where
                    // id=@pkey.
                    sql = "update " + table + " set " + string.Join(",", cols.Select((a, i) => a + "=@p" + i)) + " where " + keyField + "=@pkey";
                }
                else if (r.RowState == DataRowState.Deleted)
                {
                    // A deleted row's current values cannot be read, so the Original version
                    // supplies the key.
                    p.Add("pkey", r[keyField, DataRowVersion.Original]);
                    sql = "delete from " + table + " where " + keyField + "=@pkey";
                }
                else
                {
                    // Unchanged and detached rows are skipped.
                    continue;
                }
                // Runs through Dapper on the same connection and transaction; Marker turns @p0
                // into :p0 for Oracle.
                Conn.Execute(Marker(sql), p, Transaction);
            }
            // Marks rows unchanged only after every write has succeeded; if one throws, all rows
            // keep their states.
            ds.AcceptChanges();
        }

        static object Value(object o)
        {
            // Turns DBNull cells into null before they are bound.
            return o == DBNull.Value ? null : o;
        }

        string Marker(string sql)
        {
            // Oracle binds :name, so each @ in the built SQL becomes :, and where id=@pkey becomes
            // where id=:pkey.
            return DbModel == DbType.Oracle ? sql.Replace("@", ":") : sql;
        }

        public async Task<string> GetFieldsByTable(string table)
        {
            using (var c = Conn.CreateCommand())
            {
                // where 1=2 returns no rows but still exposes the column names, giving "id,cname"
                // for a two-column table.
                c.CommandText = "select * from " + table + " where 1=2";
                c.Transaction = Transaction;
                using (var rd = await c.ExecuteReaderAsync())
                {
                    return string.Join(",", Enumerable.Range(0, rd.FieldCount).Select(rd.GetName));
                }
            }
        }

        public async Task<int> ExecuteSqlAsync(string sql, object param, IDbTransaction transaction = null)
        {
            // An explicit transaction wins over the one from BeginTransAction; the entity methods
            // below resolve it the same way.
            return await Conn.ExecuteAsync(ToEngineSql(sql), param, transaction ?? Transaction);
        }

        #region entities

        static string TableOf(Type t)
        {
            var a = t.GetCustomAttribute<TableNameAttribute>();
            // Without TableName, the class name is the table name.
            return a != null ? a.Name : t.Name;
        }

        static string ColumnOf(PropertyInfo p)
        {
            var a = p.GetCustomAttribute<FieldNameAttribute>();
            // An empty FieldName name falls back to the property name.
            return a != null && !string.IsNullOrEmpty(a.Name) ? a.Name : p.Name;
        }

        static PropertyInfo[] Fields(Type t)
        {
            // NotField properties are left out of every select, insert and update.
            return t.GetProperties().Where(p => p.GetCustomAttribute<NotFieldAttribute>() == null).ToArray();
        }

        static PropertyInfo KeyOf(Type t)
        {
            // The first KeyField property wins; otherwise a property named id in any case is used,
            // and First throws if there is none.
            return Fields(t).FirstOrDefault(p => p.GetCustomAttribute<KeyFieldAttribute>() != null)
                ?? t.GetProperties().First(p => p.Name.ToLower() == "id");
        }

        string SelectSql<T>(string filter, string orderby, int top)
        {
            // Renamed columns are aliased back to the property name so Dapper can map them:
            // UserCode on copercode gives "copercode as UserCode".
            string cols = string.Join(",", Fields(typeof(T)).Select(p => ColumnOf(p) == p.Name ? p.Name : ColumnOf(p) + " as " + p.Name));
            // TablePre goes before the table name, so TablePre "a_" with table pb_operator gives
            // a_pb_operator; SQL Server takes the row limit here as TOP.
            string sql = "select " + (top > 0 && DbModel == DbType.SqlServer ? "top " + top + " " : "") + cols + " from " + TablePre + TableOf(typeof(T));
            if (!string.IsNullOrWhiteSpace(filter)) { sql += " where " + filter; }
            if (!string.IsNullOrWhiteSpace(orderby)) { sql += " order by " + orderby; }
            if (top > 0 && DbModel != DbType.SqlServer)
            {
                // Other engines put the limit last, as fetch first n rows only on Oracle and limit
                // n elsewhere; with top 5 on MySql the SQL ends in order by x limit 5.
                sql += DbModel == DbType.Oracle ? " fetch first " + top + " rows only" : " limit " + top;
            }
            // Filters written in SQL Server style are rewritten here as well.
            return ToEngineSql(sql);
        }

        public List<T> Query<T>(string filter, object param, IDbTransaction transaction = null, bool buffered = false, string orderby = "", int top = 0)
        {
            // ToList reads all rows before returning, whatever buffered is.
            return Conn.Query<T>(SelectSql<T>(filter, orderby, top), param, transaction ?? Transaction, buffered).ToList();
        }

        public async Task<List<T>> QueryAsync<T>(string filter, object param, IDbTransaction transaction = null, bool buffered = false, string orderby = "", int top = 0)
        {
            return (await Conn.QueryAsync<T>(SelectSql<T>(filter, orderby, top), param, transaction ?? Transaction)).ToList();
        }

        public T QueryFirst<T>(string filter, object param, IDbTransaction transaction = null, bool buffered = false)
        {
            // Gives default(T) when no row matches; any further rows are ignored.
            return Conn.QueryFirstOrDefault<T>(SelectSql<T>(filter, "", 0), param, transaction ?? Transaction);
        }

        public async Task<T> QueryFirstAsync<T>(string filter, object param, IDbTransaction transaction = null, bool buffered = false)
        {
            return await Conn.QueryFirstOrDefaultAsync<T>(SelectSql<T>(filter, "", 0), param, transaction ?? Transaction);
        }

        public async Task<List<T>> QuerySqlAsync<T>(string sql, object param, IDbTransaction transaction = null)
        {
            return (await Conn.QueryAsync<T>(ToEngineSql(sql), param, transaction ?? Transaction)).ToList();
        }

        static DynamicParameters ParamsOf(object entity, IEnumerable<PropertyInfo> props)
        {
            var p = new DynamicParameters();
            foreach (var a in props) { p.Add(a.Name, a.GetValue(entity)); }
            return p;
        }

        public async Task<int> InsertAsync<T>(T entity, IDbTransaction transaction = null)
        {
            // OnlySelect properties are read by queries but never inserted or updated.
            var props = Fields(typeof(T)).Where(p => p.GetCustomAttribute<OnlySelectAttribute>() == null).ToArray();
            // Columns use their FieldName names while values bind by property name: for UserInfo,
            // insert into pb_operator (copercode,copername,cdepcode,ccorpcode) values
            // (@UserCode,@UserName,@DepCode,@CorpCode).
            string sql = "insert into " + TablePre + TableOf(typeof(T)) + " (" + string.Join(",", props.Select(ColumnOf)) + ") values (" + string.Join(",", props.Select(p => "@" + p.Name)) + ")";
            return await Conn.ExecuteAsync(Marker(sql), ParamsOf(entity, props), transaction ?? Transaction);
        }

        public async Task<int> InsertAsync<T>(List<T> items, IDbTransaction transaction = null)
        {
            int i = 0;
            // Inserts one item at a time and sums the counts; a failure stops the loop with
            // earlier items already written unless a transaction is rolled back.
            foreach (var item in items) { i += await InsertAsync(item, transaction); }
            return i;
        }

        /// <summary>
        /// Writes the entity's fields, or only the comma-separated fields named, by its key.
        /// </summary>
        public async Task<int> UpdateAsync<T>(T entity, IDbTransaction transaction = null, string fields = "")
        {
            var key = KeyOf(typeof(T));
            // Names are matched against both column and property names, case-insensitively, so
            // "copername, DepCode" updates just those two; empty or null fields updates every
            // field.
            var names = (fields ?? "").Split(',').Select(a => a.Trim().ToLower()).Where(a => a != "").ToList();
            // The key itself never appears in the set list.
            var props = Fields(typeof(T)).Where(p => p != key && p.GetCustomAttribute<OnlySelectAttribute>() == null
                && (names.Count == 0 || names.Contains(ColumnOf(p).ToLower()) || names.Contains(p.Name.ToLower()))).ToArray();
            string sql = "update " + TablePre + TableOf(typeof(T)) + " set " + string.Join(",", props.Select(p => ColumnOf(p) + "=@" + p.Name)) + " where " + ColumnOf(key) + "=@" + key.Name;
            // The key is appended so that its @name has a value in the where clause.
            return await Conn.ExecuteAsync(Marker(sql), ParamsOf(entity, props.Append(key)), transaction ?? Transaction);
        }

        public Task<int> UpdateAsync1<T>(T entity, string fields, IDbTransaction transaction = null)
        {
            return UpdateAsync(entity, transaction, fields);
        }

        public async Task<int> DeleteAsync<T>(T entity, IDbTransaction transaction = null)
        {
            var key = KeyOf(typeof(T));
            // Deletes by key only; the entity's other values are not used.
            string sql = "delete from " + TablePre + TableOf(typeof(T)) + " where " + ColumnOf(key) + "=@" + key.Name;
            return await Conn.ExecuteAsync(Marker(sql), ParamsOf(entity, new[] { key }), transaction ?? Transaction);
        }

        public async Task<int> DeleteAsync<T>(List<T> items, IDbTransaction transaction = null)
        {
            int i = 0;
            foreach (var item in items) { i += await DeleteAsync(item, transaction); }
            return i;
        }

        #endregion
    }
}
