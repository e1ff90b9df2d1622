/*
 * Fixed identity coordinates for the B2C tenant, the application and its three user-flow policies.
 * The authority URLs and redirect URI are derived from them.
 */
namespace BrivaVo.ConnectHub.Core.Cloud.AzureFunctions
{
    internal static class B2CConstants
    {
        // Azure AD B2C Coordinates
        public static string Tenant = "fabrikamconnect.onmicrosoft.example";
        /// <summary>
        /// CONNECTHUB_B2C_HOST (host[:port]) points sign-in at another service.
        /// </summary>
        public static string AzureADB2CHostname = Environment.GetEnvironmentVariable("CONNECTHUB_B2C_HOST") is { Length: > 0 } host ? host : "fabrikamconnect.b2clogin.example";
        public static string ClientID = "00000000-0000-0000-0000-000000000000";
        public static string PolicySignIn = "B2C_1_SIGNIN_FABRIKAM_CONNECT_HUB2_APP";
        public static string PolicySignUp = "B2C_1_SIGNUP_FABRIKAM_CONNECT_HUB_APP";
        public static string PolicyResetPassword = "B2C_1_PASSWORD_RESET_FABRIKAM_CONNECT_APP";
        /// <summary>
        /// Derived from ClientID, so changing the client id also changes the redirect URI.
        /// </summary>
        public static string RedirectURI = $"msal{ClientID}://auth";
        /// <summary>
        /// "offline_access" requests a refresh token, which the silent renewals rely on.
        /// </summary>
        public static string[] Scopes = { "https://fabrikamconnect.onmicrosoft.example/connecthub/api/access_d2c", "offline_access" };

        /// <summary>
        /// Static fields initialize in textual order, so these derived strings must stay below the
        /// values they concatenate.
        /// </summary>
        public static string AuthorityBase = $"https://{AzureADB2CHostname}/tfp/{Tenant}/";
        public static string AuthoritySignIn = AuthorityBase + PolicySignIn;
        public static string AuthoritySignUp = AuthorityBase + PolicySignUp;
        public static string AuthorityResetPassword = AuthorityBase + PolicyResetPassword;
    }
}
