using System;

namespace LANVATIA.Persistent
{
    /// <summary>
    /// 关联常性
    /// </summary>
    [AttributeUsage(AttributeTargets.Class |
        AttributeTargets.Property | AttributeTargets.Field|AttributeTargets.Interface,
    Inherited = true)]
    public class AssociationAttribute : Attribute
    {
        /// <summary>
        /// 关联名称
        /// </summary>
        public string Name { get; set; }
    }
}
