// Simulated device for the stand-in Bluetooth API: a Tacx trainer that speaks FE-C over BLE (ANT
// frames on the service 6e40fec1), as an FE-C trainer does.
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BleStubs;

/// <summary>
/// Broadcasts General FE Data (0x10) and Specific Trainer Data (0x19) in turn on FEC2, takes
/// acknowledged control pages on FEC3 and answers a request for Command Status (0x47).
/// </summary>
internal sealed class SimulatedTacxTrainer : SimulatedDevice
{
    private const byte AntSync = 0xA4;
    private const byte AntBroadcastData = 0x4E;
    private const byte AntAcknowledgedData = 0x4F;
    private const byte AntChannel = 5;
    private const byte TrainerEquipmentType = 25;
    /// <summary>
    /// FE state In Use (3), in bits 4 to 6.
    /// </summary>
    private const byte FeStateInUse = 3 << 4;
    private const byte Uninitialized = 0xFF;
    private const byte Pass = 0;

    private readonly GattCharacteristic fec2 = new(new Guid("6e40fec2-b5a3-f393-e0a9-e50e24dcca9e"), GattCharacteristicProperties.Notify);
    /// <summary>
    /// Guards the state below, which FEC3 writes change while the clock reads it.
    /// </summary>
    private readonly object stateLock = new();
    private int powerWatts;
    private byte lastCommand = Uninitialized;
    private byte sequence = Uninitialized;
    private byte commandStatus = Uninitialized;
    private byte[] commandData = [0xFF, 0xFF, 0xFF, 0xFF];
    /// <summary>
    /// Only the clock's thread touches this and the counters below it.
    /// </summary>
    private int framesSent;
    private byte events;
    private ushort accumulatedPower;
    private double distanceMetres;

    public SimulatedTacxTrainer()
        : base("Tacx Sim Trainer", 0xE8A1B2C3D4E5, 0xFFFF)
    {
        Service = new GattDeviceService(new Guid("6e40fec1-b5a3-f393-e0a9-e50e24dcca9e"),
            fec2,
            new GattCharacteristic(new Guid("6e40fec3-b5a3-f393-e0a9-e50e24dcca9e"), GattCharacteristicProperties.Write, write: OnFec3));
    }

    internal override GattDeviceService Service { get; }

    protected override TimeSpan Interval => TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Sync, length 9 (channel and 8 data bytes), message id, channel, the page, XOR of all before.
    /// </summary>
    private static byte[] Frame(byte messageId, byte[] page)
    {
        byte[] frame = [AntSync, 9, messageId, AntChannel, .. page, 0];
        frame[^1] = Checksum(frame.AsSpan(0, 12));
        return frame;
    }

    private static byte Checksum(ReadOnlySpan<byte> bytes)
    {
        byte result = 0;
        foreach (byte b in bytes)
        {
            result ^= b;
        }
        return result;
    }

    /// <summary>
    /// A frame with a wrong checksum, or one that is no acknowledged data frame, is ignored.
    /// </summary>
    private void OnFec3(byte[] frame)
    {
        if (frame.Length != 13 || frame[0] != AntSync || frame[1] != 9 || frame[2] != AntAcknowledgedData
            || Checksum(frame.AsSpan(0, 12)) != frame[12])
        {
            return;
        }

        byte[] page = frame[4..12];
        lock (stateLock)
        {
            switch (page[0])
            {
                case 0x31:
                    // Target power in 0.25 W.
                    powerWatts = (page[6] | (page[7] << 8)) / 4;
                    Record(page);
                    break;
                case 0x30:
                    // Basic resistance ends the target power.
                    powerWatts = 0;
                    Record(page);
                    break;
                case 0x46 when page[6] == 0x47:
                    Answer(fec2, Frame(AntBroadcastData, [0x47, lastCommand, sequence, commandStatus, .. commandData]));
                    break;
            }
        }
    }

    private void Record(byte[] page)
    {
        lastCommand = page[0];
        sequence++;
        commandStatus = Pass;
        commandData = page[4..8];
    }

    protected override void Tick()
    {
        int frameNumber = framesSent++;
        double metresPerSecond = SpeedKmh / 3.6;
        byte[] page;
        lock (stateLock)
        {
            distanceMetres += metresPerSecond * Interval.TotalSeconds;
            if (frameNumber % 2 == 0)
            {
                // Elapsed time in 0.25 s and distance in m, both rolling over at 256; speed in 0.001 m/s;
                // heart rate 0xFF for none.
                int speed = (int)(metresPerSecond * 1000);
                page = [0x10, TrainerEquipmentType, (byte)(SecondsConnected * 4), (byte)distanceMetres,
                    (byte)speed, (byte)(speed >> 8), 0xFF, FeStateInUse];
            }
            else
            {
                // Instantaneous power is 12 bits; the trainer status nibble and the flags are 0.
                events++;
                accumulatedPower += (ushort)powerWatts;
                page = [0x19, events, (byte)CadenceRpm, (byte)accumulatedPower, (byte)(accumulatedPower >> 8),
                    (byte)powerWatts, (byte)((powerWatts >> 8) & 0x0F), FeStateInUse];
            }
        }

        byte[] frame = Frame(AntBroadcastData, page);
        // Every fourth frame comes split across two notifications, as BLE notifications may.
        if (frameNumber % 4 == 1)
        {
            Send(fec2, frame[..5], frame[5..]);
        }
        else
        {
            Send(fec2, frame);
        }
    }
}
