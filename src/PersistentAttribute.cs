/*
 * Defines an attribute that marks classes, interfaces, fields and properties with table-mapping
 * data: whether to persist, a mapped name, a key flag, a maximum length and a description. Each
 * constructor sets some of these, the rest keep their field defaults, and the properties can
 * change any of them afterwards.
 */
namespace LANVATIA.Persistent
{
    using System;

    /// <summary>
    /// 使用特性化的方法来提供类和数据表的映射支持
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface, Inherited = true)]
    public class PersistentAttribute : Attribute
    {
        /// <summary>
        /// Cached Type of this attribute, usable in reflection lookups without repeating typeof.
        /// </summary>
        public static readonly Type AttributeType = typeof(PersistentAttribute);
        /// <summary>
        /// Stays null unless a constructor or MapTo sets it.
        /// </summary>
        private string mapTo;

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

        /// <summary>
        /// By default a target is persisted, is not a key, has maxLen 0 and an empty description.
        /// </summary>
        private bool persistent = true;
        private bool isKey = false;
        private int maxLen = 0;
        private string desc = "";
        /// <summary>
        /// Private, so the attribute cannot be applied without a constructor argument; a bare
        /// [Persistent] does not compile.
        /// </summary>
        private PersistentAttribute()
        {
        }

        /// <summary>
        /// Passing false marks the target as not persisted.
        /// </summary>
        public PersistentAttribute(bool persistent)
        {
            this.persistent = persistent;
        }

        public PersistentAttribute(int maxLen)
        {
            this.maxLen = maxLen;
        }

        public PersistentAttribute(int maxLen, string desc)
        {
            this.maxLen = maxLen;
            this.desc = desc;
        }

        public PersistentAttribute(string mapTo)
        {
            this.mapTo = mapTo;
        }

        public PersistentAttribute(string mapTo, bool isKey)
        {
            this.mapTo = mapTo;
            this.isKey = isKey;
        }

        public PersistentAttribute(string mapTo, bool isKey, int maxLen)
        {
            this.mapTo = mapTo;
            this.isKey = isKey;
            this.maxLen = maxLen;
        }

        public PersistentAttribute(string mapTo, bool isKey, int maxLen, string desc)
        {
            this.mapTo = mapTo;
            this.isKey = isKey;
            this.maxLen = maxLen;
            this.desc = desc;
        }
        public bool Persistent
        {
            get { return persistent; }
            set { persistent = value; }
        }
        public string MapTo
        {
            get { return mapTo; }
            set { mapTo = value; }
        }
        public int MaxLen
        {
            get { return maxLen; }
            set { maxLen = value; }
        }
        public string Desc
        {
            get { return desc; }
            set { desc = value; }
        }
    }
}
