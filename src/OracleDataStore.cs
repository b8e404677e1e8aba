/*
 * Wraps one Oracle connection behind a data-store interface: it runs SQL with '?' placeholders,
 * writes DataTables back with generated INSERT, UPDATE and DELETE statements, calls stored
 * procedures, and hands typed object work to PersistentOracle<T> and Table<T>. The string-taking
 * constructor and the ConnectionString setter pass the connection string through
 * checkConnectStringDefault, store it and open the connection at once. Every later call reuses
 * that one open connection and any transaction started by BeginTransaction. Members that build
 * their own commands enlist them in that transaction when they check trans. The try/catch-wrapped
 * members call handleError on failure, which may reconnect, and then rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Oracle.ManagedDataAccess.Client;



namespace LANVATIA.Persistent
{
    /// <summary>
    /// Extends MarshalByRefObject, so callers across an AppDomain or remoting boundary work with a
    /// proxy to this instance rather than a copy. Each instance owns one connection that all its
    /// members share.
    /// </summary>
    public class OracleDataStore : MarshalByRefObject, IDbContext, IDisposable
    {
        /// <summary>
        /// The single connection every command, adapter and PersistentOracle&lt;T&gt; here runs on.
        /// It is replaced by the ConnectionString setter and by handleError's reconnect, and set to
        /// null by Dispose.
        /// </summary>
        private OracleConnection connection = null;
        /// <summary>
        /// Transaction stored by BeginTransaction. Methods that build their own commands attach it
        /// when it is not null, and each PersistentOracle&lt;T&gt; is handed it on construction.
        /// </summary>
        private OracleTransaction trans = null;
         /// <summary>
         /// Returned by GetDatabaseName; nothing shown here reassigns it.
         /// </summary>
         private String nameDataBase = "ORACLE";
         /// <summary>
         /// Connection string after checkConnectStringDefault, kept so handleError can open a fresh
         /// connection with the same settings.
         /// </summary>
         private String connectionStr = "";

         /// <summary>
         /// Leaves connection null; no connection exists until the ConnectionString setter is
         /// assigned.
         /// </summary>
         public OracleDataStore()
         { }

        //效验连接字符串中是否有连接池参数，没有的话加入默认参数。
        public String checkConnectStringDefault(String connString)
        {
            // Each pool key that no segment already names gets a default appended. Matching is a
            // case-insensitive substring test, so a segment counts if the key appears anywhere in
            // it, and each segment removes at most one key. Example: "User Id=u;Password=p;Data
            // Source=d;Pooling=false" becomes "User Id=u;Password=p;Data
            // Source=d;Pooling=false;Min Pool Size=3;Max Pool Size=5;Connection Lifetime=200;".
            List<String> connParams = new List<String>() { "POOLING", "MIN POOL SIZE", "MAX POOL SIZE", "CONNECTION LIFETIME"};
            List<String> newConnString;
            try
            {
                newConnString = new List<String>();

                //拆分原始连接字符串
                var splitStr = connString.Split(';').Select(x => x.Trim()).ToList();
                foreach (var str in splitStr)
                {
                    // Empty pieces, such as the one after a trailing ';' or between ";;", are
                    // dropped, so repeated or trailing separators vanish from the result.
                    if (String.IsNullOrEmpty(str)) continue;

                    if (connParams.Where(x => str.ToUpper().Contains(x)).Any())
                        connParams.Remove(connParams.Where(x => str.ToUpper().Contains(x)).First());

                    // Every non-empty segment is kept as written (trimmed), including ones that
                    // matched a key, so pool settings the caller supplied win over the defaults.
                    newConnString.Add(str);
                }

                // Only keys that no segment matched remain in connParams here; their fixed
                // defaults are appended in list order.
                foreach (var str in connParams)
                {
                    switch (str)
                    {
                        case "POOLING":
                            newConnString.Add("Pooling=true");
                            break;
                        case "MIN POOL SIZE":
                            newConnString.Add("Min Pool Size=3");
                            break;
                        case "MAX POOL SIZE":
                            newConnString.Add("Max Pool Size=5");
                            break;
                        case "CONNECTION LIFETIME":
                            newConnString.Add("Connection Lifetime=200");
                            break;
                    }
                }


                // The rebuilt string always ends with ';'.
                connString = String.Join(";", newConnString) + ";";

            }
            catch (Exception ex)
            {
                 // On any failure, including a null input throwing at Split, the error is only
                 // written to the console and the original string is returned unchanged, because
                 // connString is reassigned only at the end of the try block.
                 Console.WriteLine("效验连接默认参数失败！ex:{0}", ex);
            }

            return connString;
        }

        /// <summary>
        /// Normalizes the string, stores it for later reconnects and opens the connection
        /// immediately, so a bad string or an unreachable server surfaces as an exception from this
        /// constructor.
        /// </summary>
        public OracleDataStore(string connectionString)
        {
            connectionString = checkConnectStringDefault(connectionString);
            connectionStr = connectionString;

            connection = new OracleConnection(connectionString);
            connection.Open();
        }

         /// <summary>
         /// Write-only property. The value is normalized the same way as in the constructor and
         /// kept in connectionStr for handleError.
         /// </summary>
         public String ConnectionString
         {
             set
             {
                 // Setting this closes the previous connection, replaces it, and the new
                 // connection is opened at once.
                 value = checkConnectStringDefault(value);
                 connectionStr = value;
                 if (connection != null) connection.Dispose();
                 connection = new OracleConnection(value);
                 connection.Open();
             }
         }

         public string GetDatabaseName()
         {
             return nameDataBase;
         }


        /// <summary>
        /// Disposes the transaction before the connection and nulls both, so a second Dispose call
        /// does nothing. Afterwards, members that use connection have no connection to run on.
        /// </summary>
        public void Dispose()
        {
            if (trans != null)
            {
                trans.Dispose();
            }
            trans = null;

            if (connection != null)
            {
                connection.Close();
                connection.Dispose(); 
            }
            connection = null;
        }

        //处理数据库异常处理方法.
        private void handleError(Exception ex)
        {
            try
            {
                // Only an exception whose message contains this Oracle error code triggers a
                // reconnect; any other error leaves connection and trans untouched. The reconnect
                // drops the transaction object, closes and disposes the connection, then opens a
                // new one from connectionStr. Work left uncommitted in the old transaction is not
                // carried over to the new connection.
                if (ex.Message.Contains("ORA-28500"))
                {
                    if (trans != null)
                    {
                        trans.Dispose();
                    }
                    trans = null;

                    if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                    }
                    connection = null;

                    connection = new OracleConnection(connectionStr);
                    connection.Open();
                }
            }
            catch (Exception exc)
            {
                // A failed reconnect is only logged and never replaces the exception the caller
                // rethrows after handleError returns. In that case connection is either null, if
                // constructing it failed, or a new connection that did not open.
                Console.WriteLine("数据库重连机制启动失败! ex:{0}", exc);
            }
        }

        /// <summary>
        /// Runs a query and copies its result into a new DataTable. Example: "select * from T where
        /// A = ? and B = ?" with args (1, null) becomes "... A = :param0 and B = :param1", bound to
        /// 1 and DBNull.
        /// </summary>
        public System.Data.DataTable Query(string sql, params Object[] args)
        {
            try
            {

                 DataTable table = null;
                 sql = ReplaceParameters(sql);

                 OracleCommand cmd = new OracleCommand(sql, connection);
                 // Binding by name lets the :paramN names produced by ReplaceParameters match the
                 // parameters added below, instead of relying on their order.
                 cmd.BindByName = true;
                 using (cmd)
                 {
                     if (trans != null) cmd.Transaction = trans;

                     //add params
                     for (int i = 0; i < args.Length; i++)
                     {
                         object o = args[i];

                         //以" + i + "的形式变量参数名称。否则，{0}的形式只能传入一次
                         if (o == null) cmd.Parameters.Add(string.Format(":param{0}", i), System.DBNull.Value);
                         else cmd.Parameters.Add(string.Format(":param{0}", i), o);
                     }

                     using (OracleDataReader reader = cmd.ExecuteReader())
                     {
                         table = new DataTable();
                         // Columns are created from the reader's schema, one per result column and
                         // in result order, before any row is read.
                         DataTable schemaTable = reader.GetSchemaTable();
                         foreach (DataRow row in schemaTable.Rows)
                         {
                             String fieldName = row["ColumnName"].ToString();
                             Type type = (Type)row["DataType"];
                             // Decimal columns with precision 15 or more, or scale 15 or more,
                             // become double columns and are read with GetDouble below. Example:
                             // precision 10, scale 2 stays decimal; precision 20, scale 0 becomes
                             // double.
                             if (type == typeof(decimal) && (Convert.ToInt16(row["NumericPrecision"]) >= 15 || !(Convert.ToInt16(row["NumericScale"]) < 15)))
                             {
                                 type = typeof(double);
                             }

                             DataColumn column = new DataColumn(fieldName, type);
                             table.Columns.Add(column);
                         }

                         //read rows
                         while (reader.Read())
                         {
                             DataRow newRow = table.NewRow();
                             for (int columnIndex = 0; columnIndex < table.Columns.Count; columnIndex++)
                             {
                                 // The column type chosen above decides how each value is read.
                                 // Double columns go through GetDouble, with DBNull kept for
                                 // nulls; every other column takes the value the reader returns.
                                 if (table.Columns[columnIndex].DataType == typeof(double))
                                 {
                                     newRow[columnIndex] =
                                         (reader.IsDBNull(columnIndex)) ? (Object)DBNull.Value : reader.GetDouble(columnIndex);
                                 }
                                 else
                                 {
                                     newRow[columnIndex] = reader[columnIndex];
                                 }
                             }
                             table.Rows.Add(newRow);
                         }
                         return table;
                     }
                 }
            }
            catch (Exception ex)
            {
                // handleError may reconnect for the recognized error; the exception is rethrown to
                // the caller either way.
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Writes every non-deleted row of the DataTable with one parameterized INSERT, reusing the
        /// same command for each row, and returns the sum of affected-row counts. Column names go
        /// into the SQL as written, while parameter names have double quotes stripped: columns ID
        /// and "Name" on table T give "INSERT INTO T (ID,"Name") VALUES (:ID,:Name)".
        /// </summary>
        public int Insert(String tableName, System.Data.DataTable table)
        {
            try
            {
                 int total = 0;

                 String columnNames = "";
                 List<string> paramName = new List<string>();
                 for (int i = 0; i < table.Columns.Count; i++)
                 {
                     columnNames += (table.Columns[i].ColumnName + ",");
                     paramName.Add(table.Columns[i].ColumnName.Replace("\"",""));
                 }

                 // With no columns, columnNames is empty and Remove(-1, 1) throws; the exception
                 // goes through handleError and is rethrown.
                 String sql = string.Format("INSERT INTO {0} ({1}) VALUES ({2})", tableName, columnNames.Remove(columnNames.Length - 1, 1), ":" + String.Join(",:", paramName));

                 OracleCommand cmd = new OracleCommand(sql, connection);
                 cmd.BindByName = true;
                 using (cmd)
                 {
                     if (trans != null) cmd.Transaction = trans;

                     foreach (DataRow row in table.Rows)
                     {
                         // RowState is checked only for Deleted, so Added, Modified and Unchanged
                         // rows are all inserted.
                         if (row.RowState == DataRowState.Deleted) continue;

                         cmd.Parameters.Clear();//先清空，不然记录add
                         for (int colIndex = 0; colIndex < table.Columns.Count; colIndex++)
                         {
                             DataColumn column = table.Columns[colIndex];
                             cmd.Parameters.Add(string.Format(":{0}", column.ColumnName.Replace("\"", "")), row[column.ColumnName]);
                         }

                         total += cmd.ExecuteNonQuery();
                     }
                 }
                 return total;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds one UPDATE that sets every non-key column and matches on the DataTable's
        /// PrimaryKey columns, then runs it once per non-deleted row. Example: table T with key ID
        /// and column NAME gives "update T set NAME = :NAME WHERE 1=1 AND ID = :ID ".
        /// </summary>
        public int Update(String tableName, System.Data.DataTable table)
        {
            try
            {
                 int total = 0;
                 String sql = string.Format("update {0} set ", tableName);
                 DataColumn[] pk = table.PrimaryKey;
                 
                 // Key columns are looked up by name so they are left out of the SET list.
                 Dictionary<string, DataColumn> pkDictionary = new Dictionary<string, DataColumn>();
                 foreach (DataColumn col in pk)
                 {
                     pkDictionary[col.ColumnName] = col;
                 }

                 //首先找到主键以外的列，拼写更新
                 foreach (DataColumn column in table.Columns)
                 {
                     if (!pkDictionary.ContainsKey(column.ColumnName))
                     {
                         sql += string.Format("{0} = :{1},", column.ColumnName, column.ColumnName.Replace("\"", ""));
                     }
                 }

                 sql = sql.Substring(0, sql.Length - 1)+" ";
                 // WHERE 1=1 lets each key condition be appended as "AND ...". If the DataTable
                 // has no PrimaryKey, nothing is appended, and the statement matches every row of
                 // the target table.
                 sql += "WHERE 1=1 ";

                 //拼出主键的约束
                 foreach (DataColumn column in pk)
                 {
                     sql += string.Format("AND {0} = :{1} ", column.ColumnName, column.ColumnName.Replace("\"", ""));
                 }

                 OracleCommand cmd = new OracleCommand(sql, connection);
                 cmd.BindByName = true;
                 using (cmd)
                 {
                     foreach (DataRow row in table.Rows)
                     {
                         // A deleted row's current values cannot be read, so it is skipped.
                         if (row.RowState == DataRowState.Deleted) continue;
                         cmd.Parameters.Clear();
                         // Every column is bound, key and non-key, each under the quote-stripped
                         // name used in the SQL.
                         foreach (DataColumn column in table.Columns)
                         {
                             cmd.Parameters.Add(column.ColumnName.Replace("\"", ""), row[column.ColumnName]);
                         }

                         cmd.ExecuteNonQuery();
                         // total counts executions, not the rows the database reports as changed,
                         // so a row whose key matches nothing still adds one.
                         total++;
                     }
                 }
                 return total;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Deletes by primary key. One statement of the form "DELETE FROM T WHERE 1=1 AND ID = :ID
        /// " runs once for every row in table.Rows, and total counts executions rather than
        /// affected rows.
        /// </summary>
        public int Delete(String tableName, System.Data.DataTable table)
        {
            try
            {
                 int total = 0;
                 String sql = string.Format("DELETE FROM {0} ", tableName);
                 DataColumn[] pk = table.PrimaryKey;

                 Dictionary<string, DataColumn> pkDictionary = new Dictionary<string, DataColumn>();
                 foreach (DataColumn col in pk)
                 {
                     pkDictionary[col.ColumnName] = col;
                 }

                 sql = sql.Substring(0, sql.Length - 1) + " ";
                 // With no PrimaryKey, the statement keeps only WHERE 1=1, so each execution
                 // deletes every row of the target table.
                 sql += "WHERE 1=1 ";

                 //拼出主键的约束
                 foreach (DataColumn column in pk)
                 {
                     sql += string.Format("AND {0} = :{1} ", column.ColumnName, column.ColumnName.Replace("\"", ""));
                 }

                 OracleCommand cmd = new OracleCommand(sql, connection);
                 cmd.BindByName = true;
                 using (cmd)
                 {
                     foreach (DataRow row in table.Rows)
                     {
                         cmd.Parameters.Clear();
                         // Only the key columns are bound: with binding by name, a parameter that the
                         // DELETE text does not name is refused.
                         foreach (DataColumn column in pk)
                         {
                             cmd.Parameters.Add(column.ColumnName.Replace("\"", ""), row[column.ColumnName]);
                         }

                         cmd.ExecuteNonQuery();
                         total++;
                     }
                 }
                 return total;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }
        
        #region 事务处理相关


          /// <summary>
          /// Starts a transaction on the current connection and stores it in trans. Later commands
          /// that check trans, and every PersistentOracle&lt;T&gt; created afterwards, are given
          /// it.
          /// </summary>
          public void BeginTransaction()
          {
              trans = connection.BeginTransaction();
          }

          /// <summary>
          /// Requires an earlier BeginTransaction; with trans null this throws a
          /// NullReferenceException.
          /// </summary>
          public void Commit()
          {
              trans.Commit();
          }

          /// <summary>
          /// Like Commit, this needs an earlier BeginTransaction.
          /// </summary>
          public void Rollback()
          {
              trans.Rollback();
          }


        /// <summary>
        /// Saves a changed DataTable through a data adapter. From the SELECT in sql,
        /// OracleCommandBuilder generates the INSERT, UPDATE and DELETE commands, which
        /// adapter.Update applies to each row according to its RowState. Returns the adapter's
        /// count of updated rows; a null changes returns 0 without touching the database.
        /// </summary>
        public int Update(DataTable changes, string sql)
        {
            try
            {
                if (changes == null) return 0;

                 using (OracleDataAdapter adapter = new OracleDataAdapter(sql, connection))
                 {
                     adapter.MissingSchemaAction = MissingSchemaAction.Add;
                     // The builder has to be alive while Update runs, since it supplies the
                     // generated commands then; the using block disposes it only after Update
                     // returns.
                     using (OracleCommandBuilder builder = new OracleCommandBuilder(adapter))
                     {
                         return adapter.Update(changes);
                     }
                 }
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }
        #endregion


          #region Tool methods
          /// <summary>
          /// Turns each '?' into a numbered named placeholder, counting from zero in text order, so
          /// "a = ? or b = ?" becomes "a = :param0 or b = :param1". These names match the :paramN
          /// parameters that callers bind from args by index. Every '?' counts, wherever it appears
          /// in the text.
          /// </summary>
          private string ReplaceParameters(string sql)
          {
              StringBuilder sb = new StringBuilder();
              int paramIndex = 0;
              for (int i = 0; i < sql.Length; i++)
              {
                  if (sql[i] == '?')
                  {
                      sb.Append(string.Format(":param{0}", paramIndex));
                      paramIndex++;
                  }
                  else
                  {
                      sb.Append(sql[i]); 
                  }
              }
              return sb.ToString();
          }
          #endregion
       


        /// <summary>
        /// Wraps a Table&lt;T&gt; bound to this store; a null expression returns the unfiltered
        /// table. The cast requires Where to return a Table&lt;T&gt;; otherwise an
        /// InvalidCastException goes through handleError.
        /// </summary>
        public Table<T> Select<T>(System.Linq.Expressions.Expression<Func<T, bool>> expression) where T : new()
        {
            try
            {
                 Table<T> table = new Table<T>(this);
                 if (expression != null)
                     table = (Table<T>)table.Where(expression);
                 return table;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Each generic method here creates a fresh PersistentOracle&lt;T&gt; over the current
        /// connection and trans, so it uses whichever connection the setter or handleError last
        /// installed.
        /// </summary>
        public IList<T> Query<T>() where T : new()
        {
            try
            {
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.Query();
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// The SQL has its '?' rewritten before PersistentOracle&lt;T&gt; receives it together with
        /// args.
        /// </summary>
        public T QuerySingle<T>(string sql, params object[] args) where T : new()
        {
            try
            {
                 sql = ReplaceParameters(sql);
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.QuerySingle(sql, args);
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public IList<T> Query<T>(string sql, params object[] args) where T : new()
        {
            try
            {
                 sql = ReplaceParameters(sql);
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.Query(sql, args);
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public IList<T> QueryWithPage<T>(int page, int pageSize, string sql) where T : new()
        {
            try
            {
                 sql = ReplaceParameters(sql);
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.QueryWithPage(page, pageSize, sql);
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public IList<T> Query<T>(string sql) where T : new()
        {
            try
            {
                 sql = ReplaceParameters(sql);
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.Query(sql);
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public T QuerySingle<T>(string sql) where T : new()
        {
            try
            {
                 sql = ReplaceParameters(sql);
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.QuerySingle(sql);
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Runs a stored procedure with input arguments bound in order. BindByName keeps its
        /// default of false here, so ODP.NET binds by position and the :paramN names need not match
        /// the procedure's parameter names. Returns ExecuteNonQuery's result.
        /// </summary>
        public int CallStoreProcedure(string procedure, params object[] args)
        {
            try
            {
                 int ret = 0;
                 procedure = ReplaceParameters(procedure);

                 using (OracleCommand command = new OracleCommand(procedure, connection))
                 {
                     if (trans != null) command.Transaction = trans;

                     //add params
                     for (int i = 0; i < args.Length; i++)
                     {
                         object o = args[i];

                         //以" + i + "的形式变量参数名称。否则，{0}的形式只能传入一次
                         if (o == null) command.Parameters.Add(string.Format(":param{0}", i), System.DBNull.Value);
                         else command.Parameters.Add(string.Format(":param{0}", i), o);
                     }

                     command.CommandType = CommandType.StoredProcedure;
                     ret = command.ExecuteNonQuery();
                 }
                 return ret;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Inputs are added first and outputs after them, all bound by position since BindByName is
        /// not set, so the procedure's parameter order must follow that layout. Each output is a
        /// VARCHAR2 of size 1000, and the values come back as strings in outParams order.
        /// </summary>
        public String[] CallStoreProcedure(string procedureName, Object[] inParams, String[] outParams)
        {
            try
            {
                try
                {
                    using (var command = new OracleCommand(procedureName, connection))
                    {
                        if (trans != null)
                        {
                            command.Transaction = trans;
                        }
                        command.CommandType = CommandType.StoredProcedure;

                        //input参数
                        for (int i = 0; i < inParams.Length; i++)
                        {
                            var param = inParams[i];

                            command.Parameters.Add(String.Format(":param{0}", i), param == null ? DBNull.Value : param);
                        }

                        //output参数
                        foreach (var paramName in outParams)
                        {
                            OracleParameter oParam = new OracleParameter(paramName, OracleDbType.Varchar2, 1000);
                            oParam.Direction = ParameterDirection.Output;
                            command.Parameters.Add(oParam);
                        }

                        command.ExecuteNonQuery();

                        return command.Parameters.Cast<OracleParameter>().Where(x => x.Direction == ParameterDirection.Output).Select(x => x.Value.ToString()).ToArray();
                    }
                }
                catch (Exception exception)
                {
                    // Any failure is wrapped in a new Exception whose message names the procedure
                    // and includes the original exception text. The outer catch passes this
                    // wrapper to handleError, and because the original text is inside the message,
                    // the reconnect check still sees the Oracle error code.
                    throw new Exception(String.Format("调用存储过程【{0}】出错:", procedureName) + exception.ToString());
                }
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Runs a non-query statement. The text's '?' become :paramN, while each argument is added
        /// under the name "?". With BindByName left false, ODP.NET binds by position, so the
        /// arguments still line up with the placeholders in order. Returns ExecuteNonQuery's
        /// result.
        /// </summary>
        public int Execute(string sql, params object[] args)
        {
            try
            {
                 int ret = 0;
                 sql = ReplaceParameters(sql);

                 using (OracleCommand command = new OracleCommand(sql, connection))
                 {
                     if (trans != null) command.Transaction = trans;

                     foreach (object o in args)
                     {
                         if (o == null) command.Parameters.Add("?", System.DBNull.Value);
                         else command.Parameters.Add("?", o);
                     }

                     ret = command.ExecuteNonQuery();
                 }
                 return ret;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query returns no rows.
        /// Arguments are bound by position, as in CallStoreProcedure.
        /// </summary>
        public object QueryScalar(string sql, params object[] args)
        {
            try
            {
                 sql = ReplaceParameters(sql);
                 object result = null;

                 using (OracleCommand command = new OracleCommand(sql, connection))
                 {
                     if (trans != null) command.Transaction = trans;

                     //add params
                     for (int i = 0; i < args.Length; i++)
                     {
                         object o = args[i];

                         //以" + i + "的形式变量参数名称。否则，{0}的形式只能传入一次
                         if (o == null) command.Parameters.Add(string.Format(":param{0}", i), System.DBNull.Value);
                         else command.Parameters.Add(string.Format(":param{0}", i), o);
                     }

                     result = command.ExecuteScalar();
                 }
                 return result;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public int Insert<T>(T obj) where T : new()
        {
            try
            {
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.Insert(obj);
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public int Insert<T>(string table, T obj) where T : new()
        {
            try
            {
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.Insert(table, obj);
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Sums the per-object results from one shared PersistentOracle&lt;T&gt;. If an object
        /// fails, this method does not undo objects already written; the exception leaves through
        /// handleError.
        /// </summary>
        public int Insert<T>(IList<T> list) where T : new()
        {
            try
            {
                 int ret = 0;
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 foreach (T obj in list)
                 {
                     ret += p.Insert(obj);
                 }
                 return ret;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public int Insert<T>(string table, IList<T> list) where T : new()
        {
            try
            {
                 int ret = 0;
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 foreach (T obj in list)
                 {
                     ret += p.Insert(table, obj);
                 }
                 return ret;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public int Update<T>(T obj) where T : new()
        {
            try
            {
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.Update(obj);
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public int Update<T>(string table, T obj) where T : new()
        {
            try
            {
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.Update(table, obj);
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Same pattern as the list Insert: per-object results are summed, and earlier updates stay
        /// applied if a later object fails.
        /// </summary>
        public int Update<T>(IList<T> list) where T : new()
        {
            try
            {
                 int ret = 0;
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 foreach (T obj in list)
                 {
                     ret += p.Update(obj);
                 }
                 return ret;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public int Update<T>(string table, IList<T> list) where T : new()
        {
            try
            {
                 int ret = 0;
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 foreach (T obj in list)
                 {
                     ret += p.Update(table, obj);
                 }
                 return ret;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public int Delete<T>(T obj) where T : new()
        {
            try
            {
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.Delete(obj);
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public int Delete<T>(string table, T obj) where T : new()
        {
            try
            {
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 return p.Delete(table, obj);
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Same pattern as the list Insert: per-object results are summed, and earlier deletes stay
        /// applied if a later object fails.
        /// </summary>
        public int Delete<T>(IList<T> list) where T : new()
        {

            try
            {
                 int ret = 0;
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 foreach (T obj in list)
                 {
                     ret += p.Delete(obj);
                 }
                 return ret;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        public int Delete<T>(string table, IList<T> list) where T : new()
        {
            try
            {
                 int ret = 0;
                 PersistentOracle<T> p = new PersistentOracle<T>(connection, trans);
                 foreach (T obj in list)
                 {
                     ret += p.Delete(table, obj);
                 }
                 return ret;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }
       

         /// <summary>
         /// Returns results column by column: rows[i] holds column i's value from every row, as a
         /// string. Result rows (1,'a') and (2,'b') with columncount 2 give rows[0] = ["1","2"] and
         /// rows[1] = ["a","b"]. The text runs as given, without '?' rewriting, parameters or the
         /// current transaction.
         /// </summary>
         public List<string>[] Query_Reader(string cmd, int columncount)
         {
             try
             {
                 List<string>[] rows = new List<string>[columncount];
                 for (int i = 0; i < columncount; i++)
                 {
                     rows[i] = new List<string>();
                 }

                 using (OracleCommand command = new OracleCommand(cmd, connection))
                 {
                     using (OracleDataReader reader = command.ExecuteReader())
                     {
                         while (reader.Read())
                         {
                             for (int i = 0; i < columncount; i++)
                             {
                                 // A database NULL becomes an empty string through
                                 // DBNull.ToString. A columncount larger than the result's column
                                 // count makes reader[i] throw.
                                 rows[i].Add(reader[i].ToString());
                             }
                         }
                     }
                     return rows;
                 }
             }
             catch (Exception ex)
             {
                 handleError(ex);
                 throw ex;
             }
         }

        #region linq
        /// <summary>
        /// The LINQ members build a Table&lt;T&gt; over this store and delegate to it. They have no
        /// try/catch, so their failures do not go through handleError.
        /// </summary>
        public IList<T> Query<T>(System.Linq.Expressions.Expression<Func<T, bool>> expression) where T : new()
        {
            Table<T> table = new Table<T>(this);
            return table.Query(expression);
        }
        public int Update<T>(System.Linq.Expressions.Expression<Func<T, bool>> expression, System.Linq.Expressions.Expression<Func<T, T>> updater) where T : new()
        {
            Table<T> table = new Table<T>(this);
            return table.Update(expression, updater);
        }
        public int Delete<T>(System.Linq.Expressions.Expression<Func<T, bool>> expression) where T : new()
        {
            Table<T> table = new Table<T>(this);
            return table.Delete(expression);
        }
        #endregion
    }




}
