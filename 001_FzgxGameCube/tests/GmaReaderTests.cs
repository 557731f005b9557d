/*
 * Tests GmaReader against a model archive assembled byte by byte in big-endian order. The archive
 * holds one empty slot and one model, "square", with one material and one mesh. Every display list
 * group of the mesh repeats the same four-vertex strip. Parameters switch to 16-bit fixed point,
 * set attribute and vertex flags, pick which of the four groups are present and change the
 * normals. The tests check the triangles, the vertex values, the areas, and the reason given for
 * models the reader declines.
 */
using System.Buffers.Binary;
using System.Text;
using Fzgx.GameCube.Models;

namespace Fzgx.GameCube.Tests;

public class GmaReaderTests
{
    /// <summary>
    /// Appends big-endian values and returns itself so calls chain; To pads with zeros up to an
    /// absolute length and does nothing if the list is already that long.
    /// </summary>
    private sealed class BigEndianBytes
    {
        public List<byte> Bytes { get; } = [];
        public BigEndianBytes U8(int v) { Bytes.Add((byte)v); return this; }
        public BigEndianBytes U16(int v) { Bytes.Add((byte)(v >> 8)); Bytes.Add((byte)v); return this; }
        public BigEndianBytes U32(uint v) { U16((int)(v >> 16)); return U16((int)v); }
        public BigEndianBytes F32(float v) => U32(BitConverter.SingleToUInt32Bits(v));
        public BigEndianBytes To(int length) { while (Bytes.Count < length) Bytes.Add(0); return this; }
    }

    private const uint Position = 1u << 9, Normal = 1u << 10;

    /// An archive of an empty slot and the model "square": one material (texture 7), one mesh of a
    /// unit square in the XZ plane, its four-vertex strip repeated in each display list group of the mask.
    private static byte[] BuildArchive(uint attributes = 0, uint vertexFlags = Position | Normal,
        byte groups = 1, float normalY = 1)
    {
        // Attribute bit 0 selects 16-bit values stored as value × 8191, so 1 is written as 8191
        // and read back as 1.
        bool is16Bit = (attributes & 1) != 0;
        BigEndianBytes strip = new();
        // The strip opens with 0x98 and a vertex count of 4; each vertex is x, 0, z for position
        // and 0, normalY, 0 for the normal.
        strip.U8(0).U8(0x98).U16(4);
        foreach ((float x, float z) in new[] { (0f, 0f), (1f, 0f), (0f, 1f), (1f, 1f) })
        {
            foreach (float value in new[] { x, 0, z, 0, normalY, 0 })
            {
                if (is16Bit) strip.U16((short)(value * 8191)); else strip.F32(value);
            }
        }
        strip.U8(0);
        int size = strip.Bytes.Count;

        BigEndianBytes file = new();
        // The header gives two slots, then 32, where the model bytes start; the first slot's
        // all-ones word marks it empty, and the name starts at byte 24.
        file.U32(2).U32(32).U32(uint.MaxValue).U32(0).U32(0).U32(0);
        file.Bytes.AddRange(Encoding.ASCII.GetBytes("square\0"));
        file.To(32).U32(0x4743_4D46).U32(attributes).F32(0).F32(0).F32(0).F32(1).U16(1).U16(1).U16(0);
        // The material at 96 carries texture index 7, which comes back as GmaMaterial(7).
        file.To(64).U32(96).To(96).U32(0).U16(7).To(128);
        // The mesh header at 128 has the group mask at byte 19, the vertex flags at 28 and the
        // strip size twice at 40 and 44; strips start at 128 + 96.
        file.U32(2).To(128 + 19).U8(groups).To(128 + 22).U16(0).To(128 + 28).U32(vertexFlags);
        file.To(128 + 40).U32((uint)size).U32((uint)size).To(128 + 96);
        for (int g = 0; g < 4; g++)
        {
            // With all four groups present, a 32-byte block holding the size at its offsets 8 and
            // 12 comes before the third group's strip.
            if (g == 2 && groups == 0xF)
            {
                int header = file.Bytes.Count;
                file.To(header + 8).U32((uint)size).U32((uint)size).To(header + 32);
            }
            if ((groups & (1 << g)) != 0) file.Bytes.AddRange(strip.Bytes);
        }
        return [.. file.Bytes];
    }

    [Fact]
    public void Read_KeepsEmptySlotsAndTurnsStripsIntoTriangles()
    {
        IReadOnlyList<GmaModel?> models = GmaReader.Read(BuildArchive());

        Assert.Equal(2, models.Count);
        Assert.Null(models[0]);
        GmaModel model = models[1]!;
        Assert.Equal("square", model.Name);
        Assert.Null(model.UnsupportedReason);
        Assert.Equal([new GmaMaterial(7)], model.Materials.ToArray());
        GmaMesh mesh = Assert.Single(model.Meshes);
        Assert.True(mesh.IsTwoSided);
        Assert.False(mesh.IsTranslucent);
        // Strip 0,1,2,3 gives triangles (0,1,2) and (2,1,3), each of area 0.5, for a total surface
        // area of 1.
        Assert.Equal([0, 1, 2, 2, 1, 3], mesh.Indices.ToArray());
        Assert.Equal(new System.Numerics.Vector3(1, 0, 1), mesh.Vertices[3].Position);
        Assert.Equal(1, mesh.SurfaceArea(), 5);
    }

    [Fact]
    public void Read_FlipsGroupsOneAndThreeAndReadsAllFourGroups()
    {
        GmaMesh mesh = GmaReader.Read(BuildArchive(groups: 0xF))[1]!.Meshes.Single();

        // Groups 1 and 3 have their winding reversed, giving (0,2,1),(2,3,1) shifted by 4 and by
        // 12; vertex numbering continues across groups.
        Assert.Equal([0, 1, 2, 2, 1, 3, 4, 6, 5, 6, 7, 5, 8, 9, 10, 10, 9, 11, 12, 14, 13, 14, 15, 13], mesh.Indices.ToArray());
        Assert.Equal([0, 2, 1, 2, 3, 1], GmaReader.Read(BuildArchive(groups: 2))[1]!.Meshes.Single().Indices.ToArray());
    }

    [Fact]
    public void Read_ScalesSixteenBitFixedPoint()
    {
        GmaMesh mesh = GmaReader.Read(BuildArchive(attributes: 1))[1]!.Meshes.Single();

        Assert.Equal(new System.Numerics.Vector3(1, 0, 1), mesh.Vertices[3].Position);
        Assert.Equal(new System.Numerics.Vector3(0, 1, 0), mesh.Vertices[3].Normal);
    }

    /// <summary>
    /// Attributes 8 and 16 each give a named reason. Adding flag 2 gives 0x602, and Normal without
    /// Position gives 0x400. In every case the materials are still read, but no meshes.
    /// </summary>
    [Theory]
    [InlineData(8u, Position | Normal, "skinned")]
    [InlineData(16u, Position | Normal, "effective")]
    [InlineData(0u, Position | Normal | 2u, "unknown vertex flags 0x00000602")]
    [InlineData(0u, Normal, "unknown vertex flags 0x00000400")]
    public void Read_GivesAReasonForWhatItCannotRead(uint attributes, uint vertexFlags, string reason)
    {
        GmaModel model = GmaReader.Read(BuildArchive(attributes, vertexFlags))[1]!;

        Assert.Contains(reason, model.UnsupportedReason);
        Assert.Empty(model.Meshes);
        Assert.Equal([new GmaMaterial(7)], model.Materials.ToArray());
    }

    [Fact]
    public void AreaFacing_CountsOnlyTrianglesFacingUpEnough()
    {
        GmaMesh up = GmaReader.Read(BuildArchive())[1]!.Meshes.Single();
        GmaMesh down = GmaReader.Read(BuildArchive(normalY: -1))[1]!.Meshes.Single();
        GmaMesh none = GmaReader.Read(BuildArchive(normalY: 0))[1]!.Meshes.Single();

        // At threshold 0.5 the downward square counts nothing although its area is still 1, while
        // zero normals count the whole square.
        Assert.Equal(1, up.AreaFacing(0.5), 5);
        Assert.Equal(0, down.AreaFacing(0.5), 5);
        Assert.Equal(1, down.SurfaceArea(), 5);
        Assert.Equal(1, none.AreaFacing(0.5), 5);
    }

    [Fact]
    public void Read_RefusesAModelWithoutItsMagicOrATableTooLong()
    {
        byte[] archive = BuildArchive();
        BinaryPrimitives.WriteUInt32BigEndian(archive.AsSpan(32), 0);
        Assert.Throws<InvalidDataException>(() => GmaReader.Read(archive));
        // Count bytes 0,0,1,0 mean 256 slots, far more than an 8-byte file holds.
        Assert.Throws<InvalidDataException>(() => GmaReader.Read([0, 0, 1, 0, 0, 0, 0, 0]));
    }
}
