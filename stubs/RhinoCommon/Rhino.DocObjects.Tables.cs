// Stand-in for the Rhino.DocObjects.Tables namespace of RhinoCommon's API, written for this project; it is not their code.
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects.Tables
{
    public sealed partial class ObjectTable
    {
        readonly List<RhinoObject> _objects = new List<RhinoObject>();

        internal ObjectTable() { }

        /// <summary>Stand-in only (as RhinoCommon's Add): adds an object with a copy of the attributes; returns its id.</summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var obj = new RhinoObject(geometry, attributes?.Duplicate() ?? new ObjectAttributes());
            _objects.Add(obj);
            return obj.Id;
        }

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
            => settings.IdefObjects ? new List<RhinoObject>()
                : _objects.Where(o => o.Visible ? settings.NormalObjects : settings.HiddenObjects).ToList();

        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetHidden(objectId, true);

        public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
        {
            obj.Attributes = newAttributes.Duplicate();
            return true;
        }

        public bool ModifyTextureMapping(RhinoObject obj, int channel, TextureMapping mapping)
        {
            obj.Mappings[channel] = mapping;
            return true;
        }

        /// <summary>Stand-in only (as RhinoCommon's): selects a visible object.</summary>
        public bool Select(Guid objectId)
        {
            var obj = FindId(objectId);
            return obj != null && obj.Visible && (obj.Selected = true);
        }

        public bool Show(Guid objectId, bool ignoreLayerMode) => SetHidden(objectId, false);

        public int UnselectAll()
        {
            int count = _objects.Count(o => o.Selected);
            foreach (var obj in _objects)
                obj.Selected = false;
            return count;
        }

        /// <summary>True when the object changed; a hidden object is not selected.</summary>
        bool SetHidden(Guid objectId, bool hidden)
        {
            var obj = FindId(objectId);
            if (obj == null || obj.Hidden == hidden)
                return false;
            obj.Hidden = hidden;
            obj.Selected &= !hidden;
            return true;
        }
    }
}
