using System.Drawing;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using UVPaint.UI;
using Xunit;

namespace UVPaint.Tests;

/// <summary>The panels' sliders, snapping and label preferences, with the settings in a folder of their own.</summary>
public class WidgetTests : IDisposable
{
    readonly ExampleRun _run = new();

    public void Dispose() => _run.Dispose();

    sealed class Wait : Command
    {
        public override string EnglishName => "Wait";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            using var get = new GetOption();
            get.SetCommandPrompt("Wait");
            get.Get();
            return Result.Cancel;
        }
    }

    [Fact]
    public void AClickOnABrushSliderSetsItsValueAndAnnouncesIt()
    {
        var doc = _run.Doc;
        var raised = new List<BrushValues>();
        void Take(BrushValues v) => raised.Add(v);
        BrushWidget.Changed += Take;
        try
        {
            BrushWidget.Show(new BrushValues { RadiusPixels = 32, Hardness = 0.5, Flow = 0.6, Spacing = 0.25, Opacity = 1, Color = Color.Crimson });
            // Hardness's track, laid out as the panel draws it, and the pixel its handle sits at for 80%.
            var body = WidgetDock.Body(BrushWidget.PanelRect!.Value, false);
            var track = (RectangleF)typeof(BrushWidget).GetMethod("TrackRect", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(BrushWidget.Instance, [body, 1]);
            var x = (int)Math.Round(WidgetDraw.HandleCentre(track.X, track.Width, WidgetDraw.HandleSize(track.Height), 0.8f));
            var y = (int)(track.Y + track.Height / 2);

            RhinoApp.RunCommandLine(doc, new StringReader($"Wait\nclick {x},{y}\nEsc\n"), new StringWriter(), new Wait());

            var values = Assert.Single(raised);
            Assert.Equal(0.8, values.Hardness, 2);
            Assert.Equal(0.6, values.Flow);
            Assert.Equal(32, values.RadiusPixels);
        }
        finally
        {
            BrushWidget.Changed -= Take;
            BrushWidget.Hide();
        }
    }

    [Fact]
    public void ADraggedPanelSnapsToItsNeighboursEdges()
    {
        var peer = new RectangleF(0, 40, 300, 400);
        var snapped = WidgetSnap.Apply(new RectangleF(306, 47, 200, 100), [peer]);
        Assert.Equal(new PointF(300, 40), snapped.Location);
        Assert.Equal(new PointF(340, 80), WidgetSnap.Apply(new RectangleF(340, 80, 200, 100), [peer]).Location);

        // A panel placed over another is pushed to the nearest clear spot, here beside it.
        Assert.Equal(new PointF(300, 100), WidgetSnap.Clear(new RectangleF(100, 100, 200, 100), [peer]));
    }

    [Fact]
    public void LabelPreferencesSurviveARestart()
    {
        try
        {
            WidgetDraw.UiScale = 1.5f;
            WidgetDraw.LabelScale = 2.25;
            WidgetDraw.LabelColor = Color.FromArgb(255, 10, 200, 30);
            WidgetDraw.SaveLabelPreferences();
            _run.Restart();

            WidgetDraw.UiScale = 1;
            WidgetDraw.LabelScale = 1;
            WidgetDraw.LabelColor = WidgetDraw.DefaultLabelColor;
            WidgetDraw.LoadLabelPreferences();

            Assert.Equal(1.5f, WidgetDraw.UiScale);
            Assert.Equal(2.25, WidgetDraw.LabelScale);
            Assert.Equal(Color.FromArgb(255, 10, 200, 30).ToArgb(), WidgetDraw.LabelColor.ToArgb());
        }
        finally
        {
            WidgetDraw.UiScale = 1;
            WidgetDraw.LabelScale = 1;
            WidgetDraw.LabelColor = WidgetDraw.DefaultLabelColor;
        }
    }
}
