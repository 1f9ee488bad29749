using System;
using System.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.UI;
using UVPaint.Core;

namespace UVPaint.Display
{
    /// <summary>
    /// Turns the left mouse button in the views into paint for a session. A plain drag paints,
    /// Ctrl+drag erases, Shift+drag draws a straight line from where the last stroke ended,
    /// Shift+Ctrl+drag sizes the brush (or the pattern when there is one), Alt+drag turns the
    /// square, mask, pattern or clone source (with Ctrl as well, the alpha), Shift+Alt+drag pans
    /// the pattern or mask, and a drag that starts on the clone marker moves it. In the session's
    /// texture-space view the same drags work on the sheet. Middle and right buttons, and
    /// everything over a panel, are left alone.
    /// </summary>
    internal sealed class PaintMouseHandler : MouseCallback
    {
        /// <summary>
        /// The kind of drag under way; Panel marks a press that began over a panel, whose moves and
        /// release are then left to the panel.
        /// </summary>
        enum Drag { None, Panel, Stroke, SheetStroke, SheetWindow, Clone, Turn, Pan, Size, Scale }

        readonly PaintSession _session;
        Drag _drag;
        /// <summary>
        /// Viewport and sheet mode are fixed at the press, so the whole drag is read in the view it
        /// began in.
        /// </summary>
        RhinoViewport _viewport;
        bool _sheet;

        public PaintMouseHandler(PaintSession session) => _session = session;

        /// <summary>Whether a viewport pixel lies over one of the panels; such events are left to them.</summary>
        public static Func<double, double, bool> CursorOverUi { get; set; }

        /// <summary>The panels are drawn in the active view only, so only there can they be under the cursor.</summary>
        static bool OverUi(MouseCallbackEventArgs e) => ReferenceEquals(e.View, RhinoDoc.ActiveDoc?.Views.ActiveView)
            && CursorOverUi?.Invoke(e.ViewportPoint.X, e.ViewportPoint.Y) == true;

        /// <summary>Where the pixel's frustum line meets z = 0: the texture's u, v on the sheet.</summary>
        static (double u, double v) SheetAt(RhinoViewport viewport, Point p)
        {
            viewport.GetFrustumLine(p.X, p.Y, out var line);
            // t = From.Z / (From.Z - To.Z) is the fraction along the line where z is 0; From.Z 10
            // and To.Z -30 give t 0.25.
            var at = line.PointAt(line.From.Z / (line.From.Z - line.To.Z));
            return (at.X, at.Y);
        }

        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            if (e.MouseButton != MouseButton.Left) return;
            var p = e.ViewportPoint;
            // The press is not cancelled, so it still reaches the panel.
            if (OverUi(e)) { _drag = Drag.Panel; return; }
            // Cancelling keeps Rhino's own handling of the press from also running.
            e.Cancel = true;

            var s = _session;
            _viewport = e.View.ActiveViewport;
            _sheet = s.IsUvView(_viewport);
            bool ctrl = e.CtrlKeyDown, shift = e.ShiftKeyDown;
            bool alt = (Keyboard.Modifiers & Keys.Alt) != 0;
            // Branch order settles conflicts: any Alt drag is taken before Shift+Ctrl, Shift+Alt
            // falls back to turning when there is nothing to pan, and pattern sizing wins over
            // brush sizing.
            if (alt && shift && s.Panning) { _drag = Drag.Pan; s.BeginPan(p.X, p.Y); }
            else if (alt)
            {
                _drag = Drag.Turn;
                s.TurningAlpha = ctrl;
                s.BeginTurn(p.X, p.Y);
            }
            else if (shift && ctrl && s.SizingPattern) { _drag = Drag.Scale; s.BeginPatternScale(p.Y); }
            else if (shift && ctrl && s.SizingBrush) { _drag = Drag.Size; s.BeginBrushSize(p.Y); }
            else if (_sheet ? s.OverCloneAnchorUv(_viewport, p.X, p.Y) : s.OverCloneAnchor(_viewport, p.X, p.Y))
            {
                _drag = Drag.Clone;
                s.BeginCloneDrag();
            }
            else
            {
                s.Brush.Erasing = ctrl;
                s.StraightLine = shift;
                if (_sheet)
                {
                    var (u, v) = SheetAt(_viewport, p);
                    // A window brush on the sheet drags out a rectangle from the press point
                    // instead of painting.
                    if (s.Brush.Shape == BrushShape.Window) { _drag = Drag.SheetWindow; s.BeginUvWindow(u, v); }
                    else { _drag = Drag.SheetStroke; s.PaintAtUv(u, v); }
                }
                else
                {
                    _drag = Drag.Stroke;
                    // The hover keeps the viewport the stroke's occlusion is built for.
                    s.Hover(_viewport, p.X, p.Y);
                    s.BeginStroke();
                    s.PaintAt(_viewport, p.X, p.Y);
                }
            }
        }

        protected override void OnMouseMove(MouseCallbackEventArgs e)
        {
            var s = _session;
            var p = e.ViewportPoint;
            // With no drag, moves only update the hover; moving from the sheet into a model view
            // clears the sheet hover.
            if (_drag == Drag.None)
            {
                if (OverUi(e)) return;
                var viewport = e.View.ActiveViewport;
                if (s.IsUvView(viewport))
                {
                    var (hu, hv) = SheetAt(viewport, p);
                    s.HoverUv(hu, hv);
                }
                else
                {
                    s.LeaveUv();
                    s.Hover(viewport, p.X, p.Y);
                }
                return;
            }
            if (_drag == Drag.Panel) return;
            e.Cancel = true;
            // u, v are read only by sheet drags; elsewhere the zeros go unused.
            var (u, v) = _sheet ? SheetAt(_viewport, p) : (0.0, 0.0);
            switch (_drag)
            {
                case Drag.Stroke: s.PaintAt(_viewport, p.X, p.Y); break;
                case Drag.SheetStroke: s.PaintAtUv(u, v); break;
                case Drag.SheetWindow: s.UvWindowTo(u, v); break;
                case Drag.Clone:
                    if (_sheet) s.CloneDragToUv(u, v);
                    else s.CloneDragTo(_viewport, p.X, p.Y);
                    break;
                case Drag.Turn: s.TurnTo(p.X, p.Y); break;
                case Drag.Pan: s.PanTo(p.X, p.Y); break;
                case Drag.Size: s.BrushSizeTo(p.Y); break;
                case Drag.Scale: s.PatternScaleTo(p.Y); break;
            }
        }

        protected override void OnMouseUp(MouseCallbackEventArgs e)
        {
            var drag = _drag;
            // Releases of other buttons are ignored so they cannot end a left drag; a panel drag
            // is still reset here.
            if (drag == Drag.None || e.MouseButton != MouseButton.Left) return;
            _drag = Drag.None;
            if (drag == Drag.Panel) return;
            e.Cancel = true;
            var s = _session;
            switch (drag)
            {
                case Drag.Stroke: s.EndStroke(); break;
                case Drag.SheetStroke: s.EndUvStroke(); break;
                case Drag.SheetWindow: s.EndUvWindow(); break;
                case Drag.Clone: s.EndCloneDrag(); break;
                case Drag.Turn: s.EndTurn(); break;
                case Drag.Pan: s.EndPan(); break;
                case Drag.Size: s.EndBrushSize(); break;
                case Drag.Scale: s.EndPatternScale(); break;
            }
            // Erasing is cleared after every kind of drag, not only strokes.
            s.Brush.Erasing = false;
        }

        protected override void OnMouseLeave(MouseCallbackEventArgs e)
        {
            if (_session.IsUvView(e.View.ActiveViewport)) _session.LeaveUv();
        }
    }
}
