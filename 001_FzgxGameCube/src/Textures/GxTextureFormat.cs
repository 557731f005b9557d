namespace Fzgx.GameCube.Textures;

// GameCube GX image formats. Images are stored in tiles: 4 bit formats and
// CMPR use eight by eight texel tiles, 8 bit formats eight by four, and the
// rest four by four. Multi-byte texels are stored big-endian. Not every
// format can be decoded, see GxTextureDecoder.CanDecode.
public enum GxTextureFormat : byte
{
    /// <summary>Luminance, nibble per texel.</summary>
    I4 = 0,

    /// <summary>Luminance, byte per texel.</summary>
    I8 = 1,

    /// <summary>Luminance and alpha, one nibble each.</summary>
    IA4 = 2,

    /// <summary>Luminance and alpha.</summary>
    IA8 = 3,

    /// <summary>Colour, 5 bits of red and blue, 6 of green.</summary>
    RGB565 = 4,

    /// <summary>Colour, either 15 bits opaque or 12 bits with 3 bits of alpha.</summary>
    RGB5A3 = 5,

    /// <summary>Colour with alpha, split across two sub-blocks of a tile.</summary>
    RGBA8 = 6,

    /// <summary>Four bit indices into a colour table.</summary>
    CI4 = 8,

    /// <summary>Eight bit indices into a colour table.</summary>
    CI8 = 9,

    /// <summary>Compressed blocks, two bit indices into a four entry palette.</summary>
    CMPR = 14,
}
