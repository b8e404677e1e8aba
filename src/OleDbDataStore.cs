/*
 * Wraps one OleDb connection and an optional current transaction, offering raw SQL execution,
 * DataTable-based insert, update and delete, stored procedure calls and typed object persistence.
 * Every command built here is attached to the stored transaction when one exists, so statements
 * issued between BeginTransaction and Commit or Rollback share it. Typed operations pass the
 * connection and transaction to a new Persistent<T> on each call, while expression-based
 * operations go through Table<T>, which receives this store itself. Positional "?" parameters are
 * filled in argument order, and null arguments are sent as DBNull.Value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace LANVATIA.Persistent
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another application domain use an instance
    /// by reference. The constructors that take a connection string open the connection at once,
    /// while the parameterless one leaves it null until ConnectionString is assigned.
    /// </summary>
    public class OleDbDataStore:MarshalByRefObject,IDbContext,IDisposable
    {
        #region 变量定义

        /// <summary>
        /// Shared by every command and by each Persistent&lt;T&gt; and Table&lt;T&gt; created here;
        /// null after the parameterless constructor.
        /// </summary>
        private OleDbConnection connection;
        /// <summary>
        /// Assigned by BeginTransaction; while it is non-null, each command created by this class
        /// is enlisted in it.
        /// </summary>
        private OleDbTransaction trans;
        /// <summary>
        /// Only writes the exception to the console and does not rethrow; Query rethrows after
        /// calling it. The inner catch covers a failure of the console write itself.
        /// </summary>
        private void handleError(Exception ex)
        {
            try
            {
                Console.WriteLine("数据库引擎执行异常 ex:{0}",ex);
            }
            catch (Exception e)
            {
                Console.WriteLine("数据库重连机制启动失败! ex:{0}",e);
            }
        }
        /// <summary>
        /// Returned by GetDatabaseName; only the two-argument constructor changes it.
        /// </summary>
        private string nameDataBase = "OLEDB";

        #endregion

        #region 构造方法

        /// <summary>
        /// Data methods need ConnectionString to be set first, because connection stays null here.
        /// </summary>
        public OleDbDataStore() { }
        /// <summary>
        /// An open failure propagates out of the constructor, so no half-built store is returned.
        /// </summary>
        public OleDbDataStore(string connectionString)
        {
            connection = new OleDbConnection(connectionString);
            connection.Open();
        }
        public OleDbDataStore(string connectionString,string nameDataBase="ORACLE")
        {
            // A non-empty name is stored in upper case, so "db2" becomes "DB2". Null or empty
            // keeps "OLEDB".
            if (nameDataBase != null && nameDataBase.Length > 0)
            {
                this.nameDataBase = nameDataBase.ToUpper();
            }          
            connection = new OleDbConnection(connectionString);
            connection.Open();
        }

        #endregion

        #region 公共属性

        public string ConnectionString
        {
            // Assigning a new connection string closes the current connection, replaces it and
            // opens the new one.
            set
            {
                if (connection != null) connection.Dispose();
                connection = new OleDbConnection(value);
                connection.Open();
            }
        }

        public string Db2Schema
        {
            set
            {
                // Single quotes are doubled so the value stays inside the literal: O'Neil becomes
                // 'O''Neil'. A null value produces SET CURRENT SCHEMA = ''.
                Execute(String.Format("SET CURRENT SCHEMA = '{0}'", value?.Replace("'", "''")));
            }
        }
        
        #endregion

        #region 数据引擎

        public string GetDatabaseName()
        {
            return nameDataBase;
        }
        
        #endregion

        #region 公共方法

        public void Dispose()
        {
            // The transaction is released before the connection it belongs to is closed.
            if (trans != null) { trans.Dispose(); }
            if (connection != null)
            {
                connection.Close();
                connection.Dispose();
            }
        }

        public void BeginTransaction()
        {
            // Needs an open connection. A second call replaces the stored transaction.
            trans = connection.BeginTransaction();
        }

        public void Commit()
        {
            // Throws NullReferenceException if BeginTransaction was never called. Rollback behaves
            // the same way.
            trans.Commit();
        }

        public void Rollback()
        {
            trans.Rollback();
        }

        /// <summary>
        /// Loads every row the reader returns into a new DataTable. On failure the exception is
        /// logged through handleError and then rethrown to the caller.
        /// </summary>
        public DataTable Query(string sql, params object[] args)
        {
            DataTable dt = null;
            try
            {
                using (OleDbCommand cmd = new OleDbCommand(sql, connection))
                {
                    if (trans != null) cmd.Transaction = trans;
                    foreach (object o in args)
                    {
                        if (o == null) cmd.Parameters.AddWithValue("?", DBNull.Value);
                        else cmd.Parameters.AddWithValue("?", o);
                    }
                    using (OleDbDataReader reader = cmd.ExecuteReader())
                    {
                        dt = new DataTable();
                        dt.Load(reader);
                    }
                    cmd.Parameters.Clear();
                }
                return dt;
            }
            catch (Exception ex)
            {
                handleError(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Builds the column list from the DataTable, e.g. columns Id and Name give "Id,Name,"
        /// trimmed to "Id,Name". A table with no columns makes Remove(-1, 1) throw
        /// ArgumentOutOfRangeException. Returns the summed row counts.
        /// </summary>
        public int Insert(string tableName, DataTable table)
        {
            int affectedRows = 0;
            string sql = null;
            string columnName = "";
            foreach (DataColumn column in table.Columns)
            {
                columnName += column.ColumnName + ",";
            }
            // The condition 1 <> 1 matches no row, so the select only supplies schema from which
            // OleDbCommandBuilder derives an INSERT with one "?" per selected column.
            using (OleDbCommand cmd = new OleDbCommand(String.Format("select {1} from {0} where 1 <> 1", tableName,columnName.Remove(columnName.Length-1,1)), connection))
            {
                if (trans != null) cmd.Transaction = trans;
                OleDbDataAdapter da = new OleDbDataAdapter(cmd);
                OleDbCommandBuilder builder = new OleDbCommandBuilder(da);
                sql = builder.GetInsertCommand().CommandText;
            }
            using (OleDbCommand cmd = new OleDbCommand(sql, connection))
            {
                if (trans != null) cmd.Transaction = trans;
                foreach (DataRow row in table.Rows)
                {
                    // Deleted rows are skipped, because their current values cannot be read.
                    if (row.RowState == DataRowState.Deleted) continue;
                    cmd.Parameters.Clear();
                    foreach (DataColumn column in table.Columns)
                    {
                        // Values are added in DataTable column order, the same order as the select
                        // list the INSERT was derived from, so positional parameters line up.
                        cmd.Parameters.AddWithValue("?", row[column.ColumnName]);
                    }
                    affectedRows += cmd.ExecuteNonQuery();
                }
            }
            return affectedRows;
        }

        /// <summary>
        /// The schema-only select * lets the command builder generate insert, update and delete
        /// commands for the table. DataAdapter.Update then applies each row according to its
        /// RowState. Added rows are inserted, Modified rows updated and Deleted rows deleted, while
        /// Unchanged rows are skipped. Generating update and delete needs a key in the database
        /// table.
        /// </summary>
        public int Update(string tableName, DataTable table)
        {
            int affectedRows = 0;
            using (OleDbCommand cmd = new OleDbCommand(String.Format("select * from {0} where 1 <> 1", tableName), connection))
            {
                if (trans != null) cmd.Transaction = trans;
                using (OleDbDataAdapter da = new OleDbDataAdapter(cmd))
                using (OleDbCommandBuilder builder = new OleDbCommandBuilder(da))
                {
                    da.AcceptChangesDuringFill = false;
                    affectedRows = da.Update(table);
                }
            }
            return affectedRows;
        }

        /// <summary>
        /// Deletes by the DataTable's PrimaryKey columns. With keys Id and Part the text is "DELETE
        /// FROM T WHERE 1=1 AND Id = ? AND Part = ? ". The leading 1=1 lets every key clause start
        /// with AND.
        /// </summary>
        public int Delete(string tableName, DataTable table)
        {
            int affectedRows = 0;
            DataColumn[] pks = table.PrimaryKey;
            if (pks.Length == 0)
            {
                throw new InvalidOperationException("Table must have at least one primary key column for delete operation.");
            }
            var commandBuilder = new StringBuilder("DELETE FROM " + tableName + " WHERE 1=1 ");
            foreach (DataColumn column in pks)
            {
                commandBuilder.Append("AND " + column.ColumnName + " = ? ");
            }
            using (OleDbCommand cmd = new OleDbCommand(commandBuilder.ToString(), connection))
            {
                if (trans != null) cmd.Transaction = trans;
                // Each row deletes the record with its own key values.
                foreach (DataRow row in table.Rows)
                {
                    cmd.Parameters.Clear();
                    foreach (DataColumn column in pks)
                    {
                        // OleDb binds by position, so values must be added in the same order as
                        // the key clauses. The parameter names are not used for matching.
                        cmd.Parameters.Add(new OleDbParameter(column.ColumnName, row[column]));
                    }
                    affectedRows += cmd.ExecuteNonQuery();
                }
            }

            return affectedRows;
        }

        /// <summary>
        /// A null expression returns the whole Table&lt;T&gt;. Otherwise Where narrows it, and the
        /// result is cast back to Table&lt;T&gt;.
        /// </summary>
        public Table<T> Select<T>(Expression<Func<T, bool>> expression) where T:new()
        {
            Table<T> table = new Table<T>(this);
            if (expression != null) table = (Table<T>)table.Where<T>(expression);
            return table;
        }
        #endregion

        #region 持久化方法

        public IList<T> Query<T>() where T : new()
        {
            // Each persistence call builds a fresh Persistent<T> over the current connection and
            // transaction, so no mapping state survives between calls.
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.Query();
        }

        public T QuerySingle<T>(string sql, params object[] args) where T : new()
        {
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.QuerySingle(sql, args);
        }

        public IList<T> Query<T>(string sql, params object[] args) where T : new()
        {
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.Query(sql, args);
        }

        public IList<T> QueryWithPage<T>(int page, int pageSize, string sql) where T : new()
        {
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.QueryWithPage(page, pageSize, sql);
        }

        public IList<T> Query<T>(string sql) where T : new()
        {
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.Query(sql);
        }

        public T QuerySingle<T>(string sql) where T : new()
        {
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.QuerySingle(sql);
        }

        /// <summary>
        /// The procedure name is the command text. Arguments are bound positionally, and the return
        /// value is the affected-row count reported by ExecuteNonQuery.
        /// </summary>
        public int CallStoreProcedure(string procedure, params object[] args)
        {
            int result = 0;
            using (OleDbCommand cmd = new OleDbCommand(procedure, connection))
            {
                if (trans != null) cmd.Transaction = trans;
                foreach (object o in args)
                {
                    if (o == null) cmd.Parameters.AddWithValue("?", DBNull.Value);
                    else cmd.Parameters.AddWithValue("?", o);
                }
                cmd.CommandType = CommandType.StoredProcedure;
                result = cmd.ExecuteNonQuery();
            }
            return result;
        }

        /// <summary>
        /// Inputs are added first and outputs after them, so the procedure's output parameters must
        /// follow its inputs. Each output is declared as VarChar of size 1000. Any failure is
        /// rethrown as a new Exception that carries the procedure name and the full text of the
        /// original exception.
        /// </summary>
        public string[] CallStoreProcedure(string procedureName, object[] inParams, string[] outParams)
        {
            string[] result;
            OleDbParameter oleDbParameter;
            try
            {
                using (OleDbCommand com = new OleDbCommand(procedureName, connection))
                {
                    if (trans != null)
                    {
                        com.Transaction = trans;
                    }
                    com.CommandType = CommandType.StoredProcedure;
                    foreach (object inParam in inParams)
                    {
                        com.Parameters.AddWithValue("?", inParam == null ? DBNull.Value : inParam);
                    }
                    foreach (var outParam in outParams)
                    {
                        oleDbParameter = new OleDbParameter(outParam, OleDbType.VarChar, 1000);
                        oleDbParameter.Direction = ParameterDirection.Output;
                        com.Parameters.Add(oleDbParameter);
                    }
                    com.ExecuteNonQuery();
                    // Output values are returned in the order of outParams.
                    result = com.Parameters.Cast<OleDbParameter>().Where(x => x.Direction == ParameterDirection.Output).Select(x => x.Value.ToString()).ToArray();
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"调用存储过程【{procedureName}】出错:" + ex.ToString());
            }
            return result;
        }

        /// <summary>
        /// Returns the affected-row count reported by ExecuteNonQuery.
        /// </summary>
        public int Execute(string sql, params object[] args)
        {
            int result = 0;
            using (OleDbCommand cmd = new OleDbCommand(sql, connection))
            {
                if (trans != null) cmd.Transaction = trans;
                foreach (object o in args)
                {
                    if (o == null) cmd.Parameters.AddWithValue("?", DBNull.Value);
                    else cmd.Parameters.AddWithValue("?", o);
                }
                result = cmd.ExecuteNonQuery();
            }
            return result;
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query yields no rows.
        /// </summary>
        public object QueryScalar(string sql, params object[] args)
        {
            object result = null;
            using (OleDbCommand cmd = new OleDbCommand(sql, connection))
            {
                if (trans != null) cmd.Transaction = trans;
                foreach (object o in args)
                {
                    if (o == null) cmd.Parameters.AddWithValue("?", DBNull.Value);
                    else cmd.Parameters.AddWithValue("?", o);
                }
                result = cmd.ExecuteScalar();
            }
            return result;
        }

        public int Insert<T>(T obj) where T : new()
        {
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.Insert(obj);
        }

        public int Insert<T>(string table, T obj) where T : new()
        {
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.Insert(table, obj);
        }

        /// <summary>
        /// One Persistent&lt;T&gt; serves the whole list, and the per-object counts are summed. No
        /// transaction is begun here, so rows written before a failure remain unless the caller's
        /// transaction is rolled back.
        /// </summary>
        public int Insert<T>(IList<T> list) where T : new()
        {
            int result = 0;
            Persistent<T> pst = new Persistent<T>(connection, trans);
            foreach (T o in list)
            {
                result += pst.Insert(o);
            }
            return result;
        }

        public int Insert<T>(string table, IList<T> list) where T : new()
        {
            int result = 0;
            Persistent<T> pst = new Persistent<T>(connection, trans);
            foreach (T o in list)
            {
                result += pst.Insert(table, o);
            }
            return result;
        }

        public int Update<T>(T obj) where T : new()
        {
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.Update(obj);
        }

        public int Update<T>(string table, T obj) where T : new()
        {
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.Update(table, obj);
        }

        /// <summary>
        /// Objects are updated one at a time, each through the same Persistent&lt;T&gt;, and the
        /// counts are added up.
        /// </summary>
        public int Update<T>(IList<T> list) where T : new()
        {
            int result = 0;
            Persistent<T> pst = new Persistent<T>(connection, trans);
            foreach (T o in list)
            {
                result += pst.Update(o);
            }
            return result;
        }

        public int Update<T>(string table, IList<T> list) where T : new()
        {
            int result = 0;
            Persistent<T> pst = new Persistent<T>(connection, trans);
            foreach (T o in list)
            {
                result += pst.Update(table, o);
            }
            return result;
        }

        public int Delete<T>(T obj) where T : new()
        {
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.Delete(obj);
        }

        public int Delete<T>(string table, T obj) where T : new()
        {
            Persistent<T> pst = new Persistent<T>(connection, trans);
            return pst.Delete(table, obj);
        }

        /// <summary>
        /// Each object is deleted by its own call, and the returned counts are summed.
        /// </summary>
        public int Delete<T>(IList<T> list) where T : new()
        {
            int result = 0;
            Persistent<T> pst = new Persistent<T>(connection, trans);
            foreach (T o in list)
            {
                result += pst.Delete(o);
            }
            return result;
        }

        public int Delete<T>(string table, IList<T> list) where T : new()
        {
            int result = 0;
            Persistent<T> pst = new Persistent<T>(connection, trans);
            foreach (T o in list)
            {
                result += pst.Delete(table, o);
            }
            return result;
        }

        /// <summary>
        /// Returns the values grouped by column: result[i] holds every row's value of column i as
        /// text. For 2 columns and 3 rows it returns two lists of three strings. DBNull values
        /// become "". A columncount larger than the reader's field count throws when the first row
        /// is read.
        /// </summary>
        public List<string>[] Query_Reader(string cmd, int columncount)
        {
            List<string>[] result = new List<string>[columncount];
            for (int i = 0; i < columncount; i++)
            {
                result[i] = new List<string>();
            }
            using (OleDbCommand command = new OleDbCommand(cmd, connection))
            {
                if (trans != null) command.Transaction = trans;
                using (OleDbDataReader dbReader = command.ExecuteReader())
                {
                    while (dbReader.Read())
                    {
                        for (int i = 0; i < columncount; i++)
                        {
                            result[i].Add(dbReader[i].ToString());
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// The sql select defines the table and columns from which OleDbCommandBuilder derives the
        /// insert, update and delete commands. A null table returns 0 without touching the
        /// database.
        /// </summary>
        public int Update(DataTable changes, string sql)
        {
            if (changes == null) return 0;
            OleDbDataAdapter dataAdapter = new OleDbDataAdapter(sql, connection);
            // The generated commands take the select command's transaction.
            if (trans != null) dataAdapter.SelectCommand.Transaction = trans;
            // Columns missing from the adapter schema are added rather than rejected.
            dataAdapter.MissingSchemaAction = MissingSchemaAction.Add;
            OleDbCommandBuilder builder = new OleDbCommandBuilder(dataAdapter);
            return dataAdapter.Update(changes);
        }

        /// <summary>
        /// The expression-based query, update and delete calls each hand the work to a new
        /// Table&lt;T&gt; bound to this store, so they run on its connection and transaction.
        /// </summary>
        public IList<T> Query<T>(Expression<Func<T, bool>> expression) where T:new()  
        {
            Table<T> table = new Table<T>(this);
            return table.Query(expression);
        }

        public int Update<T>(Expression<Func<T, bool>> expression, Expression<Func<T, T>> updater) where T:new()
        {
            Table<T> table = new Table<T>(this);
            return table.Update(expression, updater);
        }

        public int Delete<T>(Expression<Func<T, bool>> expression) where T:new()
        {
            Table<T> table = new Table<T>(this);
            return table.Delete(expression);
        }
        #endregion
    }
}
