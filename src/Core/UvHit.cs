/*
 * Plain value record of a surface hit: world point, normal, UV coordinates, world-per-UV scale,
 * and UV direction and step vectors.
 */
using Rhino;
using Rhino.Geometry;

namespace UVPaint.Core
{
    public struct UvHit
    {
        public Point3d Point;
        public Vector3d Normal;
        public double U;
        public double V;
        public double WorldPerUv;
        public Vector3d UDirection;
        public Vector3d VDirection;
        public Vector3d UStep;
        public Vector3d VStep;
    }
}
