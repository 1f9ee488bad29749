// Stand-in for the Rhino.Render namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.Render
{
    public static partial class ContentUuids
    {
        public static Guid PhysicallyBasedMaterialType => throw new NotImplementedException();
        public static Guid SingleColorTextureType => throw new NotImplementedException();
    }

    public abstract partial class RenderContent : IDisposable
    {
        public string ChildSlotName { get; set; }
        public RhinoDoc DocumentAssoc { get; }
        public FieldDictionary Fields { get; }
        public RenderContent FirstChild { get; }
        public Guid Id { get; }
        public string Name { get; set; }
        public RenderContent NextSibling { get; }
        public Guid TypeId { get; }
        public void BeginChange(RenderContent.ChangeContexts changeContext) => throw new NotImplementedException();
        public double ChildSlotAmount(string childSlotName) => throw new NotImplementedException();
        public static RenderContent Create(RhinoDoc doc, Guid type, RenderContent parent, string childSlotName) => throw new NotImplementedException();
        public static RenderContent Create(RhinoDoc doc, Guid type) => throw new NotImplementedException();
        public bool EndChange() => throw new NotImplementedException();
        public RenderContent FindChild(string childSlotName) => throw new NotImplementedException();
        public RenderContent MakeCopy() => throw new NotImplementedException();
        public bool SetChild(RenderContent renderContent, string childSlotName) => throw new NotImplementedException();
        public bool SetChildSlotAmount(string childSlotName, double amount, RenderContent.ChangeContexts cc) => throw new NotImplementedException();
        public bool SetChildSlotOn(string childSlotName, bool bOn, RenderContent.ChangeContexts cc) => throw new NotImplementedException();
        public void Dispose() { }
        public enum ChangeContexts
        {
            Program = 2,
        }
    }

    public abstract partial class RenderMaterial : RenderContent
    {
        public bool AssignTo(IEnumerable<ObjRef> objrefs, RenderMaterial.AssignToSubFaceChoices sfc, RenderMaterial.AssignToBlockChoices bc, bool bInteractive) => throw new NotImplementedException();
        public RenderMaterial ConvertToPhysicallyBased(RenderTexture.TextureGeneration tg) => throw new NotImplementedException();
        public string TextureChildSlotName(RenderMaterial.StandardChildSlots slot) => throw new NotImplementedException();
        public enum AssignToBlockChoices
        {
            AssignToLeaves = 0,
        }
        public enum AssignToSubFaceChoices
        {
            WholeObject = 1,
        }
        public enum StandardChildSlots
        {
            PbrAlpha = 123,
            PbrAmbientOcclusion = 120,
            PbrAnisotropic = 111,
            PbrBaseColor = 100,
            PbrBump = 102,
            PbrClearcoat = 115,
            PbrClearcoatRoughness = 116,
            PbrDisplacement = 121,
            PbrEmission = 119,
            PbrMetallic = 107,
            PbrOpacity = 101,
            PbrRoughness = 110,
            PbrSheen = 113,
            PbrSpecular = 108,
        }
    }

    public sealed partial class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        public bool Add(RenderMaterial c) => throw new NotImplementedException();
        public RenderMaterial Find(Guid id) => throw new NotImplementedException();
        public bool Remove(RenderMaterial c) => throw new NotImplementedException();
        public IEnumerator<RenderMaterial> GetEnumerator() => throw new NotImplementedException();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract partial class RenderTexture : RenderContent
    {
        public string Filename { get; set; }
        public virtual (int width, int height, int depth)? PixelSize2 => throw new NotImplementedException();
        public virtual bool GenerateTextureSimulation(ref Bitmap bitmap, RenderTexture.TextureEvaluatorFlags ef) => throw new NotImplementedException();
        public int GetMappingChannel() => throw new NotImplementedException();
        public Vector3d GetOffset() => throw new NotImplementedException();
        public TextureProjectionMode GetProjectionMode() => throw new NotImplementedException();
        public Vector3d GetRepeat() => throw new NotImplementedException();
        public Vector3d GetRotation() => throw new NotImplementedException();
        public TextureWrapType GetWrapType() => throw new NotImplementedException();
        public static RenderTexture NewBitmapTexture(SimulatedTexture texture, RhinoDoc doc) => throw new NotImplementedException();
        public static RenderTexture NewBitmapTexture(Bitmap bitmap, RhinoDoc doc) => throw new NotImplementedException();
        public virtual void PixelSize(out int u, out int v, out int w) => throw new NotImplementedException();
        public bool SaveAsImage(string FullPath, int width, int height, int depth) => throw new NotImplementedException();
        public void SetMappingChannel(int value, RenderContent.ChangeContexts cc) => throw new NotImplementedException();
        public void SetOffset(Vector3d value, RenderContent.ChangeContexts cc) => throw new NotImplementedException();
        public void SetProjectionMode(TextureProjectionMode value, RenderContent.ChangeContexts cc) => throw new NotImplementedException();
        public void SetRepeat(Vector3d value, RenderContent.ChangeContexts cc) => throw new NotImplementedException();
        public void SetRotation(Vector3d value, RenderContent.ChangeContexts cc) => throw new NotImplementedException();
        public void SetWrapType(TextureWrapType value, RenderContent.ChangeContexts cc) => throw new NotImplementedException();
        public enum TextureEvaluatorFlags
        {
            DisableLocalMapping = 2,
        }
        public enum TextureGeneration
        {
            Skip = 2,
        }
    }

    public partial class SimulatedTexture : IDisposable
    {
        public SimulatedTexture(RhinoDoc doc) { throw new NotImplementedException(); }
        public string Filename { get; set; }
        public void Dispose() { }
    }

    public enum TextureProjectionMode
    {
    }

    public enum TextureWrapType
    {
        Clamped = 0,
        Repeating = 1,
    }
}
