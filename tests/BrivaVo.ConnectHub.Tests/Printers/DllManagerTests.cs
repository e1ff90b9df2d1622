/*
 * Checks DLLManager's network and USB printer searches and its module controls through TestHub,
 * with and without search plugins. USB search reads a device list from usb.json, whose path is
 * passed through an environment variable. Dispose clears that variable and disposes every hub the
 * test created.
 */
using System.Net;
using BrivaVo.Common;

namespace BrivaVo.ConnectHub.Tests.Printers
{
    // USB 検索の代役の設定は、開始のテストと同じプロセスの環境変数なので一緒に走らせない
    [Collection("HubUdpPort")]
    public class DllManagerTests : IDisposable
    {
        /// <summary>
        /// The machine id joins the MDL and SN fields of the USB device id with an underscore:
        /// "CD34-Y7" + "_" + "QQ54321".
        /// </summary>
        private const string Address = "127.0.0.23", MachineId = "CD34-Y7_QQ54321", UsbSetting = "CONNECTHUB_STUB_USB_PRINTERS";

        /// <summary>
        /// Every hub made by Hub is tracked here so Dispose can release it.
        /// </summary>
        private readonly List<TestHub> _hubs = new();

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(UsbSetting, null);
            _hubs.ForEach(x => x.Dispose());
        }

        private TestHub Hub(bool plugins)
        {
            var hub = new TestHub(plugins);
            _hubs.Add(hub);
            // つながっている USB プリンターは、USB 検索の代役が読むファイルにある
            var usb = Path.Combine(hub.Folder, "usb.json");
            File.WriteAllText(usb, """[{"driver": "Stand-in Driver", "symbolicname": "usb#stand-in#1", "deviceid": "MFG:Stand-in;MDL:CD34-Y7;SN:QQ54321;VER:2.0.1;"}]""");
            // The variable is set for the whole process. Dispose clears it, and the collection
            // attribute keeps other tests that use it from running at the same time.
            Environment.SetEnvironmentVariable(UsbSetting, usb);
            return hub;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task SearchesFindPrintersThroughTheSearchPlugins(bool plugins)
        {
            using var printer = TestHub.StartPrinter(Address, MachineId);
            var hub = Hub(plugins);

            // The printer started at Address answers this network search.
            var found = hub.DllManager.EVLEBEXSearch(IPAddress.Parse(Address), out var machineid, out var version, out var dllname);
            var usb = await hub.DllManager.USBSearchPrinterByDriverName("Stand-in Driver");

            // With plugins, the network search reports version 1.2.0 and the USB search reports
            // 2.0.1, taken from VER in the device id. Both name ALL.dll. Without plugins, every
            // value is false or null.
            Assert.Equal(plugins ? (true, MachineId, "1.2.0", "ALL.dll") : (false, null, null, null), (found, machineid, version, dllname));
            Assert.Equal(plugins ? (true, MachineId, "2.0.1", "ALL.dll", "usb#stand-in#1") : (false, null, null, null, null),
                (usb.result, usb.machineid, usb.version, usb.dllname, usb.symbolicname));
        }

        [Fact]
        public async Task SearchesFindNothingWhereNoPrinterAnswers()
        {
            var hub = Hub(true);

            // Nothing was started at Address here, so the search fails and machineid stays null.
            Assert.False(hub.DllManager.EVLEBEXSearch(IPAddress.Parse(Address), out var machineid, out _, out _));
            Assert.Null(machineid);
            Assert.False((await hub.DllManager.USBSearchPrinterByDriverName("Another Driver")).result);
        }

        [Fact]
        public async Task DefaultModuleControlIsKeptAndSubModuleControlsAreNew()
        {
            var hub = Hub(true);

            var control = await hub.DllManager.CreateDefaultModuleControl("PrinterModule.dll", null);
            var again = await hub.DllManager.CreateDefaultModuleControl("PrinterModule.dll", null);
            var sub = await hub.DllManager.CreateSubModuleControl("PrinterModule.dll", null);

            Assert.IsAssignableFrom<ModuleControl>(control);
            // A second request for the default control of the same DLL returns the same instance.
            Assert.Same(control, again);
            Assert.IsAssignableFrom<ModuleControl>(sub);
            Assert.NotSame(control, sub);
            // moduleList holds both controls, the default first, so sub-module controls are
            // tracked as well.
            Assert.Equal(new[] { control, sub }, hub.DllManager.moduleList);
            // モジュールコントロールのない DLL からは作れない
            Assert.Null(await hub.DllManager.CreateDefaultModuleControl("ALL.dll", null));
        }
    }
}
