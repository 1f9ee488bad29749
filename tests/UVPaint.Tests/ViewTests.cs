using System.Drawing;
using Rhino.Display;
using UVPaint.UI;
using Xunit;

namespace UVPaint.Tests;

/// <summary>What the user sees while painting: the live model, the hover preview, the panels'
/// preferences and the texture shown in a view of its own.</summary>
public class ViewTests
{
    static readonly string[] PickPlane = { "UVPaint", "Resolution=256", "Plane", "", "" };

    /// <summary>
    /// Appends the lines after Plane is picked at 256.
    /// </summary>
    static string[] Then(params string[] lines) => PickPlane.Concat(lines).ToArray();

    /// <summary>
    /// Summed channel difference.
    /// </summary>
    static int Diff(Color a, Color b) => Math.Abs(a.R - b.R) + Math.Abs(a.G - b.G) + Math.Abs(a.B - b.B);

    [Fact]
    public void PaintingShowsInARenderedViewAndTextureOnlyIsKeptForTheNextRun()
    {
        using var run = new ExampleRun();
        string shaded = Path.Combine(run.Folder, "shaded.png"), raw = Path.Combine(run.Folder, "raw.png");
        // The drag from (890,480) to (1030,480) paints; one capture is taken before
        // View=TextureOnly and one after.
        var said = run.Type(Then("drag 890,480 1030,480", $"'Capture {shaded}", "View=TextureOnly", $"'Capture {raw}", ""));

        Assert.Contains("UVPaint: switched the viewport to Rendered so the texture is visible.", said);
        // The switch to Rendered remains after the session.
        Assert.Same(DisplayModeDescription.FindByName("Rendered"), run.Doc.Views.ActiveView.ActiveViewport.DisplayMode);
        Assert.Contains("UVPaint: previewing the painted texture on its own.", said);
        // Plane is hidden and the conduit draws it in its place (edges only here): in the Canvas
        // material's colour, the checker's mean, and then in the plain colour of the texture alone.
        using (var frame = new Bitmap(shaded)) Assert.True(Diff(Color.FromArgb(157, 187, 227), frame.GetPixel(960, 400)) < 6);
        using (var frame = new Bitmap(raw)) Assert.Equal(Color.White.ToArgb(), frame.GetPixel(960, 400).ToArgb());

        run.Restart();
        // TextureOnly is offered as the default on the next start.
        Assert.Contains("View=TextureOnly  Mode", run.Type("UVPaint", "Plane", "", "", "Esc"));
    }

    [Fact]
    public void HoverWashesTheMaskedDabUnderThePointerAndLeavesNothingOffTheModel()
    {
        using var run = new ExampleRun();
        // A mask that paints only its left half.
        string mask = Path.Combine(run.Folder, "left.png"), still = Path.Combine(run.Folder, "still.png");
        string over = Path.Combine(run.Folder, "over.png"), off = Path.Combine(run.Folder, "off.png");
        // A 64 × 64 mask, white where x is below 32.
        using (var half = new Bitmap(64, 64))
        {
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    half.SetPixel(x, y, x < 32 ? Color.White : Color.Black);
            half.Save(mask);
        }
        // Captures before any hover, with the pointer at (960,480) over Plane, and after moving it
        // off the model.
        run.Type(Then($"'Capture {still}", "AlphaMask", mask, "move 960,480", $"'Capture {over}", "move 1500,900", $"'Capture {off}", "Esc"));

        using var before = new Bitmap(still);
        using var hovered = new Bitmap(over);
        using var left = new Bitmap(off);
        // Red beating green by more than 30 marks the Crimson wash.
        bool Tinted(Bitmap b, int x, int y) => b.GetPixel(x, y).R > b.GetPixel(x, y).G + 30;
        // Crimson wash left of the pointer, none right of it; the ring itself is grey.
        Assert.True(Tinted(hovered, 945, 480) && Tinted(hovered, 950, 470));
        // Pixels right of 960 fall under the mask's black half.
        Assert.False(Tinted(hovered, 975, 480) || Tinted(hovered, 970, 470));
        // Every third pixel within 60 of the pointer: the still frame shows no wash, and the frame
        // after leaving matches it exactly.
        for (int y = 420; y < 540; y += 3)
            for (int x = 900; x < 1020; x += 3)
            {
                Assert.False(Tinted(before, x, y));
                Assert.Equal(before.GetPixel(x, y).ToArgb(), left.GetPixel(x, y).ToArgb());
            }
    }

    [Fact]
    public void PreferencesGrowThePanelsRefuseTooBigAndDockThemAgain()
    {
        using var run = new ExampleRun();
        string small = Path.Combine(run.Folder, "small.png"), large = Path.Combine(run.Folder, "large.png");
        // UiScale and LabelColor are static, so finally restores them for the other tests.
        try
        {
            // PanelSize 150 is taken and 300 refused; the drag at (200,55) moves a panel by its
            // title.
            var said = run.Type(Then($"'Capture {small}", "Preferences", "PanelSize", "150", $"'Capture {large}", "PanelSize", "300", "Esc",
                "LabelColor", "10,200,30", "UVWireColor", "250,120,0", "", "drag 200,55 400,600", "Esc"));
            Assert.Contains("The number must be at most 200.", said);
            // A panel size of 150 gives scale 1.5.
            Assert.Equal(1.5f, WidgetDraw.UiScale);
            // The Color panel's swatch grows from 65 to 96 pixels across, down and to the right.
            using (var before = new Bitmap(small))
                Assert.True(before.GetPixel(60, 380).ToArgb() == Color.Crimson.ToArgb() && before.GetPixel(110, 560).ToArgb() != Color.Crimson.ToArgb());
            // So do the Alpha panel's tiles: the hard round one's disc now reaches 66 pixels down.
            using (var after = new Bitmap(large))
                Assert.True(after.GetPixel(110, 560).ToArgb() == Color.Crimson.ToArgb() && after.GetPixel(713, 432).ToArgb() == Color.White.ToArgb());
            // Dragged by its title, the panel keeps its place until the layout is reset.
            Assert.True(run.Plugin.Settings.TryGetString("ColorWidget.Anchor", out _));

            // The next start offers the colours chosen; DefaultUVWire puts the wires' back and is then no longer offered.
            run.Restart();
            // Enter at each colour prompt keeps the saved value, which is shown as the default.
            said = run.Type(Then("Preferences", "LabelColor", "", "UVWireColor", "", "DefaultUVWire", "ResetLayout", "", "Esc"));
            Assert.Contains("Color R,G,B <10,200,30>", said);
            Assert.Contains("Color R,G,B <250,120,0>", said);
            Assert.Contains("UVPaint: the UV layout's wires are back to their default.", said);
            // The last Preferences prompt, shown after DefaultUVWire ran.
            Assert.DoesNotContain("DefaultUVWire", said.Split('\n').Last(l => l.StartsWith("Preferences (")));
            Assert.Contains("UVPaint: panels docked down the left of the viewport again.", said);
            Assert.False(run.Plugin.Settings.TryGetString("ColorWidget.Anchor", out _));
        }
        finally
        {
            WidgetDraw.UiScale = 1;
            WidgetDraw.LabelColor = WidgetDraw.DefaultLabelColor;
        }
    }

    [Fact]
    public void TheUvViewShowsThePaintedSheetTakesStrokesAtTheirUvAndGivesTheCameraBack()
    {
        using var run = new ExampleRun();
        var perspective = run.Doc.Views.First(v => v.ActiveViewport.Name == "Perspective").ActiveViewport;
        // Saved to check that hiding the UV view gives the camera back.
        var camera = perspective.CameraLocation;
        string sheet = Path.Combine(run.Folder, "sheet.png"), model = Path.Combine(run.Folder, "model.png");
        // The sheet's parallel camera frames -0.05..1.05 in 1000 pixels about (800, 500): UV (0.25, 0.75) is pixel (572.7, 272.7).
        var said = run.Type(Then("UVView=Show", "drag Perspective 572,272 574,272", "move Perspective 1000,800",
            $"'Capture Perspective {sheet}", "UVView=Hide", $"'Capture Perspective {model}", ""));

        Assert.Contains("UVPaint: 'Perspective' is showing the texture.", said);
        var dab = Color.FromArgb(234, 114, 138);
        // UV (0.25,0.75) is texel (0.25·256, (1 − 0.75)·256) = (64,64), with v counted from the
        // bottom.
        using (var painted = run.Picture("canvas-checker_UVPaint.png")) TestPaint.Near(dab, painted.GetPixel(64, 64));
        // With the pointer (and its dab wash) away, the sheet shows the canvas as painted, each texel
        // in its place: the dab, the checker's white corner cell and the blue cell beside it.
        using (var frame = new Bitmap(sheet))
        {
            TestPaint.Near(dab, frame.GetPixel(572, 272));
            // By the same framing, pixel (362,62) is about texel (4,4) and (518,76) about (48,8).
            Assert.Equal(Color.White.ToArgb(), frame.GetPixel(362, 62).ToArgb());
            Assert.Equal(Color.FromArgb(60, 120, 200).ToArgb(), frame.GetPixel(518, 76).ToArgb());
        }
        // Once the UV view is hidden, the same pixel shows the model, not the dab.
        using (var frame = new Bitmap(model)) Assert.True(Diff(dab, frame.GetPixel(572, 272)) > 100);
        Assert.Equal(camera, perspective.CameraLocation);
    }
}
