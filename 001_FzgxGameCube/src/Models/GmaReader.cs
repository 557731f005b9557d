/*
 * Parses a model archive into a list with one entry per slot: null for an empty slot, otherwise a
 * model with its bounding sphere, material references and triangle meshes. Read walks the slot
 * table and ReadModel reads each model's header and materials. ReadMesh then reads each mesh
 * header and up to four display-list groups, and ReadStripGroup turns their triangle strips into
 * indexed triangles. A model this reader cannot handle comes back with no meshes and a reason
 * string, while data that runs past the buffer or holds an unknown strip command throws.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.IO;
using System.Numerics;
using System.Runtime.CompilerServices;
using Fzgx.GameCube.Io;

namespace Fzgx.GameCube.Models;

/// <summary>Reads the GCMF geometry models of a GMA archive.</summary>
public static class GmaReader
{
    /// <summary>
    /// Bits of a mesh's vertex descriptor; each set bit adds a field to every vertex, in the order
    /// ReadVertex reads them.
    /// </summary>
    [Flags]
    private enum VertexFlags : uint
    {
        MatrixIndex = 1u << 0,
        Position = 1u << 9,
        Normal = 1u << 10,
        Color = 1u << 11,
        Uv0 = 1u << 13,
        Uv1 = 1u << 14,
        Uv2 = 1u << 15,
        NormalBinormalTangent = 1u << 25,
    }

    private const uint GcmfMagic = 0x4743_4D46;
    private const uint Attribute16Bit = 1u;
    private const uint AttributeSkin = 8u;
    private const uint AttributeEffective = 16u;
    private const uint RenderTwoSided = 2u;
    private const VertexFlags KnownVertexFlags =
        VertexFlags.MatrixIndex | VertexFlags.Position | VertexFlags.Normal | VertexFlags.Color
        | VertexFlags.Uv0 | VertexFlags.Uv1 | VertexFlags.Uv2 | VertexFlags.NormalBinormalTangent;

    public static IReadOnlyList<GmaModel?> Read(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        BigEndianReader reader = new(data);
        int count = reader.ReadInt32();
        int contentBase = reader.ReadInt32();
        // The header holds the slot count and the base that model offsets are relative to;
        // widening to long keeps count times 8 from overflowing.
        if (count < 0 || 8L + count * 8L > data.Length || contentBase is < 0 || contentBase > data.Length)
        {
            throw new InvalidDataException($"Model count {count} or model base 0x{contentBase:X} does not fit the file.");
        }

        int entries = 8 + count * 8;
        List<GmaModel?> models = new(count);
        for (int i = 0; i < count; i++)
        {
            // Slots are 8 bytes each: the model offset from contentBase, then the name offset from
            // the end of the slot table, where the names start.
            reader.Position = 8 + i * 8;
            int offset = reader.ReadInt32();
            int nameOffset = reader.ReadInt32();
            // An offset of -1 with name offset 0 marks an empty slot, which stays in the list as
            // null so that indices still match slot numbers.
            if (offset == -1 && nameOffset == 0)
            {
                models.Add(null);
                continue;
            }
            reader.Position = entries + nameOffset;
            string name = reader.ReadCString();
            models.Add(ReadModel(data, contentBase + offset, name));
        }
        return models;
    }

    private static GmaModel ReadModel(byte[] data, int start, string name)
    {
        BigEndianReader reader = new(data) { Position = start };
        if (reader.ReadUInt32() != GcmfMagic)
        {
            throw new InvalidDataException($"Model '{name}' at 0x{start:X} does not start with GCMF.");
        }
        uint attributes = reader.ReadUInt32();
        Vector3 radiusCenter = new(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        float radius = reader.ReadSingle();
        ushort materialCount = reader.ReadUInt16();
        ushort opaqueCount = reader.ReadUInt16();
        ushort translucentCount = reader.ReadUInt16();

        reader.Position = start + 32;
        int geometryOffset = reader.ReadInt32();

        // Materials follow the 64-byte model header, 32 bytes each; only the ushort at +4 of each
        // is kept.
        reader.Position = start + 64;
        ImmutableArray<GmaMaterial>.Builder materials = ImmutableArray.CreateBuilder<GmaMaterial>(materialCount);
        for (int m = 0; m < materialCount; m++)
        {
            int materialStart = reader.Position;
            reader.Position = materialStart + 4;
            materials.Add(new GmaMaterial(reader.ReadUInt16()));
            reader.Position = materialStart + 32;
        }

        if ((attributes & (AttributeSkin | AttributeEffective)) != 0)
        {
            return new GmaModel(name, radiusCenter, radius, materials.MoveToImmutable(),
                ImmutableArray<GmaMesh>.Empty, "skinned or effective model (indexed vertices) is not supported yet");
        }

        reader.Position = start + geometryOffset;
        bool is16Bit = (attributes & Attribute16Bit) != 0;
        ImmutableArray<GmaMesh>.Builder meshes = ImmutableArray.CreateBuilder<GmaMesh>(opaqueCount + translucentCount);
        // Meshes lie back to back, and each ReadMesh leaves the reader at the next one; the first
        // opaqueCount meshes are opaque, the rest translucent, and one unsupported mesh drops
        // every mesh of the model.
        for (int d = 0; d < opaqueCount + translucentCount; d++)
        {
            GmaMesh? mesh = ReadMesh(reader, is16Bit, isTranslucent: d >= opaqueCount, out string? failure);
            if (mesh is null)
            {
                return new GmaModel(name, radiusCenter, radius, materials.MoveToImmutable(),
                    ImmutableArray<GmaMesh>.Empty, failure);
            }
            meshes.Add(mesh);
        }
        return new GmaModel(name, radiusCenter, radius, materials.MoveToImmutable(), meshes.MoveToImmutable(), null);
    }

    private static GmaMesh? ReadMesh(BigEndianReader reader, bool is16Bit, bool isTranslucent, out string? unsupported)
    {
        int start = reader.Position;
        uint renderFlags = reader.ReadUInt32();
        // Mesh header fields sit at fixed offsets: render flags at +0, group bits at +19, material
        // at +22, vertex flags at +28, and the sizes of groups 0 and 1 at +40 and +44; the header
        // is 96 bytes long.
        reader.Position = start + 19;
        byte displayLists = reader.ReadByte();
        reader.Position = start + 22;
        ushort materialIndex = reader.ReadUInt16();
        reader.Position = start + 28;
        VertexFlags vertexFlags = (VertexFlags)reader.ReadUInt32();
        reader.Position = start + 40;
        List<int> displayListSizes = [reader.ReadInt32(), reader.ReadInt32()];
        reader.Position = start + 96;

        // A mesh without positions, or with any bit outside KnownVertexFlags, is reported instead
        // of read, because ReadVertex only knows the sizes of the known fields.
        if ((vertexFlags & unchecked((VertexFlags)~(uint)KnownVertexFlags)) != 0
            || (vertexFlags & VertexFlags.Position) == 0)
        {
            unsupported = $"mesh with unknown vertex flags 0x{(uint)vertexFlags:X8}";
            return null;
        }

        ImmutableArray<GmaVertex>.Builder vertices = ImmutableArray.CreateBuilder<GmaVertex>();
        ImmutableArray<int>.Builder indices = ImmutableArray.CreateBuilder<int>();
        for (int g = 0; g < 4; g++)
        {
            // Groups 2 and 3 exist only when all four low bits of displayLists are set; a 32-byte
            // header then comes before them and gives their sizes at +8 and +12.
            if (g == 2)
            {
                if ((displayLists & 0xF) != 0xF)
                {
                    break;
                }
                int groupStart = reader.Position;
                reader.Position = groupStart + 8;
                displayListSizes.Add(reader.ReadInt32());
                displayListSizes.Add(reader.ReadInt32());
                reader.Position = groupStart + 32;
            }
            if ((displayLists & (1 << g)) == 0)
            {
                continue;
            }
            // Position is set to groupEnd afterwards, so padding after the strips or an early zero
            // command does not shift the next group; groups 1 and 3 get reversed winding.
            int groupEnd = reader.Position + displayListSizes[g];
            ReadStripGroup(reader, groupEnd, vertexFlags, is16Bit, g is 1 or 3, vertices, indices);
            reader.Position = groupEnd;
        }

        unsupported = null;
        // 0xFFFF in the material field means no material and becomes -1.
        return new GmaMesh(materialIndex == ushort.MaxValue ? -1 : materialIndex, isTranslucent,
            (renderFlags & RenderTwoSided) != 0, vertices.ToImmutable(), indices.ToImmutable());
    }

    private static void ReadStripGroup(BigEndianReader reader, int groupEnd, VertexFlags flags,
        bool is16Bit, bool flip, ImmutableArray<GmaVertex>.Builder vertices, ImmutableArray<int>.Builder indices)
    {
        reader.ReadByte(); // group header zero
        while (reader.Position < groupEnd)
        {
            byte op = reader.ReadByte();
            if (op == 0)
            {
                break;
            }
            // 0x98 and 0x99 are read the same way: a vertex count, then that many vertices.
            if (op is not (0x98 or 0x99))
            {
                throw new InvalidDataException($"Unknown strip command 0x{op:X2} at 0x{reader.Position - 1:X}.");
            }
            ushort count = reader.ReadUInt16();
            // Vertices are appended per strip and never shared between strips, so this strip's
            // indices start at the count before it.
            int firstVertex = vertices.Count;
            for (int v = 0; v < count; v++)
            {
                vertices.Add(ReadVertex(reader, flags, is16Bit));
            }
            // A strip of n vertices gives n - 2 triangles, and every odd triangle swaps its first
            // two indices to keep one winding. For n = 4 this gives (0,1,2) and (2,1,3), or
            // (0,2,1) and (2,3,1) with flip, each offset by firstVertex. Strips shorter than 3 add
            // vertices but no triangles.
            for (int i = 0; i + 2 < count; i++)
            {
                (int a, int b, int c) = i % 2 == 0 ? (i, i + 1, i + 2) : (i + 1, i, i + 2);
                if (flip)
                {
                    (b, c) = (c, b);
                }
                indices.AddRange(firstVertex + a, firstVertex + b, firstVertex + c);
            }
        }
    }

    private static GmaVertex ReadVertex(BigEndianReader reader, VertexFlags flags, bool is16Bit)
    {
        if (flags.HasFlag(VertexFlags.MatrixIndex))
        {
            reader.ReadByte();
        }
        Vector3 position = new(Number(reader, is16Bit), Number(reader, is16Bit), Number(reader, is16Bit));

        Vector3 normal = flags.HasFlag(VertexFlags.Normal)
            ? new Vector3(Number(reader, is16Bit), Number(reader, is16Bit), Number(reader, is16Bit))
            : Vector3.Zero;
        if (flags.HasFlag(VertexFlags.NormalBinormalTangent))
        {
            // Normal, binormal and tangent data is skipped as a fixed 36 bytes in both number
            // formats.
            reader.ReadBytes(36);
        }
        uint rgba = flags.HasFlag(VertexFlags.Color) ? reader.ReadUInt32() : uint.MaxValue;
        Vector2 uv0 = flags.HasFlag(VertexFlags.Uv0) ? new Vector2(Number(reader, is16Bit), Number(reader, is16Bit)) : Vector2.Zero;
        Vector2 uv1 = flags.HasFlag(VertexFlags.Uv1) ? new Vector2(Number(reader, is16Bit), Number(reader, is16Bit)) : Vector2.Zero;
        Vector2 uv2 = flags.HasFlag(VertexFlags.Uv2) ? new Vector2(Number(reader, is16Bit), Number(reader, is16Bit)) : Vector2.Zero;
        return new GmaVertex(position, normal, rgba, uv0) { Uv1 = uv1, Uv2 = uv2 };
    }

    private static float Number(BigEndianReader reader, bool is16Bit)
    {
        if (!is16Bit)
        {
            return reader.ReadSingle();
        }
        // 16-bit values are signed and scaled by 1/8191: 8191 gives 1.0 and -16382 gives -2.0, so
        // the range is about -4 to 4.
        return reader.ReadInt16() / 8191f;
    }
}
