/*
 * Reads big-endian integers, floats, raw byte spans and zero-terminated ASCII strings from a
 * memory buffer, advancing a Position that callers also set directly to jump between offsets.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Fzgx.GameCube.Io;

/// <summary>Reads big-endian values from a byte buffer, like the ones that make up GameCube files.</summary>
public sealed class BigEndianReader(ReadOnlyMemory<byte> data)
{
    public int Position { get; set; }
    public int Length => data.Length;

    public byte ReadByte() => Take(1)[0];
    public ushort ReadUInt16() => BinaryPrimitives.ReadUInt16BigEndian(Take(2));
    public short ReadInt16() => BinaryPrimitives.ReadInt16BigEndian(Take(2));
    public uint ReadUInt32() => BinaryPrimitives.ReadUInt32BigEndian(Take(4));
    public int ReadInt32() => BinaryPrimitives.ReadInt32BigEndian(Take(4));
    public float ReadSingle() => BinaryPrimitives.ReadSingleBigEndian(Take(4));
    public ReadOnlySpan<byte> ReadBytes(int count) => Take(count);

    public string ReadCString()
    {
        // A Position past the end fails in this slice with ArgumentOutOfRangeException; afterwards
        // Position sits just past the string's zero terminator.
        ReadOnlySpan<byte> rest = data.Span[Position..];
        int end = rest.IndexOf((byte)0);
        if (end < 0)
        {
            throw new EndOfStreamException($"Unterminated string at offset 0x{Position:X}.");
        }
        Position += end + 1;
        return Encoding.ASCII.GetString(rest[..end]);
    }

    private ReadOnlySpan<byte> Take(int count)
    {
        // Comparing Position with Length minus count avoids the overflow that Position plus count
        // could hit, and the check throws before Position changes.
        if (count < 0 || Position < 0 || Position > data.Length - count)
        {
            throw new EndOfStreamException(
                $"Reading {count} bytes at offset 0x{Position:X} passes the end (0x{data.Length:X}).");
        }
        ReadOnlySpan<byte> span = data.Span.Slice(Position, count);
        Position += count;
        return span;
    }
}
