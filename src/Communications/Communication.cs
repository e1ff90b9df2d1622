/*
 * Wires the communication parts to the host initializer: it builds the UDP receiver and the
 * per-printer sending queue and hands each the methods of this class as callbacks. Every callback
 * only forwards to the matching initializer method, so lookups between machine id, IP address and
 * symbolic name, result logging and access to the DLLManager all come from the initializer.
 */
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Dlls;
using BrivaVo.ConnectHub.Core.Utility;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Timers;
using static BrivaVo.Common.Constants;

namespace BrivaVo.ConnectHub.Core.Communications {
    public class Communication {
        private UDPReceiver UdpReceiver;
        public SendingQueue SendingQueue;
        private readonly ICommunicationInitializer _initializer;

        public Communication(ICommunicationInitializer initializer) {
            _initializer = initializer;

            // The receiver is given the command processor and the IP-to-machine-id lookup.
            UdpReceiver = new UDPReceiver(ProcessSocketCommand, TranslateIPAddressToMachineid);
            // The queue's senders reach printers through these callbacks: machine id to IP address
            // for network senders, machine id to symbolic name for USB senders, and the DLLManager
            // getter for the panel APK sender.
            SendingQueue = new SendingQueue(ProcessSocketCommand, TranslateMachineidToIPAddress, TranslateMachineidToSymbol, SetSendResult, GetDLLManager);
        }

        /// <summary>
        /// クラウドへ送信するソケットコマンドを処理する
        /// </summary>
        /// <param name="machineid">対象のMachine ID</param>
        /// <param name="command">フォーマットを調整するコマンド</param>
        public void ProcessSocketCommand(string machineid, SocketCommand command) {
            // Commands produced by senders, such as bulk progress and result reports, pass through
            // here to the initializer.
            _initializer.ProcessSocketCommand(machineid, command);
            return;
        }

        /// <summary>
        /// ソケットコマンド送信関数内のIPアドレス→ Machine ID 変換処理
        /// </summary>
        /// <param name="address">変換対象のIPアドレス</param>
        /// <returns>変換後のMachine ID</returns>
        public string TranslateIPAddressToMachineid(IPAddress address) {
            return _initializer.TranslateIPAddressToMachineid(address);
        }

        /// <summary>
        /// ソケットコマンド送信関数内のMachine ID → IPアドレス 変換処理
        /// </summary>
        /// <param name="machineid">変換対象のMachine ID</param>
        /// <returns>変換後のIPアドレス</returns>
        public IPAddress? TranslateMachineidToIPAddress(string machineid) {
            return _initializer.TranslateMachineidToIPAddress(machineid);
        }

        /// <summary>
        /// Machine ID → Symbolic Name への変換処理
        /// </summary>
        /// <param name="machineid">在席状況通信管理リスト内のmachineid</param>
        /// <returns>該当するSymbolic Nameが取得できた場合：Symbolic Name ／ 取得できなかった場合：Null</returns>
        public string? TranslateMachineidToSymbol(string machineid) {
            return _initializer.TranslateMachineidToSymbol(machineid);
        }

        /// <summary>
        /// ソケットコマンド送信処理した際の結果をロギングする処理
        /// </summary>
        /// <param name="machineid">MachineID</param>
        /// <param name="result">送信処理結果</param>
        public void SetSendResult(string machineid, SendResult result) {
            _initializer.SetSendResult(machineid, result);
        }

        /// <summary>
        /// DLLManagerのインスタンスを取得する関数
        /// </summary>
        /// <returns>DLLManagerのインスタンス</returns>
        public DLLManager GetDLLManager() {
            return _initializer.GetDllManagerInstance();
        }
    }
}
