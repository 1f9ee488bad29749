using System;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace UVPaint.UI
{
    /// <summary>
    /// What the panels draw with: sizes scaled with the panel size, labels on padded plates,
    /// rounded bars, discs and slider handles, and the label preferences.
    /// </summary>
    internal static class WidgetDraw
    {
        /// <summary>
        /// Keys in the plugin settings. The label colour is stored as a single ARGB integer.
        /// </summary>
        const string UiScaleKey = "Widgets.UiScale", LabelScaleKey = "Widgets.LabelScale", LabelColorKey = "Widgets.LabelColor";

        static Color _labelColor = DefaultLabelColor;

        // The gamma the display's output applies after the panels are drawn; 1 = none.
        static float _outputGamma = 1f;

        /// <summary>The panels' size, 1 = standard.</summary>
        public static float UiScale { get; set; } = 1f;

        /// <summary>The labels' size on top of <see cref="UiScale"/>, 1 = standard.</summary>
        public static double LabelScale { get; set; } = 1.0;

        /// <summary>The plate behind a label: a pale wash so dark ink reads over any viewport.</summary>
        public static Color DefaultLabelColor => Color.FromArgb(200, 236, 236, 240);

        /// <summary>The plate colour in use; an empty colour means the default.</summary>
        public static Color LabelColor
        {
            get => _labelColor;
            // An empty colour cannot be kept; it reads back as the default.
            set => _labelColor = value.IsEmpty ? DefaultLabelColor : value;
        }

        /// <summary>
        /// Math.Round rounds halves to even. For example, S(22) at UiScale 1.25 is 27.5, which
        /// becomes 28.
        /// </summary>
        public static int S(int nominal) => (int)Math.Round(nominal * UiScale);

        public static float S(float nominal) => nominal * UiScale;

        public static void LoadLabelPreferences()
        {
            var settings = UVPaintPlugin.Instance?.Settings;
            if (settings is null)
                return;
            // A key that is missing leaves the current value unchanged.
            if (settings.TryGetDouble(UiScaleKey, out var ui))
                UiScale = (float)ui;
            if (settings.TryGetDouble(LabelScaleKey, out var label))
                LabelScale = label;
            if (settings.TryGetInteger(LabelColorKey, out var argb))
                LabelColor = Color.FromArgb(argb);
        }

        public static void SaveLabelPreferences()
        {
            var settings = UVPaintPlugin.Instance?.Settings;
            if (settings is null)
                return;
            settings.SetDouble(UiScaleKey, UiScale);
            settings.SetDouble(LabelScaleKey, LabelScale);
            settings.SetInteger(LabelColorKey, LabelColor.ToArgb());
        }

        /// <summary>
        /// Notes how the display treats colours: with the linear workflow's output gamma on (as in
        /// Rendered), what the panels draw is gamma-corrected afterwards, so <see cref="Encoded"/>
        /// must undo that for flat colours.
        /// </summary>
        public static void NoteDisplay(DisplayPipeline display)
        {
            var attributes = display.DisplayPipelineAttributes;
            // Encoding is only needed when the output applies gamma after drawing. Otherwise 1
            // switches it off.
            _outputGamma = attributes != null && attributes.PostProcessGamma ? attributes.PreProcessGamma : 1f;
        }

        /// <summary>A flat colour as the display must be given it to show it as meant: each channel
        /// raised to the gamma the output takes off again; alpha kept.</summary>
        public static Color Encoded(Color colour) =>
            _outputGamma == 1f ? colour : Color.FromArgb(colour.A, Encode(colour.R), Encode(colour.G), Encode(colour.B));

        /// <summary>
        /// Each channel is raised to the output gamma. For example, 128 at gamma 2.2 gives 255 ×
        /// 0.502^2.2 ≈ 56, which the output brings back to about 128.
        /// </summary>
        static int Encode(int channel) => (int)Math.Round(255.0 * Math.Pow(channel / 255.0, _outputGamma));

        /// <summary>The filled part of a slider's track.</summary>
        public static Color SliderFill(Color fill) => Encoded(fill);

        // --- Text on plates. Sizes are nominal pixels, scaled by LabelScale and UiScale. ---

        /// <summary>The text's own height in pixels.</summary>
        static int TextHeight(int size) => Math.Max(1, (int)Math.Round(size * LabelScale * UiScale));

        /// <summary>Text width, estimated from its height: no measuring call is at hand.</summary>
        public static float MeasureText(string text, int size) => text.Length * TextHeight(size) * 0.55f;

        /// <summary>
        /// For example, size 15 at both scales 1 gives text 15 pixels high, padding 4.5 pixels each
        /// side, and a plate 15 + 2·2 = 19 high.
        /// </summary>
        public static float PlatePadX(int size) => TextHeight(size) * 0.3f;

        public static float PlatePadY => S(2f);

        public static float PlateHeight(int size) => TextHeight(size) + 2 * PlatePadY;

        /// <summary>The plate of text whose top-left is (x, y).</summary>
        public static RectangleF PlateRect(string text, float x, float y, int size) =>
            new(x - PlatePadX(size), y - PlatePadY, MeasureText(text, size) + 2 * PlatePadX(size), PlateHeight(size));

        /// <summary>The text's top so its plate sits in the middle of a band.</summary>
        public static float CentredTextY(float top, float height, int size) => top + (height - PlateHeight(size)) * 0.5f + PlatePadY;

        /// <summary>Text with its top-left at (x, y), on a plate of <see cref="LabelColor"/>.</summary>
        public static void Text(DrawEventArgs e, string text, float x, float y, int size, Color colour)
        {
            // The plate is drawn first so the text lies on it. Its S(4) corner radius is clamped
            // by RoundedBar to half the plate height.
            RoundedBar(e, PlateRect(text, x, y, size), 1f, LabelColor, PlatePadY * 2);
            e.Display.Draw2dText(text, colour, new Point2d(x, y), false, TextHeight(size));
        }

        // --- Shapes, drawn as runs of pixel rows. ---

        /// <summary>The corner radius of a box this tall.</summary>
        public static float Corner(float height) => height * 0.25f;

        /// <summary>
        /// A rounded bar filled from its left up to <paramref name="fill"/> of its width (1 = whole);
        /// the corner radius is <see cref="Corner"/> of its height unless given.
        /// </summary>
        public static void RoundedBar(DrawEventArgs e, RectangleF rect, float fill, Color colour, float radius = -1f)
        {
            // A negative radius means the default. Any radius is clamped to half the shorter side,
            // so a disc's radius equal to half its width stays round.
            float r = Math.Min(radius < 0 ? Corner(rect.Height) : radius, Math.Min(rect.Width, rect.Height) * 0.5f);
            // The fill is clamped to 0..1, so the bar never paints past its own ends.
            float stop = rect.X + rect.Width * Math.Max(0f, Math.Min(1f, fill));
            int top = (int)Math.Round(rect.Y), bottom = (int)Math.Round(rect.Bottom);
            // Rows with the same span are drawn as one rectangle.
            int from = top, left = 0, right = 0;
            // The loop runs one row past the last with an empty span, which forces the final run
            // to be drawn.
            for (int y = top; y <= bottom; y++)
            {
                int l = 0, rt = 0;
                if (y < bottom)
                {
                    // d is the distance from the row's centre to the nearer horizontal edge. The
                    // inset follows the corner circle. For example, r = 4 and d = 0.5 give an
                    // inset of 4 − √(16 − 12.25) ≈ 2.06.
                    float d = Math.Min(y + 0.5f - rect.Y, rect.Bottom - y - 0.5f);
                    float inset = d >= r ? 0f : r - (float)Math.Sqrt(Math.Max(0f, r * r - (r - d) * (r - d)));
                    l = (int)Math.Round(rect.X + inset);
                    rt = (int)Math.Round(Math.Min(rect.Right - inset, stop));
                }
                // A new run starts whenever the span changes. The first row only opens the run,
                // since nothing is pending yet.
                if (y > top && (l != left || rt != right))
                {
                    // Empty spans are skipped, as with fill 0 or a stop left of the corner inset.
                    if (right > left)
                        e.Display.Draw2dRectangle(new Rectangle(left, from, right - left, y - from), Color.Transparent, 0, colour);
                    from = y;
                }
                left = l;
                right = rt;
            }
        }

        public static void Disc(DrawEventArgs e, float cx, float cy, float radius, Color colour) =>
            RoundedBar(e, new RectangleF(cx - radius, cy - radius, 2 * radius, 2 * radius), 1f, colour, radius);

        /// <summary>
        /// How much of the pixel centred at (x, y) lies in a width × height rectangle at the origin
        /// with rounded corners, 0 to 1 across a one-pixel edge.
        /// </summary>
        public static double RoundedCoverage(double x, double y, int width, int height, double radius)
        {
            // This is the signed distance to the rounded box: negative inside, positive outside.
            double qx = Math.Abs(x - width * 0.5) - (width * 0.5 - radius);
            double qy = Math.Abs(y - height * 0.5) - (height * 0.5 - radius);
            double outside = Math.Sqrt(Math.Pow(Math.Max(qx, 0), 2) + Math.Pow(Math.Max(qy, 0), 2)) + Math.Min(Math.Max(qx, qy), 0) - radius;
            // Coverage ramps linearly over one pixel: distance −0.5 gives 1, the edge gives 0.5,
            // and +0.5 gives 0.
            return Math.Max(0, Math.Min(1, 0.5 - outside));
        }

        // --- Sliders: the handle travels inside the track, its centre from start + handle/2 to end - handle/2. ---

        /// <summary>The handle's length along a track this thick.</summary>
        public static float HandleSize(float thickness) => thickness * 0.5f;

        /// <summary>
        /// For example, start 0, length 100, handle 10: fraction 0 gives 5, 0.5 gives 50, and 1
        /// gives 95, so the handle never leaves the track.
        /// </summary>
        public static double HandleCentre(float start, float length, float handle, float fraction) =>
            start + handle * 0.5 + Math.Max(0, Math.Min(1, fraction)) * (length - handle);

        /// <summary>The fraction whose handle centre is at <paramref name="at"/>, clamped to 0..1.</summary>
        public static double FractionAt(float start, float length, float handle, float at) =>
            length <= handle ? 0 : Math.Max(0, Math.Min(1, (at - start - handle * 0.5) / (length - handle)));

        /// <summary>A handle on a horizontal track, at a fraction from its left.</summary>
        public static void HandleH(DrawEventArgs e, RectangleF track, float fraction, Color colour)
        {
            // The handle is half the track thickness along it and overhangs the track by S(2) on
            // each side across it.
            float size = HandleSize(track.Height), c = (float)HandleCentre(track.X, track.Width, size, fraction);
            Handle(e, new RectangleF(c - size * 0.5f, track.Y - S(2f), size, track.Height + S(4f)), colour);
        }

        /// <summary>A handle on a vertical track, at a fraction from its top.</summary>
        public static void HandleV(DrawEventArgs e, RectangleF track, float fraction, Color colour)
        {
            float size = HandleSize(track.Width), c = (float)HandleCentre(track.Y, track.Height, size, fraction);
            Handle(e, new RectangleF(track.X - S(2f), c - size * 0.5f, track.Width + S(4f), size), colour);
        }

        static void Handle(DrawEventArgs e, RectangleF rect, Color colour)
        {
            RoundedBar(e, rect, 1f, colour);
            // The pale inner bar is inset by S(2), leaving a rim of the given colour.
            RoundedBar(e, RectangleF.Inflate(rect, -S(2f), -S(2f)), 1f, Color.FromArgb(0xF0, 0xFA, 0xFA, 0xFC));
        }
    }
}
