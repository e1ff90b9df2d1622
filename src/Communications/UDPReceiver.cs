/*
 * Receives the datagrams that printers send to the hub (status changes and the like). It binds its
 * UDP port when constructed and receives in the background; each datagram's sender address is
 * mapped to a machine id through the injected lookup and handed on as a "udp" SocketCommand with
 * its arrival time. A datagram from an address that maps to no machine is dropped.
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Utility;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub.Core.Communications {
    public class UDPReceiver {
        /// <summary>
        /// プリンターがステータスを送ってくるポート
        /// </summary>
        public const int RECEIVE_PORT = 9500;

        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<IPAddress, string> GetMachineid;
        private readonly UdpClient? udpClient;

        public UDPReceiver(Action<string, SocketCommand> processSocketCommandFunction, Func<IPAddress, string> machineidGetFunction) {
            ProcessSocket = processSocketCommandFunction;
            GetMachineid = machineidGetFunction;
            try {
                udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, RECEIVE_PORT));
            }
            catch (SocketException e) {
                Log.logger.Error($"Failed to open UDP port {RECEIVE_PORT}. ({e.SocketErrorCode})");
                return;
            }
            Task.Run(() => ReceiveThread(udpClient));
        }

        private async Task ReceiveThread(UdpClient client) {
            while (true) {
                UdpReceiveResult received;
                try {
                    received = await client.ReceiveAsync();
                }
                catch (ObjectDisposedException) {
                    return;
                }
                catch (SocketException) {
                    // ICMP エラーなどで受信が中断されても受信を続ける
                    continue;
                }

                // 登録されていない送信元のデータは捨てる
                var machineid = GetMachineid(received.RemoteEndPoint.Address.MapToIPv4());
                if (string.IsNullOrEmpty(machineid)) {
                    continue;
                }
                ProcessSocket(machineid, new SocketCommand {
                    protcol = "udp",
                    arrivalTime = DateTimeOffset.Now,
                    data = received.Buffer
                });
            }
        }
    }
}
