/*
 * プリンターから得た値（ステータスや設定）をキーごとに持つ。入れ子の値は JObject のまま持つので、
 * "a/b" のようなパスで中をたどれる。
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.Common
{
    public class PrinterParameter
    {
        /// <summary>
        /// A single JObject that is locked on itself. Every accessor takes that same lock, so reads
        /// and writes from different threads don't interleave.
        /// </summary>
        private readonly JObject _parameters = new JObject();

        /// <summary>
        /// 値を取得する。ないキーは null
        /// </summary>
        public object? GetParameter(string key)
        {
            lock (_parameters)
            {
                // Returns a deep clone, so a caller who edits the result can't change the stored
                // value outside the lock. A missing key gives null, but a key stored as JSON null
                // gives a null JValue, not C# null.
                return _parameters.TryGetValue(key, out var value) ? value.DeepClone() : null;
            }
        }

        /// <summary>
        /// 値を設定する
        /// </summary>
        public void SetParameter(string key, JToken? value)
        {
            lock (_parameters)
            {
                // Assigning through the indexer adds or overwrites the key. A null value is stored
                // as JSON null, so the key stays present.
                _parameters[key] = value ?? JValue.CreateNull();
            }
        }

        /// <summary>
        /// すべての値を JSON 文字列で取得する
        /// </summary>
        public string GetParameterJsonString()
        {
            lock (_parameters)
            {
                // Formatting.None gives compact JSON on one line.
                return _parameters.ToString(Formatting.None);
            }
        }
    }
}
