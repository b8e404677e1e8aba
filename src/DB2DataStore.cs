/*
 * Wraps one open DB2 connection and an optional current transaction behind the IDbContext
 * operations: raw SQL queries and commands, DataTable-based insert, update and delete, stored
 * procedure calls, and typed object mapping. Each command built here attaches the transaction held
 * in trans when one is open, so work between BeginTransaction and Commit or Rollback shares it.
 * Typed calls create a fresh PersistentDB2<T> per call, passing it the same connection and
 * transaction. LINQ-style calls hand this instance to a Table<T> instead. The raw SQL methods bind
 * their args in order to '?' markers and send null as DBNull.Value.
 */
#region namespace

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using IBM.Data.DB2;
using System.Linq.Expressions;
#endregion

namespace LANVATIA.Persistent
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain work through a
    /// proxy to this instance rather than a copy of it.
    /// </summary>
    internal class DB2DataStore : MarshalByRefObject, IDbContext, IDisposable
    {
        #region 构造函数
        /// <summary>
        /// Leaves connection null, so ConnectionString must be set before any command or
        /// transaction call is made.
        /// </summary>
        public DB2DataStore()
        {
        }

        /// <summary>
        /// Opens the connection at once, so a bad connection string or an unreachable server fails
        /// here rather than on first use.
        /// </summary>
        public DB2DataStore(string connectionString)
        {
            connection = new DB2Connection(connectionString);
            connection.Open();
        }
        #endregion

        #region 属性

        /// <summary>
        /// 设置连接字符串
        /// </summary>
        public string ConnectionString
        {
            set
            {
                // Setting this closes and replaces any earlier connection, and opens the new one
                // at once.
                if (connection != null) connection.Dispose();
                connection = new DB2Connection(value);
                connection.Open();
            }
        }

        /// <summary>
        /// 设置Db2的架构
        /// </summary>
        public string Db2Schema
        {
            set
            {
                // Runs through Execute, so it joins any open transaction. Single quotes in the
                // name are doubled so the value stays inside the SQL literal; for example, O'X is
                // sent as 'O''X'.
                Execute(string.Format("SET CURRENT SCHEMA = '{0}'", value == null ? null : value.Replace("'", "''")));
            }
        }

        public string DBName
        {
            set
            {
                // Only stored here; GetDatabaseName returns it, and it starts as "DB2".
                this.nameDataBase = value;
            }
        }

        #endregion

        #region IDisposable 成员

        /// <summary>
        /// Disposes any open transaction before closing the connection; nothing here commits it.
        /// </summary>
        public void Dispose()
        {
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
        #endregion

        #region 成员
        private DB2Connection connection;
        /// <summary>
        /// Set by BeginTransaction and cleared by Commit or Rollback. The command methods here
        /// attach it when it is non-null, and typed calls pass it on to PersistentDB2&lt;T&gt;.
        /// </summary>
        private DB2Transaction trans;
        private string nameDataBase = "DB2";
        #endregion
        #region 方法

        public string GetDatabaseName()
        {
            return nameDataBase;
        }

        /// <summary>
        /// 开始事务，此方法与Commit、Rollback成对使用
        /// </summary>
        public void BeginTransaction()
        {
            // Overwrites trans, so it must be paired with one Commit or Rollback before it is
            // called again.
            trans = connection.BeginTransaction();
        }

        /// <summary>
        /// 提交事务
        /// </summary>
        public void Commit()
        {
            // Throws if BeginTransaction was not called first. The reference is cleared after
            // commit, so later commands do not attach this finished transaction.
            trans.Commit();
            trans = null;
        }

        /// <summary>
        /// 回滚事务
        /// </summary>
        public void Rollback()
        {
            // Like Commit, this throws when no transaction is open, and it clears trans
            // afterwards.
            trans.Rollback();
            trans = null;
        }


        /// <summary>
        /// 执行Query，将数据填充到DataTable
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public DataTable Query(string sql, params object[] args)
        {
            // Each arg is added in order as a '?' parameter, with null turned into DBNull.Value.
            // For example, Query("select * from T where a=? and b=?", 1, null) binds 1 and NULL.
            DataTable result = null;
            using (DB2Command command = new DB2Command(sql, connection))
            {
                if (trans != null)
                   command.Transaction = trans;
                foreach (object parameter in args)
                {
                    if (parameter == null)
                        command.Parameters.Add("?", DBNull.Value);
                    else
                        command.Parameters.Add("?", parameter);
                }
                using (DB2DataAdapter ad = new DB2DataAdapter(command))
                {
                    DataSet dataset = new DataSet();
                    ad.Fill(dataset);
                    // Only the first result set is returned, and a statement that yields none
                    // makes Tables[0] throw.
                    result = dataset.Tables[0];
                }
            }
            return result;
        }
        /// <summary>
        /// 将DataTable中的数据插入到指定的表中
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public int Insert(string tableName, DataTable table)
        {
            // Gets the INSERT text by letting DB2CommandBuilder derive it from an empty select
            // over the table's columns. It then runs that INSERT once per row that is not marked
            // Deleted and returns the summed affected-row count.
            int count = 0;
            string sql = null;
            string column = "";
            foreach (DataColumn dc in table.Columns)
            {
                // The trailing comma is removed below; a table with no columns leaves column
                // empty, and Remove then throws ArgumentOutOfRangeException.
                column += dc.ColumnName + ",";
            }
            // where 1 <> 1 matches no rows, so the select only supplies the column schema the
            // builder needs. For example, columns A and B on T give select A,B from T where 1 <>
            // 1.
            using (DB2Command cmd = new DB2Command(string.Format("select {1} from {0} where 1 <> 1",
                tableName, column.Remove(column.Length - 1, 1)), connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                DB2DataAdapter da = new DB2DataAdapter(cmd);
                DB2CommandBuilder builder = new DB2CommandBuilder(da);
                // Only the generated text is kept; its parameter markers are filled positionally
                // by the command below, in the same Columns order.
                sql = builder.GetInsertCommand().CommandText;
            }
            using (DB2Command command = new DB2Command(sql, connection))
            {
                if (trans != null)
                    command.Transaction = trans;
                foreach (DataRow row in table.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                        continue;
                    // Parameters are rebuilt for each row in Columns order, matching the column
                    // list the INSERT was generated from.
                    command.Parameters.Clear();
                    foreach (DataColumn dataColumn in table.Columns)
                    {
                        command.Parameters.Add("?", row[dataColumn.ColumnName]);
                    }
                    count += command.ExecuteNonQuery();
                }
            }
            return count;
        }

        /// <summary>
        /// 将DataTable中的数据更新到指定的表中
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public int Update(string tableName, DataTable table)
        {
            // The adapter acts on each row's RowState: Added rows are inserted, Modified rows
            // updated, Deleted rows deleted and Unchanged rows skipped. The builder derives those
            // commands from the empty select over tableName, so update and delete need a key on
            // that table.
            int count = 0;
            using (DB2Command command = new DB2Command(string.Format("select * from {0} where 1 <> 1", tableName), connection))
            {
                if (trans != null)
                   command.Transaction = trans;
                using (DB2DataAdapter da = new DB2DataAdapter(command))
                {
                    using (DB2CommandBuilder builder = new DB2CommandBuilder(da))
                    {
                        da.AcceptChangesDuringFill = false;
                        // Returns the rows affected. Rows that succeed are accepted by
                        // DataAdapter.Update, so calling it again on the same table sends nothing
                        // for them.
                        count = da.Update(table);
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// 从指定的表中根据主键删除数据
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        public int Delete(string tableName, DataTable table)
        {
            // Deletes by primary key only. The WHERE clause is 1=1 followed by one equality per
            // key column; for example, keys ID and SEQ give DELETE FROM T WHERE 1=1 AND ID = :ID
            // AND SEQ = :SEQ, run once per row in Rows.
            int count = 0;
            DataColumn[] pks = table.PrimaryKey;
            // With no PrimaryKey set on the DataTable the WHERE clause would be just 1=1 and match
            // every row, so the method throws instead.
            if (pks.Length == 0)
            {
                throw new InvalidOperationException("Table must have at least one primary key column for delete operation.");
            }
            var queryString = new System.Text.StringBuilder("DELETE FROM " + tableName + " WHERE 1=1 ");
            foreach (DataColumn pk in pks)
            {
                queryString.Append(" AND " + pk.ColumnName + " = :" + pk.ColumnName + " ");
            }
            using (DB2Command command = new DB2Command(queryString.ToString(), connection))
            {
                if (trans != null)
                   command.Transaction = trans;
                // Each row deletes the record with its own key values.
                foreach (DataRow row in table.Rows)
                {
                    command.Parameters.Clear();
                    foreach (DataColumn pk in pks)
                    {
                        command.Parameters.Add(new DB2Parameter(":" + pk.ColumnName, row[pk]));
                    }
                    count += command.ExecuteNonQuery();
                }
            }
            return count;
        }

        /// <summary>
        /// 查询数据并填充到数据表中
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="expression"></param>
        /// <returns></returns>
        public Table<T> Select<T>(Expression<Func<T, bool>> expression) where T : new()
        {
            // Without a predicate, this returns the whole Table<T> over this context. With one,
            // Where must return a Table<T> or the cast throws InvalidCastException.
            Table<T> result = new Table<T>(this);
            if (expression != null) result = (Table<T>)result.Where(expression);
            return result;
        }

        /// <summary>
        /// 查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public IList<T> Query<T>() where T : new()
        {
            // Each typed call builds a new PersistentDB2<T> over the shared connection and the
            // current trans, so it joins any open transaction.
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.Query();
        }

        /// <summary>
        /// 单个记录的查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public T QuerySingle<T>(string sql, params object[] args) where T : new()
        {
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.QuerySingle(sql, args);
        }

        public IList<T> Query<T>(string sql, params object[] args) where T : new()
        {
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.Query(sql, args);
        }

        /// <summary>
        /// 执行分页查询
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        public IList<T> QueryWithPage<T>(int page, int pageSize, string sql) where T : new()
        {
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.QueryWithPage(page, pageSize, sql);
        }

        public IList<T> Query<T>(string sql) where T : new()
        {
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.Query(sql);
        }

        public T QuerySingle<T>(string sql) where T : new()
        {
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.QuerySingle(sql);
        }

        /// <summary>
        /// 调用存储过程
        /// </summary>
        /// <param name="procedure"></param>
        /// <param name="args"></param>
        public int CallStoreProcedure(string procedure, params object[] args)
        {
            // procedure is taken as a procedure name because CommandType is StoredProcedure. Args
            // bind positionally as '?' with null sent as DBNull.Value, and the result is
            // ExecuteNonQuery's count.
            int result = 0;
            using (DB2Command command = new DB2Command(procedure, connection))
            {
                if (trans != null)
                   command.Transaction = trans;
                foreach (object parameter in args)
                {
                    if (parameter == null)
                        command.Parameters.Add("?", DBNull.Value);
                    else
                        command.Parameters.Add("?", parameter);
                }

                command.CommandType = CommandType.StoredProcedure;
                result = command.ExecuteNonQuery();
            }
            return result;
        }

        /// <summary>
        /// Binds all inParams first, then one VARCHAR(1000) output per name in outParams, and
        /// returns the output values as strings in the order the names were given.
        /// </summary>
        public string[] CallStoreProcedure(string procedureName, object[] inParams, string[] outParams)
        {
            string[] outResults;
            try
            {
                using (DB2Command command = new DB2Command(procedureName, connection))
                {
                    if (trans != null)
                    {
                        command.Transaction = trans;
                    }
                    command.CommandType = CommandType.StoredProcedure;

                    foreach (object inParam in inParams)
                    {
                        command.Parameters.Add("?",
                            inParam == null ? DBNull.Value : inParam);
                    }

                    foreach (string outParam in outParams)
                    {
                        DB2Parameter p = 
                            new DB2Parameter(outParam, DB2Type.VarChar, 1000)
                                {
                                    Direction = ParameterDirection.Output
                                };
                        command.Parameters.Add(p);
                    }


                    command.ExecuteNonQuery();
                    // An output left as DBNull becomes an empty string, because DBNull's ToString
                    // returns "".
                    outResults = command.Parameters.Cast<DB2Parameter>().Where(x => x.Direction == ParameterDirection.Output)
                        .Select(x => x.Value.ToString()).ToArray();
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose message holds the procedure
                // name and the full text of the original; the original is not kept as
                // InnerException.
                throw new Exception(
                    string.Format("调用存储过程【{0}】出错:", procedureName) + ex.ToString());
            }
            return outResults;
        }
        /// <summary>
        /// 执行Sql语句
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="args"></param>
        public int Execute(string sql, params object[] args)
        {
            int result = 0;
            using (DB2Command command = new DB2Command(sql, connection))
            {
                if (trans != null)
                    command.Transaction = trans;
                foreach (object parameter in args)
                {
                    if (parameter == null)
                        command.Parameters.Add("?", DBNull.Value);
                    else
                        command.Parameters.Add("?", parameter);
                }
                result = command.ExecuteNonQuery();
            }
            return result;
        }

        public object QueryScalar(string sql, params object[] args)
        {
            object result = null;
            using (DB2Command command = new DB2Command(sql, connection))
            {
                if (trans != null)
                   command.Transaction = trans;
                foreach (object parameter in args)
                {
                    if (parameter == null)
                        command.Parameters.Add("?", DBNull.Value);
                    else
                        command.Parameters.Add("?", parameter);
                }
                // ExecuteScalar returns the first column of the first row: null when there are no
                // rows, and DBNull when that value is NULL.
                result = command.ExecuteScalar();
            }
            return result;
        }

        /// <summary>
        /// ORM 插入
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Insert<T>(T obj) where T : new()
        {
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.Insert(obj);
        }

        /// <summary>
        /// ORM 插入
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="table"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Insert<T>(string table, T obj) where T : new()
        {
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.Insert(table, obj);
        }

        /// <summary>
        /// ORM 批量插入
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Insert<T>(IList<T> list) where T : new()
        {
            // Reuses one PersistentDB2<T> for every item and sums the counts. Items run one at a
            // time and no transaction is started here, so the batch is atomic only inside an open
            // transaction.
            int count = 0;
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            foreach (T item in list)
            {
                count += persistent.Insert(item);
            }
            return count;
        }

        /// <summary>
        /// ORM 批量插入
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="table"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Insert<T>(string table, IList<T> list) where T : new()
        {
            int count = 0;
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            foreach (T item in list)
            {
                count += persistent.Insert(table, item);
            }
            return count;
        }

        /// <summary>
        /// ORM 更新
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Update<T>(T obj) where T : new()
        {
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.Update(obj);
        }

        /// <summary>
        /// ORM 更新
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="table"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Update<T>(string table, T obj) where T : new()
        {
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.Update(table, obj);
        }

        /// <summary>
        /// ORM 批量更新
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Update<T>(IList<T> list) where T : new()
        {
            // Same per-item pattern as the batch insert: one PersistentDB2<T>, counts summed, no
            // transaction of its own.
            int count = 0;
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            foreach (T item in list)
            {
                count += persistent.Update(item);
            }
            return count;
        }

        /// <summary>
        /// ORM 批量更新
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="table"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Update<T>(string table, IList<T> list) where T : new()
        {
            int count = 0;
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            foreach (T item in list)
            {
                count += persistent.Update(table, item);
            }
            return count;
        }

        /// <summary>
        /// ORM 删除
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Delete<T>(T obj) where T : new()
        {
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.Delete(obj);
        }

        /// <summary>
        /// ORM 删除
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="table"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Delete<T>(string table, T obj) where T : new()
        {
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            return persistent.Delete(table, obj);
        }

        /// <summary>
        /// ORM 批量删除
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Delete<T>(IList<T> list) where T : new()
        {
            // Same per-item pattern as the batch insert, with each item deleted through
            // PersistentDB2<T>.Delete.
            int count = 0;
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            foreach (T item in list)
            {
                count += persistent.Delete(item);
            }
            return count;
        }

        /// <summary>
        /// ORM 批量删除
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="table"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Delete<T>(string table, IList<T> list) where T : new()
        {
            int count = 0;
            PersistentDB2<T> persistent = new PersistentDB2<T>(connection, trans);
            foreach (T item in list)
            {
                count += persistent.Delete(table, item);
            }
            return count;
        }

        /// <summary>
        /// Returns the result column by column: result[i] holds column i of every row as text. For
        /// example, rows (1,'a') and (2,'b') with columncount 2 give [["1","2"],["a","b"]]. Extra
        /// columns are ignored, and a columncount above the result's width makes reader[i] throw.
        /// </summary>
        public List<string>[] Query_Reader(string cmd, int columncount)
        {
            List<string>[] result = new List<string>[columncount];
            for (int i = 0; i < columncount; i++)
            {
                result[i] = new List<string>();
            }
            using (DB2Command command = new DB2Command(cmd, connection))
            {
                // This command joins the current transaction, and the reader is closed before
                // the lists are returned.
                if (trans != null)
                    command.Transaction = trans;
                using (DB2DataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        for (int i = 0; i < columncount; i++)
                        {
                            // NULL values come out as empty strings, because reader[i] yields
                            // DBNull and its ToString returns "".
                            result[i].Add(reader[i].ToString());
                        }
                    }
                }
                return result;
            }

        }

        /// <summary>
        /// 将变更更新到数据库,返回更新成功的行数
        /// </summary>
        /// <param name="changes"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        public int Update(System.Data.DataTable changes, string sql)
        {
            // A null changes table returns 0 without touching the database.
            int dataRowsAffected = 0;
            if (changes != null)
            {
                DB2DataAdapter adp = new DB2DataAdapter(sql, connection);
                // The adapter's commands come from the select in sql, and the builder builds them
                // from that select's key; it must select a single table with a key. They take the
                // select command's transaction.
                if (trans != null)
                    adp.SelectCommand.Transaction = trans;
                adp.MissingSchemaAction = MissingSchemaAction.Add;
                // Constructing the builder is enough: it attaches to adp, and adp then takes its
                // insert, update and delete commands from it when Update runs.
                DB2CommandBuilder dcb = new DB2CommandBuilder(adp);
                dataRowsAffected = adp.Update(changes);
            }
            return dataRowsAffected;
        }
        #endregion

        #region IDbContext 成员

        /// <summary>
        /// LINQ支持
        /// </summary>
        public IList<T> Query<T>(Expression<Func<T, bool>> expression) where T : new()
        {
            // Delegates to a new Table<T> over this context, which gets this store's connection
            // and transaction through it.
            Table<T> table = new Table<T>(this);
            return table.Query(expression);
        }

        /// <summary>
        /// LINQ更新
        /// </summary>
        public int Update<T>(Expression<Func<T, bool>> expression, Expression<Func<T, T>> updater) where T : new()
        {
            Table<T> table = new Table<T>(this);
            return table.Update(expression, updater);
        }

        /// <summary>
        /// LINQ删除
        /// </summary>
        public int Delete<T>(Expression<Func<T, bool>> expression) where T : new()
        {
            Table<T> table = new Table<T>(this);
            return table.Delete(expression);
        }
        #endregion
    }
}
