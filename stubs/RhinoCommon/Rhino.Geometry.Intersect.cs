// Stand-in for the Rhino.Geometry.Intersect namespace of RhinoCommon's API, written for this project; it is not their code.
using Rhino.Geometry;

namespace Rhino.Geometry.Intersect
{
    public static partial class Intersection
    {
        /// <summary>Where the line segment crosses the mesh's faces (quads as triangles A-B-C and A-C-D), ordered from From to To, with the face of each point.</summary>
        public static Point3d[] MeshLine(Mesh mesh, Line line, out int[] faceIds)
        {
            var hits = new List<(double t, int face)>();
            var dir = line.To - line.From;
            for (int i = 0; i < mesh.Faces.Count; i++)
                foreach (var (a, b, c) in Mesh.Triangles(mesh.Faces[i]))
                    if (Crosses(line.From, dir, mesh.Vertices[a], mesh.Vertices[b], mesh.Vertices[c], out double t))
                    {
                        hits.Add((t, i));
                        break;
                    }
            hits.Sort((x, y) => x.t.CompareTo(y.t));
            faceIds = hits.Select(h => h.face).ToArray();
            return hits.Select(h => line.From + dir * h.t).ToArray();
        }

        /// <summary>Moller-Trumbore: whether from + dir * t, 0 &lt;= t &lt;= 1, meets triangle a-b-c (edges included).</summary>
        static bool Crosses(Point3d from, Vector3d dir, Point3d a, Point3d b, Point3d c, out double t)
        {
            const double slack = 1e-9;
            t = 0;
            Vector3d e1 = b - a, e2 = c - a;
            var p = Vector3d.CrossProduct(dir, e2);
            double det = e1 * p;
            if (Math.Abs(det) < 1e-20)
                return false;
            var s = from - a;
            double u = s * p / det;
            var q = Vector3d.CrossProduct(s, e1);
            double v = dir * q / det;
            t = e2 * q / det;
            return u >= -slack && v >= -slack && u + v <= 1 + slack && t >= 0 && t <= 1;
        }
    }
}
