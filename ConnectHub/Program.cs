/*
 * Connect Hub の起動。設定（環境変数）と --offline を読み、部品を作って IoT Hub に登録し、
 * 起動処理のあとコンソールのコマンドを受け付ける。
 */
using System.Text;
using BrivaVo.ConnectHub;

// Online unless "--offline" appears anywhere among the arguments; offline mode later hands
// HubInitializer a null cloud URL.
var online = !args.Contains("--offline");
var cloudUrl = Environment.GetEnvironmentVariable("CONNECTHUB_CLOUD_URL");
if (online && string.IsNullOrEmpty(cloudUrl))
{
    Console.Error.WriteLine("CONNECTHUB_CLOUD_URL is required online (or start with --offline).");
    // Exits with code 1 before anything is built, so an online start never runs without a cloud
    // URL.
    return 1;
}
// The variable counts only when it is non-empty; otherwise the data folder is "BrivaVo Connect"
// under the local application data folder.
var dataFolder = Environment.GetEnvironmentVariable("CONNECTHUB_DATA_DIR") is { Length: > 0 } folder
    ? folder
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect");

// UploadLocalData の zip はシステムのコードページでファイル名を書く
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

var hub = new HubInitializer(dataFolder, online ? cloudUrl : null);
// IoT Hub setup runs before the console exists, so splash and commands see an initialized hub.
hub.IoTHubDevices.InitializeIoTHub();

var console = new HubConsole(hub, Console.In, Console.Out);
await console.RunSplash(online);
// Returns once command reading ends; the process then exits with 0.
await console.ReadCommands();
return 0;
