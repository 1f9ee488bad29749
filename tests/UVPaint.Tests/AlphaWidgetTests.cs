/*
 * Drives the alpha panel through mouse lines typed into an ExampleRun and records every mask the
 * panel announces. The panel, its event and its Instance are static, so the constructor subscribes
 * and Dispose unsubscribes, hides the panel and ends the run, leaving nothing behind for the next
 * test. Click points are taken from the panel's own rectangles, so the tests follow its layout.
 */
using System.Drawing;
using Rhino;
using UVPaint.Core;
using UVPaint.UI;
using Xunit;

namespace UVPaint.Tests;

/// <summary>
/// The alpha panel driven by mouse lines in the Top view, with the application-data folder, where
/// the alpha library lives, pointed at a fresh one of its own.
/// </summary>
public sealed class AlphaWidgetTests : IDisposable
{
    readonly ExampleRun _run = new();
    /// <summary>
    /// Holds each MaskChosen announcement in order; its count tells how many changes reached
    /// listeners.
    /// </summary>
    readonly List<AlphaValues> _chosen = new();

    public AlphaWidgetTests() => AlphaWidget.MaskChosen += _chosen.Add;

    public void Dispose()
    {
        AlphaWidget.MaskChosen -= _chosen.Add;
        AlphaWidget.Hide();
        _run.Dispose();
    }

    static AlphaWidget Panel => AlphaWidget.Instance!;

    /// <summary>
    /// The centre of the rectangle, truncated to whole pixels in the x,y form that mouse lines
    /// take: a rectangle at 10,20 sized 30 by 10 gives "25,25".
    /// </summary>
    static string At(RectangleF r) => $"{(int)(r.X + r.Width / 2)},{(int)(r.Y + r.Height / 2)}";

    void Type(params string[] lines) => _run.Type(lines);

    /// <summary>
    /// Tile 0 is the no-mask tile, so library entries start at 1; a name that is not found gives
    /// FindIndex -1 and therefore tile 0.
    /// </summary>
    static int Tile(string name) => AlphaLibrary.Entries().FindIndex(e => e.Name == name) + 1;

    [Fact]
    public void PickingInvertingAndBlurringOnThePanelAnnounceTheMask()
    {
        // Showing the panel with starting values announces nothing; only changes made on the panel
        // do.
        AlphaWidget.Show(new AlphaValues { Blur = 0.5 });
        Assert.Empty(_chosen);

        var track = Panel.TrackRect;
        // Each of these four actions announces once; the drag runs from the track's centre to 5
        // pixels past its right end, which takes blur to its top value of 1.
        Type("click " + At(Panel.TileRect(Tile("square"))),
            "click " + At(Panel.InvertRect),
            $"drag {At(track)} {(int)track.Right + 5},{(int)track.Y + 4}",
            "click " + At(Panel.TileRect(0)));

        Assert.Equal(4, _chosen.Count);
        Assert.Equal(Path.Combine(AlphaLibrary.Folder, "square.png"), _chosen[0].File);
        Assert.Equal((false, 0.5), (_chosen[0].Invert, _chosen[0].Blur));
        Assert.True(_chosen[1].Invert);
        Assert.Equal(1, _chosen[2].Blur);
        Assert.Null(_chosen[3].File);
    }

    [Fact]
    public void TheLibraryIsSeededOnceAndTheButtonsAddDuplicateAndRemove()
    {
        AlphaWidget.Show(default);
        var folder = AlphaLibrary.Folder;
        Assert.Equal(new[] { "hard-round", "soft-round", "speckle", "square" }, AlphaLibrary.Entries().Select(e => e.Name));

        // Button 2 asks for confirmation, answered by the typed Remove; the file is deleted and
        // the selection falls back to no mask.
        Type("click " + At(Panel.TileRect(Tile("square"))), "click " + At(Panel.ButtonRect(2)), "Remove");
        Assert.False(File.Exists(Path.Combine(folder, "square.png")));
        Assert.Null(_chosen.Last().File);

        // Button 1 duplicates the selected entry under the next free name, soft-round 2, and
        // selects the copy.
        Type("click " + At(Panel.TileRect(Tile("soft-round"))), "click " + At(Panel.ButtonRect(1)));
        Assert.Equal(Path.Combine(folder, "soft-round 2.png"), _chosen.Last().File);
        Assert.True(File.Exists(_chosen.Last().File));

        var stencil = Path.Combine(_run.Folder, "stencil.png");
        File.Copy(Path.Combine(folder, "speckle.png"), stencil);
        // Button 0 prompts for a file path and copies that file into the library under its own
        // name.
        Type("click " + At(Panel.ButtonRect(0)), stencil);
        Assert.Equal(Path.Combine(folder, "stencil.png"), _chosen.Last().File);

        // Seeding a second time brings back no removed default, and the entries come back in name
        // order.
        AlphaLibrary.EnsureDefaults();
        Assert.Equal(new[] { "hard-round", "soft-round", "soft-round 2", "speckle", "stencil" }, AlphaLibrary.Entries().Select(e => e.Name));
    }
}
