using System.Drawing;
using Rhino.Geometry;
using UVPaint.Core;
using Xunit;
using Brush = UVPaint.Core.Brush;

namespace UVPaint.Tests;

/// <summary>What the paint tests share: square meshes, a seeded canvas, a brush that lays dabs as a stroke does.</summary>
static class TestPaint
{
    /// <summary>Adds a square of the given side at x on the XY plane, its UVs spanning u0..u1 by 0..1.</summary>
    public static Mesh AddSquare(this Mesh mesh, double x, double side, double u0 = 0, double u1 = 1)
    {
        // Index of the square's first vertex; the face refers to these four.
        int a = mesh.Vertices.Count;
        mesh.Vertices.Add(x, 0, 0);
        mesh.Vertices.Add(x + side, 0, 0);
        mesh.Vertices.Add(x + side, side, 0);
        mesh.Vertices.Add(x, side, 0);
        // One texture coordinate per vertex, in the same order.
        mesh.TextureCoordinates.Add(u0, 0);
        mesh.TextureCoordinates.Add(u1, 0);
        mesh.TextureCoordinates.Add(u1, 1);
        mesh.TextureCoordinates.Add(u0, 1);
        mesh.Faces.AddFace(a, a + 1, a + 2, a + 3);
        return mesh;
    }

    public static PaintCanvas Canvas(Color seed)
    {
        var canvas = new PaintCanvas(64, 64, "test");
        canvas.Seed(seed);
        return canvas;
    }

    /// <summary>A Crimson brush with its defaults, over a unit square, set up as a session does.</summary>
    public static Brush CrimsonBrush(PaintCanvas canvas) => new Brush
    {
        Color = Color.Crimson,
        RadiusPixels = 8,
        Wrap = false,
        Surface = UvSurface.Build(new Mesh().AddSquare(0, 1), canvas.Width, canvas.Height),
    };

    /// <summary>One stroke of one dab at (u, v), on a data channel when asked.</summary>
    public static void Stroke(this Brush brush, PaintCanvas canvas, double u, double v, bool data = false)
    {
        // History opens before the paint and closes after the dab, as around a session's stroke.
        canvas.BeginStrokeHistory();
        canvas.BeginStrokePaint();
        brush.DabCentre = new Point3d(u, v, 0);
        // Radius as a share of the unit square: 8 pixels on 64 is 0.125.
        brush.WorldRadius = (double)brush.RadiusPixels / canvas.Width;
        brush.Dab(canvas, u, v, data);
        canvas.EndStrokeHistory();
    }

    public static Color At(this PaintCanvas canvas, double u, double v)
    {
        // Four bytes per pixel in rows of Width, so pixel (x,y) starts at byte (y·Width + x)·4.
        int i = (Brush.UvToPixelY(v, canvas.Height) * canvas.Width + Brush.UvToPixelX(u, canvas.Width)) * 4;
        var p = canvas.Pixels;
        // The bytes run blue, green, red, alpha.
        return Color.FromArgb(p[i + 3], p[i + 2], p[i + 1], p[i]);
    }

    /// <summary>Each channel within two steps of the expected colour.</summary>
    public static void Near(Color expected, Color actual)
    {
        Assert.True(Math.Abs(expected.R - actual.R) <= 2 && Math.Abs(expected.G - actual.G) <= 2 && Math.Abs(expected.B - actual.B) <= 2,
            $"expected about {expected}, got {actual}");
    }
}
