/*
 * Turns tiled GX texture data into a row-major 8-bit RGBA image. Decode checks the format, the
 * dimensions and the input length, then walks the tiles in storage order, left to right and then
 * top to bottom. It hands each tile's fixed-size slice to a per-format tile decoder. Each tile
 * decoder writes through Target, which drops texels that fall past the image edge. LevelSize is
 * shared with AvTpl parsing and GxTextureEncoder, so buffer sizes agree across reading and
 * writing.
 */
using System.Buffers.Binary;

namespace Fzgx.GameCube.Textures;

/// <summary>
/// Decoder for the GameCube GX image formats. Not every format is
/// implemented; see <see cref="CanDecode(GxTextureFormat)"/>.
/// </summary>
public static class GxTextureDecoder
{
    public static bool CanDecode(GxTextureFormat format) => format is
        GxTextureFormat.I4 or GxTextureFormat.I8 or GxTextureFormat.IA4 or
        GxTextureFormat.IA8 or GxTextureFormat.RGB565 or GxTextureFormat.RGB5A3 or
        GxTextureFormat.RGBA8 or GxTextureFormat.CMPR;

    /// <summary>Width and height of the format's tile.</summary>
    public static (int Width, int Height) TileSize(GxTextureFormat format) => format switch
    {
        GxTextureFormat.I4 or GxTextureFormat.CI4 or GxTextureFormat.CMPR => (8, 8),
        GxTextureFormat.I8 or GxTextureFormat.IA4 or GxTextureFormat.CI8 => (8, 4),
        _ => (4, 4),
    };

    /// <summary>Bytes one image occupies with the given dimensions.</summary>
    public static int LevelSize(GxTextureFormat format, int width, int height)
    {
        var (tileWidth, tileHeight) = TileSize(format);
        // Every tile takes 32 bytes except RGBA8, whose 4x4 texels of four bytes take 64. For
        // example, I4 packs 8x8 nibbles into 32 bytes.
        int tileSize = format == GxTextureFormat.RGBA8 ? 64 : 32;
        // Partial tiles count whole. CMPR at 20x10 gives 3 x 2 tiles x 32 = 192 bytes.
        return DivideUp(width, tileWidth) * DivideUp(height, tileHeight) * tileSize;
    }

    /// <summary>
    /// Reads one image and returns it as 8-bit RGBA, row-major, four bytes a
    /// pixel. <paramref name="data"/> begins at the image's first byte and may
    /// be longer than one image, so mipmaps can follow in the same buffer.
    /// </summary>
    public static byte[] Decode(GxTextureFormat format, int width, int height, ReadOnlySpan<byte> data)
    {
        if (!CanDecode(format))
            throw new NotSupportedException($"Texture format {format} cannot be decoded.");
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // The size check uses the same tile count the loops below walk, so every Slice call stays
        // inside data.
        int needed = LevelSize(format, width, height);
        if (data.Length < needed)
            throw new ArgumentException($"{format} {width}x{height} needs {needed} bytes, got {data.Length}.", nameof(data));

        var pixels = new byte[width * height * 4];
        var (tileWidth, tileHeight) = TileSize(format);
        int tileSize = format == GxTextureFormat.RGBA8 ? 64 : 32;
        // Tiles are stored back to back, so a single running counter gives each tile's byte offset
        // across all tile rows.
        int tile = 0;
        for (int top = 0; top < height; top += tileHeight)
        {
            for (int left = 0; left < width; left += tileWidth, tile++)
            {
                var source = data.Slice(tile * tileSize, tileSize);
                var target = new Target(pixels, width, height, left, top);
                if (format == GxTextureFormat.RGBA8)
                    DecodeRgba8Tile(source, target);
                else if (format == GxTextureFormat.CMPR)
                    DecodeCmprTile(source, target);
                else
                    DecodeSimpleTile(format, source, target, tileWidth, tileHeight);
            }
        }
        return pixels;
    }

    private static void DecodeSimpleTile(GxTextureFormat format, ReadOnlySpan<byte> source,
        in Target image, int tileWidth, int tileHeight)
    {
        // Texels inside a tile are row-major, so i maps to x = i % tileWidth and y = i /
        // tileWidth.
        for (int i = 0; i < tileWidth * tileHeight; i++)
        {
            int x = i % tileWidth, y = i / tileWidth;
            switch (format)
            {
                case GxTextureFormat.I4:
                    // An even index takes the high nibble, so the first texel of each byte is on
                    // the left. Multiplying by 0x11 repeats the nibble, so 0xA becomes 0xAA. Alpha
                    // copies the grey level.
                    int nibble = (i % 2 == 0 ? source[i / 2] >> 4 : source[i / 2]) & 0xF;
                    byte i4 = (byte)(nibble * 0x11);
                    image.Set(x, y, i4, i4, i4, i4);
                    break;
                case GxTextureFormat.I8:
                    // The single intensity byte also fills alpha.
                    image.Set(x, y, source[i], source[i], source[i], source[i]);
                    break;
                case GxTextureFormat.IA4:
                    // The low nibble is luminance and the high nibble is alpha.
                    byte ia4 = (byte)((source[i] & 0xF) * 0x11);
                    image.Set(x, y, ia4, ia4, ia4, (byte)((source[i] >> 4) * 0x11));
                    break;
                case GxTextureFormat.IA8:
                    // Each texel is two bytes: alpha first, then luminance.
                    image.Set(x, y, source[2 * i + 1], source[2 * i + 1], source[2 * i + 1], source[2 * i]);
                    break;
                case GxTextureFormat.RGB565:
                    var (r565, g565, b565) = Rgb565(BinaryPrimitives.ReadUInt16BigEndian(source[(2 * i)..]));
                    image.Set(x, y, r565, g565, b565, 0xFF);
                    break;
                case GxTextureFormat.RGB5A3:
                    SetRgb5A3(image, x, y, BinaryPrimitives.ReadUInt16BigEndian(source[(2 * i)..]));
                    break;
                default:
                    throw new NotSupportedException(format.ToString());
            }
        }
    }

    private static void SetRgb5A3(in Target image, int x, int y, ushort value)
    {
        // With the top bit set, the texel is opaque 5-5-5 colour. Otherwise it is 3 bits of alpha
        // followed by 4-4-4 colour.
        if ((value & 0x8000) != 0)
            image.Set(x, y, Expand5(value >> 10 & 0x1F), Expand5(value >> 5 & 0x1F), Expand5(value & 0x1F), 0xFF);
        else
        {
            int alpha = value >> 12 & 0x7;
            // The alpha expression repeats the 3-bit pattern. Alpha 5 gives 160 | 20 | 2 = 182,
            // and 7 gives 255.
            image.Set(x, y, (byte)((value >> 8 & 0xF) * 0x11), (byte)((value >> 4 & 0xF) * 0x11),
                (byte)((value & 0xF) * 0x11), (byte)(alpha << 5 | alpha << 2 | alpha >> 1));
        }
    }

    /// <summary>
    /// Texel i reads alpha and red from byte pair i of the first 32 bytes, and green and blue from
    /// pair i of the second 32.
    /// </summary>
    private static void DecodeRgba8Tile(ReadOnlySpan<byte> source, in Target image)
    {
        // A 32 byte sub-block of alpha and red, then one of green and blue.
        for (int i = 0; i < 16; i++)
            image.Set(i % 4, i / 4, source[2 * i + 1], source[32 + 2 * i], source[32 + 2 * i + 1], source[2 * i]);
    }

    /// <summary>
    /// A CMPR tile is four 8-byte blocks of 4x4 texels, in order top-left, top-right, bottom-left,
    /// bottom-right. Each block holds two RGB565 endpoints and then one index byte per row.
    /// </summary>
    private static void DecodeCmprTile(ReadOnlySpan<byte> source, in Target image)
    {
        Span<byte> palette = stackalloc byte[16];
        for (int i = 0; i < 4; i++)
        {
            var block = source.Slice(i * 8, 8);
            int left = i % 2 * 4, top = i / 2 * 4;
            ushort first = BinaryPrimitives.ReadUInt16BigEndian(block);
            ushort second = BinaryPrimitives.ReadUInt16BigEndian(block[2..]);
            var (r0, g0, b0) = Rgb565(first);
            var (r1, g1, b1) = Rgb565(second);
            Store(palette, 0, r0, g0, b0, 0xFF);
            Store(palette, 1, r1, g1, b1, 0xFF);
            // The mode depends on comparing the raw 16-bit endpoints. If first is greater, all
            // four entries are opaque. If first is less than or equal, entry 2 is the midpoint and
            // entry 3 is transparent black.
            if (first > second)
            {
                // Weights sum to 8 and the division truncates. Red endpoints 255 and 0 give 1275 /
                // 8 = 159.
                Store(palette, 2, Blend(r0, r1, 5, 3), Blend(g0, g1, 5, 3), Blend(b0, b1, 5, 3), 0xFF);
                Store(palette, 3, Blend(r0, r1, 3, 5), Blend(g0, g1, 3, 5), Blend(b0, b1, 3, 5), 0xFF);
            }
            else
            {
                Store(palette, 2, Blend(r0, r1, 4, 4), Blend(g0, g1, 4, 4), Blend(b0, b1, 4, 4), 0xFF);
                Store(palette, 3, 0, 0, 0, 0);
            }

            for (int row = 0; row < 4; row++)
            {
                byte indices = block[4 + row];
                for (int column = 0; column < 4; column++)
                {
                    // Shift binds tighter than &, so column 0 reads bits 7-6 and column 3 reads
                    // bits 1-0.
                    int index = indices >> 6 - 2 * column & 3;
                    image.Set(left + column, top + row, palette[4 * index], palette[4 * index + 1], palette[4 * index + 2], palette[4 * index + 3]);
                }
            }
        }
    }

    /// <summary>
    /// Green keeps six bits and is widened by shifting left 2 and refilling with its top 2 bits, so
    /// 63 becomes 252 | 3 = 255.
    /// </summary>
    private static (byte R, byte G, byte B) Rgb565(ushort value)
        => (Expand5(value >> 11 & 0x1F), (byte)((value >> 5 & 0x3F) << 2 | (value >> 5 & 0x3F) >> 4), Expand5(value & 0x1F));

    /// <summary>
    /// Refills the low three bits from the top bits, so 31 becomes 255 and 16 becomes 132.
    /// </summary>
    private static byte Expand5(int value) => (byte)(value << 3 | value >> 2);

    private static byte Blend(byte a, byte b, int weightA, int weightB) => (byte)((a * weightA + b * weightB) / 8);

    private static void Store(Span<byte> palette, int entry, byte r, byte g, byte b, byte a)
    {
        palette[4 * entry] = r;
        palette[4 * entry + 1] = g;
        palette[4 * entry + 2] = b;
        palette[4 * entry + 3] = a;
    }

    private static int DivideUp(int value, int divisor) => (value + divisor - 1) / divisor;

    /// <summary>Writes one pixel of a (possibly partial) tile.</summary>
    private readonly ref struct Target(byte[] rgba, int width, int height, int originX, int originY)
    {
        public void Set(int x, int y, byte r, byte g, byte b, byte a)
        {
            int px = originX + x, py = originY + y;
            // Tile loops always cover a full tile. This check clips the part of a right or bottom
            // edge tile that lies outside the image.
            if (px >= width || py >= height)
                return;
            int i = (py * width + px) * 4;
            rgba[i] = r;
            rgba[i + 1] = g;
            rgba[i + 2] = b;
            rgba[i + 3] = a;
        }
    }
}
