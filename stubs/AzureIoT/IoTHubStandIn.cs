/*
 * STAND-IN: plays the Azure IoT Hub for the hub program, in process. It is not the Azure IoT SDK and
 * reaches no cloud. It keeps the device registry (id and primary key), each device's reported
 * properties and the direct-method handlers its connected DeviceClient registered. A loopback HTTP
 * endpoint on CONNECTHUB_IOTHUB_PORT (or a free port it chooses and prints) lets a person or a test
 * act as the cloud:
 *   GET  /devices                          the registered device ids
 *   GET  /devices/{id}/twin                {"reported": {...}}
 *   POST /devices/{id}/methods/{name}      body = JSON payload; answers {"status": n, "payload": ...}
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Azure.Devices.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrivaVo.Stubs.AzureIoT
{
    public static class IoTHubStandIn
    {
        internal class DeviceState
        {
            public required string PrimaryKey { get; init; }
            public JObject Reported { get; } = new JObject();
            public ConcurrentDictionary<string, (MethodCallback Callback, object? Context)> Methods { get; } = new();
        }

        /// <summary>
        /// The registry is held only in process memory, so it starts empty at each run, unlike IoT
        /// Hub, whose device identities persist.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, DeviceState> Devices = new();

        private static HttpListener? _listener;
        private static readonly object _lock = new();

        /// <summary>
        /// Port of the loopback endpoint, 0 until it has started.
        /// </summary>
        public static int Port { get; private set; }

        /// <summary>
        /// Starts the loopback endpoint once per process.
        /// </summary>
        internal static void EnsureStarted()
        {
            lock (_lock)
            {
                if (_listener != null)
                {
                    return;
                }
                var port = int.TryParse(Environment.GetEnvironmentVariable("CONNECTHUB_IOTHUB_PORT"), out var p) ? p : FreePort();
                var listener = new HttpListener();
                listener.Prefixes.Add($"http://localhost:{port}/");
                try
                {
                    listener.Start();
                }
                catch (HttpListenerException e)
                {
                    Console.WriteLine($"IoT Hub stand-in: cannot listen on port {port} ({e.Message}).");
                    return;
                }
                _listener = listener;
                Port = port;
                Console.WriteLine($"IoT Hub stand-in: direct methods and twins at http://localhost:{port}/devices");
                Task.Run(() => Serve(listener));
            }
        }

        private static int FreePort()
        {
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        private static async Task Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    int status;
                    JToken body;
                    try
                    {
                        (status, body) = await Handle(context.Request);
                    }
                    catch (Exception e)
                    {
                        (status, body) = (500, new JObject { ["error"] = e.Message });
                    }
                    var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.Indented));
                    context.Response.StatusCode = status;
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                });
            }
        }

        private static async Task<(int, JToken)> Handle(HttpListenerRequest request)
        {
            var path = request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (path.Length == 1 && path[0] == "devices" && request.HttpMethod == "GET")
            {
                return (200, new JArray(Devices.Keys.OrderBy(x => x)));
            }
            if (path.Length < 3 || path[0] != "devices" || !Devices.TryGetValue(path[1], out var device))
            {
                return (404, new JObject { ["error"] = "No such device or path." });
            }
            if (path.Length == 3 && path[2] == "twin" && request.HttpMethod == "GET")
            {
                lock (device.Reported)
                {
                    return (200, new JObject { ["reported"] = device.Reported.DeepClone() });
                }
            }
            if (path.Length == 4 && path[2] == "methods" && request.HttpMethod == "POST")
            {
                if (!device.Methods.TryGetValue(path[3], out var handler))
                {
                    return (404, new JObject { ["status"] = 404, ["error"] = $"Method {path[3]} is not registered by the device." });
                }
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                var payload = await reader.ReadToEndAsync();
                // The handler is awaited without a time limit, whereas IoT Hub ends a
                // direct-method call after its response timeout and answers with an error.
                var response = await handler.Callback(new MethodRequest(Encoding.UTF8.GetBytes(payload)), handler.Context!);
                JToken answer;
                try
                {
                    answer = JToken.Parse(response.ResultAsJson);
                }
                catch (JsonException)
                {
                    answer = response.ResultAsJson;
                }
                return (200, new JObject { ["status"] = response.Status, ["payload"] = answer });
            }
            return (404, new JObject { ["error"] = "No such path." });
        }
    }
}
