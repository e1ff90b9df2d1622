/*
 * プリンターの接続設定。0 (Restricted) は列が追加される前に保存された行の既定値として読まれる。
 * Registered / ViewOnly はクラウド側の呼び名で、Connect / RiceiveOnly と同じ値を持つ。
 */
namespace BrivaVo.Common
{
    public enum PrinterConnectSettingsEnum
    {
        Restricted = 0,
        Connect,
        RiceiveOnly,
        Wifi,
        Ethernet,
        Serial,
        IP,
        USB,

        Registered = Connect,
        ViewOnly = RiceiveOnly,
    }
}
