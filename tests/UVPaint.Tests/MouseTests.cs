using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using Rhino.Render;
using UVPaint.Core;
using UVPaint.Display;
using UVPaint.UI;
using Xunit;

namespace UVPaint.Tests;

/// <summary>Mouse lines over the example's Plane in Top: a drag paints, a Ctrl drag erases, a drag from a panel does nothing.</summary>
public class MouseTests
{
    /// <summary>Paints Plane's base colour as the command does: a session, mouse lines until Enter, the commit.</summary>
    sealed class Paint : Command
    {
        public int Radius;
        public override string EnglishName => "Paint";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Assert.True(PaintTarget.TryCreate(doc, Plane(doc), out var target, out var error), error);
            using var session = new PaintSession(target, PaintNode.Build(target.Material)[0], 256);
            session.Brush.Color = Color.Crimson;
            session.Brush.RadiusPixels = Radius;
            session.Brush.Flow = 1;
            session.Start();
            using (var get = new GetPoint())
            {
                get.AcceptNothing(true);
                while (get.Get() == Rhino.Input.GetResult.Point) { }
            }
            session.Finish(true);
            return Result.Success;
        }
    }

    static RhinoObject Plane(RhinoDoc doc) => doc.Objects.GetObjectList(new ObjectEnumeratorSettings()).First(o => o.Name == "Plane");

    /// <summary>Plane's base colour picture now.</summary>
    static Bitmap Texture(RhinoDoc doc)
    {
        var texture = (RenderTexture)Plane(doc).RenderMaterial.FindChild("pbr-base-color");
        using var file = new Bitmap(texture.Filename);
        return new Bitmap(file);
    }

    static void Run(RhinoDoc doc, string lines, int radius = 10) =>
        RhinoApp.RunCommandLine(doc, new StringReader("Paint\n" + lines + "\n\n"), TextWriter.Null, new Paint { Radius = radius });

    // Plane covers Top pixels 880-1040 by 400-560 and UVs 0.05..0.95: the drag runs along v = 0.5 from u = 0.106 to 0.894.
    const string Across = "890,480 960,480 1030,480";

    static bool Same(Color a, Color b) => Math.Abs(a.R - b.R) <= 2 && Math.Abs(a.G - b.G) <= 2 && Math.Abs(a.B - b.B) <= 2;

    [Fact]
    public void ADragPaintsUnderItsPathOnlyAndACtrlDragErasesBackToTheBase()
    {
        using var run = new ExampleRun();
        var doc = run.Doc;
        var before = Texture(doc);
        Run(doc, "drag " + Across);
        var painted = Texture(doc);
        // A second session; the wider eraser takes the stroke's soft rim too.
        Run(doc, "drag ctrl " + Across, 20);
        var erased = Texture(doc);

        Assert.Equal(new Size(256, 256), painted.Size);
        for (int y = 0; y < 256; y++)
            for (int x = 0; x < 256; x++)
            {
                // The path runs along row 128 from column 27 to 229, under a brush of radius 10.
                double dx = Math.Max(0, Math.Max(27 - x, x - 229)), dy = y - 128;
                if (dx * dx + dy * dy > 13 * 13) Assert.True(Same(before.GetPixel(x, y), painted.GetPixel(x, y)), $"paint at {x},{y}");
                Assert.True(Same(before.GetPixel(x, y), erased.GetPixel(x, y)), $"not erased at {x},{y}");
            }
        for (int x = 30; x < 228; x += 11)
            Assert.True(Same(Color.Crimson, painted.GetPixel(x, 128)), $"no paint at {x}");
    }

    [Fact]
    public void ADragThatStartsOverAPanelPaintsNothing()
    {
        using var run = new ExampleRun();
        var doc = run.Doc;
        var before = Texture(doc);
        ColorWidget.Show(Color.Crimson, 1);
        PaintMouseHandler.CursorOverUi = ColorWidget.ContainsCursor;
        try
        {
            var panel = ColorWidget.PanelRect.Value;
            Run(doc, $"drag {(int)(panel.X + panel.Width / 2)},{(int)(panel.Y + panel.Height / 2)} " + Across);
        }
        finally
        {
            PaintMouseHandler.CursorOverUi = null;
            ColorWidget.Hide();
        }
        var after = Texture(doc);
        for (int y = 0; y < after.Height; y += 4)
            for (int x = 0; x < after.Width; x += 4)
                Assert.True(Same(before.GetPixel(x, y), after.GetPixel(x, y)), $"paint at {x},{y}");
    }
}
