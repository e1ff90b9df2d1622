/*
 * Sender がコマンドを送信した結果
 */
namespace BrivaVo.Common
{
    public enum SendResult
    {
        /// <summary>
        /// Only this value counts as success; HubInitializer.SetSendResult logs every other one.
        /// </summary>
        NO_ERROR,
        COMMAND_ERROR,
        OFFLINE,
        NO_RESPONSE,
    }
}
