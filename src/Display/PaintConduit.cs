using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using UVPaint.Core;
using UVPaint.UI;
using Brush = UVPaint.Core.Brush;

namespace UVPaint.Display
{
    /// <summary>
    /// Draws a paint session: the model wearing the live canvas, the texture's sheet and UV wires in
    /// the texture view, the brush cursor, the clone marker and source, the dab and clone washes, the
    /// marquee and the turn label. The session sets what is to be drawn; this class only draws it.
    /// </summary>
    internal sealed class PaintConduit : DisplayConduit, IDisposable
    {
        const string WireColorKey = "UvWire.Color", WireOpacityKey = "UvWire.Opacity";
        public const double DefaultWireOpacity = 200.0 / 255.0;

        static readonly Color Shadow = Color.FromArgb(150, 0, 0, 0);
        static readonly Color CloneInk = Color.FromArgb(255, 90, 220, 140);
        static readonly Color EraseInk = Color.FromArgb(255, 230, 70, 70);

        /// <summary>The neutral grey the panels show for a blur or clone dab.</summary>
        public static Color BlurGrey => Color.FromArgb(255, 128, 128, 128);

        /// <summary>The UV wires' colour until another is chosen.</summary>
        public static Color DefaultUvWireColor => Color.FromArgb(255, 0, 190, 255);

        static PersistentSettings Settings => UVPaintPlugin.Instance?.Settings;

        /// <summary>The colour of the UV layout's wires on the sheet, kept in the plug-in's settings.</summary>
        public static Color UvWireColor
        {
            get => Settings != null && Settings.TryGetInteger(WireColorKey, out var argb) ? Color.FromArgb(argb) : DefaultUvWireColor;
            set => Settings?.SetInteger(WireColorKey, value.ToArgb());
        }

        /// <summary>How solid the UV wires are, 0..1, kept in the plug-in's settings.</summary>
        public static double UvWireOpacity
        {
            get => Settings != null && Settings.TryGetDouble(WireOpacityKey, out var opacity) ? opacity : DefaultWireOpacity;
            set => Settings?.SetDouble(WireOpacityKey, Math.Max(0.0, Math.Min(1.0, value)));
        }

        public static bool UvWireIsDefault =>
            UvWireColor.ToArgb() == DefaultUvWireColor.ToArgb() && Math.Abs(UvWireOpacity - DefaultWireOpacity) < 1e-6;

        /// <summary>
        /// The screen-aligned frame at a surface point: X the tangent direction seen as screen right, Y
        /// its perpendicular on the surface seen as down, as the canvas rows run (straight down where
        /// the view faces the surface). Unset when the surface is seen edge-on.
        /// </summary>
        public static Plane MaskFrame(RhinoViewport viewport, Point3d point, Vector3d normal)
        {
            var tangent = Tangent(point, normal);
            if (viewport == null || !tangent.IsValid) return Plane.Unset;
            if (!viewport.GetWorldToScreenScale(point, out var perUnit) || !(perUnit > 0.0)) return Plane.Unset;

            // Where a one-pixel step along each tangent axis lands on screen (y down).
            var at = viewport.WorldToClient(point);
            var x = viewport.WorldToClient(point + tangent.XAxis / perUnit);
            var y = viewport.WorldToClient(point + tangent.YAxis / perUnit);
            double ax = x.X - at.X, ay = x.Y - at.Y, bx = y.X - at.X, by = y.Y - at.Y;
            double det = ax * by - ay * bx;
            if (Math.Abs(det) < 1e-3) return Plane.Unset;

            // The tangent combinations whose images are one pixel right, and one pixel down.
            var right = tangent.XAxis * (by / det) - tangent.YAxis * (ay / det);
            var down = tangent.YAxis * (ax / det) - tangent.XAxis * (bx / det);
            var frame = new Plane(point, right, down);
            return frame.IsValid ? frame : Plane.Unset;
        }

        readonly Mesh _mesh;
        readonly PaintCanvas _canvas;
        readonly Color _fallback;
        readonly RenderMaterial _live;
        readonly HashSet<Guid> _standIns = new HashSet<Guid>();
        DisplayMaterial _material;
        bool _materialShaded;
        DisplayBitmap _sheet, _dabWash, _cloneWash, _patch, _fitted;
        int _dabLeft, _dabTop;
        string _patchKey, _fittedKey, _sourceKey;
        // The viewport being drawn, for DrawClonePin, which is handed only the pipeline.
        RhinoViewport _drawing;

        public PaintConduit(Mesh mesh, PaintCanvas canvas, Color fallback, RenderMaterial liveMaterial)
        {
            _mesh = mesh;
            _canvas = canvas;
            _fallback = fallback;
            _live = liveMaterial;
        }

        /// <summary>Material shows the canvas through the material's own shading; otherwise the
        /// canvas is shown on its own over the fallback colour.</summary>
        public bool ShadeWithMaterial { get; set; } = true;

        /// <summary>Set while a live GetPoint draws the cursor, so PostDrawObjects does not draw it too.</summary>
        public bool CursorDrawnElsewhere { get; set; }

        // The texture view: its viewport (Empty = none), the sheet's cursor, marquee and clone source.
        public Guid UvViewId { get; set; }
        public (double, double)? UvCursor { get; set; }
        public int UvRadiusPixels { get; set; }
        public int UvCanvasWidth { get; set; }
        public int UvCanvasHeight { get; set; }
        public (double, double, double, double)? UvWindow { get; set; }
        public double UvCursorAngle { get; set; }
        public bool UvCloning { get; set; }
        public (double, double) UvCloneDisplacement { get; set; }

        // The dab wash: a world point (or u, v on the sheet) and the screen point it was built around.
        public bool DabWashIsUv { get; set; }
        public Point3d DabWashAt { get; set; }
        public Point2d DabWashAnchor { get; set; }

        // The screen marquee of a window brush, and the drags in progress.
        public Rectangle WindowScreen { get; set; }
        public bool WindowErasing { get; set; }
        public bool Painting { get; set; }
        public bool Turning { get; set; }
        public string TurnLabel { get; set; }

        // The clone marker and the source the next dab reads.
        public Point3d? CloneAnchor { get; set; }
        public double CloneAnchorU { get; set; }
        public double CloneAnchorV { get; set; }
        public Plane CloneAnchorFrame { get; set; } = Plane.Unset;
        public double CloneAngle { get; set; }
        public double CloneCanvasAngle { get; set; }
        public double CloneOffsetU { get; set; }
        public double CloneOffsetV { get; set; }
        public Plane CloneSourceFrame { get; set; } = Plane.Unset;
        public double CloneSourceRadius { get; set; }
        public bool Cloning { get; set; }
        public bool Blurring { get; set; }

        // The model cursor: where it is, its shape and size, and the brush whose dab it previews.
        public Point3d? CursorPoint { get; set; }
        public Vector3d CursorNormal { get; set; }
        public double CursorRadius { get; set; }
        public double CursorPreviewRadius { get; set; }
        public Plane CursorTextureFrame { get; set; } = Plane.Unset;
        public double CursorShapeTurn { get; set; }
        public double CursorTextureTurn { get; set; }
        public bool CursorWindow { get; set; }
        public bool CursorSquare { get; set; }
        public string CursorMaskFile { get; set; }
        public double CursorMaskAngle { get; set; }
        public Color CursorMaskColor { get; set; }
        public double CursorU { get; set; }
        public double CursorV { get; set; }
        public double CursorScreenX { get; set; }
        public double CursorScreenY { get; set; }
        public Brush PreviewBrush { get; set; }
        public double CanvasPerScreenPixel { get; set; } = 1.0;
        public double CanvasRadius { get; set; }

        /// <summary>The translucent picture of the next dab, BGRA, at (left, top) on screen; null clears it.</summary>
        public void SetDabWash(byte[] bgra, int left, int top, int width, int height)
        {
            _dabWash?.Dispose();
            _dabWash = Picture(bgra, width, height);
            _dabLeft = left;
            _dabTop = top;
        }

        /// <summary>The preview of a clone window, BGRA, drawn over the dragged marquee; null clears it.</summary>
        public void SetCloneWash(byte[] bgra, int width, int height)
        {
            _cloneWash?.Dispose();
            _cloneWash = Picture(bgra, width, height);
        }

        /// <summary>Frees the footprint patch a turn, pan or sizing drag kept up to date.</summary>
        public void ReleasePatch()
        {
            _patch?.Dispose();
            _patch = null;
            _patchKey = null;
        }

        /// <summary>Keeps Rhino from drawing the object, which the conduit draws in its place.</summary>
        public void StandIn(Guid objectId) => _standIns.Add(objectId);

        public void StopStandingIn() => _standIns.Clear();

        protected override void ObjectCulling(CullObjectEventArgs e)
        {
            if (_standIns.Contains(e.RhinoObject.Id)) e.CullObject = true;
        }

        public void Dispose()
        {
            Enabled = false;
            if (_sourceKey != null) BrushWidget.ShowSource(null, 0);
            foreach (var bitmap in new[] { _sheet, _dabWash, _cloneWash, _patch, _fitted }) bitmap?.Dispose();
            _sheet = _dabWash = _cloneWash = _patch = _fitted = null;
            _material?.Dispose();
            _material = null;
        }

        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            e.IncludeBoundingBox(e.Viewport.Id == UvViewId
                ? new BoundingBox(new Point3d(0.0, 0.0, 0.0), new Point3d(1.0, 1.0, 0.0))
                : _mesh.GetBoundingBox(true));
        }

        protected override void PostDrawObjects(DrawEventArgs e)
        {
            _drawing = e.Viewport;
            if (e.Viewport.Id == UvViewId) DrawSheet(e.Display);
            else e.Display.DrawMeshShaded(_mesh, Material());
            if (CursorDrawnElsewhere) return;
            DrawCursor(e);
            DrawClonePin(e.Display);
        }

        /// <summary>The screen overlays, in the view the pointer is in: the marquee with what it
        /// will lay down, and the readout of a turn, pan or sizing drag.</summary>
        protected override void DrawForeground(DrawEventArgs e)
        {
            if (!PointerIn(e.Viewport)) return;
            var display = e.Display;
            var box = WindowScreen;
            if (box.Width > 0 && box.Height > 0)
            {
                var pattern = PreviewBrush?.FittedPattern;
                if (_cloneWash != null) display.DrawBitmap(_cloneWash, box.X, box.Y);
                else if (pattern != null && !WindowErasing) DrawFitted(display, pattern, box);
                display.Draw2dRectangle(box, Shadow, 3, Color.Transparent);
                display.Draw2dRectangle(box, WindowErasing ? EraseInk : Color.White, 1, Color.FromArgb(24, 255, 255, 255));
            }
            if (string.IsNullOrEmpty(TurnLabel)) return;
            var at = new Point2d(CursorScreenX + 18.0, CursorScreenY - 30.0);
            display.Draw2dRectangle(new Rectangle((int)at.X - 4, (int)at.Y - 2, TurnLabel.Length * 8 + 8, 20), Color.Transparent, 0, Shadow);
            display.Draw2dText(TurnLabel, Color.White, at, false, 14);
        }

        /// <summary>Draws the brush cursor into a view: the ring (circle, square or window) on the
        /// model, the clone source it reads, and the dab's wash or footprint; on the sheet, the sheet's
        /// own cursor and where the model's cursor and clone source fall in the texture.</summary>
        public void DrawCursor(DrawEventArgs e)
        {
            if (e == null) return;
            _drawing = e.Viewport;
            var display = e.Display;
            if (e.Viewport.Id == UvViewId)
            {
                DrawSheetCursor(display, e.Viewport);
                return;
            }

            ShowSource();
            if (CursorPoint is not Point3d point) return;
            if (Cloning && CloneSourceFrame.IsValid && CloneSourceRadius > 0.0)
                DrawRing(display, Turned(CloneSourceFrame, CloneAngle), CloneSourceRadius, CursorSquare, CloneInk);

            var frame = CursorTextureFrame.IsValid ? Turned(CursorTextureFrame, CursorShapeTurn) : MaskFrame(e.Viewport, point, CursorNormal);
            var ink = Blurring ? BlurGrey : Cloning ? CloneInk : Color.White;
            double radius = Turning ? CursorPreviewRadius : CursorRadius;
            if (frame.IsValid && radius > 0.0)
            {
                DrawRing(display, frame, radius, CursorSquare || CursorWindow, ink);
                // The window brush marks its middle, where the rectangle's corner will start.
                if (CursorWindow)
                    display.DrawLines(new[]
                    {
                        new Line(point - frame.XAxis * (radius * 0.2), point + frame.XAxis * (radius * 0.2)),
                        new Line(point - frame.YAxis * (radius * 0.2), point + frame.YAxis * (radius * 0.2)),
                    }, ink, 1);
            }

            if (Painting || !PointerIn(e.Viewport)) return;
            if (_dabWash != null && !DabWashIsUv) DrawDabWash(display, e.Viewport);
            else if (CursorMaskFile != null) DrawPatch(display, e.Viewport.WorldToClient(point));
        }

        /// <summary>Draws the clone source's marker, turned by the clone's angle, on the model (or on the sheet).</summary>
        public void DrawClonePin(DisplayPipeline display)
        {
            if (display == null || !Cloning || CloneAnchor is not Point3d anchor) return;
            bool sheet = _drawing != null && _drawing.Id == UvViewId;
            var at = sheet ? new Point3d(CloneAnchorU, CloneAnchorV, 0.0) : anchor;
            display.DrawPoint(at, PointStyle.Circle, 10, Shadow);
            display.DrawPoint(at, PointStyle.Circle, 8, CloneInk);
            display.DrawPoint(at, PointStyle.X, 4, CloneInk);
            if (sheet || !CloneAnchorFrame.IsValid || !(CloneSourceRadius > 0.0)) return;
            display.DrawLines(new[] { new Line(anchor, anchor + Turned(CloneAnchorFrame, CloneAngle).XAxis * CloneSourceRadius) }, CloneInk, 2);
        }

        /// <summary>The model's shading: the live material's own, or a plain one in the fallback
        /// colour; either way its bitmap is the canvas the session publishes.</summary>
        DisplayMaterial Material()
        {
            if (_material != null && _materialShaded == ShadeWithMaterial) return _material;
            _material?.Dispose();
            _material = ShadeWithMaterial && _live != null
                ? new DisplayMaterial(_live.SimulatedMaterial(RenderTexture.TextureGeneration.Skip))
                : new DisplayMaterial(_fallback);
            _material.SetBitmapTexture(_canvas.CacheName, true);
            _materialShaded = ShadeWithMaterial;
            return _material;
        }

        /// <summary>The texture on the unit square, its outline and the UV layout's wires.</summary>
        void DrawSheet(DisplayPipeline display)
        {
            lock (_canvas.SyncRoot)
            {
                _sheet?.Dispose();
                _sheet = new DisplayBitmap(_canvas.Bitmap);
            }
            display.DrawSprite(_sheet, new Point3d(0.5, 0.5, 0.0), 1f, true);
            display.DrawLines(Outline(new Point3d(0.5, 0.5, 0.0), new Vector3d(0.5, 0.0, 0.0), new Vector3d(0.0, 0.5, 0.0), true), Color.DimGray, 1);

            var ink = Color.FromArgb((int)Math.Round(UvWireOpacity * 255.0), UvWireColor);
            var wires = new List<Line>();
            var seen = new HashSet<long>();
            var uv = _mesh.TextureCoordinates;
            foreach (var face in _mesh.Faces)
            {
                var corners = face.IsQuad ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C };
                for (int i = 0; i < corners.Length; i++)
                {
                    int a = corners[i], b = corners[(i + 1) % corners.Length];
                    if (a >= uv.Count || b >= uv.Count || !seen.Add((long)Math.Min(a, b) << 32 | (uint)Math.Max(a, b))) continue;
                    wires.Add(new Line(new Point3d(uv[a].X, uv[a].Y, 0.0), new Point3d(uv[b].X, uv[b].Y, 0.0)));
                }
            }
            display.DrawLines(wires, ink, 1);

            if (UvWindow is var (u0, v0, u1, v1))
            {
                var middle = new Point3d((u0 + u1) * 0.5, (v0 + v1) * 0.5, 0.0);
                var lines = Outline(middle, new Vector3d((u1 - u0) * 0.5, 0.0, 0.0), new Vector3d(0.0, (v1 - v0) * 0.5, 0.0), true);
                display.DrawLines(lines, Shadow, 3);
                display.DrawLines(lines, Color.White, 1);
            }
        }

        /// <summary>The sheet's cursor, the clone source it would read, its wash, and where the model's
        /// cursor and clone source lie in the texture.</summary>
        void DrawSheetCursor(DisplayPipeline display, RhinoViewport viewport)
        {
            int width = Math.Max(1, UvCanvasWidth), height = Math.Max(1, UvCanvasHeight);
            if (UvCursor is var (u, v))
            {
                SheetRing(display, u, v, UvRadiusPixels, width, height, UvCursorAngle, Blurring ? BlurGrey : Color.White);
                if (UvCloning)
                {
                    var (du, dv) = UvCloneDisplacement;
                    SheetRing(display, u + du, v + dv, UvRadiusPixels, width, height, UvCursorAngle, CloneInk);
                    display.DrawLines(new[] { new Line(new Point3d(u, v, 0.0), new Point3d(u + du, v + dv, 0.0)) }, CloneInk, 1);
                }
                if (_dabWash != null && DabWashIsUv && !Painting) DrawDabWash(display, viewport);
            }
            if (CursorPoint == null) return;
            display.DrawPoint(new Point3d(CursorU, CursorV, 0.0), PointStyle.X, 4, Color.White);
            if (Cloning && CloneSourceFrame.IsValid)
                SheetRing(display, CursorU + CloneOffsetU, CursorV + CloneOffsetV, CanvasRadius, _canvas.Width, _canvas.Height, -CloneCanvasAngle, CloneInk);
        }

        /// <summary>The dab wash, moved by however far its point has moved on screen since it was built.</summary>
        void DrawDabWash(DisplayPipeline display, RhinoViewport viewport)
        {
            var at = viewport.WorldToClient(DabWashAt);
            display.DrawBitmap(_dabWash,
                _dabLeft + (int)Math.Round(at.X - DabWashAnchor.X), _dabTop + (int)Math.Round(at.Y - DabWashAnchor.Y));
        }

        /// <summary>
        /// The dab's footprint with the session's mask, in screen pixels about the cursor: each pixel
        /// taken into the canvas through the texture's turn and scale and weighed by the brush's own
        /// coverage, tinted. Rebuilt only when what it shows changes.
        /// </summary>
        void DrawPatch(DisplayPipeline display, Point2d centre)
        {
            var brush = PreviewBrush;
            double perScreen = CanvasPerScreenPixel > 0.0 ? CanvasPerScreenPixel : 1.0;
            int half = (int)Math.Ceiling(CanvasRadius / perScreen);
            if (brush == null || half < 2 || half > 300) return;
            var ink = Blurring ? BlurGrey : CursorMaskColor;
            string key = $"{CursorMaskFile}|{CursorMaskAngle:F4}|{CursorTextureTurn:F4}|{CanvasRadius:F2}|{perScreen:F4}|{ink.ToArgb()}|" +
                $"{brush.MaskCanvasAngle:F4}|{brush.MaskPanX:F1},{brush.MaskPanY:F1}|{brush.Hardness:F3}|{brush.Shape}";
            if (key != _patchKey)
            {
                int side = half * 2 + 1;
                var bgra = new byte[side * side * 4];
                double cos = Math.Cos(CursorTextureTurn), sin = Math.Sin(CursorTextureTurn);
                for (int y = 0; y < side; y++)
                    for (int x = 0; x < side; x++)
                    {
                        double sx = (x - half) * perScreen, sy = (y - half) * perScreen;
                        double coverage = brush.PreviewCoverage(sx * cos - sy * sin, sx * sin + sy * cos, CanvasRadius);
                        int at = (y * side + x) * 4;
                        bgra[at] = ink.B;
                        bgra[at + 1] = ink.G;
                        bgra[at + 2] = ink.R;
                        bgra[at + 3] = (byte)(coverage * 120.0);
                    }
                _patch?.Dispose();
                _patch = Picture(bgra, side, side);
                _patchKey = key;
            }
            display.DrawBitmap(_patch, (int)Math.Round(centre.X) - half, (int)Math.Round(centre.Y) - half);
        }

        /// <summary>The pattern a window brush lays, stretched over the marquee, half see-through.</summary>
        void DrawFitted(DisplayPipeline display, Bitmap pattern, Rectangle box)
        {
            string key = $"{pattern.GetHashCode()}|{box.Width}x{box.Height}";
            if (key != _fittedKey)
            {
                using var bitmap = new Bitmap(box.Width, box.Height, PixelFormat.Format32bppArgb);
                using (var graphics = Graphics.FromImage(bitmap))
                using (var fade = new ImageAttributes())
                {
                    fade.SetColorMatrix(new ColorMatrix { Matrix33 = 0.5f });
                    graphics.DrawImage(pattern, new Rectangle(0, 0, box.Width, box.Height), 0, 0, pattern.Width, pattern.Height, GraphicsUnit.Pixel, fade);
                }
                _fitted?.Dispose();
                _fitted = new DisplayBitmap(bitmap);
                _fittedKey = key;
            }
            display.DrawBitmap(_fitted, box.X, box.Y);
        }

        /// <summary>
        /// Hands the brush panel what the next clone dab will take: the source's pixels gathered around
        /// the source frame, or around the marker while the cursor is off the model. Done again only
        /// when the source has moved; not while a stroke runs.
        /// </summary>
        void ShowSource()
        {
            var brush = PreviewBrush;
            var frame = CursorPoint != null ? CloneSourceFrame : CloneAnchorFrame;
            if (!Cloning || brush == null || !frame.IsValid || !(CloneSourceRadius > 0.0) || !(CanvasRadius >= 1.0))
            {
                if (_sourceKey != null) BrushWidget.ShowSource(null, 0);
                _sourceKey = null;
                return;
            }
            if (Painting) return;
            var o = frame.Origin;
            string key = $"{o.X:G7},{o.Y:G7},{o.Z:G7}|{frame.XAxis.X:F4},{frame.XAxis.Y:F4},{frame.XAxis.Z:F4}|{CloneSourceRadius:G6}|{CanvasRadius:F1}";
            if (key == _sourceKey) return;
            _sourceKey = key;

            int half = Math.Min(64, (int)Math.Ceiling(CanvasRadius));
            double perPixel = CloneSourceRadius / half;
            byte[] grid;
            bool[] have;
            int side;
            lock (_canvas.SyncRoot)
                grid = CursorPoint != null
                    ? brush.ClonePreviewGrid(_canvas.Pixels, _canvas.Width, _canvas.Height, perPixel, half, out have, out side)
                    : brush.CloneGridAt(_canvas.Pixels, _canvas.Width, _canvas.Height, frame, perPixel, half, out have, out side);
            if (grid == null)
            {
                BrushWidget.ShowSource(null, 0);
                return;
            }
            var bgra = new byte[side * side * 4];
            for (int i = 0; i < side * side; i++)
            {
                bgra[i * 4] = grid[i * 3];
                bgra[i * 4 + 1] = grid[i * 3 + 1];
                bgra[i * 4 + 2] = grid[i * 3 + 2];
                bgra[i * 4 + 3] = have[i] ? (byte)255 : (byte)0;
            }
            BrushWidget.ShowSource(bgra, side);
        }

        /// <summary>Whether the pointer is in this view: the one where the cursor's hit lies under the
        /// pointer, or, with the cursor off the model, the active view.</summary>
        bool PointerIn(RhinoViewport viewport) => CursorPoint is Point3d point
            ? viewport.WorldToClient(point).DistanceTo(new Point2d(CursorScreenX, CursorScreenY)) < 2.0
            : viewport.ParentView == RhinoDoc.ActiveDoc?.Views.ActiveView;

        /// <summary>A circle (or square) of the radius in the frame's plane, over a dark shadow.</summary>
        static void DrawRing(DisplayPipeline display, Plane frame, double radius, bool square, Color ink)
        {
            var lines = Outline(frame.Origin, frame.XAxis * radius, frame.YAxis * radius, square);
            display.DrawLines(lines, Shadow, 3);
            display.DrawLines(lines, ink, 1);
        }

        /// <summary>A ring on the sheet about (u, v): the radius is in canvas pixels, the turn in the texture's own axes.</summary>
        void SheetRing(DisplayPipeline display, double u, double v, double radius, int width, int height, double angle, Color ink)
        {
            double cos = Math.Cos(angle) * radius, sin = Math.Sin(angle) * radius;
            var lines = Outline(new Point3d(u, v, 0.0), new Vector3d(cos / width, sin / height, 0.0),
                new Vector3d(-sin / width, cos / height, 0.0), CursorSquare);
            display.DrawLines(lines, Shadow, 3);
            display.DrawLines(lines, ink, 1);
        }

        /// <summary>The closed outline of a unit circle (or a square with corners at (±1, ±1)) taken
        /// through the two axes.</summary>
        static List<Line> Outline(Point3d centre, Vector3d x, Vector3d y, bool square)
        {
            int count = square ? 4 : 48;
            double reach = square ? Math.Sqrt(2.0) : 1.0, start = square ? Math.PI / 4.0 : 0.0;
            var lines = new List<Line>();
            var last = centre + x * (Math.Cos(start) * reach) + y * (Math.Sin(start) * reach);
            for (int i = 1; i <= count; i++)
            {
                double a = start + 2.0 * Math.PI * i / count;
                var next = centre + x * (Math.Cos(a) * reach) + y * (Math.Sin(a) * reach);
                lines.Add(new Line(last, next));
                last = next;
            }
            return lines;
        }

        /// <summary>The frame turned about its Z, as a canvas turn (x toward y) is.</summary>
        static Plane Turned(Plane frame, double angle)
        {
            if (angle == 0.0) return frame;
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            return new Plane(frame.Origin, frame.XAxis * cos + frame.YAxis * sin, frame.YAxis * cos - frame.XAxis * sin);
        }

        /// <summary>Some frame in the tangent plane at a point; Unset for a zero normal.</summary>
        static Plane Tangent(Point3d point, Vector3d normal)
        {
            if (!point.IsValid || !normal.Unitize()) return Plane.Unset;
            var x = Vector3d.CrossProduct(normal, Math.Abs(normal.Z) < 0.9 ? Vector3d.ZAxis : Vector3d.YAxis);
            return new Plane(point, x, Vector3d.CrossProduct(normal, x));
        }

        /// <summary>BGRA pixels as a bitmap the display can draw, or null for none.</summary>
        static DisplayBitmap Picture(byte[] bgra, int width, int height)
        {
            if (bgra == null || width < 1 || height < 1) return null;
            using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int row = 0; row < height; row++)
                Marshal.Copy(bgra, row * width * 4, data.Scan0 + row * data.Stride, width * 4);
            bitmap.UnlockBits(data);
            return new DisplayBitmap(bitmap);
        }
    }
}
