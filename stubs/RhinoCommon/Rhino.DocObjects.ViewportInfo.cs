// Stand-in for the Rhino.DocObjects namespace of RhinoCommon's API, written for this project; it is not their code.
using System;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>
    /// A camera: where it stands, where it looks, which way is up, parallel or perspective, and how
    /// wide it sees. Viewports hold one; the projections live here.
    /// </summary>
    public partial class ViewportInfo
    {
        /// <summary>The clipping distances along the view direction, from the camera.</summary>
        internal const double Near = 0.1, Far = 10000.0;

        internal Point3d Location;
        internal Vector3d Direction, Up;
        internal bool Parallel;
        /// <summary>Parallel: half the width seen, in world units. Perspective: the tangent of half the horizontal angle.</summary>
        internal double HalfWidth;

        internal ViewportInfo(Point3d location, Point3d target, Vector3d up, bool parallel, double halfWidth)
        {
            Location = location;
            TargetPoint = target;
            Direction = target - location;
            Direction.Unitize();
            Up = up;
            Parallel = parallel;
            HalfWidth = halfWidth;
        }

        internal ViewportInfo(ViewportInfo other)
            : this(other.Location, other.TargetPoint, other.Up, other.Parallel, other.HalfWidth)
        {
            Direction = other.Direction;
        }

        public ViewportInfo(RhinoViewport rhinoViewport) : this(rhinoViewport.Camera) { }

        public Point3d TargetPoint { get; set; }

        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            if (Parallel) return true;
            HalfWidth *= Math.Max(Depth(TargetPoint), Near);
            Parallel = true;
            return true;
        }

        public bool SetCameraDirection(Vector3d direction)
        {
            if (!direction.Unitize()) return false;
            Direction = direction;
            return true;
        }

        public bool SetCameraLocation(Point3d location)
        {
            Location = location;
            return true;
        }

        public bool SetCameraUp(Vector3d up)
        {
            Up = up;
            return true;
        }

        /// <summary>The camera's unit axes: screen right, screen up and the view direction.</summary>
        internal void Frame(out Vector3d x, out Vector3d y, out Vector3d d)
        {
            d = Direction;
            y = Up - d * (Up * d);
            y.Unitize();
            x = Vector3d.CrossProduct(d, y);
        }

        /// <summary>World units per pixel: at any depth when parallel, at depth 1 when perspective.</summary>
        internal double PerPixel(Size size) => 2.0 * HalfWidth / size.Width;

        internal double Depth(Point3d p) => (p - Location) * Direction;

        internal Point2d ToScreen(Point3d p, Size size, out double depth)
        {
            Frame(out var x, out var y, out var d);
            var v = p - Location;
            depth = v * d;
            var k = PerPixel(size) * (Parallel ? 1.0 : depth);
            return new Point2d(size.Width / 2.0 + v * x / k, size.Height / 2.0 - v * y / k);
        }

        /// <summary>The 4x4 map from world points to screen pixels and a depth from 0 (near) to 1 (far).</summary>
        internal Transform WorldToScreen(Size size)
        {
            Frame(out var x, out var y, out var d);
            var k = PerPixel(size);
            double w = size.Width / 2.0, h = size.Height / 2.0;
            var o = Location - Point3d.Origin;
            if (Parallel)
            {
                var z = d / (Far - Near);
                return Rows(x / k, w - o * x / k, -y / k, h + o * y / k, z, -(o * d + Near) / (Far - Near),
                    Vector3d.Zero, 1.0);
            }
            var f = Far / (Far - Near);
            var dl = o * d;
            return Rows(d * w + x / k, -w * dl - o * x / k, d * h - y / k, -h * dl + o * y / k,
                d * f, -f * (dl + Near), d, -dl);
        }

        static Transform Rows(Vector3d r0, double m03, Vector3d r1, double m13, Vector3d r2, double m23, Vector3d r3, double m33) =>
            new Transform
            {
                M00 = r0.X, M01 = r0.Y, M02 = r0.Z, M03 = m03,
                M10 = r1.X, M11 = r1.Y, M12 = r1.Z, M13 = m13,
                M20 = r2.X, M21 = r2.Y, M22 = r2.Z, M23 = m23,
                M30 = r3.X, M31 = r3.Y, M32 = r3.Z, M33 = m33,
            };

        /// <summary>Keeps the direction and moves the camera so the box just fills a view of that size.</summary>
        internal bool Zoom(BoundingBox box, Size size)
        {
            Frame(out var x, out var y, out var d);
            var centre = box.Center;
            var half = box.Diagonal / 2.0;
            double across = 0, radius = half.Length;
            var aspect = (double)size.Width / size.Height;
            for (var i = 0; i < 8; i++)
            {
                var c = new Vector3d((i & 1) == 0 ? -half.X : half.X, (i & 2) == 0 ? -half.Y : half.Y, (i & 4) == 0 ? -half.Z : half.Z);
                across = Math.Max(across, Math.Max(Math.Abs(c * x), Math.Abs(c * y) * aspect));
            }
            if (Parallel)
            {
                var distance = Math.Max(Depth(TargetPoint), radius + Near);
                HalfWidth = across;
                Location = centre - d * distance;
            }
            else
            {
                var angle = Math.Atan(Math.Min(HalfWidth, HalfWidth / aspect));
                Location = centre - d * (radius / Math.Sin(angle));
            }
            TargetPoint = centre;
            return across > 0;
        }
    }
}
