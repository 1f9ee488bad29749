/*
 * Checks what a single dab from TestPaint's crimson brush leaves on a plain canvas: the blend at
 * its centre, the falloff past its radius, painting on the data channel, and erasing.
 */
using System.Drawing;
using Xunit;
using static UVPaint.Tests.TestPaint;

namespace UVPaint.Tests;

public class BrushTests
{
    [Fact]
    public void DefaultDabLaysFlowAtTheCentreAndFadesToNothingPastTheRadius()
    {
        var canvas = Canvas(Color.White);
        var brush = CrimsonBrush(canvas);
        brush.Stroke(canvas, 0.5, 0.5);

        // Crimson is 220,20,60 over white 255: 255 - 0.6·35 = 234, 255 - 0.6·235 = 114 and 255 -
        // 0.6·195 = 138, so the default flow lays down 60%.
        Near(Color.FromArgb(234, 114, 138), canvas.At(0.5, 0.5));
        var edge = canvas.At(0.5 + 7.0 / 64, 0.5);
        Assert.InRange(edge.G, 115, 254);
        // A point 10/64 from the centre lies past the radius and stays white, while one at 7/64 is
        // only partly covered.
        Near(Color.White, canvas.At(0.5 + 10.0 / 64, 0.5));
    }

    [Fact]
    public void DataChannelPaintsTheColoursLuma()
    {
        var canvas = Canvas(Color.White);
        var brush = CrimsonBrush(canvas);
        brush.Flow = 1;
        brush.Stroke(canvas, 0.5, 0.5, data: true);

        // This is crimson's luma with Rec. 709 weights, 0.2126·220 + 0.7152·20 + 0.0722·60 ≈ 65,
        // written to all three channels.
        Near(Color.FromArgb(65, 65, 65), canvas.At(0.5, 0.5));
    }

    [Fact]
    public void ErasingGoesBackToTheBaseNotToWhite()
    {
        var canvas = Canvas(Color.SkyBlue);
        var brush = CrimsonBrush(canvas);
        brush.Flow = 1;
        brush.Stroke(canvas, 0.5, 0.5);
        Near(Color.Crimson, canvas.At(0.5, 0.5));

        brush.Erasing = true;
        brush.Stroke(canvas, 0.5, 0.5);
        Near(Color.SkyBlue, canvas.At(0.5, 0.5));
    }
}
