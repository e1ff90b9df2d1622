/*
 * サインインとアカウント情報の管理（AzureAccountManager が実装する）
 */
using BrivaVo.ConnectHub.Core.Cloud;
using Microsoft.Identity.Client.Extensibility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Core.Interface.Cloud
{
    public interface IAccountManager
    {
        /// <summary>
        /// Sign-in state has a setter as well as a getter, so implementers must accept outside
        /// writes.
        /// </summary>
        bool IsSignIn { get; set; }

        /// <summary>
        /// Same JObject shape that UserInfo.CheckSubscription returns, which is empty on failure.
        /// </summary>
        JObject SubscriptionPlan { get; set; }

        Task<string> AccessToken();

        Task<CompanyContext> CompanyContext();

        Task<bool> SignIn(ICustomWebUi customWebUi);

        Task<bool> SignUp(ICustomWebUi customWebUi);

        Task<bool> SignOut();

        void SetSendGridAPIKey(string key);

        /// <summary>
        /// Callbacks take a bool; pass the same delegate to RemoveSignInChangedNotification to
        /// unregister it.
        /// </summary>
        void AddSignInChangedNotification(Action<bool> notifyAction);

        void RemoveSignInChangedNotification(Action<bool> notifyAction);
    }
}
