// Stand-in for the Rhino.DocObjects namespace of RhinoCommon's API, written for this project; it is not their code.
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

namespace Rhino.DocObjects
{
    public partial class ViewportInfo
    {
        public ViewportInfo(RhinoViewport rhinoViewport) { throw new NotImplementedException(); }
        public Point3d TargetPoint { get; set; }
        public bool ChangeToParallelProjection(bool symmetricFrustum) => throw new NotImplementedException();
        public bool SetCameraDirection(Vector3d direction) => throw new NotImplementedException();
        public bool SetCameraLocation(Point3d location) => throw new NotImplementedException();
        public bool SetCameraUp(Vector3d up) => throw new NotImplementedException();
    }
}
