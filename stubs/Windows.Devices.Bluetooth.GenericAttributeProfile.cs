// Stand-in for the Windows Runtime API Windows.Devices.Bluetooth.GenericAttributeProfile, for machines
// without Windows or Bluetooth: only the members that src/Program.cs calls. Reads, writes and
// subscriptions go to the simulated device that owns the characteristic.
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus
{
    Success,
    ProtocolError
}

[Flags]
public enum GattCharacteristicProperties
{
    None = 0,
    Read = 2,
    Write = 8,
    Notify = 16,
    Indicate = 32
}

public enum GattClientCharacteristicConfigurationDescriptorValue
{
    None,
    Notify,
    Indicate
}

public enum GattWriteOption
{
    WriteWithResponse,
    WriteWithoutResponse
}

public sealed class GattDeviceServicesResult
{
    internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services)
    {
        Services = services;
    }

    public GattCommunicationStatus Status => GattCommunicationStatus.Success;

    public IReadOnlyList<GattDeviceService> Services { get; }
}

public sealed class GattCharacteristicsResult
{
    internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics)
    {
        Characteristics = characteristics;
    }

    public GattCommunicationStatus Status => GattCommunicationStatus.Success;

    public IReadOnlyList<GattCharacteristic> Characteristics { get; }
}

public sealed class GattReadResult
{
    internal GattReadResult(GattCommunicationStatus status, IBuffer value)
    {
        Status = status;
        Value = value;
    }

    public GattCommunicationStatus Status { get; }

    public IBuffer Value { get; }
}

public sealed class GattValueChangedEventArgs
{
    internal GattValueChangedEventArgs(IBuffer characteristicValue)
    {
        CharacteristicValue = characteristicValue;
    }

    public IBuffer CharacteristicValue { get; }
}

public sealed class GattDeviceService
{
    private readonly GattCharacteristic[] characteristics;

    internal GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics)
    {
        Uuid = uuid;
        this.characteristics = characteristics;
    }

    public Guid Uuid { get; }

    internal IEnumerable<GattCharacteristic> Characteristics => characteristics;

    public Task<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode) =>
        Task.FromResult(new GattCharacteristicsResult(characteristics));

    public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode) =>
        Task.FromResult(new GattCharacteristicsResult(characteristics.Where(c => c.Uuid == characteristicUuid).ToList()));
}

/// <summary>
/// A characteristic of a simulated device: read and write call the device, and the device's
/// notifications and indications reach ValueChanged once the central has subscribed.
/// </summary>
public sealed class GattCharacteristic
{
    private readonly Func<byte[]>? read;
    private readonly Action<byte[]>? write;
    private volatile GattClientCharacteristicConfigurationDescriptorValue subscription;

    internal GattCharacteristic(Guid uuid, GattCharacteristicProperties properties, Func<byte[]>? read = null, Action<byte[]>? write = null)
    {
        Uuid = uuid;
        CharacteristicProperties = properties;
        this.read = read;
        this.write = write;
    }

    public Guid Uuid { get; }

    public GattCharacteristicProperties CharacteristicProperties { get; }

    public event Action<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode) => Task.FromResult(read is null
        ? new GattReadResult(GattCommunicationStatus.ProtocolError, new ByteBuffer([]))
        : new GattReadResult(GattCommunicationStatus.Success, new ByteBuffer(read())));

    /// <summary>
    /// Hands the bytes to the device; its answer, if any, comes later as a notification or indication.
    /// </summary>
    public Task<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
    {
        if (write is null)
        {
            return Task.FromResult(GattCommunicationStatus.ProtocolError);
        }
        write(((ByteBuffer)value).Bytes);
        return Task.FromResult(GattCommunicationStatus.Success);
    }

    /// <summary>
    /// Succeeds only for None or for a Notify or Indicate that the characteristic has.
    /// </summary>
    public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
    {
        bool allowed = clientCharacteristicConfigurationDescriptorValue switch
        {
            GattClientCharacteristicConfigurationDescriptorValue.Notify => CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify),
            GattClientCharacteristicConfigurationDescriptorValue.Indicate => CharacteristicProperties.HasFlag(GattCharacteristicProperties.Indicate),
            _ => true
        };
        if (allowed)
        {
            subscription = clientCharacteristicConfigurationDescriptorValue;
        }
        return Task.FromResult(allowed ? GattCommunicationStatus.Success : GattCommunicationStatus.ProtocolError);
    }

    /// <summary>
    /// The device sends a value; only a subscribed central receives it.
    /// </summary>
    internal void Notify(byte[] value)
    {
        if (subscription != GattClientCharacteristicConfigurationDescriptorValue.None)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(new ByteBuffer(value)));
        }
    }

    internal void Unsubscribe() => subscription = GattClientCharacteristicConfigurationDescriptorValue.None;
}
