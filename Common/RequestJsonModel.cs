/*
 * ハブからプリンターモデルへの要求。Key が要求の種類、Value がその内容。
 */
using Newtonsoft.Json.Linq;

namespace BrivaVo.Common
{
    /// <summary>
    /// Key selects a REQUEST_KEYS kind. Value starts as an empty JObject, so a new request never
    /// has null content.
    /// </summary>
    public class RequestJsonModel
    {
        /// <summary>
        /// The members have no explicit numbers, so they are 0 to 3 in listed order, and reordering
        /// them changes their numeric values.
        /// </summary>
        public enum REQUEST_KEYS
        {
            Common,
            UiCommand,
            D2CDiagnostician,
            AppCommand,
        }

        public enum D2C_DIAGNOSTICIAN_REQUEST_KEYS
        {
            SendEvent,
            SetUpdatePrinter,
        }

        public enum EVENT_TYPE_KEY
        {
            SpotData,
        }

        public REQUEST_KEYS Key { get; set; }

        public JObject Value { get; set; } = new JObject();
    }
}
