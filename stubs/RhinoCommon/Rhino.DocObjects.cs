// Stand-in for the Rhino.DocObjects namespace of RhinoCommon's API, written for this project; it is not their code.
using Rhino;
using Rhino.Geometry;
using Rhino.Render;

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
        Dictionary<string, string> _userStrings = new Dictionary<string, string>();

        public ObjectMaterialSource MaterialSource { get; set; }
        public string Name { get; set; }
        public RenderMaterial RenderMaterial { get; set; }
        public ActiveSpace Space { get; set; }
        public bool DeleteUserString(string key) => _userStrings.Remove(key);

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._userStrings = new Dictionary<string, string>(_userStrings);
            return copy;
        }

        public string GetUserString(string key) => _userStrings.TryGetValue(key, out var value) ? value : null;

        public bool SetUserString(string key, string value)
        {
            _userStrings[key] = value;
            return true;
        }
    }

    /// <summary>Which objects an enumeration gives: the document has no locked, reference or block objects.</summary>
    public partial class ObjectEnumeratorSettings
    {
        public ObjectEnumeratorSettings() { }
        public bool DeletedObjects { get; set; }
        public bool HiddenObjects { get; set; }
        /// <summary>Objects inside block definitions instead of the document's own.</summary>
        public bool IdefObjects { get; set; }
        public bool LockedObjects { get; set; } = true;
        public bool NormalObjects { get; set; } = true;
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
        readonly RhinoDoc _doc;
        readonly Guid _id;

        public ObjRef(RhinoDoc doc, Guid id, ComponentIndex ci)
        {
            _doc = doc;
            _id = id;
            Component = ci;
        }

        internal ComponentIndex Component { get; }
        public RhinoObject Object() => _doc.Objects.FindId(_id);
        public void Dispose() { }
    }

    /// <summary>An object of a document: its geometry, attributes, and per channel texture mappings.</summary>
    public partial class RhinoObject
    {
        static uint _serialNumbers;

        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes)
        {
            Geometry = geometry;
            Attributes = attributes;
        }

        internal bool Hidden, Selected;
        internal readonly Dictionary<int, TextureMapping> Mappings = new Dictionary<int, TextureMapping>();
        /// <summary>Brep faces wearing a material of their own, by face index.</summary>
        internal readonly Dictionary<int, RenderMaterial> FaceMaterials = new Dictionary<int, RenderMaterial>();

        public ObjectAttributes Attributes { get; set; }
        public GeometryBase Geometry { get; }
        public Guid Id { get; } = Guid.NewGuid();
        public string Name => Attributes.Name;
        /// <summary>
        /// Any geometry that is neither a Brep nor a SubD reports Mesh here, unlike RhinoCommon,
        /// which reports the object's own type.
        /// </summary>
        public ObjectType ObjectType => Geometry is Brep ? ObjectType.Brep : Geometry is SubD ? ObjectType.SubD : ObjectType.Mesh;

        public RenderMaterial RenderMaterial
        {
            get => Attributes.RenderMaterial;
            set
            {
                Attributes.RenderMaterial = value;
                Attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            }
        }

        public uint RuntimeSerialNumber { get; } = ++_serialNumbers;
        public bool Visible => !Hidden;
        /// <summary>
        /// Does nothing and returns true, since attribute changes here reach the object at once;
        /// RhinoCommon moves such changes into the document only on this call.
        /// </summary>
        public bool CommitChanges() => true;
        /// <summary>
        /// Builds nothing and ignores the meshing parameters and the flag: it returns how many
        /// meshes GetMeshes gives, whereas RhinoCommon creates the meshes.
        /// </summary>
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) => GetMeshes(meshType).Length;

        /// <summary>A mesh object's mesh, a Brep's face meshes, a SubD's mesh.</summary>
        public Mesh[] GetMeshes(MeshType meshType) => Geometry switch
        {
            Mesh mesh => new[] { mesh },
            Brep brep => brep.Faces.Select(f => f.GetMesh(meshType)).ToArray(),
            SubD subd => new[] { Mesh.CreateFromSubD(subd, 2) },
            _ => new Mesh[0],
        };

        public RenderMaterial GetRenderMaterial(ComponentIndex componentIndex)
            => componentIndex.ComponentIndexType == ComponentIndexType.BrepFace
               && FaceMaterials.TryGetValue(componentIndex.Index, out var material) ? material : RenderMaterial;

        /// <summary>The mapping stored for the channel, or null; the object transform is the identity.</summary>
        public TextureMapping GetTextureMapping(int channel, out Transform objectTransform)
        {
            objectTransform = Transform.Identity;
            return Mappings.TryGetValue(channel, out var mapping) ? mapping : null;
        }
    }
}
