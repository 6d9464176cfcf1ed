/*
 * Unit checks for platform helpers: pinyin codes, gzip compression, config lookup, the daily log
 * file, and how a DataSend is tagged with its caller. They read the config files in the test
 * output folder. One test points SFunction's private static config file name elsewhere via
 * reflection and puts it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using RalviRel.Platform.Common;
using RalviRel.Platform.IC.Common;
using RalviRel.Platform.Server.Common;
using Xunit;

namespace Tests
{
    public class PlatformTests
    {
        [Fact]
        public void PinYinCombinesPolyphonesAndKeepsUnknownCharacters()
        {
            // 行 has three readings, giving three codes in that order, and the Latin letter comes
            // through upper-cased.
            Assert.Equal(new List<string> { "XINGA", "HANGA", "HENGA" }, PinYinHelper.GetPinYinFullCode("行a"));
            // 行's readings start with X, H and H, so the first-letter codes collapse to two: ZXA
            // and ZHA.
            Assert.Equal(new List<string> { "ZXA", "ZHA" }, PinYinHelper.GetPinYinFirstCode("中行a"));
            Assert.Equal(new List<string> { "ZHANGCHENG", "CHANGCHENG" }, PinYinHelper.GetPinYinFullCode("长城"));
            Assert.Equal(new List<string> { "ZHONGQING", "CHONGQING" }, PinYinHelper.GetPinYinFullCode("重庆"));
        }

        [Fact]
        public void ZipRoundTripsBytesStringsAndFiles()
        {
            byte[] data = Encoding.UTF8.GetBytes(new string('x', 1000) + "end");
            byte[] packed = ZipHelper.Compress(data);
            // A thousand repeated bytes must shrink, which shows the data was really compressed.
            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, ZipHelper.Decompress(packed));
            Assert.Equal("hello gzip", ZipHelper.Decompress(ZipHelper.Compress("hello gzip")));

            // A new temp folder per run; the .gz and .out files are written beside the source.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string src = Path.Combine(dir, "a.txt");
            File.WriteAllBytes(src, data);
            ZipHelper.Compress(new FileInfo(src), src + ".gz");
            ZipHelper.Decompress(new FileInfo(src + ".gz"), src + ".out");
            Assert.Equal(data, File.ReadAllBytes(src + ".out"));
        }

        [Fact]
        public void ConfigValueIsReadFromThePlatformFile()
        {
            Assert.Equal("A0Platform", SFunction.GetConfigValue("DBName"));
            // An unknown key gives an empty string rather than an exception.
            Assert.Equal("", SFunction.GetConfigValue("NoSuchSetting"));
        }

        [Fact]
        public void AMissingConfigFileGivesAnEmptyValueAndDBHelperRefuses()
        {
            FieldInfo fileName = typeof(SFunction).GetField("_StrConfigFileName", BindingFlags.NonPublic | BindingFlags.Static);
            // Changes shared static state, so the finally block must restore the name for other
            // tests.
            fileName.SetValue(null, "Missing.xml");
            try { Assert.Equal("", SFunction.GetConfigValue("DBName")); }
            finally { fileName.SetValue(null, "A0Platform_DB.XMl"); }

            var db = new DBHelper(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            // A config folder that does not exist is reported at the first query, not in the
            // constructor, as a plain Exception with a fixed prefix.
            Assert.StartsWith("读取数据库配置文件失败：", Assert.Throws<Exception>(() => db.ExecteSelect("SELECT 1")).Message);
        }

        [Fact]
        public void SaveLogWritesTheDailyLogFile()
        {
            A0Function.SaveLog(new InvalidOperationException("boom"), "TestFunc");
            // The log goes under Logs, in a folder named after today's date as yyyy-MM-dd.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", DateTime.Now.ToString("yyyy-MM-dd"), "写入日志文件.txt");
            Assert.Contains("TestFunc异常信息：boom", File.ReadAllText(file));
        }

        class CallerIC : ICBase
        {
            /// <summary>
            /// Make returns ICBase's DataSend, so the recorded caller is this class and this
            /// method.
            /// </summary>
            public RalviRel.Platform.Server.Common.Models.DataSend Make() { return DataSend; }
        }

        [Fact]
        public void DataSendIsTaggedWithTheCallingClassAndMethod()
        {
            var ds = new CallerIC().Make();
            Assert.Equal(typeof(CallerIC).FullName, ds.ClassName);
            Assert.Equal("Make", ds.MethodName);
            Assert.NotNull(ds.HashData);

            // GetUrl returns the PlatformSrvUrl held in the static LocalCache config.
            LocalCache.PlatformConfig.PlatformSrvUrl = "http://127.0.0.1:8000/BaseServer";
            Assert.Equal("http://127.0.0.1:8000/BaseServer", new CallerIC().GetUrl());
        }
    }
}
