using System.Drawing;

namespace UVPaint.Display
{
    internal sealed partial class PaintConduit : Rhino.Display.DisplayConduit
    {
        /// <summary>The neutral grey the panels show for a blur or clone dab.</summary>
        public static Color BlurGrey => Color.FromArgb(255, 128, 128, 128);
    }
}
