/*
 * Maps objects of type T to rows of one SQLite table through reflection. A static constructor runs
 * once for each closed generic type. It reads the table name from a TableAttribute and builds a
 * shared column list from the public properties and fields, using PersistentAttribute where one is
 * present. Instances hold a connection and an optional transaction. Query methods bind @parmmN
 * parameters and fill a new T for each row, column by column. Insert, update and delete build
 * their statements from the same column list, read member values by reflection, and use key
 * columns for the where clause.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data.SQLite;

namespace LANVATIA.Persistent
{
    /// <summary>
    /// Each closed type, such as SqlitePersistent&lt;Order&gt;, keeps its own copy of the static
    /// table name, column list and key flag. The new() constraint is needed because every row read
    /// creates its object with new T().
    /// </summary>
    public class SqlitePersistent<T> where T : new()
    {
        /// <summary>
        /// Every command built by this instance runs on this connection. It is only stored here: it
        /// is never opened, closed or disposed in this class.
        /// </summary>
        private SQLiteConnection connection;
        /// <summary>
        /// Stays null when T carries no TableAttribute, and the methods that use the default table
        /// then throw. When several TableAttributes are present, the last one read wins.
        /// </summary>
        private static string tableName = null;
        private static List<ColumnInfo> columns = new List<ColumnInfo>();
        /// <summary>
        /// Set to false as soon as one persistent member is marked as a key. While it is true,
        /// Update and Delete throw before any SQL is built.
        /// </summary>
        private static bool isReadonly = true;

        public static string TableName
        {
            get
            {
                return SqlitePersistent<T>.tableName;
            }
        }

        /// <summary>
        /// Runs before the first instance or static member of this T is used, so the column list is
        /// complete before any query or write.
        /// </summary>
        static SqlitePersistent()
        {
            SqlitePersistent<T>.GetMemberInfo();
        }

        //创建一个事务
        private SQLiteTransaction trans = null;

        public SqlitePersistent(SQLiteConnection connection)
        {
            this.connection = connection;
        }

        /// <summary>
        /// The transaction is attached to every command this instance creates, so all of its
        /// statements join it. Committing or rolling back is left to the caller.
        /// </summary>
        public SqlitePersistent(SQLiteConnection connection, SQLiteTransaction trans)
        {
            this.connection = connection;
            this.trans = trans;
        }

        /// <summary>
        /// Returns every row of the table as T objects; an empty table gives an empty list.
        /// </summary>
        public List<T> Query()
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));

            return Query(string.Format("select * from {0}", tableName));
        }

        public List<T> QueryWithWhere(String whereClause)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));

            string sql = string.Format("select * from {0} ", tableName);
            if (!string.IsNullOrEmpty(whereClause))
            {
                // The "1 = 1 and" prefix lets the caller's text be appended as is. For example,
                // "age > 3" gives "select * from T where 1 = 1 and age > 3". An empty clause
                // leaves no where at all.
                sql = sql + "where 1 = 1 and " + whereClause;
            }
            return Query( sql);
        }

        /// <summary>
        /// Looks rows up by the key values of obj and returns the first match, or default(T) when
        /// none match. default(T) is null for reference types.
        /// </summary>
        public T QuerySingle(T obj)
        {

            List<T> objects = Query(obj);
            if (objects.Count > 0)
                return objects[0];
            else
                return default(T);

        }

        /// <summary>
        /// Builds the same select text as QueryWithWhere but keeps only the first row. It returns
        /// default(T) when nothing matches.
        /// </summary>
        public T QuerySingleWithWhere(String whereClause)
        {
            string sql = string.Format("select * from {0} ", tableName);
            if (!string.IsNullOrEmpty(whereClause))
            {
                sql = sql + "where 1 = 1 and " + whereClause;
            }
            List<T> objects = Query(sql);
            if (objects.Count > 0)
                return objects[0];
            else
                return default(T);

        }

        public List<T> Query(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));

            Type t = typeof(T);
            string where = " 1 = 1 ";
            List<object> keyValues = new List<object>();

            // The value of every column is read, including non-key columns, so a failing getter
            // aborts the query even when its column is not a key.
            foreach (ColumnInfo ci in columns)
            {
                try
                {
                    object objValue;
                    if (ci.Field)
                    {
                        objValue = t.InvokeMember(ci.Name, BindingFlags.GetField
                                 | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, obj, null);
                    }
                    else
                    {
                        objValue = t.InvokeMember(ci.Name, BindingFlags.GetProperty
                                     | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, obj, null);
                    }
                    if (ci.IsKey)
                    {
                        where = where + " and " + ci.MapTo + string.Format("=@parmm{0}", keyValues.Count);
                        keyValues.Add(objValue.ToString());
                    }

                }
                catch (Exception ex)
                {
                    // Rethrows with the mapped column name in front of the full text of the
                    // original exception. The original exception object itself is not kept as
                    // InnerException.
                    throw new Exception("【" + ci.MapTo + " 】: " + ex.ToString());
                }
            }

            return Query(string.Format("select * from {0} where {1}", tableName, where), keyValues.ToArray());
        }

        /// <summary>
        /// Runs the SQL text unchanged and returns its first row, or default(T) when the result is
        /// empty.
        /// </summary>
        public T QuerySingle(string sql)
        {

            List<T> objects = Query(sql);
            if (objects.Count > 0)
                return objects[0];
            else
                return default(T);
        }

        public T QuerySingle(string sql, params object[] args)
        {

            List<T> objects = Query(sql, args);
            if (objects.Count > 0)
                return objects[0];
            else
                return default(T);

        }

        public List<T> Query(string sql, params object[] args)
        {
            List<T> result = new List<T>();
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                if (trans != null) command.Transaction = trans;

                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == null)
                        command.Parameters.AddWithValue(string.Format("@parmm{0}", i), DBNull.Value);
                    else
                        command.Parameters.AddWithValue(string.Format("@parmm{0}", i), args[i]);
                }
                using (SQLiteDataReader dr = command.ExecuteReader())
                {
                    Type t = typeof(T);
                    while (dr.Read())
                    {
                        T obj = new T();
                        result.Add(obj);
                        foreach (ColumnInfo ci in columns)
                        {
                            // Each mapped column is looked up by its name, so the select must
                            // return a column for every mapped member.
                            var value = dr[ci.MapTo];
                            // A database NULL is skipped, so the member keeps whatever value new
                            // T() gave it.
                            if (value.GetType() == typeof(DBNull))
                            {
                                continue;
                            }
                            //类型转换
                            object objValue = null;
                            // Non-generic types go through Convert.ChangeType; for example, an
                            // Int64 read from SQLite becomes the int that an int property needs.
                            // Nullable<X> is converted to X, and the boxed result fits the
                            // nullable member. Any other generic type leaves objValue null, and
                            // null is then assigned.
                            if (!ci.DataType.IsGenericType)
                            {
                                objValue = Convert.ChangeType(value, ci.DataType);
                            }
                            else
                            {
                                Type genericTypeDefinition = ci.DataType.GetGenericTypeDefinition();
                                if (genericTypeDefinition == typeof(Nullable<>))
                                {
                                    objValue = Convert.ChangeType(value, Nullable.GetUnderlyingType(ci.DataType));
                                }
                                
                            }
                            // Fields are written with SetField and properties with SetProperty.
                            // Non-public members are reachable through the NonPublic flag.
                            if (ci.Field)
                            {
                                t.InvokeMember(ci.Name, System.Reflection.BindingFlags.Instance
                                | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetField, null, obj, new object[] { objValue });

                            }
                            else
                            {
                                t.InvokeMember(ci.Name, System.Reflection.BindingFlags.Instance
                                | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty, null, obj, new object[] { objValue });
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 执行分页查询
        /// </summary>
        /// <param name="page">第几页</param>
        /// <param name="pageSize">记录数</param>
        /// <param name="sql">带查询条件的 sql</param>
        /// <returns></returns>
        public List<T> QueryWithPage(int page, int pageSize, string sql)
        {
            // Pages count from zero. For example, page 2 with pageSize 10 gives startRow 20 and
            // "limit 20, 10", which returns rows 21 to 30. endRow - startRow always equals
            // pageSize.
            int startRow = page * pageSize;
            int endRow = startRow + pageSize;
            // The caller's SQL becomes a subquery, so it may carry its own where and order by
            // clauses.
            string strSql = string.Format("select * from ({0}) limit {1}, {2}", sql, startRow, endRow - startRow);
            return Query( strSql);
        }

        /// <summary>
        /// Works like the params overload but binds no parameters. The row-filling loop is the
        /// same, so both copies must change together.
        /// </summary>
        public List<T> Query(string sql)
        {
            List<T> result = new List<T>();
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                if (trans != null) command.Transaction = trans;

                using (SQLiteDataReader dr = command.ExecuteReader())
                {
                    Type t = typeof(T);
                    while (dr.Read())
                    {
                        T obj = new T();
                        result.Add(obj);
                        foreach (ColumnInfo ci in columns)
                        {
                            var value = dr[ci.MapTo];
                            if (value.GetType() == typeof(DBNull))
                            {
                                continue;
                            }
                            //类型转换
                            object objValue = null;
                            if (!ci.DataType.IsGenericType)
                            {
                                objValue = Convert.ChangeType(value, ci.DataType);
                            }
                            else
                            {
                                Type genericTypeDefinition = ci.DataType.GetGenericTypeDefinition();
                                if (genericTypeDefinition == typeof(Nullable<>))
                                {
                                    objValue = Convert.ChangeType(value, Nullable.GetUnderlyingType(ci.DataType));
                                }

                            }
                            if (ci.Field)
                            {
                                t.InvokeMember(ci.Name, System.Reflection.BindingFlags.Instance
                                | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetField, null, obj, new object[] { objValue });

                            }
                            else
                            {
                                t.InvokeMember(ci.Name, System.Reflection.BindingFlags.Instance
                                | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty, null, obj, new object[] { objValue });
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Inserts obj into the table named by the TableAttribute and returns the affected row
        /// count.
        /// </summary>
        public int Insert(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            return Insert(tableName, obj);
        }

        /// <summary>
        /// Each object is inserted with its own command. The counts are summed; rows already
        /// inserted stay unless the shared transaction is rolled back.
        /// </summary>
        public int Insert(IList<T> list)
        {
            int rowAffect = 0;
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            foreach (T obj in list)
            {
                rowAffect += Insert(tableName, obj);
            }
            return rowAffect;
        }

        /// <summary>
        /// Same as the list overload above, but aimed at the given table instead of the
        /// TableAttribute one.
        /// </summary>
        public int Insert(string table, IList<T> list)
        {
            int rowAffect = 0;
            foreach (T obj in list)
            {
                rowAffect += Insert(table, obj);
            }
            return rowAffect;
        }

        public int Insert(string table, T obj)
        {
            int ret = 0;
            Type t = typeof(T);
            string fieldNames = "";
            string fieldParms = "";

            //拼凑SQL语句块
            foreach (ColumnInfo ci in columns)
            {
                fieldNames += ci.MapTo + ",";
                fieldParms += string.Format("@{0},", ci.Name);
            }

            string sql = string.Format("insert into {0} ({1}) values ({2})"
                                    , table
                                    , fieldNames.Remove(fieldNames.Length - 1, 1)
                                    , fieldParms.Remove(fieldParms.Length - 1, 1));
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                if (trans != null) command.Transaction = trans;

                //赋值
                foreach (ColumnInfo ci in columns)
                {
                    object objValue;
                    if (ci.Field)
                    {
                        objValue = t.InvokeMember(ci.Name, BindingFlags.GetField
                                 | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, obj, null);
                    }
                    else
                    {
                        objValue = t.InvokeMember(ci.Name, BindingFlags.GetProperty
                                     | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, obj, null);
                    }
                    // A null member is bound as DBNull so the column receives NULL.
                    if (objValue != null)
                    {
                        command.Parameters.AddWithValue(string.Format("@{0}", ci.Name), objValue);
                    }
                    else
                    {
                        command.Parameters.AddWithValue(string.Format("@{0}", ci.Name), DBNull.Value);
                    }
                }

                ret += command.ExecuteNonQuery();
            }
            return ret;
        }

        /// <summary>
        /// Updates the row that matches the key values of obj, in the table named by the
        /// TableAttribute.
        /// </summary>
        public int Update(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            return Update(tableName, obj);
        }

        public int Update(IList<T> list)
        {
            int rowAffect = 0;
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            foreach (T obj in list)
            {
                rowAffect += Update(tableName, obj);
            }
            return rowAffect;
        }

        public int Update(string table, IList<T> list)
        {
            int rowAffect = 0;
            foreach (T obj in list)
            {
                rowAffect += Update(table, obj);
            }
            return rowAffect;
        }

        public int Update(string table, T obj)
        {
            int ret = 0;

            if (isReadonly)
            {
                throw new Exception("没有定义主键，不能完成更新操作。");
            }

            Type t = typeof(T);
            string fieldParms = "";
            string keyParm = " 1 = 1 ";

            // The command is created without text because parameters are added while the SQL is
            // still being assembled; CommandText is set only after the loop.
            using (SQLiteCommand command = new SQLiteCommand())
            {
                command.Connection = connection;
                if (trans != null) command.Transaction = trans;

                //拼凑SQL语句块
                foreach (ColumnInfo ci in columns)
                {
                    object objValue;
                    if (ci.Field)
                    {
                        objValue = t.InvokeMember(ci.Name, BindingFlags.GetField
                                 | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, obj, null);
                    }
                    else
                    {
                        objValue = t.InvokeMember(ci.Name, BindingFlags.GetProperty
                                     | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, obj, null);
                    }
                    if (ci.IsKey)
                    {
                        keyParm = keyParm + " and " + ci.MapTo + string.Format("=@key_{0}", ci.Name);
                        command.Parameters.AddWithValue(string.Format("@key_{0}", ci.Name), objValue.ToString());
                    }
                    else
                    {
                        fieldParms = fieldParms + ci.MapTo + string.Format("=@{0},", ci.Name);
                        //赋值
                        if (objValue != null)
                        {
                            command.Parameters.AddWithValue(string.Format("@{0}", ci.Name), objValue);
                        }
                        else
                        {
                            command.Parameters.AddWithValue(string.Format("@{0}", ci.Name), DBNull.Value);
                        }
                    }
                }

                // Only key columns are mapped: there is nothing to set.
                if (fieldParms.Length == 0) return ret;
                command.CommandText = string.Format("update {0} set {1} where {2}"
                                        , table
                                        , fieldParms.Remove(fieldParms.Length - 1, 1)
                                        , keyParm);

                ret += command.ExecuteNonQuery();
            }
            return ret;
        }

        /// <summary>
        /// Deletes the row that matches the key values of obj, in the table named by the
        /// TableAttribute.
        /// </summary>
        public int Delete(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));

            return Delete(tableName, obj);
        }

        /// <summary>
        /// Calls Delete(obj) for each item, so the table-name check runs again for every element.
        /// The counts are summed.
        /// </summary>
        public int Delete(IList<T> list)
        {
            int count = 0;
            foreach (T obj in list)
            {
                count = count + Delete(obj);
            }
            return count;
        }

        public int Delete(string table, IList<T> list)
        {
            int count = 0;
            foreach (T obj in list)
            {
                count += Delete(table, obj);
            }
            return count;
        }

        /// <summary>
        /// Key values are collected first and bound after the command exists. Non-key members are
        /// read but not used. With several keys, all of them must match for a row to be deleted.
        /// </summary>
        public int Delete(string table, T obj)
        {
            int ret = 0;

            if (isReadonly)
            {
                throw new Exception("没有定义主键，不能完成删除操作。");
            }

            Type t = typeof(T);
            string keyParm = " 1 = 1 ";
            List<KeyValuePair<string, object>> keyValues = new List<KeyValuePair<string, object>>();

            //拼凑SQL语句块
            foreach (ColumnInfo ci in columns)
            {
                object objValue;
                if (ci.Field)
                {
                    objValue = t.InvokeMember(ci.Name, BindingFlags.GetField
                             | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, obj, null);
                }
                else
                {
                    objValue = t.InvokeMember(ci.Name, BindingFlags.GetProperty
                                 | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, obj, null);
                }
                if (ci.IsKey)
                {
                    keyParm = keyParm + " and " + ci.MapTo + string.Format("=@key_{0}", ci.Name);
                    keyValues.Add(new KeyValuePair<string, object>(string.Format("@key_{0}", ci.Name), objValue.ToString()));
                }
            }

            // For example, a single key Id mapped to id gives "delete from T where  1 = 1  and
            // id=@key_Id".
            string sql = string.Format("delete from {0} where {1}",table,keyParm);
            using (SQLiteCommand command = new SQLiteCommand(sql, connection))
            {
                if (trans != null) command.Transaction = trans;

                foreach (KeyValuePair<string, object> keyValue in keyValues)
                {
                    command.Parameters.AddWithValue(keyValue.Key, keyValue.Value);
                }

                ret += command.ExecuteNonQuery();
            }

            return ret;
        }

        /// <summary>
        /// Builds the mapping from attributes. A member whose PersistentAttribute has Persistent
        /// false is left out. A member with no PersistentAttribute is mapped under its own name as
        /// a non-key column. GetProperties and GetFields are called without binding flags, so only
        /// public members are seen, static ones included.
        /// </summary>
        public static void GetMemberInfo()
        {
            Type t = typeof(T);
            foreach (Attribute attr in t.GetCustomAttributes(true))
            {
                TableAttribute tableMap = attr as TableAttribute;
                if (tableMap != null)
                {
                    tableName = tableMap.TableName;
                    continue;
                }
            }

            foreach (PropertyInfo pinfo in t.GetProperties())
            {
                //取得PersistentAttr
                bool defined = false;
                // Only the PersistentAttribute decides the mapping; any other attribute on the
                // property is ignored.
                foreach (Attribute attr in pinfo.GetCustomAttributes(true))
                {
                    PersistentAttribute persistentAttr = attr as PersistentAttribute;
                    if (persistentAttr != null)
                    {
                        defined = true;
                        if (persistentAttr.Persistent)
                        {
                            if (persistentAttr.IsKey) isReadonly = false;
                            columns.Add(new ColumnInfo(false, pinfo.Name, persistentAttr.MapTo, pinfo.PropertyType, persistentAttr.IsKey));
                        }
                        continue;
                    }
                }

                if (!defined)
                {
                    columns.Add(new ColumnInfo(false, pinfo.Name, pinfo.PropertyType, false));
                }
            }
            // Fields are handled the same way as properties, but their entries are flagged as
            // fields so that reads and writes use field access.
            foreach (FieldInfo finfo in t.GetFields())
            {

                //取得PersistentAttr
                bool defined = false;
                foreach (Attribute attr in finfo.GetCustomAttributes(true))
                {
                    PersistentAttribute persistentAttr = attr as PersistentAttribute;
                    if (persistentAttr != null)
                    {
                        defined = true;
                        if (persistentAttr.Persistent)
                        {
                            if (persistentAttr.IsKey) isReadonly = false;
                            columns.Add(new ColumnInfo(true, finfo.Name, persistentAttr.MapTo, finfo.FieldType, persistentAttr.IsKey));
                        }
                        continue;
                    }
                }

                if (!defined)
                {
                    columns.Add(new ColumnInfo(true, finfo.Name, finfo.FieldType, false));
                }
            }
        }

        /// <summary>
        /// Describes one mapped member: whether it is a field or a property, its member name, its
        /// column name, its declared type for conversion, and whether it is part of the key.
        /// </summary>
        private class ColumnInfo
        {
            private bool isKey = false;
            private string mapTo;

            public bool IsKey
            {
                get { return isKey; }
                set { isKey = value; }
            }
            private string name;

            public Type DataType
            {
                get { return dataType; }
                set { dataType = value; }
            }

            private bool field;

            public bool Field
            {
                get { return field; }
                set { field = value; }
            }

            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            public string MapTo
            {
                get { return mapTo; }
                set { mapTo = value; }
            }

            private Type dataType;

            /// <summary>
            /// Used for members without a PersistentAttribute: the column name is the member name
            /// and the member is never a key.
            /// </summary>
            public ColumnInfo(bool field, string name, Type dataType,bool key)
            {
                this.field = field;
                this.name = name;
                this.mapTo = name;
                this.dataType = dataType;
                this.isKey = key;
            }

            /// <summary>
            /// Used for members with a PersistentAttribute, whose MapTo names the column.
            /// </summary>
            public ColumnInfo(bool field, string name, string mapTo, Type dataType, bool key)
            {
                this.field = field;
                this.name = name;
                this.mapTo = mapTo;
                this.dataType = dataType;
                this.isKey = key;
            }

        }

    }
}
