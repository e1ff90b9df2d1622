/*
 * Communication が受信・送信の部品に渡す処理をホストから受け取る
 */
using System.Net;
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Dlls;

namespace BrivaVo.ConnectHub.Core.Interface.Model
{
    public interface ICommunicationInitializer
    {
        /// <summary>
        /// 受信したソケットコマンドを該当プリンターに渡す
        /// </summary>
        void ProcessSocketCommand(string machineid, SocketCommand command);

        /// <summary>
        /// IPアドレス → Machine ID（不明なら空文字）
        /// </summary>
        string TranslateIPAddressToMachineid(IPAddress address);

        /// <summary>
        /// Machine ID → IPアドレス（アドレスがなければ 0.0.0.0）
        /// </summary>
        IPAddress? TranslateMachineidToIPAddress(string machineid);

        /// <summary>
        /// Machine ID → USB のシンボリック名（なければ null）
        /// </summary>
        string? TranslateMachineidToSymbol(string machineid);

        /// <summary>
        /// 送信結果の記録
        /// </summary>
        void SetSendResult(string machineid, SendResult result);

        DLLManager GetDllManagerInstance();
    }
}
