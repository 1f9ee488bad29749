// Stand-in for the Rhino namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino
{
    public partial class PersistentSettings
    {
        public bool DeleteItem(string key) => throw new NotImplementedException();
        public void SetBool(string key, bool value) => throw new NotImplementedException();
        public void SetDouble(string key, double value) => throw new NotImplementedException();
        public void SetInteger(string key, int value) => throw new NotImplementedException();
        public void SetString(string key, string value) => throw new NotImplementedException();
        public bool TryGetBool(string key, out bool value) => throw new NotImplementedException();
        public bool TryGetDouble(string key, out double value) => throw new NotImplementedException();
        public bool TryGetInteger(string key, out int value) => throw new NotImplementedException();
        public bool TryGetString(string key, out string value) => throw new NotImplementedException();
    }

    public sealed partial class RhinoDoc
    {
        public static RhinoDoc ActiveDoc => throw new NotImplementedException();
        public ObjectTable Objects { get; }
        public string Path { get; }
        public RenderMaterialTable RenderMaterials { get; }
        public bool AddCustomUndoEvent(string description, EventHandler<CustomUndoEventArgs> handler) => throw new NotImplementedException();
        public uint BeginUndoRecord(string description) => throw new NotImplementedException();
        public bool EndUndoRecord(uint undoRecordSerialNumber) => throw new NotImplementedException();
    }
}
