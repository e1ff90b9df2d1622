/*
 * Wraps the B2C authentication service behind IAccountManager and turns each silent lookup,
 * sign-in, sign-up, sign-out or reset into a sign-in flag. It also keeps a subscription plan
 * object, and callers can watch both through registered callbacks. Every operation that gets a
 * context back writes its IsSignin into IsSignIn, whose setter raises the sign-in callback only on
 * a real change. The subscription plan is set from outside and raises its own callback. A separate
 * key string is only stored and handed back.
 */
using BrivaVo.ConnectHub.Core.Utility;
using BrivaVo.ConnectHub.Core.Interface.Cloud;
using BrivaVo.ConnectHub.Core.Interface.Model;
using Microsoft.Identity.Client.Extensibility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Core.Cloud.AzureFunctions
{
    public class AzureAccountManager : IAccountManager
    {
        /// <summary>
        /// Created once in the constructor. It holds which policy and cache are current, so every
        /// call here shares that state.
        /// </summary>
        private readonly B2CAuthenticationService service;

        /// <summary>
        /// Multicast delegate. The Add methods keep each handler registered at most once.
        /// </summary>
        private System.Action<bool>? NotifySignInChanged;

        private System.Action<JObject>? NotifySubscriptionPlanChanged;

        private bool _isSignIn;
        public bool IsSignIn
        {
            get
            {
                return _isSignIn;
            }

            set
            {
                // Callbacks fire only on a transition, so repeated sign-ins that each return true
                // raise a single notification.
                if (value != _isSignIn)
                {
                    _isSignIn = value;
                    NotifySignInChanged?.Invoke(_isSignIn);
                }

                // This runs on every assignment of false, not only on the transition into it.
                if (!_isSignIn)
                {
                    SubscriptionPlan = new JObject();
                }
            }
        }

        public JObject SubscriptionPlan
        {
            get
            {
                return _subscriptionPlan;
            }

            set
            {
                // An incoming object without a "plan" key is dropped entirely, and the callback
                // fires only when the stored value is replaced.
                if (value.ContainsKey("plan"))
                {
                    if (_subscriptionPlan.ContainsKey("plan"))
                    {
                        if (value["plan"] != _subscriptionPlan["plan"])
                        {
                            _subscriptionPlan = value;
                            NotifySubscriptionPlanChanged?.Invoke(_subscriptionPlan);
                        }
                    }
                    else
                    {
                        _subscriptionPlan = value;
                        NotifySubscriptionPlanChanged?.Invoke(_subscriptionPlan);
                    }
                }
            }
        }

        private JObject _subscriptionPlan = new JObject();
        private string sendGridAPIKey = string.Empty;


        public AzureAccountManager()
        {
            service = new B2CAuthenticationService();
        }

        /// <summary>
        /// get Azure account Access Token
        /// </summary>
        public async Task<string> AccessToken()
        {
            return await service.AccessToken();
        }

        /// <summary>
        /// get CompanyContext
        /// </summary>
        public async Task<CompanyContext> CompanyContext()
        {
            // Silent only, so no UI is shown. A missing or expired session comes back as signed
            // out, which also clears the flag here.
            var context = await service.SilentSignInAsync();
            IsSignIn = context.IsSignin;
            return context;
        }

        /// <summary>
        /// Signin Azure
        /// </summary>
        public async Task<bool> SignIn()
        {
            try
            {
                var context = await service.SignInAsync();
                IsSignIn = context.IsSignin;
                return IsSignIn;
            }
            catch (Microsoft.Identity.Client.MsalServiceException e)
            {
                // A service error whose message contains this code sends the user into the
                // password-reset flow, and that flow's sign-in result becomes this method's
                // result.
                if (e.Message.Contains("AADB2C90118"))
                {
                    return await ResetPassword();
                }

                return false;
            }
            catch (Microsoft.Identity.Client.MsalClientException)
            {
                return false;
            }
            catch (Exception e)
            {
                // Any other failure is written to the console and reported as not signed in.
                Console.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Signin Azure
        /// </summary>
        public async Task<bool> SignIn(ICustomWebUi customWebUi)
        {
            // Unlike the parameterless overload, this one does not catch exceptions from the
            // service, so they reach the caller.
            CompanyContext context = await service.SignInAsync(customWebUi);
            IsSignIn = context.IsSignin;
            Log.logger.Info($"Result of signin process : {IsSignIn}");
            return IsSignIn;
        }

        /// <summary>
        /// Signup Azure
        /// </summary>
        public async Task<bool> SignUp(ICustomWebUi customWebUi)
        {
            // Sign-up leaves IsSignIn untouched; the caller only gets the context's flag back.
            CompanyContext context = await service.SignUpAsync(customWebUi);
            return context.IsSignin;
        }

        /// <summary>
        /// Signout Azure
        /// </summary>
        public async Task<bool> SignOut()
        {
            CompanyContext context = await service.SignOutAsync();
            IsSignIn = context.IsSignin;

            // Returns true when the manager ends up signed out, so success here means the flag is
            // false.
            return !IsSignIn;
        }

        /// <summary>
        /// Reset password
        /// </summary>
        public async Task<bool> ResetPassword()
        {
            try
            {
                // Identity-library errors from the reset dialog come back as false; any other
                // exception propagates.
                CompanyContext context = await service.ResetPasswordAsync();
                IsSignIn = context.IsSignin;
                return IsSignIn;
            }
            catch (Microsoft.Identity.Client.MsalServiceException)
            {
                return false;
            }
            catch (Microsoft.Identity.Client.MsalClientException)
            {
                return false;
            }
        }

        public void SetSendGridAPIKey(string key)
        {
            sendGridAPIKey = key;
        }

        public string GetSendGridAPIKey()
        {
            return sendGridAPIKey;
        }

        public void AddSignInChangedNotification(System.Action<bool> notifyAction)
        {
            // Removing first makes the add idempotent. Registering the same delegate twice still
            // gives one call per change, and removing a delegate that was never added does
            // nothing.
            NotifySignInChanged -= notifyAction;
            NotifySignInChanged += notifyAction;
        }

        public void RemoveSignInChangedNotification(System.Action<bool> notifyAction)
        {
            NotifySignInChanged -= notifyAction;
        }

        public void AddSubscriptionPlanChangedNotification(System.Action<JObject> notifyAction)
        {
            // Same remove-then-add pattern as the sign-in callback, so duplicate handlers cannot
            // pile up.
            NotifySubscriptionPlanChanged -= notifyAction;
            NotifySubscriptionPlanChanged += notifyAction;
        }

        public void RemoveSubscriptionPlanChangedNotification(System.Action<JObject> notifyAction)
        {
            NotifySubscriptionPlanChanged -= notifyAction;
        }
    }
}
