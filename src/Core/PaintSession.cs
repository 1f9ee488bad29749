using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using UVPaint.Display;
using UVPaint.Input;

namespace UVPaint.Core
{
  /// <summary>
  /// One painting session: a target object, a texture being painted, a live canvas,
  /// and the mouse loop. Building of the model and the commit back into the document
  /// are handled by <see cref="PaintTarget"/>; this class owns the brush behaviour.
  /// </summary>
  public sealed class PaintSession : IDisposable
  {
    // ---- fields ---------------------------------------------------------

    readonly PaintTarget _target;
    readonly PaintCanvas _canvas;
    readonly PaintConduit _conduit;
    readonly PaintMouseHandler _mouse;
    readonly Mesh _mesh;

    UvHitTester _hitTester;
    UvTransform _mapping;
    bool _strokeActive;
    Point3d _lastPoint;
    bool _haveLast;
    DateTime _lastRedraw = DateTime.MinValue;
    static readonly TimeSpan RedrawInterval = TimeSpan.FromMilliseconds(16);
    readonly List<Guid> _hidden = new List<Guid>();

    // The UV offset from the dab being stamped to its clone source.
    double _cloneOffsetU;
    double _cloneOffsetV;
    // The last hover hit, kept so the cursor can be refreshed without a new pick.
    bool _haveCursorHit;
    double _cursorScreenX;
    double _cursorScreenY;
    UvHit _cursorHit;
    RhinoViewport _cursorViewport;
    double _cursorRadius;

    bool _standingIn;

    bool _objectHidden;
    bool _painted;
    PaintNode _node;

    // The camera the texture-space viewport held before it was given to the texture;
    // null once the view is put back.
    Rhino.DocObjects.ViewportInfo _uvViewWas;

    bool _draggingClone;
    bool _strokePressured;

    bool _windowDragging;
    PointF _windowStart;
    PointF _windowEnd;
    RhinoViewport _windowViewport;

    bool _rotating;
    PointF _rotateAnchor;
    double _rotateStart;
    double _rotateReference = double.NaN;

    bool _panning;
    PointF _panAnchor;
    double _panStartX;
    double _panStartY;

    Point3d _strokeEnd;
    bool _haveStrokeEnd;

    bool _sizing;
    float _sizeAnchorY;
    float _sizeLastY;
    double _sizeStart = 1.0;
    double _radiusStart;
    float _radiusAnchorY;
    float _radiusLastY;
    bool _radiusSizing;
    const double SizeStep = 0.05;
    // A turn is measured only once the pointer is this many screen pixels from its anchor.
    const double TurnRadius = 64.0;

    Point3d _beforeSample;
    bool _haveBefore;

    // The aligned clone's lock: the screen picks at the put-down, and the two surface
    // frames the source walk carries along the stroke.
    bool _cloneLocked;
    PointF _cloneBrushOrigin;
    PointF _cloneSourceOrigin;
    Point3d _cloneBrushAt;
    Point3d _cloneSourceAt;
    Vector3d _cloneBrushU;
    Vector3d _cloneBrushV;
    Vector3d _cloneSourceU;
    Vector3d _cloneSourceV;
    Vector3d _cloneSourceN = Vector3d.Unset;
    Vector3d _cloneBrushN = Vector3d.Unset;
    bool _cloneWalks;

    double _windowPreviewRadius;
    double _objectWorldPerUv;
    double _frameCostMs;
    long _fullFrameAsked;

    string _uvWashKey = "";
    string _cloneWashKey = "";
    readonly System.Diagnostics.Stopwatch _cloneWashClock = new System.Diagnostics.Stopwatch();
    string _dabWashKey = "";

    readonly List<Companion> _companions = new List<Companion>();

    // ---- the texture-space view ------------------------------------------

    // The viewport id of the parallel sheet, or Empty.
    private Guid _uvViewId = Guid.Empty;

    // A UV-space stroke tracks its own last stamped position on the sheet.
    double _lastUvU, _lastUvV;
    bool _haveLastUv;

    // A window drag running on the sheet, in texture UV. Empty until BeginUvWindow.
    bool _uvWindowing;
    double _uvWinU0, _uvWinV0, _uvWinU1, _uvWinV1;
    double _uvStrokeEndU, _uvStrokeEndV;
    bool _haveUvStrokeEnd;

    // The offset a UV-space clone is stamped at: the anchor's UV minus the cursor's,
    // held while the stroke moves.
    bool _uvCloneHeld;
    double _uvCloneDu, _uvCloneDv;

    /// <summary>Stamps one dab on the canvas and on every companion canvas.</summary>
    private void StampEverywhere(double u, double v, Point3d where, double worldRadius,
      Vector3d uDirection = default, Vector3d vDirection = default,
      Vector3d uStep = default, Vector3d vStep = default,
      double? cloneOffsetU = null, double? cloneOffsetV = null)
    {
      Brush.DabUStep = uStep;
      Brush.DabVStep = vStep;
      // V is negated to match the canvas, whose rows count down as V rises. A UV stamp passes zero
      // directions, which make an invalid plane, so its dab has no frame.
      var frame = new Plane(where, uDirection, -vDirection);
      Brush.DabFrame = frame.IsValid ? frame : Plane.Unset;
      Brush.DabCentre = where;
      Brush.WorldRadius = worldRadius;
      // Callers that pass no offset, such as WalkDabs, use the offset that ResolveClone has just
      // stored.
      double offsetU = cloneOffsetU ?? _cloneOffsetU;
      double offsetV = cloneOffsetV ?? _cloneOffsetV;
      // The main canvas is scalar when its channel is not colour; each companion carries its own
      // flag.
      Brush.Dab(_canvas, u, v, !Channel.IsColor, offsetU, offsetV);
      foreach (var companion in _companions)
        Brush.Dab(companion.Canvas, u, v, companion.Scalar, offsetU, offsetV);
    }

    public Guid UvViewId => _uvViewId;

    /// <summary>Whether the viewport under a mouse belongs to this session's
    /// texture-space view.</summary>
    public bool IsUvView(RhinoViewport viewport) => viewport != null && _uvViewId != Guid.Empty && viewport.Id == _uvViewId;

    /// <summary>
    /// Turns <paramref name="view"/>'s viewport into the texture's own picture:
    /// a parallel camera down the texture's Z over the unit square. Any earlier
    /// texture view is put back first, and the camera this viewport held is kept
    /// so it can be restored.
    /// </summary>
    public bool ShowUvView(RhinoView view)
    {
      if (view == null) return false;
      var viewport = view.ActiveViewport;
      if (viewport == null) return false;

      // An earlier sheet is restored first, so its saved camera is not overwritten by this one.
      HideUvView();
      try
      {
        _uvViewWas = new Rhino.DocObjects.ViewportInfo(viewport);
        // Parallel, looking down the texture's Z at the whole unit square.
        var camera = new Rhino.DocObjects.ViewportInfo(viewport);
        camera.ChangeToParallelProjection(true);
        // The camera is 100 units above the square's centre, looking down -Z with Y up, so U runs
        // right and V runs up on screen.
        camera.SetCameraLocation(new Point3d(0.5, 0.5, 100.0));
        camera.SetCameraDirection(-Vector3d.ZAxis);
        camera.SetCameraUp(Vector3d.YAxis);
        camera.TargetPoint = new Point3d(0.5, 0.5, 0.0);

        viewport.SetViewProjection(camera, true);
        // A small margin so the square is not flush against the viewport edge.
        viewport.ZoomBoundingBox(new BoundingBox(new Point3d(-0.05, -0.05, -0.1), new Point3d(1.05, 1.05, 0.1)));

        // The id is recorded only after the projection is set, so a throw above leaves no viewport
        // marked as the sheet.
        _uvViewId = viewport.Id;
        _conduit.UvViewId = _uvViewId;

        PublishUvCursor();
        RhinoApp.WriteLine($"UVPaint: '{viewport.Name}' is showing the texture. Paint in it or on the model, whichever suits.");
        view.Redraw();
        return true;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("UVPaint: could not give that viewport to the texture (" + ex.Message + ").");
        // Nothing became a UV view, so none may be left behind for input to look for.
        _uvViewId = Guid.Empty;
        _conduit.UvViewId = Guid.Empty;
        return false;
      }
    }

    /// <summary>
    /// Puts the model back into the viewport that was in texture-space, using the
    /// camera the viewport held before this class replaced it.
    /// </summary>
    public void HideUvView()
    {
      if (_uvViewId == Guid.Empty) return;
      var id = _uvViewId;
      // The id is cleared before the camera is restored, so a failure while restoring still leaves
      // no viewport marked as the sheet.
      _uvViewId = Guid.Empty;
      _conduit.UvViewId = Guid.Empty;
      UvCursor = null;

      try
      {
        foreach (RhinoView view in _target.Document.Views)
        {
          var viewport = view.ActiveViewport;
          if (viewport == null || viewport.Id != id) continue;

          // With no saved camera the viewport is only redrawn.
          if (_uvViewWas != null) viewport.SetViewProjection(_uvViewWas, true);
          view.Redraw();
          break;
        }
      }
      catch { }

      _uvViewWas = null;
    }

    /// <summary>
    /// Where the texture-space cursor is over the sheet, in canvas UV.
    /// </summary>
    public (double, double)? UvCursor { get; private set; }

    /// <summary>
    /// Feeds a position on the texture-space sheet to the cursor preview.
    /// </summary>
    internal void HoverUv(double u, double v)
    {
      UvCursor = (u, v);
      // Input moved the cursor; the next stamp starts a new stroke rather than
      // walking in from wherever the last one ended.
      _haveLastUv = false;
      PublishUvCursor();
      RedrawUvView();
    }

    /// <summary>
    /// Redraws the sheet's own view, or every view when there is no such viewport.
    /// </summary>
    private void RedrawUvView()
    {
      if (_uvViewId == Guid.Empty)
      {
        _target.Document.Views.Redraw();
        return;
      }
      // When the sheet's view is no longer among the document's views, every view is redrawn.
      foreach (RhinoView view in _target.Document.Views)
        if (view.ActiveViewport?.Id == _uvViewId) { view.Redraw(); return; }
      _target.Document.Views.Redraw();
    }

    /// <summary>
    /// Puts the current mask state and cursor on the conduit for the texture-space view.
    /// </summary>
    private void PublishUvCursor()
    {
      AimUvMask();
      _conduit.UvCursor = UvCursor;
      _conduit.UvRadiusPixels = Brush.EffectiveRadiusPixels;
      _conduit.UvCanvasWidth = _canvas.Width;
      _conduit.UvCanvasHeight = _canvas.Height;
      _conduit.UvWindow = UvWindow;
      // What the cursor draws: the mask's own angle, or the clone source's, negated.
      var masked = Brush.Mask != null || Brush.Shape == BrushShape.Square;
      _conduit.UvCursorAngle = masked
        ? -(Brush.Mode == BrushMode.Clone ? Brush.CloneCanvasAngle : Brush.MaskCanvasAngle)
        : 0.0;

      // The clone operation's offset: the source sits this far from the pointer.
      if (UvClonePreview(out var cloneDu, out var cloneDv))
      {
        _conduit.UvCloning = true;
        _conduit.UvCloneDisplacement = (cloneDu, cloneDv);
      }
      else _conduit.UvCloning = false;

      PublishUvWash();
    }

    /// <summary>The UV offset a clone on the sheet would sample from right now, for
    /// the preview: the held stroke offset, or anchor minus cursor (or minus the
    /// window's middle while a window is being dragged).</summary>
    private bool UvClonePreview(out double du, out double dv)
    {
      // The offset is chosen in this order: the window's middle while a sheet window is dragged,
      // the offset held by a running aligned stroke, and then the live cursor. For example, an
      // anchor at (0.7, 0.2) and a cursor at (0.5, 0.5) give (0.2, -0.3).
      du = dv = 0.0;
      if (Brush.Mode != BrushMode.Clone || Brush.Erasing || Brush.Blur) return false;
      if (CloneAnchorUv == null) return false;
      double u, v;
      if (_uvWindowing)
      {
        u = (_uvWinU0 + _uvWinU1) * 0.5;
        v = (_uvWinV0 + _uvWinV1) * 0.5;
      }
      else
      {
        if (UvCursor == null) return false;
        if (_uvCloneHeld)
        {
          du = _uvCloneDu;
          dv = _uvCloneDv;
          return true;
        }
        u = UvCursor.Value.Item1;
        v = UvCursor.Value.Item2;
      }
      var anchor = CloneAnchorUv.Value;
      du = anchor.u - u;
      dv = anchor.v - v;
      return true;
    }

    /// <summary>The viewport currently showing the texture, or null.</summary>
    private RhinoViewport UvViewport()
    {
      if (_uvViewId == Guid.Empty) return null;
      foreach (RhinoView view in _target.Document.Views)
        if (view.ActiveViewport != null && view.ActiveViewport.Id == _uvViewId) return view.ActiveViewport;
      return null;
    }

    /// <summary>
    /// Builds the translucent preview of the dab under the sheet's cursor: the brush
    /// colour, the pattern or the clone source, weighted by the brush's coverage.
    /// Rebuilt only when something that changes its pixels has changed.
    /// </summary>
    private void PublishUvWash()
    {
      var viewport = UvViewport();
      // The wash is removed when there is no sheet, no cursor, a window drag or a window brush.
      // The key test avoids pushing null on every hover.
      if (viewport == null || UvCursor == null || _uvWindowing || Brush.Shape == BrushShape.Window)
      {
        if (_uvWashKey.Length > 0)
        {
          _uvWashKey = "";
          _conduit.SetDabWash(null, 0, 0, 0, 0);
        }
        return;
      }

      try
      {
        AimUvMask();
        int width = _canvas.Width, height = _canvas.Height;
        double radius = Brush.EffectiveRadius;
        if (!(radius >= 0.5)) { _conduit.SetDabWash(null, 0, 0, 0, 0); return; }

        double u = UvCursor.Value.Item1, v = UvCursor.Value.Item2;

        // The sheet's screen mapping: texture (0,0), (1,0) and (0,1) on screen.
        var origin = viewport.WorldToClient(new Point3d(0.0, 0.0, 0.0));
        var alongU = viewport.WorldToClient(new Point3d(1.0, 0.0, 0.0));
        var alongV = viewport.WorldToClient(new Point3d(0.0, 1.0, 0.0));
        double ux = alongU.X - origin.X, uy = alongU.Y - origin.Y;
        double vx = alongV.X - origin.X, vy = alongV.Y - origin.Y;
        double det = ux * vy - uy * vx;
        if (Math.Abs(det) < 1e-9) { _conduit.SetDabWash(null, 0, 0, 0, 0); return; }

        var centre = viewport.WorldToClient(new Point3d(u, v, 0.0));
        // The radius in canvas pixels becomes UV by dividing by the canvas size, for example 32 /
        // 1024 = 0.03125. The larger of its screen lengths along U and along V is used.
        double screenRadius = Math.Max(
          centre.DistanceTo(viewport.WorldToClient(new Point3d(u + radius / width, v, 0.0))),
          centre.DistanceTo(viewport.WorldToClient(new Point3d(u, v + radius / height, 0.0))));
        // The wash is only built for a screen radius above 1 pixel and at most 2000 pixels; the
        // negated test also rejects NaN.
        if (!(screenRadius > 1.0) || screenRadius > 2000.0) { _conduit.SetDabWash(null, 0, 0, 0, 0); return; }

        // The box is 1.5 screen radii plus 2 pixels on each side. Boxes over 1600 pixels across
        // are dropped: a radius of 532 gives half 800 (1600 wide), while 533 gives half 802.
        int half = (int)Math.Ceiling(screenRadius * 1.5) + 2;
        if (half * 2 > 1600)
        {
          _uvWashKey = "";
          _conduit.SetDabWash(null, 0, 0, 0, 0);
          return;
        }
        var box = Rectangle.FromLTRB((int)centre.X - half, (int)centre.Y - half, (int)centre.X + half, (int)centre.Y + half);
        if (box.Width < 2 || box.Height < 2) { _conduit.SetDabWash(null, 0, 0, 0, 0); return; }

        int pixelX = Brush.UvToPixelX(u, width);
        int pixelY = Brush.UvToPixelY(v, height);
        double cloneDu = 0.0, cloneDv = 0.0;
        bool cloning = Brush.Mode == BrushMode.Clone && !Brush.Erasing && !Brush.Blur && UvClonePreview(out cloneDu, out cloneDv);
        // Clone shifts are in canvas pixels, and V is negated because rows count down. For
        // example, du = 0.25 on a 1024 canvas shifts 256 pixels right.
        int shiftX = (int)Math.Round(cloneDu * width);
        int shiftY = (int)Math.Round(-cloneDv * height);

        int maskHash = Brush.Mask == null ? 0 : Brush.Mask.GetHashCode();
        int patternHash = Brush.Pattern == null ? 0 : Brush.Pattern.GetHashCode();
        // The key holds every input that changes the wash's pixels, so an unchanged key skips the
        // rebuild. The mask and pattern enter by their hash codes.
        string key = $"{box.X},{box.Y},{box.Width}x{box.Height}|{pixelX},{pixelY}|{radius:F2}|{Brush.Hardness:F3}|{Brush.MaskCanvasAngle:F4}|{maskHash}|{patternHash}|{Brush.Mode}|{Brush.Shape}|{Brush.Color.ToArgb()}|{Brush.MaskPanX:F2},{Brush.MaskPanY:F2}|{Brush.PatternScale:F3}|{Brush.PatternAngle:F4}|{Brush.PatternPanX:F2},{Brush.PatternPanY:F2}|{shiftX},{shiftY}";
        if (_uvWashKey == key) return;

        // One sample covers a cell of at least 2 pixels, keeping about 260 samples across the box.
        // For example, an 800-pixel box uses 4-pixel cells.
        int cell = Math.Max(2, (int)Math.Ceiling(half * 2 / 260.0));
        var wash = new byte[box.Width * box.Height * 4];
        var pixels = _canvas.Pixels;
        // The canvas is locked while its pixels are read as the clone source.
        lock (_canvas.SyncRoot)
        {
          for (int row = 0; row < box.Height; row += cell)
          {
            for (int col = 0; col < box.Width; col += cell)
            {
              // Each cell's pixel centre is taken back to texture UV with the inverse of that 2x2
              // matrix (Cramer's rule).
              double dx = box.X + col + 0.5 - origin.X;
              double dy = box.Y + row + 0.5 - origin.Y;
              double texU = (dx * vy - dy * vx) / det;
              double texV = (-dx * uy + dy * ux) / det;
              double canvasX = texU * width;
              // Canvas rows count downward while V rises, so V = 1 is row 0.
              double canvasY = (1.0 - texV) * height;
              double offX = canvasX - pixelX, offY = canvasY - pixelY;
              double coverage = Brush.PreviewCoverage(offX, offY, radius, true);
              if (coverage <= 0.0) continue;

              byte blue = Brush.Color.B, green = Brush.Color.G, red = Brush.Color.R;
              if (cloning)
              {
                int sourceX = (int)Math.Round(canvasX) + shiftX;
                int sourceY = (int)Math.Round(canvasY) + shiftY;
                // A source pixel off the canvas leaves that cell transparent.
                if (sourceX < 0 || sourceX >= width || sourceY < 0 || sourceY >= height) continue;
                int source = (sourceY * width + sourceX) * 4;
                blue = pixels[source];
                green = pixels[source + 1];
                red = pixels[source + 2];
              }
              else if (Brush.Pattern != null && Brush.TryPatternInDab(offX, offY, radius, out var patternB, out var patternG, out var patternR, true, double.NaN, double.NaN))
              {
                blue = patternB;
                green = patternG;
                red = patternR;
              }
              // Full coverage gives alpha 170 of 255, so the canvas shows through the wash; the
              // +0.5 rounds.
              byte alpha = (byte)(Math.Min(1.0, coverage) * 170.0 + 0.5);
              FillWashCell(wash, box.Width, box.Height, col, row, cell, blue, green, red, alpha);
            }
          }
          SmoothWash(wash, box.Width, box.Height, cell);
        }

        _uvWashKey = key;
        _conduit.DabWashIsUv = true;
        _conduit.DabWashAt = new Point3d(u, v, 0.0);
        _conduit.DabWashAnchor = centre;
        _conduit.SetDabWash(wash, box.X, box.Y, box.Width, box.Height);
      }
      catch
      {
        _uvWashKey = "";
        _conduit.SetDabWash(null, 0, 0, 0, 0);
      }
    }

    /// <summary>Fills one sampled cell of a wash with a single colour.</summary>
    private static void FillWashCell(byte[] wash, int width, int height, int col, int row, int cell, byte blue, byte green, byte red, byte alpha)
    {
      // Cells at the right and bottom edges are clipped to the box.
      for (int y = row; y < row + cell && y < height; y++)
        for (int x = col; x < col + cell && x < width; x++)
        {
          int at = (y * width + x) * 4;
          wash[at] = blue;
          wash[at + 1] = green;
          wash[at + 2] = red;
          wash[at + 3] = alpha;
        }
    }

    /// <summary>Softens the wash's alpha between sampled cells by averaging each
    /// unsampled pixel's four neighbours.</summary>
    private static void SmoothWash(byte[] wash, int width, int height, int cell)
    {
      for (int y = 1; y < height - 1; y++)
        for (int x = 1; x < width - 1; x++)
        {
          // A cell's first pixel holds its sampled value and is kept. The others average four
          // neighbours' alpha in place, so left and upper neighbours are already smoothed. For
          // example, 170, 170, 0 and 0 give 85. The outer rows and columns are left as they are,
          // and colour is untouched.
          if (x % cell == 0 && y % cell == 0) continue;
          int at = (y * width + x) * 4;
          int left = (y * width + x - 1) * 4;
          int right = (y * width + x + 1) * 4;
          int up = ((y - 1) * width + x) * 4;
          int down = ((y + 1) * width + x) * 4;
          wash[at + 3] = (byte)((wash[left + 3] + wash[right + 3] + wash[up + 3] + wash[down + 3]) >> 2);
        }
    }

    /// <summary>The cursor has left the sheet: the preview there goes away.</summary>
    internal void LeaveUv()
    {
      if (UvCursor == null) return;
      UvCursor = null;
      _haveLastUv = false;
      PublishUvCursor();
      RedrawUvView();
    }

    /// <summary>Paints on the sheet at a texture position, spacing dabs along the
    /// path from the last stamped position by the brush's spacing.</summary>
    internal void PaintAtUv(double u, double v)
    {
      if (!_strokeActive) BeginUvStroke();
      UvCursor = (u, v);
      // While a pressure reading is awaited, the cursor still follows but nothing is stamped.
      if (!ReadPressure())
      {
        PublishUvCursor();
        RedrawUvView();
        return;
      }
      PublishUvCursor();

      // The model's occlusion has nothing to say about the sheet.
      var visible = Brush.Visible;
      Brush.Visible = null;
      bool first = !_haveLastUv;
      try
      {
        if (first) StampUv(u, v);
        else
        {
          // Spacing is in canvas pixels and at least 1. For example, radius 20 and spacing 0.25
          // give 5 pixels; a 23-pixel move stamps at 5, 10, 15 and 20, and the last 3 pixels carry
          // over to the next move.
          double spacing = Math.Max(1.0, Brush.EffectiveRadius * Brush.Spacing);
          // Distances are measured in canvas pixels rather than UV, so a non-square canvas spaces
          // dabs evenly both ways.
          double dx = (u - _lastUvU) * _canvas.Width;
          double dy = (v - _lastUvV) * _canvas.Height;
          double distance = Math.Sqrt(dx * dx + dy * dy);
          int steps = (int)Math.Floor(distance / spacing);
          for (int i = 1; i <= steps; i++)
          {
            double t = i * spacing / distance;
            StampUv(_lastUvU + (u - _lastUvU) * t, _lastUvV + (v - _lastUvV) * t);
          }
          if (steps > 0)
          {
            double t = steps * spacing / distance;
            _lastUvU += (u - _lastUvU) * t;
            _lastUvV += (v - _lastUvV) * t;
            _painted = true;
          }
          Flush(force: false);
        }
      }
      finally
      {
        Brush.Visible = visible;
      }

      // The first dab's position is recorded after Visible is restored, and only on the first
      // call.
      if (first)
      {
        _lastUvU = u;
        _lastUvV = v;
        _haveLastUv = true;
        _painted = true;
        Flush(force: false);
      }
    }

    public (double, double, double, double)? UvWindow => _uvWindowing
      ? (_uvWinU0, _uvWinV0, _uvWinU1, _uvWinV1)
      : ((double, double, double, double)?)null;

    /// <summary>Opens a window drag on the sheet, anchored where the cursor is:
    /// one corner now, the other as the cursor moves, the whole box painted when
    /// the button comes up.</summary>
    internal void BeginUvWindow(double u, double v)
    {
      _uvWindowing = true;
      _uvWinU0 = _uvWinU1 = u;
      _uvWinV0 = _uvWinV1 = v;
      PublishUvCursor();
      RedrawUvView();
    }

    internal void UvWindowTo(double u, double v)
    {
      if (!_uvWindowing) return;
      _uvWinU1 = u; _uvWinV1 = v;
      PublishUvCursor();
      RedrawUvView();
    }

    /// <summary>
    /// Paints the box the drag covered on the sheet, as one stroke: one step for undo.
    /// </summary>
    internal void EndUvWindow()
    {
      if (!_uvWindowing) return;
      _uvWindowing = false;
      // Opening a stroke makes the whole fill one undo step. The finally block closes it even on
      // the early returns below.
      if (!_strokeActive) BeginStroke();
      try
      {
        AimUvMask();
        // The coverage is in canvas pixels for the UV box; null means it was too small to cover
        // anything.
        var covered = WindowFill.BuildInUv(_uvWinU0, _uvWinV0, _uvWinU1, _uvWinV1, _canvas.Width, _canvas.Height, Brush.Hardness, Brush.Mask, Brush.MaskCanvasAngle);
        if (covered == null)
        {
          RhinoApp.WriteLine("UVPaint: that box was too small to lay anything down.");
          return;
        }

        // A clone window takes its source offset at the middle of the box.
        if (!UvCloneWindow(covered,
            (_uvWinU0 + _uvWinU1) * 0.5, (_uvWinV0 + _uvWinV1) * 0.5, out var clone)) return;

        // The pattern is placed over the coverage's own canvas bounds.
        var pattern = WindowPattern(new Rectangle(covered.X, covered.Y, covered.Width, covered.Height), covered);
        lock (_canvas.SyncRoot)
          Brush.FillCoverage(_canvas, covered.Weights, covered.X, covered.Y, covered.Width, covered.Height, !Channel.IsColor, clone, pattern);
        // Every slot the pass covers gets the same fill, each sampling its own pixels.
        foreach (var target in _companions)
          lock (target.Canvas.SyncRoot)
            Brush.FillCoverage(target.Canvas, covered.Weights, covered.X, covered.Y, covered.Width, covered.Height, target.Scalar, clone, pattern);
        _painted = true;
      }
      finally
      {
        // EndStroke runs before the forced flush, so the history step is closed before the canvas
        // is published.
        EndStroke();
        PublishUvCursor();
        Flush(force: true);
      }
    }

    /// <summary>
    /// The mask's angle as the canvas sees it: on the sheet the texture's axes are
    /// the screen's, so it is the mask's own angle.
    /// </summary>
    private void AimUvMask()
    {
      Brush.MaskCanvasAngle = Brush.MaskAngle;
    }

    private void StampUv(double u, double v)
    {
      // Stamps outside the unit square are dropped, because the canvas does not wrap (see
      // Brush.Wrap in SeedCanvas).
      if (u < 0.0 || u > 1.0 || v < 0.0 || v > 1.0) return;
      AimUvMask();
      if (!UvCloneOffset(u, v, travelling: true, out var ou, out var ov)) return;
      StampEverywhere(u, v, Point3d.Origin, worldRadius: 0.0,
        cloneOffsetU: ou, cloneOffsetV: ov);
    }

    /// <summary>
    /// The offset a dab at <paramref name="u"/>,<paramref name="v"/> clones its
    /// source from, in UV as <c>source - cursor</c>. An aligned clone that is
    /// <paramref name="travelling"/> keeps the offset of its first dab for the
    /// whole stroke. False refuses: a clone with no source set.
    /// </summary>
    private bool UvCloneOffset(double u, double v, bool travelling, out double du, out double dv)
    {
      du = dv = 0;
      // Modes that do not clone, including an erasing or blurring clone, stamp with a zero offset
      // and are never refused.
      if (Brush.Mode != BrushMode.Clone || Brush.Erasing || Brush.Blur) return true;
      if (CloneAnchorUv == null)
      {
        RhinoApp.WriteLine("UVPaint: set a clone source first (use the CloneSource option).");
        return false;
      }
      Brush.CloneCanvasAngle = Brush.CloneAngle;
      var anchor = CloneAnchorUv.Value;
      // An aligned, travelling clone fixes the offset at its first dab until the stroke ends or
      // the source moves. For example, an anchor at (0.6, 0.4) and a first dab at (0.5, 0.5) hold
      // (0.1, -0.1), so a dab at (0.55, 0.5) reads (0.65, 0.4).
      if (travelling && Brush.CloneAligned)
      {
        if (!_uvCloneHeld) { _uvCloneDu = anchor.u - u; _uvCloneDv = anchor.v - v; _uvCloneHeld = true; }
        du = _uvCloneDu; dv = _uvCloneDv;
        return true;
      }
      // Otherwise every dab reads from the anchor itself.
      du = anchor.u - u; dv = anchor.v - v;
      return true;
    }

    /// <summary>
    /// The clone half of a UV window: the source follows the box's middle as one
    /// stamp's offset. Inactive (empty) when the brush is not cloning.
    /// </summary>
    private bool UvCloneWindow(WindowFill.Coverage covered, double middleU, double middleV, out Brush.CloneWindow clone)
    {
      clone = default;
      if (Brush.Mode != BrushMode.Clone || Brush.Erasing || Brush.Blur) return true;
      if (!UvCloneOffset(middleU, middleV, travelling: false, out var du, out var dv)) return false;
      int w = _canvas.Width, h = _canvas.Height;
      clone.Active = true;
      // The clone is centred on the coverage's middle pixel. For example, du = 0.1 and dv = 0.05
      // on a 2048 canvas give Dx 205 and Dy -102.
      clone.CentreX = covered.X + covered.Width / 2;
      clone.CentreY = covered.Y + covered.Height / 2;
      clone.Dx = (int)Math.Round(du * w);
      clone.Dy = (int)Math.Round(-dv * h);
      clone.Angle = Brush.CloneCanvasAngle;
      return true;
    }

    private void BeginUvStroke()
    {
      // A straight line starts from where the last stroke ended.
      _haveLastUv = StraightLine && _haveUvStrokeEnd;
      if (_haveLastUv) { _lastUvU = _uvStrokeEndU; _lastUvV = _uvStrokeEndV; }
      if (!_strokeActive) BeginStroke();
    }

    /// <summary>Ends a UV-space stroke, remembering where it stood for a
    /// straight line.</summary>
    internal void EndUvStroke()
    {
      // The end is only kept when this stroke placed a dab.
      if (_haveLastUv) { _uvStrokeEndU = _lastUvU; _uvStrokeEndV = _lastUvV; _haveUvStrokeEnd = true; }
      _haveLastUv = false;
      EndStroke();
    }

    /// <summary>How many targets are painted with this one: each has its own canvas, its
    /// own history and its own commit, painted by the same pass.</summary>
    public int CompanionCount => _companions.Count;

    /// <summary>Fires when the pattern's layout or scale changes, so the UI
    /// corner's thumbnail can be rebuilt.</summary>
    public event System.Action PatternChanged;

    /// <summary>Sets the bitmap the brush paints with: null clears it.</summary>
    public void UsePattern(Bitmap image)
    {
      Brush.Pattern = image;
      // Clearing the pattern resets its angle; a new pattern is prepared for this canvas's size.
      if (image == null) Brush.PatternAngle = 0.0;
      else Brush.PrepareFor(_canvas.Width, _canvas.Height);
      RefreshCursor();
      PatternChanged?.Invoke();
      _target.Document.Views.Redraw();
    }

    public PaintSession(PaintTarget target, PaintNode node, int resolution) : this(target, node, resolution, null) { }

    /// <summary>Begins a session that also paints the other material slots on the picked
    /// object which read the same mapping channel: one pass, each slot on its own canvas
    /// with its own history, committed one after another.</summary>
    public PaintSession(PaintTarget target, PaintNode node, int resolution, IReadOnlyList<PaintNode> alongside)
    {
      _target = target;
      _node = node;
      Brush = new Brush();
      _mesh = target.Mesh;
      // This first tester is replaced in SeedCanvas once the mapping has been applied to the mesh.
      _hitTester = new UvHitTester(_mesh, null);
      _objectWorldPerUv = ObjectWorldPerUv(_mesh);
      var cacheName = target.CacheName;
      _canvas = new PaintCanvas(resolution, resolution, cacheName);
      // SeedCanvas must run before SeedCompanions, which reads the mapping channel it sets, and
      // before the conduit is built on the seeded canvas.
      SeedCanvas();
      SeedCompanions(alongside, resolution, cacheName);
      _conduit = new PaintConduit(_mesh, _canvas, ChannelFallbackColor(Channel), target.LiveMaterial);
      _mouse = new PaintMouseHandler(this);
    }

    /// <summary>Gives every other slot that reads the same mapping channel its own
    /// canvas, seeded from its texture. Slots on another channel, or that cannot be
    /// read, are left out.</summary>
    private void SeedCompanions(IReadOnlyList<PaintNode> alongside, int resolution, string cacheName)
    {
      if (alongside == null) return;
      // Companions must read the same mapping channel, because one pass stamps the same UV on
      // every canvas.
      int mappingChannel = _mapping.MappingChannel;
      foreach (var other in alongside)
      {
        // Null nodes, the main slot itself and empty nodes are skipped.
        if (other == null || other.DisplayPath == _node.DisplayPath || other.IsEmpty) continue;
        var mapping = _target.ReadNodeMapping(other);
        if (mapping.MappingChannel != mappingChannel)
        {
          RhinoApp.WriteLine($"UVPaint: {other.Label} reads mapping channel {mapping.MappingChannel} " +
            $"and {_node.Label} reads {mappingChannel}, so it is left out of this pass.");
          continue;
        }

        var companion = new Companion
        {
          Node = other,
          Mapping = mapping,
          Scalar = !other.Channel.IsColor,
          Canvas = new PaintCanvas(resolution, resolution, cacheName + "_" + _companions.Count)
        };
        try
        {
          using (var source = _target.ReadNodeTexture(other, resolution))
          {
            if (source == null) companion.Canvas.Seed(ChannelFallbackColor(other.Channel));
            else companion.Canvas.Seed(source, mapping);
          }
          using (var eraseBase = _target.ReadEraseBase(other))
          {
            if (eraseBase != null) companion.Canvas.SetEraseBase(eraseBase);
          }
          _companions.Add(companion);
        }
        catch (Exception ex)
        {
          // A companion that cannot be read is disposed and left out, and the pass carries on
          // without it.
          companion.Dispose();
          RhinoApp.WriteLine($"UVPaint: {other.Label} could not be read, so it is left out of this pass ({ex.Message}).");
        }
      }

      if (_companions.Count > 0)
        RhinoApp.WriteLine($"UVPaint: painting {_node.Label} and {_companions.Count} other slot(s) together; " +
          "each reads its own pixels, so a clone keeps them in step.");
    }

    /// <summary>
    /// How long a redraw must wait: on macOS, while the getter draws the cursor,
    /// at least twice the measured cost of a frame.
    /// </summary>
    private System.TimeSpan PaintRedrawInterval()
    {
      // For example, a 12 ms frame gives a 24 ms wait, while a 6 ms frame gives 12 ms, below the
      // 16 ms floor.
      if (!CursorDrawnByGetter || !MacInput.IsMac) return RedrawInterval;
      var floor = _frameCostMs * 2;
      return floor > RedrawInterval.TotalMilliseconds ? System.TimeSpan.FromMilliseconds(floor) : RedrawInterval;
    }

    // ---- properties -----------------------------------------------------

    public Brush Brush { get; }

    public PaintChannel Channel => _node.Channel;
    public string TargetPath => _node.DisplayPath;
    public string TargetName => _node.Label;
    public int Resolution => _canvas.Width;
    public bool HasPaint => _painted;
    /// <summary>Whether any slot was actually written this session.</summary>
    public bool CommittedAnything => _committedAnything;
    bool _committedAnything;

    /// <summary>
    /// The PNG a session mask came from, or null for the built-in one. Only the
    /// display reads it.
    /// </summary>
    public string MaskFile { get; set; }

    /// <summary>
    /// The mesh under the brush.
    /// </summary>
    public Mesh Mesh => _mesh;

    /// <summary>
    /// The clone source's UV, or null when none is set.
    /// </summary>
    public (double u, double v)? CloneAnchorUv { get; private set; }

    // The anchor's surface normal, which a screen-projected source pick must face,
    // and the distance below which a point counts as on the surface.
    Vector3d _cloneAnchorNormal = Vector3d.Unset;
    double _cloneEdgeTolerance = 1e-6;

    /// <summary>
    /// Whether the preview shows the painted texture over the material's own
    /// backing.
    /// </summary>
    public bool ShadeWithMaterial
    {
      get => _conduit.ShadeWithMaterial;
      set
      {
        var changed = _conduit.ShadeWithMaterial != value;
        _conduit.ShadeWithMaterial = value;
        _canvas.RawTexture = !value;
        // Turning shading on puts the material's backing under the canvas.
        if (changed && value) SeedBackdrop();
        if (changed) _canvas.MarkAllDirty();
        _canvas.Publish();
        _target.Document.Views.Redraw();
      }
    }

    /// <summary>
    /// Passed on to the conduit: set when a live GetPoint draws the cursor, so
    /// PostDrawObjects does not draw it a second time.
    /// </summary>
    public bool CursorDrawnByGetter
    {
      get => _conduit.CursorDrawnElsewhere;
      set => _conduit.CursorDrawnElsewhere = value;
    }

    /// <summary>Draws the cursor and the clone pin through a live GetPoint's own display.</summary>
    public void DrawCursor(DrawEventArgs e)
    {
      _conduit.DrawCursor(e);
      _conduit.DrawClonePin(e?.Display);
    }

    /// <summary>Detaches paint input without ending the session - for a dialog
    /// that owns the mouse until it closes.</summary>
    public void SuspendInput() => _mouse.Enabled = false;

    /// <summary>Attaches paint input again once the dialog has closed.</summary>
    public void ResumeInput() => _mouse.Enabled = true;

    // ---- seeding the canvas from the live material ----------------------

    private void SeedCanvas()
    {
      _mapping = _target.ReadNodeMapping(_node);
      _target.ApplyMappingToMesh(_mapping.MappingChannel);
      // A new mapping moves the UVs, so the pick grid is rebuilt for it.
      _hitTester = new UvHitTester(_mesh, null);
      _objectWorldPerUv = ObjectWorldPerUv(_mesh);
      ReportUvExtent();

      Brush.Wrap = false;
      Brush.Surface = UvSurface.Build(_mesh, _canvas.Width, _canvas.Height);

      using (var source = _target.ReadNodeTexture(_node, _canvas.Width))
      {
        if (source == null)
        {
          _canvas.Seed(ChannelFallbackColor(Channel));
          RhinoApp.WriteLine($"UVPaint: {_node.Label} has no texture; starting from a blank canvas.");
          return;
        }

        _canvas.Seed(source, _mapping);
        if (_mapping.IsIdentity)
          RhinoApp.WriteLine($"UVPaint: starting from a copy of {_node.Label} ({source.Width}x{source.Height}).");
        else
        {
          RhinoApp.WriteLine($"UVPaint: {_node.Label} source is {source.Width}x{source.Height} at {_mapping}.");
          RhinoApp.WriteLine($"UVPaint: its tiling is baked into a {_canvas.Width}x{_canvas.Height} canvas covering the whole UV layout, and the painted texture is committed at repeat 1x1 so strokes stay where you put them.");
          WarnIfUnderResolved(source);
        }
      }

      // Ctrl+drag erases back to what the texture looked like before painting.
      SeedEraseBase();

      // The material under the texture backs the canvas's untouched pixels.
      SeedBackdrop();
    }

    private void SeedEraseBase()
    {
      using (var eraseBase = _target.ReadEraseBase(_node))
      {
        if (eraseBase == null) return;
        _canvas.SetEraseBase(eraseBase);
        RhinoApp.WriteLine("UVPaint: Ctrl erases back to the unpainted texture, not just this session.");
      }
    }

    private void SeedBackdrop()
    {
      double amount;
      using (var backdrop = _target.CaptureBackdrop(_node, _canvas.Width, out amount))
      {
        if (backdrop == null) { _canvas.SetBackdrop(null, 1); return; }
        _canvas.SetBackdrop(backdrop, amount);
        RhinoApp.WriteLine($"UVPaint: this texture contributes {amount * 100:0}% in its slot; the preview shows it over what lies beneath.");
      }
    }

    /// <summary>Reports the mapping channel and the extent of the mesh's texture
    /// coordinates.</summary>
    private void ReportUvExtent()
    {
      var tc = _mesh.TextureCoordinates;
      if (tc.Count == 0) { RhinoApp.WriteLine("UVPaint: the mesh has no texture coordinates."); return; }

      double minU = double.MaxValue, maxU = double.MinValue;
      double minV = double.MaxValue, maxV = double.MinValue;
      for (int i = 0; i < tc.Count; i++)
      {
        var p = tc[i];
        if (p.X < minU) minU = p.X; if (p.X > maxU) maxU = p.X;
        if (p.Y < minV) minV = p.Y; if (p.Y > maxV) maxV = p.Y;
      }

      RhinoApp.WriteLine($"UVPaint: painting in mapping channel {_mapping.MappingChannel}; " +
        $"UV extent U {minU:0.###}..{maxU:0.###}  V {minV:0.###}..{maxV:0.###}.");
    }

    /// <summary>
    /// Warns when the tiled bake would soften the source: at its tiling the source
    /// carries more pixels across than the canvas holds.
    /// </summary>
    private void WarnIfUnderResolved(Bitmap source)
    {
      double acrossU = source.Width * Math.Abs(_mapping.RepeatU);
      double acrossV = source.Height * Math.Abs(_mapping.RepeatV);
      double span = Math.Max(acrossU, acrossV);

      if (span <= _canvas.Width * 1.05) return;  // about the canvas width: nothing smeared

      int needed = 1;
      while (needed < span && needed < 16384) needed *= 2;
      RhinoApp.WriteLine($"UVPaint: at this tiling the source carries about {span:0} pixels across; " +
        $"the {_canvas.Width} canvas will soften it. Re-run with Resolution={needed} to keep the detail.");
    }

    private static Color ChannelFallbackColor(PaintChannel channel) =>
      channel.IsColor ? Color.White : Color.Black;

    // ---- starting and running -------------------------------------------

    /// <summary>Puts the textured backdrop into the viewport and enables paint input.</summary>
    public void Start()
    {
      _canvas.Publish();
      _conduit.Enabled = true;

      // Drop any existing pick: a selected object is drawn with the selection material.
      try { _target.Document.Objects.UnselectAll(); } catch { }

      // On macOS the conduit stands in for the objects; elsewhere they are hidden.
      foreach (var ro in _target.Objects)
        if (MacInput.IsMac)
        {
          _conduit.StandIn(ro.Id);
          _standingIn = true;
        }
        else if (_target.Document.Objects.Hide(ro.Id, true)) { _hidden.Add(ro.Id); _objectHidden = true; }

      _mouse.Enabled = true;
      _target.Document.Views.Redraw();
    }

    /// <summary>
    /// Sets the clone source at a point on the model. A point the tester cannot
    /// resolve is refused.
    /// </summary>
    public bool SetCloneAnchor(Point3d point)
    {
      // A point the tester cannot resolve leaves the old anchor in place.
      if (!_hitTester.TryHitAtPoint(point, out var anchor)) return false;
      CloneAnchorUv = (anchor.U, anchor.V);
      _cloneAnchorNormal = anchor.Normal;
      _conduit.CloneAnchor = anchor.Point;
      _conduit.CloneAnchorU = anchor.U;
      _conduit.CloneAnchorV = anchor.V;
      _conduit.CloneAnchorFrame = anchor.UDirection.IsValid && !anchor.UDirection.IsZero &&
        anchor.VDirection.IsValid && !anchor.VDirection.IsZero
        ? new Plane(anchor.Point, anchor.UDirection, -anchor.VDirection) : Plane.Unset;
      // The three flags are cleared so the next stroke locks, holds and walks against the new
      // source.
      _cloneLocked = false;  // the next put-down locks against THIS source
      _uvCloneHeld = false;   // and the next UV stroke holds against it too
      _cloneWalks = false;
      _target.Document.Views.Redraw();
      return true;
    }

    /// <summary>
    /// Forgets the clone source.
    /// </summary>
    public void ClearCloneAnchor()
    {
      CloneAnchorUv = null;
      _conduit.CloneAnchor = null;
      _target.Document.Views.Redraw();
    }

    /// <summary>
    /// Places a clone source when none is set: the mesh point nearest the
    /// bounding-box centre.
    /// </summary>
    public void EnsureCloneAnchor()
    {
      if (CloneAnchorUv != null || _mesh == null) return;
      try
      {
        var centre = _mesh.GetBoundingBox(true).Center;
        var closest = _mesh.ClosestMeshPoint(centre, 0);
        if (closest != null) SetCloneAnchor(closest.Point);
      }
      catch (Exception ex) { RhinoApp.WriteLine("UVPaint: could not place a clone source (" + ex.Message + ")."); }
    }

    /// <summary>Whether a screen point is within 26 pixels of the source marker.</summary>
    internal bool OverCloneAnchor(RhinoViewport viewport, double screenX, double screenY)
    {
      if (viewport == null || Brush.Mode != BrushMode.Clone) return false;
      var anchor = _conduit.CloneAnchor;
      if (anchor == null) return false;
      try
      {
        var screen = viewport.WorldToClient(anchor.Value);
        double dx = screen.X - screenX, dy = screen.Y - screenY;
        // Squared distances are compared, so no square root is taken.
        return dx * dx + dy * dy <= 26.0 * 26.0;
      }
      catch { return false; }
    }

    /// <summary>Whether a position in the texture-space view is on the source marker.</summary>
    internal bool OverCloneAnchorUv(RhinoViewport viewport, double screenX, double screenY)
    {
      if (viewport == null || Brush.Mode != BrushMode.Clone || CloneAnchorUv == null) return false;
      try
      {
        var anchor = CloneAnchorUv.Value;
        var screen = viewport.WorldToClient(new Point3d(anchor.u, anchor.v, 0.0));
        double dx = screen.X - screenX, dy = screen.Y - screenY;
        double grip = UvGrabRadius(viewport, anchor);
        return dx * dx + dy * dy <= grip * grip;
      }
      catch { return false; }
    }

    /// <summary>
    /// The grip's reach on the sheet: the brush radius on screen, never less than
    /// 26 pixels.
    /// </summary>
    private double UvGrabRadius(RhinoViewport viewport, (double u, double v) at)
    {
      if (_canvas == null || _canvas.Width <= 0) return 26.0;
      // For example, a 20-pixel brush on a 1024 canvas with the sheet 800 pixels wide on screen
      // reaches about 15.6 pixels, so the grip stays at 26.
      double uvRadius = (double)Brush.RadiusPixels / _canvas.Width;
      if (!(uvRadius > 0.0)) return 26.0;
      var centre = viewport.WorldToClient(new Point3d(at.u, at.v, 0));
      var stepped = viewport.WorldToClient(new Point3d(at.u + uvRadius, at.v, 0));
      double dx = stepped.X - centre.X, dy = stepped.Y - centre.Y;
      double screenRadius = Math.Sqrt(dx * dx + dy * dy);
      return screenRadius > 26.0 ? screenRadius : 26.0;
    }

    /// <summary>
    /// Carries the anchor to the model point under a texture position on the sheet.
    /// </summary>
    internal void CloneDragToUv(double u, double v)
    {
      if (!_draggingClone) return;
      if (!PointOnModelAt(u, v, out var point)) return;
      if (!SetCloneAnchor(point)) return;

      PublishUvCursor();
      RedrawUvView();
    }

    /// <summary>The model point that the canvas texel at <paramref name="u"/>,
    /// <paramref name="v"/> paints over, if the texel is on a face.</summary>
    private bool PointOnModelAt(double u, double v, out Point3d point)
    {
      point = Point3d.Origin;
      var surface = Brush.Surface;
      if (surface == null) return false;
      int pixelX = Brush.UvToPixelX(u, _canvas.Width);
      int pixelY = Brush.UvToPixelY(v, _canvas.Height);
      // A texel in a gap between UV islands has no model point and is refused.
      if (pixelX < 0 || pixelY < 0 || pixelX >= _canvas.Width || pixelY >= _canvas.Height) return false;
      if (!surface.OnFace(pixelX, pixelY)) return false;
      point = surface.At(pixelX, pixelY);
      return true;
    }

    /// <summary>Starts carrying the clone anchor.</summary>
    internal void BeginCloneDrag() { _draggingClone = true; }

    /// <summary>Whether a drag is carrying the anchor, in either view.</summary>
    internal bool DraggingClone => _draggingClone;

    /// <summary>Carries the anchor to the model point under the screen position.</summary>
    internal void CloneDragTo(RhinoViewport viewport, double screenX, double screenY)
    {
      if (!_draggingClone) return;
      if (!_hitTester.TryHit(viewport, screenX, screenY, out var hit)) return;
      SetCloneAnchor(hit.Point);
    }

    /// <summary>Lets go of the anchor, which stays where it was put down.</summary>
    internal void EndCloneDrag() { _draggingClone = false; }

    /// <summary>Walks the stroke back one step. Every slot of the pass is stepped together.</summary>
    public bool UndoStroke()
    {
      if (!_canvas.UndoStroke()) return false;
      foreach (var target in _companions) target.Canvas.UndoStroke();
      // The main canvas decides whether the step happened and companions follow it. HasPaint
      // follows the undo depth, so undoing every stroke leaves nothing to commit.
      _painted = _canvas.UndoDepth > 0;
      _canvas.Publish();
      _target.Document.Views.Redraw();
      return true;
    }

    /// <summary>Walks the stroke forward one step, every slot of the pass together.</summary>
    public bool RedoStroke()
    {
      if (!_canvas.RedoStroke()) return false;
      foreach (var target in _companions) target.Canvas.RedoStroke();
      _painted = _canvas.UndoDepth > 0;
      _canvas.Publish();
      _target.Document.Views.Redraw();
      return true;
    }

    /// <summary>Stroke steps available, for the viewport button's enabled state.</summary>
    public int UndoDepth => _canvas.UndoDepth;
    public int RedoDepth => _canvas.RedoDepth;

    internal void BeginStroke()
    {
      if (_strokeActive) return;
      _strokeActive = true;
      // Each stroke must take its own first pressure reading (see ReadPressure).
      _strokePressured = false;
      // A straight line starts from where the last stroke ended.
      _haveLast = StraightLine && _haveStrokeEnd;
      if (_haveLast)
      {
        _lastPoint = _strokeEnd;
      }
      _windowDragging = false;
      // A brush window takes its shape from the screen rectangle, not from occlusion.
      Brush.Visible = Brush.Shape == BrushShape.Window ? null : Occlusion.Build(_mesh, _cursorViewport);
      Brush.PatternFit = RectangleF.Empty;
      _conduit.Painting = true;
      _canvas.BeginStrokeHistory();
      _canvas.BeginStrokePaint();
      Brush.ForgetCloneGather();
      foreach (var target in _companions)
      {
        target.Canvas.BeginStrokeHistory();
        target.Canvas.BeginStrokePaint();
      }
    }

    internal void EndStroke()
    {
      if (!_strokeActive) return;
      _strokeActive = false;
      // Where the stroke ended, for a straight line (see StraightLine).
      if (_haveLast) { _strokeEnd = _lastPoint; _haveStrokeEnd = true; }
      _haveLast = false;
      _haveBefore = false;
      _conduit.Painting = false;
      Brush.Visible = null;
      // The window is filled inside the stroke, before EndStrokeHistory, so the fill lands in this
      // stroke's undo step.
      if (Brush.Shape == BrushShape.Window)
      {
        FillWindow();
        _windowDragging = false;
        Brush.PatternFit = RectangleF.Empty;
        _conduit.WindowScreen = Rectangle.Empty;
      }
      Flush(force: true);
      _canvas.EndStrokeHistory();
      foreach (var target in _companions) target.Canvas.EndStrokeHistory();
      // The clone lock lasts one stroke; the next put-down locks again.
      _cloneLocked = false;
      _uvCloneHeld = false;
      _cloneWalks = false;

      RefreshCursor();
    }

    /// <summary>A window has no dabs: the drag grows the rectangle, which is filled once
    /// when the button comes up.</summary>
    private void TrackWindow(RhinoViewport viewport, double screenX, double screenY)
    {
      var point = new PointF((float)screenX, (float)screenY);
      // The first move of a drag fixes the start corner.
      if (!_windowDragging)
      {
        _windowStart = point;
        _windowDragging = true;
      }
      _windowEnd = point;
      _windowViewport = viewport;
      var preview = WindowRect();
      // The pattern is fitted to the rectangle only once it is more than 1 pixel each way.
      Brush.PatternFit = Brush.Pattern != null && preview.Width > 1 && preview.Height > 1
        ? new RectangleF(preview.X, preview.Y, preview.Width, preview.Height)
        : RectangleF.Empty;
      _conduit.WindowScreen = preview;
      _conduit.WindowErasing = Brush.Erasing;
      // The clone wash rides the dragging rectangle too (throttled, see PublishCloneWash).
      PublishCloneWash(preview, viewport);
      UpdateCursor(null, default, 0.0);
      Redraw(viewport?.ParentView, false);
    }

    /// <summary>
    /// Previews what a clone window would lay down: the source pixels over the
    /// window's covered texels, at most every 120 ms.
    /// </summary>
    private void PublishCloneWash(Rectangle box, RhinoViewport viewport)
    {
      // The wash is skipped when not cloning, for a degenerate box, or above 4,000,000 pixels (for
      // example, 2000 by 2000).
      if (Brush.Mode != BrushMode.Clone || Brush.Erasing || Brush.Blur || viewport == null
          || box.Width < 2 || box.Height < 2 || (long)box.Width * box.Height > 4000000L)
      {
        if (_cloneWashKey.Length > 0)
        {
          _cloneWashKey = "";
          _conduit.SetCloneWash(null, 0, 0);
        }
        return;
      }

      int maskHash = Brush.Mask == null ? 0 : Brush.Mask.GetHashCode();
      string key = $"{box.X},{box.Y},{box.Width}x{box.Height}|{_cloneOffsetU:F5},{_cloneOffsetV:F5}|{Brush.CloneCanvasAngle:F4}|{Brush.Hardness:F3}|{maskHash}|{Brush.MaskAngle:F4}";
      // A changed key that arrives within 120 ms of the last build is dropped, not queued. The
      // wash catches up on a later move.
      if (_cloneWashKey == key) return;
      if (_cloneWashClock.IsRunning && _cloneWashClock.ElapsedMilliseconds < 120L) return;
      _cloneWashClock.Restart();

      try
      {
        var map = WindowFill.BuildScreen(_mesh, viewport, box, _canvas.Width, _canvas.Height, Brush.Hardness, Brush.Mask, Brush.MaskAngle, 1);
        if (map == null || !WindowCloneSource(box, out var clone, true) || !clone.Active)
        {
          // A failure records the key, so the same box is not tried again on every move.
          _cloneWashKey = key;
          _conduit.SetCloneWash(null, 0, 0);
          return;
        }

        int width = _canvas.Width, height = _canvas.Height;
        var wash = new byte[box.Width * box.Height * 4];
        var pixels = _canvas.Pixels;
        double cos = Math.Cos(-clone.Angle), sin = Math.Sin(-clone.Angle);
        bool turned = clone.Angle != 0.0;
        lock (_canvas.SyncRoot)
        {
          bool gathered = Brush.BeginWindowClone(pixels, width, height, clone, map.Texel);
          for (int i = 0; i < map.Texel.Length; i++)
          {
            int texel = map.Texel[i];
            if (texel < 0) continue;
            byte weight = map.Weight[i];
            if (weight == 0) continue;
            int at = i * 4;
            if (gathered)
            {
              if (Brush.WindowCloneTexel(texel % width, texel / width, clone, out var blue, out var green, out var red))
              {
                wash[at] = blue;
                wash[at + 1] = green;
                wash[at + 2] = red;
                // Alpha peaks at 120 and scales with weight: 255 gives 120 and 128 gives 60.
                wash[at + 3] = (byte)(120 * weight / 255);
              }
            }
            else
            {
              // Without a gathered source, each texel's offset from the centre is turned by the
              // clone angle and then shifted. For example, with no turn, centre (500,500) and Dx
              // 100, texel (510,495) reads (610,495).
              double x = texel % width - clone.CentreX;
              double y = texel / width - clone.CentreY;
              if (turned)
              {
                double rx = x * cos - y * sin;
                y = x * sin + y * cos;
                x = rx;
              }
              int sourceX = clone.CentreX + clone.Dx + (int)Math.Round(x);
              int sourceY = clone.CentreY + clone.Dy + (int)Math.Round(y);
              if (sourceX >= 0 && sourceX < width && sourceY >= 0 && sourceY < height)
              {
                int source = (sourceY * width + sourceX) * 4;
                wash[at] = pixels[source];
                wash[at + 1] = pixels[source + 1];
                wash[at + 2] = pixels[source + 2];
                wash[at + 3] = (byte)(120 * weight / 255);
              }
            }
          }
        }
        Brush.EndWindowClone();
        _cloneWashKey = key;
        _conduit.SetCloneWash(wash, box.Width, box.Height);
      }
      catch
      {
        _cloneWashKey = "";
        _conduit.SetCloneWash(null, 0, 0);
      }
    }

    /// <summary>The clone half of a window, read at the surface point nearest the middle
    /// of the rectangle. Refuses a window with nothing of the model in it, or whose
    /// source is off the model.</summary>
    private bool WindowCloneSource(Rectangle box, out Brush.CloneWindow clone, bool quiet = false)
    {
      clone = default;
      if (Brush.Mode != BrushMode.Clone || Brush.Erasing) return true;
      if (_windowViewport == null || !TryHitNearMiddle(box, out var middle))
      {
        if (!quiet) RhinoApp.WriteLine("UVPaint: none of that window is on the model, so there is nothing to clone from.");
        return false;
      }
      // ResolveClone stores the offset that the lines below turn into pixels.
      if (!ResolveClone(_windowViewport, middle))
      {
        if (!quiet) RhinoApp.WriteLine("UVPaint: the clone source for that window is off the model.");
        return false;
      }
      int w = _canvas.Width, h = _canvas.Height;
      clone.Active = true;
      clone.CentreX = Brush.UvToPixelX(middle.U, w);
      clone.CentreY = Brush.UvToPixelY(middle.V, h);
      clone.Dx = (int)Math.Round(_cloneOffsetU * w);
      clone.Dy = (int)Math.Round(-_cloneOffsetV * h);
      clone.Angle = Brush.CloneCanvasAngle;
      if (middle.UDirection.IsValid && !middle.UDirection.IsZero && middle.VDirection.IsValid && !middle.VDirection.IsZero)
      {
        clone.MiddleFrame = new Plane(middle.Point, middle.UDirection, -middle.VDirection);
        clone.SourceFrame = Brush.CloneSourceFrame;
        // The world size of one canvas pixel is the world per UV unit over the canvas width.
        clone.WorldPerPixel = BrushWorldPerUv(middle.WorldPerUv) / w;
      }
      return true;
    }

    /// <summary>Picks the middle of the window's screen rectangle, walking outward in rings
    /// if that point misses the surface. False only when nothing of the rectangle is on
    /// the model at all.</summary>
    private bool TryHitNearMiddle(Rectangle box, out UvHit hit)
    {
      double centreX = box.Left + box.Width * 0.5, centreY = box.Top + box.Height * 0.5;
      if (_hitTester.TryHit(_windowViewport, centreX, centreY, out hit)) return true;

      // The search uses 24 rings out to half the larger side, with 32 points each, and skips
      // points outside the box. That is up to 768 extra picks.
      double reach = Math.Max(box.Width, box.Height) * 0.5;
      for (int ring = 1; ring <= 24; ring++)
      {
        double r = reach * ring / 24.0;
        for (int i = 0; i < 32; i++)
        {
          double angle = 2 * Math.PI * i / 32.0;
          double x = centreX + r * Math.Cos(angle), y = centreY + r * Math.Sin(angle);
          if (x < box.Left || x > box.Right || y < box.Top || y > box.Bottom) continue;
          if (_hitTester.TryHit(_windowViewport, x, y, out hit)) return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Whether the next fill is locked to the pattern's or the mask's width over height.
    /// </summary>
    internal AspectLock LockAspect { get; set; }

    private bool TryLockAspect(out double aspect)
    {
      aspect = 0.0;
      // Colour locks to the pattern's width over height and Alpha to the mask's. Any other
      // setting, or a missing bitmap, gives no lock.
      if (LockAspect == AspectLock.Colour && Brush.Pattern != null && Brush.Pattern.Width > 0 && Brush.Pattern.Height > 0)
        aspect = (double)Brush.Pattern.Width / Brush.Pattern.Height;
      else if (LockAspect == AspectLock.Alpha && Brush.Mask != null && Brush.Mask.Width > 0 && Brush.Mask.Height > 0)
        aspect = (double)Brush.Mask.Width / Brush.Mask.Height;
      return aspect > 0.0;
    }

    private Rectangle WindowRect()
    {
      if (!_windowDragging) return Rectangle.Empty;
      var end = _windowEnd;
      if (TryLockAspect(out var aspect))
      {
        // The larger of the two drags decides, the smaller follows, and each keeps
        // the side its own drag came from.
        double dx = _windowEnd.X - _windowStart.X, dy = _windowEnd.Y - _windowStart.Y;
        // For example, aspect 2 with dx = 50 and dy = -40 gives w = max(50, 80) = 80 and h = 40,
        // so the end is 80 right and 40 up.
        double w = Math.Max(Math.Abs(dx), Math.Abs(dy) * aspect), h = w / aspect;
        end = new PointF((float)(_windowStart.X + (dx < 0 ? -w : w)), (float)(_windowStart.Y + (dy < 0 ? -h : h)));
      }
      int left = (int)Math.Round(Math.Min(_windowStart.X, end.X));
      int top = (int)Math.Round(Math.Min(_windowStart.Y, end.Y));
      int right = (int)Math.Round(Math.Max(_windowStart.X, end.X));
      int bottom = (int)Math.Round(Math.Max(_windowStart.Y, end.Y));
      return Rectangle.FromLTRB(left, top, right, bottom);
    }

    private void FillWindow()
    {
      if (!_windowDragging) return;
      var box = WindowRect();
      // A box under 2 pixels either way fills nothing.
      if (box.Width < 2 || box.Height < 2) return;

      var covered = WindowFill.Build(_mesh, _windowViewport, box, _canvas.Width, _canvas.Height, Brush.Hardness, Brush.Mask, Brush.MaskAngle);
      if (covered == null) { RhinoApp.WriteLine("UVPaint: nothing of the texture showed through that window."); return; }

      if (!WindowCloneSource(box, out var clone, false)) return;

      var pattern = WindowPattern(box, covered);

      lock (_canvas.SyncRoot)
        Brush.FillCoverage(_canvas, covered.Weights, covered.X, covered.Y, covered.Width, covered.Height, !Channel.IsColor, clone, pattern);
      foreach (var target in _companions)
        lock (target.Canvas.SyncRoot)
          Brush.FillCoverage(target.Canvas, covered.Weights, covered.X, covered.Y, covered.Width, covered.Height, target.Scalar, clone, pattern);
      _painted = true;
    }

    /// <summary>
    /// The whole window's pattern placement: the fill's screen positions and the
    /// box's corner. Inactive when there is no pattern.
    /// </summary>
    private Brush.PatternWindow WindowPattern(Rectangle box, WindowFill.Coverage covered)
    {
      if (Brush.Pattern == null || covered.ScreenX == null) return default;
      return new Brush.PatternWindow { Active = true, ScreenX = covered.ScreenX, ScreenY = covered.ScreenY,
        BoxX = box.Left, BoxY = box.Top };
    }

    /// <summary>Applies one paint sample to the canvas at the given screen point.</summary>
    internal void PaintAt(RhinoViewport viewport, double screenX, double screenY)
    {
      NoteFrameCost();
      // A brush window never stamps: the fill happens when the button comes up.
      if (Brush.Shape == BrushShape.Window) { TrackWindow(viewport, screenX, screenY); return; }

      if (!_hitTester.TryHit(viewport, screenX, screenY, out var hit))
      {
        // A miss breaks the walk, so the next hit starts fresh instead of stamping across the gap.
        _haveLast = false;
        _haveBefore = false;
        UpdateCursor(null, default, 0.0);
        return;
      }

      bool clone = Brush.Mode == BrushMode.Clone;
      if (clone && !CloneAnchorUv.HasValue)
      {
        RhinoApp.WriteLine("UVPaint: set a clone source first (use the CloneSource option).");
        EndStroke();
        return;
      }

      if (!ReadPressure()) { UpdateCursor(hit.Point, hit.Normal, WorldBrushRadius(hit.WorldPerUv), hit.UDirection, hit.VDirection); return; }

      double world = WorldBrushRadius(hit.WorldPerUv);
      lock (_canvas.SyncRoot)
      {
        if (!_haveLast)
        {
          AimMask(viewport, hit);

          // The lock is taken before ResolveClone, which reads it.
          if (clone) LockCloneOffset(viewport, hit);
          if (ResolveClone(viewport, hit)) { StampEverywhere(hit.U, hit.V, hit.Point, world, hit.UDirection, hit.VDirection, hit.UStep, hit.VStep, cloneOffsetU: _cloneOffsetU, cloneOffsetV: _cloneOffsetV); _painted = true; }

          _lastPoint = hit.Point;
          _haveLast = true;
        }
        else if (WalkDabs(viewport, hit.Point, world)) _painted = true;
      }

      RememberCursorHit(viewport, hit, world);
      UpdateCursor(hit.Point, hit.Normal, world, hit.UDirection, hit.VDirection);
      Flush(force: false);
    }

    private bool RotatingClone => Brush.Mode == BrushMode.Clone;
    /// <summary>A turn begun with ctrl, which turns the alpha whatever else the brush
    /// would turn.</summary>
    internal bool TurningAlpha { get; set; }
    private bool RotatingPattern => !RotatingClone && !TurningAlpha && Brush.Pattern != null
      && Brush.Shape != BrushShape.Window;
    // Turns the clone source, the pattern image or the mask, anchored at where the drag began.
    internal void BeginTurn(double screenX, double screenY)
    {
      _rotating = true;
      PatternSettling?.Invoke(true);
      _conduit.Turning = true;
      _rotateAnchor = new PointF((float)screenX, (float)screenY);
      // The reference is cleared, so the first sample beyond TurnRadius only sets the bearing.
      _rotateStart = CurrentTurn;
      _rotateReference = double.NaN;
    }

    /// <summary>Whether a drag on the canvas pans what the brush shows: the pattern image,
    /// else the mask. A brush window has nothing to pan.</summary>
    internal bool Panning => Brush.Shape != BrushShape.Window && (Brush.Pattern != null || Brush.Mask != null);

    /// <summary>Whether a canvas drag paints a straight line from where the last stroke ended.</summary>
    internal bool StraightLine { get; set; }

    /// <summary>Arms a pan: the anchor and the starting offset are read now.</summary>
    internal void BeginPan(double screenX, double screenY)
    {
      _panning = true;
      PatternSettling?.Invoke(true);
      _conduit.Turning = true;
      _panAnchor = new PointF((float)screenX, (float)screenY);
      _panStartX = Brush.Pattern != null ? Brush.PatternPanX : Brush.MaskPanX;
      _panStartY = Brush.Pattern != null ? Brush.PatternPanY : Brush.MaskPanY;
    }

    /// <summary>Whether the alt drag sets the pattern's scale.</summary>
    internal bool SizingPattern => Brush.Shape != BrushShape.Window && Brush.Pattern != null;

    /// <summary>Whether the alt drag sets the brush's radius.</summary>
    internal bool SizingBrush => Brush.Shape != BrushShape.Window && Brush.Pattern == null;

    /// <summary>Fires when a sizing drag changes the brush radius.</summary>
    internal event System.Action RadiusChanged;

    /// <summary>Whether a move is a jump back onto the anchor rather than real motion:
    /// within two pixels of the anchor while the last move was more than twenty away.</summary>
    private static bool Teleported(double screenY, float anchorY, float lastY) =>
      Math.Abs(screenY - anchorY) <= 2.0 && Math.Abs(lastY - anchorY) > 20.0;

    /// <summary>Begins an alt drag that sets the brush's radius.</summary>
    internal void BeginBrushSize(double screenY)
    {
      if (_radiusSizing) return;
      _radiusSizing = true;
      PatternSettling?.Invoke(true);
      _radiusAnchorY = (float)screenY;
      _radiusLastY = (float)screenY;
      _radiusStart = Math.Max(1, Brush.RadiusPixels);
    }

    /// <summary>Sets the radius from the drag: exponential in the vertical travel,
    /// rounded to about a fiftieth of its size.</summary>
    internal void BrushSizeTo(double screenY)
    {
      if (!_radiusSizing) return;
      if (Teleported(screenY, _radiusAnchorY, _radiusLastY)) return;
      _radiusLastY = (float)screenY;
      // Each 220 pixels of upward travel multiplies the radius by e; downward travel divides it.
      // The result is clamped to 1 to 2048. For example, starting at 40 and dragging up 110 pixels
      // gives about 65.9, then 65.
      double wanted = Clamp(_radiusStart * Math.Exp((_radiusAnchorY - screenY) / 220.0), 1, 2048);
      double step = Math.Max(1.0, wanted / 50.0);
      int rounded = (int)(Math.Round(wanted / step) * step);
      if (rounded < 1) rounded = 1;
      // An unchanged radius fires no event and causes no redraw.
      if (rounded == Brush.RadiusPixels) return;
      Brush.RadiusPixels = rounded;
      _conduit.TurnLabel = $"Radius {rounded} px";
      RadiusChanged?.Invoke();
      RefreshCursor();
      _target.Document.Views.Redraw();
    }

    /// <summary>Ends a sizing drag, keeping the radius that was reached.</summary>
    internal void EndBrushSize()
    {
      if (!_radiusSizing) return;
      _radiusSizing = false;
      PatternSettling?.Invoke(false);
      _conduit.TurnLabel = null;
      _conduit.ReleasePatch();
      RefreshCursor();
      _target.Document.Views.Redraw();
    }

    /// <summary>Fires when a turning, panning or sizing drag begins (true) and when it
    /// ends (false).</summary>
    internal event System.Action<bool> PatternSettling;

    /// <summary>Begins an alt drag on the pattern's scale.</summary>
    internal void BeginPatternScale(double screenY)
    {
      if (_sizing) return;
      _sizing = true;
      PatternSettling?.Invoke(true);
      _sizeAnchorY = (float)screenY;
      _sizeLastY = (float)screenY;
      _sizeStart = Brush.PatternScale > 0.0 ? Brush.PatternScale : 1.0;
    }

    /// <summary>Sets the pattern's scale from the drag: exponential in the vertical
    /// travel, in steps of <see cref="SizeStep"/> up to 20.</summary>
    internal void PatternScaleTo(double screenY)
    {
      if (!_sizing) return;
      if (Teleported(screenY, _sizeAnchorY, _sizeLastY)) return;
      _sizeLastY = (float)screenY;
      double wanted = _sizeStart * Math.Exp((_sizeAnchorY - screenY) / 220.0);
      // For example, starting at 1.0 and dragging up 100 pixels gives 1.575, which is 31.5 steps,
      // rounded to 32 steps: 1.60. The range is 0.05 to 20.
      double rounded = Math.Round(Clamp(wanted, SizeStep, 20.0) / SizeStep) * SizeStep;
      if (rounded < SizeStep) rounded = SizeStep;
      // Changes under half a step are ignored, so the label and thumbnail change once per step.
      if (Math.Abs(rounded - Brush.PatternScale) < 0.025) return;
      Brush.PatternScale = rounded;
      _conduit.TurnLabel = $"Image {Brush.PatternScale * 100.0:0}%";
      PatternChanged?.Invoke();   // the thumbnail corner zooms with this layout
      RefreshCursor();
      _target.Document.Views.Redraw();
    }

    /// <summary>Ends a scaling drag, keeping the reached scale.</summary>
    internal void EndPatternScale()
    {
      if (!_sizing) return;
      _sizing = false;
      PatternSettling?.Invoke(false);
      _conduit.TurnLabel = null;
      _conduit.ReleasePatch();
      RefreshCursor();
      _target.Document.Views.Redraw();
    }

    /// <summary>Pans the pattern image (turned back by its angle and divided by its
    /// size) or, with no pattern, the mask within one radius.</summary>
    internal void PanTo(double screenX, double screenY)
    {
      if (!_panning) return;
      double canvasPerScreen = CanvasPerScreenPixel();
      double dx = (screenX - _panAnchor.X) * canvasPerScreen;
      double dy = (screenY - _panAnchor.Y) * canvasPerScreen;
      if (Brush.Pattern != null)
      {
        // Pattern pan is in pattern units: the travel is turned back by the mask and pattern
        // angles together and divided by scale times radius. For example, 100 canvas pixels right
        // at scale 1, radius 50 and no turn pans +2.
        double size = Brush.PatternScale > 0.0 ? Brush.PatternScale : 1.0;
        size *= Math.Max(1, Brush.EffectiveRadiusPixels);
        double turn = Brush.MaskAngle + Brush.PatternAngle;
        double cos = Math.Cos(-turn), sin = Math.Sin(-turn);
        double vx = dx * cos - dy * sin;
        double vy = dx * sin + dy * cos;
        Brush.PatternPanX = _panStartX + vx / size;
        Brush.PatternPanY = _panStartY + vy / size;
        _conduit.TurnLabel = $"Image {Brush.PatternPanX:0}, {Brush.PatternPanY:0} px";
        PatternChanged?.Invoke();   // the thumbnail corner follows the panned layout
      }
      else if (Brush.Mask != null)
      {
        // Mask pan stays within one radius of centre.
        double half = Math.Max(1, Brush.EffectiveRadiusPixels);
        Brush.MaskPanX = Clamp(_panStartX + dx, -half, half);
        Brush.MaskPanY = Clamp(_panStartY + dy, -half, half);
        _conduit.TurnLabel = $"Alpha {Brush.MaskPanX:0}, {Brush.MaskPanY:0} px";
      }
      RefreshCursor();
      _target.Document.Views.Redraw();
    }

    /// <summary>Ends a pan, keeping the reached offset.</summary>
    internal void EndPan()
    {
      if (!_panning) return;
      _panning = false;
      PatternSettling?.Invoke(false);
      _conduit.Turning = false;
      _conduit.TurnLabel = null;
      _conduit.ReleasePatch();
      RefreshCursor();
      _target.Document.Views.Redraw();
    }

    private static double Clamp(double v, double low, double high) =>
      v < low ? low : (v > high ? high : v);

    /// <summary>How many canvas pixels one screen pixel is at the last cursor hit;
    /// 1 when that cannot be measured.</summary>
    private double CanvasPerScreenPixel()
    {
      if (!_haveCursorHit) return 1.0;
      if (BrushWorldPerUv(_cursorHit.WorldPerUv) <= 0.0 || _cursorViewport == null) return 1.0;
      if (!_cursorViewport.GetWorldToScreenScale(_cursorHit.Point, out double pixelsPerWorld) || !(pixelsPerWorld > 0.0)) return 1.0;
      // For example, 10 world units per UV on a 1000 canvas is 0.01 world per canvas pixel. At 200
      // pixels per world unit that is 2 screen pixels per canvas pixel, so 0.5 is returned.
      double screenPerCanvasPixel = BrushWorldPerUv(_cursorHit.WorldPerUv) / _canvas.Width * pixelsPerWorld;
      if (!(screenPerCanvasPixel > 1e-9)) return 1.0;
      return 1.0 / screenPerCanvasPixel;
    }

    /// <summary>
    /// An angle wrapped into [0, 2π).
    /// </summary>
    private static double Wrapped(double angle)
    {
      // C#'s % keeps the sign of the dividend, so a negative result is lifted by 2π.
      angle %= 2.0 * Math.PI;
      return angle < 0.0 ? angle + 2.0 * Math.PI : angle;
    }

    private double CurrentTurn => RotatingClone ? Brush.CloneAngle
      : RotatingPattern ? Brush.PatternAngle
      : Brush.MaskAngle;

    /// <summary>Turns the clone source, the pattern image or the mask by the change in
    /// the cursor's bearing from the anchor. Close to the anchor the bearing is not
    /// trusted and the measurement starts afresh.</summary>
    internal void TurnTo(double screenX, double screenY)
    {
      if (!_rotating) return;
      double deltaX = screenX - _rotateAnchor.X, deltaY = screenY - _rotateAnchor.Y;

      // Inside 64 pixels the bearing jumps with small moves. The reference is dropped and the
      // start re-read, so no turn is taken from there.
      if (deltaX * deltaX + deltaY * deltaY < TurnRadius * TurnRadius)
      {
        _rotateReference = double.NaN;  // measure afresh once the drag has opened out
        _rotateStart = CurrentTurn;
        return;
      }

      double angle = Math.Atan2(deltaY, deltaX);

      if (double.IsNaN(_rotateReference)) { _rotateReference = angle; return; }

      // The arc since the last sample, wrapped into (-pi, pi].
      double travel = angle - _rotateReference;
      while (travel > Math.PI) travel -= 2.0 * Math.PI;
      while (travel < -Math.PI) travel += 2.0 * Math.PI;

      double turn = Wrapped(_rotateStart + travel);
      // Turns accumulate sample by sample, so a drag can go round more than once.
      _rotateStart = turn;
      _rotateReference = angle;

      if (RotatingClone)
      {
        Brush.CloneAngle = turn;
        _conduit.CloneAngle = turn;
        RefreshCursor();
        _conduit.TurnLabel = $"Clone source {turn * 180.0 / Math.PI:0}°";
        _target.Document.Views.Redraw();
      }
      else if (RotatingPattern)
      {
        AimPattern(turn);
        RefreshCursor();
        PatternChanged?.Invoke();
        _conduit.TurnLabel = $"Image {turn * 180.0 / Math.PI:0}°";
        _target.Document.Views.Redraw();
      }
      else
      {
        Brush.MaskAngle = turn;
        _conduit.CursorMaskAngle = Brush.MaskAngle;
        RefreshCursor();
        _conduit.TurnLabel = $"Alpha {Brush.MaskAngle * 180.0 / Math.PI:0}°";
        _target.Document.Views.Redraw();
      }
    }

    /// <summary>Ends a turn, releasing the drag's own display bindings.</summary>
    internal void EndTurn()
    {
      if (!_rotating) return;
      _rotating = false;
      PatternSettling?.Invoke(false);
      _conduit.Turning = false;
      _rotateReference = double.NaN;
      TurningAlpha = false;
      _conduit.ReleasePatch();
      _conduit.TurnLabel = null;
      RefreshCursor();
      _target.Document.Views.Redraw();
    }

    /// <summary>
    /// Reads the current pressure onto the brush for the stamp about to be made,
    /// and says whether that stamp may go ahead. When pressure drives nothing, the
    /// tablet is not consulted. On macOS with a running tablet, a stroke that has
    /// not yet read any pressure waits for its first reading.
    /// </summary>
    private bool ReadPressure()
    {
      if (!(Brush.PressureDrivesFlow || Brush.PressureDrivesOpacity || Brush.PressureDrivesRadius)) return true;

      double read = Tablet.Pressure();
      // A negative reading means no reading, and the last pressure stays on the brush.
      if (read >= 0.0)
      {
        Brush.Pressure = read;
        _strokePressured = true;
      }

      // The stamp only waits on macOS with a running tablet before the stroke's first reading.
      return _strokePressured || !MacInput.IsMac || !Tablet.Running;
    }

    /// <summary>
    /// A cubic Hermite between two samples under the given tangents.
    /// </summary>
    private static Point3d Hermite(Point3d from, Point3d to, Vector3d arriving, Vector3d leaving, double t)
    {
      // Hermite basis: at t = 0 it gives the start point, and at t = 1 it gives the end point. The
      // two tangents scale h10 and h11.
      double t2 = t * t, t3 = t2 * t;
      double h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t;
      double h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
      return new Point3d(
        h00 * from.X + h10 * arriving.X + h01 * to.X + h11 * leaving.X,
        h00 * from.Y + h10 * arriving.Y + h01 * to.Y + h11 * leaving.Y,
        h00 * from.Z + h10 * arriving.Z + h01 * to.Z + h11 * leaving.Z);
    }

    /// <summary>
    /// Walks the stroke from the last sample to a new point along a Hermite curve,
    /// stamping a dab every brush spacing (at most 256 per sample). The tangents come
    /// from the previous sample: the start tangent is the mean motion over the two
    /// segments, the end tangent the chord turned by the corner's bend when that bend
    /// is under 60°. Each dab is projected back onto the mesh.
    /// </summary>
    private bool WalkDabs(RhinoViewport viewport, Point3d to, double worldRadius)
    {
      double span = _lastPoint.DistanceTo(to);
      if (!(span > 0.0)) return false;

      // The spacing is at least 1% of the world radius, which bounds the dab count for a very
      // small Spacing value.
      double spacing = worldRadius * Math.Max(0.01, Brush.Spacing);
      if (!(spacing > 0.0)) return false;

      // The cap on dabs per sample: a sample implying more is a single huge jump.
      int steps = (int)(span / spacing);
      if (steps <= 0) return false;
      if (steps > 256) steps = 256;

      Point3d previous = _lastPoint;
      bool painted = false;

      Vector3d leaving = to - previous;
      Vector3d arriving = leaving;
      if (_haveBefore)
      {
        // The start tangent is half the chord from the sample before last to this one. It is
        // refused when longer than 1.5 times this span, so a long previous move cannot bow a short
        // one.
        Vector3d blended = (to - _beforeSample) * 0.5;
        if (blended.Length <= span * 1.5) arriving = blended;

        // The end tangent is the chord turned by the corner's own bend, so the curve leaves the
        // way it turned in. It is only applied for bends between 1e-6 radians and 60°; a sharper
        // corner keeps the straight chord.
        Vector3d corner = previous - _beforeSample;
        Vector3d motion = to - previous;
        if (corner.Unitize() && motion.Unitize())
        {
          Vector3d normal = Vector3d.CrossProduct(corner, motion);
          double bend = Vector3d.VectorAngle(corner, motion);
          if (normal.Unitize() && bend > 1e-6 && bend < Math.PI / 3.0)
          {
            var turn = Transform.Rotation(bend, normal, Point3d.Origin);
            var chord = to - previous;
            chord.Transform(turn);
            leaving = chord;
          }
        }
      }

      // The curve's own length, measured over eight chords, decides the dab count
      // when it is longer than the straight span.
      double length = 0.0;
      Point3d reached = previous;
      for (int i = 1; i <= 8; i++)
      {
        var next = Hermite(previous, to, arriving, leaving, i / 8.0);
        length += reached.DistanceTo(next);
        reached = next;
      }
      if (length > span) steps = Math.Min(256, (int)(length / spacing));
      if (steps <= 0) return false;

      for (int i = 1; i <= steps; i++)
      {
        // Dabs sit at equal steps of the Hermite parameter, not of arc length, so their spacing
        // along a strongly bent curve is only approximate.
        double fraction = (i * spacing) / Math.Max(length, span);
        if (fraction > 1.0) fraction = 1.0;

        var sample = Hermite(previous, to, arriving, leaving, fraction);

        // A sample that misses the mesh is skipped without moving _lastPoint.
        if (!_hitTester.TryHitAtPoint(sample, out var surface)) continue;

        AimMask(viewport, surface);
        if (ResolveClone(viewport, surface))
        {
          StampEverywhere(surface.U, surface.V, sample, worldRadius, surface.UDirection, surface.VDirection,
            surface.UStep, surface.VStep);
          painted = true;
        }
        // _lastPoint ends at the last dab placed, not at the new point. The distance left over is
        // carried into the next sample's walk.
        _lastPoint = sample;
      }

      // The sample before is this move's target, not its last dab, so the next tangent is built
      // from pointer samples.
      _beforeSample = to;
      _haveBefore = true;
      return painted;
    }

    // ---- hover preview ---------------------------------------------------

    /// <summary>Refreshes the cursor preview off a hover sample.</summary>
    internal void Hover(RhinoViewport viewport, double screenX, double screenY)
    {
      NoteFrameCost();
      _cursorScreenX = screenX;
      _cursorScreenY = screenY;

      if (_hitTester.TryHit(viewport, screenX, screenY, out var hit))
      {
        AimMask(viewport, hit);
        RememberCursorHit(viewport, hit, WorldBrushRadius(hit.WorldPerUv));
        UpdateCursor(hit.Point, hit.Normal, WorldBrushRadius(hit.WorldPerUv), hit.UDirection, hit.VDirection);
      }
      else
      {
        _haveCursorHit = false;
        UpdateCursor(null, default, 0.0);
      }

      // A live getter repaints the cursor itself; otherwise redraw.
      if (!CursorDrawnByGetter) Redraw(viewport?.ParentView, false);
    }

    /// <summary>Aims the mask's canvas angle from its set angle and the screen angle
    /// the hit's texture axes lie at.</summary>
    private void AimMask(RhinoViewport viewport, UvHit hit)
    {
      Brush.MaskCanvasAngle = Brush.MaskAngle;

      if (!TextureTurn(viewport, hit, out var turn, out var mirrored)) return;
      // Mirrored texture axes reverse the direction of turn.
      Brush.MaskCanvasAngle = mirrored ? turn - Brush.MaskAngle : Brush.MaskAngle - turn;
    }

    /// <summary>Sets the pattern's angle.</summary>
    private void AimPattern(double angle)
    {
      Brush.PatternAngle = angle;
    }

    /// <summary>The screen angle the hit's texture U axis lies at, and whether the
    /// texture's axes are mirrored on screen.</summary>
    private bool TextureTurn(RhinoViewport viewport, UvHit hit, out double turn, out bool mirrored)
    {
      turn = 0.0;
      mirrored = false;
      if (viewport == null) return false;
      if (!hit.UDirection.IsValid || hit.UDirection.IsZero) return false;
      if (!hit.VDirection.IsValid || hit.VDirection.IsZero) return false;

      var frame = PaintConduit.MaskFrame(viewport, hit.Point, hit.Normal);
      if (!frame.IsValid) return false;
      var right = frame.XAxis;
      var up = frame.YAxis;

      var u = hit.UDirection;
      var v = -hit.VDirection;

      // The texture's axes read in the frame's right and up directions.
      double ux = u * right, uy = u * up;
      double vx = v * right, vy = v * up;
      if (ux * ux + uy * uy < 1e-12) return false;

      turn = Math.Atan2(uy, ux);

      // A negative cross product of U and V on screen means the texture is mirrored there.
      mirrored = ux * vy - uy * vx < 0.0;
      return true;
    }

    /// <summary>
    /// Carries a frame from one normal onto another by the rotation between them.
    /// Near-identical normals keep the frame as it is.
    /// </summary>
    private static void Transport(ref Vector3d u, ref Vector3d v, Vector3d was, Vector3d now)
    {
      if (!was.IsValid || was.IsZero || !now.IsValid || now.IsZero) return;
      var from = was;
      var to = now;
      if (!from.Unitize() || !to.Unitize()) return;
      double cosine = from * to;
      // A cosine above 0.999999 means the normals are within about 0.08° of each other, and the
      // frame is left unturned. Exactly opposite normals give a zero cross product, so Unitize
      // fails and the frame is also left as it is.
      if (cosine > 0.999999) return;
      var axis = Vector3d.CrossProduct(from, to);
      if (!axis.Unitize()) return;
      // The cosine is clamped before Acos, because rounding can push a dot product of unit vectors
      // just past ±1 and Acos would then return NaN.
      if (cosine < -1.0) cosine = -1.0; else if (cosine > 1.0) cosine = 1.0;
      var turn = Transform.Rotation(Math.Acos(cosine), axis, Point3d.Origin);
      u.Transform(turn);
      v.Transform(turn);
    }

    /// <summary>
    /// Locks the clone at the stroke's first dab: the brush's and the source's screen
    /// points, and - where both hits carry texture frames - the two surface frames the
    /// source walk starts from.
    /// </summary>
    private void LockCloneOffset(RhinoViewport viewport, UvHit first)
    {
      // The lock is taken once per stroke, at its first dab. EndStroke and SetCloneAnchor clear
      // it. Without a source marker there is nothing to lock against.
      if (_cloneLocked || viewport == null || _conduit.CloneAnchor == null) return;
      try
      {
        var sourcePick = viewport.WorldToClient(_conduit.CloneAnchor.Value);
        var brushPick = viewport.WorldToClient(first.Point);
        _cloneBrushOrigin = new PointF((float)brushPick.X, (float)brushPick.Y);
        _cloneSourceOrigin = new PointF((float)sourcePick.X, (float)sourcePick.Y);
        _cloneLocked = true;
        _cloneWalks = false;
        // Walking needs usable U and V directions at both the brush and the source. Otherwise only
        // the screen offset locked above is used.
        if (_hitTester.TryHitAtPoint(_conduit.CloneAnchor.Value, out var source)
          && first.UDirection.IsValid && !first.UDirection.IsZero && first.VDirection.IsValid && !first.VDirection.IsZero
          && source.UDirection.IsValid && !source.UDirection.IsZero && source.VDirection.IsValid && !source.VDirection.IsZero)
        {
          _cloneBrushAt = first.Point;
          _cloneSourceAt = source.Point;
          _cloneBrushU = first.UDirection;
          _cloneBrushV = first.VDirection;
          _cloneSourceU = source.UDirection;
          _cloneSourceV = source.VDirection;
          _cloneSourceN = source.Normal;
          _cloneBrushN = first.Normal;
          _cloneWalks = true;
          double diagonal = _mesh.GetBoundingBox(true).Diagonal.Length;
          // The tolerance is 1e-5 of the mesh's bounding-box diagonal. For example, a 100-unit
          // diagonal gives 0.001.
          _cloneEdgeTolerance = diagonal > 0.0 ? diagonal * 1e-5 : 1e-6;
        }
      }
      catch { }
    }

    /// <summary>
    /// Resolves where the clone source is hit for this dab and records the UV offset
    /// to it. An aligned, locked clone walks the source surface by the brush's travel
    /// in its own frame (turned by the clone angle), falling back to the screen offset
    /// locked at the put-down; otherwise the source is the anchor itself. False when
    /// there is no source to read.
    /// </summary>
    private bool ResolveClone(RhinoViewport viewport, UvHit destination)
    {
      if (Brush.Mode != BrushMode.Clone) return true;
      // The source frame is cleared before any early return, so a dab that cannot resolve a source
      // does not sample with the previous dab's frame.
      Brush.CloneSourceFrame = Plane.Unset;

      if (CloneAnchorUv == null) return false;

      UvHit hit = default;
      bool hitValid;
      bool carried = false;
      if (_cloneLocked && Brush.CloneAligned && viewport != null)
      {
        var screen = viewport.WorldToClient(destination.Point);
        double dx = screen.X - _cloneBrushOrigin.X;
        double dy = screen.Y - _cloneBrushOrigin.Y;
        if (Brush.CloneAngle != 0.0)
        {
          double cos = Math.Cos(-Brush.CloneAngle), sin = Math.Sin(-Brush.CloneAngle);
          double rx = dx * cos - dy * sin;
          dy = dx * sin + dy * cos;
          dx = rx;
        }

        hitValid = false;
        if (_cloneWalks)
        {
          // The walk measures the brush's travel since the last dab along the carried brush U and
          // V. It turns that travel by the clone angle and lays it out along the carried source U
          // and V, so the source moves over its own surface as the brush moves over its.
          var travel = destination.Point - _cloneBrushAt;
          double along = travel * _cloneBrushU;
          double across = travel * _cloneBrushV;
          if (Brush.CloneAngle != 0.0)
          {
            double cos = Math.Cos(-Brush.CloneAngle), sin = Math.Sin(-Brush.CloneAngle);
            double ra = along * cos - across * sin;
            across = along * sin + across * cos;
            along = ra;
          }
          var target = _cloneSourceAt + _cloneSourceU * along + _cloneSourceV * across;
          hitValid = _hitTester.TryHitAtPoint(target, out hit);

          // Slide along the surface towards the target, at most three times.
          for (int attempt = 0; hitValid && attempt < 3; attempt++)
          {
            var miss = target - hit.Point;
            if (miss.Length <= _cloneEdgeTolerance) break;
            var normal = hit.Normal;
            if (!normal.IsValid || normal.IsZero) break;
            var slide = miss - normal * (miss * normal);
            if (!slide.IsValid || slide.Length <= _cloneEdgeTolerance) break;
            bool moved = _hitTester.TryHitAtPoint(hit.Point + slide, out var next) && next.Point.DistanceTo(hit.Point) > _cloneEdgeTolerance;
            if (!moved && (!_hitTester.TryHitAtPoint(hit.Point + slide - normal * slide.Length, out next)
                || next.Point.DistanceTo(hit.Point) <= _cloneEdgeTolerance)) break;
            hit = next;
            if (!moved) break;
          }

          if (hitValid)
          {
            // Both frames are carried onto the new normals and both positions are re-based to this
            // dab. The next dab's travel is then measured from here, not from the put-down.
            Transport(ref _cloneSourceU, ref _cloneSourceV, _cloneSourceN, hit.Normal);
            _cloneSourceN = hit.Normal;
            Transport(ref _cloneBrushU, ref _cloneBrushV, _cloneBrushN, destination.Normal);
            _cloneBrushN = destination.Normal;
            carried = true;
            _cloneSourceAt = hit.Point;
            _cloneBrushAt = destination.Point;
          }
        }

        // The screen fallback picks at the source origin plus the brush's screen travel, turned by
        // the clone angle. The hit must face the anchor's normal, so a pick that lands on a back
        // face is refused.
        if (!hitValid)
          hitValid = _hitTester.TryHitFacing(viewport, _cloneSourceOrigin.X + dx, _cloneSourceOrigin.Y + dy, _cloneAnchorNormal, out hit);
      }
      else if (_conduit.CloneAnchor != null)
        hitValid = _hitTester.TryHitAtPoint(_conduit.CloneAnchor.Value, out hit);
      else
      {
        hit = default;
        hitValid = false;
      }

      if (!hitValid) return false;

      // The offset is source minus destination in UV. For example, a source at (0.6, 0.4) and a
      // dab at (0.5, 0.5) give (0.1, -0.1).
      _cloneOffsetU = hit.U - destination.U;
      _cloneOffsetV = hit.V - destination.V;

      Brush.CloneCanvasAngle = Brush.CloneAngle;
      _conduit.CloneOffsetU = _cloneOffsetU;
      _conduit.CloneOffsetV = _cloneOffsetV;
      _conduit.CloneCanvasAngle = Brush.CloneCanvasAngle;

      _conduit.CloneSourceFrame = Plane.Unset;
      _conduit.CloneSourceRadius = WorldBrushRadius(hit.WorldPerUv);
      if (hit.UDirection.IsValid && !hit.UDirection.IsZero && hit.VDirection.IsValid && !hit.VDirection.IsZero)
      {
        var sourceFrame = new Plane(hit.Point, hit.UDirection, -hit.VDirection);
        if (sourceFrame.IsValid)
        {
          _conduit.CloneSourceFrame = sourceFrame;
          Brush.CloneSourceFrame = carried ? CarriedSourceFrame(destination, hit, sourceFrame) : sourceFrame;
        }
      }

      return true;
    }

    /// <summary>
    /// The source frame a walked clone samples with: the destination's frame read in
    /// the carried brush frame and laid out in the carried source frame. Falls back to
    /// <paramref name="probeFrame"/> when any frame is degenerate.
    /// </summary>
    private Plane CarriedSourceFrame(UvHit destination, UvHit source, Plane probeFrame)
    {
      if (!destination.UDirection.IsValid || destination.UDirection.IsZero
        || !destination.VDirection.IsValid || destination.VDirection.IsZero) return probeFrame;
      var brush = new Plane(destination.Point, destination.UDirection, -destination.VDirection);
      var carriedBrush = new Plane(destination.Point, _cloneBrushU, -_cloneBrushV);
      var carriedSource = new Plane(source.Point, _cloneSourceU, -_cloneSourceV);
      if (!brush.IsValid || !carriedBrush.IsValid || !carriedSource.IsValid) return probeFrame;

      // The destination's axes are read as coordinates in the carried brush frame and rebuilt from
      // the carried source frame's axes. Any twist the brush frame picked up relative to the
      // mesh's own U and V is then repeated at the source.
      var u = carriedSource.XAxis * (brush.XAxis * carriedBrush.XAxis) + carriedSource.YAxis * (brush.XAxis * carriedBrush.YAxis);
      var v = carriedSource.XAxis * (brush.YAxis * carriedBrush.XAxis) + carriedSource.YAxis * (brush.YAxis * carriedBrush.YAxis);
      var frame = new Plane(source.Point, u, v);
      if (!frame.IsValid) return probeFrame;
      return frame;
    }

    /// <summary>Keeps the cursor's hit for later refreshes and updates the clone and
    /// dab previews from it.</summary>
    private void RememberCursorHit(RhinoViewport viewport, UvHit hit, double radius)
    {
      _cursorHit = hit;
      _cursorViewport = viewport;
      _cursorRadius = radius;
      _haveCursorHit = true;
      _conduit.CursorU = hit.U;
      _conduit.CursorV = hit.V;
      // ResolveClone must run before PublishDabWash, which reads the clone offset it stores.
      ResolveClone(viewport, hit);
      PublishDabWash(viewport, hit);
    }

    /// <summary>
    /// Builds the translucent preview of the dab under the model cursor: the mask, the
    /// pattern or the clone source, sampled through the screen-to-texel map. Only shown
    /// for brushes with a mask, a pattern or cloning.
    /// </summary>
    private void PublishDabWash(RhinoViewport viewport, UvHit hit)
    {
      bool shows = Brush.Shape != BrushShape.Window && !Brush.Erasing
        && (Brush.Mask != null || Brush.Pattern != null || Brush.Mode == BrushMode.Clone);
      if (!shows || viewport == null || _mesh == null)
      {
        if (_dabWashKey.Length > 0)
        {
          _dabWashKey = "";
          _conduit.SetDabWash(null, 0, 0, 0, 0);
        }
        return;
      }

      try
      {
        int width = _canvas.Width, height = _canvas.Height;
        double radius = Brush.EffectiveRadius;
        int pixelX = Brush.UvToPixelX(hit.U, width);
        int pixelY = Brush.UvToPixelY(hit.V, height);
        // The rim uses _cursorRadius, which RememberCursorHit sets just before.
        if (!(_cursorRadius > 0.0)) { _conduit.SetDabWash(null, 0, 0, 0, 0); return; }

        var along = hit.UDirection;
        if (!along.Unitize()) { _conduit.SetDabWash(null, 0, 0, 0, 0); return; }
        var centre = viewport.WorldToClient(hit.Point);
        var rim = viewport.WorldToClient(hit.Point + along * _cursorRadius);
        double screenRadius = centre.DistanceTo(rim);
        if (!(screenRadius > 1.0) || screenRadius > 2000.0) { _conduit.SetDabWash(null, 0, 0, 0, 0); return; }

        int half = (int)Math.Ceiling(screenRadius * 1.6) + 2;
        if (half * 2 > 1600)
        {
          _dabWashKey = "";
          _conduit.SetDabWash(null, 0, 0, 0, 0);
          return;
        }
        var box = Rectangle.FromLTRB((int)centre.X - half, (int)centre.Y - half, (int)centre.X + half, (int)centre.Y + half);
        if (box.Width < 2 || box.Height < 2) { _conduit.SetDabWash(null, 0, 0, 0, 0); return; }

        int maskHash = Brush.Mask == null ? 0 : Brush.Mask.GetHashCode();
        int patternHash = Brush.Pattern == null ? 0 : Brush.Pattern.GetHashCode();
        string key = $"{box.X},{box.Y},{box.Width}x{box.Height}|{pixelX},{pixelY}|{radius:F2}|{Brush.Hardness:F3}|{Brush.MaskCanvasAngle:F4}|{Brush.CloneCanvasAngle:F4}|{maskHash}|{patternHash}|{Brush.Mode}|{Brush.Shape}|{Brush.Color.ToArgb()}|{Brush.MaskPanX:F2},{Brush.MaskPanY:F2}|{Brush.PatternScale:F3}|{Brush.PatternAngle:F4}|{Brush.PatternPanX:F2},{Brush.PatternPanY:F2}";
        if (_dabWashKey == key) return;

        int cell = Math.Max(2, (int)Math.Ceiling(half * 2 / 260.0));
        // The map is only a screen-to-texel lookup, at cell resolution, with full hardness and no
        // mask.
        var map = WindowFill.BuildScreen(_mesh, viewport, box, width, height, 1.0, null, 0.0, cell);
        if (map == null)
        {
          _dabWashKey = key;
          _conduit.SetDabWash(null, 0, 0, 0, 0);
          return;
        }

        var wash = new byte[box.Width * box.Height * 4];
        var pixels = _canvas.Pixels;
        bool cloning = Brush.Mode == BrushMode.Clone;
        int shiftX = (int)Math.Round(_cloneOffsetU * width);
        int shiftY = (int)Math.Round(-_cloneOffsetV * height);
        lock (_canvas.SyncRoot)
        {
          for (int row = 0; row < box.Height; row += cell)
          {
            for (int col = 0; col < box.Width; col += cell)
            {
              int sample = row / cell * map.Width + col / cell;
              if (sample >= map.Texel.Length) continue;
              int texel = map.Texel[sample];
              if (texel < 0) continue;
              int texelX = texel % width, texelY = texel / width;
              // Sub-texel positions are used when the map carries them, otherwise the whole texel.
              double offX = (map.U != null ? map.U[sample] : texelX) - pixelX;
              double offY = (map.V != null ? map.V[sample] : texelY) - pixelY;
              double coverage = Brush.PreviewCoverage(offX, offY, radius, true);
              if (coverage <= 0.0) continue;

              byte blue = Brush.Color.B, green = Brush.Color.G, red = Brush.Color.R;
              if (cloning)
              {
                int sourceX = texelX + shiftX;
                int sourceY = texelY + shiftY;
                if (sourceX < 0 || sourceX >= width || sourceY < 0 || sourceY >= height) continue;
                int source = (sourceY * width + sourceX) * 4;
                blue = pixels[source];
                green = pixels[source + 1];
                red = pixels[source + 2];
              }
              else if (Brush.Pattern != null && Brush.TryPatternInDab(offX, offY, radius, out var patternB, out var patternG, out var patternR, true, double.NaN, double.NaN))
              {
                blue = patternB;
                green = patternG;
                red = patternR;
              }
              byte alpha = (byte)(Math.Min(1.0, coverage) * 170.0 + 0.5);
              FillWashCell(wash, box.Width, box.Height, col, row, cell, blue, green, red, alpha);
            }
          }
          SmoothWash(wash, box.Width, box.Height, cell);
        }

        _dabWashKey = key;
        _conduit.DabWashIsUv = false;
        _conduit.DabWashAt = hit.Point;
        _conduit.DabWashAnchor = viewport.WorldToClient(hit.Point);
        _conduit.SetDabWash(wash, box.X, box.Y, box.Width, box.Height);
      }
      catch
      {
        _dabWashKey = "";
        _conduit.SetDabWash(null, 0, 0, 0, 0);
      }
    }

    /// <summary>Refreshes the cursor previews and redraws.</summary>
    public void RefreshCursorNow()
    {
      RefreshCursor();
      _target.Document.Views.Redraw();
    }

    /// <summary>Rebuilds the cursor previews from the last hits, in the texture view and
    /// on the model.</summary>
    private void RefreshCursor()
    {
      if (UvCursor != null)
      {
        PublishUvCursor();
        if (_uvViewId != Guid.Empty) RedrawUvView();
      }
      if (!_haveCursorHit) return;
      _cursorRadius = WorldBrushRadius(_cursorHit.WorldPerUv);
      AimMask(_cursorViewport, _cursorHit);
      ResolveClone(_cursorViewport, _cursorHit);
      UpdateCursor(_cursorHit.Point, _cursorHit.Normal, _cursorRadius, _cursorHit.UDirection, _cursorHit.VDirection);
      PublishDabWash(_cursorViewport, _cursorHit);
    }

    private void UpdateCursor(Point3d? point, Vector3d normal, double radius) =>
      UpdateCursor(point, normal, radius, Vector3d.Unset, Vector3d.Unset);

    /// <summary>Hands the conduit everything it needs to draw the cursor.</summary>
    private void UpdateCursor(Point3d? point, Vector3d normal, double radius, Vector3d uDirection, Vector3d vDirection)
    {
      _conduit.CursorTextureFrame = Plane.Unset;
      _conduit.CursorShapeTurn = 0.0;
      _conduit.CursorWindow = Brush.Shape == BrushShape.Window;
      if (_conduit.CursorWindow && point != null) radius = WindowPreviewRadius;
      double previewRadius = _rotating && point != null && Brush.Shape == BrushShape.Window ? WindowPreviewRadius : radius;
      _conduit.CursorTextureTurn = _haveCursorHit && TextureTurn(_cursorViewport, _cursorHit, out var turn, out var mirrored)
        ? (mirrored ? -turn : turn)
        : 0.0;
      if (point != null && uDirection.IsValid && !uDirection.IsZero && vDirection.IsValid && !vDirection.IsZero)
      {
        var frame = new Plane(point.Value, uDirection, -vDirection);
        _conduit.CursorShapeTurn = Brush.Square
          ? (Brush.Mode == BrushMode.Clone ? Brush.CloneCanvasAngle : Brush.MaskCanvasAngle)
          : 0.0;
        if (frame.IsValid) _conduit.CursorTextureFrame = frame;
      }
      _conduit.CursorSquare = Brush.Square;
      _conduit.CursorPoint = point;
      _conduit.CursorNormal = normal;
      _conduit.CursorRadius = radius;
      _conduit.CursorPreviewRadius = previewRadius;
      _conduit.CursorMaskFile = MaskFile;
      _conduit.CursorMaskAngle = Brush.MaskAngle;
      _conduit.CursorMaskColor = Brush.Color;
      _conduit.Blurring = Brush.Blur && !Brush.Erasing;
      _conduit.Cloning = Brush.Mode == BrushMode.Clone;
      _conduit.CloneAngle = Brush.CloneAngle;
      _conduit.CloneCanvasAngle = Brush.CloneCanvasAngle;
      _conduit.PreviewBrush = Brush;
      _conduit.CanvasPerScreenPixel = CanvasPerScreenPixel();
      _conduit.CursorScreenX = _cursorScreenX;
      _conduit.CursorScreenY = _cursorScreenY;
      _conduit.CanvasRadius = Brush.EffectiveRadiusPixels;
      if (_haveCursorHit && BrushWorldPerUv(_cursorHit.WorldPerUv) > 0.0)
        _conduit.CanvasRadius = previewRadius * _canvas.Width / BrushWorldPerUv(_cursorHit.WorldPerUv);
    }

    /// <summary>The cursor radius shown for a brush window: an eighth of the mesh's
    /// bounding-box diagonal, or 1.</summary>
    private double WindowPreviewRadius
    {
      get
      {
        if (_windowPreviewRadius > 0.0) return _windowPreviewRadius;
        try { _windowPreviewRadius = _mesh.GetBoundingBox(true).Diagonal.Length * 0.125; }
        catch { _windowPreviewRadius = 1.0; }
        if (!(_windowPreviewRadius > 0.0)) _windowPreviewRadius = 1.0;
        return _windowPreviewRadius;
      }
    }

    /// <summary>The brush radius in world units at a surface point.</summary>
    private double WorldBrushRadius(double worldPerUv)
    {
      double scale = BrushWorldPerUv(worldPerUv);
      if (scale <= 0.0) return 0.0;
      // For example, 32 pixels on a 1024 canvas at 8 world per UV gives 0.25 world units.
      return (double)Brush.EffectiveRadiusPixels / _canvas.Width * scale;
    }

    /// <summary>The object's average world size of one UV unit, or the face's own when
    /// the object has none.</summary>
    private double BrushWorldPerUv(double faceWorldPerUv) =>
      _objectWorldPerUv > 0.0 ? _objectWorldPerUv : faceWorldPerUv;

    /// <summary>The square root of the mesh's world area over its UV area: how many
    /// world units one UV unit covers on average. 0 when it cannot be measured.</summary>
    private static double ObjectWorldPerUv(Mesh mesh)
    {
      // One texture coordinate per vertex is required; otherwise the measure is 0.
      if (mesh == null || mesh.TextureCoordinates.Count != mesh.Vertices.Count) return 0.0;
      double world = 0.0;
      double uv = 0.0;
      var tc = mesh.TextureCoordinates;

      void Add(int a, int b, int c)
      {
        Point3d pa = mesh.Vertices[a], pb = mesh.Vertices[b], pc = mesh.Vertices[c];
        world += Vector3d.CrossProduct(pb - pa, pc - pa).Length * 0.5;
        var ta = tc[a];
        var tb = tc[b];
        var tcc = tc[c];
        // A triangle's UV area is half the absolute 2D cross product. Quads are split along A to
        // C, matching the world area.
        uv += Math.Abs((tb.X - ta.X) * (tcc.Y - ta.Y) - (tcc.X - ta.X) * (tb.Y - ta.Y)) * 0.5;
      }

      foreach (MeshFace face in mesh.Faces)
      {
        Add(face.A, face.B, face.C);
        if (face.IsQuad) Add(face.A, face.C, face.D);
      }

      if (!(uv > 1e-12) || !(world > 0.0)) return 0.0;
      // For example, 400 square world units over a UV area of 1 gives 20 world units per UV unit.
      return Math.Sqrt(world / uv);
    }

    /// <summary>Publishes the canvas and redraws, no more often than the redraw
    /// interval unless forced.</summary>
    private void Flush(bool force)
    {
      if (!force && DateTime.UtcNow - _lastRedraw < PaintRedrawInterval()) return;
      _canvas.Publish();
      // The frame cost is timed from this publish to the next input sample.
      _fullFrameAsked = System.Diagnostics.Stopwatch.GetTimestamp();
      Redraw(null, true);
    }

    /// <summary>Measures how long the last full frame took, smoothed; frames over
    /// 250 ms are ignored.</summary>
    private void NoteFrameCost()
    {
      if (_fullFrameAsked == 0L) return;
      double elapsed = (System.Diagnostics.Stopwatch.GetTimestamp() - _fullFrameAsked) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
      _fullFrameAsked = 0L;
      if (elapsed > 250.0) return;
      // The average is smoothed 0.7 old and 0.3 new; for example, 10 ms then 20 ms gives 13 ms.
      _frameCostMs = _frameCostMs <= 0.0 ? elapsed : _frameCostMs * 0.7 + elapsed * 0.3;
    }

    private void Redraw(RhinoView view, bool force)
    {
      var now = DateTime.UtcNow;
      // A forced redraw still restarts the interval.
      if (!force && now - _lastRedraw < RedrawInterval) return;
      _lastRedraw = now;
      if (view != null)
      {
        view.Redraw();
        return;
      }
      _target.Document.Views.Redraw();
    }

    // ---- switching and committing ---------------------------------------

    /// <summary>Finds a node in the live material again by its display path.</summary>
    private PaintNode Resolve(string displayPath)
    {
      try
      {
        foreach (var node in PaintNode.Build(_target.LiveMaterial))
          if (node.DisplayPath == displayPath) return node;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"UVPaint: could not find {displayPath} again ({ex.Message}).");
      }
      return null;
    }

    public void SwitchTarget(PaintNode node) => SwitchTarget(node, null);

    /// <summary>Paints another slot (and optionally others alongside it): commits what
    /// was painted so far, then seeds fresh canvases with empty histories.</summary>
    public void SwitchTarget(PaintNode node, IReadOnlyList<PaintNode> alongside)
    {
      if (node == null) return;
      string path = node.DisplayPath;
      var alongsidePaths = new List<string>();
      if (alongside != null)
        foreach (var other in alongside)
          if (other != null && other.DisplayPath != path) alongsidePaths.Add(other.DisplayPath);

      // The same node with no companions changes nothing. The same node with companions commits
      // and seeds again.
      if (ReferenceEquals(node, _node) && alongsidePaths.Count == 0) return;

      if (_painted) Commit();

      // The commit may have rebuilt the material, so the nodes are looked up again.
      node = Resolve(path) ?? node;
      // Old companions are disposed before seeding; new ones follow SeedCanvas, which sets the
      // mapping channel they must match.
      foreach (var companion in _companions) companion.Dispose();
      _companions.Clear();
      _node = node;
      SeedCanvas();

      if (alongsidePaths.Count > 0)
      {
        var resolved = new List<PaintNode>();
        foreach (var otherPath in alongsidePaths)
        {
          var other = Resolve(otherPath);
          if (other != null) resolved.Add(other);
        }
        if (resolved.Count > 0) SeedCompanions(resolved, _canvas.Width, _target.CacheName);
      }

      // The new slot starts with no clone source and empty histories.
      ClearCloneAnchor();
      _canvas.ClearStrokeHistory();
      foreach (var companion in _companions) companion.Canvas.ClearStrokeHistory();
      _painted = false;
      _haveLast = false;
      _canvas.Publish();
      _target.Document.Views.Redraw();
    }

    /// <summary>Writes the painted texture into the material, then the companions.</summary>
    public bool Commit()
    {
      if (!_painted) return false;
      _canvas.Publish();
      string undoName = "UVPaint " + _node.Label;
      try
      {
        using (var snapshot = _canvas.CreateSnapshot())
        using (var eraseBase = _canvas.CreateEraseBaseSnapshot())
        {
          // Companions are committed only when the main slot commits.
          bool committed = _target.CommitNode(_node, snapshot, eraseBase, undoName, _mapping.Untiled);
          if (committed)
          {
            _committedAnything = true;
            CommitCompanions();
          }
          return committed;
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"UVPaint: committing {Channel.DisplayName} failed - {ex.GetType().Name}: {ex.Message}");
        return false;
      }
    }

    private void CommitCompanions()
    {
      foreach (var companion in _companions)
      {
        try
        {
          using (var snapshot = companion.Canvas.CreateSnapshot())
          using (var eraseBase = companion.Canvas.CreateEraseBaseSnapshot())
          {
            if (_target.CommitNode(companion.Node, snapshot, eraseBase, "UVPaint " + companion.Node.Label, companion.Mapping.Untiled))
              RhinoApp.WriteLine("UVPaint: " + companion.Node.Label + " committed alongside it.");
            else
              RhinoApp.WriteLine($"UVPaint: {companion.Node.Label} could not be committed; it and {_node.Label} will not agree.");
          }
        }
        catch (Exception ex)
        {
          RhinoApp.WriteLine($"UVPaint: committing {companion.Node.Label} failed - {ex.GetType().Name}: {ex.Message}");
        }
      }
    }

    /// <summary>Draws the active view once off screen so the committed texture is
    /// baked before the objects are shown again.</summary>
    private void ForceTextureBake()
    {
      try
      {
        var view = _target.Document.Views.ActiveView;
        if (view == null) return;
        // Pending messages are processed before and after the off-screen capture, and the bitmap
        // is discarded at once.
        RhinoApp.Wait();
        using (view.CaptureToBitmap()) { }
        RhinoApp.Wait();
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine("UVPaint: could not pre-bake the committed texture (" + ex.Message + ").");
      }
    }

    /// <summary>Ends the session: optionally commits, shows the objects again, puts the
    /// texture view back and, when nothing was committed, restores the material.</summary>
    public void Finish(bool commit)
    {
      var clock = System.Diagnostics.Stopwatch.StartNew();
      // Input is detached before committing, so no stroke lands during the commit.
      _mouse.Enabled = false;
      bool committed = false;
      if (commit) committed = Commit();
      long commitMs = clock.ElapsedMilliseconds;

      if (_standingIn)
      {
        _conduit.StopStandingIn();
        _standingIn = false;
      }
      if (_objectHidden)
      {
        foreach (var id in _hidden) _target.Document.Objects.Show(id, true);
        _hidden.Clear();
        _objectHidden = false;
      }
      if (committed) ForceTextureBake();
      long bakeMs = clock.ElapsedMilliseconds;

      HideUvView();
      _conduit.Enabled = false;
      // The original material is restored only if no commit succeeded in the whole session,
      // including commits made when switching slots.
      if (!_committedAnything) _target.RestoreOriginalMaterial();
      long showMs = clock.ElapsedMilliseconds;

      _target.Document.Views.Redraw();
      long totalMs = clock.ElapsedMilliseconds;

      if (PaintTarget.ReportCommitTiming && commit)
        RhinoApp.WriteLine($"UVPaint timing: commit={commitMs}ms " + $"bake={bakeMs - commitMs}ms " +
          $"show={showMs - bakeMs}ms " + $"redraw={totalMs - showMs}ms " + $"total={totalMs}ms");

      if (committed)
      {
        RhinoApp.WriteLine($"UVPaint: {Channel.DisplayName} committed to material '{_target.Material.Name}' and embedded in the model.");
        return;
      }
      if (commit) RhinoApp.WriteLine("UVPaint: nothing was painted, so the material is unchanged.");
    }

    public void Dispose()
    {
      _mouse.Enabled = false;
      _conduit.Dispose();
      _canvas.Dispose();
      foreach (var companion in _companions) companion.Dispose();
      _companions.Clear();
    }

    /// <summary>Another slot painted by the same pass: its own canvas, mapping and commit.</summary>
    private sealed class Companion : IDisposable
    {
      public PaintNode Node;
      public PaintCanvas Canvas;
      public UvTransform Mapping;
      public bool Scalar;

      public void Dispose()
      {
        // A companion's dispose failure is swallowed, so the others are still disposed.
        try { Canvas?.Dispose(); } catch { }
      }
    }
  }
}
