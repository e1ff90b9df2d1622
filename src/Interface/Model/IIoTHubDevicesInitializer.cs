/*
 * IoTHubDevices が Direct Method の処理でプリンターに届くための処理
 */
using System.Collections.Specialized;
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Dlls;
using BrivaVo.ConnectHub.Core.Interface.Cloud;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Core.Interface.Model
{
    /// <summary>
    /// Every member is looked up through the host, so IoTHubDevices holds no printer list of its
    /// own.
    /// </summary>
    public interface IIoTHubDevicesInitializer
    {
        IAccountManager GetAccountManagerInstance();

        DLLManager GetDLLManagerInstance();

        /// <summary>
        /// The return type is nullable, so each caller must handle null before using the model.
        /// </summary>
        PrinterModel? GetPrinterModel(string machineid);

        /// <summary>
        /// プリンターモデルの Request 関数
        /// </summary>
        Func<JObject, Action<bool, JObject>, bool>? GetPrinterModelRequestFunction(string machineid);

        /// <summary>
        /// Nullable as well; check the parameter for null separately from the model.
        /// </summary>
        PrinterParameter? GetPrinterParameter(string machineid);

        /// <summary>
        /// プリンター一覧の変更通知を受け取る処理を登録する
        /// </summary>
        void SetPrinterListChangedNotificationHandler(NotifyCollectionChangedEventHandler handler);
    }
}
