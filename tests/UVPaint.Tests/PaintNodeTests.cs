using Rhino;
using Rhino.Geometry;
using Rhino.Render;
using UVPaint.Core;
using Xunit;

namespace UVPaint.Tests;

public class PaintNodeTests
{
    /// <summary>The example's Crate: base colour repeated 2x2, bump, roughness holding two images.</summary>
    static RenderMaterial Crate()
    {
        var doc = RhinoDoc.Create("crate.3dm");
        RenderTexture Image(string file) => RenderTexture.NewBitmapTexture(new SimulatedTexture(doc) { Filename = file }, doc);
        var crate = (RenderMaterial)RenderContent.Create(doc, ContentUuids.PhysicallyBasedMaterialType);
        crate.Name = "Crate";
        var wood = Image("crate-wood.png");
        wood.SetRepeat(new Vector3d(2, 2, 1), RenderContent.ChangeContexts.Program);
        crate.SetChild(wood, "pbr-base-color");
        crate.SetChild(Image("crate-bump.png"), "pbr-bump");
        var rough = RenderContent.Create(doc, ContentUuids.SingleColorTextureType, crate, "pbr-roughness");
        rough.Name = "Crate roughness";
        rough.SetChild(Image("crate-rough-a.png"), "color-one");
        rough.SetChild(Image("crate-rough-b.png"), "color-two");
        return crate;
    }

    [Fact]
    public void CrateGivesTheTreeTheCommandPrints()
    {
        var crate = Crate();
        var nodes = PaintNode.Build(crate);

        Assert.Equal(new[]
        {
            "BaseColor: crate-wood.png",
            "Roughness: Crate roughness",
            "   RoughnessColorOne: crate-rough-a.png",
            "   RoughnessColorTwo: crate-rough-b.png",
            "Metallic: no texture",
            "Bump: crate-bump.png",
            "Opacity: no texture",
        }, nodes.Take(7).Select(n => new string(' ', n.Depth * 3) + n.TreeLabel));
        Assert.Equal(PaintChannel.All.Count + 2, nodes.Count);
        Assert.Equal("Roughness > color-one", nodes[2].DisplayPath);
        Assert.Equal("color-two", nodes[3].SlotName);
        Assert.Same(nodes[1].Texture, nodes[3].Parent);
        Assert.Same(nodes[1].Channel, nodes[3].Channel);
        Assert.All(nodes.Where(n => n.Depth == 0), n => Assert.Same(crate, n.Parent));
        Assert.Equal(nodes.Count, nodes.Select(n => n.OptionName.ToLowerInvariant()).Distinct().Count());
        Assert.All(nodes, n => Assert.Matches("^[A-Za-z][A-Za-z0-9]*$", n.OptionName));
    }

    [Fact]
    public void EmptySlotsAreListedWithoutATexture()
    {
        var nodes = PaintNode.Build(Crate());

        Assert.Equal(new[] { false, false, false, false, true, false }, nodes.Take(6).Select(n => n.IsEmpty));
        Assert.Null(nodes[4].Texture);
        Assert.Equal("pbr-metallic", nodes[4].SlotName);
        Assert.All(nodes.Skip(6), n => Assert.True(n.IsEmpty && n.Depth == 0));
    }

    [Fact]
    public void PathsAreFoundAgainInACopyAndAfterACommit()
    {
        var crate = Crate();
        var paths = PaintNode.Build(crate).Select(n => n.DisplayPath).ToList();
        var copy = (RenderMaterial)crate.MakeCopy();
        var again = PaintNode.Build(copy);

        Assert.Equal(paths, again.Select(n => n.DisplayPath));
        Assert.Same(copy, again[0].Parent);

        // A commit puts a new, differently named texture into the slot.
        var painted = RenderTexture.NewBitmapTexture(new SimulatedTexture(null) { Filename = "crate-rough-a_UVPaint.png" }, null);
        again[2].Parent.SetChild(painted, again[2].SlotName);
        Assert.Equal(paths, PaintNode.Build(copy).Select(n => n.DisplayPath));
        Assert.Same(painted, PaintNode.Build(copy)[2].Texture);
    }
}
