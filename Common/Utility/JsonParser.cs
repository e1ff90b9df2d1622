/*
 * Newtonsoft.Json の変換を例外なしで行う。変換できないときは null (false) を返す。
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.Common.Utility
{
    public static class JsonParser
    {
        /// <summary>
        /// JToken を T に変換する
        /// </summary>
        public static T? ToObject<T>(JToken? token)
        {
            // Null input returns default without trying to convert. For a value type T this is its
            // zero value, such as 0 for int, not null.
            if (token == null)
            {
                return default;
            }
            try
            {
                return token.ToObject<T>();
            }
            catch (Exception)
            {
                // Every conversion failure is swallowed and returns default, for example a text
                // token read as int. Callers therefore can't tell a failure from a real default
                // value.
                return default;
            }
        }

        /// <summary>
        /// 文字列は JSON テキストとして解析し、それ以外のオブジェクトはそのまま T に変換する
        /// </summary>
        public static T? FromObject<T>(object? obj)
        {
            if (obj == null)
            {
                return default;
            }
            try
            {
                // A string is parsed as JSON text, so "[1]" becomes a JArray while plain abc
                // throws and gives default. Any other object is serialized into a token first.
                var token = obj is string text ? JToken.Parse(text) : JToken.FromObject(obj);
                // If the token already is a T, for example a JArray when T is JArray, it is
                // returned as is; otherwise it goes through ToObject.
                return token is T t ? t : token.ToObject<T>();
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// JSON テキストを T に変換する。strict のときは T にないメンバーがあれば失敗とする
        /// </summary>
        public static T? DeserializeObject<T>(string json, bool strict)
        {
            try
            {
                // With strict set, a JSON member that has no matching property in T throws inside
                // the try, and the method returns default. Without strict, such members are
                // ignored.
                return JsonConvert.DeserializeObject<T>(json, new JsonSerializerSettings
                {
                    MissingMemberHandling = strict ? MissingMemberHandling.Error : MissingMemberHandling.Ignore
                });
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// T として解析できる JSON テキストか
        /// </summary>
        public static bool IsJson<T>(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            try
            {
                // True only when parsing works and the converted value isn't null. The literal
                // null parses but converts to null, so it gives false.
                return JToken.Parse(json).ToObject<T>() != null;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
