// Stand-in for the Rhino namespace of RhinoCommon's API, written for this project; it is not their code.
using System.Globalization;
using System.Xml.Linq;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.Render;

namespace Rhino
{
    /// <summary>Named values kept as text, written to and read from a plain XML file.</summary>
    public partial class PersistentSettings
    {
        readonly Dictionary<string, string> _items = new Dictionary<string, string>();

        internal static PersistentSettings Load(string file)
        {
            var settings = new PersistentSettings();
            if (File.Exists(file))
                foreach (var item in XElement.Load(file).Elements("item"))
                    settings._items[(string)item.Attribute("key")] = item.Value;
            return settings;
        }

        internal void Save(string file)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
            new XElement("settings", _items.Select(i => new XElement("item", new XAttribute("key", i.Key), i.Value))).Save(file);
        }

        public bool DeleteItem(string key) => _items.Remove(key);
        public void SetBool(string key, bool value) => _items[key] = value ? "true" : "false";
        public void SetDouble(string key, double value) => _items[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public void SetInteger(string key, int value) => _items[key] = value.ToString(CultureInfo.InvariantCulture);
        public void SetString(string key, string value) => _items[key] = value;
        public bool TryGetBool(string key, out bool value) => TryGet(key, bool.Parse, out value);
        public bool TryGetDouble(string key, out double value) => TryGet(key, s => double.Parse(s, CultureInfo.InvariantCulture), out value);
        public bool TryGetInteger(string key, out int value) => TryGet(key, s => int.Parse(s, CultureInfo.InvariantCulture), out value);
        public bool TryGetString(string key, out string value) => TryGet(key, s => s, out value);

        /// <summary>False for a missing key; a value that does not read as the type throws.</summary>
        bool TryGet<T>(string key, Func<string, T> parse, out T value)
        {
            value = default;
            if (!_items.TryGetValue(key, out var text))
                return false;
            value = parse(text);
            return true;
        }
    }

    /// <summary>A document: its objects, render materials and undo records.</summary>
    public sealed partial class RhinoDoc
    {
        // Undo records hold the custom undo events added while they were open.
        readonly Stack<List<EventHandler<CustomUndoEventArgs>>> _undo = new Stack<List<EventHandler<CustomUndoEventArgs>>>();
        readonly Stack<List<EventHandler<CustomUndoEventArgs>>> _redo = new Stack<List<EventHandler<CustomUndoEventArgs>>>();
        List<EventHandler<CustomUndoEventArgs>> _recording;
        uint _recordSerialNumber;

        RhinoDoc(string path)
        {
            Path = path;
            Objects = new ObjectTable();
            RenderMaterials = new RenderMaterialTable(this);
        }

        /// <summary>Stand-in only: a new empty document named by a .3dm path (nothing is written), made the active one.</summary>
        public static RhinoDoc Create(string path) => ActiveDoc = new RhinoDoc(path);

        public static RhinoDoc ActiveDoc { get; private set; }
        public ObjectTable Objects { get; }
        public string Path { get; }
        public RenderMaterialTable RenderMaterials { get; }

        /// <summary>Adds the handler to the open record; false when none is open.</summary>
        public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> handler)
        {
            _recording?.Add(handler);
            return _recording != null;
        }

        /// <summary>Opens a record; 0 when one is already open (what happens then goes into that one).</summary>
        public uint BeginUndoRecord(string description)
        {
            if (_recording != null)
                return 0;
            _recording = new List<EventHandler<CustomUndoEventArgs>>();
            return ++_recordSerialNumber;
        }

        /// <summary>Closes the open record; one holding events becomes the one to undo, and redo is cleared.</summary>
        public bool EndUndoRecord(uint undoRecordSerialNumber)
        {
            if (_recording == null || undoRecordSerialNumber != _recordSerialNumber)
                return false;
            if (_recording.Count > 0)
            {
                _undo.Push(_recording);
                _redo.Clear();
            }
            _recording = null;
            return true;
        }

        /// <summary>Stand-in only: runs the last record's undo events, last first; the events they add form the record Redo runs.</summary>
        public bool Undo() => Replay(_undo, _redo);

        /// <summary>Stand-in only: runs the events the last Undo recorded; the events they add can be undone again.</summary>
        public bool Redo() => Replay(_redo, _undo);

        bool Replay(Stack<List<EventHandler<CustomUndoEventArgs>>> from, Stack<List<EventHandler<CustomUndoEventArgs>>> to)
        {
            if (from.Count == 0 || _recording != null)
                return false;
            var record = from.Pop();
            _recording = new List<EventHandler<CustomUndoEventArgs>>();
            try
            {
                for (int i = record.Count - 1; i >= 0; i--)
                    record[i](this, new CustomUndoEventArgs(this));
                if (_recording.Count > 0)
                    to.Push(_recording);
            }
            finally
            {
                _recording = null;
            }
            return true;
        }
    }
}
