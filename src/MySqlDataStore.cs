/*
 * Runs SQL against one MySQL connection and, once BeginTransaction has been called, attaches the
 * current transaction to most commands it builds. Plain SQL calls take '?' placeholders, which
 * ReplaceParameters turns into @param0, @param1 and so on, matched to the arguments by position.
 * DataTable methods use a MySqlCommandBuilder to generate their insert, update and delete
 * statements from a select over the destination table. Typed object calls create a fresh
 * MySqlPersistent<T> for each call, passing in the shared connection and transaction, and
 * expression calls go through a Table<T> bound to this store. Dispose ends both the transaction
 * and the connection.
 */
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Text;

namespace LANVATIA.Persistent
{
    public class MySqlDataStore : MarshalByRefObject, IDbContext
    {
        /// <summary>
        /// Shared by every command this store creates, whichever constructor supplied it; Dispose
        /// closes and disposes it.
        /// </summary>
        private MySqlConnection connection;
        /// <summary>
        /// 事务
        /// </summary>
        private MySqlTransaction trans=null;
        /// <summary>
        /// Fixed string that GetDatabaseName hands back to callers.
        /// </summary>
        private string nameDataBase = "MYSQL";
       

        /// <summary>
        /// The connection is opened here, so the command methods can execute straight away.
        /// </summary>
        public MySqlDataStore(string connectionString)
        {
            connection = new MySqlConnection(connectionString);
            connection.Open();
        }

        /// <summary>
        /// The supplied connection is not opened here, so methods that execute commands directly
        /// need it to be open already. Dispose still closes and disposes it, so the store takes
        /// ownership of it.
        /// </summary>
        public MySqlDataStore(MySqlConnection connection)
        {  
            this.connection = connection;
        }

        
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // The transaction is disposed before the connection is closed. Under ADO.NET,
            // disposing a transaction that was never committed rolls it back.
            if (this.trans != null)
            {
                this.trans.Dispose();
            }
            if (this.connection != null)
            {
                this.connection.Close();
                this.connection.Dispose();
            }

        }
        /// <summary>
        /// 开启事务
        /// </summary>
        public void BeginTransaction()
        {
            // From this point, commands that check the trans field run inside this transaction.
            // Commit and Rollback need this call first, because trans starts out null.
            this.trans = this.connection.BeginTransaction();
        }

        /// <summary>
        /// 获取数据库类型
        /// </summary>
        /// <returns></returns>
        public string GetDatabaseName()
        {
            return this.nameDataBase;
        }
        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit()
        {
            // Throws NullReferenceException if BeginTransaction has not been called, since trans
            // is still null.
            this.trans.Commit();
        }
        /// <summary>
        /// 回滚事务
        /// </summary>
        public void Rollback()
        {
            this.trans.Rollback();
        }
        #region Linq
        /// <summary>
        /// Returns a Table&lt;T&gt; bound to this store, filtered when an expression is given. No query is run here.
        /// </summary>
        public Table<T> Select<T>(Expression<Func<T, bool>> expression) where T : new()
        {
            // No SQL runs here. The cast needs Where to return a Table<T>, so the caller gets back
            // the same queryable type.
            Table<T> table = new Table<T>(this);
            if (expression != null) table = (Table<T>)table.Where(expression);
            return table;
        }
        #endregion  Linq

        #region Query and Execute Scalar
        public DataTable Query(string sql, params object[] args)
        {
            DataTable result = null;
            sql = ReplaceParameters(sql);
            using (MySqlCommand cmd = new MySqlCommand(sql, this.connection))
            {
                if (trans != null) cmd.Transaction = trans;
                for (int i = 0; i < args.Length; i++)
                {
                    // A null argument is sent as DBNull.Value so that the database receives SQL
                    // NULL and not an unset parameter.
                    if (args[i] == null) cmd.Parameters.AddWithValue(string.Format("@param{0}", i), DBNull.Value);
                    else
                        cmd.Parameters.AddWithValue(string.Format("@param{0}", i), args[i]);
                }
                using (MySqlDataAdapter sda = new MySqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    sda.Fill(ds);
                    // Only the first result set is returned, even when the SQL produces several.
                    result = ds.Tables[0];
                }
            }
            return result;
        }

        #endregion

        #region DataTable Update
        /// <summary>
        /// Insert the rows of a DataTable into a table
        /// </summary>
        /// <param name="tableName">Destination table name</param>
        /// <param name="table">DataTable to copy from</param>
        /// <returns>Row number effected</returns>
        public int Insert(string tableName, DataTable table)
        {
            int rowEffects = 0;
            // Receives the generated INSERT text, which is then reused with fresh values for every
            // row.
            string insertClause = null;

            // Get InsertCommand
            using (MySqlCommand selectCmd = new MySqlCommand(string.Format("select * from {0} where 1 <> 1", tableName), this.connection))
            {
                // The select is built with "where 1 <> 1", so it returns no rows but still gives
                // the command builder the column schema it needs.
                if (trans != null) selectCmd.Transaction = trans;
                MySqlDataAdapter da = new MySqlDataAdapter(selectCmd);
                MySqlCommandBuilder cb = new MySqlCommandBuilder(da);
                // The builder names its insert parameters @p1, @p2 and so on, in the destination
                // table's column order.
                insertClause = cb.GetInsertCommand().CommandText;
            }

            using (MySqlCommand insertCmd = new MySqlCommand(insertClause, this.connection))
            {
                if (trans != null) insertCmd.Transaction = trans;
                foreach (DataRow row in table.Rows)
                {
                    // Values in a deleted row cannot be read (ADO.NET throws
                    // DeletedRowInaccessibleException), so these rows are skipped.
                    if (row.RowState == DataRowState.Deleted) continue;
                    // The command object is reused for every row, so the previous row's parameters
                    // must be removed first.
                    insertCmd.Parameters.Clear();
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        // Generated insert parameters are named @p1, @p2 and so on, hence i + 1. Columns
                        // are matched by position, so the DataTable's column order must match the
                        // destination table's.
                        insertCmd.Parameters.AddWithValue(string.Format("@p{0}", i + 1), row[table.Columns[i].ColumnName]);
                    }
                    // Adds up the affected-row counts. For example, three rows with one insert
                    // each return 3.
                    rowEffects += insertCmd.ExecuteNonQuery();
                }
            }
            return rowEffects;
        }

        /// <summary>
        /// Apply the changes of a DataTable to a table
        /// </summary>
        /// <param name="tableName">Destination table name</param>
        /// <param name="table">DataTable to copy from</param>
        /// <returns>Row number effected</returns>
        public int Update(string tableName, DataTable table)
        {
            // DataAdapter.Update decides per row from its RowState: Added rows are inserted,
            // Modified rows updated and Deleted rows deleted. Unchanged rows are left alone.
            int rowEffects = 0;

            // Get Insert/Update/Delete command
            using (MySqlCommand selectCmd = new MySqlCommand(string.Format("select * from {0} where 1 <> 1", tableName), this.connection))
            {
                using (MySqlDataAdapter da = new MySqlDataAdapter(selectCmd))
                {
                    using (MySqlCommandBuilder cb = new MySqlCommandBuilder(da))
                    {
                        // These settings only affect Fill. The Update call below works from the
                        // row states already in the table.
                        da.AcceptChangesDuringFill = false;
                        da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                        // By default the adapter calls AcceptChanges on each row it applies, so
                        // calling again with the same table changes nothing for those rows.
                        rowEffects = da.Update(table);
                    }
                }
            }
            return rowEffects;
        }
        /// <summary>
        /// Delete as record base on primary key
        /// For this method, table must contains primary key and the schema of the data table must be created
        /// </summary>
        /// <param name="tableName">Destination table name</param>
        /// <param name="table">DataTable to copy from</param>
        /// <returns>Row number effected</returns>
        public int Delete(string tableName, DataTable table)
        {
            int rowEffects = 0;
            // The key comes from the DataTable's own schema, not from the database, so the caller
            // must have set PrimaryKey.
            DataColumn[] pkeyCols = table.PrimaryKey;
            if (pkeyCols.Length == 0)
            {
                throw new InvalidOperationException("Table must have at least one primary key column for delete operation.");
            }
            // "WHERE 1=1" lets each key column be appended with a uniform " AND ". For keys Id and
            // Code, the text is "DELETE FROM t WHERE 1=1  AND Id = @Id  AND Code = @Code ".
            StringBuilder sql = new StringBuilder("DELETE FROM " + tableName + " WHERE 1=1 ");
            // Build the sql statement
            foreach (DataColumn pkeyCol in pkeyCols)
            {
                // Add sample WHERE clause
                sql.Append(" AND " + pkeyCol.ColumnName + " = @" + pkeyCol.ColumnName + " ");
            }

            // Create sqlcommand
            using (MySqlCommand cmd = new MySqlCommand(sql.ToString(), this.connection))
            {
                // Each row deletes the record with its own key values.
                foreach (DataRow row in table.Rows)
                {
                    cmd.Parameters.Clear();
                    foreach (DataColumn pkeyCol in pkeyCols)
                    {
                        // Parameter names match the @column placeholders in the statement, and
                        // each one takes that row's key value.
                        cmd.Parameters.Add(new MySqlParameter("@" + pkeyCol.ColumnName, row[pkeyCol]));
                    }
                    // A row whose key matches nothing adds 0 to the total.
                    rowEffects += cmd.ExecuteNonQuery();
                }
            }
            return rowEffects;
        }

        #endregion DataTable Update

        #region Object Persistence
        public IList<T> Query<T>() where T : new()
        {
            // Each typed call builds its own MySqlPersistent<T>. The transaction passed is
            // whatever trans holds at the moment of the call.
            MySqlPersistent<T> db = new MySqlPersistent<T>(this.connection, this.trans);
            return db.Query();
        }

        public T QuerySingle<T>(string sql, params object[] args) where T : new()
        {


            MySqlPersistent<T> db = new MySqlPersistent<T>(this.connection, this.trans);
            return db.QuerySingle(sql, args);
        }

        public IList<T> Query<T>(string sql, params object[] args) where T : new()
        {
            MySqlPersistent<T> db = new MySqlPersistent<T>(this.connection, this.trans);
            return db.Query(sql, args);
        }

        /// <summary>
        /// page and pageSize are passed through unchanged to MySqlPersistent&lt;T&gt;.QueryWithPage
        /// together with the SQL.
        /// </summary>
        public IList<T> QueryWithPage<T>(int page, int pageSize, string sql) where T : new()
        {
            MySqlPersistent<T> db = new MySqlPersistent<T>(this.connection, this.trans);
            return db.QueryWithPage(page, pageSize, sql);
        }

        public IList<T> Query<T>(string sql) where T : new()
        {
            MySqlPersistent<T> db = new MySqlPersistent<T>(this.connection, this.trans);
            return db.Query(sql);
        }

        public T QuerySingle<T>(string sql) where T : new()
        {
            MySqlPersistent<T> db = new MySqlPersistent<T>(this.connection, this.trans);
            return db.QuerySingle(sql);
        }


        #endregion Object Persistence

        #region Call Stored Procedure

        /// <summary>
        /// Returns the count from ExecuteNonQuery for the procedure call.
        /// </summary>
        public int CallStoreProcedure(string procedure, params object[] args)
        {
            int result = 0;
            using (MySqlCommand cmd = new MySqlCommand(procedure, connection))
            {
                if (trans != null) cmd.Transaction = trans;
                cmd.CommandType = CommandType.StoredProcedure;
                // MySql.Data matches arguments to the procedure's parameters by name, so the
                // declared parameters are read first and the arguments fill them by position.
                MySqlCommandBuilder.DeriveParameters(cmd);
                // Arguments fill the derived parameters in declaration order. More arguments than
                // parameters throws an index error, and fewer leaves the remaining parameters
                // without a value.
                for (int i = 0; i < args.Length; i++)
                {
                    // A null argument is sent as DBNull.Value so the procedure receives SQL NULL.
                    cmd.Parameters[i].Value = args[i] == null ? DBNull.Value : args[i];
                }
                result = cmd.ExecuteNonQuery();
            }
            return result;
        }

        /// <summary>
        /// The inputs fill the procedure's declared input parameters by position; the outputs are
        /// returned as strings in the order of outParams.
        /// </summary>
        public string[] CallStoreProcedure(string procedureName, object[] inParams, string[] outParams)
        {
            string[] result;
            try
            {
                using (MySqlCommand cmd = new MySqlCommand(procedureName, connection))
                {
                    if (trans != null) cmd.Transaction = trans;
                    cmd.CommandType = CommandType.StoredProcedure;
                    MySqlCommandBuilder.DeriveParameters(cmd);
                    // Every parameter whose direction is not Output counts as an input here, so
                    // InputOutput parameters also take a value from inParams in sequence.
                    MySqlParameter[] inputs = cmd.Parameters.Cast<MySqlParameter>().Where(x => x.Direction != ParameterDirection.Output).ToArray();
                    for (int i = 0; i < inParams.Length; i++)
                    {
                        inputs[i].Value = inParams[i] == null ? DBNull.Value : inParams[i];
                    }
                    cmd.ExecuteNonQuery();
                    // Output names are given without '@'. For example, outParams {"total"} reads
                    // the value of @total after execution.
                    result = outParams.Select(x => cmd.Parameters["@" + x].Value.ToString()).ToArray();
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose message holds the procedure
                // name and the full text of the original exception. The original is not kept as
                // InnerException.
                throw new Exception(string.Format("调用存储过程【{0}】出错:", procedureName) + ex.ToString());
            }
            return result;
        }

        #endregion Call Stored Procedure



        private string ReplaceParameters(string sql)
        {
            StringBuilder sb = new StringBuilder();
            int j = 0;
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '?')
                {
                    sb.Append("@param" + j.ToString() + " ");
                    j++;
                }
                else
                {
                    sb.Append(sql[i]);
                }
            }
            return sb.ToString();
        }

        #region Execute and QueryScalar
        /// <summary>
        /// Uses the same placeholder and null handling as Query and returns the affected-row count
        /// from ExecuteNonQuery.
        /// </summary>
        public int Execute(string sql, params object[] args)
        {
            int rowEffect = 0;
            sql = ReplaceParameters(sql);
            using (MySqlCommand cmd = new MySqlCommand(sql, this.connection))
            {
                if (trans != null) cmd.Transaction = trans;
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == null) cmd.Parameters.AddWithValue(string.Format("@param{0}", i), DBNull.Value);
                    else
                        cmd.Parameters.AddWithValue(string.Format("@param{0}", i), args[i]);
                }
                
                rowEffect = cmd.ExecuteNonQuery();
            }
            return rowEffect;
        }

        /// <summary>
        /// ExecuteScalar returns the first column of the first row, null when there are no rows,
        /// and DBNull.Value when that column is NULL.
        /// </summary>
        public object QueryScalar(string sql, params object[] args)
        {
            object result = null;
            sql = ReplaceParameters(sql);
            using (MySqlCommand cmd = new MySqlCommand(sql, this.connection))
            {
                if (trans != null) cmd.Transaction = trans;
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == null) cmd.Parameters.AddWithValue(string.Format("@param{0}", i), DBNull.Value);
                    else
                        cmd.Parameters.AddWithValue(string.Format("@param{0}", i), args[i]);
                }
                result = cmd.ExecuteScalar();
            }
            return result;
        }
        #endregion Execute and QueryScalar

        #region Insert List Object

        public int Insert<T>(T obj) where T : new()
        {
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            return db.Insert(obj);
        }

        public int Insert<T>(string table, T obj) where T : new()
        {
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            return db.Insert(table, obj);
        }

        /// <summary>
        /// Objects are inserted one at a time and their counts added up. Without a begun
        /// transaction, rows already inserted stay in place if a later insert throws.
        /// </summary>
        public int Insert<T>(IList<T> list) where T : new()
        {
            int eff = 0;
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                eff += db.Insert(obj);
            }
            return eff;
        }

        /// <summary>
        /// Same as the list overload above, except that every object goes to the named table.
        /// </summary>
        public int Insert<T>(string table, IList<T> list) where T : new()
        {
            int eff = 0;
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                eff += db.Insert(table, obj);
            }
            return eff;
        }


        public int Update<T>(T obj) where T : new()
        {
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            return db.Update(obj);
        }

        public int Update<T>(string table, T obj) where T : new()
        {
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            return db.Update(table, obj);
        }

        /// <summary>
        /// Applies each object's update in list order and returns the summed count.
        /// </summary>
        public int Update<T>(IList<T> list) where T : new()
        {
            int eff = 0;
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                eff += db.Update(obj);
            }
            return eff;
        }

        public int Update<T>(string table, IList<T> list) where T : new()
        {
            int eff = 0;
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                eff += db.Update(table, obj);
            }
            return eff;
        }

        // Delete
        public int Delete<T>(T obj) where T : new()
        {
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            return db.Delete(obj);
        }

        public int Delete<T>(string table, T obj) where T : new()
        {
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            return db.Delete(table, obj);
        }

        /// <summary>
        /// Deletes each object separately. Objects that match no row add 0 to the total.
        /// </summary>
        public int Delete<T>(IList<T> list) where T : new()
        {
            int eff = 0;
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                eff += db.Delete(obj);
            }
            return eff;
        }

        public int Delete<T>(string table, IList<T> list) where T : new()
        {
            int eff = 0;
            MySqlPersistent<T> db = new MySqlPersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                eff += db.Delete(table, obj);
            }
            return eff;
        }
        #endregion List Object

        #region Reader, Changes and Linq
        /// <summary>
        /// Returns one list per column, each holding that column's values as strings in row order.
        /// </summary>
        public List<string>[] Query_Reader(string cmd, int columncount)
        {
            // columncount sets how many lists are created and how many fields are read from each
            // row. A value larger than the reader's field count makes reader[i] throw.
            List<string>[] result = new List<string>[columncount];
            for (int i = 0; i < columncount; i++)
            {
                result[i] = new List<string>();
            }
            using (MySqlCommand command = new MySqlCommand(cmd, this.connection))
            {
                if (trans != null) command.Transaction = trans;
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        for (int i = 0; i < columncount; i++)
                        {
                            // A NULL column value becomes an empty string, because DBNull.ToString
                            // returns String.Empty.
                            result[i].Add(reader[i].ToString());
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The command builder derives the insert, update and delete commands from the select in
        /// sql; a null change table returns 0.
        /// </summary>
        public int Update(DataTable changes, string sql)
        {
            // A null change table returns 0 without touching the database.
            if (changes == null) return 0;
            // The command builder derives its commands from the select in sql, so that select
            // should read from a single table and include its key columns.
            using (MySqlDataAdapter da = new MySqlDataAdapter(sql, this.connection))
            {
                da.MissingSchemaAction = MissingSchemaAction.Add;
                using (MySqlCommandBuilder cb = new MySqlCommandBuilder(da))
                {
                    // Returns the total number of rows inserted, updated and deleted from the
                    // changes table.
                    return da.Update(changes);
                }
            }
        }

        public IList<T> Query<T>(Expression<Func<T, bool>> expression) where T : new()
        {
            Table<T> table = new Table<T>(this);
            // The expression is handed to Table<T>.Query, and the result list comes from there.
            return table.Query(expression);
        }

        public int Update<T>(Expression<Func<T, bool>> expression, Expression<Func<T, T>> updater) where T : new()
        {
            Table<T> table = new Table<T>(this);
            // Rows matching expression are changed as updater describes, through Table<T>. The
            // affected count is returned.
            return table.Update(expression, updater);
        }

        public int Delete<T>(Expression<Func<T, bool>> expression) where T : new()
        {
            Table<T> table = new Table<T>(this);
            // Removes the rows matching expression through Table<T> and returns the affected
            // count.
            return table.Delete(expression);
        }
        #endregion Reader, Changes and Linq

    }
}
