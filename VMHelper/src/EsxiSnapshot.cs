using System;

namespace VMHelper
{

    /// <summary>
    /// Snapshot details for one VM; IsRoot marks a snapshot at the top of the tree.
    /// </summary>
    public class EsxiSnapshot
    {
        /// <summary>
        /// ID
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 描述
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// 创建日期
        /// </summary>
        public DateTime CreateOn { get; set; }

        /// <summary>
        /// 默认快照不会自动跳转
        /// </summary>
        public string State { get; set; }
        /// <summary>
        /// 是否根快照
        /// </summary>
        public bool IsRoot { get; set; }
    }
}
