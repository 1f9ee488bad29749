// Stand-in for RhinoCommon's Command (how the command line runs one), written for this project; it is not their code.
namespace Rhino.Commands
{
    public abstract partial class Command
    {
        /// <summary>Runs the command as typed at the command line (RunMode 0 is Interactive).</summary>
        internal Result Run(RhinoDoc doc) => RunCommand(doc, default);
    }
}
