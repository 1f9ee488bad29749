using System.Drawing;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace UVPaint.Tests;

/// <summary>
/// Strokes on Plane through the command: dab shapes, brush values at the prompt, erasing across
/// sessions, the Window brush, straight lines, Blur, Clone and the drag adjustments; and in the
/// Perspective view, a click on a mesh of two squares that paints only the one seen.
/// Plane's Top pixel (880 + p, 400 + q) is texel (12.8 + 0.64 p, 76.8 + 0.64 q) at 256; the checker's squares are 32 texels, white at (64,128).
/// </summary>
public class StrokeTests
{
    /// <summary>
    /// Painted is written beside Checker, which stays the unpainted reference.
    /// </summary>
    const string Painted = "canvas-checker_UVPaint.png", Checker = "canvas-checker.png";
    static readonly string[] Start = { "UVPaint", "Resolution=256", "Plane", "", "" };
    // The Brush panel's square and window tiles and its Blur check.
    const string SquareTile = "click 576,90", WindowTile = "click 626,90", BlurCheck = "click 507,128";

    /// <summary>
    /// The closing Enter commits the session.
    /// </summary>
    static string Paint(ExampleRun run, params string[] lines) => run.Type(Start.Concat(lines).Concat(new[] { "" }).ToArray());

    /// <summary>
    /// Two steps per channel, the same tolerance TestPaint.Near allows.
    /// </summary>
    static bool Same(Color a, Color b) => Math.Abs(a.R - b.R) <= 2 && Math.Abs(a.G - b.G) <= 2 && Math.Abs(a.B - b.B) <= 2;

    /// <summary>The painted texture's texels that differ from the checker.</summary>
    static List<Point> Changed(ExampleRun run)
    {
        using var painted = run.Picture(Painted);
        using var checker = run.Picture(Checker);
        var changed = new List<Point>();
        // Covers the whole 256 texture, the resolution Start picks.
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
                if (!Same(painted.GetPixel(x, y), checker.GetPixel(x, y))) changed.Add(new Point(x, y));
        return changed;
    }

    [Fact]
    public void AClickLaysOneDabOfTheRadiusTypedAndTheSquareTileSquaresIt()
    {
        using var run = new ExampleRun();
        // Radius 5000 is refused and 10 taken; Enter at Opacity keeps its value. Click (960,480)
        // is texel (64,128) and click (1020,440) is texel (102.4,102.4).
        var said = Paint(run, "Radius", "5000", "10", "Opacity", "", "Hardness", "1", "click 960,480",
            SquareTile, "click 1020,440");

        Assert.Contains("The number must be at most 2048.", said);
        using var painted = run.Picture(Painted);
        TestPaint.Near(Color.FromArgb(234, 114, 138), painted.GetPixel(64, 128));
        var changed = Changed(run);
        // Rows past 115 leave out the square dab (rows 92..112), so this width is the round dab's
        // alone: 2 × radius 10 = 20.
        var round = changed.Where(p => p.Y > 115).ToList();
        Assert.Equal(20, round.Max(p => p.X) - round.Min(p => p.X) + 1);
        // Texel centre (71.5,135.5) is 10.6 from (64,128): outside the round dab, though inside
        // its bounding square.
        Assert.DoesNotContain(new Point(71, 135), changed);
        // The square dab at texel (102.4, 102.4) covers its corners.
        Assert.Contains(new Point(110, 110), changed);
        // (110,110) lies 8.1 texels off the centre on each axis, 11.5 away, which only the square
        // reaches; (95,95) is inside either shape.
        Assert.Contains(new Point(95, 95), changed);
    }

    [Fact]
    public void ACtrlDragInALaterSessionErasesBackToTheUnpaintedChecker()
    {
        using var run = new ExampleRun();
        Paint(run, "click 960,480");
        Assert.NotEmpty(Changed(run));
        // The _Base copy keeps the unpainted texture, which a later erase restores.
        using (var kept = run.Picture("canvas-checker_UVPaint_Base.png"))
        using (var checker = run.Picture(Checker))
            Assert.True(Same(checker.GetPixel(64, 128), kept.GetPixel(64, 128)));

        run.Restart();
        // The ctrl drag over pixels 930..990 covers texels 44.8..83.2 on row 128, across the
        // earlier dab.
        var said = run.Type("UVPaint", "Plane", "", "", "Flow", "1", "Hardness", "1", "drag ctrl 930,480 960,480 990,480", "");

        Assert.Contains("Ctrl erases back to the unpainted texture, not just this session.", said);
        Assert.Empty(Changed(run));
    }

    [Fact]
    public void AWindowFillsTheDraggedBoxSolidAndABoxOffTheModelNothing()
    {
        using var run = new ExampleRun();
        // Dragging from (920,440) to (1000,520) spans texels 38.4..89.6 by 102.4..153.6, 52 texels
        // a side. The second box lies off Plane.
        var said = Paint(run, WindowTile, "Hardness", "1", "drag 920,440 960,480 1000,520", "drag 100,850 200,950");

        Assert.Contains("UVPaint: nothing of the texture showed through that window.", said);
        var changed = Changed(run);
        Assert.Equal(52 * 52, changed.Count);
        Assert.Equal(38, changed.Min(p => p.X));
        Assert.Equal(153, changed.Max(p => p.Y));
        using var painted = run.Picture(Painted);
        foreach (var p in changed) Assert.True(Same(Color.Crimson, painted.GetPixel(p.X, p.Y)), $"not solid at {p}");
    }

    [Fact]
    public void AShiftDragDrawsALineFromWhereTheLastStrokeEnded()
    {
        using var run = new ExampleRun();
        // Click (900,500) is texel (25.6,140.8); the shift drag ends at (1020,460), texel
        // (102.4,115.2).
        Paint(run, "Radius", "8", "Flow", "1", "click 900,500", "drag shift 1020,460 1020,460");

        using var painted = run.Picture(Painted);
        // Texels (25.6, 140.8) to (102.4, 115.2): the line's middle and a point a quarter along.
        TestPaint.Near(Color.Crimson, painted.GetPixel(64, 128));
        TestPaint.Near(Color.Crimson, painted.GetPixel(45, 134));
    }

    [Fact]
    public void TheBlurBrushSoftensTheCheckersEdgesUnderTheStrokeOnly()
    {
        using var run = new ExampleRun();
        // Row 469 is texel row 76.8 + 0.64·69 ≈ 121, and pixels 900..1020 cover texels
        // 25.6..102.4.
        Paint(run, BlurCheck, "Radius", "10", "drag 900,469 960,469 1020,469");

        using var painted = run.Picture(Painted);
        using var checker = run.Picture(Checker);
        // Texel row 121, across the edge between white (32..63) and blue (64..95); the same edge lower down is left sharp.
        var edge = painted.GetPixel(63, 121);
        Assert.True(edge.R < 250 && edge.R > 65, $"edge not softened: {edge}");
        // Row 160 lies 39 texels below the stroke, well beyond radius 10.
        Assert.True(Same(checker.GetPixel(63, 160), painted.GetPixel(63, 160)));
    }

    [Fact]
    public void CloneCopiesFromTheSourcePickedWithTheCloneSourceOption()
    {
        using var run = new ExampleRun();
        // A brush value typed after choosing Clone, at the Mode option or by picking a source, keeps the clone.
        var said = Paint(run, "Radius", "10", "Hardness", "1", "Flow", "1", "CloneSource", "Esc", "Mode=Clone", "click 935,455", "Radius", "11",
            "Mode=Paint", "CloneSource", "click 985,455", "Radius", "10", "click 935,455");

        // CloneSource ended by Esc keeps no source, so the later Clone click asks for one.
        Assert.Contains("UVPaint: clone source unchanged.", said);
        Assert.Contains("UVPaint: set a clone source first (use the CloneSource option).", said);
        Assert.Contains("UVPaint: clone source set.", said);
        // After Radius 11 the prompt still reads Mode=Clone.
        Assert.Matches(@"pixels <10>: 11\n[^\n]* Mode=Clone ", said);
        // The white square at texel (48,112) takes the blue of the source's square (80,112).
        using var painted = run.Picture(Painted);
        // Pixels 935 and 985 on row 455 are texels (48,112) and (80,112), one checker square
        // apart.
        TestPaint.Near(Color.FromArgb(60, 120, 200), painted.GetPixel(48, 112));
        // Row 125 is 13 texels below the dab, past its radius.
        TestPaint.Near(Color.White, painted.GetPixel(48, 125));
    }

    [Fact]
    public void ShiftCtrlDragSizesTheBrushAndAltDragTurnsTheSquare()
    {
        using var run = new ExampleRun();
        // Enter at the second Radius prompt keeps the dragged value. Click (960,480) then lands at
        // texel (64,128).
        var said = Paint(run, "drag shift ctrl 960,480 960,400 960,260", "Radius", "",
            "Radius", "20", SquareTile, "Hardness", "1", "drag alt 960,480 1060,480 1060,380", "click 960,480");

        Assert.Contains("Brush radius in texture pixels <130>", said);
        var changed = Changed(run);
        // Turned 45°: the tips reach 28 texels out along the row, the unturned corner is bare.
        Assert.Contains(new Point(89, 128), changed);
        // Turned 45°, radius 20 reaches 20·√2 ≈ 28.3 along the row. (81.5,145.5) is 17.5 off on
        // each axis, 35 in sum: outside the diamond, inside the unturned square.
        Assert.DoesNotContain(new Point(81, 145), changed);
    }

    /// <summary>
    /// Adds a mesh of two squares over x, y .. x + side, y + side: at zLeft over texels u 0.05..0.45,
    /// at zRight over u 0.55..0.95; then clicks at the world point in Perspective with a small hard
    /// brush, and returns how many texels of each half of the 256 texture turned from white.
    /// </summary>
    static (int Left, int Right) ClickOnSquares(ExampleRun run, double x, double y, double side, double zLeft, double zRight, Point3d at)
    {
        var mesh = new Mesh();
        foreach (var (z, u) in new[] { (zLeft, 0.05), (zRight, 0.55) })
        {
            // a is this square's first vertex, so its face uses its own four.
            int a = mesh.Vertices.Count;
            mesh.Vertices.Add(x, y, z); mesh.Vertices.Add(x + side, y, z); mesh.Vertices.Add(x + side, y + side, z); mesh.Vertices.Add(x, y + side, z);
            // Both squares span v 0.3..0.7. U 0.05..0.45 is texels 12.8..115.2 and 0.55..0.95 is
            // 140.8..243.2, each wholly in one half.
            mesh.TextureCoordinates.Add(u, 0.3); mesh.TextureCoordinates.Add(u + 0.4, 0.3); mesh.TextureCoordinates.Add(u + 0.4, 0.7); mesh.TextureCoordinates.Add(u, 0.7);
            mesh.Faces.AddFace(a, a + 1, a + 2, a + 3);
        }
        mesh.Normals.ComputeNormals();
        run.Doc.Objects.Add(mesh, new ObjectAttributes { Name = "Squares" });
        // The client pixel is truncated to whole coordinates below.
        var pixel = run.Doc.Views.First(v => v.ActiveViewport.Name == "Perspective").ActiveViewport.WorldToClient(at);
        run.Type("UVPaint", "Resolution=256", "Squares", "", "", "Radius", "6", "Hardness", "1", "Flow", "1", $"click Perspective {(int)pixel.X},{(int)pixel.Y}", "");

        using var painted = run.Picture("BaseColor_UVPaint.png");
        int left = 0, right = 0;
        for (int v = 0; v < 256; v++)
            for (int u = 0; u < 256; u++)
                if (painted.GetPixel(u, v).G < 200) { if (u < 128) left++; else right++; }
        return (left, right);
    }

    [Fact]
    public void InPerspectiveAThinPlatesUndersideIsHiddenUnderItsLargeTopFace()
    {
        // The 20-unit plate recedes from 26 to 49 units away, 0.1 thick; the click is off the quads' diagonals.
        using var run = new ExampleRun();
        // Both squares share the same xy, so the top at z 0.1 lies directly over the underside at
        // z 0.
        var (top, underside) = ClickOnSquares(run, -3, -11, 20, 0.1, 0, new Point3d(10.33, -4.33, 0.1));
        Assert.True(top > 0 && underside == 0, $"{top} texels on top, {underside} underneath");
    }

    [Fact]
    public void InPerspectiveWhatLiesBehindTheCameraIsNotPaintedAndHidesNothing()
    {
        // The camera stands between a floor and a ceiling, looking down at the floor.
        using var run = new ExampleRun();
        var perspective = run.Doc.Views.First(v => v.ActiveViewport.Name == "Perspective").ActiveViewport;
        var camera = new ViewportInfo(perspective);
        camera.SetCameraLocation(new Point3d(22, 2, 3));
        camera.SetCameraDirection(new Vector3d(0, 0, -1));
        camera.SetCameraUp(new Vector3d(0, 1, 0));
        perspective.SetViewProjection(camera, false);

        // The floor at z 0 is below the camera at z 3, and the ceiling at z 4 is behind it. The
        // click aims at the floor's centre, (22,2,0).
        var (floor, ceiling) = ClickOnSquares(run, 20, 0, 4, 0, 4, new Point3d(22, 2, 0));
        Assert.True(floor > 0 && ceiling == 0, $"{floor} texels on the floor, {ceiling} on the ceiling");
    }
}
