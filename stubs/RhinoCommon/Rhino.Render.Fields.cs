// Stand-in for the Rhino.Render.Fields namespace of RhinoCommon's API, written for this project; it is not their code.
using Rhino.Display;

namespace Rhino.Render.Fields
{
    /// <summary>A named value of a render content.</summary>
    public partial class Field
    {
        readonly object _value;
        internal Field(string name, object value) { Name = name; _value = value; }
        public string Name { get; }
        public object ValueAsObject() => _value;
    }

    public partial class FieldDictionary : IEnumerable<Field>
    {
        readonly Dictionary<string, Field> _fields = new Dictionary<string, Field>();

        public void Set(string key, Color4f value) => _fields[key] = new Field(key, value);
        internal object Get(string key) => _fields.TryGetValue(key, out var field) ? field.ValueAsObject() : null;

        internal FieldDictionary Copy()
        {
            var copy = new FieldDictionary();
            foreach (var field in _fields.Values)
                copy._fields[field.Name] = field;
            return copy;
        }

        public IEnumerator<Field> GetEnumerator() => _fields.Values.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
