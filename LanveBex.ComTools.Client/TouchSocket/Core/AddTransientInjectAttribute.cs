using System;

namespace TouchSocket.Core
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    class AddTransientInjectAttribute : BaseInjectAttribute
    {
        /// <summary>
        /// 单例依赖注入
        /// </summary>
        /// <param name="fromType"></param>
        /// <param name="toType"></param>
        /// <param name="key">key</param>
        public AddTransientInjectAttribute(Type fromType, Type toType, string key)
        {
            // Same chaining as the singleton attribute: the shorter constructors forward here with
            // a null key.
            this.FromType = fromType;
            this.ToType = toType;
            this.Key = key;
        }

        /// <summary>
        /// 单例依赖注入
        /// </summary>
        /// <param name="type"></param>
        public AddTransientInjectAttribute(Type type) : this(type, type, null)
        {
        }

        /// <summary>
        /// 单例依赖注入
        /// </summary>
        /// <param name="fromType"></param>
        /// <param name="toType"></param>
        public AddTransientInjectAttribute(Type fromType, Type toType) : this(fromType, toType, null)
        {
        }
    }
}
