/*
 * Maps objects of type T to rows of one MySQL table by reflection, and runs select, insert, update
 * and delete against a connection and optional transaction supplied by the caller. A static
 * constructor reads T's Table and Persistent attributes once per closed type into shared static
 * state: the table name, an ordered list of column mappings, and a flag that stays set until a key
 * column is found. Every query method ends in Query(string) or Query(string, params object[]),
 * which create each row's object with new T() and fill its members through the column list. The
 * write methods read member values through the same list and bind them as command parameters.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using MySql.Data.MySqlClient;


namespace LANVATIA.Persistent
{
    /// <summary>
    /// Static members belong to each closed generic type, so every T keeps its own table name and
    /// column list. Instances hold only the connection and transaction, which this class never
    /// opens, closes, commits or rolls back.
    /// </summary>
    public class MySqlPersistent<T> where T : new()
    {
        private MySqlConnection connection;
        /// <summary>
        /// Stays null when T has no TableAttribute. The overloads without a table argument then
        /// throw, while the overloads that take a table name still run.
        /// </summary>
        private static string tableName = null;
        /// <summary>
        /// Properties come first, then fields, each in reflection order. Insert column lists and
        /// parameter bindings follow this same order.
        /// </summary>
        private static List<ColumnInfo> columns = new List<ColumnInfo>();
        /// <summary>
        /// True until GetMemberInfo meets a persistent member marked as a key. Update and Delete
        /// throw while it is true.
        /// </summary>
        private static bool isReadonly = true;


        public static string TableName
        {
            get { return MySqlPersistent<T>.tableName; }
        }



        /// <summary>
        /// Runs once per T before first use, so the column list is filled before any instance
        /// method reads it.
        /// </summary>
        static MySqlPersistent()
        {
            GetMemberInfo();
        }

        /// <summary>
        /// When set, it is attached to every command so that each statement runs inside the
        /// caller's transaction.
        /// </summary>
        private MySqlTransaction trans = null;

        public MySqlPersistent(MySqlConnection connection)
        {
            this.connection = connection;
        }

        public MySqlPersistent(MySqlConnection connection, MySqlTransaction trans)
        {
            this.connection = connection;
            this.trans = trans;
        }

        public List<T> Query()
        {
            if (string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));
            return Query(string.Format("select * from {0}", tableName));
        }

        public List<T> QueryWithWhere(string whereClause)
        {
            if (string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));
            // The clause text is appended as raw SQL after "where 1 = 1 and", so it must be a
            // complete boolean expression. A null or empty clause returns every row.
            var sql = string.Format("select * from {0} ",tableName);

            if (!string.IsNullOrEmpty(whereClause))
            {
                sql += "where 1 = 1 and "+whereClause;
            }

            return Query(sql);
        }

        /// <summary>
        /// Filters on T's key members only, through Query(T). Returns default(T), which is null for
        /// a reference type, when nothing matches.
        /// </summary>
        public T QuerySingle(T obj)
        {
            List<T> list = Query(obj);
            if (list.Count > 0) return list[0];
            else return default(T);
        }

        /// <summary>
        /// Applies the same filter rule as QueryWithWhere, but returns only the first row, or
        /// default(T) if there is none.
        /// </summary>
        public T QuerySingleWithWhere(string whereClause)
        {
            if (string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));
            var sql = string.Format("select * from {0} ", tableName);

            if (!string.IsNullOrEmpty(whereClause))
            {
                sql += "where 1 = 1 and " + whereClause;
            }
            List<T> list = Query(sql);
            if (list.Count > 0) return list[0];
            else return default(T);
        }

        public List<T> Query(T obj)
        {
            if (string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));
            Type t = typeof(T);
            string condition = " 1 = 1 ";
            List<object> keyValues = new List<object>();
            foreach (ColumnInfo ci in columns)
            {
                try
                {
                    Object value;
                    if (ci.Field)
                    {
                        value = t.InvokeMember(ci.Name,
                         BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField, null, obj, null);
                    }
                    else
                    {
                        value = t.InvokeMember(ci.Name,
                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty, null, obj, null);
                    }
                    if (ci.IsKey)
                    {
                        condition += " and " + ci.MapTo + string.Format("=@parmm{0}", keyValues.Count);
                        // The key is passed as its string form, not as its original type.
                        keyValues.Add(value.ToString());
                    }

                }
                catch (Exception ex)
                {
                    // Any reflection failure is rethrown with the column name in front, so the
                    // caller sees a plain Exception instead of the original exception type.
                    throw new Exception("【" + ci.MapTo + " 】: " + ex.ToString());
                }
            }
            return Query(string.Format("select * from {0} where {1}", tableName, condition), keyValues.ToArray());
        }

        public T QuerySingle(string sql)
        {
            List<T> list = Query(sql);
            if (list.Count > 0) return list[0];
            else return default(T);
        }

        public T QuerySingle(string sql, params object[] args)
        {
            List<T> list = Query(sql, args);
            if (list.Count > 0) return list[0];
            else return default(T);
        }

        public List<T> Query(string sql, params object[] args)
        {
            List<T> list = new List<T>();

            using (MySqlCommand cmd = new MySqlCommand(sql, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;

                for (int i = 0; i < args.Length; i++)
                {
                    if(args[i]== null)
                        cmd.Parameters.AddWithValue(string.Format("@parmm{0}", i), DBNull.Value);
                    else
                        cmd.Parameters.AddWithValue(string.Format("@parmm{0}", i), args[i]);
                }
                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    Type t = typeof(T);

                    while (dr.Read())
                    {
                        // The object is added before its members are filled. The list holds the
                        // same reference, so it sees the filled values.
                        T obj = new T();
                        list.Add(obj);
                        foreach (ColumnInfo ci in columns)
                        {
                            // Values are read by name, so every mapped column must appear in the
                            // result set under its MapTo name.
                            Object value = dr[ci.MapTo];
                            // A NULL column leaves the member at the value new T() gave it.
                            if (value.GetType() == typeof(DBNull)) continue;

                            //根据数据库可空字段类型转换值
                            Object v = null;
                            // Enums are built from the raw value; other types go through
                            // Convert.ChangeType. For example, a value 2 read into a Status?
                            // member takes the Nullable branch with uType Status and becomes
                            // Enum.ToObject(Status, 2).
                            if (!ci.DataType.IsGenericType)
                            {
                                v = ci.DataType.IsEnum ? Enum.ToObject(ci.DataType, value) : Convert.ChangeType(value, ci.DataType);
                            }
                            else
                            {
                                Type gType = ci.DataType.GetGenericTypeDefinition();
                                // Generic types other than Nullable<> leave v null, so the member
                                // is set to null.
                                if (gType == typeof(Nullable<>))
                                {
                                    Type uType = Nullable.GetUnderlyingType(ci.DataType);
                                    v = uType.IsEnum ? Enum.ToObject(uType, value) : Convert.ChangeType(value, uType);
                                }
                            }
                            if (ci.Field)
                            {
                                t.InvokeMember(ci.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                    BindingFlags.SetField, null, obj, new object[] { v });
                            }
                            else
                            {
                                t.InvokeMember(ci.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                    BindingFlags.SetProperty, null, obj, new object[] { v });
                            }
                        }
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// 分页查询函数
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="pageSize">每页记录数</param>
        /// <param name="sql">sql语句</param>
        /// <returns></returns>
        public List<T> QueryWithPage(int page, int pageSize, string sql)
        {
            // Pages are zero-based. Page 2 with pageSize 10 gives offset 20, that is "limit 20,
            // 10", which returns rows 21 to 30.
            int low = page * pageSize;
            // The given SQL becomes a derived table aliased t, so it must be a single complete
            // select statement.
            var sqlWithPage = string.Format("select * from ({0}) t limit {1}, {2}", sql, low, pageSize);
            return Query(sqlWithPage);
        }

        /// <summary>
        /// Uses the same row mapping as the parameterised overload, but runs the SQL text without
        /// parameters. A call with only a SQL string resolves here rather than to the params
        /// overload.
        /// </summary>
        public List<T> Query(string sql)
        {
            List<T> list = new List<T>();

            using (MySqlCommand cmd = new MySqlCommand(sql, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;

                using (MySqlDataReader dr = cmd.ExecuteReader())
                {
                    Type t = typeof(T);

                    while (dr.Read())
                    {
                        T obj = new T();
                        list.Add(obj);
                        foreach (ColumnInfo ci in columns)
                        {
                            Object value = dr[ci.MapTo];
                            if (value.GetType() == typeof(DBNull)) continue;

                            //根据数据库可空字段类型转换值
                            Object v = null;
                            if (!ci.DataType.IsGenericType)
                            {
                                v = ci.DataType.IsEnum ? Enum.ToObject(ci.DataType, value) : Convert.ChangeType(value, ci.DataType);
                            }
                            else
                            {
                                Type gType = ci.DataType.GetGenericTypeDefinition();
                                if (gType == typeof(Nullable<>))
                                {
                                    Type uType = Nullable.GetUnderlyingType(ci.DataType);
                                    v = uType.IsEnum ? Enum.ToObject(uType, value) : Convert.ChangeType(value, uType);
                                }
                            }
                            if (ci.Field)
                            {
                                t.InvokeMember(ci.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                    BindingFlags.SetField, null, obj, new object[] { v });
                            }
                            else
                            {
                                t.InvokeMember(ci.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                    BindingFlags.SetProperty, null, obj, new object[] { v });
                            }
                        }
                    }
                }
            }
            return list;
        }

        public int Insert(T obj)
        {
            if (string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            return Insert(tableName, obj);
        }

        /// <summary>
        /// Rows are inserted one command at a time and the affected counts are summed. If one row
        /// fails, the rows already inserted stay written unless the caller's transaction is rolled
        /// back.
        /// </summary>
        public int Insert(IList<T> list)
        {
            int result = 0;
            if (string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            foreach (T obj in list)
            {
                result += Insert(tableName, obj);
            }
            return result;
        }

        public int Insert(string table, IList<T> list)
        {
            int result = 0;
            foreach (T obj in list)
            {
                result += Insert(table, obj);
            }
            return result;
        }

        public int Insert(string table, T obj)
        {
            int result = 0;
            Type t = typeof(T);
            string columnNames = "";
            string values = "";
            foreach (ColumnInfo ci in columns)
            {
                columnNames += ci.MapTo + ",";
                values += string.Format("@{0},", ci.Name);
            }
            // Remove drops the trailing comma that each loop leaves behind.
            string sql = string.Format("insert into {0} ({1}) values ({2})", table, columnNames.Remove(columnNames.Length - 1, 1), values.Remove(values.Length - 1, 1));
            using (MySqlCommand cmd = new MySqlCommand(sql, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;

                // This second pass binds values under the same @Name placeholders built above, in
                // the same column order.
                foreach (ColumnInfo ci in columns)
                {
                    Object value;
                    if (ci.Field)
                    {
                        value = t.InvokeMember(ci.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField, null, obj, null);
                    }
                    else
                    {
                        value = t.InvokeMember(ci.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty, null, obj, null);
                    }
                    if (value != null)
                    {
                        cmd.Parameters.AddWithValue(string.Format("@{0}", ci.Name), value);
                    }
                    else
                    {
                        cmd.Parameters.AddWithValue(string.Format("@{0}", ci.Name), DBNull.Value);
                    }
                }
                result += cmd.ExecuteNonQuery();
            }
            return result;
        }

        public int Update(T obj)
        {
            if (string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            return Update(tableName, obj);
        }

        public int Update(IList<T> list)
        {
            int result = 0;
            if (string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            foreach (T obj in list)
            {
                result += Update(tableName, obj);
            }
            return result;
        }

        public int Update(string table, IList<T> list)
        {
            int result = 0;
            foreach (T obj in list)
            {
                result += Update(table, obj);
            }
            return result;
        }

        public int Update(string table, T obj)
        {
            int result = 0;
            // isReadonly is static and stays true when T has no persistent key member.
            if (isReadonly)
            {
                throw new Exception("没有定义主键，不能完成更新操作。");
            }
            Type t = typeof(T);
            string values = "";
            // Starting with 1 = 1 lets each key simply append " and col=@key_Name".
            string condition = " 1 = 1 ";
            using (MySqlCommand cmd = new MySqlCommand())
            {
                cmd.Connection = connection;
                if (trans != null)
                    cmd.Transaction = trans;

                foreach (ColumnInfo ci in columns)
                {
                    Object value;
                    if (ci.Field)
                    {
                        value = t.InvokeMember(ci.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField, null, obj, null);
                    }
                    else
                    {
                        value = t.InvokeMember(ci.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty, null, obj, null);
                    }
                    if (ci.IsKey)
                    {
                        condition += " and " + ci.MapTo + string.Format("=@key_{0}", ci.Name);
                        // Keys are bound as their string form, as in Query(T) and Delete.
                        cmd.Parameters.AddWithValue(string.Format("@key_{0}", ci.Name), value.ToString());
                    }
                    else
                    {

                        values += ci.MapTo + string.Format("=@{0},", ci.Name);
                        if (value != null)
                        {
                            cmd.Parameters.AddWithValue(string.Format("@{0}", ci.Name), value);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(string.Format("@{0}", ci.Name), DBNull.Value);
                        }
                    }
                }
                // Only key columns are mapped: there is nothing to set.
                if (values.Length == 0) return result;
                // The command text is set only after the loop, once both the SET list and the
                // WHERE condition are complete.
                cmd.CommandText = string.Format("update {0} set {1} where {2}", table, values.Remove(values.Length - 1, 1), condition);
                result += cmd.ExecuteNonQuery();
            }
            return result;
        }

        public int Delete(T obj)
        {
            if (string.IsNullOrEmpty(tableName)) throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            return Delete(tableName, obj);
        }

        /// <summary>
        /// Goes through Delete(T), so it needs T's TableAttribute, unlike the overload that takes a
        /// table name.
        /// </summary>
        public int Delete(IList<T> list)
        {
            int result = 0;
            foreach (T obj in list)
            {
                result += Delete(obj);
            }
            return result;
        }

        public int Delete(string table, IList<T> list)
        {
            int result = 0;
            foreach (T obj in list)
            {
                result += Delete(table, obj);
            }
            return result;
        }

        public int Delete(string table, T obj)
        {
            int result = 0;
            if (isReadonly)
            {
                throw new Exception("没有定义主键，不能完成删除操作。");
            }
            Type t = typeof(T);
            string condition = " 1 = 1 ";
            List<object> keyValues = new List<object>();
            foreach (ColumnInfo ci in columns)
            {
                Object value;
                if (ci.Field)
                {
                    value = t.InvokeMember(ci.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField, null, obj, null);
                }
                else
                {
                    value = t.InvokeMember(ci.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty, null, obj, null);
                }
                if (ci.IsKey)
                {
                    condition += " and " + ci.MapTo + string.Format("=@key{0}", keyValues.Count);
                    keyValues.Add(value.ToString());
                }
            }
            string sql = string.Format("delete from {0} where {1}", table, condition);
            using (MySqlCommand cmd = new MySqlCommand(sql, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;

                for (int i = 0; i < keyValues.Count; i++)
                {
                    cmd.Parameters.AddWithValue(string.Format("@key{0}", i), keyValues[i]);
                }
                result += cmd.ExecuteNonQuery();
            }
            return result;
        }

        /// <summary>
        /// Links one member of T to one column. Field tells whether the member is a field or a
        /// property, Name is the member name used with InvokeMember, and MapTo is the column name
        /// used in SQL.
        /// </summary>
        private class ColumnInfo
        {
            private string mapTo;
            private string name;
            private bool field;
            private Type dataType;
            private bool isKey = false;

            public bool IsKey
            {
                get { return isKey; }
                set { isKey = value; }
            }


            public Type DataType
            {
                get { return dataType; }
                set { dataType = value; }
            }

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

            /// <summary>
            /// Used for members without PersistentAttribute, so the column name equals the member
            /// name.
            /// </summary>
            public ColumnInfo(bool field, string name, Type dataType, bool key)
            {
                this.field = field;
                this.name = name;
                this.mapTo = name;
                this.dataType = dataType;
                this.isKey = key;
            }

            /// <summary>
            /// Used for members that carry PersistentAttribute, taking the column name and key flag
            /// from it.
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


        /// <summary>
        /// Adds to the static columns list rather than replacing it, so the single run from the
        /// static constructor defines the mapping. The table name comes from the last
        /// TableAttribute found. Members with PersistentAttribute are mapped only when Persistent
        /// is true, using its MapTo and IsKey. Members without the attribute are mapped by their
        /// own name as non-key columns.
        /// </summary>
        public static void GetMemberInfo()
        {
            Type t = typeof(T);
            object[] attrs = t.GetCustomAttributes(true);
            foreach (Attribute attr in attrs)
            {
                TableAttribute tableAttr = attr as TableAttribute;
                if (tableAttr != null)
                {
                    tableName = tableAttr.TableName;
                }
            }

            // GetProperties and GetFields without binding flags return only public members. The
            // NonPublic flags used later in InvokeMember do not widen which members are mapped.
            PropertyInfo[] properties = t.GetProperties();
            foreach (PropertyInfo pi in properties)
            {
                bool hasAttr = false;
                foreach (Attribute attr in pi.GetCustomAttributes(true))
                {
                    PersistentAttribute persistentAttr = attr as PersistentAttribute;
                    if (persistentAttr != null)
                    {
                        hasAttr = true;
                        if (persistentAttr.Persistent)
                        {
                            // A single persistent key member anywhere on T enables Update and
                            // Delete.
                            if(persistentAttr.IsKey)isReadonly =false;
                            columns.Add(new ColumnInfo(false, pi.Name, persistentAttr.MapTo, pi.PropertyType, persistentAttr.IsKey));
                        }
                    }
                }
                if (!hasAttr)
                {
                    columns.Add(new ColumnInfo(false, pi.Name, pi.PropertyType, false));
                }
            }

            FieldInfo[] fields = t.GetFields();
            foreach (FieldInfo fi in fields)
            {
                bool hasAttr = false;
                foreach (Attribute attr in fi.GetCustomAttributes(true))
                {
                    PersistentAttribute persistentAttr = attr as PersistentAttribute;
                    if (persistentAttr != null)
                    {
                        hasAttr = true;
                        if (persistentAttr.Persistent)
                        {
                            // Fields follow the same rule as properties: a persistent key here
                            // also clears isReadonly.
                            if(persistentAttr.IsKey)isReadonly =false;
                            columns.Add(new ColumnInfo(true, fi.Name, persistentAttr.MapTo, fi.FieldType, persistentAttr.IsKey));
                        }
                    }
                }
                if (!hasAttr)
                {
                    columns.Add(new ColumnInfo(true, fi.Name, fi.FieldType, false));
                }
            }
        }
    }
}
