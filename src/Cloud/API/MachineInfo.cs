/*
 * Asks the cloud about machines registered to the signed-in company:
 * each call builds one request object (endpoint, method, param) and hands it to the D2C invoker,
 * then reads "result", "statuscode" and "content" back. A failure gives the failure value (-1,
 * false or an empty list), never an exception.
 */
using BrivaVo.Common;
using BrivaVo.Common.Utility;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Core.Cloud.API
{
    public static class MachineInfo
    {
        /// <summary>
        /// Machine id and nickname pair returned by GetNickname.
        /// </summary>
        [JsonObject("NicknameClass")]
        public class NicknameClass
        {
            [JsonProperty("machineid")]
            public string Machineid { get; set; } = string.Empty;

            [JsonProperty("nickname")]
            public string Nickname { get; set; } = string.Empty;
        }

        /// <summary>
        /// クラウド上の機械の状態を確認する
        /// </summary>
        /// <returns>0: 登録済み, 1: 未登録, 2: クラウド側の情報が異なる, -1: エラー</returns>
        public static async Task<int> CheckMachineStatus(string machineid, Func<JObject, Task<JObject>> d2cInvoker)
        {
            JObject param = new JObject();
            param["endpoint"] = "machines/status";
            param["method"] = "Get";
            param["param"] = new JObject { ["machineid"] = machineid };

            var content = await InvokeForContent(param, d2cInvoker);
            // The answer's status must be one of the three known values; anything else is an error.
            var status = JsonParser.ToObject<int?>(JsonParser.FromObject<JObject>(content)?["status"]);
            return status is 0 or 1 or 2 ? status.Value : -1;
        }

        /// <summary>
        /// 機械情報をクラウドに登録する（他の会社に登録されていれば上書きする）
        /// </summary>
        public static async Task<bool> UploadMachineInfo(PrinterModel model, Func<JObject, Task<JObject>> d2cInvoker)
        {
            JObject param = new JObject();
            param["endpoint"] = "machines";
            param["method"] = "Put";
            param["param"] = new JObject
            {
                ["machineid"] = model.MachineID,
                ["printertype"] = model.PrinterType,
                ["nickname"] = model.Nickname,
                ["port"] = model.GetPort().ToString()
            };

            return await InvokeForContent(param, d2cInvoker) != null;
        }

        /// <summary>
        /// 会社と機械の紐づけをクラウドから削除する
        /// </summary>
        public static async Task<bool> RevokeCompanyID(string machineid, Func<JObject, Task<JObject>> d2cInvoker)
        {
            JObject param = new JObject();
            param["endpoint"] = "machines";
            param["method"] = "Delete";
            param["param"] = new JObject { ["machineid"] = machineid };

            return await InvokeForContent(param, d2cInvoker) != null;
        }

        /// <summary>
        /// 指定した機械のニックネームをクラウドから取得する
        /// </summary>
        public static async Task<List<NicknameClass>> GetNickname(List<string> machineList, Func<JObject, Task<JObject>> d2cInvoker)
        {
            if (machineList.Count == 0)
            {
                return new List<NicknameClass>();
            }

            JObject param = new JObject();
            param["endpoint"] = "machines/nicknames";
            param["method"] = "Get";
            param["param"] = new JObject { ["machineids"] = string.Join(",", machineList) };

            var content = await InvokeForContent(param, d2cInvoker);
            return JsonParser.FromObject<List<NicknameClass>>(content) ?? new List<NicknameClass>();
        }

        /// <summary>
        /// Invokes the request and returns its content text (empty when the body was empty) when
        /// result is true and the status is OK; null on any other answer.
        /// </summary>
        public static async Task<string?> InvokeForContent(JObject param, Func<JObject, Task<JObject>> d2cInvoker)
        {
            var result = await (d2cInvoker?.Invoke(param) ?? Task.Run(() => new JObject()));
            if (result == null || !result.HasValues)
            {
                return null;
            }

            if (JsonParser.ToObject<bool?>(result["result"]) != true
                || JsonParser.ToObject<string>(result["statuscode"]) != $"{System.Net.HttpStatusCode.OK}")
            {
                return null;
            }

            return JsonParser.ToObject<string>(result["content"]) ?? string.Empty;
        }
    }
}
