/*
 * Sends diagnostic text to one process-wide delegate set through SetLogger; until a delegate is
 * set, every write is silently dropped. WriteAllBytes packs a whole file, possibly compressed and
 * Base64-encoded, together with its timestamps into one JSON line built with LogObject and Json.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TelraVo
{
    /// <summary>ログ出力クラス</summary>
    public class Logger
    {
        /// <summary>ログ出力。</summary>
        /// <param name="logger">ログ出力するデリゲート式。</param>
        public static void SetLogger(Action<string> logger)
        {
            // Passing null turns logging off, because the write methods then skip the call.
            _logger = logger;
        }

        /// <summary>メッセージを記録します。</summary>
        /// <param name="message">メッセージ</param>
        public static void WriteLine(string message)
        {
            if (_logger != null)
            {
                _logger(message);
            }
        }

        /// <summary>条件が true の場合にメッセージを記録します。</summary>
        /// <param name="condition">条件</param>
        /// <param name="message">メッセージ</param>
        public static void WriteLineIf(bool condition, string message)
        {
            if (condition && _logger != null)
            {
                _logger(message);
            }
        }

        /// <summary>対象のファイルの内容をバイナリデータとして記録する</summary>
        public static void WriteAllBytes(string category, string filePath, Encoding encoding)
        {
            try
            {
                // The whole file is read into memory in one step.
                byte[] data = File.ReadAllBytes(filePath);
                byte[] compressed;

                using (MemoryStream dest = new MemoryStream())
                {
                    // The inner using must close the DeflateStream before ToArray, because
                    // compressed bytes are flushed only on close. MemoryStream.ToArray still works
                    // after the stream is closed.
                    using (DeflateStream deflate = new DeflateStream(dest, CompressionMode.Compress))
                    {
                        deflate.Write(data, 0, data.Length);
                    }

                    compressed = dest.ToArray();
                }

                // Raw bytes are kept when compression does not shrink them. For example, a 10-byte
                // file that deflates to 12 bytes is stored raw with the type
                // "application/octet-stream".
                bool isDeflate = compressed.Length < data.Length;

                LogObject logObject = new LogObject();

                logObject.Category = category;
                logObject.FilePath = filePath;
                logObject.Type = isDeflate ? "Deflate" : "application/octet-stream";
                logObject.Value = Convert.ToBase64String(isDeflate ? compressed : data);
                // The encoding is only recorded by name and is not used to read the file.
                logObject.Encoding = encoding.EncodingName;
                logObject.CreationTime = File.GetCreationTime(filePath);
                logObject.LastWriteTime = File.GetLastWriteTime(filePath);
                logObject.LastAccessTime = File.GetLastAccessTime(filePath);

                WriteLine(Json.ToJsonObject(logObject));
            }
            catch (Exception ex)
            {
                LogObject logObject = new LogObject();

                logObject.Category = category;
                logObject.FilePath = filePath;

                // Any failure, such as a missing file or a null encoding, logs only category and
                // path with the other properties null, followed by the exception text.
                WriteLine(Json.ToJsonObject(logObject) + " trace failed: " + ex);
            }
        }

        /// <summary>ログ出力デリゲート式。</summary>
        private static Action<string> _logger = null;
    }
}
