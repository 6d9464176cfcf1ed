/*
 * Reads the embedded PinYin.xml resource anew on each access. If the name does not match,
 * GetManifestResourceStream returns null and the StreamReader constructor throws.
 */
using System.IO;

namespace RalviRel.Platform.Common
{
    /// <summary>
    /// 公共资源
    /// </summary>
    internal class CommonResources
    {
        /// <summary>
        /// 汉字拼音表(Key:汉字, PY:全拼, SZM:首字母)，来自嵌入的 PinYin.xml
        /// </summary>
        internal static string PinYin
        {
            get
            {
                using (Stream stream = typeof(CommonResources).Assembly.GetManifestResourceStream("RalviRel.Platform.Common.PinYin.xml"))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
