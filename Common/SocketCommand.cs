/*
 * プリンターとの間でやり取りするソケットコマンド。protcol が送信先の Sender を選び、data がその中身、
 * arrivalTime が受信（または生成）時刻を表す。
 */
namespace BrivaVo.Common
{
    public class SocketCommand
    {
        /// <summary>
        /// プロトコル名（"snmp", "uicommand", "bulk" など）。空のコマンドは送信されない。
        /// </summary>
        public string protcol = string.Empty;

        /// <summary>
        /// コマンドの中身（byte[], JObject, string など、プロトコルごとに異なる）
        /// </summary>
        public object? data;

        /// <summary>
        /// 受信時刻
        /// </summary>
        public DateTimeOffset arrivalTime;
    }
}
