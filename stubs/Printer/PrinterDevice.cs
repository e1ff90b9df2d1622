/*
 * Stand-in for a networked printer (replaces the real device the hub talks to). It listens on one
 * loopback address: SNMPv1 gets on UDP 161 from its own table, UI commands on TCP 9500, remote
 * commands on TCP 9501, the endian check on TCP 9502 and firmware data on the TCP port a firmware
 * command names. It sends its status as JSON datagrams to the hub's UDP port 9500, at the address
 * it was given or else the client address of the last UI command.
 * UI commands are [kind][JSON]; data replies are [kind | 0x80][JSON]; the rest answer ACK or NACK.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using BrivaVo.Stubs.Snmp;

namespace BrivaVo.Stubs.Printer
{
    public sealed class PrinterOptions
    {
        public required IPAddress Address { get; init; }

        /// <summary>
        /// 形式は model_serial（例: AB12-X9_ZZ91234）
        /// </summary>
        public required string MachineId { get; init; }

        public required string Version { get; init; }

        /// <summary>
        /// ハブの UDP 受信先。null なら最後の UI コマンドの送信元アドレスの 9500
        /// </summary>
        public IPEndPoint? Hub { get; init; }

        public bool BigEndian { get; init; }

        /// <summary>
        /// 状態を定期的に送る間隔
        /// </summary>
        public TimeSpan StatusInterval { get; init; } = TimeSpan.FromSeconds(30);

        public TimeSpan JobTime { get; init; } = TimeSpan.FromSeconds(3);

        public TimeSpan UpdateTime { get; init; } = TimeSpan.FromSeconds(3);
    }

    public sealed class PrinterDevice : IDisposable
    {
        public const int SnmpPort = 161, UiCommandPort = 9500, RemoteCommandPort = 9501, EndianCheckPort = 9502, HubPort = 9500;
        public const byte Operation = 0x01, Setting = 0x02, Status = 0x03, ServiceModeProtect = 0x04, Firmware = 0x05, Sync = 0x06;
        public const byte DataFlag = 0x80;
        public const string Community = "public";

        // SNMP の表（ENTITY-MIB）
        public const string ModelOid = "1.3.6.1.2.1.47.1.1.1.1.13.1", SerialOid = "1.3.6.1.2.1.47.1.1.1.1.11.1", FirmwareOid = "1.3.6.1.2.1.47.1.1.1.1.9.1";

        private static readonly string[] States = { "idle", "printing", "paused", "updating" };

        private readonly PrinterOptions _options;
        private readonly string _model, _serial;
        private readonly object _lock = new();
        private readonly CancellationTokenSource _stop = new();
        private readonly List<IDisposable> _sockets = new();
        private readonly UdpClient _sender;
        private IPEndPoint? _learnedHub;

        private string _version;
        private string _state = "idle";
        private int _uiSequence, _jobId, _pages, _jobs;
        private bool _protectEnable;
        private int _protectTerm;
        private readonly JsonObject _settings = new() { ["SleepMinutes"] = 15, ["Buzzer"] = true };

        public PrinterDevice(PrinterOptions options)
        {
            var separator = options.MachineId.IndexOf('_');
            if (separator <= 0 || separator == options.MachineId.Length - 1)
            {
                throw new ArgumentException("The machine id must be model_serial.", nameof(options));
            }
            _options = options;
            _model = options.MachineId[..separator];
            _serial = options.MachineId[(separator + 1)..];
            _version = options.Version;
            _sender = new UdpClient(new IPEndPoint(options.Address, 0));
            _sockets.Add(_sender);
        }

        /// <summary>
        /// 待ち受けを始める（ポートが使えなければ SocketException）
        /// </summary>
        public void Start()
        {
            var snmp = new UdpClient(new IPEndPoint(_options.Address, SnmpPort));
            _sockets.Add(snmp);
            _ = ServeSnmp(snmp);
            Listen(UiCommandPort, HandleUiCommand);
            Listen(RemoteCommandPort, HandleRemoteCommand);
            Listen(EndianCheckPort, HandleEndianCheck);
            _ = SendStatusPeriodically();
        }

        public void Dispose()
        {
            _stop.Cancel();
            foreach (var socket in _sockets)
            {
                socket.Dispose();
            }
        }

        public JsonObject GetStatus()
        {
            lock (_lock)
            {
                return new JsonObject
                {
                    ["VER"] = _version,
                    ["State"] = _state,
                    ["UiState"] = new JsonObject { ["state"] = Array.IndexOf(States, _state), ["detail"] = _state is "printing" or "paused" ? _jobId : 0, ["sequence"] = _uiSequence },
                    ["Counters"] = new JsonObject { ["Pages"] = _pages, ["Jobs"] = _jobs },
                    ["Settings"] = _settings.DeepClone(),
                    ["SVModeProtect"] = new JsonObject { ["enable"] = _protectEnable, ["term"] = _protectTerm },
                };
            }
        }

        /// <summary>
        /// パネルまたは UI コマンドからの操作: print, pause, resume, cancel。今の状態でできなければ false
        /// </summary>
        public bool Operate(string? command)
        {
            JsonObject? report = null;
            lock (_lock)
            {
                switch (command)
                {
                    case "print" when _state == "idle":
                        _state = "printing";
                        _ = RunJob(++_jobId);
                        break;
                    case "pause" when _state == "printing":
                        _state = "paused";
                        break;
                    case "resume" when _state == "paused":
                        _state = "printing";
                        break;
                    case "cancel" when _state is "printing" or "paused":
                        report = Event("job", _jobId, new JsonObject { ["result"] = "canceled" });
                        _state = "idle";
                        break;
                    default:
                        return false;
                }
                _uiSequence++;
            }
            SendStatus(report);
            return true;
        }

        /// <summary>
        /// 状態をハブに送る。送り先が分からなければ送らない
        /// </summary>
        public void SendStatus(JsonObject? report = null)
        {
            var status = GetStatus();
            if (report != null)
            {
                status["Event"] = report;
            }
            IPEndPoint? hub;
            lock (_lock)
            {
                hub = _options.Hub ?? _learnedHub;
            }
            if (hub == null)
            {
                return;
            }
            var bytes = Encoding.UTF8.GetBytes(status.ToJsonString());
            try
            {
                _sender.Send(bytes, bytes.Length, hub);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                // ハブがいなくても動き続ける
            }
        }

        private static JsonObject Event(string type, int id, JsonObject args)
        {
            return new JsonObject { ["type"] = type, ["id"] = id, ["args"] = args };
        }

        private async Task RunJob(int jobId)
        {
            var left = _options.JobTime;
            while (true)
            {
                await Task.Delay(100);
                JsonObject report;
                lock (_lock)
                {
                    if (_jobId != jobId || _state is not ("printing" or "paused"))
                    {
                        return;
                    }
                    if (_state == "paused" || (left -= TimeSpan.FromMilliseconds(100)) > TimeSpan.Zero)
                    {
                        continue;
                    }
                    _state = "idle";
                    _uiSequence++;
                    _pages++;
                    _jobs++;
                    report = Event("job", jobId, new JsonObject { ["result"] = "completed", ["pages"] = 1 });
                }
                SendStatus(report);
                return;
            }
        }

        private async Task SendStatusPeriodically()
        {
            try
            {
                while (true)
                {
                    await Task.Delay(_options.StatusInterval, _stop.Token);
                    SendStatus();
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        #region SNMP
        private async Task ServeSnmp(UdpClient udp)
        {
            while (!_stop.IsCancellationRequested)
            {
                UdpReceiveResult received;
                try
                {
                    received = await udp.ReceiveAsync(_stop.Token);
                }
                catch (SocketException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return;
                }
                if (SnmpReply(received.Buffer) is byte[] reply)
                {
                    await udp.SendAsync(reply, received.RemoteEndPoint);
                }
            }
        }

        /// <summary>
        /// GetRequest に GetResponse で答える。表にない OID は noSuchName、読めない要求と違うコミュニティは答えない
        /// </summary>
        private byte[]? SnmpReply(byte[] request)
        {
            Ber.Message message;
            try
            {
                message = Ber.Parse(request);
            }
            catch (Exception)
            {
                return null;
            }
            if (message.Pdu != Ber.GetRequest || Encoding.ASCII.GetString(message.Community) != Community)
            {
                return null;
            }
            string? value;
            lock (_lock)
            {
                value = message.Oid switch
                {
                    ModelOid => _model,
                    SerialOid => _serial,
                    FirmwareOid => _version,
                    _ => null,
                };
            }
            return Ber.Build(message with
            {
                Pdu = Ber.GetResponse,
                ErrorStatus = value == null ? Ber.NoSuchName : 0,
                ValueTag = value == null ? Ber.Null : Ber.OctetString,
                Value = value == null ? [] : Encoding.UTF8.GetBytes(value),
            });
        }
        #endregion

        #region TCP
        private void Listen(int port, Func<NetworkStream, Task> handler)
        {
            var listener = new TcpListener(_options.Address, port);
            listener.Start();
            _sockets.Add(listener);
            _ = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    TcpClient client;
                    try
                    {
                        client = await listener.AcceptTcpClientAsync(_stop.Token);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    _ = Serve(client, handler);
                }
            });
        }

        private static async Task Serve(TcpClient client, Func<NetworkStream, Task> handler)
        {
            using (client)
            {
                try
                {
                    await handler(client.GetStream()).WaitAsync(TimeSpan.FromSeconds(30));
                }
                catch (Exception)
                {
                    // 途中で切れた接続は捨てる
                }
            }
        }

        /// <summary>
        /// [長さ][送信元 IPv4 4 バイト][コマンド] を受け、ACK、NACK または応答データを NUL で終えて返す
        /// </summary>
        private async Task HandleUiCommand(NetworkStream stream)
        {
            var size = new byte[1];
            await stream.ReadExactlyAsync(size);
            var body = new byte[size[0]];
            await stream.ReadExactlyAsync(body);
            lock (_lock)
            {
                _learnedHub = new IPEndPoint(new IPAddress(body[..4]), HubPort);
            }
            var command = body[4..];
            var (reply, sync) = UiCommand(command);
            await stream.WriteAsync(reply.Concat(new byte[] { 0 }).ToArray());
            if (sync)
            {
                SendStatus();
            }
        }

        private (byte[] Reply, bool Sync) UiCommand(byte[] command)
        {
            byte[] ack = Encoding.ASCII.GetBytes("ACK"), nack = Encoding.ASCII.GetBytes("NACK");
            if (command.Length == 0)
            {
                return (nack, false);
            }
            JsonObject? argument = null;
            try
            {
                argument = command.Length > 1 ? JsonNode.Parse(command.AsSpan(1)) as JsonObject : null;
            }
            catch (System.Text.Json.JsonException)
            {
                return (nack, false);
            }
            switch (command[0])
            {
                case Operation:
                    return (Operate(Text(argument?["command"])) ? ack : nack, false);
                case Setting:
                    return (ChangeSetting(argument) ? ack : nack, false);
                case Status:
                    return ([(byte)(Status | DataFlag), .. Encoding.UTF8.GetBytes(GetStatus().ToJsonString())], false);
                case ServiceModeProtect:
                    return (ProtectServiceMode(argument) ? ack : nack, false);
                case Firmware:
                    return (StartFirmwareUpdate(argument) ? ack : nack, false);
                case Sync:
                    // 応答のあとで状態を送る
                    return (ack, true);
                default:
                    return (nack, false);
            }
        }

        private static string? Text(JsonNode? node)
        {
            return node is JsonValue value && value.TryGetValue(out string? text) ? text : null;
        }

        private static int? Number(JsonNode? node)
        {
            return node is JsonValue value && value.TryGetValue(out int number) ? number : null;
        }

        /// <summary>
        /// {key, value}: 知っている設定で、値の種類が同じときだけ変える
        /// </summary>
        private bool ChangeSetting(JsonObject? argument)
        {
            var key = Text(argument?["key"]);
            var value = argument?["value"];
            lock (_lock)
            {
                if (key == null || value == null || !_settings.TryGetPropertyValue(key, out var current) || Kind(current!) != Kind(value))
                {
                    return false;
                }
                _settings[key] = value.DeepClone();
            }
            SendStatus();
            return true;
        }

        private static System.Text.Json.JsonValueKind Kind(JsonNode node)
        {
            var kind = node.GetValueKind();
            return kind == System.Text.Json.JsonValueKind.False ? System.Text.Json.JsonValueKind.True : kind;
        }

        /// <summary>
        /// {term, enable}: term は 0 以上
        /// </summary>
        private bool ProtectServiceMode(JsonObject? argument)
        {
            if (Number(argument?["term"]) is not int term || term < 0 || argument!["enable"] is not JsonValue enableValue || !enableValue.TryGetValue(out bool enable))
            {
                return false;
            }
            lock (_lock)
            {
                _protectEnable = enable;
                _protectTerm = term;
            }
            SendStatus();
            return true;
        }

        /// <summary>
        /// {version, size, port, signature}: 待機中なら port でデータを 1 回受け、size と SHA-256（16 進）が合えば
        /// UpdateTime のあとで version になる。結果は firmware イベントで送る
        /// </summary>
        private bool StartFirmwareUpdate(JsonObject? argument)
        {
            var version = Text(argument?["version"]);
            var signature = Text(argument?["signature"]) ?? string.Empty;
            if (version == null || Number(argument?["size"]) is not int size || size <= 0 || Number(argument?["port"]) is not int port || port is <= 0 or > 65535)
            {
                return false;
            }
            TcpListener listener;
            lock (_lock)
            {
                if (_state != "idle")
                {
                    return false;
                }
                try
                {
                    listener = new TcpListener(_options.Address, port);
                    listener.Start();
                }
                catch (SocketException)
                {
                    return false;
                }
                _state = "updating";
                _uiSequence++;
            }
            _ = Task.Run(async () =>
            {
                var updated = false;
                try
                {
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(30));
                    using var client = await listener.AcceptTcpClientAsync(timeout.Token);
                    using var data = new MemoryStream();
                    await client.GetStream().CopyToAsync(data, timeout.Token);
                    updated = data.Length == size && Convert.ToHexString(SHA256.HashData(data.ToArray())).Equals(signature, StringComparison.OrdinalIgnoreCase);
                    await Task.Delay(_options.UpdateTime, _stop.Token);
                }
                catch (Exception)
                {
                    updated = false;
                }
                finally
                {
                    listener.Dispose();
                }
                lock (_lock)
                {
                    if (updated)
                    {
                        _version = version;
                    }
                    _state = "idle";
                    _uiSequence++;
                }
                SendStatus(Event("firmware", _uiSequence, new JsonObject { ["result"] = updated ? "updated" : "failed", ["version"] = updated ? version : _version }));
            });
            SendStatus();
            return true;
        }

        /// <summary>
        /// 1 行の JSON {command, argument} に 1 行の JSON {result, values} または {result: false, reason} で答える
        /// </summary>
        private async Task HandleRemoteCommand(NetworkStream stream)
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
            JsonObject? request = null;
            try
            {
                request = JsonNode.Parse(await reader.ReadLineAsync() ?? string.Empty) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
            }
            JsonObject reply;
            switch (Text(request?["command"]))
            {
                case null:
                    reply = new JsonObject { ["result"] = false, ["reason"] = -1 };
                    break;
                case "GetCounters":
                    reply = new JsonObject { ["result"] = true, ["values"] = GetStatus()["Counters"]!.DeepClone() };
                    break;
                case "ResetCounters":
                    lock (_lock)
                    {
                        _pages = 0;
                        _jobs = 0;
                    }
                    SendStatus();
                    reply = new JsonObject { ["result"] = true, ["values"] = new JsonObject() };
                    break;
                default:
                    reply = new JsonObject { ["result"] = false, ["reason"] = -4 };
                    break;
            }
            await stream.WriteAsync(Encoding.UTF8.GetBytes(reply.ToJsonString() + "\n"));
        }

        /// <summary>
        /// 4 バイトをビッグエンディアンの値として読み、自分のバイト順で書き返す
        /// </summary>
        private async Task HandleEndianCheck(NetworkStream stream)
        {
            var buffer = new byte[4];
            await stream.ReadExactlyAsync(buffer);
            var value = BinaryPrimitives.ReadUInt32BigEndian(buffer);
            if (_options.BigEndian)
            {
                BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
            }
            else
            {
                BinaryPrimitives.WriteUInt32LittleEndian(buffer, value);
            }
            await stream.WriteAsync(buffer);
        }
        #endregion
    }
}
