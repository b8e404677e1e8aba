/*
 * Reads T instances out of an XmlDocument by XPath and writes them back, using a member list built
 * once per T by reflection. Values are read either from child elements or from attributes named
 * after each mapped column, and ToValue converts them. GetElement serialises an object into a
 * standalone element string in the child-element form. Update and Delete find nodes through
 * SelectByKey by comparing key children with the object's key members, and both refuse to run
 * unless T has at least one key member. All changes are made to the document in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace LANVATIA.Persistent
{
    /// <summary>
    /// Xml数据持久化
    /// </summary>
    public class XmlPersistent<T> where T : new()
    {
        /// <summary>
        /// Xml
        /// </summary>
        XmlDocument doc;
        /// <summary>
        /// Static, so one list per T is shared by every instance. Its key flags decide what
        /// SelectByKey compares.
        /// </summary>
        static List<ColumnInfo> columns = new List<ColumnInfo>();

        /// <summary>
        /// Stays true unless GetMemberInfo finds a persistent member marked as a key. Update and
        /// Delete throw while it is true.
        /// </summary>
        static bool isReadonly = true;

        /// <summary>
        /// Runs once per closed type T, before first use.
        /// </summary>
        static XmlPersistent()
        {
            GetMemberInfo();
        }


        /// <summary>
        /// Every query and change works on this document; nothing here loads or saves it.
        /// </summary>
        public XmlPersistent(XmlDocument doc)
        {
            this.doc = doc;
        }

        /// <summary>
        /// 通过元素查询实体对象
        /// </summary>
        public List<T> SelectElement(string xpath)
        {
            List<T> list = new List<T>();
            Type type = typeof(T);
            // Each node the xpath matches yields one new T, in document order, and no match gives
            // an empty list.
            XmlNodeList itemlist = doc.SelectNodes(xpath);
            foreach (XmlNode node in itemlist)
            {
                T obj = new T();
                list.Add(obj);
                foreach (ColumnInfo info in columns)
                {
                    // Each mapped column is read from a child element of the matched node. A
                    // member whose child is missing keeps the value new T() gave it.
                    XmlNode value = node.SelectSingleNode(info.MapTo);
                    if (value == null) continue;
                    //处理可为null类型的数据
                    object memberValue = ToValue(value.InnerText, info.DataType);
                    if (info.Field)
                    {
                        type.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetField, null, obj, new object[] { memberValue });
                    }
                    else
                    {
                        type.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty, null, obj, new object[] { memberValue });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 通过属性查询实体
        /// </summary>
        public List<T> SelectAttribute(string xpath)
        {
            List<T> list = new List<T>();
            Type type = typeof(T);
            // Same walk as SelectElement, except that values come from attributes of each matched
            // node.
            XmlNodeList itemlist = doc.SelectNodes(xpath);
            foreach (XmlNode node in itemlist)
            {
                T obj = new T();
                list.Add(obj);
                foreach (ColumnInfo info in columns)
                {
                    // Each mapped column is read from an attribute named MapTo on the node. A
                    // member whose attribute is missing keeps the value new T() gave it, and empty
                    // text reads as an empty element does.
                    XmlNode value = node.SelectSingleNode("@" + info.MapTo);
                    if (value == null) continue;
                    object memberValue = ToValue(value.InnerText, info.DataType);
                    if (info.Field)
                    {
                        type.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetField, null, obj, new object[] { memberValue });
                    }
                    else
                    {
                        type.InvokeMember(info.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetProperty, null, obj, new object[] { memberValue });
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// 生成元素
        /// </summary>
        public string GetElement(string name, T obj)
        {
            Type type = typeof(T);
            // A fresh XDocument, separate from the loaded one, holds the element, so the result is
            // a standalone string.
            System.Xml.Linq.XDocument doc = new System.Xml.Linq.XDocument(new System.Xml.Linq.XDeclaration("1.0", "utf-8", "yes"));
            System.Xml.Linq.XElement element = new System.Xml.Linq.XElement(name, "");
            XmlNodeList list = this.doc.SelectNodes(name);
            // Every mapped member becomes one child in column order; for example, an Id of 5
            // becomes a child Id with text 5.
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
                // Child elements are named after MapTo, as SelectElement reads them. A null value
                // produces an empty element.
                System.Xml.Linq.XElement child = new System.Xml.Linq.XElement(info.MapTo, value);
                element.Add(child);
            }
            doc.Add(element);
            return doc.ToString();
        }



        /// <summary>
        /// 更新元素
        /// </summary>
        public void Update(string table, T obj)
        {
            if (isReadonly)
            {
                throw new Exception("没有定义主键，不能完成更新操作。");
            }
            Type type = typeof(T);
            // Each matched node has every mapped child rewritten, key children included, and they
            // receive the same values they were matched by.
            foreach (XmlNode node in SelectByKey(table, obj))
            {
                // Every mapped child must exist.
                foreach (ColumnInfo info in columns)
                {
                    // Convert.ToString turns a null member into an empty string, which ToValue
                    // later reads back as 0 for an int member or null for an int? member.
                    node.SelectSingleNode(info.MapTo).InnerText = Convert.ToString(GetValue(type, info, obj));
                }
            }
        }


        /// <summary>
        /// 删除元素
        /// </summary>
        public void Delete(string table, T obj)
        {
            if (isReadonly)
            {
                throw new Exception("没有定义主键，不能完成删除操作。");
            }
            foreach (XmlNode node in SelectByKey(table, obj))
            {
                // Removing each node from its parent takes it out of the document. SelectByKey has
                // already finished its search, so the removals cannot disturb it.
                node.ParentNode.RemoveChild(node);
            }
        }

        /// <summary>
        /// The elements matched by the xpath whose key children hold the object's key values. The
        /// document is changed in place; saving it stays with the caller.
        /// </summary>
        private List<XmlNode> SelectByKey(string xpath, T obj)
        {
            Type type = typeof(T);
            List<XmlNode> found = new List<XmlNode>();
            // A node matches only when every key column has a child element whose text equals the
            // member's Convert.ToString text. With key Id equal to 5, the node needs a child Id
            // whose text is 5; non-key columns are not compared.
            foreach (XmlNode node in doc.SelectNodes(xpath))
            {
                bool match = true;
                foreach (ColumnInfo info in columns)
                {
                    if (!info.IsKey) continue;
                    XmlNode key = node.SelectSingleNode(info.MapTo);
                    // A missing key child rules the node out instead of throwing.
                    if (key == null || key.InnerText != Convert.ToString(GetValue(type, info, obj))) match = false;
                }
                if (match) found.Add(node);
            }
            return found;
        }

        /// <summary>
        /// An element's or attribute's text as a member's value: converted to the member type, or
        /// to the type a nullable member wraps, reading numbers and dates in the invariant culture.
        /// Empty text becomes "0" converted to the member type, so an empty int reads as 0, and
        /// null for a nullable member; it stays "" for a string member.
        /// </summary>
        private static object ToValue(string text, Type memberType)
        {
            // For an int? member this is int; for a non-nullable type it is the type itself, so
            // comparing it with memberType tells the two cases apart.
            Type dataType = Nullable.GetUnderlyingType(memberType) ?? memberType;
            // For example, "3.5" with a decimal? member becomes decimal 3.5 whatever the current
            // culture is.
            if (!string.IsNullOrEmpty(text)) return Convert.ChangeType(text, dataType, CultureInfo.InvariantCulture);
            if (memberType == typeof(string)) return text;
            return dataType == memberType ? Convert.ChangeType("0", memberType) : null;
        }

        /// <summary>
        /// Reads a member, public or not, as a field or a property according to info.Field. Update
        /// and SelectByKey use it to get the text they write and compare.
        /// </summary>
        private static object GetValue(Type type, ColumnInfo info, T obj)
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            return type.InvokeMember(info.Name, flags | (info.Field ? BindingFlags.GetField : BindingFlags.GetProperty), null, obj, null);
        }
        #region 内部类
        /// <summary>
        /// One mapped member: whether it is a field or a property, its member name, the XML name it
        /// maps to, its type and whether it is a key.
        /// </summary>
        class ColumnInfo
        {
            bool isKey = false;
            /// <summary>
            /// Maps the member to an XML name equal to its own name.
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
            /// Maps the member to the XML name given by a PersistentAttribute's MapTo.
            /// </summary>
            public ColumnInfo(bool field, string name, string mapTo, Type dataType, bool key)
            {
                this.field = field;
                this.name = name;
                this.mapTo = mapTo;
                this.dataType = dataType;
                this.isKey = key;
            }

            /// <summary>
            /// True only for members whose PersistentAttribute sets IsKey; these alone are compared
            /// by SelectByKey.
            /// </summary>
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
        /// 获取类型对象属性信息
        /// </summary>
        public static void GetMemberInfo()
        {
            // Appends to columns without clearing, so each call adds every member again; the
            // static constructor's call builds the list once per T.
            Type type = typeof(T);


            #region Property
            // Public properties are listed before public fields, and this is the order of the
            // children GetElement writes.
            foreach (PropertyInfo info in type.GetProperties())
            {
                bool hasAttr = false;
                foreach (Attribute attr in info.GetCustomAttributes(true))
                {
                    if (attr is PersistentAttribute persistentAttr)
                    {
                        hasAttr = true;
                        // A PersistentAttribute with Persistent false drops the member, because
                        // hasAttr is set either way.
                        if (persistentAttr.Persistent)
                        {//持久化特性，数据键值，验证改数据列是否为主键。
                            if (persistentAttr.IsKey)
                                isReadonly = false;
                            columns.Add(new ColumnInfo(false, info.Name, persistentAttr.MapTo, info.PropertyType, persistentAttr.IsKey));
                        }
                    }
                }
                // A property with no setter cannot take a value read back, so it is not mapped.
                if (!hasAttr && info.CanWrite)
                {//非特性，数据键值
                    columns.Add(new ColumnInfo(false, info.Name, info.PropertyType, false));
                }
            }
            #endregion

            #region Field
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
                // A public field without the attribute is mapped with no writability check, unlike
                // a property.
                if (!hasAttr)
                {
                    columns.Add(new ColumnInfo(true, info.Name, info.FieldType, false));
                }
            }
            #endregion

        }
        #endregion
    }
}
