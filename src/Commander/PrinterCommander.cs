/*
 * Keeps a dictionary of printer models that mirrors the rows of a local registration table. At
 * startup it brings the table's columns in line with the expected schema, reads every row and
 * turns each into a printer model. Each model is an instance of a sealed type found by reflection
 * in a plugin assembly, either the one named for that machine or the common "ALL.dll". It then
 * checks each model's cloud registration to choose its connection setting. Property changes on a
 * registered model flow back into the table through a PropertyChanged handler, so the table and
 * the dictionary stay in step after loading.
 */
namespace BrivaVo.ConnectHub.Core.Commander
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using BrivaVo.Common;
    using BrivaVo.Common.Interface;
    using BrivaVo.Common.Utility;
    using BrivaVo.ConnectHub.Core.Cloud.API;
    using BrivaVo.ConnectHub.Core.Dlls;
    using BrivaVo.ConnectHub.Core.Utility;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    /// <summary>
    /// Owns the in-memory printer list and its table. Every model added to PrinterList gets
    /// Printer_PropertyChanged attached, so later edits to the model are written back to the table.
    /// </summary>
    public class PrinterCommander : NotificationObject
    {
        /// <summary>
        /// Keyed by machine id. Duplicates are kept out by ContainsKey checks before each add,
        /// because Add would fail on a key that is already present.
        /// </summary>
        public ObservableDictionary<string, PrinterModel> PrinterList { get; private set; } = new();

        /// <summary>
        /// Table and column names shared by every read and write. The Nickname constant is also
        /// matched against PropertyChanged names in Printer_PropertyChanged.
        /// </summary>
        private const string REGISTERED_TABLE_NAME = "RegisteredTable";
        private const string MACHINEID_COLUMN = "Machineid";
        private const string VERSION_COLUMN = "Version";
        private const string IPADDRESS_COLUMN = "IPAddress";
        private const string NICKNAME_COLUMN = "Nickname";
        private const string ORDERNUMBER_COLUMN = "OrderNumber";
        private const string CONNECTION_COLUMN = "ConnectionSetting";
        private const string DLLNAME_COLUMN = "DllName";

        private readonly ILocalResourceAccessor _accessor;

        private readonly IPrinterCommanderInitializer _initializer;

        /// <summary>
        /// Request/response call passed to every MachineInfo cloud operation: status check, upload
        /// and revoke.
        /// </summary>
        private readonly Func<JObject, Task<JObject>> d2cInvoker;

        private readonly DLLManager dllManager;

        private readonly Func<JObject, Task<bool>> notificationInvoker;

        /// <summary>
        /// Cached type from the searcher assembly. It is set at most once and stays null if that
        /// assembly or type is not found, in which case machine ids are never mapped to DLL names.
        /// </summary>
        private Type? searcherType;

        /// <param name="accessor">local resource database accessor</param>
        /// <param name="initializer">provides invoke functions, dll manager and dll folder</param>
        public PrinterCommander(ILocalResourceAccessor accessor, IPrinterCommanderInitializer initializer)
        {
            this._initializer = initializer;
            this._accessor = accessor;

            // All three are taken once here, so later changes inside the initializer are not seen
            // by this instance.
            this.d2cInvoker = this._initializer.GetD2CInvokeFunction();
            this.dllManager = this._initializer.GetDllManagerInstance();
            this.notificationInvoker = this._initializer.GetNotificationInvokeFunction();
        }

        /// <summary>
        /// モジュールの初期化を行う
        /// 現在のDBから情報を復元する
        /// </summary>
        public async Task Initialize()
        {
            // The searcher type is resolved before any rows are read, because AddPrinterModels
            // relies on it to fill in missing DLL names.
            var searcherAssem = this.dllManager.GetDllAssembly("EVLEBEXPrinterSearch.dll");
            if (this.searcherType == null)
                this.searcherType = searcherAssem?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterSearcher");

            var registeredResource = new ResourceList();
            var registeredStructure = new ResourceList();
            var deleteStructure = new ResourceList();

            // The machine id is passed as the key column and the other six as ordinary columns.
            // Both lists also serve as the expected schema for the reconciliation below.
            registeredResource.Data.Add(new() { Title = MACHINEID_COLUMN, DataType = "TEXT", Data = string.Empty });
            registeredStructure.Data.Add(new() { Title = VERSION_COLUMN, DataType = "TEXT", Data = string.Empty });
            registeredStructure.Data.Add(new() { Title = IPADDRESS_COLUMN, DataType = "TEXT", Data = string.Empty });
            registeredStructure.Data.Add(new() { Title = NICKNAME_COLUMN, DataType = "TEXT", Data = string.Empty });
            registeredStructure.Data.Add(new() { Title = ORDERNUMBER_COLUMN, DataType = "INTEGER" });
            registeredStructure.Data.Add(new() { Title = CONNECTION_COLUMN, DataType = "INTEGER" });
            registeredStructure.Data.Add(new() { Title = DLLNAME_COLUMN, DataType = "TEXT", Data = string.Empty });

            // When Initialize returns false, the existing columns are compared by title with the
            // expected ones. Kept columns are collected, missing ones are queued for adding, and
            // any other old column is queued for deletion. Example: old columns Machineid,
            // Version, IPAddress, Extra give no new key, add Nickname, OrderNumber,
            // ConnectionSetting and DllName, and delete Extra.
            if (!await this._accessor.Initialize(REGISTERED_TABLE_NAME, registeredResource, registeredStructure))
            {
                List<string> resourceNames = new();
                var oldResourceStructure = await this._accessor.GetResourceTitle(REGISTERED_TABLE_NAME);
                ResourceList newKeyResources = new();
                foreach (var item in registeredResource.Data)
                {
                    // A column is matched by exact title. An old column whose title matches is
                    // remembered in resourceNames, so it is not deleted below.
                    var oldItem = oldResourceStructure.Data.Find(x => x.Title == item.Title)?.Title.ToString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(oldItem))
                    {
                        resourceNames.Add(oldItem);
                        continue;
                    }
                    newKeyResources.Data.Add(item);
                }

                ResourceList newStructureResources = new();
                foreach (var item in registeredStructure.Data)
                {
                    var oldItem = oldResourceStructure.Data.Find(x => x.Title == item.Title)?.Title.ToString() ?? string.Empty;
                    if (!string.IsNullOrEmpty(oldItem))
                    {
                        resourceNames.Add(oldItem);
                        continue;
                    }
                    newStructureResources.Data.Add(item);
                }

                ResourceList deleteResources = new();
                // Deletion is decided only after both expected lists have been scanned, so any
                // column kept by either list survives.
                foreach (var item in oldResourceStructure.Data)
                {
                    if (!resourceNames.Contains(item.Title))
                    {
                        deleteResources.Data.Add(item);
                    }
                }

                // A failed schema update stops startup with an exception, so no rows are read from
                // a table in an unknown shape.
                if (!await this._accessor.UpdateResource(REGISTERED_TABLE_NAME, deleteResources, newKeyResources, newStructureResources))
                    throw new Exception("RegisteredTable Update failed");
            }

            // An empty filter reads every row, as LoadHubSettings does.
            var printerList = await this._accessor.ReadData(REGISTERED_TABLE_NAME, new ResourceList());
            List<PrinterDataModel> printers = new();
            foreach (var item in printerList)
            {
                // A missing column or a null cell becomes an empty string, so every field below is
                // non-null.
                PrinterDataModel printer = new()
                {
                    MachineID = item.Data.Find(x => x.Title == MACHINEID_COLUMN)?.Data.ToString() ?? string.Empty,
                    Port = item.Data.Find(x => x.Title == IPADDRESS_COLUMN)?.Data.ToString() ?? string.Empty,
                    Version = item.Data.Find(x => x.Title == VERSION_COLUMN)?.Data.ToString() ?? string.Empty,
                    Connection = item.Data.Find(x => x.Title == CONNECTION_COLUMN)?.Data.ToString() ?? string.Empty,
                    DLLName = item.Data.Find(x => x.Title == DLLNAME_COLUMN)?.Data.ToString() ?? string.Empty,
                    Nickname = item.Data.Find(x => x.Title == NICKNAME_COLUMN)?.Data.ToString() ?? string.Empty
                };
                if (string.IsNullOrEmpty(printer.Port))
                    printer.Port = string.Empty;

                // Rows written before these columns existed get defaults: version "1.0" and
                // connection "0". The "0" is parsed later as the integer value of the enum.
                if (string.IsNullOrEmpty(printer.Version))
                    printer.Version = "1.0";

                if (string.IsNullOrEmpty(printer.Connection))
                    printer.Connection = "0";

                printers.Add(printer);
            }
            // Rows are handed over together, so plugin DLLs can be fetched in one batch before any
            // model is built.
            await this.AddPrinterModels(printers);
            return;
        }

        /// <summary>
        /// プリンターを登録する
        /// </summary>
        public async Task<bool> RegisterPrinter(string machineid, string version, object port, string dllname)
        {
            // An empty id is refused before anything is written.
            if (string.IsNullOrEmpty(machineid))
            {
                return false;
            }

            ResourceList registeredResource = new();

            registeredResource.Data.Add(new() { Title = MACHINEID_COLUMN, DataType = "TEXT", Data = machineid });
            registeredResource.Data.Add(new() { Title = VERSION_COLUMN, DataType = "TEXT", Data = version });
            registeredResource.Data.Add(new() { Title = IPADDRESS_COLUMN, DataType = "TEXT", Data = port.ToString() });
            registeredResource.Data.Add(new() { Title = DLLNAME_COLUMN, DataType = "TEXT", Data = dllname });

            // A machine already in the list counts as success, and no new row is written for it.
            if (this.PrinterList.ContainsKey(machineid))
            {
                return true;
            }

            // DLLに該当するPrinterModelが作れなかったり、dllが合っていなかったりしたらリストに追加しない
            if (await this._accessor.CreateData(REGISTERED_TABLE_NAME, registeredResource))
            {
                // The model is created with DLL download enabled, because a newly registered
                // machine may need a plugin that is not on disk yet.
                if (await this.AddPrinterModel(machineid, version, port, dllname, true))
                {
                    await this.UpdatePrinterConnectionSettings(machineid, this.PrinterList[machineid].ConnectionSettings);
                    return true;
                }
            }
            return false;
        }

        public async Task<bool> UnRegisterPrinter(string machineid)
        {
            if (string.IsNullOrEmpty(machineid))
            {
                return false;
            }

            ResourceList registeredResource = new();
            registeredResource.Data.Add(new() { Title = MACHINEID_COLUMN, DataType = "TEXT", Data = machineid });

            // The in-memory entry and the cloud record are removed only after the local row has
            // been deleted. If the cloud revoke fails, the method returns false even though the
            // local removal has already happened.
            if (await this._accessor.DeleteData(REGISTERED_TABLE_NAME, registeredResource))
            {
                // リストから削除
                this.PrinterList.Remove(machineid);

                // クラウドからマシン情報を削除
                if (!await MachineInfo.RevokeCompanyID(machineid, this.d2cInvoker))
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// プリンターの接続設定を変更する
        /// </summary>
        public async Task RequestChangePrinterConnectSetting(PrinterModel model, PrinterConnectSettingsEnum connectionSetting, bool register = false, bool force = false)
        {
            // Only a request for Connect triggers the cloud check. Any other setting is assigned
            // directly on the model, and that assignment raises PropertyChanged, which writes it
            // to the table.
            if (connectionSetting == PrinterConnectSettingsEnum.Connect)
            {
                switch (model.ConnectionSettings)
                {
                    // A Restricted model is left as it is, and a Connect request has no effect on
                    // it.
                    case PrinterConnectSettingsEnum.Restricted:
                        return;
                    case PrinterConnectSettingsEnum.Connect:
                    case PrinterConnectSettingsEnum.RiceiveOnly:
                        break;
                    default:
                        break;
                }

                // クラウドに機械情報を問い合わせる
                await Task.Run(async () =>
                {
                    int status = -1;
                    int retry = 2;
                    do
                    {
                        status = await MachineInfo.CheckMachineStatus(model.MachineID, this.d2cInvoker);
                        if (status != -1)
                        {
                            break;
                        }
                    } while (retry-- > 0);

                    switch (status)
                    {
                        case 0: // 正常にクラウド上に存在する
                            model.ConnectionSettings = PrinterConnectSettingsEnum.Connect;
                            break;
                        case 1: // 登録されていない
                            // An unregistered machine is uploaded only when register is true. It
                            // becomes Connect only if that upload succeeds, and otherwise
                            // ReceiveOnly.
                            if (!register || !await MachineInfo.UploadMachineInfo(model, this.d2cInvoker))
                            {
                                model.ConnectionSettings = PrinterConnectSettingsEnum.RiceiveOnly;
                            }
                            else
                            {
                                model.ConnectionSettings = PrinterConnectSettingsEnum.Connect;
                            }
                            break;
                        case 2: // クラウド側の情報が異なる
                            // When the cloud data differs, overwriting it needs both register and
                            // force. Without both, or if the upload fails, the model stays
                            // ReceiveOnly.
                            if (!register || !force || !await MachineInfo.UploadMachineInfo(model, this.d2cInvoker))
                            {
                                model.ConnectionSettings = PrinterConnectSettingsEnum.RiceiveOnly;
                            }
                            else
                            {
                                model.ConnectionSettings = PrinterConnectSettingsEnum.Connect;
                            }
                            break;
                        // This branch also covers -1 after all attempts, so a machine the cloud
                        // never answered for ends as ReceiveOnly.
                        default: // 通信エラー、クラウド環境エラー
                            model.ConnectionSettings = PrinterConnectSettingsEnum.RiceiveOnly;
                            break;
                    }
                });
            }
            else
            {
                model.ConnectionSettings = connectionSetting;
            }
        }

        /// <summary>
        /// すべてのプリンターの接続設定を変更する
        /// </summary>
        public void ChangeAllPrinterConnectSetting(PrinterConnectSettingsEnum previous, PrinterConnectSettingsEnum next)
        {
            // Each change is started without being awaited, so this method returns before any
            // cloud checks finish and the changes may end in any order.
            foreach (var model in this.PrinterList.Values)
            {
                if (model.ConnectionSettings == previous)
                {
                    _ = this.RequestChangePrinterConnectSetting(model, next);
                }
            }
        }

        /// <summary>
        /// プリンターを追加する
        /// </summary>
        private async Task<bool> AddPrinterModels(List<PrinterDataModel> printers)
        {
            // Adds rows that are not yet in the list, after filling in DLL names. The needed
            // plugins are fetched in batches, models are built, and each starting connection is
            // resolved. Rows with an empty id or an id already listed are skipped, and true is
            // returned even when single models fail to build.
            List<PrinterDataModel> addPrinters = new();
            foreach (var p in printers)
            {
                if (!string.IsNullOrEmpty(p.MachineID) && !this.PrinterList.ContainsKey(p.MachineID))
                {
                    // The DLL name is derived by calling the searcher's static method by
                    // reflection with the machine id. Any exception, a non-string result or an
                    // empty result leaves the name empty, and an empty name later falls back to
                    // "ALL.dll".
                    if (string.IsNullOrEmpty(p.DLLName))
                    {
                        if (this.searcherType != null)
                        {
                            try
                            {
                                if (this.searcherType.InvokeMember("ConvertMachineidToDLLname", System.Reflection.BindingFlags.InvokeMethod, null, null, new object[] { p.MachineID }) is string info)
                                {
                                    if (!string.IsNullOrEmpty(info))
                                    {
                                        p.DLLName = info;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // The row is updated even when no DLL name was found, so a derived name is
                    // stored and the next start does not have to look it up again.
                    addPrinters.Add(p);

                    // update local DB
                    var searchResource = new ResourceList();
                    searchResource.Data.Add(new() { Title = MACHINEID_COLUMN, DataType = "TEXT", Data = p.MachineID });

                    var updatedResource = new ResourceList();
                    updatedResource.Data.Add(new() { Title = VERSION_COLUMN, DataType = "TEXT", Data = p.Version });
                    updatedResource.Data.Add(new() { Title = IPADDRESS_COLUMN, DataType = "TEXT", Data = p.Port });
                    updatedResource.Data.Add(new() { Title = DLLNAME_COLUMN, DataType = "TEXT", Data = p.DLLName });
                    await this._accessor.UpdateData(REGISTERED_TABLE_NAME, searchResource, updatedResource);
                }
            }

            if (addPrinters.Count == 0)
            {
                return true;
            }

            // "ALL.dll" is always requested, because AddPrinterModel falls back to it whenever the
            // named DLL gives no model.
            HashSet<string> dllNames = new()
            {
                "ALL.dll"
            };
            foreach (var item in addPrinters)
            {
                dllNames.Add(item.DLLName);
            }
            await this.dllManager.UpdateDlls(dllNames);

            List<Task> machineInfoCheckTasks = new();
            foreach (var printer in addPrinters)
            {
                // No download is asked for here, because the batch update above has already
                // fetched every named DLL.
                if (await AddPrinterModel(printer.MachineID, printer.Version, printer.Port, printer.DLLName))
                {
                    // An empty stored nickname leaves the model's own default in place.
                    if (!string.IsNullOrEmpty(printer.Nickname))
                    {
                        this.PrinterList[printer.MachineID].Nickname = printer.Nickname;
                    }
                    
                    // Connection holds the integer text written by
                    // UpdatePrinterConnectionSettings, and TryParse reads it back as the enum
                    // value. Unparsable text skips the cloud check, and the model keeps its
                    // constructed setting.
                    if (Enum.TryParse(printer.Connection, out PrinterConnectSettingsEnum cs))
                    {
                        var setting = PrinterConnectSettingsEnum.Restricted;
                        // Every network-type stored value is turned into a request for Connect, so
                        // each start re-checks the cloud status. Serial and any other value are
                        // set directly with no cloud call.
                        switch (cs)
                        {
                            case PrinterConnectSettingsEnum.Restricted:
                            case PrinterConnectSettingsEnum.Connect:
                            case PrinterConnectSettingsEnum.RiceiveOnly:
                            case PrinterConnectSettingsEnum.Wifi:
                            case PrinterConnectSettingsEnum.Ethernet:
                                setting = PrinterConnectSettingsEnum.Connect;
                                break;
                            case PrinterConnectSettingsEnum.Serial:
                                setting = PrinterConnectSettingsEnum.Serial;
                                break;
                            default:
                                setting = cs;
                                break;
                        }
                        machineInfoCheckTasks.Add(this.RequestChangePrinterConnectSetting(this.PrinterList[printer.MachineID], setting));
                    }
                }
            }

            // Extra DLLs that each created model lists are fetched once the models exist, as a
            // union across all listed printers.
            HashSet<string> downloadDLLs = new();
            foreach (var value in this.PrinterList)
            {
                foreach (var str in value.Value.DownloadDllList)
                {
                    downloadDLLs.Add(str);
                }
            }
            await this.dllManager.UpdateDlls(downloadDLLs);

            // The cloud checks started above run alongside the DLL update. They are awaited last,
            // so Initialize returns only after every starting connection has been resolved.
            await Task.WhenAll(machineInfoCheckTasks);
            return true;
        }

        /// <summary>
        /// Tries the named DLL first, then "ALL.dll". A port that SetPort refuses ends with false
        /// right away, without trying the fallback. The model is subscribed to and added only after
        /// its port has been accepted.
        /// </summary>
        private async Task<bool> AddPrinterModel(string machineid, string version, object port, string dll, bool bDownloadDll = false)
        {
            if (string.IsNullOrEmpty(machineid))
            {
                return false;
            }

            if (!string.IsNullOrEmpty(dll))
            {
                var printer = await this.CreatePrinterModel(machineid, version, dll, bDownloadDll);
                if (printer != null)
                {
                    if (!printer.SetPort(port.ParsePort()))
                    {
                        return false;
                    }
                    printer.PropertyChanged += Printer_PropertyChanged;
                    this.PrinterList.Add(machineid, printer);
                    return true;
                }
            }

            var standardPrinter = await this.CreatePrinterModel(machineid, version, "ALL.dll", bDownloadDll);
            if (standardPrinter != null)
            {
                if (!standardPrinter.SetPort(port.ParsePort()))
                {
                    return false;
                }
                standardPrinter.PropertyChanged += Printer_PropertyChanged;
                this.PrinterList.Add(machineid, standardPrinter);
                return true;
            }

            // The error is logged only when all three values are non-empty, so a row with no DLL
            // name fails without a log entry.
            if (!string.IsNullOrEmpty(machineid) && !string.IsNullOrEmpty(version) && !string.IsNullOrEmpty(dll))
            {
                Log.logger.Error($"Failed to register printer. Machineid : {machineid}, Version : {version}, DLL : {dll}");
            }
            return false;
        }

        /// <summary>
        /// Returns the first plugin type in the DLL that can be built for this machine, or null.
        /// Null comes back when no enqueue function exists, when loading or scanning the assembly
        /// throws, or when no type qualifies.
        /// </summary>
        private async Task<PrinterModel?> CreatePrinterModel(string machineid, string version, string dllname, bool bDownloadDll)
        {
            var enqueueFunc = this._initializer.GetEnqueueFunction(machineid);
            if (enqueueFunc == null)
            {
                return null;
            }

            // With download enabled, the DLL itself is fetched before loading. The model's extra
            // DLLs are fetched once an instance has been accepted.
            if (bDownloadDll)
            {
                HashSet<string> dlls = new() { dllname };
                await this.dllManager.UpdateDlls(dlls);

            }

            var path = Path.Combine(this._initializer.DllFolderPath(), dllname);

            try
            {
                // 読み込んだアセンブリから型を取得
                var asm = System.Reflection.Assembly.LoadFrom(path);
                foreach (var type in asm.GetTypes())
                {
                    var tAttr = type.Attributes;

                    // 抽象クラスは除く
                    if ((tAttr & System.Reflection.TypeAttributes.Abstract) == System.Reflection.TypeAttributes.Abstract)
                    {
                        continue;
                    }

                    // NotificationObjectの直下がPrinterModelかどうか
                    Type? parentType = type;
                    // Walks up the base types until it reaches the one directly under
                    // NotificationObject. That type must be PrinterModel, so only PrinterModel
                    // subclasses at any depth pass. For example, Foo : PrinterModel :
                    // NotificationObject stops at PrinterModel.
                    while (parentType != null && parentType.BaseType != typeof(NotificationObject))
                    {
                        parentType = parentType.BaseType;
                    }
                    if (parentType != typeof(PrinterModel))
                    {
                        continue;
                    }

                    // sealedでないクラスは除く
                    if ((tAttr & System.Reflection.TypeAttributes.Sealed) != System.Reflection.TypeAttributes.Sealed)
                    {
                        continue;
                    }

                    // Invokeしたらオブジェクト生成
                    // コンストラクタが違うとNull
                    var d2cFunc = this._initializer.GetModelD2CInvokeFunction(machineid);
                    var notification = this._initializer.GetModelNotificationInvokeFunction(machineid);
                    if (d2cFunc == null || notification == null)
                    {
                        return null;
                    }

                    // The argument order must match the plugin constructor. A type without such a
                    // constructor throws, and the catch below moves on to the next type.
                    var param = new object[] { machineid, enqueueFunc, this._accessor, notification, d2cFunc };
                    try
                    {
                        // IsValidModel gets the id's text before the first underscore, for example
                        // "ABC" from "ABC_123", together with the version. A type is accepted only
                        // if both checks pass.
                        if (Activator.CreateInstance(type, param) is not PrinterModel printer || !printer.IsValidModel(machineid.Split("_")[0], version) || !printer.IsCorrectMachineID())
                        {
                            continue;
                        }

                        if (bDownloadDll)
                        {
                            await this.dllManager.UpdateDlls(printer.DownloadDllList.ToHashSet());
                        }
                        return printer;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }

        /// <summary>
        /// プリンターモーデルのPropertyChangedイベント
        /// 接続設定、ポート、ニックネームを変更したらDBを更新する
        /// </summary>
        private void Printer_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Each change is written to the table without being awaited, so the handler returns
            // before the write finishes.
            switch (e.PropertyName)
            {
                case nameof(PrinterModel.ConnectionSettings):
                    if (sender is PrinterModel model)
                    {
                        this.UpdatePrinterConnectionSettings(model.MachineID, model.ConnectionSettings);
                    }
                    break;
                case nameof(PrinterModel.Port):
                    ResourceList updateResource = new();
                    ResourceList searchResource = new();

                    if (sender is PrinterModel m)
                    {
                        searchResource.Data.Add(new() { Title = MACHINEID_COLUMN, DataType = "TEXT", Data = m.MachineID });
                        // The port is saved as the text of GetPort().
                        updateResource.Data.Add(new() { Title = IPADDRESS_COLUMN, DataType = "TEXT", Data = m.GetPort().ToString() });
                        this._accessor.UpdateData(REGISTERED_TABLE_NAME, searchResource, updateResource);
                    }
                    break;

                // This case matches the literal column name "Nickname", so it fires for a property
                // of that name. A null nickname is stored as an empty string.
                case NICKNAME_COLUMN:
                    ResourceList updateNickname = new();
                    ResourceList searchNickname = new();

                    if (sender is PrinterModel m2)
                    {
                        searchNickname.Data.Add(new() { Title = MACHINEID_COLUMN, DataType = "TEXT", Data = m2.MachineID });
                        updateNickname.Data.Add(new() { Title = NICKNAME_COLUMN, DataType = "TEXT", Data = m2.Nickname ?? string.Empty });
                        this._accessor.UpdateData(REGISTERED_TABLE_NAME, searchNickname, updateNickname);
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Saves the setting as its integer value, and only for machines that are in the list. It
        /// returns false for an unknown id without touching the table.
        /// </summary>
        private async Task<bool> UpdatePrinterConnectionSettings(string machineid, PrinterConnectSettingsEnum setting)
        {
            if (!this.PrinterList.ContainsKey(machineid))
            {
                return false;
            }

            ResourceList updateResource = new();
            ResourceList searchResource = new();

            updateResource.Data.Add(new() { Title = CONNECTION_COLUMN, DataType = "INTEGER", Data = (int)setting });
            searchResource.Data.Add(new() { Title = MACHINEID_COLUMN, DataType = "TEXT", Data = machineid });

            return await this._accessor.UpdateData(REGISTERED_TABLE_NAME, searchResource, updateResource);
        }

        /// <summary>
        /// One table row in string form, with JSON names given for serialization. Connection holds
        /// the integer text of the enum, and an empty DLLName means the name is derived from the
        /// machine id.
        /// </summary>
        [JsonObject("PrinterDataModel")]
        public class PrinterDataModel
        {
            [JsonProperty("machineid")]
            public string MachineID { get; set; } = string.Empty;

            [JsonProperty("port")]
            public string Port { get; set; } = string.Empty;

            [JsonProperty("version")]
            public string Version { get; set; } = string.Empty;

            [JsonProperty("connection")]
            public string Connection { get; set; } = string.Empty;

            [JsonProperty("dllname")]
            public string DLLName { get; set; } = string.Empty;

            [JsonProperty("nickname")]
            public string Nickname { get; set; } = string.Empty;
        }
    }
}
