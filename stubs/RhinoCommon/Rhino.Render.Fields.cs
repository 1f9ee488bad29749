// Stand-in for the Rhino.Render.Fields namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.Render.Fields
{
    public partial class Field
    {
        public string Name { get; }
        public object ValueAsObject() => throw new NotImplementedException();
    }

    public partial class FieldDictionary : IEnumerable<Field>
    {
        public void Set(string key, Color4f value) => throw new NotImplementedException();
        public IEnumerator<Field> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
