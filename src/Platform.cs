/*
 * Static helpers about environment IDs and the reader version. They hold the minimum environment
 * ID version, cut the version prefix from an ID, look up a file's environment ID through the
 * shared ConnectedDeviceManager, and build an eight-digit version code from the reader executable
 * or the entry assembly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace TelraVo
{
    /// <summary>プラットフォーム情報を管理するクラス</summary>
    public class Platform
    {
        /// <summary>
        /// GetLatestEnvId compares prefixes with this value as ordinal strings, so both must have
        /// the same width. Otherwise "300" would sort above "0300".
        /// </summary>
        internal static readonly string EnvIdVersion = "0200";
        private static readonly Encoding DataEncoding;

        public static string GetEnvIdFromFileName(string fileName)
        {
            return ConnectedDeviceManager.GetInstance().GetEnvId(fileName);
        }

        /// <summary>環境IDのバージョン文字列を取得する</summary>
        /// <param name="envId">環境ID文字列 例 "0210-GTX500-01"</param>
        /// <returns>最初の'-'より前の文字列 例 "0210"</returns>
        internal static string GetEnvIdVersion(string envId)
        {
            // An ID without a dash is returned whole as its version, for example "0300" gives
            // "0300".
            int index = envId.IndexOf('-');
            return index < 0 ? envId : envId.Substring(0, index);
        }

        /// <summary>JALLELIXReaderの実行ファイル名を取得</summary>
        /// <returns>JALLELIXReaderの実行ファイル名</returns>
        private static string GetReaderExeName()
        {
            // The base name comes from the assembly attribute named ReaderExeName on the entry
            // assembly.
            return AssemblyUserDefineAttribute.GetValue("ReaderExeName") + ".exe";
        }

        /// <summary>JALLELIXReaderのバージョンを取得</summary>
        /// <returns>JALLELIXReaderのバージョン</returns>
        private static string GetReaderVer()
        {
            // The reader executable is looked for in the folder of this library's assembly.
            var exePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), GetReaderExeName());
            string version;
            if (File.Exists(exePath))
            {
                version = FileVersionInfo.GetVersionInfo(exePath).FileVersion;
            }
            else
            {
                // When the reader file is missing, the entry assembly's version is used instead.
                version = Assembly.GetEntryAssembly().GetName().Version.ToString();
            }

            var versions = version.Split('.');
            var sb = new StringBuilder();
            sb.Append((versions.Length > 0 ? versions[0] : "0").PadLeft(2, '0').Substring(0, 2));
            sb.Append((versions.Length > 1 ? versions[1] : "0").PadLeft(2, '0').Substring(0, 2));
            sb.Append((versions.Length > 2 ? versions[2] : "0").PadLeft(2, '0').Substring(0, 2));
            sb.Append((versions.Length > 3 ? versions[3] : "0").PadLeft(2, '0').Substring(0, 2));
            return sb.ToString();
        }
    }
}
