/*
 * Checks the flat, depth-first list PaintNode.Build makes of a material's paintable slots, using
 * the example's Crate. Each channel gives a node at depth 0 whose parent is the material, and a
 * texture holding images of its own adds nodes for its slots one level down. A node's DisplayPath
 * is built from channel and slot names rather than file names, so the same path finds its slot
 * again in a copy of the material and after a commit swaps in a differently named texture.
 */
using Rhino.Render;
using UVPaint.Core;
using Xunit;

namespace UVPaint.Tests;

public class PaintNodeTests
{
    /// <summary>The example's Crate: base colour repeated 2x2, bump, roughness holding two images.</summary>
    static RenderMaterial Crate() => UVPaint.Example.Program
        .CreateScene(Path.Combine(Path.GetTempPath(), "uvpaint-node"))
        .RenderMaterials.Single(m => m.Name == "Crate");

    [Fact]
    public void CrateGivesTheTreeTheCommandPrints()
    {
        var crate = Crate();
        var nodes = PaintNode.Build(crate);

        Assert.Equal(new[]
        {
            "BaseColor: crate-color.png",
            "Roughness: Crate roughness",
            "   RoughnessColorOne: crate-rough-a.png",
            "   RoughnessColorTwo: crate-rough-b.png",
            "Metallic: no texture",
            "Bump: crate-bump.png",
            "Opacity: no texture",
        }, nodes.Take(7).Select(n => new string(' ', n.Depth * 3) + n.TreeLabel));
        // The count is every channel plus Roughness's two image slots.
        Assert.Equal(PaintChannel.All.Count + 2, nodes.Count);
        Assert.Equal("Roughness > color-one", nodes[2].DisplayPath);
        Assert.Equal("color-two", nodes[3].SlotName);
        // A child node's parent is the texture held by the channel node above it, and the child
        // shares that node's channel.
        Assert.Same(nodes[1].Texture, nodes[3].Parent);
        Assert.Same(nodes[1].Channel, nodes[3].Channel);
        Assert.All(nodes.Where(n => n.Depth == 0), n => Assert.Same(crate, n.Parent));
        // Option names are compared in lowercase, so no two may differ only in case.
        Assert.Equal(nodes.Count, nodes.Select(n => n.OptionName.ToLowerInvariant()).Distinct().Count());
        Assert.All(nodes, n => Assert.Matches("^[A-Za-z][A-Za-z0-9]*$", n.OptionName));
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
        // Puts the texture into the slot this node names, as a commit would.
        again[2].Parent.SetChild(painted, again[2].SlotName);
        Assert.Equal(paths, PaintNode.Build(copy).Select(n => n.DisplayPath));
        // The rebuilt node now holds the new texture, while its path stays the same.
        Assert.Same(painted, PaintNode.Build(copy)[2].Texture);
    }
}
