using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using UVPaint.Core;

namespace UVPaint.UI
{
    /// <summary>
    /// The viewport widget dock. Docked panels (<see cref="IDockable.Docked"/>)
    /// are stacked down columns from the top-left margin under their title
    /// bars; other panels sit at their stored anchor, or at the top-left margin
    /// when they have none. Panels are then pushed clear of one another. A
    /// panel too large for the viewport collapses to its title bar.
    /// </summary>
    internal static class WidgetDock
    {
        /// <summary>Height of a panel's title bar, nominal pixels.</summary>
        public static int TitleHeight => Math.Max(WidgetDraw.S(22), (int)Math.Ceiling(WidgetDraw.PlateHeight(Text) + WidgetDraw.S(6)));
        /// <summary>
        /// Nominal text size of the title; with the plate padding it sets TitleHeight. At scale 1
        /// the plate is 15 + 2·2 = 19, so the title bar is max(22, ceil(19 + 6)) = 25 pixels.
        /// </summary>
        private const int Text = 15;

        /// <summary>
        /// Kept sorted by DockOrder, so the column walk in Desired stacks docked panels in that
        /// order.
        /// </summary>
        private static readonly List<IDockable> Members = new List<IDockable>();

        /// <summary>Default left and top margins, as view fractions.</summary>
        private const float LeftMargin = 0.0074f;
        private const float TopMargin = 0.0413f;

        public static void Join(IDockable panel)
        {
            // A repeated Join adds nothing. The sort runs every time so a newly joined panel takes
            // its DockOrder slot.
            if (!Members.Contains(panel)) Members.Add(panel);
            Members.Sort((a, b) => a.DockOrder.CompareTo(b.DockOrder));
        }

        public static void Leave(IDockable panel) => Members.Remove(panel);

        /// <summary>
        /// The frame a panel draws on, in view pixels, and whether it was too
        /// big to fit. Panels being dragged are placed first; every other panel
        /// is pushed clear of the frames placed before it.
        /// </summary>
        public static RectangleF Place(IDockable panel, System.Drawing.PointF anchor, float viewWidth, float viewHeight, out bool tooSmall)
        {
            // Panels being dragged go in first; the rest are pushed clear of them.
            var order = new List<IDockable>(Members);
            // A panel that never joined is still placed, among the others by its DockOrder.
            if (!order.Contains(panel)) order.Add(panel);
            order.Sort((a, b) =>
            {
                // Dragged panels claim space before the rest, so the panel under the cursor stays
                // put and the others move aside.
                if (a.Dragging != b.Dragging) return a.Dragging ? -1 : 1;
                return a.DockOrder.CompareTo(b.DockOrder);
            });

            var taken = new List<RectangleF>();
            foreach (var member in order)
            {
                RectangleF frame = Desired(member, viewWidth, viewHeight, out bool small);
                // Clearing one frame can push it onto another, or the clamp to the view can push
                // it back into an overlap. After three passes the frame is kept even if it still
                // overlaps.
                for (int tries = 0; tries < 3; tries++)
                {
                    System.Drawing.PointF cleared = WidgetSnap.Clear(frame, taken);
                    // A frame wider or taller than the view is pinned at 0 rather than given a
                    // negative position.
                    frame.X = Math.Max(0, Math.Min(viewWidth - frame.Width, cleared.X));
                    frame.Y = Math.Max(0, Math.Min(viewHeight - frame.Height, cleared.Y));
                    if (!Overlaps(frame, taken)) break;
                }
                // Only panels ordered before the requested one affect its frame, so each call
                // re-lays the panels up to it.
                if (ReferenceEquals(member, panel)) { tooSmall = small; return frame; }
                taken.Add(frame);
            }

            tooSmall = false;
            return RectangleF.Empty;
        }

        private static bool Overlaps(RectangleF rect, List<RectangleF> others)
        {
            foreach (RectangleF other in others)
            {
                RectangleF overlap = RectangleF.Intersect(rect, other);
                // Overlaps under half a pixel in either direction count as touching, so neighbours
                // that share an edge after rounding are not pushed.
                if (overlap.Width >= 0.5f && overlap.Height >= 0.5f) return true;
            }
            return false;
        }

        private static RectangleF Desired(IDockable panel, float viewWidth, float viewHeight, out bool tooSmall)
        {
            System.Drawing.PointF anchor = panel.Anchor;
            if (panel.Docked)
            {
                // Docked panels are stacked down columns from the margins; a
                // panel that would run off the bottom of the view starts a new
                // column to the right of the widest panel in the current one.
                float startX = viewWidth * LeftMargin;
                float startY = viewHeight * TopMargin;
                float x = startX;
                float y = startY;
                float columnWidth = 0;
                foreach (IDockable member in Members)
                {
                    if (!member.Docked) continue;
                    SizeF memberBody = member.BodySize;
                    // Tested against a column starting at the top margin, not at y. A panel
                    // collapses only when it could not fit even at the top of a fresh column.
                    // Otherwise it moves to a new column.
                    bool memberTooSmall = startY + TitleHeight + memberBody.Height > viewHeight;
                    float memberHeight = TitleHeight + (member.UserCollapsed || memberTooSmall ? 0 : memberBody.Height);
                    // The first panel in a column is never moved on, even if it overruns the
                    // bottom. This keeps one tall panel from opening empty columns.
                    if (y > startY && y + memberHeight > viewHeight)
                    {
                        x += columnWidth;
                        y = startY;
                        columnWidth = 0;
                    }
                    if (ReferenceEquals(member, panel))
                    {
                        tooSmall = memberTooSmall;
                        // Docked frames are not clamped here; Place clamps them to the view.
                        return new RectangleF(x, y, memberBody.Width, memberHeight);
                    }
                    y += memberHeight;
                    columnWidth = Math.Max(columnWidth, memberBody.Width);
                }
            }

            // Panels that are not docked land here, and so does a docked panel that is not in
            // Members.
            SizeF body = panel.BodySize;
            tooSmall = TitleHeight + body.Height > viewHeight;
            float height = TitleHeight + (panel.UserCollapsed || tooSmall ? 0 : body.Height);
            // Anchors are view fractions and NaN means none stored. For example, anchor.X = 0.5 in
            // a 1200-pixel view gives left = 600.
            float left = float.IsNaN(anchor.X) ? viewWidth * LeftMargin : anchor.X * viewWidth;
            float top = float.IsNaN(anchor.Y) ? viewHeight * TopMargin : anchor.Y * viewHeight;
            // A body wider than the view is pinned to the left edge.
            left = Math.Max(0, Math.Min(viewWidth - body.Width, left));
            top = Math.Max(0, Math.Min(viewHeight - height, top));

            return new RectangleF(left, top, body.Width, height);
        }

        public static RectangleF TitleRect(RectangleF frame)
            => new RectangleF(frame.X, frame.Y, frame.Width, TitleHeight);

        /// <summary>
        /// A square, one title bar high, at the right end of the title bar.
        /// </summary>
        public static RectangleF ChevronRect(RectangleF frame)
            => new RectangleF(frame.Right - TitleHeight, frame.Y, TitleHeight, TitleHeight);

        /// <summary>
        /// A collapsed panel has no body, and an empty rectangle is returned.
        /// </summary>
        public static RectangleF Body(RectangleF frame, bool collapsed)
            => collapsed ? RectangleF.Empty : new RectangleF(frame.X, frame.Y + TitleHeight, frame.Width, frame.Height - TitleHeight);

        public static void DrawTitle(DrawEventArgs e, RectangleF frame, string title, bool collapsed, bool tooSmall, bool hot)
        {
            var bar = TitleRect(frame);
            e.Display.Draw2dRectangle(System.Drawing.Rectangle.Round(bar),
                System.Drawing.Color.Transparent, 0, System.Drawing.Color.FromArgb(hot ? 120 : 90, 236, 236, 240));
            WidgetDraw.Text(e, title, bar.X + WidgetDraw.S(4) + WidgetDraw.PlatePadX(Text), WidgetDraw.CentredTextY(bar.Y, bar.Height, Text), Text, System.Drawing.Color.FromArgb(255, 16, 16, 20));

            var well = ChevronRect(frame);
            float cx = well.X + well.Width * 0.5f, cy = well.Y + well.Height * 0.5f;
            float g = well.Height * 0.18f;
            // A dim arrow shows that the chevron cannot open a panel collapsed for lack of room.
            var marker = System.Drawing.Color.FromArgb(tooSmall ? 90 : 220, 16, 16, 20);
            System.Drawing.PointF p1, p2, p3;
            // Closed panels draw a right-pointing arrow and open ones a down-pointing arrow. The
            // arrow is 18% of the well height either side of its centre.
            if (collapsed) { p1 = new System.Drawing.PointF(cx - g * 0.6f, cy - g); p2 = new System.Drawing.PointF(cx + g * 0.6f, cy); p3 = new System.Drawing.PointF(cx - g * 0.6f, cy + g); }
            else { p1 = new System.Drawing.PointF(cx - g, cy - g * 0.6f); p2 = new System.Drawing.PointF(cx, cy + g * 0.6f); p3 = new System.Drawing.PointF(cx + g, cy - g * 0.6f); }
            e.Display.Draw2dLine(p1, p2, marker, WidgetDraw.S(2));
            e.Display.Draw2dLine(p2, p3, marker, WidgetDraw.S(2));
        }

        /// <summary>The help the title's hover shows.</summary>
        public static string TitleTip(bool collapsed, bool tooSmall)
        {
            if (tooSmall) return "Collapsed because the viewport is too small for this panel. Enlarge the viewport, or drag the panel by its title";
            return collapsed
                ? "Click the arrow to open this panel. Drag the title to move it"
                : "Click the arrow to collapse this panel. Drag the title to move it; the Panels option's Reset docks it again";
        }

        public static bool LoadCollapsed(string title)
        {
            var settings = UVPaintPlugin.Instance?.Settings;
            // With no settings, or no stored value, the panel starts open.
            return settings != null && settings.TryGetBool(title + ".Collapsed", out bool c) && c;
        }

        public static void SaveCollapsed(string title, bool collapsed)
        {
            // A failure to store the state is ignored, so toggling still works. The key is the
            // title, so panels with the same title share it.
            try { UVPaintPlugin.Instance?.Settings?.SetBool(title + ".Collapsed", collapsed); }
            catch { }
        }
    }
}
