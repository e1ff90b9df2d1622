/*
 * Checks the per-protocol senders (UI command, bulk data, remote command, endian check and panel
 * APK) against TestPeer listeners on loopback addresses. Every sender takes a callback that
 * receives the reply or progress as a SocketCommand, and a lookup from machine id to IP address.
 * The tests check the bytes or lines on the wire, what the callback receives, and the SendResult
 * for refused, unanswered and failing sends.
 */
using System.Net;
using System.Net.Sockets;
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub.Core.Communications;
using BrivaVo.ConnectHub.Core.Dlls;
using BrivaVo.ConnectHub.Core.Interface.Model;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Tests.Core
{
    public class NetworkSenderTests
    {
        private static IPAddress Ip(string text) => IPAddress.Parse(text);

        [Theory]
        [InlineData(new byte[] { 0x41, 0x43, 0x4B, 0 }, null)]                                          // ACK
        [InlineData(new byte[] { 0x4E, 0x41, 0x43, 0x4B, 0 }, new byte[] { 0x21, 0x02, 0xFF, 0xFF })]  // NACK: エラーフラグとエラーコード
        [InlineData(new byte[] { 0x05, 0x01, 0x02, 0 }, new byte[] { 0x05, 0x01, 0x02 })]              // 応答データ: 最後の 1 バイトを除く
        public async Task UiCommandHandsOnTheReply(byte[] reply, byte[]? expected)
        {
            // The peer runs on its own thread, and this variable is assigned there. It is read
            // only after done completes.
            byte[] request = [];
            var (_, done) = TestPeer.Serve("127.0.0.12", 9500, 1, s =>
            {
                var buffer = new byte[256];
                // Only one Read is made, so the test expects the whole request in one segment.
                request = buffer[..s.Read(buffer)];
                s.Write(reply);
            });
            SocketCommand? got = null;
            // got keeps the last SocketCommand passed to the callback. For an ACK reply the test
            // expects it to hold no byte data.
            var sender = new UICommandSender((id, c) => got = c, id => Ip("127.0.0.12"));

            // Send runs through Task.Run so the blocking call does not hold the test thread while
            // the peer answers.
            Assert.Equal(SendResult.NO_ERROR, await Task.Run(() => sender.Send("m1", new SocketCommand { protcol = "uicommand", data = new byte[] { 0x01, 0x02 } })));
            await done;
            // 長さ, 送り手の IPv4 アドレス, コマンド
            Assert.Equal(new byte[] { 6, 0x01, 0x02 }, request[..1].Concat(request[5..]));
            Assert.Equal(expected, got?.data as byte[]);
        }

        [Fact]
        public async Task BulkArrivesIntactWithProgress()
        {
            var payload = new byte[70000];
            Random.Shared.NextBytes(payload);
            var received = new MemoryStream();
            // Port 0 lets the system pick a free port. The sender is told that port through the
            // "port" field of the command data.
            var (port, done) = TestPeer.Serve("127.0.0.12", 0, 1, s => s.CopyTo(received));
            var reports = new List<JObject>();
            var sender = new BulkDataSender((id, c) => reports.Add((JObject)c.data!), id => Ip("127.0.0.12"));

            var data = new JObject { ["port"] = port, ["data"] = Convert.ToBase64String(payload), ["id"] = "job1" };
            Assert.Equal(SendResult.NO_ERROR, await sender.Send("m1", new SocketCommand { protcol = "bulk", data = data }));
            await done;
            Assert.Equal(payload, received.ToArray());
            // For the 70000 bytes, progress is reported as the percentages 0, 0, 33, 66 and 100,
            // in that order. The last report is the result, carrying the job's "id" as processid.
            Assert.Equal(new[] { 0, 0, 33, 66, 100 }, reports.Where(r => (string?)r["type"] == "progress").Select(r => (int)r["parameter"]!));
            Assert.True(JToken.DeepEquals(new JObject { ["type"] = "result", ["parameter"] = true, ["processid"] = "job1" }, reports.Last()));
        }

        [Fact]
        public async Task RefusedBulkIsOffline()
        {
            var reports = new List<JObject>();
            var sender = new BulkDataSender((id, c) => reports.Add((JObject)c.data!), id => Ip("127.0.0.13"));

            var data = new JObject { ["port"] = 9, ["data"] = "AAEC", ["id"] = "job2" };
            Assert.Equal(SendResult.OFFLINE, await sender.Send("m1", new SocketCommand { protcol = "bulk", data = data }));
            Assert.True(JToken.DeepEquals(new JObject { ["type"] = "result", ["parameter"] = false, ["processid"] = "job2" }, Assert.Single(reports)));
        }

        [Fact]
        public async Task UnansweredConnectGivesUp()
        {
            // 受け付け待ちが一杯のリスナーは SYN に答えないので、接続は終わらない
            var listener = new TcpListener(Ip("127.0.0.16"), 9500);
            // A backlog of 0 is filled by the connection on the next line, so the senders' own
            // connects stay pending. This checks that each sender gives up on its own with OFFLINE
            // within the 20-second wait.
            listener.Start(0);
            using var queued = new TcpClient("127.0.0.16", 9500);
            try
            {
                var ui = Task.Run(() => new UICommandSender((id, c) => { }, id => Ip("127.0.0.16")).Send("m1", new SocketCommand { protcol = "uicommand", data = new byte[] { 1 } }));
                // This bulk command carries no "data" field. It never gets past connecting, so
                // that field is not needed here.
                var bulk = Task.Run(() => new BulkDataSender((id, c) => { }, id => Ip("127.0.0.16")).Send("m1", new SocketCommand { protcol = "bulk", data = new JObject { ["port"] = 9500 } }));
                Assert.Equal([SendResult.OFFLINE, SendResult.OFFLINE], await Task.WhenAll(ui, bulk).WaitAsync(TimeSpan.FromSeconds(20)));
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public async Task RemoteCommandExchangesJsonLines()
        {
            string? line = null;
            var (_, done) = TestPeer.Serve("127.0.0.14", 9501, 1, s =>
            {
                // The request must be one line of compact JSON ending in a newline. The reply is
                // sent the same way.
                line = new StreamReader(s).ReadLine();
                s.Write("{\"status\":\"idle\"}\n"u8);
            });
            SocketCommand? got = null;
            var sender = new RemoteCommandSender((id, c) => got = c, id => Ip("127.0.0.14"));

            Assert.Equal(SendResult.NO_ERROR, await sender.Send("m1", new SocketCommand { protcol = "remotecommand", data = new JObject { ["command"] = "status" } }));
            await done;
            Assert.Equal("{\"command\":\"status\"}", line);
            Assert.Equal("remotecommand", got?.protcol);
            Assert.Equal("idle", (string?)(got?.data as JObject)?["status"]);
        }

        [Fact]
        public async Task EndianCheckReadsThePrinterOrder()
        {
            var (_, done) = TestPeer.Serve("127.0.0.14", 9502, 1, s =>
            {
                var value = new byte[4];
                s.ReadExactly(value);
                // The peer sends back the four bytes it received in reverse order, and the sender
                // reads that as "little".
                Array.Reverse(value);
                s.Write(value);
            });
            SocketCommand? got = null;
            var sender = new EndianCheckSender((id, c) => got = c, id => Ip("127.0.0.14"));

            Assert.Equal(SendResult.NO_ERROR, await sender.Send("m1", new SocketCommand { protcol = "endiancheck" }));
            await done;
            Assert.Equal("little", got?.data as string);
        }

        [Fact]
        public async Task PanelApkWithoutItsDllFails()
        {
            var reports = new List<JObject>();
            // NoDlls finds no assembly. The send must end with NO_RESPONSE and a single failed
            // result report, before any socket work on port 9.
            var sender = new PanelApkSender((id, c) => reports.Add((JObject)c.data!), id => Ip("127.0.0.14"), () => new DLLManager(new NoDlls()));

            var data = new JObject { ["dll"] = "Missing.dll", ["apk"] = "panel.apk", ["port"] = 9, ["id"] = "job3" };
            Assert.Equal(SendResult.NO_RESPONSE, await sender.Send("m1", new SocketCommand { protcol = "panelapk", data = data }));
            Assert.True(JToken.DeepEquals(new JObject { ["type"] = "result", ["parameter"] = false, ["processid"] = "job3" }, Assert.Single(reports)));
        }

        /// <summary>
        /// DLL フォルダーが空のときの DLLManager の相手（ほかの処理には届かない）
        /// </summary>
        private sealed class NoDlls : IDLLManagerInitializer
        {
            public System.Reflection.Assembly? GetDllAssembly(string dllName) => null;

            /// <summary>
            /// Each member below throws, so any call beyond GetDllAssembly would turn into a test
            /// failure.
            /// </summary>
            public Task<bool> DownloadDLLs(HashSet<string> filenameList) => throw new InvalidOperationException();

            public Task<Dictionary<string, Version>> GetDefaultDllVersions(bool refresh) => throw new InvalidOperationException();

            public Task<Dictionary<string, Version>> GetLatestVersions(HashSet<string> dllNames) => throw new InvalidOperationException();

            public Dictionary<string, Version> GetLocalDllVersions(HashSet<string> dllNames) => throw new InvalidOperationException();

            public Type ControlBaseType() => throw new InvalidOperationException();

            public IoTHubDevices GetIoTHubDevicesInstance() => throw new InvalidOperationException();
        }
    }
}
