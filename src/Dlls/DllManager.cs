/*
 * Keeps plug-in libraries in step with the server and builds objects from them. The sync and check
 * methods ask the initializer for server versions and local versions, and treat a library as stale
 * when it is missing locally or the server version is greater; only SyncDefaultDlls and UpdateDlls
 * go on to download. Module controls are made by scanning a loaded assembly for a concrete sealed
 * subclass of the control base type, then handed cloud device-twin and direct-method delegates by
 * reflection. The search methods call printer search libraries through reflection and copy back
 * the machine id, version, library name and, for USB, the symbolic name.
 */
using BrivaVo.ConnectHub.Core.Utility;
using Microsoft.Azure.Devices.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;
using static BrivaVo.Common.Constants;

namespace BrivaVo.ConnectHub.Core.Dlls {
    public class DLLManager {
        /// <summary>
        /// Result of a USB search; result is true only when a printer info object came back with a
        /// non-empty machineid, and every string is null on any other outcome.
        /// </summary>
        public class USBSearchPrinterResult {
            public bool result;
            public string machineid;
            public string version;
            public string dllname;
            public string symbolicname;
        }

        private readonly IDLLManagerInitializer _initializer;

        /// <summary>
        /// Names of series libraries registered through UpdateDlls; CheckSeriesDllUpdate works on
        /// this same set and removes default library names and empty entries from it.
        /// </summary>
        public HashSet<string> processDllList = new HashSet<string>();
        // モジュール参照カウンター
        private Dictionary<string, object> _defaultModuleList = new Dictionary<string, object>();
        /// <summary>
        /// Every control created by either create method, default or sub module, in creation order.
        /// </summary>
        public List<object> moduleList = new List<object>();

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="initializer"></param>
        public DLLManager(IDLLManagerInitializer initializer) {
            _initializer = initializer;
        }

        #region Default
        /// <summary>
        /// ＤＬＬのダウンロード処理
        /// </summary>
        /// <param name="filenameList">ダウンロードするＤＬＬ名リスト</param>
        /// <returns></returns>
        async private Task<bool> Download(HashSet<string> filenameList) {
            // Returns the initializer's download result; SyncDefaultDlls only reports success when
            // it is true.
            return await _initializer.DownloadDLLs(filenameList);
        }

        /// <summary>
        /// デフォルトＤＬＬの同期処理
        /// </summary>
        /// <returns>処理結果</returns>
        public async Task<bool> SyncDefaultDlls() {
            // The argument is true here and in CheckDefaultDllUpdate but false in
            // CheckSeriesDllUpdate. An empty server list leaves nothing to compare, so the sync
            // reports failure.
            var dllVersionList = await _initializer.GetDefaultDllVersions(true);
            if (dllVersionList.Count == 0) {
                return false;
            }
            // Local versions are looked up only for names the server listed; a name absent from
            // the local map counts as not installed.
            var localDllVersionList = _initializer.GetLocalDllVersions(dllVersionList.Keys.ToHashSet<string>());
            var updateDllList = new HashSet<string>();
            foreach (var dllversion in dllVersionList) {
                // Stale when missing locally or when the server version is greater: server 3
                // against local 2 is queued, 2 against 2 is not, and an older server version never
                // triggers a download.
                if (!localDllVersionList.ContainsKey(dllversion.Key) || (dllversion.Value > localDllVersionList[dllversion.Key])) {
                    Log.logger.Info($"Need to update {dllversion.Key}. Version : {(localDllVersionList.ContainsKey(dllversion.Key) ? localDllVersionList[dllversion.Key] : string.Empty)} -> {dllversion.Value}");
                    updateDllList.Add(dllversion.Key);
                }
            }
            // Everything already current counts as success without any download.
            if (updateDllList.Count == 0) {
                return true;
            }

            Log.logger.Info("Start to syncronize.");
            if (!await Download(updateDllList)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// デフォルトＤＬＬのアップロードチェック処理
        /// </summary>
        /// <returns>チェック結果</returns>
        public async Task<bool> CheckDefaultDllUpdate() {
            // Same comparison as SyncDefaultDlls, but it stops at the first stale library and
            // downloads nothing.
            var dllVersionList = await _initializer.GetDefaultDllVersions(true);
            if (dllVersionList.Count == 0) {
                return false;
            }
            var localDllVersionList = _initializer.GetLocalDllVersions(dllVersionList.Keys.ToHashSet<string>());
            foreach (var dllversion in dllVersionList) {
                if (!localDllVersionList.ContainsKey(dllversion.Key) || (dllversion.Value > localDllVersionList[dllversion.Key])) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ＤＬＬのアップロードチェック処理
        /// </summary>
        /// <returns>チェック結果</returns>
        public async Task<bool> CheckSeriesDllUpdate() {
            // This is the processDllList set itself, not a copy, so the filter below also removes
            // default and empty names from processDllList.
            var seriesDllList = processDllList;
            var defaultDllList = await _initializer.GetDefaultDllVersions(false);
            // Names the server lists as default are excluded, so only the remaining series names
            // are compared here.
            seriesDllList.RemoveWhere(x => defaultDllList.Keys.ToList().Contains(x) || string.IsNullOrEmpty(x));
            if ((seriesDllList == null) || (seriesDllList.Count == 0)) {
                return false;
            }
            // Server versions are fetched only for the remaining names; an empty answer reports no
            // update.
            var dllVersionList = await _initializer.GetLatestVersions(seriesDllList);
            if (dllVersionList.Count == 0) {
                return false;
            }
            var localDllVersionList = _initializer.GetLocalDllVersions(dllVersionList.Keys.ToHashSet<string>());

            foreach (var dllversion in dllVersionList) {
                if (!localDllVersionList.ContainsKey(dllversion.Key) || (dllversion.Value > localDllVersionList[dllversion.Key])) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// ＤＬＬアップデート
        /// </summary>
        /// <param name="dllNames"></param>
        /// <returns></returns>
        public async Task UpdateDlls(HashSet<string> dllNames) {
            // Names are recorded for later CheckSeriesDllUpdate calls before any network work, so
            // they stay registered even when the version lookup returns nothing.
            foreach (var name in dllNames) {
                if (!processDllList.Contains(name) && !string.IsNullOrEmpty(name)) {
                    processDllList.Add(name);
                }
            }

            // Versions are requested for the names passed in, not for the whole processDllList.
            var dllVersionList = await _initializer.GetLatestVersions(dllNames);
            if (dllVersionList.Count == 0) {
                return;
            }
            var localDllVersionList = _initializer.GetLocalDllVersions(dllVersionList.Keys.ToHashSet<string>());
            var updateDllList = new HashSet<string>();
            foreach (var dllversion in dllVersionList) {
                if (!localDllVersionList.ContainsKey(dllversion.Key) || (dllversion.Value > localDllVersionList[dllversion.Key])) {
                    updateDllList.Add(dllversion.Key);
                }
            }

            if (updateDllList.Count == 0) {
                return;
            }

            // The download result is not checked; this method gives the caller no success or
            // failure.
            await Download(updateDllList);

            return;
        }

        /// <summary>
        /// DLLのAssemblyを取得する
        /// </summary>
        /// <param name="dllName">モジュールのDLL名</param>
        /// <returns>Assembly</returns>
        public System.Reflection.Assembly GetDllAssembly(string dllName) {
            return _initializer.GetDllAssembly(dllName);
        }

        /// <summary>
        /// 標準モジュールコントロール取得処理
        /// </summary>
        /// <param name="dllName">標準モジュールコントロール名</param>
        /// <param name="constructor">コンストラクタ引数</param>
        /// <returns>標準モジュールコントロールオブジェクト</returns>
        public async Task<object> CreateDefaultModuleControl(string dllName, object[]? constructor) {
            // Lookup is by library name alone, so a second call with the same name returns the
            // cached control and ignores the new constructor arguments.
            if (!_defaultModuleList.ContainsKey(dllName)) {
                var control = await CreateControl(dllName, constructor);
                // Failure returns null without caching, so the next call tries to build again.
                if (control == null) {
                    return null;
                }
                moduleList.Add(control);
                _defaultModuleList.Add(dllName, control);
                // Optional hooks: a control declaring GetUpdateDeviceTwinMethod is given a
                // delegate that updates reported properties on the cloud device, and one declaring
                // GetDirectMethodRegisterMethod is given a delegate that registers direct methods;
                // a control with neither is used as is.
                var method = control?.GetType().GetMethod("GetUpdateDeviceTwinMethod");
                if (method != null) {
                    method.Invoke(control, new object[] { new Func<Dictionary<string, object>, Task<bool>>(_initializer.GetIoTHubDevicesInstance().UpdateReportedPropertiesAsync) });
                }
                method = control?.GetType().GetMethod("GetDirectMethodRegisterMethod");
                if (method != null) {
                    method.Invoke(control, new object[] { new Func<string, MethodCallback, object, Task<bool>>(_initializer.GetIoTHubDevicesInstance().RegisterDirectMethod) });
                }
            }
            return _defaultModuleList[dllName];
        }

        /// <summary>
        /// サブモジュールコントロール取得処理
        /// </summary>
        /// <param name="dllName">サブモジュールコントロール名</param>
        /// <param name="constructor">コンストラクタ引数</param>
        /// <returns>サブモジュールコントロールオブジェクト</returns>
        public async Task<object> CreateSubModuleControl(string dllName, object[]? constructor) {
            // Unlike CreateDefaultModuleControl nothing is cached, so each call builds a new
            // control and adds it to moduleList when it was created.
            var control = await CreateControl(dllName, constructor);
            if (control != null) {
                moduleList.Add(control);
            }
            // When creation fails control is null, the null-conditional lookups find no method,
            // and null is returned.
            var method = control?.GetType().GetMethod("GetUpdateDeviceTwinMethod");
            if (method != null) {
                method.Invoke(control, new object[] { new Func<Dictionary<string, object>, Task<bool>>(_initializer.GetIoTHubDevicesInstance().UpdateReportedPropertiesAsync) });
            }
            method = control?.GetType().GetMethod("GetDirectMethodRegisterMethod");
            if (method != null) {
                method.Invoke(control, new object[] { new Func<string, MethodCallback, object, Task<bool>>(_initializer.GetIoTHubDevicesInstance().RegisterDirectMethod) });
            }
            return control;
        }

        /// <summary>
        /// モジュールコントロール生成処理
        /// </summary>
        /// <param name="dllName">モジュールコントロール名</param>
        /// <param name="constructor">コンストラクタ引数</param>
        /// <returns>モジュールコントロールオブジェクト</returns>
        private Task<object> CreateControl(string dllName, object[]? constructor) {
            // Creation is synchronous and the Task only wraps the finished result; an assembly
            // that cannot be obtained gives null.
            var assembly = _initializer.GetDllAssembly(dllName);
            if (assembly != null) {
                foreach (var type in assembly.GetTypes()) {
                    // Only types flagged not abstract and sealed are tried, which also leaves out
                    // static classes since those carry both flags.
                    var attribute = type.Attributes;
                    // クラスかつ継承されない場合
                    if (((attribute & TypeAttributes.Abstract) == 0) && ((attribute & TypeAttributes.Sealed) != 0)) {
                        // ModuleControlクラスのサブクラスか
                        var subtype = type;
                        // Walks up the base-type chain until it reaches the control base type or
                        // runs out, so the base may sit anywhere in the type's ancestry.
                        while (subtype != null && subtype != _initializer.ControlBaseType()) {
                            subtype = subtype.BaseType;
                        }
                        if (subtype == _initializer.ControlBaseType()) {
                            try {
                                // The constructor array must match a public constructor of the
                                // type; any failure is swallowed and the scan moves to the next
                                // type, so the first type that constructs wins.
                                var module = Activator.CreateInstance(type, constructor);
                                if (module != null) {
                                    return Task.FromResult(module);
                                }
                            }
                            catch {
                                // 生成失敗時は何も処理しない
                            }
                        }
                    }
                }
            }
            // Reached when no type qualified or every construction failed.
            return Task.FromResult<object>(null);
        }
        #endregion

        #region EVLEBEXSearch
        /// <summary>
        /// EVLEBEXSearchのインターフェース
        /// </summary>
        /// <param name="ipAddress">IPアドレス</param>
        /// <param name="machineid">MachineID</param>
        /// <param name="version">バージョン</param>
        /// <param name="dllname">DLLファイル名</param>
        /// <returns></returns>
        public bool EVLEBEXSearch(IPAddress ipAddress, out string? machineid, out string? version, out string? dllname) {
            // The search library is resolved by file name; when it cannot be obtained the out
            // values are null and the result is false.
            var assembly = _initializer.GetDllAssembly("EVLEBEXPrinterSearch.dll");
            if (assembly != null) {
                // Missing types, a null return from the search or a missing property value throw
                // InvalidOperationException, which this method does not catch.
                var searcherType = assembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterSearcher") ?? throw new InvalidOperationException();
                var printerInfoType = assembly?.GetType("BrivaVo.EVLEBEXPrinterSearch.PrinterInfo") ?? throw new InvalidOperationException();

                // The second slot receives the search method's by-reference printer info:
                // reflection copies by-reference arguments back into the array, so objParam[1]
                // holds the object after the call. The null target means a static method is
                // invoked.
                object?[] objParam = { ipAddress, null };
                var obj = searcherType?.InvokeMember("SearchPrinterInfo", BindingFlags.InvokeMethod, null, null, objParam) ?? throw new InvalidOperationException();
                // Only a boolean true return reads the printer info; anything else falls through
                // to the null outputs.
                if (obj is bool value && value == true) {
                    machineid = printerInfoType.InvokeMember("Machineid", BindingFlags.GetProperty, null, objParam[1], null) as string ?? throw new InvalidOperationException();
                    version = printerInfoType.InvokeMember("Version", BindingFlags.GetProperty, null, objParam[1], null) as string ?? throw new InvalidOperationException();
                    dllname = printerInfoType?.InvokeMember("DllName", BindingFlags.GetProperty, null, objParam[1], null) as string ?? throw new InvalidOperationException();

                    return true;
                }
            }
            machineid = null;
            version = null;
            dllname = null;
            return false;
        }
        #endregion

        #region USBSearch
        /// <summary>
        /// Searches by driver name through the USB search library; every exception inside,
        /// including those raised for missing values, is caught and turned into a result of false
        /// with null strings.
        /// </summary>
        public async Task<USBSearchPrinterResult> USBSearchPrinterByDriverName(string driverName) {
            USBSearchPrinterResult usbSearchPrinterResult = new USBSearchPrinterResult();
            try {
                var assembly = _initializer.GetDllAssembly("USBPrinterSearch.dll");
                if (assembly != null) {
                    var searcherType = assembly?.GetType("BrivaVo.USBPrinterSearch.USBPrinterSearcher");
                    var printerInfoType = assembly?.GetType("BrivaVo.USBPrinterSearch.PrinterInfo");

                    if (printerInfoType == null || searcherType == null) {
                        usbSearchPrinterResult.machineid = null;
                        usbSearchPrinterResult.version = null;
                        usbSearchPrinterResult.dllname = null;
                        usbSearchPrinterResult.symbolicname = null;
                        usbSearchPrinterResult.result = false;
                        return usbSearchPrinterResult;
                    }

                    // The static search must return Task<object?>; any other return type fails the
                    // cast and throws, which the catch turns into a failed result.
                    var obj = await (searcherType?.InvokeMember("SearchPrinterInfo", BindingFlags.InvokeMethod, null, null, new object?[] { driverName }) as Task<object?> ?? throw new InvalidOperationException());
                    // Only an exact PrinterInfo instance counts; a null result throws on GetType
                    // and lands in the catch.
                    if (obj.GetType() == printerInfoType) {
                        usbSearchPrinterResult.machineid = printerInfoType.InvokeMember("Machineid", BindingFlags.GetProperty, null, obj, null) as string ?? throw new InvalidOperationException();
                        usbSearchPrinterResult.version = printerInfoType.InvokeMember("Version", BindingFlags.GetProperty, null, obj, null) as string ?? throw new InvalidOperationException();
                        usbSearchPrinterResult.dllname = printerInfoType.InvokeMember("DllName", BindingFlags.GetProperty, null, obj, null) as string ?? throw new InvalidOperationException();
                        usbSearchPrinterResult.symbolicname = printerInfoType.InvokeMember("SymbolicName", BindingFlags.GetProperty, null, obj, null) as string ?? throw new InvalidOperationException();
                        // A printer info with an empty machineid still yields false, while the
                        // other fields stay filled.
                        usbSearchPrinterResult.result = !string.IsNullOrEmpty(usbSearchPrinterResult.machineid);
                        return usbSearchPrinterResult;
                    }
                }
            }
            catch (Exception) {
                // 検索失敗時
            }
            usbSearchPrinterResult.machineid = null;
            usbSearchPrinterResult.version = null;
            usbSearchPrinterResult.dllname = null;
            usbSearchPrinterResult.symbolicname = null;
            usbSearchPrinterResult.result = false;
            return usbSearchPrinterResult;
        }

        #endregion
    }
}
