using System.Net;
using System.Text;
using BrivaVo.Common;
using BrivaVo.ConnectHub.Tests.Cloud;
using BrivaVo.ConnectHub.Tests.Printers;
using BrivaVo.Stubs.AzureIoT;
using BrivaVo.Stubs.Printer;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Tests.Start
{
    /// <summary>
    /// The program as it starts: HubInitializer and HubConsole against the cloud, sign-in, printer and IoT Hub stand-ins.
    /// </summary>
    [Collection("HubUdpPort")]
    public class HubStartTests : IDisposable
    {
        private const string Address = "127.0.0.30", MachineId = "EF56-Z1_AA91234";

        private readonly string _folder = Directory.CreateTempSubdirectory("connecthub-start").FullName;
        private readonly List<HubInitializer> _hubs = new();
        private readonly PrinterDevice _printer = TestHub.StartPrinter(Address, MachineId, new IPEndPoint(IPAddress.Parse("127.0.0.39"), 9500));

        public void Dispose()
        {
            _printer.Dispose();
            Environment.SetEnvironmentVariable("CONNECTHUB_STUB_USB_PRINTERS", null);
            _hubs.ForEach(x => TestHub.ReleaseUdpPort(x.Communication));
            SqliteConnection.ClearAllPools();
        }

        /// <summary>
        /// Starts a hub on the test's data folder with the stand-in serving the plug-ins and the
        /// network search asking the test's printer (or nothing).
        /// </summary>
        private async Task<(HubInitializer, HubConsole, PersonAtConsole)> StartHub(bool online, bool searched, params string[] commands)
        {
            var cloud = await CloudStandIn.GetAsync();
            foreach (var dll in Directory.GetFiles(TestHub.PluginFolder, "*.dll"))
            {
                File.Copy(dll, Path.Combine(cloud.DllFolder, Path.GetFileName(dll)), true);
            }
            Environment.SetEnvironmentVariable("CONNECTHUB_STUB_PRINTERS", searched ? Address : "");
            _hubs.ForEach(x => TestHub.ReleaseUdpPort(x.Communication));

            var hub = new HubInitializer(_folder, online ? cloud.CloudUrl.ToString() : null);
            _hubs.Add(hub);
            var person = new PersonAtConsole(online ? await CloudStandIn.NewUserAsync() : null, commands);
            return (hub, new HubConsole(hub, person, person.Output), person);
        }

        [Fact]
        public async Task StartsOnlineThroughConsoleSignInThenOfflineWithTheFoundPrinter()
        {
            var (hub, console, person) = await StartHub(true, true);
            (await CloudStandIn.GetAsync()).SetHubVersion("99.0.0.0", "http://localhost/setup.zip");

            // The start-up stops for sign-in, signs in through the console and runs on to the end;
            // then the console shows the newer hub that the cloud offers (newer than the entry assembly, here the test host).
            Assert.True(await console.RunSplash(true), person.Output.ToString());
            Assert.Contains("Sign-in: True", person.Output.ToString());
            await TestHub.Until(() => person.Output.ToString().Contains("A newer Connect Hub is available: 99.0.0.0 (http://localhost/setup.zip)"));
            Assert.True(File.Exists(Path.Combine(_folder, "Dlls", "ALL.dll")));

            // The periodic search finds the printer, registers it and connects it by IP.
            await TestHub.Until(() => hub.PrinterCommander.PrinterList.TryGetValue(MachineId, out var model)
                && model.ConnectionSettings == PrinterConnectSettingsEnum.IP && model.ConnectionStatus == PrinterConnectStatusEnum.Connected);
            // Once its sync is done, the hub reports its connection test to the cloud.
            var cloud = await CloudStandIn.GetAsync();
            await TestHub.Until(async () => (await cloud.StateAsync(hub.AccountManager))["registrationlogs"]!.Any(x => (string?)x["kind"] == "connection"));

            // Offline, the next start restores it from the table with the downloaded DLLs.
            var usb = Path.Combine(_folder, "usb.json");
            File.WriteAllText(usb, """[{"driver": "Stand-in Driver", "symbolicname": "usb#stand-in#2", "deviceid": "MFG:Stand-in;MDL:EF56-Z1;SN:RR90002;VER:3.0.0;"}]""");
            Environment.SetEnvironmentVariable("CONNECTHUB_STUB_USB_PRINTERS", usb);
            var (offline, offlineConsole, _) = await StartHub(false, true);
            Assert.True(await offlineConsole.RunSplash(false));
            Assert.Equal(Address, offline.PrinterCommander.PrinterList[MachineId].GetPort().ToString());
            // Its periodic USB search registers the USB printer for the USB connection.
            await TestHub.Until(() => offline.PrinterCommander.PrinterList.TryGetValue("EF56-Z1_RR90002", out var model)
                && model.ConnectionSettings == PrinterConnectSettingsEnum.USB);
        }

        [Fact]
        public async Task TypedCommandsRegisterAndConnectAPrinterOrPrintTheirUsage()
        {
            var (hub, console, person) = await StartHub(true, false, "connect", "autoregister off", $"register {Address}",
                $"connect {MachineId} Connect force", "printers", "quit", "printers");
            Assert.True(await console.RunSplash(true));
            await console.ReadCommands();

            var output = person.Output.ToString();
            Assert.Contains("Usage: connect <machineid> <setting> [force]", output);
            Assert.False(hub.EventScheduler.IsAutoRegisterEnable);
            Assert.Contains($"Register {MachineId}: True", output);
            // Connect asks the cloud and, forced, registers the machine there for this company.
            Assert.Contains($"{MachineId}: Connect", output);
            Assert.Contains($"{MachineId}\t{Address}\tConnect", output);
            // Nothing after quit is read.
            Assert.Single(output.Split('\n'), x => x.EndsWith("printer(s)"));
        }

        /// <summary>
        /// Starts a hub online that has registered the test's printer and the PC with the IoT Hub stand-in,
        /// whose endpoint the test reaches as the cloud: the device id and a direct method invoker.
        /// </summary>
        private async Task<(HubInitializer, HttpClient, string, Func<string, object, Task<JToken>>)> StartWithDirectMethods()
        {
            var (hub, console, _) = await StartHub(true, true);
            Assert.True(await console.RunSplash(true));
            await TestHub.Until(() => hub.PrinterCommander.PrinterList.TryGetValue(MachineId, out var model)
                && model.PrinterParameter.GetParameter("VER") != null);
            hub.IoTHubDevices.InitializeIoTHub();

            var client = new HttpClient { BaseAddress = new Uri($"http://localhost:{IoTHubStandIn.Port}/") };
            var device = "";
            await TestHub.Until(async () => (device = JArray.Parse(await client.GetStringAsync("devices")).FirstOrDefault()?.ToString() ?? "") != ""
                && (await client.PostAsync($"devices/{device}/methods/GetStatuses", new StringContent("{}"))).IsSuccessStatusCode);
            async Task<JToken> Invoke(string method, object payload)
            {
                var response = await client.PostAsync($"devices/{device}/methods/{method}", new StringContent(JObject.FromObject(payload).ToString(), Encoding.UTF8));
                return JObject.Parse(await response.Content.ReadAsStringAsync())["payload"]!;
            }
            return (hub, client, device, Invoke);
        }

        [Fact]
        public async Task DirectMethodsReachTheRegisteredPrinterAndTheTwinReportsIt()
        {
            var (hub, client, device, Invoke) = await StartWithDirectMethods();

            var statuses = await Invoke("GetStatuses", new { machineid = MachineId, status = "VER,Nope" });
            Assert.Equal(0, (int)statuses["result"]!);
            Assert.Equal("1.2.0", (string?)statuses["values"]!["VER"]);

            Assert.Equal(0, (int)(await Invoke("PutNickname", new { machineid = MachineId, nickname = "Front desk" }))["result"]!);
            Assert.Equal(0, (int)(await Invoke("UpdateConnectionSettings", new { machineid = MachineId, connectionsettings = "VIEWONLY" }))["result"]!);
            Assert.Equal(-1, (int)(await Invoke("UpdateConnectionSettings", new { machineid = MachineId, connectionsettings = "OTHER" }))["result"]!);
            var model = hub.PrinterCommander.PrinterList[MachineId];
            Assert.Equal(("Front desk", PrinterConnectSettingsEnum.RiceiveOnly), (model.Nickname, model.ConnectionSettings));

            Assert.Equal(0, (int)(await Invoke("PostOperation", new { machineid = MachineId, operation = "{\"command\":\"print\"}" }))["result"]!);
            Assert.Equal(-4, (int)(await Invoke("PostOperation", new { machineid = "GH78-W2_BB91234", operation = "{}" }))["result"]!);
            var remote = await Invoke("PostRemoteCommand", new { machineid = MachineId, command_name = "GetCounters", argument = new { } });
            Assert.Equal((0, true), ((int)remote["result"]!, (bool)remote["values"]!["command_result"]!));

            await Invoke("PutSubscription", new { plan = "premium" });
            Assert.Equal("premium", (string?)hub.AccountManager.SubscriptionPlan["plan"]);

            // Registered in the cloud, the printer takes the nickname given there at the next nickname refresh.
            await hub.PrinterCommander.RequestChangePrinterConnectSetting(model, PrinterConnectSettingsEnum.Connect, true);
            Assert.Equal(PrinterConnectSettingsEnum.Connect, model.ConnectionSettings);
            using var cloudClient = new HttpClient { BaseAddress = (await CloudStandIn.GetAsync()).CloudUrl };
            cloudClient.DefaultRequestHeaders.Authorization = new("Bearer", await hub.AccountManager.AccessToken());
            (await cloudClient.PutAsync("stub/nickname", new StringContent(new JObject { ["machineid"] = MachineId, ["nickname"] = "Lobby" }.ToString()))).EnsureSuccessStatusCode();

            // The twin reports the registered machine ids (updated by the hub's periodic twin update).
            await TestHub.Until(async () => JObject.Parse(await client.GetStringAsync($"devices/{device}/twin"))["reported"]?["machineid"]?.Any(x => (string?)x == MachineId) == true, 800);
            await TestHub.Until(() => Task.FromResult(model.Nickname == "Lobby"), 800);

            // Finalized and initialized again, the hub answers direct methods once more.
            await hub.IoTHubDevices.FinalizeIoTHub();
            hub.IoTHubDevices.InitializeIoTHub();
            await TestHub.Until(async () => (await client.PostAsync($"devices/{device}/methods/GetStatuses", new StringContent("{}"))).IsSuccessStatusCode);
        }

        [Fact]
        public async Task DirectMethodsUpdateFirmwareChangeSettingsAndUploadToTheCloud()
        {
            var (hub, _, _, Invoke) = await StartWithDirectMethods();
            var cloud = await CloudStandIn.GetAsync();
            var firmware = Encoding.UTF8.GetBytes($"firmware {Guid.NewGuid()}");
            await File.WriteAllBytesAsync(Path.Combine(cloud.Options.FirmwareFolder, "fw-1.3.0.bin"), firmware);
            async Task<int> Update(string version, string signature)
            {
                await Invoke("StartUpdateFirmware", new { machineid = MachineId, filename = "fw-1.3.0.bin", version, signature });
                var result = 254;
                await TestHub.Until(async () => (result = (int)(await Invoke("CheckUpdateFirmware", new { }))["result"]!) != 254, 300);
                return result;
            }

            // The printer takes the firmware whose SHA-256 matches and reports the new version; a wrong signature fails.
            Assert.Equal(0, await Update("1.3.0", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(firmware))));
            Assert.Equal("1.3.0", (string?)(await Invoke("GetStatuses", new { machineid = MachineId, status = "VER" }))["values"]!["VER"]);
            Assert.Equal(5, await Update("1.4.0", "00"));

            // Service mode protection and settings reach the printer and read back from what it reports.
            Assert.True((bool)(await Invoke("SVModeProtect", new { machineid = MachineId, term = 10, enable = true }))["success"]!);
            Assert.Equal(-255, (int)(await Invoke("SVModeProtect", new { machineid = MachineId, enable = true }))["reason"]!);
            Assert.Equal(10, (int)(await Invoke("GetStatuses", new { machineid = MachineId, status = "SVModeProtect/term" }))["values"]!["SVModeProtect/term"]!);
            Assert.Equal(0, (int)(await Invoke("PatchSettings", new { machineid = MachineId, settings = new { SleepMinutes = 30 } }))["result"]!);
            Assert.Equal(30, (int)(await Invoke("GetSettings", new { machineid = MachineId, setting = "Settings/SleepMinutes" }))["values"]!["Settings/SleepMinutes"]!);
            Assert.Equal(-2, (int)(await Invoke("PatchSettings", new { machineid = MachineId, settings = new { Nope = 1 } }))["result"]!);

            // The firmware version and the spot parameters go to the cloud as diagnostician events.
            Assert.True((bool)(await Invoke("UploadFirmwareInfo", new { machineid = MachineId }))["result"]!);
            Assert.True((bool)(await Invoke("UploadSpotParameter", new { machineid = MachineId }))["result"]!);
            JToken[] events = [];
            await TestHub.Until(async () => (events = (await cloud.StateAsync(hub.AccountManager))["events"]!.Where(x => (string?)x["machineid"] == MachineId).ToArray()).Length == 2);
            Assert.Equal("1.3.0", (string?)events.Single(x => x["value"]?["version"] != null)["value"]!["version"]);
            var spot = JObject.Parse((string)events.Single(x => (string?)x["filetype"] == "spot")["value"]!["parameterbody"]!);
            Assert.Equal((MachineId, 30), ((string?)spot["MachineID"], (int)spot["Settings"]!["SleepMinutes"]!));
        }

        /// <summary>
        /// The person at the console: answers the sign-in address the hub prints through the
        /// sign-in stand-in (as a browser would), and otherwise types the given commands.
        /// </summary>
        private sealed class PersonAtConsole(TestWebUi? browser, string[] commands) : TextReader
        {
            private readonly Queue<string> _commands = new(commands);

            public StringWriter Output { get; } = new();

            public override async ValueTask<string?> ReadLineAsync(CancellationToken cancellationToken)
            {
                var lines = Output.ToString().Split(Environment.NewLine);
                var signIn = Array.FindLastIndex(lines, x => x.StartsWith("Open this address"));
                if (browser != null && signIn >= 0 && signIn == Array.FindLastIndex(lines, x => x.Length > 0) - 2)
                {
                    return (await browser.AcquireAuthorizationCodeAsync(new Uri(lines[signIn + 1]), new Uri("msal://auth"), cancellationToken)).ToString();
                }
                return _commands.TryDequeue(out var command) ? command : null;
            }

            public override Task<string?> ReadLineAsync() => ReadLineAsync(CancellationToken.None).AsTask();
        }
    }
}
