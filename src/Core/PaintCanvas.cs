using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Rhino.Display;

namespace UVPaint.Core;

/// <summary>
/// A writable 32-bit working image that paint goes into, published to the
/// display through a TextureCache bitmap.
/// </summary>
public sealed class PaintCanvas : IDisposable
{
    /// <summary>
    /// All pixel, history and dirty-rectangle state is changed under this lock. SyncRoot hands out
    /// the same object, so callers can hold it across a texture build.
    /// </summary>
    private readonly object _sync = new object();

    /// <summary>
    /// The dirty rectangle is inclusive at both ends and counts as empty while min exceeds max.
    /// ClearDirty sets int.MaxValue and int.MinValue so the first MarkDirty takes its values
    /// outright.
    /// </summary>
    private int _dirtyMinX;
    private int _dirtyMinY;
    private int _dirtyMaxX;
    private int _dirtyMaxY;

    public PaintCanvas(int width, int height, string cacheName)
    {
        Width = width;
        Height = height;
        // A unique key, so several canvases layer cleanly in one viewport.
        CacheName = cacheName + "_" + Guid.NewGuid().ToString("N");
        // Four bytes per pixel in B, G, R, A order, with rows packed and no padding, so pixel (x,
        // y) starts at (y * Width + x) * 4. A 2048 by 2048 canvas holds 16,777,216 bytes.
        Pixels = new byte[width * height * 4];
        Bitmap = new Bitmap(
            width,
            height,
            PixelFormat.Format32bppArgb);
        // Starts empty, so nothing is published until something marks a region.
        ClearDirty();
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>The paint buffer.</summary>
    public byte[] Pixels { get; }

    /// <summary>The TextureCache key this canvas publishes under.</summary>
    public string CacheName { get; }

    /// <summary>The bitmap published to the texture cache.</summary>
    public Bitmap Bitmap { get; }

    /// <summary>Held while the texture is built, so strokes do not interleave.</summary>
    public object SyncRoot => _sync;

    /// Adds weighted paint to a backdrop byte, clamped at 255.
    private static byte Add(byte under, byte paint, double weight)
    {
        // The weighted paint is rounded to nearest before it is added. Paint 200 at weight 0.5
        // adds 100, and 180 under plus 100 clamps to 255.
        var sum = under + (int)(paint * weight + 0.5);
        return sum > 255 ? (byte)255 : (byte)sum;
    }

    /// <summary>
    /// Shows the work composited over its own source, so paint is authored on
    /// top of the existing material rather than replacing it.
    /// </summary>
    public void SetBackdrop(Image? backdrop, double weight)
    {
        lock (_sync)
        {
            // The weight is clamped to 0..1, so an out-of-range value is accepted rather than
            // rejected.
            _paintWeight = Math.Max(0, Math.Min(1, weight));
            if (backdrop == null)
            {
                _backdrop = null;
            }
            else
            {
                // The backdrop is resampled to the canvas size so its bytes index exactly like
                // Pixels.
                using var flat = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(flat))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(backdrop, new Rectangle(0, 0, Width, Height));
                }

                _backdrop = ReadPixels(flat, out _, out _);
            }

            // A backdrop change alters every composited pixel, so the whole map must be
            // republished.
            MarkAllDirty();
        }
    }

    private byte[]? _backdrop;

    private double _paintWeight = 1d;

    /// <summary>True when the texture carries its own backdrop.</summary>
    public bool HasBackdrop => _backdrop != null;

    /// <summary>
    /// The texture is used as it is rather than laid over a backdrop. True
    /// for normal and height maps, whose every byte is data rather than paint.
    /// </summary>
    public bool RawTexture
    {
        get { lock (_sync) return _rawTexture; }
        set
        {
            lock (_sync)
            {
                // Setting the same value again does not force a full republish.
                if (_rawTexture == value) { return; }
                _rawTexture = value;
                MarkAllDirty();
            }
        }
    }

    private bool _rawTexture;

    /// <summary>
    /// The work as the stroke found it. One stroke paints from this into the
    /// live paint, so it shows as you drag and releasing costs no more than
    /// the drag did.
    /// </summary>
    public byte[]? StrokeBase { get; private set; }

    /// <summary>
    /// How much of the stroke each pixel has had, so a pixel the brush
    /// crosses twice keeps the stronger of the two marks rather than both.
    /// </summary>
    public byte[]? StrokeAlpha { get; private set; }

    public void BeginStrokePaint()
    {
        lock (_sync)
        {
            // The buffers are reused between strokes and reallocated only when the canvas size no
            // longer matches.
            if (StrokeBase == null || StrokeBase.Length != Pixels.Length)
            {
                StrokeBase = new byte[Pixels.Length];
            }

            Buffer.BlockCopy(Pixels, 0, StrokeBase, 0, Pixels.Length);

            // StrokeAlpha holds one byte per pixel, not four.
            var size = Width * Height;
            if (StrokeAlpha == null || StrokeAlpha.Length != size)
            {
                StrokeAlpha = new byte[size];
            }

            // Every stroke starts with zero coverage everywhere.
            Array.Clear(StrokeAlpha, 0, size);
        }
    }

    /// <summary>
    /// The seed, kept for the whole session so anything can be erased back
    /// to it rather than to white. Erase is the UV brush with the seed as
    /// its source.
    /// </summary>
    public byte[]? Original { get; private set; }

    /// <summary>Strokes held for undo.</summary>
    public int UndoDepth { get { lock (_sync) return _strokes.Count; } }
    /// <summary>Strokes undone and still redoable.</summary>
    public int RedoDepth { get { lock (_sync) return _redos.Count; } }
    // Each stroke keeps its tiles keyed by tile index, so the common small
    // stroke carries only the tiles it touched rather than the whole map.
    private const int UndoTile = 256;
    private const int MaxUndoStrokes = 24;

    private readonly List<Dictionary<int, byte[]>> _strokes =
        new List<Dictionary<int, byte[]>>();

    private readonly List<Dictionary<int, byte[]>> _redos =
        new List<Dictionary<int, byte[]>>();

    public void BeginStrokeHistory()
    {
        lock (_sync)
        {
            _recording = new Dictionary<int, byte[]>();
        }
    }

    private Dictionary<int, byte[]>? _recording;

    /// <summary>
    /// Copies the tiles a pixel range is about to change, before the edit.
    /// </summary>
    public void RecordForUndo(int minX, int minY, int maxX, int maxY)
    {
        if (_recording == null) { return; }

        // Tiles per row are rounded up, so a partial tile at the right edge gets its own index. A
        // 1000-wide canvas has 4 per row, and index = ty * 4 + tx.
        var perRow = (Width + UndoTile - 1) / UndoTile;
        // The range is clamped to the canvas before tiling, so a brush partly off the edge records
        // only tiles that exist.
        var tx0 = Math.Max(0, minX) / UndoTile;
        var ty0 = Math.Max(0, minY) / UndoTile;
        var tx1 = Math.Min(Width - 1, maxX) / UndoTile;
        var ty1 = Math.Min(Height - 1, maxY) / UndoTile;

        for (var ty = ty0; ty <= ty1; ty++)
        {
            for (var tx = tx0; tx <= tx1; tx++)
            {
                var index = ty * perRow + tx;
                // Only the first copy of a tile in a stroke is kept, and it holds the pixels as
                // they were before any of this stroke's edits.
                if (_recording.ContainsKey(index)) { continue; }

                var left = tx * UndoTile;
                var top = ty * UndoTile;
                // Edge tiles are cut to what remains. On a 1000-wide canvas the last column starts
                // at 768 and is 232 wide.
                var w = Math.Min(UndoTile, Width - left);
                var h = Math.Min(UndoTile, Height - top);

                var copy = new byte[w * h * 4];
                for (var row = 0; row < h; row++)
                {
                    // The copy goes row by row because a tile's rows are not contiguous in Pixels.
                    Buffer.BlockCopy(
                        Pixels, ((top + row) * Width + left) * 4,
                        copy, row * w * 4, w * 4);
                }

                _recording[index] = copy;
            }
        }
    }

    public void EndStrokeHistory()
    {
        lock (_sync)
        {
            // A stroke that recorded no tiles adds no undo step and leaves redo intact.
            if (_recording != null && _recording.Count > 0)
            {
                _strokes.Add(_recording);
                // Once more than 24 strokes are held, the oldest are dropped first.
                while (_strokes.Count > MaxUndoStrokes)
                {
                    _strokes.RemoveAt(0);
                }
                // A new stroke after an undo makes the old redos unreachable.
                _redos.Clear();
            }

            _recording = null;
        }
    }

    public bool UndoStroke()
    {
        lock (_sync)
        {
            if (_strokes.Count == 0) { return false; }

            // Swap writes the saved tiles back and returns what they replaced, which becomes the
            // redo entry.
            var saved = _strokes[_strokes.Count - 1];
            _strokes.RemoveAt(_strokes.Count - 1);
            _redos.Add(Swap(saved));
            // Redo is capped at the same depth as undo.
            while (_redos.Count > MaxUndoStrokes) { _redos.RemoveAt(0); }
            return true;
        }
    }

    public bool RedoStroke()
    {
        lock (_sync)
        {
            if (_redos.Count == 0) { return false; }

            var saved = _redos[_redos.Count - 1];
            _redos.RemoveAt(_redos.Count - 1);
            _strokes.Add(Swap(saved));
            while (_strokes.Count > MaxUndoStrokes) { _strokes.RemoveAt(0); }
            return true;
        }
    }

    /// <summary>
    /// Replaces the current pixels with the stored ones and returns the pixels
    /// they replaced, so one history slot serves both directions.
    /// </summary>
    private Dictionary<int, byte[]> Swap(Dictionary<int, byte[]> tiles)
    {
        // This must match the tiling in RecordForUndo, so that a key maps back to the same
        // rectangle.
        var perRow = (Width + UndoTile - 1) / UndoTile;
        var swapped = new Dictionary<int, byte[]>(tiles.Count);

        foreach (var entry in tiles)
        {
            var left = (entry.Key % perRow) * UndoTile;
            var top = (entry.Key / perRow) * UndoTile;
            var w = Math.Min(UndoTile, Width - left);
            var h = Math.Min(UndoTile, Height - top);

            var current = new byte[w * h * 4];
            for (var row = 0; row < h; row++)
            {
                var at = ((top + row) * Width + left) * 4;
                Buffer.BlockCopy(Pixels, at, current, row * w * 4, w * 4);
                // The current row is read out before the saved row is written over it.
                Buffer.BlockCopy(entry.Value, row * w * 4, Pixels, at, w * 4);
            }

            swapped[entry.Key] = current;
            // Each restored tile is marked dirty so the next Publish pushes it.
            MarkDirty(left, top, left + w - 1, top + h - 1);
        }

        return swapped;
    }

    public void ClearStrokeHistory()
    {
        lock (_sync)
        {
            _strokes.Clear();
            _redos.Clear();
            _recording = null;
        }
    }

    /// <summary>
    /// Keeps a closer copy of the seed for erasing. The working seed may be
    /// a coarse thumbnail.
    /// </summary>
    public void SetEraseBase(Image? original)
    {
        if (original == null)
        {
            return;
        }

        lock (_sync)
        {
            using var resized = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(resized))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(original, new Rectangle(0, 0, Width, Height));
            }

            var pixels = ReadPixels(resized, out _, out _);
            // The result is kept only when it matches the canvas byte length. Otherwise the
            // previous Original stays.
            if (pixels != null && pixels.Length == Pixels.Length)
            {
                Original = pixels;
            }
        }
    }

    /// <summary>
    /// A bitmap of what erasing restores the channel to at a texel: the
    /// seed's own value, so a painted spot comes back as the model shows
    /// itself rather than a flat colour. Null until a seed exists.
    /// </summary>
    public Bitmap? CreateEraseBaseSnapshot()
    {
        lock (_sync)
        {
            var source = Original;
            // This is also null when the seed no longer matches the canvas size.
            if (source == null || source.Length != Pixels.Length)
            {
                return null;
            }

            var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            var rect = new Rectangle(0, 0, Width, Height);
            var data = bitmap.LockBits(
                rect,
                ImageLockMode.WriteOnly,
                PixelFormat.Format32bppArgb);

            try
            {
                for (var y = 0; y < Height; y++)
                {
                    // The copy goes row by row because the bitmap's stride may exceed Width * 4.
                    Marshal.Copy(
                        source,
                        y * Width * 4,
                        new IntPtr(data.Scan0.ToInt64() + y * data.Stride),
                        Width * 4);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            return bitmap;
        }
    }

    /// <summary>
    /// Keeps the seed pixels as the erase base. Call this when the seed is
    /// replaced; normal paint strokes must not move the erase base.
    /// </summary>
    private void RememberSeed()
    {
        // This is a copy, so later strokes on Pixels leave the erase base unchanged.
        Original = (byte[])Pixels.Clone();
        MarkAllDirty();
    }

    private void ClearDirty()
    {
        _dirtyMinX = int.MaxValue;
        _dirtyMinY = int.MaxValue;
        _dirtyMaxX = int.MinValue;
        _dirtyMaxY = int.MinValue;
    }

    public bool HasDirty => _dirtyMinX <= _dirtyMaxX;

    /// <summary>
    /// This grows the rectangle to include the given one and never shrinks it until ClearDirty.
    /// Values outside the canvas are allowed; Publish clamps them.
    /// </summary>
    public void MarkDirty(int minX, int minY, int maxX, int maxY)
    {
        if (minX < _dirtyMinX) { _dirtyMinX = minX; }
        if (minY < _dirtyMinY) { _dirtyMinY = minY; }
        if (maxX > _dirtyMaxX) { _dirtyMaxX = maxX; }
        if (maxY > _dirtyMaxY) { _dirtyMaxY = maxY; }
    }

    public void MarkAllDirty()
    {
        MarkDirty(0, 0, Width - 1, Height - 1);
    }

    /// <summary>
    /// Loads the seed through the pixels' UV mapping, so the texture the model
    /// already uses appears in place rather than smeared over the whole image.
    /// An identity mapping is a stretch-to-fit copy.
    /// </summary>
    public void Seed(Image? source, UvTransform mapping)
    {
        if (source == null)
        {
            // A missing or unreadable source seeds plain white.
            Seed(Color.White);
            return;
        }

        var sourcePixels = ReadPixels(
            source,
            out var sourceWidth,
            out var sourceHeight);

        if (sourcePixels == null || sourceWidth == 0 || sourceHeight == 0)
        {
            Seed(Color.White);
            return;
        }

        // An identity mapping on a same-size source needs no resampling, so the bytes are copied
        // as they are.
        if (mapping.IsIdentity &&
            sourceWidth == Width && sourceHeight == Height)
        {
            lock (_sync)
            {
                Buffer.BlockCopy(
                    sourcePixels, 0, Pixels, 0,
                    Math.Min(sourcePixels.Length, Pixels.Length));
                RememberSeed();
            }
            return;
        }

        // Per-pixel: each canvas row is independent, so the seed is mapped
        // across all cores.
        var rotated = Math.Abs(mapping.Rotation) > 1e-9;
        var cos = Math.Cos(mapping.Rotation);
        var sin = Math.Sin(mapping.Rotation);

        lock (_sync)
        {
            Parallel.For(0, Height, y =>
            {
                // v runs bottom-up, so row 0 sits at the top where v is near 1. Sampling at pixel
                // centres (+0.5) keeps a same-size map from shifting by half a pixel.
                var v = 1.0 - ((y + 0.5) / Height);

                for (var x = 0; x < Width; x++)
                {
                    var u = ((x + 0.5) / Width) * mapping.RepeatU;
                    var vRep = v * mapping.RepeatV;

                    if (rotated)
                    {
                        // Turns the repeated pattern about the UV origin.
                        var ru = (u * cos) - (vRep * sin);
                        vRep = (u * sin) + (vRep * cos);
                        u = ru;
                    }

                    // The offset is applied after repeat and rotation, so it is not itself scaled
                    // or turned.
                    u += mapping.OffsetU;
                    vRep += mapping.OffsetV;

                    // Each iteration writes only its own four bytes of Pixels, which is what lets
                    // rows run in parallel.
                    SampleBilinear(
                        sourcePixels,
                        sourceWidth,
                        sourceHeight,
                        u,
                        vRep,
                        Pixels,
                        ((y * Width) + x) * 4);
                }
            });

            // The mapped seed becomes the erase base.
            RememberSeed();
        }
    }

    /// <summary>
    /// Reads an image as 32-bit ARGB rows, copying directly when it already
    /// has that format and redrawing it into one otherwise.
    /// </summary>
    private static byte[]? ReadPixels(Image source, out int width, out int height)
    {
        width = source.Width;
        height = source.Height;
        // An image with no area yields null, which Seed treats as white.
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        // A 32-bit ARGB bitmap is read straight from its locked bits, skipping a redraw.
        if (source is Bitmap direct &&
            direct.PixelFormat == PixelFormat.Format32bppArgb)
        {
            var directPixels = new byte[width * height * 4];
            var rect = new Rectangle(0, 0, width, height);
            var lockedData = direct.LockBits(
                rect,
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);

            try
            {
                for (var y = 0; y < height; y++)
                {
                    // The copy goes row by row because Stride may be padded beyond width * 4.
                    Marshal.Copy(
                        new IntPtr(lockedData.Scan0.ToInt64() +
                                   (y * lockedData.Stride)),
                        directPixels,
                        y * width * 4,
                        width * 4);
                }
            }
            finally
            {
                direct.UnlockBits(lockedData);
            }

            return directPixels;
        }

        using var staged = new Bitmap(
            width,
            height,
            PixelFormat.Format32bppArgb);

        using (var graphics = Graphics.FromImage(staged))
        {
            // Nearest-neighbour with a half-pixel offset converts the format at the same size
            // without blurring or shifting pixels.
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(source, new Rectangle(0, 0, width, height));
        }

        var stagedPixels = new byte[width * height * 4];
        var stagedRect = new Rectangle(0, 0, width, height);
        var stagedData = staged.LockBits(
            stagedRect,
            ImageLockMode.ReadOnly,
            PixelFormat.Format32bppArgb);

        try
        {
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(
                    new IntPtr(stagedData.Scan0.ToInt64() +
                               (y * stagedData.Stride)),
                    stagedPixels,
                    y * width * 4,
                    width * 4);
            }
        }
        finally
        {
            staged.UnlockBits(stagedData);
        }

        return stagedPixels;
    }

    private static void SampleBilinear(
        byte[] source,
        int width,
        int height,
        double u,
        double v,
        byte[] destination,
        int destinationIndex)
    {
        const double mapFloorOffset = -0.5;

        // This turns UV into texel space with pixel centres at .5. With u = 0.5 on a 4-wide image,
        // sampleU is 1.5, so x0 = 1, x1 = 2 and tx = 0.5.
        var sampleU = (u * width) + mapFloorOffset;
        // V is flipped because v grows upwards while image rows grow downwards.
        var sampleV = (1.0 - v) * height + mapFloorOffset;
        var x0 = (int)Math.Floor(sampleU);
        var y0 = (int)Math.Floor(sampleV);
        var tx = sampleU - x0;
        var ty = sampleV - y0;

        // Wrapping makes sampling tile, so UVs outside 0..1 repeat the image and edge texels blend
        // with the opposite side.
        var x1 = Wrap(x0 + 1, width);
        var y1 = Wrap(y0 + 1, height);
        x0 = Wrap(x0, width);
        y0 = Wrap(y0, height);

        var p00 = ((y0 * width) + x0) * 4;
        var p10 = ((y0 * width) + x1) * 4;
        var p01 = ((y1 * width) + x0) * 4;
        var p11 = ((y1 * width) + x1) * 4;
        const int alpha = 3;

        var inv_tx = 1.0 - tx;
        var inv_ty = 1.0 - ty;
        var w00 = inv_tx * inv_ty;
        var w10 = tx * inv_ty;
        var w01 = inv_tx * ty;
        var w11 = tx * ty;

        // Only B, G and R are interpolated. Alpha is always written as 255, so a transparent
        // source seeds solid.
        for (var channel = 0; channel < 3; channel++)
        {
            var value =
                (source[p00 + channel] * w00) +
                (source[p10 + channel] * w10) +
                (source[p01 + channel] * w01) +
                (source[p11 + channel] * w11);

            // The value is clamped to 0..255 and rounded to nearest.
            destination[destinationIndex + channel] =
                (byte)(value <= 0 ? 0 : (value >= 255 ? 255 : value + 0.5));
        }

        destination[destinationIndex + alpha] = 255;
    }

    private static int Wrap(int value, int size)
    {
        // The C# remainder keeps the sign of the dividend, so -1 % 4 is -1, and adding size gives
        // 3.
        var wrapped = value % size;
        return wrapped < 0 ? wrapped + size : wrapped;
    }

    public void Seed(Color color)
    {
        lock (_sync)
        {
            // The byte order is B, G, R, A, matching Format32bppArgb in memory.
            for (var i = 0; i < Pixels.Length; i += 4)
            {
                Pixels[i + 0] = color.B;
                Pixels[i + 1] = color.G;
                Pixels[i + 2] = color.R;
                Pixels[i + 3] = 255;
            }
            RememberSeed();
        }
    }

    /// <summary>
    /// Pushes painted pixels into the TextureCache bitmap. The cache holds one
    /// bitmap per key; the viewport creates its texture from it on the next
    /// draw. Returns true when there was something to publish.
    /// </summary>
    public bool Publish()
    {
        lock (_sync)
        {
            if (!HasDirty)
            {
                return false;
            }

            // Dirty marks may lie outside the canvas, so they are clamped here.
            var minX = Math.Max(0, _dirtyMinX);
            var minY = Math.Max(0, _dirtyMinY);
            var maxX = Math.Min(Width - 1, _dirtyMaxX);
            var maxY = Math.Min(Height - 1, _dirtyMaxY);
            ClearDirty();

            // A dirty area wholly outside the canvas publishes nothing, though its marks are
            // already cleared.
            if (maxX < minX || maxY < minY)
            {
                return false;
            }

            var rect = new Rectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);

            if (SubRectLocks)
            {
                // Locks just the changed rectangle of the shared bitmap.
                PublishLocked(rect, rect);
            }
            else if (!PublishStaged(rect))
            {
                // Without sub-rectangle locks, or when staging declines, the whole bitmap is
                // locked and only the rectangle's rows are written, at their offset inside it.
                PublishLocked(rect, new Rectangle(0, 0, Width, Height));
            }
        }

        // The bitmap object is stable; subscribers rebuild their GPU copy.
        return TextureCache.Set(CacheName, Bitmap);
    }

    /// <summary>
    /// Null until the first probe. The result is then cached and shared by every canvas.
    /// </summary>
    private static bool? _subRectLocks;

    /// <summary>
    /// True where a sub-rectangle lock works, so a small stroke need not copy
    /// the whole map. Decided by trying once; false keeps the proven path.
    /// </summary>
    private static bool SubRectLocks
    {
        get
        {
            if (!_subRectLocks.HasValue)
            {
                // The probe writes one pixel at the lock's origin (1, 1), then checks that it
                // landed there and not at (0, 0).
                using var probe = new Bitmap(4, 4, PixelFormat.Format32bppArgb);
                try
                {
                    var data = probe.LockBits(
                        new Rectangle(1, 1, 2, 2),
                        ImageLockMode.WriteOnly,
                        PixelFormat.Format32bppArgb);
                    Marshal.WriteInt32(data.Scan0, -1);
                    probe.UnlockBits(data);
                    // Some GDI+ builds take the lock but write it back at the bitmap's origin.
                    _subRectLocks = probe.GetPixel(1, 1).ToArgb() == -1 && probe.GetPixel(0, 0).ToArgb() == 0;
                }
                catch
                {
                    // Any failure during the probe keeps the full-bitmap lock path.
                    _subRectLocks = false;
                }
            }

            return _subRectLocks.Value;
        }
    }

    /// <summary>
    /// Locks the shared bitmap, paints the rectangle's rows straight into it,
    /// and releases it before anything else touches the object.
    /// </summary>
    private void PublishLocked(Rectangle rect, Rectangle locked)
    {
        var data = Bitmap.LockBits(
            locked,
            ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            // This is the rectangle's offset inside the locked area. It is zero when the rectangle
            // itself was locked, and rect.Y rows plus rect.X pixels in when the whole bitmap was.
            var origin = data.Scan0 + ((rect.Y - locked.Y) * data.Stride) + ((rect.X - locked.X) * 4);
            ComposeRows(rect, origin, data.Stride);
        }
        finally
        {
            Bitmap.UnlockBits(data);
        }
    }

    private Bitmap? _staging;

    /// <summary>
    /// Composes the rectangle off-screen and copies it in one blit, without
    /// locking the bitmap the viewport may be uploading at that moment.
    /// </summary>
    private bool PublishStaged(Rectangle rect)
    {
        // Only a small, opaque edit is staged; anything else locks the whole
        // bitmap instead.
        if ((long)rect.Width * rect.Height * 2 > (long)Width * Height)
        {
            // The long products cannot overflow. On a 1024 by 1024 map, a 725 by 725 edit returns
            // here, while 724 by 724 goes on.
            return false;
        }

        if (!RowsOpaque(rect))
        {
            return false;
        }

        if (_staging == null ||
            _staging.Width < rect.Width || _staging.Height < rect.Height)
        {
            // Staging grows in steps of 256, capped at the canvas size, so a slowly growing stroke
            // does not reallocate every frame. A 300 by 40 edit gets 512 by 256 on a large enough
            // canvas.
            var stagingWidth = Math.Min(Width, ((rect.Width + 255) / 256) * 256);
            var stagingHeight = Math.Min(Height, ((rect.Height + 255) / 256) * 256);
            // The old staging bitmap is disposed only when it is too small.
            _staging?.Dispose();
            _staging = new Bitmap(stagingWidth, stagingHeight, PixelFormat.Format32bppArgb);
        }

        var full = new Rectangle(0, 0, _staging.Width, _staging.Height);
        var data = _staging.LockBits(
            full,
            ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            // Only the top-left rect.Width by rect.Height of the staging bitmap is filled, and
            // only that part is drawn below.
            ComposeRows(rect, data.Scan0, data.Stride);
        }
        finally
        {
            _staging.UnlockBits(data);
        }

        using (var graphics = Graphics.FromImage(Bitmap))
        {
            // SourceCopy replaces the destination pixels instead of blending over them, and
            // nearest-neighbour with a half-pixel offset keeps the 1:1 copy exact.
            graphics.CompositingMode = CompositingMode.SourceCopy;
            graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(
                _staging,
                rect,
                new Rectangle(0, 0, rect.Width, rect.Height),
                GraphicsUnit.Pixel);
        }

        return true;
    }

    /// <summary>True when nothing in the rectangle is see-through.</summary>
    private bool RowsOpaque(Rectangle rect)
    {
        // Composited output always has alpha 255, so no scan is needed.
        if (_backdrop != null && !_rawTexture)
        {
            return true;
        }

        for (var row = rect.Y; row < rect.Bottom; row++)
        {
            // Offset 3 is each pixel's alpha byte.
            var at = (row * Width + rect.X) * 4 + 3;
            var end = at + rect.Width * 4;
            for (; at < end; at += 4)
            {
                if (Pixels[at] != 255)
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>Copies (and, over a backdrop, composites) the rectangle's rows to the destination.</summary>
    private void ComposeRows(Rectangle rect, IntPtr origin, int stride)
    {
        var bytesWide = rect.Width * 4;

        // Raw textures and canvases without a backdrop are copied byte for byte, alpha included.
        if (_backdrop == null || _rawTexture)
        {
            for (var r = 0; r < rect.Height; r++)
            {
                var fromIndex = ((rect.Y + r) * Width + rect.X) * 4;
                Marshal.Copy(Pixels, fromIndex, origin + (r * stride), bytesWide);
            }

            return;
        }

        // Over a backdrop the paint is added to the backdrop by its weight,
        // so the existing base shows through while authoring.
        var weight = _paintWeight;
        // The composited row is built in this reusable buffer because Marshal.Copy needs a managed
        // source.
        var row = new byte[bytesWide];

        for (var r = 0; r < rect.Height; r++)
        {
            var fromIndex = ((rect.Y + r) * Width + rect.X) * 4;

            for (var i = 0; i < bytesWide; i += 4)
            {
                var source = fromIndex + i;
                row[i + 0] = Add(_backdrop[source + 0], Pixels[source + 0], weight);
                row[i + 1] = Add(_backdrop[source + 1], Pixels[source + 1], weight);
                row[i + 2] = Add(_backdrop[source + 2], Pixels[source + 2], weight);
                // Composited pixels are always opaque.
                row[i + 3] = 255;
            }

            Marshal.Copy(row, 0, origin + (r * stride), bytesWide);
        }
    }

    /// <summary>A standalone copy of the canvas.</summary>
    public Bitmap CreateSnapshot()
    {
        var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
        var rect = new Rectangle(0, 0, Width, Height);
        var data = bitmap.LockBits(
            rect,
            ImageLockMode.WriteOnly,
            PixelFormat.Format32bppArgb);
        try
        {
            // Only the read of Pixels is locked, because the new bitmap is not visible to anyone
            // until it is returned.
            lock (_sync)
            {
                for (var y = 0; y < Height; y++)
                {
                    var dst = data.Scan0 + (y * data.Stride);
                    Marshal.Copy(Pixels, y * Width * 4, dst, Width * 4);
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    public void Dispose()
    {
        // The cache entry is removed before the bitmap it refers to is disposed.
        TextureCache.Remove(CacheName);
        _staging?.Dispose();
        Bitmap.Dispose();
    }
}
