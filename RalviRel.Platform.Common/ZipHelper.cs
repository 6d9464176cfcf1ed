/*
 * Compresses and decompresses data in the GZip format at three levels: byte arrays in memory,
 * strings carried as Base64 text, and files on disk. The string methods encode the text and then
 * call the byte-array methods. A string compressed here can therefore be read back only through
 * the matching string Decompress.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RalviRel.Platform.Common
{
    public class ZipHelper
    {
        public static byte[] Compress(byte[] inputBytes)
        {
            using (var outStream = new MemoryStream())
            {
                // leaveOpen is true so the memory stream stays usable after the GZip stream is
                // closed.
                using (var gzipStream = new GZipStream(outStream, CompressionMode.Compress, true))
                {
                    gzipStream.Write(inputBytes, 0, inputBytes.Length);
                    // Closing writes the remaining compressed data and the GZip footer. Reading
                    // the buffer before this would give incomplete output.
                    gzipStream.Close();
                    return outStream.ToArray();
                }
            }
        }

        public static byte[] Decompress(byte[] inputBytes)
        {
            using (var inStream = new MemoryStream(inputBytes))
            {
                using (var outStream = new MemoryStream())
                {
                    using (var gzipStream = new GZipStream(inStream, CompressionMode.Decompress))
                    {
                        gzipStream.CopyTo(outStream);
                        gzipStream.Close();
                        return outStream.ToArray();
                    }
                }
            }
        }

        public static string Compress(string input)
        {
            // Encoding.Default depends on the runtime and system, so both directions must run with
            // the same default encoding or non-ASCII text will not come back unchanged.
            var inputBytes = Encoding.Default.GetBytes(input);
            var outBytes = Compress(inputBytes);
            return System.Convert.ToBase64String(outBytes);
        }


        public static string Decompress(string input)
        {
            // The input must be valid Base64, or FromBase64String throws a FormatException.
            var inputBytes = System.Convert.FromBase64String(input);
            var outBytes = Decompress(inputBytes);
            return Encoding.Default.GetString(outBytes);
        }


        /// <summary>
        /// 文件压缩
        /// </summary>
        /// <param name="fileToCompress">要压缩的文件</param>
        /// <param name="targetFileName">目标压缩保存文件</param>
        public static void Compress(FileInfo fileToCompress, string targetFileName)
        {
            using (FileStream originalFileStream = fileToCompress.OpenRead())
            {
                // Hidden source files are skipped without error, and no target file is created.
                if ((File.GetAttributes(fileToCompress.FullName) & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
     
                    // File.Create replaces any existing target file.
                    using ( FileStream compressedFileStream = File.Create(targetFileName))
                    {
                        using (GZipStream compressionStream = new GZipStream(compressedFileStream,
                           CompressionMode.Compress))
                        {
                            originalFileStream.CopyTo(compressionStream);

                        }
                    }

                }
            }
        }


        /// <summary>
        /// 文件解压
        /// </summary>
        /// <param name="fileToDecompress">要解压的文件</param>
        /// <param name="targetFileName">目标解压保存文件</param>
        public static void Decompress(FileInfo fileToDecompress, string targetFileName)
        {
            using (FileStream originalFileStream = fileToDecompress.OpenRead())
            {
                // The target is created before any data is read, so a corrupt source can leave a
                // truncated or empty target behind.
                using (FileStream decompressedFileStream = File.Create(targetFileName))
                {
                    using (GZipStream decompressionStream = new GZipStream(originalFileStream,
                      CompressionMode.Decompress))
                    {
                        decompressionStream.CopyTo(decompressedFileStream);


                    }
    
                }
            }
        }
    }
}
