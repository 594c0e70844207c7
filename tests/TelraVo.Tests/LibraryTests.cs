/*
 * Checks the library's smaller helpers by observing their effects: log lines are captured through
 * a delegate given to Logger.SetLogger, JSON output is compared as exact strings, the lock is
 * probed from a second thread, and the exception and attribute are read back through serialization
 * and reflection. Tests that replace the logger restore it with SetLogger(null) in finally, so a
 * failing assertion does not leave lines going to a discarded list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: TelraVo.AssemblyUserDefine("ReaderExeName", "JallelixReader")]

namespace TelraVo.Tests
{
    /// <summary>ロガー、JSON、ロック、例外、属性のテスト</summary>
    public class LibraryTests
    {
        [Fact]
        public void Logger_SendsToSetLogger()
        {
            var lines = new List<string>();
            Logger.SetLogger(lines.Add);
            try
            {
                Logger.WriteLine("a");
                Logger.WriteLineIf(true, "b");
                // A false condition writes nothing.
                Logger.WriteLineIf(false, "c");
                Assert.Equal(new[] { "a", "b" }, lines);
            }
            finally
            {
                Logger.SetLogger(null);
            }
        }

        [Fact]
        public void Logger_WriteAllBytesDeflatesFile()
        {
            var path = Path.GetTempFileName();
            // A thousand identical bytes are later inflated back and compared byte for byte with
            // what was written.
            var data = Encoding.UTF8.GetBytes(new string('a', 1000));
            File.WriteAllBytes(path, data);
            var lines = new List<string>();
            Logger.SetLogger(lines.Add);
            try
            {
                Logger.WriteAllBytes("chf", path, Encoding.UTF8);
                var line = Assert.Single(lines);
                // The line is a JSON object whose Value holds Base64 of the Deflate-compressed
                // file.
                Assert.StartsWith("{\"Category\":\"chf\",\"FilePath\":\"" + path + "\",\"Type\":\"Deflate\",", line);
                var value = Regex.Match(line, "\"Value\":\"([^\"]*)\"").Groups[1].Value;
                using (var inflate = new DeflateStream(new MemoryStream(Convert.FromBase64String(value)), CompressionMode.Decompress))
                using (var inflated = new MemoryStream())
                {
                    inflate.CopyTo(inflated);
                    Assert.Equal(data, inflated.ToArray());
                }

                lines.Clear();
                File.Delete(path);
                // A missing file is reported as a log line containing trace failed instead of an
                // exception.
                Logger.WriteAllBytes("chf", path, Encoding.UTF8);
                Assert.Contains("trace failed", Assert.Single(lines));
            }
            finally
            {
                Logger.SetLogger(null);
            }
        }

        /// <summary>JSON化するオブジェクト</summary>
        public class Sample
        {
            public string Name { get; set; }
            public int Count { get; set; }
            public bool Enabled { get; set; }
            public string Missing { get; set; }
            public int[] Items { get; set; }
        }

        [Fact]
        public void Json_ToJsonObject()
        {
            var sample = new Sample { Name = "chf", Count = 3, Enabled = true, Items = new[] { 1, 2 } };
            // Properties appear in declaration order, a null string as null and an array as a JSON
            // array.
            Assert.Equal("{\"Name\":\"chf\",\"Count\":3,\"Enabled\":true,\"Missing\":null,\"Items\":[1,2]}", Json.ToJsonObject(sample));
            // An int is wrapped under the key object and written as a string.
            Assert.Equal("{\"object\":\"7\"}", Json.ToJsonObject(7));
            // Backslash and double quote are escaped inside strings.
            Assert.Equal("{\"Name\":\"C:\\\\a\\\"b\",\"Count\":0,\"Enabled\":false,\"Missing\":null,\"Items\":null}", Json.ToJsonObject(new Sample { Name = "C:\\a\"b" }));
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                // Under de-DE, which uses a decimal comma, 1.5 is still written with a dot, and a
                // char is written as a string.
                Assert.Equal("{\"Mark\":\"a\",\"Rate\":1.5}", Json.ToJsonObject(new { Mark = 'a', Rate = 1.5 }));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>別のスレッドからモニタに入れるかどうか</summary>
        private static bool CanEnterFromOtherThread(object sync)
        {
            var entered = false;
            var thread = new Thread(() =>
            {
                entered = Monitor.TryEnter(sync);
                if (entered)
                {
                    Monitor.Exit(sync);
                }
            });
            thread.Start();
            thread.Join();
            return entered;
        }

        [Fact]
        public void CLILock_HoldsMonitorUntilDispose()
        {
            var sync = new object();
            var cliLock = new CLILock(sync);
            Assert.False(CanEnterFromOtherThread(sync));
            cliLock.Dispose();
            Assert.True(CanEnterFromOtherThread(sync));
        }

        [Fact]
        public void SystemFileException_SerializesErrorCode()
        {
#pragma warning disable SYSLIB0050, SYSLIB0051
            var info = new SerializationInfo(typeof(SystemFileException), new FormatterConverter());
            var context = new StreamingContext();
            new SystemFileException(102, "Failed(102)").GetObjectData(info, context);
#pragma warning restore SYSLIB0050, SYSLIB0051
            var copy = (SystemFileException)Activator.CreateInstance(typeof(SystemFileException), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { info, context }, null);
            Assert.Equal(102, copy.ErrorCode);
        }

        [Fact]
        public void AssemblyUserDefineAttribute_GetValue()
        {
            // The value comes from the assembly-level AssemblyUserDefine attribute on this test
            // assembly; an unknown key gives null.
            Assert.Equal("JallelixReader", AssemblyUserDefineAttribute.GetValue("ReaderExeName", typeof(LibraryTests).Assembly));
            Assert.Null(AssemblyUserDefineAttribute.GetValue("Unknown", typeof(LibraryTests).Assembly));
        }
    }
}
