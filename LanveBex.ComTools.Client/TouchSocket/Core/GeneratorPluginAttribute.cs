using System;

namespace TouchSocket.Core
{
    /// <summary>
    /// 用于生成器写入自定义插件名称。
    /// </summary>
    class GeneratorPluginAttribute : Attribute
    {
        /// <summary>
        /// 插件名称，需要保持唯一性。
        /// </summary>
        public string PluginName { get; set; }

        /// <summary>
        /// 构造函数。
        /// </summary>
        /// <param name="pluginName"></param>
        public GeneratorPluginAttribute(string pluginName)
        {
            // The name should be unique, but nothing here checks that.
            this.PluginName = pluginName;
        }
    }
}
