using Rhino.Render;

namespace UVPaint.Core;

/// <summary>
/// One texture slot of a material: a channel's slot on the material itself, or a child slot
/// of a texture below it. Painting it puts a new texture into the slot.
/// </summary>
public sealed class PaintNode
{
    PaintNode(
        PaintChannel channel,
        RenderContent parent,
        string slotName,
        RenderTexture? texture,
        int depth,
        string path,
        string optionName)
    {
        Channel = channel;
        Parent = parent;
        SlotName = slotName;
        Texture = texture;
        Depth = depth;
        DisplayPath = path;
        OptionName = optionName;
    }

    /// <summary>The channel of the material slot the node is in or under.</summary>
    public PaintChannel Channel { get; }

    /// <summary>What holds the slot: the material for its own slots, else the texture above.</summary>
    public RenderContent Parent { get; }

    /// <summary>The child slot's name on <see cref="Parent"/>.</summary>
    public string SlotName { get; }

    /// <summary>The texture in the slot, or null when the slot is empty.</summary>
    public RenderTexture? Texture { get; }

    public bool IsEmpty => Texture == null;

    /// <summary>0 for the material's own slots, one more per texture above.</summary>
    public int Depth { get; }

    /// <summary>
    /// The slot's place in the tree: the channel, then the child slot names down to it, joined
    /// by " > ". Made of names only, so it finds the same slot in a copy of the material and
    /// after the texture in a slot was replaced.
    /// </summary>
    public string DisplayPath { get; }

    /// <summary>The slot as messages and texture names give it, e.g. "Roughness > color-one".</summary>
    public string Label => DisplayPath;

    /// <summary>The node's value in the command's texture list: letters and digits, unique in the list.</summary>
    public string OptionName { get; }

    /// <summary>The node's line of the printed tree: its option name and what the slot holds.</summary>
    public string TreeLabel
    {
        get
        {
            if (Texture == null)
            {
                return OptionName + ": no texture";
            }

            // The texture's name, and its file's when that says more.
            var name = Texture.Name;
            var file = Path.GetFileName(Texture.Filename ?? "");
            if (string.IsNullOrEmpty(name) || name == Path.GetFileNameWithoutExtension(file))
            {
                return $"{OptionName}: {(file.Length > 0 ? file : "texture")}";
            }

            return file.Length > 0 ? $"{OptionName}: {name} ({file})" : $"{OptionName}: {name}";
        }
    }

    /// <summary>
    /// The material's texture slots in tree order: its channel slots in
    /// <see cref="PaintChannel.All"/> order, empty ones included, each followed depth first by
    /// the child slots of the texture in it.
    /// </summary>
    public static IReadOnlyList<PaintNode> Build(RenderMaterial material)
    {
        var nodes = new List<PaintNode>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(PaintChannel channel, RenderContent parent, string slot, RenderTexture? texture, int depth, string path)
        {
            nodes.Add(new PaintNode(channel, parent, slot, texture, depth, path, Token(path, taken)));
            if (texture == null)
            {
                return;
            }

            for (var c = texture.FirstChild; c != null; c = c.NextSibling)
            {
                Add(channel, texture, c.ChildSlotName, c as RenderTexture, depth + 1, path + " > " + c.ChildSlotName);
            }
        }

        foreach (var channel in PaintChannel.All)
        {
            var slot = channel.SlotName(material);
            if (slot != null)
            {
                Add(channel, material, slot, material.FindChild(slot) as RenderTexture, 0, channel.DisplayName);
            }
        }

        return nodes;
    }

    /// <summary>
    /// A command-line token for a path: its words run together, each capitalised
    /// ("Roughness > color-one" gives "RoughnessColorOne"), numbered when already taken.
    /// </summary>
    static string Token(string path, HashSet<string> taken)
    {
        var sb = new System.Text.StringBuilder();
        var capital = true;
        foreach (var c in path)
        {
            if (!char.IsLetterOrDigit(c) || (sb.Length == 0 && char.IsDigit(c)))
            {
                capital = true;
                continue;
            }

            sb.Append(capital ? char.ToUpperInvariant(c) : c);
            capital = false;
        }

        var token = sb.Length > 0 ? sb.ToString() : "Slot";
        var unique = token;
        for (var n = 2; !taken.Add(unique); n++)
        {
            unique = token + n;
        }

        return unique;
    }
}
