/*
 * プリンターモデルの基底。NotificationObject の直下に置く（PrinterCommander は型の継承をたどって確認する）。
 * 機種ごとの処理はダウンロードした DLL のサブクラスが実装し、ハブはコンストラクタで渡した関数を通して
 * コマンド送信、ローカル保存、クラウドへの通知と D2C 要求をさせる。接続設定、通信状態、ポート、ニックネーム、
 * ファームウェア更新の残り秒数は変化したときだけ PropertyChanged を自分の名前で発行する。
 */
using System.Net;
using Newtonsoft.Json.Linq;
using BrivaVo.Common.Interface;

namespace BrivaVo.Common
{
    /// <summary>
    /// Holds per-printer state shared by the hub and a plugin subclass. The subclass implements the
    /// abstract members and calls the protected delegates, while the hub reads the observable
    /// properties.
    /// </summary>
    public abstract class PrinterModel : NotificationObject
    {
        /// <summary>
        /// コマンドをこのプリンターの送信キューに入れる
        /// </summary>
        protected readonly Func<SocketCommand, bool> Enqueue;

        /// <summary>
        /// ローカルリソース
        /// </summary>
        protected readonly ILocalResourceAccessor Accessor;

        /// <summary>
        /// クラウドへのプリンター通知
        /// </summary>
        protected readonly Func<JObject, Task<bool>> NotificationInvoke;

        /// <summary>
        /// クラウドへの D2C 要求
        /// </summary>
        protected readonly Func<JObject, Task<JObject>> D2CInvoke;

        /// <summary>
        /// コンストラクタ（プラグインのサブクラスが呼ぶ）
        /// </summary>
        protected PrinterModel(string machineid, Func<SocketCommand, bool> enqueue, ILocalResourceAccessor accessor, Func<JObject, Task<bool>> notification, Func<JObject, Task<JObject>> d2c)
        {
            // The arguments are stored as given and none is checked for null here.
            MachineID = machineid;
            Enqueue = enqueue;
            Accessor = accessor;
            NotificationInvoke = notification;
            D2CInvoke = d2c;
        }

        /// <summary>
        /// Set once in the constructor and never changed afterwards.
        /// </summary>
        public string MachineID { get; }

        /// <summary>
        /// プリンターから得た値
        /// </summary>
        public PrinterParameter PrinterParameter { get; } = new PrinterParameter();

        /// <summary>
        /// Null until SetPort succeeds; after that it holds either an IPAddress or a non-empty
        /// string, because SetPort rejects every other value.
        /// </summary>
        private object? _port;
        /// <summary>
        /// IPアドレス（IPAddress）またはUSBのシンボリック名（string）
        /// </summary>
        public object? Port => _port;

        /// <summary>
        /// ポートを設定する。null、空文字、IPアドレスでもシンボリック名でもないものは受け付けない
        /// </summary>
        public bool SetPort(object? port)
        {
            if (port is not IPAddress && (port is not string symbol || string.IsNullOrEmpty(symbol)))
            {
                return false;
            }
            // object.Equals compares IPAddress and string by value, so setting the same address
            // again raises nothing but still returns true.
            if (!Equals(_port, port))
            {
                _port = port;
                RaisePropertyChanged(nameof(Port));
            }
            return true;
        }

        /// <summary>
        /// ポートを取得する。未設定なら 0.0.0.0
        /// </summary>
        public object GetPort()
        {
            // Never returns null: an unset port comes back as IPAddress.Any, which the console's
            // printers listing shows as 0.0.0.0.
            return _port ?? IPAddress.Any;
        }

        /// <summary>
        /// A model keeps RiceiveOnly until the hub or the plugin assigns another setting.
        /// </summary>
        private PrinterConnectSettingsEnum _connectionSettings = PrinterConnectSettingsEnum.RiceiveOnly;
        /// <summary>
        /// 接続設定。新しいモデルは閲覧のみから始まる
        /// </summary>
        public PrinterConnectSettingsEnum ConnectionSettings
        {
            get => _connectionSettings;
            set
            {
                // The comparison before assigning means only a real change raises PropertyChanged.
                // Status, nickname and the firmware countdown below follow the same pattern.
                if (_connectionSettings != value)
                {
                    _connectionSettings = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// Stays Connecting until code elsewhere assigns Connected or Error.
        /// </summary>
        private PrinterConnectStatusEnum _connectionStatus = PrinterConnectStatusEnum.Connecting;
        /// <summary>
        /// 通信状態
        /// </summary>
        public PrinterConnectStatusEnum ConnectionStatus
        {
            get => _connectionStatus;
            set
            {
                if (_connectionStatus != value)
                {
                    _connectionStatus = value;
                    RaisePropertyChanged();
                }
            }
        }

        private string _nickname = string.Empty;
        /// <summary>
        /// ニックネーム
        /// </summary>
        public string Nickname
        {
            get => _nickname;
            set
            {
                // Strings are compared by value, so assigning an equal nickname does nothing.
                if (_nickname != value)
                {
                    _nickname = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// -1 means no update is running. A countdown from 30 to 29 to 28 raises one change for
        /// each new value, and repeating the same value raises nothing.
        /// </summary>
        private int _firmwareUpdateRemainSeconds = -1;
        /// <summary>
        /// ファームウェア更新の残り秒数（更新中でなければ -1）
        /// </summary>
        public int FirmwareUpdateRemainSeconds
        {
            get => _firmwareUpdateRemainSeconds;
            set
            {
                if (_firmwareUpdateRemainSeconds != value)
                {
                    _firmwareUpdateRemainSeconds = value;
                    RaisePropertyChanged();
                }
            }
        }

        /// <summary>
        /// プリンターの種類
        /// </summary>
        public abstract string PrinterType { get; }

        /// <summary>
        /// このモデルが追加で必要とするDLL名
        /// </summary>
        public abstract IEnumerable<string> DownloadDllList { get; }

        /// <summary>
        /// このモデルが扱える機種とバージョンか
        /// </summary>
        public abstract bool IsValidModel(string model, string version);

        /// <summary>
        /// Machine ID が正しい形式か
        /// </summary>
        public abstract bool IsCorrectMachineID();

        /// <summary>
        /// ハブからの要求を処理する。受け付けたら true を返し、結果は callback で通知する
        /// </summary>
        public abstract bool Request(JObject request, Action<bool, JObject>? callback = null);

        /// <summary>
        /// このプリンターから受信した（または Sender が生成した）ソケットコマンドを処理する
        /// </summary>
        public abstract void ProcessSocketCommand(SocketCommand command);
    }
}
