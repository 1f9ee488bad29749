// Stand-in for the Rhino.Render namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.Render
{
    public partial class CachedTextureCoordinates
    {
        public int Count { get; }
        public bool TryGetAt(int index, out double u, out double v, out double w) => throw new NotImplementedException();
    }

    public partial class TextureMapping
    {
        public Guid Id { get; }
        public static TextureMapping CreateCustomMeshMapping(Mesh mesh) => throw new NotImplementedException();
        public int Evaluate(Point3d p, Vector3d n, out Point3d t) => throw new NotImplementedException();
        public bool TryGetMappingMesh(out Mesh mesh) => throw new NotImplementedException();
    }
}
