/*
 * Stand-in for the maker's USBPrinterSearch.dll plug-in (replaces the downloaded USB printer search).
 * No USB printer exists here: the attached printers are read from the JSON file named by the stand-in
 * setting CONNECTHUB_STUB_USB_PRINTERS, an array of {"driver", "symbolicname", "deviceid"} where
 * deviceid is the printer's IEEE 1284 device id ("MFG:...;MDL:AB12-X9;SN:ZZ91234;VER:1.2.0;").
 * The machine id is MDL_SN and the version VER.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrivaVo.USBPrinterSearch
{
    public class PrinterInfo
    {
        public string Machineid { get; set; } = string.Empty;

        public string Version { get; set; } = string.Empty;

        public string DllName { get; set; } = string.Empty;

        public string SymbolicName { get; set; } = string.Empty;
    }

    public static class USBPrinterSearcher
    {
        public const string PrintersFileSetting = "CONNECTHUB_STUB_USB_PRINTERS";

        // ALL.dll はこの形の機種すべてを扱う
        private static readonly Regex MachineIdPattern = new(@"^[A-Za-z0-9]+-[A-Za-z0-9]+_[A-Za-z0-9]{3}[0-9]{4}$");

        private sealed record Attached(string Driver, PrinterInfo Info);

        /// <summary>
        /// つながっているプリンターすべて
        /// </summary>
        public static async Task<List<object>> SearchPrinters()
        {
            return (await ReadAttached()).Select(x => (object)x.Info).ToList();
        }

        /// <summary>
        /// そのドライバーのプリンター。なければ null
        /// </summary>
        public static async Task<object?> SearchPrinterInfo(string driverName)
        {
            return (await ReadAttached()).FirstOrDefault(x => string.Equals(x.Driver, driverName, StringComparison.OrdinalIgnoreCase))?.Info;
        }

        private static async Task<List<Attached>> ReadAttached()
        {
            var path = Environment.GetEnvironmentVariable(PrintersFileSetting);
            var attached = new List<Attached>();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return attached;
            }
            try
            {
                using var document = JsonDocument.Parse(await File.ReadAllTextAsync(path));
                foreach (var printer in document.RootElement.EnumerateArray())
                {
                    var fields = DeviceIdFields(Text(printer, "deviceid"));
                    var machineid = $"{fields.GetValueOrDefault("MDL")}_{fields.GetValueOrDefault("SN")}";
                    if (!MachineIdPattern.IsMatch(machineid) || !fields.TryGetValue("VER", out var version))
                    {
                        continue;
                    }
                    attached.Add(new Attached(Text(printer, "driver"), new PrinterInfo
                    {
                        Machineid = machineid,
                        Version = version,
                        DllName = "ALL.dll",
                        SymbolicName = Text(printer, "symbolicname"),
                    }));
                }
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException or IOException)
            {
                // 読めないファイルはプリンターなし
            }
            return attached;
        }

        private static string Text(JsonElement element, string name)
        {
            return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : string.Empty;
        }

        /// <summary>
        /// "KEY:value;KEY:value;" を辞書にする（同じキーは最初のもの）
        /// </summary>
        private static Dictionary<string, string> DeviceIdFields(string deviceId)
        {
            var fields = new Dictionary<string, string>();
            foreach (var field in deviceId.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var pair = field.Split(':', 2);
                if (pair.Length == 2)
                {
                    fields.TryAdd(pair[0].Trim(), pair[1].Trim());
                }
            }
            return fields;
        }
    }
}
