// Stand-in for the Rhino.DocObjects.Tables namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.DocObjects.Tables
{
    public sealed partial class ViewTable : IEnumerable<RhinoView>
    {
        public RhinoView ActiveView { get; set; }
        public RhinoView[] GetViewList(ViewTypeFilter filter) => throw new NotImplementedException();
        public void Redraw() => throw new NotImplementedException();
        public IEnumerator<RhinoView> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
