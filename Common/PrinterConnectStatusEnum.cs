/*
 * プリンターとの通信状態
 */
namespace BrivaVo.Common
{
    public enum PrinterConnectStatusEnum
    {
        /// <summary>
        /// 接続中（まだ応答がない）
        /// </summary>
        Connecting,
        /// <summary>
        /// プリンターが応答している
        /// </summary>
        Connected,
        /// <summary>
        /// 応答がない、または切断
        /// </summary>
        Error,
    }
}
