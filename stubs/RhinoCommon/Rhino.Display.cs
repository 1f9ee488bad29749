// Stand-in for the Rhino.Display namespace of RhinoCommon's API, written for this project; it is not their code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Rhino.Display
{
    public partial struct Color4f
    {
        readonly float _r, _g, _b, _a;
        public Color4f(Color color)
        {
            _r = color.R / 255f;
            _g = color.G / 255f;
            _b = color.B / 255f;
            _a = color.A / 255f;
        }
        public static Color4f White => new Color4f(Color.White);
        public Color AsSystemColor() => Color.FromArgb(Byte(_a), Byte(_r), Byte(_g), Byte(_b));
        static int Byte(float v) => (int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f);
    }

    /// <summary>A bitmap ready to be drawn in a view: a copy of the one it was made from.</summary>
    public partial class DisplayBitmap : IDisposable
    {
        internal readonly Bitmap Bitmap;
        public DisplayBitmap(Bitmap bitmap) { Bitmap = new Bitmap(bitmap); }
        public void Dispose() => Bitmap.Dispose();
    }

    public partial class DisplayModeDescription
    {
        static readonly DisplayModeDescription[] Modes =
        {
            new DisplayModeDescription("Wireframe", false),
            new DisplayModeDescription("Shaded", true),
            new DisplayModeDescription("Rendered", true),
        };
        internal readonly string Name;
        DisplayModeDescription(string name, bool shades) { Name = name; SupportsShadeCommand = shades; }
        public bool SupportsShadeCommand { get; }
        public static DisplayModeDescription FindByName(string englishName) =>
            Array.Find(Modes, m => string.Equals(m.Name, englishName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The display's linear workflow: frames here get no post-process, so the output gamma is off.</summary>
    public partial class DisplayPipelineAttributes
    {
        public bool PostProcessGamma { get; set; }
        public float PreProcessGamma { get; set; } = 2.2f;
    }

    /// <summary>
    /// Draws into a view's frame. The 2-D calls draw with System.Drawing; other partial files add
    /// 3-D calls through <see cref="Graphics"/>, <see cref="ToScreen"/> and <see cref="Line3d"/>.
    /// </summary>
    public sealed partial class DisplayPipeline
    {
        internal readonly Graphics Graphics;
        internal readonly RhinoViewport Viewport;

        internal DisplayPipeline(Graphics graphics, RhinoViewport viewport)
        {
            Graphics = graphics;
            Viewport = viewport;
        }

        public DisplayPipelineAttributes DisplayPipelineAttributes { get; } = new DisplayPipelineAttributes();

        /// <summary>The pixel a world point projects to; false when it lies behind a perspective camera.</summary>
        internal bool ToScreen(Point3d point, out PointF pixel)
        {
            var p = Viewport.Camera.ToScreen(point, Viewport.Size, out var depth);
            pixel = new PointF((float)p.X, (float)p.Y);
            return Viewport.Camera.Parallel || depth >= ViewportInfo.Near;
        }

        /// <summary>A world line drawn projected, cut at a perspective camera's near plane.</summary>
        internal void Line3d(Point3d from, Point3d to, Color color, float thickness)
        {
            var camera = Viewport.Camera;
            if (!camera.Parallel)
            {
                double a = camera.Depth(from) - ViewportInfo.Near, b = camera.Depth(to) - ViewportInfo.Near;
                if (a < 0 && b < 0) return;
                if (a < 0) from = from + (to - from) * (a / (a - b));
                else if (b < 0) to = to + (from - to) * (b / (b - a));
            }
            ToScreen(from, out var p);
            ToScreen(to, out var q);
            Draw2dLine(p, q, color, thickness);
        }

        public void Draw2dLine(PointF from, PointF to, Color color, float thickness)
        {
            using var pen = new Pen(color, thickness);
            Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Graphics.DrawLine(pen, from, to);
            Graphics.SmoothingMode = SmoothingMode.None;
        }

        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor)
        {
            if (fillColor.A > 0)
                using (var brush = new SolidBrush(fillColor)) Graphics.FillRectangle(brush, rectangle);
            if (thickness > 0 && strokeColor.A > 0)
                using (var pen = new Pen(strokeColor, thickness) { Alignment = PenAlignment.Inset })
                    Graphics.DrawRectangle(pen, rectangle);
        }

        /// <summary>Text <paramref name="height"/> pixels tall, its top left at the point, or centred on it.</summary>
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height)
        {
            using var font = new Font(FontFamily.GenericSansSerif, height, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(color);
            using var format = new StringFormat();
            if (middleJustified) format.Alignment = format.LineAlignment = StringAlignment.Center;
            Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            Graphics.DrawString(text, font, brush, (float)screenCoordinate.X, (float)screenCoordinate.Y, format);
        }

        public void DrawBitmap(DisplayBitmap bitmap, int left, int top) =>
            Graphics.DrawImage(bitmap.Bitmap, new Rectangle(left, top, bitmap.Bitmap.Width, bitmap.Bitmap.Height));
    }

    public partial class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display)
        {
            Viewport = viewport;
            Display = display;
        }
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
    }

    public class CullObjectEventArgs : DrawEventArgs
    {
        internal CullObjectEventArgs(RhinoViewport viewport, DisplayPipeline display, RhinoObject obj)
            : base(viewport, display) => RhinoObject = obj;
        public RhinoObject RhinoObject { get; }
        public bool CullObject { get; set; }
    }

    public class CalculateBoundingBoxEventArgs : DrawEventArgs
    {
        internal CalculateBoundingBoxEventArgs(RhinoViewport viewport, DisplayPipeline display) : base(viewport, display) { }

        /// <summary>The stand-in's views clip at fixed distances, so a box changes nothing here.</summary>
        public void IncludeBoundingBox(BoundingBox box) { }
    }

    /// <summary>Draws into every view while enabled, at the stages of a redraw it overrides.</summary>
    public class DisplayConduit
    {
        internal static readonly List<DisplayConduit> Active = new List<DisplayConduit>();
        protected DisplayConduit() { }

        public bool Enabled
        {
            get => Active.Contains(this);
            set
            {
                if (value == Enabled) return;
                if (value) Active.Add(this);
                else Active.Remove(this);
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        protected virtual void DrawOverlay(DrawEventArgs e) { }
        protected virtual void ObjectCulling(CullObjectEventArgs e) { }

        /// <summary>Whether an enabled conduit keeps the object from being drawn.</summary>
        internal static bool Culls(CullObjectEventArgs e)
        {
            foreach (var c in Active.ToArray()) c.ObjectCulling(e);
            return e.CullObject;
        }

        /// <summary>
        /// Runs one stage of a redraw in every enabled conduit, in the order they were enabled:
        /// 0 bounding box, 1 before the objects, 2 after them, 3 foreground, 4 overlay.
        /// </summary>
        internal static void Run(int stage, DrawEventArgs e)
        {
            foreach (var c in Active.ToArray())
            {
                switch (stage)
                {
                    case 0: c.CalculateBoundingBox((CalculateBoundingBoxEventArgs)e); break;
                    case 1: c.PreDrawObjects(e); break;
                    case 2: c.PostDrawObjects(e); break;
                    case 3: c.DrawForeground(e); break;
                    default: c.DrawOverlay(e); break;
                }
            }
        }
    }

    public partial class RhinoView
    {
        static readonly Color Background = Color.FromArgb(160, 160, 160);
        internal readonly RhinoDoc Document;
        Bitmap _frame;

        internal RhinoView(RhinoDoc document, string name, ViewportInfo camera)
        {
            Document = document;
            ActiveViewport = new RhinoViewport(this, name, camera);
        }

        public RhinoViewport ActiveViewport { get; }

        /// <summary>A copy of a frame drawn now.</summary>
        public Bitmap CaptureToBitmap()
        {
            Redraw();
            return new Bitmap(_frame);
        }

        /// <summary>
        /// Draws a frame: the background, the grid, the document's visible objects as wires, then the
        /// enabled conduits, a waiting GetPoint's dynamic drawing and the registered panels.
        /// </summary>
        public void Redraw()
        {
            var viewport = ActiveViewport;
            if (_frame == null || _frame.Size != viewport.Size)
            {
                _frame?.Dispose();
                _frame = new Bitmap(viewport.Size.Width, viewport.Size.Height, PixelFormat.Format32bppArgb);
            }
            using var graphics = Graphics.FromImage(_frame);
            graphics.Clear(Background);
            var display = new DisplayPipeline(graphics, viewport);
            var e = new DrawEventArgs(viewport, display);

            DisplayConduit.Run(0, new CalculateBoundingBoxEventArgs(viewport, display));
            DisplayConduit.Run(1, e);
            DrawGrid(display);
            foreach (var obj in Document.Objects.GetObjectList(new ObjectEnumeratorSettings()))
                if (!DisplayConduit.Culls(new CullObjectEventArgs(viewport, display, obj)))
                foreach (var mesh in obj.GetMeshes(MeshType.Render))
                    DrawWires(display, mesh, Color.Black);
            DisplayConduit.Run(2, e);
            DisplayConduit.Run(3, e);
            GetPoint.Waiting?.DrawDynamic(new GetPointDrawEventArgs(viewport, display));
            DisplayConduit.Run(4, e);
            UserInterfaceObjectBase.DrawAll(this, e);
        }

        static void DrawWires(DisplayPipeline display, Mesh mesh, Color color)
        {
            if (mesh == null) return;
            for (var f = 0; f < mesh.Faces.Count; f++)
            {
                var face = mesh.Faces[f];
                var corners = face.IsQuad ? new[] { face.A, face.B, face.C, face.D } : new[] { face.A, face.B, face.C };
                for (var i = 0; i < corners.Length; i++)
                    display.Line3d(mesh.Vertices[corners[i]], mesh.Vertices[corners[(i + 1) % corners.Length]], color, 1f);
            }
        }

        /// <summary>The construction plane's grid: a line every unit, the world X and Y axes in red and green.</summary>
        static void DrawGrid(DisplayPipeline display)
        {
            const int extent = 30;
            var line = Color.FromArgb(140, 140, 140);
            for (var i = -extent; i <= extent; i++)
            {
                display.Line3d(new Point3d(i, -extent, 0), new Point3d(i, i == 0 ? 0 : extent, 0), line, 1f);
                display.Line3d(new Point3d(-extent, i, 0), new Point3d(i == 0 ? 0 : extent, i, 0), line, 1f);
            }
            display.Line3d(Point3d.Origin, new Point3d(extent, 0, 0), Color.FromArgb(150, 0, 0), 1f);
            display.Line3d(Point3d.Origin, new Point3d(0, extent, 0), Color.FromArgb(0, 150, 0), 1f);
        }
    }

    /// <summary>A view's viewport: a fixed pixel size and the camera it looks through.</summary>
    public partial class RhinoViewport : IDisposable
    {
        internal ViewportInfo Camera;

        internal RhinoViewport(RhinoView parent, string name, ViewportInfo camera)
        {
            ParentView = parent;
            Name = name;
            Camera = camera;
            DisplayMode = DisplayModeDescription.FindByName(camera.Parallel ? "Wireframe" : "Shaded");
        }

        public Vector3d CameraDirection => Camera.Direction;
        public Point3d CameraLocation => Camera.Location;
        public DisplayModeDescription DisplayMode { get; set; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; }
        public RhinoView ParentView { get; }
        public Size Size { get; set; } = new Size(1600, 1000);
        public ViewportType ViewportType => ViewportType.StandardModelingViewport;

        /// <summary>The line of world points under a pixel, from the near clipping plane to the far one.</summary>
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine)
        {
            Camera.Frame(out var x, out var y, out var d);
            var k = Camera.PerPixel(Size);
            var across = x * ((screenX - Size.Width / 2.0) * k) + y * ((Size.Height / 2.0 - screenY) * k);
            worldLine = Camera.Parallel
                ? new Line(Camera.Location + across + d * ViewportInfo.Near, Camera.Location + across + d * ViewportInfo.Far)
                : new Line(Camera.Location + (d + across) * ViewportInfo.Near, Camera.Location + (d + across) * ViewportInfo.Far);
            return true;
        }

        /// <summary>World to screen pixels (x, y, depth 0..1 over the clipping range), or its inverse.</summary>
        public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem)
        {
            if (sourceSystem == destinationSystem) return Transform.Identity;
            var m = Camera.WorldToScreen(Size);
            if (sourceSystem == CoordinateSystem.Screen) m.TryGetInverse(out m);
            return m;
        }

        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit)
        {
            pixelsPerUnit = 1.0 / Camera.PerPixel(Size);
            if (!Camera.Parallel) pixelsPerUnit /= Camera.Depth(pointInFrustum);
            return pixelsPerUnit > 0;
        }

        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation)
        {
            Camera = new ViewportInfo(projection);
            return true;
        }

        public Point2d WorldToClient(Point3d worldPoint) => Camera.ToScreen(worldPoint, Size, out _);

        /// <summary>Keeps the direction and moves the camera so the box just fills the view.</summary>
        public bool ZoomBoundingBox(BoundingBox box) => Camera.Zoom(box, Size);

        public void Dispose() { }
    }

    public enum ViewportType
    {
        StandardModelingViewport = 0,
        UVEditorViewport = 3,
    }

    public enum ViewTypeFilter
    {
        UVEditor = 4,
    }
}
