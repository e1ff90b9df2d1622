/*
 * STAND-IN host: one ASP.NET Core app on 127.0.0.1 that replaces both the maker's cloud API (HTTP,
 * CloudApi) and the Azure AD B2C sign-in service (HTTPS with the localhost certificate,
 * SignInService). The cloud answers GET / to anyone and everything else only with a bearer token the
 * sign-in part issued (401 otherwise). StartAsync serves the process entry and in-process tests alike.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace BrivaVo.Stubs.CloudService
{
    public sealed class CloudServiceHost : IAsyncDisposable
    {
        public required WebApplication App { get; init; }
        public required CloudApi Cloud { get; init; }

        /// <summary>Base address of the cloud API (CONNECTHUB_CLOUD_URL), with its trailing slash.</summary>
        public required Uri CloudUrl { get; init; }

        /// <summary>host:port of the sign-in service (CONNECTHUB_B2C_HOST).</summary>
        public required string B2CHost { get; init; }

        public static async Task<CloudServiceHost> StartAsync(CloudServiceOptions options)
        {
            if (!File.Exists(options.CertificatePath))
            {
                throw new FileNotFoundException($"No certificate at {options.CertificatePath}: run stubs/CloudService/trust-cert.sh first.");
            }
            var certificate = X509CertificateLoader.LoadPkcs12FromFile(options.CertificatePath, null);
            var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k =>
            {
                k.Listen(IPAddress.Loopback, options.CloudPort);
                k.Listen(IPAddress.Loopback, options.B2CPort, l => l.UseHttps(certificate));
            });
            var app = builder.Build();
            var signIn = new SignInService(options);
            var cloud = new CloudApi(options);

            app.Use(async (context, next) =>
            {
                await next();
                if (options.LogRequests)
                {
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
                }
            });

            // Sign-in part, HTTPS only.
            var b2c = app.MapGroup("/tfp/{tenant}/{policy}/oauth2/v2.0").AddEndpointFilter(async (c, next) =>
                c.HttpContext.Request.IsHttps ? await next(c) : Results.NotFound());
            b2c.MapGet("authorize", (HttpRequest r, string policy) => signIn.Authorize(r, policy));
            b2c.MapPost("token", (HttpRequest r) => signIn.Token(r, r.Host.Value!));

            // Cloud part, plain HTTP only.
            app.MapGet("/", (HttpRequest r) => r.IsHttps ? Results.NotFound() : Results.Text("Cloud stand-in"));
            var api = app.MapGroup("/").AddEndpointFilter(async (c, next) =>
            {
                var request = c.HttpContext.Request;
                if (request.IsHttps)
                {
                    return Results.NotFound();
                }
                var header = request.Headers.Authorization.ToString();
                var company = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? signIn.CompanyOf(header[7..].Trim()) : null;
                if (company == null)
                {
                    return Results.Unauthorized();
                }
                c.HttpContext.Items["company"] = company;
                return await next(c);
            });
            cloud.Map(api);

            await app.StartAsync();
            var ports = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses
                .Select(a => (Https: a.StartsWith("https"), Port: new Uri(a).Port)).ToList();
            return new CloudServiceHost
            {
                App = app,
                Cloud = cloud,
                CloudUrl = new Uri($"http://127.0.0.1:{ports.First(p => !p.Https).Port}/"),
                B2CHost = $"localhost:{ports.First(p => p.Https).Port}"
            };
        }

        public async ValueTask DisposeAsync()
        {
            await App.DisposeAsync();
        }
    }
}
