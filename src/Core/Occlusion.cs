using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace UVPaint.Core
{
    /// <summary>
    /// A per-pixel nearest-surface map of a mesh as seen through a viewport: the depth of the surface
    /// under each screen pixel. The map is built once at stroke start straight from the mesh triangles,
    /// and each stamp tests itself against it, so paint does not reach the far side of the shape.
    /// </summary>
    public sealed class Occlusion
    {
        private readonly float[] _depth;
        private readonly int _left, _top, _width, _height;

        // The screen transform, unpacked into fields for the per-sample hot path.
        // (Rhino.Geometry.Transform is indexed [row, column]: M03 is the screen x offset, M13 the
        // y offset, and the w row is row 3 = M3j.)
        private readonly double _m00, _m01, _m02, _m03;
        private readonly double _m10, _m11, _m12, _m13;
        private readonly double _m30, _m31, _m32, _m33;

        // Projection onto the camera direction gives a depth comparable across every point.
        private readonly double _eyeX, _eyeY, _eyeZ, _lookX, _lookY, _lookZ;
        private readonly double _slack;

        private Occlusion(float[] depth, int left, int top, int width, int height,
            Transform screen, Point3d eye, Vector3d look, double slack)
        {
            _depth = depth;
            _left = left;
            _top = top;
            _width = width;
            _height = height;

            _m00 = screen.M00; _m01 = screen.M01; _m02 = screen.M02; _m03 = screen.M03;
            _m10 = screen.M10; _m11 = screen.M11; _m12 = screen.M12; _m13 = screen.M13;
            _m30 = screen.M30; _m31 = screen.M31; _m32 = screen.M32; _m33 = screen.M33;

            _eyeX = eye.X; _eyeY = eye.Y; _eyeZ = eye.Z;
            _lookX = look.X; _lookY = look.Y; _lookZ = look.Z;
            _slack = slack;
        }

        /// <summary>
        /// Builds the map from the mesh's own triangles, rasterized at full pixel resolution with a
        /// per-pixel depth buffer (the nearer surface wins). Null when the view is unusable, which
        /// callers treat as "occlusion unavailable".
        /// </summary>
        public static Occlusion Build(Mesh mesh, RhinoViewport viewport)
        {
            if (mesh == null || viewport == null) return null;

            var vertexCount = mesh.Vertices.Count;
            // With fewer than three vertices no triangle can be formed.
            if (vertexCount < 3) return null;

            Size size;
            // Reading the size can throw; that is treated like any other unusable view.
            try { size = viewport.Size; } catch { return null; }
            var width = size.Width;
            var height = size.Height;
            if (width < 2 || height < 2) return null;

            // 128 MB of floats. Clamping the size instead would break the screen transform (it maps
            // full-viewport coordinates) and every projection made against it.
            if ((long)width * height > 32_000_000L) return null;

            Transform screen;
            try
            {
                screen = viewport.GetTransform(CoordinateSystem.World, CoordinateSystem.Screen);
            }
            catch
            {
                return null;
            }
            if (!screen.IsValid) return null;

            var eye = viewport.CameraLocation;
            var look = viewport.CameraDirection;
            if (!look.Unitize()) return null;   // degenerate camera direction: nothing to be nearest along

            var sx = new double[vertexCount];
            var sy = new double[vertexCount];
            var depth = new double[vertexCount];
            // One over the screen transform's w, constant in a parallel view, falling with depth in a perspective one.
            var perW = new double[vertexCount];
            for (var i = 0; i < vertexCount; i++)
            {
                Point3d p = mesh.Vertices[i];
                // The map's pixels come from WorldToClient while Hidden projects through the
                // stored screen transform, so both must address the same pixel grid.
                var client = viewport.WorldToClient(p);
                sx[i] = client.X;
                sy[i] = client.Y;
                depth[i] = (p - eye) * look;
                // One over w lets Raster interpolate depth perspective-correctly; a value of zero
                // or below marks a vertex on or behind the camera plane.
                perW[i] = 1.0 / (screen.M30 * p.X + screen.M31 * p.Y + screen.M32 * p.Z + screen.M33);
            }

            // Bounding the raster to the projected extent rather than the viewport: a typical object
            // covers a fraction of it.
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
            for (var i = 0; i < vertexCount; i++)
            {
                if (sx[i] < minX) minX = sx[i];
                if (sx[i] > maxX) maxX = sx[i];
                if (sy[i] < minY) minY = sy[i];
                if (sy[i] > maxY) maxY = sy[i];
            }

            var left = Math.Max(0, (int)Math.Floor(minX));
            var top = Math.Max(0, (int)Math.Floor(minY));
            var right = Math.Min(width - 1, (int)Math.Ceiling(maxX));
            var bottom = Math.Min(height - 1, (int)Math.Ceiling(maxY));
            // Every vertex projects off one side of the viewport, so no pixel can be covered.
            if (right < left || bottom < top) return null;

            width = right - left + 1;
            height = bottom - top + 1;

            // The product cannot overflow an int, because the full viewport is already capped at
            // 32 million pixels.
            var buffer = new float[width * height];
            // float.MaxValue marks a pixel no triangle covered; Hidden relies on this sentinel.
            for (var i = 0; i < buffer.Length; i++) buffer[i] = float.MaxValue;

            // A quad is rasterized as its own triangle pair; the depth buffer resolves between them.
            for (var f = 0; f < mesh.Faces.Count; f++)
            {
                var face = mesh.Faces[f];
                Raster(sx, sy, depth, perW, face.A, face.B, face.C, left, top, width, height, buffer);
                // The quad is split along its A–C diagonal.
                if (face.IsQuad) Raster(sx, sy, depth, perW, face.A, face.C, face.D, left, top, width, height, buffer);
            }

            // The depth tolerance scales with the mesh's own size: too small and the painted surface
            // hides itself, too large and the far side shows through.
            var slack = mesh.GetBoundingBox(true).Diagonal.Length * 0.002;
            // A comparison negated this way also catches NaN, as well as a zero-size box.
            if (!(slack > 0)) slack = 1e-6;

            return new Occlusion(buffer, left, top, width, height, screen, eye, look, slack);
        }

        /// <summary>
        /// The screen position of a world point, or false when the transform is degenerate at that point
        /// (the divisor is its w row, which is zero on the camera plane).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool TryScreen(double x, double y, double z, out double px, out double py)
        {
            var w = _m30 * x + _m31 * y + _m32 * z + _m33;
            if (w == 0)
            {
                px = 0;
                py = 0;
                return false;
            }
            var iw = 1.0 / w;
            px = (_m00 * x + _m01 * y + _m02 * z + _m03) * iw;
            py = (_m10 * x + _m11 * y + _m12 * z + _m13) * iw;
            return true;
        }

        /// <summary>
        /// True when the world point is hidden behind the mapped surface: it lies farther than the
        /// nearest surface under its own screen pixel by more than the tolerance.
        /// </summary>
        public bool Hidden(double x, double y, double z)
        {
            var w = _m30 * x + _m31 * y + _m32 * z + _m33;
            // On the camera plane there is no pixel to test, so the point counts as visible.
            if (w == 0) return false;
            var iw = 1.0 / w;
            var lx = (int)((_m00 * x + _m01 * y + _m02 * z + _m03) * iw) - _left;
            var ly = (int)((_m10 * x + _m11 * y + _m12 * z + _m13) * iw) - _top;
            // Points outside the mapped extent are never hidden.
            if (lx < 0 || ly < 0 || lx >= _width || ly >= _height) return false;

            // Only a point whose surrounding 3x3 pixels are all covered by rasterized surface can be
            // hidden; along the silhouette the test stays off.
            var x0 = lx > 0 ? lx - 1 : lx;
            var x1 = lx < _width - 1 ? lx + 1 : lx;
            var y0 = ly > 0 ? ly - 1 : ly;
            var y1 = ly < _height - 1 ? ly + 1 : ly;
            for (var yy = y0; yy <= y1; yy++)
            {
                var row = yy * _width;
                for (var xx = x0; xx <= x1; xx++)
                {
                    if (_depth[row + xx] == float.MaxValue) return false;
                }
            }

            var d = (x - _eyeX) * _lookX + (y - _eyeY) * _lookY + (z - _eyeZ) * _lookZ;
            // Both sides are distances along the camera direction, but the stored side was rounded
            // to float.
            return d > _depth[ly * _width + lx] + _slack;
        }

        /// <summary>
        /// Edge-function rasterization at pixel centers with a per-pixel depth test (nearest wins),
        /// the depth interpolated perspective-correctly through each corner's one over w.
        /// </summary>
        private static void Raster(double[] sx, double[] sy, double[] depth, double[] perW, int a, int b, int c,
            int left, int top, int width, int height, float[] buffer)
        {
            var ax = sx[a]; var ay = sy[a]; var az = depth[a]; var aw = perW[a];
            var bx = sx[b]; var by = sy[b]; var bz = depth[b]; var bw = perW[b];
            var cx = sx[c]; var cy = sy[c]; var cz = depth[c]; var cw = perW[c];

            if (aw <= 0 || bw <= 0 || cw <= 0) return;   // a corner behind the camera lands mirrored on screen: left out
            // Twice the signed screen area. Dividing by it makes the weights come out the same for
            // either winding, so back faces are rasterized too.
            var denom = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
            if (Math.Abs(denom) < 1e-12) return;   // edge-on or degenerate: covers no pixel centers

            var minX = Math.Max(left, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
            var maxX = Math.Min(left + width - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
            if (maxX < minX) return;
            var minY = Math.Max(top, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
            var maxY = Math.Min(top + height - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));
            if (maxY < minY) return;

            var invDenom = 1.0 / denom;

            for (var y = minY; y <= maxY; y++)
            {
                // Pixel y covers [y, y+1) and is sampled at its center. Hidden's truncation reads
                // the same pixel.
                var py = y + 0.5;
                // Offset so that a screen x can index the buffer directly, since the buffer starts
                // at screen column left.
                var rowIndex = (y - top) * width - left;
                for (var x = minX; x <= maxX; x++)
                {
                    var px = x + 0.5;
                    var w1 = ((px - ax) * (cy - ay) - (cx - ax) * (py - ay)) * invDenom;
                    // Testing w1 first skips computing w2 for most pixels outside. Pixel centers
                    // on a shared edge pass for both triangles, and the depth test settles them.
                    if (w1 < 0 || w1 > 1) continue;

                    var w2 = ((bx - ax) * (py - ay) - (px - ax) * (by - ay)) * invDenom;
                    if (w2 < 0 || w1 + w2 > 1) continue;

                    // Perspective-correct depth: each corner's weight is scaled by its one over w,
                    // then renormalized. At an edge midpoint (w1 0.5) with a at depth 2 and one
                    // over w 0.5, and b at depth 4 and 0.25, ka is 0.25 and kb is 0.125, so d is
                    // 1.0 / 0.375, about 2.67, not the screen-linear 3.
                    var ka = (1 - w1 - w2) * aw; var kb = w1 * bw; var kc = w2 * cw;
                    var d = (ka * az + kb * bz + kc * cz) / (ka + kb + kc);
                    var index = rowIndex + x;
                    if (d < buffer[index]) buffer[index] = (float)d;
                }
            }
        }
    }
}
