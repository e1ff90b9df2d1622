/*
 * DLLManager がクラウドとDLLフォルダーにアクセスするための処理
 */
using System.Reflection;
using BrivaVo.ConnectHub.Core.Cloud.IoTHub;

namespace BrivaVo.ConnectHub.Core.Interface.Model
{
    public interface IDLLManagerInitializer
    {
        /// <summary>
        /// 指定したDLLをダウンロードしてDLLフォルダーに置く
        /// </summary>
        Task<bool> DownloadDLLs(HashSet<string> filenameList);

        /// <summary>
        /// デフォルトDLLの名前とクラウド上のバージョン。refresh が false なら前回取得した一覧を使う
        /// </summary>
        Task<Dictionary<string, Version>> GetDefaultDllVersions(bool refresh);

        /// <summary>
        /// 指定したDLLのクラウド上の最新バージョン
        /// </summary>
        Task<Dictionary<string, Version>> GetLatestVersions(HashSet<string> dllNames);

        /// <summary>
        /// 指定したDLLのローカルのバージョン（ないものは含まない）
        /// </summary>
        Dictionary<string, Version> GetLocalDllVersions(HashSet<string> dllNames);

        /// <summary>
        /// DLLのアセンブリ（ファイルがなければ null）
        /// </summary>
        Assembly? GetDllAssembly(string dllName);

        /// <summary>
        /// モジュールコントロールの基底型
        /// </summary>
        Type ControlBaseType();

        IoTHubDevices GetIoTHubDevicesInstance();
    }
}
