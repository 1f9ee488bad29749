using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace UVPaint.Core
{
    /// <summary>
    /// A single-channel, 8-bit alpha mask, sampled over -1..1 in both axes. Any readable image can be a
    /// mask: its coverage is Rec.709 luma scaled by alpha, so a JPEG or a mask without transparency still
    /// works as a plain grayscale silhouette. Invert and blur are baked into the stored values at load time.
    /// </summary>
    public sealed class AlphaMask
    {
        /// <summary>
        /// Row-major coverage, one byte per pixel, Width * Height long.
        /// </summary>
        private readonly byte[] _values;

        private AlphaMask(byte[] values, int width, int height)
        {
            _values = values;
            this.Width = width;
            this.Height = height;
        }

        public int Width { get; }

        public int Height { get; }

        /// <summary>File name shown in the dialog.</summary>
        public string Name { get; private set; }

        /// <summary>
        /// The image the UI should display. Equal to the source path when no processing was applied, so
        /// the common case stays a file reference; a temp PNG otherwise, so what the user sees in the
        /// preview is exactly what will be baked into the UVs.
        /// </summary>
        public string PreviewFile { get; private set; }

        /// <summary>
        /// Blur as a radius in pixels. 0..1 maps onto 0..15% of the short side (at least 1 px once
        /// blur is above 0), so the dial means the same at every resolution. Three box blurs
        /// approximate a Gaussian.
        /// </summary>
        public static int BlurRadius(double blur, int shortSide)
        {
            if (blur <= 0) return 0;
            // Blur 0.5 on a 400 x 300 image gives 0.5 * 0.15 * 300 = 22.5, which Math.Round takes
            // to 22. Blur 0.001 gives 0.045, which rounds to 0 and is raised to 1. Blur above 1
            // counts as 1.
            return Math.Max(1, (int)Math.Round(Clamp01(blur) * 0.15 * shortSide));
        }

        public static AlphaMask FromFile(string path) => FromFile(path, false, 0);

        public static AlphaMask FromFile(string path, bool invert, double blur)
        {
            // Redrawn into 32-bit ARGB so every source format is read with the same BGRA layout
            // below.
            using (var source = new Bitmap(path))
            using (var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.DrawImage(source, 0, 0, source.Width, source.Height);
                }

                var width = bitmap.Width;
                var height = bitmap.Height;
                var values = new byte[width * height];

                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    var row = new byte[width * 4];
                    for (var y = 0; y < height; y++)
                    {
                        // Rows are copied one at a time because Stride can hold padding beyond
                        // width * 4 bytes.
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                        for (var x = 0; x < width; x++)
                        {
                            // BGRA. Coverage is Rec.709 luma shaped by transparency.
                            var b = row[x * 4];
                            var g = row[x * 4 + 1];
                            var r = row[x * 4 + 2];
                            var a = row[x * 4 + 3];
                            // The + 0.5 rounds to nearest. Coverage is luma * a / 255, so mid grey
                            // 128 at alpha 128 gives 64.
                            var luma = (int)(0.2126 * r + 0.7152 * g + 0.0722 * b + 0.5);
                            values[y * width + x] = (byte)(luma * a / 255);
                        }
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }

                // Process works in place and returns the same array.
                values = Process(values, width, height, invert, BlurRadius(blur, Math.Min(width, height)));

                return new AlphaMask(values, width, height)
                {
                    Name = Path.GetFileName(path),
                    PreviewFile = RenderedFile(path, values, width, height, invert, blur),
                };
            }
        }

        /// <summary>Invert, then blur, in place on the finished coverages.</summary>
        private static byte[] Process(byte[] values, int w, int h, bool invert, int radius)
        {
            // Inverting maps 0 to 255 and 255 to 0.
            if (invert)
            {
                for (var i = 0; i < values.Length; i++)
                {
                    values[i] = (byte)(255 - values[i]);
                }
            }

            if (radius <= 0) return values;

            // Each pass blurs rows into scratch and then columns back into values, so values holds
            // the result after every pass.
            var scratch = new byte[values.Length];
            for (var pass = 0; pass < 3; pass++)
            {
                BoxLines(values, scratch, w, h, radius, true);
                BoxLines(scratch, values, w, h, radius, false);
            }
            return values;
        }

        /// <summary>One box pass over rows, or columns when not horizontal, with edge replication.</summary>
        private static void BoxLines(byte[] src, byte[] dst, int w, int h, int radius, bool horizontal)
        {
            var length = horizontal ? w : h;           // span along which the window slides
            var count = horizontal ? h : w;            // independent lines
            var stride = horizontal ? 1 : w;           // index step along the line
            // Half the tap count is added before dividing, to round to nearest. Radius 2 gives 5
            // taps; a sum of 12 gives (12 + 2) / 5 = 2.
            var diameter = radius * 2 + 1;
            var half = diameter / 2;

            for (var line = 0; line < count; line++)
            {
                var baseIndex = horizontal ? line * w : line;
                var sum = 0;

                // Primes the sum with the window centred on index 0. Indices past either end
                // repeat the edge value.
                for (var k = -radius; k <= radius; k++)
                {
                    sum += src[baseIndex + Clamp(k, length - 1) * stride];
                }

                for (var i = 0; i < length; i++)
                {
                    dst[baseIndex + i * stride] = (byte)((sum + half) / diameter);
                    // Slides the window one step: drop the value leaving on the left, add the one
                    // entering on the right.
                    sum -= src[baseIndex + Clamp(i - radius, length - 1) * stride];
                    sum += src[baseIndex + Clamp(i + radius + 1, length - 1) * stride];
                }
            }
        }

        private static int Clamp(int i, int last) => i < 0 ? 0 : (i > last ? last : i);

        private static double Clamp01(double x) => x < 0 ? 0 : (x > 1 ? 1 : x);

        /// <summary>
        /// Writes the processed coverage as a PNG (coverage in every channel) for the UI to display, so
        /// the dialog previews exactly what the bake will produce. Returns the original path untouched
        /// when there is nothing to process. Cached by name, so a distinct setting is written once, and again
        /// when the image has changed since.
        /// </summary>
        private static string RenderedFile(string path, byte[] values, int w, int h, bool invert, double blur)
        {
            // With no processing, the source file is its own preview.
            if (!invert && blur <= 0) return path;

            try
            {
                var folder = Path.Combine(Path.GetTempPath(), "UVPaint");
                Directory.CreateDirectory(folder);

                var name = Path.GetFileNameWithoutExtension(path);
                // The name carries the invert flag, the blur in thousandths and the path's hash.
                // Invert with blur 0.25 on leaf.png gives "leaf_i250_" followed by the hash.
                var key = $"{name}_{(invert ? "i" : "n")}{blur * 1000:0}_{path.GetHashCode():x8}.png";
                var target = Path.Combine(folder, key);
                // Reused when it is not older than the source image.
                if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(path)) return target;

                using (var bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                {
                    var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                    try
                    {
                        var row = new byte[w * 4];
                        for (var y = 0; y < h; y++)
                        {
                            for (var x = 0; x < w; x++)
                            {
                                var c = values[y * w + x];
                                row[x * 4] = c;
                                row[x * 4 + 1] = c;
                                row[x * 4 + 2] = c;
                                // Coverage also goes into alpha, so the preview's transparency
                                // follows the mask.
                                row[x * 4 + 3] = c;
                            }
                            Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * data.Stride), row.Length);
                        }
                    }
                    finally
                    {
                        bitmap.UnlockBits(data);
                    }

                    bitmap.Save(target, ImageFormat.Png);
                }
                return target;
            }
            catch
            {
                // Any failure while writing falls back to showing the source file.
                return path;
            }
        }

        /// <summary>
        /// Renders a mask bitmap through the same conversion and processing the bake uses, and returns
        /// it as a grayscale bitmap (coverage in every channel, alpha set opaque so it displays as-is).
        /// </summary>
        public static Bitmap Render(Bitmap source, bool invert, double blur)
        {
            if (source == null) return null;

            var width = source.Width;
            var height = source.Height;
            var values = new byte[width * height];

            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.DrawImage(source, 0, 0, width, height);
                }

                var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    var row = new byte[width * 4];
                    for (var y = 0; y < height; y++)
                    {
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                        for (var x = 0; x < width; x++)
                        {
                            // The same conversion as FromFile, so this render matches the bake.
                            var luma = (int)(0.2126 * row[x * 4 + 2] + 0.7152 * row[x * 4 + 1] + 0.0722 * row[x * 4] + 0.5);
                            values[y * width + x] = (byte)(luma * row[x * 4 + 3] / 255);
                        }
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
            }

            values = Process(values, width, height, invert, BlurRadius(blur, Math.Min(width, height)));

            var rendered = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var output = rendered.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[width * 4];
                for (var y = 0; y < height; y++)
                {
                    for (var x = 0; x < width; x++)
                    {
                        var g = values[y * width + x];
                        row[x * 4] = g;
                        row[x * 4 + 1] = g;
                        row[x * 4 + 2] = g;
                        // Opaque, so the grey shows as it is rather than fading out.
                        row[x * 4 + 3] = 255;
                    }
                    Marshal.Copy(row, 0, IntPtr.Add(output.Scan0, y * output.Stride), row.Length);
                }
            }
            finally
            {
                rendered.UnlockBits(output);
            }

            return rendered;
        }

        /// <summary>
        /// Bilinear sample of coverage at a normalized position: stamp space, -1..1 both axes. Outside
        /// the image is 0 rather than clamped, so the mask shapes the stamp instead of smearing its edge
        /// pixels across the whole footprint.
        /// </summary>
        public double Sample(double nx, double ny)
        {
            // -1 maps to pixel 0 and 1 to Width - 1. On a 101-pixel-wide mask, nx = 0 gives fx =
            // 50.
            var fx = (nx * 0.5 + 0.5) * (Width - 1);
            var fy = (ny * 0.5 + 0.5) * (Height - 1);

            // Up to half a pixel beyond the outermost centres is still sampled, with clamping;
            // further out is 0.
            if (fx < -0.5 || fy < -0.5 || fx > Width - 0.5 || fy > Height - 0.5)
            {
                return 0;
            }

            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            var tx = fx - x0;
            var ty = fy - y0;
            int x1 = x0 + 1, y1 = y0 + 1;

            // Neighbours past the last pixel are clamped, so the half-pixel border repeats the
            // edge.
            x0 = x0 < 0 ? 0 : (x0 >= Width ? Width - 1 : x0);
            y0 = y0 < 0 ? 0 : (y0 >= Height ? Height - 1 : y0);
            x1 = x1 < 0 ? 0 : (x1 >= Width ? Width - 1 : x1);
            y1 = y1 < 0 ? 0 : (y1 >= Height ? Height - 1 : y1);

            double v00 = _values[y0 * Width + x0];
            double v10 = _values[y0 * Width + x1];
            double v01 = _values[y1 * Width + x0];
            double v11 = _values[y1 * Width + x1];

            var v0 = v00 + (v10 - v00) * tx;
            var v1 = v01 + (v11 - v01) * tx;
            // Normalised to 0..1.
            return (v0 + (v1 - v0) * ty) / 255.0;
        }
    }
}
