using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using Rhino;
using Rhino.Display;
using Rhino.UI;

namespace UVPaint.UI
{
    /// <summary>
    /// The colour widget: the colour in hand, a wheel for choosing it, and a palette it can be kept in.
    ///
    /// A swatch may be a picture as well as a colour: a picture chosen here becomes the brush's pattern
    /// through PatternPicked, and the panel records which swatch is in hand. Picking a colour puts a
    /// picture down again.
    /// </summary>
    sealed class ColorWidget : UserInterfaceControl, IDockable
    {
        // Counters for the hit-test trace.
        public static int HitTests;
        public static int Claims;
        public static int Downs;
        public static int Moves;

        /// <summary>Times this panel's own hit-test claimed the cursor.</summary>
        public static int UiClaims;

        /// <summary>The panel open in the viewport, or null.</summary>
        public static ColorWidget Instance { get; private set; }

        // The panel's screen rectangle, for the topmost viewport's dim test.
        public static System.Drawing.RectangleF? PanelRect =>
            Instance == null || !Instance.Visible || !(Instance._frame.Width > 0) ? null : Instance._frame;

        // Whether a point is over the panel, so nothing underneath it picks up too.
        public static bool ContainsCursor(double x, double y)
        {
            var panel = Instance;
            if (panel == null || !panel.Visible) return false;

            // While a press is in flight the panel claims every point, even outside its frame.
            // This keeps a drag on the wheel, a strip or the title bar going after the cursor
            // leaves the panel.
            if (panel._grabbed != Zone.None) { UiClaims++; return true; }

            var claims = panel._frame.Contains((float)x, (float)y);
            if (claims) UiClaims++;
            return claims;
        }

        /// <summary>Raised with the colour picked here.</summary>
        public static event Action<Color> ColorPicked;

        /// <summary>Raised with the opacity picked here, 0 to 1.</summary>
        public static event Action<double> OpacityPicked;

        /// <summary>Raised with the path of the image to paint with, or null to paint with colour.</summary>
        public static event Action<string> PatternPicked;

        // --- Geometry, in display pixels, scaled with the view -------------------------------------
        private static int Pad => WidgetDraw.S(14);
        private static int WheelSize => WidgetDraw.S(256);
        private static int StripWidth => WidgetDraw.S(32);
        private static int PreviewSize => WidgetDraw.S(64);
        private static int SwatchSize => WidgetDraw.S(40);
        private static int SwatchGap => WidgetDraw.S(6);
        // The gap between readout lines. The line heights come from WidgetDraw.PlateHeight.
        private static float NumberGap => WidgetDraw.S(4f);

        private const int HeaderHeight = 0;             // no header bar - the panel is a plain frame
        private const int SwatchColumns = 7;
        private const int NumberText = 15;              // the colour readouts
        private const int OpacityText = 13;             // the opacity line, a step smaller

        // The marker colour over a given colour: dark on a light one, light on a dark one.
        private static Color ContrastGrey(Color over)
        {
            // Rec. 601 luma on a 0 to 1 scale. Pure yellow (255,255,0) scores 0.886 and gets the
            // dark grey 60. Pure blue scores 0.114 and gets the light grey 205.
            var grey = (0.299 * over.R + 0.587 * over.G + 0.114 * over.B) / 255.0 > 0.5 ? 60 : 205;
            return Color.FromArgb(255, grey, grey, grey);
        }

        // The panel's width: the wheel and both strips, or the brush's lock line if that is wider.
        internal static int PanelWidth =>
            Math.Max(Pad + WheelSize + Pad + StripWidth + Pad + StripWidth + Pad,
                (int)Math.Ceiling(BrushWidget.LockLineNeed) + Pad * 2);

        /// <summary>
        /// The title is also the key under which WidgetDock keeps the collapsed state, so renaming
        /// it drops that saved state.
        /// </summary>
        public string Title => "Color";

        public int DockOrder => 1;

        /// <summary>
        /// A NaN anchor means docked; Load only replaces it with a parsed pair.
        /// </summary>
        public bool Docked => float.IsNaN(_anchor.X);

        public bool UserCollapsed => _collapsed;

        public SizeF BodySize => new SizeF(PanelWidth, PanelHeight);

        public PointF Anchor => _anchor;

        public bool Dragging => _grabbed == Zone.Drag;

        /// <summary>Forget where the panel was moved to, so it goes back to the dock.</summary>
        public static void Redock()
        {
            // The key has to be deleted as well as the anchor reset. Save never writes a NaN
            // anchor, so the stored position would otherwise come back on the next Load.
            UVPaintPlugin.Instance?.Settings?.DeleteItem(AnchorKey);
            if (Instance != null) Instance._anchor = new PointF(float.NaN, float.NaN);
        }

        // The image swatch in hand, by path, or null when the brush paints with colour.
        private string _pattern;

        private double _hue;
        private Rhino.Display.DisplayBitmap _wheel;
        private int _wheelPixels;
        private Rhino.Display.DisplayBitmap _valueStrip;
        private Rhino.Display.DisplayBitmap _opacityStrip;
        private Zone _grabbed;
        private PointF _grabOffset;

        private RectangleF _panel;   // the panel's body inside the frame
        private RectangleF _frame;
        private bool _collapsed, _tooSmall;
        private bool _hovered;                // the cursor is on the panel

        // Persistence keys in the plugin's settings.
        private const string AnchorKey = "ColorWidget.Anchor";
        private const string SwatchKey = "ColorWidget.Swatches";

        // Picture swatches are written into the same list as colours, tagged.
        private const string ImageTag = "img:";
        private const string PatternKey = "ColorWidget.Pattern";

        // Where the panel was moved to, as a fraction of the view; NaN while it sits in the dock.
        private PointF _anchor = new PointF(float.NaN, float.NaN);

        private readonly List<Swatch> _swatches = new List<Swatch>();
        private double _saturation = 1;
        private double _value = 1;

        // Opacity of the colour in hand, 0 (invisible) to 1 (full) - kept apart from the colour itself.
        private double _opacity = 0.6;

        // The value strip's bake, keyed on what it was baked for.
        private string _valueStripKey = "";

        // The opacity strip's bake key - its own size and checker, plus the colour it ramps from.
        private string _opacityStripKey = "";

        private int _swatchDrag = -1; // index the in-flight press picked up

        // The last known view size, for clamping the panel without a viewport in hand.
        private float _viewWidth = 1000, _viewHeight = 700;

        private readonly WidgetTip _tip = new WidgetTip();

        private int PanelHeight
        {
            get
            {
                // Ceiling division over the swatches plus the two trailing plates. With 7 columns,
                // 12 swatches give (14 + 6) / 7 = 2 rows, and 13 swatches give 3 rows. It must
                // count the same two extra slots that PlusRect and PictureRect take.
                var rows = Math.Max(1, (_swatches.Count + 2 + SwatchColumns - 1) / SwatchColumns); // swatches plus the +/Picture pair
                return Pad + WheelSize + Pad + ReadoutHeight + Pad + rows * (SwatchSize + SwatchGap) + Pad;
            }
        }

        /// <summary>
        /// The size passed here is replaced by the frame on the first draw.
        /// </summary>
        private ColorWidget() : base(new Point(0, 0), new Size(PanelWidth, 520))
        {
            Tooltip = "";
        }

        /// <summary>Open or re-present the panel, pre-set to the colour in hand and its opacity.</summary>
        public static void Show(System.Drawing.Color current, double opacity)
        {
            if (Instance == null)
            {
                Instance = new ColorWidget { Visible = true, BoundToActiveView = true };
                Instance.Load(); // before joining the dock, so it opens where it was left
                Instance._collapsed = WidgetDock.LoadCollapsed(Instance.Title);
                WidgetDock.Join(Instance);
                Instance.RegisterForAllDocuments();
            }

            // The picture in hand rides out on its own channel, because a colour cannot carry one.
            if (!string.IsNullOrEmpty(Instance._pattern)) PatternPicked?.Invoke(Instance._pattern);

            // Not announced: the colour came from the caller, so echoing it back is not needed.
            Instance.SetColor(current, announce: false);
            Instance._opacity = Clamp01(opacity);
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        public static void Hide()
        {
            if (Instance == null)
                return;

            // Saved before Release, which disposes the swatches' bitmaps but keeps their colours
            // and paths.
            Instance.Save();
            WidgetDock.Leave(Instance);
            Instance.Unregister();
            Instance.Release();
            Instance = null;
            RhinoDoc.ActiveDoc?.Views.Redraw();
        }

        private void Release()
        {
            if (_wheel != null) { _wheel.Dispose(); _wheel = null; }
            if (_valueStrip != null) { _valueStrip.Dispose(); _valueStrip = null; }
            if (_opacityStrip != null) { _opacityStrip.Dispose(); _opacityStrip = null; }

            // Picture thumbnails hold a bitmap each; a closed panel holds none of them.
            foreach (var swatch in _swatches) swatch.Dispose();
        }

        /// <summary>
        /// The image at a path, decoded once and held by the swatch that names it - or decoded afresh
        /// when no open panel has it.
        /// </summary>
        public static System.Drawing.Bitmap PatternImage(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;

            var panel = Instance;
            if (panel != null)
            {
                foreach (var swatch in panel._swatches)
                {
                    if (swatch.IsImage && string.Equals(swatch.Path, path, StringComparison.OrdinalIgnoreCase))
                    {
                        // Decoded lazily and kept on the swatch. A bitmap returned from here
                        // belongs to the swatch and is disposed when the swatch is, on removal,
                        // reload or Hide. A fresh decode from the fallback belongs to the caller.
                        swatch.Image ??= LoadImage(path);
                        return swatch.Image;
                    }
                }
            }

            return LoadImage(path);
        }

        // --- Persistence -------------------------------------------------------------------------

        // Escaped because the list is ';'-separated - a folder with a ';' in it would otherwise scramble
        // every swatch after it.
        private static string Escape(string path) => path.Replace("%", "%25").Replace(";", "%3B");
        /// <summary>
        /// Reverses Escape in the opposite order, which matters. A path holding a literal "%3B"
        /// escapes to "%253B". Replacing "%3B" first leaves that alone, and "%25" then restores
        /// "%3B". Replacing "%25" first would turn it into "%3B" and then into ";".
        /// </summary>
        private static string Unescape(string path) => path.Replace("%3B", ";").Replace("%25", "%");

        // Reads each key defensively - a value that is missing or does not parse is left out.
        private void Load()
        {
            var settings = UVPaintPlugin.Instance?.Settings;
            if (settings == null) return;

            try
            {
                if (settings.TryGetString(AnchorKey, out var anchor))
                {
                    // Written with "R" and the invariant culture in Save, so the pair reads back
                    // exactly in any locale.
                    var parts = anchor.Split(',');
                    if (parts.Length >= 2 &&
                        float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) &&
                        float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                    {
                        _anchor = new PointF(x, y);
                    }
                }

                if (settings.TryGetString(SwatchKey, out var list) && !string.IsNullOrEmpty(list))
                {
                    foreach (var token in list.Split(';'))
                    {
                        if (token.StartsWith(ImageTag, StringComparison.Ordinal))
                        {
                            var path = Unescape(token.Substring(ImageTag.Length));
                            // The grey stands in until the thumbnail bake gives the picture's mean
                            // colour.
                            if (!string.IsNullOrEmpty(path)) _swatches.Add(new Swatch { Path = path, Colour = MediumGrey });
                        }
                        else if (int.TryParse(token, out var argb))
                        {
                            _swatches.Add(new Swatch { Colour = System.Drawing.Color.FromArgb(argb) });
                        }
                    }
                }

                // Which picture is in hand - only if it is still one of this panel's swatches.
                if (settings.TryGetString(PatternKey, out var pattern) && !string.IsNullOrEmpty(pattern))
                {
                    // The stored pattern is kept only if a picture swatch still names it;
                    // otherwise the brush starts with colour.
                    foreach (var swatch in _swatches)
                    {
                        if (swatch.IsImage && string.Equals(swatch.Path, pattern, StringComparison.OrdinalIgnoreCase))
                        {
                            _pattern = swatch.Path;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"UVPaint: could not read the color widget's settings ({e.Message}).");
            }
        }

        private void Save()
        {
            var settings = UVPaintPlugin.Instance?.Settings;
            if (settings == null) return;

            try
            {
                // Nothing is written while docked; Redock deletes the key instead.
                if (!float.IsNaN(_anchor.X))
                    settings.SetString(AnchorKey, string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R}", _anchor.X, _anchor.Y));

                var values = new List<string>(_swatches.Count);
                foreach (var swatch in _swatches)
                    values.Add(swatch.IsImage ? ImageTag + Escape(swatch.Path) : swatch.Colour.ToArgb().ToString());

                // Written even when empty, or removing the last swatch would leave the old list behind.
                settings.SetString(SwatchKey, string.Join(";", values));
                // An empty string stands for colour; Load skips an empty pattern.
                settings.SetString(PatternKey, _pattern ?? "");
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"UVPaint: could not save the color widget's settings ({e.Message}).");
            }
        }

        private Color Current => FromHsv(_hue, _saturation, _value);

        private void SetColor(Color colour, bool announce)
        {
            ToHsv(colour, out _hue, out _saturation, out _value);
            if (announce) Announce();
        }

        /// <summary>
        /// Announces the colour; the opacity has its own channel, because a colour is RGB here.
        /// </summary>
        private void Announce()
        {
            if (ColorPicked is null) return;
            try { ColorPicked(Current); }
            catch (Exception e) { RhinoApp.WriteLine($"UVPaint: color not applied ({e.Message})."); }
        }

        private void AnnounceOpacity()
        {
            if (OpacityPicked is null) return;
            try { OpacityPicked(_opacity); }
            catch (Exception e) { RhinoApp.WriteLine($"UVPaint: opacity not applied ({e.Message})."); }
        }

        // --- Colour maths: HSV <-> RGB.

        private static Color FromHsv(double h, double s, double v)
        {
            // Wraps any angle into [0, 360). Atan2 in PickFromWheel and Wheel gives -180 to 180,
            // so -90 becomes 270. That keeps hp in [0, 6) for the sector tests below.
            h = ((h % 360) + 360) % 360;
            s = Clamp01(s);
            v = Clamp01(v);

            var chroma = v * s;
            var hp = h / 60.0;
            // The second-largest component. At h = 90, hp = 1.5, |1.5 % 2 - 1| = 0.5, so x is half
            // the chroma.
            var x = chroma * (1 - Math.Abs(hp % 2 - 1));
            var m = v - chroma;

            double r, g, b;
            if (hp < 1) { r = chroma; g = x; b = 0; }
            else if (hp < 2) { r = x; g = chroma; b = 0; }
            else if (hp < 3) { r = 0; g = chroma; b = x; }
            else if (hp < 4) { r = 0; g = x; b = chroma; }
            else if (hp < 5) { r = x; g = 0; b = chroma; }
            else { r = chroma; g = 0; b = x; }

            return Color.FromArgb(255, Byte(r + m), Byte(g + m), Byte(b + m));
        }

        private static void ToHsv(Color colour, out double h, out double s, out double v)
        {
            var r = colour.R / 255.0;
            var g = colour.G / 255.0;
            var b = colour.B / 255.0;

            var max = Math.Max(r, Math.Max(g, b));
            var min = Math.Min(r, Math.Min(g, b));
            var delta = max - min;

            v = max;
            // Black has no saturation either; the test guards the division by a zero max.
            s = max <= 0 ? 0 : delta / max;

            // A grey has no hue, so setting one resets the hue to 0 (red). The wheel marker then
            // jumps to the centre on the red side.
            if (delta <= 0) { h = 0; return; }

            // The +6 and % 6 keep the red sector non-negative. For (1, 0, 0.5), (0 - 0.5) / 1 + 6
            // = 5.5, giving 330 rather than -30.
            if (max == r) h = 60 * (((g - b) / delta + 6) % 6);
            else if (max == g) h = 60 * ((b - r) / delta + 2);
            else h = 60 * ((r - g) / delta + 4);
        }

        private static double Clamp01(double x) => Math.Max(0, Math.Min(1, x));
        /// <summary>
        /// Clamps, then rounds to the nearest byte: an opacity of 0.6 gives 153. The same mapping
        /// stores opacity as a swatch's alpha.
        /// </summary>
        private static int Byte(double x) => (int)Math.Round(Clamp01(x) * 255);

        // Places the panel from its anchor, or in the dock, against the last known view size.
        private RectangleF Layout(RhinoViewport viewport)
        {
            try
            {
                var size = viewport.Size;
                // A zero or negative size is ignored, keeping the last good one, so placement
                // never divides by or clamps against zero.
                if (size.Width > 0 && size.Height > 0)
                {
                    _viewWidth = size.Width;
                    _viewHeight = size.Height;
                }
            }
            catch
            {
                // keep the last known size
            }

            return WidgetDock.Place(this, _anchor, _viewWidth, _viewHeight, out _tooSmall);
        }

        // Each block is placed by what was measured rather than by accumulating constants, so the text
        // lines, their hit targets and anything anchored to them all read off the same place.
        private RectangleF HeaderRect(RectangleF p) => new RectangleF(p.X, p.Y, p.Width, HeaderHeight);
        private RectangleF WheelRect(RectangleF p) => new RectangleF(p.X + Pad, p.Y + HeaderHeight + Pad, WheelSize, WheelSize);
        private RectangleF ValueRect(RectangleF p) => new RectangleF(p.X + Pad + WheelSize + Pad, p.Y + HeaderHeight + Pad, StripWidth, WheelSize);

        // The opacity strip, beside the value strip and the same height as the wheel.
        private RectangleF OpacityRect(RectangleF p) => new RectangleF(p.X + Pad + WheelSize + Pad + StripWidth + Pad, p.Y + HeaderHeight + Pad, StripWidth, WheelSize);
        private float RowTop(RectangleF p) => p.Y + HeaderHeight + Pad + WheelSize + Pad;

        // Tall enough for the preview or the text beside it, whichever is larger.
        private static int ReadoutHeight => Math.Max(PreviewSize, (int)Math.Ceiling(NumberLineTop(2) + WidgetDraw.PlateHeight(OpacityText)));

        // How far down the N-th line's plate starts in the readout beside the preview.
        private static float NumberLineTop(int line)
        {
            var top = 0f;
            for (var index = 0; index < line; index++) top += WidgetDraw.PlateHeight(NumberText) + NumberGap;
            return top;
        }

        private static int NumberLineText(int line) => line >= 2 ? OpacityText : NumberText;
        private static float NumberTextY(RectangleF block, int line) => block.Y + NumberLineTop(line) + WidgetDraw.PlatePadY;
        private RectangleF PreviewRect(RectangleF p) => new RectangleF(p.X + Pad, RowTop(p), PreviewSize, PreviewSize);
        private RectangleF NumbersRect(RectangleF p) =>
            new RectangleF(p.X + Pad + PreviewSize + Pad, RowTop(p),
                Math.Max(10, p.Right - Pad - (p.X + Pad + PreviewSize + Pad)), ReadoutHeight);

        // Where the RGB and hex lines actually draw, as one hit rect - not the whole block beside the
        // preview.
        private RectangleF NumbersHitRect(RectangleF p, Color colour)
        {
            var block = NumbersRect(p);
            // Built from the same strings, positions and text size as the first two readout lines
            // in OnDraw. If the two differ, the click target and the drawn text part.
            var rgb = WidgetDraw.PlateRect($"RGB {colour.R}, {colour.G}, {colour.B}", block.X, NumberTextY(block, 0), NumberText);
            var hex = WidgetDraw.PlateRect($"#{colour.R:X2}{colour.G:X2}{colour.B:X2}", block.X, NumberTextY(block, 1), NumberText);
            return RectangleF.Union(rgb, hex);
        }

        /// <summary>
        /// The plus and picture plates take the two slots straight after the last swatch, so they
        /// shift along as swatches are added or removed.
        /// </summary>
        private RectangleF PlusRect(RectangleF p) => SwatchRect(p, _swatches.Count);
        private RectangleF PictureRect(RectangleF p) => SwatchRect(p, _swatches.Count + 1);

        private RectangleF SwatchRect(RectangleF p, int index)
        {
            var column = index % SwatchColumns;
            var row = index / SwatchColumns;
            var top = RowTop(p) + ReadoutHeight + Pad;
            return new RectangleF(p.X + Pad + column * (SwatchSize + SwatchGap), top + row * (SwatchSize + SwatchGap), SwatchSize, SwatchSize);
        }

        protected override void OnDraw(DrawEventArgs e)
        {
            try
            {
                WidgetDraw.NoteDisplay(e.Display);
                _frame = Layout(e.Viewport);
                var collapsed = _collapsed || _tooSmall;
                _panel = WidgetDock.Body(_frame, collapsed);
                // The control's own bounds follow the frame each draw, so base hit-testing matches
                // what is drawn.
                Location = new PointF(_frame.X, _frame.Y);
                Size = new SizeF(_frame.Width, _frame.Height);

                WidgetDock.DrawTitle(e, _frame, Title, collapsed, _tooSmall, _hovered);
                // The tip still draws over a collapsed panel, since the title bar has tips of its
                // own.
                if (collapsed) { _tip.Draw(e, _viewWidth, _viewHeight); return; }

                var p = _panel;

                Fill(e, p, PanelWash);
                Outline(e, p, _hovered || _grabbed != Zone.None ? Color.FromArgb(170, 90, 90, 96) : Color.FromArgb(70, 90, 90, 96));

                DrawWheel(e, WheelRect(p));
                DrawValueStrip(e, ValueRect(p));
                DrawOpacityStrip(e, OpacityRect(p));

                var preview = PreviewRect(p);
                Checker(e, preview); // so an opacity change reads against its surroundings
                Fill(e, preview, System.Drawing.Color.FromArgb(Byte(_opacity), WidgetDraw.Encoded(Current)));
                Outline(e, preview, Color.FromArgb(255, 200, 200, 210));

                var dark = DarkGrey;
                var label = NumbersRect(p);
                var picked = Current;
                WidgetDraw.Text(e, $"RGB {picked.R}, {picked.G}, {picked.B}", label.X, NumberTextY(label, 0), NumberLineText(0), dark);
                WidgetDraw.Text(e, $"#{picked.R:X2}{picked.G:X2}{picked.B:X2}", label.X, NumberTextY(label, 1), NumberLineText(1), dark);
                WidgetDraw.Text(e, $"{_opacity * 100:0}% opacity", label.X, NumberTextY(label, 2), NumberLineText(2), dark);

                DrawPlus(e, PlusRect(p));
                DrawPictureButton(e, PictureRect(p));

                for (var index = 0; index < _swatches.Count; index++)
                {
                    var rect = SwatchRect(p, index);
                    var swatch = _swatches[index];

                    // The checker goes under every swatch, so a colour kept with partial alpha
                    // shows its opacity.
                    Checker(e, rect); // beneath it, so an opacity reads against its surroundings

                    if (swatch.IsImage)
                    {
                        // A picture swatch shows the image itself rather than its colour.
                        var thumb = Thumb(swatch);

                        if (thumb != null) e.Display.DrawBitmap(thumb, (int)rect.X, (int)rect.Y);
                        else
                        {
                            // The file could not be read - said rather than left blank.
                            Fill(e, rect, Color.FromArgb(220, 70, 40, 40));
                            WidgetDraw.Text(e, "?", rect.X + (rect.Width - WidgetDraw.MeasureText("?", 16)) * 0.5f, WidgetDraw.CentredTextY(rect.Y, rect.Height, 16), 16,
                                Color.FromArgb(255, 230, 190, 190));
                        }
                    }
                    else
                    {
                        Fill(e, rect, swatch.Colour);
                    }

                    // The picture in hand is marked, so it is obvious what the brush is using.
                    var held = swatch.IsImage && string.Equals(swatch.Path, _pattern, StringComparison.OrdinalIgnoreCase);
                    Outline(e, rect, held ? Color.FromArgb(255, 255, 210, 90) : Color.FromArgb(220, 190, 190, 200));
                    // A second outline one step inside, to thicken the marker on the picture in
                    // hand.
                    if (held) Outline(e, RectangleF.Inflate(rect, -WidgetDraw.S(1f), -WidgetDraw.S(1f)), Color.FromArgb(255, 255, 210, 90));
                }

                _tip.Draw(e, _viewWidth, _viewHeight);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: color widget draw failed ({ex.Message}).");
            }
        }

        private static Rectangle Box(RectangleF r) => new Rectangle((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);

        private static void Fill(DrawEventArgs e, RectangleF rect, Color fill) =>
            e.Display.Draw2dRectangle(Box(rect), Color.Transparent, 0, fill);

        private static void Outline(DrawEventArgs e, RectangleF rect, Color border) =>
            e.Display.Draw2dRectangle(Box(rect), border, 1, Color.Transparent);

        private static void Text(DrawEventArgs e, string text, float x, float y, int height, Color colour) =>
            e.Display.Draw2dText(text, colour, new Rhino.Geometry.Point2d(x, y), false, height);

        // Light and dark, so the grid shows over a dark surface as well as a pale one. Sized with the view.
        private static int CheckerSquare => Math.Max(1, WidgetDraw.S(8));

        private static void Checker(DrawEventArgs e, RectangleF rect)
        {
            var square = CheckerSquare;
            var light = Color.FromArgb(255, 200, 200, 200);
            var dark = Color.FromArgb(255, 140, 140, 140);

            for (var row = 0; row < rect.Height; row += square)
            {
                for (var column = 0; column < rect.Width; column += square)
                {
                    var w = (int)Math.Min(square, rect.Width - column);
                    var h = (int)Math.Min(square, rect.Height - row);
                    // Square parity by index, so partial squares at the right and bottom edges
                    // keep the pattern. BakeStrip repeats it for the opacity strip.
                    var isLight = ((column / square) + (row / square)) % 2 == 0;
                    e.Display.Draw2dRectangle(new Rectangle((int)rect.X + column, (int)rect.Y + row, w, h),
                        Color.Transparent, 0, isLight ? light : dark);
                }
            }
        }

        private void DrawWheel(DrawEventArgs e, RectangleF rect)
        {
            var wheel = Wheel((int)rect.Width);
            if (wheel != null) e.Display.DrawBitmap(wheel, (int)rect.X, (int)rect.Y);

            var centreX = rect.X + rect.Width * 0.5f;
            var centreY = rect.Y + rect.Height * 0.5f;
            var radians = _hue * Math.PI / 180.0;
            // The same radius as the baked wheel, so saturation 1 puts the marker on the rim.
            var reach = (float)(_saturation * (rect.Width * 0.5f - 1));
            var markerX = centreX + (float)(Math.Cos(radians) * reach);
            // Screen y runs down, so the sine is subtracted: hue 90 points up, as it does in the
            // baked wheel.
            var markerY = centreY - (float)(Math.Sin(radians) * reach);

            // Dark on a light colour and light on a dark one, so the mark never loses itself.
            var mark = ContrastGrey(FromHsv(_hue, _saturation, 1));
            var half = WidgetDraw.S(8f);
            var weight = WidgetDraw.S(2f);
            e.Display.Draw2dLine(new PointF(markerX - half, markerY), new PointF(markerX + half, markerY), mark, weight);
            e.Display.Draw2dLine(new PointF(markerX, markerY - half), new PointF(markerX, markerY + half), mark, weight);
        }

        private void DrawValueStrip(DrawEventArgs e, RectangleF rect)
        {
            // Baked once and redrawn from the bitmap rather than strip by strip.
            var strip = ValueStrip((int)rect.Width, (int)rect.Height);
            if (strip != null) e.Display.DrawBitmap(strip, (int)rect.X, (int)rect.Y);

            // Marker at the current value.
            WidgetDraw.HandleV(e, rect, (float)(1 - _value), DarkGrey);
        }

        private void DrawOpacityStrip(DrawEventArgs e, RectangleF rect)
        {
            // Same once-baked bitmap as DrawValueStrip, over a checkerboard.
            var strip = OpacityStrip((int)rect.Width, (int)rect.Height);
            if (strip != null) e.Display.DrawBitmap(strip, (int)rect.X, (int)rect.Y);

            // Marker at the current opacity - same shape as the value strip's.
            WidgetDraw.HandleV(e, rect, (float)(1 - _opacity), DarkGrey);
        }

        /// <summary>
        /// The value strip, baked once per (width, height, hue, saturation): the colour in hand's hue and
        /// saturation running from full value at the top to black at the bottom.
        /// </summary>
        private DisplayBitmap ValueStrip(int width, int height)
        {
            // Only the hue and saturation shape this ramp, so the value is left out of the key.
            // Hue changes under 0.005 degrees, or saturation changes under 0.0005, reuse the old
            // bake.
            var key = $"{width}x{height}|{CheckerSquare}|{_hue:F2}|{_saturation:F3}";
            if (_valueStrip != null && _valueStripKey == key) return _valueStrip;

            try
            {
                _valueStrip?.Dispose();

                // The lambda reads the fields while BakeStrip runs, so the bake reflects the hue
                // and saturation at this moment.
                _valueStrip = BakeStrip(width, height, t => FromHsv(_hue, _saturation, 1 - t), overChecker: false);

                _valueStripKey = key;
            }
            catch { _valueStrip = null; }

            return _valueStrip;
        }

        /// <summary>
        /// The opacity strip: the colour in hand over its own checkerboard, at full strength at the top
        /// and fading to the checker at the bottom.
        ///
        /// Keyed on both the size and the colour, so a new colour - or the strip being resized - rebakes,
        /// while a baked ramp is reused for every frame the colour holds.
        /// </summary>
        private DisplayBitmap OpacityStrip(int width, int height)
        {
            var solid = Current;

            // Keyed on the whole colour, value included, because the ramp fades from the exact
            // colour in hand.
            var key = $"{width}x{height}|{CheckerSquare}|{solid.ToArgb()}";
            if (_opacityStrip != null && _opacityStripKey == key) return _opacityStrip;

            try
            {
                _opacityStrip?.Dispose();

                _opacityStrip = BakeStrip(width, height, t => solid, overChecker: true);

                _opacityStripKey = key;
            }
            catch { _opacityStrip = null; }

            return _opacityStrip;
        }

        // Bakes a rounded strip, row by row from the ramp, optionally blended over a checker.
        private DisplayBitmap BakeStrip(int width, int height, Func<double, Color> rampAt, bool overChecker)
        {
            // The corner radius is a quarter of the strip's width.
            var radius = width * 0.25;
            var square = CheckerSquare;
            using (var bitmap = new System.Drawing.Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                for (var row = 0; row < height; row++)
                {
                    var t = (double)row / (height - 1);
                    var ramp = rampAt(t);

                    for (var column = 0; column < width; column++)
                    {
                        var coverage = WidgetDraw.RoundedCoverage(column + 0.5, row + 0.5, width, height, radius);
                        Color pixel;
                        if (overChecker)
                        {
                            // The same square parity and greys as Checker.
                            var check = (column / square + row / square) % 2 == 0 ? 200 : 140;
                            // At mid-height t = 0.5, so a red channel of 255 over a light check of
                            // 200 blends to 227.5, which rounds to 228.
                            var weight = 1 - t; // the colour at the top of the strip, the checker below
                            pixel = Color.FromArgb(255,
                                Byte(ramp.R / 255.0 * weight + check / 255.0 * (1 - weight)),
                                Byte(ramp.G / 255.0 * weight + check / 255.0 * (1 - weight)),
                                Byte(ramp.B / 255.0 * weight + check / 255.0 * (1 - weight)));
                        }
                        else
                        {
                            pixel = ramp;
                        }

                        // Coverage goes into alpha after the checker blend, so the rounded corners
                        // clip the checker as well as the colour.
                        bitmap.SetPixel(column, row, Color.FromArgb(Byte(coverage), pixel));
                    }
                }

                return new DisplayBitmap(bitmap);
            }
        }

        /// <summary>A picture swatch's thumbnail, baked once and drawn from the bitmap.</summary>
        private static DisplayBitmap Thumb(Swatch swatch)
        {
            var size = SwatchSize;

            // Rebaked once the swatch size has changed.
            if (swatch.Thumb != null && swatch.ThumbSize != size) { try { swatch.Thumb.Dispose(); } catch { } swatch.Thumb = null; }
            // Missing stops an unreadable file from being reopened on every frame. Only the Reload
            // menu item clears it.
            if (swatch.Thumb != null || swatch.Missing) return swatch.Thumb;

            try
            {
                using (var source = LoadImage(swatch.Path))
                {
                    if (source == null) { swatch.Missing = true; return null; }

                    using (var bake = new System.Drawing.Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                    {
                        using (var graphics = System.Drawing.Graphics.FromImage(bake))
                        {
                            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                            // Cover rather than fit - a swatch is a square, and stretching a non-square
                            // image into one would distort it.
                            var scale = Math.Max((double)size / source.Width, (double)size / source.Height);
                            var width = (int)Math.Ceiling(source.Width * scale);
                            var height = (int)Math.Ceiling(source.Height * scale);
                            graphics.DrawImage(source, (size - width) / 2, (size - height) / 2, width, height);
                        }

                        // The swatch's colour is replaced by the mean of the visible crop. It
                        // stands in for the picture where a colour is needed; until the first bake
                        // it is the grey set at creation.
                        swatch.Colour = Average(bake);
                        swatch.Thumb = new DisplayBitmap(bake);
                        swatch.ThumbSize = size;
                    }
                }
            }
            catch
            {
                swatch.Missing = true;
                swatch.Thumb = null;
            }

            return swatch.Thumb;
        }

        /// <summary>Decodes an image file to a Bitmap - null if the file is not there.</summary>
        private static System.Drawing.Bitmap LoadImage(string path)
        {
            // A missing file gives null rather than an exception. A file that exists but will not
            // decode still throws to the caller.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

            // Decoded from a stream rather than through Image.FromFile, which keeps the file locked for as
            // long as the image lives.
            using (var stream = File.OpenRead(path))
            using (var decoded = System.Drawing.Image.FromStream(stream))
                return new System.Drawing.Bitmap(decoded);
        }

        // The mean colour of a picture swatch, sampled from every other pixel in each direction.
        private static Color Average(System.Drawing.Bitmap bitmap)
        {
            long reds = 0, greens = 0, blues = 0, count = 0;

            // Every other pixel in each direction, so a 40x40 thumbnail gives 400 samples. The
            // channel means are truncated by integer division.
            for (var y = 0; y < bitmap.Height; y += 2)
            {
                for (var x = 0; x < bitmap.Width; x += 2)
                {
                    var pixel = bitmap.GetPixel(x, y);
                    reds += pixel.R;
                    greens += pixel.G;
                    blues += pixel.B;
                    count++;
                }
            }

            return count == 0 ? MediumGrey : Color.FromArgb(255, (int)(reds / count), (int)(greens / count), (int)(blues / count));
        }

        // --- The picture swatch's plate: opens a file dialog for an image. The glyph is a framed
        // mountain with a sun.
        private void DrawPictureButton(DrawEventArgs e, RectangleF rect)
        {
            Fill(e, rect, Color.FromArgb(220, 55, 55, 65));
            Outline(e, rect, Color.FromArgb(255, 190, 190, 200));

            var frame = RectangleF.Inflate(rect, -WidgetDraw.S(10f), -WidgetDraw.S(12f));
            Outline(e, frame, Color.White);

            var weight = WidgetDraw.S(2f);
            var foot = frame.Bottom - WidgetDraw.S(2f);
            var peak = new PointF(frame.X + frame.Width * 0.45f, frame.Y + frame.Height * 0.35f);
            e.Display.Draw2dLine(new PointF(frame.X + WidgetDraw.S(1f), foot), peak, Color.White, weight);
            e.Display.Draw2dLine(peak, new PointF(frame.Right - WidgetDraw.S(1f), foot), Color.White, weight);
            e.Display.Draw2dLine(new PointF(frame.Right - WidgetDraw.S(5f), frame.Y + WidgetDraw.S(4f)),
                new PointF(frame.Right - WidgetDraw.S(4f), frame.Y + WidgetDraw.S(4f)), Color.White, WidgetDraw.S(3f));
        }

        // The plus: keeps the colour in hand as a swatch.
        private void DrawPlus(DrawEventArgs e, RectangleF rect)
        {
            Fill(e, rect, Color.FromArgb(220, 55, 55, 65));
            Outline(e, rect, Color.FromArgb(255, 190, 190, 200));

            var centreX = rect.X + rect.Width * 0.5f;
            var centreY = rect.Y + rect.Height * 0.5f;
            var half = WidgetDraw.S(9f);
            var weight = WidgetDraw.S(2f);
            e.Display.Draw2dLine(new PointF(centreX - half, centreY), new PointF(centreX + half, centreY), Color.White, weight);
            e.Display.Draw2dLine(new PointF(centreX, centreY - half), new PointF(centreX, centreY + half), Color.White, weight);
        }

        // The hue/saturation disc, baked once per size with an anti-aliased rim.
        private DisplayBitmap Wheel(int pixels)
        {
            if (_wheel != null && _wheelPixels == pixels) return _wheel;

            try
            {
                _wheel?.Dispose();

                using (var bitmap = new System.Drawing.Bitmap(pixels, pixels, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    var centre = pixels * 0.5;
                    var radius = centre - 1;
                    for (var row = 0; row < pixels; row++)
                    {
                        for (var column = 0; column < pixels; column++)
                        {
                            // The +0.5 samples the pixel centre. dy is flipped so positive is up,
                            // which matches DrawWheel and PickFromWheel.
                            var dx = column - centre + 0.5;
                            var dy = centre - row - 0.5;
                            var distance = Math.Sqrt(dx * dx + dy * dy);
                            // A one-pixel anti-aliased rim. A pixel centred exactly on the radius
                            // gets alpha 128, one half a pixel inside gets 255, and pixels beyond
                            // the rim get 0.
                            var alpha = Byte(Clamp01(radius - distance + 0.5));
                            var hue = Math.Atan2(dy, dx) * 180.0 / Math.PI;
                            // Saturation is capped at 1 for the corner pixels past the radius,
                            // which are transparent anyway.
                            bitmap.SetPixel(column, row, Color.FromArgb(alpha, FromHsv(hue, Math.Min(1, distance / radius), 1)));
                        }
                    }

                    _wheel = new DisplayBitmap(bitmap);
                    _wheelPixels = pixels;
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"UVPaint: could not build the color wheel ({e.Message}).");
                _wheel = null;
            }

            return _wheel;
        }

        // --- Input -------------------------------------------------------------------------------

        protected override bool IsMouseOver(MouseState m)
        {
            HitTests++;
            // Same rule as ContainsCursor: during a press the control keeps the cursor, so the
            // moves and the release reach it.
            if (_grabbed != Zone.None)
            {
                Claims++;
                return true;
            }

            var over = TryCursor(m, out var cursor) && _frame.Contains(cursor);
            // Trace strings only; they do not affect hit-testing.
            LastCursor = float.IsNaN(cursor.X) ? "none" : $"{cursor.X:0},{cursor.Y:0}";
            LastPanel = $"{_panel.X:0},{_panel.Y:0} {_panel.Width:0}x{_panel.Height:0}";
            if (over) Claims++;

            // Redraws only when the hover state changes, not on every test.
            if (over != _hovered)
            {
                _hovered = over;
                m.View?.Redraw();
            }

            if (over) _tip.Update(TipAt(cursor), cursor, m.View);
            else if (!float.IsNaN(cursor.X)) _tip.Clear(m.View);

            return over;
        }

        private string TipAt(PointF cursor)
        {
            if (WidgetDock.TitleRect(_frame).Contains(cursor))
                return WidgetDock.TitleTip(_collapsed || _tooSmall, _tooSmall);

            var p = _panel;
            if (PreviewRect(p).Contains(cursor))
                return "The color in hand, over a checker so its opacity shows. This is what the next stroke lays down";
            if (OpacityTextRect(p).Contains(cursor))
                return "How much the color covers at full strength. Set it on the checkered strip beside the wheel";

            switch (ZoneAt(cursor))
            {
                case Zone.Wheel:
                    return "Pick a hue and how strong it is: gray at the center, full color at the rim. Drag inside it, or click a spot";
                case Zone.Value:
                    return "How light or dark the color is - white at the top, black at the bottom. Drag to set it";
                case Zone.Opacity:
                    return "How much the color covers at full strength. The checker behind it shows what it lets through";
                case Zone.Numbers:
                    return "Click to open Rhino's color picker, where an RGB or hex value can be typed in";
                case Zone.Plus:
                    return "Keep the color in hand as a swatch, so you can come back to it";
                case Zone.Picture:
                    return "Load an image to paint with. It is kept as a swatch beside the colors, and clicking it again puts it down";
                case Zone.Swatch:
                    return SwatchTip(cursor);
                default:
                    return "Drag anywhere in the gaps to move this panel";
            }
        }

        private RectangleF OpacityTextRect(RectangleF p)
        {
            var block = NumbersRect(p);
            // Sized on a fixed string rather than the live percentage, so the tip's target does
            // not move as the number changes.
            return WidgetDraw.PlateRect("100% opacity", block.X, NumberTextY(block, 2), OpacityText);
        }

        private string SwatchTip(PointF cursor)
        {
            var index = SwatchIndexAt(cursor);
            if (index < 0 || index >= _swatches.Count) return "A kept color";

            var swatch = _swatches[index];
            if (swatch.IsImage)
            {
                var name = System.IO.Path.GetFileName(swatch.Path);
                if (!string.Equals(swatch.Path, _pattern, StringComparison.OrdinalIgnoreCase))
                    return name + " - click to paint with this image instead of a color. Drag to reorder, right-click to reload or remove it";
                return name + " - painting with this now. Click to put it down and go back to color. Drag to reorder, right-click to reload or remove it";
            }

            return $"RGB {swatch.Colour.R}, {swatch.Colour.G}, {swatch.Colour.B} - click to paint with it. Drag to reorder, right-click to update it to the color in hand, duplicate or remove it";
        }

        protected override void OnMouseEnter(MouseState m)
        {
            _hovered = true;
            base.OnMouseEnter(m);
        }

        protected override void OnMouseLeave(MouseState m)
        {
            _tip.Clear(m.View);
            _hovered = false;
            m.View?.Redraw();
            base.OnMouseLeave(m);
        }

        protected override void OnMouseDown(MouseState m)
        {
            _tip.Clear(m.View);
            // Right and middle presses are passed through; the right button's menu is opened from
            // OnMouseClick.
            if (m.Button == MouseButton.Right || m.Button == MouseButton.Middle)
            {
                base.OnMouseDown(m);
                return;
            }

            if (!TryCursor(m, out var cursor))
            {
                base.OnMouseDown(m);
                return;
            }

            Downs++;

            // The title bar is handled before the body's zones. The chevron toggles collapse,
            // except while the view is too small to show the panel anyway.
            if (WidgetDock.TitleRect(_frame).Contains(cursor))
            {
                if (WidgetDock.ChevronRect(_frame).Contains(cursor))
                {
                    if (!_tooSmall)
                    {
                        _collapsed = !_collapsed;
                        WidgetDock.SaveCollapsed(Title, _collapsed);
                    }
                }
                else
                {
                    _grabbed = Zone.Drag;
                    // The cursor's offset from the frame corner, so the panel moves without
                    // jumping its corner to the cursor.
                    _grabOffset = new PointF(_frame.X - cursor.X, _frame.Y - cursor.Y);
                }

                m.View?.Redraw();
                base.OnMouseDown(m);
                return;
            }

            _grabbed = ZoneAt(cursor);
            LastZone = _grabbed.ToString();
            switch (_grabbed)
            {
                case Zone.Drag:
                    _grabOffset = new PointF(_frame.X - cursor.X, _frame.Y - cursor.Y);
                    break;
                case Zone.Wheel:
                    PickFromWheel(cursor);
                    break;
                case Zone.Value:
                    PickFromValue(cursor);
                    break;
                case Zone.Opacity:
                    PickFromOpacity(cursor);
                    break;
                case Zone.Numbers:
                    EditNumbers();
                    // One-shot zones clear the grab at once, so the following moves and the
                    // release do nothing more with them.
                    _grabbed = Zone.None;
                    break;
                case Zone.Plus:
                    AddSwatch();
                    _grabbed = Zone.None;
                    break;
                case Zone.Picture:
                    AddImageSwatch();
                    _grabbed = Zone.None;
                    break;
                case Zone.Swatch:
                    // Recorded before the pick, so a following move can reorder from this slot.
                    _swatchDrag = SwatchIndexAt(cursor);
                    PickSwatch(cursor);
                    break;
            }

            m.View?.Redraw();
            base.OnMouseDown(m);
        }

        protected override void OnMouseMove(MouseState m)
        {
            Moves++;
            if (_grabbed == Zone.None)
            {
                base.OnMouseMove(m);
                return;
            }

            // A move with no usable cursor is dropped rather than read as a point at NaN.
            if (!TryCursor(m, out var cursor)) return;

            switch (_grabbed)
            {
                case Zone.Drag:
                    MoveTo(cursor, m.View);
                    break;
                case Zone.Wheel:
                    PickFromWheel(cursor);
                    break;
                case Zone.Value:
                    PickFromValue(cursor);
                    break;
                case Zone.Opacity:
                    PickFromOpacity(cursor);
                    break;
                case Zone.Swatch:
                    DragSwatch(cursor);
                    break;
            }

            // While a press is held, moves are not passed on to the base control.
            m.View?.Redraw();
        }

        // Right-click on a swatch opens its menu.
        protected override void OnMouseClick(MouseState m)
        {
            if (m.Button != MouseButton.Right)
            {
                base.OnMouseClick(m);
                return;
            }

            if (!TryCursor(m, out var cursor))
            {
                base.OnMouseClick(m);
                return;
            }

            var index = -1;
            // The index is captured by the menu handlers below, which run later. Each one checks
            // it is still inside the list, because the list can shrink before an item is clicked.
            for (var i = 0; i < _swatches.Count; i++)
            {
                if (SwatchRect(_panel, i).Contains(cursor))
                {
                    index = i;
                    break;
                }
            }

            if (index < 0)
            {
                base.OnMouseClick(m);
                return;
            }

            try
            {
                var swatch = _swatches[index];
                var colour = swatch.Colour;
                var menu = new Eto.Forms.ContextMenu();

                var remove = new Eto.Forms.ButtonMenuItem
                {
                    Text = swatch.IsImage
                        ? "Remove image  " + System.IO.Path.GetFileName(swatch.Path)
                        : $"Delete swatch  {colour.R}, {colour.G}, {colour.B}  at {colour.A * 100 / 255}%"
                };
                remove.Click += (sender, args) =>
                {
                    if (index < _swatches.Count)
                    {
                        var target = _swatches[index];
                        // The picture in hand is put down before its swatch goes, so the brush is
                        // told to drop the path before it leaves the list.
                        if (target.IsImage && string.Equals(target.Path, _pattern, StringComparison.OrdinalIgnoreCase))
                            UsePattern(null);
                        _swatches.RemoveAt(index);
                        target.Dispose();
                        Save();
                    }
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                };

                if (swatch.IsImage)
                {
                    var reload = new Eto.Forms.ButtonMenuItem { Text = "Reload image from disk" };
                    reload.Click += (sender, args) =>
                    {
                        if (index < _swatches.Count)
                        {
                            var target = _swatches[index];
                            // Dispose drops the thumbnail and the decoded image, and clearing
                            // Missing lets Thumb try the file again. If this is the picture in
                            // hand, UsePattern rebakes it at once and announces the path again.
                            // Otherwise the rebake waits for the next draw.
                            target.Dispose();
                            target.Missing = false;
                            if (string.Equals(target.Path, _pattern, StringComparison.OrdinalIgnoreCase))
                            {
                                UsePattern(target);
                            }
                        }
                        RhinoDoc.ActiveDoc?.Views.Redraw();
                    };
                    menu.Items.Add(reload);
                }
                else
                {
                    var update = new Eto.Forms.ButtonMenuItem { Text = "Update swatch to current color" };
                    update.Click += (sender, args) =>
                    {
                        if (index < _swatches.Count)
                        {
                            // Stores the opacity as alpha, so picking the swatch later restores
                            // both the colour and the opacity.
                            _swatches[index].Colour = Color.FromArgb(Byte(_opacity), Current);
                            Save();
                        }
                        RhinoDoc.ActiveDoc?.Views.Redraw();
                    };

                    var duplicate = new Eto.Forms.ButtonMenuItem { Text = "Duplicate swatch" };
                    duplicate.Click += (sender, args) =>
                    {
                        if (index < _swatches.Count)
                        {
                            // Inserting at the same index puts the copy first and shifts the
                            // original one slot to the right.
                            _swatches.Insert(index, new Swatch { Colour = _swatches[index].Colour });
                            Save();
                        }
                        RhinoDoc.ActiveDoc?.Views.Redraw();
                    };

                    menu.Items.Add(update);
                    menu.Items.Add(duplicate);
                }

                menu.Items.Add(remove);
                menu.Show();
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"UVPaint: could not open the swatch menu ({e.Message}).");
            }

            base.OnMouseClick(m);
        }

        protected override void OnMouseUp(MouseState m)
        {
            if (_grabbed != Zone.None)
            {
                // Any finished press saves, which is what keeps a moved anchor and a reordered
                // list.
                _grabbed = Zone.None;
                _swatchDrag = -1;
                Save();
            }

            base.OnMouseUp(m);
        }

        private Zone ZoneAt(PointF cursor)
        {
            var p = _panel;
            // The order of these tests is the precedence. The plus and picture plates sit after
            // the last swatch, so they are tested before the swatch loop. Any point inside the
            // body that none of them claims becomes a drag of the whole panel.
            if (!p.Contains(cursor)) return Zone.None;
            if (WheelRect(p).Contains(cursor)) return Zone.Wheel;
            if (ValueRect(p).Contains(cursor)) return Zone.Value;
            if (OpacityRect(p).Contains(cursor)) return Zone.Opacity;
            if (PlusRect(p).Contains(cursor)) return Zone.Plus;
            if (PictureRect(p).Contains(cursor)) return Zone.Picture;
            if (NumbersHitRect(p, Current).Contains(cursor)) return Zone.Numbers;

            for (var index = 0; index < _swatches.Count; index++)
            {
                if (SwatchRect(p, index).Contains(cursor)) return Zone.Swatch;
            }

            return Zone.Drag;
        }

        private void PickFromWheel(PointF cursor)
        {
            // Choosing a colour on the wheel or the value strip puts any picture down. Opacity
            // leaves the picture in hand alone.
            UsePattern(null);
            var rect = WheelRect(_panel);
            double centreX = rect.X + rect.Width * 0.5;
            double centreY = rect.Y + rect.Height * 0.5;
            var dx = cursor.X - centreX;
            var dy = centreY - cursor.Y;
            // Can be negative here. FromHsv wraps it, and the marker's cos and sin do not care.
            _hue = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            // The divisor matches the wheel's painted radius (half the size, less 1), so the rim
            // reads as full saturation.
            _saturation = Clamp01(Math.Sqrt(dx * dx + dy * dy) / (rect.Width * 0.5 - 1));
            Announce();
        }

        private void PickFromValue(PointF cursor)
        {
            UsePattern(null);
            var rect = ValueRect(_panel);
            _value = 1 - WidgetDraw.FractionAt(rect.Y, rect.Height, WidgetDraw.HandleSize(rect.Width), cursor.Y);
            Announce();
        }

        private void PickFromOpacity(PointF cursor)
        {
            var rect = OpacityRect(_panel);
            _opacity = Math.Round(1 - WidgetDraw.FractionAt(rect.Y, rect.Height, WidgetDraw.HandleSize(rect.Width), cursor.Y), 3);
            AnnounceOpacity();
        }

        private int SwatchIndexAt(PointF cursor)
        {
            for (var index = 0; index < _swatches.Count; index++)
            {
                if (SwatchRect(_panel, index).Contains(cursor)) return index;
            }

            return -1;
        }

        // Moves the pressed swatch to wherever the cursor is over another one.
        private void DragSwatch(PointF cursor)
        {
            if (_swatchDrag < 0 || _swatchDrag >= _swatches.Count) return;

            var target = SwatchIndexAt(cursor);
            // Reordering is live. The pressed swatch moves as soon as the cursor crosses another
            // slot, and the tracked index follows it.
            if (target < 0 || target == _swatchDrag) return;

            var swatch = _swatches[_swatchDrag];
            _swatches.RemoveAt(_swatchDrag);
            _swatches.Insert(target, swatch);
            _swatchDrag = target;
        }

        private void PickSwatch(PointF cursor)
        {
            for (var index = 0; index < _swatches.Count; index++)
            {
                if (!SwatchRect(_panel, index).Contains(cursor)) continue;

                var swatch = _swatches[index];
                if (swatch.IsImage)
                {
                    // Clicking the picture in hand puts it down again.
                    UsePattern(string.Equals(swatch.Path, _pattern, StringComparison.OrdinalIgnoreCase) ? null : swatch);
                    return;
                }

                UsePattern(null);
                // A colour swatch carries its opacity in the alpha channel. The colour is then set
                // opaque, because colours here are RGB and opacity travels on its own event.
                _opacity = Clamp01(swatch.Colour.A / 255.0);
                SetColor(Color.FromArgb(255, swatch.Colour), announce: true);
                AnnounceOpacity();
                return;
            }
        }

        // Makes a picture swatch the brush's pattern, or, with null, goes back to painting with colour.
        private void UsePattern(Swatch swatch)
        {
            if (swatch == null)
            {
                // Already painting with colour: no save and no event, so repeated colour picks do
                // not re-announce null.
                if (_pattern == null) return;
                _pattern = null;
                Save();
                PatternPicked?.Invoke(null);
                return;
            }

            // Thumb tries to bake the picture and sets Missing on failure. A picture that cannot
            // be read leaves the current pattern in place.
            if (Thumb(swatch) == null && swatch.Missing)
            {
                RhinoApp.WriteLine($"UVPaint: '{swatch.Path}' could not be read, so the brush is unchanged.");
                return;
            }

            _pattern = swatch.Path;
            Save();
            PatternPicked?.Invoke(swatch.Path);
        }

        private void AddSwatch()
        {
            var colour = Color.FromArgb(Byte(_opacity), Current);
            foreach (var swatch in _swatches)
            {
                // Compared with alpha included, so the same colour at a different opacity is kept
                // as a separate swatch.
                if (!swatch.IsImage && swatch.Colour.ToArgb() == colour.ToArgb()) return;
            }

            _swatches.Add(new Swatch { Colour = colour });
            Save();
        }

        private void AddImageSwatch()
        {
            try
            {
                var dialog = new Rhino.UI.OpenFileDialog
                {
                    Title = "Paint with an image",
                    Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff"
                };
                if (!dialog.ShowOpenDialog()) return;

                var path = dialog.FileName;
                if (string.IsNullOrEmpty(path)) return;

                // An image already kept is picked rather than added twice.
                foreach (var existing in _swatches)
                {
                    if (existing.IsImage && string.Equals(existing.Path, path, StringComparison.OrdinalIgnoreCase))
                    {
                        UsePattern(existing);
                        return;
                    }
                }

                var swatch = new Swatch { Path = path, Colour = MediumGrey };
                // A new picture must decode before it is kept, so an unreadable file never reaches
                // the list or the settings.
                if (Thumb(swatch) == null)
                {
                    RhinoApp.WriteLine($"UVPaint: '{path}' could not be read as an image.");
                    swatch.Dispose();
                    return;
                }

                _swatches.Add(swatch);
                Save();
                UsePattern(swatch);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"UVPaint: could not load the image ({e.Message}).");
            }
        }

        // Opens Rhino's colour dialog for the colour in hand.
        private void EditNumbers()
        {
            try
            {
                var colour = new Color4f(Current);
                if (Dialogs.ShowColorDialog(ref colour, false))
                {
                    UsePattern(null);
                    SetColor(colour.AsSystemColor(), announce: true);
                    RhinoDoc.ActiveDoc?.Views.Redraw();
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine($"UVPaint: could not open the color dialog ({e.Message}).");
            }
        }

        // Moves the panel with the cursor, snapped to its peers, and keeps it as a fraction of the view.
        private void MoveTo(PointF cursor, RhinoView view)
        {
            var snapped = WidgetSnap.Apply(
                new RectangleF(cursor.X + _grabOffset.X, cursor.Y + _grabOffset.Y, _frame.Width, _frame.Height),
                WidgetSnap.Peers(this));
            // Kept as a fraction of the view, so the panel stays put in proportion when the view
            // resizes. x = 250 in a 1000 px view stores 0.25.
            _anchor = new PointF(snapped.X / _viewWidth, snapped.Y / _viewHeight);
        }

        // The cursor in client pixels, from the mouse's frustum line.
        private static bool TryCursor(MouseState m, out PointF pixel)
        {
            pixel = new PointF(float.NaN, float.NaN);
            try
            {
                var viewport = m.View?.ActiveViewport;
                if (viewport == null) return false;

                var line = m.FrustumLine;
                if (!line.IsValid) return false;

                // Every point on the frustum line projects to the same pixel, so its midpoint
                // gives the cursor's client position.
                var client = viewport.WorldToClient(line.PointAt(0.5));
                pixel = new PointF((float)client.X, (float)client.Y);
                return true;
            }
            catch
            {
                return false;
            }
        }

        // What the hit-test trace last saw.
        public static string LastZone = "none";
        public static string LastCursor = "none";
        public static string LastPanel = "none";

        private static Color MediumGrey => Color.FromArgb(255, 128, 128, 128);
        private static Color DarkGrey => Color.FromArgb(255, 16, 16, 20);
        private static readonly Color PanelWash = Color.FromArgb(51, 236, 236, 240);

        // A kept colour, or a picture by its path.
        private sealed class Swatch : IDisposable
        {
            public Color Colour;
            public string Path;
            public System.Drawing.Bitmap Image;
            public DisplayBitmap Thumb;
            public int ThumbSize;
            public bool Missing;

            /// <summary>
            /// A swatch is a picture exactly when it has a non-empty path; Load and AddImageSwatch
            /// never add an empty one.
            /// </summary>
            public bool IsImage => !string.IsNullOrEmpty(Path);

            public void Dispose()
            {
                // Each release is guarded on its own, so a failure in one still lets the other run
                // and both references are cleared.
                try { Thumb?.Dispose(); } catch { }
                try { Image?.Dispose(); } catch { }
                Thumb = null;
                Image = null;
            }
        }

        private enum Zone
        {
            None,
            Drag,
            Wheel,
            Value,
            Opacity,
            Numbers,
            Plus,
            Picture,
            Swatch,
        }
    }
}
