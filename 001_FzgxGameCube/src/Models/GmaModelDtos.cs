/*
 * Immutable records describe a loaded GMA model: its materials, meshes of indexed vertices, bounds
 * and an optional unsupported reason. Meshes can total their triangle area, either overall or only
 * for triangles whose mean normal Y reaches a threshold.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace Fzgx.GameCube.Models;

public readonly record struct GmaVertex(Vector3 Position, Vector3 Normal, uint Color, Vector2 Uv)
{
    public Vector2 Uv1 { get; init; }
    public Vector2 Uv2 { get; init; }
}

public readonly record struct GmaMaterial(int TextureIndex);

public sealed record GmaMesh(int MaterialIndex, bool IsTranslucent, bool IsTwoSided, ImmutableArray<GmaVertex> Vertices, ImmutableArray<int> Indices)
{
    /// <summary>
    /// Negative infinity lets every triangle pass the facing test.
    /// </summary>
    public double SurfaceArea() => AreaFacing(double.NegativeInfinity);

    /// <summary>
    /// Reads Indices three at a time as triangles and sums their areas, skipping triangles whose
    /// mean vertex-normal Y is below minNormalY.
    /// </summary>
    public double AreaFacing(double minNormalY)
    {
        double area = 0;
        for (int i = 0; i < Indices.Length; i += 3)
        {
            GmaVertex a = Vertices[Indices[i]];
            GmaVertex b = Vertices[Indices[i + 1]];
            GmaVertex c = Vertices[Indices[i + 2]];
            Vector3 normal = a.Normal + b.Normal + c.Normal;
            // A zero summed normal gives no direction, so such triangles are always counted; the
            // mean Y comes from unnormalized normals.
            if (normal != Vector3.Zero && normal.Y / 3f < minNormalY)
                continue;
            // Half the cross-product length: corners (0,0,0), (1,0,0), (0,0,1) give length 1, so
            // area 0.5.
            area += Vector3.Cross(b.Position - a.Position, c.Position - a.Position).Length() / 2f;
        }

        return area;
    }
}

public sealed record GmaModel(string Name, Vector3 BoundingCenter, float BoundingRadius, ImmutableArray<GmaMaterial> Materials, ImmutableArray<GmaMesh> Meshes, string? UnsupportedReason);
