/*
 * Checks the canvas's stroke history: undo goes back only 24 strokes and then refuses, and
 * painting after an undo drops what redo could have restored.
 */
using System.Drawing;
using Xunit;
using static UVPaint.Tests.TestPaint;

namespace UVPaint.Tests;

public class CanvasTests
{
    /// <summary>Stroke i puts a small dab in cell i of a 6 by 6 grid.</summary>
    static double U(int i) => (i % 6 + 0.5) / 6;
    /// <summary>
    /// i / 6 gives the row, so stroke 7 lands at U = V = 1.5 / 6 = 0.25, one cell right of and one
    /// below stroke 0.
    /// </summary>
    static double V(int i) => (i / 6 + 0.5) / 6;

    [Fact]
    public void UndoReachesBackTwentyFourStrokes()
    {
        var canvas = Canvas(Color.White);
        var brush = CrimsonBrush(canvas);
        brush.RadiusPixels = 2;
        for (int i = 0; i < 30; i++)
            brush.Stroke(canvas, U(i), V(i));

        // Thirty strokes were painted but only 24 can be undone, so the six oldest stay.
        Assert.Equal(24, canvas.UndoDepth);
        for (int i = 0; i < 24; i++)
            Assert.True(canvas.UndoStroke());
        Assert.False(canvas.UndoStroke());

        // Strokes 0 to 5 outlive the 24 undos, and stroke 6 is the oldest one taken back.
        Assert.NotEqual(Color.White.ToArgb(), canvas.At(U(5), V(5)).ToArgb());
        Assert.Equal(Color.White.ToArgb(), canvas.At(U(6), V(6)).ToArgb());
        Assert.Equal(Color.White.ToArgb(), canvas.At(U(29), V(29)).ToArgb());
    }

    [Fact]
    public void RedoPutsAStrokeBackUntilANewStrokeIsPainted()
    {
        var canvas = Canvas(Color.White);
        var brush = CrimsonBrush(canvas);
        brush.RadiusPixels = 2;
        brush.Stroke(canvas, U(0), V(0));
        brush.Stroke(canvas, U(1), V(1));
        var painted = canvas.At(U(1), V(1));

        Assert.True(canvas.UndoStroke());
        Assert.Equal(Color.White.ToArgb(), canvas.At(U(1), V(1)).ToArgb());
        Assert.True(canvas.RedoStroke());
        Assert.Equal(painted, canvas.At(U(1), V(1)));

        Assert.True(canvas.UndoStroke());
        brush.Stroke(canvas, U(2), V(2));
        // The new stroke empties redo, so stroke 1 stays undone and the history holds only strokes
        // 0 and 2.
        Assert.Equal(0, canvas.RedoDepth);
        Assert.False(canvas.RedoStroke());
        Assert.Equal(Color.White.ToArgb(), canvas.At(U(1), V(1)).ToArgb());
        Assert.Equal(painted, canvas.At(U(0), V(0)));
        Assert.Equal(2, canvas.UndoDepth);
    }
}
