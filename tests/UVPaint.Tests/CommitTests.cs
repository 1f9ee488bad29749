/*
 * Drives whole paint sessions through the example's command line and checks what each leaves
 * behind: the console text, the image files beside the document, the texture in the material's
 * slot, the plug-in settings, and Rhino's Undo and Redo. Named and Slot read the document as the
 * command left it, first the object by name and then the texture in one of its material's slots.
 * Dispose resets the static format after each test.
 */
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using UVPaint.Commands;
using UVPaint.Core;
using Xunit;

namespace UVPaint.Tests;

/// <summary>How a paint session ends: undoing strokes, Enter committing into the material (or a copy of it), Esc, Rhino's Undo, and what is remembered.</summary>
public class CommitTests : IDisposable
{
    // Across Plane at texel rows 141 and 90, apart for a brush of radius 16.
    const string Stroke = "drag 890,500 960,500 1030,500", Higher = "drag 890,420 1030,420";

    /// <summary>
    /// First throws when no object carries the name, so a missing example object fails here rather
    /// than in an assertion.
    /// </summary>
    static RhinoObject Named(ExampleRun run, string name)
        => run.Doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).First(o => o.Attributes.Name == name);

    /// <summary>
    /// The as cast gives null for an empty slot, which the Metallic test relies on.
    /// </summary>
    static RenderTexture? Slot(RenderMaterial material, RenderMaterial.StandardChildSlots slot = RenderMaterial.StandardChildSlots.PbrBaseColor)
        => material.FindChild(material.TextureChildSlotName(slot)) as RenderTexture;

    /// <summary>The format outlives the settings it was read from, so the next test starts on the default again.</summary>
    public void Dispose() => PaintTarget.TextureFormat = PaintedTextureFormat.Png;

    [Fact]
    public void UndoneStrokesAreLeftOutOfTheCommit()
    {
        using var run = new ExampleRun();
        // Traced: Undo with nothing painted, then Stroke and Undo, then Higher, which empties redo
        // so Redo finds nothing, then Undo takes Higher back, leaving Enter nothing to commit.
        var said = run.Type("UVPaint", "Resolution=256", "Plane", "", "", "Radius", "16", "Undo", Stroke, "Undo", Higher, "Redo", "Undo", "");
        // Offered only when the prompt was built with something to undo or redo; typed, Undo is always taken.
        Assert.Contains("AlphaMask ): Undo\nUVPaint: nothing left to undo in this session.", said);
        Assert.Contains("AlphaMask  Redo ): Redo\nUVPaint: nothing to redo.", said);
        Assert.Contains("AlphaMask  Undo ): Undo", said);
        Assert.Contains("nothing was painted, so the material is unchanged.", said);
        Assert.False(File.Exists(Path.Combine(run.Folder, "canvas-checker_UVPaint.png")));

        // Only Higher is undone here, so Enter commits Stroke alone.
        run.Type("UVPaint", "Plane", "", "", Stroke, Higher, "Undo", "");
        using var painted = run.Picture("canvas-checker_UVPaint.png");
        using var checker = run.Picture("canvas-checker.png");
        // Row 141 holds the kept stroke, and row 90, where Higher was undone, matches the checker
        // pixel for pixel.
        TestPaint.Near(Color.Crimson, painted.GetPixel(64, 141));
        Assert.Equal(checker.GetPixel(64, 90), painted.GetPixel(64, 90));
    }

    [Fact]
    public void BmpReplacesThePngOfTheSameStem()
    {
        using var run = new ExampleRun();
        run.Type("UVPaint", "Resolution=256", "Plane", "", "", Stroke, "");
        // The second session starts from the first commit and saves as BMP under the same stem.
        run.Type("UVPaint", "Plane", "", "", "Format=Bmp", Higher, "");

        // The format is stored as the lowercase extension.
        Assert.True(run.Plugin.Settings.TryGetString("PaintedTextureFormat", out var format));
        Assert.Equal("bmp", format);
        Assert.False(File.Exists(Path.Combine(run.Folder, "canvas-checker_UVPaint.png")));
        Assert.Equal(Path.Combine(run.Folder, "canvas-checker_UVPaint.bmp"), Slot(Named(run, "Plane").RenderMaterial)!.Filename);
        using var painted = run.Picture("canvas-checker_UVPaint.bmp");
        using var checker = run.Picture("canvas-checker.png");
        TestPaint.Near(Color.Crimson, painted.GetPixel(64, 141));
        // Both sessions' strokes are in the BMP: row 141 from the first and row 90 from the
        // second.
        Assert.NotEqual(checker.GetPixel(64, 90), painted.GetPixel(64, 90));
    }

    [Fact]
    public void EnterCommitsBesideTheDocumentUntiledAndRhinoUndoTakesItBack()
    {
        using var run = new ExampleRun();
        var crate = Named(run, "Box").RenderMaterial;
        var bitmapType = Slot(crate)!.TypeId;
        var file = Path.Combine(run.Folder, "crate-color_UVPaint.png");
        // Paint Anyway answers the prompt raised before painting Box, whose UVs overlap.
        var said = run.Type("UVPaint", "Resolution=256", "Box", "", "Texture=BaseColor", "", "Paint Anyway", "drag 1300,480 1420,480", "");
        Assert.Contains("UVPaint: BaseColor committed to material 'Crate' and embedded in the model.", said);
        // The UVs overlap and the top, the face seen, holds the texels: the stroke runs its whole width.
        using (var painted = run.Picture("crate-color_UVPaint.png"))
            foreach (var y in new[] { 60, 128, 200 }) Assert.True(painted.GetPixel(128, y).G < 40, $"wood at 128,{y}");
        var slot = Slot(crate)!;
        Assert.Equal(bitmapType, slot.TypeId);
        Assert.Equal(file, slot.Filename);
        // The repeat becomes 1,1,1, where the original was 2 by 2, so the painted image is laid
        // once across the UVs.
        Assert.Equal(new Vector3d(1, 1, 1), slot.GetRepeat());

        // A second commit on the same material overwrites the same file instead of writing a
        // numbered one.
        run.Type("UVPaint", "Box", "", "Texture=BaseColor", "", "Paint Anyway", "drag 1300,440 1420,440", "");
        Assert.Equal(file, Slot(crate)!.Filename);
        Assert.Empty(Directory.GetFiles(run.Folder, "crate-color_UVPaint_2*"));

        // Each commit is one Rhino Undo step, so two bring back the original image and its 2 by 2
        // repeat.
        run.Type("Undo", "Undo");
        Assert.Equal(Path.Combine(run.Folder, "crate-color.png"), Slot(crate)!.Filename);
        Assert.Equal(new Vector3d(2, 2, 1), Slot(crate)!.GetRepeat());
        run.Type("Redo");
        Assert.Equal(file, Slot(crate)!.Filename);
    }

    [Fact]
    public void RhinoUndoEmptiesASlotThatWasEmptyAndRedoFillsItAgain()
    {
        using var run = new ExampleRun();
        var crate = Named(run, "Box").RenderMaterial;
        // Crate has no Metallic texture, so this commit fills an empty slot.
        run.Type("UVPaint", "Resolution=256", "Box", "", "Texture=Metallic", "", "Paint Anyway", "drag 1300,480 1420,480", "");
        Assert.NotNull(Slot(crate, RenderMaterial.StandardChildSlots.PbrMetallic));

        run.Type("Undo");
        Assert.Null(Slot(crate, RenderMaterial.StandardChildSlots.PbrMetallic));
        run.Type("Redo");
        // With no image in the slot to name it after, the painted file takes the channel's name.
        Assert.Equal(Path.Combine(run.Folder, "Metallic_UVPaint.png"), Slot(crate, RenderMaterial.StandardChildSlots.PbrMetallic)!.Filename);
    }

    [Fact]
    public void PaintingOneOfTwoSharersPaintsACopyOnceAndReusesIt()
    {
        using var run = new ExampleRun();
        var canvas = Named(run, "Plane").RenderMaterial;
        // Plane and Twin share Canvas, so painting Plane gives it a copy, which the second session
        // must reuse.
        run.Type("UVPaint", "Resolution=256", "Plane", "", "", Stroke, "");
        run.Type("UVPaint", "Plane", "", "", Higher, "");

        var plane = Named(run, "Plane");
        Assert.Equal("Canvas (UVPaint)", plane.RenderMaterial.Name);
        // Plane records the copy's id under a key made from the source material's id in N format,
        // 32 hex digits with no hyphens.
        Assert.Equal(plane.RenderMaterial.Id.ToString(), plane.Attributes.GetUserString("UVPaint.Material." + canvas.Id.ToString("N")));
        Assert.Single(run.Doc.RenderMaterials, m => m.Name == "Canvas (UVPaint)");
        // Twin keeps the original, whose base colour still points at the unpainted checker.
        Assert.Same(canvas, Named(run, "Twin").RenderMaterial);
        Assert.Equal(Path.Combine(run.Folder, "canvas-checker.png"), Slot(canvas)!.Filename);
        Assert.Equal(Path.Combine(run.Folder, "canvas-checker_UVPaint.png"), Slot(plane.RenderMaterial)!.Filename);
    }

    /// <summary>The command as Rhino runs it, keeping what it returned.</summary>
    sealed class Probe : UVPaintCommand
    {
        public Result Last;
        /// <summary>
        /// The assignment yields the stored value, so the base result is both kept and returned.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => Last = base.RunCommand(doc, mode);
    }

    [Fact]
    public void EscLeavesTheDocumentAsItWas()
    {
        using var run = new ExampleRun();
        var canvas = Named(run, "Plane").RenderMaterial;
        var files = Directory.GetFiles(run.Folder);
        var probe = new Probe();
        // The command runs directly rather than through ExampleRun.Type, so the Probe is the
        // command that runs; Esc ends the session after one stroke.
        RhinoApp.RunCommandLine(run.Doc, new StringReader("UVPaint\nResolution=256\nPlane\n\n\n" + Stroke + "\nEsc\n"), new StringWriter(), probe);

        Assert.Equal(Result.Cancel, probe.Last);
        Assert.Equal(files, Directory.GetFiles(run.Folder));
        var plane = Named(run, "Plane");
        Assert.True(plane.Visible);
        Assert.Same(canvas, plane.RenderMaterial);
        Assert.Equal(Path.Combine(run.Folder, "canvas-checker.png"), Slot(canvas)!.Filename);
        Assert.DoesNotContain(run.Doc.RenderMaterials, m => m.Name == "Canvas (UVPaint)");
    }

    [Fact]
    public void ShapeRadiusAndFormatAreRememberedForTheNextStart()
    {
        using var run = new ExampleRun();
        // The click hits the Brush panel's Square tile, so the radius of 20 is stored for the
        // square shape.
        run.Type("UVPaint", "Resolution=256", "Plane", "", "", "click 576,90", "Radius", "20", "Format=Bmp", "");
        var settings = run.Plugin.Settings;
        Assert.True(settings.TryGetInteger("Brush.Shape", out var shape) && shape == (int)BrushShape.Square);
        Assert.True(settings.TryGetInteger("Brush.Square.Radius", out var radius) && radius == 20);
        Assert.True(settings.TryGetString("PaintedTextureFormat", out var format) && format == "bmp");

        run.Restart();
        // Enter at the Radius prompt keeps the default, which the restarted plug-in read back as
        // 20.
        var said = run.Type("UVPaint", "Plane", "", "", "Radius", "", "click 960,480", "");
        Assert.Contains("Brush radius in texture pixels <20>", said);
        Assert.Contains("Format=Bmp", said);
        using var painted = run.Picture("canvas-checker_UVPaint.bmp");
        using var checker = run.Picture("canvas-checker.png");
        // One square dab of radius 20 at the centre: as strong along the diagonal as across, gone 22 texels out.
        Assert.NotEqual(checker.GetPixel(79, 143), painted.GetPixel(79, 143));
        Assert.Equal(painted.GetPixel(79, 128), painted.GetPixel(79, 143));
        Assert.Equal(checker.GetPixel(86, 128), painted.GetPixel(86, 128));

        // Storing a string where an integer was kept makes the brush settings unreadable on the
        // next start.
        run.Plugin.Settings.SetString("Brush.Shape", "Square");
        var console = new StringWriter();
        // Nothing is typed; this run only hands the host the console writer, in which the restart
        // below prints its message.
        RhinoApp.RunCommandLine(run.Doc, TextReader.Null, console);
        run.Restart();
        Assert.Contains("UVPaint: could not read the brush settings (", console.ToString());
    }
}
