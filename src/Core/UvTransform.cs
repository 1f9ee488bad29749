/*
 * Holds a texture's placement as a value type: it is read from a Rhino RenderTexture with
 * FromTexture, can be changed, and is written back with ApplyTo. Identity gives the default
 * placement on channel 1 with repeating wrap, and Untiled strips the tiling from an existing
 * placement.
 */
using Rhino.Geometry;
using Rhino.Render;

namespace UVPaint.Core;

/// <summary>
/// The placement fields of a texture. Mapping a canvas stroke onto the model is about where
/// pixels land, so these are what determine which texels a stroke crosses.
/// </summary>
public struct UvTransform
{
    public double RepeatU;
    public double RepeatV;
    public double OffsetU;
    public double OffsetV;
    public double Rotation;
    public bool Wraps;
    public int MappingChannel;
    public TextureProjectionMode ProjectionMode;

    public static UvTransform Identity => new()
    {
        RepeatU = 1.0, RepeatV = 1.0, OffsetU = 0.0, OffsetV = 0.0, Rotation = 0.0,
        Wraps = true, MappingChannel = 1,
        ProjectionMode = default
    };

    /// <summary>
    /// Compares only repeat, offset and rotation, each within 1e-9, so an Untiled copy with clamped
    /// wrapping still counts as identity.
    /// </summary>
    public bool IsIdentity =>
        Math.Abs(RepeatU - 1) < 1e-9 && Math.Abs(RepeatV - 1) < 1e-9 &&
        Math.Abs(OffsetU) < 1e-9 && Math.Abs(OffsetV) < 1e-9 &&
        Math.Abs(Rotation) < 1e-9;

    /// <summary>
    /// A copy with repeat, offset and rotation reset, keeping wrapping, channel and projection.
    /// </summary>
    public UvTransform Untiled => new()
    {
        RepeatU = 1.0, RepeatV = 1.0, OffsetU = 0.0, OffsetV = 0.0, Rotation = 0.0,
        Wraps = Wraps, MappingChannel = MappingChannel, ProjectionMode = ProjectionMode
    };

    public static UvTransform FromTexture(RenderTexture texture)
    {
        if (texture is null) return Identity;
        var repeat = texture.GetRepeat();
        var offset = texture.GetOffset();
        var rotation = texture.GetRotation();
        // A repeat within 1e-9 of zero is read as 1, so a stored repeat of 0 becomes 1.0. Only the
        // Z part of rotation is kept.
        return new UvTransform
        {
            RepeatU = Math.Abs(repeat.X) < 1e-9 ? 1.0 : repeat.X,
            RepeatV = Math.Abs(repeat.Y) < 1e-9 ? 1.0 : repeat.Y,
            OffsetU = offset.X,
            OffsetV = offset.Y,
            Rotation = rotation.Z,
            Wraps = texture.GetWrapType() == TextureWrapType.Repeating,
            MappingChannel = texture.GetMappingChannel(),
            ProjectionMode = texture.GetProjectionMode()
        };
    }

    /// <summary>
    /// Writes repeat Z as 1, offset Z as 0 and rotation on Z only, the parts that FromTexture
    /// ignores. Any wrap type other than Repeating is read as not wrapping, so after a round trip
    /// it is written back as Clamped.
    /// </summary>
    public void ApplyTo(RenderTexture texture)
    {
        if (texture is null) return;
        const RenderContent.ChangeContexts context = RenderContent.ChangeContexts.Program;
        texture.SetRepeat(new Vector3d(RepeatU, RepeatV, 1.0), context);
        texture.SetOffset(new Vector3d(OffsetU, OffsetV, 0.0), context);
        texture.SetRotation(new Vector3d(0.0, 0.0, Rotation), context);
        texture.SetWrapType(Wraps ? TextureWrapType.Repeating : TextureWrapType.Clamped, context);
        texture.SetMappingChannel(MappingChannel, context);
        texture.SetProjectionMode(ProjectionMode, context);
    }

    /// <summary>
    /// Shows numbers to at most three decimals, and leaves out the projection mode.
    /// </summary>
    public override string ToString() =>
        $"repeat {RepeatU:0.###}x{RepeatV:0.###}, offset {OffsetU:0.###},{OffsetV:0.###}, " +
        $"rotation {Rotation:0.###} rad, {(Wraps ? "repeating" : "clamped")}, channel {MappingChannel}";
}
