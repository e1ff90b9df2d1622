/*
 * Stand-in for the maker's EVLEBEXPrinterSearch.dll plug-in (replaces the downloaded network printer
 * search). It asks each printer for its model, serial and firmware version with SNMPv1 gets (ENTITY-MIB)
 * on UDP 161; the machine id is model_serial. SearchPrinter asks the loopback addresses listed in the
 * stand-in setting CONNECTHUB_STUB_PRINTERS (comma separated, e.g. "127.0.0.2,127.0.0.3").
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using BrivaVo.Stubs.Snmp;

namespace BrivaVo.EVLEBEXPrinterSearch
{
    public class PrinterInfo
    {
        public string Machineid { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public IPAddress Address { get; set; } = IPAddress.None;

        public string DllName { get; set; } = string.Empty;
    }

    public static class PrinterSearcher
    {
        public const string AddressesSetting = "CONNECTHUB_STUB_PRINTERS";

        private const string ModelOid = "1.3.6.1.2.1.47.1.1.1.1.13.1", SerialOid = "1.3.6.1.2.1.47.1.1.1.1.11.1", FirmwareOid = "1.3.6.1.2.1.47.1.1.1.1.9.1";

        private const int TimeoutMilliseconds = 2000;

        // ALL.dll はこの形の機種すべてを扱う
        private static readonly Regex MachineIdPattern = new(@"^[A-Za-z0-9]+-[A-Za-z0-9]+_[A-Za-z0-9]{3}[0-9]{4}$");

        /// <summary>
        /// 設定のアドレスに並行して問い合わせ、答えたプリンターの PrinterInfo を返す
        /// </summary>
        public static async Task<List<object>> SearchPrinter()
        {
            var addresses = (Environment.GetEnvironmentVariable(AddressesSetting) ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(x => IPAddress.TryParse(x, out var address) ? address : null)
                .OfType<IPAddress>();
            var found = await Task.WhenAll(addresses.Select(address => Task.Run(() =>
            {
                PrinterInfo? info = null;
                return SearchPrinterInfo(address, ref info) ? info : null;
            })));
            return found.OfType<object>().ToList();
        }

        /// <summary>
        /// 1 台に問い合わせる。答えがなければ false で、info はそのまま
        /// </summary>
        public static bool SearchPrinterInfo(IPAddress address, ref PrinterInfo? info)
        {
            var model = Get(address, ModelOid);
            var serial = model == null ? null : Get(address, SerialOid);
            var version = serial == null ? null : Get(address, FirmwareOid);
            if (string.IsNullOrEmpty(model) || string.IsNullOrEmpty(serial) || string.IsNullOrEmpty(version))
            {
                return false;
            }
            var machineid = $"{model}_{serial}";
            info = new PrinterInfo { Machineid = machineid, Version = version, Address = address, DllName = ConvertMachineidToDLLname(machineid) };
            return true;
        }

        /// <summary>
        /// 機種のシリーズの DLL 名。形の違う Machine ID は空
        /// </summary>
        public static string ConvertMachineidToDLLname(string machineid)
        {
            return MachineIdPattern.IsMatch(machineid ?? string.Empty) ? "ALL.dll" : string.Empty;
        }

        /// <summary>
        /// SNMPv1 get。答えがない、エラー、文字列でない値は null
        /// </summary>
        private static string? Get(IPAddress address, string oid)
        {
            var requestId = RandomNumberGenerator.GetBytes(4);
            requestId[0] &= 0x7F;
            var request = Ber.Build(new Ber.Message(Encoding.ASCII.GetBytes("public"), Ber.GetRequest, requestId, 0, oid, Ber.Null, []));
            using var udp = new UdpClient(address.AddressFamily);
            udp.Client.ReceiveTimeout = TimeoutMilliseconds;
            try
            {
                udp.Send(request, request.Length, new IPEndPoint(address, 161));
                var remote = new IPEndPoint(IPAddress.Any, 0);
                var reply = Ber.Parse(udp.Receive(ref remote));
                return reply.Pdu == Ber.GetResponse && reply.ErrorStatus == 0 && reply.ValueTag == Ber.OctetString && reply.RequestId.SequenceEqual(requestId)
                    ? Encoding.UTF8.GetString(reply.Value)
                    : null;
            }
            catch (Exception e) when (e is SocketException or IndexOutOfRangeException or ArgumentException)
            {
                return null;
            }
        }
    }
}
