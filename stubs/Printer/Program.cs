/*
 * Stand-in for a networked printer (replaces the real device): starts one PrinterDevice on a loopback
 * address and runs until Ctrl+C or SIGTERM. Each line typed on standard input is a panel operation
 * (print, pause, resume, cancel) or "status".
 * usage: Printer --address 127.0.0.x --machineid AB12-X9_ZZ91234 --version 1.2.0
 *                [--hub address[:port]] [--endian big|little] [--interval seconds]
 */
using System.Net;
using System.Runtime.InteropServices;
using BrivaVo.Stubs.Printer;

const string Usage = "usage: Printer --address 127.0.0.x --machineid MODEL_SERIAL --version X.Y [--hub address[:port]] [--endian big|little] [--interval seconds]";

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}
if (args.Length % 2 != 0 || !options.TryGetValue("address", out var address) || !IPAddress.TryParse(address, out var ip)
    || !options.TryGetValue("machineid", out var machineid) || !options.TryGetValue("version", out var version))
{
    Console.Error.WriteLine(Usage);
    return 2;
}
IPEndPoint? hub = null;
if (options.TryGetValue("hub", out var hubText) && !IPEndPoint.TryParse(hubText.Contains(':') ? hubText : $"{hubText}:{PrinterDevice.HubPort}", out hub))
{
    Console.Error.WriteLine(Usage);
    return 2;
}

using var printer = new PrinterDevice(new PrinterOptions
{
    Address = ip,
    MachineId = machineid,
    Version = version,
    Hub = hub,
    BigEndian = options.GetValueOrDefault("endian") == "big",
    StatusInterval = TimeSpan.FromSeconds(int.TryParse(options.GetValueOrDefault("interval"), out var seconds) && seconds > 0 ? seconds : 30),
});
printer.Start();
Console.WriteLine($"Printer stand-in {machineid} (version {version}) on {ip}: SNMP udp/161, UI tcp/9500, remote tcp/9501, endian tcp/9502; status datagrams to {hub?.ToString() ?? "port 9500 of the last UI command's sender"}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (sender, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
{
    context.Cancel = true;
    stop.TrySetResult();
});

_ = Task.Run(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        line = line.Trim();
        if (line == "status")
        {
            Console.WriteLine(printer.GetStatus().ToJsonString());
        }
        else if (line.Length > 0)
        {
            Console.WriteLine(printer.Operate(line) ? $"{line}: done" : $"{line}: refused (print, pause, resume, cancel, status)");
        }
    }
});

await stop.Task;
Console.WriteLine("Printer stand-in stopped.");
return 0;
