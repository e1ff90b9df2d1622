/*
 * ハブの起動処理とコンソールのコマンド。起動処理が NO_SIGNIN で止まる間はサインインしてやり直し、
 * 通れない段階はその名前を表示する。その後 quit までコマンドを読む。
 */
using System.ComponentModel;
using System.Net;
using BrivaVo.Common;
using BrivaVo.ConnectHub.Core.Cloud.API;
using BrivaVo.ConnectHub.Core.Scheduler;

namespace BrivaVo.ConnectHub
{
    /// <summary>
    /// Runs start-up and then the command loop on the given reader and writer. _started records
    /// whether start-up finished, so a later signin command can rerun an interrupted start-up.
    /// </summary>
    public class HubConsole
    {
        /// <summary>
        /// The keys are the accepted command words. The values are the usage text printed when a
        /// command's arguments don't match.
        /// </summary>
        private static readonly Dictionary<string, string> Usages = new()
        {
            ["signin"] = "signin",
            ["signup"] = "signup",
            ["signout"] = "signout",
            ["printers"] = "printers",
            ["register"] = "register <ip>",
            ["register-usb"] = "register-usb <driver name>",
            ["unregister"] = "unregister <machineid>",
            ["connect"] = "connect <machineid> <setting> [force]",
            ["connect-all"] = "connect-all <previous setting> <next setting>",
            ["autoregister"] = "autoregister on|off",
            ["module"] = "module <dll> [sub]",
            ["quit"] = "quit",
        };

        private readonly HubInitializer _hub;
        private readonly TextReader _input;
        private readonly TextWriter _output;
        /// <summary>
        /// One console sign-in UI is shared by signin and signup. It reads the same input as the
        /// command loop, which is waiting inside Execute while a sign-in prompt is open.
        /// </summary>
        private readonly ConsoleWebUi _webUi;

        /// <summary>
        /// 起動処理を最後まで終えたか（終わっていなければサインイン後にやり直す）
        /// </summary>
        private bool _started;
        /// <summary>
        /// Remembered from RunSplash so that a start-up rerun by the signin command uses the same
        /// online mode.
        /// </summary>
        private bool _online;

        public HubConsole(HubInitializer hub, TextReader input, TextWriter output)
        {
            _hub = hub;
            _input = input;
            _output = output;
            _webUi = new ConsoleWebUi(input, output);
            // The handler runs on whatever thread raises the event, so a notice can appear in the
            // middle of other output.
            _hub.EventScheduler.PropertyChanged += EventScheduler_PropertyChanged;
        }

        /// <summary>
        /// 画面の代わりに、EventScheduler の知らせが true になったときに 1 行表示する
        /// </summary>
        private void EventScheduler_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            var scheduler = _hub.EventScheduler;
            // The when guards print only when a flag has become true. A flag going back to false,
            // or any other property, maps to null and prints nothing.
            var notice = e.PropertyName switch
            {
                nameof(EventScheduler.IsExistsLatestCunnectHubVersion) when scheduler.IsExistsLatestCunnectHubVersion =>
                    $"A newer Connect Hub is available: {ConnectHubVersionChecker.ConnectHubLatestVersion} ({ConnectHubVersionChecker.ConnectHubInstallerUrl})",
                nameof(EventScheduler.IsExistsLatestDllVersion) when scheduler.IsExistsLatestDllVersion => "Newer DLLs are available.",
                nameof(EventScheduler.IsFailedUDPConnection) when scheduler.IsFailedUDPConnection => "The printers' UDP messages do not arrive.",
                _ => null,
            };
            if (notice != null)
            {
                _output.WriteLine(notice);
            }
        }

        /// <summary>
        /// 起動処理。サインインが必要な間はサインインしてやり直す
        /// </summary>
        public async Task<bool> RunSplash(bool online)
        {
            _online = online;
            try
            {
                // After each failed pass, SplashStage is read. Only NO_SIGNIN followed by a
                // successful sign-in retries, so sign-in can repeat until SplashProcess succeeds
                // or a sign-in fails; any other stage stops start-up.
                while (!await _hub.EventScheduler.SplashProcess(online))
                {
                    var stage = _hub.EventScheduler.SplashStage;
                    if (stage == EventScheduler.SplashProcessStage.NO_SIGNIN && await SignIn())
                    {
                        continue;
                    }
                    _output.WriteLine($"Start-up stopped at {stage}.");
                    return false;
                }
            }
            catch (Exception e)
            {
                // 検索用DLLの型が読めないときなどは例外で止まる
                _output.WriteLine($"Start-up stopped at {_hub.EventScheduler.SplashStage}: {e.Message}");
                return false;
            }
            _output.WriteLine("Start-up finished.");
            // The assignment sets _started and returns true in a single step.
            return _started = true;
        }

        /// <summary>
        /// quit または入力の終わりまでコマンドを読む
        /// </summary>
        public async Task ReadCommands()
        {
            // Shows only the command words; the usage for a command appears when its arguments
            // don't match.
            _output.WriteLine($"Commands: {string.Join(", ", Usages.Keys)}");
            string? line;
            while ((line = await _input.ReadLineAsync()) != null)
            {
                // RemoveEmptyEntries lets runs of spaces separate words. A blank line yields no
                // words and is skipped.
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                // quit is handled here rather than in Execute, so it leaves the loop and reaches
                // FinalizeIoTHub. Reaching the end of input takes the same path.
                if (words[0] == "quit")
                {
                    break;
                }
                try
                {
                    // Execute returns false for an unknown word or for wrong arguments. A known
                    // word then prints its usage; an unknown word prints every usage.
                    if (!await Execute(words[0], words.Skip(1).ToArray()))
                    {
                        _output.WriteLine(Usages.TryGetValue(words[0], out var usage) ? $"Usage: {usage}" : $"Commands: {string.Join(", ", Usages.Values)}");
                    }
                }
                catch (Exception e)
                {
                    // An exception from one command is printed, and the loop carries on with the
                    // next line.
                    _output.WriteLine($"{words[0]} failed: {e.Message}");
                }
            }
            // Runs only after the loop ends normally; an exception thrown while reading input
            // skips it.
            await _hub.IoTHubDevices.FinalizeIoTHub();
        }

        /// <summary>
        /// コマンドを実行する。引数が合わなければ false
        /// </summary>
        private async Task<bool> Execute(string command, string[] args)
        {
            var commander = _hub.PrinterCommander;
            switch (command)
            {
                // Each case checks its arguments in a when clause, so a wrong count falls through
                // to default and returns false, which prints the usage.
                case "signin" when args.Length == 0:
                    // Start-up reruns only after a successful sign-in when it never finished;
                    // RunSplash prints its own outcome.
                    if (await SignIn() && !_started)
                    {
                        await RunSplash(_online);
                    }
                    return true;
                case "signup" when args.Length == 0:
                    _output.WriteLine($"Sign-up: {await _hub.AccountManager.SignUp(_webUi)}");
                    return true;
                case "signout" when args.Length == 0:
                    _output.WriteLine($"Sign-out: {await _hub.AccountManager.SignOut()}");
                    return true;
                case "printers" when args.Length == 0:
                    foreach (var printer in commander.PrinterList)
                    {
                        var model = printer.Value;
                        _output.WriteLine($"{printer.Key}\t{model.GetPort()}\t{model.ConnectionSettings}\t{model.ConnectionStatus}\t{model.Nickname}");
                    }
                    _output.WriteLine($"{commander.PrinterList.Count} printer(s)");
                    return true;
                // The when clause needs a valid IP, so register abc falls through to default and
                // prints the usage.
                case "register" when args.Length == 1 && IPAddress.TryParse(args[0], out var address):
                    // The null-forgiving ! operators below assume the out values are set whenever
                    // this returns true.
                    if (!_hub.DLLManager.EVLEBEXSearch(address, out var machineid, out var version, out var dllname))
                    {
                        _output.WriteLine($"No printer answered at {address}.");
                        return true;
                    }
                    _output.WriteLine($"Register {machineid}: {await commander.RegisterPrinter(machineid!, version!, address, dllname!)}");
                    return true;
                case "register-usb" when args.Length >= 1:
                    // The arguments are rejoined with single spaces so driver names that contain
                    // spaces work; runs of spaces in the typed name become one space.
                    var usb = await _hub.DLLManager.USBSearchPrinterByDriverName(string.Join(' ', args));
                    if (!usb.result)
                    {
                        _output.WriteLine("No USB printer has that driver.");
                        return true;
                    }
                    _output.WriteLine($"Register {usb.machineid}: {await commander.RegisterPrinter(usb.machineid, usb.version, usb.symbolicname, usb.dllname)}");
                    return true;
                case "unregister" when args.Length == 1:
                    _output.WriteLine($"Unregister {args[0]}: {await commander.UnRegisterPrinter(args[0])}");
                    return true;
                // Accepts exactly two arguments, or three when the third is force. The last
                // argument to RequestChangePrinterConnectSetting is true only in the force form.
                case "connect" when (args.Length == 2 || (args.Length == 3 && args[2] == "force")) && TryParseSetting(args[1], out var setting):
                    if (!commander.PrinterList.TryGetValue(args[0], out var target))
                    {
                        _output.WriteLine($"No printer {args[0]}.");
                        return true;
                    }
                    await commander.RequestChangePrinterConnectSetting(target, setting, true, args.Length == 3);
                    // Prints the setting read back after the request, so a change that wasn't
                    // applied shows the old value.
                    _output.WriteLine($"{args[0]}: {target.ConnectionSettings}");
                    return true;
                // Both settings must parse, or the usage is shown. The change is called without
                // await and prints nothing.
                case "connect-all" when args.Length == 2 && TryParseSetting(args[0], out var previous) && TryParseSetting(args[1], out var next):
                    commander.ChangeAllPrinterConnectSetting(previous, next);
                    return true;
                case "autoregister" when args.Length == 1 && (args[0] == "on" || args[0] == "off"):
                    // Only on and off reach this line; any other word prints the usage.
                    _hub.EventScheduler.IsAutoRegisterEnable = args[0] == "on";
                    _output.WriteLine($"Auto-registration: {args[0]}");
                    return true;
                case "module" when args.Length == 1 || (args.Length == 2 && args[1] == "sub"):
                    // One argument creates the default module control from that DLL, while the sub
                    // form creates the sub control. Both calls pass null as their second argument.
                    var control = args.Length == 1
                        ? await _hub.DLLManager.CreateDefaultModuleControl(args[0], null)
                        : await _hub.DLLManager.CreateSubModuleControl(args[0], null);
                    // A null result is reported as no control; otherwise the full name of the
                    // created type is printed.
                    _output.WriteLine(control == null ? $"No module control in {args[0]}." : $"Module control: {control.GetType().FullName}");
                    return true;
                default:
                    return false;
            }
        }

        private static bool TryParseSetting(string text, out PrinterConnectSettingsEnum setting)
        {
            // Enum.TryParse also accepts numeric strings, so 2 or even 99 would parse; the int
            // check rejects these so only names are accepted, in any case. Examples: viewonly
            // gives the same value as RiceiveOnly.
            return Enum.TryParse(text, true, out setting) && !int.TryParse(text, out _);
        }

        /// <summary>
        /// An exception from sign-in is printed and counts as failure; otherwise the result is
        /// printed and returned.
        /// </summary>
        private async Task<bool> SignIn()
        {
            bool result;
            try
            {
                result = await _hub.AccountManager.SignIn(_webUi);
            }
            catch (Exception e)
            {
                _output.WriteLine($"Sign-in failed: {e.Message}");
                return false;
            }
            _output.WriteLine($"Sign-in: {result}");
            return result;
        }
    }
}
