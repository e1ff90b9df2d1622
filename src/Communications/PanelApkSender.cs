/*
 * Sends a printer's panel APK, which a downloaded DLL holds as an embedded resource, to the printer.
 * The command data names the DLL, the resource, the TCP port and a process id. The DLL is reached
 * through the DLLManager getter, and the APK goes out through BulkDataSender, so it travels in the
 * same 32 KB chunks with the same "bulk" progress and result reports tagged with the process id.
 * A DLL or resource that cannot be found gets a false result report and NO_RESPONSE.
 */
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Dlls;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace BrivaVo.ConnectHub.Core.Communications {
    public class PanelApkSender : ISender {
        private readonly Action<string, SocketCommand> ProcessSocket;
        private readonly Func<DLLManager> GetDLLManager;
        private readonly BulkDataSender bulkDataSender;

        public PanelApkSender(Action<string, SocketCommand> processSocketCommandFunction, Func<string, IPAddress?> ipAddressGetFunction, Func<DLLManager> dllManagerGetFunction) {
            ProcessSocket = processSocketCommandFunction;
            GetDLLManager = dllManagerGetFunction;
            bulkDataSender = new BulkDataSender(processSocketCommandFunction, ipAddressGetFunction);
        }

        public bool IsSupported(string machineid, SocketCommand command) {
            return String.Equals(command.protcol, "panelapk");
        }

        public async Task<SendResult> Send(string machineid, SocketCommand command) {
            JObject? data = command.data as JObject;
            var processid = data?["id"]?.ToObject<string>() ?? string.Empty;
            var dllName = data?["dll"]?.ToObject<string>() ?? string.Empty;
            var apkName = data?["apk"]?.ToObject<string>() ?? string.Empty;

            // DLLに埋め込まれたAPKを読み込む
            byte[]? apk = null;
            try {
                using var stream = GetDLLManager().GetDllAssembly(dllName)?.GetManifestResourceStream(apkName);
                if (stream != null) {
                    using var memoryStream = new MemoryStream();
                    await stream.CopyToAsync(memoryStream);
                    apk = memoryStream.ToArray();
                }
            }
            catch (Exception) {
                apk = null;
            }

            if (data == null || apk == null) {
                ProcessSocket(machineid, new SocketCommand {
                    protcol = "bulk",
                    data = new JObject()
                    {
                        { "type", "result" },
                        { "parameter", false },
                        { "processid", processid }
                    }
                });
                return SendResult.NO_RESPONSE;
            }

            // 送信は分割と進捗通知を含めて BulkDataSender に任せる
            return await bulkDataSender.Send(machineid, new SocketCommand {
                protcol = "bulk",
                data = new JObject()
                {
                    { "port", data["port"] },
                    { "data", Convert.ToBase64String(apk) },
                    { "id", processid }
                }
            });
        }
    }
}
