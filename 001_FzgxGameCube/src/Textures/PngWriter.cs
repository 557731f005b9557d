/*
 * Builds a PNG file in memory from RGBA pixels. The IHDR chunk holds the size, bit depth 8 and
 * colour type 6. The rows are zlib-compressed into a single IDAT, followed by an empty IEND.
 * WriteChunk frames each chunk with its length, type and a CRC computed over the type and data
 * using the shared lookup table.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Fzgx.GameCube.Textures;

/// <summary>
/// Writes 8-bit RGBA PNGs.
/// </summary>
public static class PngWriter
{
    private static readonly byte[] _signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly uint[] _crcTable = BuildCrcTable();

    public static byte[] Encode(int width, int height, ReadOnlySpan<byte> rgba)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Requires the exact length, unlike GxTextureEncoder.Encode, because the rows are sliced
        // directly from rgba.
        if (rgba.Length != width * height * 4)
            throw new ArgumentException($"Expected {width * height * 4} bytes of RGBA, got {rgba.Length}.", nameof(rgba));

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Header bytes 10 to 12 stay zero: compression, filter and interlace method 0.
        header[8] = 8;
        header[9] = 6;

        // Each row gets one leading byte that stays zero, meaning no filter.
        var raw = new byte[height * (width * 4 + 1)];
        for (int y = 0; y < height; y++)
            rgba.Slice(y * width * 4, width * 4).CopyTo(raw.AsSpan(y * (width * 4 + 1) + 1));

        using var compressed = new MemoryStream();
        // leaveOpen keeps compressed usable, and disposing zlib flushes the stream before ToArray.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(raw);

        using var png = new MemoryStream();
        png.Write(_signature);
        WriteChunk(png, "IHDR", header);
        WriteChunk(png, "IDAT", compressed.ToArray());
        WriteChunk(png, "IEND", default);
        return png.ToArray();
    }

    private static void WriteChunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> fourBytes = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(fourBytes, data.Length);
        output.Write(fourBytes);

        var typeBytes = Encoding.ASCII.GetBytes(type);
        output.Write(typeBytes);
        output.Write(data);

        // The CRC starts from all ones, covers the type and data but not the length, and is
        // inverted at the end.
        uint crc = Crc32(Crc32(uint.MaxValue, typeBytes), data) ^ uint.MaxValue;
        BinaryPrimitives.WriteUInt32BigEndian(fourBytes, crc);
        output.Write(fourBytes);
    }

    private static uint Crc32(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte value in data)
            crc = _crcTable[(int)(crc ^ value) & 0xFF] ^ crc >> 8;
        return crc;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        // Precomputes, for each byte value, eight bitwise steps of the reflected CRC, so Crc32
        // needs one table lookup per byte.
        for (uint n = 0; n < table.Length; n++)
        {
            uint value = n;
            for (int i = 0; i < 8; i++)
                value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
            table[n] = value;
        }
        return table;
    }
}
