// Stand-in for the Windows Runtime API Windows.Storage.Streams, for machines without Windows: only
// the members that src/Program.cs calls.
using System.Buffers.Binary;

namespace Windows.Storage.Streams;

/// <summary>
/// A block of bytes as the Bluetooth API hands it over.
/// </summary>
public interface IBuffer
{
    uint Length { get; }
}

/// <summary>
/// The only IBuffer that this stand-in makes: a fixed array of bytes.
/// </summary>
internal sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes { get; } = bytes;

    public uint Length => (uint)Bytes.Length;
}

public enum ByteOrder
{
    LittleEndian,
    BigEndian
}

/// <summary>
/// Reads values from a buffer one after another. Reading past the end throws.
/// </summary>
public sealed class DataReader
{
    private readonly byte[] bytes;
    private int position;

    private DataReader(byte[] bytes)
    {
        this.bytes = bytes;
    }

    /// <summary>
    /// Big-endian until set, as on Windows.
    /// </summary>
    public ByteOrder ByteOrder { get; set; } = ByteOrder.BigEndian;

    public uint UnconsumedBufferLength => (uint)(bytes.Length - position);

    public static DataReader FromBuffer(IBuffer buffer) => new(((ByteBuffer)buffer).Bytes);

    public byte ReadByte() => Take(1)[0];

    public void ReadBytes(byte[] value) => Take(value.Length).CopyTo(value);

    public ushort ReadUInt16() => ByteOrder == ByteOrder.LittleEndian
        ? BinaryPrimitives.ReadUInt16LittleEndian(Take(2))
        : BinaryPrimitives.ReadUInt16BigEndian(Take(2));

    public short ReadInt16() => (short)ReadUInt16();

    private ReadOnlySpan<byte> Take(int count)
    {
        if (count > bytes.Length - position)
        {
            throw new ArgumentOutOfRangeException(nameof(count), "The read goes past the end of the buffer.");
        }
        position += count;
        return bytes.AsSpan(position - count, count);
    }
}

/// <summary>
/// Collects bytes and hands them over as one buffer.
/// </summary>
public sealed class DataWriter : IDisposable
{
    private readonly List<byte> bytes = new();

    public void WriteBytes(byte[] value) => bytes.AddRange(value);

    /// <summary>
    /// Hands over what was written; the writer starts empty again.
    /// </summary>
    public IBuffer DetachBuffer()
    {
        var buffer = new ByteBuffer(bytes.ToArray());
        bytes.Clear();
        return buffer;
    }

    public void Dispose()
    {
    }
}
