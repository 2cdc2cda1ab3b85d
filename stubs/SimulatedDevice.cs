// Simulated devices for the stand-in Bluetooth API: the base of the peripherals in range, and which of
// them are in range.
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BleStubs;

/// <summary>
/// A simulated BLE peripheral: what it advertises, its one GATT service, and a clock that drives its
/// notifications while a central is connected. Its rider pedals along at a cadence that drifts between
/// 86 and 93 rpm.
/// </summary>
internal abstract class SimulatedDevice
{
    /// <summary>
    /// The devices that BLE_STUB_DEVICES names (a comma list of ftms, hr, tacx), in that order; unset
    /// means all three, the trainer first.
    /// </summary>
    internal static readonly IReadOnlyList<SimulatedDevice> InRange =
        (Environment.GetEnvironmentVariable("BLE_STUB_DEVICES") ?? "ftms,hr,tacx")
        .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
        .Select(name => name.ToLowerInvariant() switch
        {
            "ftms" => new SimulatedTrainer(),
            "hr" => new SimulatedHeartRateStrap(),
            "tacx" => (SimulatedDevice?)new SimulatedTacxTrainer(),
            _ => null
        })
        .OfType<SimulatedDevice>()
        .ToList();

    private readonly ushort? companyId;
    /// <summary>
    /// Keeps the parts of a split value together, so no other value of this device comes between them.
    /// </summary>
    private readonly object sendLock = new();
    private Timer? clock;
    /// <summary>
    /// Counts the clock's ticks since the central connected; only the clock's thread touches it.
    /// </summary>
    private int ticks;

    protected SimulatedDevice(string name, ulong address, ushort? companyId)
    {
        Name = name;
        Address = address;
        this.companyId = companyId;
    }

    internal string Name { get; }

    internal ulong Address { get; }

    internal abstract GattDeviceService Service { get; }

    /// <summary>
    /// How often Tick runs while a central is connected.
    /// </summary>
    protected abstract TimeSpan Interval { get; }

    protected double SecondsConnected => ticks * Interval.TotalSeconds;

    protected int CadenceRpm => 86 + (int)SecondsConnected % 8;

    /// <summary>
    /// The gear makes a third of the cadence the speed in km/h.
    /// </summary>
    protected double SpeedKmh => CadenceRpm / 3.0;

    /// <summary>
    /// Places the 16-bit number into the Bluetooth base UUID.
    /// </summary>
    protected static Guid AssignedUuid(ushort assignedNumber) => new($"0000{assignedNumber:x4}-0000-1000-8000-00805f9b34fb");

    /// <summary>
    /// Sends the device's periodic notifications; a characteristic that nobody subscribed drops them.
    /// </summary>
    protected abstract void Tick();

    internal BluetoothLEAdvertisementReceivedEventArgs Advertise() => new(Address, BluetoothAddressType.Random,
        new BluetoothLEAdvertisement(Name, [Service.Uuid], companyId is { } id ? [new BluetoothLEManufacturerData(id)] : []),
        (short)(-50 - Random.Shared.Next(15)), BluetoothLEAdvertisementType.ConnectableUndirected);

    internal void Connect()
    {
        ticks = 0;
        clock = new Timer(_ =>
        {
            ticks++;
            Tick();
        }, null, Interval, Interval);
    }

    internal void Disconnect()
    {
        clock?.Dispose();
        foreach (GattCharacteristic characteristic in Service.Characteristics)
        {
            characteristic.Unsubscribe();
        }
    }

    protected void Send(GattCharacteristic characteristic, params byte[][] parts)
    {
        lock (sendLock)
        {
            foreach (byte[] part in parts)
            {
                characteristic.Notify(part);
            }
        }
    }

    /// <summary>
    /// Answers a write a moment later, on another thread, as a real device's answer arrives.
    /// </summary>
    protected void Answer(GattCharacteristic characteristic, byte[] value) => _ = Task.Run(async () =>
    {
        await Task.Delay(20);
        Send(characteristic, value);
    });
}
