/*
 * Runs the hub's start-up and its background work. SplashProcess walks a stage machine: it loads
 * stored hub settings, then checks sign-in, the root certificate, the mail key, the default DLLs
 * and the subscription. It then hooks the printer commander's list and resolves the printer search
 * types from loaded DLLs by reflection. Only on reaching FINISH does it start four endless loops,
 * which search for network and USB printers every minute, check hub and DLL versions about once a
 * day, and refresh nicknames hourly or after a printer is added. Printer additions subscribe to
 * model changes, which send Initialize and Sync requests, and the first tracked sync starts a
 * one-off connection health report. In offline mode the cloud steps are skipped or treated as
 * passed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using BrivaVo.Common;
using BrivaVo.Common.Interface;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub.Core.Cloud;
using BrivaVo.ConnectHub.Core.Cloud.API;
using BrivaVo.ConnectHub.Core.Commander;
using BrivaVo.ConnectHub.Core.Dlls;
using BrivaVo.ConnectHub.Core.Utility;

namespace BrivaVo.ConnectHub.Core.Scheduler;

/// <summary>
/// Exposes the splash stage, the update flags, auto-registration and UDP failure as properties that
/// raise change notifications, so a view can bind to them while the splash and the loops run.
/// </summary>
public class EventScheduler : NotificationObject
{
    /// <summary>
    /// Supplies every collaborator: the account manager, DLL manager, printer commander, storage
    /// accessor and cloud invoke function. Only the invoke function and the accessor are captured
    /// in the constructor; the other getters are called again at each use.
    /// </summary>
    private readonly IEventSchedulerInitializer _initializer;

    /// <summary>
    ///     プリンタのチェックを定期的に行うためのタスク
    /// </summary>
    private readonly Task PeriodicPrinterCheckTask;

    /// <summary>
    ///     Connect Hubのバージョンチェックを定期的に行うためのタスク
    /// </summary>
    private readonly Task PeriodicConnectHubVersionCheckTask;

    /// <summary>
    ///     DLLのバージョンチェックを定期的に行うためのタスク
    /// </summary>
    private readonly Task PeriodicDllVersionCheckTask;

    /// <summary>
    ///     プリンターニックネームのチェックを定期的に行うためのタスク
    /// </summary>
    private readonly Task PeriodicNicknameCheckTask;

    /// <summary>
    /// Connect Hub version
    /// </summary>
    private readonly Version _connectHubVersion;

    /// <summary>
    /// Cloud request function taken once from the initializer. It takes a JObject with endpoint,
    /// method and param, and returns a JObject that callers probe for result, statuscode and
    /// content.
    /// </summary>
    private readonly Func<JObject, Task<JObject>> _d2CInvoke;

    /// <summary>
    /// Storage accessor used only for the hub settings table.
    /// </summary>
    private readonly ILocalResourceAccessor _accessor;

    /// <summary>
    /// オンラインモードフラグ
    /// </summary>
    public bool OnlineMode { get; private set; } = true;

    /// <summary>
    /// プリンタ自動検出ON/OFF
    /// </summary>
    private bool _isAutoRegisterEnable = true;

    /// <summary>
    /// Resolved by reflection in the PRINTER_SEARCH stage and null until then, so the printer loops
    /// return early if they run before it; ??= keeps the first resolved type across repeated
    /// passes.
    /// </summary>
    private Type? searcherType;
    private Type? printerInfoType;

    private Type? searcherUSBType;
    private Type? USBInfoType;

    /// <summary>
    /// The stage of splash screen
    /// </summary>
    private SplashProcessStage _splashStage;

    public EventScheduler(IEventSchedulerInitializer initializer)
    {
        _initializer = initializer;
        PeriodicPrinterCheckTask = new Task<Task>(PeriodicPrinterCheck);
        PeriodicConnectHubVersionCheckTask = new Task<Task>(PeriodicConnectHubVersionCheck);
        PeriodicDllVersionCheckTask = new Task<Task>(PeriodicDllVersionCheck);
        PeriodicNicknameCheckTask = new Task<Task>(PeriodicNicknameCheck);
        _connectHubVersion = new Version(Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0");
        _d2CInvoke = initializer.GetD2CInvokeFunction();
        _accessor = initializer.GetSQLiteAccessorInstance();
    }

    /// <summary>
    /// The setter raises PropertyChanged only on a real change, so bound views see each stage
    /// transition once.
    /// </summary>
    public SplashProcessStage SplashStage
    {
        get => _splashStage;
        private set
        {
            if (value != _splashStage)
            {
                _splashStage = value;
                RaisePropertyChanged();
            }
        }
    }

    #region Hub Setting
    /// <summary>
    /// Settings are stored as rows keyed by Type, each with a Value string and a change time;
    /// AutoRegistration is the only type used here.
    /// </summary>
    private const string TABLE_HUB_SETTING = "HubSettingsTable";

    private const string COLUMN_TYPE = "Type";
    private const string COLUMN_VALUE = "Value";
    private const string COLUMN_CHANGE_DATETIME = "ChangeDateTime";

    private const string TYPE_AUTO_REGISTRATION = "AutoRegistration";

    /// <summary>
    /// Ensures the table exists, reads all rows, applies any stored AutoRegistration value, and
    /// inserts a row with the current default (true) when none was found. For example, an empty
    /// table leaves _isAutoRegisterEnable true and creates the row AutoRegistration = True.
    /// </summary>
    private async Task LoadHubSettings()
    {
        ResourceList ConstraintList = new();
        ResourceList UpdateData = new();
        ResourceList InsertData = new();

        ConstraintList.Data.Add(new ResourceList.Resource { Title = COLUMN_TYPE, DataType = "TEXT", Data = string.Empty });
        UpdateData.Data.Add(new ResourceList.Resource { Title = COLUMN_VALUE, DataType = "TEXT", Data = string.Empty });
        UpdateData.Data.Add(new ResourceList.Resource { Title = COLUMN_CHANGE_DATETIME, DataType = "TEXT", Data = BrivaVo.Common.Utility.DateTime.DatetimeStrFormat(DateTimeOffset.Now) });
        // Passes Type as the constraint column and Value and ChangeDateTime as the other columns;
        // the returned value is discarded.
        _ = await _accessor.Initialize(TABLE_HUB_SETTING, ConstraintList, UpdateData);


        List<ResourceList> data = await _accessor.ReadData(TABLE_HUB_SETTING, InsertData);

        // Starts with every expected setting type. Each type found in storage is removed, and a
        // row is created for each one that remains.
        List<string> features = new();
        features.Add(TYPE_AUTO_REGISTRATION);
        foreach (var item in data)
        {
            string type = item.Data.Find(x => x.Title == COLUMN_TYPE)?.Data?.ToString() ?? string.Empty;
            string value = item.Data.Find(x => x.Title == COLUMN_VALUE)?.Data?.ToString() ?? string.Empty;
            if (type == TYPE_AUTO_REGISTRATION)
            {
                // Convert.ToBoolean accepts True or False in any letter case; any other stored
                // text throws FormatException, which propagates out of SplashProcess.
                _isAutoRegisterEnable = Convert.ToBoolean(value);
                features.Remove(TYPE_AUTO_REGISTRATION);
            }
        }

        foreach (var item in features)
        {
            if (item == TYPE_AUTO_REGISTRATION)
            {
                await CreateHubSettings(TYPE_AUTO_REGISTRATION, _isAutoRegisterEnable.ToString());
            }
        }
    }

    /// <summary>
    /// Rewrites Value and ChangeDateTime on the row whose Type matches. It is started without
    /// awaiting from the IsAutoRegisterEnable setter, so its failures are not observed there.
    /// </summary>
    private async Task UpdateHubSettings(string type, string value)
    {
        ResourceList ConstraintList = new();
        ResourceList UpdateData = new();

        ConstraintList.Data.Add(new ResourceList.Resource { Title = COLUMN_TYPE, DataType = "TEXT", Data = type });
        UpdateData.Data.Add(new ResourceList.Resource { Title = COLUMN_VALUE, DataType = "TEXT", Data = value });
        UpdateData.Data.Add(new ResourceList.Resource { Title = COLUMN_CHANGE_DATETIME, DataType = "TEXT", Data = BrivaVo.Common.Utility.DateTime.DatetimeStrFormat(DateTimeOffset.Now) });
        await _accessor.UpdateData(TABLE_HUB_SETTING, ConstraintList, UpdateData);
    }

    /// <summary>
    /// Inserts a new row; it is called only when LoadHubSettings found no row for the type.
    /// </summary>
    private async Task CreateHubSettings(string type, string value)
    {
        ResourceList CreateData = new();

        CreateData.Data.Add(new ResourceList.Resource { Title = COLUMN_TYPE, DataType = "TEXT", Data = type });
        CreateData.Data.Add(new ResourceList.Resource { Title = COLUMN_VALUE, DataType = "TEXT", Data = value });
        CreateData.Data.Add(new ResourceList.Resource { Title = COLUMN_CHANGE_DATETIME, DataType = "TEXT", Data = BrivaVo.Common.Utility.DateTime.DatetimeStrFormat(DateTimeOffset.Now) });
        await _accessor.CreateData(TABLE_HUB_SETTING, CreateData);
    }
    #endregion

    #region Splash Process
    #region Step Account
    /// <summary>
    /// アカウント情報初期化
    /// </summary>
    private async Task<bool> IsSignIn()
    {
        // Offline mode counts as signed in, so the account lookup is skipped.
        return (!OnlineMode) || (await _initializer.GetAccountManagerInterface().CompanyContext()).IsSignin;
    }
    #endregion

    #region Step Hub Latest
    /// <summary>
    /// ConnectHubの最新バージョンを取得する情報
    /// </summary>
    private async Task CheckHubLatest()
    {
        // Offline, the update flag keeps its previous value.
        if (OnlineMode)
        {
            IsExistsLatestCunnectHubVersion = await ConnectHubVersionChecker.CheckHubUpdate(_d2CInvoke, _connectHubVersion);
        }
    }
    #endregion

    #region Step Certificate
    /// <summary>
    /// 証明書が配置されているかどうか確認をする。
    /// </summary>
    private bool CheckCertificate()
    {
        // Only a certificate with this exact thumbprint counts.
        string thumbprint = "df3c24f9bfd666761b268073fe06d1cc8d4f82a4";

        // Searches the local machine root store. Both Find calls pass validOnly true, so only
        // certificates that are also currently valid and that validate are kept.
        X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        // OpenExistingOnly makes Open throw rather than create the store when it is missing.
        store.Open(OpenFlags.OpenExistingOnly);
        X509Certificate2Collection certificateCollection = store.Certificates
            .Find(X509FindType.FindByTimeValid, System.DateTime.Now, true)
            .Find(X509FindType.FindByThumbprint, thumbprint, true);
        if (certificateCollection.Count == 0)
        {
            // 証明書無し
            return false;
        }

        return true;
    }
    #endregion

    #region Step Send Grid
    /// <summary>
    /// Send GridのAPIキーを初期化する
    /// </summary>
    private async Task GetSendGridAPIKey()
    {
        // Offline, the key is left unset.
        if (!OnlineMode)
        {
            return;
        }
        JObject json = new()
        {
            ["endpoint"] = "sendgrid/apikey",
            ["method"] = "Get",
            // 送信パラメータ
            ["param"] = new JObject()
        };
        var res = await _initializer.GetD2CInvokeFunction().Invoke(json);
        if (res.ContainsKey("result"))
        {
            bool? result = JsonParser.ToObject<bool?>(res["result"]);
            // The key is stored only when result is true, statuscode equals the text OK (the enum
            // name of HttpStatusCode.OK, not 200) and content is present. Any other response
            // leaves the key unchanged and raises no error.
            if ((result ?? false) == true && res.ContainsKey("statuscode") && JsonParser.ToObject<string>(res["statuscode"]) == $"{System.Net.HttpStatusCode.OK}" && res.ContainsKey("content"))
            {
                // content holds a JSON string that is parsed a second time. A missing or
                // unparsable string becomes an empty object, and then the missing key field sets
                // nothing.
                JObject content = JsonParser.DeserializeObject<JObject>(JsonParser.ToObject<string>(res["content"]) ?? "{}", false) ?? new();
                if (content.ContainsKey("key"))
                {
                    _initializer.GetAccountManagerInterface().SetSendGridAPIKey(JsonParser.ToObject<string>(content["key"]) ?? string.Empty);
                }
            }
        }
    }
    #endregion

    #region Step Default DLL
    /// <summary>
    /// デフォルトのDLLを同期する。
    /// </summary>
    private async Task<bool> SyncDefaultDll()
    {
        // Offline always passes; online, the DLL manager's sync result decides whether the splash
        // may continue.
        return !OnlineMode || await _initializer.GetDllManagerInstance().SyncDefaultDlls();
    }
    #endregion

    #region Step Printer Commander
    /// <summary>
    /// プリンターコマンダーの初期化を行います。
    /// </summary>
    private async Task InitializePrinterCommander()
    {
        // Subscribes before Initialize, so printers added during initialization also reach
        // PrinterList_CollectionHandler.
        _initializer.GetPrinterCommanderInstance().PrinterList.CollectionChanged += PrinterList_CollectionHandler;

        await _initializer.GetPrinterCommanderInstance().Initialize();
    }
    #endregion

    #region Step Default DLL Check
    /// <summary>
    /// デフォルトのDLLが最新バージョンか確認する
    /// </summary>
    private async Task<bool> CheckDllLatest()
    {
        if (OnlineMode)
        {
            // Both checks always run. The result is true only when neither reports an update, so
            // true means already latest.
            var b_default = !await _initializer.GetDllManagerInstance().CheckDefaultDllUpdate();

            var b_series = !await _initializer.GetDllManagerInstance().CheckSeriesDllUpdate();
            return b_default && b_series;
        }

        return true;
    }
    #endregion

    /// <summary>
    /// スプラッシュ処理
    /// </summary>
    public async Task<bool> SplashProcess(bool online)
    {
        // Stored for the whole object, so the later periodic version checks read it too.
        OnlineMode = online;

        // Each pass handles the current stage and moves SplashStage on; break continues the loop,
        // while return ends the splash with false at a failure stage or with true at FINISH.
        // Because the stage is a field, a later call resumes where the previous one stopped.
        while (true)
        {
            switch (SplashStage)
            {
            case SplashProcessStage.INITIALIZE:

                SplashStage = SplashProcessStage.LOAD_HUB_SETTINGS;

                Log.logger.Info("Start to initialize.");

                break;
            case SplashProcessStage.LOAD_HUB_SETTINGS:
                await LoadHubSettings();

                SplashStage = SplashProcessStage.ACCOUNT_CHECK;

                Log.logger.Info("Load hub settings - Completed");

                break;
            // On failure, false is returned with the stage at NO_SIGNIN. The next call goes
            // through the NO_SIGNIN case back to ACCOUNT_CHECK, so sign-in is retried without
            // reloading the settings.
            case SplashProcessStage.ACCOUNT_CHECK:

                if (!await IsSignIn())
                {

                    SplashStage = SplashProcessStage.NO_SIGNIN;
                    return false;
                }
                // D2C API: Sample（コネクトハブからログインユーザのメールアドレスやコネクトハブのバージョンをクラウド上に送信）
                await ConnectHubInfo.PutConnectHubSigninInfo(new Version(Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0"), _d2CInvoke);

                SplashStage = SplashProcessStage.CHECK_CERTIFICATE;
                Log.logger.Info("Account check - Completed");
                break;
            // A missing certificate returns false with the stage at NO_CERTIFICATE.
            case SplashProcessStage.CHECK_CERTIFICATE:
                if (!CheckCertificate())
                {
                    SplashStage = SplashProcessStage.NO_CERTIFICATE;
                    return false;
                }
                SplashStage = SplashProcessStage.GET_SEND_GRID_API_KEY;
                Log.logger.Info("Check certificate - Completed");
                break;
            case SplashProcessStage.GET_SEND_GRID_API_KEY:
                await GetSendGridAPIKey();

                SplashStage = SplashProcessStage.SYNC_DEFAULT_DLL;
                Log.logger.Info("Get SendGrid API key - Completed.");
                break;
            // A failed sync returns false. The next call passes through FAILED_SYNC_DEFAULT_DLL,
            // logs the error and retries the sync.
            case SplashProcessStage.SYNC_DEFAULT_DLL:

                if (!await SyncDefaultDll())
                {
                    SplashStage = SplashProcessStage.FAILED_SYNC_DEFAULT_DLL;
                    return false;
                }

                SplashStage = SplashProcessStage.CHECK_SUBSCRIPTION;
                Log.logger.Info("Syncronize default dlls - Completed.");
                break;
            case SplashProcessStage.CHECK_SUBSCRIPTION:
                // The plan is stored on the account manager without any check, so the splash
                // always proceeds past this stage.
                var subscriptionPlan = await UserInfo.CheckSubscription(_d2CInvoke);
                _initializer.GetAccountManagerInterface().SubscriptionPlan = subscriptionPlan;

                SplashStage = SplashProcessStage.INIT_PRINTER_COMMANDER;
                Log.logger.Info("Check subscription - Completed");

                Log.logger.Info($"Plan : {_initializer.GetAccountManagerInterface().SubscriptionPlan}");
                break;
            case SplashProcessStage.INIT_PRINTER_COMMANDER:

                await InitializePrinterCommander();
                SplashStage = SplashProcessStage.PRINTER_SEARCH;
                Log.logger.Info("Initialize PrinterCommander - Completed.");
                break;
            case SplashProcessStage.PRINTER_SEARCH:
                DLLManager dllManager = _initializer.GetDllManagerInstance();

                // Looks up the network and USB search assemblies by file name, then resolves their
                // types by full name.
                var searchAssembly = dllManager.GetDllAssembly("EVLEBEXPrinterSearch.dll");
                var usbSearchAssembly = dllManager.GetDllAssembly("USBPrinterSearch.dll");

                searcherType ??= searchAssembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterSearcher");
                printerInfoType ??= searchAssembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterInfo");

                // Because ?? throw covers the whole expression, a missing USB assembly or type
                // throws TypeLoadException straight out of SplashProcess. Only missing network
                // types lead to DEFAULT_DLL_TYPE_ERROR.
                searcherUSBType ??= usbSearchAssembly?.GetType("BrivaVo.USBPrinterSearch.USBPrinterSearcher") ?? throw new TypeLoadException();
                USBInfoType ??= usbSearchAssembly?.GetType("BrivaVo.USBPrinterSearch.PrinterInfo") ?? throw new TypeLoadException();

                // Returns false here. The next call logs the error and goes back to
                // SYNC_DEFAULT_DLL, so the DLLs are synced and the types are looked up again.
                if (searcherType == null || printerInfoType == null)
                {
                    SplashStage = SplashProcessStage.DEFAULT_DLL_TYPE_ERROR;
                    return false;
                }

                SplashStage = SplashProcessStage.FINISH;
                Log.logger.Info("Start to search printer.");
                break;
            case SplashProcessStage.FINISH:
                Log.logger.Info("Start to execute periodic processes.");
                StartPeriodicProcess();

                Log.logger.Info("Finish initializing.");
                return true;
            case SplashProcessStage.NO_SIGNIN:

                SplashStage = SplashProcessStage.ACCOUNT_CHECK;
                break;
            case SplashProcessStage.NO_CERTIFICATE:

                SplashStage = SplashProcessStage.CHECK_CERTIFICATE;
                break;
            case SplashProcessStage.FAILED_SYNC_DEFAULT_DLL:

                SplashStage = SplashProcessStage.SYNC_DEFAULT_DLL;
                Log.logger.Error("Failed to syncronize default DLL.");
                break;
            case SplashProcessStage.DEFAULT_DLL_TYPE_ERROR:

                SplashStage = SplashProcessStage.SYNC_DEFAULT_DLL;
                Log.logger.Error("Default DLL type error.");
                break;

            // Any stage without a case ends the splash with false.
            default:
                return false;
            }

        }
    }

    /// <summary>
    ///スプラッシュの処理完了後、定期処理を実行する
    /// </summary>
    public void StartPeriodicProcess()
    {
        // Each task is started only while it is still in the Created state, so reaching FINISH
        // again does not restart a loop that is already running.
        if (PeriodicPrinterCheckTask.Status == TaskStatus.Created)
            PeriodicPrinterCheckTask.Start();
        if (PeriodicConnectHubVersionCheckTask.Status == TaskStatus.Created)
            PeriodicConnectHubVersionCheckTask.Start();
        if (PeriodicDllVersionCheckTask.Status == TaskStatus.Created)
            PeriodicDllVersionCheckTask.Start();
        if (PeriodicNicknameCheckTask.Status == TaskStatus.Created)
            PeriodicNicknameCheckTask.Start();
    }

    #endregion


    /// <summary>
    /// Connect Hubのバージョンが最新かどうか
    /// </summary>
    private bool _isExistsLatestCunnectHubVersion;
    /// <summary>
    /// Set from the version checker's result by CheckHubLatest. It notifies only on a real change.
    /// </summary>
    public bool IsExistsLatestCunnectHubVersion
    {
        get => _isExistsLatestCunnectHubVersion;
        set
        {
            if (_isExistsLatestCunnectHubVersion != value)
            {
                _isExistsLatestCunnectHubVersion = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// DLLのバージョンが最新かどうか
    /// </summary>
    private bool _isExistsLatestDllVersion;
    /// <summary>
    /// Holds the negation of CheckDllLatest, so true means a DLL update is available.
    /// </summary>
    public bool IsExistsLatestDllVersion
    {
        get => _isExistsLatestDllVersion;
        set
        {
            if (_isExistsLatestDllVersion != value)
            {
                _isExistsLatestDllVersion = value;
                RaisePropertyChanged();
            }
        }
    }

    /// <summary>
    /// A new value is written to the settings table without awaiting, and setting the same value
    /// does nothing. The flag gates registration in the network search and the whole USB search.
    /// </summary>
    public bool IsAutoRegisterEnable
    {
        get => _isAutoRegisterEnable;
        set
        {
            if (value == _isAutoRegisterEnable)
            {
                return;
            }
            _isAutoRegisterEnable = value;
            _ = UpdateHubSettings(TYPE_AUTO_REGISTRATION, value.ToString());
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// Is failed to create UDP socket?
    /// </summary>
    private bool _isFailedUDPConnection;

    /// <summary>
    /// Unlike the other properties, this one notifies on every set, even when the value is
    /// unchanged.
    /// </summary>
    public bool IsFailedUDPConnection
    {
        get => _isFailedUDPConnection;
        set
        {
            _isFailedUDPConnection = value;
            RaisePropertyChanged();
        }
    }

    /// <summary>
    /// プリンタのチェックを定期的に行う
    /// </summary>
    private async Task PeriodicPrinterCheck()
    {
        // Runs forever: one network search, one USB search, then a 60-second pause, so a slow
        // search stretches the interval. Nothing here catches exceptions, so one thrown from
        // ExecutemDNSCheck ends the loop.
        while (true)
        {
            await ExecutemDNSCheck();
            await ExecuteUSBCheck();

            await Task.Delay(60 * 1000);
        }
    }

    #region Printer Search
    /// <summary>
    /// mDNSでプリンターの探索 + 接続確認を実行する
    /// </summary>
    private async Task ExecutemDNSCheck()
    {
        // Returns early until the splash has resolved the types.
        if (searcherType == null || printerInfoType == null)
        {
            return;
        }
        // Calls the static SearchPrinter method by reflection with a null target. Its result must
        // be a Task<List<object>>; anything else throws InvalidCastException.
        var returnList = await ((searcherType.InvokeMember("SearchPrinter",
                                                     BindingFlags.InvokeMethod,
                                                     null,
                                                     null,
                                                     null) as Task<List<object>>)
                                                ?? throw new InvalidCastException());
        if (returnList == null)
        {
            throw new InvalidCastException();
        }
        foreach (var item in returnList)
        {
            // Each entry must be exactly printerInfoType; even a subtype throws.
            if (item.GetType() != printerInfoType)
            {
                throw new InvalidCastException();
            }
            string machineid = (printerInfoType.InvokeMember("Machineid"
                                                     , BindingFlags.GetProperty
                                                     , null
                                                     , item
                                                     , null) as string)
                                                ?? throw new InvalidCastException();

            // Entries with an empty machine id are skipped before their other properties are read.
            if (string.IsNullOrEmpty(machineid))
            {
                continue;
            }
            string version = (printerInfoType.InvokeMember("Version"
                    , System.Reflection.BindingFlags.GetProperty
                    , null
                    , item
                    , null) as string)
                ?? throw new InvalidCastException();

            IPAddress address = (printerInfoType.InvokeMember("Address"
                    , BindingFlags.GetProperty
                    , null
                    , item
                    , null) as IPAddress)
                ?? throw new InvalidCastException();
            
            string dllName = (printerInfoType.InvokeMember("DllName"
                    , System.Reflection.BindingFlags.GetProperty
                    , null
                    , item
                    , null) as string)
                ?? throw new InvalidCastException();

            PrinterCommander printerCommander = _initializer.GetPrinterCommanderInstance();
            // For a known printer, the port is set to the found address; if SetPort returns false,
            // the duplicate-address sweep below is skipped for this entry. An unknown printer is
            // registered only when auto-registration is on, and a change to IP connection is then
            // requested in the background.
            if (printerCommander.PrinterList.TryGetValue(machineid, out var printerModel))
            {
                if (!printerModel.SetPort(address))
                    continue;
            }
            else
            {
                if (IsAutoRegisterEnable)
                {
                    await printerCommander.RegisterPrinter(machineid, version, address, dllName);
                    if (printerCommander.PrinterList.TryGetValue(machineid, out var tmpPrinterModel))
                    {
                        // Not awaited, so the search goes on while the setting change runs, and
                        // exceptions from it are not observed.
                        _ = Task.Run(async () =>
                                await printerCommander.RequestChangePrinterConnectSetting(tmpPrinterModel,
                                                                                      PrinterConnectSettingsEnum.IP,
                                                                                      true,
                                                                                      false));
                    }
                }
            }

            // Any other printer that still holds this address loses it to the machine id found
            // now. Its port is reset to the all-zero address and, unless it is connecting, it is
            // marked Error. For example, if printer A held address X and printer B is now found at
            // X, A's port is cleared.
            foreach (var printer in printerCommander.PrinterList)
            {
                if (object.Equals(printer.Value.GetPort(), address)
                    && !printer.Key.Equals(machineid))
                {
                    printer.Value.SetPort(IPAddress.Any);
                    if (printer.Value.ConnectionStatus != PrinterConnectStatusEnum.Connecting)
                    {
                        // 自動接続が有効時以外はすべて手動接続扱いなので、切断状態に変更する
                        printer.Value.ConnectionStatus = PrinterConnectStatusEnum.Error;
                    }
                }
            }
        }
    }

    private async Task ExecuteUSBCheck()
    {
        // Unlike the network search, the USB search does nothing at all when auto-registration is
        // off, so known USB printers are not revisited.
        if (!IsAutoRegisterEnable)
            return;

        if (USBInfoType == null || searcherUSBType == null)
            return;

        // Any exception, including the casts below, goes only to the debug output, and the
        // periodic loop continues.
        try
        {
            PrinterCommander printerCommander = _initializer.GetPrinterCommanderInstance();

            var returnList = await ((searcherUSBType.InvokeMember("SearchPrinters",
                                                         BindingFlags.InvokeMethod,
                                                         null,
                                                         null,
                                                         null) as Task<List<object>>)
                                                    ?? throw new InvalidCastException());
            if (returnList != null)
            {
                foreach (var item in returnList)
                {
                    string machineid = (USBInfoType.InvokeMember("Machineid",
                                                        BindingFlags.GetProperty,
                                                        null,
                                                        item,
                                                        null) as string)
                            ?? throw new InvalidCastException();

                    string version = (USBInfoType.InvokeMember("Version",
                                                        System.Reflection.BindingFlags.GetProperty,
                                                        null,
                                                        item,
                                                        null) as string)?? throw new InvalidCastException();

                    string dllName = (USBInfoType.InvokeMember("DllName",
                                                        System.Reflection.BindingFlags.GetProperty,
                                                        null,
                                                        item,
                                                        null) as string)
                            ?? throw new InvalidCastException();

                    string symbolicName = (USBInfoType.InvokeMember("SymbolicName",
                                                        System.Reflection.BindingFlags.GetProperty,
                                                        null,
                                                        item,
                                                        null) as string)
                            ?? throw new InvalidCastException();

                    // Only new, non-empty machine ids are registered. Printers already in the list
                    // are skipped, and no port or path is updated for them.
                    if (string.IsNullOrEmpty(machineid)
                        || printerCommander.PrinterList.TryGetValue(machineid, out var printerModel))
                    {
                        continue;
                    }

                    // USB registration passes the symbolic name where the network path passes an
                    // address.
                    await printerCommander.RegisterPrinter(machineid,
                                                            version,
                                                            symbolicName,
                                                            dllName);
                    if (printerCommander.PrinterList.TryGetValue(machineid, out var tmpPrinterModel))
                    {
                        _ = Task.Run(async () =>
                                await printerCommander.RequestChangePrinterConnectSetting(tmpPrinterModel,
                                                                                        PrinterConnectSettingsEnum.USB,
                                                                                        true,
                                                                                        false));
                    }
                }
            }
        }
        catch(Exception e)
        {
            System.Diagnostics.Debug.WriteLine(e.StackTrace);
        }
    }
    #endregion
    /// <summary>
    /// Asks the cloud for the nicknames of the given ids and copies them onto printers still in the
    /// list. An empty nickname is stored as null, and ids no longer in the list are ignored.
    /// </summary>
    private async Task UpdatePrinterNickname(System.Collections.Generic.List<string> machineList)
    {
        List<MachineInfo.NicknameClass> nicknames = await MachineInfo.GetNickname(machineList, _d2CInvoke);

        foreach (MachineInfo.NicknameClass nickname in nicknames)
        {
            if (_initializer.GetPrinterCommanderInstance().PrinterList.ContainsKey(nickname.Machineid))
            {
                if (string.IsNullOrEmpty(nickname.Nickname))
                {
                    _initializer.GetPrinterCommanderInstance().PrinterList[nickname.Machineid].Nickname
            = null!;
                }
                else
                {
                    _initializer.GetPrinterCommanderInstance().PrinterList[nickname.Machineid].Nickname
                        = nickname.Nickname;
                }
            }
        }
    }

    /// <summary>
    /// 各プリンタモデルを初回設定したことを示す情報.
    /// </summary>
    private bool bAddedPrinterModel = false;

    /// <summary>
    /// プリンタが有効になったことを伝える
    /// </summary>
    /// <param name="sender">BrivaVo.ConnectHub.Core.Utility.ObservableDictionary&lt;string, BrivaVo.Common.PrinterModel&gt;</param>
    /// <param name="e">操作情報</param>
    private void PrinterList_CollectionHandler(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Only Add actions matter. The new model is found by its index, subscribed to for
        // ConnectionSettings changes, and the nickname loop is told to refresh on its next minute
        // tick.
        if (e.Action == NotifyCollectionChangedAction.Add)
        {
            var obj = sender as ObservableDictionary<string, PrinterModel>;
            if (obj != null)
            {
                // GetKeyFromIndex maps NewStartingIndex back to the dictionary key, and a null key
                // is replaced by an empty string.
                var model = obj[obj.GetKeyFromIndex(e.NewStartingIndex) ?? ""];
                model.PropertyChanged += Model_PropertyChanged;
                bAddedPrinterModel = true;
            }
        }
    }

    /// <summary>
    /// True until the first tracked sync starts ConnectionCheck, so the check runs at most once per
    /// instance.
    /// </summary>
    private bool firstPrinterAdded = true;

    /// <summary>
    /// Acts only when ConnectionSettings becomes IP or USB: it sends an Initialize request, then a
    /// Sync request, and any exception from building or sending them is swallowed.
    /// </summary>
    private void Model_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "ConnectionSettings")
        {
            var model = sender as PrinterModel;
            if (model != null)
            {
                if (model!.ConnectionSettings == PrinterConnectSettingsEnum.IP
                || model!.ConnectionSettings == PrinterConnectSettingsEnum.USB)
                {
                    try
                    {
                        // Initialize
                        var requestJson = JsonParser.FromObject<JObject>(new RequestJsonModel()
                        {
                            Key = RequestJsonModel.REQUEST_KEYS.Common,
                            Value = new JObject() { { "type", "Initialize" } }
                        });
                        if (requestJson != null)
                        {
                            model.Request(requestJson);
                        }

                        // Sync（デフォルトDLL以外）
                        var syncRequest = JsonParser.FromObject<JObject>(new RequestJsonModel()
                        {
                            Key = RequestJsonModel.REQUEST_KEYS.Common,
                            Value = new JObject() { { "type", "Sync" } }
                        });
                        if (syncRequest != null)
                        {
                            // Printers of types RDGPRINT and RDGBULK get the Sync request without
                            // a callback and are not tracked. All others are tracked until their
                            // sync succeeds, and the first of them starts ConnectionCheck in the
                            // background.
                            if (model.PrinterType.ToUpper() != "RDGPRINT" && model.PrinterType.ToUpper() != "RDGBULK")
                            {

                                // Each tracked sync resets the shared countdown to its full
                                // length, so a newly added printer extends ConnectionCheck's wait.
                                syncTimeout = SYNC_TIMEOUT_SEC;
                                synchronizingPrinters.TryAdd(model.MachineID, model);
                                Action<bool, JObject> syncCallback = new Action<bool, JObject>((bool result, JObject args) =>
                                {
                                    if (result)
                                    {
                                        // A failed sync leaves the model tracked, so
                                        // ConnectionCheck waits for it until the countdown runs
                                        // out or the printer leaves the list.
                                        _ = synchronizingPrinters.TryRemove(model.MachineID, out PrinterModel? printerModel);
                                    }
                                });
                                model.Request(syncRequest, syncCallback);
                                if (firstPrinterAdded)
                                {
                                    firstPrinterAdded = false;
                                    _ = Task.Run(async () =>
                                    {
                                        await ConnectionCheck();
                                    });
                                }
                            }
                            else
                            {
                                model.Request(syncRequest);
                            }
                        }
                    }
                    catch
                    {
                        /* Do nothing */
                    }
                }
            }
        }
    }

    /// <summary>
    /// Connect Hub Versionを定期的に行うための情報
    /// </summary>
    private async Task PeriodicConnectHubVersionCheck()
    {
        // Checks once at start, then wakes hourly and checks again once more than 23 hours have
        // passed since the last check, which in practice means every 24 hours.
        DateTimeOffset dateTime = DateTimeOffset.Now;

        await CheckHubLatest();

        while (true)
        {
            await Task.Delay(TimeSpan.FromMinutes(60));

            TimeSpan ts = DateTimeOffset.Now.Subtract(dateTime);
            if (ts.TotalHours > 23)
            {
                await CheckHubLatest();

                dateTime = DateTimeOffset.Now;
            }
        }
    }

    /// <summary>
    /// Dll Versionを定期的に行うための情報
    /// </summary>
    private async Task PeriodicDllVersionCheck()
    {
        // Unlike the hub check, this loop does no check at start, so the first DLL check happens
        // after about 24 hours.
        DateTimeOffset dateTime = DateTimeOffset.Now;

        while (true)
        {
            await Task.Delay(TimeSpan.FromMinutes(60));

            var ts = DateTimeOffset.Now.Subtract(dateTime);
            if (ts.TotalHours > 23)
            {
                var latest = await CheckDllLatest();
                IsExistsLatestDllVersion = !latest;

                dateTime = DateTimeOffset.Now;
            }
        }
    }

    /// <summary>
    /// プリンタネーム更新要求をチェックする
    /// </summary>
    private async Task PeriodicNicknameCheck()
    {
        // Wakes every minute and refreshes when an hour has passed since the last refresh or a
        // printer has been added.
        DateTimeOffset dateTime = DateTimeOffset.Now;

        while (true)
        {
            await Task.Delay(TimeSpan.FromMinutes(1));

            if (DateTimeOffset.Now.Subtract(dateTime) >= TimeSpan.FromHours(1) || bAddedPrinterModel)
            {
                List<string> machineList = _initializer.GetPrinterCommanderInstance().PrinterList.Keys.ToList();
                // The flag is cleared before the cloud call, so a printer added during the call
                // triggers another refresh one minute later.
                bAddedPrinterModel = false;

                await UpdatePrinterNickname(machineList);

                dateTime = DateTimeOffset.Now;
            }
        }
    }

    /// <summary>
    /// ConnectionCheck's wait limit, counted in one-second ticks.
    /// </summary>
    private const int SYNC_TIMEOUT_SEC = 300; // 5 minutes
    /// <summary>
    /// Models with a sync in flight, keyed by machine id. Model_PropertyChanged adds to it;
    /// successful sync callbacks and ConnectionCheck remove from it.
    /// </summary>
    private ConcurrentDictionary<string, PrinterModel> synchronizingPrinters = new();
    /// <summary>
    /// Shared countdown, decremented by ConnectionCheck and reset by each tracked sync.
    /// </summary>
    private int syncTimeout = SYNC_TIMEOUT_SEC;

    /// <summary>
    /// Waits for tracked syncs to finish or the countdown to run out, dropping entries whose
    /// printer was removed, then sends sign-in info. If any printers exist, it derives two flags
    /// across all of them and uploads them; with no printers it returns after the sign-in info.
    /// </summary>
    private async Task ConnectionCheck()
    {

        // wait till all synchronize request is finished
        while (!synchronizingPrinters.IsEmpty)
        {
            await Task.Delay(1000);

            // The countdown is decremented before the removal sweep. Starting from 300, the loop
            // stops after 300 one-second waits even if syncs are still tracked.
            if (--syncTimeout <= 0)
            {
                break;
            }

            // remove 処理
            foreach (var item in synchronizingPrinters)
            {
                if (!_initializer.GetPrinterCommanderInstance().PrinterList.ContainsKey(item.Key))
                {
                    _ = synchronizingPrinters.TryRemove(item.Key, out PrinterModel? printerModel);
                }
            }
        }

        await ConnectHubInfo.PutConnectHubSigninInfo(_connectHubVersion, _d2CInvoke);

        PrinterCommander printerCommander = _initializer.GetPrinterCommanderInstance();
        if (printerCommander.PrinterList.Count == 0)
        {
            // No connected printer
            return;
        }

        bool tcpConnection = false;
        bool udpConnection = false;

        // tcpConnection becomes true if any printer is not in Error, and udpConnection becomes true
        // if any printer's sync is no longer tracked. IsFailedUDPConnection is set true when a
        // printer that is not in Error still has a tracked sync.
        foreach (var item in printerCommander.PrinterList)
        {
            bool isTCPSucceeded = item.Value.ConnectionStatus != PrinterConnectStatusEnum.Error;
            bool isUDPSucceeded = !synchronizingPrinters.ContainsKey(item.Key);

            if (isTCPSucceeded && !isUDPSucceeded && !IsFailedUDPConnection)
            {
                IsFailedUDPConnection = true;
            }

            tcpConnection |= isTCPSucceeded;
            udpConnection |= isUDPSucceeded;
        }

        if (!tcpConnection) Log.logger.Info("TCP connection is not working.");
        if (!udpConnection) Log.logger.Info("UDP connection is not working.");

        // D2C API: Sample（コネクトハブの接続設定情報をクラウド上に送信する
        await ConnectHubInfo.UploadRegisterInfo(tcpConnection, udpConnection, _d2CInvoke);
    }

    /// <summary>
    /// Stages in the order SplashProcess normally visits them. Each of the four error stages ends a
    /// call with false, and the next call routes it back to a retry.
    /// </summary>
    public enum SplashProcessStage
    {
        INITIALIZE,
        LOAD_HUB_SETTINGS,
        ACCOUNT_CHECK,
        CHECK_CERTIFICATE,
        GET_SEND_GRID_API_KEY,
        SYNC_DEFAULT_DLL,
        CHECK_SUBSCRIPTION,
        INIT_PRINTER_COMMANDER,
        PRINTER_SEARCH,
        FINISH,

        // ERRORS
        NO_SIGNIN,
        NO_CERTIFICATE,
        FAILED_SYNC_DEFAULT_DLL,
        DEFAULT_DLL_TYPE_ERROR,
    }
}
