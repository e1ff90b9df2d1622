/*
 * Drives AzureAccountManager against the cloud from CloudStandIn.GetAsync, with TestWebUi
 * answering the sign-in pages. Each test uses a fresh e-mail address and new manager instances, so
 * managers share only what the cloud keeps. The tests cover sign-up, sign-in, the company context,
 * the access token, sign-out and the password reset path.
 */
using BrivaVo.ConnectHub.Core.Cloud.AzureFunctions;

namespace BrivaVo.ConnectHub.Tests.Cloud
{
    public class SignInTests
    {
        [Fact]
        public async Task SignIn_gives_the_company_context_and_token_until_SignOut()
        {
            var cloud = await CloudStandIn.GetAsync();
            // A new random address per run means the user never exists yet, so SignUp here cannot
            // hit the refusal for an existing account.
            var email = $"{Guid.NewGuid():N}@company.test";
            var signUp = new AzureAccountManager();
            Assert.True(await signUp.SignUp(new TestWebUi(email, "Alice Example")));
            // Signing up leaves this manager signed out, so sign-in is checked on a second
            // manager.
            Assert.False(signUp.IsSignIn);

            var manager = new AzureAccountManager();
            var changes = new List<bool>();
            // The notification list must end up exactly true then false. The earlier silent
            // CompanyContext call must add no entry of its own.
            manager.AddSignInChangedNotification(changes.Add);
            // A silent sign-in with no account first does not keep the token from the sign-in after it.
            Assert.False((await manager.CompanyContext()).IsSignin);
            Assert.True(await manager.SignIn(new TestWebUi(email)));
            Assert.NotEmpty(await manager.AccessToken());
            var context = await manager.CompanyContext();
            // The company name is the second TestWebUi argument given at sign-up. It comes back on
            // a separate manager, so it is read from the cloud account and not from the local
            // object.
            Assert.Equal((true, email, "Alice Example"), (context.IsSignin, context.EmailAddress, context.CompanyName));
            // The cloud takes the access token and maps it to the user's oid.
            Assert.Equal(context.CompanyIdentifier, (string?)(await cloud.StateAsync(manager))["company"]);

            Assert.True(await manager.SignOut());
            // After sign-out the token is an empty string, not null.
            Assert.Equal(string.Empty, await manager.AccessToken());
            Assert.False((await manager.CompanyContext()).IsSignin);
            Assert.Equal(new[] { true, false }, changes);
        }

        [Fact]
        public async Task SignIn_refuses_an_unknown_user_and_SignUp_an_existing_one()
        {
            await CloudStandIn.GetAsync();
            var ui = new TestWebUi($"{Guid.NewGuid():N}@company.test", "Bob");

            // The same UI and address serve all three calls. Sign-in fails before the account
            // exists, the first sign-up creates it, and the second sign-up is refused.
            Assert.False(await new AzureAccountManager().SignIn(ui));
            Assert.True(await new AzureAccountManager().SignUp(ui));
            Assert.False(await new AzureAccountManager().SignUp(ui));
        }

        [Fact]
        public async Task SignIn_takes_the_password_reset_path_on_AADB2C90118()
        {
            await CloudStandIn.GetAsync();
            var user = await CloudStandIn.NewUserAsync();
            var ui = new TestWebUi(user.Email, forgotPassword: true);

            Assert.True(await new AzureAccountManager().SignIn(ui));
            // With forgotPassword set, the flow visits two pages, and the second page's path must
            // contain "reset" in any letter case.
            Assert.Equal(2, ui.Visited.Count);
            Assert.Contains("reset", ui.Visited[1].AbsolutePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
