/*
 * Registers the PC as an Azure IoT Hub device named after a network adapter's MAC address and
 * keeps its reported twin properties current. It answers cloud direct methods by turning each one
 * into a JSON request for a printer model's request function, which the initializer supplies.
 * InitializeIoTHub must run first: it registers the device, writes the twin and registers the
 * handlers, and only when all three succeed does it start the periodic refresh and the
 * notifications. Those notifications feed the shared Machines map and the IsNeedUpdateDeviceTwin
 * flag that the refresh loop polls. Each reply is sent with HTTP 200 and carries its outcome in
 * the JSON body.
 */
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices;
using Microsoft.Azure.Devices.Shared;
using BrivaVo.ConnectHub.Core.Utility;
using System.Net;
using System.Text;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Azure.Devices.Common.Exceptions;
using BrivaVo.Common;
using System.ComponentModel;
using BrivaVo.Common.Utility;
using System.Collections.Specialized;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Net.Http;
using Microsoft.WindowsAzure.Storage.File;
using System.IO.Compression;
using Microsoft.WindowsAzure.Storage.Auth;
using Microsoft.WindowsAzure.Storage;

namespace BrivaVo.ConnectHub.Core.Cloud.IoTHub
{
    public class IoTHubDevices
    {
        /// <summary>
        /// Win32 call that returns the system's active ANSI code page number. UploadLocalData
        /// passes it to Encoding.GetEncoding so that the zip's entry names are written in that code
        /// page; this needs Windows, where kernel32 exists.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern int GetACP();
        /// <summary>
        /// UpdateDeviceTwinAsync sends this as the twin's version property, and the constructor
        /// logs it, so cloud code can tell which request and reply shapes this PC speaks.
        /// </summary>
        private const int IoTHubVersion = 3; // IoT HubのAPIバージョン（IoT Hubに送信するもの専用に使用 / (例：AsyncPostIoTHubをコールする際に自動で付加される項目等)）
        /// <summary>
        /// Reply body of GetStatuses. Values maps each requested path to the value found, or to
        /// null. Result starts at UNKNOWN, but GetStatuses sets it to NO_PRINTER,
        /// NOT_SUPPORT_STATUS or SUCCEED before serializing.
        /// </summary>
        [JsonObject("getStatusesResponse")]
        private class GetStatusesResponse
        {
            [JsonProperty("result")]
            public int Result { get; set; } = (int)GET_STATUS_RESULT.UNKNOWN;

            [JsonProperty("values")]
            public Dictionary<string, object?>? Values { get; set; }
        }

        /// <summary>
        /// Reply body shared by StartUpdateFirmware and CheckUpdateFirmware. UpdateTime carries the
        /// remaining seconds that the printer model reports, and Result is a FIRMWARE_UPDATE_RESULT
        /// value cast to int.
        /// </summary>
        [JsonObject("DMFirmwareUpdateResponse")]
        public class DMFirmwareUpdateResponse
        {
            [JsonProperty("update_time")]
            public int UpdateTime { get; set; }

            [JsonProperty("result")]
            public int Result { get; set; } = (int)FIRMWARE_UPDATE_RESULT.UNKNOWN;
        }

        /// <summary>
        /// Reply body of GetSettings, shaped like GetStatusesResponse. Values stays null when the
        /// body has no machineid or no parameters exist for that printer, and Newtonsoft then
        /// writes it as a JSON null.
        /// </summary>
        [JsonObject("getSettingsResponse")]
        private class GetSettingsResponse
        {
            [JsonProperty("result")]
            public int Result { get; set; } = (int)GET_SETTINGS_RESULT.UNKNOWN;

            [JsonProperty("values")]
            public Dictionary<string, object?>? Values { get; set; }
        }

        /// <summary>
        /// Reply body of PatchSettings. Result holds either a PATCH_SETTINGS_ERROR_RESULT value or,
        /// when a printer rejects a setting, the raw reason number from the printer's callback, so
        /// it can take values outside the enum.
        /// </summary>
        [JsonObject("patchSettingsResponse")]
        private class PatchSettingsResponse
        {
            [JsonProperty("result")]
            public int Result { get; set; } = (int)PATCH_SETTINGS_ERROR_RESULT.UNKNOWN;

            [JsonProperty("values")]
            public Dictionary<string, object?>? Values { get; set; }
        }

        /// <summary>
        /// Reply body of PostRemoteCommand. Values is the JObject handed back by the printer's
        /// callback, or an empty one, and command_result and command_name are appended to it
        /// whenever the request body parsed.
        /// </summary>
        [JsonObject("PostRemoteCommandResponse")]
        private class PostRemoteCommandResponse
        {
            [JsonProperty("result")]
            public int Result { get; set; } = (int)GET_STATUS_RESULT.UNKNOWN;

            [JsonProperty("values")]
            public JObject? Values { get; set; }
        }

        /// <summary>
        /// Outcome of RegisterDeviceAsync. InitializeIoTHub stops only on Failed. AlreadyExist lets
        /// it continue, so a PC that restarts keeps using the registry entry it created earlier.
        /// </summary>
        public enum RegisterDeviceResult
        {
            Failed = 0,
            Succeeded,
            AlreadyExist
        }

        /// <summary>
        /// Result codes for PostOperation. When the printer's callback reports failure with a
        /// reason key, that raw number is returned instead, so replies are not limited to these
        /// members.
        /// </summary>
        public enum POST_OPERATION_ERROR_RESULT
        {
            NO_PRINTER = -4, // プリンタの電源が入っていなかった。
            NOT_SUPPORT_OPERATION = -3, // プリンタがその操作に対応していなかった。
            TIMEOUT = -2, // プリンタ側から反応がなかったので、20sでタイムアウト。
            NOT_SUPPORT_VERSION = -1, // PostOperationに対応していない。
            NO_ERROR = 0
        }

        /// <summary>
        /// Result codes for GetStatuses. Once the printer is found, the result starts at
        /// NOT_SUPPORT_STATUS and becomes SUCCEED as soon as any one requested path resolves to a
        /// non-null value.
        /// </summary>
        public enum GET_STATUS_RESULT
        {
            UNKNOWN = -3, // 未処理
            NOT_SUPPORT_STATUS = -1, // プリンタがそのステータスに対応していなかった。
            NO_PRINTER = -2, // プリンタの電源が入っていなかった。
            SUCCEED = 0,
        }

        /// <summary>
        /// Result codes for GetSettings, chosen the same way as GET_STATUS_RESULT: NO_PRINTER when
        /// the parameters are missing, and otherwise NOT_SUPPORT_SETTING unless some path resolves.
        /// </summary>
        public enum GET_SETTINGS_RESULT
        {
            UNKNOWN = -3, // 未処理
            NO_PRINTER = -2, // プリンタの電源が入っていなかった。
            NOT_SUPPORT_SETTING = -1, // プリンタが指定された設定に対応していなかった。
            SUCCEED = 0,
        }

        /// <summary>
        /// Codes placed in PatchSettingsResponse.Result. TIMEOUT is set after PatchSettings has
        /// waited about a minute for one setting's callback. NOT_SUPPORT_SETTING is set when the
        /// request function refuses a setting or an exception occurs.
        /// </summary>
        public enum PATCH_SETTINGS_ERROR_RESULT
        {
            UNKNOWN = -4, // 未処理
            NO_PRINTER = -3, // プリンタの電源が入っていなかった。
            NOT_SUPPORT_SETTING = -2, // プリンタが指定された設定に対応していなかった。
            TIMEOUT = -1, // プリンタからの反応がなかった。指定した設定値が無効だった。（※どちらがであるかは情報を返さない。）
            NO_ERROR = 0 // 正常応答
        }

        /// <summary>
        /// Codes for PostRemoteCommand. A caller also receives UNKNOWN when no request function
        /// exists for the machine id, because no other branch sets the result in that case.
        /// </summary>
        public enum REMOTE_COMMAND_ERROR_RESULT
        {
            UNKNOWN = -5, // 未処理
            NOT_SUPPORT_OPERATION = -4, // プリンタがその操作に対応していなかった。
            TIMEOUT = -3, // プリンタ側から反応がなかったので、20sでタイムアウト。
            NOT_SUPPORT_VERSION = -2, // RemoteCommand対応していない。
            REQUESTBODY_INVALID = -1, // RequestBodyの内容が不正
            NO_ERROR = 0 // 正常終了
        }

        /// <summary>
        /// Codes for PutNickname. UNKNOWN stays in the reply when both the nickname and the machine
        /// id are present but no printer model matches the id.
        /// </summary>
        public enum PUT_NICKNAME_RESULT
        {
            UNKNOWN = -2, // 未処理
            INVALID_NICKNAME = -1, // 指定したNicknameが無効だった。
            SUCCEED = 0
        }

        /// <summary>
        /// Codes for UpdateConnectionSettings. UNREGISTER covers a null body, a missing machineid
        /// and an unknown printer alike.
        /// </summary>
        public enum UPDATE_CONNECTION_SETTINGS_RESULT
        {
            UNREGISTER = -2, // 未登録端末
            INVALID_SETTINGS = -1, // 指定した設定が無効だった。
            SUCCEED = 0

        }

        /// <summary>
        /// Firmware update states kept in _updateResult. StartUpdateFirmware maps printer reason
        /// codes onto these values. UPDATING marks a running update and makes new start requests
        /// answer OTHER_PRINTER_UPDATING, and CheckUpdateFirmware reports whatever value is
        /// current.
        /// </summary>
        public enum FIRMWARE_UPDATE_RESULT
		{
            SUCCEED = 0,
            NO_NEED_UPDATE = 1, // 更新する必要がない
            NO_PRINTER = 2,
            PRINTER_STATE_ERROR = 3, // プリンタの状態不正
            FAILED_GET_FIRMWARE = 4, // ファームウェア取得失敗
            FAILED_UPDATE_FIRMWARE = 5, // ファームデータ送信失敗
            UPDATE_TIMEOUT = 6, // タイムアウト
            SUPPORT_PANEL = 7, // ファームウェアアップデート非対応
            OTHER_PRINTER_UPDATING = 8, // 他機種更新中
            UPDATING = 254, // 更新中
            UNKNOWN = 255 // 不明
	    }

        /// <summary>
        /// Registry connection string used in two places: the RegistryManager is built from it, and
        /// GetDeviceClient cuts the host name out of it. HostName must therefore stay the first
        /// entry and end at a semicolon.
        /// </summary>
        private static readonly string _IoTHubRegistryConnString = "HostName=iothub.example;SharedAccessKeyName=registryReadWrite;SharedAccessKey=<shared-access-key>";

        #region private property
        /// <summary>
        /// Null until InitializeIoTHub runs and again after FinalizeIoTHub. RegisterDeviceAsync and
        /// GetDeviceClient return their failure values while it is null.
        /// </summary>
        private RegistryManager? _registryManager = null;
        /// <summary>
        /// Supplies the company context written to the twin and the sign-in change notifications.
        /// Initialization dereferences it with !, so the constructor argument must not be null.
        /// </summary>
        private IAccountManager? _accountManager;
        /// <summary>
        /// Source of printer models, printer parameters, per-printer request functions, the module
        /// list and the account manager used by PutSubscription. Every direct method handler
        /// dereferences it with !.
        /// </summary>
        private IIoTHubDevicesInitializer? _initializer;
        /// <summary>
        /// Creates the named client CheckConnection, which UpdateDeviceTwinAsync passes to
        /// Network.IsConnectedNetwork before it contacts IoT Hub.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        // IoT Hubに登録したPCが持つデバイスIDをMacアドレスにする
        private string PCDeviceID = string.Empty;
        /// <summary>
        /// Per-user local application data folder. UploadLocalData zips the app's own subfolder
        /// beneath it.
        /// </summary>
        private readonly string _appDataLocalDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// Machine name and user name are captured in InitializeIoTHub, reported as pcname and
        /// username in the twin, and cleared by FinalizeIoTHub.
        /// </summary>
        private string PCName = string.Empty;
        private string UserName = string.Empty;
        /// <summary>
        /// Dirty flag for the twin. The sign-in and printer-list handlers set it, and
        /// PeriodicUpdate clears it only after a successful UpdateDeviceTwinAsync, so a failed
        /// write is tried again on the next minute tick.
        /// </summary>
        private bool IsNeedUpdateDeviceTwin = false;
        /// <summary>
        /// Client created lazily by GetDeviceClient, then cached and shared by every caller.
        /// FinalizeIoTHub disposes it and sets it to null, so the next initialization builds a
        /// fresh one.
        /// </summary>
        private DeviceClient? deviceClient = null;
        /// <summary>
        /// Stops PeriodicUpdate. Each InitializeIoTHub call replaces it, and FinalizeIoTHub cancels
        /// it.
        /// </summary>
        private CancellationTokenSource? _periodicUpdateCancel;
        /// <summary>
        /// Latest non-negative remaining time that the printer model reported during a firmware
        /// update. -1 means no time has been seen yet, and the value is not reset between updates.
        /// </summary>
        private int _firmwareUpdateRemainSeconds = -1;
        /// <summary>
        /// Storage account that UploadLocalData writes to, combined with the SAS token sent in the
        /// request.
        /// </summary>
        private readonly string _storageAccountName = "<storage-account-name>";

        /// <summary>
        /// Mirror of the printer list, keyed by machine id and kept up to date by
        /// PrinterListChangedNotificationHandler. Only its keys are used: UpdateDeviceTwinAsync
        /// publishes them as the machineid array.
        /// </summary>
        private ConcurrentDictionary<string, PrinterModel?> Machines = new ConcurrentDictionary<string, PrinterModel?>();
        /// <summary>
        /// Firmware update state shared by StartUpdateFirmware, its printer callback and
        /// CheckUpdateFirmware. While it is UPDATING, it acts as a single-update lock across all
        /// printers.
        /// </summary>
        private FIRMWARE_UPDATE_RESULT _updateResult = FIRMWARE_UPDATE_RESULT.UNKNOWN;
        /// <summary>
        /// Reason-code mapper that StartUpdateFirmware's property-change handler installs once the
        /// printer reports progress. The printer's completion callback invokes it once and clears
        /// it. If no progress arrived first, it is null and _updateResult is left as it was.
        /// </summary>
        private Action<bool, JObject>? _executeCallbackProcess;
        #endregion

        #region Constructor
        /// <summary>
        /// Only stores the dependencies and logs the API version. No network, registry or device
        /// work happens until InitializeIoTHub is called.
        /// </summary>
        public IoTHubDevices(IAccountManager accountManager, IIoTHubDevicesInitializer initializer, IHttpClientFactory httpClientFactory)
        {
            _accountManager = accountManager;
            _initializer = initializer;
            _httpClientFactory = httpClientFactory;
            Log.logger.Info($"IoTHub Version : {IoTHubVersion}.");
        }
        #endregion

        #region public method
        // IoT HubのAzureDevicesSDKに必要な初期化を行う（ネットワークに接続するまで時間がかかるためバックグラウンドで行う）
        public void InitializeIoTHub()
        {
            // Created synchronously, before the background work starts. Every later registry call
            // goes through this instance, including the device removal in FinalizeIoTHub.
            _registryManager = RegistryManager.CreateFromConnectionString(_IoTHubRegistryConnString);
            // Unknown, Loopback以外のインターフェースからMac addressを取得，IoT Hubのdevice idには使用できない文字(:)を削除
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // An adapter qualifies only when it is up, is neither loopback nor of unknown
                // type, and has a non-empty hardware address. If none qualifies, PCDeviceID keeps
                // its previous value, which is empty after construction or after FinalizeIoTHub.
                if (nic.OperationalStatus == OperationalStatus.Up
                    && nic.NetworkInterfaceType != NetworkInterfaceType.Unknown
                    && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback
                    && !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()))
                {
                    // PhysicalAddress.ToString yields the bytes as uppercase hex with no
                    // separators, for example 001122AABBCC, so no characters need to be removed
                    // before the value is used as a device id.
                    PCDeviceID = nic.GetPhysicalAddress().ToString();
                    // The first qualifying adapter, in the order GetAllNetworkInterfaces returns
                    // them, wins. A PC with several active adapters keeps the same id only as long
                    // as that order holds.
                    break;
                }
            }

            PCName = Environment.MachineName;
            UserName = Environment.UserName;
            // The new token source is kept in a local variable as well as in the field. The loop
            // started below therefore watches this initialization's token even if a later call
            // replaces the field.
            var periodicUpdateCancel = _periodicUpdateCancel = new CancellationTokenSource();

            // Runs off the caller's thread because registration, the network check and the twin
            // write all wait on the network. The method returns before any of them finish, and the
            // outcome appears only in the log.
            Task.Run(async () =>
            {
                try
                {
                    // Each step depends on the one before it: the twin write and the handler
                    // registration both need the device entry created here. If any step fails,
                    // initialization ends without a retry, and neither the periodic loop nor the
                    // notifications are started.
                    if (await RegisterDeviceAsync() == RegisterDeviceResult.Failed)
                    {
                        return;
                    }
                    if (!await UpdateDeviceTwinAsync())
                    {
                        return;
                    }
                    if (!await RegisterDirectMethod())
                    {
                        return;
                    }

                    // Started without awaiting. The loop runs until the token captured above is
                    // cancelled.
                    Task.Run(() => PeriodicUpdate(periodicUpdateCancel.Token));
                    // Notifications are attached only after the device is fully set up, so the
                    // flag changes they make always have a running loop to consume them.
                    _accountManager!.AddSignInChangedNotification(SignInChangedNotificationHandler);
                    _initializer?.SetPrinterListChangedNotificationHandler(PrinterListChangedNotificationHandler);
                }
                catch (Exception e)
                {
                    // An exception from any step, such as a null account manager, ends
                    // initialization here. Only its message is logged.
                    Log.logger.Error($"IoT Hub initialization failed. ({e.Message})");
                }
            });
        }

        /// <summary>
        /// Reverses InitializeIoTHub: it deletes the device from the registry, disposes the client,
        /// clears the captured names and the machine list, and stops the periodic loop. An
        /// exception from the registry removal propagates to the awaiting caller and skips every
        /// later step.
        /// </summary>
        public async Task FinalizeIoTHub()
        {
            if (_registryManager != null)
            {
                // Deleting the device also deletes its twin in the hub, so the reported properties
                // go with it.
                await _registryManager.RemoveDeviceAsync(PCDeviceID);
            }

            if (deviceClient != null)
            {
                // Disposing and nulling the cached client makes GetDeviceClient build a new one
                // after the next initialization.
                await deviceClient.DisposeAsync();
                deviceClient = null;
            }

            // 変数の初期化
            PCName = string.Empty;
            UserName = string.Empty;
            PCDeviceID = string.Empty;
            IsNeedUpdateDeviceTwin = false;
            // PeriodicUpdate sees the cancellation only at the top of its loop, so it can run for
            // up to one more minute-long delay.
            _periodicUpdateCancel?.Cancel();

            Machines.Clear();
            _registryManager = null;

            _accountManager?.RemoveSignInChangedNotification(SignInChangedNotificationHandler);
        }
        #endregion

        #region private method
        /// <summary>
        /// Adds the PC to the registry under PCDeviceID and classifies the outcome. An existing
        /// entry is reported as AlreadyExist; any other exception, or a missing registry manager,
        /// is reported as Failed.
        /// </summary>
        private async Task<RegisterDeviceResult> RegisterDeviceAsync()
        {
            try
            {
                if (_registryManager == null)
                {
                    return RegisterDeviceResult.Failed;
                }
                var device = new Device(PCDeviceID);
                // No authentication is set on the Device, so the hub generates symmetric keys for
                // it. GetDeviceClient later reads the primary key back from the registry.
                await _registryManager.AddDeviceAsync(device);
            }
            catch (DeviceAlreadyExistsException)
            {
                return RegisterDeviceResult.AlreadyExist;
            }
            catch (Exception)
            {
                return RegisterDeviceResult.Failed;
            }
            return RegisterDeviceResult.Succeeded;
        }

        /// <summary>
        /// Writes the full set of reported properties in one patch and returns true only when the
        /// write reached the hub. Any failure, including no network or no client, returns false, so
        /// PeriodicUpdate keeps the dirty flag and tries again.
        /// </summary>
        private async Task<bool> UpdateDeviceTwinAsync()
        {
            try
            {
                // Connectivity is checked with a fresh client from the factory before the account
                // manager or the hub is called, so an offline PC returns false without a registry
                // or twin call.
                if (!await Network.IsConnectedNetwork(_httpClientFactory.CreateClient("CheckConnection")))
                {
                    return false;
                }
                // Both companyid and id take this value, so after a sign-in change the twin must
                // be updated before the cloud sees the new company.
                CompanyContext companyContext = await _accountManager!.CompanyContext();
                string companyid = companyContext.CompanyIdentifier;
                DeviceClient? client = await GetDeviceClient();
                if (client == null)
                {
                    return false;
                }

                // Converts the machine id keys into a JArray through JsonParser, and falls back to
                // an empty array when the conversion yields null.
                var machineIds = JsonParser.FromObject<JArray?>(Machines.Keys) ?? new JArray();

                // reportedは、デバイス（クライアント）が任意でUpdateすることができるプロパティー
                TwinCollection reportedProperties = new TwinCollection();
                reportedProperties["machineid"] = machineIds;
                reportedProperties["companyid"] = companyid;
                reportedProperties["id"] = companyid;
                reportedProperties["pcname"] = PCName;
                reportedProperties["username"] = UserName;
                // The expiration lies two hours ahead, and PeriodicUpdate rewrites the twin at
                // least once an hour while writes succeed, so a running PC keeps moving it
                // forward. A PC that stops updating lets it lapse.
                reportedProperties["expiration"] = DateTimeOffset.Now.AddHours(2); // 2時間後を期限とする
                reportedProperties["version"] = IoTHubVersion;               
                await client.UpdateReportedPropertiesAsync(reportedProperties);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the cached DeviceClient, or builds one that authenticates with the device's own
        /// primary key fetched from the registry. It returns null when the registry manager is
        /// missing or any step throws, for example when the device is not registered.
        /// </summary>
        private async Task<DeviceClient?> GetDeviceClient()
        {
            try
            {
                if (_registryManager == null)
                {
                    return null;
                }
                // Once created, the same client is handed to the twin writes and to every handler
                // registration, so direct methods and twin updates share one connection.
                if (deviceClient != null)
                {
                    return deviceClient;
                }
                // The registry lookup happens only on the first call; its key is valid for as long
                // as the device entry exists.
                var device = await _registryManager.GetDeviceAsync(PCDeviceID);
                var primaryKey = device.Authentication.SymmetricKey.PrimaryKey;
                // Strips the HostName= prefix and cuts at the first semicolon. For example,
                // HostName=h.example;SharedAccessKeyName=k;SharedAccessKey=s becomes h.example,
                // the host the device client connects to.
                var connStr = _IoTHubRegistryConnString.Replace("HostName=","");
                var idx = connStr.IndexOf(";");
                var hostName = connStr.Substring(0, idx);
                // MQTT is the transport for both the twin updates and the direct method handlers
                // registered on this client.
                deviceClient = DeviceClient.Create(hostName, new DeviceAuthenticationWithRegistrySymmetricKey(PCDeviceID, primaryKey), Microsoft.Azure.Devices.Client.TransportType.Mqtt);
                return deviceClient;
            }
            catch (Exception e)
            {
                // The error message goes to the console, and callers only see null.
                Console.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Background loop that wakes every minute. It marks the twin stale once an hour has passed
        /// since the last successful write, and writes the twin whenever the flag is set.
        /// </summary>
        private async Task PeriodicUpdate(CancellationToken cancel)
        {
            var lastUpdateTime = DateTimeOffset.Now;
            while (!cancel.IsCancellationRequested)
            {
                // The span is in hours. After 1.0 hour or more since lastUpdateTime, the twin is
                // refreshed even if nothing changed, which also renews its two-hour expiration.
                double span = 1;
                if (span <= (DateTimeOffset.Now.Subtract(lastUpdateTime)).TotalHours)
                {
                    IsNeedUpdateDeviceTwin = true;
                }

                if (IsNeedUpdateDeviceTwin)
                {
                    if (await UpdateDeviceTwinAsync())
                    {
                        // The clock and the flag reset only on success, so after a failure the
                        // write is tried again every minute until it goes through.
                        lastUpdateTime = DateTimeOffset.Now;
                        IsNeedUpdateDeviceTwin = false;
                    }
                }
                // The delay does not observe the token, so cancellation takes effect only after
                // the current minute has passed.
                await Task.Delay(60 * 1000);
            }
        }

        // デバイスにDirect Method関数を登録する
        private async Task<bool> RegisterDirectMethod()
        {
            // Uses the same cached client as the twin write. If the client cannot be created,
            // InitializeIoTHub stops before it starts the periodic loop.
            DeviceClient? deviceClient = await GetDeviceClient();
            if (deviceClient == null)
            {
                return false;
            }
            // Each name below is the method name the cloud invokes. The handlers ignore the user
            // context, run their work on the thread pool, and answer through C2dResponse.
            await deviceClient.SetMethodHandlerAsync("StartUpdateFirmware", StartUpdateFirmware, null);
            await deviceClient.SetMethodHandlerAsync("CheckUpdateFirmware", CheckUpdateFirmware, null);

            await deviceClient.SetMethodHandlerAsync("UploadFirmwareInfo", UploadFirmwareInfo, null);
#pragma warning disable // UploadSpotHistoryに対応したアプリと、Functionが未対応対応のため、暫定として現在UploadSpotParameterをリクエストに使用している
            await deviceClient.SetMethodHandlerAsync("UploadSpotHistory", UploadSpotParameter, null);
#pragma warning restore
            await deviceClient.SetMethodHandlerAsync("UploadSpotParameter", UploadSpotParameter, null);

            // StatusとSettingは、Statusだけ対応しているモデルならば、Statusで取れたものはどんなに指定してもSettingでは取れない
            await deviceClient.SetMethodHandlerAsync("GetStatuses", GetStatuses, null);
            await deviceClient.SetMethodHandlerAsync("GetSettings", GetSettings, null);

            // PostOperation, PatchSettings, PostRemoteCommand and SVModeProtect each poll once a
            // second for the printer's callback and give up after about a minute.
            await deviceClient.SetMethodHandlerAsync("PostOperation", PostOperation, null);
            await deviceClient.SetMethodHandlerAsync("PatchSettings", PatchSettings, null);
            await deviceClient.SetMethodHandlerAsync("UpdateConnectionSettings", UpdateConnectionSettings, null);
            await deviceClient.SetMethodHandlerAsync("PutSubscription", PutSubscription, null);
            await deviceClient.SetMethodHandlerAsync("PutNickname", PutNickname, null);
            await deviceClient.SetMethodHandlerAsync("PostRemoteCommand", PostRemoteCommand, null);

            await deviceClient.SetMethodHandlerAsync("SVModeProtect", SVModeProtect, null);
            await deviceClient.SetMethodHandlerAsync("UploadLocalData", UploadLocalData, null);
            Log.logger.Info("DirectMethod registration is completed.");
            return true;
        }
        /// <summary>
        /// The argument is ignored: signing in and signing out both mark the twin stale, so the
        /// next periodic pass reads the company context again.
        /// </summary>
        private void SignInChangedNotificationHandler(bool isSignIn)
        {
            IsNeedUpdateDeviceTwin = true;
        }
        /// <summary>
        /// Keeps Machines in step with the initializer's printer list. Added items go in with
        /// TryAdd, so an id already present keeps its old model. Removed items are dropped by key,
        /// and a reset rebuilds the map from the sender when it is a dictionary. Replace and Move
        /// actions are not handled and leave Machines unchanged.
        /// </summary>
        private void PrinterListChangedNotificationHandler(object? sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    if (e.NewItems is not null)
                    {
                        foreach (var item in e.NewItems)
                        {
                            // Only items of type ObservableKeyValuePair<string, PrinterModel?> are
                            // used. Other item types are skipped and do not set the flag.
                            if (item is ObservableKeyValuePair<string, PrinterModel?> data)
                            {
                                Machines.TryAdd(data.Key, data.Value);
                                IsNeedUpdateDeviceTwin = true;
                            }
                        }
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    if (e.OldItems is not null)
                    {
                        foreach (var item in e.OldItems)
                        {
                            if (item is ObservableKeyValuePair<string, PrinterModel?> data)
                            {
                                Machines.TryRemove(data.Key, out var _);
                                IsNeedUpdateDeviceTwin = true;
                            }
                        }
                    }
                    // Set again here, so a Remove event marks the twin stale even when no item
                    // matched.
                    IsNeedUpdateDeviceTwin = true;
                    break;
                case NotifyCollectionChangedAction.Reset:
                    // A reset carries no items, so the whole list is read from the sender. If the
                    // sender is not a string-keyed dictionary of models, Machines keeps its old
                    // content and the flag is not set.
                    if (sender is IDictionary<string, PrinterModel?> dic)
                    {
                        Machines.Clear();
                        foreach(var key in dic.Keys)
                        {
                            Machines.TryAdd(key, dic[key]);
                        }
                        IsNeedUpdateDeviceTwin = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Device Twinのプロパティを追加削除し、クラウドに更新する。
        /// </summary>
        /// <param name="Properties">追加するプロパティを指定する</param>
        /// <returns>操作成功可否を返す</returns>
        public async Task<bool> UpdateReportedPropertiesAsync(Dictionary<string, object?> Properties)
        {
            // Unlike UpdateDeviceTwinAsync, this sends only the given keys, so properties written
            // elsewhere stay as they are. A key whose value is null removes that reported property
            // in the hub.
            try 
            {
                DeviceClient? deviceClient = await GetDeviceClient();
                if(deviceClient == null)
                {
                    return false;
                }
                // A fresh collection holds only the caller's entries. Their values are serialized
                // as they are, so nested dictionaries and JObjects become nested twin objects.
                TwinCollection reportedProperties = new TwinCollection();
                foreach(var item in Properties)
                {
                    reportedProperties[item.Key] = item.Value;
                }
                await deviceClient.UpdateReportedPropertiesAsync(reportedProperties);
                Log.logger.Info($"Update ReportedProperties {reportedProperties}.");
                return true;
            }
            catch(Exception) 
            {
                // Any failure, including a client that cannot be created, is returned as false
                // without being logged.
                return false;
            }
        }

        /// <summary>
        /// 指定したdirect methodを登録する
        /// </summary>
        /// <param name="dmName">direct method名</param>
        /// <param name="dmCallback">dmのコールバック</param>
        /// <param name="inst"></param>
        /// <returns></returns>
        public async Task<bool> RegisterDirectMethod(string dmName, MethodCallback dmCallback, object inst)
        {
            // Lets other components add handlers on the same cached client. It returns false while
            // the client is unavailable, for example before InitializeIoTHub has registered the
            // device.
            DeviceClient? deviceClient = await GetDeviceClient();
            if (deviceClient == null || dmCallback == null)
            {
                return false;
            }
            await deviceClient.SetMethodHandlerAsync(dmName, dmCallback, inst);
            Log.logger.Info($"DirectMethod registration {dmName}.");
            return true;
        }

        /// <summary>
        /// Starts a firmware update on one printer and replies as soon as progress is seen. It
        /// sends an UPDATE command through the printer's request function and listens for the
        /// model's FirmwareUpdateRemainSeconds changes. On the first non-negative value it returns
        /// UPDATING with that time. The final result arrives later through the completion callback,
        /// and CheckUpdateFirmware reads it; if no progress appears within about five seconds, the
        /// reply is UNKNOWN.
        /// </summary>
        private Task<MethodResponse> StartUpdateFirmware(MethodRequest methodRequest, object userContext)
        {
            return Task.Run(async () =>
            {
                bool returnFlag = false;
                DMFirmwareUpdateResponse updateResponse = new DMFirmwareUpdateResponse();
                // Only one update runs at a time across all printers. While _updateResult is
                // UPDATING, every start request is answered with OTHER_PRINTER_UPDATING and the
                // remaining seconds last seen.
                if (_updateResult == FIRMWARE_UPDATE_RESULT.UPDATING)
                {
                    // アップデート中
                    updateResponse.Result = (int)FIRMWARE_UPDATE_RESULT.OTHER_PRINTER_UPDATING;
                    updateResponse.UpdateTime = _firmwareUpdateRemainSeconds;
                    return C2dResponse(JsonConvert.SerializeObject(updateResponse));
                }
                // Reset before parsing, so CheckUpdateFirmware does not report an earlier update's
                // result for this one.
                _updateResult = FIRMWARE_UPDATE_RESULT.UNKNOWN;
                // 引数（Request Body）が入る。
                JObject? requestBodyData = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);

                if (requestBodyData == null)
                {
                    updateResponse.Result = (int)FIRMWARE_UPDATE_RESULT.UNKNOWN;
                    return C2dResponse(JsonConvert.SerializeObject(updateResponse));
                }

                // machineid is required. filename, version and signature default to empty strings
                // and are passed to the printer unchecked.
                string? machineid = requestBodyData["machineid"]?.ToString();
                if (machineid == null)
                {
                    updateResponse.Result = (int)FIRMWARE_UPDATE_RESULT.UNKNOWN;
                    return C2dResponse(JsonConvert.SerializeObject(updateResponse));
                }
                string filename = requestBodyData["filename"]?.ToString() ?? string.Empty;
                string version = requestBodyData["version"]?.ToString() ?? string.Empty;
                string signature = requestBodyData["signature"]?.ToString() ?? string.Empty;
                // Both the model and the request function are looked up by machine id. The model
                // supplies progress events and the function sends the command.
                PrinterModel? model = _initializer!.GetPrinterModel(machineid);
                Func<JObject, Action<bool, JObject>, bool>? action = _initializer!.GetPrinterModelRequestFunction(machineid);
                var arg = new RequestJsonModel
                {
                    Key = RequestJsonModel.REQUEST_KEYS.UiCommand,
                    Value = new JObject
                    {
                        ["type"] = "UPDATE",
                        ["filename"] = filename,
                        ["version"] = version,
                        ["signature"] = signature
                    }
                };
                // Round-trips the model through JSON to get the JObject form that the request
                // function takes.
                var command = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(arg))!;
                // A missing model or request function means the id does not name a known printer,
                // and the reply is NO_PRINTER.
                if (model == null || command == null || action == null)
                {
                    updateResponse.Result = (int)FIRMWARE_UPDATE_RESULT.NO_PRINTER;
                    return C2dResponse(JsonConvert.SerializeObject(updateResponse));
                }
                var propertyNotification = false;
                // Local handler for the model's PropertyChanged. It ignores other properties and
                // negative times, and records every non-negative time in
                // _firmwareUpdateRemainSeconds. On the first such time it sets returnFlag and
                // installs the reason-code mapper.
                void notificationFunction(object? sender, PropertyChangedEventArgs e)
                {
                    if (e.PropertyName != nameof(PrinterModel.FirmwareUpdateRemainSeconds))
                    {
                        return;
                    }
                    if (model.FirmwareUpdateRemainSeconds < 0)
                    {
                        return;
                    }
                    _firmwareUpdateRemainSeconds = model.FirmwareUpdateRemainSeconds;
                    if (propertyNotification)
                    {
                        return;
                    }
                    propertyNotification = true;
                    _executeCallbackProcess = (b, details) =>
                    {
                        if(details.ContainsKey("reason"))
                        {
                            var reason = JsonParser.ToObject<int>(details["reason"]!);
                            // Maps the printer's reason number onto FIRMWARE_UPDATE_RESULT. For
                            // example, 1, 11 and 254 give SUCCEED, 4 to 6 and 14 to 16 give
                            // FAILED_UPDATE_FIRMWARE, and 253 gives NO_PRINTER. Unlisted numbers
                            // give UNKNOWN, and without a reason key _updateResult is left
                            // unchanged.
                            switch (reason)
		                    {
                                case 1:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.SUCCEED;
                                    break;
                                case 2:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.NO_NEED_UPDATE;
                                    break;
                                case 3:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.PRINTER_STATE_ERROR;
                                    break;
                                case 4:
                                case 5:
                                case 6:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.FAILED_UPDATE_FIRMWARE;
                                    break;
                                case 11:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.SUCCEED;
                                    break;
                                case 12:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.NO_NEED_UPDATE;
                                    break;
                                case 13:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.PRINTER_STATE_ERROR;
                                    break;
                                case 14:
                                case 15:
                                case 16:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.FAILED_UPDATE_FIRMWARE;
                                    break;
                                case 253:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.NO_PRINTER;
                                    break;
                                case 254:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.SUCCEED;
                                    break;
                                case 255:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.UNKNOWN;
                                    break;
                                default:
                                    _updateResult = FIRMWARE_UPDATE_RESULT.UNKNOWN;
                                    break;
                            }                            
                        }
                    };
                    returnFlag = true;
                }
                // Subscribed before the request function is called, so a progress change raised
                // during the call is not missed.
                model.PropertyChanged += notificationFunction;
                // The completion callback unsubscribes the handler and runs the mapper at most
                // once, because it clears _executeCallbackProcess after use.
                if (action(command, (result, details) => {
                    model.PropertyChanged -= notificationFunction;
                    _executeCallbackProcess?.Invoke(result, details);
                    _executeCallbackProcess = null;
                }))
                {
                    // UPDATING is set only when the request function accepted the command. A
                    // refusal leaves UNKNOWN, and the wait below then runs out.
                    _updateResult = FIRMWARE_UPDATE_RESULT.UPDATING;
                }
                // Polls every 100 ms. Because the check uses a post-decrement, the body runs for
                // counter values 50 down to -1, which is 52 passes or about 5.2 seconds before the
                // method gives up.
                int counter = 50;
                do
                {
                    if (returnFlag)
                    {
                        // Replies with the model's current remaining time while the update keeps
                        // running. Its end is visible only through CheckUpdateFirmware.
                        updateResponse.UpdateTime = model.FirmwareUpdateRemainSeconds;
                        updateResponse.Result = (int)FIRMWARE_UPDATE_RESULT.UPDATING;
                        return C2dResponse(JsonConvert.SerializeObject(updateResponse));
                    }
                    await Task.Delay(100);
                } while (counter-- >= 0);

                // No progress was seen, so the shared state is reset to UNKNOWN, which also
                // releases the single-update lock.
                _updateResult = FIRMWARE_UPDATE_RESULT.UNKNOWN;
                updateResponse.Result = (int)FIRMWARE_UPDATE_RESULT.UNKNOWN;
                return C2dResponse(JsonConvert.SerializeObject(updateResponse));
            });
        }

        // ファームウェアのアップデート状態を戻す
        private Task<MethodResponse> CheckUpdateFirmware(MethodRequest methodRequest, object userContext)
        {
            // Reports _updateResult as it is. The remaining seconds are sent only while the state
            // is UPDATING, and 0 is sent otherwise.
            return Task.Run(() =>
            {
                DMFirmwareUpdateResponse response = new DMFirmwareUpdateResponse();
                response.Result = (int)_updateResult;
                if (_updateResult != FIRMWARE_UPDATE_RESULT.UPDATING)
                {
                    response.UpdateTime = 0;
                    return C2dResponse(JsonConvert.SerializeObject(response));
                }
                response.UpdateTime = _firmwareUpdateRemainSeconds;
                return C2dResponse(JsonConvert.SerializeObject(response));
            });
        }

        /// <summary>
        /// Asks the printer plugin to send a SetUpdatePrinter event carrying the printer's current
        /// VER parameter. The reply's result is the request function's return value; a missing
        /// body, machine id, version or request function gives false.
        /// </summary>
        private Task<MethodResponse> UploadFirmwareInfo(MethodRequest methodRequest, object userContext)
        {
            return Task.Run(() =>
            {
                bool result = false;
                JObject? body = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                if (body != null)
                {
                    string? machineid = body["machineid"]?.ToString();
                    if (machineid != null)
                    {
                        Func<JObject, Action<bool, JObject>, bool>? method = _initializer!.GetPrinterModelRequestFunction(machineid);
                        PrinterParameter? printerInfo = _initializer!.GetPrinterParameter(machineid);
                        string? ver = printerInfo?.GetParameter("VER")?.ToString();
                        // An empty version sends nothing, so a printer whose parameters lack VER
                        // answers false.
                        if (ver == null) { ver = string.Empty; }
                        if (!string.IsNullOrEmpty(ver))
                        {
                            var request = new RequestJsonModel
                            {
                                Key = RequestJsonModel.REQUEST_KEYS.D2CDiagnostician,
                                Value = new JObject
                                {
                                    ["type"] = "D2CDiagnosticianRequest",
                                    ["argument"] = new JObject
                                    {
                                        ["key"] = (int)RequestJsonModel.D2C_DIAGNOSTICIAN_REQUEST_KEYS.SendEvent,
                                        ["value"] = new JObject
                                        {
                                            ["key"] = (int)RequestJsonModel.D2C_DIAGNOSTICIAN_REQUEST_KEYS.SetUpdatePrinter,
                                            ["machineid"] = machineid,
                                            ["value"] = new JObject
                                            {
                                                ["version"] = ver
                                            }
                                        }
                                    }
                                }
                            };
                            JObject? command = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(request));
                            if (command != null && method != null)
                            {
                                // No completion callback is passed, so the reply reports only
                                // whether the request was accepted, not whether it was delivered.
                                result = method(command, null);
                            }
                        }
                    }
                }
                return C2dResponse(JsonConvert.SerializeObject(new
                {
                    result
                }));
            });
        }

        /// <summary>
        /// Builds a spot-data event from all of the printer's parameters and hands it to the
        /// printer's request function. It serves both UploadSpotParameter and UploadSpotHistory,
        /// and replies with the function's return value as result.
        /// </summary>
        private Task<MethodResponse> UploadSpotParameter(MethodRequest methodRequest, object userContext)
        {
            return Task.Run(() =>
            {
                bool result = false;
                JObject? body = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                if (body != null)
                {
                    string? machineid = body["machineid"]?.ToString();
                    if (machineid != null)
                    {
                        Func<JObject, Action<bool, JObject>, bool>? method = _initializer!.GetPrinterModelRequestFunction(machineid);
                        // The parameter JSON string becomes the body object. A missing printer
                        // gives an empty string, which deserializes to null and therefore to an
                        // empty object.
                        JObject? bodyObject = JsonConvert.DeserializeObject<JObject>(_initializer!.GetPrinterParameter(machineid)?.GetParameterJsonString() ?? string.Empty) ?? new JObject();
                        DateTimeOffset uploadDateTime = DateTimeOffset.Now;
                        var assemblyVersion = method?.Target?.GetType().Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
                        // JObject.Add throws if the parameter JSON already holds any of these
                        // three names.
                        bodyObject.Add("MachineID", machineid);
                        bodyObject.Add("UploadDateTime", uploadDateTime);
                        bodyObject.Add("FormatVersion", assemblyVersion);

                        // The whole body is embedded as a serialized string under parameterbody,
                        // not as a nested object. The same id, time and version also appear beside
                        // it in lowercase fields.
                        var args = new RequestJsonModel
                        {
                            Key = RequestJsonModel.REQUEST_KEYS.D2CDiagnostician,
                            Value = new JObject
                            {
                                ["type"] = "D2CDiagnosticianRequest",
                                ["argument"] = new JObject
                                {
                                    ["key"] = (int)RequestJsonModel.D2C_DIAGNOSTICIAN_REQUEST_KEYS.SendEvent,
                                    ["value"] = new JObject
                                    {
                                        ["key"] = (int)RequestJsonModel.EVENT_TYPE_KEY.SpotData,
                                        ["filetype"] = "spot",
                                        ["value"] = new JObject
                                        {
                                            ["machineid"] = machineid,
                                            ["uploaddatetime"] = uploadDateTime,
                                            ["formatversion"] = assemblyVersion,
                                            ["parameterbody"] = JsonConvert.SerializeObject(bodyObject)
                                        }
                                    }
                                }
                            }
                        };
                        JObject? command = JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(args));
                        if (command != null && method != null)
                        {
                            result = method(command, null);
                        }
                    }
                }
                return C2dResponse(JsonConvert.SerializeObject(new
                {
                    result
                }));
            });
        }

        /// <summary>
        /// Reads status values from the printer's cached parameters without contacting the printer.
        /// The status field is a comma-separated list of slash paths. Each path's first segment is
        /// looked up with GetParameter, and each later segment inside the JObject found so far.
        /// </summary>
        private Task<MethodResponse> GetStatuses(MethodRequest methodRequest, object userContext)
        {
            return Task.Run(() =>
            {
                GET_STATUS_RESULT result = GET_STATUS_RESULT.NO_PRINTER;
                Dictionary<string, object?>? statusesObject = null;
                JObject? arg = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                if (arg != null)
                {
                    string? machineid = arg["machineid"]?.ToString();
                    if (machineid != null)
                    {
                        // Splitting on commas keeps empty and space-padded entries as they are. An
                        // absent status field yields a single empty path.
                        List<string> statuses = (arg["status"]?.ToString() ?? string.Empty).Split(",").ToList();
                        PrinterParameter? model = _initializer!.GetPrinterParameter(machineid);
                        if (model == null)
                        {
                            // 戻り値
                            result = GET_STATUS_RESULT.NO_PRINTER;
                        }
                        else
                        {
                            statusesObject = new Dictionary<string, object?>();
                            result = GET_STATUS_RESULT.NOT_SUPPORT_STATUS;
                            foreach (string x in statuses)
                            {
                                // Duplicate paths are looked up once, and the dictionary key is
                                // the path exactly as requested.
                                if (!statusesObject.ContainsKey(x))
                                {
                                    string[] path = x.Split("/");
                                    object? state = null;
                                    // Example: for status a/b, GetParameter("a") must return a
                                    // JObject that has key b for b's value to be returned. If a is
                                    // missing, is not a JObject, or lacks b, the value is null.
                                    for (int i = 0; i < path.Length; i++)
                                    {
                                        if (i == 0)
                                        {
                                            state = model.GetParameter(path[0]);
                                        }
                                        else
                                        {
                                            JObject? pathObject = state as JObject;
                                            if (pathObject != null && pathObject.ContainsKey(path[i]))
                                            {
                                                state = pathObject[path[i]];
                                            }
                                            else
                                            {
                                                state = null;
                                            }
                                        }
                                    }
                                    // Unresolved paths are still listed, with null, so the caller
                                    // can see which requested items the printer lacks.
                                    statusesObject.Add(x, state);
                                    if (state != null)
                                    {
                                        result = GET_STATUS_RESULT.SUCCEED;
                                    }
                                }
                            }
                        }
                    }
                }
                return C2dResponse(JsonConvert.SerializeObject(new GetStatusesResponse
                {
                    Result = (int)result,
                    Values = statusesObject
                }));
            });
        }

        /// <summary>
        /// Performs the same lookup as GetStatuses on the setting field and answers with
        /// GET_SETTINGS_RESULT codes. It also reads only the cached parameters, without contacting
        /// the printer.
        /// </summary>
        private Task<MethodResponse> GetSettings(MethodRequest methodRequest, object userContext)
        {
            return Task.Run(() =>
            {
                GET_SETTINGS_RESULT result = GET_SETTINGS_RESULT.NO_PRINTER;
                Dictionary<string, object?>? settingObject = null;
                JObject? arg = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                if (arg != null)
                {
                    string? machineid = arg["machineid"]?.ToString();
                    if (machineid != null)
                    {
                        List<string> settings = (arg["setting"]?.ToString() ?? string.Empty).Split(",").ToList();
                        PrinterParameter? printerInfo = _initializer!.GetPrinterParameter(machineid);
                        if (printerInfo == null)
                        {
                            // 戻り値
                            result = GET_SETTINGS_RESULT.NO_PRINTER;
                        }
                        else
                        {
                            settingObject = new Dictionary<string, object?>();
                            // Any single resolved path makes the whole reply SUCCEED. Support for
                            // each item shows only through the null values.
                            result = GET_SETTINGS_RESULT.NOT_SUPPORT_SETTING;
                            foreach (string x in settings)
                            {
                                if (!settingObject.ContainsKey(x))
                                {
                                    string[] path = x.Split("/");
                                    object? setting = null;
                                    for (int i = 0; i < path.Length; i++)
                                    {
                                        if (i == 0)
                                        {
                                            setting = printerInfo.GetParameter(path[0]);
                                        }
                                        else
                                        {
                                            JObject? pathObject = setting as JObject;
                                            if (pathObject != null && pathObject.ContainsKey(path[i]))
                                            {
                                                setting = pathObject[path[i]];
                                            }
                                            else
                                            {
                                                setting = null;
                                            }
                                        }
                                    }
                                    settingObject.Add(x, setting);
                                    if (setting != null)
                                    {
                                        result = GET_SETTINGS_RESULT.SUCCEED;
                                    }
                                }
                            }
                        }
                    }
                }
                return C2dResponse(JsonConvert.SerializeObject(new GetSettingsResponse
                {
                    Result = (int)result,
                    Values = settingObject
                }));
            });
        }

        /// <summary>
        /// Sends a UI_COMMAND built from the operation field to one printer and waits for its
        /// completion callback. The result is NO_ERROR on success and the printer's reason number
        /// or NO_PRINTER on failure. It is NOT_SUPPORT_OPERATION when the request function refuses,
        /// and TIMEOUT after about a minute without a callback.
        /// </summary>
        private Task<MethodResponse> PostOperation(MethodRequest methodRequest, object userContext)
        {

            return Task.Run( async () =>
            {
                int result = (int)POST_OPERATION_ERROR_RESULT.NO_PRINTER;
                JObject? arg = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                if (arg != null)
                {
                    string? machineid = arg["machineid"]?.ToString();
                    if (machineid != null)
                    {
                        // The operation field goes through JsonParser first as a string and then
                        // as a JObject. If that yields null, the printer is reported as missing.
                        JObject? operation = JsonParser.FromObject<JObject>(JsonParser.ToObject<string>(arg["operation"]));
                        var action = _initializer!.GetPrinterModelRequestFunction(machineid);
                        if (operation == null || action == null)
                        {
                            result = (int)POST_OPERATION_ERROR_RESULT.NO_PRINTER;
                        }
                        else
                        {
                            var complete = false;
                            var success = false;
                            var request = new RequestJsonModel
                            {
                                Key = RequestJsonModel.REQUEST_KEYS.UiCommand,
                                Value = new JObject
                                {
                                    ["type"] = "UI_COMMAND",
                                    ["argument"] = operation
                                }
                            };
                            // The callback may run on another thread. It records completion,
                            // success and the result code, and the loop below reads only complete.
                            if (action(JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(request)) ?? new JObject(), (actionResult, details) =>
                            {
                                complete = true;
                                success = actionResult;
                                if (!actionResult)
                                {
                                    if (details.ContainsKey("reason"))
                                    {
                                        result = JsonParser.ToObject<int>(details["reason"]!);
                                    }
                                    else
                                    {
                                        result = (int)POST_OPERATION_ERROR_RESULT.NO_PRINTER;
                                    }
                                }
                                else
                                {
                                    result = (int)POST_OPERATION_ERROR_RESULT.NO_ERROR;
                                }

                            }))
                            {
                                // Sleeps one second before each check, so even an immediate
                                // callback costs one second. The counter test passes 60 times and
                                // fails on the 61st wake-up, about 61 seconds in.
                                int count = 0;
                                do
                                {
                                    await Task.Delay(1000);
                                    if (60 <= count++)
                                    {
                                        result = (int)POST_OPERATION_ERROR_RESULT.TIMEOUT;
                                        break;
                                    }
                                } while (!complete);
                                // After a timeout, complete is false and TIMEOUT stands. Otherwise
                                // the callback's code is kept, and a success is forced to
                                // NO_ERROR.
                                if (complete)
                                {
                                    if (success)
                                    {
                                        result = (int)POST_OPERATION_ERROR_RESULT.NO_ERROR;
                                    }
                                }
                            }
                            else
                            {
                                // A false return from the request function means the printer would
                                // not take the command, so no waiting happens.
                                result = (int)POST_OPERATION_ERROR_RESULT.NOT_SUPPORT_OPERATION;
                            }
                        }
                    }
                }
                return C2dResponse(JsonConvert.SerializeObject(
                    new
                    {
                        // 戻り値
                        result
                    }
                ));
            });
        }

        /// <summary>
        /// Forwards a named remote command and its argument to the printer's request function and
        /// waits for the callback. commandResult carries the printer's own success flag, while
        /// result only says whether a callback arrived. A failed command therefore still replies
        /// NO_ERROR, with command_result false.
        /// </summary>
        private Task<MethodResponse> PostRemoteCommand(MethodRequest methodRequest, object userContext)
        {
            return Task.Run(async () =>
            {
                int result = (int)REMOTE_COMMAND_ERROR_RESULT.UNKNOWN;
                // 引数（Request Body）
                JObject? arg = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                // A body that deserializes to null gets only result UNKNOWN back, with no values
                // object.
                if (arg == null)
                {
                    return C2dResponse(JsonConvert.SerializeObject(
                        new
                        {
                            // 戻り値
                            result
                        }
                    ));
                }
                var machineid = arg["machineid"]?.ToString() ?? string.Empty;
                var operationName = arg["command_name"]?.ToString() ?? string.Empty;
                bool commandResult = false;
                var outArgument = new JObject();

                // Both machineid and command_name must be non-empty. Otherwise the reply is
                // REQUESTBODY_INVALID and no request is sent.
                if (!string.IsNullOrEmpty(operationName) && !string.IsNullOrEmpty(machineid))
                {
                    // When no request function exists for the id, result stays UNKNOWN and
                    // command_result stays false.
                    Func<JObject, Action<bool, JObject>, bool>? action = _initializer!.GetPrinterModelRequestFunction(machineid);
                    if (action != null)
                    {
                        try
                        {
                            bool isReturn = false;
                            // The argument token is passed through as it is. If it is absent, an
                            // empty string is sent as the value.
                            _ = arg.TryGetValue("argument", out var argToken);
                            var request = new RequestJsonModel
                            {
                                Key = RequestJsonModel.REQUEST_KEYS.UiCommand,
                                Value = new JObject
                                {
                                    ["type"] = "REMOTE_COMMAND",
                                    ["argument"] = new JObject
                                    {
                                        ["key"] = operationName,
                                        ["value"] = argToken ?? string.Empty,
                                    }
                                }
                            };
                            if (action(JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(request)) ?? new JObject(), (actionResult, args) =>
                            {
                                isReturn = true;
                                commandResult = actionResult;
                                // The callback's JObject replaces outArgument, so its fields
                                // become the reply's values.
                                outArgument = args;
                                result = (int)REMOTE_COMMAND_ERROR_RESULT.NO_ERROR;
                            }))
                            {
                                // Uses the same one-second polling as PostOperation: about 61
                                // seconds pass before TIMEOUT, which also forces command_result to
                                // false.
                                var cnt = 0;
                                do
                                {
                                    await Task.Delay(1000);
                                    if (60 <= cnt++)
                                    {
                                        commandResult = false;
                                        result = (int)REMOTE_COMMAND_ERROR_RESULT.TIMEOUT;
                                        break;
                                    }
                                } while (!isReturn);
                            }
                            else
                            {
                                result = (int)REMOTE_COMMAND_ERROR_RESULT.NOT_SUPPORT_OPERATION;
                            }
                        }
                        catch (Exception)
                        {
                            // Exceptions from building or sending the request are reported as
                            // NOT_SUPPORT_OPERATION.
                            result = (int)REMOTE_COMMAND_ERROR_RESULT.NOT_SUPPORT_OPERATION;
                        }
                    }
                }
                else
                {
                    result = (int)REMOTE_COMMAND_ERROR_RESULT.REQUESTBODY_INVALID;
                }

                // Appended to whatever object the printer returned, so callers find the command
                // name and its outcome in values.
                outArgument.Add(new JProperty("command_result", commandResult));
                outArgument.Add(new JProperty("command_name", operationName));

                return C2dResponse(JsonConvert.SerializeObject(
                    new PostRemoteCommandResponse
                    {
                        // 戻り値
                        Result = result,
                        Values = outArgument
                    }
                ));
            });
        }

        /// <summary>
        /// Sends an SVMODE_PROTECT app command with a term and an enable flag to one printer. Every
        /// validation or sending failure replies success false with reason -255. A callback that
        /// does not arrive within about 61 seconds gives reason -254, and a completed call returns
        /// the printer's own object with success added.
        /// </summary>
        private Task<MethodResponse> SVModeProtect(MethodRequest methodRequest, object userContext)
        {
            return Task.Run(async () =>
            {  
                JObject? arg = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                if (arg == null)
                {
                    return C2dResponse(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        reason = -255
                    }));
                }

                // machineid, term and enable are each checked twice: the key must exist, and its
                // value must convert through JsonParser to a non-null string, integer and boolean
                // respectively.
                if (!arg.ContainsKey("machineid"))
                {
                    return C2dResponse(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        reason = -255
                    }));
                }
                var machineid = JsonParser.ToObject<string>(arg["machineid"]);
                if (machineid == null)
                {
                    return C2dResponse(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        reason = -255
                    }));
                }

                if (!arg.ContainsKey("term"))
                {
                    return C2dResponse(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        reason = -255
                    }));
                }
                var term = JsonParser.ToObject<int?>(arg["term"]);
                if (term == null)
                {
                    return C2dResponse(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        reason = -255
                    }));
                }

                if (!arg.ContainsKey("enable"))
                {
                    return C2dResponse(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        reason = -255
                    }));
                }
                var enable = JsonParser.ToObject<bool?>(arg["enable"]);
                if (enable == null)
                {
                    return C2dResponse(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        reason = -255
                    }));
                }

                // The request function is looked up before the request is built but checked only
                // afterwards, so an unknown printer also gets the -255 reply.
                var action = _initializer!.GetPrinterModelRequestFunction(machineid);

                var request = new RequestJsonModel
                {
                    Key = RequestJsonModel.REQUEST_KEYS.AppCommand,
                    Value = new JObject
                    {
                        ["type"] = "SVMODE_PROTECT",
                        ["argument"] = new JObject
                        {
                            ["term"] = term,
                            ["enable"] = enable,
                        }
                    }
                };

                if (action == null)
                {
                    return C2dResponse(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        reason = -255
                    }));
                }

                try
                {
                    var modelRequestResponse = new JObject();
                    var isReturn = false;

                    // Converted to a JObject with JsonParser directly, instead of the
                    // serialize-and-deserialize round trip that the other handlers use.
                    if (action(JsonParser.FromObject<JObject>(request) ?? new JObject(), (actionResult, args) =>
                    {
                        isReturn = true;
                        modelRequestResponse = args;
                        // The printer's details object becomes the reply body and success is added
                        // to it, so the printer must not already supply that key.
                        modelRequestResponse.Add("success", actionResult);
                    }))
                    {
                        // The one-second polling gives the printer 61 checks. Unlike the other
                        // handlers, a timeout returns at once with reason -254.
                        var cnt = 0;
                        do
                        {
                            await Task.Delay(1000);
                            if (60 <= cnt++)
                            {
                                return C2dResponse(JsonConvert.SerializeObject(new
                                {
                                    success = false,
                                    reason = -254
                                }));
                            }
                        } while (!isReturn);
                    }
                    else
                    {
                        return C2dResponse(JsonConvert.SerializeObject(new
                        {
                            success = false,
                            reason = -255
                        }));
                    }

                    return C2dResponse(JsonConvert.SerializeObject(modelRequestResponse));
                }
                catch
                {
                    return C2dResponse(JsonConvert.SerializeObject(new
                    {
                        success = false,
                        reason = -255
                    }));
                }
            });
        }

        /// <summary>
        /// Applies the settings object to one printer one key at a time, each key as its own
        /// UI_COMMAND, and then reads back the parameters named in the request list. The first
        /// setting that is refused, fails or times out stops the loop, and its code becomes the
        /// result. The read-back happens in every case once the printer has a request function.
        /// </summary>
        private Task<MethodResponse> PatchSettings(MethodRequest methodRequest, object userContext)
        {
            return Task.Run(async () =>
            {
                bool success;
                int result = (int)PATCH_SETTINGS_ERROR_RESULT.NO_PRINTER;
                Dictionary<string, object?>? settingObject = null;
                JObject? body = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                if (body != null)
                {
                    string? machineid = body["machineid"]?.ToString();
                    if (machineid != null)
                    {
                        // Each value is converted back to a JToken before sending, so numbers,
                        // strings and nested objects reach the printer in their JSON form.
                        Dictionary<string, object>? settings = body["settings"]?.ToObject<Dictionary<string, object>>();
                        if (settings == null)
                        {
                            // Checked before the request function, so a missing settings object
                            // answers NOT_SUPPORT_SETTING even for an unknown printer.
                            return C2dResponse(JsonConvert.SerializeObject(new PatchSettingsResponse
                            {
                                Result = (int)PATCH_SETTINGS_ERROR_RESULT.NOT_SUPPORT_SETTING,
                                Values = settingObject
                            }));
                        }
                        var requestMethod = _initializer!.GetPrinterModelRequestFunction(machineid);
                        if (requestMethod == null)
                        {
                            return C2dResponse(JsonConvert.SerializeObject(new PatchSettingsResponse
                            {
                                Result = (int)PATCH_SETTINGS_ERROR_RESULT.NO_PRINTER,
                                Values = settingObject
                            }));
                        }
                        try
                        {
                            success = true;
                            result = (int)PATCH_SETTINGS_ERROR_RESULT.NO_ERROR;

                            // Example: for {"a":1,"b":2}, a is sent and awaited first. If the
                            // printer fails a with reason 5, the result is 5 and b is never sent.
                            foreach (KeyValuePair<string, object> x in settings)
                            {
                                bool complete = false;
                                var request = new RequestJsonModel
                                {
                                    Key = RequestJsonModel.REQUEST_KEYS.UiCommand,
                                    Value = new JObject
                                    {
                                        ["type"] = "UI_COMMAND",
                                        ["argument"] = new JObject
                                        {
                                            ["key"] = x.Key,
                                            ["value"] = JsonConvert.DeserializeObject<JToken>(JsonConvert.SerializeObject(x.Value))
                                        } 
                                    }
                                };
                                // success first holds whether the request function accepted the
                                // command. The callback later overwrites it with the printer's
                                // outcome, which the check after the wait reads.
                                success = requestMethod(JsonConvert.DeserializeObject<JObject>(JsonConvert.SerializeObject(request)) ?? new JObject(), (actionResult, details) =>
                                {
                                    complete = true;
                                    success = actionResult;
                                    if (!actionResult)
                                    {
                                        if (details.ContainsKey("reason"))
                                        {
                                            result = JsonParser.ToObject<int>(details["reason"]!);
                                        }
                                        else
                                        {
                                            result = (int)PATCH_SETTINGS_ERROR_RESULT.UNKNOWN;
                                        }
                                    }
                                    else
                                    {
                                        result = (int)PATCH_SETTINGS_ERROR_RESULT.NO_ERROR;
                                    }
                                });
                                if (success)
                                {
                                    // This is the same wait as in PostOperation, about 61 seconds
                                    // per setting, so the worst-case time grows with the number of
                                    // keys.
                                    int count = 0;
                                    do
                                    {
                                        await Task.Delay(1000);
                                        if (60 <= count++)
                                        {
                                            success = false;
                                            result = (int)PATCH_SETTINGS_ERROR_RESULT.TIMEOUT;
                                            break;
                                        }
                                    } while (!complete);
                                }
                                else
                                {
                                    result = (int)PATCH_SETTINGS_ERROR_RESULT.NOT_SUPPORT_SETTING;
                                }
                                if(!success)
                                {
                                    break;
                                }
                            }
                        }
                        catch
                        {
                            // An exception, for example from a value that cannot be serialized,
                            // ends the loop as NOT_SUPPORT_SETTING.
                            result = (int)PATCH_SETTINGS_ERROR_RESULT.NOT_SUPPORT_SETTING;
                        }
                        // The request list names top-level parameters only. Unlike GetSettings, no
                        // slash paths are followed, and duplicates are read once.
                        List<string>? requests = body["request"]?.ToObject<List<string>>();

                        PrinterParameter? printerInfo = _initializer!.GetPrinterParameter(machineid);
                        settingObject = new Dictionary<string, object?>();
                        if (requests != null && printerInfo != null)
                        {
                            foreach (string x in requests)
                            {
                                if (!settingObject.ContainsKey(x))
                                {
                                    settingObject.Add(x, printerInfo.GetParameter(x));
                                }
                            }
                        }
                    }
                }
                return C2dResponse(JsonConvert.SerializeObject(new PatchSettingsResponse
                {
                    Result = result,
                    Values = settingObject
                }));
            });
        }

        /// <summary>
        /// Switches one printer model between registered and view-only. The value must be exactly
        /// REGISTERED or VIEWONLY; any other string, including the empty string used for an absent
        /// field, gives INVALID_SETTINGS.
        /// </summary>
        private Task<MethodResponse> UpdateConnectionSettings(MethodRequest methodRequest, object userContext)
        {
            // コネクト設定（登録状態/閲覧のみ状態）の変更依頼
            return Task.Run(() =>
            {
                int error = (int)UPDATE_CONNECTION_SETTINGS_RESULT.UNREGISTER;
                JObject? arg = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                if (arg != null)
                {
                    string? machineid = arg["machineid"]?.ToString();
                    if (machineid != null)
                    {
                        string connectionSettings = arg["connectionsettings"]?.ToString() ?? string.Empty;
                        PrinterModel? model = _initializer!.GetPrinterModel(machineid);
                        if (model != null)
                        {
                            error = (int)UPDATE_CONNECTION_SETTINGS_RESULT.UNREGISTER;
                            // The comparison is exact and case-sensitive, so registered in
                            // lowercase is rejected as INVALID_SETTINGS.
                            switch (connectionSettings)
                            {
                                case "REGISTERED": // 登録状態
                                    model.ConnectionSettings = PrinterConnectSettingsEnum.Registered;
                                    error = (int)UPDATE_CONNECTION_SETTINGS_RESULT.SUCCEED;
                                    break;
                                case "VIEWONLY": // 閲覧のみ
                                    model.ConnectionSettings = PrinterConnectSettingsEnum.ViewOnly;
                                    error = (int)UPDATE_CONNECTION_SETTINGS_RESULT.SUCCEED;
                                    break;
                                default:
                                    error = (int)UPDATE_CONNECTION_SETTINGS_RESULT.INVALID_SETTINGS;
                                    break;
                            }
                        }
                    }
                }
                return C2dResponse(JsonConvert.SerializeObject(
                    new
                    {
                        // 戻り値
                        result = error
                    }
                ));
            });
        }

        /// <summary>
        /// Sets the nickname on the printer model. A body that deserializes to null gets an empty
        /// JSON object back, with no result field.
        /// </summary>
        private Task<MethodResponse> PutNickname(MethodRequest methodRequest, object userContext)
        {
            return Task.Run(() =>
            {
                int error = (int)PUT_NICKNAME_RESULT.UNKNOWN;
                JObject? arg = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                if (arg == null)
                {
                    return C2dResponse(JsonConvert.SerializeObject(
                        new
                        {
                        }
                    ));
                }
                var nickname = arg["nickname"]?.ToString() ?? string.Empty;
                var machineid = arg["machineid"]?.ToString() ?? string.Empty;
                // Both values must be non-empty. An empty machine id is also reported as
                // INVALID_NICKNAME rather than as an unknown printer.
                if (!string.IsNullOrEmpty(nickname) && !string.IsNullOrEmpty(machineid))
                {
                    var model = _initializer!.GetPrinterModel(machineid);
                    if (model != null)
                    {
                        model.Nickname = nickname;
                        error = (int)PUT_NICKNAME_RESULT.SUCCEED;
                    }
                }
                else
                {
                    error = (int)PUT_NICKNAME_RESULT.INVALID_NICKNAME;
                }

                return C2dResponse(JsonConvert.SerializeObject(
                    new
                    {
                        // 戻り値
                        result = error
                    }
                ));
            });
        }

        /// <summary>
        /// Wraps a JSON string as a UTF-8 method response with status 200 in every case, so callers
        /// must read the outcome from the body's result, success or sucesscode field.
        /// </summary>
        private static MethodResponse C2dResponse(string response)
        {
            return new MethodResponse(Encoding.UTF8.GetBytes(response), (int)HttpStatusCode.OK); // StatusCodeはIoT Hubかアプリへのレスポンス
        }

        /// <summary>
        /// Passes the subscription object to each loaded module that exposes a public
        /// NotifySubscription method, found by reflection, and then stores the object as the
        /// account manager's plan. The reply's result is the number of modules notified, or 0 when
        /// none has the method.
        /// </summary>
        private Task<MethodResponse> PutSubscription(MethodRequest methodRequest, object userContext)
        {
            return Task.Run(() =>
            {
                int notifiedCount = 0;
                JObject? arg = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                if (arg == null)
                {
                    return C2dResponse(JsonConvert.SerializeObject(
                        new
                        {
                        }
                    ));
                }

                // 各機種にモードを設定
                foreach (var moduleControl in _initializer!.GetDLLManagerInstance().moduleList)
                {
                    if (moduleControl is null)
                    {
                        continue;
                    }
                    // The method is looked up by name on each module's runtime type. Modules
                    // without a public method of that name are skipped and not counted.
                    var method = moduleControl.GetType().GetMethod("NotifySubscription");
                    if (method != null)
                    {
                        // The module's method must accept a single argument that a JObject can be
                        // passed to. An exception it throws fails the whole call before the plan
                        // is stored.
                        method.Invoke(moduleControl, new object[] { arg });
                        notifiedCount++;
                    }
                }
                var ret = new JObject();
                ret["result"] = notifiedCount;
                // The plan is stored after the modules are told, whatever their count, including
                // 0.
                _initializer!.GetAccountManagerInstance().SubscriptionPlan = arg;
                Log.logger.Info($"Change subscription. Plan : {arg}");
                return C2dResponse(JsonConvert.SerializeObject(ret));
            });
        }

        #region UploadLocalData
        /// <summary>
        /// StorageAccountの取得処理
        /// </summary>
        private CloudStorageAccount GetStorageAccountConnection(string storageAccountName, string token)
        {
            // With a SAS token, the account uses those credentials over HTTPS. Without one, it is
            // anonymous and uses HTTP.
            if(!string.IsNullOrEmpty(token))
            {
                return new CloudStorageAccount(new StorageCredentials(token), storageAccountName, null, true);
            }
            else
            {
                return new CloudStorageAccount(null, storageAccountName, null, false);
            }
        }

        /// <summary>
        /// Reply used by UploadLocalData: 0 for a completed upload, -1 when copying or zipping
        /// failed, and -2 when the upload threw, each together with the file name.
        /// </summary>
        private static MethodResponse CreateResponse(int statusCode, string fileName)
        {
            return C2dResponse(
                JsonConvert.SerializeObject(
                    new
                    {
                        sucesscode = statusCode,
                        filename = fileName
                    }
                )
            );
        }

        /// <summary>
        /// PC上のデータを取得してStorageAccountにUploadする処理
        /// </summary>
        /// <param name="methodRequest"></param>
        /// <param name="userContext"></param>
        /// <returns></returns>
        private Task<MethodResponse> UploadLocalData(MethodRequest methodRequest, object userContext)
        {
            // Copies the app's local data folder into a temp folder, zips it, and uploads the zip
            // to the locallogs file share with the SAS token from the request. The temp area is
            // emptied after a success and after each caught failure, and the reply names the file
            // so the caller can find it.
            return Task.Run(async () =>
            {
                JObject? arg = JsonConvert.DeserializeObject<JObject>(methodRequest.DataAsJson);
                if (arg != null && arg.ContainsKey("SASTOKEN"))
                {
                    string sasToken = arg["SASTOKEN"]?.ToString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(sasToken))
                    {

                        // The name is the device id plus the Unix time in seconds. For example, an
                        // id of 0A0B and 1000 seconds give 0A0B_1000 and 0A0B_1000.zip, so two
                        // requests in the same second share a name.
                        var fileName = $"{PCDeviceID}_{DateTimeOffset.Now.ToUnixTimeSeconds()}";
                        // 1 Azureに送信するzipに含むファイルをTEMPフォルダにコピー 
                        string sourcePath = Path.Combine(_appDataLocalDir, "BrivaVo Connect");
                        // Both the copy and the zip go under this one folder in the temp path, and
                        // cleanup empties the whole folder, not only this request's files.
                        string destPath = Path.Combine(Path.GetTempPath(), "BrivaVo Connect");
                        string uploadDir = Path.Combine(destPath, fileName);
                        string zipPath = Path.Combine(destPath, fileName + ".zip");

                        // 2 TEMPフォルダにコピーしたデータ一式をzip化する
                        try
                        {
                            // Because the folder already exists when CopyDirectory runs, it does
                            // not take on the source folder's attributes.
                            if (!Directory.Exists(uploadDir))
                            {
                                Directory.CreateDirectory(uploadDir);
                            }
                            CopyDirectory(sourcePath, uploadDir);
                            if (File.Exists(zipPath))
                            {
                                File.Delete(zipPath);
                            }
                            // includeBaseDirectory is true, so the entries sit under a top folder
                            // named like the zip. Entry names are encoded in the system ANSI code
                            // page returned by GetACP.
                            ZipFile.CreateFromDirectory(uploadDir, zipPath, CompressionLevel.Optimal, true, Encoding.GetEncoding(GetACP()));
                        }
                        catch
                        {
                            if (Directory.Exists(destPath))
                            {
                                DeleteInDirectory(destPath);
                            }
                            // A missing source folder throws inside CopyDirectory and also ends
                            // here, with -1.
                            return CreateResponse(-1, fileName);
                        }

                        // 3 zipファイルをAzure Fileにアップロード
                        try
                        {
                            var storageAccount = GetStorageAccountConnection(_storageAccountName, sasToken);
                            CloudFileClient fileClient = storageAccount.CreateCloudFileClient();

                            // The file reference points at the root directory of the locallogs
                            // share, under the zip's name.
                            var file = fileClient.GetShareReference("locallogs").GetRootDirectoryReference().GetFileReference(fileName + ".zip");
                            if (File.Exists(zipPath))
                            {
                                using (FileStream stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read))
                                {
                                    await file.UploadFromStreamAsync(stream, stream.Length);
                                }
                                // Success is confirmed by asking the share whether the file
                                // exists. If it does not, or if the local zip was missing, control
                                // falls through to the final -1 reply and the temp files stay.
                                if (await file.ExistsAsync())
                                {
                                    if (Directory.Exists(destPath))
                                    {
                                        DeleteInDirectory(destPath);
                                    }
                                    return CreateResponse(0, fileName);
                                }
                            }
                        }
                        catch
                        {
                            if (Directory.Exists(destPath))
                            {
                                DeleteInDirectory(destPath);
                            }
                            // Any storage error, such as a rejected token, ends as -2 after
                            // cleanup.
                            return CreateResponse(-2, fileName);
                        }
                    }
                }

                // Reached when the body has no usable SASTOKEN, and also after an upload that
                // could not be confirmed.
                return C2dResponse(
                    JsonConvert.SerializeObject(
                        new
                        {
                            sucesscode = -1,
                            message = "Failed to create zip file. (Request data is invalid.)"
                        }
                    )
                );
            });
        }

        /// <summary>
        /// ディレクトリコピー
        /// </summary>
        /// <param name="sourcePath">コピー元のディレクトリのパス</param>
        /// <param name="destPath">コピー先のディレクトリのパス</param>
        private void CopyDirectory(string sourcePath, string destPath)
        {
            // A newly created target folder takes the source folder's attributes, while an
            // existing one keeps its own.
            if (!Directory.Exists(destPath))
            {
                Directory.CreateDirectory(destPath);
                File.SetAttributes(destPath, File.GetAttributes(sourcePath));
            }

            // Directory.GetFiles throws when the source folder does not exist, and UploadLocalData
            // turns that into a -1 reply.
            foreach (string file in Directory.GetFiles(sourcePath))
            {
                // Files overwrite same-named files already in the target.
                File.Copy(file, Path.Combine(destPath, Path.GetFileName(file)), true);
            }

            foreach (string dir in Directory.GetDirectories(sourcePath))
            {
                // Recurses into each subfolder, so the whole tree is mirrored under the target.
                CopyDirectory(dir, Path.Combine(destPath, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// ディレクトリ内削除
        /// ※引数に指定したフォルダ内が対象でフォルダ自体は削除対象外
        /// </summary>
        /// <param name="dirPath"></param>
        private void DeleteInDirectory(string dirPath)
        {
            if (!Directory.Exists(dirPath))
            {
                // フォルダが存在しないのでreturnする
                return;
            }

            // The first file or folder that cannot be deleted, for example one that is still open,
            // ends the cleanup silently and leaves the rest in place.
            try
            {
                // フォルダ内のすべてのファイルを対象に削除
                foreach (string file in Directory.GetFiles(dirPath))
                {
                    File.Delete(file);
                }

                // フォルダ内のすべてのディレクトリを対象に削除
                foreach (string dir in Directory.GetDirectories(dirPath))
                {
                    // Subfolders are deleted recursively, so each request's copied tree is removed
                    // along with its contents.
                    Directory.Delete(dir, true);
                }
            }
            catch
            {
                return;
            }
        }
        #endregion
        #endregion
    }
}
