using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Cloud.API;
using BrivaVo.ConnectHub.Core.Cloud.AzureFunctions;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Tests.Cloud
{
    // CheckHubUpdate changes the hub version that the start tests' hub reads
    [Collection("HubUdpPort")]
    public class CloudApiTests
    {
        /// <summary>
        /// Two successful calls must leave exactly two registration logs, in call order; the
        /// refused third call adds none.
        /// </summary>
        [Fact]
        public async Task ConnectHubInfo_reports_sign_in_and_connection_results()
        {
            var cloud = await CloudStandIn.GetAsync();
            var company = await CloudStandIn.NewCompanyAsync();
            var d2c = cloud.Uploader(company).D2CInvoke;

            Assert.True(await ConnectHubInfo.PutConnectHubSigninInfo(new Version(1, 2, 3, 4), d2c));
            Assert.True(await ConnectHubInfo.UploadRegisterInfo(true, false, d2c));
            // This manager never signed in, so the helper returns false, and no entry can reach
            // the company's logs.
            Assert.False(await ConnectHubInfo.PutConnectHubSigninInfo(new Version(1, 2, 3, 4), cloud.Uploader(new AzureAccountManager()).D2CInvoke));

            var logs = (JArray)(await cloud.StateAsync(company))["registrationlogs"]!;
            Assert.Equal(2, logs.Count);
            Assert.Equal(("signin", "1.2.3.4"), ((string?)logs[0]["kind"], (string?)logs[0]["body"]!["version"]));
            Assert.Equal(("connection", true, false), ((string?)logs[1]["kind"], (bool)logs[1]["body"]!["tcpconnection"]!, (bool)logs[1]["body"]!["udpconnection"]!));
        }

        [Theory]
        [InlineData("9.9.9.9", true)]
        [InlineData("1.2.3.4", false)]
        [InlineData("not-a-version", false)]
        public async Task CheckHubUpdate_compares_the_cloud_version_with_the_hub(string latest, bool expected)
        {
            var cloud = await CloudStandIn.GetAsync();
            cloud.SetHubVersion(latest);

            var update = await ConnectHubVersionChecker.CheckHubUpdate(cloud.Uploader(await CloudStandIn.NewCompanyAsync()).D2CInvoke, new Version(1, 2, 3, 4));

            Assert.Equal(expected, update);
            // The cloud's string is kept as it came, even when it does not parse as a version.
            Assert.Equal(latest, ConnectHubVersionChecker.ConnectHubLatestVersion);
        }

        /// <summary>
        /// CheckMachineStatus codes, traced below: 1 means no company holds the machine, 0 means
        /// the asking company holds it, 2 means another company holds it, and -1 means the caller
        /// is not signed in.
        /// </summary>
        [Fact]
        public async Task MachineInfo_keeps_each_machine_with_one_company()
        {
            var cloud = await CloudStandIn.GetAsync();
            var a = cloud.Uploader(await CloudStandIn.NewCompanyAsync()).D2CInvoke;
            var b = cloud.Uploader(await CloudStandIn.NewCompanyAsync()).D2CInvoke;
            var id = $"MI-{Guid.NewGuid():N}";
            var printer = new TestPrinter(id) { Nickname = "Front desk" };

            Assert.Equal(1, await MachineInfo.CheckMachineStatus(id, a));
            Assert.True(await MachineInfo.UploadMachineInfo(printer, a));
            Assert.Equal((0, 2), (await MachineInfo.CheckMachineStatus(id, a), await MachineInfo.CheckMachineStatus(id, b)));
            // Only ids that the asking company holds come back, so "other" is dropped.
            Assert.Equal("Front desk", Assert.Single(await MachineInfo.GetNickname(new List<string> { id, "other" }, a)).Nickname);
            Assert.Empty(await MachineInfo.GetNickname(new List<string> { id }, b));
            // Only the holding company can revoke; after it does, the machine is free again (1).
            Assert.False(await MachineInfo.RevokeCompanyID(id, b));
            Assert.True(await MachineInfo.RevokeCompanyID(id, a));
            Assert.Equal(1, await MachineInfo.CheckMachineStatus(id, a));
            Assert.Equal(-1, await MachineInfo.CheckMachineStatus(id, cloud.Uploader(new AzureAccountManager()).D2CInvoke));
        }

        [Fact]
        public async Task CheckSubscription_reads_the_company_plan()
        {
            var cloud = await CloudStandIn.GetAsync();

            var plan = await UserInfo.CheckSubscription(cloud.Uploader(await CloudStandIn.NewCompanyAsync()).D2CInvoke);
            var none = await UserInfo.CheckSubscription(cloud.Uploader(new AzureAccountManager()).D2CInvoke);

            Assert.Equal(cloud.Options.DefaultPlan, (string?)plan["plan"]);
            Assert.Empty(none);
        }

        /// <summary>
        /// A printer of the test: only what UploadMachineInfo reads.
        /// </summary>
        private sealed class TestPrinter : PrinterModel
        {
            /// <summary>
            /// The base gets delegates that refuse or return empty results, and null for an
            /// argument these tests never use.
            /// </summary>
            public TestPrinter(string machineid)
                : base(machineid, _ => false, null!, _ => Task.FromResult(false), _ => Task.FromResult(new JObject()))
            {
                SetPort("usb-test-port");
            }

            public override string PrinterType => "test";
            public override IEnumerable<string> DownloadDllList => Array.Empty<string>();
            public override bool IsValidModel(string model, string version) => false;
            public override bool IsCorrectMachineID() => true;
            public override bool Request(JObject request, Action<bool, JObject>? callback = null) => false;
            public override void ProcessSocketCommand(SocketCommand command) { }
        }
    }
}
