using System;
using System.Collections.Generic;

namespace WebPrintTool
{
    /// <summary>
    /// 缓存收到的数据
    /// </summary>
    public class BillCaChe
    {
        /// <summary>
        /// 收到时间
        /// </summary>
        public DateTime ReceiveTime { get; set; }
        /// <summary>
        /// 是否已打印完成
        /// </summary>
        public bool HasPrint { get; set; }
        /// <summary>
        /// 数据
        /// </summary>
        public Dictionary<string, string> BillInfo { get; set; }
    }
}
