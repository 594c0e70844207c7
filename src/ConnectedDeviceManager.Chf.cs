/*
 * Reads the CHF file, in which every line is Base64 of text in the class's Encoding; after
 * decoding, the first line is the record count and each following line holds a PCID, an
 * environment ID and a device name separated by tabs. LoadConnectedDeviceDatas decodes and parses
 * the whole file, keeps only the connected PCIDs when the connection yields a list, and then hands
 * the records to SetConnectedDeviceDatas or, on a temporary instance, keeps just their environment
 * IDs. EncodeConnectedDeviceData and WriteToFile are the matching write-side steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TelraVo
{
    /// <summary>接続済みデバイスを管理するクラス(CHFファイルの読み書き)</summary>
    public partial class ConnectedDeviceManager
    {
        /// <summary>CHFファイルから接続済みデバイスデータ列を読み込む</summary>
        /// <param name="mode">開くモード</param>
        /// <param name="connection">接続オブジェクト。null指定可。</param>
        /// <returns>CHFファイルが読み込めたかどうか</returns>
        private bool LoadConnectedDeviceDatas(CDMOpenMode mode, object connection)
        {
            var chfFileInfo = GetChfFileInfo();
            if (!chfFileInfo.Exists)
            {
                Logger.WriteLine("ConnectedDeviceManager.LoadConnectedDeviceDatas: CHF File is not exists");
                // Clearing here means a failed open does not leave the previous file's records in
                // place.
                SetConnectedDeviceDatas(null);
                return false;
            }

            List<ConnectedDeviceData> deviceDatas;
            try
            {
                var list = File.ReadAllLines(chfFileInfo.FullName, Encoding).ToList();
                // Every line is decoded before any is parsed, so a single line that is not Base64
                // throws FormatException and fails the whole load.
                DecodeConnectedDeviceData(list);
                // Lines past the count are ignored; too few lines, or a line with under three
                // columns, throws and is caught below, e.g. the record AAAA-1 tab 0100-OLD makes
                // the load fail.
                int count = int.Parse(list[0]);
                deviceDatas = new List<ConnectedDeviceData>(count);
                for (int i = 1; i <= count; i++)
                {
                    var columns = list[i].Split('\t');
                    deviceDatas.Add(new ConnectedDeviceData(columns[0], columns[1], columns[2]));
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(string.Format("ConnectedDeviceManager.LoadConnectedDeviceDatas: Exception Occurred at Load.\r\n{0}", ex));
                SetConnectedDeviceDatas(null);
                return false;
            }

            // 接続オブジェクトがあれば、いま接続されているデバイスだけを残す
            if (connection != null)
            {
                var pcids = GetConnectedDeviceListFromTrunk(connection);
                if (pcids != null)
                {
                    // Matching ignores case, so a connected PCID BBBB-2 keeps the record bbbb-2.
                    deviceDatas = deviceDatas.Where(data => pcids.Any(pcid => String.Equals(data.Pcid, pcid, StringComparison.InvariantCultureIgnoreCase))).ToList();
                }
            }

            if (_temporary)
            {
                // A temporary instance passes no device records on, only the environment IDs,
                // which it sets under _syncObject.
                SetConnectedDeviceDatas(null);
                lock (_syncObject)
                {
                    this._temporaryEnvIds = deviceDatas.Select(GetEnvIdFromConnectedDeviceData).ToList();
                }
            }
            else
            {
                SetConnectedDeviceDatas(deviceDatas);
            }
            return true;
        }

        /// <summary>文字列列の各行をBase64に符号化する</summary>
        /// <param name="list">文字列列。各行が置き換えられる。</param>
        private static void EncodeConnectedDeviceData(List<string> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                // Base64 keeps tabs and any non-ASCII text from disturbing the one-record-per-line
                // layout.
                list[i] = Convert.ToBase64String(Encoding.GetBytes(list[i]));
            }
        }

        /// <summary>Base64に符号化された文字列列の各行を復号する</summary>
        /// <param name="list">文字列列。各行が置き換えられる。</param>
        /// <exception cref="FormatException">Base64でない行があった場合</exception>
        private static void DecodeConnectedDeviceData(List<string> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                list[i] = Encoding.GetString(Convert.FromBase64String(list[i]));
            }
        }

        /// <summary>文字列列をファイルに書き込む</summary>
        /// <param name="fileInfo">書き込み先のファイルの情報</param>
        /// <param name="list">書き込む文字列列</param>
        private static void WriteToFile(FileInfo fileInfo, List<string> list)
        {
            File.WriteAllLines(fileInfo.FullName, list, Encoding);
        }
    }
}
