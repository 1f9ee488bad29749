/*
 * Holds one hover tip's text and cursor spot, and asks the view to redraw only when either changes
 * or when a shown tip is cleared; Draw then paints it during a display event. Draw wraps the text
 * by word, sizes a box from the widest line's estimated width and one plate height per line, and
 * places it right of and below the cursor. Empty text draws nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace UVPaint.UI
{
    /// <summary>A panel's hover help: a few wrapped lines on a plate beside the cursor.</summary>
    internal sealed class WidgetTip
    {
        const int Size = 13;
        string _text = "";
        PointF _cursor;

        /// <summary>Shows <paramref name="text"/> at the cursor, redrawing the view when it changes.</summary>
        public void Update(string text, PointF cursor, RhinoView view)
        {
            // Repeated calls with the same text and spot return here, so no redraw is asked for on
            // every mouse move.
            if (text == _text && cursor == _cursor)
                return;
            // A null text is stored as empty, so Draw and Clear treat it as no tip.
            _text = text ?? "";
            _cursor = cursor;
            view?.Redraw();
        }

        public void Clear(RhinoView view)
        {
            if (_text.Length == 0)
                return;
            _text = "";
            view?.Redraw();
        }

        /// <summary>Draws the tip below and right of the cursor, kept inside the view.</summary>
        public void Draw(DrawEventArgs e, float viewWidth, float viewHeight)
        {
            if (_text.Length == 0)
                return;
            var lines = Wrap(_text, WidgetDraw.S(320f));
            float pad = WidgetDraw.PlatePadX(Size), lineHeight = WidgetDraw.PlateHeight(Size);
            float width = 0;
            foreach (var l in lines)
                width = Math.Max(width, WidgetDraw.MeasureText(l, Size));
            width += 2 * pad;
            // At standard scales with two lines, each line is 13 + 2·2 = 17 tall and the padding
            // is 13·0.3 = 3.9, giving 34 + 7.8 = 41.8.
            float height = lines.Count * lineHeight + 2 * pad;
            float x = Math.Min(_cursor.X + WidgetDraw.S(14f), viewWidth - width);
            float y = _cursor.Y + WidgetDraw.S(20f);
            // A box that would pass the view's bottom goes above the cursor instead.
            if (y + height > viewHeight)
                y = _cursor.Y - WidgetDraw.S(8f) - height;
            // Clamping after both placements keeps the top-left inside the view; a box larger than
            // the view still spills right or down.
            x = Math.Max(0, x);
            y = Math.Max(0, y);
            var box = new Rectangle((int)x, (int)y, (int)Math.Ceiling(width), (int)Math.Ceiling(height));
            e.Display.Draw2dRectangle(box, Color.FromArgb(0xC8, 0x2E, 0x2E, 0x36), 1, Color.FromArgb(0xF0, 0xFA, 0xFA, 0xFC));
            for (int i = 0; i < lines.Count; i++)
                e.Display.Draw2dText(lines[i], Color.FromArgb(0xFF, 0x10, 0x10, 0x14),
                    new Point2d(x + pad, y + pad + i * lineHeight + WidgetDraw.PlatePadY), false, (int)Math.Round(lineHeight - 2 * WidgetDraw.PlatePadY));
        }

        /// <summary>The text broken between words into lines no wider than <paramref name="width"/>.</summary>
        static List<string> Wrap(string text, float width)
        {
            var lines = new List<string>();
            var current = "";
            foreach (var word in text.Split(' '))
            {
                var longer = current.Length == 0 ? word : current + " " + word;
                // A single word wider than the limit still gets a line of its own, because a break
                // happens only after a non-empty line.
                if (current.Length > 0 && WidgetDraw.MeasureText(longer, Size) > width)
                {
                    lines.Add(current);
                    current = word;
                }
                else
                    current = longer;
            }
            // The last line is always added, so empty text yields one empty line.
            lines.Add(current);
            return lines;
        }
    }
}
