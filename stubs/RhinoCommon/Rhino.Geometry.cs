// Stand-in for the Rhino.Geometry namespace of RhinoCommon's API, written for this project; it is not their code.
using Rhino.Geometry.Collections;
using Rhino.Render;

namespace Rhino.Geometry
{
    public partial struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public Point3d Center => Min + (Max - Min) * 0.5;
        public Vector3d Diagonal => Max - Min;
    }

    public partial class Brep : GeometryBase
    {
        /// <summary>Stand-in only: a Brep of one face per mesh, each face rendering as its mesh.</summary>
        public Brep(IEnumerable<Mesh> faceMeshes)
        {
            Faces = new BrepFaceList(faceMeshes.Select(m => new BrepFace(m)).ToList());
        }
        public BrepFaceList Faces { get; }
        internal override IEnumerable<Mesh> Parts => Faces.Select(f => f.Mesh);
    }

    public partial class BrepFace
    {
        internal readonly Mesh Mesh;
        internal BrepFace(Mesh mesh) { Mesh = mesh; }
        /// <summary>
        /// Always gives the face's own mesh, the same instance, whatever the type; RhinoCommon
        /// gives null for a face that has no mesh of that type yet.
        /// </summary>
        public Mesh GetMesh(MeshType meshType) => Mesh;
    }

    public partial struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        public ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
        public static ComponentIndex Unset => new ComponentIndex(default, -1);
    }

    public enum ComponentIndexType
    {
        BrepFace = 3,
    }

    public abstract partial class CommonObject
    {
    }

    public abstract partial class GeometryBase : CommonObject
    {
        /// <summary>The meshes this geometry is made of (a mesh is its own).</summary>
        internal virtual IEnumerable<Mesh> Parts => Enumerable.Empty<Mesh>();

        public BoundingBox GetBoundingBox(bool accurate)
        {
            var points = Parts.SelectMany(m => m.Vertices.Items).ToList();
            // An empty geometry gives a default box with both corners at the origin here, unlike
            // RhinoCommon, which returns an invalid box.
            if (points.Count == 0)
                return default;
            return new BoundingBox(new Point3d(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
                                   new Point3d(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        }

        public bool Transform(Transform xform)
        {
            foreach (var m in Parts)
                m.TransformPoints(xform);
            return true;
        }
    }

    public partial struct Line
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Point3d From { get; set; }
        public Point3d To { get; set; }
        public bool IsValid => From.IsValid && To.IsValid && From.DistanceTo(To) > 0;
        public Point3d PointAt(double t) => From + (To - From) * t;
    }

    public partial class Mesh : GeometryBase
    {
        public Mesh() { Normals = new MeshVertexNormalList(this); }
        public MeshFaceList Faces { get; } = new MeshFaceList();
        public MeshVertexNormalList Normals { get; }
        public MeshTextureCoordinateList TextureCoordinates { get; } = new MeshTextureCoordinateList();
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        internal override IEnumerable<Mesh> Parts => new[] { this };

        /// <summary>Texture coordinates evaluated per mapping id.</summary>
        Dictionary<Guid, CachedTextureCoordinates> _cached = new Dictionary<Guid, CachedTextureCoordinates>();

        public bool HasCachedTextureCoordinates => _cached.Count > 0;

        /// <summary>Adds the other mesh's vertices and faces; normals and texture coordinates stay only where both meshes have them for every vertex.</summary>
        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            bool keepT = TextureCoordinates.Count == offset && other.TextureCoordinates.Count == other.Vertices.Count;
            bool keepN = Normals.Count == offset && other.Normals.Count == other.Vertices.Count;
            Vertices.Items.AddRange(other.Vertices.Items);
            foreach (var f in other.Faces)
                Faces.Items.Add(new MeshFace { A = f.A + offset, B = f.B + offset, C = f.C + offset, D = f.D + offset });
            if (keepT) TextureCoordinates.Items.AddRange(other.TextureCoordinates.Items); else TextureCoordinates.Items.Clear();
            if (keepN) Normals.Items.AddRange(other.Normals.Items); else Normals.Items.Clear();
            _cached.Clear();
        }

        /// <summary>The closest point on any face (quads as triangles A-B-C and A-C-D), or null when none is within maximumDistance (0: no limit).</summary>
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance)
        {
            MeshPoint best = null;
            double bestDistance = maximumDistance > 0 ? maximumDistance : double.MaxValue;
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces[i];
                foreach (var (a, b, c) in Triangles(f))
                {
                    var q = OnTriangle(testPoint, Vertices[a], Vertices[b], Vertices[c], out double wa, out double wb, out double wc);
                    double d = q.DistanceTo(testPoint);
                    if (d <= bestDistance)
                    {
                        bestDistance = d;
                        best = new MeshPoint(i, q, new[] { a, b, c }, new[] { wa, wb, wc });
                    }
                }
            }
            return best;
        }

        /// <summary>The triangles of a face: A-B-C, and A-C-D for a quad.</summary>
        internal static IEnumerable<(int, int, int)> Triangles(MeshFace f)
        {
            yield return (f.A, f.B, f.C);
            if (f.IsQuad)
                yield return (f.A, f.C, f.D);
        }

        /// <summary>The point of triangle a-b-c closest to p, with its barycentric weights.</summary>
        static Point3d OnTriangle(Point3d p, Point3d a, Point3d b, Point3d c, out double wa, out double wb, out double wc)
        {
            Vector3d ab = b - a, ac = c - a, ap = p - a, bp = p - b, cp = p - c;
            double d1 = ab * ap, d2 = ac * ap, d3 = ab * bp, d4 = ac * bp, d5 = ab * cp, d6 = ac * cp;
            double va = d3 * d6 - d5 * d4, vb = d5 * d2 - d1 * d6, vc = d1 * d4 - d3 * d2;
            if (d1 <= 0 && d2 <= 0) { wa = 1; wb = wc = 0; }
            else if (d3 >= 0 && d4 <= d3) { wb = 1; wa = wc = 0; }
            else if (d6 >= 0 && d5 <= d6) { wc = 1; wa = wb = 0; }
            else if (vc <= 0 && d1 >= 0 && d3 <= 0) { wb = d1 / (d1 - d3); wa = 1 - wb; wc = 0; }
            else if (vb <= 0 && d2 >= 0 && d6 <= 0) { wc = d2 / (d2 - d6); wa = 1 - wc; wb = 0; }
            else if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { wc = (d4 - d3) / (d4 - d3 + d5 - d6); wb = 1 - wc; wa = 0; }
            else { wb = vb / (va + vb + vc); wc = vc / (va + vb + vc); wa = 1 - wb - wc; }
            return a + ab * wb + ac * wc;
        }

        /// <summary>A copy of the mesh (density ignored).</summary>
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => subd.Mesh.DuplicateMesh();

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Append(this);
            copy._cached = new Dictionary<Guid, CachedTextureCoordinates>(_cached);
            return copy;
        }

        public CachedTextureCoordinates GetCachedTextureCoordinates(Guid textureMappingId)
            => _cached.TryGetValue(textureMappingId, out var c) ? c : null;

        public void InvalidateCachedTextureCoordinates(bool bOnlyInvalidateCachedSurfaceParameterMapping)
        {
            // No mapping here is a surface parameter mapping, so only a full invalidation drops anything.
            if (!bOnlyInvalidateCachedSurfaceParameterMapping)
                _cached.Clear();
        }

        /// <summary>Evaluates the mapping at every vertex and keeps the result under the mapping's id; the mesh's own coordinates are untouched.</summary>
        public void SetCachedTextureCoordinates(TextureMapping tm, ref Transform xf)
            => _cached[tm.Id] = new CachedTextureCoordinates(tm.Map(this, xf));

        /// <summary>Evaluates the mapping at every vertex into the mesh's texture coordinates.</summary>
        public bool SetTextureCoordinates(TextureMapping tm, Transform xf, bool lazy, bool seamCheck)
        {
            // lazy and seamCheck are ignored, so no vertices are split at texture seams, which
            // RhinoCommon may do when seamCheck is true.
            var t = tm.Map(this, xf);
            TextureCoordinates.Items.Clear();
            TextureCoordinates.Items.AddRange(t.Select(p => new Point2f((float)p.X, (float)p.Y)));
            return true;
        }

        /// <summary>Moves the vertices, and turns the normals by the inverse transpose.</summary>
        internal void TransformPoints(Transform xform)
        {
            var v = Vertices.Items;
            for (int i = 0; i < v.Count; i++)
                v[i] = (Point3f)(xform * (Point3d)v[i]);
            if (!xform.TryGetInverse(out var inverse))
                return;
            var n = Normals.Items;
            for (int i = 0; i < n.Count; i++)
            {
                var w = new Vector3d(
                    inverse.M00 * n[i].X + inverse.M10 * n[i].Y + inverse.M20 * n[i].Z,
                    inverse.M01 * n[i].X + inverse.M11 * n[i].Y + inverse.M21 * n[i].Z,
                    inverse.M02 * n[i].X + inverse.M12 * n[i].Y + inverse.M22 * n[i].Z);
                w.Unitize();
                n[i] = new Vector3f((float)w.X, (float)w.Y, (float)w.Z);
            }
        }
    }

    public partial struct MeshFace
    {
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        /// <summary>A triangle repeats C as D.</summary>
        public bool IsQuad => C != D;
    }

    public partial class MeshingParameters
    {
        /// <summary>
        /// The document is ignored and default parameters come back, unlike RhinoCommon, which
        /// returns the document's current meshing settings.
        /// </summary>
        public static MeshingParameters DocumentCurrentSetting(RhinoDoc doc) => new MeshingParameters();
    }

    public partial class MeshPoint
    {
        internal MeshPoint(int face, Point3d point, int[] corners, double[] weights)
        {
            FaceIndex = face;
            Point = point;
            Corners = corners;
            Weights = weights;
        }
        public int FaceIndex { get; }
        public Point3d Point { get; }
        /// <summary>The vertices of the triangle the point lies on, and the point's weights on them.</summary>
        internal readonly int[] Corners;
        internal readonly double[] Weights;
    }

    public enum MeshType
    {
        Render = 1,
    }

    public partial struct Plane
    {
        /// <summary>X is along xDirection, Y is yDirection made perpendicular to it, Z = X x Y.</summary>
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            Origin = origin;
            var x = xDirection;
            var z = Vector3d.CrossProduct(xDirection, yDirection);
            if (!x.Unitize() || !z.Unitize())
                x = z = Vector3d.Zero;
            XAxis = x;
            ZAxis = z;
            YAxis = Vector3d.CrossProduct(z, x);
        }
        public Point3d Origin { get; set; }
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
        public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
        /// <summary>A valid origin and a right-handed orthonormal frame.</summary>
        public bool IsValid => Origin.IsValid && Math.Abs(XAxis.Length - 1) < 1e-6 && Math.Abs(YAxis.Length - 1) < 1e-6
                               && (Vector3d.CrossProduct(XAxis, YAxis) - ZAxis).Length < 1e-6;
    }

    public partial struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public double DistanceTo(Point2d other) => Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));
    }

    public partial struct Point2f
    {
        public Point2f(float x, float y) { X = x; Y = y; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    public partial struct Point3d : IEquatable<Point3d>
    {
        /// <summary>The value marking an unset coordinate.</summary>
        internal const double UnsetValue = -1.23432101234321e+308;
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(UnsetValue, UnsetValue, UnsetValue);
        public bool IsValid => Valid(X) && Valid(Y) && Valid(Z);
        internal static bool Valid(double d) => d != UnsetValue && !double.IsNaN(d) && !double.IsInfinity(d);
        public double DistanceTo(Point3d other) => (this - other).Length;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static implicit operator Point3d(Point3f p) => new Point3d(p.X, p.Y, p.Z);
        public static explicit operator Point3f(Point3d p) => new Point3f((float)p.X, (float)p.Y, (float)p.Z);
        public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
    }

    public partial struct Point3f
    {
        public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public partial class SubD : GeometryBase
    {
        /// <summary>Stand-in only: a SubD whose limit surface is the given mesh.</summary>
        public SubD(Mesh mesh) { Mesh = mesh; }
        internal readonly Mesh Mesh;
        internal override IEnumerable<Mesh> Parts => new[] { Mesh };
    }

    /// <summary>A 4x4 matrix acting on column vectors (x, y, z, 1).</summary>
    public partial struct Transform : IEquatable<Transform>
    {
        public double M00 { get; set; }
        public double M01 { get; set; }
        public double M02 { get; set; }
        public double M03 { get; set; }
        public double M10 { get; set; }
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M20 { get; set; }
        public double M21 { get; set; }
        public double M22 { get; set; }
        public double M23 { get; set; }
        public double M30 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }

        double[,] Rows() => new[,] { { M00, M01, M02, M03 }, { M10, M11, M12, M13 }, { M20, M21, M22, M23 }, { M30, M31, M32, M33 } };

        static Transform From(double[,] m) => new Transform
        {
            M00 = m[0, 0], M01 = m[0, 1], M02 = m[0, 2], M03 = m[0, 3],
            M10 = m[1, 0], M11 = m[1, 1], M12 = m[1, 2], M13 = m[1, 3],
            M20 = m[2, 0], M21 = m[2, 1], M22 = m[2, 2], M23 = m[2, 3],
            M30 = m[3, 0], M31 = m[3, 1], M32 = m[3, 2], M33 = m[3, 3],
        };

        public static Transform Identity => new Transform { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };
        public bool IsIdentity => Equals(Identity);
        public bool IsValid => Rows().Cast<double>().All(Point3d.Valid);
        public bool Equals(Transform other) => Rows().Cast<double>().SequenceEqual(other.Rows().Cast<double>());

        /// <summary>Turns by angleRadians about the axis through rotationCenter (right-hand rule).</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            a.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            var r = new Transform
            {
                M00 = t * a.X * a.X + c, M01 = t * a.X * a.Y - s * a.Z, M02 = t * a.X * a.Z + s * a.Y,
                M10 = t * a.X * a.Y + s * a.Z, M11 = t * a.Y * a.Y + c, M12 = t * a.Y * a.Z - s * a.X,
                M20 = t * a.X * a.Z - s * a.Y, M21 = t * a.Y * a.Z + s * a.X, M22 = t * a.Z * a.Z + c,
                M33 = 1,
            };
            var shift = rotationCenter - r * rotationCenter;
            r.M03 = shift.X;
            r.M13 = shift.Y;
            r.M23 = shift.Z;
            return r;
        }

        /// <summary>Gauss-Jordan elimination with partial pivoting; false for a singular matrix.</summary>
        public bool TryGetInverse(out Transform inverseTransform)
        {
            var m = Rows();
            var inv = Identity.Rows();
            inverseTransform = default;
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(m[r, col]) > Math.Abs(m[pivot, col]))
                        pivot = r;
                if (!(Math.Abs(m[pivot, col]) > 1e-14))
                    return false;
                for (int k = 0; k < 4; k++)
                {
                    (m[col, k], m[pivot, k]) = (m[pivot, k], m[col, k]);
                    (inv[col, k], inv[pivot, k]) = (inv[pivot, k], inv[col, k]);
                }
                double d = m[col, col];
                for (int k = 0; k < 4; k++)
                {
                    m[col, k] /= d;
                    inv[col, k] /= d;
                }
                for (int r = 0; r < 4; r++)
                {
                    double f = m[r, col];
                    if (r == col || f == 0)
                        continue;
                    for (int k = 0; k < 4; k++)
                    {
                        m[r, k] -= f * m[col, k];
                        inv[r, k] -= f * inv[col, k];
                    }
                }
            }
            inverseTransform = From(inv);
            return true;
        }

        /// <summary>a * b applies b first, then a.</summary>
        public static Transform operator *(Transform a, Transform b)
        {
            double[,] x = a.Rows(), y = b.Rows(), p = new double[4, 4];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    for (int k = 0; k < 4; k++)
                        p[r, c] += x[r, k] * y[k, c];
            return From(p);
        }

        /// <summary>The point through the matrix, divided by the resulting w.</summary>
        public static Point3d operator *(Transform m, Point3d p)
        {
            double w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
            return new Point3d((m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03) / w,
                               (m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13) / w,
                               (m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23) / w);
        }
    }

    public partial struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d Unset => new Vector3d(Point3d.UnsetValue, Point3d.UnsetValue, Point3d.UnsetValue);
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public bool IsValid => Point3d.Valid(X) && Point3d.Valid(Y) && Point3d.Valid(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3d CrossProduct(Vector3d a, Vector3d b)
            => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        /// <summary>1 when parallel, -1 when opposite, 0 otherwise (or when either is zero).</summary>
        public int IsParallelTo(Vector3d other, double angleTolerance)
        {
            double lengths = Length * other.Length;
            if (!(lengths > 0))
                return 0;
            double cos = this * other / lengths, limit = Math.Cos(angleTolerance);
            return cos >= limit ? 1 : cos <= -limit ? -1 : 0;
        }

        /// <summary>Applies the matrix's linear part (vectors do not translate).</summary>
        public void Transform(Transform transformation)
        {
            var t = transformation;
            this = new Vector3d(t.M00 * X + t.M01 * Y + t.M02 * Z, t.M10 * X + t.M11 * Y + t.M12 * Z, t.M20 * X + t.M21 * Y + t.M22 * Z);
        }

        /// <summary>Scales this to length 1; false (and unchanged) when that cannot be done.</summary>
        public bool Unitize()
        {
            double length = Length;
            if (!IsValid || !(length > 0) || double.IsInfinity(length))
                return false;
            this = this / length;
            return true;
        }

        /// <summary>The angle between the two, 0..pi, or the unset value when either is zero.</summary>
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize())
                return Point3d.UnsetValue;
            return Math.Acos(Math.Max(-1, Math.Min(1, a * b)));
        }

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d v) => new Vector3d(-v.X, -v.Y, -v.Z);
        public static Vector3d operator *(Vector3d v, double t) => new Vector3d(v.X * t, v.Y * t, v.Z * t);
        public static Vector3d operator /(Vector3d v, double t) => new Vector3d(v.X / t, v.Y / t, v.Z / t);
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    public partial struct Vector3f
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }
}
