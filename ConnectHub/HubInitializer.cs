/*
 * ハブの部品を作ってつなぐ。Core の初期化インターフェースをすべて実装し、SQLiteAccessor、AzureAccountManager、
 * CloudUploader、DLLManager、IoTHubDevices、Communication、PrinterCommander、EventScheduler を持つ。
 * DLL はクラウドの DLL エンドポイントから DLL フォルダーにダウンロードし、ローカルのバージョンはファイルから読む。
 * Machine ID とアドレスの変換は PrinterCommander のプリンターモデルのポートから行う。
 */
using System.Collections.Specialized;
using System.Net;
using System.Reflection;
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub.Core.Cloud;
using BrivaVo.ConnectHub.Core.Cloud.API;
using BrivaVo.ConnectHub.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub.Core.Cloud.IoTHub;
using BrivaVo.ConnectHub.Core.Commander;
using BrivaVo.ConnectHub.Core.Communications;
using BrivaVo.ConnectHub.Core.Dlls;
using BrivaVo.ConnectHub.Core.Interface.Cloud;
using BrivaVo.ConnectHub.Core.Interface.Model;
using BrivaVo.ConnectHub.Core.LocalResource.SQLiteAccessor;
using BrivaVo.ConnectHub.Core.Scheduler;
using BrivaVo.ConnectHub.Core.Utility;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub
{
    /// <summary>
    /// A single object passed to every Core component. Each interface method answers from the
    /// components it owns, so lookups from one component to another go through here.
    /// </summary>
    public class HubInitializer : ICommunicationInitializer, IDLLManagerInitializer, IPrinterCommanderInitializer,
        IEventSchedulerInitializer, IIoTHubDevicesInitializer, IModelCloudUploaderInitializer, ISQLiteAccessorInitializer
    {
        /// <summary>
        /// The database file name inside the data folder, returned by GetDBFileName.
        /// </summary>
        private const string DB_FILE_NAME = "ConnectHub.db";

        private readonly string _dataFolder;
        /// <summary>
        /// The Dlls subfolder of the data folder. It is created in the constructor, so loading and
        /// downloading code can assume it exists.
        /// </summary>
        private readonly string _dllFolder;

        /// <summary>
        /// プリンターモデルに渡す D2C 要求と通知の関数を持つ
        /// </summary>
        private readonly CloudUploader _modelCloudUploader;

        /// <summary>
        /// 前回クラウドから取得したデフォルトDLLの一覧
        /// </summary>
        private Dictionary<string, Version>? _defaultDllVersions;

        public SQLiteAccessor Accessor { get; }
        public AzureAccountManager AccountManager { get; }
        public CloudUploader CloudUploader { get; }
        public DLLManager DLLManager { get; }
        public IoTHubDevices IoTHubDevices { get; }
        public Communication Communication { get; }
        public PrinterCommander PrinterCommander { get; }
        public EventScheduler EventScheduler { get; }

        /// <param name="dataFolder">SQLite ファイルとダウンロードしたDLLのフォルダー</param>
        /// <param name="cloudUrl">クラウドAPIのベースアドレス（オフラインなら null）</param>
        public HubInitializer(string dataFolder, string? cloudUrl)
        {
            _dataFolder = dataFolder;
            _dllFolder = Path.Combine(dataFolder, "Dlls");
            // CreateDirectory does nothing when the folder exists, and it also creates the data
            // folder if that is missing.
            Directory.CreateDirectory(_dllFolder);

            // 相対パスのエンドポイントがベースアドレスの下に付くよう、末尾を / にする
            Uri? baseAddress = string.IsNullOrEmpty(cloudUrl) ? null : new Uri(cloudUrl.EndsWith('/') ? cloudUrl : cloudUrl + "/");
            // All three named HttpClients share one base address. A base ending in /api becomes
            // /api/, so dlls/file resolves under /api/ instead of replacing api. With no cloud URL
            // the base address is null.
            var services = new ServiceCollection();
            foreach (var name in new[] { "D2C", "Notification", "CheckConnection" })
            {
                services.AddHttpClient(name, client => client.BaseAddress = baseAddress);
            }
            // The service provider is built only to obtain the factory and is not kept.
            var httpClientFactory = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

            // 後の部品ほど前の部品をこのクラス経由で使うので、この順に作る
            Accessor = new SQLiteAccessor(this);
            AccountManager = new AzureAccountManager();
            CloudUploader = new CloudUploader(httpClientFactory, AccountManager);
            // The cast picks the CloudUploader constructor that takes
            // IModelCloudUploaderInitializer, since this also implements other interfaces.
            _modelCloudUploader = new CloudUploader(httpClientFactory, (IModelCloudUploaderInitializer)this);
            DLLManager = new DLLManager(this);
            IoTHubDevices = new IoTHubDevices(AccountManager, this, httpClientFactory);
            Communication = new Communication(this);
            PrinterCommander = new PrinterCommander(Accessor, this);
            EventScheduler = new EventScheduler(this);
        }

        #region ISQLiteAccessorInitializer
        public string GetFolderPath() => _dataFolder;

        public string GetDBFileName() => DB_FILE_NAME;
        #endregion

        #region accessors
        public IAccountManager GetAccountManagerInstance() => AccountManager;

        /// <summary>
        /// Paired getters like these return the same object under two names.
        /// </summary>
        public IAccountManager GetAccountManagerInterface() => AccountManager;

        public DLLManager GetDllManagerInstance() => DLLManager;

        public DLLManager GetDLLManagerInstance() => DLLManager;

        public IoTHubDevices GetIoTHubDevicesInstance() => IoTHubDevices;

        public PrinterCommander GetPrinterCommanderInstance() => PrinterCommander;

        public ILocalResourceAccessor GetSQLiteAccessorInstance() => Accessor;

        public Func<JObject, Task<JObject>> GetD2CInvokeFunction() => CloudUploader.D2CInvoke;

        public Func<JObject, Task<bool>> GetNotificationInvokeFunction() => CloudUploader.NotificationInvoke;

        /// <summary>
        /// machineid is ignored, so every printer model gets the same delegates from
        /// _modelCloudUploader.
        /// </summary>
        public Func<JObject, Task<JObject>>? GetModelD2CInvokeFunction(string machineid) => _modelCloudUploader.D2CInvoke;

        public Func<JObject, Task<bool>>? GetModelNotificationInvokeFunction(string machineid) => _modelCloudUploader.NotificationInvoke;

        /// <summary>
        /// Passes on whatever SendingQueue returns for this machine; the signature allows null.
        /// </summary>
        public Func<SocketCommand, bool>? GetEnqueueFunction(string machineid) => Communication.SendingQueue.GetEnqueueFunction(machineid);

        public string DllFolderPath() => _dllFolder;
        #endregion

        #region printers
        /// <summary>
        /// ?. gives null while PrinterCommander isn't assigned yet, and == true turns that null
        /// into a miss.
        /// </summary>
        public PrinterModel? GetPrinterModel(string machineid)
        {
            // 受信スレッドは PrinterCommander より先に動き出すことがある
            return PrinterCommander?.PrinterList.TryGetValue(machineid, out var model) == true ? model : null;
        }

        public Func<JObject, Action<bool, JObject>, bool>? GetPrinterModelRequestFunction(string machineid)
        {
            // Returns the model's Request as a delegate bound to that model, or null when no model
            // is registered.
            return GetPrinterModel(machineid) is PrinterModel model ? model.Request : null;
        }

        public PrinterParameter? GetPrinterParameter(string machineid)
        {
            return GetPrinterModel(machineid)?.PrinterParameter;
        }

        public void SetPrinterListChangedNotificationHandler(NotifyCollectionChangedEventHandler handler)
        {
            // A Reset event carries no items, so the handler has to read the printers from the
            // sender list itself.
            PrinterCommander.PrinterList.CollectionChanged += handler;
            // 登録前に追加されたプリンターも渡す
            handler(PrinterCommander.PrinterList, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void ProcessSocketCommand(string machineid, SocketCommand command)
        {
            // A command for an unknown machine ID is dropped without any error.
            GetPrinterModel(machineid)?.ProcessSocketCommand(command);
        }

        public string TranslateIPAddressToMachineid(IPAddress address)
        {
            // Scans every printer in order, and the first one whose port is an equal IPAddress
            // wins. USB ports are strings and never match. No match returns an empty string.
            foreach (var printer in PrinterCommander?.PrinterList ?? Enumerable.Empty<KeyValuePair<string, PrinterModel>>())
            {
                if (printer.Value.GetPort() is IPAddress port && port.Equals(address))
                {
                    return printer.Key;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// アドレスのないプリンターは 0.0.0.0（各 Sender はオフラインとして扱う）
        /// </summary>
        public IPAddress? TranslateMachineidToIPAddress(string machineid)
        {
            // The as-cast gives null for a USB symbol or an unknown machine, and ?? turns that
            // into IPAddress.Any, so despite the signature the result is never null.
            return GetPrinterModel(machineid)?.GetPort() as IPAddress ?? IPAddress.Any;
        }

        public string? TranslateMachineidToSymbol(string machineid)
        {
            // Null for IP printers, for unknown machine IDs and for unset ports.
            return GetPrinterModel(machineid)?.GetPort() as string;
        }

        public void SetSendResult(string machineid, SendResult result)
        {
            // A failure is only logged; nothing is retried or stored here.
            if (result != SendResult.NO_ERROR)
            {
                Log.logger.Error($"Failed to send to {machineid}. ({result})");
            }
        }
        #endregion

        #region DLLs
        /// <summary>
        /// Returned to DLLManager as the base type for module controls.
        /// </summary>
        public Type ControlBaseType() => typeof(ModuleControl);

        public Assembly? GetDllAssembly(string dllName)
        {
            // Only files directly inside the DLL folder are considered. A missing file or a failed
            // load gives null.
            var path = Path.Combine(_dllFolder, dllName);
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                return Assembly.LoadFrom(path);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Dictionary<string, Version> GetLocalDllVersions(HashSet<string> dllNames)
        {
            var versions = new Dictionary<string, Version>();
            foreach (var name in dllNames)
            {
                var path = Path.Combine(_dllFolder, name);
                try
                {
                    // The version comes from the assembly metadata. GetAssemblyName throws for a
                    // file that isn't an assembly, and the catch below absorbs that.
                    if (File.Exists(path) && AssemblyName.GetAssemblyName(path).Version is Version version)
                    {
                        versions[name] = version;
                    }
                }
                catch (Exception)
                {
                    // 読めないファイルはないものとして扱い、ダウンロードし直させる
                }
            }
            return versions;
        }

        public async Task<Dictionary<string, Version>> GetDefaultDllVersions(bool refresh)
        {
            if (refresh || _defaultDllVersions == null)
            {
                _defaultDllVersions = await RequestDllVersions("dlls/defaults", new JObject());
            }
            // Returns a copy so callers can't change the cache. A failed request caches an empty
            // dictionary, which stays until the next refresh.
            return new Dictionary<string, Version>(_defaultDllVersions);
        }

        public async Task<Dictionary<string, Version>> GetLatestVersions(HashSet<string> dllNames)
        {
            // Empty names are dropped, and no names left means no request. The rest are sent as
            // one comma-joined string: A.dll and B.dll become names=A.dll,B.dll.
            var names = dllNames.Where(x => !string.IsNullOrEmpty(x)).ToList();
            if (names.Count == 0)
            {
                return new Dictionary<string, Version>();
            }
            return await RequestDllVersions("dlls/versions", new JObject { ["names"] = string.Join(",", names) });
        }

        /// <summary>
        /// クラウドが返す [{name, version}] を辞書にする。失敗時は空
        /// </summary>
        private async Task<Dictionary<string, Version>> RequestDllVersions(string endpoint, JObject param)
        {
            // Sends the endpoint, a Get method and the parameters through CloudUploader's D2C
            // delegate, and reads back the content.
            var content = await MachineInfo.InvokeForContent(new JObject { ["endpoint"] = endpoint, ["method"] = "Get", ["param"] = param }, CloudUploader.D2CInvoke);
            var versions = new Dictionary<string, Version>();
            // Content that isn't a JSON array gives no items. An item without a name, or whose
            // version won't parse (for example x), is skipped. A repeated name keeps its last
            // entry.
            foreach (var item in JsonParser.FromObject<JArray>(content) ?? new JArray())
            {
                var name = JsonParser.ToObject<string>(item["name"]);
                if (!string.IsNullOrEmpty(name) && Version.TryParse(JsonParser.ToObject<string>(item["version"]), out var version))
                {
                    versions[name] = version;
                }
            }
            return versions;
        }

        public async Task<bool> DownloadDLLs(HashSet<string> filenameList)
        {
            // Stays true only if every file downloads; one failure doesn't stop the remaining
            // files.
            var result = true;
            foreach (var name in filenameList)
            {
                // Each file is requested separately, and the requests are awaited one after
                // another.
                var content = await MachineInfo.InvokeForContent(new JObject { ["endpoint"] = "dlls/file", ["method"] = "Get", ["param"] = new JObject { ["name"] = name } }, CloudUploader.D2CInvoke);
                byte[]? data = null;
                try
                {
                    // The data field holds Base64. A missing field becomes an empty string, which
                    // decodes to zero bytes, while bad Base64 throws FormatException and leaves
                    // data null. Both cases are treated as failure below.
                    data = Convert.FromBase64String(JsonParser.ToObject<string>(JsonParser.FromObject<JObject>(content)?["data"]) ?? string.Empty);
                }
                catch (FormatException)
                {
                }
                if (data == null || data.Length == 0)
                {
                    Log.logger.Error($"Failed to download {name}.");
                    result = false;
                    continue;
                }
                // The bytes go to a .download file first and are then moved over the real name
                // with overwrite, so a half-written file never sits under the DLL's name.
                var temporary = Path.Combine(_dllFolder, name + ".download");
                await File.WriteAllBytesAsync(temporary, data);
                File.Move(temporary, Path.Combine(_dllFolder, name), true);
                Log.logger.Info($"Downloaded {name}.");
            }
            return result;
        }
        #endregion
    }
}
