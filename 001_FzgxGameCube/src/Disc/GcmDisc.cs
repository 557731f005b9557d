/*
 * Opens a GameCube disc image from a readable, seekable stream, checks the magic word in its
 * header, reads the game ID and title, and walks the file table into a lookup from file paths to
 * byte ranges. All parsing happens in the constructor, so Contains and ReadFile later only consult
 * the frozen dictionary and read from the stream. Every read sets the position of that one stream,
 * so reads from several threads at once would disturb each other. Open builds the stream from a
 * path and disposes it if parsing fails.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.IO;
using System.Text;
using Fzgx.GameCube.Io;

namespace Fzgx.GameCube.Disc;

/// <summary>A file inside a decompressed GameCube image.</summary>
public readonly record struct DiscFile(string Path, long Offset, int Length);

/// <summary>
/// A decompressed GameCube disc image (.iso / .gcm) and the file table inside it.
/// Images in another format have to be converted with <see cref="DolphinToolConverter"/> first.
/// </summary>
public sealed class GcmDisc : IDisposable
{
    /// <summary>The magic word at 0x1C that marks the image as a GameCube disc.</summary>
    public const uint DiscMagic = 0xC2339F3D;

    /// <summary>
    /// Header bytes read up front: enough to reach the file table's offset and size at 0x424 and
    /// 0x428.
    /// </summary>
    private const int HeaderSize = 0x440;
    private const int FstEntrySize = 12;

    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    /// <summary>
    /// Keyed with OrdinalIgnoreCase, so lookups ignore case while Files still lists paths in
    /// ordinal order.
    /// </summary>
    private readonly FrozenDictionary<string, DiscFile> _files;

    public GcmDisc(Stream stream, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        if (!stream.CanSeek || !stream.CanRead)
        {
            throw new ArgumentException("The disc stream must be readable and seekable.", nameof(stream));
        }

        _stream = stream;
        _leaveOpen = leaveOpen;

        byte[] header = ReadAt(0, HeaderSize);
        if (BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0x1C)) != DiscMagic)
        {
            throw new InvalidDataException("Not a GameCube disc image (disc magic missing at 0x1C).");
        }
        GameId = Encoding.ASCII.GetString(header, 0, 6);
        Title = ReadTitle(header);

        uint fstOffset = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0x424));
        uint fstSize = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0x428));
        // The table must hold at least the root entry; widening to long keeps offset plus size
        // from wrapping in uint arithmetic.
        if (fstSize < FstEntrySize || fstOffset + (long)fstSize > stream.Length)
        {
            throw new InvalidDataException(
                $"The file table (0x{fstOffset:X}, {fstSize} bytes) lies outside the image.");
        }

        _files = ParseFst(ReadAt(fstOffset, (int)fstSize), stream.Length)
            .ToFrozenDictionary(file => file.Path, StringComparer.OrdinalIgnoreCase);
    }

    public static GcmDisc Open(string path)
    {
        FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536);
        try
        {
            return new(stream);
        }
        catch
        {
            // A file that is not a disc image is closed at once rather than at finalization.
            stream.Dispose();
            throw;
        }
    }

    public string GameId { get; }
    public string Title { get; }

    /// <summary>Every file on the disc, with its name relative to the root (slash separated).</summary>
    public IEnumerable<DiscFile> Files => _files.Values.OrderBy(file => file.Path, StringComparer.Ordinal);

    public bool Contains(string path) => _files.ContainsKey(path);

    /// <summary>Reads the whole file at <paramref name="path"/> into memory.</summary>
    public byte[] ReadFile(string path)
    {
        if (!_files.TryGetValue(path, out DiscFile file))
        {
            throw new FileNotFoundException($"The disc has no file '{path}'.", path);
        }
        return ReadAt(file.Offset, file.Length);
    }

    public void Dispose()
    {
        if (!_leaveOpen)
        {
            _stream.Dispose();
        }
    }

    private byte[] ReadAt(long offset, int count)
    {
        byte[] buffer = new byte[count];
        // Each read seeks first because the stream is shared by all reads; ReadExactly throws if
        // the stream ends before count bytes.
        _stream.Position = offset;
        _stream.ReadExactly(buffer);
        return buffer;
    }

    private static string ReadTitle(byte[] header)
    {
        // The title field runs from 0x20 to 0x400 and ends at the first zero byte, or fills the
        // whole field if there is none.
        Span<byte> title = header.AsSpan(0x20, 0x3E0);
        int end = title.IndexOf((byte)0);
        return Encoding.ASCII.GetString(end < 0 ? title : title[..end]).Trim();
    }

    private static List<DiscFile> ParseFst(byte[] fst, long imageLength)
    {
        BigEndianReader reader = new(fst);
        // The root entry's third word holds the number of entries in the whole table, the root
        // included; the name strings follow directly after the last entry.
        reader.Position = 8;
        uint total = reader.ReadUInt32();
        if (total == 0 || (long)total * FstEntrySize > fst.Length)
        {
            throw new InvalidDataException($"The file table claims {total} entries but holds {fst.Length} bytes.");
        }
        int stringTable = (int)total * FstEntrySize;

        List<DiscFile> files = new();
        // Directories still open, with the index each one ends at; the root ends at total and i
        // stays below total, so the root is never popped and Peek always finds a directory.
        Stack<(string Directory, uint End)> open = new();
        open.Push(("", total));

        // The root entry counts itself, so the walk starts at the one below it.
        for (uint i = 1; i < total;)
        {
            // Leaves every directory whose range this index has passed. Example: total 4, entry 1
            // is directory 'a' ending at 3, entry 2 is file 'x' and becomes 'a/x', and at entry 3
            // 'a' is popped, so file 'y' becomes 'y'.
            while (i >= open.Peek().End)
            {
                open.Pop();
            }

            reader.Position = (int)i * FstEntrySize;
            bool directory = reader.ReadByte() != 0;
            // A 24-bit offset into the string table, built from one byte and one big-endian
            // ushort.
            int nameOffset = (reader.ReadByte() << 16) | reader.ReadUInt16();
            uint offsetOrParent = reader.ReadUInt32();
            uint sizeOrEnd = reader.ReadUInt32();

            reader.Position = stringTable + nameOffset;
            string name = reader.ReadCString();

            string path = open.Peek().Directory.Length == 0 ? name : $"{open.Peek().Directory}/{name}";
            if (directory)
            {
                // A directory's second word is the index after its last descendant, so it must lie
                // past its own index and within the table.
                if (sizeOrEnd <= i || sizeOrEnd > total)
                {
                    throw new InvalidDataException($"Directory '{path}' has an invalid end index {sizeOrEnd}.");
                }
                open.Push((path, sizeOrEnd));
            }
            else
            {
                if (offsetOrParent + (long)sizeOrEnd > imageLength)
                {
                    throw new InvalidDataException($"File '{path}' lies outside the image.");
                }
                files.Add(new DiscFile(path, offsetOrParent, (int)sizeOrEnd));
            }
            i++;
        }
        return files;
    }
}
