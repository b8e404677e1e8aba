using System;
using System.Data;
using System.ComponentModel;

namespace LANVATIA.Persistent
{
    /// <summary>
    /// 实体
    /// </summary>
    [Serializable()]
    public class Entity
    {
        /// <summary>
        /// 行状态
        /// </summary>
        [Browsable(false), Persistent(false)]
        public DataRowState State  { get; set; }
    }
}
