/*
 * プリンターモデル用の CloudUploader が使うアカウント管理
 */
using BrivaVo.ConnectHub.Core.Interface.Cloud;

namespace BrivaVo.ConnectHub.Core.Interface.Model
{
    public interface IModelCloudUploaderInitializer
    {
        /// <summary>
        /// Only the account manager is exposed, giving sign-in state and access tokens.
        /// </summary>
        IAccountManager GetAccountManagerInstance();
    }
}
