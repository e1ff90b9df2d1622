/*
 * 日時の文字列化
 */
using System.Globalization;

namespace BrivaVo.Common.Utility
{
    public static class DateTime
    {
        /// <summary>
        /// ローカル時刻をオフセット付きの ISO 8601 形式にする（例: 2026-12-18T12:34:56+09:00）
        /// </summary>
        public static string DatetimeStrFormat(DateTimeOffset dateTime)
        {
            // Converts to the machine's local offset first, then formats with InvariantCulture.
            // The quoted separators keep '-', ':' and 'T' literal in any culture.
            return dateTime.ToLocalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'sszzz", CultureInfo.InvariantCulture);
        }
    }
}
