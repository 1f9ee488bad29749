// Stand-in for the Rhino.Render namespace of RhinoCommon's API, written for this project; it is not their code.
using Rhino.Geometry;

namespace Rhino.Render
{
    public partial class CachedTextureCoordinates
    {
        readonly Point3d[] _uvw;
        internal CachedTextureCoordinates(Point3d[] uvw) { _uvw = uvw; }
        public int Count => _uvw.Length;
        public bool TryGetAt(int index, out double u, out double v, out double w)
        {
            bool inside = index >= 0 && index < _uvw.Length;
            var t = inside ? _uvw[index] : Point3d.Unset;
            (u, v, w) = (t.X, t.Y, t.Z);
            return inside;
        }
    }

    /// <summary>A custom mesh mapping: texture coordinates are read off a mapping mesh at the closest point.</summary>
    public partial class TextureMapping
    {
        readonly Mesh _mesh;
        TextureMapping(Mesh mesh) { _mesh = mesh; }
        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>A mapping holding a copy of the mesh and its texture coordinates.</summary>
        public static TextureMapping CreateCustomMeshMapping(Mesh mesh) => new TextureMapping(mesh.DuplicateMesh());

        /// <summary>t = (u, v, 0) interpolated at the closest point of p on the mapping mesh; nonzero on success, 0 when the mesh has no coordinates to give.</summary>
        public int Evaluate(Point3d p, Vector3d n, out Point3d t)
        {
            t = Point3d.Unset;
            var tc = _mesh.TextureCoordinates;
            var mp = tc.Count == _mesh.Vertices.Count ? _mesh.ClosestMeshPoint(p, 0) : null;
            if (mp == null)
                return 0;
            double u = 0, v = 0;
            for (int k = 0; k < 3; k++)
            {
                u += mp.Weights[k] * tc[mp.Corners[k]].X;
                v += mp.Weights[k] * tc[mp.Corners[k]].Y;
            }
            t = new Point3d(u, v, 0);
            return 1;
        }

        public bool TryGetMappingMesh(out Mesh mesh)
        {
            mesh = _mesh.DuplicateMesh();
            return true;
        }

        /// <summary>
        /// The mapping at each vertex of the mesh, pulled back through the object transform xf into the space the
        /// mapping was made in. A vertex that is the same vertex of the mapping mesh (same index, same place) takes
        /// that vertex's coordinates, so vertices on a UV seam keep their own side.
        /// </summary>
        internal Point3d[] Map(Mesh mesh, Transform xf)
        {
            if (!xf.TryGetInverse(out var back))
                back = Transform.Identity;
            bool sameLayout = _mesh.Vertices.Count == mesh.Vertices.Count && _mesh.TextureCoordinates.Count == _mesh.Vertices.Count;
            double tolerance = 1e-5 * (1 + _mesh.GetBoundingBox(true).Diagonal.Length);
            var result = new Point3d[mesh.Vertices.Count];
            for (int i = 0; i < result.Length; i++)
            {
                var p = back * (Point3d)mesh.Vertices[i];
                if (sameLayout && p.DistanceTo(_mesh.Vertices[i]) <= tolerance)
                    result[i] = new Point3d(_mesh.TextureCoordinates[i].X, _mesh.TextureCoordinates[i].Y, 0);
                else
                    Evaluate(p, Vector3d.Zero, out result[i]);
            }
            return result;
        }
    }
}
