// Stand-in for RhinoCommon's RhinoDoc (its views), written for this project; it is not their code.
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed partial class RhinoDoc
    {
        ViewTable _views;
        public ViewTable Views => _views ??= new ViewTable(this);
    }
}
