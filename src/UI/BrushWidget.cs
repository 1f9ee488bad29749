using System;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using UVPaint.Core;
using UVPaint.Display;
using Brush = UVPaint.Core.Brush;

namespace UVPaint.UI;

/// <summary>
/// The brush's own panel in the widget column: the shapes it can be, its switches, a preview of one
/// dab and of a stroke, and the sliders for radius, hardness, flow, spacing and opacity.
/// </summary>
internal sealed class BrushWidget : UserInterfaceControl, IDockable
{
    private enum Zone { None, Drag, Slider };

    /// <summary>
    /// Five slider rows, always in the order radius, hardness, flow, spacing, opacity. RowLabel,
    /// RowFraction, SetRow, Asleep and PressureRow all index by that order.
    /// </summary>
    const int LabelText = 16, Rows = 5;
    /// <summary>
    /// Spacing in multiples of the radius. Adopt and the slider both keep it to this range.
    /// </summary>
    const double MinSpacing = 0.02, MaxSpacing = 4.0;

    static readonly Color DarkGrey = Color.FromArgb(0xFF, 0x10, 0x10, 0x14);
    static readonly Color PanelWash = Color.FromArgb(0x33, 0xEC, 0xEC, 0xF0);
    static readonly Color TrackBack = Color.FromArgb(0x5A, 0x28, 0x28, 0x2E);
    static readonly Color TrackAsleep = Color.FromArgb(0x26, 0x28, 0x28, 0x2E);
    static readonly Color Dormant = Color.FromArgb(0x69, 0x10, 0x10, 0x14);
    static readonly Color TrackFill = Color.FromArgb(0xBE, 0x46, 0x46, 0x4E);
    static readonly Color Chosen = Color.FromArgb(0xFF, 0x3C, 0x6E, 0xAF);
    static readonly Color Face = Color.FromArgb(0xF0, 0xFA, 0xFA, 0xFC);
    static readonly Color Rim = Color.FromArgb(0xE1, 0x2E, 0x2E, 0x36);

    public static BrushWidget? Instance { get; private set; }

    public static event Action<BrushValues>? Changed;

    PointF _anchor = new(float.NaN, float.NaN);

    int _radius = 32;
    double _hardness = 0.5, _flow = 0.6, _spacing = 0.25, _opacity = 1.0;
    Color _color = Color.Crimson;
    BrushShape _shape;
    bool _blur, _blurSource = true;
    AspectLock _lockAspect = AspectLock.None;
    bool _clone, _cloneAligned = true;
    bool _pressureRadius, _pressureFlow, _pressureOpacity;
    DisplayBitmap? _preview;
    DisplayBitmap? _trail;
    string _previewKey = "", _trailKey = "";

    Zone _grabbed;
    PointF _grabOffset;
    RectangleF _panel, _frame;
    bool _collapsed, _tooSmall, _hovered;
    int _slider = -1;

    /// <summary>The panel's rectangle on screen while it is showing, otherwise null.</summary>
    public static RectangleF? PanelRect
    {
        get => Instance is { Visible: true } instance && instance._frame.Width > 0
            ? instance._frame
            : (RectangleF?)null;
    }

    /// <summary>
    /// Whether the cursor is over the panel, or something on it is being held, so the viewport
    /// leaves the cursor to the panel.
    /// </summary>
    public static bool ContainsCursor(double x, double y)
    {
        var instance = Instance;
        if (instance is not { Visible: true })
            return false;
        // Anything held - a slider or the panel itself - keeps the panel's cursor.
        if (instance._grabbed != Zone.None)
            return true;
        return instance._frame.Contains((float)x, (float)y);
    }

    static int Pad => WidgetDraw.S(14);
    static int ShapeRowHeight => WidgetDraw.S(48);
    // A switch line is as tall as the taller of its check and its label.
    static float SwitchLine => Math.Max(CheckSize, WidgetDraw.PlateHeight(LabelText));
    static int HeaderRow => ShapeRowHeight + (int)Math.Ceiling(SwitchLine + WidgetDraw.S(6f));
    static int ExtraRowHeight => (int)Math.Ceiling(SwitchLine + WidgetDraw.S(4f));
    static int BasePreview => WidgetDraw.S(200);
    // The preview is shorter with the optional switches showing, so the panel does not just grow
    // with them and run down the screen.
    int PreviewSize => Math.Max(WidgetDraw.S(90), BasePreview - ExtraRows * ExtraRowHeight);
    static int TrailHeight => WidgetDraw.S(60);
    static int TrackHeight => WidgetDraw.S(32);
    static float LabelGap => WidgetDraw.S(4f);
    static float RowGap => WidgetDraw.S(10f);
    static int RowHeight => (int)Math.Ceiling(WidgetDraw.PlateHeight(LabelText) + LabelGap + TrackHeight + RowGap);
    /// <summary>As wide as the colour panel, so the column lines up.</summary>
    static int PanelWidth => ColorWidget.PanelWidth;
    static float ShapeSize => WidgetDraw.S(36f);
    static float ShapeGap => WidgetDraw.S(14f);

    float _viewWidth = 1000f, _viewHeight = 700f;
    readonly WidgetTip _tip = new();

    public string Title => "Brush";

    public int DockOrder => 2;

    public bool Docked => float.IsNaN(_anchor.X);

    public bool UserCollapsed => _collapsed;

    public SizeF BodySize => new(PanelWidth, PanelHeight);

    public PointF Anchor => _anchor;

    public bool Dragging => _grabbed == Zone.Drag;

    const string AnchorKey = "BrushWidget.Anchor";

    /// <summary>
    /// Puts the brush panel back in the dock: forgets the spot it was dropped on, in the settings
    /// and on the open panel alike.
    /// </summary>
    public static void Redock()
    {
        UVPaintPlugin.Instance?.Settings?.DeleteItem(AnchorKey);
        if (Instance is { } instance)
            instance._anchor = new PointF(float.NaN, float.NaN);
    }

    string _windowKey = "";

    /// <summary>Largest radius the editor will happily wait for - same ceiling as the sliders.</summary>
    const int MaxRadius = 256;

    /// <summary>
    /// The marquee's fill at the size of the panel's preview, so what is drawn in it matches what
    /// releasing the drag lays down - with any image in place, not just a plain wash.
    /// </summary>
    DisplayBitmap? _window;

    /// <summary>
    /// The clone source's pixels, its side, and a count bumped each time it is set, so the previews
    /// that bake it in can tell when to rebuild.
    /// </summary>
    static byte[]? _source;
    /// <summary>
    /// Each preview key carries _sourceAge, so any new source, including a null one, changes the
    /// key and forces a rebuild.
    /// </summary>
    static int _sourceSide, _sourceAge;

    /// <summary>
    /// Whether the previews are held at what they last drew, so a drag does not rebuild them on
    /// every move.
    /// </summary>
    static bool _holding;

    /// <summary>The pattern a plain dab is stamped with, if one is held and there is shape to send it through.</summary>
    static Brush? _brush;

    private BrushWidget()
        : base(new System.Drawing.Point(0, 0), new Size(PanelWidth, 520))
    {
        Tooltip = "";
    }

    /// <summary>Opens the panel if it is not up yet and takes on the given settings.</summary>
    public static void Show(BrushValues values)
    {
        if (Instance is null)
        {
            Instance = new BrushWidget { Visible = true, BoundToActiveView = true };
            Instance.Load();
            Instance._collapsed = WidgetDock.LoadCollapsed(Instance.Title);
            WidgetDock.Join(Instance);
            Instance.RegisterForAllDocuments();
        }

        // Settings are taken on each time, whether or not the panel was already open.
        Instance.Adopt(values);
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    public static void Hide()
    {
        if (Instance is null)
            return;

        Instance.Save();
        WidgetDock.Leave(Instance);
        Instance.Unregister();
        // The bitmaps go with the panel. The static brush and clone source stay for the next one.
        Instance.Release();
        Instance = null;

        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    void Release()
    {
        if (_preview is not null)
        {
            _preview.Dispose();
            _preview = null;
        }

        if (_trail is not null)
        {
            _trail.Dispose();
            _trail = null;
        }

        if (_window is not null)
        {
            _window.Dispose();
            _window = null;
        }
    }

    void Adopt(BrushValues v)
    {
        // Only a lower bound here. How large the dab is drawn is capped in Preview instead.
        _radius = Math.Max(1, v.RadiusPixels);
        _hardness = Clamp01(v.Hardness);
        _flow = Clamp01(v.Flow);
        _spacing = Math.Max(MinSpacing, Math.Min(MaxSpacing, v.Spacing));
        _opacity = Clamp01(v.Opacity);
        _color = v.Color;
        _shape = v.Shape;
        _blur = v.Blur;
        _blurSource = v.BlurSource;
        _lockAspect = v.LockAspect;
        _clone = v.Clone;
        _cloneAligned = v.CloneAligned;
        _pressureRadius = v.PressureRadius;
        _pressureFlow = v.PressureFlow;
        _pressureOpacity = v.PressureOpacity;
        // Run after adopting, so a lock these values cannot keep is dropped, and that drop is
        // announced.
        ForgetImpossibleLock();
    }

    BrushValues Values => new()
    {
        RadiusPixels = _radius,
        Hardness = _hardness,
        Flow = _flow,
        Spacing = _spacing,
        Opacity = _opacity,
        Color = _color,
        Shape = _shape,
        Blur = _blur,
        BlurSource = _blurSource,
        LockAspect = _lockAspect,
        Clone = _clone,
        CloneAligned = _cloneAligned,
        PressureRadius = _pressureRadius,
        PressureFlow = _pressureFlow,
        PressureOpacity = _pressureOpacity,
    };

    void Announce()
    {
        try { Changed?.Invoke(Values); }
        catch (Exception ex) { RhinoApp.WriteLine($"UVPaint: brush setting not applied ({ex.Message})."); }
    }

    // Where the user left the panel, so it comes back there rather than over their model. The
    // radius is not stored.
    void Load()
    {
        var settings = UVPaintPlugin.Instance?.Settings;
        if (settings is null)
            return;

        try
        {
            if (!settings.TryGetString(AnchorKey, out var text))
                return;

            var parts = text.Split(',');
            if (parts.Length >= 2
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                _anchor = new PointF(x, y);
        }
        catch (Exception ex) { RhinoApp.WriteLine($"UVPaint: could not read the brush widget's settings ({ex.Message})."); }
    }

    void Save()
    {
        var settings = UVPaintPlugin.Instance?.Settings;
        if (settings is null || float.IsNaN(_anchor.X))
            return;

        try
        {
            settings.SetString(AnchorKey,
                string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R}", _anchor.X, _anchor.Y));
        }
        catch (Exception ex) { RhinoApp.WriteLine($"UVPaint: could not save the brush widget's settings ({ex.Message})."); }
    }

    // Radius spans 1..256 and reads best spread over its middle, so the slider is a square root of it.
    static double RadiusToSlider(int radius) => Math.Sqrt(Clamp01((radius - 1) / 255.0));
    static int SliderToRadius(double slider) =>
        1 + (int)Math.Round(Clamp01(slider) * Clamp01(slider) * 255.0);

    string RowLabel(int row) => row switch
    {
        0 => $"Radius   {_radius} px",
        1 => $"Hardness   {_hardness * 100:0}%",
        2 => $"Flow   {_flow * 100:0}%",
        3 => $"Spacing   {_spacing:0.00} x radius",
        _ => $"Opacity   {_opacity * 100:0}%",
    };

    double RowFraction(int row) => row switch
    {
        0 => RadiusToSlider(_radius),
        1 => _hardness,
        2 => _flow,
        3 => (_spacing - MinSpacing) / (MaxSpacing - MinSpacing),
        _ => _opacity,
    };

    void SetRow(int row, double fraction)
    {
        fraction = Clamp01(fraction);
        switch (row)
        {
            case 0: _radius = SliderToRadius(fraction); break;
            case 1: _hardness = Tidy(fraction); break;
            case 2: _flow = Tidy(Math.Max(0.01, fraction)); break;  // zero flow would make a brush that paints nothing
            // Halfway along the track gives 0.02 + 0.5 * 3.98 = 2.01 times the radius.
            case 3: _spacing = Tidy(MinSpacing + fraction * (MaxSpacing - MinSpacing)); break;
            default: _opacity = Tidy(fraction); break;
        }
        // Unlike the alpha panel's blur, every slider move is announced at once.
        Announce();
    }

    bool Windowing => _shape == BrushShape.Window;

    // Whether the clone source follows the brush only matters along a stroke, which a marquee
    // does not have, so its switch is offered for the round and square brushes alone.
    bool CloneAiming => _clone && !Windowing;

    /// <summary>
    /// Whether a lock is worth offering at all. Holding the box to the shape of the Color texture
    /// means nothing once Clone is on, so only the Alpha box is left.
    /// </summary>
    bool LockOffered(AspectLock which) => which != AspectLock.Colour || !_clone;

    static string LockName(AspectLock which) => which == AspectLock.Colour ? "Color" : "Alpha";

    /// <summary>
    /// Drops a lock that is no longer offered or has no texture to hold the box to, rather than
    /// keeping a setting that would grant nothing.
    /// </summary>
    static void ForgetImpossibleLock()
    {
        var widget = Instance;
        if (widget is null || widget._lockAspect == AspectLock.None)
            return;

        if (widget.LockOffered(widget._lockAspect) && Lockable(widget._lockAspect))
            return;

        widget._lockAspect = AspectLock.None;
        widget.Announce();
    }

    /// <summary>
    /// A ticked square with its tick drawn in the face colour. Faded if there was nothing to lock
    /// it to.
    /// </summary>
    static void DrawCheck(DrawEventArgs e, RectangleF rect, bool on, bool live = true)
    {
        var radius = WidgetDraw.Corner(rect.Height);
        WidgetDraw.RoundedBar(e, rect, 1.0f, live ? Rim : Color.FromArgb(0x5A, 0x2E, 0x2E, 0x36), radius);
        WidgetDraw.RoundedBar(e, RectangleF.Inflate(rect, -WidgetDraw.S(1.5f), -WidgetDraw.S(1.5f)), 1.0f,
            on ? Chosen : live ? Face : Color.FromArgb(0x78, 0xFA, 0xFA, 0xFC), radius);

        if (!on)
            return;

        // The tick is drawn in fractions of the box, so it scales with it.
        float x = rect.X, y = rect.Y, w = rect.Width, h = rect.Height;
        float stroke = WidgetDraw.S(2f);
        e.Display.Draw2dLine(new PointF(x + w * 0.24f, y + h * 0.52f), new PointF(x + w * 0.44f, y + h * 0.72f), Face, stroke);
        e.Display.Draw2dLine(new PointF(x + w * 0.44f, y + h * 0.72f), new PointF(x + w * 0.78f, y + h * 0.28f), Face, stroke);
    }

    // A slider row: its label line, then the track under it, the rows stacked below the trail.
    RectangleF TrackRect(RectangleF p, int row)
    {
        // HeaderHeight plus PreviewSize stays fixed above the preview's floor, so the sliders do
        // not move when a switch row appears.
        var top = p.Y + HeaderHeight + Pad + PreviewSize + TrailHeight + Pad + row * RowHeight;
        return new RectangleF(p.X + Pad, top + WidgetDraw.PlateHeight(LabelText) + LabelGap, p.Width - Pad * 2, TrackHeight);
    }

    // The pressure switch sits at the right-hand end of its row's label line.
    RectangleF RadioRect(RectangleF p, int slot)
    {
        var track = TrackRect(p, slot);
        var lineTop = LabelPlateTop(track);
        // Right-aligned on the row, centred on its label line.
        return new RectangleF(track.Right - RadioSize, lineTop + (WidgetDraw.PlateHeight(LabelText) - RadioSize) * 0.5f, RadioSize, RadioSize);
    }

    static float LabelPlateTop(RectangleF track) => track.Y - LabelGap - WidgetDraw.PlateHeight(LabelText);

    // A round switch: a rim, and a face that turns to the chosen colour when on.
    void DrawRadio(DrawEventArgs e, RectangleF rect, bool on)
    {
        float cx = rect.X + rect.Width * 0.5f, cy = rect.Y + rect.Height * 0.5f;
        float r = Math.Min(rect.Width, rect.Height) * 0.5f;
        WidgetDraw.Disc(e, cx, cy, r, Rim);
        WidgetDraw.Disc(e, cx, cy, r - WidgetDraw.S(1.5f), on ? Chosen : Face);
    }

    // The three shapes stand the same size, centred in a row of their own in the order of the enum.
    static RectangleF ShapeRect(RectangleF p, BrushShape shape)
    {
        // The offset multiplies the enum's value, so the three shapes must number 0, 1 and 2 to
        // land in the centred row.
        var width = 3 * ShapeSize + 2 * ShapeGap;
        return new RectangleF(
            p.X + (p.Width - width) * 0.5f + (int)shape * (ShapeSize + ShapeGap),
            p.Y + (ShapeRowHeight - ShapeSize) * 0.5f,
            ShapeSize, ShapeSize);
    }

    static void DrawShape(DrawEventArgs e, RectangleF rect, BrushShape shape, bool active)
    {
        WidgetDraw.RoundedBar(e, rect, 1.0f, active ? Chosen : Color.FromArgb(0x78, 0xFA, 0xFA, 0xFC), WidgetDraw.Corner(rect.Height));

        var ink = active ? Face : Color.FromArgb(0xEB, 0x2E, 0x2E, 0x36);
        var shapeRect = RectangleF.Inflate(rect, -WidgetDraw.S(7f), -WidgetDraw.S(7f));
        if (shape == BrushShape.Round)
            WidgetDraw.Disc(e, shapeRect.X + shapeRect.Width * 0.5f, shapeRect.Y + shapeRect.Height * 0.5f, shapeRect.Width * 0.5f, ink);
        else if (shape == BrushShape.Square)
            WidgetDraw.RoundedBar(e, shapeRect, 1.0f, ink, WidgetDraw.S(1.5f));
        else
            DrawMarquee(e, shapeRect, ink);
    }

    /// <summary>
    /// The rubber band a marquee drags out, so the mode is told apart from the others at a
    /// glance rather than by its name. Dashed, because that is what a selection band always is.
    /// </summary>
    static void DrawMarquee(DrawEventArgs e, RectangleF rect, Color ink)
    {
        // Dashes and spaces are equally long. The last dash is cut at the edge, and gap is passed
        // as the line's thickness.
        float dash = WidgetDraw.S(3f), gap = WidgetDraw.S(2f);
        for (float x = rect.X; x < rect.Right; x += dash * 2)
        {
            float end = Math.Min(x + dash, rect.Right);
            e.Display.Draw2dLine(new PointF(x, rect.Y), new PointF(end, rect.Y), ink, gap);
            e.Display.Draw2dLine(new PointF(x, rect.Bottom), new PointF(end, rect.Bottom), ink, gap);
        }
        for (float y = rect.Y; y < rect.Bottom; y += dash * 2)
        {
            float end = Math.Min(y + dash, rect.Bottom);
            e.Display.Draw2dLine(new PointF(rect.X, y), new PointF(rect.X, end), ink, gap);
            e.Display.Draw2dLine(new PointF(rect.Right, y), new PointF(rect.Right, end), ink, gap);
        }
    }

    // The check's size, and the gaps before a check's word and after it.
    static float CheckSize => WidgetDraw.S(22f);
    static float Beside => WidgetDraw.S(4f) + WidgetDraw.PlatePadX(LabelText);
    static float After => WidgetDraw.PlatePadX(LabelText) + WidgetDraw.S(14f);

    // A label reads off the check's own middle.
    static PointF LabelBeside(RectangleF box) =>
        new(box.Right + Beside, WidgetDraw.CentredTextY(box.Y, box.Height, LabelText));

    // A check centres on the line its label takes, not the whole row.
    static RectangleF CheckOnLine(float x, float lineTop) =>
        new(x, lineTop + (SwitchLine - CheckSize) * 0.5f, CheckSize, CheckSize);

    // What lies between one check and the next, worked out once so positioning and hit testing
    // cannot drift apart the way two copies of the arithmetic would.
    RectangleF BlurRect(RectangleF p)
    {
        // The Blur and Clone pair is measured as one group and centred. CloneRect is worked out
        // from this one, so they cannot drift apart.
        var width = CheckSize + Beside + WidgetDraw.MeasureText("Blur", LabelText)
                  + After + CheckSize + Beside + WidgetDraw.MeasureText("Clone", LabelText);
        return CheckOnLine(p.X + (p.Width - width) * 0.5f, p.Y + ShapeRowHeight + WidgetDraw.S(2f));
    }

    RectangleF CloneRect(RectangleF p)
    {
        var blur = BlurRect(p);
        return new RectangleF(
            blur.Right + Beside + WidgetDraw.MeasureText("Blur", LabelText) + After,
            blur.Y, CheckSize, CheckSize);
    }

    // The optional rows live in a band of their own under the checks, one line apiece, each
    // lettered from the left.
    RectangleF ExtraLine(RectangleF p, int row) =>
        new(p.X + Pad, p.Y + HeaderRow + row * ExtraRowHeight, p.Width - Pad * 2, SwitchLine);

    RectangleF ExtraRowRect(RectangleF p, int row) =>
        CheckOnLine(p.X + Pad, p.Y + HeaderRow + row * ExtraRowHeight);

    int BlurRow => Windowing ? 1 : 0;
    int CloneLine => BlurRow + (_blur ? 1 : 0);
    int ExtraRows => (Windowing ? 1 : 0) + (_blur ? 1 : 0) + (CloneAiming ? 1 : 0);
    int HeaderHeight => HeaderRow + ExtraRows * ExtraRowHeight;
    /// <summary>
    /// Built from BasePreview, not PreviewSize, so the panel keeps its height as the optional
    /// switches come and go. HeaderHeight grows by ExtraRowHeight for each extra row while
    /// PreviewSize shrinks by the same amount. This holds while the preview is above its 90 floor.
    /// </summary>
    int PanelHeight => HeaderRow + Pad + BasePreview + TrailHeight + Pad + Rows * RowHeight + Pad;

    /// <summary>The lock boxes on offer: Color drops out while cloning.</summary>
    AspectLock[] LockBoxes => LockOffered(AspectLock.Colour) ? [AspectLock.Colour, AspectLock.Alpha] : [AspectLock.Alpha];

    /// <summary>The largest size, up to the label size, at which Lock's line fits the panel.</summary>
    int LockText(RectangleF p)
    {
        var width = ExtraLine(p, 0).Width;
        // Steps the font down until Lock's line fits. It stops at 8 even if the line still
        // overflows.
        for (var size = LabelText; size > 8; size--)
            if (LockWidth(size) <= width)
                return size;
        return 8;
    }

    /// <summary>The width Lock's line needs at one size.</summary>
    float LockWidth(int size)
    {
        var width = WidgetDraw.MeasureText("Lock to", size);
        foreach (var box in LockBoxes)
            width += LockAfterAt(size) + CheckSize + BesideAt(size) + WidgetDraw.MeasureText(LockName(box), size);
        return width + WidgetDraw.PlatePadX(size);
    }

    /// <summary>Lock's line at the size every other label in the panel settles on.</summary>
    internal static float LockLineNeed
    {
        // Always counts both boxes at the label size: the widest Lock's line can be.
        get
        {
            var width = WidgetDraw.MeasureText("Lock to", LabelText);
            foreach (var box in new[] { AspectLock.Colour, AspectLock.Alpha })
                width += LockAfterAt(LabelText) + CheckSize + BesideAt(LabelText) + WidgetDraw.MeasureText(LockName(box), LabelText);
            return width + WidgetDraw.PlatePadX(LabelText);
        }
    }

    static float BesideAt(int size) => WidgetDraw.S(4f) + WidgetDraw.PlatePadX(size);
    static float LockAfterAt(int size) => WidgetDraw.PlatePadX(size) + WidgetDraw.S(6f);
    static PointF LockLabelBeside(RectangleF box, int size) =>
        new(box.Right + BesideAt(size), WidgetDraw.CentredTextY(box.Y, box.Height, size));

    /// <summary>A box's square and its name, the name reading after it off the box's middle.</summary>
    RectangleF LockWithLabel(RectangleF p, AspectLock box)
    {
        var size = LockText(p);
        var check = LockRect(p, box);
        var worded = LockLabelBeside(check, size);
        var label = WidgetDraw.PlateRect(LockName(box), worded.X, worded.Y, size);
        return RectangleF.FromLTRB(check.X, Math.Min(check.Y, label.Y), label.Right, Math.Max(check.Bottom, label.Bottom));
    }

    // Lock's word comes first and its boxes follow, so Alpha slides over when Color is not on
    // offer. Laid out at the one shared size.
    RectangleF LockRect(RectangleF p, AspectLock which)
    {
        var line = ExtraRowRect(p, 0);
        var size = LockText(p);
        // Each box before the one wanted pushes it right by its check, name and gap. A box not on
        // offer gets an empty rectangle, which no cursor falls in.
        var at = line.X + WidgetDraw.MeasureText("Lock to", size) + LockAfterAt(size);
        foreach (var box in LockBoxes)
        {
            if (box == which)
                return new RectangleF(at, line.Y, CheckSize, CheckSize);
            at += CheckSize + BesideAt(size) + WidgetDraw.MeasureText(LockName(box), size) + LockAfterAt(size);
        }
        return RectangleF.Empty;
    }

    RectangleF BlurSourceRect(RectangleF p) => ExtraRowRect(p, BlurRow);
    RectangleF AlignedRect(RectangleF p) => ExtraRowRect(p, CloneLine);

    /// <summary>
    /// Positive height is required because TryLockShape divides by it.
    /// </summary>
    static bool Lockable(AspectLock which) =>
        _brush is not null && (which == AspectLock.Colour
            ? _brush.Pattern is not null && _brush.Pattern.Height > 0
            : _brush.Mask is not null && _brush.Mask.Height > 0);

    // Remembers the viewport's size and places the panel in it.
    RectangleF Layout(RhinoViewport viewport)
    {
        // A failed or zero-sized read keeps the last known size.
        try
        {
            var size = viewport.Size;
            if (size.Width > 0 && size.Height > 0)
            {
                _viewWidth = size.Width;
                _viewHeight = size.Height;
            }
        }
        catch { }
        return WidgetDock.Place(this, _anchor, _viewWidth, _viewHeight, out _tooSmall);
    }

    RectangleF PreviewRect(RectangleF p) =>
        new(p.X + (p.Width - PreviewSize) * 0.5f, p.Y + HeaderHeight + Pad, PreviewSize, PreviewSize);

    RectangleF TrailRect(RectangleF p) =>
        new(p.X + Pad, p.Y + HeaderHeight + Pad + PreviewSize, p.Width - Pad * 2, TrailHeight);

    // A marquee has no radius, flow or spacing: each stamp is the rectangle itself, so those rows are shown but inert.
    bool Asleep(int row) => Windowing && row is 0 or 2 or 3;
    static string AsleepTip(int row) => row switch
    {
        2 => "Flow does nothing to a marquee: it lays its paint down in one pass, and Opacity is how strong that pass is",
        0 => "Radius does nothing to a marquee: the rectangle you drag out is its size",
        _ => "Spacing does nothing to a marquee: there is no stroke to step along",
    };

    // The pressure switch sits on a slider's label line, above its track.
    static float RadioSize => WidgetDraw.S(20f);

    // Only Radius, Flow and Opacity get the switch.
    static bool PressureRow(int row) => row is 0 or 2 or 4;

    /// <summary>
    /// The default arm is opacity. This is only called for rows 0, 2 and 4.
    /// </summary>
    bool PressureOn(int row) => row switch
    {
        2 => _pressureFlow,
        0 => _pressureRadius,
        _ => _pressureOpacity,
    };

    void TogglePressure(int row)
    {
        switch (row)
        {
            case 0: _pressureRadius = !_pressureRadius; break;
            case 2: _pressureFlow = !_pressureFlow; break;
            // The default toggles opacity, so only pressure rows may reach here.
            default: _pressureOpacity = !_pressureOpacity; break;
        }
    }

    string PressureTip(int row)
    {
        var state = PressureOn(row) ? "on — click to turn it off" : "off — click to turn it on";
        return row switch
        {
            0 => $"Pen pressure drives the radius: press harder for a wider dab. Currently {state}.",
            2 => $"Pen pressure drives the flow: press harder to build the color up faster. Currently {state}.",
            _ => $"Pen pressure drives the opacity: press harder for a stronger stroke. Currently {state}.",
        };
    }

    protected override void OnDraw(DrawEventArgs e)
    {
        try
        {
            // The display's colour handling is noted while drawing, so the flat tints come out as
            // the colours they are meant to be.
            WidgetDraw.NoteDisplay(e.Display);

            _frame = Layout(e.Viewport);
            var collapsed = _collapsed || _tooSmall;
            _panel = WidgetDock.Body(_frame, collapsed);
            Location = new PointF(_frame.X, _frame.Y);
            Size = new SizeF(_frame.Width, _frame.Height);
            WidgetDock.DrawTitle(e, _frame, Title, collapsed, _tooSmall, _hovered);
            // Folded, the panel still draws its tip, so the title's tip shows.
            if (collapsed)
            {
                _tip.Draw(e, _viewWidth, _viewHeight);
                return;
            }

            var p = _panel;
            Fill(e, p, PanelWash);
            Outline(e, p, _hovered || _grabbed != Zone.None ? Color.FromArgb(0xAA, 0x5A, 0x5A, 0x60) : Color.FromArgb(0x46, 0x5A, 0x5A, 0x60));

            DrawShape(e, ShapeRect(p, BrushShape.Round), BrushShape.Round, _shape == BrushShape.Round);
            DrawShape(e, ShapeRect(p, BrushShape.Square), BrushShape.Square, _shape == BrushShape.Square);
            DrawShape(e, ShapeRect(p, BrushShape.Window), BrushShape.Window, _shape == BrushShape.Window);

            var blurRect = BlurRect(p);
            DrawCheck(e, blurRect, _blur);
            {
                var labelAt = LabelBeside(blurRect);
                WidgetDraw.Text(e, "Blur", labelAt.X, labelAt.Y, LabelText, DarkGrey);
            }
            var cloneRect = CloneRect(p);
            DrawCheck(e, cloneRect, _clone);
            {
                var labelAt = LabelBeside(cloneRect);
                WidgetDraw.Text(e, "Clone", labelAt.X, labelAt.Y, LabelText, DarkGrey);
            }

            if (Windowing)
            {
                var line = ExtraLine(p, 0);
                var size = LockText(p);
                var any = false;
                // "Lock to" is dimmed only when no box on offer can lock.
                foreach (var box in LockBoxes) any |= Lockable(box);
                WidgetDraw.Text(e, "Lock to", line.X, WidgetDraw.CentredTextY(line.Y, line.Height, size), size, any ? DarkGrey : Dormant);
                foreach (var box in LockBoxes)
                {
                    var live = Lockable(box);
                    var check = LockRect(p, box);
                    DrawCheck(e, check, _lockAspect == box, live);
                    var wordedAt = LockLabelBeside(check, size);
                    WidgetDraw.Text(e, LockName(box), wordedAt.X, wordedAt.Y, size, live ? DarkGrey : Dormant);
                }
            }
            if (_blur)
            {
                var r = BlurSourceRect(p);
                DrawCheck(e, r, _blurSource);
                var labelAt = LabelBeside(r);
                WidgetDraw.Text(e, "Blur the texture too", labelAt.X, labelAt.Y, LabelText, DarkGrey);
            }
            if (CloneAiming)
            {
                var r = AlignedRect(p);
                DrawCheck(e, r, _cloneAligned);
                var labelAt = LabelBeside(r);
                WidgetDraw.Text(e, "Source follows the brush", labelAt.X, labelAt.Y, LabelText, DarkGrey);
            }

            // A marquee has no stroke, so its preview replaces both the dab and the trail.
            if (_shape == BrushShape.Window)
                DrawWindowPreview(e, PreviewRect(p));
            else
            {
                var preview = Preview();
                if (preview is not null)
                {
                    var r = PreviewRect(p);
                    e.Display.DrawBitmap(preview, (int)r.X, (int)r.Y);
                }
                DrawTrail(e, TrailRect(p));
            }

            for (var row = 0; row < Rows; row++)
            {
                var track = TrackRect(p, row);
                var sleep = Asleep(row);

                WidgetDraw.Text(e, RowLabel(row), track.X, LabelPlateTop(track) + WidgetDraw.PlatePadY, LabelText, sleep ? Dormant : DarkGrey);
                WidgetDraw.RoundedBar(e, track, 1.0f, sleep ? TrackAsleep : TrackBack);
                var pos = (float)RowFraction(row);
                var seat = WidgetDraw.HandleSize(track.Height);
                var stop = ((float)WidgetDraw.HandleCentre(track.X, track.Width, seat, pos) - track.X) / track.Width;
                WidgetDraw.RoundedBar(e, track, stop, sleep ? TrackAsleep : WidgetDraw.SliderFill(TrackFill));
                WidgetDraw.HandleH(e, track, pos, sleep ? Dormant : DarkGrey);

                // Asleep rows get no pressure switch.
                if (PressureRow(row) && !sleep)
                    DrawRadio(e, RadioRect(p, row), PressureOn(row));
            }
            _tip.Draw(e, _viewWidth, _viewHeight);
        }
        catch (Exception ex) { RhinoApp.WriteLine($"UVPaint: brush widget draw failed ({ex.Message})."); }
    }

    /// <summary>
    /// The marquee's fill at the panel's size: the soft border the ramp gives it, the mask if
    /// there is one, and the pattern or clone source stretched across the box.
    /// Built once per setting like <see cref="Preview"/>, redrawn as-is.
    /// </summary>
    DisplayBitmap? WindowImage(RectangleF rect, float ramp)
    {
        // No bitmap for a box under 2 pixels a side or when no brush is held.
        int w = (int)rect.Width, h = (int)rect.Height;
        if (w < 2 || h < 2 || _brush is null)
            return null;

        // The texture through the whole box, the way the marquee will fill it - sampled across the
        // rectangle rather than going through the dab, which was shaped for round stamps.
        var clone = _clone && !_blur;
        // The pattern fills only when neither blurring nor cloning. The clone source is drawn only
        // when there is one at least 2 pixels on a side.
        bool patterned = _brush.Pattern is not null && !_blur && !clone,
             cloning = clone && _source is not null && _sourceSide > 1;
        var mask = _brush.Mask;
        // A plain colour fill gets no bitmap, and DrawWindowPreview draws its banded wash instead.
        if (!patterned && !clone && mask is null)
            return null;

        // The clone's age joins the key only when cloning.
        var key = $"{w}x{h}|{ramp:F2}|{_opacity:F3}|{_blur}|{_color.ToArgb()}{PatternKey}" + (clone ? $"|c{_sourceAge}" : "");
        // While held, the last image is returned even if the settings have moved since.
        if (_window is not null && (_holding || _windowKey == key))
            return _window;

        try
        {
            using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var cx = w * 0.5;
            var cy = h * 0.5;
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var row = new byte[w * 4];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    double inner = Math.Min(Math.Min(x, w - 1 - x), Math.Min(y, h - 1 - y));
                    // A ramp of 1 or less means full strength everywhere. Otherwise strength
                    // climbs linearly over ramp pixels, then the smooth step 3t² - 2t³ rounds it.
                    // With ramp 10, a pixel 2 in gives 0.2, then 0.104.
                    var edge = ramp <= 1f ? 1.0 : Math.Min(1.0, inner / ramp);
                    edge = edge * edge * (3.0 - 2.0 * edge);
                    if (mask is not null)
                        edge *= mask.Sample((x - cx) / cx, (y - cy) / cy);
                    var pixel = (_blur || clone) ? PaintConduit.BlurGrey : _color;
                    byte b = pixel.B, g = pixel.G, r = pixel.R;
                    if (cloning)
                    {
                        // The clone source stretched across the whole box.
                        var sx = (int)((double)x / w * _sourceSide);
                        var sy = (int)((double)y / h * _sourceSide);
                        if (sx >= 0 && sx < _sourceSide && sy >= 0 && sy < _sourceSide)
                        {
                            // Four bytes a pixel, blue first.
                            var idx = (sy * _sourceSide + sx) * 4;
                            b = _source![idx]; g = _source[idx + 1]; r = _source[idx + 2];
                        }
                    }
                    if (patterned && _brush.PatternWidth > 0 && _brush.PatternHeight > 0)
                        _brush.TryPatternTile(
                            (int)((double)x / w * _brush.PatternWidth),
                            (int)((double)y / h * _brush.PatternHeight),
                            out b, out g, out r);
                    int p = x * 4;
                    row[p + 0] = b; row[p + 1] = g; row[p + 2] = r;
                    // Alpha is the edge strength times the opacity.
                    row[p + 3] = (byte)Math.Round(Clamp01(edge * _opacity) * 255.0);
                }
                // Each row goes to its own stride offset rather than assuming the rows are packed
                // back to back.
                Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
            }
            bmp.UnlockBits(data);

            var previous = _window;
            _window = new DisplayBitmap(bmp);
            previous?.Dispose();
            _windowKey = key;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"UVPaint: could not build the marquee preview ({ex.Message}).");
            // The key is cleared too, so the next draw tries again.
            _window = null;
            _windowKey = "";
        }
        return _window;
    }

    /// <summary>
    /// The aspect a marquee has to keep when a lock is on - the locked pattern's or mask's own
    /// shape, whichever the lock names, so the fill is what that image was drawn as.
    /// </summary>
    bool TryLockShape(out double aspect)
    {
        aspect = 0;
        if (_brush is null)
            return false;

        // Width over height: a 300 by 150 image gives 2.
        if (_lockAspect == AspectLock.Colour && _brush.Pattern is not null && _brush.Pattern.Height > 0)
            aspect = (double)_brush.Pattern.Width / _brush.Pattern.Height;
        else if (_lockAspect == AspectLock.Alpha && _brush.Mask is not null && _brush.Mask.Height > 0)
            aspect = (double)_brush.Mask.Width / _brush.Mask.Height;
        return aspect > 0;
    }

    /// <summary>
    /// What a marquee lays down: the fill with its soft border, at the opacity set, outlined by
    /// the dashed band. Hardness is how wide that border is.
    /// </summary>
    void DrawWindowPreview(DrawEventArgs e, RectangleF area)
    {
        var rect = RectangleF.Inflate(area, -area.Width * 0.03f, -area.Height * 0.05f);

        // Drawn in the same shape its lock settles on at release, or the preview and what is
        // painted would disagree about what was asked for.
        if (TryLockShape(out var aspect))
        {
            var width = rect.Width;
            // The aspect is fitted inside the box. In a 180 by 120 box, aspect 2 gives 180 by 90,
            // while aspect 1 runs too tall and becomes 120 by 120.
            var height = (float)(rect.Width / aspect);
            if (height > rect.Height)
            {
                height = rect.Height;
                width = (float)(rect.Height * aspect);
            }
            rect = new RectangleF(rect.X + (rect.Width - width) * 0.5f, rect.Y + (rect.Height - height) * 0.5f, width, height);
        }
        // The soft edge hardness leaves, out of half the box's shorter side.
        var ramp = Math.Min(rect.Width, rect.Height) * 0.5f * (float)(1.0 - _hardness);
        // Between 1 and 24 bands.
        var bands = Math.Max(1, (int)Math.Min(24, ramp));

        // The fill a stamp would carry, image and all, stretched across the box. Falls through to
        // a wash of stacked bands when there is nothing to show.
        if (_brush is not null)
        {
            var image = WindowImage(rect, ramp);
            if (image is not null)
            {
                e.Display.DrawBitmap(image, (int)rect.X, (int)rect.Y);
                DrawMarquee(e, rect, Color.FromArgb(0xDC, 0x28, 0x28, 0x30));
                return;
            }
        }
        var ceiling = Clamp01(_opacity);
        // Each band gets the alpha that, stacked n deep, reaches the opacity at the centre: 1 - (1
        // - c)^(1/n). For c = 0.5 and 4 bands that is 0.159, about 41 of 255, and four layers of
        // it make 0.5.
        var perBand = (int)Math.Round((bands <= 1 ? ceiling : 1 - Math.Pow(1 - ceiling, 1.0 / bands)) * 255);
        if (perBand < 0) perBand = 0;
        if (perBand > 255) perBand = 255;

        // The grey under a blur, the colour otherwise, just as the filled dab takes it.
        var ink = WidgetDraw.Encoded(_blur ? PaintConduit.BlurGrey : _color);
        var tint = Color.FromArgb(perBand, ink);
        for (int band = 0; band < bands; band++)
        {
            float shrink = ramp * band / bands;
            var r = RectangleF.Inflate(rect, -shrink, -shrink);
            // Stops once a band has shrunk away.
            if (r.Width <= 1 || r.Height <= 1)
                break;
            e.Display.Draw2dRectangle(new Rectangle((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height), Color.Transparent, 0, tint);
        }

        DrawMarquee(e, rect, Color.FromArgb(0xDC, 0x28, 0x28, 0x30));
    }

    /// <summary>Down the middle of the strip, a short stroke at the current spacing.</summary>
    void DrawTrail(DrawEventArgs e, RectangleF rect)
    {
        float midY = rect.Y + rect.Height * 0.5f;
        // At most 40% of the strip's height, so the whole dab fits in the strip.
        int radius = (int)Math.Min(WidgetDraw.S(20f), rect.Height * 0.4f);

        // A 20-pixel radius at spacing 0.25 steps 5 pixels. At spacing 4 it steps 80, and most of
        // the seven positions fall off the strip.
        float step = (float)(radius * _spacing);

        // Render the real dab once and step it along: what you see is exactly what the spacing setting
        // lays down, overlap and all. Up to seven of them, leaving out any that would spill off the strip.
        var dab = TrailDab(radius);
        for (var i = -3; i <= 3; i++)
        {
            float x = rect.X + rect.Width * 0.5f + i * step;
            if (x - radius < rect.X || x + radius > rect.Right)
                continue;
            if (dab is not null)
                e.Display.DrawBitmap(dab, (int)(x - radius), (int)(midY - radius));
        }
    }

    DisplayBitmap? TrailDab(int radius)
    {
        // Spacing is not in the key because it only moves the dabs. The radius here is the trail's
        // own, not the brush's.
        var key = $"{radius}|{_hardness:F3}|{_opacity:F3}|{_color.ToArgb()}|{_shape}|{_blur}" + (_clone ? $"|c{_sourceAge}" : "") + PatternKey;
        if (_trail is not null && (_holding || _trailKey == key))
            return _trail;

        try
        {
            // The dab is baked on a square just its diameter wide.
            var rebuild = BuildDab(radius * 2, radius);
            _trail?.Dispose();
            _trail = rebuild;
            _trailKey = key;
        }
        catch { _trail = null; }
        return _trail;
    }

    /// <summary>
    /// Takes the picked brush's pattern and mask, so the previews show what a stamp will lay down
    /// and the locks know what shape they can hold the marquee to. Null for a plain brush.
    /// </summary>
    public static void ShowPattern(Brush? brush)
    {
        // A different brush object redraws at once. Passing the same object again only rechecks
        // the lock.
        var same = ReferenceEquals(_brush, brush);
        _brush = brush;
        ForgetImpossibleLock();
        if (!same)
            RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>
    /// The clone source's pixels, so the brush's own preview can show you what is about to be
    /// stamped rather than a grey disc that has to be taken on trust. A null source falls back to grey.
    /// </summary>
    public static void ShowSource(byte[]? pixels, int side)
    {
        _source = pixels;
        _sourceSide = side;
        // Lets every preview that bakes the source in notice in its key, rather than each keeping
        // its own copy of it to compare; a source taken away too, so they fall back to grey.
        _sourceAge++;
    }

    /// <summary>
    /// Holds the previews at whatever they last drew, so a drag does not rebuild them on every
    /// move. Letting go has them rebuilt once and redraws.
    /// </summary>
    public static void HoldPreviews(bool hold)
    {
        if (_holding == hold)
            return;

        // Letting go clears the three keys, so each preview rebuilds once at its next draw.
        _holding = hold;
        if (hold || Instance is null)
            return;

        // Forgetting the keys makes each preview rebuild at its next draw.
        Instance._previewKey = "";
        Instance._trailKey = "";
        Instance._windowKey = "";
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>
    /// The pattern and mask are told apart by their hash codes, together with every number that
    /// changes how they are laid on. With no brush the key adds nothing.
    /// </summary>
    static string PatternKey => _brush is { } b
        ? $"|{(b.Pattern is null ? "noimage" : $"{b.Pattern.GetHashCode()}|{b.PatternWidth}|{b.PatternScale:F4}|{b.PatternPanX:F1},{b.PatternPanY:F1}|{b.PatternAngle:F4}")}"
          + $"|{b.MaskAngle:F4}|{(b.Mask is null ? "nomask" : b.Mask.GetHashCode().ToString())}"
        : "";

    /// <summary>The dab as it would be stamped at the panel's current settings, one bitmap per change.</summary>
    DisplayBitmap? Preview()
    {
        // The dab at its real size on screen, but never larger than the preview square holds.
        int radius = Math.Min(PreviewSize / 2 - WidgetDraw.S(2), Math.Max(1, (int)Math.Round(_radius * WidgetDraw.UiScale)));
        var key = $"{PreviewSize}|{radius}|{_radius}|{_hardness:F3}|{_opacity:F3}|{_color.ToArgb()}|{_shape}|{_blur}" + (_clone ? $"|c{_sourceAge}" : "") + PatternKey;

        if (_preview is not null && (_holding || _previewKey == key))
            return _preview;

        try
        {
            var rebuilt = BuildDab(PreviewSize, radius);

            _preview?.Dispose();
            _preview = rebuilt;
            _previewKey = key;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"UVPaint: could not build the brush preview ({ex.Message}).");
            _preview = null;
        }

        return _preview;
    }

    /// <summary>
    /// One stamp of the current brush on a transparent square: full strength out to the inner
    /// edge, then a smooth ease to nothing at the rim.
    /// </summary>
    DisplayBitmap BuildDab(int size, int radius)
    {
        using var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        double c = size * 0.5;
        // The reach is never below 1, so the mask's sample coordinates never divide by zero.
        double reach = Math.Max(1, radius);

        // A turned square reaches further across its box than an upright one: if the edge lies 16
        // away, the corner lies 16*sqrt(2) ~ 22.6 from the centre. It is shrunk to keep fitting.
        if (_shape == BrushShape.Square && _brush is { MaskAngle: not 0 } square)
        {
            // |cos| + |sin| is 1 when upright and 1.414 at 45°, so a reach of 32 becomes 22.6.
            var across = Math.Abs(Math.Cos(square.MaskAngle)) + Math.Abs(Math.Sin(square.MaskAngle));
            if (across > 1)
                reach /= across;
            reach = Math.Max(1, reach);
        }

        // Reach 32 at hardness 0.5 is solid out to 16, then fades over the last 16.
        double inner = reach * _hardness;
        double ramp = reach - inner;

        bool clone = _clone && !_blur,
            cloning = clone && _source is not null && _sourceSide > 1;
        var seen = _blur || clone ? PaintConduit.BlurGrey : _color;

        // With no blur and no clone, the brush's pattern paints the stamp rather than a flat colour.
        // A mask rides along either way, shaping the falloff.
        var patterned = _blur || clone ? null : _brush;
        var mask = _brush?.Mask;
        var maskAngle = _brush?.MaskAngle ?? 0.0;
        // Turned by the negative angle, to bring each pixel into the mask's own frame.
        var rotateCos = Math.Cos(-maskAngle);
        var rotateSin = Math.Sin(-maskAngle);

        var data = bmp.LockBits(new Rectangle(0, 0, size, size), System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var row = new byte[size * 4];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // The + 0.5 samples pixel centres, so an even-sized square stays symmetric about
                // its middle.
                double dx = x - c + 0.5, dy = y - c + 0.5;

                // The stencil and the square's edges are turned by the mask angle.
                var mx = dx; var my = dy;
                if (maskAngle != 0)
                {
                    mx = dx * rotateCos - dy * rotateSin;
                    my = dx * rotateSin + dy * rotateCos;
                }

                // Anything but Round measures distance as a square does.
                var distance = _shape == BrushShape.Round
                    ? Math.Sqrt(mx * mx + my * my)
                    : Math.Max(Math.Abs(mx), Math.Abs(my));
                double strength = distance > reach ? 0 : Falloff(distance, inner, ramp);
                if (mask is not null && strength > 0)
                    strength *= mask.Sample(mx / reach, my / reach);
                int a = (int)Math.Round(Clamp01(strength * _opacity) * 255.0);

                var pixel = seen;
                if (cloning)
                {
                    // The clone source, stretched across the square.
                    var sx = (int)((double)x / size * _sourceSide);
                    var sy = (int)((double)y / size * _sourceSide);
                    if (sx >= 0 && sx < _sourceSide && sy >= 0 && sy < _sourceSide)
                    {
                        int idx = (sy * _sourceSide + sx) * 4;
                        // Bytes are stored blue first.
                        pixel = Color.FromArgb(255, _source![idx + 2], _source[idx + 1], _source[idx]);
                    }
                }
                else if (patterned is not null
                    && patterned.TryPatternInDab(dx, dy, reach, out var pb, out var pg, out var pr,
                        false, maskAngle, patterned.PatternAngle))
                    pixel = Color.FromArgb(255, pr, pg, pb);

                int p = x * 4;
                row[p + 0] = pixel.B;
                row[p + 1] = pixel.G;
                row[p + 2] = pixel.R;
                row[p + 3] = (byte)a;
            }
            Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
        }
        bmp.UnlockBits(data);

        return new DisplayBitmap(bmp);
    }

    static double Falloff(double dist, double inner, double ramp)
    {
        // Hardness 1 leaves no ramp. This returns a hard edge instead of dividing by zero.
        if (ramp <= 1e-9)
            return 1.0;
        if (dist <= inner)
            return 1.0;
        // Full strength right up to the inner edge, then a smooth step down to nothing at the rim.
        var t = 1.0 - (dist - inner) / ramp;
        // With inner 16 and ramp 16, a distance of 24 gives t = 0.5, so 0.5. A distance of 28
        // gives t = 0.25, so 0.156.
        return t <= 0 ? 0.0 : t * t * (3.0 - 2.0 * t);
    }

    /// <summary>
    /// Truncates rather than rounds.
    /// </summary>
    static Rectangle Box(RectangleF r) => new((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);

    static void Fill(DrawEventArgs e, RectangleF rect, Color fill) => e.Display.Draw2dRectangle(Box(rect), Color.Transparent, 0, fill);

    static void Outline(DrawEventArgs e, RectangleF rect, Color border) => e.Display.Draw2dRectangle(Box(rect), border, 1, Color.Transparent);

    static void Text(DrawEventArgs e, string text, float x, float y, int height, Color colour) => e.Display.Draw2dText(text, colour, new Point2d(x, y), false, height);

    static double Clamp01(double x) => x < 0 ? 0 : x > 1 ? 1 : x;

    /// <summary>Shown fractions as the panel reads them, so the slider will not sit on 0.1999999998 and show 19%.</summary>
    static double Tidy(double x) => Math.Round(x, 3);

    protected override bool IsMouseOver(MouseState m)
    {
        if (_grabbed != Zone.None)
            return true;

        bool over = TryCursor(m, out var cursor) && _frame.Contains(cursor);
        if (over != _hovered)
        {
            _hovered = over;
            m.View?.Redraw();
        }
        // The tip follows the cursor over the panel and is cleared once it leaves.
        if (over)
            _tip.Update(TipAt(cursor), cursor, m.View);
        else if (!float.IsNaN(cursor.X))
            _tip.Clear(m.View);
        return over;
    }

    // A check's hover box, widened to take in its label.
    static RectangleF WithLabel(RectangleF box, string label)
    {
        var worded = LabelBeside(box);
        var line = WidgetDraw.PlateRect(label, worded.X, worded.Y, LabelText);
        return RectangleF.FromLTRB(box.X, Math.Min(box.Y, line.Y), line.Right, Math.Max(box.Bottom, line.Bottom));
    }

    // A slider row from the top of its label down past its track.
    RectangleF RowBand(RectangleF p, int slot)
    {
        var track = TrackRect(p, slot);
        var pad = WidgetDraw.S(10f);
        return RectangleF.FromLTRB(track.X - pad, LabelPlateTop(track), track.Right + pad, track.Bottom + RowGap);
    }

    string TipAt(PointF cursor)
    {
        if (WidgetDock.TitleRect(_frame).Contains(cursor))
            return WidgetDock.TitleTip(_collapsed || _tooSmall, _tooSmall);

        // The pressure switches sit inside their rows' bands, so they answer first.
        for (int row = 0; row < Rows; row++)
            if (PressureRow(row) && !Asleep(row) && RadioRect(_panel, row).Contains(cursor))
                return PressureTip(row);

        if (ShapeRect(_panel, BrushShape.Round).Contains(cursor))
            return "A round brush. Hardness sets how soft its edge is; hold Shift+Ctrl and drag to resize it on the model";
        if (ShapeRect(_panel, BrushShape.Square).Contains(cursor))
            return "A square brush, turned with Alt and drag. Hold Shift+Ctrl and drag to resize it on the model";
        if (ShapeRect(_panel, BrushShape.Window).Contains(cursor))
            return "A marquee: drag out a rectangle and let go to fill it in one pass. An image fills the box, one tile stretched across it; tick Color or Alpha below to hold the box to that texture's shape so nothing is stretched";
        if (WithLabel(BlurRect(_panel), "Blur").Contains(cursor))
            return Windowing
                ? "Blur: soften everything inside the marquee together, instead of filling it"
                : "Blur: soften what is already there instead of laying new color down. Flow is how much per dab, Opacity how far one stroke may go - lift and stroke again to go further";
        if (WithLabel(CloneRect(_panel), "Clone").Contains(cursor))
            return "Clone: copy from the marker on the model. Drag the marker to move the source, Alt-drag to turn it; the cursor shows what you are about to stamp";

        if (Windowing)
        foreach (var which in LockBoxes)
            if (LockWithLabel(_panel, which).Contains(cursor))
            {
                if (!Lockable(which))
                    return which == AspectLock.Colour ? "No color texture loaded, so there is no shape to hold the marquee to" : "No alpha loaded, so there is no shape to hold the marquee to";
                return which == AspectLock.Colour
                    ? "Hold the marquee to the shape of the color texture, so the picture fills the box without being stretched. Untick for a box of any shape."
                    : "Hold the marquee to the shape of the alpha, so the stencil is not stretched. Untick for a box of any shape.";
            }

        if (Windowing)
        {
            // The line's own word is not a switch, but it says what the boxes after it do.
            var line = ExtraLine(_panel, 0);
            var size = LockText(_panel);
            if (WidgetDraw.PlateRect("Lock to", line.X, WidgetDraw.CentredTextY(line.Y, line.Height, size), size).Contains(cursor))
                return "Hold the marquee you drag out to the shape of a texture, so what it lays down is not stretched";
        }

        if (_blur && WithLabel(BlurSourceRect(_panel), "Blur the texture too").Contains(cursor))
            return _blurSource
                ? "The blur softens everything under it, the texture's own detail included. Untick to leave the texture exactly as it is and soften only what you have painted."
                : "Only the paint is softened; the texture underneath keeps every bit of its detail. Tick to blur the two together.";
        if (CloneAiming && WithLabel(AlignedRect(_panel), "Source follows the brush").Contains(cursor))
            return _cloneAligned
                ? "The source travels with the brush through a stroke, carrying a run of texture across, and goes back to the marker for the next one. Untick to hold it on the marker throughout."
                : "The source stays on the marker and every dab reads the same spot, for dabbing something out without dragging its surroundings along. Tick to have it travel through a stroke.";

        if (PreviewRect(_panel).Contains(cursor))
            return Windowing
                ? "What a marquee will lay down: the soft border and the opacity, with the image or stencil in place if one is loaded"
                : "One dab at the current settings, at the size it will really be painted";
        if (TrailRect(_panel).Contains(cursor))
            return "How a stroke comes out: the dabs stepped along at the current spacing and flow, building up the way they will on the model";
        for (int row = 0; row < Rows; row++)
            if (RowBand(_panel, row).Contains(cursor))
                return Asleep(row) ? AsleepTip(row) : RowTip(row);

        return "Drag anywhere in the gaps to move this panel";
    }

    static string RowTip(int row) => row switch
    {
        0 => "How wide a dab is, in pixels of the texture. Hold Shift+Ctrl and drag on the model to size it against what you are painting",
        1 => "How sharp the edge of a dab is: 0% fades out completely, 100% stops dead",
        2 => "How much a single dab lays down, so how fast a stroke builds toward its opacity",
        3 => "How far apart dabs are stamped along a drag, as a multiple of the radius. Below 2 they overlap into a solid stroke; above 2 they separate into a dotted trail",
        _ => "How strong a whole stroke ends up, however long you keep dragging",
    };

    protected override void OnMouseLeave(MouseState m)
    {
        _tip.Clear(m.View);  // the cursor has gone, so its tip goes too
        _hovered = false;
        m.View?.Redraw();
        base.OnMouseLeave(m);
    }

    protected override void OnMouseDown(MouseState m)
    {
        _tip.Clear(m.View);  // a press puts the tip away
        if (m.Button == MouseButton.Middle || m.Button == MouseButton.Right)
        {
            base.OnMouseDown(m);
            return;
        }

        if (!TryCursor(m, out var cursor))
        {
            base.OnMouseDown(m);
            return;
        }

        // The title strip first: it sits above the panel's own rect, and its chevron folds the
        // panel instead of starting a drag.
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
                _grabOffset = new PointF(_frame.X - cursor.X, _frame.Y - cursor.Y);
            }
            m.View?.Redraw();
            base.OnMouseDown(m);
            return;
        }

        if (!_panel.Contains(cursor))
        {
            base.OnMouseDown(m);
            return;
        }

        // Clicking the shape already chosen is still announced.
        foreach (var shape in new[] { BrushShape.Round, BrushShape.Square, BrushShape.Window })
            if (ShapeRect(_panel, shape).Contains(cursor))
            {
                _shape = shape;
                Announce();
                m.View?.Redraw();
                base.OnMouseDown(m);
                return;
            }

        if (BlurRect(_panel).Contains(cursor))
        {
            _blur = !_blur;
            Announce();
            m.View?.Redraw();
            base.OnMouseDown(m);
            return;
        }

        if (CloneRect(_panel).Contains(cursor))
        {
            _clone = !_clone;
            // Switching Clone on takes Color away with it, so a lock chosen off it is forgotten
            // rather than carried over and missed - see ForgetImpossibleLock.
            ForgetImpossibleLock();
            Announce();
            m.View?.Redraw();
            base.OnMouseDown(m);
            return;
        }

        // Only a box that can lock responds. A dimmed box lets the click fall through to the
        // slider test and then to a drag.
        if (Windowing)
        foreach (var which in LockBoxes)
            if (Lockable(which) && LockRect(_panel, which).Contains(cursor))
            {
                _lockAspect = _lockAspect == which ? AspectLock.None : which;
                Announce();
                m.View?.Redraw();
                base.OnMouseDown(m);
                return;
            }

        if (_blur && BlurSourceRect(_panel).Contains(cursor))
        {
            _blurSource = !_blurSource;
            Announce();
            m.View?.Redraw();
            base.OnMouseDown(m);
            return;
        }

        if (CloneAiming && AlignedRect(_panel).Contains(cursor))
        {
            _cloneAligned = !_cloneAligned;
            Announce();
            m.View?.Redraw();
            base.OnMouseDown(m);
            return;
        }

        // The pressure switch sits on its slider's label line, so a click there toggles it
        // before any slider could grab.
        for (int row = 0; row < Rows; row++)
            if (!Asleep(row) && PressureRow(row) && RadioRect(_panel, row).Contains(cursor))
            {
                TogglePressure(row);
                Announce();
                m.View?.Redraw();
                base.OnMouseDown(m);
                return;
            }

        // The value is set on the press itself, so a click jumps the handle to the cursor. A press
        // on no slider drags the panel.
        _slider = SliderAt(cursor);
        if (_slider >= 0)
        {
            _grabbed = Zone.Slider;
            var track = TrackRect(_panel, _slider);
            SetRow(_slider, WidgetDraw.FractionAt(track.X, track.Width, WidgetDraw.HandleSize(track.Height), cursor.X));
        }
        else
        {
            _grabbed = Zone.Drag;
            _grabOffset = new PointF(_frame.X - cursor.X, _frame.Y - cursor.Y);
        }

        m.View?.Redraw();
        base.OnMouseDown(m);
    }

    protected override void OnMouseMove(MouseState m)
    {
        if (_grabbed == Zone.None)
        {
            base.OnMouseMove(m);
            return;
        }

        // With no cursor mid-hold, the move is dropped rather than passed on.
        if (!TryCursor(m, out var cursor))
            return;

        if (_grabbed == Zone.Slider && _slider >= 0)
        {
            var track = TrackRect(_panel, _slider);
            SetRow(_slider, WidgetDraw.FractionAt(track.X, track.Width, WidgetDraw.HandleSize(track.Height), cursor.X));
        }
        else if (_grabbed == Zone.Drag)
        {
            // Snapping works on the panel's frame, so its edge meets its neighbours'.
            var snapped = WidgetSnap.Apply(new RectangleF(cursor.X + _grabOffset.X, cursor.Y + _grabOffset.Y,
                _frame.Width, _frame.Height), WidgetSnap.Peers(this));
            _anchor = new PointF(snapped.X / _viewWidth, snapped.Y / _viewHeight);
        }

        m.View?.Redraw();
    }

    protected override void OnMouseUp(MouseState m)
    {
        if (_grabbed != Zone.None)
        {
            _grabbed = Zone.None;
            _slider = -1;
            // Runs on any release, sliders included. Save itself writes only while the panel is
            // undocked.
            Save();
        }
        base.OnMouseUp(m);
    }

    int SliderAt(PointF cursor)
    {
        for (int row = 0; row < Rows; row++)
        {
            // An asleep row cannot be grabbed, so a press on it drags the panel.
            if (Asleep(row))
                continue;
            // The pressure switch's own marker sits on this row's band, so a click there toggles it
            // rather than grabbing the slider behind it.
            if (PressureRow(row) && RadioRect(_panel, row).Contains(cursor))
                continue;
            if (SliderBand(_panel, row).Contains(cursor))
                return row;
        }
        return -1;
    }

    /// <summary>The hit band for one row, reaching a little beyond the track so it is easy to grab.</summary>
    RectangleF SliderBand(RectangleF p, int slot)
    {
        var track = TrackRect(p, slot);
        // Reaches 12 above the track, so a press on the label line still grabs the slider, except
        // on the pressure switch, which SliderAt skips.
        return RectangleF.FromLTRB(track.X - WidgetDraw.S(10f), track.Y - WidgetDraw.S(12f), track.Right + WidgetDraw.S(10f), track.Bottom + WidgetDraw.S(8f));
    }

    // --- cursor ---

    // The cursor in client pixels, taken from the middle of the mouse's frustum line.
    static bool TryCursor(MouseState m, out PointF pixel)
    {
        pixel = new PointF(float.NaN, float.NaN);
        try
        {
            var viewport = m.View?.ActiveViewport;
            if (viewport is null)
                return false;

            var line = m.FrustumLine;
            if (!line.IsValid)
                return false;

            var client = viewport.WorldToClient(line.PointAt(0.5));
            pixel = new PointF((float)client.X, (float)client.Y);
            return true;
        }
        catch { return false; }
    }
}
