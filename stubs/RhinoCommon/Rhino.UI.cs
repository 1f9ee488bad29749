// Stand-in for the Rhino.UI namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.UI
{
    public enum CursorStyle
    {
        Default = 0,
    }

    public static partial class Dialogs
    {
        public static bool ShowColorDialog(ref Color4f color, bool allowAlpha) => throw new NotImplementedException();
        public static bool ShowColorDialog(ref Color color) => throw new NotImplementedException();
    }

    public enum MouseButton
    {
        Middle = 4,
        Right = 2,
    }

    public partial class MouseState : EventArgs
    {
        public MouseButton Button { get; }
        public Line FrustumLine { get; }
        public RhinoView View { get; }
    }

    public partial class OpenFileDialog
    {
        public OpenFileDialog() { }
        public string FileName { get; set; }
        public string Filter { get; set; }
        public string Title { get; set; }
        public bool ShowOpenDialog() => throw new NotImplementedException();
    }

    public static partial class RhinoEtoApp
    {
        public static Window MainWindow => throw new NotImplementedException();
    }

    public partial class UserInterfaceControl : UserInterfaceObjectBase
    {
        protected UserInterfaceControl(Point location, Size size) { throw new NotImplementedException(); }
        public PointF Location { get; set; }
        public SizeF Size { get; set; }
    }

    public abstract partial class UserInterfaceObjectBase
    {
        public bool BoundToActiveView { get; set; }
        public string Tooltip { get; set; }
        public bool Visible { get; set; }
        protected virtual bool IsMouseOver(MouseState mouse) => throw new NotImplementedException();
        protected virtual void OnDraw(DrawEventArgs e) => throw new NotImplementedException();
        protected virtual void OnMouseClick(MouseState mouse) => throw new NotImplementedException();
        protected virtual void OnMouseDown(MouseState mouse) => throw new NotImplementedException();
        protected virtual void OnMouseEnter(MouseState mouse) => throw new NotImplementedException();
        protected virtual void OnMouseLeave(MouseState mouse) => throw new NotImplementedException();
        protected virtual void OnMouseMove(MouseState mouse) => throw new NotImplementedException();
        protected virtual void OnMouseUp(MouseState mouse) => throw new NotImplementedException();
        public bool RegisterForAllDocuments() => throw new NotImplementedException();
        public void Unregister() => throw new NotImplementedException();
    }
}
