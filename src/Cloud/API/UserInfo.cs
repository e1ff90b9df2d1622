/*
 * Reads the signed-in company's subscription plan from the cloud through the D2C invoker, asking
 * users/subscription with Get. The plan object is the answer's content; any failure gives an empty object.
 */
using BrivaVo.Common.Utility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Core.Cloud.API
{
    public static class UserInfo
    {
        /// <summary>
        /// サブスクリプションプランを確認する
        /// </summary>
        public static async Task<JObject> CheckSubscription(Func<JObject, Task<JObject>> d2cInvoker)
        {
            JObject param = new JObject();
            param["endpoint"] = "users/subscription";
            param["method"] = "Get";
            param["param"] = new JObject();

            var content = await MachineInfo.InvokeForContent(param, d2cInvoker);
            return JsonParser.FromObject<JObject>(content) ?? new JObject();
        }
    }
}
