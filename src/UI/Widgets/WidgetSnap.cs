using System;
using System.Collections.Generic;
using System.Drawing;

namespace UVPaint.UI
{
    /// <summary>Keeps the panels apart, and lets a dragged panel's edges catch on its peers'.</summary>
    internal static class WidgetSnap
    {
        /// <summary>How near, in nominal pixels, an edge must come to catch on another.</summary>
        static float Reach => WidgetDraw.S(10f);

        /// <summary>The frames of the other open panels.</summary>
        public static IEnumerable<RectangleF> Peers(IDockable self)
        {
            var panels = new (IDockable? Panel, RectangleF? Frame)[]
            {
                (ColorWidget.Instance, ColorWidget.PanelRect),
                (BrushWidget.Instance, BrushWidget.PanelRect),
                (AlphaWidget.Instance, AlphaWidget.PanelRect),
            };
            foreach (var (panel, frame) in panels)
                if (frame is { } f && !ReferenceEquals(panel, self))
                    yield return f;
        }

        /// <summary>
        /// The top-left nearest to the frame's own at which it overlaps none of the taken frames:
        /// where it is, or beside, below, left of or above one of them. Never left of or above
        /// the view's origin; if no such spot is clear, the nearest one, to try again from.
        /// </summary>
        public static PointF Clear(RectangleF frame, IReadOnlyList<RectangleF> taken)
        {
            if (!Overlaps(frame, taken))
                return frame.Location;
            PointF best = frame.Location;
            float bestDistance = float.MaxValue;
            bool bestClear = false;
            foreach (var t in taken)
            {
                foreach (var spot in new[]
                {
                    new PointF(t.Right, frame.Y), new PointF(frame.X, t.Bottom),
                    new PointF(t.X - frame.Width, frame.Y), new PointF(frame.X, t.Y - frame.Height),
                })
                {
                    if (spot.X < 0 || spot.Y < 0)
                        continue;
                    bool clear = !Overlaps(new RectangleF(spot, frame.Size), taken);
                    float distance = Math.Abs(spot.X - frame.X) + Math.Abs(spot.Y - frame.Y);
                    if (clear && !bestClear || clear == bestClear && distance < bestDistance)
                    {
                        best = spot;
                        bestDistance = distance;
                        bestClear = clear;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// The frame moved so that an edge within reach of a peer's edge meets it: side to side,
        /// or lined up with it, for peers level with the frame on the other axis.
        /// </summary>
        public static RectangleF Apply(RectangleF frame, IEnumerable<RectangleF> peers)
        {
            float reach = Reach, dx = reach, dy = reach, moveX = 0, moveY = 0;
            foreach (var p in peers)
            {
                if (frame.Top < p.Bottom + reach && frame.Bottom > p.Top - reach)
                    foreach (var move in new[] { p.Right - frame.Left, p.Left - frame.Right, p.Left - frame.Left, p.Right - frame.Right })
                        if (Math.Abs(move) < dx) { dx = Math.Abs(move); moveX = move; }
                if (frame.Left < p.Right + reach && frame.Right > p.Left - reach)
                    foreach (var move in new[] { p.Bottom - frame.Top, p.Top - frame.Bottom, p.Top - frame.Top, p.Bottom - frame.Bottom })
                        if (Math.Abs(move) < dy) { dy = Math.Abs(move); moveY = move; }
            }
            frame.Offset(moveX, moveY);
            return frame;
        }

        static bool Overlaps(RectangleF rect, IReadOnlyList<RectangleF> others)
        {
            foreach (var other in others)
            {
                var overlap = RectangleF.Intersect(rect, other);
                if (overlap.Width >= 0.5f && overlap.Height >= 0.5f)
                    return true;
            }
            return false;
        }
    }
}
