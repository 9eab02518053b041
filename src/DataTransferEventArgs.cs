using System;

namespace ESP32P4Upgrader
{
    /// <summary>
    /// 传输进度事件参数
    /// </summary>
    public class DataTransferEventArgs : EventArgs
    {
        /// <summary>
        /// 进度百分比（0-100）
        /// </summary>
        public int ProgressPercentage { get; set; }

        /// <summary>
        /// 状态描述
        /// </summary>
        public string Status { get; set; } = "";
    }
}
