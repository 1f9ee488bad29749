// Stand-in for the Rhino.Input.Custom namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.Input.Custom
{
    public partial class CommandLineOption
    {
        public int CurrentListOptionIndex { get; }
    }

    public abstract partial class GetBaseClass : IDisposable
    {
        public void AcceptNothing(bool enable) => throw new NotImplementedException();
        public void AcceptUndo(bool enable) => throw new NotImplementedException();
        public int AddOption(string englishOption, string englishOptionValue) => throw new NotImplementedException();
        public int AddOption(string englishOption) => throw new NotImplementedException();
        public int AddOptionInteger(string englishName, ref OptionInteger intValue) => throw new NotImplementedException();
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex) => throw new NotImplementedException();
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => throw new NotImplementedException();
        public void ClearCommandOptions() => throw new NotImplementedException();
        public CommandLineOption Option() => throw new NotImplementedException();
        public int OptionIndex() => throw new NotImplementedException();
        public Point3d Point() => throw new NotImplementedException();
        public void SetCommandPrompt(string prompt) => throw new NotImplementedException();
        public void Dispose() { }
    }

    public partial class GetObject : GetBaseClass
    {
        public GetObject() { }
        public bool DeselectAllBeforePostSelect { get; set; }
        public ObjectType GeometryFilter { get; set; }
        public int ObjectCount { get; }
        public bool SubObjectSelect { get; set; }
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => throw new NotImplementedException();
        public GetResult Get() => throw new NotImplementedException();
        public GetResult GetMultiple(int minimumNumber, int maximumNumber) => throw new NotImplementedException();
        public ObjRef Object(int index) => throw new NotImplementedException();
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => throw new NotImplementedException();
    }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public partial class GetOption : GetBaseClass
    {
        public GetOption() { }
        public GetResult Get() => throw new NotImplementedException();
    }

    public partial class GetPoint : GetBaseClass
    {
        public GetPoint() { }
        public bool Constrain(Mesh mesh, bool allowPickingPointOffObject) => throw new NotImplementedException();
        public void EnableObjectSnapCursors(bool enable) => throw new NotImplementedException();
        public void EnableSnapToCurves(bool enable) => throw new NotImplementedException();
        public GetResult Get() => throw new NotImplementedException();
        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) => throw new NotImplementedException();
        public void PermitConstraintOptions(bool permit) => throw new NotImplementedException();
        public void PermitElevatorMode(int permitMode) => throw new NotImplementedException();
        public void PermitFromOption(bool permit) => throw new NotImplementedException();
        public void PermitObjectSnap(bool permit) => throw new NotImplementedException();
        public void PermitOrthoSnap(bool permit) => throw new NotImplementedException();
        public void PermitTabMode(bool permit) => throw new NotImplementedException();
        public void SetCursor(CursorStyle cursor) => throw new NotImplementedException();
    }

    public partial class GetPointDrawEventArgs : DrawEventArgs
    {
    }

    public partial class OptionInteger
    {
        public OptionInteger(int initialValue, int lowerLimit, int upperLimit) { throw new NotImplementedException(); }
        public int CurrentValue { get; set; }
    }

    public partial class OptionToggle
    {
        public OptionToggle(bool initialValue, string offValue, string onValue) { throw new NotImplementedException(); }
        public bool CurrentValue { get; set; }
    }
}
