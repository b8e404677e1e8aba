/*
 * Extension helpers for reflection and data tables. GetValue and SetValue read or write a property
 * or a field through a single MemberInfo by switching on its MemberType. ToJson writes a DataTable
 * as a JSON array that holds one object per row.
 */
using System;
using System.Data;
using System.Reflection;
using System.Text;
using System.Web;

namespace LANVATIA.Persistent
{
    /// <summary>
    /// 成员类型扩展类
    /// </summary>
    public static class ReflectionExtensions
    {
        /// <summary>
        /// 类型取得对象的值
        /// </summary>
        /// <param name="member"></param>
        /// <param name="instance"></param>
        /// <returns></returns>
        public static object GetValue(this MemberInfo member, object instance)
        {
            // Only properties and fields are handled. Any other member kind, such as a method or
            // event, throws InvalidOperationException.
            switch (member.MemberType)
            {
                case MemberTypes.Property:
                    var property = (PropertyInfo)member;
                    // The null index argument targets a non-indexed property.
                    return property.GetValue(instance, null);

                case MemberTypes.Field:
                    var field = (FieldInfo)member;
                    return field.GetValue(instance);

                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// 为类型对象赋值
        /// </summary>
        /// <param name="member"></param>
        /// <param name="instance"></param>
        /// <param name="value"></param>
        public static void SetValue(this MemberInfo member, object instance, object value)
        {
            // Follows the same dispatch as GetValue, and other member kinds throw here too.
            switch (member.MemberType)
            {
                case MemberTypes.Property:
                    var property = (PropertyInfo)member;
                    property.SetValue(instance, value, null);
                    break;

                case MemberTypes.Field:
                    var field = (FieldInfo)member;
                    field.SetValue(instance, value);
                    break;

                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// DataTable 转换为json 字符串
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static string ToJson(this DataTable table)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            // Every value is written as a JSON string through ToString, so numbers and dates come
            // out quoted and DBNull becomes an empty string. For example, a row with ID=1 and
            // NAME=a gives {"ID":"1","NAME":"a"}.
            foreach (DataRow row in table.Rows)
            {
                sb.Append("{");
                foreach (DataColumn col in table.Columns)
                {
                    sb.Append("\"");
                    sb.Append(col.ColumnName);
                    sb.Append("\":\"");
                    // JavaScriptStringEncode escapes quotes, backslashes and control characters
                    // inside the value.
                    sb.Append(HttpUtility.JavaScriptStringEncode(row[col.ColumnName].ToString()));
                    sb.Append("\",");
                }
                if (table.Columns.Count > 0) sb.Remove(sb.Length - 1, 1);
                sb.Append("},");
            }
            // Removes the comma after the last row object. An empty table yields [].
            if (table.Rows.Count > 0) sb.Remove(sb.Length - 1, 1);
            sb.Append("]");
            return sb.ToString();
        }
    }
}
