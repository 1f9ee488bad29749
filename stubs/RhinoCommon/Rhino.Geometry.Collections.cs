// Stand-in for the Rhino.Geometry.Collections namespace of RhinoCommon's API, written for this project; it is not their code.
using Rhino.Geometry;

namespace Rhino.Geometry.Collections
{
    public partial class BrepFaceList : IEnumerable<BrepFace>
    {
        readonly List<BrepFace> _faces;
        internal BrepFaceList(List<BrepFace> faces) { _faces = faces; }
        public int Count => _faces.Count;
        public BrepFace this[int index] => _faces[index];
        public IEnumerator<BrepFace> GetEnumerator() => _faces.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshFaceList : IEnumerable<MeshFace>
    {
        internal readonly List<MeshFace> Items = new List<MeshFace>();
        public int Count => Items.Count;
        public MeshFace this[int index] { get => Items[index]; set => Items[index] = value; }
        /// <summary>Adds triangle a-b-c (stored with D = C); returns its index.</summary>
        public int AddFace(int a, int b, int c) => AddFace(a, b, c, c);
        /// <summary>Adds quad a-b-c-d; returns its index.</summary>
        public int AddFace(int a, int b, int c, int d)
        {
            Items.Add(new MeshFace { A = a, B = b, C = c, D = d });
            return Items.Count - 1;
        }
        public IEnumerator<MeshFace> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshTextureCoordinateList : IEnumerable<Point2f>
    {
        internal readonly List<Point2f> Items = new List<Point2f>();
        public int Count => Items.Count;
        public Point2f this[int index] { get => Items[index]; set => Items[index] = value; }
        public int Add(double s, double t)
        {
            Items.Add(new Point2f((float)s, (float)t));
            return Items.Count - 1;
        }
        public IEnumerator<Point2f> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshVertexList : IEnumerable<Point3f>
    {
        internal readonly List<Point3f> Items = new List<Point3f>();
        public int Count => Items.Count;
        public Point3f this[int index] { get => Items[index]; set => Items[index] = value; }
        public int Add(double x, double y, double z)
        {
            Items.Add(new Point3f((float)x, (float)y, (float)z));
            return Items.Count - 1;
        }
        public IEnumerator<Point3f> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class MeshVertexNormalList : IEnumerable<Vector3f>
    {
        internal readonly List<Vector3f> Items = new List<Vector3f>();
        readonly Mesh _mesh;
        internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }
        public int Count => Items.Count;
        public Vector3f this[int index] { get => Items[index]; set => Items[index] = value; }

        /// <summary>One unit normal per vertex: the area-weighted sum of the normals of the triangles around it.</summary>
        public bool ComputeNormals()
        {
            var sum = new Vector3d[_mesh.Vertices.Count];
            foreach (var f in _mesh.Faces)
                foreach (var (a, b, c) in Mesh.Triangles(f))
                {
                    Point3d pa = _mesh.Vertices[a];
                    var n = Vector3d.CrossProduct(_mesh.Vertices[b] - pa, _mesh.Vertices[c] - pa);
                    sum[a] += n;
                    sum[b] += n;
                    sum[c] += n;
                }
            Items.Clear();
            foreach (var n in sum)
            {
                var u = n;
                u.Unitize();
                Items.Add(new Vector3f((float)u.X, (float)u.Y, (float)u.Z));
            }
            // Always true in this stub; RhinoCommon's ComputeNormals returns false when it cannot
            // compute the normals.
            return true;
        }

        public IEnumerator<Vector3f> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
