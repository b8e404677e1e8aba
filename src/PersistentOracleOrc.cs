/*
 * Maps rows from an Oracle connection onto new instances of T, and inserts T instances as rows,
 * using a column list built once per T by reflection. The static constructor fills that list from
 * T's public properties and fields and reads the table name from a TableAttribute. Query and
 * Insert then walk the same list in the same order, reading or writing each member through
 * reflection. SQL text uses '?' placeholders, which ParseSegmentArgsString rewrites to numbered
 * :PARAMn names that match the parameters added in that order. A transaction given at construction
 * is attached to every command.
 */
using Oracle.ManagedDataAccess.Client;

using System;
using System.Collections.Generic;
using System.Reflection;


namespace LANVATIA.Persistent
{
    public class PersistentOracleOrc<T> where T : new()
    {

        /// <summary>
        /// Every command runs on this connection. This class never opens or closes it, so it must
        /// already be open before a query or insert runs.
        /// </summary>
        OracleConnection connection;
        /// <summary>
        /// Null unless given. When set, each command is enlisted in it, so committing or rolling
        /// back stays with the caller.
        /// </summary>
        OracleTransaction trans = null;
        /// <summary>
        /// One mapped member: whether it is a field or a property, its member name, the column it
        /// maps to, its type and whether it is a key.
        /// </summary>
        class ColumnInfo
        {
            bool isKey = false;
            /// <summary>
            /// Maps the member to a column with the member's own name.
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
            /// Maps the member to the column named by mapTo, as a PersistentAttribute gives it.
            /// </summary>
            public ColumnInfo(bool field, string name, string mapTo, Type dataType, bool key)
            {
                this.field = field;
                this.name = name;
                this.mapTo = mapTo;
                this.dataType = dataType;
                this.isKey = key;
            }

            public bool IsKey
            {
                get { return isKey; }
                set { isKey = value; }
            }

            Type dataType;

            public Type DataType
            {
                get { return dataType; }
                set { dataType = value; }
            }
            /// <summary>
            /// True selects the field binding flags and false the property flags whenever Query or
            /// Insert reads or sets the member.
            /// </summary>
            bool field;

            public bool Field
            {
                get { return field; }
                set { field = value; }
            }
            string name;

            public string Name
            {
                get { return name; }
                set { name = value; }
            }
            string mapTo;

            public string MapTo
            {
                get { return mapTo; }
                set { mapTo = value; }
            }

        }

        /// <summary>
        /// Set from T's TableAttribute by GetMemberInfo. It stays null without one, and Insert(T)
        /// then throws.
        /// </summary>
        static string tableName = null;

        /// <summary>
        /// Static, so one list is shared by every instance for the same T. Its order fixes the
        /// column order of inserts and the numbering of their parameters.
        /// </summary>
        static List<ColumnInfo> columns = new List<ColumnInfo>();

        static bool isReadonly = true;

        public static string TableName
        {
            get { return tableName; }
        }

        /// <summary>
        /// Runs once per closed type T before first use, so the column list is ready for every
        /// instance.
        /// </summary>
        static PersistentOracleOrc()
        {
            GetMemberInfo();
        }


        public PersistentOracleOrc(OracleConnection connection)
        {
            this.connection = connection;
        }
        public PersistentOracleOrc(OracleConnection connection, OracleTransaction trans)
        {
            this.connection = connection;
            this.trans = trans;
        }

        /// <summary>
        /// Returns one new T per row read. Each '?' in sql binds to args in order: the first '?'
        /// becomes :PARAM0 and is bound to args[0], and a null arg is sent as DBNull. For each row,
        /// every mapped column is looked up in the reader by its MapTo name.
        /// </summary>
        public List<T> Query(string sql, params object[] args)
        {
            List<T> list = new List<T>();
            using (OracleCommand cmd = new OracleCommand(ParseSegmentArgsString(sql), connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == null)
                        cmd.Parameters.Add(string.Format(":PARAM{0}", i), DBNull.Value);
                    else
                        cmd.Parameters.Add(string.Format(":PARAM{0}", i), args[i]);
                }
                using (OracleDataReader reader = cmd.ExecuteReader())
                {
                    Type type = typeof(T);
                    while (reader.Read())
                    {
                        T t = new T();
                        list.Add(t);
                        foreach (ColumnInfo info in columns)
                        {
                            object value = reader[info.MapTo];
                            // A database null skips the member, so it keeps the value new T() gave
                            // it.
                            if (value.GetType() == typeof(DBNull))
                                continue;
                            object memberValue = null;
                            if (!info.DataType.IsGenericType)
                            {
                                // Converts with the current culture; for example, a decimal 42
                                // read for an int member becomes 42. A value that cannot be
                                // converted throws.
                                memberValue = Convert.ChangeType(value, info.DataType);
                            }
                            else
                            {
                                Type genType = info.DataType.GetGenericTypeDefinition();
                                // For a nullable type such as int?, the value is converted to the
                                // underlying int. Other generic types leave memberValue null, so the
                                // member is set to null.
                                if (genType == typeof(Nullable<>))
                                {
                                    memberValue = Convert.ChangeType(value, Nullable.GetUnderlyingType(info.DataType));
                                }
                            }
                            // Non-public members can be set too, because the binding flags include
                            // NonPublic.
                            if (info.Field)
                            {
                                type.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetField, null, t, new object[] { memberValue });
                            }
                            else
                            {
                                type.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty, null, t, new object[] { memberValue });
                            }
                        }
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Inserts obj into the named table and returns the affected row count. Every mapped column
        /// is written: for columns Id and Name the SQL is insert into T (Id,Name) values (?,?),
        /// which then becomes values (:PARAM0,:PARAM1). At least one mapped column is needed,
        /// because trimming the trailing comma from an empty list throws.
        /// </summary>
        public int Insert(string table, T obj)
        {
            int result = 0;
            Type type = typeof(T);

            string name = "";
            string val = "";
            // When the table name contains '[', each column name is wrapped in brackets as well.
            if (table.Contains("["))
            {
                foreach (ColumnInfo info in columns)
                {

                    name += "[" + info.MapTo + "],";
                    val += "?,";

                }
            }
            else
            {
                foreach (ColumnInfo info in columns)
                {
                    name += info.MapTo + ",";
                    val += "?,";

                }
            }
            // Remove drops the trailing comma the loops leave behind.
            string sql = string.Format("insert into {0} ({1}) values ({2})", table, name.Remove(name.Length - 1, 1), val.Remove(val.Length - 1, 1));

            using (OracleCommand cmd = new OracleCommand(ParseSegmentArgsString(sql), connection))
            {
                if (trans != null)
                    cmd.Transaction = trans;
                int i = 0;
                // Walks columns in the same order used to build the SQL, so :PARAMn lines up with
                // the nth column.
                foreach (ColumnInfo info in columns)
                {
                    object value;
                    if (info.Field)
                    {
                        value = type.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetField, null, obj, null);
                    }
                    else
                    {
                        value = type.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty, null, obj, null);
                    }

                    // A null member is sent as DBNull, so the column is stored as null.
                    if (value != null)
                    {

                        cmd.Parameters.Add(string.Format(":PARAM{0}", i), value);


                    }

                    else
                    {
                        cmd.Parameters.Add(string.Format(":PARAM{0}", i), DBNull.Value);


                    }
                    i++;
                }
                result += cmd.ExecuteNonQuery();
            }
            return result;
        }

        /// <summary>
        /// Inserts into the table named by T's TableAttribute.
        /// </summary>
        public int Insert(T obj)
        {
            if (string.IsNullOrEmpty(tableName))
                throw new Exception(string.Format("The class '{0}' Not define Table Attribute", typeof(T).FullName));
            return Insert(tableName, obj);
        }

        /// <summary>
        /// Replaces each '?' with :PARAM0, :PARAM1 and so on, in order of appearance and wherever
        /// it stands in the text; "a=? and b=?" becomes "a=:PARAM0 and b=:PARAM1".
        /// </summary>
        private string ParseSegmentArgsString(string cmd)
        {
            string str = "";
            int index = 0;
            foreach (char c in cmd)
            {
                if (c == '?')
                {
                    str += string.Format(":PARAM{0}", index);
                    index++;
                }
                else
                    str += c.ToString();
            }
            return str;
        }

        /// <summary>
        /// Fills tableName and columns from T by reflection. It appends without clearing, so each
        /// call adds every member again; the static constructor's call is the one that builds the
        /// list.
        /// </summary>
        public static void GetMemberInfo()
        {
            Type type = typeof(T);

            // Each TableAttribute found overwrites the name, so only one name is kept.
            foreach (Attribute attr in type.GetCustomAttributes(true))
            {
                if (attr is TableAttribute tableAttr)
                {
                    tableName = tableAttr.TableName;
                }
            }

            #region Property
            // Public properties are added before fields, so they come first in every insert.
            foreach (PropertyInfo info in type.GetProperties())
            {
                bool hasAttr = false;
                foreach (Attribute attr in info.GetCustomAttributes(true))
                {
                    if (attr is PersistentAttribute persistentAttr)
                    {
                        hasAttr = true;
                        // A PersistentAttribute with Persistent false leaves the member out
                        // entirely, because hasAttr is set either way.
                        if (persistentAttr.Persistent)
                        {//持久化特性，数据键值，验证改数据列是否为主键。
                            if (persistentAttr.IsKey)
                                isReadonly = false;
                            columns.Add(new ColumnInfo(false, info.Name, persistentAttr.MapTo, info.PropertyType, persistentAttr.IsKey));
                        }
                    }
                }
                // A property with no setter cannot take a column's value, so it is not mapped.
                if (!hasAttr && info.CanWrite)
                {//非特性，数据键值
                    columns.Add(new ColumnInfo(false, info.Name, info.PropertyType, false));
                }
            }
            #endregion

            #region Field
            // Public fields follow. Unlike properties, a field without a PersistentAttribute is
            // mapped with no further check.
            foreach (FieldInfo info in type.GetFields())
            {
                bool hasAttr = false;
                foreach (Attribute attr in info.GetCustomAttributes(true))
                {
                    if (attr is PersistentAttribute persistentAttr)
                    {
                        hasAttr = true;
                        if (persistentAttr.Persistent)
                        {
                            if (persistentAttr.IsKey)
                                isReadonly = false;
                            columns.Add(new ColumnInfo(true, info.Name, persistentAttr.MapTo, info.FieldType, persistentAttr.IsKey));
                        }
                    }
                }
                if (!hasAttr)
                {
                    columns.Add(new ColumnInfo(true, info.Name, info.FieldType, false));
                }
            }
            #endregion

        }
    }
}
