using Fzgx.GameCube.Io;

namespace Fzgx.GameCube.Textures;

/// <summary>
/// One entry of a texture group and the location of its first, full size
/// image. Describes a bitmap in a GX format, not a viewable image.
/// </summary>
public readonly record struct AvTplTexture(int Index, GxTextureFormat Format, int Width, int Height, int LevelCount, int DataOffset)
{
    /// <summary>An entry without an image.</summary>
    public bool IsEmpty => LevelCount == 0;
}

/// <summary>
/// A texture group file.
/// </summary>
public sealed class AvTpl
{
    private const ushort EntryCheck = 0x1234;
    private readonly byte[] _data;

    private AvTpl(byte[] data, IReadOnlyList<AvTplTexture> textures)
    {
        _data = data;
        Textures = textures;
    }

    /// <summary>
    /// Textures in index order. Entries exist even when empty, so indices
    /// stay stable.
    /// </summary>
    public IReadOnlyList<AvTplTexture> Textures { get; }

    public static AvTpl Parse(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        var reader = new BigEndianReader(data);
        int count = reader.ReadInt32();
        // Each entry header is 16 bytes after the 4-byte count, so 10 entries need at least 164
        // bytes; the long product keeps a huge count from overflowing past the check.
        if (count < 0 || 4 + (long)count * 16 > data.Length)
            throw new InvalidDataException($"Texture count {count} does not fit in {data.Length} bytes.");

        var textures = new List<AvTplTexture>(count);
        for (int i = 0; i < count; i++)
        {
            int format = reader.ReadInt32();
            int offset = reader.ReadInt32();
            ushort width = reader.ReadUInt16();
            ushort height = reader.ReadUInt16();
            ushort mipmaps = reader.ReadUInt16();
            ushort check = reader.ReadUInt16();

            // An all-zero entry is kept as an empty placeholder so later indices do not shift; its
            // check value and format are not validated.
            if (offset == 0 && width == 0 && height == 0 && mipmaps == 0)
            {
                textures.Add(new AvTplTexture(i, (GxTextureFormat)format, 0, 0, 0, 0));
                continue;
            }

            // The check value is tested before the format and size, so a misaligned or corrupt
            // header reports the check first.
            if (check != EntryCheck)
                throw new InvalidDataException(
                    $"Texture {i}: header check is 0x{check:X4}, expected 0x{EntryCheck:X4}.");
            if (!Enum.IsDefined<GxTextureFormat>((GxTextureFormat)format) || width == 0 || height == 0 || mipmaps == 0)
                throw new InvalidDataException($"Texture {i}: invalid format {format} or size {width}x{height}x{mipmaps}.");

            var texture = new AvTplTexture(i, (GxTextureFormat)format, width, height, mipmaps, offset);
            // Only level 0 is bounds-checked, since the level readers take only that level; a
            // 64x64 CMPR image at offset 96 needs the file to hold at least 96 + 2048 bytes.
            if (offset < 0 || (long)offset + GxTextureDecoder.LevelSize(texture.Format, width, height) > data.Length)
                throw new InvalidDataException($"Texture {i}: level 0 lies outside the file.");
            textures.Add(texture);
        }
        return new AvTpl(data, textures);
    }

    /// <summary>
    /// Raw bytes of the first, full size level.
    /// </summary>
    public ReadOnlyMemory<byte> Level0Data(AvTplTexture texture)
        => texture.IsEmpty
            ? ReadOnlyMemory<byte>.Empty
            : _data.AsMemory(texture.DataOffset, GxTextureDecoder.LevelSize(texture.Format, texture.Width, texture.Height));

    /// <summary>
    /// Level 0 decoded to 8-bit RGBA.
    /// </summary>
    public byte[]? DecodeLevel0(AvTplTexture texture)
        => texture.IsEmpty
            ? null
            : GxTextureDecoder.Decode(texture.Format, texture.Width, texture.Height, Level0Data(texture).Span);
}
