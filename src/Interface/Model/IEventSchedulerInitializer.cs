/*
 * EventScheduler が起動処理と定期処理で使う部品
 */
using BrivaVo.Common.Interface;
using BrivaVo.ConnectHub.Core.Commander;
using BrivaVo.ConnectHub.Core.Dlls;
using BrivaVo.ConnectHub.Core.Interface.Cloud;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Core.Interface.Model
{
    public interface IEventSchedulerInitializer
    {
        IAccountManager GetAccountManagerInterface();

        DLLManager GetDllManagerInstance();

        PrinterCommander GetPrinterCommanderInstance();

        /// <summary>
        /// The returned accessor is typed only as ILocalResourceAccessor.
        /// </summary>
        ILocalResourceAccessor GetSQLiteAccessorInstance();

        /// <summary>
        /// The function takes a request object with endpoint, method and param, as MachineInfo
        /// builds, and answers with result, statuscode and content fields.
        /// </summary>
        Func<JObject, Task<JObject>> GetD2CInvokeFunction();
    }
}
