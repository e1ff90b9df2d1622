/*
 * Stand-in for a maker's module DLL, PrinterModule.dll (replaces a downloaded module control). DLLManager
 * creates it and hands it the IoT Hub delegates: it registers its own direct method "GetModulePlan",
 * which answers the subscription plan it was last told of, and reports that plan to the device twin as
 * "module_plan" whenever the plan changes (NotifySubscription, from the PutSubscription direct method).
 */
using System.Text;
using BrivaVo.Common;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.PrinterModule
{
    public sealed class PrinterModuleControl : ModuleControl
    {
        public const string DirectMethodName = "GetModulePlan";

        private readonly object _lock = new();
        private Func<Dictionary<string, object>, Task<bool>>? _updateTwin;
        private JObject _plan = new();
        private bool _reported;

        /// <summary>
        /// デバイスツインの reported を更新する関数を受け取り、今のプランを報告する
        /// </summary>
        public void GetUpdateDeviceTwinMethod(Func<Dictionary<string, object>, Task<bool>> updateTwin)
        {
            lock (_lock)
            {
                _updateTwin = updateTwin;
            }
            _ = ReportPlan();
        }

        /// <summary>
        /// Direct Method を登録する関数を受け取り、GetModulePlan を登録する
        /// </summary>
        public void GetDirectMethodRegisterMethod(Func<string, MethodCallback, object, Task<bool>> register)
        {
            _ = Run(() => register(DirectMethodName, GetModulePlan, this));
        }

        /// <summary>
        /// サブスクリプションプランが変わった
        /// </summary>
        public void NotifySubscription(JObject plan)
        {
            lock (_lock)
            {
                _plan = (JObject)plan.DeepClone();
                _reported = false;
            }
            _ = ReportPlan();
        }

        private async Task ReportPlan()
        {
            Func<Dictionary<string, object>, Task<bool>>? updateTwin;
            JObject plan;
            lock (_lock)
            {
                updateTwin = _updateTwin;
                plan = _plan;
            }
            if (updateTwin == null)
            {
                return;
            }
            var reported = await Run(() => updateTwin(new Dictionary<string, object> { ["module_plan"] = plan }));
            lock (_lock)
            {
                // 報告の間にプランが変わっていなければ記録する
                if (ReferenceEquals(plan, _plan))
                {
                    _reported = reported;
                }
            }
        }

        private Task<MethodResponse> GetModulePlan(MethodRequest request, object userContext)
        {
            JObject answer;
            lock (_lock)
            {
                answer = new JObject { ["plan"] = _plan.DeepClone(), ["reported"] = _reported };
            }
            return Task.FromResult(new MethodResponse(Encoding.UTF8.GetBytes(answer.ToString(Formatting.None)), 200));
        }

        /// <summary>
        /// ハブ側の関数が失敗しても例外にしない
        /// </summary>
        private static async Task<bool> Run(Func<Task<bool>> call)
        {
            try
            {
                return await call();
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
