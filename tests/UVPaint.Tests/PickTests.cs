/*
 * These tests run the UVPaint command through ExampleRun.Type, which feeds prompt answers, option
 * changes and pointer drags in order and returns the text the command printed. The tests then
 * check the document's objects, their render materials and the PNG files written to the run's
 * folder. Each test makes its own ExampleRun inside a using block. Restart is called to check that
 * a value chosen in one run is still offered in the next.
 */
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Xunit;

namespace UVPaint.Tests;

/// <summary>Starting UVPaint: picking the objects, the canvas resolution, and the material the pick paints.</summary>
public class PickTests
{
    /// <summary>
    /// First throws when no object has this name, so a renamed example object fails here rather
    /// than in a later assertion.
    /// </summary>
    static RhinoObject Named(ExampleRun run, string name) =>
        run.Doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).First(o => o.Attributes.Name == name);

    /// <summary>
    /// Reads the child in the PBR base-colour texture slot. The "as" cast gives null when that
    /// child is not a RenderTexture, which the Assert.Null checks rely on.
    /// </summary>
    static RenderTexture? BaseColor(RenderMaterial material) =>
        material.FindChild(material.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrBaseColor)) as RenderTexture;

    /// <summary>Asserts a pixel is about the brush's Crimson, well clear of the white, red or checker under it.</summary>
    static void Crimson(Color c) => Assert.True(c.R > 200 && c.G < 60 && c.B < 90, $"expected about Crimson, got {c}");

    [Fact]
    public void BareGetsAMaterialOnlyWhilePaintIsCommittedAndIsPaintedAtTheResolutionAsked()
    {
        using var run = new ExampleRun();
        // The first two UVPaint runs end at the pick, one with an empty answer and one with Esc.
        // The third refuses 32 and 10000, takes 256, picks Bare, and is escaped at the paint
        // prompt.
        var said = run.Type("UVPaint", "", "UVPaint", "Esc", "UVPaint", "Resolution=32", "Resolution=10000", "Resolution=256", "Bare", "", "", "Paint Anyway", "Esc");

        // Only the text printed before Resolution=32 appears is searched, so this covers just the
        // two runs that were ended at the pick.
        Assert.DoesNotContain("Drag to paint", said.Substring(0, said.IndexOf("Resolution=32")));
        Assert.Contains("The number must be at least 64.", said);
        // Both refused values leave the resolution as it was, so the prompt that follows still
        // offers 2048.
        Assert.Contains("The number must be at most 8192.\nSelect the objects to paint ( Resolution=2048 )", said);
        Assert.Contains("so it now has 'UVPaint Bare'", said);
        var bare = Named(run, "Bare");
        // Esc at the paint prompt takes the material back, even though the command said Bare now
        // had one, and leaves no 'UVPaint Bare' in the document.
        Assert.Null(bare.RenderMaterial);
        Assert.DoesNotContain(run.Doc.RenderMaterials, m => m.Name == "UVPaint Bare");

        // No Resolution is typed here, so the 256 accepted in the previous run is used, as the
        // size check below shows.
        run.Type("UVPaint", "Bare", "", "", "Paint Anyway", "drag 1300,720 1340,720 1380,720 1420,720", "");
        Assert.Equal("UVPaint Bare", bare.RenderMaterial.Name);
        // Bare had no texture to take a file name from, so the file is named after the BaseColor
        // slot.
        Assert.Equal(Path.Combine(run.Folder, "BaseColor_UVPaint.png"), BaseColor(bare.RenderMaterial)!.Filename);
        using (var painted = run.Picture("BaseColor_UVPaint.png"))
        {
            Assert.Equal(new Size(256, 256), painted.Size);
            // Pixel (128,128) is the centre of the 256 by 256 texture.
            Crimson(painted.GetPixel(128, 128));
        }

        run.Restart();
        // After a restart the prompt still offers 256, so the accepted resolution is kept between
        // sessions.
        Assert.Contains("Select the objects to paint ( Resolution=256 )", run.Type("UVPaint", "Esc"));
    }

    [Fact]
    public void PaintingTheSheetsBlueFaceChangesOnlyBlue()
    {
        // Blue rather than the offered Red: Red is also the Sheet's own material, so only Blue tells a face's material from the object's.
        using var run = new ExampleRun();
        var said = run.Type("UVPaint", "Resolution=256", "Sheet", "", "Material=Blue", "", "", "Paint Anyway", "drag 1060,720 1100,720 1140,720 1180,720", "");

        // The material prompt lists each face material with its face count and offers the object's
        // own Red by default.
        Assert.Contains("   Red   (1 face)\n   Blue   (1 face)\nWhich material should this paint? Enter when done ( Material=Red )", said);
        Assert.Contains("painting Blue on 1 of the object's faces.", said);
        var sheet = Named(run, "Sheet");
        // Per-face materials are read through BrepFace component indexes. Face 0 keeps Red with no
        // base colour, and face 1 wears Blue with the painted file.
        var red = sheet.GetRenderMaterial(new ComponentIndex(ComponentIndexType.BrepFace, 0));
        var blue = sheet.GetRenderMaterial(new ComponentIndex(ComponentIndexType.BrepFace, 1));
        Assert.Equal(("Red", "Blue"), (red.Name, blue.Name));
        Assert.Equal(Path.Combine(run.Folder, "BaseColor_UVPaint.png"), BaseColor(blue)!.Filename);
        Assert.Null(BaseColor(red));
        using var painted = run.Picture("BaseColor_UVPaint.png");
        Crimson(painted.GetPixel(128, 128));
    }

    [Fact]
    public void PlaneAndTwinArePaintedOnOneCanvasIntoCanvasItself()
    {
        using var run = new ExampleRun();
        // This run only sets the resolution to 256. The objects are then preselected, so the empty
        // answer below accepts that selection.
        run.Type("UVPaint", "Resolution=256", "Esc");
        foreach (var name in new[] { "Plane", "Twin", "Sheet" })
            run.Doc.Objects.Select(Named(run, name).Id);
        var said = run.Type("UVPaint", "", "drag 960,480 1000,480 1040,480 1080,480 1120,480 1160,480", "");

        Assert.Contains("3 objects picked; they are painted together.", said);
        Assert.Contains("'Sheet' wears 'Red' rather than 'Canvas', so it is left out", said);
        Assert.Contains("painting 2 objects that share 'Canvas'", said);
        Assert.Contains("BaseColor committed to material 'Canvas' and", said);
        // Plane and Twin are both picked, so the stroke is committed into Canvas itself and no
        // "(UVPaint)" copy appears.
        Assert.DoesNotContain(run.Doc.RenderMaterials, m => m.Name.Contains("(UVPaint)"));
        var canvas = Named(run, "Twin").RenderMaterial;
        // Assert.Same checks that both objects still hold one shared material instance.
        Assert.Same(canvas, Named(run, "Plane").RenderMaterial);
        Assert.Equal(Path.Combine(run.Folder, "canvas-checker_UVPaint.png"), BaseColor(canvas)!.Filename);

        // One drag from Plane across to Twin paints both: Plane's texels on the left of the texture, Twin's on the right.
        using var painted = run.Picture("canvas-checker_UVPaint.png");
        // Pixels 80 and 176 lie on either side of the texture's middle column at 128.
        Crimson(painted.GetPixel(80, 128));
        Crimson(painted.GetPixel(176, 128));
    }

    [Fact]
    public void PaintingAFaceMaterialJoinsTheObjectsWearingItAndLeavesOneNotPickedAlone()
    {
        using var run = new ExampleRun();
        // Twin wears the Sheet's own material, Plane and Box the Blue of its second face.
        var blue = run.Doc.RenderMaterials.First(m => m.Name == "Blue");
        // Twin is given Red, and Plane and Box are given Blue. Box is not picked below.
        Named(run, "Twin").Attributes.RenderMaterial = run.Doc.RenderMaterials.First(m => m.Name == "Red");
        Named(run, "Plane").Attributes.RenderMaterial = blue;
        Named(run, "Box").Attributes.RenderMaterial = blue;
        var said = run.Type("UVPaint", "Resolution=256", "Sheet Twin Plane", "", "Material=Blue", "", "", "Paint Anyway",
            "drag 1060,720 1100,720 1140,720 1180,720", "");

        Assert.Contains("'Twin' wears 'Red' rather than 'Blue', so it is left out", said);
        Assert.Contains("painting 2 objects that share 'Blue'", said);
        Assert.Contains("'Blue' is used by 2 objects, so painting into a copy", said);
        // Box still holds the original Blue, which has no base-colour texture, so the paint went
        // into a copy.
        Assert.Same(blue, Named(run, "Box").RenderMaterial);
        Assert.Null(BaseColor(blue));
    }
}
