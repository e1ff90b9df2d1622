/*
 * Shared test fixture: starts the cloud and sign-in stand-in (stubs/CloudService) in this process once,
 * points CONNECTHUB_B2C_HOST and CONNECTHUB_CLOUD_URL at it, and gives tests the named HTTP clients,
 * a DLL folder the stand-in serves, signed-in companies and a web UI that answers the authorize step.
 * B2CConstants reads CONNECTHUB_B2C_HOST once per process, so the module initializer below sets it
 * (to a free loopback port the stand-in takes later) before any test runs.
 */
using System.Net;
using System.Net.Sockets;
using BrivaVo.ConnectHub.Core.Cloud;
using BrivaVo.ConnectHub.Core.Cloud.AzureFunctions;
using BrivaVo.ConnectHub.Core.Interface.Cloud;
using BrivaVo.Stubs.CloudService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client.Extensibility;
using Newtonsoft.Json.Linq;

namespace BrivaVo.ConnectHub.Tests.Cloud
{
    public sealed class CloudStandIn
    {
        private static readonly Lazy<Task<CloudStandIn>> _instance = new(StartAsync);
        private static int _b2cPort;

#pragma warning disable CA2255
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void ReserveB2CHost()
        {
            _b2cPort = ClosedUrl().Port;
            Environment.SetEnvironmentVariable("CONNECTHUB_B2C_HOST", $"localhost:{_b2cPort}");
        }
#pragma warning restore CA2255

        public static Task<CloudStandIn> GetAsync() => _instance.Value;

        public required CloudServiceHost Host { get; init; }
        public required CloudServiceOptions Options { get; init; }
        public Uri CloudUrl => Host.CloudUrl;

        /// <summary>The folder whose DLLs the stand-in serves (Options.FirmwareFolder: its firmware); tests may put files in it.</summary>
        public required string DllFolder { get; init; }

        /// <summary>"D2C", "Notification" and "CheckConnection" on the cloud URL.</summary>
        public required IHttpClientFactory HttpClientFactory { get; init; }

        private static async Task<CloudStandIn> StartAsync()
        {
            var dlls = Directory.CreateTempSubdirectory("connecthub-cloud-dlls").FullName;
            var firmware = Directory.CreateTempSubdirectory("connecthub-cloud-firmware").FullName;
            // Under the 5 minutes at which MSAL renews, so every silent call goes through the refresh_token grant.
            var options = new CloudServiceOptions { CloudPort = 0, B2CPort = _b2cPort, DllFolder = dlls, FirmwareFolder = firmware, TokenLifetimeSeconds = 240, LogRequests = false };
            var host = await CloudServiceHost.StartAsync(options);
            Environment.SetEnvironmentVariable("CONNECTHUB_CLOUD_URL", host.CloudUrl.ToString());
            return new CloudStandIn { Host = host, Options = options, DllFolder = dlls, HttpClientFactory = CreateHttpClientFactory(host.CloudUrl) };
        }

        public static IHttpClientFactory CreateHttpClientFactory(Uri baseAddress)
        {
            var services = new ServiceCollection();
            foreach (var name in new[] { "D2C", "Notification", "CheckConnection" })
            {
                services.AddHttpClient(name, c => c.BaseAddress = baseAddress);
            }
            return services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        }

        /// <summary>A loopback address on which nothing listens.</summary>
        public static Uri ClosedUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new Uri($"http://localhost:{port}/");
        }

        /// <summary>
        /// A user with a new address signs up (on a manager of its own, whose sign-up account would
        /// otherwise outlive SignOut); the web UI returned signs that user in.
        /// </summary>
        public static async Task<TestWebUi> NewUserAsync(string name = "Company")
        {
            var ui = new TestWebUi($"{Guid.NewGuid():N}@company.test", name);
            if (!await new AzureAccountManager().SignUp(ui))
            {
                throw new InvalidOperationException("The sign-in stand-in did not sign the new user up.");
            }
            return ui;
        }

        /// <summary>A new company: a manager signed in as a new user.</summary>
        public static async Task<AzureAccountManager> NewCompanyAsync()
        {
            var manager = new AzureAccountManager();
            if (!await manager.SignIn(await NewUserAsync()))
            {
                throw new InvalidOperationException("The sign-in stand-in did not sign the new user in.");
            }
            return manager;
        }

        public CloudUploader Uploader(IAccountManager manager) => new CloudUploader(HttpClientFactory, manager);

        public void SetHubVersion(string version, string url = "") => Host.Cloud.SetHubVersion(version, url);

        /// <summary>What the stand-in stored for the manager's company (GET stub/state).</summary>
        public async Task<JObject> StateAsync(IAccountManager manager)
        {
            using var client = new HttpClient { BaseAddress = CloudUrl };
            client.DefaultRequestHeaders.Authorization = new("Bearer", await manager.AccessToken());
            return JObject.Parse(await client.GetStringAsync("stub/state"));
        }
    }

    /// <summary>
    /// The person at the authorize step: fills in the e-mail address and name (or answers "forgot
    /// password") and hands MSAL the address the sign-in stand-in redirects to.
    /// </summary>
    public sealed class TestWebUi(string email, string? name = null, bool forgotPassword = false) : ICustomWebUi
    {
        public string Email { get; } = email;

        /// <summary>The authorize addresses MSAL opened, in order.</summary>
        public List<Uri> Visited { get; } = new();

        public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
        {
            Visited.Add(authorizationUri);
            var answer = $"{authorizationUri}&email={Uri.EscapeDataString(Email)}"
                + (name != null ? $"&name={Uri.EscapeDataString(name)}" : string.Empty)
                + (forgotPassword ? "&forgot=1" : string.Empty);
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            using var response = await client.GetAsync(answer, cancellationToken);
            return response.Headers.Location ?? throw new InvalidOperationException($"No redirect: {response.StatusCode}");
        }
    }
}
