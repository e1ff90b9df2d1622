/*
 * Wires the real Core parts (SQLite accessor, DLL manager, optional UDP communication, printer
 * commander) to one object that implements all their initializer interfaces. Each part calls back
 * into TestHub for its folder, DLLs, cloud and notification functions, and printer lookups. Cloud
 * calls go to D2C, which records each "method endpoint" in CloudRequests and answers from
 * CloudStatus. Notifications are queued in Notifications. Printer lookups read
 * Commander.PrinterList.
 */
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub.Core.Commander;
using BrivaVo.ConnectHub.Core.Communications;
using BrivaVo.ConnectHub.Core.Dlls;
using BrivaVo.ConnectHub.Core.Interface.Cloud;
using BrivaVo.ConnectHub.Core.Interface.Model;
using BrivaVo.ConnectHub.Core.LocalResource.SQLiteAccessor;
using BrivaVo.Stubs.Printer;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Tests.Printers
{
    /// <summary>
    /// テストのハブ: 一時フォルダーの SQLite、プラグインフォルダー（またはプラグインのない空のフォルダー）の DLL、
    /// 台本どおりに答えるクラウドで Core の部品をつなぐ
    /// </summary>
    internal sealed class TestHub : IPrinterCommanderInitializer, IDLLManagerInitializer, ICommunicationInitializer, ISQLiteAccessorInitializer, IIoTHubDevicesInitializer, IDisposable
    {
        /// <summary>
        /// The plug-in folder comes from an AssemblyMetadata attribute keyed "PluginFolder" on the
        /// test assembly. Single throws if the attribute is missing or repeated.
        /// </summary>
        public static readonly string PluginFolder = Path.GetFullPath(typeof(TestHub).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(x => x.Key == "PluginFolder").Value!);

        private readonly string _dllFolder;
        private IAccountManager? _accountManager;
        private IoTHubDevices? _ioTHubDevices;

        public TestHub(bool plugins = true, bool network = false)
        {
            // The folder must exist before SQLiteAccessor is built, since the accessor gets this
            // hub and GetFolderPath returns Folder.
            Directory.CreateDirectory(Folder);
            // With plugins false, the DLL folder is the empty temporary folder, so GetDllAssembly
            // returns null and GetLocalDllVersions returns nothing.
            _dllFolder = plugins ? PluginFolder : Folder;
            Accessor = new SQLiteAccessor(this);
            DllManager = new DLLManager(this);
            Communication = network ? new Communication(this) : null;
            // Commander is assigned last. Callbacks made during the earlier constructors see it as
            // null, which is why Model and the translation methods use Commander?.
            Commander = new PrinterCommander(Accessor, this);
        }

        /// <summary>
        /// The "N" Guid makes the folder unique per hub, so test classes never share hub.db.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "printers-tests-" + Guid.NewGuid().ToString("N"));
        public SQLiteAccessor Accessor { get; }
        public DLLManager DllManager { get; }
        public Communication? Communication { get; }
        public PrinterCommander Commander { get; }

        /// <summary>
        /// machines/status の答え。ない機械には答えない
        /// </summary>
        public ConcurrentDictionary<string, int> CloudStatus { get; } = new();
        public ConcurrentQueue<string> CloudRequests { get; } = new();
        public ConcurrentQueue<JObject> Notifications { get; } = new();

        public static PrinterDevice StartPrinter(string address, string machineid, IPEndPoint? hub = null)
        {
            var printer = new PrinterDevice(new PrinterOptions { Address = IPAddress.Parse(address), MachineId = machineid, Version = "1.2.0", Hub = hub });
            printer.Start();
            return printer;
        }

        /// <summary>
        /// Polls up to tries times, 100 ms apart (about 10 s by default). It then asserts once
        /// more, so a timeout fails the test instead of returning quietly.
        /// </summary>
        public static async Task Until(Func<Task<bool>> condition, int tries = 100)
        {
            for (var i = 0; i < tries && !await condition(); i++)
            {
                await Task.Delay(100);
            }
            Assert.True(await condition());
        }

        public static Task Until(Func<bool> condition) => Until(() => Task.FromResult(condition()));

        /// <summary>
        /// 登録テーブルのその機械の行（列名 → 値の文字列）
        /// </summary>
        public async Task<Dictionary<string, string>?> Row(string machineid)
        {
            // Filters the table on the Machineid column. SingleOrDefault gives null when there is
            // no row and throws if there are two. Null values become empty strings.
            var filter = new ResourceList();
            filter.Data.Add(new() { Title = "Machineid", DataType = "TEXT", Data = machineid });
            var rows = await Accessor.ReadData("RegisteredTable", filter);
            return rows.SingleOrDefault()?.Data.ToDictionary(x => x.Title, x => x.Data?.ToString() ?? string.Empty);
        }

        public void Dispose()
        {
            // Pooled SQLite connections are cleared before the delete, so they no longer hold
            // hub.db open when the folder is removed.
            if (Communication != null)
            {
                ReleaseUdpPort(Communication);
            }
            SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Communication は UDP の受信ポートを放さないので、次のテストのために閉じる
        /// </summary>
        public static void ReleaseUdpPort(Communication communication)
        {
            // Reaches the private fields UdpReceiver and udpClient by reflection. If either name
            // changes, GetField returns null and the ! access throws. Disposing the UdpClient
            // frees UDP 9500 for the next test.
            var receiver = typeof(Communication).GetField("UdpReceiver", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(communication);
            (typeof(UDPReceiver).GetField("udpClient", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(receiver) as UdpClient)?.Dispose();
        }

        private Task<JObject> D2C(JObject request)
        {
            var (method, endpoint) = (request["method"]?.ToString(), request["endpoint"]?.ToString());
            CloudRequests.Enqueue($"{method} {endpoint}");
            // The machine id is read from param.machineid and is empty when absent.
            var machineid = request["param"]?["machineid"]?.ToString() ?? string.Empty;
            // For example, with CloudStatus["X"] = 1, a Get of machines/status for X yields
            // content {"status":1}. Put or Delete of machines echo the machine id. Any other call
            // yields null.
            var content = (method, endpoint) switch
            {
                ("Get", "machines/status") => CloudStatus.TryGetValue(machineid, out var status) ? new JObject { ["status"] = status }.ToString() : null,
                ("Put" or "Delete", "machines") => new JObject { ["machineid"] = machineid }.ToString(),
                _ => null,
            };
            // Null content becomes result false. Otherwise the content is passed as a JSON string,
            // not a nested object.
            return Task.FromResult(content == null ? new JObject { ["result"] = false } : new JObject { ["result"] = true, ["statuscode"] = "OK", ["content"] = content });
        }

        private Task<bool> Notify(JObject notification)
        {
            Notifications.Enqueue(notification);
            return Task.FromResult(true);
        }

        private PrinterModel? Model(string machineid) => Commander?.PrinterList.TryGetValue(machineid, out var model) == true ? model : null;

        public string GetFolderPath() => Folder;
        public string GetDBFileName() => "hub.db";

        public Func<JObject, Task<JObject>> GetD2CInvokeFunction() => D2C;
        public Func<JObject, Task<bool>> GetNotificationInvokeFunction() => Notify;
        /// <summary>
        /// Each model gets the same D2C and Notify, so per-model calls land in the same queues as
        /// hub-level ones.
        /// </summary>
        public Func<JObject, Task<JObject>>? GetModelD2CInvokeFunction(string machineid) => D2C;
        public Func<JObject, Task<bool>>? GetModelNotificationInvokeFunction(string machineid) => Notify;
        public DLLManager GetDllManagerInstance() => DllManager;
        public DLLManager GetDLLManagerInstance() => DllManager;
        public string DllFolderPath() => _dllFolder;

        // ネットワークのないハブでは、プリンターへのコマンドは送られずに消える
        public Func<SocketCommand, bool>? GetEnqueueFunction(string machineid) => Communication?.SendingQueue.GetEnqueueFunction(machineid) ?? (command => true);

        // クラウドの最新版はフォルダーにあるもの（ダウンロードするものはない）
        public Task<bool> DownloadDLLs(HashSet<string> filenameList) => Task.FromResult(false);
        public Task<Dictionary<string, Version>> GetDefaultDllVersions(bool refresh) => Task.FromResult(new Dictionary<string, Version>());
        public Task<Dictionary<string, Version>> GetLatestVersions(HashSet<string> dllNames) => Task.FromResult(GetLocalDllVersions(dllNames));

        public Dictionary<string, Version> GetLocalDllVersions(HashSet<string> dllNames)
        {
            // Names whose file is not in the folder are left out. Each version is read from the
            // file's assembly name.
            return dllNames.Where(x => File.Exists(Path.Combine(_dllFolder, x))).ToDictionary(x => x, x => AssemblyName.GetAssemblyName(Path.Combine(_dllFolder, x)).Version!);
        }

        public Assembly? GetDllAssembly(string dllName) => File.Exists(Path.Combine(_dllFolder, dllName)) ? Assembly.LoadFrom(Path.Combine(_dllFolder, dllName)) : null;
        public Type ControlBaseType() => typeof(ModuleControl);

        public IoTHubDevices GetIoTHubDevicesInstance()
        {
            // The instance is created once and cached. The IHttpClientFactory comes from a service
            // provider built only for it.
            return _ioTHubDevices ??= new IoTHubDevices(GetAccountManagerInstance(), this, new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());
        }

        public IAccountManager GetAccountManagerInstance() => _accountManager ??= new AzureAccountManager();
        public PrinterModel? GetPrinterModel(string machineid) => Model(machineid);
        public Func<JObject, Action<bool, JObject>, bool>? GetPrinterModelRequestFunction(string machineid) => Model(machineid) is PrinterModel model ? model.Request : null;
        public PrinterParameter? GetPrinterParameter(string machineid) => Model(machineid)?.PrinterParameter;
        public void SetPrinterListChangedNotificationHandler(NotifyCollectionChangedEventHandler handler) => Commander.PrinterList.CollectionChanged += handler;

        public void ProcessSocketCommand(string machineid, SocketCommand command) => Model(machineid)?.ProcessSocketCommand(command);
        /// <summary>
        /// Finds the first model whose port equals the address, and returns an empty string when
        /// none does.
        /// </summary>
        public string TranslateIPAddressToMachineid(IPAddress address) => Commander?.PrinterList.FirstOrDefault(x => address.Equals(x.Value.GetPort())).Key ?? string.Empty;
        /// <summary>
        /// An unknown machine, or a port that is not an IPAddress, gives IPAddress.Any rather than
        /// null.
        /// </summary>
        public IPAddress? TranslateMachineidToIPAddress(string machineid) => Model(machineid)?.GetPort() as IPAddress ?? IPAddress.Any;
        /// <summary>
        /// Gives the port only when it is held as a string, and null otherwise.
        /// </summary>
        public string? TranslateMachineidToSymbol(string machineid) => Model(machineid)?.GetPort() as string;
        /// <summary>
        /// Send results are ignored.
        /// </summary>
        public void SetSendResult(string machineid, SendResult result)
        {
        }
    }
}
