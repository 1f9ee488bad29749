using System.Drawing;
using Xunit;

namespace UVPaint.Tests;

/// <summary>
/// The panels' jobs through the command: clicks at the panels as they dock in the example's Top view
/// (Color at the top left, then Brush and Alpha beside it), at 100% panel size.
/// </summary>
public class PanelJobTests
{
    // Color panel: the RGB readout, the opacity strip's middle, the swatch row (swatch i, then + and the picture button).
    const string Readout = "click 167,360", HalfOpacity = "click 357,208";
    /// <summary>
    /// Swatch i is the i-th kept colour; at i equal to the count it is +, one past that the picture
    /// button.
    /// </summary>
    static string Swatch(int i) => $"{45 + 46 * i},448";
    // Brush panel: the Round and Square tiles, the Blur and Clone checks, the Radius row's pressure switch. Alpha panel: Add.
    const string Round = "click 525,90", Square = "click 576,90", PressureSwitch = "click 740,440", AddAlpha = "click 835,338";
    const string BlurCheck = "click 507,128", CloneCheck = "click 591,128";

    /// <summary>UVPaint on Plane's base colour at 256 pixels, a hard full-flow brush, and the lines given.</summary>
    static string[] Paint(params string[] lines) =>
        new[] { "UVPaint", "Resolution=256", "Plane", "", "", "Hardness", "1", "Flow", "1" }.Concat(lines).ToArray();

    static string Write(ExampleRun run, string name, int size, Func<int, int, Color> colour)
    {
        using var image = new Bitmap(size, size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                image.SetPixel(x, y, colour(x, y));
        var path = Path.Combine(run.Folder, name);
        image.Save(path);
        return path;
    }

    static string TextAsPng(ExampleRun run)
    {
        var path = Path.Combine(run.Folder, "notes.png");
        // Text with a .png name, to be refused as an image.
        File.WriteAllText(path, "not a picture");
        return path;
    }

    /// <summary>
    /// Within 3 per channel; alpha is not compared.
    /// </summary>
    static bool Same(Color a, Color b) => Math.Abs(a.R - b.R) <= 3 && Math.Abs(a.G - b.G) <= 3 && Math.Abs(a.B - b.B) <= 3;

    /// <summary>Whether the painted texture holds the colour at x,y, and the checker elsewhere.</summary>
    static void Painted(ExampleRun run, Color colour, params (int X, int Y)[] at)
    {
        using var painted = run.Picture("canvas-checker_UVPaint.png");
        foreach (var (x, y) in at)
            Assert.True(Same(colour, painted.GetPixel(x, y)), $"{painted.GetPixel(x, y)} at {x},{y}");
    }

    static void Unpainted(ExampleRun run, params (int X, int Y)[] at)
    {
        using var painted = run.Picture("canvas-checker_UVPaint.png");
        using var checker = run.Picture("canvas-checker.png");
        foreach (var (x, y) in at)
            Assert.True(Same(checker.GetPixel(x, y), painted.GetPixel(x, y)), $"paint at {x},{y}");
    }

    [Fact]
    public void APictureFromTheColorPanelIsLaidByTheDabAnUnreadableOneIsRefusedAndAColourTypedPutsItDown()
    {
        using var run = new ExampleRun();
        var stripes = Write(run, "stripes.png", 16, (x, y) => x < 8 ? Color.Lime : Color.Blue);
        var bad = TextAsPng(run);

        // With no swatches, Swatch(1) is the picture button: a bad file, then stripes. In Top, 50
        // screen pixels are 32 texels and 960,480 is texel 64,128, so 1010,530 is 96,160.
        var said = run.Type(Paint("click " + Swatch(1), bad, "click " + Swatch(1), stripes, "click 960,480", Readout, "255,0,0", "Radius", "10", "click 1010,530", ""));

        Assert.Contains($"UVPaint: '{bad}' could not be read as an image.", said);
        Assert.Contains("UVPaint: painting with 'stripes.png' (16x16), tiled and anchored to the texture.", said);
        // The dab (radius 48 at Plane's middle) holds the picture fitted to it, left half lime, right half blue.
        Painted(run, Color.Lime, (36, 128), (56, 110));
        Painted(run, Color.Blue, (72, 128), (92, 146));
        // The colour from the readout's dialog is painted flat, in a dab of radius 10 at texel (96,160).
        Assert.Contains("UVPaint: painting the flat color.", said);
        Painted(run, Color.Red, (96, 160), (104, 160));
    }

    [Fact]
    public void AMaskFromTheOptionOrTheAlphaPanelShapesTheDabAndClearMaskDropsIt()
    {
        using var run = new ExampleRun();
        var half = Write(run, "half.png", 64, (x, y) => x < 32 ? Color.White : Color.Black);

        // A file that is not a picture is refused, and not offered again at the next start.
        Assert.Contains("UVPaint: could not read that mask (", run.Type(Paint("AlphaMask", TextAsPng(run), "Esc")));
        run.Restart();

        // Three dabs of radius 10 down Plane's diagonal, at texture pixels 32,96, 64,128 and 96,160;
        // then the mask turned a quarter clockwise with Ctrl+Alt, and a dab at 96,96.
        var said = run.Type(Paint("Radius", "10", "AlphaMask", half, "click 910,430",
            "ClearMask", "click 960,480", AddAlpha, half, "click 1010,530",
            "drag ctrl alt 1010,430 1110,430 1010,530", "click 1010,430", ""));

        Assert.DoesNotContain("could not read", said);
        Assert.Contains("UVPaint: alpha mask 'half.png' loaded (64x64).", said);
        Assert.Contains("UVPaint: alpha mask cleared.", said);
        Assert.Contains("UVPaint: alpha mask 'half.png' (64x64).", said);
        // The masked dabs keep only their left, white half: 27 in and 37 out at 32,96, 91 in and
        // 101 out at 96,160. The unmasked dab at 64,128 reaches both sides.
        Painted(run, Color.Crimson, (27, 96), (59, 128), (69, 128), (91, 160));
        Unpainted(run, (37, 96), (101, 160));
        // The turned mask's white half lies on top, as the Brush panel's preview shows it.
        Painted(run, Color.Crimson, (96, 91));
        Unpainted(run, (96, 101));
    }

    [Fact]
    public void TheBrushPanelsSquareTileGivesASquareDabAndEachShapeKeepsItsRadius()
    {
        using var run = new ExampleRun();
        // Round at 20, Square at 40 and one dab, back to Round; then Square's radius slider dragged to its far right.
        run.Type(Paint("Radius", "20", Square, "Radius", "40", "click 960,480", Round, "click 960,480",
            Square, "drag 552,470 900,470", ""));

        // The square dab reaches its corners, further out than the round one of 20 drawn over it.
        Painted(run, Color.Crimson, (29, 93), (99, 163), (64, 128));
        // 44 below the centre, past both radii.
        Unpainted(run, (64, 172));
        var settings = run.Plugin.Settings;
        Assert.True(settings.TryGetInteger("Brush.Round.Radius", out var round) && round == 20, $"Round {round}");
        // The slider's far right stores 256.
        Assert.True(settings.TryGetInteger("Brush.Square.Radius", out var square) && square == 256, $"Square {square}");
    }

    [Fact]
    public void TheBrushPanelsPreviewsGoGreyForCloneAndTakeTheMaskUnderBlur()
    {
        using var run = new ExampleRun();
        var half = Write(run, "half.png", 64, (x, y) => x < 32 ? Color.White : Color.Black);
        string clone = Path.Combine(run.Folder, "clone.png"), blur = Path.Combine(run.Folder, "blur.png");
        // The clone capture has Clone on; then Clone off and Blur on with the half mask for the
        // second.
        run.Type("UVPaint", "Resolution=256", "Plane", "", "", CloneCheck, $"'Capture {clone}", CloneCheck, BlurCheck, "AlphaMask", half, $"'Capture {blur}", "Esc");

        // The trail of dabs under the preview, at (575,385), turns the clone's grey rather than staying Crimson.
        using (var frame = new Bitmap(clone))
        {
            var trail = frame.GetPixel(575, 385);
            // Grey means equal channels.
            Assert.True(trail.R == trail.G && trail.G == trail.B, $"trail {trail}");
        }
        // The blurring dab's preview, about (575,255), keeps its left half and loses its right.
        using (var frame = new Bitmap(blur))
            Assert.True(frame.GetPixel(605, 255).R > frame.GetPixel(545, 255).R + 20, $"{frame.GetPixel(545, 255)} left, {frame.GetPixel(605, 255)} right");
    }

    [Fact]
    public void ThePressureSwitchWithoutATabletSaysSoAndWithAPenShrinksTheDabs()
    {
        using var run = new ExampleRun();
        // Restored in the finally so later tests see the process's own value.
        var pen = Environment.GetEnvironmentVariable("UVPAINT_PEN_PRESSURE");
        try
        {
            Environment.SetEnvironmentVariable("UVPAINT_PEN_PRESSURE", null);
            // Radius 40 across Plane at texture row 96: no tablet, so full size.
            var said = run.Type(Paint("Radius", "40", PressureSwitch, "drag 900,430 960,430 1020,430", ""));
            Assert.Contains("UVPaint: the tablet driver reports no pen with pressure", said);

            // The switch is remembered; now a pen at a quarter pressure, across row 166.
            Environment.SetEnvironmentVariable("UVPAINT_PEN_PRESSURE", "0.25");
            said = run.Type("UVPaint", "Plane", "", "", "drag 900,540 960,540 1020,540", "");
            Assert.DoesNotContain("tablet", said);
        }
        finally
        {
            Environment.SetEnvironmentVariable("UVPAINT_PEN_PRESSURE", pen);
        }
        // Row 130 is 34 from row 96, reached only at the full radius of 40. Rows 160 and 172 lie
        // within 10 of row 166; rows 150 and 180 do not, so the pen's quarter pressure made the
        // radius about 10.
        Painted(run, Color.Crimson, (64, 80), (64, 130), (64, 160), (64, 172));
        Unpainted(run, (64, 150), (64, 180));
    }

    [Fact]
    public void TheColorPanelsColourAndHalfOpacitySettleALongStrokeHalfwayOverTheBase()
    {
        using var run = new ExampleRun();
        // Five overlapping dabs along row 102.
        run.Type(Paint(Readout, "0,0,255", HalfOpacity, "drag 900,440 930,440 960,440 990,440 1020,440", ""));

        using var painted = run.Picture("canvas-checker_UVPaint.png");
        using var checker = run.Picture("canvas-checker.png");
        foreach (var x in new[] { 32, 48, 64, 80, 96 })
        {
            var under = checker.GetPixel(x, 102);
            // Blue over the base at half, however many dabs overlap: each channel goes halfway to
            // blue.
            Assert.True(Same(Color.FromArgb(under.R / 2, under.G / 2, (under.B + 255) / 2), painted.GetPixel(x, 102)), $"{painted.GetPixel(x, 102)} at {x}");
        }
    }

    [Fact]
    public void SwatchesAreKeptInTheirNewOrderAndComeBackInTheNextRun()
    {
        using var run = new ExampleRun();
        // ';' separates the kept swatches, so the folder's name must be escaped when stored.
        var folder = Path.Combine(run.Folder, "a;b");
        Directory.CreateDirectory(folder);
        var stripes = Path.Combine(folder, "stripes.png");
        File.Move(Write(run, "stripes.png", 16, (x, y) => x < 8 ? Color.Lime : Color.Blue), stripes);

        // Red, green, blue kept; red dragged to the end; green deleted from its menu; a picture from a folder with ';'.
        run.Type(Paint(Readout, "255,0,0", "click " + Swatch(0), Readout, "0,255,0", "click " + Swatch(1), Readout, "0,0,255",
            "click " + Swatch(2), $"drag {Swatch(0)} {Swatch(1)} {Swatch(2)}", $"click right {Swatch(0)}", "Delete",
            "click " + Swatch(3), stripes, ""));

        // Red dragged to the end gives green, blue, red; green deleted leaves blue, red; the
        // picture is stored as img: with ';' escaped as %3B.
        var kept = $"{Color.Blue.ToArgb()};{Color.Red.ToArgb()};img:{folder.Replace(";", "%3B")}/stripes.png";
        Assert.True(run.Plugin.Settings.TryGetString("ColorWidget.Swatches", out var swatches));
        Assert.Equal(kept, swatches);

        run.Restart();
        // The picture in hand is announced again; picking the second swatch, red, puts it down.
        var said = run.Type(Paint("click " + Swatch(1), "click 960,480", ""));
        Assert.Contains("UVPaint: painting with 'stripes.png' (16x16)", said);
        Assert.Contains("UVPaint: painting the flat color.", said);
        Painted(run, Color.Red, (64, 128));
        Assert.True(run.Plugin.Settings.TryGetString("ColorWidget.Swatches", out swatches));
        Assert.Equal(kept, swatches);
    }

    [Fact]
    public void ADragThatStartsOnAPanelPaintsNothing()
    {
        using var run = new ExampleRun();
        // From the Color panel's empty corner, below the picture button, across Plane.
        var said = run.Type(Paint("drag 230,450 890,480 960,480 1030,480", ""));

        Assert.Contains("UVPaint: nothing was painted, so the material is unchanged.", said);
        Assert.False(File.Exists(Path.Combine(run.Folder, "canvas-checker_UVPaint.png")));
    }

    [Fact]
    public void AHiddenBrushPanelAMovedColorPanelAndACollapsedAlphaPanelStaySoInTheNextRun()
    {
        using var run = new ExampleRun();
        // Hide Brush; drag Color by its title 500 right and 100 down; collapse Alpha, now docked at the top left.
        run.Type("UVPaint", "Resolution=256", "Plane", "", "", "Brush=Hide", "drag 150,54 400,100 650,154", "click 374,54", "");

        run.Restart();
        // The picture button, moved with its panel, opens the file dialog; Alpha's Add, were it open, would open another.
        var said = run.Type("UVPaint", "Plane", "", "", "click 591,548", "", "click 83,338", "");
        // Brush is offered as Show because it stayed hidden.
        Assert.Contains("Brush=Show", said);
        Assert.Contains("Paint with an image. File name:", said);
        Assert.DoesNotContain("Add an alpha", said);
        Assert.True(run.Plugin.Settings.TryGetBool("Alpha.Collapsed", out var collapsed) && collapsed);
    }
}
