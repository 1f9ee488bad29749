// Stand-in for the Rhino.Geometry namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.Geometry
{
    public partial struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { throw new NotImplementedException(); }
        public Point3d Center { get; set; }
        public Vector3d Diagonal { get; set; }
    }

    public partial class Brep : GeometryBase
    {
        public BrepFaceList Faces { get; }
    }

    public partial class BrepFace
    {
        public Mesh GetMesh(MeshType meshType) => throw new NotImplementedException();
    }

    public partial struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { throw new NotImplementedException(); }
        public static ComponentIndex Unset => throw new NotImplementedException();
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
        public BoundingBox GetBoundingBox(bool accurate) => throw new NotImplementedException();
        public bool Transform(Transform xform) => throw new NotImplementedException();
    }

    public partial struct Line
    {
        public Line(Point3d from, Point3d to) { throw new NotImplementedException(); }
        public Point3d From { get; set; }
        public bool IsValid { get; set; }
        public Point3d To { get; set; }
        public Point3d PointAt(double t) => throw new NotImplementedException();
    }

    public partial class Mesh : GeometryBase
    {
        public Mesh() { }
        public MeshFaceList Faces { get; }
        public bool HasCachedTextureCoordinates { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshTextureCoordinateList TextureCoordinates { get; }
        public MeshVertexList Vertices { get; }
        public void Append(Mesh other) => throw new NotImplementedException();
        public MeshPoint ClosestMeshPoint(Point3d testPoint, double maximumDistance) => throw new NotImplementedException();
        public static Mesh CreateFromSubD(SubD subd, int displayDensity) => throw new NotImplementedException();
        public Mesh DuplicateMesh() => throw new NotImplementedException();
        public CachedTextureCoordinates GetCachedTextureCoordinates(Guid textureMappingId) => throw new NotImplementedException();
        public void InvalidateCachedTextureCoordinates(bool bOnlyInvalidateCachedSurfaceParameterMapping) => throw new NotImplementedException();
        public void SetCachedTextureCoordinates(TextureMapping tm, ref Transform xf) => throw new NotImplementedException();
        public bool SetTextureCoordinates(TextureMapping tm, Transform xf, bool lazy, bool seamCheck) => throw new NotImplementedException();
    }

    public partial struct MeshFace
    {
        public int A { get; set; }
        public int B { get; set; }
        public int C { get; set; }
        public int D { get; set; }
        public bool IsQuad { get; set; }
    }

    public partial class MeshingParameters
    {
        public static MeshingParameters DocumentCurrentSetting(RhinoDoc doc) => throw new NotImplementedException();
    }

    public partial class MeshPoint
    {
        public int FaceIndex { get; }
        public Point3d Point { get; }
    }

    public enum MeshType
    {
        Render = 1,
    }

    public partial struct Plane
    {
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) { throw new NotImplementedException(); }
        public bool IsValid { get; set; }
        public Point3d Origin { get; set; }
        public static Plane Unset => throw new NotImplementedException();
        public Vector3d XAxis { get; set; }
        public Vector3d YAxis { get; set; }
        public Vector3d ZAxis { get; set; }
    }

    public partial struct Point2d
    {
        public Point2d(double x, double y) { throw new NotImplementedException(); }
        public double X { get; set; }
        public double Y { get; set; }
        public double DistanceTo(Point2d other) => throw new NotImplementedException();
    }

    public partial struct Point2f
    {
        public Point2f(float x, float y) { throw new NotImplementedException(); }
        public float X { get; set; }
        public float Y { get; set; }
    }

    public partial struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { throw new NotImplementedException(); }
        public bool IsValid { get; set; }
        public static Point3d Origin => throw new NotImplementedException();
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double DistanceTo(Point3d other) => throw new NotImplementedException();
        public static Point3d operator +(Point3d p, Vector3d v) => throw new NotImplementedException();
        public static Vector3d operator -(Point3d a, Point3d b) => throw new NotImplementedException();
        public static Point3d operator -(Point3d p, Vector3d v) => throw new NotImplementedException();
        public static implicit operator Point3d(Point3f p) => throw new NotImplementedException();
        public bool Equals(Point3d other) => throw new NotImplementedException();
    }

    public partial struct Point3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public partial class SubD : GeometryBase
    {
    }

    public partial struct Transform : IEquatable<Transform>
    {
        public static Transform Identity => throw new NotImplementedException();
        public bool IsIdentity { get; set; }
        public bool IsValid { get; set; }
        public double M00 { get; set; }
        public double M01 { get; set; }
        public double M02 { get; set; }
        public double M03 { get; set; }
        public double M10 { get; set; }
        public double M11 { get; set; }
        public double M12 { get; set; }
        public double M13 { get; set; }
        public double M30 { get; set; }
        public double M31 { get; set; }
        public double M32 { get; set; }
        public double M33 { get; set; }
        public bool Equals(Transform other) => throw new NotImplementedException();
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter) => throw new NotImplementedException();
        public bool TryGetInverse(out Transform inverseTransform) => throw new NotImplementedException();
    }

    public partial struct Vector3d
    {
        public Vector3d(double x, double y, double z) { throw new NotImplementedException(); }
        public bool IsValid { get; set; }
        public bool IsZero { get; set; }
        public double Length { get; set; }
        public static Vector3d Unset => throw new NotImplementedException();
        public double X { get; set; }
        public double Y { get; set; }
        public static Vector3d YAxis => throw new NotImplementedException();
        public double Z { get; set; }
        public static Vector3d ZAxis => throw new NotImplementedException();
        public static Vector3d Zero => throw new NotImplementedException();
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => throw new NotImplementedException();
        public int IsParallelTo(Vector3d other, double angleTolerance) => throw new NotImplementedException();
        public void Transform(Transform transformation) => throw new NotImplementedException();
        public bool Unitize() => throw new NotImplementedException();
        public static double VectorAngle(Vector3d a, Vector3d b) => throw new NotImplementedException();
        public static Vector3d operator +(Vector3d a, Vector3d b) => throw new NotImplementedException();
        public static Vector3d operator /(Vector3d v, double t) => throw new NotImplementedException();
        public static Vector3d operator *(Vector3d v, double t) => throw new NotImplementedException();
        public static double operator *(Vector3d a, Vector3d b) => throw new NotImplementedException();
        public static Vector3d operator -(Vector3d a, Vector3d b) => throw new NotImplementedException();
        public static Vector3d operator -(Vector3d v) => throw new NotImplementedException();
    }

    public partial struct Vector3f
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }
}
