/*
 * Drives the identity library against Azure AD B2C with one public client application per
 * user-flow policy (sign-in and sign-up), both sharing a client id and redirect URI. Public
 * methods first try a silent token and fall back to an interactive dialog when the library says UI
 * is required. Every success is turned into a CompanyContext by decoding the ID token's claims.
 * The fields _pca, _userFlow and _authorityUri name the selected policy: they start on sign-in,
 * SelectAuthority moves them and latches its choice, and only sign-out clears the latch. Network
 * failures come back as a signed-out context rather than an exception.
 */
using System.Linq;
using System.Net.Http;
using System.Text;
using BrivaVo.Common.Utility;
using BrivaVo.ConnectHub.Core.Utility;
using BrivaVo.ConnectHub.Core.Interface.Model;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Core.Cloud.AzureFunctions
{
    internal class B2CAuthenticationService
    {
        /// <summary>
        /// Keyed by policy name. SelectAuthority and the policy-specific silent call form the
        /// authority by appending this key to AuthorityBase.
        /// </summary>
        private readonly Dictionary<string, IPublicClientApplication> _pcas;
        private IPublicClientApplication _pca;
        private string _userFlow;
        private string _authorityUri;
        /// <summary>
        /// Latch for SelectAuthority. It becomes true once a policy has produced a silent token,
        /// and only SignOutAsync resets it.
        /// </summary>
        private bool isAuthoritySelected = false;

        internal B2CAuthenticationService()
        {
            _pcas = new Dictionary<string, IPublicClientApplication>();
            var client = PublicClientApplicationBuilder.Create(B2CConstants.ClientID)
                .WithRedirectUri(B2CConstants.RedirectURI)
                .WithB2CAuthority(B2CConstants.AuthoritySignIn)
                .Build();
            _pcas.Add(B2CConstants.PolicySignIn, client);

            client = PublicClientApplicationBuilder.Create(B2CConstants.ClientID)
                .WithRedirectUri(B2CConstants.RedirectURI)
                .WithB2CAuthority(B2CConstants.AuthoritySignUp)
                .Build();
            _pcas.Add(B2CConstants.PolicySignUp, client);

            _pca = _pcas[B2CConstants.PolicySignIn];
            _userFlow = B2CConstants.PolicySignIn;
            _authorityUri = B2CConstants.AuthoritySignIn;

            // Only the sign-in client is wired to the persisted cache here; the sign-up client
            // gets its cache bound when SelectAuthority visits it.
            TokenCacheHelper.Bind(_pca.UserTokenCache);
        }

        /// <summary>
        /// 1. アカウントが一つも存在していない場合
        /// このアプリケーションを初めて起動した時、実行する
        /// </summary>
        public async Task<CompanyContext> SignInAsync()
        {
            // A cached sign-in session returns without UI. MsalUiRequiredException means none is
            // usable and opens the dialog.
            try
            {
                // we always sign in with Sign-In policy
                return await AcquireCompanyContext(B2CConstants.PolicySignIn);
            }
            catch (MsalUiRequiredException)
            {
                return await SignInInteractively();
            }
            catch (HttpRequestException)
            {
                // A network failure gives an empty signed-out context. Other exceptions, including
                // those from the interactive dialog, reach the caller.
                return new CompanyContext {
                    CompanyIdentifier = string.Empty,
                    EmailAddress = string.Empty,
                    IsSignin = false
                };
            }
        }

        /// <summary>
        /// 1. アカウントが一つも存在していない場合
        /// このアプリケーションを初めて起動した時、実行する
        /// </summary>
        public async Task<CompanyContext> SignInAsync(ICustomWebUi customWebUi)
        {
            // Same flow as the overload above, but the dialog is shown through the supplied web UI
            // and forces a fresh login.
            try
            {
                // we always sign in with Sign-In policy
                return await AcquireCompanyContext(B2CConstants.PolicySignIn);
            }
            catch (MsalUiRequiredException)
            {
                return await SignInInteractively(customWebUi);
            }
            catch (HttpRequestException)
            {
                return new CompanyContext {
                    CompanyIdentifier = string.Empty,
                    EmailAddress = string.Empty,
                    IsSignin = false
                };
            }
        }

        /// <summary>
        /// 2. アカウントが存在していて、AccessTokenをRefreshする場合
        /// Tokenがexpireした時、Autoで実行する
        /// </summary>
        public async Task<CompanyContext> SilentSignInAsync()
        {
            try
            {
                // Probes each policy through SelectAuthority, then tries the selected one. Both
                // exceptions below mean the user has to sign in again.
                return await AcquireCompanyContext();
            }
            catch (MsalUiRequiredException)
            {
                return new CompanyContext {
                    CompanyIdentifier = string.Empty,
                    EmailAddress = string.Empty,
                    IsSignin = false
                };
            }
            catch (HttpRequestException)
            {
                return new CompanyContext {
                    CompanyIdentifier = string.Empty,
                    EmailAddress = string.Empty,
                    IsSignin = false
                };
            }
        }

        /// <summary>
        /// sign up
        /// </summary>
        public async Task<CompanyContext> SignUpAsync(ICustomWebUi customWebUi)
        {
            try
            {
                // A silent attempt against the sign-up client comes first, so an existing sign-up
                // session is reused without UI.
                return await AcquireCompanyContext(B2CConstants.PolicySignUp);
            }
            catch (MsalUiRequiredException)
            {
                return await SignUpInteractively(customWebUi);
            }
            catch (HttpRequestException)
            {
                return new CompanyContext
                {
                    CompanyIdentifier = string.Empty,
                    EmailAddress = string.Empty,
                    IsSignin = false
                };
            }
        }

        public async Task<string> AccessToken()
        {
            // Uses whichever policy is currently selected. If the cache holds no account,
            // firstAccount is null and the library reports that UI is required.
            var firstAccount = (await _pca.GetAccountsAsync(_userFlow)).FirstOrDefault();

            try
            {
                var result = await _pca.AcquireTokenSilent(B2CConstants.Scopes, firstAccount)
                    .WithB2CAuthority(_authorityUri)
                    .ExecuteAsync();
                return result.AccessToken;
            }
            catch (MsalUiRequiredException)
            {
                // An empty string signals that no usable token exists, so callers must check for
                // it rather than catch an exception.
                return string.Empty;
            }
        }

        private async Task SelectAuthority ()
        {
            // Once a policy has worked, later calls skip the probing and keep using it.
            if (isAuthoritySelected)
            {
                return;
            }

            foreach (var app in _pcas)
            {
                _pca = app.Value;
                _userFlow = app.Key;
                // Built the same way as the constants, so for the sign-in key this equals
                // AuthoritySignIn.
                _authorityUri = $"{B2CConstants.AuthorityBase}{app.Key}";

                // Binding each client as it is probed lets it load the shared encrypted file
                // before the silent attempt.
                TokenCacheHelper.Bind(_pca.UserTokenCache);

                try
                {
                    var account = (await _pca.GetAccountsAsync(_userFlow)).FirstOrDefault();
                    await _pca.AcquireTokenSilent(B2CConstants.Scopes, account)
                        .WithB2CAuthority(_authorityUri)
                        .ExecuteAsync();
                    // Success on this policy fixes _pca, _userFlow and _authorityUri for all later
                    // silent and token calls.
                    isAuthoritySelected = true;

                    return;
                }
                catch (MsalUiRequiredException)
                {
                    // If no policy succeeds, the fields go back to sign-in below and the
                    // latch stays false, so the next call probes again.
                    continue;
                }
            }

            // どのポリシーでも取れなければ、開始時のサインインに戻す
            _pca = _pcas[B2CConstants.PolicySignIn];
            _userFlow = B2CConstants.PolicySignIn;
            _authorityUri = B2CConstants.AuthoritySignIn;
        }

        private async Task<CompanyContext> AcquireCompanyContext()
        {
            await SelectAuthority();

            var firstAccount = (await _pca.GetAccountsAsync(_userFlow)).FirstOrDefault();

            // When no policy gave a silent token, this repeats the failing attempt, and its
            // MsalUiRequiredException goes back to SilentSignInAsync.
            var result = await _pca.AcquireTokenSilent(B2CConstants.Scopes, firstAccount)
                                    .WithB2CAuthority(_authorityUri)
                                    .ExecuteAsync();
            return UpdateUserInfo(result);
        }

        private async Task<CompanyContext> AcquireCompanyContext(string userFlow)
        {
            // Works on the named client directly and leaves the selected-policy fields unchanged.
            var account = (await _pcas[userFlow].GetAccountsAsync(userFlow)).FirstOrDefault();

            var result = await _pcas[userFlow].AcquireTokenSilent(B2CConstants.Scopes, account)
                .WithB2CAuthority($"{B2CConstants.AuthorityBase}{userFlow}")
                .ExecuteAsync();
            return UpdateUserInfo(result);
        }

        public async Task<CompanyContext> ResetPasswordAsync()
        {
            try
            {
                // Runs on the currently selected client, with the reset-password authority
                // replacing that client's own. Only network failures are caught, so
                // identity-library errors go to the caller.
                var result = await _pca.AcquireTokenInteractive(B2CConstants.Scopes)
                .WithPrompt(Prompt.NoPrompt)
                .WithB2CAuthority(B2CConstants.AuthorityResetPassword)
                .ExecuteAsync();
                return UpdateUserInfo(result);
            }
            catch (HttpRequestException)
            {
                return new CompanyContext {
                    CompanyIdentifier = string.Empty,
                    EmailAddress = string.Empty,
                    IsSignin = false
                };
            }
        }

        private async Task<CompanyContext> SignInInteractively()
        {
            // Finds the cached account belonging to the sign-in policy to pre-select it. When none
            // matches, null is passed and the dialog starts without an account.
            var accounts = await _pcas[B2CConstants.PolicySignIn].GetAccountsAsync();

            var result = await _pcas[B2CConstants.PolicySignIn].AcquireTokenInteractive(B2CConstants.Scopes)
                .WithAccount(GetAccountByPolicy(accounts, B2CConstants.PolicySignIn))
                .ExecuteAsync();
            return UpdateUserInfo(result);
        }

        private async Task<CompanyContext> SignInInteractively(ICustomWebUi customWebUi)
        {
            var accounts = await _pcas[B2CConstants.PolicySignIn].GetAccountsAsync();

            try
            {
                var result = await _pcas[B2CConstants.PolicySignIn].AcquireTokenInteractive(B2CConstants.Scopes)
                    .WithPrompt(Prompt.ForceLogin)
                    .WithCustomWebUi(customWebUi)
                    .ExecuteAsync();
                return UpdateUserInfo(result);
            }
            catch (MsalException e)
            {
                // When the message (B2C's error_description) contains this value, the user is sent through the
                // reset-password authority on the same web UI, and a successful reset signs them
                // in with its result.
                if (e.Message.Contains("AADB2C90118"))
                {
                    try
                    {
                        var retryWithResetResult = await _pcas[B2CConstants.PolicySignIn].AcquireTokenInteractive(B2CConstants.Scopes)
                            .WithPrompt(Prompt.ForceLogin)
                            .WithB2CAuthority(B2CConstants.AuthorityResetPassword)
                            .WithCustomWebUi(customWebUi)
                            .ExecuteAsync();
                        return UpdateUserInfo(retryWithResetResult);
                    }
                    catch (MsalException)
                    {
                        // A failure in the reset retry, like any other identity-library error,
                        // ends as a signed-out context.
                        return new CompanyContext {
                            CompanyIdentifier = string.Empty,
                            EmailAddress = string.Empty,
                            IsSignin = false
                        };
                    }
                }
                else
                {
                    return new CompanyContext {
                        CompanyIdentifier = string.Empty,
                        EmailAddress = string.Empty,
                        IsSignin = false
                    };
                }
            }
        }

        private async Task<CompanyContext> SignUpInteractively(ICustomWebUi customWebUi)
        {
            // The result is discarded, and the dialog below always forces a fresh login.
            await _pcas[B2CConstants.PolicySignUp].GetAccountsAsync();

            try
            {
                var result = await _pcas[B2CConstants.PolicySignUp].AcquireTokenInteractive(B2CConstants.Scopes)
                    .WithPrompt(Prompt.ForceLogin)
                    .WithCustomWebUi(customWebUi)
                    .ExecuteAsync();
                return UpdateUserInfo(result);
            }
            catch (MsalException)
            {
                return new CompanyContext {
                    CompanyIdentifier = string.Empty,
                    EmailAddress = string.Empty,
                    IsSignin = false
                };
            }
        }

        public async Task<CompanyContext> SignOutAsync()
        {
            var accounts = await _pca.GetAccountsAsync();

            // Re-reads the account list after each removal and stops only when it is empty, so
            // every cached account of the selected client is removed.
            while (accounts.Any())
            {
                await _pca.RemoveAsync(accounts.FirstOrDefault());
                accounts = await _pca.GetAccountsAsync();
            }

            // Clearing the latch makes the next silent sign-in probe the policies again.
            isAuthoritySelected = false;

            Log.logger.Info("Sign out.");
            // Company id and email stay at their defaults here.
            return new CompanyContext { IsSignin = false };
        }

        private static IAccount GetAccountByPolicy(IEnumerable<IAccount> accounts, string policy)
        {
            foreach (var account in accounts)
            {
                // Takes the text before the first dot and checks whether it ends with the
                // lower-cased policy. For example, "abc-b2c_1_x.tenant" gives "abc-b2c_1_x", which
                // matches policy "B2C_1_X".
                string userIdentifier = account.HomeAccountId.ObjectId.Split('.')[0];
                if (userIdentifier.EndsWith(policy.ToLower())) return account;
            }

            // Returns null when no account matches.
            return null;
        }

        private static string Base64UrlDecode(string s)
        {
            // Converts base64url to standard base64, then pads to a multiple of four. A
            // 10-character segment gets (4 - 10 % 4) % 4 = 2 "=" characters; an 8-character one
            // gets none.
            s = s.Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            var byteArray = Convert.FromBase64String(s);
            return Encoding.UTF8.GetString(byteArray, 0, byteArray.Length);
        }

        private static CompanyContext UpdateUserInfo(AuthenticationResult ar)
        {
            // IsSignin becomes true only after every claim has been read, so an exception while
            // parsing never yields a half-filled signed-in context.
            var context = new CompanyContext { IsSignin = false };

            var claims = ParseIdToken(ar.IdToken);
            // oid becomes the company identifier and name the company name. A null conversion
            // falls back to an empty string.
            context.CompanyIdentifier = JsonParser.ToObject<string>(claims["oid"]) ?? string.Empty;
            context.CompanyName = JsonParser.ToObject<string>(claims["name"]) ?? string.Empty;
            // Emails arrive as an array claim and only the first entry is kept. Without the claim
            // the address stays unset.
            if (claims["emails"] is JArray emails)
            {
                context.EmailAddress = emails[0].ToString();
            }

            context.IsSignin = true;
            return context;
        }

        private static JObject ParseIdToken(string idToken)
        {
            // Get the piece with actual user info
            idToken = idToken.Split('.')[1];
            // An ID token has the form header.payload.signature, and index 1 is the payload
            // holding the claims.
            idToken = Base64UrlDecode(idToken);
            // A null parse result becomes an empty object.
            return JsonParser.FromObject<JObject>(idToken) ?? new JObject();
        }
    }
}
