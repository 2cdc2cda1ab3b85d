// Stand-in for the Windows Runtime API Windows.Devices.Bluetooth.Advertisement, for machines without
// Windows or Bluetooth: only the members that src/Program.cs calls. The advertisements are those of
// the simulated devices in range.
using BleStubs;

namespace Windows.Devices.Bluetooth.Advertisement;

public enum BluetoothLEScanningMode
{
    Passive,
    Active
}

public enum BluetoothLEAdvertisementType
{
    ConnectableUndirected,
    ConnectableDirected,
    ScannableUndirected,
    NonConnectableUndirected,
    ScanResponse
}

public sealed class BluetoothLEManufacturerData
{
    internal BluetoothLEManufacturerData(ushort companyId)
    {
        CompanyId = companyId;
    }

    public ushort CompanyId { get; }
}

public sealed class BluetoothLEAdvertisement
{
    internal BluetoothLEAdvertisement(string localName, IList<Guid> serviceUuids, IList<BluetoothLEManufacturerData> manufacturerData)
    {
        LocalName = localName;
        ServiceUuids = serviceUuids;
        ManufacturerData = manufacturerData;
    }

    public string LocalName { get; }

    public IList<Guid> ServiceUuids { get; }

    public IList<BluetoothLEManufacturerData> ManufacturerData { get; }
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    internal BluetoothLEAdvertisementReceivedEventArgs(ulong bluetoothAddress, BluetoothAddressType bluetoothAddressType,
        BluetoothLEAdvertisement advertisement, short rawSignalStrengthInDBm, BluetoothLEAdvertisementType advertisementType)
    {
        BluetoothAddress = bluetoothAddress;
        BluetoothAddressType = bluetoothAddressType;
        Advertisement = advertisement;
        RawSignalStrengthInDBm = rawSignalStrengthInDBm;
        AdvertisementType = advertisementType;
    }

    public ulong BluetoothAddress { get; }

    public BluetoothAddressType BluetoothAddressType { get; }

    public BluetoothLEAdvertisement Advertisement { get; }

    public short RawSignalStrengthInDBm { get; }

    public BluetoothLEAdvertisementType AdvertisementType { get; }
}

/// <summary>
/// From Start until Stop, reports each device in range four times a second, as a device that
/// advertises is heard again and again.
/// </summary>
public sealed class BluetoothLEAdvertisementWatcher
{
    private static readonly TimeSpan AdvertisingInterval = TimeSpan.FromMilliseconds(250);
    private volatile Timer? timer;

    public BluetoothLEScanningMode ScanningMode { get; set; }

    public event Action<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

    public void Start() => timer ??= new Timer(_ => ReportDevicesInRange(), null, TimeSpan.Zero, AdvertisingInterval);

    public void Stop()
    {
        timer?.Dispose();
        timer = null;
    }

    private void ReportDevicesInRange()
    {
        // A handler may stop the watcher; after that, nothing more is reported.
        foreach (SimulatedDevice device in SimulatedDevice.InRange.TakeWhile(_ => timer is not null))
        {
            Received?.Invoke(this, device.Advertise());
        }
    }
}
