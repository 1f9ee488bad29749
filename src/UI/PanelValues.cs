/*
 * Two field-only structs group brush and alpha settings; as value types, each assignment copies
 * every field.
 */
namespace UVPaint.UI
{
    internal struct BrushValues
    {
        public int RadiusPixels;
        public double Hardness;
        public double Flow;
        public double Spacing;
        public double Opacity;
        public System.Drawing.Color Color;
        public Core.BrushShape Shape;
        public bool Blur;
        public bool BlurSource;
        public Core.AspectLock LockAspect;
        public bool Clone;
        public bool CloneAligned;
        public bool PressureRadius;
        public bool PressureFlow;
        public bool PressureOpacity;
    }

    /// <summary>
    /// Blur here is a double amount, unlike the boolean Blur and BlurSource flags in BrushValues.
    /// </summary>
    internal struct AlphaValues
    {
        public string File;
        public bool Invert;
        public double Blur;
    }
}
