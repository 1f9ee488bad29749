// Stand-in for the Rhino.Geometry.Collections namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.Geometry.Collections
{
    public partial class BrepFaceList : IEnumerable<BrepFace>
    {
        public int Count { get; }
        public BrepFace this[int index] { get => throw new NotImplementedException(); }
        public IEnumerator<BrepFace> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshFaceList : IEnumerable<MeshFace>
    {
        public int Count { get; }
        public MeshFace this[int index] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public IEnumerator<MeshFace> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshTextureCoordinateList : IEnumerable<Point2f>
    {
        public int Count { get; }
        public Point2f this[int index] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public IEnumerator<Point2f> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshVertexList : IEnumerable<Point3f>
    {
        public int Count { get; }
        public Point3f this[int index] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public IEnumerator<Point3f> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        public int Count { get; }
        public Vector3f this[int index] { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public IEnumerator<Vector3f> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
