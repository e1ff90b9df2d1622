/*
 * STAND-IN settings of the cloud and sign-in stand-in (it replaces the maker's cloud API and Azure AD
 * B2C). FromEnvironment reads the CONNECTHUB_STUB_* variables; tests build the object themselves.
 */
namespace BrivaVo.Stubs.CloudService
{
    public class CloudServiceOptions
    {
        /// <summary>HTTP port of the cloud API on 127.0.0.1 (0: a free port).</summary>
        public int CloudPort { get; set; } = 5080;

        /// <summary>HTTPS port of the sign-in service on 127.0.0.1 (0: a free port).</summary>
        public int B2CPort { get; set; } = 5443;

        /// <summary>pfx (no password) of the localhost certificate that trust-cert.sh makes.</summary>
        public string CertificatePath { get; set; } = DefaultCertificatePath();

        /// <summary>Folder of the DLL files the cloud serves; none when empty.</summary>
        public string DllFolder { get; set; } = string.Empty;

        /// <summary>Folder of the firmware files the cloud serves (firmwares/file); none when empty.</summary>
        public string FirmwareFolder { get; set; } = string.Empty;

        /// <summary>Names of the default DLLs (dlls/defaults).</summary>
        public List<string> DefaultDlls { get; set; } = new() { "EVLEBEXPrinterSearch.dll", "USBPrinterSearch.dll", "ALL.dll" };

        /// <summary>Latest hub version and its installer URL (connecthubs/versions/); no url when empty.</summary>
        public string HubVersion { get; set; } = "1.0.0.0";
        public string HubUrl { get; set; } = string.Empty;

        public string SendGridKey { get; set; } = "<sendgrid-api-key>";

        /// <summary>Plan of a company until stub/plan sets another.</summary>
        public string DefaultPlan { get; set; } = "standard";

        public int TokenLifetimeSeconds { get; set; } = 3600;

        /// <summary>Who answers at the authorize step when the request names nobody; a form asks otherwise.</summary>
        public string UserEmail { get; set; } = string.Empty;
        public string UserName { get; set; } = string.Empty;

        /// <summary>Writes one line per request to the console.</summary>
        public bool LogRequests { get; set; } = true;

        public static string DefaultCertificatePath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".connecthub", "localhost.pfx");
        }

        public static CloudServiceOptions FromEnvironment()
        {
            var o = new CloudServiceOptions();
            o.CloudPort = Int("CLOUD_PORT", o.CloudPort);
            o.B2CPort = Int("B2C_PORT", o.B2CPort);
            o.CertificatePath = Text("CERT", o.CertificatePath);
            o.DllFolder = Text("DLL_DIR", o.DllFolder);
            o.FirmwareFolder = Text("FIRMWARE_DIR", o.FirmwareFolder);
            o.DefaultDlls = Text("DEFAULT_DLLS", string.Join(',', o.DefaultDlls)).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            o.HubVersion = Text("HUB_VERSION", o.HubVersion);
            o.HubUrl = Text("HUB_URL", o.HubUrl);
            o.SendGridKey = Text("SENDGRID_KEY", o.SendGridKey);
            o.DefaultPlan = Text("PLAN", o.DefaultPlan);
            o.TokenLifetimeSeconds = Int("TOKEN_LIFETIME", o.TokenLifetimeSeconds);
            o.UserEmail = Text("USER_EMAIL", o.UserEmail);
            o.UserName = Text("USER_NAME", o.UserName);
            return o;
        }

        private static string Text(string name, string fallback)
        {
            return Environment.GetEnvironmentVariable("CONNECTHUB_STUB_" + name) is { Length: > 0 } value ? value : fallback;
        }

        private static int Int(string name, int fallback)
        {
            return int.TryParse(Environment.GetEnvironmentVariable("CONNECTHUB_STUB_" + name), out var value) ? value : fallback;
        }
    }
}
