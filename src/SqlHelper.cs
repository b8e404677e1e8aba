/*
 * Builds SQL WHERE text from a filter object. Public properties marked with SqlArgAttribute name a
 * column and either a comparison operator or a LIKE match. GetWhere turns every such property that
 * holds a usable value into one condition joined by and, writing the value into the text as a
 * literal. The scanned property list is instance state that GetWhere rebuilds on every call before
 * reading it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace LANVATIA.Persistent
{
    /// <summary> 字符比较枚举 </summary>
    public enum Symbol
    {
        /// <summary>   等于 "=" </summary>
        Equal,
        /// <summary>   小于 "&lt;" </summary>
        LessThan,
        /// <summary>   大于 "&gt;" </summary>
        MoreThan,
        /// <summary>   小于等于 "&lt;=" </summary>
        LessOrEqual,
        /// <summary>   大于等于 "&gt;=" </summary>
        MoreOrEqual
    }

    /// <summary>    查询参数属性标记类 </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class SqlArgAttribute : Attribute
    {
        /// <summary>
        /// Holds the operator with a space on each side; see the setter.
        /// </summary>
        private string compareSymbol;

        /// <summary> 查询参数属性标记类 </summary>
        /// <param name="compareSymbol"> 字符比较，可用类 </param>
        /// <param name="mapTo"> 映射到 </param>
        public SqlArgAttribute(string compareSymbol, string mapTo)
        {
            CompareSymbol = compareSymbol; MapTo = mapTo;
        }

        /// <summary> 查询参数属性标记类 </summary>
        /// <param name="syb"></param>
        /// <param name="mapTo"></param>
        public SqlArgAttribute(Symbol syb, string mapTo)
        {
            // EnumToString turns the enum into its operator text before the padding setter runs.
            CompareSymbol = EnumToString(syb); MapTo = mapTo;
        }

        /// <summary> 查询参数属性标记类 </summary>
        /// <param name="useLike"></param>
        /// <param name="mapTo"></param>
        public SqlArgAttribute(bool useLike, string mapTo)
        {
            // Only UseLike and MapTo are set here, and CompareSymbol keeps its default.
            UseLike = useLike; MapTo = mapTo;
        }

        /// <summary>
        /// 将枚举转换为字符串
        /// </summary>
        /// <param name="syb">   Enumeration value to be converted into string </param>
        /// <returns>
        /// The string of symbol
        /// </returns>
        private string EnumToString(Symbol syb)
        {
            switch (syb)
            {
                case Symbol.Equal:
                    return "=";
                case Symbol.LessThan:
                    return "<";
                case Symbol.MoreThan:
                    return ">";
                case Symbol.LessOrEqual:
                    return "<=";
                case Symbol.MoreOrEqual:
                    return ">=";
                default:
                    // An undefined Symbol value gives an empty operator.
                    return "";
            }
        }

        /// <summary> 比较符号 </summary>
        public string CompareSymbol
        {
            get { return compareSymbol; }
            // Padding lets the symbol sit directly between column name and value. For example, >=
            // is stored as space, >=, space.
            set { compareSymbol = " " + value + " "; }
        }

        /// <summary> 使用模糊查询 </summary>
        public bool UseLike { get; set; }

        /// <summary> 映射到 </summary>
        public string MapTo { get; set; }
    }

    /// <summary> SQL查询解析器 </summary>
    public class SqlHelper
    {
        /// <summary>
        /// SQL查询解析器
        /// </summary>
        public SqlHelper()
        {
        }

        /// <summary>
        /// 将成员信息存储到列中以便后续访问
        /// </summary>
        private void GetMemberInfo<T>()
        {
            // The list is cleared first, so it always describes the type T of the current call.
            columns.Clear();
            Type objType = typeof(T);

            // Only public properties are scanned, not fields.
            foreach (var p in objType.GetProperties())
            {
                foreach (Attribute a in p.GetCustomAttributes(typeof(SqlArgAttribute), false))
                {
                    SqlArgAttribute argAttr = a as SqlArgAttribute;
                    if (argAttr != null)
                    {
                        columns.Add(new ArgColumnInfo(p.Name, argAttr.MapTo, argAttr.CompareSymbol, p.PropertyType, argAttr.UseLike));
                    }
                }
            }
        }

        /// <summary>
        /// 获取查询SQL语句
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="table"></param>
        /// <param name="arg"></param>
        /// <returns>字符串 string</returns>
        public string GetSqlSelect<T>(string table, T arg)
        {
            // GetWhere always returns at least 1 = 1, so the statement stays valid with no filter
            // set. GetSqlSelect("T", arg) on an empty filter gives select * from T where 1 = 1.
            return string.Format("select * from {0} where {1}", table, GetWhere<T>(arg));
        }

        /// <summary>
        /// 获取过滤条件
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="arg"></param>
        /// <returns>字符串 string</returns>
        public string GetWhere<T>(T arg)
        {
            GetMemberInfo<T>();
            Type objType = typeof(T);

            string condition = " 1 = 1 ";

            foreach (ArgColumnInfo c in columns)
            {
                // Read through the public instance getter on arg.
                object itemValue = objType.InvokeMember(c.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty, null, arg, null);

                // Null, blank and -1 values drop the condition, so -1 in a filter means no
                // restriction on that column.
                if (itemValue == null || itemValue.ToString().Trim() == string.Empty)
                    continue;
                if (itemValue.ToString().Trim() == "-1")//解决数字“所有”状态问题//去掉条件
                    continue;


                // Dates take the to_date branch. Otherwise UseLike gives a contains match, and any
                // other value is quoted after CompareSymbol, so AGE with Symbol.MoreOrEqual and 30
                // gives and AGE >= '30'. A boxed DateTime? holds a plain DateTime, so the cast
                // works for both types.
                if (c.DataType == typeof(DateTime) || c.DataType == typeof(DateTime?))
                {
                    // DateTime.MinValue counts as unset, like an empty value.
                    if ((DateTime)itemValue == DateTime.MinValue)
                        continue;
                    condition += " and " + c.MapTo + c.CompareSymbol + "to_date('" + ((DateTime)itemValue).ToString("yyyyMMddHHmmss") + "','yyyy-mm-dd hh24:mi:ss')";
                }
                else if (c.UseLike)
                {
                    // Single quotes in the value are doubled so the value stays inside the
                    // literal. For example, O'Neil on NAME gives and NAME like '%O''Neil%'.
                    condition += " and " + c.MapTo + " like '%" + itemValue.ToString().Replace("'", "''") + "%'";
                }
                else
                    condition += " and " + c.MapTo + c.CompareSymbol + "'" + itemValue.ToString().Replace("'", "''") + "'";
            }

            return condition;
        }

        /// <summary>
        /// 列信息
        /// </summary>
        public class ArgColumnInfo
        {
            /// <summary>获取列属性名</summary>
            /// <value>列属性名</value>
            public string Name { get; private set; }
            /// <summary> 获取映射字段</summary>
            /// <value>映射字段名</value>
            public string MapTo { get; private set; }
            /// <summary>比较符号</summary>
            public string CompareSymbol { get; private set; }
            /// <summary> 获取列属性数据类型</summary>
            /// <value>列属性数据类型</value>
            public Type DataType { get; private set; }
            /// <summary>使用模糊查询</summary>
            public bool UseLike { get; private set; }

            /// <summary>
            /// 列对象实体
            /// </summary>
            /// <param name="name">列属性名</param>
            /// <param name="mapTo">映射字段名</param>
            /// <param name="compareSymbol">比较符号</param>
            /// <param name="dataType">列属性数据类型</param>
            /// <param name="useLike">使用模糊查询</param>
            public ArgColumnInfo(string name, string mapTo, string compareSymbol, Type dataType, bool useLike)
            {
                // Captures one property's attribute settings at scan time.
                Name = name;
                MapTo = mapTo;
                CompareSymbol = compareSymbol;
                DataType = dataType;
                UseLike = useLike;
            }
        }

        /// <summary>
        /// Shared between GetMemberInfo, which fills it, and GetWhere, which reads it, on the same
        /// instance.
        /// </summary>
        private List<ArgColumnInfo> columns = new List<ArgColumnInfo>();
    }
}
