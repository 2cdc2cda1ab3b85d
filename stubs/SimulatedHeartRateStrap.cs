// Simulated device for the stand-in Bluetooth API: a heart-rate strap (Heart Rate service 0x180D).
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BleStubs;

/// <summary>
/// Sends a Heart Rate Measurement once a second, with a rate that changes each time.
/// </summary>
internal sealed class SimulatedHeartRateStrap : SimulatedDevice
{
    /// <summary>
    /// Bit 0 clear: the rate is one byte. Bits 1 and 2: sensor contact detected and supported.
    /// </summary>
    private const byte Flags = 0x06;
    private readonly GattCharacteristic measurement = new(AssignedUuid(0x2A37), GattCharacteristicProperties.Notify);
    private int measurements;

    public SimulatedHeartRateStrap()
        : base("Sim HR Strap", 0xC8FD19E2A407, null)
    {
        Service = new GattDeviceService(AssignedUuid(0x180D), measurement);
    }

    internal override GattDeviceService Service { get; }

    protected override TimeSpan Interval => TimeSpan.FromSeconds(1);

    protected override void Tick() => Send(measurement, [Flags, (byte)(118 + measurements++ % 12)]);
}
