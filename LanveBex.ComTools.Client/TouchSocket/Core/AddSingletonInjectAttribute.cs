using System;

namespace TouchSocket.Core
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    class AddSingletonInjectAttribute : BaseInjectAttribute
    {
        /// <summary>
        /// 单例依赖注入
        /// </summary>
        /// <param name="fromType"></param>
        /// <param name="toType"></param>
        /// <param name="key">key</param>
        public AddSingletonInjectAttribute(Type fromType, Type toType, string key)
        {
            // All three values are set here; the shorter constructors pass null for the key.
            this.FromType = fromType;
            this.ToType = toType;
            this.Key = key;
        }

        /// <summary>
        /// 单例依赖注入
        /// </summary>
        /// <param name="type"></param>
        public AddSingletonInjectAttribute(Type type) : this(type, type, null)
        {
        }

        /// <summary>
        /// 单例依赖注入
        /// </summary>
        /// <param name="fromType"></param>
        /// <param name="toType"></param>
        public AddSingletonInjectAttribute(Type fromType, Type toType) : this(fromType, toType, null)
        {
        }
    }
}
