/*
 * Maps between objects of type T and DataTable rows, using a column list built once per T by
 * reflection in the static constructor. Public fields and writable, non-indexer public properties
 * map to columns of their own name. A Persistent attribute can instead rename a member's column,
 * mark it as a key, or exclude it, and DisplayName supplies the caption. ToList reads each row
 * into a new T, converting values to each member's type and skipping DBNull. ToDataTable builds
 * columns from the same list and copies member values in, writing DBNull for null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using System.ComponentModel;

namespace LANVATIA.Persistent
{
    /// <summary>
    /// DataTable 中读取数据对象或向 DataTable 写入数据
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class DataTablePersistent<T> where T : new()
    {
        /// <summary>
        /// 表名
        /// </summary>
        private static string tableName = null;
        /// <summary>
        /// 列信息
        /// </summary>
        private static List<ColumnInfo> columns = new List<ColumnInfo>();
        /// <summary>
        /// 列
        /// </summary>
        private class ColumnInfo
        {
            /// <summary>
            /// Set from PersistentAttribute.IsKey; members mapped without that attribute always get
            /// false.
            /// </summary>
            public bool IsKey
            {
                get { return isKey; }
                set { isKey = value; }
            }
            private bool isKey = false;
            /// <summary>
            /// 类型
            /// </summary>
            public Type DataType
            {
                get { return dataType; }
                set { dataType = value; }
            }
            /// <summary>
            /// 是否为字段
            /// </summary>
            public bool Field
            {
                get { return field; }
                set { field = value; }
            }
            /// <summary>
            /// true for a field and false for a property; it decides whether reflection uses
            /// SetField/GetField or SetProperty/GetProperty.
            /// </summary>
            private bool field;
            /// <summary>
            /// 字段名
            /// </summary>
            public string Name
            {
                get { return name; }
                set { name = value; }
            }
            /// <summary>
            /// 映射到表列名
            /// </summary>
            public string MapTo
            {
                get { return mapTo; }
                set { mapTo = value; }
            }
            /// <summary>
            /// 标题
            /// </summary>
            public string Caption
            {
                get { return caption; }
                set { caption = value; }
            }
            private string mapTo;
            private string name;
            private Type dataType;
            private string caption;
            /// <summary>
            /// Maps to a column with the member's own name. A null or empty caption falls back to
            /// that name.
            /// </summary>
            public ColumnInfo(bool field, string name, string caption, Type dataType, bool key)
            {
                this.field = field;
                this.name = name;
                mapTo = name;
                this.caption = (string.IsNullOrEmpty(caption)) ? name : caption;
                this.dataType = dataType;
                this.isKey = key;
            }
            /// <summary>
            /// Takes the column name from mapTo while keeping name for the reflection calls.
            /// </summary>
            public ColumnInfo(bool field, string name, string mapTo, string caption, Type dataType, bool key)
            {
                this.field = field;
                this.name = name;
                this.mapTo = mapTo;
                this.caption = (string.IsNullOrEmpty(caption)) ? name : caption;
                this.dataType = dataType;
                this.isKey = key;
            }
        }
        /// <summary>
        /// Runs once per closed T before first use, so the column list is filled once and shared by
        /// every instance for that T.
        /// </summary>
        static DataTablePersistent()
        {
            GetMemberInfo();
        }
        /// <summary>
        /// 表名
        /// </summary>
        public static string TableName
        {
            // null when T carries no TableAttribute.
            get { return tableName; }
        }
        /// <summary>
        /// 从 DataTable 读取数据
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public List<T> ToList(DataTable table)
        {
            List<T> resultList = new List<T>();
            Type t = typeof(T);
            foreach (DataRow row in table.Rows)
            {
                T obj = new T();
                resultList.Add(obj);
                foreach (var info in columns)
                {
                    // Every mapped column must exist in table, or row[MapTo] throws. A DBNull
                    // leaves the member at its default value.
                    object value = row[info.MapTo];
                    if (value.GetType() == typeof(System.DBNull))
                    {
                        continue;
                    }
                    object invokeValue = null;
                    // Plain types go through Convert.ChangeType and enums through Enum.ToObject on
                    // the stored number. Nullable<X> converts to X first; for example, a decimal 3
                    // for an int? member becomes 3.
                    if (!info.DataType.IsGenericType)
                    {
                        invokeValue = info.DataType.IsEnum ? Enum.ToObject(info.DataType, value) : Convert.ChangeType(value, info.DataType);
                    }
                    else
                    {
                        Type genericType = info.DataType.GetGenericTypeDefinition();
                        if (genericType == typeof(Nullable<>))
                        {
                            Type underlying = Nullable.GetUnderlyingType(info.DataType);
                            invokeValue = underlying.IsEnum ? Enum.ToObject(underlying, value) : Convert.ChangeType(value, underlying);
                        }
                    }
                    if (info.Field)
                    {
                        // Sets the member by name through InvokeMember, with Field choosing
                        // SetField or SetProperty.
                        t.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetField, null, obj, new object[] { invokeValue });
                    }
                    else
                    {
                        t.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty, null, obj, new object[] { invokeValue });
                    }
                }
            }
            return resultList;
        }
        /// <summary>
        /// 向 DataTable 写数据
        /// </summary>
        /// <param name="list"></param>
        public DataTable ToDataTable(IList<T> list)
        {
            DataTable dataTable = new DataTable();
            Type t = typeof(T);
            foreach (ColumnInfo info in columns)
            {
                DataColumn column = new DataColumn();
                column.ColumnName = info.MapTo;
                column.Caption = info.Caption;
                // Nullable<X> members give a column of type X, because DataColumn cannot hold a
                // Nullable type; a missing value is carried as DBNull instead.
                column.DataType = Nullable.GetUnderlyingType(info.DataType) ?? info.DataType;
                dataTable.Columns.Add(column);
            }
            foreach (var obj in list)
            {
                DataRow row = dataTable.NewRow();
                foreach (ColumnInfo info in columns)
                {
                    object value;
                    if (info.Field)
                    {
                        value = t.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField, null, obj, null);
                    }
                    else
                    {
                        value = t.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty, null, obj, null);
                    }
                    // Null member values are stored as DBNull.Value, which ToList skips when
                    // reading back.
                    if (value != null)
                    {
                        row[info.MapTo] = value;
                    }
                    else
                    {
                        row[info.MapTo] = DBNull.Value;
                    }
                }
                // Rows enter the table in the Added state, so passing it to the DB2
                // Update(tableName, table) inserts them.
                dataTable.Rows.Add(row);
            }
            return dataTable;
        }


        /// <summary>
        /// 获取成员的特性，主要是与列和表名映射
        /// </summary>
        public static void GetMemberInfo()
        {
            //获取表映射
            Type t = typeof(T);
            // Only the first TableAttribute is read, and inherited ones count because inherit is
            // true.
            object[] attrs = t.GetCustomAttributes(typeof(TableAttribute), true);
            if (attrs.Length > 0)
            {
                tableName = ((TableAttribute)attrs[0]).TableName;
            }
            //列名
            foreach (PropertyInfo info in t.GetProperties())
            {
                //采用DisplayName作为标题
                DisplayNameAttribute[] displayNames = info.GetCustomAttributes(typeof(DisplayNameAttribute), true) as DisplayNameAttribute[];
                // The caption comes from the first DisplayName; null lets ColumnInfo fall back to
                // the member name.
                string caption = null;
                if (displayNames.Length > 0)
                {
                    caption = displayNames[0].DisplayName;
                }

                //采用PersistentAttribute映射，没有则按成员名映射
                PersistentAttribute[] persistentAttrs = info.GetCustomAttributes(typeof(PersistentAttribute), true) as PersistentAttribute[];
                // An explicit PersistentAttribute decides both persistence and column name;
                // Persistent(false) drops the member, and no attribute maps it by its own name
                // with no key, unless it has no setter or is an indexer.
                if (persistentAttrs.Length > 0)
                {
                    if (persistentAttrs[0].Persistent)
                    {
                        // Columns that are keyed or renamed come only from an explicit attribute,
                        // and its MapTo becomes the DataTable column name.
                        columns.Add(new ColumnInfo(false, info.Name, persistentAttrs[0].MapTo, caption, info.PropertyType,persistentAttrs[0].IsKey));  
                    }
                }
                else if (info.CanWrite && info.GetIndexParameters().Length == 0)
                {
                    columns.Add(new ColumnInfo(false, info.Name, caption, info.PropertyType,false));
                }
            }
            // Fields follow the same attribute rules, but without an attribute every public field
            // is mapped and writability is not checked.
            foreach (FieldInfo info in t.GetFields())
            {
                //采用DisplayName作为标题
                DisplayNameAttribute[] displayNames = info.GetCustomAttributes(typeof(DisplayNameAttribute), true) as DisplayNameAttribute[];
                string caption = null;
                if (displayNames.Length > 0)
                {
                    caption = displayNames[0].DisplayName;
                }

                //采用PersistentAttribute映射，没有则按成员名映射
                PersistentAttribute[] persistentAttrs = info.GetCustomAttributes(typeof(PersistentAttribute), true) as PersistentAttribute[];
                if (persistentAttrs.Length > 0)
                {
                    if (persistentAttrs[0].Persistent)
                    {
                        columns.Add(new ColumnInfo(true, info.Name, persistentAttrs[0].MapTo, caption, info.FieldType,persistentAttrs[0].IsKey));  
                    }
                }
                else
                {
                    columns.Add(new ColumnInfo(true, info.Name, caption, info.FieldType,false));
                }
            }
        }
    }
}
