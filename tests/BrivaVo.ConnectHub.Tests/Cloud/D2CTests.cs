using BrivaVo.ConnectHub.Core.Cloud;
using BrivaVo.ConnectHub.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub.Core.Interface.Cloud;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Tests.Cloud
{
    public class D2CTests
    {
        [Fact]
        public async Task D2CInvoke_relays_a_Put_and_a_Get_with_its_query()
        {
            var cloud = await CloudStandIn.GetAsync();
            var uploader = cloud.Uploader(await CloudStandIn.NewCompanyAsync());
            var id = $"D2C-{Guid.NewGuid():N}";

            // Put sends its param as the machine record; Get sends its param as the query, with
            // several ids joined by commas.
            var put = await uploader.D2CInvoke(new JObject { ["endpoint"] = "machines", ["method"] = "Put", ["param"] = new JObject { ["machineid"] = id, ["nickname"] = "Lobby" } });
            var get = await uploader.D2CInvoke(new JObject { ["endpoint"] = "machines/nicknames", ["method"] = "Get", ["param"] = new JObject { ["machineids"] = $"{id},other" } });

            Assert.Equal("OK", (string?)put["statuscode"]);
            Assert.True((bool)get["result"]!);
            // content holds the response body as a string, so it is parsed again; only the known
            // id comes back.
            Assert.Equal("Lobby", (string?)JArray.Parse((string)get["content"]!).Single()["nickname"]);
        }

        /// <summary>
        /// Each situation maps to a reason and detail pair: an unreachable cloud blames the
        /// computer, no sign-in blames the account, and a bad request blames the argument.
        /// </summary>
        [Theory]
        [InlineData("no connection", "COMPUTER", "NO_CONNECTION")]
        [InlineData("signed out", "ACCOUNT", "SIGN_OUT")]
        [InlineData("unknown method", "ARGUMENT", "INVALID_ARGUMENT")]
        [InlineData("other host", "ARGUMENT", "INVALID_ARGUMENT")]
        public async Task D2CInvoke_refuses(string situation, string reason, string detail)
        {
            var cloud = await CloudStandIn.GetAsync();
            IAccountManager manager = situation == "signed out" ? new AzureAccountManager() : await CloudStandIn.NewCompanyAsync();
            // The clients' base address is a closed loopback port, so the request cannot connect
            // at all.
            var uploader = situation == "no connection"
                ? new CloudUploader(CloudStandIn.CreateHttpClientFactory(CloudStandIn.ClosedUrl()), manager)
                : cloud.Uploader(manager);
            // An absolute endpoint on a reachable host is still refused, so D2CInvoke only accepts
            // paths on the cloud URL.
            var request = new JObject
            {
                // Another host that answers: the sign-in stand-in.
                ["endpoint"] = situation == "other host" ? $"https://{cloud.Host.B2CHost}/users/subscription" : "users/subscription",
                ["method"] = situation == "unknown method" ? "Patch" : "Get",
                ["param"] = new JObject()
            };

            var result = await uploader.D2CInvoke(request);

            Assert.False((bool)result["result"]!);
            Assert.Equal(reason, (string?)result["reason"]);
            Assert.Equal(detail, (string?)result["detail"]);
        }

        /// <summary>
        /// The machine id is split at its underscore into a model and a serial, so
        /// "AB12-X9_ZZ91234" becomes "AB12-X9" and "ZZ91234". An id without that shape is not
        /// posted: the call returns false and nothing is stored.
        /// </summary>
        [Theory]
        [InlineData(1, "AB12-X9_ZZ91234", "uistate", "uisequence", "5")]
        [InlineData(2, "AB12-X9_ZZ91234", "event", "id", "E1")]
        [InlineData(1, "not a machine id", null, null, null)]
        public async Task NotificationInvoke_posts_by_type_and_machine_id(int notifyType, string machineid, string? path, string? key, string? value)
        {
            var cloud = await CloudStandIn.GetAsync();
            var company = await CloudStandIn.NewCompanyAsync();
            var request = new JObject
            {
                ["machineid"] = machineid,
                ["notify_type"] = notifyType,
                ["uistate"] = 3,
                ["uidetail"] = 4,
                ["uisequence"] = 5,
                ["id"] = "E1",
                ["args"] = new JArray(1, 2)
            };
            if (notifyType == 2)
            {
                // Type-2 requests also carry a type field; the stored notification's type is
                // expected to be "event".
                request["type"] = "event";
            }

            var sent = await cloud.Uploader(company).NotificationInvoke(request);

            // The company is new, so the list holds this call's notification alone, or nothing.
            var stored = (JArray)(await cloud.StateAsync(company))["notifications"]!;
            Assert.Equal(path != null, sent);
            if (path == null)
            {
                Assert.Empty(stored);
                return;
            }
            var notification = Assert.Single(stored);
            Assert.Equal($"{path}/AB12-X9/ZZ91234", $"{notification["type"]}/{notification["model"]}/{notification["serial"]}");
            // Type 1 keeps the UI fields (uisequence 5); type 2 keeps the event fields (id "E1").
            Assert.Equal(value, (string?)notification["body"]![key!]);
        }
    }
}
