/*
 * Reports hub details to the cloud by building a request object with endpoint, method and a param
 * payload, then handing it to a caller-supplied invoker. Both methods read back a "result" boolean
 * and return true only when it is present and true. A missing invoker, a null or empty response,
 * or an unreadable flag all give false.
 */
using BrivaVo.Common.Utility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Core.Cloud.API
{
    public static class ConnectHubInfo
    {
        public static async Task<bool> PutConnectHubSigninInfo(Version version, Func<JObject, Task<JObject>> d2cInvoker)
        {
            JObject param = new JObject();
            // Unlike UploadRegisterInfo's endpoint, this one has no trailing slash.
            param["endpoint"] = "connecthub/registration_logs";
            param["method"] = "Put";
            JObject paramDetails = new JObject();
            paramDetails["version"] = version.ToString();
            // Local time with its offset, formatted by the shared helper.
            paramDetails["lastsignindatetime"] = BrivaVo.Common.Utility.DateTime.DatetimeStrFormat(DateTimeOffset.Now);
            param["param"] = paramDetails;

            // With no invoker, an empty object is awaited, and the next check turns that into
            // false.
            var result = await (d2cInvoker?.Invoke(param) ?? Task.Run(() => new JObject()));

            if (result == null || !result.HasValues)
            {
                return false;
            }

            // Only an explicit true counts as success; false or a null conversion falls through to
            // false.
            var isSucceed = JsonParser.ToObject<bool?>(result["result"]);
            if (isSucceed.HasValue)
            {
                if (!isSucceed.Value)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Upload the connection test info.
        /// </summary>
        public async static Task<bool> UploadRegisterInfo(bool tcpConnection, bool udpConnection, Func<JObject, Task<JObject>> d2cInvoke)
        {
            JObject param = new();
            param["endpoint"] = "connecthub/registration_logs/";
            param["method"] = "Put";
            JObject paramDetails = new();
            // Outcomes of the hub's TCP and UDP connection tests, sent as JSON booleans.
            paramDetails["tcpconnection"] = tcpConnection;
            paramDetails["udpconnection"] = udpConnection;
            param["param"] = paramDetails;

            var result = await (d2cInvoke?.Invoke(param) ?? Task.Run(() => new JObject()));

            if (result == null || !result.HasValues)
            {
                return false;
            }

            // A response without the key skips straight to false.
            if (result.ContainsKey("result"))
            {
                var isSucceed = JsonParser.ToObject<bool?>(result["result"]);
                if (isSucceed.HasValue)
                {
                    if (!isSucceed.Value)
                    {
                        return false;
                    }
                    else
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
