/*
 * Sends a base64 payload to a printer over TCP in 32 KB chunks and reports progress and the final
 * outcome back as bulk socket commands. The command data gives the port, the payload and a process
 * id that is echoed in every report.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Utility;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using static BrivaVo.Common.Constants;

namespace BrivaVo.ConnectHub.Core.Communications {
    public class BulkDataSender : ISender {
        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<string, IPAddress?> GetIPAddress;
        // パケット最大サイズ
        private const int BUFFER_SIZE = 32768;

        public BulkDataSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress?> ipAddressGetFunction) {
            ProcessSocket = processSocketCommandFunction;
            GetIPAddress = ipAddressGetFunction;
        }

        public bool IsSupported(string machineid, SocketCommand command) {
            // Only commands whose protcol is exactly bulk are handled.
            if (!String.Equals(command.protcol, "bulk")) return false;
            return true;
        }
        public async Task<SendResult> Send(string machineid, SocketCommand command) {
            JObject? data = command.data as JObject;
            if (data != null) {
                // Missing fields default to port 0, an empty payload and an empty process id.
                var port = data["port"]?.ToObject<int>() ?? 0;
                byte[] sentData;
                var processid = data["id"]?.ToObject<string>() ?? string.Empty;

                TcpClient? tcp = null;
                NetworkStream? ns = null;
                var progress = 0;

                try {
                    sentData = Convert.FromBase64String(data["data"]?.ToObject<string>() ?? string.Empty);
                    tcp = new TcpClient();
                    var address = GetIPAddress(machineid);
                    // The connection waits at most 10 seconds; a refused or failed connection
                    // throws from EndConnect and is reported as OFFLINE.
                    var ar = tcp.BeginConnect(address, port, null, null);
                    var wait = ar.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10));
                    if (wait == false) {
                        throw new Exception("Failed to connect.");
                    }
                    tcp.EndConnect(ar);

                    // A 0 percent report goes out once connected, before any data.
                    ProgressProcessSocket(machineid, processid, progress);

                    ns = tcp.GetStream();
                    ns.ReadTimeout = 10000;
                    ns.WriteTimeout = 10000;

                    // Chunk count is (length - 1) / BUFFER_SIZE + 1; for 70000 bytes that is 2 + 1
                    // = 3 chunks of 32768, 32768 and 4464 bytes. An empty payload gives -1 / 32768
                    // = 0 in integer division, so one empty chunk is written.
                    for(int i = 0; i <= ((sentData.Length - 1) / BUFFER_SIZE); ++i) {
                        progress = 0;
                        byte[] sendBytes;
                        // A full chunk while another whole BUFFER_SIZE still fits, otherwise the
                        // remainder.
                        if (((i + 1) * BUFFER_SIZE) <= sentData.Length) {
                            sendBytes = new byte[BUFFER_SIZE];
                            System.Array.Copy(sentData, (i * BUFFER_SIZE), sendBytes, 0, BUFFER_SIZE);
                        }
                        else {
                            sendBytes = new byte[sentData.Length - (i * BUFFER_SIZE)];
                            System.Array.Copy(sentData, (i * BUFFER_SIZE), sendBytes, 0, sentData.Length - (i * BUFFER_SIZE));
                        }
                        await ns.WriteAsync(sendBytes, 0, sendBytes.Length);
                        await ns.FlushAsync();

                        // Progress after chunk i is 100 * i / chunkCount, so with 3 chunks the
                        // reports are 0, 33 and 66, and the 100 below follows the loop.
                        progress = ((100 * (i)) / (((sentData.Length - 1) / BUFFER_SIZE) + 1));
                        ProgressProcessSocket(machineid, processid, progress);
                    }
                    progress = 100;
                    ProgressProcessSocket(machineid, processid, progress);
                    // Success is reported only after every chunk has been written and flushed.
                    ResultProcessSocket(machineid, processid, true);

                    return SendResult.NO_ERROR;
                }
                catch (SocketException) {
                    // TCP接続失敗時
                    ResultProcessSocket(machineid, processid, false);
                    // Both failure paths report a false result for the process id and return
                    // OFFLINE.
                    return SendResult.OFFLINE;
                }
                catch (Exception) {
                    // それ以外の場合
                    ResultProcessSocket(machineid, processid, false);
                    return SendResult.OFFLINE;
                }
                finally {
                    if (tcp != null) {
                        tcp.Close();
                    }
                    if (ns != null) {
                        ns.Close();
                    }
                }
            }
            else {
                // Data that is not a JSON object gets a false result with an empty process id and
                // NO_RESPONSE.
                ResultProcessSocket(machineid, string.Empty, false);
                return SendResult.NO_RESPONSE;
            }
        }

        /// <summary>
        /// Progress report: type progress with the percentage as parameter, tagged with the process
        /// id.
        /// </summary>
        private void ProgressProcessSocket(string machineid, string processid, int progress) {
            SocketCommand command = new SocketCommand {
                protcol = "bulk",
                data = new JObject()
                {
                    { "type", "progress" },
                    { "parameter", progress },
                    { "processid", processid }
                },
            };
            ProcessSocket(machineid, command);
        }

        private void ResultProcessSocket(string machineid, string processid, bool result) {
            SocketCommand command = new SocketCommand {
                protcol = "bulk",
                data = new JObject()
                {
                    { "type", "result" },
                    { "parameter", result },
                    { "processid", processid }
                }
            };
            ProcessSocket(machineid, command);
        }
    }
}
