// Stand-in for the Rhino.Display namespace of RhinoCommon's API, written for this project; it is not their code.
using System.Drawing;
using System.Drawing.Imaging;

namespace Rhino.Display
{
    /// <summary>Bitmaps kept in memory by name.</summary>
    public static partial class TextureCache
    {
        static readonly Dictionary<string, Bitmap> _bitmaps = new Dictionary<string, Bitmap>();

        /// <summary>Stand-in only: the bitmap kept under the name, or null.</summary>
        public static Bitmap Get(string name) => _bitmaps.TryGetValue(name, out var bitmap) ? bitmap : null;

        public static bool Remove(string name)
        {
            if (!_bitmaps.TryGetValue(name, out var bitmap))
                return false;
            bitmap.Dispose();
            return _bitmaps.Remove(name);
        }

        /// <summary>Keeps a copy of the bitmap under the name.</summary>
        public static bool Set(string name, Bitmap bitmap)
        {
            var copy = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format32bppArgb);
            Remove(name);
            _bitmaps[name] = copy;
            return true;
        }
    }
}
