using BrivaVo.Common.Utility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Core.Cloud.API
{
    public static class ConnectHubVersionChecker
    {
        private static string _version = "0.0.0.0";

        private static Uri _connectHubInstallerUrl = new Uri("https://downloads.fabrikam.example/contents/software_parts/Fabrikam_Connect_Setup.zip");

        public static JObject CreateConnectHubVersionParam()
        {
            JObject param = new JObject();
            param["endpoint"] = "connecthubs/versions/";
            param["method"] = "Get";
            param["param"] = new JObject();

            return param;
        }

        public static async Task<bool> CheckHubUpdate(Func<JObject, Task<JObject>> d2CInvoke, Version currentVersion)
        {
            // The invoker is called directly, outside the try block.
            var resultMessage = await d2CInvoke.Invoke(CreateConnectHubVersionParam());

            if (resultMessage == null || !resultMessage.HasValues)
            {
                return false;
            }

            // An explicit false stops here. A missing or unreadable flag still goes on to parse
            // the content.
            var isSucceed = JsonParser.ToObject<bool?>(resultMessage["result"]);
            if (isSucceed.HasValue)
            {
                if (!isSucceed.Value)
                {
                    return false;
                }
            }

            try
            {

                // content is itself a JSON string, so it has to be parsed a second time to get the
                // array.
                var latestVersions = JsonParser.FromObject<JArray>(JsonParser.ToObject<string>(resultMessage["content"])) ?? new JArray();
                
                // Stored before it is parsed, so a version string that Version rejects stays in
                // this property even though the method returns false.
                ConnectHubLatestVersion = JsonParser.ToObject<string>(latestVersions[0]["version"]) ?? "0.0.0.0";
                var hubLatestVersion = new Version(ConnectHubLatestVersion);
                // A missing url falls back to the standard download link.
                ConnectHubInstallerUrl = new Uri(JsonParser.ToObject<string>(latestVersions[0]["url"]) ?? 
                    "https://downloads.fabrikam.example/contents/software_parts/Fabrikam_Connect_Setup.zip");

                return currentVersion < hubLatestVersion;
            }
            catch
            {
                // An empty array, a malformed version or URL, or unparseable content all end as
                // "no update".
                return false;
            }
        }

        /// <summary>
        /// Latest version of the connect hub
        /// </summary>
        public static string ConnectHubLatestVersion
        {
            get
            {
                return _version;
            }

            set
            {
                // Skips the assignment when the value is unchanged.
                if (_version == value)
                {
                    return;
                }
                _version = value;
            }
        }

        /// <summary>
        /// Connect hub installer URL
        /// </summary>
        public static Uri ConnectHubInstallerUrl
        {
            get
            {
                return _connectHubInstallerUrl;
            }

            set
            {
                // Same unchanged-value guard as the version property.
                if (_connectHubInstallerUrl == value)
                {
                    return;
                }
                _connectHubInstallerUrl = value;
            }
        }
    }
}
