// Stand-in for the Rhino.Render.ChangeQueue namespace of RhinoCommon's API, written for this project; it is not their code.
// UVPaint imports the namespace and calls nothing in it.

namespace Rhino.Render.ChangeQueue
{
    public abstract partial class ChangeQueue
    {
    }
}
