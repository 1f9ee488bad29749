using System.Drawing;
using UVPaint.UI;
using Xunit;

namespace UVPaint.Tests;

/// <summary>How a dragged panel snaps beside the others.</summary>
public class WidgetTests
{
    [Fact]
    public void ADraggedPanelSnapsToItsNeighboursEdges()
    {
        var peer = new RectangleF(0, 40, 300, 400);
        // Six past the peer's right edge and seven below its top, so both axes snap.
        var snapped = WidgetSnap.Apply(new RectangleF(306, 47, 200, 100), [peer]);
        Assert.Equal(new PointF(300, 40), snapped.Location);
        // Forty units from the nearest edge is too far, so nothing moves.
        Assert.Equal(new PointF(340, 80), WidgetSnap.Apply(new RectangleF(340, 80, 200, 100), [peer]).Location);

        // A panel placed over another is pushed to the nearest clear spot, here beside it.
        Assert.Equal(new PointF(300, 100), WidgetSnap.Clear(new RectangleF(100, 100, 200, 100), [peer]));
    }
}
