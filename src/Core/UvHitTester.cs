using Rhino.Display;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Render;

namespace UVPaint.Core;

/// <summary>
/// Projects a viewport click onto a mesh and interpolates UV and per-vertex normals
/// barycentrically within the face that was hit.
///
/// Click point: the ray-mesh intersection nearest to the camera, optionally restricted to
/// faces turned towards a given direction.
///
/// UV: the point is located in the face it came from, which is then barycentrically
/// interpolated using that very face's corners and normals, so position and normal stay
/// matched at shared vertices and edges.
/// </summary>
public sealed class UvHitTester
{
    readonly Mesh _mesh;
    readonly TextureMapping? _mapping;

    public UvHitTester(Mesh mesh, TextureMapping? mapping = null)
    {
        _mesh = mesh;
        _mapping = mapping;
    }

    /// <summary>
    /// Hit-tests using the viewport frustum ray at (screenX, screenY), picking the nearest
    /// ray-mesh intersection whose face points the same way as <paramref name="facing"/>
    /// (within 90 degrees). Where two layers of geometry sit one behind the other the ray
    /// meets both, and this keeps the stroke on the surface meant. Falls back to the nearest
    /// intersection when none faces that way.
    /// </summary>
    public bool TryHitFacing(RhinoViewport viewport, double screenX, double screenY, Vector3d facing, out UvHit hit)
    {
        return Pick(viewport, screenX, screenY, facing, preferFacing: true, out hit);
    }

    public bool TryHit(RhinoViewport viewport, double screenX, double screenY, out UvHit hit)
    {
        return Pick(viewport, screenX, screenY, Vector3d.Unset, preferFacing: false, out hit);
    }

    bool Pick(RhinoViewport viewport, double screenX, double screenY, Vector3d facing,
        bool preferFacing, out UvHit hit)
    {
        hit = default;
        if (viewport == null || _mesh == null) return false;

        if (!viewport.GetFrustumLine(screenX, screenY, out var ray)) return false;

        var dir = ray.To - ray.From;
        if (!dir.Unitize()) return false;

        // Extend the ray far in both directions so MeshLine can't miss the mesh.
        var line = new Line(ray.From - dir * 1e6, ray.From + dir * 1e6);
        var hits = Intersection.MeshLine(_mesh, line, out var faceIds);
        if (hits == null || hits.Length == 0 || faceIds == null) return false;

        var cam = viewport.CameraLocation;
        bool facingOk = preferFacing && facing.IsValid && !facing.IsZero;

        int bestFacing = -1, nearest = -1;
        double nearestDist = double.MaxValue, facingDist = double.MaxValue;
        for (int i = 0; i < hits.Length; i++)
        {
            if ((hits[i] - ray.From) * dir < 0) continue;   // before the near plane: behind the camera, unseen
            double dist = hits[i].DistanceTo(cam);
            if (dist < nearestDist) { nearestDist = dist; nearest = i; }

            if (!facingOk) continue;
            var n = FaceNormal(faceIds[i]);
            if (!n.IsValid || n.IsZero) continue;
            if (n * facing <= 0) continue;   // faces away from the requested direction
            if (dist < facingDist) { facingDist = dist; bestFacing = i; }
        }

        int idx = bestFacing >= 0 ? bestFacing : nearest;
        if (idx < 0) return false;

        int faceIndex = faceIds[idx];
        if (!TryFaceUvn(faceIndex, hits[idx],
                out double u, out double v, out var normal))
            return false;

        ResolveThroughMapping(hits[idx], normal, ref u, ref v);

        hit = new UvHit
        {
            Point = hits[idx],
            Normal = normal,
            U = u,
            V = v,
            WorldPerUv = FaceUvScale(faceIndex),
        };
        if (FaceUvDirections(faceIndex, out var uD, out var vD)) { hit.UDirection = uD; hit.VDirection = vD; }
        if (FaceUvSteps(faceIndex, out var uS, out var vS)) { hit.UStep = uS; hit.VStep = vS; }
        return true;
    }

    /// <summary>
    /// Back to the atlas from a point near the mesh: the closest point on the mesh is found
    /// and its UV evaluated the same way as a click.
    /// </summary>
    public bool TryHitAtPoint(Point3d point, out UvHit hit)
    {
        hit = default;
        if (_mesh == null || !point.IsValid) return false;

        var mp = _mesh.ClosestMeshPoint(point, 0);
        if (mp == null) return false;

        if (!TryFaceUvn(mp.FaceIndex, mp.Point, out double u, out double v, out var normal))
            return false;

        ResolveThroughMapping(mp.Point, normal, ref u, ref v);

        hit = new UvHit
        {
            Point = mp.Point,
            Normal = normal,
            U = u,
            V = v,
            WorldPerUv = FaceUvScale(mp.FaceIndex),
        };
        if (FaceUvDirections(mp.FaceIndex, out var uD, out var vD)) { hit.UDirection = uD; hit.VDirection = vD; }
        if (FaceUvSteps(mp.FaceIndex, out var uS, out var vS)) { hit.UStep = uS; hit.VStep = vS; }
        return true;
    }

    /// <summary>
    /// Run a hit point through the texture mapping, when there is one.
    ///
    /// The triangle only reads a blend of corner UVs; the mapping evaluated at the point
    /// itself is the answer where it can supply one. Left alone when the evaluation reports
    /// failure or throws.
    /// </summary>
    void ResolveThroughMapping(Point3d point, Vector3d normal, ref double u, ref double v)
    {
        if (_mapping == null) return;
        Point3d uvw = default;
        try
        {
            if (_mapping.Evaluate(point, normal, out uvw) == 0) return;
            u = uvw.X;
            v = uvw.Y;
        }
        catch { /* the triangle's own answer is the one to use */ }
    }

    /// <summary>Unit directions of ∂P/∂u and ∂P/∂v for the given face.</summary>
    public bool FaceUvDirections(int faceIndex, out Vector3d uDir, out Vector3d vDir)
    {
        return FaceUvSteps(faceIndex, out uDir, out vDir)
            && uDir.Unitize()
            && vDir.Unitize();
    }

    /// <summary>Raw UV→world steps for the face. Use when call site needs unnormalized vectors (e.g. Brush local paths).</summary>
    public bool FaceUvSteps(int faceIndex, out Vector3d uDir, out Vector3d vDir)
    {
        uDir = vDir = Vector3d.Unset;
        if (faceIndex < 0 || faceIndex >= _mesh.Faces.Count) return false;

        var face = _mesh.Faces[faceIndex];
        var p0 = (Point3d)_mesh.Vertices[face.A];
        var p1 = (Point3d)_mesh.Vertices[face.B];
        var p2 = (Point3d)_mesh.Vertices[face.C];
        var uv0 = _mesh.TextureCoordinates[face.A];
        var uv1 = _mesh.TextureCoordinates[face.B];
        var uv2 = _mesh.TextureCoordinates[face.C];

        var e1 = p1 - p0;
        var e2 = p2 - p0;
        double du1 = uv1.X - uv0.X, dv1 = uv1.Y - uv0.Y;
        double du2 = uv2.X - uv0.X, dv2 = uv2.Y - uv0.Y;

        double det = du1 * dv2 - du2 * dv1;
        if (Math.Abs(det) < 1e-12) return false;

        uDir = (e1 * dv2 - e2 * dv1) / det;
        vDir = (e2 * du1 - e1 * du2) / det;
        return uDir.IsValid && vDir.IsValid && !uDir.IsZero && !vDir.IsZero;
    }

    /// <summary>Largest stretch of the face's UV→world map: the most world distance per UV unit in any direction.</summary>
    public double FaceUvScale(int faceIndex)
    {
        if (faceIndex < 0 || faceIndex >= _mesh.Faces.Count) return 0;
        var f = _mesh.Faces[faceIndex];
        var p0 = (Point3d)_mesh.Vertices[f.A];
        var p1 = (Point3d)_mesh.Vertices[f.B];
        var p2 = (Point3d)_mesh.Vertices[f.C];
        var uv0 = _mesh.TextureCoordinates[f.A];
        var uv1 = _mesh.TextureCoordinates[f.B];
        var uv2 = _mesh.TextureCoordinates[f.C];

        double du1 = uv1.X - uv0.X, dv1 = uv1.Y - uv0.Y;
        double du2 = uv2.X - uv0.X, dv2 = uv2.Y - uv0.Y;
        double det = du1 * dv2 - du2 * dv1;
        if (Math.Abs(det) < 1e-12) return 0;

        var e1 = p1 - p0;
        var e2 = p2 - p0;
        var uD = (e1 * dv2 - e2 * dv1) / det;
        var vD = (e2 * du1 - e1 * du2) / det;

        // Square root of the larger eigenvalue of the 2x2 metric [uu uv; uv vv].
        double uu = uD * uD, uv = uD * vD, vv = vD * vD;
        double mid = 0.5 * (uu + vv);
        double disc = Math.Sqrt(Math.Max(0, mid * mid - (uu * vv - uv * uv)));
        double lmax = Math.Sqrt(Math.Max(0, mid + disc));
        return double.IsNaN(lmax) || lmax <= 0 ? 0 : lmax;
    }

    Vector3d FaceNormal(int faceIndex)
    {
        if (faceIndex < 0 || faceIndex >= _mesh.Faces.Count) return Vector3d.Zero;
        var f = _mesh.Faces[faceIndex];
        var p0 = (Point3d)_mesh.Vertices[f.A];
        var p1 = (Point3d)_mesh.Vertices[f.B];
        var p2 = (Point3d)_mesh.Vertices[f.C];
        var n = Vector3d.CrossProduct(p1 - p0, p2 - p0);
        if (n.IsZero && f.IsQuad)
            n = Vector3d.CrossProduct(p2 - p0, (Point3d)_mesh.Vertices[f.D] - p0);
        return n;
    }

    /// <summary>
    /// Locate in the face the point came from, and evaluate UV + normal off that face's own
    /// corners. The point is tested against triangle A-B-C, then (for quads) A-C-D, with a
    /// small tolerance for points lying slightly off the surface.
    /// </summary>
    private bool TryFaceUvn(int faceIndex, Point3d point, out double u, out double v, out Vector3d normal)
    {
        u = v = 0;
        normal = Vector3d.ZAxis;
        if (faceIndex < 0 || faceIndex >= _mesh.Faces.Count) return false;

        var face = _mesh.Faces[faceIndex];
        int ia, ib, ic;
        double weightA, weightB, weightC;
        ia = face.A;
        ib = face.B;
        ic = face.C;
        if (!TryBarycentric(point, face.A, face.B, face.C, out weightA, out weightB, out weightC))
        {
            if (face.IsQuad && TryBarycentric(point, face.A, face.C, face.D, out weightA, out weightB, out weightC))
            {
                ib = face.C;
                ic = face.D;
            }
            else
            {
                // The point lies outside both triangles: use triangle A-B-C's
                // barycentrics unclamped.
                TryBarycentric(point, face.A, face.B, face.C, out weightA, out weightB, out weightC);
                ib = face.B;
                ic = face.C;
            }
        }

        var a = _mesh.TextureCoordinates[ia];
        var b = _mesh.TextureCoordinates[ib];
        var c = _mesh.TextureCoordinates[ic];
        u = weightA * a.X + weightB * b.X + weightC * c.X;
        v = weightA * a.Y + weightB * b.Y + weightC * c.Y;

        if (_mesh.Normals.Count == _mesh.Vertices.Count)
        {
            var na = _mesh.Normals[ia];
            var nb = _mesh.Normals[ib];
            var nc = _mesh.Normals[ic];
            var n = new Vector3d(
                weightA * na.X + weightB * nb.X + weightC * nc.X,
                weightA * na.Y + weightB * nb.Y + weightC * nc.Y,
                weightA * na.Z + weightB * nb.Z + weightC * nc.Z);
            if (n.Unitize()) normal = n;
        }
        return true;
    }

    bool TryBarycentric(Point3d p, int ia, int ib, int ic,
        out double a, out double b, out double c)
    {
        a = b = c = 0;
        var p0 = (Point3d)_mesh.Vertices[ia];
        var p1 = (Point3d)_mesh.Vertices[ib];
        var p2 = (Point3d)_mesh.Vertices[ic];
        var v0 = p1 - p0;
        var v1 = p2 - p0;
        var v2 = p - p0;

        double d00 = v0 * v0, d01 = v0 * v1, d11 = v1 * v1;
        double d20 = v2 * v0, d21 = v2 * v1;
        double denom = d00 * d11 - d01 * d01;
        if (Math.Abs(denom) < 1e-12) return false;

        b = (d11 * d20 - d01 * d21) / denom;
        c = (d00 * d21 - d01 * d20) / denom;
        a = 1 - b - c;

        const double eps = -1e-3;
        return a >= eps && b >= eps && c >= eps;
    }
}
