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
    public sealed partial class ObjectTable
    {
        public RhinoObject FindId(Guid id) => throw new NotImplementedException();
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) => throw new NotImplementedException();
        public bool Hide(Guid objectId, bool ignoreLayerMode) => throw new NotImplementedException();
        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet) => throw new NotImplementedException();
        public bool ModifyTextureMapping(RhinoObject obj, int channel, TextureMapping mapping) => throw new NotImplementedException();
        public bool Show(Guid objectId, bool ignoreLayerMode) => throw new NotImplementedException();
        public int UnselectAll() => throw new NotImplementedException();
    }
}
