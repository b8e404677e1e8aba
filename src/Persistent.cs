/*
 * Maps a class T to a database table through OleDb. Per T, it caches in static state the table
 * name from TableAttribute and a column list built by reflection over public properties, then
 * public fields, with PersistentAttribute supplying the column name, the key flag and an opt-out.
 * Each instance wraps a caller-supplied connection and an optional transaction, and the connection
 * must already be open because no method here opens it. Query methods run SQL, create a T per row
 * and copy each mapped column into its member through Convert.ChangeType. Insert, Update and
 * Delete read member values back by reflection and bind them as positional ? parameters in
 * column-list order, with key columns forming the WHERE clause.
 */
namespace LANVATIA.Persistent
{
    using System;
    using System.Collections.Generic;
    using System.Data.OleDb;
    using System.Reflection;


    /// <summary>
    /// 实体持久化整合类
    /// 使用基于TableAttribute and PersistentAttribute for Entity Class 来进行基本的查询，更新，插入等操作
    /// </summary>
    public class Persistent<T> where T : new()
    {
        /// <summary>
        /// Never opened or closed here; every command runs on it as given.
        /// </summary>
        private OleDbConnection connection;
        /// <summary>
        /// When non-null, it is attached to each command so statements run inside the caller's
        /// transaction.
        /// </summary>
        private OleDbTransaction trans = null;
        /// <summary>
        /// Static per closed generic type, so each T has its own copy. It stays null when T has no
        /// TableAttribute, and the overloads without a table argument then throw.
        /// </summary>
        private static string tableName = null;
        /// <summary>
        /// Filled by GetMemberInfo. Its order (properties, then fields) fixes the column and
        /// parameter order of every generated statement.
        /// </summary>
        private static List<ColumnInfo> columns = new List<ColumnInfo>();

        /// <summary>
        /// Becomes false only when some persisted member is marked IsKey. While it is true, Update
        /// and Delete throw, because they would have no key to match on.
        /// </summary>
        private static bool isReadonly = true;

        public static string TableName { get { return Persistent<T>.tableName; } }

        /// <summary>
        /// 将列信息缓存以便使用
        /// </summary>
        static Persistent()
        {
            // Runs once per T before first use, so every instance shares the cached table name and
            // columns.
            GetMemberInfo();
        }

        public Persistent(OleDbConnection connection)
        {
            this.connection = connection;
        }

        public Persistent(OleDbConnection connection, OleDbTransaction trans)
        {
            this.connection = connection;
            this.trans = trans;
        }

        /// <summary>
        /// 查询整个表并返回泛型集合
        /// example: 
        ///			DbBroker db = XmlConfig.Current.CreateDatabaseAccess(ConnProviderName); 
        ///			List&lt;Recipe&gt; rectList = db.CreatePersistent&lt;Recipe&gt;().Query();
        /// </summary>
        /// <returns></returns>
        public List<T> Query()
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));

            // Delegates to the unparameterised Query(string), which maps every row of the table.
            return Query(string.Format("select * from {0}", tableName));
        }

        /// <summary>
        /// 按WHERE条件查询表并返回泛型集合
        /// example: 
        ///			DbBroker db = XmlConfig.Current.CreateDatabaseAccess(ConnProviderName); 
        ///			List&lt;Recipe&gt; rectList = db.CreatePersistent&lt;Recipe&gt;().QueryWithWhere(where);
        /// </summary>
        /// <returns></returns>
        public List<T> QueryWithWhere(string whereClause)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));

            string sql = string.Format("select * from {0} ", tableName);
            if (!string.IsNullOrEmpty(whereClause))
            {
                // whereClause is appended verbatim after the 1 = 1 prefix, so the caller writes it
                // without the WHERE keyword; "id = 5" gives "select * from <table> where 1 = 1 and
                // id = 5".
                sql += "where 1 = 1 and " + whereClause;
            }

            return Query(sql);
        }

        /// <summary>
        /// 严格查询，只返回一条记录
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public T QuerySingle(T obj)
        {
            // Matches on the key members of obj and returns the first row, or default(T) (null for
            // a class) when none match; extra rows are ignored.
            List<T> result = Query(obj);
            if (result.Count > 0)
                return result[0];
            return default(T);
        }

		/// <summary>
		/// 根据WHERE条件返回查询结果
		/// </summary>
		/// <param name="whereClause"></param>
		/// <returns></returns>
		public T QuerySingleWithWhere(string whereClause)
		{
			// Builds the same SQL as QueryWithWhere, but without its TableAttribute check.
			var sql = string.Format("select * from {0} ", tableName);
            if (!string.IsNullOrEmpty(whereClause))
                sql += "where 1 = 1 and " + whereClause;

            var result = Query(sql);
			if (result.Count > 0)
				return result[0];
			return default(T);
		}

		/// <summary>
		/// 根据实体里的主键字段进行匹配查询
		/// </summary>
		/// <param name="obj"></param>
        /// <returns></returns>
        public List<T> Query(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' not define Table Attribute", typeof(T).FullName));

            Type t = typeof(T);
			// The 1 = 1 seed lets each key append " and col=?" uniformly; with no key columns the
			// query matches every row.
			string strKeys = " 1 = 1 ";
            List<object> keyValues = new List<object>();
            foreach (ColumnInfo col in columns)
            {
                try
                {
                    object val = null;
                    // Every column's value is read, not only keys, so a throwing getter on any
                    // member aborts the query; the catch rethrows with the column name prefixed.
                    if (col.Field)
                    {
                        val = t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                            | BindingFlags.Instance | BindingFlags.GetField,
                            null, obj, null);
                    }
                    else
                    {
                        val = t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                            | BindingFlags.Instance | BindingFlags.GetProperty,
                            null, obj, null);
                    }

                    if (col.IsKey)
                    {
                        // Placeholders and keyValues grow together, so positional binding in
                        // Query(string, object[]) lines each ? up with its value.
                        strKeys += " and " + col.MapTo + "=?";
                        keyValues.Add(val);
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("【" + col.MapTo + " 】: " + e.ToString());
                }
            }

			var strSql = string.Format("select * from {0} where {1}", tableName, strKeys);
			return Query(strSql, keyValues.ToArray());
        }

        /// <summary>
        /// 通过自定义SQL查询，只返回一条记录
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public T QuerySingle(string sql)
        {
            // Runs the whole query and keeps only the first row, or default(T) when the result is
            // empty.
            List<T> result = Query(sql);
            if (result.Count > 0)
                return result[0];
            return default(T);
        }

        /// <summary>
        /// Parameterised form: args bind to the ? markers in order, and the first row or default(T)
        /// is returned.
        /// </summary>
        public T QuerySingle(string sql, params object[] args)
        {
            List<T> result = Query(sql, args);
            if (result.Count > 0)
                return result[0];
            return default(T);
        }

        /// <summary>
        /// 带参数的sql查询，返回泛型集合
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public List<T> Query(string sql, params object[] args)
        {
            List<T> result = new List<T>();
            using (OleDbCommand cmd = new OleDbCommand(sql, this.connection))
            {
                if (this.trans != null)
                    cmd.Transaction = this.trans;

                // OleDb binds these by position, so args must follow the order of the ? markers in
                // sql; the "?" name plays no part in matching.
                foreach (object arg in args)
                {
                    //避免录入空的情况
                    if (arg == null)
                        cmd.Parameters.AddWithValue("?", DBNull.Value);
                    else
                        cmd.Parameters.AddWithValue("?", arg);
                }
				
                // ExecuteReader needs the connection to be open already.
                using (OleDbDataReader dr = cmd.ExecuteReader())
                {
                    Type t = typeof(T);
                    while (dr.Read())
                    {
                        T obj = new T();
                        result.Add(obj);
                        foreach (ColumnInfo col in columns)
                        {
							//如果数据库字段内容为空，则忽略赋值
							object colVal = dr[col.MapTo];
							// The reader is indexed by MapTo, so every mapped column must exist in
							// the result set. A NULL cell leaves the member at whatever value new
							// T() gave it.
							if (colVal.GetType() == typeof(DBNull))
								continue;

							object val = null;

                            // Plain types convert directly; a decimal 5 becomes int 5 for an int
                            // member. For Nullable<int> the value converts to int, and boxing lets
                            // it be stored. Any other generic type leaves val null, and null is
                            // then assigned.
                            Type propType = col.DataType;
                            if (!propType.IsGenericType)
                            {
                                val = Convert.ChangeType(colVal, col.DataType);
                            }
                            else
                            {
                                Type gnType = propType.GetGenericTypeDefinition();
                                if (gnType == typeof(Nullable<>))
                                    val = Convert.ChangeType(colVal, Nullable.GetUnderlyingType(col.DataType));
                            }
                            // Field chooses SetField or SetProperty; NonPublic lets non-public
                            // setters be reached.
                            if (col.Field)
                            {
                                t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                                    | BindingFlags.Instance | BindingFlags.SetField,
                                    null, obj, new object[] { val });
                            }
                            else
                            {
                                t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                                    | BindingFlags.Instance | BindingFlags.SetProperty,
                                    null, obj, new object[] { val });
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 返回带分页的结果集合
        /// </summary>
        /// <param name="page"></param>
        /// <param name="pageSize"></param>
        /// <param name="sql"></param>
        /// <returns></returns>
        public List<T> QueryWithPage(int page, int pageSize, string sql)
        {
            // Pages count from zero: page 2 with pageSize 10 gives start 20 and end 30, so the
            // outer filter keeps rn 21 through 30. sql is embedded unchanged as the inner
            // subquery, and the wrapper relies on the database providing rownum.
            int rowIndexStart = page * pageSize;
            int rowIndexEnd = rowIndexStart + pageSize;
            string sqlWithPage = string.Format(
                "select * from (select t.*, rownum rn from ({0}) t where rownum <= {2}) where rn > {1}", sql, rowIndexStart, rowIndexEnd);
            return Query(sqlWithPage);
        }

        /// <summary>
        /// 基本SQL查询，返回泛型集合
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public List<T> Query(string sql)
        {
            // Uses the same row-mapping loop as Query(string, object[]) but binds no parameters; a
            // change to the mapping belongs in both.
            List<T> result = new List<T>();
            using (OleDbCommand cmd = new OleDbCommand(sql, connection))
            {
                if (this.trans != null)
                    cmd.Transaction = this.trans;

                using (OleDbDataReader dr = cmd.ExecuteReader())
                {
                    Type t = typeof(T);
                    while (dr.Read())
                    {
                        T obj = new T();
                        result.Add(obj);
                        foreach (ColumnInfo col in columns)
                        {
							//如果数据库字段内容为空，则忽略赋值
							object colVal = dr[col.MapTo];
							if (colVal.GetType() == typeof(DBNull))
								continue;

							object val = null;

                            Type propType = col.DataType;
                            if (!propType.IsGenericType)
                            {
                                val = Convert.ChangeType(colVal, col.DataType);
                            }
                            else
                            {
                                Type gnType = propType.GetGenericTypeDefinition();
                                if (gnType == typeof(Nullable<>))
                                    val = Convert.ChangeType(colVal, Nullable.GetUnderlyingType(col.DataType));
                            }
                            if (col.Field)
                            {
                                t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                                    | BindingFlags.Instance | BindingFlags.SetField,
                                    null, obj, new object[] { val });
                            }
                            else
                            {
                                t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                                    | BindingFlags.Instance | BindingFlags.SetProperty,
                                    null, obj, new object[] { val });
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 插入行，采用Table Attribute 指定的数据表
        /// example:
        ///			db.CreatePersistent&lt;Step&gt;().Insert(step);
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Insert(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));

            // Uses the TableAttribute name; the result is the row count reported by
            // ExecuteNonQuery.
            return this.Insert(tableName, obj);
        }

        /// <summary>
        /// 插入行，采用Table Attribute 指定的数据表，支持多行的插入
        /// example:
        ///			db.CreatePersistent&lt;Step&gt;().Insert(list);
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Insert(IList<T> list)
        {
            // Runs one statement per row and sums the affected counts. An empty list returns 0
            // without touching the database. Rows already inserted before a failure are undone
            // only by the caller's transaction.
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
        /// 插入行，采用指定数据表，支持多行插入
        /// example:
        ///			db.CreatePersistent&lt;Step&gt;().Insert("stp", list);
        /// </summary>
        /// <param name="table"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Insert(string table, IList<T> list)
        {
            // Runs the same per-row loop against an explicit table name.
            int result = 0;
            foreach (T obj in list)
            {
                result += Insert(table, obj);
            }

            return result;
        }

        /// <summary>
        /// 在指定数据表插入行对象
        /// </summary>
        /// <param name="table"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Insert(string table, T obj)
        {
            int result = 0;
            Type t = typeof(T);
            string columnsString = "";
            string valuesString = "";

            //如果字段带有[]则进行处理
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

            // Remove drops the trailing comma, so "a,b," becomes "a,b". Every mapped column, key
            // or not, is inserted. With no columns at all, Remove(-1) throws.
            string sql = string.Format("insert into {0} ({1}) values ({2})",
                table, columnsString.Remove(columnsString.Length - 1, 1), valuesString.Remove(valuesString.Length - 1, 1));
            using (OleDbCommand cmd = new OleDbCommand(sql, connection))
            {
                if (this.trans != null)
                    cmd.Transaction = this.trans;

                //插入行的参数赋值
                foreach (ColumnInfo col in columns)
                {
                    // Parameters are added in the same column order used in sql, and OleDb matches
                    // them by position, not by col.Name. A null member becomes DBNull, so the
                    // column receives NULL.
                    object val = null;
                    if (col.Field)
                    {
                        val = t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                            | BindingFlags.Instance | BindingFlags.GetField,
                            null, obj, null);
                    }
                    else
                    {
                        val = t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                            | BindingFlags.Instance | BindingFlags.GetProperty,
                            null, obj, null);
                    }

                    if (val != null)
                        cmd.Parameters.AddWithValue(col.Name, val);
					else
                        cmd.Parameters.AddWithValue(col.Name, DBNull.Value);
                }

                result += cmd.ExecuteNonQuery();
            }

            return result;
        }

        /// <summary>
        /// 更新行对象
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Update(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));

            return Update(tableName, obj);
        }

        /// <summary>
        /// 更新列表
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
                result += Update(tableName, obj);
            }

            return result;
        }

        /// <summary>
        /// 更新表
        /// </summary>
        /// <param name="table"></param>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Update(string table, IList<T> list)
        {
            int result = 0;
            foreach (T obj in list)
            {
                result += this.Update(table, obj);
            }

            return result;
        }

        /// <summary>
        /// 更新行
        /// </summary>
        /// <param name="table"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Update(string table, T obj)
        {
            int result = 0;
            // Requires at least one persisted key member, found when the columns were cached.
            if (isReadonly)
            {
                throw new Exception("没有定义主键，不能完成更新操作。");
            }

            Type t = typeof(T);
            string setString = "";
            string strKeys = " 1 = 1 ";
            List<object> keyValues = new List<object>();
            using (OleDbCommand cmd = new OleDbCommand())
            {
                cmd.Connection = connection;
                if (this.trans != null)
                    cmd.Transaction = this.trans;

                // Non-key columns produce "col=?" in SET and get their parameters now. Key values
                // are held back and added afterwards, because the WHERE placeholders come after
                // the SET placeholders in the final text.
                foreach (ColumnInfo col in columns)
                {
                    object val = null;
                    if (col.Field)
                    {
                        val = t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                            | BindingFlags.Instance | BindingFlags.GetField,
                            null, obj, null);
                    }
                    else
                    {
                        val = t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                            | BindingFlags.Instance | BindingFlags.GetProperty,
                            null, obj, null);
                    }

                    if (col.IsKey)
                    {
                        strKeys += " and " + col.MapTo + "=?";
                        keyValues.Add(val);
                    }
                    else
                    {
                        setString += col.MapTo + "=?,";
						//update字段增加空值判断
						if (val != null)
							cmd.Parameters.AddWithValue(col.Name, val);
						else
							cmd.Parameters.AddWithValue(col.Name, DBNull.Value);
					}
                }

                foreach (object keyValue in keyValues)
                {
                    cmd.Parameters.AddWithValue("?", keyValue ?? DBNull.Value);
                }

                // Only key columns are mapped: there is nothing to set.
                if (setString.Length == 0) return result;
                // Columns Id (key), Name and Qty give "update t set Name=?,Qty=? where  1 = 1  and
                // Id=?", with parameters bound as Name, Qty, Id.
                cmd.CommandText = string.Format("update {0} set {1} where {2}",
                    table, setString.Remove(setString.Length - 1, 1), strKeys);

                // Returns the affected count; 0 means no row had those key values.
                result += cmd.ExecuteNonQuery();
            }

            return result;
        }

        /// <summary>
        /// 删除行对象
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Delete(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));

            return Delete(tableName, obj);
        }

        /// <summary>
        /// 删除指定列表的行
        /// </summary>
        /// <param name="list"></param>
        /// <returns></returns>
        public int Delete(IList<T> list)
        {
            // Each item goes through Delete(T), which repeats the TableAttribute check for every
            // item.
            int result = 0;
            foreach (T obj in list)
            {
                result += Delete(obj);
            }

            return result;
        }

        /// <summary>
        /// 删除指定表的指定列表
        /// </summary>
        /// <param name="table"></param>
        /// <param name="list"></param>
        /// <returns></returns>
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
        /// 删除指定表的行对象
        /// </summary>
        /// <param name="table"></param>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int Delete(string table, T obj)
        {
            int result = 0;
            // Without a key the WHERE would be only 1 = 1, so this guard keeps a call from
            // deleting every row.
            if (isReadonly)
            {
                throw new Exception("没有定义主键，不能完成删除操作。");
            }

            Type t = typeof(T);
            string strKeys = " 1 = 1 ";
            List<object> keyValues = new List<object>();
            // Only key members contribute to the statement; non-key values are read but not used.
            foreach (ColumnInfo col in columns)
            {
                object val = null;
                if (col.Field)
                {
                    val = t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.GetField,
                        null, obj, null);
                }
                else
                {
                    val = t.InvokeMember(col.Name, BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.Instance | BindingFlags.GetProperty,
                        null, obj, null);
                }

                if (col.IsKey)
                {
                    strKeys += " and " + col.MapTo + "=?";
                    keyValues.Add(val);
                }
            }

            // A key Id with value 7 gives "delete from t where  1 = 1  and Id=?" bound to 7.
            string sql = string.Format("delete from {0} where {1}", table, strKeys);
            using (OleDbCommand cmd = new OleDbCommand(sql, connection))
            {
                if (this.trans != null)
                    cmd.Transaction = this.trans;

                foreach (object keyValue in keyValues)
                {
                    cmd.Parameters.AddWithValue("?", keyValue ?? DBNull.Value);
                }

                result += cmd.ExecuteNonQuery();
            }

            return result;
        }

        /// <summary>
        /// 通过反射获取映射类相关的属性和特性
        /// </summary>
        public static void GetMemberInfo()
        {
            // Appends to columns without clearing them, so each member is listed once only when
            // this runs once, as the static constructor does.
            var type = typeof(T);
            // With inherit set to true, base-class attributes are also seen; if more than one
            // TableAttribute is found, the last one read sets tableName.
            foreach (Attribute attr in type.GetCustomAttributes(true))
            {
                TableAttribute objAttr = attr as TableAttribute;
                if (objAttr != null)
                {
                    tableName = objAttr.TableName;
                }
            }

            // GetProperties with no flags returns only public properties, so non-public ones are
            // never mapped.
            foreach (var objProp in type.GetProperties())
            {
                var hasAttr = false;
                foreach (Attribute attr in objProp.GetCustomAttributes(true))
                {
                    PersistentAttribute objAttr = attr as PersistentAttribute;
                    if (objAttr != null)
                    {
                        hasAttr = true;
                        // Persistent = false leaves the member out entirely. A member with no
                        // PersistentAttribute is still mapped, under its own name and not as a
                        // key.
                        if (objAttr.Persistent)
                        {
                            if (objAttr.IsKey)
                                isReadonly = false;
                            columns.Add(new ColumnInfo(false, objProp.Name, objAttr.MapTo, objProp.PropertyType, objAttr.IsKey));
                        }
                    }
                }

                if (!hasAttr)
                    columns.Add(new ColumnInfo(false, objProp.Name, objProp.PropertyType, false));
            }

            // Fields follow properties under the same rules; Field is true for them, so reads and
            // writes go through GetField and SetField.
            foreach (var field in type.GetFields())
            {
                bool hasAttr = false;
                foreach (Attribute attr in field.GetCustomAttributes(true))
                {
                    PersistentAttribute objAttr = attr as PersistentAttribute;
                    if (objAttr != null)
                    {
                        hasAttr = true;
                        if (objAttr.Persistent)
                        {
                            if (objAttr.IsKey)
                                isReadonly = false;
                            columns.Add(new ColumnInfo(true, field.Name, objAttr.MapTo, field.FieldType, objAttr.IsKey));
                        }
                    }
                }

                if (!hasAttr)
                    columns.Add(new ColumnInfo(true, field.Name, field.FieldType, false));
            }
        }

        /// <summary>
        /// Mapping record for one member: its name, whether it is a field, the column it maps to,
        /// the member type used for conversion, and whether it belongs to the key.
        /// </summary>
        private class ColumnInfo
        {
            private string mapTo;
            private string name;
            private bool isKey = false;

            private bool field;
            public bool IsKey
            {
                get
                {
                    return isKey;
                }
                set
                {
                    isKey = value;
                }
            }

            private System.Type dataType;
            public System.Type DataType
            {
                get
                {
                    return dataType;
                }
                set
                {
                    dataType = value;
                }
            }

            public bool Field
            {
                get
                {
                    return this.field;
                }
                set
                {
                    this.field = value;
                }
            }
            public string Name
            {
                get
                {
                    return this.name;
                }
                set
                {
                    this.name = value;
                }
            }

            public string MapTo
            {
                get
                {
                    return this.mapTo;
                }
                set
                {
                    this.mapTo = value;
                }
            }

            /// <summary>
            /// Used for members without PersistentAttribute: the column name is the member name.
            /// </summary>
            public ColumnInfo(bool field, string name, System.Type dataType, bool key)
            {
                this.field = field;
                this.name = name;
                this.mapTo = name;
                this.dataType = dataType;
                this.isKey = key;
            }

            public ColumnInfo(bool field, string name, string mapTo, System.Type dataType, bool key)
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
