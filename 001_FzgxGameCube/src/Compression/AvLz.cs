using System.Buffers.Binary;
using System.IO;

namespace Fzgx.GameCube.Compression;

/// <summary>
/// LZ as it accompanies a game file: an 8-byte header (compressed size + uncompressed size) and the
/// compression itself — a 4096-byte sliding window, a flag byte for eight commands and two-byte match
/// commands with a 12-bit window position and a length of 3 to 18 bytes.
/// </summary>
public static class AvLz
{
    private const int RingSize = 0x1000;
    private const int MaxMatch = 0x12;
    private const int MinMatch = 3;
    private const int RingStart = RingSize - MaxMatch; // the compressor starts here too
    private const int HeaderSize = 8;

    public static byte[] Decompress(ReadOnlySpan<byte> file)
    {
        if (file.Length < HeaderSize)
        {
            throw new InvalidDataException("Too short for an LZ header.");
        }
        int declared = BinaryPrimitives.ReadInt32LittleEndian(file);
        int uncompressedSize = BinaryPrimitives.ReadInt32LittleEndian(file[4..]);

        // The size field counts either the whole file or only the compressed data after the header;
        // both occur, so accept either.
        int payload = declared == file.Length ? declared - HeaderSize
            : declared == file.Length - HeaderSize ? declared
            : throw new InvalidDataException($"LZ size field {declared} does not match the file length {file.Length}.");
        if (uncompressedSize < 0)
        {
            throw new InvalidDataException($"LZ uncompressed size {uncompressedSize} is negative.");
        }

        byte[] uncompressed = Decode(file.Slice(HeaderSize, payload), uncompressedSize);
        if (uncompressed.Length != uncompressedSize)
        {
            throw new InvalidDataException(
                $"LZ data produced {uncompressed.Length} bytes, header says {uncompressedSize}.");
        }
        return uncompressed;
    }

    /// <summary>Re-compresses data in the same format, for writing mods back.</summary>
    public static byte[] Compress(ReadOnlySpan<byte> data)
    {
        byte[] compressed = Encode(data);
        byte[] file = new byte[HeaderSize + compressed.Length];
        BinaryPrimitives.WriteInt32LittleEndian(file, compressed.Length);
        BinaryPrimitives.WriteInt32LittleEndian(file.AsSpan(4), data.Length);
        compressed.CopyTo(file, HeaderSize);
        return file;
    }

    private static byte[] Decode(ReadOnlySpan<byte> input, int expectedSize)
    {
        List<byte> output = new(expectedSize);
        byte[] ring = new byte[RingSize];
        int ringPosition = RingStart;
        int position = 0;

        int flags = 0;
        while (position < input.Length)
        {
            // Flags carry 0xFF00 markers above the eight bits, so after eight shifts bit 8 clears
            // and the next flag byte is fetched.
            flags >>= 1;
            if ((flags & 0x100) == 0)
            {
                flags = input[position++] | 0xFF00;
            }
            // Stops cleanly when the stream ends right after a flag byte or padding.
            if (position >= input.Length)
            {
                break; // a flag byte at the end of the stream is not followed by any command
            }
            if ((flags & 1) != 0)
            {
                byte value = input[position++];
                output.Add(value);
                // The ring index keeps growing and is reduced modulo 4096 on use.
                ring[ringPosition++ % RingSize] = value;
            }
            else
            {
                if (position + 1 >= input.Length)
                {
                    throw new InvalidDataException($"LZ match truncated at offset {position}.");
                }
                // The 12-bit window position is the low byte plus the high nibble of the second
                // byte; the low nibble plus 3 is the length, e.g. 0x34 0x25 is position 0x234,
                // length 8.
                int distance = ((input[position + 1] & 0xF0) << 4) | input[position];
                int length = (input[position + 1] & 0x0F) + MinMatch;
                position += 2;
                for (int i = 0; i < length; i++)
                {
                    // Copying byte by byte lets a match read bytes it has just written into the
                    // ring, which repeats short runs.
                    byte value = ring[(distance + i) % RingSize];
                    output.Add(value);
                    ring[ringPosition++ % RingSize] = value;
                }
            }
        }
        return output.ToArray();
    }

    private static byte[] Encode(ReadOnlySpan<byte> data)
    {
        List<byte> output = new(data.Length + data.Length / 8 + 1);
        byte[] ring = new byte[RingSize];
        int ringPosition = RingStart;
        int position = 0;

        while (position < data.Length)
        {
            int flagIndex = output.Count;
            // The flag byte is reserved first and filled in place, one bit per literal, since
            // matches leave their bit clear.
            output.Add(0); // the flag byte is finished when all of the eight commands after it exist
            for (int bit = 0; bit < 8 && position < data.Length; bit++)
            {
                (int distance, int length) = LongestMatch(ring, ringPosition, data[position..]);
                if (length >= MinMatch)
                {
                    output.Add((byte)distance);
                    // Mirrors the decoder: low eight position bits, then the top four position
                    // bits with length minus 3.
                    output.Add((byte)(((distance >> 4) & 0xF0) | (length - MinMatch)));
                }
                else
                {
                    output[flagIndex] |= (byte)(1 << bit);
                    output.Add(data[position]);
                    length = 1;
                }
                // Both paths feed the same bytes into the ring as the decoder will, keeping the
                // two windows identical.
                for (int i = 0; i < length; i++)
                {
                    ring[ringPosition++ % RingSize] = data[position++];
                }
            }
        }
        return output.ToArray();
    }

    /// <summary>The longest match in the window, counting bytes that a match copies from itself.</summary>
    private static (int Distance, int Length) LongestMatch(byte[] ring, int ringPosition, ReadOnlySpan<byte> ahead)
    {
        int maximum = Math.Min(MaxMatch, ahead.Length);
        int bestDistance = 0;
        int bestLength = 0;
        // Holds the bytes already matched, which the decoder will have written into the ring when
        // the match overlaps its own output.
        Span<byte> copied = stackalloc byte[MaxMatch];
        byte first = ahead.Length > 0 ? ahead[0] : (byte)0;

        int home = ringPosition % RingSize;
        for (int start = 0; start < RingSize && bestLength < maximum; start++)
        {
            // Cheap rejection on the first three bytes before the full comparison, only when a
            // three-byte match is possible.
            if (ring[start] != first
                || maximum >= MinMatch
                   && (CopiedByte(ring, home, ahead, start + 1) != ahead[1] ||
                       CopiedByte(ring, home, ahead, start + 2) != ahead[2]))
            {
                continue;
            }

            int length = 0;
            while (length < maximum)
            {
                int source = (start + length) % RingSize;
                // Distance from the write position to the source; below the matched length it
                // points into bytes this match writes itself.
                int copiedFrom = (source - ringPosition % RingSize + RingSize) % RingSize;
                byte next = copiedFrom < length ? copied[copiedFrom] : ring[source];
                if (next != ahead[length])
                {
                    break;
                }
                copied[length++] = next;
            }
            if (length > bestLength)
            {
                (bestDistance, bestLength) = (start, length);
            }
        }
        return (bestDistance, bestLength);
    }

    /// <summary>The byte a decompressor copies from source, which may lie in the bytes it is writing itself.</summary>
    private static byte CopiedByte(byte[] ring, int here, ReadOnlySpan<byte> ahead, int source)
    {
        int copiedFrom = (source % RingSize - here + RingSize) % RingSize;
        // Only offsets 0 and 1 can fall inside the pending output during the three-byte pre-check.
        return copiedFrom < 2 ? ahead[copiedFrom] : ring[source % RingSize];
    }
}
