// Stand-in for the Rhino.UI namespace of RhinoCommon's API, written for this project; it is not their code.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Eto.Forms;

namespace Rhino.UI
{
    public enum CursorStyle
    {
        Default = 0,
    }

    /// <summary>Dialogs as the command line asks them.</summary>
    public static partial class Dialogs
    {
        /// <summary>
        /// allowAlpha is ignored here, so the alpha is always kept and only red, green and blue can
        /// change; Rhino's colour dialog lets the alpha be edited when it is allowed.
        /// </summary>
        public static bool ShowColorDialog(ref Color4f color, bool allowAlpha)
        {
            var c = color.AsSystemColor();
            if (!ShowColorDialog(ref c)) return false;
            color = new Color4f(c);
            return true;
        }

        /// <summary>Reads <c>R,G,B</c>; Enter keeps the colour, Esc cancels.</summary>
        public static bool ShowColorDialog(ref Color color)
        {
            // Rhino shows a modal colour picker, while this stub asks on the command line and
            // repeats the prompt until the answer parses; for example "255, 128,0" gives R 255, G
            // 128, B 0 and keeps the old alpha.
            while (true)
            {
                var answer = RhinoApp.ReadAnswer($"Color R,G,B <{color.R},{color.G},{color.B}>");
                if (answer == null) return false;
                if (answer.Length == 0) return true;
                var parts = answer.Split(',');
                if (parts.Length == 3 && byte.TryParse(parts[0].Trim(), out var r) && byte.TryParse(parts[1].Trim(), out var g)
                    && byte.TryParse(parts[2].Trim(), out var b))
                {
                    color = Color.FromArgb(color.A, r, g, b);
                    return true;
                }
                RhinoApp.WriteLine("Type a color as R,G,B, each from 0 to 255.");
            }
        }
    }

    public enum MouseButton
    {
        None = 0,
        Left = 1,
        Middle = 4,
        Right = 2,
    }

    public partial class MouseState : EventArgs
    {
        internal readonly Point Pixel;

        internal MouseState(RhinoView view, Point pixel, MouseButton button)
        {
            View = view;
            Pixel = pixel;
            Button = button;
            view.ActiveViewport.GetFrustumLine(pixel.X, pixel.Y, out var line);
            FrustumLine = line;
        }

        public MouseButton Button { get; }
        public Line FrustumLine { get; }
        public RhinoView View { get; }
    }

    /// <summary>Prints its title and reads a path to an existing file; Enter or Esc cancels.</summary>
    public partial class OpenFileDialog
    {
        public OpenFileDialog() { }
        public string FileName { get; set; }
        public string Filter { get; set; }
        public string Title { get; set; }

        public bool ShowOpenDialog()
        {
            while (true)
            {
                // Filter is never read here, so any existing file is accepted, unlike Rhino's
                // dialog, which lists only the files matching the filter.
                var answer = RhinoApp.ReadAnswer((Title ?? "Open") + ". File name");
                if (string.IsNullOrEmpty(answer)) return false;
                var path = Path.GetFullPath(answer.Trim('"'));
                if (File.Exists(path))
                {
                    FileName = path;
                    return true;
                }
                RhinoApp.WriteLine($"There is no file {path}.");
            }
        }
    }

    public static partial class RhinoEtoApp
    {
        /// <summary>There is no main window here; dialogs ask on the command line.</summary>
        public static Window MainWindow => null;
    }

    public partial class UserInterfaceControl : UserInterfaceObjectBase
    {
        protected UserInterfaceControl(Point location, Size size)
        {
            Location = location;
            Size = size;
        }

        public PointF Location { get; set; }
        public SizeF Size { get; set; }

        protected override bool IsMouseOver(MouseState mouse) => new RectangleF(Location, Size).Contains(mouse.Pixel);
    }

    /// <summary>
    /// A panel drawn over the views. Registered ones are drawn after everything else in each view
    /// (only the active one when bound to it) and get the mouse events no MouseCallback cancelled.
    /// </summary>
    public abstract partial class UserInterfaceObjectBase
    {
        static readonly List<UserInterfaceObjectBase> Registered = new List<UserInterfaceObjectBase>();
        static UserInterfaceObjectBase _hovered, _captured;

        public bool BoundToActiveView { get; set; }
        public string Tooltip { get; set; }
        public bool Visible { get; set; }
        protected virtual bool IsMouseOver(MouseState mouse) => false;
        protected virtual void OnDraw(DrawEventArgs e) { }
        protected virtual void OnMouseClick(MouseState mouse) { }
        protected virtual void OnMouseDown(MouseState mouse) { }
        protected virtual void OnMouseEnter(MouseState mouse) { }
        protected virtual void OnMouseLeave(MouseState mouse) { }
        protected virtual void OnMouseMove(MouseState mouse) { }
        protected virtual void OnMouseUp(MouseState mouse) { }

        public bool RegisterForAllDocuments()
        {
            if (!Registered.Contains(this)) Registered.Add(this);
            return true;
        }

        public void Unregister()
        {
            Registered.Remove(this);
            if (_hovered == this) _hovered = null;
            if (_captured == this) _captured = null;
        }

        bool ShowsIn(RhinoView view) => Visible && (!BoundToActiveView || view == view.Document.Views.ActiveView);

        internal static void DrawAll(RhinoView view, DrawEventArgs e)
        {
            foreach (var control in Registered.ToArray())
                if (control.ShowsIn(view)) control.OnDraw(e);
        }

        /// <summary>
        /// Gives a mouse event to the panel under the cursor (the topmost, drawn last), or to the one
        /// that took the button down until it is released; true when a panel took it.
        /// </summary>
        internal static bool Deliver(MouseCallback.Kind kind, RhinoView view, Point pixel, MouseButton button)
        {
            var m = new MouseState(view, pixel, button);
            UserInterfaceObjectBase over = null;
            for (var i = Registered.Count - 1; i >= 0 && over == null; i--)
                if (Registered[i].ShowsIn(view) && Registered[i].IsMouseOver(m)) over = Registered[i];
            if (_captured == null && over != _hovered)
            {
                _hovered?.OnMouseLeave(m);
                _hovered = over;
                over?.OnMouseEnter(m);
            }
            var target = _captured ?? over;
            if (target == null) return false;
            switch (kind)
            {
                case MouseCallback.Kind.Down:
                    _captured = target;
                    target.OnMouseDown(m);
                    break;
                case MouseCallback.Kind.Move:
                    target.OnMouseMove(m);
                    break;
                default:
                    _captured = null;
                    target.OnMouseUp(m);
                    if (over == target) target.OnMouseClick(m);
                    break;
            }
            return true;
        }
    }

    public class MouseCallbackEventArgs : EventArgs
    {
        internal MouseCallbackEventArgs(RhinoView view, Point point, MouseButton button, bool ctrl, bool shift)
        {
            View = view;
            ViewportPoint = point;
            MouseButton = button;
            CtrlKeyDown = ctrl;
            ShiftKeyDown = shift;
        }

        public RhinoView View { get; }
        public Point ViewportPoint { get; }
        public MouseButton MouseButton { get; }
        public bool CtrlKeyDown { get; }
        public bool ShiftKeyDown { get; }
        /// <summary>Set to keep Rhino (panels, a waiting point pick) from acting on the event.</summary>
        public bool Cancel { get; set; }
    }

    /// <summary>Sees every mouse event in the views while enabled, before anything else acts on it.</summary>
    public abstract class MouseCallback
    {
        internal enum Kind { Down, Move, Up }

        static readonly List<MouseCallback> Active = new List<MouseCallback>();
        static RhinoView _lastView;
        static bool _downTaken;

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

        protected virtual void OnMouseDown(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseMove(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseUp(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseEnter(MouseCallbackEventArgs e) { }
        protected virtual void OnMouseLeave(MouseCallbackEventArgs e) { }

        /// <summary>
        /// Carries out a mouse line, <c>drag|move|click [view] [ctrl] [shift] [alt] [right|middle] x,y ...</c>:
        /// a drag is a down at the first pixel, a move at each later one and an up at the last; a move
        /// line moves with no button; a click is a down and an up at each pixel. A left up that nothing
        /// cancelled or took ends a waiting GetPoint.
        /// </summary>
        internal static void Deliver(string[] words, RhinoDoc doc, GetPoint pick)
        {
            var verb = words[0].ToLowerInvariant();
            var view = doc.Views.ActiveView;
            var button = MouseButton.Left;
            var keys = Keys.None;
            var points = new List<Point>();
            for (var i = 1; i < words.Length; i++)
            {
                var word = words[i].ToLowerInvariant();
                RhinoView named = null;
                foreach (var v in doc.Views)
                    if (string.Equals(v.ActiveViewport.Name, words[i], StringComparison.OrdinalIgnoreCase)) named = v;
                var xy = word.Split(',');
                if (named != null) view = named;
                else if (word == "ctrl") keys |= Keys.Control;
                else if (word == "shift") keys |= Keys.Shift;
                else if (word == "alt") keys |= Keys.Alt;
                else if (word == "right") button = MouseButton.Right;
                else if (word == "middle") button = MouseButton.Middle;
                else if (xy.Length == 2 && int.TryParse(xy[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x)
                         && int.TryParse(xy[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y))
                    points.Add(new Point(x, y));
                else
                {
                    RhinoApp.WriteLine($"\"{words[i]}\" is not a view, a key, a button or a pixel x,y.");
                    return;
                }
            }
            if (points.Count == 0)
            {
                RhinoApp.WriteLine("A mouse line needs a pixel, as x,y.");
                return;
            }

            Keyboard.Modifiers = keys;
            try
            {
                if (verb == "move")
                    foreach (var p in points) Event(Kind.Move, view, p, MouseButton.None, keys, pick);
                else if (verb == "click")
                    foreach (var p in points)
                    {
                        Event(Kind.Down, view, p, button, keys, pick);
                        Event(Kind.Up, view, p, button, keys, pick);
                    }
                else
                {
                    Event(Kind.Down, view, points[0], button, keys, pick);
                    for (var i = 1; i < points.Count; i++) Event(Kind.Move, view, points[i], button, keys, pick);
                    Event(Kind.Up, view, points[points.Count - 1], button, keys, pick);
                }
            }
            finally
            {
                Keyboard.Modifiers = Keys.None;
            }
        }

        static void Event(Kind kind, RhinoView view, Point pixel, MouseButton button, Keys keys, GetPoint pick)
        {
            bool ctrl = (keys & Keys.Control) != 0, shift = (keys & Keys.Shift) != 0;
            var e = new MouseCallbackEventArgs(view, pixel, button, ctrl, shift);
            if (view != _lastView)
            {
                var left = _lastView == null ? null : new MouseCallbackEventArgs(_lastView, pixel, button, ctrl, shift);
                _lastView = view;
                foreach (var c in Active.ToArray())
                {
                    if (left != null) c.OnMouseLeave(left);
                    c.OnMouseEnter(e);
                }
            }
            foreach (var c in Active.ToArray())
            {
                if (kind == Kind.Down) c.OnMouseDown(e);
                else if (kind == Kind.Move) c.OnMouseMove(e);
                else c.OnMouseUp(e);
            }
            var taken = e.Cancel || UserInterfaceObjectBase.Deliver(kind, view, pixel, button);
            if (kind == Kind.Down) _downTaken = taken;
            if (kind == Kind.Up && !taken && !_downTaken && button == MouseButton.Left) pick?.Pick(view.ActiveViewport, pixel);
            view.Redraw();
        }
    }
}
