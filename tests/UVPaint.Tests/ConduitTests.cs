using System.Drawing;
using Rhino;
using Rhino.Geometry;
using UVPaint.Display;
using Xunit;

namespace UVPaint.Tests;

/// <summary>What the paint preview draws by: the screen-aligned frame and the hover cursor.</summary>
public class ConduitTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has its own run.
    /// </summary>
    readonly ExampleRun _run = new();

    public void Dispose() => _run.Dispose();

    [Fact]
    public void MaskFrameLiesAlongTheScreensRightAndDown()
    {
        var doc = _run.Doc;
        var onPlane = new Point3d(2, 2, 0);
        foreach (var view in doc.Views)
        {
            var viewport = view.ActiveViewport;
            var frame = PaintConduit.MaskFrame(viewport, onPlane, Vector3d.ZAxis);
            var at = viewport.WorldToClient(onPlane);
            var right = viewport.WorldToClient(onPlane + frame.XAxis * 0.01);
            var down = viewport.WorldToClient(onPlane + frame.YAxis * 0.01);
            // Right is along screen X and level to within 1% of its own length.
            Assert.True(right.X - at.X > 0.05 && Math.Abs(right.Y - at.Y) < 0.01 * (right.X - at.X), view.ActiveViewport.Name);
            // Y is X's perpendicular on the surface, which a slanted view shows leaning.
            Assert.True(down.Y - at.Y > 2 * Math.Abs(down.X - at.X), view.ActiveViewport.Name);
            // Z is the surface's normal, either way up.
            Assert.True(Math.Abs(frame.ZAxis * Vector3d.ZAxis) > 0.999999);
        }

        // Top looks straight down: right is world X, down is world -Y; a face seen edge-on has no frame.
        var top = doc.Views.ActiveView.ActiveViewport;
        var square = PaintConduit.MaskFrame(top, onPlane, Vector3d.ZAxis);
        Assert.True(square.XAxis.X > 0.999999 && square.YAxis.Y < -0.999999);
        // X is Top's right, which a face with normal X holds only edge-on.
        Assert.False(PaintConduit.MaskFrame(top, onPlane, new Vector3d(1, 0, 0)).IsValid);
    }

    [Fact]
    public void HoveringPlaneDrawsTheCursorRingAroundThePointer()
    {
        // 21 of 256 pixels over Plane's UVs (0.4 across 4 units): a ring of 0.82 units, 33 pixels in Top.
        string still = Path.Combine(_run.Folder, "still.png"), hover = Path.Combine(_run.Folder, "hover.png");
        // One capture before the pointer is on Plane, one after, so only the cursor differs.
        _run.Type("UVPaint", "Resolution=256", "Plane", "", "", "Radius", "21", $"'Capture {still}", "move 960,520", $"'Capture {hover}", "Esc");

        using var before = new Bitmap(still);
        using var after = new Bitmap(hover);
        bool Changed(double radius, double angle)
        {
            int x = (int)Math.Round(960 + radius * Math.Cos(angle)), y = (int)Math.Round(520 + radius * Math.Sin(angle));
            return before.GetPixel(x, y) != after.GetPixel(x, y);
        }
        for (int i = 0; i < 24; i++)
        {
            // 24 directions, 15 degrees apart.
            double angle = i * Math.PI / 12;
            // 32 to 34 pixels allows for rounding the ring's 33.
            Assert.True(Changed(32, angle) || Changed(33, angle) || Changed(34, angle), $"ring at {i * 15} degrees");
            // Well inside and well outside the ring nothing else changes.
            Assert.False(Changed(20, angle) || Changed(46, angle), $"off the ring at {i * 15} degrees");
        }
    }
}
