namespace TelraVo
{
    /// <summary>接続済みデバイスマネージャを開くモード</summary>
    public enum CDMOpenMode
    {
        /// <summary>CHFファイルを読み込む</summary>
        Load,
    }
}
