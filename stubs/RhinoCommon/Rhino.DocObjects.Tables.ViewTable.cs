// Stand-in for the Rhino.DocObjects.Tables namespace of RhinoCommon's API, written for this project; it is not their code.
using System.Collections.Generic;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// The document's two views: Top (active), a parallel camera looking down -Z at 40 pixels a unit
    /// with world (-2, 1.5) in the middle, so the scene is clear of the panels docked at the top left,
    /// and Perspective, looking at (7, -1, 0) from the front left.
    /// </summary>
    public sealed partial class ViewTable : IEnumerable<RhinoView>
    {
        readonly List<RhinoView> _views;

        internal ViewTable(RhinoDoc doc)
        {
            _views = new List<RhinoView>
            {
                new RhinoView(doc, "Top", new ViewportInfo(new Point3d(-2, 1.5, 100), new Point3d(-2, 1.5, 0), Vector3d.YAxis, true, 20.0)),
                new RhinoView(doc, "Perspective", new ViewportInfo(new Point3d(-11, -27, 21), new Point3d(7, -1, 0), Vector3d.ZAxis, false, 0.36)),
            };
            ActiveView = _views[0];
        }

        public RhinoView ActiveView { get; set; }

        /// <summary>The views of the one kind the filter names (UV editors; the stand-in has none).</summary>
        public RhinoView[] GetViewList(ViewTypeFilter filter) =>
            _views.FindAll(v => v.ActiveViewport.ViewportType == ViewportType.UVEditorViewport).ToArray();

        public void Redraw()
        {
            foreach (var view in _views) view.Redraw();
        }

        public IEnumerator<RhinoView> GetEnumerator() => _views.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
