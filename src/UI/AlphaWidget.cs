/*
 * Draws the alpha mask panel inside the active view and handles its mouse input. It keeps one mask
 * choice (file, Invert, Blur) and raises MaskChosen when the user changes it. A single instance
 * exists between Show and Hide. Each OnDraw places the panel through WidgetDock and recomputes its
 * frame and body, and every hit test uses the rectangles derived from them. Mouse down records
 * which zone is held in _grabbed, move updates that zone, and up finishes it: it announces a
 * changed blur, presses a button, or saves a dropped position to the plugin settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using Rhino;
using Rhino.Display;
using Rhino.UI;
using UVPaint.Core;

namespace UVPaint.UI;

/// <summary>
/// The alpha mask's panel in the widget column: a preview of the mask as the brush will use it, with
/// its Invert switch and Blur slider; the alphas of the library to pick from, None first; and buttons
/// to add an image to the library, and to duplicate or remove the alpha in hand.
/// </summary>
internal sealed class AlphaWidget : UserInterfaceControl, IDockable
{
    /// <summary>
    /// What the left button is holding: the whole panel being moved, the Blur slider, or one of the
    /// buttons.
    /// </summary>
    enum Zone { None, Drag, Blur, Button }

    const int LabelText = 16, ButtonText = 14;
    const string AnchorKey = "AlphaWidget.Anchor";
    const string Images = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff";
    static readonly string[] Buttons = { "Add", "Duplicate", "Remove" };

    static readonly Color DarkGrey = Color.FromArgb(0xFF, 0x10, 0x10, 0x14);
    static readonly Color Dormant = Color.FromArgb(0x69, 0x10, 0x10, 0x14);
    static readonly Color PanelWash = Color.FromArgb(0x33, 0xEC, 0xEC, 0xF0);
    static readonly Color TrackBack = Color.FromArgb(0x5A, 0x28, 0x28, 0x2E);
    static readonly Color TrackFill = Color.FromArgb(0xBE, 0x46, 0x46, 0x4E);
    static readonly Color Chosen = Color.FromArgb(0xFF, 0x3C, 0x6E, 0xAF);
    static readonly Color Face = Color.FromArgb(0xF0, 0xFA, 0xFA, 0xFC);
    static readonly Color Rim = Color.FromArgb(0xE1, 0x2E, 0x2E, 0x36);
    static readonly Color Empty = Color.FromArgb(0xC8, 0x18, 0x18, 0x1C);

    /// <summary>
    /// The only panel; null while it is hidden.
    /// </summary>
    public static AlphaWidget? Instance { get; private set; }

    /// <summary>Raised with the mask the user has chosen here: its file (null for none), Invert and Blur.</summary>
    public static event Action<AlphaValues>? MaskChosen;

    /// <summary>
    /// The mask in hand. Show sets it silently; Choose and the slider change it and then announce
    /// it.
    /// </summary>
    AlphaValues _values;
    List<AlphaEntry> _entries = new();
    /// <summary>
    /// Keyed by file and tile size, ignoring case. A failed bake is stored as null, so it is not
    /// retried on every draw.
    /// </summary>
    readonly Dictionary<string, DisplayBitmap?> _tiles = new(StringComparer.OrdinalIgnoreCase);
    DisplayBitmap? _preview;
    string _previewKey = "";

    /// <summary>
    /// NaN means docked. Otherwise it holds the top-left corner as fractions of the view's width
    /// and height, so the panel keeps its relative place when the view is resized.
    /// </summary>
    PointF _anchor = new(float.NaN, float.NaN);
    Zone _grabbed;
    PointF _grabOffset;
    int _pressed = -1;
    /// <summary>
    /// The blur when the slider was taken, so letting go only announces a real change.
    /// </summary>
    double _blurAtGrab;
    /// <summary>
    /// _frame is the whole panel including its title; _panel is the body below it, possibly empty
    /// when collapsed.
    /// </summary>
    RectangleF _panel, _frame;
    bool _collapsed, _tooSmall, _hovered;
    /// <summary>
    /// Fallback view size until a draw reports a real one.
    /// </summary>
    float _viewWidth = 1000f, _viewHeight = 700f;
    readonly WidgetTip _tip = new();

    /// <summary>The panel's rectangle on screen while it is showing, otherwise null.</summary>
    public static RectangleF? PanelRect =>
        Instance is { Visible: true } instance && instance._frame.Width > 0 ? instance._frame : null;

    /// <summary>Whether the cursor is over the panel, or something on it is held, so the viewport leaves it alone.</summary>
    public static bool ContainsCursor(double x, double y)
    {
        var instance = Instance;
        if (instance is not { Visible: true })
            return false;
        // While something is held, the cursor counts as over the panel even outside it, so a drag
        // that leaves the frame is not handed to the viewport.
        return instance._grabbed != Zone.None || instance._frame.Contains((float)x, (float)y);
    }

    static int Pad => WidgetDraw.S(14);
    static int PreviewSize => WidgetDraw.S(96);
    static int TileSize => WidgetDraw.S(48);
    static int TileGap => WidgetDraw.S(6);
    static int TrackHeight => WidgetDraw.S(32);
    static float LabelGap => WidgetDraw.S(4f);
    static float CheckSize => WidgetDraw.S(22f);
    static int ButtonHeight => WidgetDraw.S(30);
    /// <summary>As wide as the colour panel, so the column lines up.</summary>
    static int PanelWidth => ColorWidget.PanelWidth;
    /// <summary>
    /// How many tiles fit across. If the scaled sizes were a width of 280, pad 14, tile 48 and gap
    /// 6, this gives (280 - 28 + 6) / 54 = 4.
    /// </summary>
    static int Columns => Math.Max(1, (PanelWidth - 2 * Pad + TileGap) / (TileSize + TileGap));
    /// <summary>
    /// None takes a tile too, so this is ceil((Count + 1) / Columns); with 7 alphas and 4 columns,
    /// (7 + 4) / 4 = 2 rows.
    /// </summary>
    int TileRows => (_entries.Count + Columns) / Columns;  // the library's alphas after None
    /// <summary>
    /// Stacks the preview, Blur label and track, tile rows (without the last gap) and the button
    /// row, with padding between them.
    /// </summary>
    int PanelHeight => (int)Math.Ceiling(Pad + PreviewSize + Pad + WidgetDraw.PlateHeight(LabelText) + LabelGap + TrackHeight
        + Pad + TileRows * (TileSize + TileGap) - TileGap + Pad + ButtonHeight + Pad);

    public string Title => "Alpha";

    public int DockOrder => 3;

    public bool Docked => float.IsNaN(_anchor.X);

    public bool UserCollapsed => _collapsed;

    public SizeF BodySize => new(PanelWidth, PanelHeight);

    public PointF Anchor => _anchor;

    public bool Dragging => _grabbed == Zone.Drag;

    /// <summary>
    /// Private: only Show creates the panel. The size is provisional, because OnDraw sets Location
    /// and Size on every frame.
    /// </summary>
    AlphaWidget()
        : base(new Point(0, 0), new Size(PanelWidth, 520))
    {
        Tooltip = "";
    }

    /// <summary>Opens the panel if it is not up yet and takes on the given mask, without announcing it.</summary>
    public static void Show(AlphaValues values)
    {
        if (Instance is null)
        {
            // On the first Show the library is given its defaults, then the saved position,
            // collapsed state and entries are loaded before the panel joins the dock and starts
            // drawing.
            AlphaLibrary.EnsureDefaults();
            Instance = new AlphaWidget { Visible = true, BoundToActiveView = true };
            Instance.Load();
            Instance._collapsed = WidgetDock.LoadCollapsed(Instance.Title);
            Instance.Refresh();
            WidgetDock.Join(Instance);
            Instance.RegisterForAllDocuments();
        }

        // Blur is held in 0..1 whatever the caller passes.
        values.Blur = Math.Max(0, Math.Min(1, values.Blur));
        Instance._values = values;
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    public static void Hide()
    {
        if (Instance is null)
            return;

        // The position is saved and the baked bitmaps are released before the instance is dropped.
        Instance.Save();
        WidgetDock.Leave(Instance);
        Instance.Unregister();
        Instance.ForgetTiles();
        Instance._preview?.Dispose();
        Instance = null;
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>Forgets where the panel was dropped, in the settings and on the open panel, so it docks again.</summary>
    public static void Redock()
    {
        // Clears both the stored anchor and the live one, so the panel docks now and on the next
        // Show.
        UVPaintPlugin.Instance?.Settings?.DeleteItem(AnchorKey);
        if (Instance is { } instance)
            instance._anchor = new PointF(float.NaN, float.NaN);
    }

    void Load()
    {
        var settings = UVPaintPlugin.Instance?.Settings;
        if (settings is null || !settings.TryGetString(AnchorKey, out var text))
            return;
        // Stored as "x,y" in invariant culture; a missing or malformed value leaves the panel
        // docked.
        var parts = text.Split(',');
        if (parts.Length >= 2
            && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
            && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
            _anchor = new PointF(x, y);
    }

    void Save()
    {
        var settings = UVPaintPlugin.Instance?.Settings;
        // A docked panel writes nothing, so NaN is never stored.
        if (settings is null || float.IsNaN(_anchor.X))
            return;
        // The R format keeps the float exact when it is read back.
        try { settings.SetString(AnchorKey, string.Format(CultureInfo.InvariantCulture, "{0:R},{1:R}", _anchor.X, _anchor.Y)); }
        catch (Exception ex) { RhinoApp.WriteLine($"UVPaint: could not save the alpha widget's settings ({ex.Message})."); }
    }

    /// <summary>Reads the library's alphas afresh; their thumbnails are baked again as they are drawn.</summary>
    void Refresh()
    {
        _entries = AlphaLibrary.Entries();
        ForgetTiles();
    }

    void ForgetTiles()
    {
        foreach (var tile in _tiles.Values)
            tile?.Dispose();
        _tiles.Clear();
    }

    /// <summary>Takes on a mask the user chose and announces it, if it differs from the one in hand.</summary>
    void Choose(AlphaValues values)
    {
        // An unchanged choice is not announced.
        if (values.File == _values.File && values.Invert == _values.Invert && values.Blur == _values.Blur)
            return;
        _values = values;
        Announce();
    }

    /// <summary>
    /// Switches the file while keeping the current Invert and Blur.
    /// </summary>
    void Choose(string? file) => Choose(new AlphaValues { File = file, Invert = _values.Invert, Blur = _values.Blur });

    void Announce()
    {
        // A failing handler is reported on the command line instead of escaping into mouse
        // handling.
        try { MaskChosen?.Invoke(_values); }
        catch (Exception ex) { RhinoApp.WriteLine($"UVPaint: alpha mask not applied ({ex.Message})."); }
    }

    /// <summary>
    /// Only a non-empty path matching a library entry, ignoring case, counts as in the library.
    /// </summary>
    bool InLibrary(string? file) =>
        !string.IsNullOrEmpty(file) && _entries.Exists(e => string.Equals(e.Path, file, StringComparison.OrdinalIgnoreCase));

    /// <summary>A file's coverage as the mask reads it (white paints), at a square size.</summary>
    static DisplayBitmap? Bake(string file, int size, bool invert, double blur)
    {
        // The rendered image is disposed once the display bitmap is made from it; a null render
        // yields null, which is drawn as "?".
        using var baked = AlphaMask.Render(AlphaLibrary.Thumbnail(file, size), invert, blur);
        return baked is null ? null : new DisplayBitmap(baked);
    }

    DisplayBitmap? Tile(string file)
    {
        // The size is part of the key, so a change of scale bakes new tiles. Tiles always show the
        // plain alpha, without Invert or Blur.
        var key = file + "|" + TileSize;
        if (!_tiles.TryGetValue(key, out var tile))
            _tiles[key] = tile = Bake(file, TileSize, false, 0);
        return tile;
    }

    /// <summary>The mask in hand, inverted and blurred as the brush will have it; rebuilt when that changes.</summary>
    DisplayBitmap? Preview()
    {
        // Rebuilt only when file, Invert, Blur or size changes; with no file, the preview is null.
        var key = $"{_values.File}|{_values.Invert}|{_values.Blur}|{PreviewSize}";
        if (key != _previewKey)
        {
            _preview?.Dispose();
            _preview = string.IsNullOrEmpty(_values.File) ? null : Bake(_values.File, PreviewSize, _values.Invert, _values.Blur);
            _previewKey = key;
        }
        return _preview;
    }

    // --- layout: every rectangle in view pixels, from the panel's body ---

    RectangleF PreviewRect => new(_panel.X + Pad, _panel.Y + Pad, PreviewSize, PreviewSize);

    internal RectangleF InvertRect
    {
        get
        {
            var preview = PreviewRect;
            // Beside the preview, just below the name label's plate.
            return new RectangleF(preview.Right + Pad, preview.Y + WidgetDraw.PlateHeight(LabelText) + WidgetDraw.S(12f), CheckSize, CheckSize);
        }
    }

    /// <summary>The Invert switch with its word, for hovering.</summary>
    RectangleF InvertBand
    {
        get
        {
            var box = InvertRect;
            // Covers the box, the small gap and the padded "Invert" plate, so clicking the word
            // also toggles the switch.
            return new RectangleF(box.X, box.Y, CheckSize + WidgetDraw.S(4f) + 2 * WidgetDraw.PlatePadX(LabelText) + WidgetDraw.MeasureText("Invert", LabelText), box.Height);
        }
    }

    /// <summary>
    /// Below the preview, with room above for the Blur label.
    /// </summary>
    internal RectangleF TrackRect =>
        new(_panel.X + Pad, PreviewRect.Bottom + Pad + WidgetDraw.PlateHeight(LabelText) + LabelGap, _panel.Width - 2 * Pad, TrackHeight);

    /// <summary>The slider's hit band, from the top of its label to a little below its track.</summary>
    RectangleF BlurBand
    {
        get
        {
            var track = TrackRect;
            // Extends past the track on both sides and below it, and up over its label, so the
            // slider is easy to catch.
            return RectangleF.FromLTRB(track.X - WidgetDraw.S(10f), track.Y - LabelGap - WidgetDraw.PlateHeight(LabelText), track.Right + WidgetDraw.S(10f), track.Bottom + WidgetDraw.S(8f));
        }
    }

    /// <summary>Tile 0 is None; tile i is the library's alpha i - 1.</summary>
    internal RectangleF TileRect(int index) =>
        new(_panel.X + Pad + index % Columns * (TileSize + TileGap), TrackRect.Bottom + Pad + index / Columns * (TileSize + TileGap), TileSize, TileSize);

    /// <summary>Add, Duplicate and Remove, sharing the bottom row.</summary>
    internal RectangleF ButtonRect(int index)
    {
        // Three equal widths share the body width less padding and two gaps.
        float gap = TileGap, width = (_panel.Width - 2 * Pad - 2 * gap) / 3;
        return new RectangleF(_panel.X + Pad + index * (width + gap), _panel.Bottom - Pad - ButtonHeight, width, ButtonHeight);
    }

    /// <summary>
    /// Add is always live, Duplicate needs a file in hand, and Remove needs that file to be in the
    /// library (&amp;&amp; binds before ||).
    /// </summary>
    bool ButtonLive(int index) => index == 0 || index == 1 && !string.IsNullOrEmpty(_values.File) || index == 2 && InLibrary(_values.File);

    int TileAt(PointF cursor)
    {
        // Runs to Count inclusive, because None takes index 0.
        for (var i = 0; i <= _entries.Count; i++)
            if (TileRect(i).Contains(cursor))
                return i;
        return -1;
    }

    int ButtonAt(PointF cursor)
    {
        for (var i = 0; i < Buttons.Length; i++)
            if (ButtonRect(i).Contains(cursor))
                return i;
        return -1;
    }

    // --- drawing ---

    protected override void OnDraw(DrawEventArgs e)
    {
        // Layout is recomputed here on every frame, and the mouse handlers use the rectangles from
        // the last draw.
        try
        {
            WidgetDraw.NoteDisplay(e.Display);
            var size = e.Viewport.Size;
            if (size.Width > 0 && size.Height > 0)
            {
                _viewWidth = size.Width;
                _viewHeight = size.Height;
            }
            _frame = WidgetDock.Place(this, _anchor, _viewWidth, _viewHeight, out _tooSmall);
            // A view too small for the panel shows it collapsed without changing the user's own
            // collapsed setting.
            var collapsed = _collapsed || _tooSmall;
            _panel = WidgetDock.Body(_frame, collapsed);
            Location = _frame.Location;
            Size = _frame.Size;
            WidgetDock.DrawTitle(e, _frame, Title, collapsed, _tooSmall, _hovered);
            if (!collapsed)
                DrawBody(e);
            _tip.Draw(e, _viewWidth, _viewHeight);
        }
        catch (Exception ex) { RhinoApp.WriteLine($"UVPaint: alpha widget draw failed ({ex.Message})."); }
    }

    void DrawBody(DrawEventArgs e)
    {
        // The border brightens while the panel is hovered or something on it is held.
        e.Display.Draw2dRectangle(Rectangle.Round(_panel), _hovered || _grabbed != Zone.None ? Color.FromArgb(0xAA, 0x5A, 0x5A, 0x60) : Color.FromArgb(0x46, 0x5A, 0x5A, 0x60), 1, PanelWash);

        var preview = PreviewRect;
        var image = Preview();
        // No file shows "None"; a file that could not be baked shows "?".
        if (image is null)
            DrawNone(e, preview, string.IsNullOrEmpty(_values.File) ? "None" : "?");
        else
            e.Display.DrawBitmap(image, (int)preview.X, (int)preview.Y);

        var left = preview.Right + Pad + WidgetDraw.PlatePadX(LabelText);
        var name = string.IsNullOrEmpty(_values.File) ? "No alpha" : System.IO.Path.GetFileNameWithoutExtension(_values.File);
        WidgetDraw.Text(e, Fit(name, _panel.Right - Pad - left), left, preview.Y + WidgetDraw.PlatePadY, LabelText, DarkGrey);

        var invert = InvertRect;
        WidgetDraw.RoundedBar(e, invert, 1f, Rim);
        // The inner square is filled with the chosen colour when Invert is on.
        WidgetDraw.RoundedBar(e, RectangleF.Inflate(invert, -WidgetDraw.S(2f), -WidgetDraw.S(2f)), 1f, _values.Invert ? Chosen : Face);
        WidgetDraw.Text(e, "Invert", invert.Right + WidgetDraw.S(4f) + WidgetDraw.PlatePadX(LabelText), WidgetDraw.CentredTextY(invert.Y, invert.Height, LabelText), LabelText, DarkGrey);

        var track = TrackRect;
        // For example, a blur of 0.35 reads "Blur   35%".
        WidgetDraw.Text(e, $"Blur   {_values.Blur * 100:0}%", track.X, track.Y - LabelGap - WidgetDraw.PlateHeight(LabelText) + WidgetDraw.PlatePadY, LabelText, DarkGrey);
        var blur = (float)_values.Blur;
        var handle = WidgetDraw.HandleSize(track.Height);
        WidgetDraw.RoundedBar(e, track, 1f, TrackBack);
        // The fill reaches the handle's centre, not the raw fraction, so it meets the handle.
        WidgetDraw.RoundedBar(e, track, ((float)WidgetDraw.HandleCentre(track.X, track.Width, handle, blur) - track.X) / track.Width, WidgetDraw.SliderFill(TrackFill));
        WidgetDraw.HandleH(e, track, blur, DarkGrey);

        for (var i = 0; i <= _entries.Count; i++)
        {
            var rect = TileRect(i);
            var file = i == 0 ? null : _entries[i - 1].Path;
            var tile = file is null ? null : Tile(file);
            if (tile is null)
                DrawNone(e, rect, file is null ? "" : "?");
            else
                e.Display.DrawBitmap(tile, (int)rect.X, (int)rect.Y);
            // Nulls compare as empty, so the None tile is outlined when no file is in hand.
            var held = string.Equals(file ?? "", _values.File ?? "", StringComparison.OrdinalIgnoreCase);
            e.Display.Draw2dRectangle(Rectangle.Round(rect), held ? Chosen : Color.FromArgb(0x78, 0x5A, 0x5A, 0x60), held ? WidgetDraw.S(3) : 1, Color.Transparent);
        }

        for (var i = 0; i < Buttons.Length; i++)
        {
            var rect = ButtonRect(i);
            var live = ButtonLive(i);
            // A held button shows the chosen colour; a dormant one is faded.
            WidgetDraw.RoundedBar(e, rect, 1f, _grabbed == Zone.Button && _pressed == i ? Chosen : live ? Face : Color.FromArgb(0x78, 0xFA, 0xFA, 0xFC));
            WidgetDraw.Text(e, Buttons[i], rect.X + (rect.Width - WidgetDraw.MeasureText(Buttons[i], ButtonText)) * 0.5f,
                WidgetDraw.CentredTextY(rect.Y, rect.Height, ButtonText), ButtonText, live ? DarkGrey : Dormant);
        }
    }

    /// <summary>An empty square crossed through: no mask, or (with "?") an image that could not be read.</summary>
    static void DrawNone(DrawEventArgs e, RectangleF rect, string word)
    {
        e.Display.Draw2dRectangle(Rectangle.Round(rect), Color.Transparent, 0, Empty);
        e.Display.Draw2dLine(new PointF(rect.X, rect.Bottom), new PointF(rect.Right, rect.Y), Color.FromArgb(0xB4, 0xC8, 0x50, 0x50), WidgetDraw.S(2f));
        if (word.Length > 0)
            WidgetDraw.Text(e, word, rect.X + (rect.Width - WidgetDraw.MeasureText(word, LabelText)) * 0.5f, WidgetDraw.CentredTextY(rect.Y, rect.Height, LabelText), LabelText, DarkGrey);
    }

    /// <summary>The text, shortened with an ellipsis to fit the width.</summary>
    static string Fit(string text, float width)
    {
        var fitted = text;
        // Drops one more character per step and appends an ellipsis until the text fits or one
        // character is left; "Brushes" becomes "Brushe…", then "Brush…".
        for (var n = text.Length; n > 1 && WidgetDraw.MeasureText(fitted, LabelText) > width; n--)
            fitted = text.Substring(0, n - 1) + "…";
        return fitted;
    }

    // --- the mouse ---

    protected override bool IsMouseOver(MouseState m)
    {
        // A held zone keeps the mouse for the panel. Hover changes redraw the view only when the
        // state flips.
        if (_grabbed != Zone.None)
            return true;

        var over = TryCursor(m, out var cursor) && _frame.Contains(cursor);
        if (over != _hovered)
        {
            _hovered = over;
            m.View?.Redraw();
        }
        if (over)
            _tip.Update(TipAt(cursor), cursor, m.View);
        else
            _tip.Clear(m.View);
        return over;
    }

    string TipAt(PointF cursor)
    {
        // Checked in this order, so the title wins over anything beneath it and the fallback
        // covers the gaps.
        if (WidgetDock.TitleRect(_frame).Contains(cursor))
            return WidgetDock.TitleTip(_collapsed || _tooSmall, _tooSmall);
        if (PreviewRect.Contains(cursor))
            return "The alpha as the brush uses it: white paints, black holds the paint back";
        if (InvertBand.Contains(cursor))
            return "Invert: swap what the alpha lets through and what it holds back";
        if (BlurBand.Contains(cursor))
            return "Blur: soften the alpha's edges, up to 15% of its size. It is applied when you let go of the slider";
        var tile = TileAt(cursor);
        if (tile == 0)
            return "No alpha: the brush paints its plain shape";
        if (tile > 0)
            return $"{_entries[tile - 1].Name}: click to paint through this alpha";
        return ButtonAt(cursor) switch
        {
            0 => "Add an image to the alpha library and paint through it",
            1 => "Copy the alpha in hand into the library, to change the copy without changing what was painted with the original",
            2 => InLibrary(_values.File) ? "Remove the alpha in hand from the library folder" : "Only an alpha in the library can be removed",
            _ => "Drag anywhere in the gaps to move this panel",
        };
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
        // Middle and right buttons, and clicks outside the frame, are passed on untouched.
        if (m.Button is MouseButton.Middle or MouseButton.Right || !TryCursor(m, out var cursor) || !_frame.Contains(cursor))
        {
            base.OnMouseDown(m);
            return;
        }

        int tile = -1;
        // The chevron toggles collapsing only when the panel is not forced collapsed.
        if (WidgetDock.ChevronRect(_frame).Contains(cursor))
        {
            if (!_tooSmall)
            {
                _collapsed = !_collapsed;
                WidgetDock.SaveCollapsed(Title, _collapsed);
            }
        }
        else if (WidgetDock.TitleRect(_frame).Contains(cursor) || !_panel.Contains(cursor))
            Grab(cursor);
        else if ((tile = TileAt(cursor)) >= 0)
            Choose(tile == 0 ? null : _entries[tile - 1].Path);
        else if (InvertBand.Contains(cursor))
            Choose(new AlphaValues { File = _values.File, Invert = !_values.Invert, Blur = _values.Blur });
        else if (BlurBand.Contains(cursor))
        {
            // The slider jumps to the click at once; its value is only announced on release.
            _grabbed = Zone.Blur;
            _blurAtGrab = _values.Blur;
            SlideTo(cursor);
        }
        else if ((_pressed = ButtonAt(cursor)) >= 0)
        {
            // _pressed is kept even for a dormant button, but only a live one is held.
            if (ButtonLive(_pressed))
                _grabbed = Zone.Button;
        }
        else
            Grab(cursor);

        m.View?.Redraw();
        base.OnMouseDown(m);
    }

    void Grab(PointF cursor)
    {
        _grabbed = Zone.Drag;
        _grabOffset = new PointF(_frame.X - cursor.X, _frame.Y - cursor.Y);
    }

    /// <summary>Moves the blur with the slider; the mask is only announced once the slider is let go.</summary>
    void SlideTo(PointF cursor)
    {
        var track = TrackRect;
        // The fraction along the track, rounded to two places; 0.347 becomes 0.35.
        _values.Blur = Math.Round(WidgetDraw.FractionAt(track.X, track.Width, WidgetDraw.HandleSize(track.Height), cursor.X), 2);
    }

    protected override void OnMouseMove(MouseState m)
    {
        // A held button ignores movement; on release it checks whether the cursor is still on it.
        if (_grabbed is Zone.None or Zone.Button || !TryCursor(m, out var cursor))
        {
            base.OnMouseMove(m);
            return;
        }

        if (_grabbed == Zone.Blur)
            SlideTo(cursor);
        else
        {
            // The dragged frame is snapped against the other panels, then stored as view
            // fractions.
            var snapped = WidgetSnap.Apply(new RectangleF(cursor.X + _grabOffset.X, cursor.Y + _grabOffset.Y, _frame.Width, _frame.Height), WidgetSnap.Peers(this));
            _anchor = new PointF(snapped.X / _viewWidth, snapped.Y / _viewHeight);
        }
        m.View?.Redraw();
    }

    protected override void OnMouseUp(MouseState m)
    {
        var grabbed = _grabbed;
        // The hold is cleared before acting, so a dialog or menu opened below sees no held zone.
        _grabbed = Zone.None;
        // Sliding off a held button before release presses nothing; a move ends by saving the
        // anchor.
        if (grabbed == Zone.Blur && _values.Blur != _blurAtGrab)
            Announce();
        else if (grabbed == Zone.Button && TryCursor(m, out var cursor) && ButtonRect(_pressed).Contains(cursor))
            Press(_pressed);
        else if (grabbed == Zone.Drag)
            Save();
        m.View?.Redraw();
        base.OnMouseUp(m);
    }

    /// <summary>Carries out a button: Add asks for an image, Remove asks to be sure; each then picks what it leaves.</summary>
    void Press(int button)
    {
        var file = _values.File;
        if (button == 0)
        {
            var dialog = new OpenFileDialog { Title = "Add an alpha to the library", Filter = Images };
            // The new library path is chosen only if the user picks a file and the library accepts
            // it.
            if (dialog.ShowOpenDialog() && AlphaLibrary.Add(dialog.FileName) is { } added)
            {
                Refresh();
                Choose(added);
            }
        }
        else if (button == 1)
        {
            if (AlphaLibrary.Duplicate(file) is { } copy)
            {
                Refresh();
                Choose(copy);
            }
        }
        else
        {
            // Removal waits for the user to click the menu item; the path is captured now, so a
            // later change of choice does not change what is removed.
            var remove = new Eto.Forms.ButtonMenuItem { Text = $"Remove {System.IO.Path.GetFileName(file)} from the library" };
            remove.Click += (sender, args) =>
            {
                if (!AlphaLibrary.Remove(file))
                    return;
                Refresh();
                // With its alpha gone, the mask falls back to None.
                Choose(null);
            };
            var menu = new Eto.Forms.ContextMenu();
            menu.Items.Add(remove);
            menu.Show();
        }
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>The cursor in view pixels, from the middle of the mouse's frustum line.</summary>
    static bool TryCursor(MouseState m, out PointF pixel)
    {
        // The middle of the mouse's frustum line is projected back to client pixels; on failure
        // the pixel stays NaN and false is returned.
        pixel = new PointF(float.NaN, float.NaN);
        var viewport = m.View?.ActiveViewport;
        if (viewport is null || !m.FrustumLine.IsValid)
            return false;
        var client = viewport.WorldToClient(m.FrustumLine.PointAt(0.5));
        pixel = new PointF((float)client.X, (float)client.Y);
        return true;
    }
}
