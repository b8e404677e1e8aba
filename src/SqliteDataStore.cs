/*
 * Implements IDbContext over one SQLite connection, with raw SQL calls, DataTable-based insert,
 * update and delete, and object mapping by type. The typed methods each build a
 * SqlitePersistent<T> over the shared connection and current transaction and hand the work to it.
 * The expression methods instead pass this store into a Table<T>. The trans field is the shared
 * state: BeginTransaction sets it, Commit or Rollback clears it, and methods that attach it to
 * their commands run inside that transaction until then. Dispose releases both the transaction and
 * the connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Data;
using System.Data.SQLite;

namespace LANVATIA.Persistent
{
    public class SqliteDataStore : MarshalByRefObject, IDbContext
    {
        /// <summary>
        /// The one connection every method uses. The string constructor opens it, while the other
        /// constructor takes it as given; Dispose closes and disposes it either way, including a
        /// connection the caller passed in.
        /// </summary>
        private SQLiteConnection connection;
        /// <summary>
        /// Fixed name returned by GetDatabaseName; nothing here changes it.
        /// </summary>
        private string nameDataBase = "SQLITE";
        /// <summary>
        /// Null outside a transaction. Each SqlitePersistent receives its value when made, so a
        /// typed call sees whichever transaction is current at that moment.
        /// </summary>
        private SQLiteTransaction trans;

        public SqliteDataStore(string connectionString)
        {
            connection = new SQLiteConnection(connectionString);
            connection.Open();
        }

        public SqliteDataStore(SQLiteConnection connection)
        {
            // The connection is stored as is and not opened here, so the caller must open it
            // before commands or BeginTransaction run.
            this.connection = connection;
        }

        public void Dispose()
        {
            // The transaction is released before the connection it belongs to; one still open here
            // is disposed without a Commit call.
            if (trans != null)
            {
                trans.Dispose();
            }
            if (connection != null)
            {
                connection.Close();
                connection.Dispose();
            }
        }

        public string GetDatabaseName()
        {
            return nameDataBase;
        }

        public void BeginTransaction()
        {
            this.trans = this.connection.BeginTransaction();
        }

        /// <summary>
        /// Commit and Rollback need an earlier call to BeginTransaction, because trans stays null
        /// until then. Both clear it again: SQLite refuses a command given a finished transaction.
        /// </summary>
        public void Commit()
        {
            trans.Commit();
            trans = null;
        }

        public void Rollback()
        {
            trans.Rollback();
            trans = null;
        }
        /// <summary>
        /// A null expression returns the whole Table&lt;T&gt;; otherwise the cast needs
        /// Table&lt;T&gt;.Where to return a Table&lt;T&gt;, or an InvalidCastException follows.
        /// </summary>
        public Table<T> Select<T>(Expression<Func<T, bool>> expression) where T : new()
        {
            Table<T> q = new Table<T>(this);
            if (expression != null) q = (Table<T>)q.Where(expression);
            return q;
        }
        
        public DataTable Query(string sql, params object[] args)
        {
            DataTable dt = null;
            using (var cmd = new SQLiteCommand(sql, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                // Unnamed parameters bind by position, so args[0] fills the first '?'.
                foreach (object p in args)
                {
                    // A null argument is bound as DBNull.Value so SQLite receives NULL.
                    if (p == null)
                        cmd.Parameters.AddWithValue(null, DBNull.Value);
                    else
                        cmd.Parameters.AddWithValue(null, p);
                }
                using (var da = new SQLiteDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    // Fill puts each result set into its own DataTable; only the first is
                    // returned, so results of later statements in sql are dropped.
                    da.Fill(ds);
                    dt = ds.Tables[0];
                }
            }
            return dt;
        }

        public int Insert(string tableName, DataTable table)
        {
            int rows = 0;
            string cmdTxt = null;
            // The predicate 1 <> 1 matches no row, so this select only supplies the table's column
            // schema, from which the command builder writes the INSERT text.
            using (var cmd = new SQLiteCommand(string.Format("select * from {0} where 1 <> 1", tableName), connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                var da = new SQLiteDataAdapter(cmd);
                var cb = new SQLiteCommandBuilder(da);
                cmdTxt = cb.GetInsertCommand().CommandText;
            }
            // The generated INSERT text is reused for every row; only its parameter values change.
            using (var cmd = new SQLiteCommand(cmdTxt, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                foreach (DataRow dr in table.Rows)
                {
                    // Rows marked Deleted are skipped, since reading their current values throws.
                    if (dr.RowState == DataRowState.Deleted)
                        continue;
                    // Parameters are cleared per row so values from the previous row never carry
                    // over.
                    cmd.Parameters.Clear();
                    for (int i = 0; i < table.Columns.Count; i++)
                    {
                        // Column i is bound as @param{i+1}, so the third column fills @param3; the
                        // DataTable's columns must therefore be in the same order as the target
                        // table's columns.
                        cmd.Parameters.AddWithValue(string.Format("@param{0}", i + 1), dr[table.Columns[i].ColumnName]);
                    }
                    rows += cmd.ExecuteNonQuery();
                }
            }
            return rows;
        }

        public int Update(string tableName, DataTable table)
        {
            int rows = 0;
            using (var cmd = new SQLiteCommand(string.Format("select * from {0} where 1 <> 1", tableName), connection))
            {
                using (SQLiteDataAdapter da = new SQLiteDataAdapter(cmd))
                {
                    using (SQLiteCommandBuilder cb = new SQLiteCommandBuilder(da))
                    {
                        da.AcceptChangesDuringFill = false;
                        da.MissingSchemaAction = MissingSchemaAction.AddWithKey;
                        // The adapter applies each row by its RowState: Added rows are inserted,
                        // Modified rows updated, Deleted rows deleted, and Unchanged rows skipped.
                        // The result is the sum of affected rows.
                        rows = da.Update(table);
                    }
                }
            }
            return rows;
        }

        public int Delete(string tableName, DataTable table)
        {
            int rows = 0;
            var primaryKeys = table.PrimaryKey;
            if (primaryKeys.Length == 0)
            {
                throw new InvalidOperationException("Table must have at least one primary key column for delete operation.");
            }
            // The WHERE 1=1 start lets every key add an AND clause. With keys Id and Lang the text
            // becomes DELETE FROM T WHERE 1=1 AND Id = @Id AND Lang = @Lang, with parameters named
            // after the key columns.
            var sqlBuilder = new System.Text.StringBuilder("DELETE FROM " + tableName + " WHERE 1=1 ");
            foreach (var key in primaryKeys)
            {
                sqlBuilder.Append("AND " + key.ColumnName + " = @" + key.ColumnName + " ");
            }
            using (var cmd = new SQLiteCommand(sqlBuilder.ToString(), connection))
            {
                // Each row deletes the record with its own key values.
                foreach (DataRow row in table.Rows)
                {
                    cmd.Parameters.Clear();
                    foreach (var key in primaryKeys)
                    {
                        // Each key value is read from the row's own column, so one row deletes at
                        // most the record matching its full key.
                        cmd.Parameters.Add(new SQLiteParameter("@" + key.ColumnName, row[key]));
                    }
                    rows += cmd.ExecuteNonQuery();
                }
            }
            return rows;
        }

        /// <summary>
        /// Each typed method makes a fresh SqlitePersistent&lt;T&gt; for one call, and nothing is
        /// kept between calls.
        /// </summary>
        public IList<T> Query<T>() where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.Query();
        }

        public T QuerySingle<T>(string sql, params object[] args) where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.QuerySingle(sql, args);
        }

        public IList<T> Query<T>(string sql, params object[] args) where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.Query(sql, args);
        }

        public IList<T> QueryWithPage<T>(int page, int pageSize, string sql) where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.QueryWithPage(page, pageSize, sql);
        }

        public IList<T> Query<T>(string sql) where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.Query(sql);
        }

        public T QuerySingle<T>(string sql) where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.QuerySingle(sql);
        }

        public int CallStoreProcedure(string procedure, params object[] args)
        {
            int rows = 0;
            using (var cmd = new SQLiteCommand(procedure, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                // A null argument is bound as DBNull.Value.
                foreach (object p in args)
                {
                    if (p == null)
                        cmd.Parameters.AddWithValue("@", DBNull.Value);
                    else
                        cmd.Parameters.AddWithValue("@", p);
                }
                cmd.CommandType = CommandType.StoredProcedure;
                rows = cmd.ExecuteNonQuery();
            }
            return rows;
        }

        public int Execute(string sql, params object[] args)
        {
            int rows = 0;
            System.Text.StringBuilder sqlBuilder = new System.Text.StringBuilder();
            int argNum = 0;
            // Each '?' is replaced by a numbered name plus a space, counting from 0. For example,
            // a = ? and b = ? becomes a = @param0  and b = @param1, with the extra space harmless
            // to SQL.
            for (int i = 0; i < sql.Length; i++)
            {
                if (sql[i] == '?')
                {
                    sqlBuilder.Append("@param" + argNum.ToString() + " ");
                    argNum++;
                }
                else
                {
                    sqlBuilder.Append(sql[i]);
                }
            }
            sql = sqlBuilder.ToString();
            using (var cmd = new SQLiteCommand(sql, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                // Argument i fills @param{i}, so args must follow the order of the placeholders.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == null)
                        cmd.Parameters.AddWithValue("@param" + i.ToString(), DBNull.Value);
                    else
                        cmd.Parameters.AddWithValue("@param" + i.ToString(), args[i]);
                }
                rows = cmd.ExecuteNonQuery();
            }
            return rows;
        }

        public object QueryScalar(string sql, params object[] args)
        {
            object obj = null;
            using (var cmd = new SQLiteCommand(sql, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                // As in Query, the unnamed parameters fill the '?' placeholders by position, and
                // null becomes DBNull.Value.
                foreach (object p in args)
                {
                    if (p == null)
                        cmd.Parameters.AddWithValue(null, DBNull.Value);
                    else
                        cmd.Parameters.AddWithValue(null, p);
                }
                // ExecuteScalar returns the first column of the first row, or null when the query
                // yields no rows.
                obj = cmd.ExecuteScalar();
            }
            return obj;
        }

        public int Insert<T>(T obj) where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.Insert(obj);
        }

        public int Insert<T>(string table, T obj) where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.Insert(table, obj);
        }

        /// <summary>
        /// Items are inserted one at a time through the same persistent object, and their counts
        /// are summed; an empty list returns 0. A failure midway leaves earlier items inserted
        /// unless a surrounding transaction is rolled back.
        /// </summary>
        public int Insert<T>(IList<T> list) where T : new()
        {
            int count = 0;
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                count += persistent.Insert(obj);
            }
            return count;
        }

        public int Insert<T>(string table, IList<T> list) where T : new()
        {
            int count = 0;
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                count += persistent.Insert(table, obj);
            }
            return count;
        }

        public int Update<T>(T obj) where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.Update(obj);
        }

        public int Update<T>(string table, T obj) where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.Update(table, obj);
        }

        /// <summary>
        /// Works like the list inserts: one update per item, with counts summed.
        /// </summary>
        public int Update<T>(IList<T> list) where T : new()
        {
            int count = 0;
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                count += persistent.Update(obj);
            }
            return count;
        }

        public int Update<T>(string table, IList<T> list) where T : new()
        {
            int count = 0;
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                count += persistent.Update(table, obj);
            }
            return count;
        }

        public int Delete<T>(T obj) where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.Delete(obj);
        }

        public int Delete<T>(string table, T obj) where T : new()
        {
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            return persistent.Delete(table, obj);
        }

        /// <summary>
        /// One delete per item, with counts summed; an empty list returns 0.
        /// </summary>
        public int Delete<T>(IList<T> list) where T : new()
        {
            int count = 0;
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                count += persistent.Delete(obj);
            }
            return count;
        }

        public int Delete<T>(string table, IList<T> list) where T : new()
        {
            int count = 0;
            SqlitePersistent<T> persistent = new SqlitePersistent<T>(connection, trans);
            foreach (T obj in list)
            {
                count += persistent.Delete(table, obj);
            }
            return count;
        }

        /// <summary>
        /// SQLite has no stored procedures: the provider refuses CommandType.StoredProcedure.
        /// </summary>
        public string[] CallStoreProcedure(string procedureName, object[] inParams, string[] outParams)
        {
            string[] result;
            using (var cmd = new SQLiteCommand(procedureName, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                foreach (object inParam in inParams)
                {
                    // A null input is bound as DBNull.Value, and the inputs keep their order.
                    cmd.Parameters.AddWithValue(null, inParam == null ? DBNull.Value : inParam);
                }
                foreach (string outParam in outParams)
                {
                    // Every output is read as text of up to 1000 characters.
                    var parameter = new SQLiteParameter(outParam, DbType.String, 1000);
                    parameter.Direction = ParameterDirection.Output;
                    cmd.Parameters.Add(parameter);
                }
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.ExecuteNonQuery();
                // Output values are read back in the order the names were added, each converted
                // with ToString.
                result = cmd.Parameters.Cast<SQLiteParameter>().Where(x => x.Direction == ParameterDirection.Output).Select(x => x.Value.ToString()).ToArray();
            }
            return result;
        }

        /// <summary>
        /// Returns one list per column, each holding that column's values as strings in row order.
        /// </summary>
        public List<string>[] Query_Reader(string cmd, int columncount)
        {
            // One list is created per requested column before reading, so an empty result still
            // gives columncount empty lists. For example, with columncount 2 and rows (1,"a") and
            // (2,"b"), the result is {"1","2"} and {"a","b"}.
            List<string>[] result = new List<string>[columncount];
            for (int i = 0; i < columncount; i++)
            {
                result[i] = new List<string>();
            }
            using (var command = new SQLiteCommand(cmd, connection))
            {
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        for (int i = 0; i < columncount; i++)
                        {
                            // Indices 0 to columncount-1 must exist in the result, or the reader
                            // throws. Database NULLs become empty strings through DBNull's
                            // ToString.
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
            if (changes == null) return 0;
            // The adapter is built from the select text and the shared connection, and the builder
            // attached to it supplies the change commands.
            using (var da = new SQLiteDataAdapter(sql, connection))
            {
                da.MissingSchemaAction = MissingSchemaAction.Add;
                using (var cb = new SQLiteCommandBuilder(da))
                {
                    return da.Update(changes);
                }
            }
        }

        public IList<T> Query<T>(Expression<Func<T, bool>> expression) where T : new()
        {
            // Table<T> is given this store rather than the raw connection, and all of the query
            // work is handed to it.
            Table<T> table = new Table<T>(this);
            return table.Query(expression);
        }

        public int Update<T>(Expression<Func<T, bool>> expression, Expression<Func<T, T>> updater) where T : new()
        {
            Table<T> table = new Table<T>(this);
            // The filter picks the records, and the updater expression describes their new values;
            // Table<T> returns the affected count.
            return table.Update(expression, updater);
        }

        public int Delete<T>(Expression<Func<T, bool>> expression) where T : new()
        {
            // Removes the records matching the filter through Table<T> and returns its count.
            Table<T> table = new Table<T>(this);
            return table.Delete(expression);
        }
    }
}
