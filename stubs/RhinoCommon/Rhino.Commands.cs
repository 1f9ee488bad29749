// Stand-in for the Rhino.Commands namespace of RhinoCommon's API, written for this project; it is not their code.
using Rhino;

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
        internal CustomUndoEventArgs(RhinoDoc doc) { Document = doc; }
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
