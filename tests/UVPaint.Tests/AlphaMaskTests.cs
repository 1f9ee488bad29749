/*
 * Checks that AlphaMask reads coverage from a PNG, flips it when inverted, softens it when blurred
 * and shapes a brush dab. All of this uses one mask file whose two halves are the same white and
 * differ only in alpha.
 */
using System.Drawing;
using System.Drawing.Imaging;
using UVPaint.Core;
using Xunit;
using static UVPaint.Tests.TestPaint;

namespace UVPaint.Tests;

public class AlphaMaskTests
{
    /// <summary>A PNG whose left half is opaque white and right half white with no alpha.</summary>
    static string HalfMask(int side)
    {
        // The side is part of the file name, so masks of different sizes get separate files; a
        // second call with the same side rewrites that file.
        string path = Path.Combine(Path.GetTempPath(), $"uvpaint_half_mask_{side}.png");
        using (var bitmap = new Bitmap(side, side, PixelFormat.Format32bppArgb))
        {
            // Clear replaces every pixel with transparent white, so the right half keeps full
            // colour but zero alpha; the loop then makes the left half opaque.
            using (var g = Graphics.FromImage(bitmap))
                g.Clear(Color.FromArgb(0, 255, 255, 255));
            for (int y = 0; y < side; y++)
                for (int x = 0; x < side / 2; x++)
                    bitmap.SetPixel(x, y, Color.White);
            bitmap.Save(path, ImageFormat.Png);
        }
        return path;
    }

    [Fact]
    public void CoverageIsLumaTimesAlphaAndInvertFlipsItButNotOutside()
    {
        string path = HalfMask(16);
        var plain = AlphaMask.FromFile(path);
        var inverted = AlphaMask.FromFile(path, true, 0);

        // x = -0.5 falls in the mask's left half and 0.5 in its right; the second argument of
        // FromFile inverts, and 1.5 lies past the mask, which reads 0 even when inverted.
        Assert.Equal(1, plain.Sample(-0.5, 0), 3);
        Assert.Equal(0, plain.Sample(0.5, 0), 3);
        Assert.Equal(0, inverted.Sample(-0.5, 0), 3);
        Assert.Equal(1, inverted.Sample(0.5, 0), 3);
        Assert.Equal(0, inverted.Sample(1.5, 0), 3);
    }

    [Fact]
    public void BlurSoftensTheEdgeAndLeavesTheFarSidesAlone()
    {
        var mask = AlphaMask.FromFile(HalfMask(100), false, 0.2);

        // With blur 0.2 the centre line reads between the two halves, while points 0.8 to either
        // side keep their full values.
        Assert.InRange(mask.Sample(0, 0), 0.3, 0.7);
        Assert.Equal(1, mask.Sample(-0.8, 0), 3);
        Assert.Equal(0, mask.Sample(0.8, 0), 3);
    }

    [Fact]
    public void MaskShapesTheDab()
    {
        var canvas = Canvas(Color.White);
        var brush = CrimsonBrush(canvas);
        brush.Mask = AlphaMask.FromFile(HalfMask(16));
        brush.Stroke(canvas, 0.5, 0.5);

        // These points are 3/64 to either side of the dab's centre: the left one falls under the
        // mask's opaque half and gets paint, the right one under its transparent half and stays
        // white.
        Assert.NotEqual(Color.White.ToArgb(), canvas.At(0.5 - 3.0 / 64, 0.5).ToArgb());
        Assert.Equal(Color.White.ToArgb(), canvas.At(0.5 + 3.0 / 64, 0.5).ToArgb());
    }
}
