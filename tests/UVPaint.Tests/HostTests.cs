using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using Xunit;

// The host's command line, views and mouse are one per process, as in Rhino.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UVPaint.Tests;

/// <summary>The host's prompts and mouse lines, driven as a command drives them.</summary>
public class HostTests
{
    sealed class Ask : Command
    {
        readonly Func<RhinoDoc, Result> _run;
        public Ask(Func<RhinoDoc, Result> run) { _run = run; }
        public override string EnglishName => "Ask";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode) => _run(doc);
    }

    /// <summary>Runs the command on a new document with the scripted lines; returns what was printed.</summary>
    static string Run(string script, Func<RhinoDoc, Result> run, Action<RhinoDoc> fill = null)
    {
        var doc = RhinoDoc.Create("host.3dm");
        fill?.Invoke(doc);
        var output = new StringWriter();
        RhinoApp.RunCommandLine(doc, new StringReader("Ask\n" + script), output, new Ask(run));
        return output.ToString();
    }

    [Fact]
    public void GetOptionTakesListAndIntegerValuesAndRefusesOneOutOfRange()
    {
        var size = new OptionInteger(5, 1, 10);
        int mode = 0, chosen = 0;
        GetResult result = default;
        var printed = Run("Size=20\nSize=7\nMode=Clone\n", doc =>
        {
            using var get = new GetOption();
            get.SetCommandPrompt("Pick one");
            mode = get.AddOptionList("Mode", new[] { "Paint", "Clone" }, 0);
            get.AddOptionInteger("Size", ref size);
            get.Get();
            result = get.Get();
            chosen = get.Option().CurrentListOptionIndex;
            return result == GetResult.Option && get.OptionIndex() == mode ? Result.Success : Result.Failure;
        });

        Assert.Contains("Pick one ( Mode=Paint  Size=5 ): Size=20\nThe number must be at most 10.\nPick one ( Mode=Paint  Size=5 ): Size=7\n", printed.Replace("\r", ""));
        Assert.Equal(GetResult.Option, result);
        Assert.Equal(1, chosen);
        Assert.Equal(7, size.CurrentValue);
    }

    [Fact]
    public void GetObjectPicksByNameThroughTheFiltersUntilEnter()
    {
        var picked = new List<string>();
        var printed = Run("Plane Nobody\nSkip\nTwin\n\n", doc =>
        {
            using var get = new GetObject();
            get.SetCommandPrompt("Select the objects");
            get.GeometryFilter = ObjectType.Mesh;
            get.SetCustomGeometryFilter((obj, geometry, ci) => obj.Name != "Skip");
            if (get.GetMultiple(1, 0) != GetResult.Object) return Result.Cancel;
            for (var i = 0; i < get.ObjectCount; i++) picked.Add(get.Object(i).Object().Name);
            return Result.Success;
        }, doc =>
        {
            foreach (var name in new[] { "Plane", "Twin", "Skip" })
                doc.Objects.Add(Square(0, 0), new ObjectAttributes { Name = name });
        });

        Assert.Equal(new[] { "Plane", "Twin" }, picked);
        Assert.Contains("No object is named \"Nobody\".", printed);
        Assert.Contains("Skip cannot be picked here.", printed);
        Assert.Contains("Select the objects. Press Enter when done: Twin", printed);
    }

    sealed class Pick : GetPoint
    {
        public int Drawn;
        protected override void OnDynamicDraw(GetPointDrawEventArgs e) => Drawn++;
    }

    sealed class Canceller : MouseCallback
    {
        public readonly List<string> Seen = new();
        protected override void OnMouseDown(MouseCallbackEventArgs e)
        {
            Seen.Add($"down {e.ViewportPoint.X},{e.ViewportPoint.Y} {e.View.ActiveViewport.Name}");
            e.Cancel = e.CtrlKeyDown;
        }
        protected override void OnMouseUp(MouseCallbackEventArgs e) => e.Cancel = e.CtrlKeyDown;
    }

    [Fact]
    public void GetPointTakesAClickOnTheConstructionPlaneUnlessAMouseCallbackCancelsIt()
    {
        var callback = new Canceller { Enabled = true };
        var points = new List<Point3d>();
        var drawn = 0;
        try
        {
            Run("click ctrl 1040,400\nclick 1040,400\n3,2\nclick Perspective 457,512\n", doc =>
            {
                for (var i = 0; i < 2; i++)
                {
                    using var get = new Pick();
                    get.SetCommandPrompt("Where");
                    if (get.Get() != GetResult.Point) return Result.Cancel;
                    points.Add(get.Point());
                    drawn += get.Drawn;
                }
                using var onMesh = new GetPoint();
                onMesh.Constrain(Square(0, 0), false);
                if (onMesh.Get() != GetResult.Point) return Result.Cancel;
                points.Add(onMesh.Point());
                return Result.Success;
            });
        }
        finally { callback.Enabled = false; }

        // Top looks down at 40 pixels a unit with world (-2, 1.5) in the middle of its 1600x1000 pixels.
        Assert.True(points[0].DistanceTo(new Point3d(4, 4, 0)) < 1e-9);
        Assert.Equal(new Point3d(3, 2, 0), points[1]);
        Assert.True(drawn > 0);
        // Perspective shows world (2, 2, 0) at about that pixel; the click lands on the mesh.
        Assert.True(points[2].DistanceTo(new Point3d(2, 2, 0)) < 0.1);
        Assert.Equal(new[] { "down 1040,400 Top", "down 1040,400 Top", "down 457,512 Perspective" }, callback.Seen);
    }

    sealed class Panel : UserInterfaceControl
    {
        public readonly List<string> Events = new();
        public Panel() : base(new Point(100, 100), new Size(50, 50)) { Visible = true; }
        protected override void OnMouseEnter(MouseState m) => Events.Add("enter");
        protected override void OnMouseLeave(MouseState m) => Events.Add("leave");
        protected override void OnMouseDown(MouseState m) => Events.Add("down " + m.Button);
        protected override void OnMouseMove(MouseState m) => Events.Add("move");
        protected override void OnMouseUp(MouseState m) => Events.Add("up");
        protected override void OnMouseClick(MouseState m) => Events.Add("click");
        protected override void OnDraw(Rhino.Display.DrawEventArgs e) =>
            e.Display.Draw2dRectangle(new Rectangle(100, 100, 50, 50), Color.Black, 0, Color.Red);
    }

    [Fact]
    public void MouseLinesReachCallbacksFirstThenThePanelUnderTheCursor()
    {
        var callback = new Canceller { Enabled = true };
        var panel = new Panel();
        panel.RegisterForAllDocuments();
        var file = Path.Combine(Path.GetTempPath(), "uvpaint-host-top.png");
        Color inside = default;
        try
        {
            Run("move 300,300 120,120\ndrag right 120,120 400,400\nclick ctrl 120,120\nclick 130,130\nmove 400,400\n'Capture " + file + "\nEsc\n", doc =>
            {
                using var get = new GetOption();
                get.SetCommandPrompt("Anything");
                return get.Get() == GetResult.Cancel ? Result.Cancel : Result.Failure;
            });
            using var frame = new Bitmap(file);
            inside = frame.GetPixel(125, 125);
        }
        finally
        {
            callback.Enabled = false;
            panel.Unregister();
        }

        // The panel keeps a drag it took down, even off it; the ctrl click is cancelled by the callback.
        Assert.Equal(new[] { "enter", "move", "down Right", "move", "up", "down Left", "up", "click", "leave" }, panel.Events);
        Assert.Equal(3, callback.Seen.Count);
        Assert.Equal(Color.Red.ToArgb(), inside.ToArgb());
    }

    static Mesh Square(double x, double y)
    {
        var mesh = new Mesh();
        mesh.Vertices.Add(x, y, 0);
        mesh.Vertices.Add(x + 4, y, 0);
        mesh.Vertices.Add(x + 4, y + 4, 0);
        mesh.Vertices.Add(x, y + 4, 0);
        mesh.Faces.AddFace(0, 1, 2, 3);
        return mesh;
    }
}
