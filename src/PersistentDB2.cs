/*
 * Maps a class T to one DB2 table through reflection and runs select, insert, update and delete
 * against it with positional "?" parameters. A static constructor scans T once for its table name
 * and mapped members and keeps them in static fields shared by every instance for that T. Each
 * instance only holds a caller-owned connection and optional transaction that every command uses.
 * Queries read rows back into new T objects, while writes read member values from T and bind them
 * in the same order as the placeholders in the generated SQL.
 */
using System.Collections.Generic;
using System;
using System.Reflection;
using IBM.Data.DB2;

namespace LANVATIA.Persistent
{
    /// <summary>
    /// DB2驱动映射类
    /// </summary>
    /// <typeparam name="T"></typeparam>
    internal class PersistentDB2<T> where T : new()
    {
        /// <summary>
        /// Supplied by the caller and never opened or closed here, so it must already be open
        /// before any method runs a command.
        /// </summary>
        private DB2Connection connection;
        /// <summary>
        /// When set, every command created by this instance is enlisted in it; null runs commands
        /// outside a transaction.
        /// </summary>
        private DB2Transaction trans = null;
        /// <summary>
        /// Taken from T's TableAttribute; stays null when T has none, which makes the overloads
        /// without a table argument throw.
        /// </summary>
        private static string tableName = null;
        /// <summary>
        /// Built once per closed type T; its order defines both the column lists in generated SQL
        /// and the order parameters are bound in.
        /// </summary>
        private static List<ColumnInfo> columns = new List<ColumnInfo>();
        /// <summary>
        /// Cleared only when a mapped member is marked as a key; while true, Update and Delete
        /// throw because no where clause can be built.
        /// </summary>
        private static bool isReadonly = true;
        public static string TableName
        {
            get
            {
                return tableName;
            }
        }

        /// <summary>
        /// Runs once per T before first use, so the static mapping is ready for every constructor
        /// and static member.
        /// </summary>
        static PersistentDB2()
        {
            GetMemberInfo();
        }



        public PersistentDB2(DB2Connection connection)
        {
            this.connection = connection;
        }

        public PersistentDB2(DB2Connection connection,DB2Transaction trans)
        {
            this.connection = connection;
            this.trans = trans;
        }

        /// <summary>
        /// Describes one mapped member: whether it is a field or a property, its member name, its
        /// column name and its declared type.
        /// </summary>
        private class ColumnInfo
        {
            bool isKey = false;
            public bool IsKey
            {
                get { return isKey; }
                set { isKey = value; }
            }

            private string mapTo;

            /// <summary>
            /// The member's declared type, used as the conversion target when reading rows.
            /// </summary>
            public Type DataType
            {
                get { return dataType; }
                set { dataType = value; }
            }
            private bool field;
            /// <summary>
            /// True for a field and false for a property; this decides whether reflection uses
            /// GetField/SetField or GetProperty/SetProperty.
            /// </summary>
            public bool Field
            {
                get { return field; }
                set { field = value; }
            }
            private string _name;
            public string Name
            {
                get { return _name; }
                set { _name = value; }
            }
            private Type dataType;
            /// <summary>
            /// Column name used in SQL and in the reader lookup; equals Name unless a
            /// PersistentAttribute supplies another.
            /// </summary>
            public string MapTo
            {
                get { return mapTo; }
                set { mapTo = value; }
            }
            /// <summary>
            /// Overload for members without a PersistentAttribute, so the column name is the member
            /// name.
            /// </summary>
            public ColumnInfo(bool field, string name, Type dataType, bool key)
            {
                this.field = field;
                _name = name;
                mapTo = name;
                this.dataType = dataType;
                isKey = key;
            }
            public ColumnInfo(bool field, string name, string mapTo, Type dataType, bool key)
            {
                this.field = field;
                this._name = name;
                this.mapTo = mapTo;
                this.dataType = dataType;
                this.isKey = key;
            }

        }

        /// <summary>
        /// Returns every row of the mapped table.
        /// </summary>
        public List<T> Query()
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));
            return Query(string.Format("select * from {0}", tableName));
        }

        /// <summary>
        /// The clause is appended as raw SQL text after "where 1 = 1 and ", so it must be a valid
        /// condition; an empty or null clause returns the whole table.
        /// </summary>
        public List<T> QueryWithWhere(string whereClause)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));
            string strSQL = string.Format("select * from {0} ", tableName);
            if (!string.IsNullOrEmpty(whereClause))
            {
                strSQL = strSQL + "where 1 = 1 and " + whereClause;
            }
            return Query(strSQL);
        }
        /// <summary>
        /// Looks up by the key members of obj and returns the first match, or default(T), which is
        /// null for a class, when nothing matches.
        /// </summary>
        public T QuerySingle(T obj)
        {
            List<T> list = Query(obj);
            if (list.Count > 0)
                return list[0];
            return default(T);
        }
        /// <summary>
        /// Same as QueryWithWhere but keeps only the first row, returning default(T) when the
        /// result is empty.
        /// </summary>
        public T QuerySingleWithWhere(string whereClause)
        {
            string strSQL = string.Format("select * from {0} ", tableName);
            if (!string.IsNullOrEmpty(whereClause))
            {
                strSQL = strSQL + "where 1 = 1 and " + whereClause;
            }
            List<T> list = Query(strSQL);
            if (list.Count > 0)
                return list[0];
            return default(T);
        }
        /// <summary>
        /// Builds a where clause from key columns only; with no key columns it stays " 1 = 1 " and
        /// every row is returned.
        /// </summary>
        public List<T> Query(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));
            Type type = typeof(T);
            // Starting from " 1 = 1 " lets each key be appended as " and col=?" without
            // special-casing the first one.
            string condition = " 1 = 1 ";
            List<object> keyValues = new List<object>();
            foreach (ColumnInfo col in columns)
            {
                try
                {
                    object o;
                    // Every member is read, even non-key ones, so a getter that throws aborts the
                    // whole lookup.
                    if (col.Field)
                    {
                        o = type.InvokeMember(col.Name,
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, obj, null);
                    }
                    else
                    {
                        o = type.InvokeMember(col.Name,
                                  BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty, null, obj, null);
                    }
                    if (col.IsKey)
                    {
                        // With keys Id and Code this yields " 1 = 1  and Id=? and Code=?" and
                        // keyValues holds their values in that same order.
                        condition = condition + " and " + col.MapTo + "=?";
                        keyValues.Add(o);
                    }
                }
                catch (Exception ex)
                {
                    // Rethrows with the column name prepended so the failing mapping can be found
                    // in the message.
                    throw new Exception("【" + col.MapTo + " 】: " + ex.ToString());
                }
            }
           
            return Query(string.Format("select * from {0} where {1}", tableName, condition), keyValues.ToArray());
        }

        public T QuerySingle(string sql)
        {
            List<T> list = Query(sql);
            if (list.Count > 0)
                return list[0];
            return default(T);
        }
        /// <summary>
        /// Returns the first row of a parameterised query, or default(T) when it yields none.
        /// </summary>
        public T QuerySingle(string sql, params object[] args)
        {
            List<T> list = Query(sql, args);
            if (list.Count > 0)
                return list[0];
            return default(T);
        }
        /// <summary>
        /// Binds args in order to the "?" markers in sql, then fills one new T per row from the
        /// mapped columns.
        /// </summary>
        public List<T> Query(string sql, params object[] args)
        {
            List<T> list = new List<T>();
            using (DB2Command cmd = new DB2Command(sql, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                foreach (object o in args)
                {
                    // A null argument is sent as DBNull so the provider gets an explicit SQL NULL.
                    if (o == null)
                        cmd.Parameters.Add("?", DBNull.Value);
                    else
                    {
                        cmd.Parameters.Add("?", o);
                    }
                }

                using (var reader = cmd.ExecuteReader())
                {
                    Type objType = typeof(T);
                    while (reader.Read())
                    {
                        // The object is added to the list before its members are set; the same
                        // reference is filled in afterwards.
                        T t = new T();
                        list.Add(t);
                        foreach (ColumnInfo col in columns)
                        {
                            // Every mapped column must be present in the result set, since each
                            // one is looked up by name.
                            object o = reader[col.MapTo];
                            // SQL NULL leaves the member at whatever value new T() gave it.
                            if (o.GetType() == typeof(DBNull))
                                continue;
                            object value = null;
                            // Converts the provider value to the member type, for example a
                            // DECIMAL 5 read for an int member becomes the int 5.
                            if (!col.DataType.IsGenericType)
                            {
                                value = Convert.ChangeType(o, col.DataType);
                            }
                            else
                            {
                                Type generic = col.DataType.GetGenericTypeDefinition();
                                // For a Nullable member such as int? the value is converted to the
                                // underlying int; other generic types leave value null.
                                if (generic == typeof(Nullable<>))
                                {
                                    value = Convert.ChangeType(o, Nullable.GetUnderlyingType(col.DataType));
                                }
                            }

                            if (col.Field)
                            {
                                objType.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetField, null, t, new object[] { value });
                            }
                            else
                            {
                                objType.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty, null, t, new object[] { value });
                            }
                        }
                    }
                }
            }
            return list;
        }
	/// <summary>
	/// Wraps sql in a rownum window with a zero-based page: page 2 and pageSize 10 give start 20
	/// and end 30, keeping rows numbered 21 to 30.
	/// </summary>
	public List<T> QueryWithPage(int page, int pageSize, string sql)
        {
	        int start = page * pageSize;
            int end = start + pageSize;
            string newSql = string.Format("select * from (select t.*, rownum rn from ({0}) t where rownum <= {2}) where rn > {1}", sql, start, end);
	        return Query(newSql);
        }
        /// <summary>
        /// Same row-to-object mapping as the parameterised overload, for SQL that takes no
        /// parameters; a call with only a string binds here.
        /// </summary>
        public List<T> Query(string sql)
        {
            List<T> list = new List<T>();
            using (DB2Command cmd = new DB2Command(sql, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                using (var reader = cmd.ExecuteReader())
                {
                    Type objType = typeof(T);
                    while (reader.Read())
                    {
                        T t = new T();
                        list.Add(t);
                        foreach (ColumnInfo col in columns)
                        {
                            object o = reader[col.MapTo];
                            if (o.GetType() == typeof(DBNull))
                                continue;
                            object value = null;
                            if (!col.DataType.IsGenericType)
                            {
                                value = Convert.ChangeType(o, col.DataType);
                            }
                            else
                            {
                                Type generic = col.DataType.GetGenericTypeDefinition();
                                if (generic == typeof(Nullable<>))
                                {
                                    value = Convert.ChangeType(o, Nullable.GetUnderlyingType(col.DataType));
                                }
                            }

                            if (col.Field)
                            {
                                objType.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetField, null, t, new object[] { value });
                            }
                            else
                            {
                                objType.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.SetProperty, null, t, new object[] { value });
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts one object into the mapped table and returns the affected row count.
        /// </summary>
        public int Insert(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            return Insert(tableName, obj);
        }


        /// <summary>
        /// Inserts each object with its own command and sums their row counts; an empty list
        /// returns 0 without touching the database.
        /// </summary>
        public int Insert(IList<T> list)
        {
            int result = 0;
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            foreach (T obj in list)
            {
                result += Insert(tableName, obj);
            }

            return result;
        }

        /// <summary>
        /// Like the list overload above but into the given table, which need not have a
        /// TableAttribute.
        /// </summary>
        public int Insert(string table, IList<T> list)
        {
            int result = 0;
            foreach (T obj in list)
            {
                result += Insert(table, obj);
            }

            return result;
        }
        /// <summary>
        /// Every mapped column is inserted, key or not, so the SQL and the parameters both follow
        /// the columns order.
        /// </summary>
        public int Insert(string table, T obj)
        {
            int result = 0;
            Type objType = typeof(T);
            string columnsString = "", valuesString = "", sql = "";

            // A table name containing "[" gets its column names bracketed too, e.g. "[Id],[Name]"
            // instead of "Id,Name".
            if (table.Contains("["))
            {
                foreach (ColumnInfo col in columns)
                {
                    columnsString += "[" + col.MapTo + "],";
                    valuesString += "?,";
                }
            }
            else
            {
                foreach (ColumnInfo col in columns)
                {
                    columnsString += col.MapTo + ",";
                    valuesString += "?,";
                }
            }
            // The trailing comma of each list is removed; with columns Id and Name this gives
            // "insert into T (Id,Name) values (?,?)". An empty column list makes Remove throw.
            sql = string.Format("insert into {0} ({1}) values ({2})", table, columnsString.Remove(columnsString.Length - 1, 1), valuesString.Remove(valuesString.Length - 1, 1));

            using (DB2Command cmd = new DB2Command(sql, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                // Parameters are added in the same order as the "?" markers, so the DB2 provider
                // binds them by position.
                foreach (ColumnInfo col in columns)
                {
                    object value;
                    if (col.Field)
                    {
                        value = objType.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, obj, null);
                    }
                    else
                    {
                        value = objType.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty, null, obj, null);
                    }

                    // Null member values are sent as DBNull.
                    if (value != null)
                    {
                        {
                            cmd.Parameters.Add(col.Name, value);
                        }
                    }
                    else
                    {
                        cmd.Parameters.Add(col.Name, DBNull.Value);
                    }
                }
                result += cmd.ExecuteNonQuery();
            }
            return result;
        }

        /// <summary>
        /// Updates the row matched by obj's key columns in the mapped table.
        /// </summary>
        public int Update(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            return Update(tableName, obj);
        }
        /// <summary>
        /// Updates each object with its own command and sums the affected row counts.
        /// </summary>
        public int Update(IList<T> list)
        {
            int result = 0;
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            foreach (T obj in list)
            {
                result += Update(tableName, obj);
            }

            return result;
        }
        /// <summary>
        /// Like the list overload above but against the given table name.
        /// </summary>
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
        /// Sets every non-key column and matches on the key columns; returns the affected row
        /// count.
        /// </summary>
        public int Update(string table, T obj)
        {
            int result = 0;
            // The check relies on the static isReadonly flag, so T needs at least one key member.
            if (isReadonly)
            {
                throw new Exception("没有定义主键，不能完成更新操作。");
            }
            Type objType = typeof(T);
            string setString = "", strKeys = " 1 = 1 ";
            List<KeyValuePair<string, object>> keyValues = new List<KeyValuePair<string, object>>();

            using (DB2Command cmd = new DB2Command())
            {
                cmd.Connection = connection;
                if (trans != null)
                    cmd.Transaction = trans;
                foreach (ColumnInfo col in columns)
                {
                    object value;
                    if (col.Field)
                    {
                        value = objType.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, obj, null);
                    }
                    else
                    {
                        value = objType.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty, null, obj, null);
                    }

                    // Key values are held back here so they can be bound after all set values.
                    if (col.IsKey)
                    {
                        strKeys = strKeys + " and " + col.MapTo + "=?";
                        keyValues.Add(new KeyValuePair<string, object>(col.Name, value));
                    }
                    else
                    {
                        // Set columns and their parameters are added together, keeping their order
                        // in step.
                        setString = setString + string.Format("{0}=?,",col.MapTo);
                        if (value != null)
                        {
                            cmd.Parameters.Add(col.Name, value);
                        }
                        else
                        {
                            cmd.Parameters.Add(col.Name, DBNull.Value);
                        }
                    }
                }
                // Key parameters come last because the where markers follow the set markers in the
                // text: columns Id (key), Name and Age give "update T set Name=?,Age=? where  1 =
                // 1  and Id=?" bound as Name, Age, Id.
                foreach (KeyValuePair<string, object> key in keyValues)
                {
                    cmd.Parameters.Add(key.Key, key.Value);
                }
                // Only key columns are mapped: there is nothing to set.
                if (setString.Length == 0) return result;
                cmd.CommandText = string.Format("update {0} set {1} where {2}", table, setString.Remove(setString.Length - 1, 1), strKeys);
                result += cmd.ExecuteNonQuery();
            }
            return result;
        }

        /// <summary>
        /// Deletes the row matched by obj's key columns in the mapped table.
        /// </summary>
        public int Delete(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            return Delete(tableName, obj);
        }
        /// <summary>
        /// Goes through Delete(T), so each item checks the table name and uses its own command.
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
        /// <summary>
        /// Like the list overload above but against the given table name.
        /// </summary>
        public int Delete(string table, IList<T> list)
        {
            int result = 0;
            foreach (T obj in list)
            {
                result += Delete(table, obj);
            }

            return result;
        }
        /// <summary>
        /// Only key members bind parameters; other members are still read through reflection but
        /// their values are dropped.
        /// </summary>
        public int Delete(string table, T obj)
        {
            int result = 0;
            if (isReadonly)
            {
                // Deleting without a key would turn " 1 = 1 " into a condition that matches the
                // whole table, so it is refused.
                throw new Exception("没有定义主键，不能完成删除操作。");
            }

            Type objType = typeof(T);
            string strKeys = " 1 = 1 ";
            List<KeyValuePair<string, object>> keyValues = new List<KeyValuePair<string, object>>();

            foreach (ColumnInfo col in columns)
            {
                object value;
                if (col.Field)
                {
                    value = objType.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, obj, null);
                }
                else
                {
                    value = objType.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetProperty, null, obj, null);
                }

                if (col.IsKey)
                {
                       strKeys = strKeys + " and " + col.MapTo + "=?";
                       keyValues.Add(new KeyValuePair<string, object>(col.Name, value));
                }
            }
            // With key Id this builds "delete from T where  1 = 1  and Id=?".
            string sql = string.Format("delete from {0} where {1}", table, strKeys);
            using (DB2Command cmd = new DB2Command(sql, connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                // Key values are bound in the same order as their markers; a null key is passed as
                // is, unlike the DBNull handling elsewhere.
                foreach (KeyValuePair<string, object> key in keyValues)
                {
                    cmd.Parameters.Add(key.Key, key.Value);
                }
                result += cmd.ExecuteNonQuery();
            }
            return result;
        }

        /// <summary>
        /// Fills tableName, columns and isReadonly from T's attributes; it runs from the static
        /// constructor, and any further call appends the same columns again.
        /// </summary>
        public static void GetMemberInfo()
        {
            Type type = typeof(T);
            object[] attributes = type.GetCustomAttributes(true);

            // If more than one TableAttribute is found, the last one wins.
            foreach (Attribute attr in attributes)
            {
                TableAttribute tableAttr = attr as TableAttribute;
                if (tableAttr != null)
                    tableName = tableAttr.TableName;
            }


            // Only public properties are scanned; they are added before public fields, which keeps
            // the order of columns fixed for this T.
            PropertyInfo[] propertyInfos = type.GetProperties();
            foreach (PropertyInfo info in propertyInfos)
            {
                var hasAttribute = false;
                attributes = info.GetCustomAttributes(true);

                foreach (Attribute attr in attributes)
                {
                    PersistentAttribute persistentAttr = attr as PersistentAttribute;
                    if (persistentAttr != null)
                    {
                        // A member with a PersistentAttribute is not given the default mapping,
                        // even when Persistent is false.
                        hasAttribute = true;
                        // Persistent false leaves the member out of every SQL statement and out of
                        // row mapping.
                        if (persistentAttr.Persistent)
                        {
                            if (persistentAttr.IsKey) isReadonly = false;
                            columns.Add( new ColumnInfo(false, info.Name, persistentAttr.MapTo, info.PropertyType, persistentAttr.IsKey));
                        }
                    }
                }
                // A property without the attribute is mapped to a column of the same name and is
                // never a key.
                if (!hasAttribute)
                {
                    columns.Add(new ColumnInfo(false, info.Name, info.PropertyType, false));
                }
            }

            // Public fields follow the same rules as properties, with the Field flag set so
            // reflection uses field access.
            FieldInfo[] fieldInfos = type.GetFields();
            foreach (FieldInfo info in fieldInfos)
            {
                var hasAttribute = false;
                attributes = info.GetCustomAttributes(true);

                foreach (Attribute attr in attributes)
                {
                    PersistentAttribute persistentAttr = attr as PersistentAttribute;
                    if (persistentAttr != null)
                    {
                        hasAttribute = true;
                        if (persistentAttr.Persistent)
                        {
                            if (persistentAttr.IsKey) isReadonly = false;
                            columns.Add(new ColumnInfo(true, info.Name, persistentAttr.MapTo, info.FieldType, persistentAttr.IsKey));
                        }
                    }
                }
                if (!hasAttribute)
                {
                    columns.Add(new ColumnInfo(true, info.Name, info.FieldType, false));
                }
            }

        }

    }
}
