/*
 * STAND-IN for the device side of the Azure IoT SDK (Microsoft.Azure.Devices.Client and .Shared):
 * only the members the hub calls. A client must present the registered device's primary key; it
 * registers its direct-method handlers and reports its properties in IoTHubStandIn.
 */
using System.Text;
using BrivaVo.Stubs.AzureIoT;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Client
{
    public enum TransportType
    {
        /// <summary>
        /// Only Mqtt is defined in this stub; the SDK's TransportType also has Amqp, Http1 and
        /// other transports.
        /// </summary>
        Mqtt,
    }

    public interface IAuthenticationMethod
    {
    }

    public class DeviceAuthenticationWithRegistrySymmetricKey : IAuthenticationMethod
    {
        public DeviceAuthenticationWithRegistrySymmetricKey(string deviceId, string key)
        {
            DeviceId = deviceId;
            Key = key;
        }

        public string DeviceId { get; }

        public string Key { get; }
    }

    public delegate Task<MethodResponse> MethodCallback(MethodRequest methodRequest, object userContext);

    public class MethodRequest
    {
        public MethodRequest(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }

        public string DataAsJson => Encoding.UTF8.GetString(Data);
    }

    public class MethodResponse
    {
        public MethodResponse(byte[] result, int status)
        {
            Result = result;
            Status = status;
        }

        public byte[] Result { get; }

        public string ResultAsJson => Encoding.UTF8.GetString(Result);

        public int Status { get; }
    }

    public class DeviceClient : IAsyncDisposable
    {
        private readonly string _deviceId;
        private readonly string _key;
        private readonly List<string> _methodNames = new();

        private DeviceClient(string deviceId, string key)
        {
            _deviceId = deviceId;
            _key = key;
        }

        public static DeviceClient Create(string hostname, IAuthenticationMethod authenticationMethod, TransportType transportType)
        {
            // Only registry symmetric-key authentication is accepted here, while the SDK's Create
            // also takes other authentication methods, such as X.509 certificates.
            if (string.IsNullOrEmpty(hostname) || authenticationMethod is not DeviceAuthenticationWithRegistrySymmetricKey key)
            {
                throw new ArgumentException("A host name and a registry symmetric key are needed.");
            }
            IoTHubStandIn.EnsureStarted();
            return new DeviceClient(key.DeviceId, key.Key);
        }

        /// <summary>
        /// The registry entry of this device, when the key still matches it.
        /// </summary>
        private IoTHubStandIn.DeviceState Connect()
        {
            // The key is checked against the in-process registry on every call, not by the SDK
            // connecting to an IoT Hub, which reports a rejected key with its own
            // UnauthorizedException.
            if (!IoTHubStandIn.Devices.TryGetValue(_deviceId, out var state) || state.PrimaryKey != _key)
            {
                throw new UnauthorizedAccessException($"Device {_deviceId} is not registered with this key.");
            }
            return state;
        }

        public Task SetMethodHandlerAsync(string methodName, MethodCallback methodHandler, object? userContext)
        {
            var state = Connect();
            state.Methods[methodName] = (methodHandler, userContext);
            lock (_methodNames)
            {
                _methodNames.Add(methodName);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Merges the properties into the device's reported properties; a null value removes one.
        /// </summary>
        public Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties)
        {
            var state = Connect();
            lock (state.Reported)
            {
                state.Reported.Merge(JObject.Parse(reportedProperties.ToJson()), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
                foreach (var property in state.Reported.Properties().Where(x => x.Value.Type == JTokenType.Null).ToList())
                {
                    property.Remove();
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Disconnects: the device's direct methods can no longer be invoked.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            if (IoTHubStandIn.Devices.TryGetValue(_deviceId, out var state))
            {
                lock (_methodNames)
                {
                    foreach (var name in _methodNames)
                    {
                        state.Methods.TryRemove(name, out _);
                    }
                    _methodNames.Clear();
                }
            }
            return ValueTask.CompletedTask;
        }
    }
}

namespace Microsoft.Azure.Devices.Shared
{
    public class TwinCollection
    {
        private readonly JObject _properties = new JObject();

        /// <summary>
        /// The indexer is write-only in this stub; the SDK's TwinCollection indexer can also be
        /// read.
        /// </summary>
        public object? this[string propertyName]
        {
            set => _properties[propertyName] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }

        public string ToJson()
        {
            return _properties.ToString(Newtonsoft.Json.Formatting.None);
        }

        public override string ToString()
        {
            return ToJson();
        }
    }
}
