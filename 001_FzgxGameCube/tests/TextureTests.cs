/*
 * Tests the texture code on small hand-made inputs. It covers AvTpl parsing of a group that has an
 * empty entry, and per-format decoding of tiled data to RGBA. It also covers dropping tile
 * overhang at image edges, and the I4 and CMPR encoders read back through the decoder. Finally it
 * checks mipmap halving, and a PNG writer whose output is walked chunk by chunk and inflated with
 * ZLibStream.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;
using Fzgx.GameCube.Textures;

namespace Fzgx.GameCube.Tests;

public class TextureTests
{
    /// A texture group of an empty entry and an 8x8 I4 image at offset 64.
    private static byte[] BuildGroup(ushort check = 0x1234, int format = 0, int offset = 64)
    {
        // The count 2 goes at 0. Entry 0 at 4 stays zero and so is empty. Entry 1 at 20 holds the
        // format, data offset, width, height, 1 and the check word.
        byte[] file = new byte[96];
        BinaryPrimitives.WriteInt32BigEndian(file, 2);
        Span<byte> entry = file.AsSpan(20, 16);
        BinaryPrimitives.WriteInt32BigEndian(entry, format);
        BinaryPrimitives.WriteInt32BigEndian(entry[4..], offset);
        BinaryPrimitives.WriteUInt16BigEndian(entry[8..], 8);
        BinaryPrimitives.WriteUInt16BigEndian(entry[10..], 8);
        BinaryPrimitives.WriteUInt16BigEndian(entry[12..], 1);
        BinaryPrimitives.WriteUInt16BigEndian(entry[14..], check);
        // In the first data byte, texel 0 is nibble F and texel 1 is nibble 0, which decode to FF
        // FF FF FF and 00 00 00 00.
        file[64] = 0xF0;
        return file;
    }

    private static byte[] Rgba(int width, int height, Func<int, int, (byte R, byte G, byte B, byte A)> colour)
    {
        // Row-major RGBA, four bytes per pixel, each taken from colour(x, y).
        byte[] rgba = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                (rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]) = colour(x, y);
            }
        return rgba;
    }

    [Fact]
    public void AvTpl_KeepsEmptyEntriesAndDecodesLevel0()
    {
        AvTpl group = AvTpl.Parse(BuildGroup());

        Assert.Equal(2, group.Textures.Count);
        Assert.True(group.Textures[0].IsEmpty);
        Assert.Null(group.DecodeLevel0(group.Textures[0]));
        AvTplTexture texture = group.Textures[1];
        Assert.Equal(new AvTplTexture(1, GxTextureFormat.I4, 8, 8, 1, 64), texture);
        // 8 × 8 texels at 4 bits each make 32 bytes.
        Assert.Equal(32, group.Level0Data(texture).Length);
        byte[] pixels = group.DecodeLevel0(texture)!;
        Assert.Equal([0xFF, 0xFF, 0xFF, 0xFF, 0, 0, 0, 0], pixels[..8]);
    }

    /// <summary>
    /// Check 0x1235 no longer matches, format 7 is refused, and data at 65 needs bytes up to 97,
    /// past the 96-byte file.
    /// </summary>
    [Theory]
    [InlineData(0x1235, 0, 64, "check")]
    [InlineData(0x1234, 7, 64, "invalid format")]
    [InlineData(0x1234, 0, 65, "outside")]
    public void AvTpl_RefusesBrokenEntries(int check, int format, int offset, string message)
    {
        var error = Assert.Throws<InvalidDataException>(() => AvTpl.Parse(BuildGroup((ushort)check, format, offset)));
        Assert.Contains(message, error.Message);
    }

    /// <summary>
    /// Each case writes its hex data at the start of a zeroed level and compares rgba.Length / 2
    /// bytes from the given pixel. For example, I4 "A5" gives AA AA AA AA then 55 55 55 55, with
    /// each nibble repeated in both halves of every channel.
    /// </summary>
    [Theory]
    [InlineData(GxTextureFormat.I4, 8, 8, "A5", 0, "AAAAAAAA55555555")]
    [InlineData(GxTextureFormat.I8, 8, 4, "007F", 1, "7F7F7F7F")]
    [InlineData(GxTextureFormat.IA4, 8, 4, "3C", 0, "CCCCCC33")]
    [InlineData(GxTextureFormat.IA8, 4, 4, "4090", 0, "90909040")]
    [InlineData(GxTextureFormat.RGB565, 4, 4, "0000041F", 1, "0082FFFF")]
    [InlineData(GxTextureFormat.RGB5A3, 4, 4, "FC00", 0, "FF0000FF")]
    [InlineData(GxTextureFormat.RGB5A3, 4, 4, "3F00", 0, "FF00006D")]
    [InlineData(GxTextureFormat.RGBA8, 4, 4, "0000801100000000000000000000000000000000000000000000000000000000" + "00002233", 1, "11223380")]
    [InlineData(GxTextureFormat.CMPR, 8, 8, "FFFF00001B", 2, "9F9F9FFF")]
    [InlineData(GxTextureFormat.CMPR, 8, 8, "0000FFFF2C", 1, "7F7F7FFF00000000")]
    [InlineData(GxTextureFormat.CMPR, 8, 8, "00000000000000000000000000000000FFFF0000", 32, "FFFFFFFF")]
    public void Decode_ReadsEachFormat(GxTextureFormat format, int width, int height, string data, int pixel, string rgba)
    {
        byte[] level = new byte[GxTextureDecoder.LevelSize(format, width, height)];
        Convert.FromHexString(data).CopyTo(level, 0);

        byte[] pixels = GxTextureDecoder.Decode(format, width, height, level);

        Assert.Equal(rgba, Convert.ToHexString(pixels, pixel * 4, rgba.Length / 2));
    }

    [Fact]
    public void Decode_DropsTheOverhangOfPartialEdgeTiles()
    {
        // An I4 tile is 8 × 8 texels in 32 bytes, so 10 × 6 needs two tile columns and one row, 64
        // bytes; one 4 × 4 RGBA8 tile is also 64 bytes.
        Assert.Equal(64, GxTextureDecoder.LevelSize(GxTextureFormat.I4, 10, 6));
        Assert.Equal(64, GxTextureDecoder.LevelSize(GxTextureFormat.RGBA8, 4, 4));
        Assert.Equal((8, 4), GxTextureDecoder.TileSize(GxTextureFormat.I8));
        byte[] level = new byte[64];
        level[32 + 20] = 0x0F; // second tile, texel (1, 5): the image's (9, 5)

        byte[] pixels = GxTextureDecoder.Decode(GxTextureFormat.I4, 10, 6, level);

        Assert.Equal(10 * 6 * 4, pixels.Length);
        Assert.Equal(0xFF, pixels[(5 * 10 + 9) * 4]);
        // Only that pixel's four channels are FF, so the overhanging texels land nowhere in the
        // image.
        Assert.Equal(4, pixels.Count(b => b == 0xFF));
    }

    [Fact]
    public void Decode_RefusesColourIndexFormatsAndShortData()
    {
        Assert.False(GxTextureDecoder.CanDecode(GxTextureFormat.CI4));
        Assert.Throws<NotSupportedException>(() => GxTextureDecoder.Decode(GxTextureFormat.CI8, 8, 4, new byte[32]));
        // I8 at 8 × 8 needs two 8 × 4 tiles, 64 bytes, so 32 bytes are refused.
        Assert.Throws<ArgumentException>(() => GxTextureDecoder.Decode(GxTextureFormat.I8, 8, 8, new byte[32]));
    }

    [Fact]
    public void Encode_I4IsReadBackExactly()
    {
        // The values (x + y) × 17 reach at most 238 and are all multiples of 17, so each is a
        // nibble repeated, and alpha equals intensity; I4 therefore holds them without loss.
        byte[] rgba = Rgba(10, 6, (x, y) => ((byte)((x + y) * 17), (byte)((x + y) * 17), (byte)((x + y) * 17), (byte)((x + y) * 17)));

        byte[] level = GxTextureEncoder.Encode(GxTextureFormat.I4, 10, 6, rgba);

        Assert.Equal(64, level.Length);
        Assert.Equal(rgba, GxTextureDecoder.Decode(GxTextureFormat.I4, 10, 6, level));
    }

    [Fact]
    public void Encode_CmprKeepsTwoColourBlocksAndFlatBlocksOpaque()
    {
        // The top-left 4 × 4 block is solid green and the other blocks alternate red and blue
        // columns, so no block has more than two colours, and the test expects them back exactly
        // and opaque.
        byte[] rgba = Rgba(8, 8, (x, y) => x < 4 && y < 4 ? ((byte)0, (byte)255, (byte)0, (byte)255)
            : x % 2 == 0 ? ((byte)255, (byte)0, (byte)0, (byte)255) : ((byte)0, (byte)0, (byte)255, (byte)255));

        byte[] level = GxTextureEncoder.Encode(GxTextureFormat.CMPR, 8, 8, rgba);

        Assert.Equal(rgba, GxTextureDecoder.Decode(GxTextureFormat.CMPR, 8, 8, level));
    }

    [Fact]
    public void Halve_AveragesRoundedAndClampsAtTheEdge()
    {
        // For a 2 × 2 image, red values 0, 5, 5 and 6 sum to 16, which averages to 4. A 1 × 5
        // image becomes 1 × 2: the missing column repeats the edge, so the first pixel is
        // (0+0+2+2)/4 = 1 and the second is (4+4+4+4)/4 = 4, and the last row (9) is dropped.
        Assert.Equal([4, 0, 0, 0], GxTextureEncoder.Halve([0, 0, 0, 0, 5, 0, 0, 0, 5, 0, 0, 0, 6, 0, 0, 0], 2, 2));
        Assert.Equal([1, 0, 0, 0, 4, 0, 0, 0], GxTextureEncoder.Halve([0, 0, 0, 0, 2, 0, 0, 0, 4, 0, 0, 0, 4, 0, 0, 0, 9, 0, 0, 0], 1, 5));
        Assert.Throws<NotSupportedException>(() => GxTextureEncoder.Encode(GxTextureFormat.RGB565, 4, 4, new byte[64]));
    }

    [Fact]
    public void PngWriter_WritesChunksAPngReaderAccepts()
    {
        byte[] rgba = [1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16];

        byte[] png = PngWriter.Encode(2, 2, rgba);

        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A], png[..8]);
        List<string> types = [];
        byte[] header = [], image = [];
        // Each chunk is a length, a 4-byte type, the data and a CRC-32 over type and data, so the
        // next chunk starts 12 + length bytes on.
        for (int at = 8; at < png.Length;)
        {
            int length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            byte[] typeAndData = png[(at + 4)..(at + 8 + length)];
            Assert.Equal(Crc32.HashToUInt32(typeAndData), BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at + 8 + length)));
            string type = Encoding.ASCII.GetString(typeAndData, 0, 4);
            types.Add(type);
            if (type == "IHDR") header = typeAndData[4..];
            if (type == "IDAT") image = typeAndData[4..];
            at += 12 + length;
        }
        Assert.Equal(["IHDR", "IDAT", "IEND"], types);
        // Width 2, height 2, bit depth 8, colour type 6 (RGBA), then zero compression, filter and
        // interlace.
        Assert.Equal("00000002000000020806000000", Convert.ToHexString(header));
        using ZLibStream rows = new(new MemoryStream(image), CompressionMode.Decompress);
        using MemoryStream raw = new();
        rows.CopyTo(raw);
        // Each row is filter byte 0 followed by its eight RGBA bytes unchanged.
        Assert.Equal([0, 1, 2, 3, 4, 5, 6, 7, 8, 0, 9, 10, 11, 12, 13, 14, 15, 16], raw.ToArray());
        // A 2 × 2 image needs 16 bytes, so 12 are refused.
        Assert.Throws<ArgumentException>(() => PngWriter.Encode(2, 2, rgba[..12]));
    }
}
