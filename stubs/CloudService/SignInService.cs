/*
 * STAND-IN for the Azure AD B2C sign-in service that MSAL talks to (authority
 * https://{host}/tfp/{tenant}/{policy}/). It keeps users, authorization codes, refresh tokens and the
 * access tokens it issued in memory. The policy's name says what its user flow does: one containing
 * "signup" creates the user, one containing "reset" is the password reset, any other signs in a user
 * that exists. The person at the authorize step is named by the request (email or login_hint, and
 * name) or by the settings, else a small form asks; forgot=1 answers with B2C's AADB2C90118.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.WebUtilities;

namespace BrivaVo.Stubs.CloudService
{
    public class SignInService
    {
        public record User(string Oid, string Email, string Name);

        private record Grant(User User, string Policy, string ClientId, string RedirectUri, string Scope, string? Challenge, string? ChallengeMethod, string? Nonce, DateTimeOffset Expires);

        private readonly CloudServiceOptions _options;
        /// <summary>
        /// Users live only in this dictionary, keyed by email without regard to case, so each start
        /// of the process begins with no users and sign-in works only after a sign-up in the same
        /// run; Azure AD B2C keeps its users in the directory.
        /// </summary>
        private readonly ConcurrentDictionary<string, User> _users = new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, Grant> _codes = new();
        private readonly ConcurrentDictionary<string, Grant> _refreshTokens = new();
        private readonly ConcurrentDictionary<string, (string Oid, DateTimeOffset Expires)> _accessTokens = new();

        /// <summary>
        /// The tenant id (utid) of every account this stand-in signs in.
        /// </summary>
        private readonly string _tenantId = Guid.NewGuid().ToString();

        public SignInService(CloudServiceOptions options)
        {
            _options = options;
        }

        /// <summary>
        /// The company (oid) of an access token this stand-in issued and that has not expired; null otherwise.
        /// </summary>
        public string? CompanyOf(string? accessToken)
        {
            if (accessToken != null && _accessTokens.TryGetValue(accessToken, out var entry) && entry.Expires > DateTimeOffset.UtcNow)
            {
                return entry.Oid;
            }
            return null;
        }

        public IResult Authorize(HttpRequest request, string policy)
        {
            var q = request.Query;
            string? redirectUri = q["redirect_uri"];
            string? clientId = q["client_id"];
            if (string.IsNullOrEmpty(redirectUri) || string.IsNullOrEmpty(clientId) || q["response_type"] != "code")
            {
                return Results.BadRequest("client_id, redirect_uri and response_type=code are required.");
            }
            string? state = q["state"];
            var flow = policy.ToLowerInvariant();

            // As B2C does: error=access_denied, the code at the start of error_description (MSAL's message).
            if (q["forgot"] == "1" && !flow.Contains("reset"))
            {
                return Redirect(redirectUri, state, ("error", "access_denied"), ("error_description", "AADB2C90118: The user has forgotten their password."));
            }

            var email = First(q["email"], q["login_hint"], _options.UserEmail);
            if (email == null)
            {
                return Form(request);
            }
            _users.TryGetValue(email, out var user);
            // The flow is chosen by a substring of the policy name ("signup", "reset", otherwise
            // sign-in). Azure AD B2C runs whatever user flow the named policy is configured with,
            // whatever its name.
            if (flow.Contains("signup"))
            {
                if (user != null)
                {
                    return Redirect(redirectUri, state, ("error", "access_denied"), ("error_description", $"A user with the address {email} already exists."));
                }
                user = new User(Guid.NewGuid().ToString(), email, First(q["name"], _options.UserName) ?? email);
                _users[email] = user;
            }
            else if (user == null)
            {
                return Redirect(redirectUri, state, ("error", "access_denied"), ("error_description", $"No user has the address {email}."));
            }

            var code = NewSecret();
            _codes[code] = new Grant(user, policy, clientId, redirectUri, q["scope"].ToString(), q["code_challenge"], q["code_challenge_method"], q["nonce"],
                DateTimeOffset.UtcNow.AddMinutes(5));
            return Redirect(redirectUri, state, ("code", code));
        }

        public async Task<IResult> Token(HttpRequest request, string host)
        {
            var form = await request.ReadFormAsync();
            Grant? grant;
            switch (form["grant_type"].ToString())
            {
                case "authorization_code":
                    if (!_codes.TryRemove(form["code"].ToString(), out grant) || grant.Expires < DateTimeOffset.UtcNow
                        || grant.ClientId != form["client_id"] || grant.RedirectUri != form["redirect_uri"])
                    {
                        return TokenError("invalid_grant", "The authorization code is unknown, used, expired or for another client.");
                    }
                    if (grant.Challenge != null && !ChallengeMatches(grant, form["code_verifier"].ToString()))
                    {
                        return TokenError("invalid_grant", "The code verifier does not match the code challenge.");
                    }
                    break;

                case "refresh_token":
                    if (!_refreshTokens.TryGetValue(form["refresh_token"].ToString(), out grant) || grant.ClientId != form["client_id"])
                    {
                        return TokenError("invalid_grant", "The refresh token is unknown or for another client.");
                    }
                    break;

                default:
                    return TokenError("unsupported_grant_type", "Only authorization_code and refresh_token are supported.");
            }

            var now = DateTimeOffset.UtcNow;
            var lifetime = _options.TokenLifetimeSeconds;
            // The access token is a random opaque string that only the _accessTokens table can
            // resolve, through CompanyOf. Azure AD B2C issues its access tokens as signed JWTs.
            var accessToken = NewSecret();
            _accessTokens[accessToken] = (grant.User.Oid, now.AddSeconds(lifetime));
            // A refresh token stays valid after use, so that silent calls running at once do not undo each other.
            var refreshToken = form["grant_type"] == "refresh_token" ? form["refresh_token"].ToString() : NewSecret();
            _refreshTokens[refreshToken] = grant;

            var claims = new JsonObject
            {
                ["iss"] = $"https://{host}/{_tenantId}/v2.0/",
                ["sub"] = grant.User.Oid,
                ["aud"] = grant.ClientId,
                ["iat"] = now.ToUnixTimeSeconds(),
                ["nbf"] = now.ToUnixTimeSeconds(),
                ["exp"] = now.AddSeconds(lifetime).ToUnixTimeSeconds(),
                ["ver"] = "1.0",
                ["oid"] = grant.User.Oid,
                ["name"] = grant.User.Name,
                ["emails"] = new JsonArray(grant.User.Email),
                ["tfp"] = grant.Policy
            };
            if (grant.Nonce != null)
            {
                claims["nonce"] = grant.Nonce;
            }
            // The id token is unsigned: its header says alg none and the signature part after the
            // last dot is empty. Azure AD B2C signs its id tokens, so a client that validates the
            // signature would reject this one.
            var idToken = $"{Base64Url(new JsonObject { ["alg"] = "none", ["typ"] = "JWT" }.ToJsonString())}.{Base64Url(claims.ToJsonString())}.";
            var clientInfo = Base64Url(new JsonObject { ["uid"] = $"{grant.User.Oid}-{grant.Policy.ToLowerInvariant()}", ["utid"] = _tenantId }.ToJsonString());
            var scopes = grant.Scope.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(s => s is not ("openid" or "profile" or "offline_access"));

            return Results.Json(new JsonObject
            {
                ["token_type"] = "Bearer",
                ["access_token"] = accessToken,
                ["expires_in"] = lifetime,
                ["ext_expires_in"] = lifetime,
                ["refresh_token"] = refreshToken,
                ["id_token"] = idToken,
                ["client_info"] = clientInfo,
                ["scope"] = string.Join(' ', scopes)
            });
        }

        private static bool ChallengeMatches(Grant grant, string verifier)
        {
            var expected = grant.ChallengeMethod == "S256" ? Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) : verifier;
            return expected == grant.Challenge;
        }

        private static IResult Redirect(string redirectUri, string? state, params (string Key, string Value)[] values)
        {
            var query = values.ToDictionary(v => v.Key, v => (string?)v.Value);
            if (state != null)
            {
                query["state"] = state;
            }
            return Results.Redirect(QueryHelpers.AddQueryString(redirectUri, query));
        }

        /// <summary>
        /// The sign-in page of a person with a browser: it sends the same request back with email, name and forgot.
        /// </summary>
        private static IResult Form(HttpRequest request)
        {
            var hidden = string.Concat(request.Query.Select(p =>
                $"<input type=\"hidden\" name=\"{Esc(p.Key)}\" value=\"{Esc(p.Value.ToString())}\">"));
            var html = $"<html><body><h3>Sign-in stand-in</h3><form method=\"get\">{hidden}" +
                "E-mail <input name=\"email\"> Name (sign-up) <input name=\"name\"> " +
                "<label><input type=\"checkbox\" name=\"forgot\" value=\"1\"> Forgot password</label> " +
                "<button>Continue</button></form></body></html>";
            return Results.Content(html, "text/html");
        }

        private static string Esc(string s) => System.Net.WebUtility.HtmlEncode(s);

        private static IResult TokenError(string error, string description)
        {
            return Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: 400);
        }

        private static string? First(params string?[] values) => values.FirstOrDefault(v => !string.IsNullOrEmpty(v));

        private static string NewSecret() => Base64Url(RandomNumberGenerator.GetBytes(32));

        private static string Base64Url(string text) => Base64Url(Encoding.UTF8.GetBytes(text));

        private static string Base64Url(byte[] bytes) => WebEncoders.Base64UrlEncode(bytes);
    }
}
