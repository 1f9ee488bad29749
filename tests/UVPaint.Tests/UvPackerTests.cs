/*
 * These tests check UvPacker.Pack on meshes of squares built with AddSquare, whose UVs cover the
 * whole unit square unless a u range is given, so unpacked squares overlap. Pack returns a new
 * mesh and reports how many islands it found. TouchingShare measures how much of a layout touches
 * within a tolerance.
 */
using Rhino.Geometry;
using UVPaint.Core;
using Xunit;
using static UVPaint.Tests.TestPaint;

namespace UVPaint.Tests;

public class UvPackerTests
{
    /// <summary>
    /// Islands must end at least Gap apart, and at least Gap / 2 from the unit square's edges.
    /// </summary>
    const double Gap = 1.0 / 30;

    /// <summary>The UV box of the square whose vertices start at first: min u, min v, max u, max v.</summary>
    static double[] Box(Mesh mesh, int first)
    {
        // AddSquare adds four UVs for each square, so the first square starts at index 0 and the
        // second at index 4.
        var uvs = Enumerable.Range(first, 4).Select(i => mesh.TextureCoordinates[i]).ToList();
        return new double[] { uvs.Min(p => p.X), uvs.Min(p => p.Y), uvs.Max(p => p.X), uvs.Max(p => p.Y) };
    }

    [Fact]
    public void OverlappingIslandsEndApartInsideTheSquareWithTheGap()
    {
        var mesh = new Mesh().AddSquare(0, 1).AddSquare(3, 1);
        var packed = UvPacker.Pack(mesh, Gap, out int islands, out _);

        Assert.Equal(2, islands);
        var a = Box(packed, 0);
        var b = Box(packed, 4);
        foreach (var box in new[] { a, b })
        {
            Assert.True(box[0] >= Gap / 2 - 1e-6 && box[1] >= Gap / 2 - 1e-6, "inside the margin");
            Assert.True(box[2] <= 1 - Gap / 2 + 1e-6 && box[3] <= 1 - Gap / 2 + 1e-6, "inside the margin");
        }
        // The largest separation along u or v. A positive value means the two boxes do not overlap
        // on that axis.
        double apart = Math.Max(Math.Max(b[0] - a[2], a[0] - b[2]), Math.Max(b[1] - a[3], a[1] - b[3]));
        Assert.True(apart >= Gap - 1e-6, $"islands {apart} apart");
        // Vertex 6 of the input still has u 1, so Pack left the mesh it was given unchanged.
        Assert.Equal(1f, mesh.TextureCoordinates[6].X);
    }

    [Fact]
    public void IslandSizeFollowsTheSurface()
    {
        var packed = UvPacker.Pack(new Mesh().AddSquare(0, 1).AddSquare(3, 2), Gap, out _, out _);

        var small = Box(packed, 0);
        var large = Box(packed, 4);
        // The squares' sides are 1 and 2, so the packed UV widths should differ by a factor of 2,
        // to three decimals.
        Assert.Equal(2, (large[2] - large[0]) / (small[2] - small[0]), 3);
    }

    [Fact]
    public void TouchingIslandsAreFoundAndPackingSeparatesThem()
    {
        // The two squares' UVs meet along u 0.5.
        var touching = new Mesh().AddSquare(0, 1, 0, 0.5).AddSquare(3, 1, 0.5, 1);

        Assert.True(UvPacker.TouchingShare(touching, 1.0 / 120) > 0.05);
        Assert.Equal(0, UvPacker.TouchingShare(UvPacker.Pack(touching, Gap, out _, out _), 1.0 / 120));
    }
}
