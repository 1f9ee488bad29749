/*
 * Plain enumerations for brush mode, brush shape, painted texture file format and aspect-lock
 * target.
 */
namespace UVPaint.Core
{
    public enum BrushMode
    {
        Paint,
        Clone
    }

    public enum BrushShape
    {
        Round,
        Square,
        Window
    }

    public enum PaintedTextureFormat
    {
        Bmp,
        Png
    }

    public enum AspectLock
    {
        None,
        Colour,
        Alpha
    }
}
