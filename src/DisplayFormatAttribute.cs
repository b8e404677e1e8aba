/*
 * Declares DisplayFormatAttribute, which attaches a format string to a class, property, field or
 * interface. DisplayFormt<T> reads those attributes from T's public properties and fields into a
 * lookup from member name to format. The lookup is built once per T in the static constructor and
 * shared by every instance, and attributes on the class itself are not read.
 */
using System;
using System.Collections.Generic;

namespace LANVATIA.Persistent
{
    /// <summary>
    /// 表中非文本输出格式化。
    /// 主要应用于动态表中对文本框当前值的格式化显示
    /// 如DateTime格式为yyyy-MM-dd HH:mm:ss，而表中格式为yyyy年MM月dd日 HH:mm:ss
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property
    | AttributeTargets.Field | AttributeTargets.Interface, Inherited = true)]
    public class DisplayFormatAttribute : Attribute
    {
        /// <summary>
        /// 格式
        /// </summary>
        public string Format
        {
            get { return format; }
            set { format = value; }
        }
        private string format;
        public DisplayFormatAttribute(string format)
        {
            this.format = format;
        }
    }

    public class DisplayFormt<T> where T : new()
    {
        /// <summary>
        /// 列信息
        /// </summary>
        private static Dictionary<string, string> columns;
        static DisplayFormt()
        {
            // The dictionary must exist before GetMemberInfo fills it; the other order would fail
            // on the first insert.
            columns = new Dictionary<string, string>();
            GetMemberInfo();
        }
        public DisplayFormt()
        {
        }

        public bool ContainField(string field)
        {
            return columns.ContainsKey(field);
        }

        public string this[string field]
        {
            // Throws KeyNotFoundException for a member without a format, so callers check
            // ContainField first.
            get { return columns[field]; }
        }

        /// <summary>
        /// 获取成员的特性，主要是与列和表名映射
        /// </summary>
        public static void GetMemberInfo()
        {
            //获取表映射
            Type t = typeof(T);
            foreach (System.Reflection.PropertyInfo info in t.GetProperties())
            {
                foreach (System.Attribute attr in info.GetCustomAttributes(true))
                {
                    DisplayFormatAttribute displayFormat = attr as DisplayFormatAttribute;
                    if (displayFormat != null)
                    {
                        // A null Format is skipped, so that member reports no format at all.
                        if (displayFormat.Format != null)
                        {
                            columns[info.Name] = displayFormat.Format;
                        }
                    }
                }
            }

            foreach (System.Reflection.FieldInfo info in t.GetFields())
            {
                foreach (System.Attribute attr in info.GetCustomAttributes(true))
                {
                    DisplayFormatAttribute displayFormat = attr as DisplayFormatAttribute;
                    if (displayFormat != null)
                    {
                        if (displayFormat.Format != null)
                        {
                            columns[info.Name] = displayFormat.Format;
                        }
                    }
                }
            }
        }
    }
}
