using System.Drawing;
using Rhino.Render;
using Xunit;

namespace UVPaint.Tests;

/// <summary>The first thing a new user does: pick Plane, take the texture offered, drag across it, Enter.</summary>
public class FirstStrokeTests
{
    [Fact]
    public void AStrokeAcrossPlaneIsCommittedInCrimsonOverTheChecker()
    {
        using var run = new ExampleRun();
        var said = run.Type("UVPaint", "Resolution=256", "Plane", "", "", "drag 890,480 960,480 1030,480", "");

        // A copy, because Plane shares Canvas with Twin.
        Assert.Contains("UVPaint: BaseColor committed to material 'Canvas (UVPaint)'", said);
        var plane = run.Doc.Objects.GetObjectList(new Rhino.DocObjects.ObjectEnumeratorSettings()).First(o => o.Attributes.Name == "Plane");
        var slot = plane.RenderMaterial.FindChild(plane.RenderMaterial.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrBaseColor));
        var file = ((RenderTexture)slot).Filename;
        Assert.Equal(Path.Combine(run.Folder, "canvas-checker_UVPaint.png"), file);

        using var painted = run.Picture("canvas-checker_UVPaint.png");
        using var checker = run.Picture("canvas-checker.png");
        // The committed file is at the resolution asked for.
        Assert.Equal(256, painted.Width);
        // The middle of the drag, 960,480, lands on texel 64,128.
        TestPaint.Near(Color.Crimson, painted.GetPixel(64, 128));
        // Twin's part of the texture is left as it was.
        Assert.Equal(checker.GetPixel(192, 128).ToArgb(), painted.GetPixel(192, 128).ToArgb());
    }
}
