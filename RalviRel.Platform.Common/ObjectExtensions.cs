using System;

namespace Common
{
    /// <summary>
    /// object 转换扩展
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// 转为 int，空值或无法转换时为 0
        /// </summary>
        public static int ToInt(this object obj)
        {
            int.TryParse(Convert.ToString(obj), out int result);
            return result;
        }

        /// <summary>
        /// 转为 DateTime，空值或无法转换时为 DateTime.MinValue
        /// </summary>
        public static DateTime ToDateTime(this object obj)
        {
            if (obj is DateTime dte) return dte;
            DateTime.TryParse(Convert.ToString(obj), out DateTime result);
            return result;
        }
    }
}
