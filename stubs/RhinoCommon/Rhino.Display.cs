// Stand-in for the Rhino.Display namespace of RhinoCommon's API, written for this project; it is not their code.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Rhino.Render;
using Rhino.Render.Fields;
using Rhino.UI;
using Eto.Forms;
using Eto.Drawing;

namespace Rhino.Display
{
    public partial struct Color4f
    {
        public Color4f(Color color) { throw new NotImplementedException(); }
        public static Color4f White => throw new NotImplementedException();
        public Color AsSystemColor() => throw new NotImplementedException();
    }

    public partial class DisplayBitmap : IDisposable
    {
        public DisplayBitmap(Bitmap bitmap) { throw new NotImplementedException(); }
        public void Dispose() => throw new NotImplementedException();
    }

    public partial class DisplayModeDescription
    {
        public bool SupportsShadeCommand { get; }
        public static DisplayModeDescription FindByName(string englishName) => throw new NotImplementedException();
    }

    public sealed partial class DisplayPipeline
    {
        public void Draw2dLine(PointF from, PointF to, Color color, float thickness) => throw new NotImplementedException();
        public void Draw2dRectangle(Rectangle rectangle, Color strokeColor, int thickness, Color fillColor) => throw new NotImplementedException();
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height) => throw new NotImplementedException();
        public void DrawBitmap(DisplayBitmap bitmap, int left, int top) => throw new NotImplementedException();
    }

    public partial class DrawEventArgs : EventArgs
    {
        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
    }

    public partial class RhinoView
    {
        public RhinoViewport ActiveViewport { get; }
        public Bitmap CaptureToBitmap() => throw new NotImplementedException();
        public void Redraw() => throw new NotImplementedException();
    }

    public partial class RhinoViewport : IDisposable
    {
        public Vector3d CameraDirection { get; }
        public Point3d CameraLocation { get; }
        public DisplayModeDescription DisplayMode { get; set; }
        public Guid Id { get; }
        public string Name { get; set; }
        public RhinoView ParentView { get; }
        public Size Size { get; set; }
        public ViewportType ViewportType { get; }
        public bool GetFrustumLine(double screenX, double screenY, out Line worldLine) => throw new NotImplementedException();
        public Transform GetTransform(CoordinateSystem sourceSystem, CoordinateSystem destinationSystem) => throw new NotImplementedException();
        public bool GetWorldToScreenScale(Point3d pointInFrustum, out double pixelsPerUnit) => throw new NotImplementedException();
        public bool SetViewProjection(ViewportInfo projection, bool updateTargetLocation) => throw new NotImplementedException();
        public Point2d WorldToClient(Point3d worldPoint) => throw new NotImplementedException();
        public bool ZoomBoundingBox(BoundingBox box) => throw new NotImplementedException();
        public void Dispose() { }
    }

    public enum ViewportType
    {
        UVEditorViewport = 3,
    }

    public enum ViewTypeFilter
    {
        UVEditor = 4,
    }
}
