using System.Net;
using BrivaVo.Common;

namespace BrivaVo.ConnectHub.Tests.Printers
{
    /// <summary>
    /// The hub is built with network: true, so it binds the UDP port and must run alone in this
    /// collection.
    /// </summary>
    [Collection("HubUdpPort")]
    public class PrinterDatagramTests
    {
        private const string Address = "127.0.0.24", MachineId = "AB12-X9_ZZ95678";

        [Fact]
        public async Task PrinterDatagramReachesItsModel()
        {
            using var hub = new TestHub(network: true);
            using var printer = TestHub.StartPrinter(Address, MachineId, new IPEndPoint(IPAddress.Parse("127.0.0.29"), 9500));
            await hub.Commander.Initialize();
            Assert.True(await hub.Commander.RegisterPrinter(MachineId, "1.2.0", IPAddress.Parse(Address), "ALL.dll"));
            var model = hub.Commander.PrinterList[MachineId];

            // パネルで印刷を始めると、プリンターは状態を UDP でハブに送る
            Assert.True(printer.Operate("print"));

            // The datagram arrives asynchronously, so the state is polled with Until rather than
            // asserted at once.
            await TestHub.Until(() => model.PrinterParameter.GetParameter("State")?.ToString() == "printing");
            Assert.Equal(PrinterConnectStatusEnum.Connected, model.ConnectionStatus);
            Assert.Contains(hub.Notifications, x => (int?)x["notify_type"] == 1 && (int?)x["uistate"] == 1 && (string?)x["machineid"] == MachineId);
        }
    }
}
