/*
 * Relays a machine's JSON-described request to the cloud service and posts machine notifications.
 * Both paths run only after a connectivity check and a check that the user and the company are
 * signed in. D2CInvoke builds an HTTP request from endpoint, method and param, keeps it on the
 * "D2C" client's base host, attaches the bearer token and wraps the status and body in a result
 * object; failures come back as result false with a reason rather than as exceptions.
 * NotificationInvoke splits the machine id into model and serial, picks the URL and body by
 * notify_type, and reports only whether sending completed. The injected factory and account
 * manager are the only shared state.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using Microsoft.AspNetCore.WebUtilities;

using BrivaVo.Common.Utility;

using BrivaVo.ConnectHub.Core.Utility;

namespace BrivaVo.ConnectHub.Core.Cloud;

public class CloudUploader
{
    readonly IHttpClientFactory _httpClientFactory;

    /// <summary>
    /// Supplies the sign-in flags, company context and access token that are read fresh on every
    /// call.
    /// </summary>
    readonly IAccountManager accountManager;

    public CloudUploader(
        IHttpClientFactory httpClientFactory,
        IAccountManager accountManager)
    {
        _httpClientFactory = httpClientFactory;
        this.accountManager = accountManager;
    }

    /// <summary>
    /// Obtains the account manager from the initializer once, at construction, instead of having it
    /// injected directly.
    /// </summary>
    public CloudUploader(
        IHttpClientFactory httpClientFactory,
        IModelCloudUploaderInitializer initializer)
    {
        _httpClientFactory = httpClientFactory;
        accountManager = initializer.GetAccountManagerInstance();
    }

    /// <summary>
    /// Expects endpoint (a string), method ("Get", "Post", "Put" or "Delete", matched
    /// case-sensitively) and param (a JSON object); a missing or mistyped key falls through to the
    /// ARGUMENT/INVALID_ARGUMENT result at the end.
    /// </summary>
    public async Task<JObject> D2CInvoke(JObject request)
    {
        // The network check runs before sign-in is examined, so an offline machine reports
        // COMPUTER/NO_CONNECTION even when it is also signed out.
        if (! await Network.IsConnectedNetwork(_httpClientFactory.CreateClient("CheckConnection")))
        {
            Log.logger.Error("No connection");
            return new JObject()
            {
                ["result"] = false, 
                ["reason"] = "COMPUTER", 
                ["detail"] = "NO_CONNECTION"
            };
        }

        var client = _httpClientFactory.CreateClient("D2C");

        // Short-circuit evaluation means the company context is awaited only when the user is
        // signed in.
        if (!accountManager.IsSignIn || !(await accountManager.CompanyContext()).IsSignin)
        {
            return new JObject()
            {
                ["result"] = false, 
                ["reason"] = "ACCOUNT", 
                ["detail"] = "SIGN_OUT"
            };
        }

        if (request.ContainsKey("endpoint") && JsonParser.ToObject<string>(request["endpoint"]) is string endpoint
            && request.ContainsKey("method") && JsonParser.ToObject<string>(request["method"]) is string method
            && request.ContainsKey("param") && request["param"] is JObject param)
        {
            HttpRequestMessage req;
            switch (method)
            {
                case "Get":
                    string requestString = endpoint;
                    // For GET, param becomes a string dictionary appended as a query string, e.g.
                    // endpoint "items" with param {"id":"5"} becomes "items?id=5"; an empty or
                    // unconvertible param leaves the endpoint unchanged.
                    var requestData = JsonParser.ToObject<IDictionary<string, string>>(param);
                    if(requestData != null && 0 < requestData.Count)
                    {
                        requestString = QueryHelpers.AddQueryString(endpoint, requestData);
                    }
                    req = new HttpRequestMessage(HttpMethod.Get, requestString);
                    break;

                case "Post":
                    req = new HttpRequestMessage(HttpMethod.Post, endpoint);
                    // POST, PUT and DELETE all send param serialized as the JSON body.
                    req.Content = new StringContent(param.ToString(), Encoding.UTF8, "application/json");
                    break;

                case "Put":
                    req = new HttpRequestMessage(HttpMethod.Put, endpoint);
                    req.Content = new StringContent(param.ToString(), Encoding.UTF8, "application/json");
                    break;

                case "Delete":
                    req = new HttpRequestMessage(HttpMethod.Delete, endpoint);
                    req.Content = new StringContent(param.ToString(), Encoding.UTF8, "application/json");
                    break;

                default:
                    return new JObject()
                    {
                        ["result"] = false,
                        ["reason"] = "ARGUMENT",
                        ["detail"] = "INVALID_ARGUMENT"
                    };
            }

            // Runs before the token is attached, so an endpoint naming another host never receives
            // the bearer token.
            if (!IsWithinBaseAddress(client, req.RequestUri))
            {
                Log.logger.Error("D2C failed. (Invalid endpoint)");
                return new JObject()
                {
                    ["result"] = false,
                    ["reason"] = "ARGUMENT",
                    ["detail"] = "INVALID_ARGUMENT"
                };
            }

            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await accountManager.AccessToken());

            try
            {
                // Non-success status codes do not throw; they return result true with the status
                // name, e.g. "NotFound".
                var response = await client.SendAsync(req);

                var result = new JObject()
                {
                    ["result"] = true,
                    ["statuscode"] = response.StatusCode.ToString()
                };

                // ContentLength is null when the length is unknown, and the body is still read;
                // only an explicit zero omits content.
                if (response.Content.Headers.ContentLength != 0)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    result.Add("content", content);
                }

                return result;
            }
            catch (ArgumentException)
            {
                // Each exception type maps to its own reason code, and none of these results
                // carries a detail field.
                Log.logger.Error("D2C failed. (ARGUMENT EXCEPTION.)");
                return new JObject()
                {
                    ["result"] = false,
                    ["reason"] = "ARGUMENT_EXCEPTION"
                };
            }
            catch (InvalidOperationException)
            {
                Log.logger.Error("D2C failed. (Invalid operation)");
                return new JObject()
                {
                    ["result"] = false,
                    ["reason"] = "INVALID_OPERATION"
                };
            }
            catch (HttpRequestException)
            {
                Log.logger.Error("D2C failed. (Hppt exception)");
                return new JObject()
                {
                    ["result"] = false,
                    ["reason"] = "HTTP_EXCEPTION"
                };
            }
            catch (TaskCanceledException)
            {
                // HttpClient also raises this exception when its timeout elapses, not only on
                // explicit cancellation.
                Log.logger.Error("D2C failed. (TaskCancelException)");
                return new JObject()
                {
                    ["result"] = false,
                    ["reason"] = "TASK_CANCELED"
                };
            }
        }

        Log.logger.Error("D2C failed. (Invalid argument)");
        return new JObject()
        {
            ["result"] = false,
            ["reason"] = "ARGUMENT",
            ["detail"] = "INVALID_ARGUMENT"
        };
    }

    private static bool IsWithinBaseAddress(HttpClient client, Uri requestUri)
    {
        if (client.BaseAddress == null || requestUri == null)
        {
            return true;
        }

        var target = requestUri.IsAbsoluteUri ? requestUri : new Uri(client.BaseAddress, requestUri);
        return Uri.Compare(target, client.BaseAddress, UriComponents.SchemeAndServer,
            UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
    }

    /// <summary>
    /// Returns true once the POST completes without an exception, whatever status the server
    /// answers; every failed check or exception gives false.
    /// </summary>
    public async Task<bool> NotificationInvoke(JObject request)
    {
        if (!await Network.IsConnectedNetwork(_httpClientFactory.CreateClient("CheckConnection")))
        {
            Log.logger.Error("No connection");
            return false;
        }

        var client = _httpClientFactory.CreateClient("Notification");

        // Requires user and company sign-in and a string machineid; otherwise nothing is sent.
        if (accountManager.IsSignIn && (await accountManager.CompanyContext()).IsSignin 
            && JsonParser.ToObject<string>(request["machineid"]) is string machineid)
        {
            // The model is two alphanumeric runs joined by one '-' or '_', followed by a separator
            // and a serial of three alphanumerics plus four digits. For example, "AB12-X9_ZZ91234"
            // gives model "AB12-X9" and serial "ZZ91234". There is no end anchor, so trailing
            // characters are ignored.
            var match = System.Text.RegularExpressions.Regex.Match(machineid, @"(?<model>^[a-zA-Z0-9]+[-_]{1}[a-zA-Z0-9]+)[-_]{1}(?<serial>[a-zA-Z0-9]{3}[0-9]{4})");
            if (!match.Success)
            {
                return false;
            }

            var modelName = match.Groups["model"].Value;
            var serialNumber = match.Groups["serial"].Value;
            var url = string.Empty;
            JObject body;

            switch (JsonParser.ToObject<int?>(request["notify_type"]))
            {
                case 1:
                    // Type 1 uses the request's type as the path segment when present and
                    // non-empty, otherwise "uistate", e.g. notify/uistate/AB12-X9/ZZ91234.
                    url = request.ContainsKey("type") && !string.IsNullOrEmpty(JsonParser.ToObject<string>(request["type"]))
                        ? $"notify/{request["type"]}/{modelName}/{serialNumber}"
                        : $"notify/uistate/{modelName}/{serialNumber}";
                    var uistate = JsonParser.ToObject<int?>(request["uistate"]);
                    var uidetail = JsonParser.ToObject<int?>(request["uidetail"]);
                    var uisequence = JsonParser.ToObject<long?>(request["uisequence"]);
                    body = new JObject()
                    {
                        ["uistate"] = uistate,
                        ["uidetail"] = uidetail,
                        ["uisequence"] = uisequence
                    };
                    break;

                case 2:
                    // Type 2 needs a type key, else returns false; its body forwards the id and
                    // args tokens unchanged.
                    url = request.ContainsKey("type") 
                        ? $"notify/{request["type"]}/{modelName}/{serialNumber}"
                        : string.Empty;
                    if(url == string.Empty)
                    {
                        return false;
                    }
                    body = new JObject()
                    {
                        ["id"] = request["id"],
                        ["args"] = request["args"]
                    };
                    break;

                default:
                    return false;
            }

            // The relative URL resolves against the "Notification" client's base address.
            var req = new HttpRequestMessage(HttpMethod.Post, url); 
            req.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await accountManager.AccessToken());

            try
            {
                // The response is discarded; only reaching this line matters for the result.
                await client.SendAsync(req);
                return true;
            }
            catch (ArgumentException)
            {
                Log.logger.Error("Notification failed. (ArgumentException)");
                return false;
            }
            catch (InvalidOperationException)
            {
                Log.logger.Error("Notification failed. (InvalidOperationException)");
                return false;
            }
            catch (HttpRequestException)
            {
                Log.logger.Error("Notification failed. (HttpRequestException)");
                return false;
            }
            catch (TaskCanceledException)
            {
                Log.logger.Error("Notification failed. (TaskCancelException)");
                return false;
            }
        }

        return false;
    }
}
