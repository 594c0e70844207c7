// スタブ: ホストプログラムのトランクルームサービス(TrunkRoomService.ConnectAdapter)の代わり。
// 本物はTelraVoを読み込むホストプログラムの一部で、ここにはない。
// 渡された接続オブジェクトを、いま接続されているデバイスのPCIDの配列とみなしてそのまま返す。
namespace TrunkRoomService
{
    /// <summary>トランクルームサービスの接続アダプタ(スタブ)</summary>
    internal static class ConnectAdapter
    {
        /// <summary>接続済みデバイスの一覧を取得する</summary>
        /// <param name="connection">接続オブジェクト(PCIDの配列)</param>
        /// <returns>接続済みデバイスのPCIDの配列</returns>
        private static string[] GetConnectedDeviceList(object connection)
        {
            return connection as string[];
        }
    }
}
