namespace TelraVo
{
    /// <summary>接続済みデバイスを管理するインターフェース</summary>
    public interface IConnectedDeviceManager
    {
        /// <summary>開く</summary>
        /// <param name="mode">開くモード</param>
        /// <param name="connection">接続オブジェクト。null指定可。</param>
        /// <returns>CHFファイルが読み込めたかどうか</returns>
        bool Open(CDMOpenMode mode, object connection);

        /// <summary>開く</summary>
        /// <param name="mode">開くモード</param>
        /// <returns>CHFファイルが読み込めたかどうか</returns>
        bool Open(CDMOpenMode mode);

        /// <summary>開く</summary>
        /// <returns>CHFファイルが読み込めたかどうか</returns>
        bool Open();

        /// <summary>接続済みデバイスの一覧を削除する</summary>
        void Delete();

        /// <summary>PCIDに対応する環境ID文字列を取得します。</summary>
        /// <param name="pcid">PCID文字列</param>
        /// <returns>PCIDに対応する環境ID文字列</returns>
        string GetEnvIdFromPcId(string pcid);

        /// <summary>接続済み機器のうち最新バージョンの環境IDを取得する</summary>
        /// <param name="deviceName">機種名。エミュレータが付けた連番は取り除かれる。</param>
        /// <returns>接続済みGTX機器の最新バージョンの環境ID。該当する機器がなければnull。</returns>
        string GetLatestEnvId(out string deviceName);
    }
}
