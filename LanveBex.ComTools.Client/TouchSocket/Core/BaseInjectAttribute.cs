using System;

namespace TouchSocket.Core
{
    /// <summary>
    /// Shared base for the inject attributes; the key stays null when a constructor does not supply
    /// one.
    /// </summary>
    class BaseInjectAttribute : Attribute
    {
        /// <summary>
        /// 被注入类型
        /// </summary>
        public Type FromType { get; set; }

        /// <summary>
        /// 注入类型
        /// </summary>
        public Type ToType { get; set; }

        /// <summary>
        /// 依赖注入服务Key
        /// </summary>
        public string Key { get; set; }
    }
}
