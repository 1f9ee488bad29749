using Rhino.Render;

namespace UVPaint.Core;

/// <summary>
/// A material channel a painted map can go onto: its display name, its
/// texture slot and whether it holds colour.
/// </summary>
public sealed class PaintChannel
{
    /// <summary>
    /// All three values are fixed at construction.
    /// </summary>
    public PaintChannel(
        string displayName,
        RenderMaterial.StandardChildSlots slot,
        bool isColor)
    {
        DisplayName = displayName;
        Slot = slot;
        IsColor = isColor;
    }

    public string DisplayName { get; }

    public RenderMaterial.StandardChildSlots Slot { get; }

    /// <summary>True when the map holds colour rather than data.</summary>
    public bool IsColor { get; }

    /// <summary>
    /// The texture slot name of this channel on a material, or null when
    /// there is no material or it reports no name for the slot.
    /// </summary>
    public string? SlotName(RenderMaterial? material)
    {
        // A missing material gives null, the same as a slot without a name.
        if (material == null)
        {
            return null;
        }

        // The material is asked for this channel's Slot. An empty name is folded into null, so
        // callers test only one case.
        var name = material.TextureChildSlotName(Slot);
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>
    /// The channels a map can be painted onto, base colour first.
    /// </summary>
    public static IReadOnlyList<PaintChannel> All { get; } =
        new List<PaintChannel>
        {
            new PaintChannel("BaseColor", RenderMaterial.StandardChildSlots.PbrBaseColor, true),
            new PaintChannel("Roughness", RenderMaterial.StandardChildSlots.PbrRoughness, false),
            new PaintChannel("Metallic", RenderMaterial.StandardChildSlots.PbrMetallic, false),
            new PaintChannel("Bump", RenderMaterial.StandardChildSlots.PbrBump, false),
            new PaintChannel("Opacity", RenderMaterial.StandardChildSlots.PbrOpacity, false),
            new PaintChannel("Emission", RenderMaterial.StandardChildSlots.PbrEmission, true),
            new PaintChannel("AmbientOcclusion", RenderMaterial.StandardChildSlots.PbrAmbientOcclusion, false),
            new PaintChannel("Clearcoat", RenderMaterial.StandardChildSlots.PbrClearcoat, false),
            new PaintChannel("ClearcoatRoughness", RenderMaterial.StandardChildSlots.PbrClearcoatRoughness, false),
            new PaintChannel("Sheen", RenderMaterial.StandardChildSlots.PbrSheen, false),
            new PaintChannel("Specular", RenderMaterial.StandardChildSlots.PbrSpecular, false),
            new PaintChannel("Anisotropic", RenderMaterial.StandardChildSlots.PbrAnisotropic, false),
            new PaintChannel("Displacement", RenderMaterial.StandardChildSlots.PbrDisplacement, false),
            new PaintChannel("Alpha", RenderMaterial.StandardChildSlots.PbrAlpha, false),
        };
}
