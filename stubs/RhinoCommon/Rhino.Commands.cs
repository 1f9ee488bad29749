// Stand-in for the Rhino.Commands namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.Commands
{
    public abstract partial class Command
    {
        protected Command() { }
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }

    public partial class CustomUndoEventArgs : EventArgs
    {
        public RhinoDoc Document { get; }
    }

    public enum Result
    {
        Cancel = 1,
        Failure = 3,
        Success = 0,
    }

    public enum RunMode
    {
    }
}
