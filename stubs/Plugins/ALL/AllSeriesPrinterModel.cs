/*
 * Stand-in for the maker's ALL.dll plug-in (replaces the downloaded printer model that serves every
 * series). It turns the hub's requests into socket commands for the Core's senders (snmp, endiancheck,
 * uicommand, remotecommand, bulk, usb_deviceid) and answers each callback from the printer's reply.
 * It keeps what the printer reports in PrinterParameter (nested values as JObject), sets
 * ConnectionStatus from whether the printer answers, tells the cloud of UI state changes and printer
 * events through its notification function, and reaches the cloud through its d2c function for
 * diagnostician events and firmware files. The printer protocol is the printer stand-in's
 * (stubs/Printer): UI commands are [kind][JSON], data replies [kind | 0x80][JSON], and a command the
 * printer refuses (NACK) comes back from UICommandSender as [kind | 0x20]...[FF FF].
 */
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static BrivaVo.Common.RequestJsonModel;

namespace BrivaVo.All
{
    public sealed class AllSeriesPrinterModel : PrinterModel
    {
        // UI コマンドの種類
        private const byte OPERATION = 0x01, SETTING = 0x02, STATUS = 0x03, SVMODE_PROTECT = 0x04, FIRMWARE = 0x05, SYNC = 0x06;
        private const byte DATA_FLAG = 0x80, ERROR_FLAG = 0x20;
        // UICommandSender の長さは 1 バイトで、送信元アドレスの 4 バイトを含む
        private const int MAX_UI_COMMAND = 255 - 4;
        private const int BULK_PORT = 9510;
        private const int UPDATE_ESTIMATE_SECONDS = 60;
        private static readonly TimeSpan REPLY_TIMEOUT = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan REMOTE_TIMEOUT = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan UPDATE_TIMEOUT = TimeSpan.FromSeconds(180);

        private static readonly Regex MachineIdPattern = new(@"^[A-Za-z0-9]+-[A-Za-z0-9]+_[A-Za-z0-9]{3}[0-9]{4}$");
        private static readonly Regex ModelPattern = new(@"^[A-Za-z0-9]+-[A-Za-z0-9]+$");

        // SNMP で読む値（ENTITY-MIB）
        private static readonly (string Key, string Oid)[] SnmpValues =
        {
            ("Model", "1.3.6.1.2.1.47.1.1.1.1.13.1"),
            ("Serial", "1.3.6.1.2.1.47.1.1.1.1.11.1"),
            ("VER", "1.3.6.1.2.1.47.1.1.1.1.9.1"),
        };

        /// <summary>
        /// 送信と応答の組は 1 度に 1 つ（SendingQueue は 1 台のコマンドを順に送る）
        /// </summary>
        private readonly SemaphoreSlim _exchange = new(1, 1);
        private readonly Channel<SocketCommand> _replies = Channel.CreateUnbounded<SocketCommand>();
        private readonly List<(Func<JObject, bool> Match, TaskCompletionSource<JObject> Done)> _reportWaiters = new();
        private long? _uiSequence;
        private int _updating;

        public AllSeriesPrinterModel(string machineid, Func<SocketCommand, bool> enqueue, ILocalResourceAccessor accessor, Func<JObject, Task<bool>> notification, Func<JObject, Task<JObject>> d2c)
            : base(machineid, enqueue, accessor, notification, d2c)
        {
        }

        /// <summary>
        /// シリーズ名（機種名の '-' の前）
        /// </summary>
        public override string PrinterType => MachineID.Split('-')[0];

        public override IEnumerable<string> DownloadDllList => new[] { "PrinterModule.dll" };

        public override bool IsValidModel(string model, string version)
        {
            return ModelPattern.IsMatch(model ?? string.Empty) && System.Version.TryParse(version, out _);
        }

        public override bool IsCorrectMachineID()
        {
            return MachineIdPattern.IsMatch(MachineID);
        }

        public override bool Request(JObject request, Action<bool, JObject>? callback = null)
        {
            var key = JsonParser.ToObject<REQUEST_KEYS?>(request["Key"]);
            var value = request["Value"] as JObject;
            var argument = value?["argument"] as JObject;
            Func<Task<(bool, JObject)>>? job = (key, JsonParser.ToObject<string>(value?["type"])) switch
            {
                (REQUEST_KEYS.Common, "Initialize") => InitializeAsync,
                (REQUEST_KEYS.Common, "Sync") => SyncAsync,
                (REQUEST_KEYS.UiCommand, "UI_COMMAND") => UiCommandRequest(argument),
                (REQUEST_KEYS.UiCommand, "REMOTE_COMMAND") => RemoteCommandRequest(argument),
                (REQUEST_KEYS.UiCommand, "UPDATE") => UpdateRequest(value!),
                (REQUEST_KEYS.AppCommand, "SVMODE_PROTECT") => ServiceModeRequest(argument),
                (REQUEST_KEYS.D2CDiagnostician, "D2CDiagnosticianRequest") => DiagnosticianRequest(argument),
                _ => null,
            };
            if (job == null)
            {
                return false;
            }
            _ = Task.Run(async () =>
            {
                (bool Result, JObject Details) answer;
                try
                {
                    answer = await job();
                }
                catch (Exception)
                {
                    answer = (false, Reason(-255));
                }
                callback?.Invoke(answer.Result, answer.Details);
            });
            return true;
        }

        public override void ProcessSocketCommand(SocketCommand command)
        {
            if (command.protcol != "udp")
            {
                _replies.Writer.TryWrite(command);
                return;
            }
            // プリンターからの報告
            if (command.data is not byte[] bytes || Parse(bytes) is not JObject report)
            {
                return;
            }
            Answered(true);
            ApplyReport(report);
            lock (_reportWaiters)
            {
                foreach (var waiter in _reportWaiters.Where(x => x.Match(report)).ToList())
                {
                    waiter.Done.TrySetResult(report);
                    _reportWaiters.Remove(waiter);
                }
            }
        }

        #region requests
        private async Task<(bool, JObject)> InitializeAsync()
        {
            if (GetPort() is string)
            {
                return await UsbDeviceIdAsync();
            }
            if (!HasAddress)
            {
                Answered(false);
                return (false, Reason(-4));
            }
            foreach (var (name, oid) in SnmpValues)
            {
                var reply = await ExchangeAsync(new SocketCommand { protcol = "snmp", data = new JObject { ["mib"] = oid } }, REPLY_TIMEOUT);
                if (reply?.data is not string text || text.Length == 0)
                {
                    Answered(false);
                    return (false, Reason(-4));
                }
                PrinterParameter.SetParameter(name, text);
            }
            // 同じアドレスで別の機械が答えたら、このプリンターはいない
            if ($"{PrinterParameter.GetParameter("Model")}_{PrinterParameter.GetParameter("Serial")}" != MachineID)
            {
                Answered(false);
                return (false, Reason(-4));
            }
            if ((await ExchangeAsync(new SocketCommand { protcol = "endiancheck" }, REPLY_TIMEOUT))?.data is string endian)
            {
                PrinterParameter.SetParameter("Endian", endian);
            }
            return await UiExchangeAsync(null) == true ? (true, new JObject()) : (false, Reason(-4));
        }

        /// <summary>
        /// プリンターに状態を UDP で送らせ、届いたら終わる
        /// </summary>
        private async Task<(bool, JObject)> SyncAsync()
        {
            if (GetPort() is string)
            {
                return await UsbDeviceIdAsync();
            }
            var report = await WaitReportAsync(_ => true, REPLY_TIMEOUT, () => Task.FromResult(HasAddress && Enqueue(UiCommand(new[] { SYNC }))));
            if (report == null)
            {
                Answered(false);
                return (false, Reason(-4));
            }
            return (true, new JObject());
        }

        /// <summary>
        /// 操作（PostOperation）または {key, value} の設定（PatchSettings）。理由はそれぞれの結果の値
        /// </summary>
        private Func<Task<(bool, JObject)>>? UiCommandRequest(JObject? argument)
        {
            if (argument == null || !HasAddress)
            {
                return null;
            }
            var setting = argument["key"]?.Type == JTokenType.String && argument.ContainsKey("value");
            var command = UiBytes(setting ? SETTING : OPERATION, setting ? new JObject { ["key"] = argument["key"], ["value"] = argument["value"] } : argument);
            if (command.Length > MAX_UI_COMMAND)
            {
                return null;
            }
            var (refused, noPrinter) = setting ? (-2, -3) : (-3, -4);
            return async () => await UiExchangeAsync(command) switch
            {
                true => (true, new JObject()),
                false => (false, Reason(refused)),
                null => (false, Reason(noPrinter)),
            };
        }

        private Func<Task<(bool, JObject)>>? RemoteCommandRequest(JObject? argument)
        {
            if (argument?["key"]?.Type != JTokenType.String || !HasAddress)
            {
                return null;
            }
            var data = new JObject { ["command"] = argument["key"], ["argument"] = argument["value"] };
            return async () =>
            {
                var reply = await ExchangeAsync(new SocketCommand { protcol = "remotecommand", data = data }, REMOTE_TIMEOUT);
                if (reply?.data is not JObject answer)
                {
                    Answered(false);
                    return (false, Reason(-3));
                }
                Answered(true);
                return JsonParser.ToObject<bool?>(answer["result"]) == true
                    ? (true, answer["values"] as JObject ?? new JObject())
                    : (false, Reason(JsonParser.ToObject<int?>(answer["reason"]) ?? -4));
            };
        }

        private Func<Task<(bool, JObject)>>? ServiceModeRequest(JObject? argument)
        {
            if (JsonParser.ToObject<int?>(argument?["term"]) is not int term || JsonParser.ToObject<bool?>(argument?["enable"]) is not bool enable || !HasAddress)
            {
                return null;
            }
            var command = UiBytes(SVMODE_PROTECT, new JObject { ["term"] = term, ["enable"] = enable });
            return async () => await UiExchangeAsync(command) switch
            {
                true => (true, new JObject { ["term"] = term, ["enable"] = enable }),
                false => (false, Reason(-1)),
                null => (false, Reason(-2)),
            };
        }

        /// <summary>
        /// SendEvent: 値をそのままクラウドの diagnostician/events に送る
        /// </summary>
        private Func<Task<(bool, JObject)>>? DiagnosticianRequest(JObject? argument)
        {
            if (JsonParser.ToObject<int?>(argument?["key"]) != (int)D2C_DIAGNOSTICIAN_REQUEST_KEYS.SendEvent || argument!["value"] is not JObject value)
            {
                return null;
            }
            return async () =>
            {
                var param = (JObject)value.DeepClone();
                param["machineid"] ??= MachineID;
                var answer = await D2CInvoke(new JObject { ["endpoint"] = "diagnostician/events", ["method"] = "Post", ["param"] = param });
                return CloudAnswered(answer)
                    ? (true, new JObject())
                    : (false, new JObject { ["reason"] = -1, ["detail"] = answer?["reason"] ?? answer?["statuscode"] });
            };
        }

        /// <summary>
        /// ファームウェア更新。理由は StartUpdateFirmware の値（1 成功、2 不要、3 状態不正、4 取得失敗、5 送信失敗、6 時間切れ、253 プリンターなし）
        /// </summary>
        private Func<Task<(bool, JObject)>>? UpdateRequest(JObject value)
        {
            var filename = JsonParser.ToObject<string>(value["filename"]);
            var version = JsonParser.ToObject<string>(value["version"]);
            var signature = JsonParser.ToObject<string>(value["signature"]) ?? string.Empty;
            if (string.IsNullOrEmpty(filename) || string.IsNullOrEmpty(version) || !HasAddress || Interlocked.CompareExchange(ref _updating, 1, 0) != 0)
            {
                return null;
            }
            return async () =>
            {
                using var countdown = new CancellationTokenSource();
                try
                {
                    FirmwareUpdateRemainSeconds = UPDATE_ESTIMATE_SECONDS;
                    _ = CountDownAsync(countdown.Token);
                    return await UpdateAsync(filename, version, signature);
                }
                finally
                {
                    countdown.Cancel();
                    FirmwareUpdateRemainSeconds = -1;
                    _updating = 0;
                }
            };
        }

        private async Task<(bool, JObject)> UpdateAsync(string filename, string version, string signature)
        {
            if (PrinterParameter.GetParameter("VER")?.ToString() == version)
            {
                return (false, Reason(2));
            }
            // ファームウェアはクラウドから取る: content は {"data": base64}
            var answer = await D2CInvoke(new JObject { ["endpoint"] = "firmwares/file", ["method"] = "Get", ["param"] = new JObject { ["filename"] = filename } });
            byte[] firmware = Array.Empty<byte>();
            try
            {
                var content = JsonParser.FromObject<JObject>(JsonParser.ToObject<string>(answer?["content"]));
                firmware = CloudAnswered(answer) ? Convert.FromBase64String(JsonParser.ToObject<string>(content?["data"]) ?? string.Empty) : firmware;
            }
            catch (FormatException)
            {
            }
            if (firmware.Length == 0)
            {
                return (false, Reason(4));
            }

            var command = UiBytes(FIRMWARE, new JObject { ["version"] = version, ["size"] = firmware.Length, ["port"] = BULK_PORT, ["signature"] = signature });
            int? failure = null;
            var report = await WaitReportAsync(x => (x["Event"] as JObject)?["type"]?.ToString() == "firmware", UPDATE_TIMEOUT, async () =>
            {
                // 受け付けられたらデータを送る
                switch (await UiExchangeAsync(command))
                {
                    case false:
                        failure = 3;
                        return false;
                    case null:
                        failure = 253;
                        return false;
                }
                if (!await SendBulkAsync(firmware))
                {
                    failure = 5;
                    return false;
                }
                return true;
            });
            if (failure != null)
            {
                return (false, Reason(failure.Value));
            }
            if (report == null)
            {
                return (false, Reason(6));
            }
            return (report["Event"]?["args"] as JObject)?["result"]?.ToString() == "updated" ? (true, Reason(1)) : (false, Reason(5));
        }

        private async Task CountDownAsync(CancellationToken token)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(1000, token);
                    if (!token.IsCancellationRequested && FirmwareUpdateRemainSeconds > 0)
                    {
                        FirmwareUpdateRemainSeconds--;
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task<bool> SendBulkAsync(byte[] data)
        {
            var id = Guid.NewGuid().ToString("N");
            await _exchange.WaitAsync();
            try
            {
                Drain();
                if (!Enqueue(new SocketCommand { protcol = "bulk", data = new JObject { ["port"] = BULK_PORT, ["data"] = Convert.ToBase64String(data), ["id"] = id } }))
                {
                    return false;
                }
                // 進捗の報告を読み飛ばして結果を待つ
                while (await NextAsync("bulk", REPLY_TIMEOUT) is SocketCommand reply)
                {
                    if (reply.data is JObject report && report["processid"]?.ToString() == id && report["type"]?.ToString() == "result")
                    {
                        return JsonParser.ToObject<bool?>(report["parameter"]) == true;
                    }
                }
                return false;
            }
            finally
            {
                _exchange.Release();
            }
        }

        /// <summary>
        /// USB のプリンター: IEEE 1284 のデバイス ID（"MDL:...;SN:...;VER:...;"）からバージョンを読む
        /// </summary>
        private async Task<(bool, JObject)> UsbDeviceIdAsync()
        {
            var reply = await ExchangeAsync(new SocketCommand { protcol = "usb_deviceid" }, REPLY_TIMEOUT);
            var version = ((reply?.data as string) ?? string.Empty).TrimEnd('\0').Split(';')
                .Select(x => x.Split(':', 2)).FirstOrDefault(x => x.Length == 2 && x[0].Trim() == "VER")?[1].Trim();
            Answered(!string.IsNullOrEmpty(version));
            if (string.IsNullOrEmpty(version))
            {
                return (false, Reason(-4));
            }
            PrinterParameter.SetParameter("VER", version);
            return (true, new JObject());
        }
        #endregion

        #region exchange
        private bool HasAddress => GetPort() is IPAddress address && !address.Equals(IPAddress.Any);

        private static JObject Reason(int reason)
        {
            return new JObject { ["reason"] = reason };
        }

        private static bool CloudAnswered(JObject? answer)
        {
            return JsonParser.ToObject<bool?>(answer?["result"]) == true && JsonParser.ToObject<string>(answer?["statuscode"]) == $"{HttpStatusCode.OK}";
        }

        private static byte[] UiBytes(byte kind, JObject? payload)
        {
            return payload == null ? new[] { kind } : new[] { kind }.Concat(Encoding.UTF8.GetBytes(payload.ToString(Formatting.None))).ToArray();
        }

        private static SocketCommand UiCommand(byte[] command)
        {
            return new SocketCommand { protcol = "uicommand", data = command };
        }

        private static JObject? Parse(byte[] bytes)
        {
            return JsonParser.FromObject<JObject>(Encoding.UTF8.GetString(bytes));
        }

        private void Answered(bool answered)
        {
            ConnectionStatus = answered ? PrinterConnectStatusEnum.Connected : PrinterConnectStatusEnum.Error;
        }

        /// <summary>
        /// 前の要求に遅れて届いた応答を捨てる
        /// </summary>
        private void Drain()
        {
            while (_replies.Reader.TryRead(out _))
            {
            }
        }

        private async Task<SocketCommand?> NextAsync(string protocol, TimeSpan timeout)
        {
            using var cancel = new CancellationTokenSource(timeout);
            try
            {
                while (true)
                {
                    var reply = await _replies.Reader.ReadAsync(cancel.Token);
                    if (reply.protcol == protocol)
                    {
                        return reply;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                return null;
            }
        }

        /// <summary>
        /// 1 つ送り、同じプロトコルの応答を待つ。Sender が何も返さなければ null
        /// </summary>
        private async Task<SocketCommand?> ExchangeAsync(SocketCommand command, TimeSpan timeout)
        {
            await _exchange.WaitAsync();
            try
            {
                Drain();
                return Enqueue(command) ? await NextAsync(command.protcol, timeout) : null;
            }
            finally
            {
                _exchange.Release();
            }
        }

        /// <summary>
        /// UI コマンドを送り、続けて状態を問い合わせる。ACK には応答がないので、状態が先に届けば受け付けられた、
        /// 拒否が届けば拒否された（true / false）。どちらも届かなければ null
        /// </summary>
        private async Task<bool?> UiExchangeAsync(byte[]? command)
        {
            await _exchange.WaitAsync();
            try
            {
                Drain();
                if ((command != null && !Enqueue(UiCommand(command))) || !Enqueue(UiCommand(new[] { STATUS })))
                {
                    return null;
                }
                var refused = false;
                while (await NextAsync("uicommand", REPLY_TIMEOUT) is SocketCommand reply && reply.data is byte[] data && data.Length > 0)
                {
                    if (command != null && data[0] == (command[0] | ERROR_FLAG))
                    {
                        refused = true;
                    }
                    else if (data[0] == (STATUS | DATA_FLAG) && Parse(data[1..]) is JObject status)
                    {
                        Answered(true);
                        ApplyReport(status);
                        return !refused;
                    }
                }
                Answered(false);
                return null;
            }
            finally
            {
                _exchange.Release();
            }
        }

        /// <summary>
        /// 条件に合う UDP の報告を待ちながら send を実行する。send が false か時間切れなら null
        /// </summary>
        private async Task<JObject?> WaitReportAsync(Func<JObject, bool> match, TimeSpan timeout, Func<Task<bool>> send)
        {
            var waiter = (match, new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously));
            lock (_reportWaiters)
            {
                _reportWaiters.Add(waiter);
            }
            try
            {
                return await send() ? await waiter.Item2.Task.WaitAsync(timeout) : null;
            }
            catch (TimeoutException)
            {
                return null;
            }
            finally
            {
                lock (_reportWaiters)
                {
                    _reportWaiters.Remove(waiter);
                }
            }
        }

        /// <summary>
        /// 報告された値を PrinterParameter に置き、UI 状態の変化とイベントをクラウドに通知する
        /// </summary>
        private void ApplyReport(JObject report)
        {
            foreach (var property in report.Properties().Where(x => x.Name != "Event"))
            {
                PrinterParameter.SetParameter(property.Name, property.Value);
            }
            if (report["UiState"] is JObject ui && JsonParser.ToObject<long?>(ui["sequence"]) is long sequence)
            {
                bool changed;
                lock (_reportWaiters)
                {
                    changed = _uiSequence != sequence;
                    _uiSequence = sequence;
                }
                if (changed)
                {
                    Notify(new JObject { ["notify_type"] = 1, ["uistate"] = ui["state"], ["uidetail"] = ui["detail"], ["uisequence"] = sequence });
                }
            }
            if (report["Event"] is JObject printerEvent)
            {
                Notify(new JObject { ["notify_type"] = 2, ["type"] = printerEvent["type"], ["id"] = printerEvent["id"], ["args"] = printerEvent["args"] });
            }
        }

        /// <summary>
        /// クラウドに通知する（Restricted のプリンターは通知しない）
        /// </summary>
        private void Notify(JObject notification)
        {
            if (ConnectionSettings == PrinterConnectSettingsEnum.Restricted)
            {
                return;
            }
            notification["machineid"] = MachineID;
            _ = Task.Run(async () =>
            {
                try
                {
                    await NotificationInvoke(notification);
                }
                catch (Exception)
                {
                    // 通知の失敗は要求の結果に関係しない
                }
            });
        }
        #endregion
    }
}
