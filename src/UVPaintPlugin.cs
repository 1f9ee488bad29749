using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.PlugIns;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;

namespace UVPaint
{
    ///<summary>
    /// <para>Every RhinoCommon .rhp assembly must have one and only one PlugIn-derived
    /// class. DO NOT create instances of this class yourself. It is the
    /// responsibility of Rhino to create an instance of this class.</para>
    /// <para>To complete plug-in information, please also see all PlugInDescription
    /// attributes in AssemblyInfo.cs (you might need to click "Project" ->
    /// "Show All Files" to see it in the "Solution Explorer" window).</para>
    ///</summary>
    public class UVPaintPlugin : PlugIn
    {
        public UVPaintPlugin()
        {
            Instance = this;
        }

        ///<summary>Gets the only instance of the UVPaintPlugin plug-in.</summary>
        public static UVPaintPlugin Instance { get; private set; }
    }
}
