// Stand-in for the Rhino.Display namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.Display
{
    public static partial class TextureCache
    {
        public static bool Remove(string name) => throw new NotImplementedException();
        public static bool Set(string name, Bitmap bitmap) => throw new NotImplementedException();
    }
}
