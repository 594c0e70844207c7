/*
 * Keeps the list of connected devices, each with a PCID, an environment ID and a device name, and
 * maps report files to an index in that list so each file can look up the environment ID it should
 * use. GetInstance() returns one shared instance, while GetInstance(true) builds a new one on
 * every call. The device list in _deviceDatas is replaced as a whole through
 * SetConnectedDeviceDatas, which also clears the file-to-index map. _temporaryEnvIds is a list of
 * bare IDs consulted when no device list is loaded. Open loads data through
 * LoadConnectedDeviceDatas. Delete removes the CHF file and the in-memory list, then rewrites the
 * file with only the entry set by RegistConnectedDevice, if there is one. Most access to shared
 * state takes _syncObject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace TelraVo
{
    /// <summary>接続済みデバイスを管理するクラス</summary>
    public partial class ConnectedDeviceManager : IConnectedDeviceManager
    {
        /// <summary>CHFファイルの名前</summary>
        private static string ChfFileName = "chf";

        /// <summary>CHFファイルの格納先</summary>
        private static string ChfFolder = "JALLELIX\\jp";

        /// <summary>
        /// PCID given to the single entry that RegistConnectedDevice creates and that Delete writes
        /// back to the CHF file.
        /// </summary>
        private static readonly string SpecialDevicePcid = "00000000-0000-0000-0000-000000000000";
        private static readonly string SpecialDeviceName = "(unknown)";

        /// <summary>Instance</summary>
        private static readonly ConnectedDeviceManager Instance = new ConnectedDeviceManager(false);

        /// <summary>文字エンコード</summary>
        /// <remarks>JSONのデファクトスタンダードに従いBOMを付けないUTF-8</remarks>
        private static readonly Encoding Encoding = new UTF8Encoding(false);

        /// <summary>一時的なインスタンスかどうか</summary>
        private readonly bool _temporary;

        /// <summary>同期用オブジェクト</summary>
        private readonly object _syncObject;

        /// <summary>接続済みデバイスデータ列</summary>
        private IList<ConnectedDeviceData> _deviceDatas;

        /// <summary>帳票ファイル名:接続済みデバイスデータの添え字情報</summary>
        private readonly Dictionary<string, int> _bookEnvIdMap;

        /// <summary>一時的な接続済みの環境ID文字列列</summary>
        private IList<string> _temporaryEnvIds;

        /// <summary>特殊な接続済みデバイスデータ</summary>
        private ConnectedDeviceData _specialDeviceData;

        /// <summary>コンストラクタ</summary>
        private ConnectedDeviceManager(bool temporary)
        {
            this._temporary = temporary;
            // A new instance starts with an empty file map and a null device list, which GetEnvIds
            // and GetEnvId treat as "no CHF file loaded".
            this._bookEnvIdMap = new Dictionary<string, int>();
            this._syncObject = new object();
        }

        /// <summary>接続済みデバイスマネージャのインスタンスを取得する</summary>
        /// <param name="temporary">一時的なデバイスのみを保持するインスタンスを取得するかどうか</param>
        /// <returns>接続済みデバイスマネージャのインスタンス</returns>
        public static ConnectedDeviceManager GetInstance(bool temporary)
        {
            // A temporary instance is never cached, so two calls with true give two independent
            // managers with separate locks and maps.
            if (temporary)
            {
                return new ConnectedDeviceManager(true);
            }
            else
            {
                return Instance;
            }
        }

        /// <summary>接続済みデバイスマネージャのインスタンスを取得する</summary>
        /// <returns>接続済みデバイスマネージャのインスタンス</returns>
        public static ConnectedDeviceManager GetInstance()
        {
            return Instance;
        }

        /// <summary>CHFファイルの情報を取得する</summary>
        /// <param name="createFolder">CHFファイルの格納先フォルダを作成するかどうか</param>
        /// <returns>CHFファイルの情報</returns>
        /// <exception cref="SystemFileException">CHFファイルの情報を取得できなかった場合</exception>
        private static FileInfo GetChfFileInfo(bool createFolder)
        {
            // The result is %APPDATA%\ChfFolder\ChfFileName. With createFolder false, nothing is
            // checked or created, and the returned FileInfo may point to a file that does not
            // exist.
            var appData = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // A missing %APPDATA% folder is an error only when the caller asked for the folder to
            // be created. It is reported as SystemFileException code 101.
            if (createFolder && !appData.Exists)
            {
                Logger.WriteLine("GetChfFileInfo: Error - %APPDATA% Foloder is not exists");
                throw new SystemFileException(101, "Failed(101): %APPDATA% Foloder is not exists.");
            }

            // %APPDATA% フォルダの下のEBIフォルダにCHFファイルを格納するのでディレクトリ情報を更新
            appData = new DirectoryInfo(Path.Combine(appData.FullName, ChfFolder));
            if (createFolder && !appData.Exists)
            {
                try
                {
                    appData.Create();
                    // Refresh reloads the cached directory state so that the attribute check below
                    // sees the folder just created.
                    appData.Refresh();
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(string.Format("GetChfFileInfo: Error - Exception Occurred at CreateDirectory\r\n{0}", ex));
                    // A creation failure is rethrown as SystemFileException code 102, with the
                    // original exception as inner.
                    throw new SystemFileException(102, "Failed(102): Create UIDF Folder.", ex);
                }

                try
                {
                    // Hiding the folder is done only right after it is created, and a failure
                    // there is only logged, so the FileInfo is still returned.
                    if ((appData.Attributes & FileAttributes.Hidden) == 0)
                    {
                        // This assignment replaces all attributes, leaving only Directory and
                        // Hidden.
                        appData.Attributes = FileAttributes.Directory | FileAttributes.Hidden;
                    }
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(string.Format("GetChfFileInfo: Error - Exception Occurred at DirectoryAttributeChange\r\n{0}", ex));
                }
            }
            return new FileInfo(Path.Combine(appData.FullName, ChfFileName));
        }

        /// <summary>CHFファイルの情報を取得する</summary>
        /// <returns>CHFファイルの情報</returns>
        /// <exception cref="SystemFileException">CHFファイルの情報を取得できなかった場合</exception>
        private static FileInfo GetChfFileInfo()
        {
            return GetChfFileInfo(false);
        }

        /// <summary>CHFファイルが存在すれば削除する</summary>
        private static void DeleteChfFile()
        {
            // A missing file is not an error, and any failure while deleting is logged and
            // swallowed, so callers cannot tell whether the file is gone.
            var chfFileInfo = GetChfFileInfo(false);
            if (chfFileInfo.Exists)
            {
                try
                {
                    // 読み取り専用属性がついていては削除できないので、属性をNormalに変更する。
                    chfFileInfo.Attributes = FileAttributes.Normal;
                    // The attribute reset just above has to come first, because Delete fails on a
                    // read-only file.
                    chfFileInfo.Delete();
                    Logger.WriteLine("ConnectedDeviceManager.DeleteChfFile: Success");
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(string.Format("ConnectedDeviceManager.DeleteChfFile: Exception Occurred at FileInfo.Delete\r\n{0}", ex));
                }
            }
        }

        /// <summary>接続済みデバイスデータ列を更新する</summary>
        /// <param name="deviceDatas">設定したい接続済みデバイスデータ列。NullはCHFファイルが存在しない状態を表す。</param>
        private void SetConnectedDeviceDatas(IList<ConnectedDeviceData> deviceDatas)
        {
            lock (_syncObject)
            {
                // The map has to be cleared together with the list, because its values are
                // positions in the old list and would point at the wrong devices in a new one.
                this._deviceDatas = deviceDatas;
                this._bookEnvIdMap.Clear();
            }
        }

        /// <summary>接続済みのデバイスについて環境ID文字列列を取得する</summary>
        /// <returns>接続済みのデバイスについての環境ID文字列列</returns>
        public IList<string> GetEnvIds()
        {
            // The source is chosen in priority order: the loaded device list, then the temporary
            // ID list, then a new empty list. Only the first case copies the IDs into a snapshot
            // array; the temporary list is returned as the same object.
            string[] envIds;
            lock (this._syncObject)
            {
                if (this._deviceDatas != null)
                {
                    envIds = this._deviceDatas.Select(GetEnvIdFromConnectedDeviceData).ToArray();
                }
                else if (this._temporaryEnvIds != null)
                {
                    return this._temporaryEnvIds;
                }
                else
                {
                    return new List<string>(0);
                }
            }
            return envIds;
        }

        /// <summary>接続済みのデバイスの情報を取得する</summary>
        /// <param name="connection">接続オブジェクト</param>
        /// <returns>接続済みデバイスの情報(PCIDの配列)</returns>
        private static string[] GetConnectedDeviceListFromTrunk(object connection)
        {
            // The adapter type is looked up by name in the entry assembly at run time, so this
            // returns null when the running executable does not contain it.
            var assembly = Assembly.GetEntryAssembly();
            var adapter = assembly.GetType("TrunkRoomService.ConnectAdapter", false);
            if (adapter == null)
            {
                Logger.WriteLine("ConnectedDeviceManager.GetConnectedDeviceListFromTrunk: TypeNotFound");
                return null;
            }

            var types = new Type[] { typeof(object) };
            // Only a non-public static method that takes exactly one object parameter matches.
            var getConnectedDeviceListMethod = adapter.GetMethod("GetConnectedDeviceList", BindingFlags.NonPublic | BindingFlags.Static, null, types, null);
            if (getConnectedDeviceListMethod == null)
            {
                Logger.WriteLine("ConnectedDeviceManager.GetConnectedDeviceListFromTrunk: MethodNotFound");
                return null;
            }

            try
            {
                var parameters = new object[] { connection };
                var result = getConnectedDeviceListMethod.Invoke(null, parameters);
                // An exception from the invoked method is logged and becomes null, and so does a
                // result that is not a string array.
                return result as string[];
            }
            catch (Exception ex)
            {
                Logger.WriteLine(string.Format("ConnectedDeviceManager.GetConnectedDeviceListFromTrunk: Exception Occurred at MethodInvoke.\r\n{0}", ex));
            }

            return null;
        }

        /// <summary>_bookEnvIdMapのキーを作る</summary>
        /// <param name="fileName">帳票ファイル名</param>
        /// <returns>キー文字列</returns>
        private static string CreateBookEnvIdMapKey(string fileName)
        {
            // For a null or empty file name there is no key, and callers treat that as "no
            // mapping".
            if (string.IsNullOrEmpty(fileName))
            {
                return null;
            }

            // 帳票ファイル名の大文字小文字のうちの大文字どうしの一致を前提とした文字列を取得できる。
            var result = Path.GetDirectoryName(fileName).GetHashCode().ToString("X") + Path.GetFileName(fileName);
            return string.IsNullOrEmpty(result) ? null : result.ToUpperInvariant();
        }

        /// <summary>帳票ファイルで参照すべき環境ID文字列を得る</summary>
        /// <param name="fileName">帳票ファイル名</param>
        /// <returns>環境ID文字列</returns>
        public string GetEnvId(string fileName)
        {
            // The result is null for an unusable file name, for a file with no stored index, or
            // for an index outside the current list.
            var mapKey = CreateBookEnvIdMapKey(fileName);
            if (string.IsNullOrEmpty(mapKey))
            {
                return null;
            }

            string result = null;
            lock (_syncObject)
            {
                // 帳票に対する環境IDの添え字が登録されているか
                int envIndex;
                if (_bookEnvIdMap.TryGetValue(mapKey, out envIndex))
                {
                    // When a device list is loaded, the index refers to it; otherwise the index
                    // refers to the temporary ID list.
                    IList<ConnectedDeviceData> deviceData = _deviceDatas;
                    if (deviceData != null)
                    {
                        if (0 <= envIndex && envIndex < deviceData.Count)
                        {
                            result = _deviceDatas[envIndex].EnvId;
                        }
                        // そうでない場合は接続が切れてしまっている場合 or 別のプロジェクトになっているので
                        // 新規にGetEnvIdが呼ばれる事を期待する
                    }
                    else
                    {
                        // This branch runs only when no device list is loaded. The same stored
                        // index is then read against the temporary ID list.
                        IList<string> envIdList = _temporaryEnvIds;
                        if ((null != envIdList) && (0 <= envIndex) && (envIndex < envIdList.Count))
                        {
                            result = _temporaryEnvIds[envIndex];
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>帳票ファイルで参照すべき環境ID文字列の添え字を設定する</summary>
        /// <param name="fileName">帳票ファイル名</param>
        /// <param name="envIdIndex">環境ID文字列の添え字</param>
        public void SetEnvId(string fileName, int envIdIndex)
        {
            // The index is not checked against any list here; GetEnvId checks the range when it
            // reads the mapping.
            var mapKey = CreateBookEnvIdMapKey(fileName);
            if (string.IsNullOrEmpty(mapKey))
            {
                return;
            }
            lock (_syncObject)
            {
                // A negative index works as "forget this file". For example, SetEnvId(name, -1)
                // makes a later GetEnvId(name) return null.
                if (envIdIndex < 0)
                {
                    _bookEnvIdMap.Remove(mapKey);
                }
                else
                {
                    _bookEnvIdMap[mapKey] = envIdIndex;
                }
            }
        }

        /// <summary>一度だけ通常のデバイス発見処理をSkipさせてデフォルトデバイス相当の情報を登録する</summary>
        public void RegistConnectedDevice(string envid)
        {
            // An empty or null ID clears the special entry. This field is set without taking
            // _syncObject.
            if (string.IsNullOrEmpty(envid))
            {
                _specialDeviceData = null;
            }
            else
            {
                // The entry always uses the fixed PCID and placeholder name, with only the
                // environment ID taken from the caller.
                _specialDeviceData = new ConnectedDeviceData(SpecialDevicePcid, envid, SpecialDeviceName);
            }
        }

        /// <summary>開く</summary>
        /// <param name="mode">開くモード</param>
        /// <param name="connection">接続オブジェクト。null指定可。</param>
        /// <returns>CHFファイルが読み込めたかどうか</returns>
        public virtual bool Open(CDMOpenMode mode, object connection)
        {
            Logger.WriteLine(string.Format("IConnectedDeviceManager.Open(mode:{0})", mode));
            // The return value comes entirely from LoadConnectedDeviceDatas, after the mode has
            // been logged.
            return this.LoadConnectedDeviceDatas(mode, connection);
        }

        /// <summary>開く</summary>
        /// <param name="mode">開くモード</param>
        /// <returns>CHFファイルが読み込めたかどうか</returns>
        public virtual bool Open(CDMOpenMode mode)
        {
            // The default connection is null.
            return this.Open(mode, null);
        }

        /// <summary>開く</summary>
        /// <returns>CHFファイルが読み込めたかどうか</returns>
        public virtual bool Open()
        {
            // The default mode is CDMOpenMode.Load.
            return this.Open(CDMOpenMode.Load);
        }

        /// <summary>接続済みデバイスの一覧を削除する</summary>
        public virtual void Delete()
        {
            // The order matters. The file is deleted and the memory cleared first, and only then
            // is the special entry written back. In-memory data stays null even when that file is
            // rewritten.
            Logger.WriteLine("IConnectedDeviceManager.Delete - DeleteCHF");
            // CHFファイルを削除する
            DeleteChfFile();
            // メモリ内の接続中デバイスデータ列をリセット
            SetConnectedDeviceDatas(null);

            // 特別なデバイスデータがあれば書き換える
            if (_specialDeviceData != null)
            {
                var list = new List<string>();

                try
                {
                    // The file content is a count line, "1", followed by one tab-separated record:
                    // PCID, environment ID and device name.
                    list.Add(1.ToString());
                    list.Add(string.Format("{0}\t{1}\t{2}", _specialDeviceData.Pcid, _specialDeviceData.EnvId, _specialDeviceData.DeviceName));
                    // The list goes through EncodeConnectedDeviceData before WriteToFile writes
                    // that same list. If encoding throws, nothing is written and the method
                    // returns.
                    EncodeConnectedDeviceData(list);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(string.Format("ConnectedDeviceManager.Delete: Exception Occurred at Encode.\r\n{0}", ex));
                    return;
                }

                // This call sits outside any try, so SystemFileException 101 or 102 from creating
                // the folder propagates to the caller of Delete.
                var chfFileInfo = GetChfFileInfo(true);
                try
                {
                    // A write failure is only logged.
                    WriteToFile(chfFileInfo, list);
                }
                catch (Exception ex)
                {
                    Logger.WriteLine(string.Format("ConnectedDeviceManager.Delete: Exception Occurred at Save.\r\n{0}", ex));
                }
            }
        }

        /// <summary>PCIDに対応する環境ID文字列を取得します。</summary>
        /// <param name="pcid">PCID文字列</param>
        /// <returns>PCIDに対応する環境ID文字列</returns>
        public virtual string GetEnvIdFromPcId(string pcid)
        {
            // PCIDs match ignoring case. The environment ID of the first match in list order is
            // returned. The result is null for an empty PCID, for a missing or empty list, or when
            // nothing matches.
            string result = null;
            if (!string.IsNullOrEmpty(pcid))
            {
                lock (_syncObject)
                {
                    if ((null != _deviceDatas) && (0 < _deviceDatas.Count))
                    {
                        var matchedDatas = new List<ConnectedDeviceData>();

                        // PCIDの一致する要素を探す
                        foreach (ConnectedDeviceData data in _deviceDatas)
                        {
                            if (String.Equals(data.Pcid, pcid, StringComparison.InvariantCultureIgnoreCase))
                            {
                                matchedDatas.Add(data);
                            }
                        }

                        result = matchedDatas.Select(GetEnvIdFromConnectedDeviceData).FirstOrDefault();
                    }
                }
            }
            return result;
        }

        /// <summary>接続済み機器のうち最新バージョンの環境IDを取得する</summary>
        /// <param name="deviceName">機種名。エミュレータが付けた連番は取り除かれる。</param>
        /// <returns>接続済みGTX機器の最新バージョンの環境ID。該当する機器がなければnull。</returns>
        public virtual string GetLatestEnvId(out string deviceName)
        {
            // Both the result and deviceName stay null on every early return. deviceName is set
            // only when an ID is returned.
            string resultEnvid = null;
            deviceName = null;

            lock (_syncObject)
            {
                IList<ConnectedDeviceData> deviceDatas = _deviceDatas;

                if (deviceDatas == null || deviceDatas.Count <= 0)
                {
                    // 環境ＩＤ化以降（※１）のGTX接続機器が接続されていなければ、nullを返す。
                    // （※１）通信プロトコルバージョン２．０以降、つまり環境ＩＤ化以降にあたる
                    return resultEnvid;
                }

                // This finds the entry with the greatest version prefix by ordinal string
                // comparison, and on a tie the earlier entry stays. For example, "0210-A",
                // "0300-B" and "0300-C" give versions "0210", "0300" and "0300", so index 1 is
                // picked.
                int latestIndex = 0;
                var latestVersion = Platform.GetEnvIdVersion(deviceDatas[0].EnvId);
                for (int i = 1; i < deviceDatas.Count; i++)
                {
                    var envidVersion = Platform.GetEnvIdVersion(deviceDatas[i].EnvId);
                    if (string.CompareOrdinal(latestVersion, envidVersion) < 0)
                    {
                        latestIndex = i;
                        latestVersion = envidVersion;
                    }
                }

                // Even the newest device is rejected when its prefix sorts below
                // Platform.EnvIdVersion. For example, a best prefix of "0100" gives null.
                if (string.CompareOrdinal(latestVersion, Platform.EnvIdVersion) < 0)
                {
                    // 環境ＩＤ化以降（※１）のGTX接続機器が接続されていなければ、nullを返す。
                    // （※１）通信プロトコルバージョン２．０以降、つまり環境ＩＤ化以降にあたる
                    return resultEnvid;
                }

                resultEnvid = deviceDatas[latestIndex].EnvId;

                deviceName = deviceDatas[latestIndex].DeviceName;
                if (deviceName != null)
                {	// エミュレータが発見した機械の機種名は"機種名 (n)"という形式
                    // The pattern removes only a trailing space, parentheses and a positive number
                    // without a leading zero. "Model (2)" becomes "Model", while "Model (0)" and
                    // "Model(2)" stay unchanged.
                    deviceName = Regex.Replace(deviceName, " \\([1-9][0-9]*\\)$", "", RegexOptions.Singleline);
                }
            }

            return resultEnvid;
        }

        /// <summary>
        /// 接続済みデバイスデータから環境ＩＤを取得する
        /// </summary>
        /// <param name="data">接続済みデバイスデータ</param>
        /// <returns>環境ＩＤ</returns>
        private string GetEnvIdFromConnectedDeviceData(ConnectedDeviceData data)
        {
            // These small accessors serve as projections for the LINQ Select calls on device
            // lists.
            return data.EnvId;
        }

        /// <summary>
        /// 接続済みデバイスデータから環境ＩＤのバージョン文字列を返す
        /// </summary>
        /// <param name="data">接続済みデバイスデータ</param>
        /// <returns>環境ＩＤバージョン文字列</returns>
        private string GetEnvIdVersionFromConnectedDeviceData(ConnectedDeviceData data)
        {
            // This delegates to Platform.GetEnvIdVersion, which takes the part of the environment
            // ID before its first dash.
            return Platform.GetEnvIdVersion(data.EnvId);
        }

        /// <summary>
        /// 接続済みデバイスデータからPCIDを取得する
        /// </summary>
        /// <param name="data">接続済みデバイスデータ</param>
        /// <returns>PCID</returns>
        private string GetPcidFromConnectedDeviceData(ConnectedDeviceData data)
        {
            return data.Pcid;
        }

        /// <summary>接続済みデバイスデータ</summary>
        private class ConnectedDeviceData
        {
            /// <summary>コンストラクタ</summary>
            /// <param name="pcid">PC識別ＩＤ</param>
            /// <param name="envid">環境ＩＤ</param>
            /// <param name="deviceName">機種名</param>
            public ConnectedDeviceData(string pcid, string envid, string deviceName)
            {
                // PCID and environment ID are rejected when null, so PCID matching and version
                // parsing never meet a null. The device name may be null.
                if (pcid == null)
                {
                    throw new ArgumentNullException("pcid");
                }
                else if (envid == null)
                {
                    throw new ArgumentNullException("envid");
                }

                this.Pcid = pcid;
                this.EnvId = envid;
                this.DeviceName = deviceName;
            }

            /// <summary>PC識別ＩＤ</summary>
            public string Pcid { get; set; }

            /// <summary>環境ＩＤ</summary>
            public string EnvId { get; set; }

            /// <summary>機種名</summary>
            public string DeviceName { get; set; }
        }
    }
}
