/*
 * ソケットコマンドの送信部品。SendingQueue は IsSupported が true を返した最初の Sender に送信させる。
 */
namespace BrivaVo.Common
{
    public interface ISender
    {
        /// <summary>
        /// このコマンドを送信できるか
        /// </summary>
        bool IsSupported(string machineid, SocketCommand command);

        /// <summary>
        /// コマンドを送信し、応答はコールバックで通知する
        /// </summary>
        Task<SendResult> Send(string machineid, SocketCommand command);
    }
}
