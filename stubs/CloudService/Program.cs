/*
 * STAND-IN for the maker's cloud API and the Azure AD B2C sign-in service: the process entry. It runs
 * CloudServiceHost with the CONNECTHUB_STUB_* settings until Ctrl+C.
 */
using BrivaVo.Stubs.CloudService;

await using var host = await CloudServiceHost.StartAsync(CloudServiceOptions.FromEnvironment());
Console.WriteLine($"Cloud stand-in: CONNECTHUB_CLOUD_URL={host.CloudUrl}");
Console.WriteLine($"Sign-in stand-in: CONNECTHUB_B2C_HOST={host.B2CHost}");
await host.App.WaitForShutdownAsync();
