using System.Drawing;
using System.Drawing.Imaging;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace UVPaint.Example;

/// <summary>
/// Plays Rhino's part: a document holding the example scene, the plug-in created as Rhino creates
/// it, and the command line on standard input until Exit, after which the plug-in's settings are saved.
/// </summary>
public static class Program
{
    const RenderContent.ChangeContexts Context = RenderContent.ChangeContexts.Program;

    public static void Main(string[] args) =>
        Run(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory(), Console.In, Console.Out);

    /// <summary>The whole start: the scene in <paramref name="folder"/>, the plug-in, the command line until Exit, the settings saved.</summary>
    public static void Run(string folder, TextReader input, TextWriter output)
    {
        var doc = CreateScene(folder);
        var plugin = new UVPaintPlugin();
        // The plug-in's commands, created as Rhino creates them when it loads the plug-in.
        var commands = new Rhino.Commands.Command[] { new UVPaint.Commands.UVPaintCommand() };
        RhinoApp.RunCommandLine(doc, input, output, commands);
        plugin.SaveSettings();
    }

    /// <summary>
    /// A new active document, <c>UVPaint-example.3dm</c> in <paramref name="folder"/> (not written),
    /// holding Plane, Twin, Box, Sheet and Bare; the textures they wear are written into the folder
    /// when they are not there.
    /// </summary>
    public static RhinoDoc CreateScene(string folder)
    {
        Directory.CreateDirectory(folder);
        var doc = RhinoDoc.Create(Path.Combine(Path.GetFullPath(folder), "UVPaint-example.3dm"));

        var canvas = Material(doc, "Canvas");
        Slot(canvas, RenderMaterial.StandardChildSlots.PbrBaseColor,
            ImageTexture(doc, folder, "canvas-checker.png", (x, y) => ((x / 32 + y / 32) % 2 == 0 ? Color.White : Color.FromArgb(60, 120, 200))));
        // Side by side in the texture too, so that both can be painted on one canvas.
        Add(doc, Quads(new Mesh(), Square(0, 0, 4), 0.05, 0.3, 0.4), "Plane", canvas);
        Add(doc, Quads(new Mesh(), Square(5, 0, 4), 0.55, 0.3, 0.4), "Twin", canvas);

        var crate = Material(doc, "Crate");
        var wood = ImageTexture(doc, folder, "crate-color.png", (x, y) => x % 64 < 4 ? Color.FromArgb(90, 55, 25) : Color.FromArgb(170 + y % 32, 115, 60));
        wood.SetRepeat(new Vector3d(2, 2, 1), Context);
        Slot(crate, RenderMaterial.StandardChildSlots.PbrBaseColor, wood);
        Slot(crate, RenderMaterial.StandardChildSlots.PbrBump, ImageTexture(doc, folder, "crate-bump.png", (x, y) => Grey(x % 64 < 4 ? 40 : 200)));
        var rough = (RenderTexture)RenderContent.Create(doc, ContentUuids.SingleColorTextureType, crate,
            crate.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrRoughness));
        rough.Name = "Crate roughness";
        rough.SetChild(ImageTexture(doc, folder, "crate-rough-a.png", (x, y) => Grey(y * 255 / 256)), "color-one");
        rough.SetChild(ImageTexture(doc, folder, "crate-rough-b.png", (x, y) => Grey((x / 16 + y / 16) % 2 == 0 ? 60 : 190)), "color-two");
        Add(doc, Box(10, 0, 0, 14, 4, 4), "Box", crate);

        // The object wears the first face's material, as a Brep does whose faces were then given their own.
        var red = Material(doc, "Red");
        var sheet = doc.Objects.Add(new Brep(new[] { Quads(new Mesh(), Square(0, -6, 4)), Quads(new Mesh(), Square(4, -6, 4)) }),
            new ObjectAttributes { Name = "Sheet", RenderMaterial = red, MaterialSource = ObjectMaterialSource.MaterialFromObject });
        var face = 0;
        foreach (var (material, colour) in new[] { (red, Color.Red), (Material(doc, "Blue"), Color.Blue) })
        {
            material.Fields.Set("pbr-base-color", new Color4f(colour));
            material.AssignTo(new[] { new ObjRef(doc, sheet, new ComponentIndex(ComponentIndexType.BrepFace, face++)) },
                RenderMaterial.AssignToSubFaceChoices.WholeObject, RenderMaterial.AssignToBlockChoices.AssignToLeaves, false);
        }

        var bare = new Mesh();
        for (var i = 0; i < 4; i++) Quads(bare, Square(10 + i % 2 * 2, -6 + i / 2 * 2, 2), i % 2 * 0.5, i / 2 * 0.5, 0.5);
        doc.Objects.Add(new SubD(bare), new ObjectAttributes { Name = "Bare" });
        return doc;
    }

    static RenderMaterial Material(RhinoDoc doc, string name)
    {
        var material = (RenderMaterial)RenderContent.Create(doc, ContentUuids.PhysicallyBasedMaterialType);
        material.Name = name;
        return material;
    }

    static void Slot(RenderMaterial material, RenderMaterial.StandardChildSlots slot, RenderTexture texture) =>
        material.SetChild(texture, material.TextureChildSlotName(slot));

    static void Add(RhinoDoc doc, Mesh mesh, string name, RenderMaterial material) =>
        doc.Objects.Add(mesh, new ObjectAttributes { Name = name, RenderMaterial = material, MaterialSource = ObjectMaterialSource.MaterialFromObject });

    static Color Grey(int v) => Color.FromArgb(v, v, v);

    /// <summary>An image texture reading a 256x256 PNG in the folder, drawn from <paramref name="pixel"/> when absent.</summary>
    static RenderTexture ImageTexture(RhinoDoc doc, string folder, string file, Func<int, int, Color> pixel)
    {
        var path = Path.Combine(Path.GetFullPath(folder), file);
        if (!File.Exists(path))
        {
            using var bitmap = new Bitmap(256, 256, PixelFormat.Format32bppArgb);
            for (var y = 0; y < 256; y++)
                for (var x = 0; x < 256; x++)
                    bitmap.SetPixel(x, y, pixel(x, y));
            bitmap.Save(path, ImageFormat.Png);
        }
        using var simulated = new SimulatedTexture(doc) { Filename = path };
        var texture = RenderTexture.NewBitmapTexture(simulated, doc);
        texture.Name = Path.GetFileNameWithoutExtension(file);
        return texture;
    }

    /// <summary>A flat square on z = 0, corners counter-clockwise from (x, y).</summary>
    static Point3d[] Square(double x, double y, double side) =>
        new[] { new Point3d(x, y, 0), new Point3d(x + side, y, 0), new Point3d(x + side, y + side, 0), new Point3d(x, y + side, 0) };

    /// <summary>Adds quads of four corners each, every one over the UV square (u, v)..(u + size, v + size),
    /// by default clear of the texture's edge, so a lone square needs no packing.</summary>
    static Mesh Quads(Mesh mesh, Point3d[] corners, double u = 0.05, double v = 0.05, double size = 0.9)
    {
        for (var q = 0; q < corners.Length; q += 4)
        {
            var a = mesh.Vertices.Count;
            for (var i = 0; i < 4; i++)
            {
                mesh.Vertices.Add(corners[q + i].X, corners[q + i].Y, corners[q + i].Z);
                mesh.TextureCoordinates.Add(u + (i == 1 || i == 2 ? size : 0), v + (i >= 2 ? size : 0));
            }
            mesh.Faces.AddFace(a, a + 1, a + 2, a + 3);
        }
        mesh.Normals.ComputeNormals();
        return mesh;
    }

    /// <summary>A box of six outward quads, each over the whole UV square, turned or flipped so that no two
    /// faces meet at a corner with the same UV: six islands, as a box mapping leaves them. The top comes
    /// last, so that where the islands overlap the texture it is the face seen from above that is painted.</summary>
    static Mesh Box(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        Point3d P(int i) => new Point3d((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
        int[] faces = { 0, 2, 3, 1, 0, 1, 5, 4, 3, 2, 6, 7, 2, 0, 4, 6, 1, 3, 7, 5, 4, 5, 7, 6 };
        var mesh = Quads(new Mesh(), faces.Select(P).ToArray());
        var square = new[] { mesh.TextureCoordinates[0], mesh.TextureCoordinates[1], mesh.TextureCoordinates[2], mesh.TextureCoordinates[3] };
        int[] turn = { 0, 1, 1, 0, 0, 1 }, flip = { 0, 0, 0, 1, 1, 0 };
        for (var i = 0; i < 24; i++)
            mesh.TextureCoordinates[i] = square[((flip[i / 4] == 1 ? 4 - i % 4 : i % 4) + turn[i / 4]) % 4];
        return mesh;
    }
}
