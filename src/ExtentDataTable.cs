/*
 * Extension methods that convert between a DataTable and a list through DataTablePersistent<T>.
 * They also turn database values into int, double, string or DateTime?, mapping DBNull to 0, 0, an
 * empty string or null.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace LANVATIA.Persistent
{
    /// <summary>
    /// DataTable扩展方法
    /// </summary>
    public static class ExtentDataTable
    {
        /// <summary>
        /// DataTable 转 List
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="table"></param>
        /// <returns></returns>
        public static IList<T> ToList<T>(this DataTable table) where T : new()
        {
            // Each call makes a new wrapper, but the column mapping is shared per T through its
            // static constructor.
            DataTablePersistent<T> persistent = new DataTablePersistent<T>();
            return persistent.ToList(table);
        }

        /// <summary>
        /// 转换为DataTable
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <returns></returns>
        public static DataTable ToDataTable<T>(this IList<T> list) where T : new()
        {
            DataTablePersistent<T> tablePersistent = new DataTablePersistent<T>();
            return tablePersistent.ToDataTable(list);
        }

        public static int ToInt(this object value)
        {
            int result = 0;
            // Only DBNull is treated as empty; a real null reference throws on GetType.
            if (value.GetType() != typeof(DBNull))
            {
                // Convert.ToInt32 rounds to the nearest even number, so 2.5 becomes 2 and 3.5
                // becomes 4.
                result = Convert.ToInt32(value);
            }
            return result;
        }

        public static double ToDouble(this object value)
        {
            double result = 0;
            if (value.GetType() != typeof(DBNull))
            {
                result = Convert.ToDouble(value);
            }
            return result;
        }

        public static string ToString(this object value)
        {
            string result = "";
            if (value.GetType() != typeof(DBNull))
            {
                result = Convert.ToString(value);
            }
            return result;
        }

        public static DateTime? ToDateTime(this object value)
        {
            // Stays null for DBNull, so callers can tell a missing date from a real one.
            DateTime? result = null;

            if (value.GetType() != typeof(DBNull))
            {
                result = Convert.ToDateTime(value);
            }
            return result;
        }
    }
}
