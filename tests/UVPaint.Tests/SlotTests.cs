/*
 * These tests cover which PBR slots a stroke paints, the question asked when UVs overlap, what a
 * canvas starts from, and switching slots during a session. Each test first changes the example
 * document, for example a mapping channel or a deleted file, then drives UVPaint and checks the
 * messages, the material's textures and the PNG files written.
 */
using System.Drawing;
using Rhino.DocObjects;
using Rhino.Render;
using Xunit;
using Slot = Rhino.Render.RenderMaterial.StandardChildSlots;

namespace UVPaint.Tests;

/// <summary>Which slots a stroke paints, the UV question before painting, what the canvas starts from, and switching slots.</summary>
public class SlotTests
{
    static RhinoObject Find(ExampleRun run, string name) =>
        run.Doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).First(o => o.Attributes.Name == name);

    /// <summary>
    /// Calls are made on the object's RenderMaterial directly, so the object must already wear a
    /// material. A slot holding no RenderTexture gives null.
    /// </summary>
    static RenderTexture? Texture(RhinoObject obj, Slot slot) =>
        obj.RenderMaterial.FindChild(obj.RenderMaterial.TextureChildSlotName(slot)) as RenderTexture;

    [Fact]
    public void AllOnPackedBoxPaintsEverySlotOnItsChannelDataInGreyTilingBakedIn()
    {
        using var run = new ExampleRun();
        var box = Find(run, "Box");
        // Moving Bump to mapping channel 2 makes it differ from BaseColor's channel 1. That is why
        // Bump is left out and no crate-bump_UVPaint.png is written.
        Texture(box, Slot.PbrBump)!.SetMappingChannel(2, RenderContent.ChangeContexts.Program);
        // Box's UVs overlap, so the command offers Pack UVs. Choosing it stores a mapping mesh in
        // channel 1, which the check that follows reads back.
        var said = run.Type("UVPaint", "Resolution=256", "Box", "", "", "Pack UVs", "drag 1300,480 1360,480 1420,480", "");

        Assert.Contains("Choose ( [Pack UVs]  [Paint Anyway] )", said);
        Assert.Contains("UVPaint: packed 6 UV islands", said);
        Assert.True(box.GetTextureMapping(1, out _).TryGetMappingMesh(out _));
        Assert.Contains("Bump reads mapping channel 2 and BaseColor reads 1, so it is left out", said);
        Assert.Contains("UVPaint: Roughness > color-one committed alongside it.", said);
        Assert.Contains("UVPaint: Roughness > color-two committed alongside it.", said);
        Assert.False(File.Exists(Path.Combine(run.Folder, "crate-bump_UVPaint.png")));

        // Committed at repeat 1x1, with the source's 2x2 tiling baked in: its dark line every 64 pixels now falls every 32.
        var colour = Texture(box, Slot.PbrBaseColor)!;
        Assert.Equal(Path.Combine(run.Folder, "crate-color_UVPaint.png"), colour.Filename);
        Assert.Equal(1.0, colour.GetRepeat().X);
        using var painted = run.Picture("crate-color_UVPaint.png");
        // Pixel x 32 falls on one of the baked dark lines, and x 48 falls midway between two of
        // them.
        Assert.Equal(Color.FromArgb(90, 55, 25).ToArgb(), painted.GetPixel(32, 20).ToArgb());
        Assert.Equal(Color.FromArgb(179, 115, 60).ToArgb(), painted.GetPixel(48, 20).ToArgb());

        // Where the base colour is fully Crimson, both roughness images hold its luma.
        var best = new Point();
        // Scans every texel row by row for the one nearest Crimson by Off. The strict less-than
        // keeps the first texel found when two are equally near.
        for (var y = 0; y < 256; y++)
            for (var x = 0; x < 256; x++)
                if (Off(painted.GetPixel(x, y)) < Off(painted.GetPixel(best.X, best.Y))) best = new Point(x, y);
        TestPaint.Near(Color.Crimson, painted.GetPixel(best.X, best.Y));
        foreach (var file in new[] { "crate-rough-a_UVPaint.png", "crate-rough-b_UVPaint.png" })
        {
            using var rough = run.Picture(file);
            var c = rough.GetPixel(best.X, best.Y);
            // 65 is Crimson's luma with Rec. 709 weights: 0.2126 × 220 + 0.7152 × 20 + 0.0722 × 60
            // ≈ 65.4. The test allows 4 either way.
            Assert.True(c.R == c.G && c.G == c.B && Math.Abs(c.R - 65) <= 4, $"{file}: {c}");
        }

        // The packed UVs no longer overlap, so the next run asks nothing.
        said = run.Type("UVPaint", "Box", "", "", "Esc");
        // After packing, a second run on Box goes straight to the paint prompt without the Pack
        // UVs question.
        Assert.DoesNotContain("Pack UVs", said);
        Assert.Contains("Drag to paint BaseColor", said);
    }

    /// <summary>
    /// Off is the sum of each channel's distance from Crimson's 220, 20, 60.
    /// </summary>
    static int Off(Color c) => Math.Abs(c.R - 220) + Math.Abs(c.G - 20) + Math.Abs(c.B - 60);

    [Fact]
    public void NoneFallsBackToAllOneTickedTargetIsPaintedAndPaintAnywayLeavesTheMapping()
    {
        using var run = new ExampleRun();
        // Deleting the Bump file makes reading it back fail, so that slot starts from a blank
        // canvas.
        File.Delete(Path.Combine(run.Folder, "crate-bump.png"));
        // Choosing None under Targets falls back to painting all four slots.
        var said = run.Type("UVPaint", "Resolution=256", "Box", "", "Targets", "None", "", "Paint Anyway", "Esc");

        Assert.Contains("UVPaint: painting 4 slots together, showing BaseColor:", said);
        Assert.Contains("UVPaint: could not read back the existing Bump texture; starting from a blank canvas.", said);
        Assert.Contains("Drag to paint BaseColor", said);
        // Paint Anyway leaves the UVs as they are, so no mapping is stored in channel 1.
        Assert.Null(Find(run, "Box").GetTextureMapping(1, out _));

        // One texture ticked in place of the one listed is the one painted.
        said = run.Type("UVPaint", "Box", "", "Texture=BaseColor", "Targets", "BaseColor=No", "Bump=Yes", "", "Paint Anyway", "Esc");
        Assert.Contains("Drag to paint Bump", said);
    }

    [Fact]
    public void TargetCommitsTheFirstSlotAndEscLeavesTheSecond()
    {
        using var run = new ExampleRun();
        // Target partway through the session commits the BaseColor drag and then switches to
        // Metallic. The final Esc discards the Metallic stroke.
        var said = run.Type("UVPaint", "Resolution=256", "Plane", "", "", "drag 890,480 960,480 1030,480",
            "Target", "Texture=Metallic", "", "drag 960,420 960,540", "Esc");

        Assert.Contains("UVPaint: Metallic has no texture; starting from a blank canvas.", said);
        var plane = Find(run, "Plane");
        // Only Plane is picked, and Canvas is also worn by Twin, so the paint goes into a copy of
        // the material.
        Assert.Equal("Canvas (UVPaint)", plane.RenderMaterial.Name);
        Assert.Equal(Path.Combine(run.Folder, "canvas-checker_UVPaint.png"), Texture(plane, Slot.PbrBaseColor)!.Filename);
        using var painted = run.Picture("canvas-checker_UVPaint.png");
        TestPaint.Near(Color.Crimson, painted.GetPixel(64, 128));
        // Because of the Esc, Metallic has neither a texture nor a written file.
        Assert.Null(Texture(plane, Slot.PbrMetallic));
        Assert.False(File.Exists(Path.Combine(run.Folder, "Metallic_UVPaint.png")));
    }
}
