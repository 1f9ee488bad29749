namespace UVPaint.Core;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Rhino.Geometry;

/// <summary>
/// Paints one dab into a <see cref="PaintCanvas"/>: a plain colour, a pattern, a clone of another
/// part of the image, or a blur of what is already there.
///
/// A dab is a circle or square centred on a UV point, with a hard core and a soft edge set by
/// <see cref="Hardness"/>. Only the texels inside the dab's own footprint are visited.
///
/// <para>When the paint goes on a model, texels are measured by where they lie on the surface, so
/// a dab that meets a UV seam carries on across it. Strokes also compose: each stroke records the
/// alpha it lays down in its own buffer, and a second visit only opens it up to the dab's own
/// alpha — so a stroke crossing itself does not read as added opacity.</para>
/// </summary>
public sealed class Brush
{
  const double ReachSlack = 2;

  /// <summary>
  /// How much further than the dab's own reach the gather on the model looks, so texels across a
  /// seam are found before the dab has crossed it.
  /// </summary>
  const double SeamSlack = 1.15;

  #region The pattern

  Bitmap _pattern;
  byte[] _patternPixels;
  int    _patternWidth, _patternHeight;
  /// <summary>
  /// The canvas size the pixels were fitted for. A width of 0 forces a rebuild.
  /// </summary>
  int    _patternCanvasWidth, _patternCanvasHeight;

  /// <summary>The resized copy the dab paints from — rebuilt when the pattern or the canvas changes.</summary>
  Bitmap _patternFitted;

  /// <summary>
  /// The sines the shape offset and the pattern's own turn are stamped with, recomputed only when
  /// the angle changes.
  /// </summary>
  double _shapeTurnSin;
  double _maskTurnSin, _patternSin;

  /// <summary>The cosines that go with the sines above, and the angle each was last taken for.</summary>
  double _shapeTurnFor = double.NaN, _shapeTurnCos = 1;
  /// <summary>
  /// NaN never equals an angle, so the first Turn call always computes the values.
  /// </summary>
  double _maskTurnFor = double.NaN, _maskTurnCos = 1;
  double _patternCos = 1, _patternCosFor = double.NaN;

  /// <summary>The image a paint dab takes its colours from, or null for the plain colour.</summary>
  public Bitmap Pattern
  {
    get => _pattern;
    set
    {
      // The same bitmap changes nothing. A new one drops the cached pixels and the fitted copy;
      // the zero canvas width forces EnsurePattern to rebuild.
      if (_pattern == value) return;
      _pattern = value;
      _patternPixels = null;
      _patternCanvasWidth = 0;
      if (_patternFitted != null) { _patternFitted.Dispose(); _patternFitted = null; }
    }
  }

  /// <summary>How the pattern is turned inside the dab, in radians.</summary>
  public double PatternAngle { get; set; }

  /// <summary>How far the pattern is shifted, in dab radii.</summary>
  public double PatternPanX { get; set; }
  public double PatternPanY { get; set; }

  /// <summary>How far the mask is shifted, in pixels.</summary>
  public double MaskPanX { get; set; }
  public double MaskPanY { get; set; }

  /// <summary>How much the pattern is enlarged inside the dab.</summary>
  public double PatternScale { get; set; } = 1;

  /// <summary>The resized pattern, as last prepared for a canvas.</summary>
  public Bitmap FittedPattern => _patternFitted;

  /// <summary>Where the pattern is shown on screen, for painting it through a screen window.</summary>
  public RectangleF PatternFit { get; set; }

  public int PatternWidth => _patternWidth;
  public int PatternHeight => _patternHeight;

  public void PrepareFor(int canvasWidth, int canvasHeight) => EnsurePattern(canvasWidth, canvasHeight);

  /// <summary>A pattern is placed by its aspect and its <i>own</i> size, not the canvas's.</summary>
  void EnsurePattern(int canvasWidth, int canvasHeight)
  {
    if (_pattern == null) { _patternPixels = null; return; }

    // Reused only for the same canvas size.
    if (_patternPixels != null && _patternCanvasWidth == canvasWidth && _patternCanvasHeight == canvasHeight)
      return;

    _patternPixels = null;
    _patternCanvasWidth = canvasWidth; _patternCanvasHeight = canvasHeight;

    // The resized copy belongs to the canvas size, so a new canvas must not reuse it.
    if (_patternFitted != null) { _patternFitted.Dispose(); _patternFitted = null; }

    try
    {
      // The pattern is shrunk, never enlarged, so its longest side fits the canvas's longest side,
      // with a floor of 8. A 4000 x 2000 pattern on a 1024 canvas becomes 1024 x 512.
      int longest = Math.Max(_pattern.Width, _pattern.Height);
      int target = Math.Max(8, Math.Max(canvasWidth, canvasHeight));
      double factor = longest > target ? (double)target / longest : 1;
      int textureWidth  = Math.Max(1, (int)Math.Round(_pattern.Width  * factor));
      int textureHeight = Math.Max(1, (int)Math.Round(_pattern.Height * factor));

      var resized = new Bitmap(textureWidth, textureHeight, PixelFormat.Format32bppArgb);
      using (Graphics graphics = Graphics.FromImage(resized))
      {
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode   = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        graphics.DrawImage(_pattern, new Rectangle(0, 0, textureWidth, textureHeight));
      }

      BitmapData tileData = resized.LockBits(new Rectangle(0, 0, textureWidth, textureHeight),
        ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      try
      {
        // Rows packed with no stride padding, 4 bytes per texel in BGRA order.
        byte[] pixels = new byte[textureWidth * textureHeight * 4];
        for (int y = 0; y < textureHeight; y++)
          Marshal.Copy(tileData.Scan0 + y * tileData.Stride, pixels, y * textureWidth * 4, textureWidth * 4);

        _patternPixels  = pixels;
        _patternWidth   = textureWidth;
        _patternHeight  = textureHeight;
        _patternFitted  = resized;
      }
      finally { resized.UnlockBits(tileData); }
    }
    catch
    {
      // On failure the pattern is treated as absent, so dabs use the plain colour.
      _patternPixels = null;
      if (_patternFitted != null) { _patternFitted.Dispose(); _patternFitted = null; }
    }
  }

  /// <summary>
  /// Caches cos and sin of -angle against the angle they were taken for, so repeated calls with the
  /// same angle skip the trigonometry.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  static void Turn(double angle, ref double had, ref double cos, ref double sin, out double c, out double s)
  {
    if (angle != had)
    {
      had = angle;
      cos = Math.Cos(-angle);
      sin = Math.Sin(-angle);
    }
    c = cos;
    s = sin;
  }

  /// <summary>
  /// The pattern colour under an offset from the dab's centre: the offset is turned with the dab,
  /// scaled, turned with the pattern and shifted, then read from the pattern, which repeats.
  /// </summary>
  public bool TryPatternInDab(double dx, double dy, double radius, out byte b, out byte g, out byte r,
    bool aimed = true, double shapeTurn = double.NaN, double patternTurn = double.NaN)
  {
    b = g = r = 0;
    // Written as !(radius >= .5) so a NaN radius is rejected too.
    if (_patternPixels == null || !(radius >= .5)) return false;

    if (double.IsNaN(shapeTurn))
      shapeTurn = aimed ? (Mode == BrushMode.Clone ? CloneCanvasAngle : MaskCanvasAngle) : 0;

    double diameter = radius * 2;
    // Canvas pixels per pattern texel. The larger ratio makes the pattern cover the dab and
    // overflow along the other axis. A 64-pixel diameter on a 128 x 64 pattern gives max(0.5, 1) =
    // 1.
    double perTexel = Math.Max(diameter / _patternWidth, diameter / _patternHeight);
    if (!(perTexel > 0)) return false;

    double ex = dx, ey = dy;
    if (shapeTurn != 0)
    {
      double cos = Math.Cos(-shapeTurn), sin = Math.Sin(-shapeTurn);
      double tx = ex * cos - ey * sin;
      ey = ex * sin + ey * cos;
      ex = tx;
    }

    // Dividing the offset enlarges the pattern: at scale 2, texels are read from half as far out.
    if (PatternScale > 0 && PatternScale != 1) { ex /= PatternScale; ey /= PatternScale; }

    double turn = double.IsNaN(patternTurn) ? (aimed ? PatternAngle : 0) : patternTurn;
    if (turn != 0)
    {
      if (_patternCosFor != turn)
      {
        _patternCos = Math.Cos(-turn);
        _patternSin = Math.Sin(-turn);
        _patternCosFor = turn;
      }
      double tx = ex * _patternCos - ey * _patternSin;
      ey = ex * _patternSin + ey * _patternCos;
      ex = tx;
    }

    // Pan is in dab radii, so it scales with the brush.
    ex -= PatternPanX * radius;
    ey -= PatternPanY * radius;

    // The row is counted back from the pattern's last row, so ey = radius lands on row Height,
    // anchoring the pattern at that edge.
    int px = (int)Math.Floor((ex + radius) / perTexel);
    int py = (int)Math.Floor(_patternHeight - (radius - ey) / perTexel);
    // A point exactly on the far edge would index one past the end. It is folded back before
    // wrapping so it does not jump to row or column 0.
    if (px == _patternWidth) px = _patternWidth - 1;
    if (py == _patternHeight) py = _patternHeight - 1;
    px = Wrapped(px, _patternWidth);
    py = Wrapped(py, _patternHeight);

    int o = (py * _patternWidth + px) * 4;
    b = _patternPixels[o];
    g = _patternPixels[o + 1];
    r = _patternPixels[o + 2];
    return true;
  }

  /// <summary>One texel of the pattern, which repeats in both directions.</summary>
  public bool TryPatternTile(int x, int y, out byte b, out byte g, out byte r)
  {
    b = g = r = 0;
    if (_patternPixels == null) return false;

    int o = (Wrapped(y, _patternHeight) * _patternWidth + Wrapped(x, _patternWidth)) * 4;
    b = _patternPixels[o];
    g = _patternPixels[o + 1];
    r = _patternPixels[o + 2];
    return true;
  }

  /// <summary>The pattern colour at a screen point inside <see cref="PatternFit"/>.</summary>
  public bool TryPatternScreenPixel(double screenX, double screenY, out byte b, out byte g, out byte r)
  {
    b = g = r = 0;
    if (_patternPixels == null) return false;
    // A fit under one screen pixel on either side has nothing to read.
    if (PatternFit.Width < 1f || PatternFit.Height < 1f) return false;

    double fx = (screenX - PatternFit.X) / PatternFit.Width;
    double fy = (screenY - PatternFit.Y) / PatternFit.Height;
    // Outside the fitted rectangle the pattern does not repeat; the texel gets no pattern colour.
    if (fx < 0 || fx >= 1 || fy < 0 || fy >= 1) return false;

    return TryPatternTile((int)(fx * _patternWidth), (int)(fy * _patternHeight), out b, out g, out r);
  }

  #endregion

  /// <summary>What the stroke lays down.</summary>
  public BrushMode Mode { get; set; }

  /// <summary>An alpha shape the dab's coverage is multiplied by.</summary>
  public AlphaMask Mask { get; set; }

  /// <summary>How the mask is turned, in radians.</summary>
  public double MaskAngle { get; set; }

  /// <summary>How the mask is aimed on the canvas, in radians.</summary>
  public double MaskCanvasAngle { get; set; }

  /// <summary>How the cloned footprint is turned, in radians.</summary>
  public double CloneAngle { get; set; }

  /// <summary>How the cloned footprint is aimed on the canvas, in radians.</summary>
  public double CloneCanvasAngle { get; set; }

  public bool CloneAligned { get; set; } = true;

  /// <summary>Restores the original image instead of painting.</summary>
  public bool Erasing { get; set; }

  /// <summary>What hides parts of the model from the view, and where model points land on screen.</summary>
  public Occlusion Visible { get; set; }

  /// <summary>Whether a dab running off one edge of the image comes back in at the other.</summary>
  public bool Wrap { get; set; } = true;

  /// <summary>The plain colour a paint dab lays down.</summary>
  public Color Color { get; set; } = Color.Red;

  #region The shapes

  public BrushShape Shape { get; set; }
  public bool       Square => Shape == BrushShape.Square;
  public bool       Blur { get; set; }

  /// <summary>When off, a blur works on the difference from the original image rather than on the image itself.</summary>
  public bool BlurSource { get; set; } = true;

  /// <summary>How much of the radius is fully covered before the edge starts to fall off.</summary>
  public double Hardness { get; set; } = 0.5;

  /// <summary>
  /// Stores the change from the original as a byte centred on 128, halved to fit. 200 over 100
  /// gives 178; 50 over 150 gives 78.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  static byte PaintOnly(byte now, byte was) =>
    (byte)((now >= was ? (now - was) >> 1 : -((was - now) >> 1)) + 128);

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  static byte PaintOver(byte blurred, byte was)
  {
    // The inverse of PaintOnly, doubling the offset back: 178 over 100 gives 200. The halving
    // drops the low bit, so a difference of 101 comes back as 100.
    int restored = was + ((blurred - 128) << 1);
    return (byte)(restored < 0 ? 0 : restored > 255 ? 255 : restored);
  }

  #endregion

  #region Pressure

  public double Pressure { get; set; } = 1.0;

  public bool PressureDrivesFlow { get; set; }
  public bool PressureDrivesOpacity { get; set; }
  public bool PressureDrivesRadius { get; set; }

  /// <summary>Pressure as the brush sees it: a reading outside 0 to 1 counts as a full push.</summary>
  double Pressed => Pressure < 0 || Pressure > 1 ? 1.0 : Pressure;

  #endregion

  /// <summary>Radius of the dab, in pixels — the size the brush was given.</summary>
  public int RadiusPixels { get; set; } = 32;

  /// <summary>
  /// The radius a dab is actually drawn at — <see cref="RadiusPixels"/> when pressure leaves
  /// size alone, scaled by pressure when <see cref="PressureDrivesRadius"/> is on.
  /// </summary>
  public int EffectiveRadiusPixels => Math.Max(1,
    PressureDrivesRadius ? (int)Math.Round(RadiusPixels * Pressed) : RadiusPixels);

  /// <summary>
  /// The unrounded radius, at least 0.5, so nothing divides by a zero radius.
  /// </summary>
  public double EffectiveRadius => Math.Max(.5,
    PressureDrivesRadius ? RadiusPixels * Pressed : RadiusPixels);

  /// <summary>The model beneath the canvas, for knowing which texels a dab may reach.</summary>
  internal UvSurface Surface { get; set; }

  /// <summary>
  /// What the current dab's centre lays over, set by the stroke that owns the dab.
  /// </summary>
  internal Point3d DabCentre  { get; set; }
  internal Vector3d DabUStep  { get; set; }
  internal Vector3d DabVStep  { get; set; }
  /// <summary>
  /// Unset means the dab is not on the model, and seam gathering and model reach stay off.
  /// </summary>
  internal Plane DabFrame { get; set; } = Plane.Unset;

  /// <summary>Radius of one dab in world units.</summary>
  internal double WorldRadius { get; set; }

  /// <summary>
  /// The frame on the model the clone source is taken around — set by the stroke. Unset unless
  /// the paint goes on the model.
  /// </summary>
  internal Plane CloneSourceFrame { get; set; } = Plane.Unset;

  /// <summary>How opaque the stroke is at the centre of the dab.</summary>
  public double Opacity { get; set; } = 1.0;

  /// <summary>How much each dab lays down — the knob that builds strength gradually.</summary>
  public double Flow { get; set; } = 0.6;

  /// <summary>
  /// How far along the stroke, as a fraction of the dab's diameter, one dab lands from the last.
  /// </summary>
  public double Spacing { get; set; } = 0.25;

  /// <summary>The blur's reach as a share of the dab's radius.</summary>
  const double BlurReach = .25;

  /// <summary>The widest the feather of a blurred footprint may get, in texels.</summary>
  const int FootprintFeather = 16;

  #region The dab

  /// <summary>
  /// Paints one dab centred on a UV point. In clone mode the source is the given UV offset away,
  /// or, on the model, the texels gathered around <see cref="CloneSourceFrame"/>.
  /// </summary>
  public void Dab(PaintCanvas canvas, double u, double v, bool scalarChannel,
    double cloneOffsetU = 0, double cloneOffsetV = 0)
  {
    int width = canvas.Width, height = canvas.Height;
    int cx = UvToPixelX(u, width), cy = UvToPixelY(v, height);
    double radius = EffectiveRadius;
    // Hardness is clamped to 0..1. Radius 20 at hardness 0.5 gives a full core out to 10 and a
    // 10-pixel ramp.
    double inner = radius * Math.Max(0, Math.Min(1, Hardness));
    double ramp = radius - inner;

    int offsetX = 0, offsetY = 0;
    if (Mode == BrushMode.Clone)
    {
      // V is negated because image rows run downward while V runs upward.
      offsetX = (int)Math.Round(cloneOffsetU * width);
      offsetY = (int)Math.Round(-cloneOffsetV * height);
    }

    byte blue = Color.B, green = Color.G, red = Color.R;
    if (scalarChannel)
    {
      byte grey = Luminance(Color.R, Color.G, Color.B);
      red = green = blue = grey;
    }

    EnsurePattern(width, height);
    byte[] pattern = Mode == BrushMode.Clone ? null : _patternPixels;
    byte[] pixels = canvas.Pixels;
    byte[] strokeBase = canvas.StrokeBase;
    byte[] strokeAlpha = canvas.StrokeAlpha;
    // The per-stroke ceiling applies only when both stroke buffers exist at the canvas's size.
    // Otherwise dabs blend straight onto the pixels and overlaps build up.
    bool ceiling = strokeBase != null && strokeAlpha != null &&
      strokeBase.Length == pixels.Length && strokeAlpha.Length == width * height;

    double pressed = Pressed;
    double flow = Flow * (PressureDrivesFlow ? pressed : 1);
    double opacity = Math.Max(0, Math.Min(1, Opacity * (PressureDrivesOpacity ? pressed : 1)));

    double shapeAngle = Mode == BrushMode.Clone ? CloneCanvasAngle : MaskCanvasAngle;
    // Only a mask or a square shows a turn; a round dab looks the same at any angle.
    bool turned = shapeAngle != 0 && (Mask != null || Square);
    double turnCos = 1, turnSin = 0;
    if (turned)
    {
      turnCos = Math.Cos(-shapeAngle);
      turnSin = Math.Sin(-shapeAngle);
    }

    // A turned square reaches its corners at radius * sqrt(2). Radius 10 gives ceil(14.14) = 15,
    // while a round dab gives ceil(10.5) = 11.
    int reach = (int)Math.Ceiling(turned && Square ? radius * Math.Sqrt(2) : radius + .5);
    // The largest surface distance a texel may have and still be in the dab; a square allows its
    // corner.
    double furthest = Square ? radius * Math.Sqrt(2) : radius;

    bool gathered = Surface != null && WorldRadius > 0;
    // Texels more than twice the world radius from the dab centre are skipped. The limit is
    // squared to avoid a root per texel.
    double keepoutSquared = gathered ? WorldRadius * 2 * (WorldRadius * 2) : 0;
    // Seam handling needs a valid frame and wrapping off; a wrapping canvas is painted flat.
    bool onModel = gathered && DabFrame.IsValid && !Wrap;
    if (onModel) reach = ModelReach(reach, width, height, turned && Square);

    // Where the dab lands on screen, and how far from there a texel may land and still be part of it.
    bool screenTest = gathered && Visible != null && DabFrame.IsValid;
    double screenX = 0, screenY = 0, screenLimit = 0;
    if (screenTest)
    {
      Point3d alongX = DabFrame.Origin + DabFrame.XAxis * WorldRadius;
      Point3d alongY = DabFrame.Origin + DabFrame.YAxis * WorldRadius;
      double xScreenX = 0, xScreenY = 0, yScreenX = 0, yScreenY = 0;
      Point3d centrePoint = DabCentre;
      screenTest = Visible.TryScreen(centrePoint.X, centrePoint.Y, centrePoint.Z, out screenX, out screenY)
        && Visible.TryScreen(alongX.X, alongX.Y, alongX.Z, out xScreenX, out xScreenY)
        && Visible.TryScreen(alongY.X, alongY.Y, alongY.Z, out yScreenX, out yScreenY);
      if (screenTest)
      {
        double ax = xScreenX - screenX, ay = xScreenY - screenY;
        double bx = yScreenX - screenX, by = yScreenY - screenY;
        double aa = ax * ax + ay * ay, bb = bx * bx + by * by, ab = ax * bx + ay * by;
        double halfDifference = (aa - bb) * .5;
        // The largest on-screen length of one world radius in any direction. Axes landing at (10,
        // 0) and (0, 5) give aa = 100, bb = 25, ab = 0 and sqrt(62.5 + 37.5) = 10.
        double longest = Math.Sqrt((aa + bb) * .5 + Math.Sqrt(halfDifference * halfDifference + ab * ab));
        // With the dab under a pixel across on screen, the screen test is turned off.
        if (longest < 1) screenTest = false;
        else
        {
          double limit = longest * ScreenSlack;
          if (Square) limit *= Math.Sqrt(2);
          screenLimit = limit * limit;
        }
      }
    }

    bool maskTurned = Mask != null && MaskCanvasAngle != 0;
    double maskCos = 1, maskSin = 0;
    if (maskTurned)
    {
      maskCos = Math.Cos(-MaskCanvasAngle);
      maskSin = Math.Sin(-MaskCanvasAngle);
    }

    // When a wrapping dab crosses an edge, its texels land on the far side, so the whole width or
    // height is recorded and marked dirty.
    bool wrapX = Wrap && (cx - reach < 0 || cx + reach >= width);
    bool wrapY = Wrap && (cy - reach < 0 || cy + reach >= height);
    int x0 = wrapX ? 0 : cx - reach, x1 = wrapX ? width - 1 : cx + reach;
    int y0 = wrapY ? 0 : cy - reach, y1 = wrapY ? height - 1 : cy + reach;
    int side = reach * 2 + 1;

    // Texels found across a seam can lie anywhere on the image, so the box widens to hold them.
    bool acrossSeam = GatherAcrossSeam(width, height, cx, cy, reach);
    if (acrossSeam)
    {
      if (_seamMinX < x0) x0 = _seamMinX;
      if (_seamMinY < y0) y0 = _seamMinY;
      if (_seamMaxX > x1) x1 = _seamMaxX;
      if (_seamMaxY > y1) y1 = _seamMaxY;
    }

    // Recorded before any pixel changes, covering every texel this dab may touch.
    canvas.RecordForUndo(x0, y0, x1, y1);

    byte[] original = canvas.Original;
    bool erasing = Erasing && original != null && original.Length == pixels.Length;
    // Cloning reads the stroke's starting copy when there is one, so a stroke does not clone what
    // it has just painted.
    byte[] cloneFrom = strokeBase != null && strokeBase.Length == pixels.Length ? strokeBase : pixels;

    // The blur handles the whole dab itself, then returns after marking the box dirty.
    if (Blur && !erasing && Mode == BrushMode.Paint)
    {
      BlurDab(canvas, cx, cy, radius, reach, inner, ramp, flow, ceiling, strokeAlpha, opacity,
        turned, turnCos, turnSin, scalarChannel);
      canvas.MarkDirty(x0, y0, x1, y1);
      return;
    }

    if (onModel)
    {
      // World units per pixel at the current radius, used by SeamOffset.
      _seamWorldPerPixel = WorldRadius / radius;
      TakeFrameApart(width, height);
    }

    // Zero means the flat offset clone below; a successful gather sets it.
    _cloneSide = 0;
    if (onModel && Mode == BrushMode.Clone && !erasing)
      GatherCloneSource(cloneFrom, width, height, reach);

    int seamMargin = onModel ? 0 : (int)(radius * .5) + 1;
    Point3d centre = DabCentre;
    // The row base is cached because the walk is row-major, so it changes once per row.
    int rowOf = int.MinValue, rowBase = 0;
    double cloneCos = Math.Cos(-CloneCanvasAngle), cloneSin = Math.Sin(-CloneCanvasAngle);

    // The first pass walks the square around the centre; the second the texels found across a seam.
    for (int pass = 0; pass < (acrossSeam ? 2 : 1); pass++)
    {
      int count = pass == 0 ? side * side : _seamGather.Count;
      for (int k = 0; k < count; k++)
      {
        int x, y;
        double dx, dy, away = 0;
        if (pass == 0)
        {
          // k runs row by row over the side x side square. With reach 2, side is 5, and k = 7 is
          // step (0, -1).
          int stepX = k % side - reach, stepY = k / side - reach;
          dx = stepX; dy = stepY;

          y = cy + stepY;
          if (Wrap) y = Wrapped(y, height);
          else if (y < 0 || y >= height) continue;
          x = cx + stepX;
          if (Wrap) x = Wrapped(x, width);
          else if (x < 0 || x >= width) continue;

          if (gathered)
          {
            if (y != rowOf) { rowOf = y; rowBase = Surface.RowBase(y); }
            if (Surface.FartherThan(rowBase, x, centre.X, centre.Y, centre.Z, keepoutSquared)) continue;
          }
          if (OutOfSight(x, y)) continue;

          if (onModel)
          {
            // On the model, dx and dy become the texel's place in the dab frame, so distance
            // follows the surface rather than the image.
            SeamOffset(x, y, out dx, out dy, out double seamAway);
            if (seamAway > furthest) continue;
            away = seamAway;
          }
        }
        else
        {
          int packed = _seamGather[k];
          // Gathered texels pack x into the low 16 bits and y above them.
          x = packed & 0xFFFF; y = packed >> 16;

          // Texels the square walk has already reached.
          int fromX = Math.Abs(x - cx), fromY = Math.Abs(y - cy);
          if (fromX <= reach + seamMargin && fromY <= reach + seamMargin) continue;
          if (!SeamOffset(x, y, out dx, out dy, out double seamAway)) continue;
          away = seamAway;
          if (seamAway > furthest || OutOfSight(x, y)) continue;
        }

        if (screenTest && ScreenFar(x, y, screenX, screenY, screenLimit)) continue;

        double ex = dx, ey = dy;
        if (turned) { double tx = ex * turnCos - ey * turnSin; ey = ex * turnSin + ey * turnCos; ex = tx; }
        // Chebyshev distance for a square, Euclidean for a circle.
        double dist = Square ? Math.Max(Math.Abs(ex), Math.Abs(ey)) : Math.Sqrt(ex * ex + ey * ey);
        if (dist > radius) continue;

        double coverage = Falloff(dist, inner, ramp);
        if (Mask != null)
        {
          double mx = dx, my = dy;
          if (maskTurned) { double tx = mx * maskCos - my * maskSin; my = mx * maskSin + my * maskCos; mx = tx; }
          // The mask is sampled in -1..1 dab space after the pan, which is in pixels.
          coverage *= Mask.Sample((mx - MaskPanX) / radius, (my - MaskPanY) / radius);
        }

        double amount = flow * coverage;
        if (amount <= 0) continue;
        if (amount > 1) amount = 1;
        double keep = 1 - amount;

        int o = (y * width + x) * 4;
        byte pb = blue, pg = green, pr = red;
        if (erasing)
        {
          pb = original[o]; pg = original[o + 1]; pr = original[o + 2];
        }
        else if (Mode == BrushMode.Clone)
        {
          if (_cloneSide > 0)
          {
            double sx = dx, sy = dy;
            double flat = Math.Sqrt(dx * dx + dy * dy);
            // A texel whose surface distance exceeds its in-plane distance is read further out by
            // that ratio. In-plane 3 and surface 4 read at 4/3 of the offset.
            if (flat > 1e-9 && away > flat)
            {
              double stretch = away / flat;
              sx = dx * stretch;
              sy = dy * stretch;
            }
            if (CloneCanvasAngle != 0)
            {
              double tx = sx * cloneCos - sy * cloneSin;
              sy = sx * cloneSin + sy * cloneCos;
              sx = tx;
            }

            int gx = _cloneHalf + (int)Math.Round(sx), gy = _cloneHalf + (int)Math.Round(sy);
            if (gx < 0 || gx >= _cloneSide || gy < 0 || gy >= _cloneSide) continue;
            int j = gy * _cloneSide + gx;
            // Holes the gather could not fill leave the texel unpainted.
            if (!_cloneHave[j]) continue;
            pb = _cloneGrid[j * 3]; pg = _cloneGrid[j * 3 + 1]; pr = _cloneGrid[j * 3 + 2];
          }
          else
          {
            double sx = dx, sy = dy;
            if (CloneCanvasAngle != 0)
            {
              sx = dx * cloneCos - dy * cloneSin;
              sy = dx * cloneSin + dy * cloneCos;
            }
            int srcX = cx + offsetX + (int)Math.Round(sx);
            int srcY = cy + offsetY + (int)Math.Round(sy);
            if (Wrap)
            {
              srcX = Wrapped(srcX, width);
              srcY = Wrapped(srcY, height);
            }
            else if (srcX < 0 || srcX >= width || srcY < 0 || srcY >= height) continue;

            int s = (srcY * width + srcX) * 4;
            pb = cloneFrom[s]; pg = cloneFrom[s + 1]; pr = cloneFrom[s + 2];
          }
          if (scalarChannel) { byte grey = Luminance(pr, pg, pb); pr = pg = pb = grey; }
        }
        else if (pattern != null)
        {
          if (!TryPatternInDab(dx, dy, radius, out pb, out pg, out pr)) continue;
          if (scalarChannel) { byte grey = Luminance(pr, pg, pb); pr = pg = pb = grey; }
        }

        if (ceiling)
        {
          int index = y * width + x;
          double had = strokeAlpha[index] / 255.0;
          // Stroke alpha rises toward opacity * coverage by flow times the remaining gap, never
          // past it: cap 0.8, had 0.5 and flow 0.6 give 0.68. Colour mixes from the stroke's
          // starting copy, so crossing the stroke adds no opacity beyond the cap.
          double cap = opacity * coverage;
          if (had >= cap) continue;
          double now = had + flow * (cap - had);
          if (now > cap) now = cap;
          if (now <= had) continue;
          strokeAlpha[index] = (byte)(now * 255 + .5);
          double rest = 1 - now;
          pixels[o]     = Mix(pb, strokeBase[o], now, rest);
          pixels[o + 1] = Mix(pg, strokeBase[o + 1], now, rest);
          pixels[o + 2] = Mix(pr, strokeBase[o + 2], now, rest);
        }
        else
        {
          // Without the ceiling, each dab blends into the current pixel, so overlaps accumulate.
          pixels[o]     = Mix(pb, pixels[o], amount, keep);
          pixels[o + 1] = Mix(pg, pixels[o + 1], amount, keep);
          pixels[o + 2] = Mix(pr, pixels[o + 2], amount, keep);
        }
        // Every painted texel becomes fully opaque.
        pixels[o + 3] = 255;
      }
    }

    canvas.MarkDirty(x0, y0, x1, y1);
  }

  /// <summary>
  /// How much of a dab covers an offset from its centre, for drawing the brush outline and preview.
  /// </summary>
  public double PreviewCoverage(double dx, double dy, double radius, bool aimed = true)
  {
    if (!(radius >= .5)) return 0;

    double inner = radius * Math.Max(0, Math.Min(1, Hardness));
    double ramp = radius - inner;
    double shapeTurn = !aimed ? 0 : Mode == BrushMode.Clone ? CloneCanvasAngle : MaskCanvasAngle;

    double ex = dx, ey = dy;
    if (shapeTurn != 0 && (Mask != null || Square))
    {
      Turn(shapeTurn, ref _shapeTurnFor, ref _shapeTurnCos, ref _shapeTurnSin, out double cos, out double sin);
      double tx = ex * cos - ey * sin;
      ey = ex * sin + ey * cos;
      ex = tx;
    }

    double dist = Square ? Math.Max(Math.Abs(ex), Math.Abs(ey)) : Math.Sqrt(ex * ex + ey * ey);
    if (dist > radius) return 0;

    double coverage = Falloff(dist, inner, ramp);
    if (coverage <= 0 || Mask == null) return Math.Max(0, Math.Min(1, coverage));

    double mx = dx, my = dy;
    double maskTurn = aimed ? MaskCanvasAngle : 0;
    if (maskTurn != 0)
    {
      Turn(maskTurn, ref _maskTurnFor, ref _maskTurnCos, ref _maskTurnSin, out double cos, out double sin);
      double tx = mx * cos - my * sin;
      my = mx * sin + my * cos;
      mx = tx;
    }
    // The mask pan applies only to the aimed preview.
    if (aimed) { mx -= MaskPanX; my -= MaskPanY; }

    coverage *= Mask.Sample(mx / radius, my / radius);
    return Math.Max(0, Math.Min(1, coverage));
  }

  #endregion

  #region Painting a coverage map

  /// <summary>The clone a coverage map paints from.</summary>
  public struct CloneWindow
  {
    public bool Active;
    public int Dx;
    public int Dy;
    public int CentreX;
    public int CentreY;
    public double Angle;
    public Plane MiddleFrame;
    public Plane SourceFrame;
    public double WorldPerPixel;
  }

  /// <summary>Where each texel of a coverage map lands on screen, for painting the pattern through it.</summary>
  public struct PatternWindow
  {
    public bool Active;
    public short[] ScreenX;
    public short[] ScreenY;
    public double BoxX;
    public double BoxY;
  }

  /// <summary>
  /// Paints, clones or blurs through a coverage map laid over the canvas at (<paramref name="x0"/>,
  /// <paramref name="y0"/>), one byte of coverage per texel.
  /// </summary>
  public void FillCoverage(PaintCanvas canvas, byte[] coverage, int x0, int y0, int cw, int ch,
    bool scalarChannel, CloneWindow clone = default, PatternWindow patternWindow = default)
  {
    if (coverage == null || cw < 1 || ch < 1) return;

    // Recorded before the map changes any pixel.
    canvas.RecordForUndo(x0, y0, x0 + cw - 1, y0 + ch - 1);
    if (Blur && !Erasing && Mode == BrushMode.Paint)
      BlurCoverage(canvas, coverage, x0, y0, cw, ch, scalarChannel);
    else
      PaintCoverage(canvas, coverage, x0, y0, cw, ch, scalarChannel, clone, patternWindow);
    canvas.MarkDirty(x0, y0, x0 + cw - 1, y0 + ch - 1);
  }

  void PaintCoverage(PaintCanvas canvas, byte[] coverage, int x0, int y0, int cw, int ch,
    bool scalarChannel, CloneWindow clone, PatternWindow patternWindow)
  {
    int width = canvas.Width;
    byte[] pixels = canvas.Pixels;
    byte[] original = canvas.Original;
    bool erasing = Erasing && original != null && original.Length == pixels.Length;

    byte blue = Color.B, green = Color.G, red = Color.R;
    if (scalarChannel)
    {
      byte grey = Luminance(Color.R, Color.G, Color.B);
      red = green = blue = grey;
    }

    EnsurePattern(canvas.Width, canvas.Height);
    // A clone window takes precedence over the pattern.
    byte[] pattern = clone.Active ? null : _patternPixels;
    double opacity = Math.Max(0, Math.Min(1, Opacity));
    byte[] strokeBase = canvas.StrokeBase;
    byte[] cloneFrom = strokeBase != null && strokeBase.Length == pixels.Length ? strokeBase : pixels;

    bool cloning = clone.Active && !erasing && Mode == BrushMode.Clone;
    double cos = 1, sin = 0;
    if (cloning && clone.Angle != 0)
    {
      cos = Math.Cos(-clone.Angle);
      sin = Math.Sin(-clone.Angle);
    }

    int height = canvas.Height;
    // The model-aware clone is used only when a gather could be made for the covered texels;
    // otherwise the flat offset clone below is used.
    bool onModel = cloning && WindowCloneOnModel(cloneFrom, coverage, x0, y0, cw, ch, width, height, clone);

    for (int row = 0; row < ch; row++)
      for (int col = 0; col < cw; col++)
      {
        byte c = coverage[row * cw + col];
        if (c == 0) continue;
        // Coverage 255 at opacity 0.5 gives 0.5. Zero coverage is skipped before any work.
        double amount = opacity * (c / 255.0);
        if (amount <= 0) continue;
        if (amount > 1) amount = 1;
        double keep = 1 - amount;

        int o = ((y0 + row) * width + x0 + col) * 4;
        byte pb = blue, pg = green, pr = red;
        if (erasing)
        {
          pb = original[o]; pg = original[o + 1]; pr = original[o + 2];
        }
        else if (onModel)
        {
          if (!WindowCloneTexel(x0 + col, y0 + row, clone, out pb, out pg, out pr)) continue;
          if (scalarChannel) { byte grey = Luminance(pr, pg, pb); pr = pg = pb = grey; }
        }
        else if (cloning)
        {
          double ox = x0 + col - clone.CentreX;
          double oy = y0 + row - clone.CentreY;
          if (clone.Angle != 0)
          {
            double tx = ox * cos - oy * sin;
            oy = ox * sin + oy * cos;
            ox = tx;
          }
          int srcX = clone.CentreX + clone.Dx + (int)Math.Round(ox);
          int srcY = clone.CentreY + clone.Dy + (int)Math.Round(oy);
          // Source texels off the canvas are skipped; this path never wraps.
          if (srcX < 0 || srcX >= width || srcY < 0 || srcY >= height) continue;

          int s = (srcY * width + srcX) * 4;
          pb = cloneFrom[s]; pg = cloneFrom[s + 1]; pr = cloneFrom[s + 2];
          if (scalarChannel) { byte grey = Luminance(pr, pg, pb); pr = pg = pb = grey; }
        }
        else if (pattern != null)
        {
          if (!patternWindow.Active || patternWindow.ScreenX == null) continue;
          int k = row * cw + col;
          if (!TryPatternScreenPixel(patternWindow.BoxX + patternWindow.ScreenX[k],
            patternWindow.BoxY + patternWindow.ScreenY[k], out pb, out pg, out pr)) continue;
          if (scalarChannel) { byte grey = Luminance(pr, pg, pb); pr = pg = pb = grey; }
        }

        // Blended against the current pixel with no stroke ceiling; alpha is left as it is.
        pixels[o]     = (byte)(pixels[o]     * keep + pb * amount + .5);
        pixels[o + 1] = (byte)(pixels[o + 1] * keep + pg * amount + .5);
        pixels[o + 2] = (byte)(pixels[o + 2] * keep + pr * amount + .5);
      }

    // Clears the gather, so later WindowCloneTexel calls return false.
    if (onModel) EndWindowClone();
  }

  #endregion

  #region The blur

  /// <summary>
  /// Blurs the canvas under one dab in place. On the model the seam-aware blur is tried first;
  /// otherwise a box filter runs over the square around the dab, averaging only texels that
  /// belong to the dab's part of the surface.
  /// </summary>
  void BlurDab(PaintCanvas canvas, int cx, int cy, double r, int reach, double inner, double ramp,
    double flow, bool ceiling, byte[] strokeAlpha, double ceilingValue,
    bool turned, double turnCos, double turnSin, bool scalarChannel)
  {
    int width = canvas.Width, height = canvas.Height;
    byte[] canvasPixels = canvas.Pixels;
    // The blur reaches a quarter of the radius, at least 1: radius 20 gives 5.
    int blurReach = Math.Max(1, (int)Math.Round(r * BlurReach));

    // Without BlurSource only the paint laid over the original is blurred.
    byte[] source = canvas.Original;
    bool fromSource = !BlurSource && source != null && source.Length == canvasPixels.Length;

    if (BlurAcrossSeams(canvas, cx, cy, r, reach, blurReach, inner, ramp,
      flow, ceiling, strokeAlpha, ceilingValue, turned, turnCos, turnSin, scalarChannel))
      return;

    bool gathered = Surface != null && WorldRadius > 0;
    double keepoutSquared = gathered ? WorldRadius * 2 * (WorldRadius * 2) : 0;
    // Clipped to the canvas; the flat blur does not wrap.
    int x0 = Math.Max(0, cx - reach - blurReach), x1 = Math.Min(width - 1, cx + reach + blurReach);
    int y0 = Math.Max(0, cy - reach - blurReach), y1 = Math.Min(height - 1, cy + reach + blurReach);
    int sw = x1 - x0 + 1, sh = y1 - y0 + 1;
    // A window under 2 texels on a side is left alone.
    if (sw < 2 || sh < 2) return;

    var values = new byte[sw * sh];
    var scratch = new byte[sw * sh];
    byte[] changed = null;
    if (fromSource)
    {
      changed = new byte[sw * sh];
      for (int row = 0; row < sh; row++)
        for (int col = 0; col < sw; col++)
        {
          int o = ((y0 + row) * width + x0 + col) * 4;
          if (canvasPixels[o] != source[o] || canvasPixels[o+1] != source[o+1] ||
            canvasPixels[o+2] != source[o+2]) changed[row * sw + col] = 255;
        }
    }

    var valid    = new byte[sw * sh];
    var weight   = gathered ? new byte[sw * sh] : null;
    // Validity uses a keep-out widened by (reach + blurReach) / reach, so the filter can read
    // beyond the dab. Reach 20 with blur 5 gives 1.25, and 1.5625 on the squared limit.
    double outerReach = reach > 0 ? (double)(reach + blurReach) / reach : 1;
    double keepoutFrontier = keepoutSquared * outerReach * outerReach;
    for (int row = 0; row < sh; row++)
      for (int col = 0; col < sw; col++)
        valid[row * sw + col] =
          (gathered && Surface.FartherThan(x0 + col, y0 + row, DabCentre, keepoutFrontier)) ||
          OutOfSight(x0 + col, y0 + row) ? (byte)0 : (byte)255;
    // The changed mask is feathered so the blend fades in at the painted edge instead of stopping
    // hard.
    if (fromSource)
      FeatherFootprint(changed, valid, sw, sh, blurReach, scratch, weight ?? new byte[sw * sh]);

    for (int channel = 0; channel < 3; channel++)
    {
      for (int row = 0; row < sh; row++)
        for (int col = 0; col < sw; col++)
          values[row * sw + col] = fromSource
            ? PaintOnly(canvasPixels[((y0 + row) * width + x0 + col) * 4 + channel],
                        source      [((y0 + row) * width + x0 + col) * 4 + channel])
            : canvasPixels[((y0 + row) * width + x0 + col) * 4 + channel];
      // On the model only valid texels feed the average. Off it, one plain box runs over the
      // window.
      if (gathered) BoxValid(values, valid, sw, sh, blurReach, scratch, weight);
      else { BoxLines(values, scratch, sw, sh, blurReach, true); BoxLines(scratch, values, sw, sh, blurReach, false); }

      for (int dy = -reach; dy <= reach; dy++)
      {
        int y = cy + dy;
        if (y < y0 || y > y1) continue;
        for (int dx = -reach; dx <= reach; dx++)
        {
          int x = cx + dx;
          if (x < x0 || x > x1) continue;
          if (gathered && Surface.FartherThan(x, y, DabCentre, keepoutSquared)) continue;
          if (OutOfSight(x, y)) continue;

          double ex = dx, ey = dy;
          if (turned) { double wx = ex * turnCos - ey * turnSin; ey = ex * turnSin + ey * turnCos; ex = wx; }
          double dist = Square ? Math.Max(Math.Abs(ex), Math.Abs(ey)) : Math.Sqrt(ex * ex + ey * ey);
          if (dist > r) continue;

          double coverage = Falloff(dist, inner, ramp);
          if (Mask != null) coverage *= Mask.Sample((ex - MaskPanX) / r, (ey - MaskPanY) / r);
          if (fromSource) coverage *= changed[(y - y0) * sw + (x - x0)] / 255.0;
          if (coverage <= 0) continue;
          double amount = flow * coverage;

          int index = y * width + x;
          if (ceiling)
          {
            double current = strokeAlpha[index] / 255.0;
            double toGo    = ceilingValue * coverage - current;
            if (toGo <= 0) continue;
            if (amount > toGo) amount = toGo;
            // Stroke alpha is written once per texel, on the last channel, so channels 0 and 1 see
            // the same current value.
            if (channel == 2) strokeAlpha[index] = (byte)Math.Min(255, (current + amount) * 255 + .5);
          }
          if (amount <= 0) continue;
          if (amount > 1) amount = 1;

          int o = index * 4 + channel;
          // The blurred difference is added back onto the original, so only the painted change is
          // smoothed.
          byte value = fromSource ? PaintOver(values[(y - y0) * sw + (x - x0)], source[o]) : values[(y - y0) * sw + (x - x0)];
          canvasPixels[o] = (byte)(canvasPixels[o] * (1 - amount) + value * amount + .5);
        }
      }
    }

    // Each channel was blurred and blended on its own, so scalar texels are brought back to one
    // grey.
    if (!scalarChannel) return;
    for (int dy = -reach; dy <= reach; dy++)
    {
      int y = cy + dy;
      if (y < 0 || y >= height) continue;
      for (int dx = -reach; dx <= reach; dx++)
      {
        int x = cx + dx;
        if (x < 0 || x >= width) continue;
        int o = (y * width + x) * 4;
        byte v = Luminance(canvasPixels[o + 2], canvasPixels[o + 1], canvasPixels[o]);
        canvasPixels[o] = canvasPixels[o + 1] = canvasPixels[o + 2] = v;
      }
    }
  }

  /// <summary>
  /// The same blur through a coverage map: only the covered texels feed the filter, which runs
  /// three times over the map.
  /// </summary>
  void BlurCoverage(PaintCanvas canvas, byte[] coverage, int x0, int y0,
    int cw, int ch, bool scalarChannel)
  {
    int width = canvas.Width;
    byte[] canvasPixels = canvas.Pixels;
    // Capped at half the map's smaller side. Radius 40 gives 10, but a 12 x 30 map allows only 6.
    int blurReach = Math.Max(1, Math.Min((int)Math.Round(EffectiveRadiusPixels * BlurReach),
      Math.Min(cw, ch) / 2));

    var values = new byte[cw * ch];
    var scratch = new byte[cw * ch];
    var weight = new byte[cw * ch];

    // Without BlurSource only the paint laid over the original is blurred.
    byte[] source = canvas.Original;
    bool fromSource = !BlurSource && source != null && source.Length == canvasPixels.Length;

    byte[] changed = null;
    if (fromSource)
    {
      changed = new byte[cw * ch];
      for (int row = 0; row < ch; row++)
        for (int col = 0; col < cw; col++)
        {
          int o = ((y0 + row) * width + x0 + col) * 4;
          if (canvasPixels[o] != source[o] || canvasPixels[o + 1] != source[o + 1] ||
            canvasPixels[o + 2] != source[o + 2])
            changed[row * cw + col] = 255;
        }
    }

    double blurAmount = Math.Max(0, Math.Min(1, Opacity));
    var wasPainted = new byte[cw * ch];
    for (int i = 0; i < wasPainted.Length; i++)
      wasPainted[i] = coverage[i] != 0 ? (byte)255 : (byte)0;
    if (fromSource)
      FeatherFootprint(changed, wasPainted, cw, ch, blurReach, scratch, weight);

    for (int channel = 0; channel < 3; channel++)
    {
      for (int row = 0; row < ch; row++)
        for (int col = 0; col < cw; col++)
          values[row * cw + col] = fromSource
            ? PaintOnly(canvasPixels[((y0 + row) * width + x0 + col) * 4 + channel],
                        source      [((y0 + row) * width + x0 + col) * 4 + channel])
            : canvasPixels[((y0 + row) * width + x0 + col) * 4 + channel];
      // Three passes of the valid-only box approximate a Gaussian.
      for (int pass = 0; pass < 3; pass++)
        BoxValid(values, wasPainted, cw, ch, blurReach, scratch, weight);

      for (int row = 0; row < ch; row++)
        for (int col = 0; col < cw; col++)
        {
          byte c = coverage[row * cw + col];
          if (c == 0) continue;
          // Strength here is opacity times coverage; flow plays no part.
          double amount = blurAmount * (c / 255.0);
          if (fromSource)
          {
            byte inFootprint = changed[row * cw + col];
            if (inFootprint == 0) continue;
            amount *= inFootprint / 255.0;
          }
          int o = ((y0 + row) * width + x0 + col) * 4 + channel;
          byte value = fromSource ? PaintOver(values[row * cw + col], source[o]) : values[row * cw + col];
          canvasPixels[o] = (byte)(canvasPixels[o] * (1 - amount) + value * amount + .5);
        }
    }

    if (!scalarChannel) return;
    for (int row = 0; row < ch; row++)
      for (int col = 0; col < cw; col++)
      {
        if (coverage[row * cw + col] == 0) continue;
        int o = ((y0 + row) * width + x0 + col) * 4;
        byte v = Luminance(canvasPixels[o + 2], canvasPixels[o + 1], canvasPixels[o]);
        canvasPixels[o] = canvasPixels[o + 1] = canvasPixels[o + 2] = v;
      }
  }

  /// <summary>
  /// One pass of a box filter along rows or columns, with the edge texels repeated beyond the
  /// border. Two passes, one each way, make a square box.
  /// </summary>
  static void BoxLines(byte[] src, byte[] dst, int w, int h, int radius, bool horizontal)
  {
    int length = horizontal ? w : h;
    int lines = horizontal ? h : w;
    int stride = horizontal ? 1 : w;
    int taps = radius * 2 + 1;
    int round = taps / 2;

    for (int line = 0; line < lines; line++)
    {
      int start = horizontal ? line * w : line;
      int sum = 0;
      for (int i = -radius; i <= radius; i++)
        sum += src[start + Edge(i, length - 1) * stride];

      for (int i = 0; i < length; i++)
      {
        dst[start + i * stride] = (byte)((sum + round) / taps);
        sum -= src[start + Edge(i - radius, length - 1) * stride];
        sum += src[start + Edge(i + radius + 1, length - 1) * stride];
      }
    }
  }

  static int Edge(int i, int last) => i < 0 ? 0 : i > last ? last : i;

  /// <summary>Softens the edge of a footprint, averaging only over valid texels.</summary>
  static void FeatherFootprint(byte[] footprint, byte[] valid, int w, int h, int radius,
    byte[] scratch, byte[] weight)
  {
    // The feather is a third of the blur reach, kept between 2 and FootprintFeather. Reach 5 gives
    // 2; reach 90 gives 30, capped at 16.
    BoxValid(footprint, valid, w, h, Math.Max(2, Math.Min(radius / 3, FootprintFeather)), scratch, weight);
  }

  /// <summary>
  /// A box filter over the valid texels only: invalid ones neither feed the average nor are
  /// changed by it, and a texel with no valid neighbour keeps its value.
  /// </summary>
  static void BoxValid(byte[] values, byte[] valid, int w, int h, int radius, byte[] scratch, byte[] weight)
  {
    // Invalid texels are zeroed so they add nothing to the sums.
    var before = new byte[values.Length];
    Array.Copy(values, before, values.Length);
    for (int i = 0; i < values.Length; i++)
      if (valid[i] == 0) values[i] = 0;

    BoxLines(values, scratch, w, h, radius, true);
    BoxLines(scratch, values, w, h, radius, false);

    // The valid mask under the same box gives each texel the share of its window that was valid,
    // in 0..255.
    Array.Copy(valid, weight, valid.Length);
    BoxLines(weight, scratch, w, h, radius, true);
    BoxLines(scratch, weight, w, h, radius, false);

    for (int i = 0; i < values.Length; i++)
    {
      int share = weight[i];
      // With no valid texel in its window, a texel keeps its value.
      if (share == 0) values[i] = before[i];
      else
      {
        // Dividing by that share restores the average: 60 with share 128 gives (15300 + 64) / 128
        // = 120.
        int value = (values[i] * 255 + share / 2) / share;
        values[i] = (byte)(value > 255 ? 255 : value);
      }
    }
  }

  /// <summary>Whether the texel's point on the model is hidden from the view.</summary>
  bool OutOfSight(int x, int y)
  {
    if (Visible == null || Surface == null) return false;

    Surface.PositionAt(x, y, out double px, out double py, out double pz);

    // A texel on no face has no position to hide.
    if (px >= UvSurface.Nowhere) return false;
    return Visible.Hidden(px, py, pz);
  }

  #endregion

  #region The clone span

  int[] _cloneSum;
  byte[] _cloneGrid;
  bool[] _cloneHave;
  bool[] _cloneHadBefore;
  int _cloneHalf;
  int _cloneSide;

  /// <summary>The clone gather's half-size is rounded up to a multiple of this, in texels.</summary>
  const int GatherStep = 16;

  /// <summary>
  /// The relative step the clone gather's scale is rounded to, so a slowly changing scale does not
  /// force a new gather every dab.
  /// </summary>
  const double GatherScaleShare = .005;

  int _cloneGathered, _cloneGatheredHalf, _cloneGatheredW, _cloneGatheredH;
  byte[] _cloneGatheredFrom;
  double _cloneGatheredPerPixel;
  Plane _cloneGatheredFrame = Plane.Unset;

  readonly List<int> _cloneGather = new();

  void GatherCloneSource(byte[] from, int w, int h, int reach)
  {
    // 1.4143 reaches a turned dab's corners, plus 2. The result is rounded up to a multiple of 16
    // so small reach changes keep the same size: reach 20 gives 31, then 32.
    int half = (int)Math.Ceiling(reach * 1.4143) + 2;
    half = (half + GatherStep - 1) / GatherStep * GatherStep;
    GatherCloneSource(from, w, h, CloneSourceFrame, CoarseScale(_seamWorldPerPixel, GatherScaleShare), half);
  }

  /// <summary>
  /// Rounds a value to the nearest step of a geometric grid with the given relative step.
  /// </summary>
  static double CoarseScale(double value, double share)
  {
    // A zero, negative or NaN value or share comes back unchanged.
    if (!(value > 1e-12) || !(share > 1e-12))
      return value;
    // Snaps to 0.5 percent steps on a log scale: 1.0 and 1.002 both give 1.0, so the kept gather
    // can be reused.
    return Math.Exp(Math.Round(Math.Log(value) / share) * share);
  }

  /// <summary>
  /// Gathers the source texels around <paramref name="frame"/> into a square grid laid out in
  /// the frame's own axes, averaging texels that land in the same cell, then fills small holes
  /// from their neighbours. The last gather is reused while the frame has not moved.
  /// </summary>
  void GatherCloneSource(byte[] from, int w, int h, Plane frame, double worldPerPixel, int half)
  {
    _cloneSide = 0;
    if (Surface == null || !frame.IsValid || !(worldPerPixel > 0) || half < 1) return;

    // _cloneSide was just cleared. The last gather is reused when the source array, size and scale
    // match and the frame is Still.
    if (_cloneSide == 0 && _cloneGathered > 0 && from == _cloneGatheredFrom && _cloneGatheredHalf == half &&
      _cloneGatheredW == w && _cloneGatheredH == h && worldPerPixel == _cloneGatheredPerPixel &&
      Still(frame, _cloneGatheredFrame, worldPerPixel))
    {
      _cloneHalf = _cloneGatheredHalf;
      _cloneSide = _cloneGathered;
      return;
    }

    int side = half * 2 + 1;
    int cells = side * side;
    // Past 4 million cells, a side above 2000, nothing is gathered.
    if (cells > 4000000) return;

    _cloneGathered = 0;
    // The buffers only grow. Smaller gathers reuse them and clear just the cells in use.
    if (_cloneSum == null || _cloneSum.Length < cells * 4)
    {
      _cloneSum = new int[cells * 4];
      _cloneGrid = new byte[cells * 3];
      _cloneHave = new bool[cells];
      _cloneHadBefore = new bool[cells];
    }
    Array.Clear(_cloneSum, 0, cells * 4);
    Array.Clear(_cloneHave, 0, cells);

    double perPixelInverse = 1 / worldPerPixel;
    // Searched a little beyond the grid's half-size so texels across a seam are included.
    Surface.NearCanvas(frame.Origin, half * worldPerPixel * SeamSlack, w, h, _cloneGather, 0, 0, -1, -1);
    if (_cloneGather.Count == 0) return;

    double ox = frame.Origin.X, oy = frame.Origin.Y, oz = frame.Origin.Z;
    Vector3d xAxis = frame.XAxis, yAxis = frame.YAxis, zAxis = frame.ZAxis;

    foreach (int packed in _cloneGather)
    {
      int sx = packed & 0xFFFF, sy = packed >> 16;
      if (!Surface.OnFace(sx, sy)) continue;

      Surface.PositionAt(sx, sy, out double px, out double py, out double pz);
      double dx = px - ox, dy = py - oy, dz = pz - oz;
      // Texels further off the frame's plane than the half-size are left out, so the far side of a
      // thin part is not mixed in.
      double depth = (dx * zAxis.X + dy * zAxis.Y + dz * zAxis.Z) * perPixelInverse;
      if (depth > half || depth < -half) continue;

      double along = (dx * xAxis.X + dy * xAxis.Y + dz * xAxis.Z) * perPixelInverse;
      double across = (dx * yAxis.X + dy * yAxis.Y + dz * yAxis.Z) * perPixelInverse;

      // Levelled to the true distance, so a curved surface is not squashed toward the middle.
      double flat = Math.Sqrt(along * along + across * across);
      if (flat > 1e-9)
      {
        double scale = Math.Sqrt(dx * dx + dy * dy + dz * dz) * perPixelInverse / flat;
        along *= scale;
        across *= scale;
      }

      int gx = half + (int)Math.Round(along), gy = half + (int)Math.Round(across);
      if (gx < 0 || gx >= side || gy < 0 || gy >= side) continue;

      int s = (sy * w + sx) * 4;
      int cell = (gy * side + gx) * 4;
      _cloneSum[cell]     += from[s];
      _cloneSum[cell + 1] += from[s + 1];
      _cloneSum[cell + 2] += from[s + 2];
      _cloneSum[cell + 3]++;
    }

    bool any = false;
    for (int i = 0; i < cells; i++)
    {
      int count = _cloneSum[i * 4 + 3];
      if (count == 0) continue;
      _cloneGrid[i * 3]     = (byte)((_cloneSum[i * 4]     + count / 2) / count);
      _cloneGrid[i * 3 + 1] = (byte)((_cloneSum[i * 4 + 1] + count / 2) / count);
      _cloneGrid[i * 3 + 2] = (byte)((_cloneSum[i * 4 + 2] + count / 2) / count);
      _cloneHave[i] = true;
      any = true;
    }
    if (!any) return;

    // Holes are filled from their filled neighbours, a ring at a time.
    for (int round = 0; round < 6; round++)
    {
      // Each round reads a snapshot, so a ring fills only from cells filled before it. Holes fill
      // at most six rings in from their edges.
      Array.Copy(_cloneHave, _cloneHadBefore, cells);
      bool grew = false;
      for (int row = 0; row < side; row++)
        for (int col = 0; col < side; col++)
        {
          int i = row * side + col;
          if (_cloneHadBefore[i]) continue;

          int sumB = 0, sumG = 0, sumR = 0, count = 0;
          for (int ny = -1; ny <= 1; ny++)
          {
            int nr = row + ny;
            if (nr < 0 || nr >= side) continue;
            for (int nx = -1; nx <= 1; nx++)
            {
              int nc = col + nx;
              if (nc < 0 || nc >= side) continue;
              int n = nr * side + nc;
              if (!_cloneHadBefore[n]) continue;
              sumB += _cloneGrid[n * 3];
              sumG += _cloneGrid[n * 3 + 1];
              sumR += _cloneGrid[n * 3 + 2];
              count++;
            }
          }
          if (count == 0) continue;

          _cloneGrid[i * 3]     = (byte)((sumB + count / 2) / count);
          _cloneGrid[i * 3 + 1] = (byte)((sumG + count / 2) / count);
          _cloneGrid[i * 3 + 2] = (byte)((sumR + count / 2) / count);
          _cloneHave[i] = true;
          grew = true;
        }
      if (!grew) break;
    }

    _cloneHalf = half;
    _cloneSide = side;
    // Keeps the side for reuse after _cloneSide is cleared.
    _cloneGathered = side;
    _cloneGatheredFrom = from;
    _cloneGatheredFrame = frame;
    _cloneGatheredPerPixel = worldPerPixel;
    _cloneGatheredHalf = half;
    _cloneGatheredW = w;
    _cloneGatheredH = h;
  }

  /// <summary>Whether a frame has moved less than half a texel and not turned since the last gather.</summary>
  static bool Still(Plane now, Plane before, double worldPerPixel)
  {
    if (!before.IsValid) return false;
    // Moving more than half a texel forces a new gather. The axes must stay parallel within
    // tolerance; anti-parallel counts as turned.
    if (now.Origin.DistanceTo(before.Origin) > worldPerPixel * .5) return false;
    return now.XAxis.IsParallelTo(before.XAxis, 0.0001) == 1 &&
      now.YAxis.IsParallelTo(before.YAxis, 0.0001) == 1;
  }

  /// <summary>Drops the kept clone gather, so the next one is taken afresh.</summary>
  public void ForgetCloneGather()
  {
    _cloneGathered = 0;
    _cloneGatheredFrom = null;
    _cloneGatheredFrame = Plane.Unset;
  }

  /// <summary>
  /// Where a texel lies relative to <paramref name="middle"/>, in pixels along its axes, levelled
  /// to the true distance from the middle.
  /// </summary>
  void WindowOffset(int x, int y, Plane middle, double perPixel, out double ox, out double oy)
  {
    Surface.PositionAt(x, y, out double px, out double py, out double pz);
    double dx = px - middle.Origin.X, dy = py - middle.Origin.Y, dz = pz - middle.Origin.Z;

    // perPixel here is the inverse scale, turning world lengths into pixels.
    ox = (dx * middle.XAxis.X + dy * middle.XAxis.Y + dz * middle.XAxis.Z) * perPixel;
    oy = (dx * middle.YAxis.X + dy * middle.YAxis.Y + dz * middle.YAxis.Z) * perPixel;

    double flat = Math.Sqrt(ox * ox + oy * oy);
    if (flat > 1e-9)
    {
      double scale = Math.Sqrt(dx * dx + dy * dy + dz * dz) * perPixel / flat;
      ox *= scale;
      oy *= scale;
    }
  }

  bool WindowCloneOnModel(byte[] from, byte[] coverage, int x0, int y0, int cw, int ch,
    int w, int h, CloneWindow clone)
  {
    var texels = new List<int>();
    for (int row = 0; row < ch; row++)
      for (int col = 0; col < cw; col++)
        if (coverage[row * cw + col] != 0)
          texels.Add(((y0 + row) * w + x0 + col));

    return BeginWindowClone(from, w, h, clone, texels);
  }

  /// <summary>
  /// Gathers the clone source for a set of destination texels, sized by the furthest of them
  /// from the window's middle. Returns false when there is nothing to clone from.
  /// </summary>
  public bool BeginWindowClone(byte[] from, int w, int h, CloneWindow clone, IReadOnlyList<int> texels)
  {
    _cloneSide = 0;
    if (Surface == null || !clone.MiddleFrame.IsValid || !clone.SourceFrame.IsValid || !(clone.WorldPerPixel > 0))
      return false;

    double perPixelInverse = 1 / clone.WorldPerPixel, reach = 0;
    foreach (int index in texels)
      if (index >= 0)
      {
        int x = index % w, y = index / w;
        WindowOffset(x, y, clone.MiddleFrame, perPixelInverse, out double ox, out double oy);
        double length = Math.Sqrt(ox * ox + oy * oy);
        if (length > reach) reach = length;
      }

    // The same sqrt 2 margin as the dab gather. Above 1000, a grid over 2001 cells a side, nothing
    // is gathered.
    int half = (int)Math.Ceiling(reach * 1.4143) + 2;
    if (half > 1000) return false;
    GatherCloneSource(from, w, h, clone.SourceFrame, clone.WorldPerPixel, half);
    return _cloneSide > 0;
  }

  public bool WindowCloneTexel(int x, int y, CloneWindow clone, out byte b, out byte g, out byte r)
  {
    b = g = r = 0;
    if (_cloneSide == 0) return false;

    WindowOffset(x, y, clone.MiddleFrame, 1 / clone.WorldPerPixel, out double dx, out double dy);
    if (clone.Angle != 0)
    {
      double cos = Math.Cos(-clone.Angle), sin = Math.Sin(-clone.Angle);
      (dx, dy) = (dx * cos - dy * sin, dx * sin + dy * cos);
    }

    int gx = _cloneHalf + (int)Math.Round(dx), gy = _cloneHalf + (int)Math.Round(dy);
    if (gx < 0 || gx >= _cloneSide || gy < 0 || gy >= _cloneSide) return false;
    int j = gy * _cloneSide + gx;
    if (!_cloneHave[j]) return false;

    b = _cloneGrid[j * 3]; g = _cloneGrid[j * 3 + 1]; r = _cloneGrid[j * 3 + 2];
    return true;
  }

  public void EndWindowClone() => _cloneSide = 0;

  /// <summary>
  /// What the next clone dab will take from the source, as a grid around
  /// <see cref="CloneSourceFrame"/>, for previewing it.
  /// </summary>
  public byte[] ClonePreviewGrid(byte[] from, int w, int h, double worldPerPixel, int half,
    out bool[] have, out int side)
  {
    return CloneGridAt(from, w, h, CloneSourceFrame, worldPerPixel, half, out have, out side);
  }

  /// <summary>
  /// The clone gather around a chosen frame, holes filled, copied out so it outlives the next gather.
  /// </summary>
  public byte[] CloneGridAt(byte[] from, int w, int h, Plane frame,
    double worldPerPixel, int half, out bool[] have, out int side)
  {
    have = null; side = 0;
    GatherCloneSource(from, w, h, frame, worldPerPixel, half);
    if (_cloneSide == 0) return null;

    side = _cloneSide;
    int n = side * side;
    var grid = new byte[n * 3];
    have = new bool[n];
    Array.Copy(_cloneGrid, grid, n * 3);
    Array.Copy(_cloneHave, have, n);
    // Marked unused after copying out, so the next dab does not take it as its own gather. It
    // stays kept for reuse.
    _cloneSide = 0;
    return grid;
  }

  #endregion

  #region The seam gather

  readonly List<int> _seamGather = new();
  readonly List<int> _blurGather = new();

  double _seamWorldPerPixel;
  int _seamMinX, _seamMinY, _seamMaxX, _seamMaxY;

  /// <summary>
  /// Finds the texels near the dab on the model, wherever they lie on the image, and the box
  /// they span. Returns false when the dab is not on the model or nothing was found.
  /// </summary>
  bool GatherAcrossSeam(int w, int h, int cx, int cy, int reach)
  {
    // Seam gathering runs only on the model, with wrapping off.
    if (Surface == null || !DabFrame.IsValid || !(WorldRadius > 0) || Wrap) return false;

    _seamWorldPerPixel = WorldRadius / Math.Max(1, EffectiveRadiusPixels);
    if (!(_seamWorldPerPixel > 0)) return false;

    // The search radius is the reach in world units times SeamSlack: reach 20 at 0.01 per pixel
    // gives 0.23.
    Surface.NearCanvas(DabFrame.Origin,
      reach * _seamWorldPerPixel * SeamSlack, w, h, _seamGather, cx - reach, cy - reach, cx + reach, cy + reach);

    _seamMinX = int.MaxValue; _seamMinY = int.MaxValue;
    _seamMaxX = int.MinValue; _seamMaxY = int.MinValue;
    for (int i = 0; i < _seamGather.Count; i++)
    {
      int packed = _seamGather[i];
      int x = packed & 0xFFFF, y = packed >> 16;
      if (x < _seamMinX) _seamMinX = x;
      if (x > _seamMaxX) _seamMaxX = x;
      if (y < _seamMinY) _seamMinY = y;
      if (y > _seamMaxY) _seamMaxY = y;
    }
    if (_seamGather.Count > 0) TakeFrameApart(w, h);
    return _seamGather.Count > 0;
  }

  /// <summary>
  /// How far a dab may reach in texels on the model: its world radius over the image's thinnest
  /// texel step, at least the given reach and at most three times it.
  /// </summary>
  int ModelReach(int reach, int canvasWidth, int canvasHeight, bool diagonal)
  {
    double step = SmallestTexelStep(canvasWidth, canvasHeight);
    if (!(step > 0)) return reach;

    // The world radius over the thinnest texel step, plus one, is capped at three times the reach
    // and never goes below it. Radius 1.0 with step 0.02 gives 51, cut to 30 when the reach is 10.
    int modelReach = (int)Math.Min(
      Math.Ceiling(WorldRadius * (diagonal ? Math.Sqrt(2) : 1) / step + 1), reach * 3.0);
    return Math.Max(reach, modelReach);
  }

  #endregion

  #region The seam taper's own frame

  double _frameOx, _frameOy, _frameOz;
  double _frameXx, _frameXy, _frameXz;
  double _frameYx, _frameYy, _frameYz;
  double _seamPerPixelInverse;

  /// <summary>How much further than the dab's own size on screen a texel may land and still count as near.</summary>
  const double ScreenSlack = 1.05;

  /// <summary>
  /// The dab frame's origin and two axes taken apart into plain fields, and the inverse of the
  /// world-per-pixel scale, for <see cref="SeamOffset"/>.
  /// </summary>
  void TakeFrameApart(int canvasWidth, int canvasHeight)
  {
    Point3d origin = DabFrame.Origin;
    Vector3d xAxis = DabFrame.XAxis, yAxis = DabFrame.YAxis;
    _frameOx = origin.X; _frameOy = origin.Y; _frameOz = origin.Z;
    _frameXx = xAxis.X; _frameXy = xAxis.Y; _frameXz = xAxis.Z;
    _frameYx = yAxis.X; _frameYy = yAxis.Y; _frameYz = yAxis.Z;
    _seamPerPixelInverse = 1 / _seamWorldPerPixel;
  }

  /// <summary>
  /// Where a texel lies relative to the dab frame, in pixels along its axes, and how far it is
  /// from the frame's origin.
  /// </summary>
  bool SeamOffset(int x, int y, out double dx, out double dy, out double away)
  {
    Surface.PositionAt(x, y, out double px, out double py, out double pz);
    double offsetX = px - _frameOx, offsetY = py - _frameOy, offsetZ = pz - _frameOz;
    // away is the straight 3D distance in pixels; dx and dy are its projection onto the frame's
    // plane.
    away = Math.Sqrt(offsetX * offsetX + offsetY * offsetY + offsetZ * offsetZ) * _seamPerPixelInverse;
    dx = (offsetX * _frameXx + offsetY * _frameXy + offsetZ * _frameXz) * _seamPerPixelInverse;
    dy = (offsetX * _frameYx + offsetY * _frameYy + offsetZ * _frameYz) * _seamPerPixelInverse;
    // Always true, so callers' checks on the result never skip a texel.
    return true;
  }

  /// <summary>
  /// The blur on the model: texels near the dab are laid out in the dab frame's axes, wherever
  /// they lie on the image, so the filter runs across seams. Returns false when the dab is not on
  /// the model or nothing was found, and the flat blur is used instead.
  /// </summary>
  bool BlurAcrossSeams(PaintCanvas canvas, int cx, int cy, double r, int reach,
    int blurReach, double inner, double ramp, double flow, bool ceiling, byte[] strokeAlpha,
    double ceilingValue, bool turned, double turnCos, double turnSin, bool scalarChannel)
  {
    if (Surface == null || !DabFrame.IsValid || !(WorldRadius > 0) || Wrap) return false;

    int width = canvas.Width, height = canvas.Height;
    byte[] canvasPixels = canvas.Pixels;

    double perPixel = WorldRadius / Math.Max(1, EffectiveRadiusPixels);
    if (!(perPixel > 0)) return false;

    int kernel = reach + blurReach;
    int side = kernel * 2 + 1;
    if (side < 3 || (long)side * side > 4000000) return false;

    Surface.NearCanvas(DabFrame.Origin, kernel * perPixel * SeamSlack,
      width, height, _blurGather, 0, 0, -1, -1);
    if (_blurGather.Count == 0) return false;

    var texel = new int[side * side];
    for (int i = 0; i < texel.Length; i++) texel[i] = -1;
    var at = new int[_blurGather.Count];

    var needed  = new byte[side * side];
    var gather  = new byte[side * side];
    var scratch = new byte[side * side];
    var weight  = new byte[side * side];

    var source = canvas.Original;
    bool fromSource = !BlurSource && source != null && source.Length == canvasPixels.Length;

    _seamWorldPerPixel = perPixel;
    TakeFrameApart(width, height);
    for (int i = 0; i < _blurGather.Count; i++)
    {
      int packed = _blurGather[i];
      int sx = packed & 0xFFFF, sy = packed >> 16;
      SeamOffset(sx, sy, out double dx, out double dy, out _);

      int tx = (int)Math.Round(dx) + kernel;
      int ty = (int)Math.Round(dy) + kernel;
      // Texels outside the kernel square or hidden from view are marked -1 and left untouched.
      if (tx < 0 || tx >= side || ty < 0 || ty >= side) { at[i] = -1; continue; }
      if (OutOfSight(sx, sy)) { at[i] = -1; continue; }

      int j = ty * side + tx;
      // Texels landing in the same cell overwrite one another in texel, but each keeps its own at
      // entry, so all are written back.
      at[i] = j; texel[j] = sy * width + sx; needed[j] = 255;
    }

    byte[] changed = null;
    if (fromSource)
    {
      changed = new byte[side * side];
      for (int j = 0; j < texel.Length; j++)
      {
        int t = texel[j];
        if (t < 0) continue;
        int o = t * 4;
        if (canvasPixels[o] != source[o] || canvasPixels[o + 1] != source[o + 1] ||
          canvasPixels[o + 2] != source[o + 2])
          changed[j] = 255;
      }
      FeatherFootprint(changed, needed, side, side, blurReach, scratch, weight);
    }

    for (int channel = 0; channel < 3; channel++)
    {
      for (int j = 0; j < texel.Length; j++)
        gather[j] = texel[j] < 0 ? (byte)0
          : fromSource
            ? PaintOnly(canvasPixels[texel[j] * 4 + channel], source[texel[j] * 4 + channel])
            : canvasPixels[texel[j] * 4 + channel];
      BoxValid(gather, needed, side, side, blurReach, scratch, weight);

      for (int i = 0; i < _blurGather.Count; i++)
      {
        int j = at[i];
        if (j < 0) continue;
        // The cell's offset from the dab centre, in frame pixels.
        double ex = j % side - kernel, ey = j / side - kernel;
        if (turned) { double wx = ex * turnCos - ey * turnSin; ey = ex * turnSin + ey * turnCos; ex = wx; }
        double dist = Square ? Math.Max(Math.Abs(ex), Math.Abs(ey)) : Math.Sqrt(ex * ex + ey * ey);
        if (dist > r) continue;

        double coverage = Falloff(dist, inner, ramp);
        if (Mask != null) coverage *= Mask.Sample((ex - MaskPanX) / r, (ey - MaskPanY) / r);
        if (fromSource) coverage *= changed[j] / 255.0;
        if (coverage <= 0) continue;

        double amount = flow * coverage;
        int packed = _blurGather[i], index = (packed >> 16) * width + (packed & 0xFFFF);
        if (ceiling)
        {
          double current = strokeAlpha[index] / 255.0;
          double toGo = ceilingValue * coverage - current;
          if (toGo <= 0) continue;
          if (amount > toGo) amount = toGo;
          if (channel == 2) strokeAlpha[index] = (byte)Math.Min(255, (current + amount) * 255 + .5);
        }
        if (amount <= 0) continue;
        if (amount > 1) amount = 1;

        int o = index * 4 + channel;
        byte value = fromSource ? PaintOver(gather[j], source[o]) : gather[j];
        canvasPixels[o] = (byte)(canvasPixels[o] * (1 - amount) + value * amount + .5);
      }
    }

    if (!scalarChannel) return true;
    for (int i = 0; i < _blurGather.Count; i++)
    {
      if (at[i] < 0) continue;
      int packed = _blurGather[i];
      int o = ((packed >> 16) * width + (packed & 0xFFFF)) * 4;
      byte l = Luminance(canvasPixels[o + 2], canvasPixels[o + 1], canvasPixels[o]);
      canvasPixels[o] = canvasPixels[o + 1] = canvasPixels[o + 2] = l;
    }
    return true;
  }

  /// <summary>
  /// The model's length of one texel step, taken along the thinner direction when the image axes
  /// are not perpendicular on the model.
  /// </summary>
  double SmallestTexelStep(int canvasWidth, int canvasHeight)
  {
    Vector3d du = DabUStep, dv = DabVStep;
    if (!du.IsValid || !dv.IsValid || du.IsZero || dv.IsZero) return 0;

    // One texel's step along each image axis.
    du /= canvasWidth; dv /= canvasHeight;
    double a = du * du, b = du * dv, c = dv * dv;
    double half = .5 * (a + c);
    // half ± dd are the eigenvalues of the Gram matrix [a b; b c]. With du = (0.02, 0, 0) and dv =
    // (0, 0.01, 0): half is 0.00025, dd is 0.00015, the smaller eigenvalue is 0.0001, and the step
    // is 0.01.
    double dd = Math.Sqrt(Math.Max(0, half * half - (a * c - b * b)));

    // The image axes need not be perpendicular in the model — a warped parameterisation can
    // shear them — so the step is taken at the thinner of the two sides.
    double perpendicularSquared = half - dd;
    return perpendicularSquared > 0 ? Math.Sqrt(perpendicularSquared) : 0;
  }

  /// <summary>
  /// Whether a texel lands on screen further from the dab's centre than the given squared limit.
  /// A texel that cannot be put on screen is not far.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  bool ScreenFar(int x, int y, double fromX, double fromY, double limitSquared)
  {
    Surface.PositionAt(x, y, out double px, out double py, out double pz);
    if (!Visible.TryScreen(px, py, pz, out double sx, out double sy)) return false;

    double dx = sx - fromX, dy = sy - fromY;
    return dx * dx + dy * dy > limitSquared;
  }

  #endregion

  #region Helpers

  static int Wrapped(int value, int size)
  {
    // % keeps the dividend's sign, so -1 % 512 = -1 becomes 511.
    int wrapped = value % size;
    return wrapped >= 0 ? wrapped : wrapped + size;
  }

  /// <summary>Full coverage inside the hard core, then a smooth fall to nothing at the edge.</summary>
  static double Falloff(double dist, double inner, double ramp)
  {
    if (ramp <= 1e-9) return 1;
    if (dist <= inner) return 1;
    double t = 1 - (dist - inner) / ramp;
    if (t <= 0) return 0;
    // Smoothstep: t = 0.5 gives 0.5, and t = 0.25 gives 0.156.
    return t * t * (3 - 2 * t);
  }

  static byte Mix(byte src, byte dst, double a, double ia)
  {
    int mixed = (int)(src * a + dst * ia + .5);
    return (byte)(mixed < 0 ? 0 : mixed > 255 ? 255 : mixed);
  }

  static byte Luminance(byte r, byte g, byte b)
  {
    int grey = (int)(0.2126 * r + 0.7152 * g + 0.0722 * b + .5);
    return (byte)(grey < 0 ? 0 : grey > 255 ? 255 : grey);
  }

  public static int UvToPixelX(double u, int width)
  {
    // u is wrapped into 0..1, so 1.25 and 0.25 share a column. A tiny negative u wraps to exactly
    // 1.0, which the guard folds to the last column.
    int x = (int)Math.Floor((u - Math.Floor(u)) * width);
    return x < width ? x : width - 1;
  }

  public static int UvToPixelY(double v, int height)
  {
    double wrapped = v - Math.Floor(v);
    // v runs up while rows run down, so v = 0.75 on a 512-high image lands in row 128.
    int y = (int)Math.Floor((1 - wrapped) * height);
    return y < height ? y : height - 1;
  }

  #endregion
}
