using System;

namespace LanveBex.ComTools.Client
{
    public class Enums
    {
        /// <summary>
        /// ModbusTCP has no branch in ComClient's read loop, so received bytes are neither buffered
        /// nor sent as packets.
        /// </summary>
        public enum ChkType
        {
            /// <summary>
            /// 分包时间跨度
            /// </summary>
            Span = 0,

            /// <summary>
            /// modbus校验
            /// </summary>
            CRC = 1,

            /// <summary>
            /// 字符校验
            /// </summary>
            Char = 2,

            /// <summary>
            /// modbusTCP
            /// </summary>
            ModbusTCP = 3,

            /// <summary>
            /// 自定义回调接收
            /// </summary>
            CallBackChk = 4,
        }
    }
}
