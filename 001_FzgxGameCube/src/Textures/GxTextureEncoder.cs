/*
 * Converts row-major RGBA into tiled I4 or CMPR data laid out the way GxTextureDecoder reads it.
 * The output length comes from the decoder's LevelSize, and tiles are emitted in the same order
 * the decoder consumes them. Source wraps the input so each encoder reads texels by coordinate.
 * Halve builds the next smaller image, which can be passed back into Encode to produce further
 * levels.
 */
using System.Buffers.Binary;

namespace Fzgx.GameCube.Textures;

/// <summary>
/// Encoder for the GameCube GX image formats, the inverse of
/// <see cref="GxTextureDecoder"/>. Only I4 and CMPR are implemented; see
/// <see cref="CanEncode(GxTextureFormat)"/>.
/// </summary>
public static class GxTextureEncoder
{
    public static bool CanEncode(GxTextureFormat format)
        => format is GxTextureFormat.I4 or GxTextureFormat.CMPR;

    /// <summary>
    /// Encodes one image of tightly packed 8-bit RGBA, row-major, four bytes a
    /// pixel, into the given GX format. Conversion is lossy.
    /// </summary>
    public static byte[] Encode(GxTextureFormat format, int width, int height, ReadOnlySpan<byte> rgba)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Input longer than width x height x 4 is accepted. Only the leading bytes are read.
        if (rgba.Length < width * height * 4)
            throw new ArgumentException($"{width}x{height} needs {width * height * 4} bytes of RGBA, got {rgba.Length}.", nameof(rgba));

        var output = new byte[GxTextureDecoder.LevelSize(format, width, height)];
        var image = new Source(rgba, width, height);
        switch (format)
        {
            case GxTextureFormat.I4:
                EncodeI4(image, output);
                break;
            case GxTextureFormat.CMPR:
                EncodeCmpr(image, output);
                break;
            default:
                throw new NotSupportedException($"Texture format {format} cannot be encoded.");
        }
        return output;
    }

    /// <summary>
    /// The same image at half the size, each texel the rounded average of a
    /// two by two block. Reads past the right or bottom edge are clamped to
    /// the last column or row, so a one texel wide image still halves.
    /// </summary>
    public static byte[] Halve(ReadOnlySpan<byte> rgba, int width, int height)
    {
        // Integer halving drops an odd last row or column. A width of 5 becomes 2, reading columns
        // 0 to 3, and a width of 1 stays 1.
        int widthOut = Math.Max(1, width / 2);
        int heightOut = Math.Max(1, height / 2);
        var output = new byte[widthOut * heightOut * 4];
        for (int y = 0; y < heightOut; y++)
            for (int x = 0; x < widthOut; x++)
                for (int channel = 0; channel < 4; channel++)
                {
                    int sum = 0;
                    for (int dy = 0; dy < 2; dy++)
                        for (int dx = 0; dx < 2; dx++)
                        {
                            // Clamping makes the edge texel count twice when the source runs out.
                            int sourceX = Math.Min(width - 1, 2 * x + dx);
                            int sourceY = Math.Min(height - 1, 2 * y + dy);
                            sum += rgba[(sourceY * width + sourceX) * 4 + channel];
                        }
                    // Adding 2 before dividing rounds to nearest. Values 10, 11, 11 and 11 sum to
                    // 43, and 45 / 4 = 11.
                    output[(y * widthOut + x) * 4 + channel] = (byte)((sum + 2) / 4);
                }
        return output;
    }

    private static void EncodeI4(in Source image, byte[] output)
    {
        int writeAt = 0;
        // Each 8x8 tile row packs into four bytes with the left texel in the high nibble, matching
        // the decoder's even-index rule.
        for (int top = 0; top < image.Height; top += 8)
            for (int left = 0; left < image.Width; left += 8)
                for (int row = 0; row < 8; row++)
                    for (int column = 0; column < 8; column += 2)
                        output[writeAt++] = (byte)(
                            Nibble(image, left + column, top + row) << 4 |
                            Nibble(image, left + column + 1, top + row));
    }

    private static int Nibble(in Source image, int x, int y)
    {
        // Texels past the image edge in a partial tile are encoded as 0.
        if (x >= image.Width || y >= image.Height)
            return 0;
        // The red channel stands for the texel's grey level.
        var colour = image.Get(x, y);
        // Maps 0..255 onto 0..15 with a small offset. 0 gives 0, 128 gives 8 (decoded as 136), and
        // 255 gives 15. Alpha is not stored, and the decoder sets it equal to the grey level.
        return (colour.R + 8) * 15 / 255;
    }

    private static void EncodeCmpr(in Source image, byte[] output)
    {
        int writeAt = 0;
        // Both buffers are allocated once and reused for every 4x4 block.
        Span<(int R, int G, int B)> block = stackalloc (int R, int G, int B)[16];
        Span<(int R, int G, int B)> palette = stackalloc (int R, int G, int B)[4];
        for (int top = 0; top < image.Height; top += 8)
            for (int left = 0; left < image.Width; left += 8)
                for (int s = 0; s < 4; s++)
                {
                    // Sub-block s follows the decoder's block order: left is s % 2 and top is s /
                    // 2.
                    int blockLeft = left + s % 2 * 4, blockTop = top + s / 2 * 4;
                    for (int i = 0; i < 16; i++)
                    {
                        // Out-of-image positions repeat the last column or row, so padding does
                        // not pull the endpoints toward black.
                        int x = Math.Min(image.Width - 1, blockLeft + i % 4);
                        int y = Math.Min(image.Height - 1, blockTop + i / 4);
                        var c = image.Get(x, y);
                        block[i] = (c.R, c.G, c.B);
                    }

                    // The two texels furthest apart in colour become the block's
                    // endpoints, the interpolated pair lying between them.
                    int endpointA = 0, endpointB = 0, widest = -1;
                    // Checks all 120 pairs. The strict comparison keeps the first pair on ties, so
                    // a flat block picks texels 0 and 1 at distance 0.
                    for (int i = 0; i < 16; i++)
                        for (int j = i + 1; j < 16; j++)
                        {
                            int distance = Distance(block[i], block[j]);
                            if (distance > widest)
                            {
                                (endpointA, endpointB, widest) = (i, j, distance);
                            }
                        }
                    ushort first = To565(block[endpointA]), second = To565(block[endpointB]);
                    // Putting the larger value first makes the decoder choose its four-colour
                    // mode. When both values are equal, only palette entry 0 is used, and index 0
                    // decodes to that colour in either mode.
                    if (first < second)
                        (first, second) = (second, first);
                    BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(writeAt), first);
                    BinaryPrimitives.WriteUInt16BigEndian(output.AsSpan(writeAt + 2), second);

                    int colours = 1;
                    palette[0] = From565(first);
                    if (first != second)
                    {
                        palette[1] = From565(second);
                        // Uses the decoder's 5/8 and 3/8 weights and its expansion of the
                        // endpoints. The distances are therefore measured against the colours that
                        // will actually be decoded.
                        palette[2] = Blend(palette[0], palette[1], 5, 3);
                        palette[3] = Blend(palette[0], palette[1], 3, 5);
                        colours = 4;
                    }

                    for (int row = 0; row < 4; row++)
                    {
                        int indices = 0;
                        for (int column = 0; column < 4; column++)
                        {
                            int best = 0;
                            // The strict comparison keeps the lowest index on ties. With a single
                            // colour, every index stays 0.
                            for (int k = 1; k < colours; k++)
                                if (Distance(block[row * 4 + column], palette[k]) <
                                    Distance(block[row * 4 + column], palette[best]))
                                    best = k;
                            // Column 0 goes into the top two bits, mirroring the decoder's
                            // extraction.
                            indices |= best << 6 - 2 * column;
                        }
                        output[writeAt + 4 + row] = (byte)indices;
                    }
                    writeAt += 8;
                }
    }

    /// <summary>
    /// Squared Euclidean RGB distance, which is enough for ranking.
    /// </summary>
    private static int Distance((int R, int G, int B) p, (int R, int G, int B) q)
        => (p.R - q.R) * (p.R - q.R) + (p.G - q.G) * (p.G - q.G) + (p.B - q.B) * (p.B - q.B);

    /// <summary>Reduces a colour to the five and six bits RGB565 keeps.</summary>
    private static ushort To565((int R, int G, int B) c) => (ushort)(c.R >> 3 << 11 | c.G >> 2 << 5 | c.B >> 3);

    /// <summary>Expands an RGB565 colour to 8 bits a channel, the decoder's way.</summary>
    private static (int R, int G, int B) From565(ushort value)
    {
        int r = value >> 11 & 0x1F, g = value >> 5 & 0x3F, b = value & 0x1F;
        // Uses the same widening as GxTextureDecoder.Rgb565.
        return (r << 3 | r >> 2, g << 2 | g >> 4, b << 3 | b >> 2);
    }

    private static (int R, int G, int B) Blend((int R, int G, int B) a, (int R, int G, int B) b, int weightA, int weightB)
        => ((a.R * weightA + b.R * weightB) / 8, (a.G * weightA + b.G * weightB) / 8, (a.B * weightA + b.B * weightB) / 8);

    /// <summary>Reads one pixel of the source image.</summary>
    private readonly ref struct Source(ReadOnlySpan<byte> rgba, int width, int height)
    {
        private readonly ReadOnlySpan<byte> _rgba = rgba;
        public int Width { get; } = width;
        public int Height { get; } = height;

        public (byte R, byte G, byte B, byte A) Get(int x, int y)
        {
            // Assumes x and y are inside the image. Callers clamp or test before calling.
            int i = (y * Width + x) * 4;
            return (_rgba[i], _rgba[i + 1], _rgba[i + 2], _rgba[i + 3]);
        }
    }
}
