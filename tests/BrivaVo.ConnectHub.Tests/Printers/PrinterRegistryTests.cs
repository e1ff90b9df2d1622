/*
 * Tests printer registration on a hub without network, backed by a temporary SQLite table. One
 * test registers a printer found by the DLL search and changes it. New commanders on the same
 * database must then restore it, and must lose it after unregistering. A theory checks how a
 * Connect request depends on the scripted cloud status and on the register and force flags.
 */
using System.Net;
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Commander;

namespace BrivaVo.ConnectHub.Tests.Printers
{
    public class PrinterRegistryTests : IDisposable
    {
        private const string Address = "127.0.0.21", MachineId = "AB12-X9_ZZ91234";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary folder
        /// and database, and Dispose deletes them.
        /// </summary>
        private readonly TestHub _hub = new();

        public void Dispose()
        {
            _hub.Dispose();
        }

        [Fact]
        public async Task RegisteredPrinterIsRestoredWithItsChangesUntilUnregistered()
        {
            using var printer = TestHub.StartPrinter(Address, MachineId);
            await _hub.Commander.Initialize();
            Assert.True(_hub.DllManager.EVLEBEXSearch(IPAddress.Parse(Address), out var machineid, out var version, out var dllname));
            Assert.True(await _hub.Commander.RegisterPrinter(machineid!, version!, IPAddress.Parse(Address), dllname!));

            // ポート、ニックネーム、接続設定の変更は表に書き戻される
            var model = _hub.Commander.PrinterList[MachineId];
            model.SetPort(IPAddress.Parse("127.0.0.22"));
            model.Nickname = "front desk";
            await _hub.Commander.RequestChangePrinterConnectSetting(model, PrinterConnectSettingsEnum.Serial);
            // The table is written in the background, so the row is polled until all three columns
            // show the new values. The connection setting is stored as the enum's integer.
            await TestHub.Until(async () => await _hub.Row(MachineId) is { } row
                && row["IPAddress"] == "127.0.0.22" && row["Nickname"] == "front desk" && row["ConnectionSetting"] == $"{(int)PrinterConnectSettingsEnum.Serial}");

            // A second commander on the same accessor must rebuild the model from the stored row.
            // This includes the model type, here AllSeriesPrinterModel.
            var restored = new PrinterCommander(_hub.Accessor, _hub);
            await restored.Initialize();
            var again = restored.PrinterList[MachineId];
            Assert.Equal((MachineId, IPAddress.Parse("127.0.0.22"), "front desk", PrinterConnectSettingsEnum.Serial, "AllSeriesPrinterModel"),
                (again.MachineID, again.GetPort(), again.Nickname, again.ConnectionSettings, again.GetType().Name));

            // 登録を解くと表からもクラウドからも消え、次の起動では戻らない
            Assert.True(await restored.UnRegisterPrinter(MachineId));
            Assert.Contains("Delete machines", _hub.CloudRequests);
            // A third commander on the same database proves the unregister removed the stored row.
            var empty = new PrinterCommander(_hub.Accessor, _hub);
            await empty.Initialize();
            Assert.Empty(empty.PrinterList);
        }

        /// <summary>
        /// Status 0 keeps Connect without an upload. Status 1 gives Connect only with register,
        /// uploading once. Status 2 needs both register and force. With no cloud answer the printer
        /// falls back to RiceiveOnly even with both flags.
        /// </summary>
        [Theory]
        [InlineData(0, false, false, PrinterConnectSettingsEnum.Connect, 0)]
        [InlineData(1, true, false, PrinterConnectSettingsEnum.Connect, 1)]
        [InlineData(1, false, false, PrinterConnectSettingsEnum.RiceiveOnly, 0)]
        [InlineData(2, true, true, PrinterConnectSettingsEnum.Connect, 1)]
        [InlineData(2, true, false, PrinterConnectSettingsEnum.RiceiveOnly, 0)]
        [InlineData(null, true, true, PrinterConnectSettingsEnum.RiceiveOnly, 0)]
        public async Task ConnectRequestFollowsTheCloudsAnswer(int? status, bool register, bool force, PrinterConnectSettingsEnum expected, int uploads)
        {
            await _hub.Commander.Initialize();
            Assert.True(await _hub.Commander.RegisterPrinter(MachineId, "1.2.0", IPAddress.Parse(Address), "ALL.dll"));
            var model = _hub.Commander.PrinterList[MachineId];
            // Moving to Serial first means each case starts from a setting other than Connect.
            await _hub.Commander.RequestChangePrinterConnectSetting(model, PrinterConnectSettingsEnum.Serial);
            // A null status leaves the machine out of CloudStatus, so the scripted cloud answers
            // machines/status with result false.
            if (status is int answer)
            {
                _hub.CloudStatus[MachineId] = answer;
            }

            await _hub.Commander.RequestChangePrinterConnectSetting(model, PrinterConnectSettingsEnum.Connect, register, force);

            Assert.Equal(expected, model.ConnectionSettings);
            // D2C records every cloud call, so counting "Put machines" shows whether the machine
            // was registered in the cloud.
            Assert.Equal(uploads, _hub.CloudRequests.Count(x => x == "Put machines"));
            await TestHub.Until(async () => (await _hub.Row(MachineId))?["ConnectionSetting"] == $"{(int)expected}");
        }
    }
}
