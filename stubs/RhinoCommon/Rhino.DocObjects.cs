// Stand-in for the Rhino.DocObjects namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.DocObjects
{
    public enum ActiveSpace
    {
        UVEditorSpace = 3,
    }

    public enum CoordinateSystem
    {
        Screen = 3,
        World = 0,
    }

    public partial class ObjectAttributes
    {
        public ObjectMaterialSource MaterialSource { get; set; }
        public string Name { get; set; }
        public RenderMaterial RenderMaterial { get; set; }
        public ActiveSpace Space { get; set; }
        public bool DeleteUserString(string key) => throw new NotImplementedException();
        public ObjectAttributes Duplicate() => throw new NotImplementedException();
        public string GetUserString(string key) => throw new NotImplementedException();
        public bool SetUserString(string key, string value) => throw new NotImplementedException();
    }

    public partial class ObjectEnumeratorSettings
    {
        public ObjectEnumeratorSettings() { }
        public bool DeletedObjects { get; set; }
        public bool HiddenObjects { get; set; }
        public bool IdefObjects { get; set; }
        public bool LockedObjects { get; set; }
        public bool NormalObjects { get; set; }
        public bool ReferenceObjects { get; set; }
    }

    public enum ObjectMaterialSource
    {
        MaterialFromObject = 1,
    }

    [Flags] public enum ObjectType
    {
        Brep = 16,
        Extrusion = 1073741824,
        Mesh = 32,
        SubD = 262144,
    }

    public partial class ObjRef : IDisposable
    {
        public ObjRef(RhinoDoc doc, Guid id, ComponentIndex ci) { throw new NotImplementedException(); }
        public RhinoObject Object() => throw new NotImplementedException();
        public void Dispose() { }
    }

    public partial class RhinoObject
    {
        public ObjectAttributes Attributes { get; set; }
        public GeometryBase Geometry { get; }
        public Guid Id { get; }
        public string Name { get; }
        public ObjectType ObjectType { get; }
        public RenderMaterial RenderMaterial { get; set; }
        public uint RuntimeSerialNumber { get; }
        public bool Visible { get; }
        public bool CommitChanges() => throw new NotImplementedException();
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) => throw new NotImplementedException();
        public Mesh[] GetMeshes(MeshType meshType) => throw new NotImplementedException();
        public RenderMaterial GetRenderMaterial(ComponentIndex componentIndex) => throw new NotImplementedException();
        public TextureMapping GetTextureMapping(int channel, out Transform objectTransform) => throw new NotImplementedException();
    }
}
