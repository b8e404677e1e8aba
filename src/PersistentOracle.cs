/*
 * Maps a class T to one Oracle table through reflection. The static constructor scans T once for
 * its table name and mapped members. Every query, insert, update and delete then walks the shared
 * columns list in the same order to build SQL text and bind values. Reads turn each row into a new
 * T by converting every mapped column to its member's type, while writes read member values off
 * the instance and bind them as parameters. Update and delete need at least one key member and
 * throw without one.
 */
using Oracle.ManagedDataAccess.Client;
using System;
using System.Collections.Generic;

namespace LANVATIA.Persistent
{
    /// <summary>
    /// SQl映射类(Oracle版本)
    /// </summary>
    /// <typeparam name="T">泛型类</typeparam>
    public class PersistentOracle<T> where T : new()
    {
        /// <summary>
        /// Every command built by this instance uses this connection, but nothing here opens or
        /// closes it, so the caller must open it first and owns its lifetime.
        /// </summary>
        private OracleConnection connection;
        /// <summary>
        /// Set from T's TableAttribute by GetMemberInfo. It stays null when T has none, and then
        /// every method that checks it throws instead of building SQL.
        /// </summary>
        private static string tableName = null;
        /// <summary>
        /// Static, so each closed type PersistentOracle&lt;T&gt; has one list shared by all its
        /// instances. Its order fixes the column order and the :paramN numbering in insert and
        /// update SQL: properties first, then fields, each in the order reflection returns them.
        /// </summary>
        private static List<ColumnInfo> columns = new List<ColumnInfo>();
        /// <summary>
        /// Starts true and turns false as soon as any persisted member is marked as a key. Update
        /// and Delete throw while it is true, because without a key they have no condition that
        /// picks out one row.
        /// </summary>
        private static bool isReadonly = true;

        /// <summary> 数据表名称 </summary>
        public static string TableName { get { return tableName; } }

        /// <summary>
        /// Runs once per closed generic type before its first use, so the table name, columns and
        /// key flag are ready before any instance method runs.
        /// </summary>
        static PersistentOracle()
        {
            GetMemberInfo();
        }

        /// <summary>
        /// When not null, every command this instance creates is enlisted in this transaction.
        /// Commit and rollback stay with the caller.
        /// </summary>
        private OracleTransaction trans = null;

        /// <summary>
        /// 实例
        /// </summary>
        /// <param name="connection">数据库连接对象（默认是Oracle）</param>
        public PersistentOracle(OracleConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// 实例
        /// </summary>
        /// <param name="connection">数据库连接对象（默认是Oracle）</param>
        /// <param name="trans">事务</param>
        public PersistentOracle(OracleConnection connection, OracleTransaction trans)
        {
            this.connection = connection;
            this.trans = trans;
        }

        /// <summary>
        /// 查询数据列表
        /// </summary>
        /// <returns>实例列表</returns>
        public List<T> Query()
        {
            // A whole-table read, so it needs T's table name.
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));

            return Query(string.Format("select * from {0}", tableName));
        }

        /// <summary>
        /// 按查询条件返回数据列表。
        /// </summary>
        /// <param name="whereClause">查询条件子句</param>
        /// <returns>实例列表</returns>
        public List<T> QueryWithWhere(string whereClause)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));

            string query = string.Format("select * from {0} ", tableName);

            // A null or empty whereClause leaves the query unfiltered and every row is returned.
            if (!string.IsNullOrEmpty(whereClause))
            {
                // The always-true 1 = 1 lets whereClause be any condition without a leading and.
                // For example, AGE > 30 gives select * from T where 1 = 1 and AGE > 30.
                query += "where 1 = 1 and " + whereClause;
            }

            return Query(query);
        }

        /// <summary>
        /// 查询单条记录
        /// </summary>
        /// <param name="obj">条件</param>
        /// <returns>实例</returns>
        public T QuerySingle(T obj)
        {
            // Matches on T's key members through Query(T) and keeps the first row, or default(T),
            // which is null for a class, when no row matches.
            List<T> list = Query(obj);
            return list.Count > 0 ? list[0] : default(T);
        }

        /// <summary>
        /// 按查询条件返回单条记录
        /// </summary>
        /// <param name="whereClause">查询条件子句</param>
        /// <returns>实例</returns>
        public T QuerySingleWithWhere(string whereClause)
        {
            string query = string.Format("select * from {0} ", tableName);

            if (!string.IsNullOrEmpty(whereClause))
            {
                query += "where 1 = 1 and " + whereClause;
            }

            // Every matching row is still read and mapped by Query; only the first one is
            // returned.
            List<T> list = Query(query);
            return list.Count > 0 ? list[0] : default(T);
        }

        /// <summary>
        /// 通过属性查询
        /// </summary>
        /// <param name="obj">实例</param>
        /// <returns>匹配的数据列表</returns>
        public List<T> Query(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));

            Type objType = typeof(T);

            // Starts with an always-true condition so each key can add its own and clause without
            // checking whether it comes first. With no key members nothing is added and every row
            // of the table matches.
            string condition = " 1 = 1 ";
            List<object> keyValues = new List<object>();

            // 累加条件                
            foreach (ColumnInfo c in columns)
            {
                try
                {
                    object objValue;
                    // Fields and properties need different binding flags. NonPublic is included,
                    // so private members are reachable too. Every member is read here, but only
                    // key values end up in the query.
                    if (c.Field)
                    {
                        objValue = objType.InvokeMember(c.Name,
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetField, null, obj, null);
                    }
                    else
                    {
                        objValue = objType.InvokeMember(c.Name,
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, obj, null);
                    }
                    // Keys are numbered by how many keys came before. For key columns ID and CODE
                    // the text gains and ID=:param0 and CODE=:param1, and the values are bound in
                    // that order.
                    if (c.IsKey)
                    {
                        condition += " and " + c.MapTo + string.Format("=:param{0}", keyValues.Count);
                        keyValues.Add(objValue);
                    }
                }
                catch (Exception ex)
                {
                    // Rethrows any reflection failure with the mapped column name in front,
                    // keeping the original exception text in the message so the failing member can
                    // be found.
                    throw new Exception("【" + c.MapTo + " 】: " + ex.ToString());
                }
            }

            // keyValues is passed as the params array, so key value n binds to :param{n}.
            return Query(string.Format("select * from {0} where {1}", tableName, condition), keyValues.ToArray());
        }

        /// <summary>
        /// 查询单条记录
        /// </summary>
        /// <param name="sql">查询语句</param>
        /// <returns></returns>
        public T QuerySingle(string sql)
        {
            List<T> list = Query(sql);
            return list.Count > 0 ? list[0] : default(T);
        }

        /// <summary>
        /// 查询单条记录
        /// </summary>
        /// <param name="sql">查询语句</param>
        /// <param name="args">参数</param>
        /// <returns></returns>
        public T QuerySingle(string sql, params object[] args)
        {
            List<T> list = Query(sql, args);
            return list.Count > 0 ? list[0] : default(T);
        }

        /// <summary>
        /// 查询数据列表
        /// </summary>
        /// <param name="sql">查询语句</param>
        /// <param name="args">参数</param>
        /// <returns>实例列表</returns>
        public List<T> Query(string sql, params object[] args)
        {
            // Maps rows the same way as Query(string), but binds args first. Unlike that overload,
            // it does not wrap per-column failures with the column name.
            List<T> result = new List<T>();

            using (OracleCommand sqlCommand = new OracleCommand(sql, connection))
            {
                if (trans != null)
                    sqlCommand.Transaction = trans;

                // Argument i is always named :param{i}, so placeholders in sql must follow that
                // numbering. A null argument is sent as DBNull.Value.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == null)
                        sqlCommand.Parameters.Add(string.Format(":param{0}", i), DBNull.Value);
                    else
                        sqlCommand.Parameters.Add(string.Format(":param{0}", i), args[i]);
                }

                using (OracleDataReader reader = sqlCommand.ExecuteReader())
                {
                    Type objType = typeof(T);

                    while (reader.Read())
                    {
                        // The new item joins the result before its members are filled. Members
                        // whose column is NULL keep whatever value new T() gave them.
                        T item = new T();
                        result.Add(item);
                        foreach (ColumnInfo c in columns)
                        {
                            // Every mapped column must appear in the result set, because reading a
                            // name the reader lacks fails. Extra columns in the result are
                            // ignored.
                            object dbValue = reader[c.MapTo];
                            if (dbValue.GetType() == typeof(DBNull))
                            {
                                // 如果是Nullable类型字段，则不处理，保持为NULL值。
                                continue;
                            }

                            object itemValue = null;

                            // 将数据库的值转换为字段类型
                            if (!c.DataType.IsGenericType)
                            {
                                // Convert.ChangeType turns, for example, an Oracle NUMBER read as
                                // decimal 42 into int 42 when the member is an int.
                                itemValue = Convert.ChangeType(dbValue, c.DataType);
                            }
                            else
                            {
                                // 如果是Nullable类型
                                Type genericTypeDefinition = c.DataType.GetGenericTypeDefinition();
                                // For Nullable<X> the value is converted to X, which a nullable
                                // member accepts. Any other generic member type leaves itemValue
                                // null, and null is what gets assigned.
                                if (genericTypeDefinition == typeof(Nullable<>))
                                {
                                    itemValue = Convert.ChangeType(dbValue, Nullable.GetUnderlyingType(c.DataType));
                                }
                            }

                            // Field chooses SetField or SetProperty flags, matching how the member
                            // was found in GetMemberInfo.
                            if (c.Field)
                            {
                                objType.InvokeMember(c.Name,
                                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                                    | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetField, null, item, new object[] { itemValue });
                            }
                            else
                            {
                                objType.InvokeMember(c.Name,
                                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                                    | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty, null, item, new object[] { itemValue });
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 分页查询
        /// </summary>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        public List<T> QueryWithPage(int page, int pageSize, string sql)
        {
            // page counts from zero. For example, page 2 with pageSize 10 gives start 20 and end
            // 30.
            int start = (page) * pageSize;
            int end = start + pageSize;
            // Standard Oracle rownum paging. The inner query caps the rows at end and the outer
            // filter keeps rn above start, so the example returns rows 21 to 30. The extra rn
            // column is ignored, because only mapped columns are read.
            string p_sql = string.Format(@"select * from (select t.*, rownum rn from ({0}) t where rownum <= {2}) where rn > {1}", sql, start, end);
            return Query(p_sql);
        }

        /// <summary>
        /// 查询数据列表
        /// </summary>
        /// <param name="sql">查询语句</param>
        /// <returns>实例列表</returns>
        public List<T> Query(string sql)
        {
            // Reads each row into a new T, converting every mapped column to its member type.
            List<T> result = new List<T>();

            using (OracleCommand sqlCommand = new OracleCommand(sql, connection))
            {
                if (trans != null)
                    sqlCommand.Transaction = trans;

                using (OracleDataReader reader = sqlCommand.ExecuteReader())
                {
                    Type objType = typeof(T);

                    while (reader.Read())
                    {
                        T item = new T();
                        result.Add(item);
                        foreach (ColumnInfo c in columns)
                        {
                            // Any failure on a column, whether it is missing, fails to convert or
                            // fails to assign, is rethrown with that column's name.
                            try
                            {
                                object dbValue = reader[c.MapTo];
                                if (dbValue.GetType() == typeof(DBNull))
                                {
                                    // 如果是Nullable类型字段，则不处理，保持为NULL值。
                                    continue;
                                }

                                object itemValue = null;

                                // 将数据库的值转换为字段类型
                                if (!c.DataType.IsGenericType)
                                {
                                    itemValue = Convert.ChangeType(dbValue, c.DataType);
                                }
                                else
                                {
                                    // 如果是Nullable类型
                                    Type genericTypeDefinition = c.DataType.GetGenericTypeDefinition();
                                    if (genericTypeDefinition == typeof(Nullable<>))
                                    {
                                        itemValue = Convert.ChangeType(dbValue, Nullable.GetUnderlyingType(c.DataType));
                                    }
                                }

                                if (c.Field)
                                {
                                    objType.InvokeMember(c.Name,
                                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                                        | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetField, null, item, new object[] { itemValue });
                                }
                                else
                                {
                                    objType.InvokeMember(c.Name,
                                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                                        | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty, null, item, new object[] { itemValue });
                                }
                            }
                            catch (Exception ex)
                            {
                                throw new Exception("【" + c.MapTo + " 】: " + ex.ToString());
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 插入记录
        /// </summary>
        /// <param name="obj">实例</param>
        /// <returns>数据库表中受影响的行数</returns>
        public int Insert(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));

            // Inserts into T's own table through Insert(string, T).
            return Insert(tableName, obj);
        }

        /// <summary>
        /// 批量插入
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Insert(IList<T> list)
        {
            int result = 0;
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            // Each object is inserted by its own command and the affected-row counts are summed.
            // The inserts are grouped in a transaction only if one was passed to the constructor.
            foreach (T obj in list)
            {
                result += Insert(tableName, obj);
            }
            return result;
        }

        /// <summary>
        /// 插入记录
        /// </summary>
        /// <param name="table">表名</param>
        /// <param name="list">实例</param>
        /// <returns>数据库表中受影响的行数</returns>
        public int Insert(string table, IList<T> list)
        {
            int result = 0;
            foreach (T obj in list)
            {
                // The same per-object loop as Insert(IList<T>), but for an explicit table and
                // without the table-name check.
                result += Insert(table, obj);
            }
            return result;
        }

        /// <summary>
        /// 插入记录
        /// </summary>
        /// <param name="table">表名</param>
        /// <param name="obj">实例</param>
        /// <returns>数据库表中受影响的行数</returns>
        public int Insert(string table, T obj)
        {
            int result = 0;

            Type objType = typeof(T);
            string columnsSql = "";
            string parameters = "";

            // Every mapped column is inserted, keys included. Placeholder :param{i} belongs to
            // column i, so columns ID and NAME give insert into T (ID,NAME) values
            // (:param0,:param1).
            for (int i = 0; i < columns.Count; i++)
            {
                ColumnInfo c = columns[i];

                columnsSql += c.MapTo + ",";
                parameters += string.Format(":param{0},", i);
            }

            // Remove drops the trailing comma from each list. This assumes T maps at least one
            // column.
            string insertSql = string.Format("insert into {0} ({1}) values ({2})", table, columnsSql.Remove(columnsSql.Length - 1, 1), parameters.Remove(parameters.Length - 1, 1));

            using (OracleCommand sqlCommand = new OracleCommand(insertSql, connection))
            {
                if (trans != null)
                    sqlCommand.Transaction = trans;

                // Values are added in column order, the same order as their placeholders in the
                // text. ODP.NET binds by position unless BindByName is set, so this order is what
                // pairs each value with its column.
                for (int i = 0; i < columns.Count; i++)
                {
                    ColumnInfo c = columns[i];

                    object objValue;
                    if (c.Field)
                    {
                        objValue = objType.InvokeMember(c.Name,
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetField, null, obj, null);
                    }
                    else
                    {
                        objValue = objType.InvokeMember(c.Name,
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, obj, null);
                    }

                    // A null member value is bound as DBNull.Value, so the column receives NULL.
                    if (objValue != null)
                    {
                        sqlCommand.Parameters.Add(string.Format(":param{0}", i), objValue);
                    }
                    else
                    {
                        sqlCommand.Parameters.Add(string.Format(":param{0}", i), DBNull.Value);
                    }
                }

                result += sqlCommand.ExecuteNonQuery();
            }

            return result;
        }

        /// <summary>
        /// 更新记录
        /// </summary>
        /// <param name="obj">实例</param>
        /// <returns>数据库表中受影响的行数</returns>
        public int Update(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));

            // Updates T's own table through Update(string, T).
            return Update(tableName, obj);
        }

        /// <summary>
        /// 批量更新
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Update(IList<T> list)
        {
            int result = 0;
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            foreach (T obj in list)
            {
                // Each object is updated by its own command and the counts are summed.
                result += Update(tableName, obj);
            }
            return result;
        }

        /// <summary>
        /// 更新记录
        /// </summary>
        /// <param name="table">表名</param>
        /// <param name="list">实例</param>
        /// <returns>数据库表中受影响的行数</returns>
        public int Update(string table, IList<T> list)
        {
            int result = 0;
            foreach (T obj in list)
            {
                result += Update(table, obj);
            }
            return result;
        }

        /// <summary>
        /// 更新记录
        /// </summary>
        /// <param name="table">表名</param>
        /// <param name="obj">实例</param>
        /// <returns>数据库表中受影响的行数</returns>
        public int Update(string table, T obj)
        {
            int result = 0;

            if (isReadonly)
            {
                throw new Exception("没有定义主键，不能完成更新操作。");
            }

            Type objType = typeof(T);
            string setClause = "";
            string whereClause = " 1 = 1 ";
            // Key parameters are held back and added only after all SET parameters, so the
            // parameters reach the command in the same order as their placeholders in the final
            // text. SET placeholders come before WHERE ones.
            List<OracleParameter> keyParameters = new List<OracleParameter>();

            using (OracleCommand sqlCommand = new OracleCommand())
            {
                sqlCommand.Connection = connection;

                if (trans != null)
                    sqlCommand.Transaction = trans;

                for (int i = 0; i < columns.Count; i++)
                {
                    ColumnInfo c = columns[i];

                    object objValue;
                    if (c.Field)
                    {
                        objValue = objType.InvokeMember(c.Name,
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetField, null, obj, null);
                    }
                    else
                    {
                        objValue = objType.InvokeMember(c.Name,
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                            | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, obj, null);
                    }

                    // Key placeholders reuse the column index. Columns ID (key), NAME and AGE give
                    // update T set NAME=:param1,AGE=:param2 where 1 = 1 and ID=:key0, and the
                    // parameters are added as param1, param2, key0.
                    if (c.IsKey)
                    {
                        whereClause += " and " + c.MapTo + string.Format("=:key{0}", i);
                        // A null key value is bound as DBNull.Value.
                        keyParameters.Add(new OracleParameter(string.Format(":key{0}", i), objValue ?? DBNull.Value));
                    }
                    else
                    {
                        // Each SET entry ends with a comma, and the last one is removed when the
                        // command text is formatted.
                        setClause += c.MapTo + string.Format("=:param{0},", i);

                        if (objValue != null)
                        {
                            sqlCommand.Parameters.Add(string.Format(":param{0}", i), objValue);
                        }
                        else
                        {
                            sqlCommand.Parameters.Add(string.Format(":param{0}", i), DBNull.Value);
                        }
                    }
                }

                foreach (OracleParameter keyParameter in keyParameters)
                {
                    sqlCommand.Parameters.Add(keyParameter);
                }

                // Only key columns are mapped: there is nothing to set.
                if (setClause.Length == 0) return result;
                // CommandText is set only after the loop has built both clauses. Parameters can be
                // added before the text exists, because they are only bound when the command
                // executes.
                sqlCommand.CommandText = string.Format("update {0} set {1} where {2}", table, setClause.Remove(setClause.Length - 1, 1), whereClause);

                result += sqlCommand.ExecuteNonQuery();
            }

            return result;
        }

        /// <summary>
        /// 删除记录
        /// </summary>
        /// <param name="obj">实例</param>
        /// <returns>数据库表中受影响的行数</returns>
        public int Delete(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));

            // Deletes from T's own table through Delete(string, T).
            return Delete(tableName, obj);
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Delete(IList<T> list)
        {
            int result = 0;
            foreach (T obj in list)
            {
                // Goes through Delete(T), so the table-name check runs once per item. The counts
                // are summed.
                result += Delete(obj);
            }
            return result;
        }

        /// <summary>
        /// 批量删除
        /// </summary>
        /// <param name="table">表名</param>
        /// <param name="list">实例列表</param>
        /// <returns></returns>
        public int Delete(string table, IList<T> list)
        {
            int result = 0;
            foreach (T obj in list)
            {
                // The same loop, for an explicit table and without the table-name check.
                result += Delete(table, obj);
            }
            return result;
        }


        /// <summary>
        /// 删除记录
        /// </summary>
        /// <param name="table">表名</param>
        /// <param name="obj">实例</param>
        /// <returns>数据库表中受影响的行数</returns>
        public int Delete(string table, T obj)
        {
            int result = 0;

            if (isReadonly)
            {
                throw new Exception("没有定义主键，不能完成删除操作。");
            }

            Type objType = typeof(T);
            string whereClause = " 1 = 1 ";
            List<OracleParameter> keyParameters = new List<OracleParameter>();

            // Every member is read, but only key members add conditions. They are numbered from
            // zero by key count, so keys ID and CODE give delete from T where 1 = 1 and ID=:key0
            // and CODE=:key1.
            foreach (ColumnInfo c in columns)
            {
                object keyValue;
                if (c.Field)
                {
                    keyValue = objType.InvokeMember(c.Name,
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetField, null, obj, null);
                }
                else
                {
                    keyValue = objType.InvokeMember(c.Name,
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
                        | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty, null, obj, null);
                }

                if (c.IsKey)
                {
                    whereClause += " and " + c.MapTo + string.Format("=:key{0}", keyParameters.Count);
                    // keyParameters.Count is read again before Add runs, so it still equals the
                    // number used in the placeholder just written.
                    keyParameters.Add(new OracleParameter(string.Format(":key{0}", keyParameters.Count), keyValue ?? DBNull.Value));
                }
            }

            string sql = string.Format("delete from {0} where {1}", table, whereClause);

            using (OracleCommand sqlCommand = new OracleCommand(sql, connection))
            {
                if (trans != null)
                    sqlCommand.Transaction = trans;

                foreach (OracleParameter keyParameter in keyParameters)
                {
                    sqlCommand.Parameters.Add(keyParameter);
                }

                result += sqlCommand.ExecuteNonQuery();
            }

            return result;
        }

        /// <summary>
        /// 获取成员信息
        /// </summary>
        public static void GetMemberInfo()
        {
            // Fills the static tableName, columns and isReadonly from T's attributes. It appends
            // to columns rather than clearing them; the static constructor calls it once per T.
            Type objType = typeof(T);

            PersistentAttribute persistentAttr;

            // Inherited attributes are included. If more than one TableAttribute is found, the
            // last one seen sets the name.
            foreach (Attribute a in objType.GetCustomAttributes(true))
            {
                TableAttribute ta = a as TableAttribute;
                if (ta != null)
                {
                    tableName = ta.TableName;
                }
            }

            // Only public properties, because GetProperties is called without binding flags.
            foreach (var p in objType.GetProperties())
            {
                // A member without any PersistentAttribute is still mapped, under its own name and
                // as a non-key. A PersistentAttribute with Persistent false leaves the member out
                // entirely.
                bool hasAttr = false;
                foreach (Attribute a in p.GetCustomAttributes(true))
                {
                    persistentAttr = a as PersistentAttribute;
                    if (persistentAttr != null)
                    {
                        hasAttr = true;
                        if (persistentAttr.Persistent)
                        {
                            if (persistentAttr.IsKey)
                                isReadonly = false;

                            // The attribute's MapTo becomes the column name used in SQL text and
                            // when reading from the data reader.
                            columns.Add(new ColumnInfo(false, p.Name, persistentAttr.MapTo, p.PropertyType, persistentAttr.IsKey));
                        }
                    }
                }
                if (!hasAttr)
                {
                    columns.Add(new ColumnInfo(false, p.Name, p.PropertyType, false));
                }
            }

            // Public fields get the same treatment as properties, with Field set so that later
            // reflection uses field flags.
            foreach (var f in objType.GetFields())
            {
                bool hasAttr = false;
                foreach (Attribute a in f.GetCustomAttributes(true))
                {
                    persistentAttr = a as PersistentAttribute;
                    if (persistentAttr != null)
                    {
                        hasAttr = true;
                        if (persistentAttr.Persistent)
                        {
                            if (persistentAttr.IsKey)
                                isReadonly = false;

                            columns.Add(new ColumnInfo(true, f.Name, persistentAttr.MapTo, f.FieldType, persistentAttr.IsKey));
                        }
                    }
                }
                if (!hasAttr)
                {
                    columns.Add(new ColumnInfo(true, f.Name, f.FieldType, false));
                }
            }
        }

        /// <summary>
        /// One mapped member. Name is the member reached by reflection, MapTo is the column name in
        /// SQL, DataType is the conversion target on read, and Field picks field or property
        /// access.
        /// </summary>
        private class ColumnInfo
        {
            public bool IsKey { get; set; }
            public System.Type DataType { get; set; }
            public bool Field { get; set; }
            public string Name { get; set; }
            public string MapTo { get; set; }

            /// <summary>
            /// Used for members without a PersistentAttribute, so MapTo is the member name itself.
            /// </summary>
            public ColumnInfo(bool field, string name, Type dataType, bool key)
            {
                this.Field = field;
                this.Name = name;
                this.MapTo = name;
                this.DataType = dataType;
                this.IsKey = key;

            }

            public ColumnInfo(bool field, string name, string mapTo, Type dataType, bool key)
            {
                this.Field = field;
                this.Name = name;
                this.MapTo = mapTo;
                this.DataType = dataType;
                this.IsKey = key;
            }
        }
    }
}
