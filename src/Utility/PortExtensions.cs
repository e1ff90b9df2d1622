/*
 * 登録テーブルや検索結果のポートを PrinterModel.SetPort に渡せる形にする
 */
using System.Net;

namespace BrivaVo.ConnectHub.Core.Utility
{
    public static class PortExtensions
    {
        /// <summary>
        /// IPAddress または IPアドレスの文字列は IPAddress に、それ以外の文字列は USB のシンボリック名としてそのまま返す
        /// </summary>
        public static object ParsePort(this object port)
        {
            if (port is IPAddress)
            {
                return port;
            }
            var text = port.ToString() ?? string.Empty;
            return IPAddress.TryParse(text, out var address) ? address : text;
        }
    }
}
