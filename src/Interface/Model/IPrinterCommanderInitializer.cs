/*
 * PrinterCommander がプリンターモデルを作るために使う処理
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Dlls;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Core.Interface.Model
{
    /// <summary>
    /// Host-wide functions sit beside nullable per-machine ones, so model creation needs both.
    /// </summary>
    public interface IPrinterCommanderInitializer
    {
        /// <summary>
        /// Non-null host-wide D2C function; GetModelD2CInvokeFunction gives the nullable
        /// per-machine version for models.
        /// </summary>
        Func<JObject, Task<JObject>> GetD2CInvokeFunction();

        /// <summary>
        /// Takes a JObject and completes with a bool; a nullable per-machine counterpart exists for
        /// models.
        /// </summary>
        Func<JObject, Task<bool>> GetNotificationInvokeFunction();

        /// <summary>
        /// The same DLLManager type is also handed to the event scheduler and communication parts.
        /// </summary>
        DLLManager GetDllManagerInstance();

        /// <summary>
        /// プリンターの送信キューへの登録関数
        /// </summary>
        Func<SocketCommand, bool>? GetEnqueueFunction(string machineid);

        /// <summary>
        /// ダウンロードしたDLLのフォルダー
        /// </summary>
        string DllFolderPath();

        /// <summary>
        /// プリンターモデルに渡す D2C 要求関数
        /// </summary>
        Func<JObject, Task<JObject>>? GetModelD2CInvokeFunction(string machineid);

        /// <summary>
        /// プリンターモデルに渡す通知関数
        /// </summary>
        Func<JObject, Task<bool>>? GetModelNotificationInvokeFunction(string machineid);
    }
}
