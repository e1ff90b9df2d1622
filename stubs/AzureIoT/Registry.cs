/*
 * STAND-IN for the device registry part of the Azure IoT SDK (Microsoft.Azure.Devices): only the
 * members the hub calls. Devices live in IoTHubStandIn's in-process registry.
 */
using System.Security.Cryptography;
using BrivaVo.Stubs.AzureIoT;
using Microsoft.Azure.Devices.Common.Exceptions;

namespace Microsoft.Azure.Devices
{
    public class SymmetricKey
    {
        public string PrimaryKey { get; set; } = string.Empty;
    }

    public class AuthenticationMechanism
    {
        public SymmetricKey SymmetricKey { get; set; } = new SymmetricKey();
    }

    public class Device
    {
        public Device(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public AuthenticationMechanism Authentication { get; set; } = new AuthenticationMechanism();
    }

    public class RegistryManager
    {
        private RegistryManager()
        {
        }

        /// <summary>
        /// Needs a HostName in the connection string, as the service does; starts the stand-in's endpoint.
        /// </summary>
        public static RegistryManager CreateFromConnectionString(string connectionString)
        {
            if (!connectionString.Split(';').Any(x => x.StartsWith("HostName=", StringComparison.OrdinalIgnoreCase) && x.Length > "HostName=".Length))
            {
                throw new ArgumentException("The connection string has no HostName.", nameof(connectionString));
            }
            IoTHubStandIn.EnsureStarted();
            return new RegistryManager();
        }

        /// <summary>
        /// Registers the device with a new primary key; an id already registered throws.
        /// </summary>
        public Task<Device> AddDeviceAsync(Device device)
        {
            if (string.IsNullOrEmpty(device.Id))
            {
                throw new ArgumentException("A device needs an id.", nameof(device));
            }
            var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            if (!IoTHubStandIn.Devices.TryAdd(device.Id, new IoTHubStandIn.DeviceState { PrimaryKey = key }))
            {
                throw new DeviceAlreadyExistsException(device.Id);
            }
            device.Authentication.SymmetricKey.PrimaryKey = key;
            return Task.FromResult(device);
        }

        /// <summary>
        /// The registered device, or null when there is none.
        /// </summary>
        public Task<Device?> GetDeviceAsync(string deviceId)
        {
            if (!IoTHubStandIn.Devices.TryGetValue(deviceId, out var state))
            {
                return Task.FromResult<Device?>(null);
            }
            var device = new Device(deviceId);
            device.Authentication.SymmetricKey.PrimaryKey = state.PrimaryKey;
            return Task.FromResult<Device?>(device);
        }

        public Task RemoveDeviceAsync(string deviceId)
        {
            IoTHubStandIn.Devices.TryRemove(deviceId, out _);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Azure.Devices.Common.Exceptions
{
    public class DeviceAlreadyExistsException : Exception
    {
        public DeviceAlreadyExistsException(string deviceId) : base($"Device {deviceId} already exists.")
        {
        }
    }
}
