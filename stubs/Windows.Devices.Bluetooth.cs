// Stand-in for the Windows Runtime API Windows.Devices.Bluetooth, for machines without Windows or
// Bluetooth: only the members that src/Program.cs calls. The devices are the simulated ones in range.
using BleStubs;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;

namespace Windows.Devices.Bluetooth;

public enum BluetoothCacheMode
{
    Cached,
    Uncached
}

public enum BluetoothAddressType
{
    Public,
    Random,
    Unspecified
}

/// <summary>
/// The one adapter of this machine: LE with the central role, its radio switched on.
/// </summary>
public sealed class BluetoothAdapter
{
    private BluetoothAdapter()
    {
    }

    public bool IsLowEnergySupported => true;

    public bool IsCentralRoleSupported => true;

    public bool IsPeripheralRoleSupported => false;

    public static Task<BluetoothAdapter?> GetDefaultAsync() => Task.FromResult<BluetoothAdapter?>(new BluetoothAdapter());

    public Task<Radio> GetRadioAsync() => Task.FromResult(new Radio(RadioState.On));
}

/// <summary>
/// A connection to a simulated device; Dispose ends it, and with it the device's notifications.
/// </summary>
public sealed class BluetoothLEDevice : IDisposable
{
    private readonly SimulatedDevice device;

    private BluetoothLEDevice(SimulatedDevice device)
    {
        this.device = device;
        device.Connect();
    }

    public string Name => device.Name;

    public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress) =>
        FromBluetoothAddressAsync(bluetoothAddress, BluetoothAddressType.Unspecified);

    /// <summary>
    /// Null when no device in range has that address.
    /// </summary>
    public static Task<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress, BluetoothAddressType addressType)
    {
        SimulatedDevice? device = SimulatedDevice.InRange.FirstOrDefault(d => d.Address == bluetoothAddress);
        return Task.FromResult(device is null ? null : new BluetoothLEDevice(device));
    }

    public Task<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode) =>
        Task.FromResult(new GattDeviceServicesResult([device.Service]));

    public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid, BluetoothCacheMode cacheMode) =>
        Task.FromResult(new GattDeviceServicesResult(device.Service.Uuid == serviceUuid ? [device.Service] : []));

    public void Dispose() => device.Disconnect();
}
