// Simulated device for the stand-in Bluetooth API: an FTMS smart trainer (Fitness Machine service
// 0x1826) that answers its control point as the FTMS spec says.
using System.Buffers.Binary;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace BleStubs;

/// <summary>
/// Grants control on request, holds the target power it was given, and sends Indoor Bike Data once a
/// second with that power.
/// </summary>
internal sealed class SimulatedTrainer : SimulatedDevice
{
    /// <summary>
    /// Fitness machine features: cadence (bit 1), elapsed time (bit 12), power measurement (bit 14).
    /// </summary>
    private const uint MachineFeatures = (1 << 1) | (1 << 12) | (1 << 14);
    /// <summary>
    /// Target setting features: power (bit 3).
    /// </summary>
    private const uint TargetSettingFeatures = 1 << 3;
    private const short MinPower = 0;
    private const short MaxPower = 2000;
    private const ushort PowerIncrement = 1;
    /// <summary>
    /// Indoor Bike Data: speed (bit 0 clear), instantaneous cadence (bit 2), power (bit 6), elapsed
    /// time (bit 11).
    /// </summary>
    private const ushort IndoorBikeDataFlags = (1 << 2) | (1 << 6) | (1 << 11);

    private const byte OpRequestControl = 0x00;
    private const byte OpSetTargetPower = 0x05;
    private const byte OpStartOrResume = 0x07;
    private const byte OpStopOrPause = 0x08;
    private const byte OpResponseCode = 0x80;
    private const byte Success = 0x01;
    private const byte OpCodeNotSupported = 0x02;
    private const byte InvalidParameter = 0x03;
    private const byte ControlNotPermitted = 0x05;

    private readonly GattCharacteristic indoorBikeData = new(AssignedUuid(0x2AD2), GattCharacteristicProperties.Notify);
    private readonly GattCharacteristic controlPoint;
    private bool hasControl;
    private volatile short targetPower;

    public SimulatedTrainer()
        : base("Sim Smart Trainer", 0xDEA636F33D3B, 0xFFFF)
    {
        controlPoint = new GattCharacteristic(AssignedUuid(0x2AD9),
            GattCharacteristicProperties.Write | GattCharacteristicProperties.Indicate, write: OnControlPoint);
        Service = new GattDeviceService(AssignedUuid(0x1826),
            new GattCharacteristic(AssignedUuid(0x2ACC), GattCharacteristicProperties.Read, read: ReadFeatures),
            indoorBikeData,
            new GattCharacteristic(AssignedUuid(0x2AD8), GattCharacteristicProperties.Read, read: ReadPowerRange),
            controlPoint);
    }

    internal override GattDeviceService Service { get; }

    protected override TimeSpan Interval => TimeSpan.FromSeconds(1);

    private static byte[] ReadFeatures()
    {
        var data = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(data, MachineFeatures);
        BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(4), TargetSettingFeatures);
        return data;
    }

    private static byte[] ReadPowerRange()
    {
        var data = new byte[6];
        BinaryPrimitives.WriteInt16LittleEndian(data, MinPower);
        BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(2), MaxPower);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4), PowerIncrement);
        return data;
    }

    /// <summary>
    /// Every request is answered by an indication: response code, the request's opcode, result.
    /// </summary>
    private void OnControlPoint(byte[] request)
    {
        byte opcode = request[0];
        byte result = opcode switch
        {
            OpRequestControl => GrantControl(),
            OpSetTargetPower or OpStartOrResume or OpStopOrPause when !hasControl => ControlNotPermitted,
            OpSetTargetPower => SetTargetPower(request),
            OpStartOrResume => Success,
            OpStopOrPause => StopOrPause(request.ElementAtOrDefault(1)),
            _ => OpCodeNotSupported
        };
        Answer(controlPoint, [OpResponseCode, opcode, result]);
    }

    private byte GrantControl()
    {
        hasControl = true;
        return Success;
    }

    private byte SetTargetPower(byte[] request)
    {
        if (request.Length != 3)
        {
            return InvalidParameter;
        }
        short watts = BinaryPrimitives.ReadInt16LittleEndian(request.AsSpan(1));
        if (watts < MinPower || watts > MaxPower)
        {
            return InvalidParameter;
        }
        targetPower = watts;
        return Success;
    }

    /// <summary>
    /// Parameter 0x01 stops, and with that the central loses control; 0x02 pauses.
    /// </summary>
    private byte StopOrPause(byte parameter)
    {
        if (parameter is not (0x01 or 0x02))
        {
            return InvalidParameter;
        }
        hasControl &= parameter != 0x01;
        return Success;
    }

    protected override void Tick()
    {
        var data = new byte[10];
        BinaryPrimitives.WriteUInt16LittleEndian(data, IndoorBikeDataFlags);
        // Speed in 0.01 km/h, cadence in 0.5 rpm, power in W, elapsed time in s.
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), (ushort)Math.Round(SpeedKmh * 100));
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4), (ushort)(CadenceRpm * 2));
        BinaryPrimitives.WriteInt16LittleEndian(data.AsSpan(6), targetPower);
        BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(8), (ushort)SecondsConnected);
        Send(indoorBikeData, data);
    }
}
