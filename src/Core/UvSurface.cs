/*
 * Samples a mesh's texture layout into a grid of model-space positions the size of the painting
 * canvas, capped at MaxSide per side, so that each canvas pixel can be mapped back to a point on
 * the model. Build rasterises every UV triangle into parallel x/y/z arrays, copies the covered
 * mask into _onFace, spreads positions outward into a gutter, and writes Nowhere into every texel
 * still left empty. It then builds a spatial hash over the filled texels. FartherThan, RowBase,
 * PositionAt, At and OnFace read the grid by scaling canvas coordinates down and clamping them.
 * NearCanvas uses the hash to find texels near a 3D point and expands each one back into canvas
 * pixels.
 */
using Rhino;
using Rhino.Geometry;

namespace UVPaint.Core;

/// <summary>
/// The model's own parameterisation, sampled onto the painting canvas. For every pixel of the
/// canvas we store where that point is on the model, which makes it possible to refuse a stroke
/// simply because the 3D points under consecutive pixels are far apart: the signature of a seam.
///
/// The table runs at most <see cref="MaxSide"/> across.
/// </summary>
internal sealed class UvSurface
{
    /// <summary>
    /// Parallel row-major arrays of Width * Height entries, indexed as row * Width + column; texels
    /// beyond the gutter hold Nowhere in all three.
    /// </summary>
    private readonly float[] _x;
    private readonly float[] _y;
    private readonly float[] _z;
    /// <summary>
    /// Copied before Spread runs, so gutter texels are false here even though they hold a position.
    /// </summary>
    private readonly bool[] _onFace;
    /// <summary>
    /// Grid size over canvas size, at most 1: a 4096-wide canvas gets a 2048-wide grid and a scale
    /// of 0.5, so canvas x 1001 reads texel 500.
    /// </summary>
    private readonly double _scaleX;
    private readonly double _scaleY;

    // The same mesh, indexed by where its points are in space instead of by mapping coordinate.
    private ushort[] _mapX;
    private ushort[] _mapY;
    /// <summary>
    /// Offsets from a counting sort, one longer than the bucket count: the items of bucket b are
    /// _cellItems[_cellStart[b]] up to, but not including, _cellStart[b + 1]. Both stay null when
    /// the bounds are degenerate, which disables NearCanvas.
    /// </summary>
    private int[] _cellStart;
    private int[] _cellItems;
    /// <summary>
    /// Edge length of one cubic hash cell, and the bucket count, a power of two no smaller than the
    /// texel count.
    /// </summary>
    private double _cell;
    private int _buckets;

    private const int MaxSide = 2048;
    private const int GutterRings = 12;
    /// <summary>
    /// Used as a position for texels with no face behind it; its squared distance from any real
    /// point is about 9e36, so FartherThan reports those texels as far for any practical limit.
    /// </summary>
    internal const float Nowhere = 3e18f;

    public int Width { get; }
    public int Height { get; }

    private UvSurface(float[] x, float[] y, float[] z, bool[] onFace, int width, int height,
                      int canvasWidth, int canvasHeight)
    {
        _x = x; _y = y; _z = z; _onFace = onFace;
        Width = width; Height = height;
        _scaleX = (double)width / canvasWidth;
        _scaleY = (double)height / canvasHeight;
    }

    public bool FartherThan(int canvasX, int canvasY, Point3d from, double limitSquared) =>
        FartherThan(RowBase(canvasY), canvasX, from.X, from.Y, from.Z, limitSquared);

    /// <summary>
    /// Lets a caller testing a whole pixel row hoist its own half of the arithmetic out of the
    /// loop.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public int RowBase(int canvasY)
    {
        // Rows past either edge clamp to the first or last grid row instead of indexing outside
        // the arrays.
        int rowY = (int)(canvasY * _scaleY);
        if (rowY < 0) rowY = 0; else if (rowY >= Height) rowY = Height - 1;
        return rowY * Width;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool FartherThan(int rowBase, int canvasX, double fromX, double fromY, double fromZ,
                            double limitSquared)
    {
        // Uses the same clamped scaling as MapIndex; rowBase must come from RowBase on this same
        // instance for the index to be valid.
        int sampleX = (int)(canvasX * _scaleX);
        if (sampleX < 0) sampleX = 0; else if (sampleX >= Width) sampleX = Width - 1;

        int i = rowBase + sampleX;
        double dx = _x[i] - fromX, dy = _y[i] - fromY, dz = _z[i] - fromZ;
        // Compares squared distances, so callers pass the limit already squared and no square root
        // is taken.
        return dx * dx + dy * dy + dz * dz > limitSquared;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void PositionAt(int canvasX, int canvasY, out double x, out double y, out double z)
    {
        int i = MapIndex(canvasX, canvasY);
        x = _x[i]; y = _y[i]; z = _z[i];
    }

    /// <summary>
    /// True if this texel lies inside the UV shell drawn for the canvas rather than in the
    /// gutter spread around it.
    /// </summary>
    public bool OnFace(int canvasX, int canvasY) => _onFace[MapIndex(canvasX, canvasY)];

    public Point3d At(int canvasX, int canvasY)
    {
        int i = MapIndex(canvasX, canvasY);
        return new Point3d(_x[i], _y[i], _z[i]);
    }

    /// <summary>
    /// Shared by PositionAt, OnFace and At: scales each canvas coordinate down by truncation, then
    /// clamps it into the grid.
    /// </summary>
    private int MapIndex(int canvasX, int canvasY)
    {
        int sampleX = (int)(canvasX * _scaleX), sampleY = (int)(canvasY * _scaleY);
        if (sampleX < 0) sampleX = 0; else if (sampleX >= Width) sampleX = Width - 1;
        if (sampleY < 0) sampleY = 0; else if (sampleY >= Height) sampleY = Height - 1;
        return sampleY * Width + sampleX;
    }

    /// <summary>
    /// The canvas pixels whose model points lie within <paramref name="radius"/> of
    /// <paramref name="centre"/>, packed as y &lt;&lt; 16 | x. Pixels inside the skip
    /// rectangle are left out.
    /// </summary>
    public void NearCanvas(Point3d centre, double radius, int canvasWidth, int canvasHeight,
                           List<int> into, int skipX0 = 0, int skipY0 = 0, int skipX1 = -1, int skipY1 = -1)
    {
        into.Clear();
        // An empty list results when there is no spatial index or the radius is zero or negative.
        if (_cellStart is null || radius <= 0.0) return;

        double radiusSquared = radius * radius;
        // Inclusive range of cells the search sphere's bounding box touches; with a cell size of
        // 1, centre x 2.5 and radius 1, cells 1 to 3 are visited.
        int x0 = (int)Math.Floor((centre.X - radius) / _cell);
        int x1 = (int)Math.Floor((centre.X + radius) / _cell);
        int y0 = (int)Math.Floor((centre.Y - radius) / _cell);
        int y1 = (int)Math.Floor((centre.Y + radius) / _cell);
        int z0 = (int)Math.Floor((centre.Z - radius) / _cell);
        int z1 = (int)Math.Floor((centre.Z + radius) / _cell);

        // Past any plausible dab: enumerating that many cells would walk the whole model.
        if ((long)(x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1) > 200_000) return;

        // Grid-to-canvas scale, the inverse of _scaleX and _scaleY, so each texel covers a block
        // at least one pixel wide.
        double scaleCanvasX = (double)canvasWidth / Width;
        double scaleCanvasY = (double)canvasHeight / Height;

        // The texels lying wholly inside the skip rectangle, so they can be passed over before
        // any distance is computed.
        bool skipping = skipX1 >= skipX0 && skipY1 >= skipY0 && _mapX is not null;
        int i0 = 0, i1 = -1, j0 = 0, j1 = -1;
        if (skipping)
        {
            // Texel i covers canvas pixels from i * s up to (i + 1) * s, so this keeps only texels
            // lying wholly inside the rectangle: with s = 2 and a skip span of 3 to 8, texels 2
            // and 3 (pixels 4 to 7) are skipped.
            i0 = (int)Math.Ceiling(skipX0 / scaleCanvasX);
            i1 = (int)Math.Floor((skipX1 + 1) / scaleCanvasX) - 1;
            j0 = (int)Math.Ceiling(skipY0 / scaleCanvasY);
            j1 = (int)Math.Floor((skipY1 + 1) / scaleCanvasY) - 1;
            // An empty texel range turns the early skip off; the per-pixel check further down
            // still excludes the rectangle.
            skipping = i1 >= i0 && j1 >= j0;
        }

        for (int gz = z0; gz <= z1; gz++)
        for (int gy = y0; gy <= y1; gy++)
        for (int gx = x0; gx <= x1; gx++)
        {
            // Collisions are possible, so every item in the bucket is filtered by distance and by
            // its true cell below.
            int bucket = Bucket(gx, gy, gz);
            for (int k = _cellStart[bucket]; k < _cellStart[bucket + 1]; k++)
            {
                int item = _cellItems[k];
                int mapX = _mapX[item], mapY = _mapY[item];

                if (skipping && mapX >= i0 && mapX <= i1 && mapY >= j0 && mapY <= j1) continue;

                double dx = _x[item] - centre.X, dy = _y[item] - centre.Y, dz = _z[item] - centre.Z;
                if (dx * dx + dy * dy + dz * dz > radiusSquared) continue;

                // Different cells can share a bucket; only points of this cell count here.
                if (CellOf(_x[item], _y[item], _z[item]) != Key(gx, gy, gz)) continue;

                // Canvas rectangle covered by this texel, widened to at least one pixel and
                // clipped to the canvas's right and bottom edges.
                int rectX = (int)(mapX * scaleCanvasX), rectX2 = (int)((mapX + 1) * scaleCanvasX);
                int rectY = (int)(mapY * scaleCanvasY), rectY2 = (int)((mapY + 1) * scaleCanvasY);
                if (rectX2 <= rectX) rectX2 = rectX + 1;
                if (rectY2 <= rectY) rectY2 = rectY + 1;
                if (rectX2 > canvasWidth) rectX2 = canvasWidth;
                if (rectY2 > canvasHeight) rectY2 = canvasHeight;

                for (int canvasY = rectY; canvasY < rectY2; canvasY++)
                {
                    bool rowSkipped = canvasY >= skipY0 && canvasY <= skipY1;
                    // Packs the row into the high bits; the x part only fits the low 16 bits for
                    // canvas widths up to 65536.
                    int rowBase = canvasY << 16;
                    for (int canvasX = rectX; canvasX < rectX2; canvasX++)
                    {
                        // Texels that only partly overlap the skip rectangle reach this point, so
                        // their pixels are filtered one at a time.
                        if (rowSkipped && canvasX >= skipX0 && canvasX <= skipX1) continue;
                        into.Add(rowBase | canvasX);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Masks each cell coordinate to 21 bits, so negative coordinates also pack; the key is only
    /// compared for equality against CellOf.
    /// </summary>
    private static long Key(int x, int y, int z) =>
        ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);

    private long CellOf(double x, double y, double z) =>
        Key((int)Math.Floor(x / _cell), (int)Math.Floor(y / _cell), (int)Math.Floor(z / _cell));

    /// <summary>
    /// Hashes the three cell coordinates with multiplies and XOR, clears the sign bit, then reduces
    /// by the bucket count. Insertion and lookup must use the same floor division by _cell for them
    /// to agree.
    /// </summary>
    private int Bucket(int x, int y, int z) =>
        ((x * 73856093 ^ y * 19349663 ^ z * 83492791) & 0x7fffffff) % _buckets;

    private void IndexByPosition(BoundingBox bounds)
    {
        int count = _x.Length;
        if (count == 0) return;

        // A zero or NaN diagonal leaves the index null, and NearCanvas then returns nothing.
        double size = bounds.Diagonal.Length;
        if (!(size > 0.0)) return;

        // Cells are one thirty-second of the model's diagonal: a diagonal of 64 gives cells 2
        // units wide.
        _cell = Math.Max(size / 32.0, size * 1e-6);

        // A full 2048 by 2048 grid of 4194304 texels gets 4194304 buckets.
        _buckets = 1;
        while (_buckets < count) _buckets <<= 1;

        // First pass of a counting sort: each bucket's size is tallied one slot ahead so that the
        // prefix sum below turns it into a start offset.
        var counts = new int[_buckets + 1];
        int items = 0;
        for (int i = 0; i < count; i++)
        {
            // Nowhere marks a texel with no face behind it: there is no real position to index.
            if (_x[i] >= Nowhere) continue;
            int bucket = Bucket((int)Math.Floor(_x[i] / _cell), (int)Math.Floor(_y[i] / _cell),
                                (int)Math.Floor(_z[i] / _cell));
            counts[bucket + 1]++;
            items++;
        }
        // After this loop counts[b] is where bucket b begins and counts[_buckets] equals items.
        for (int b = 0; b < _buckets; b++) counts[b + 1] += counts[b];

        var store = new int[items];
        var fill = new int[_buckets];
        for (int i = 0; i < count; i++)
        {
            if (_x[i] >= Nowhere) continue;
            int bucket = Bucket((int)Math.Floor(_x[i] / _cell), (int)Math.Floor(_y[i] / _cell),
                                (int)Math.Floor(_z[i] / _cell));
            // fill counts how many items each bucket has received, giving the next free slot
            // inside it.
            store[counts[bucket] + fill[bucket]++] = i;
        }

        _cellStart = counts;
        _cellItems = store;
        // Filled for every texel, Nowhere ones included, since an index here is also a grid
        // position.
        _mapX = new ushort[count];
        _mapY = new ushort[count];
        for (int i = 0; i < count; i++)
        {
            _mapX[i] = (ushort)(i % Width);
            _mapY[i] = (ushort)(i / Width);
        }
    }

    /// <summary>
    /// Samples the mesh's UV layout onto the canvas.
    /// </summary>
    public static UvSurface Build(Mesh mesh, int canvasWidth, int canvasHeight)
    {
        // Invalid input and any failure return null, so callers must handle a missing surface.
        if (mesh is null || canvasWidth < 1 || canvasHeight < 1) return null;

        int vertexCount = mesh.Vertices.Count;
        // Texture coordinates are read per vertex, so exactly one UV is required for each vertex.
        if (vertexCount < 3 || mesh.TextureCoordinates.Count != vertexCount) return null;

        try
        {
            int width = Math.Min(MaxSide, canvasWidth);
            int height = Math.Min(MaxSide, canvasHeight);
            var px = new float[width * height];
            var py = new float[width * height];
            var pz = new float[width * height];
            var known = new bool[width * height];

            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                MeshFace f = mesh.Faces[i];
                Fill(mesh, px, py, pz, known, width, height, f.A, f.B, f.C);
                if (f.IsQuad) Fill(mesh, px, py, pz, known, width, height, f.A, f.C, f.D);
            }

            // Taken before Spread so that _onFace records only texels actually covered by a
            // triangle.
            bool[] onFace = (bool[])known.Clone();
            Spread(px, py, pz, known, width, height);
            // Anything more than GutterRings steps from a face gets Nowhere, which also keeps it
            // out of the spatial index.
            for (int i = 0; i < known.Length; i++)
            {
                if (known[i]) continue;
                px[i] = Nowhere;
                py[i] = Nowhere;
                pz[i] = Nowhere;
            }

            UvSurface result = new(px, py, pz, onFace, width, height, canvasWidth, canvasHeight);
            // The spatial index is built last, after every position has its final value.
            result.IndexByPosition(mesh.GetBoundingBox(true));
            return result;
        }
        catch (Exception ex)
        {
            // The exception is logged and null is returned, so a failure here does not propagate
            // to the caller.
            RhinoApp.WriteLine("UVPaint: could not map the canvas onto the model (" + ex.Message +
                               "); paint may cross a seam.");
            return null;
        }
    }

    /// <summary>
    /// Rasterises one triangle of the UV layout, storing the interpolated model position at
    /// every texel centre it covers.
    /// </summary>
    private static void Fill(Mesh mesh, float[] px, float[] py, float[] pz, bool[] known,
                             int width, int height, int a, int b, int c)
    {
        Point2f ta = mesh.TextureCoordinates[a];
        Point2f tb = mesh.TextureCoordinates[b];
        Point2f tc = mesh.TextureCoordinates[c];
        // UV to grid coordinates with v flipped, because grid row 0 is at the top: v = 0.25 on a
        // 1000-row grid lands at y = 750.
        double ax = ta.X * width, ay = (1.0 - ta.Y) * height;
        double bx = tb.X * width, by = (1.0 - tb.Y) * height;
        double cx = tc.X * width, cy = (1.0 - tc.Y) * height;

        // Twice the signed area; near-zero triangles are skipped because their barycentric weights
        // would divide by almost nothing.
        double area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
        if (Math.Abs(area) < 1e-12) return;

        Point3f va = mesh.Vertices[a];
        Point3f vb = mesh.Vertices[b];
        Point3f vc = mesh.Vertices[c];

        // The triangle's bounding box, clipped to the grid, limits the texels tested.
        int minX = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
        int maxX = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
        int minY = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
        int maxY = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));

        double inverse = 1.0 / area;
        for (int y = minY; y <= maxY; y++)
        {
            double sy = y + 0.5;
            for (int x = minX; x <= maxX; x++)
            {
                double sx = x + 0.5;
                // Barycentric weights at the texel centre, from edge cross products divided by the
                // area: u weights b, v weights c, and w weights a. Texels covered by two triangles
                // keep the later one's position.
                double u = ((sx - ax) * (cy - ay) - (cx - ax) * (sy - ay)) * inverse;
                if (u < 0.0 || u > 1.0) continue;
                double v = ((bx - ax) * (sy - ay) - (sx - ax) * (by - ay)) * inverse;
                if (v < 0.0 || u + v > 1.0) continue;

                double w = 1.0 - u - v;
                int i = y * width + x;
                px[i] = (float)(w * va.X + u * vb.X + v * vc.X);
                py[i] = (float)(w * va.Y + u * vb.Y + v * vc.Y);
                pz[i] = (float)(w * va.Z + u * vb.Z + v * vc.Z);
                known[i] = true;
            }
        }
    }

    /// <summary>
    /// Grows the known positions outward by up to <see cref="GutterRings"/> texels, each new
    /// texel taking the position of the neighbour it was reached from.
    /// </summary>
    private static void Spread(float[] px, float[] py, float[] pz, bool[] known, int width, int height)
    {
        // Breadth-first queue; a texel is marked known before it is enqueued, so each enters at
        // most once and width * height slots are always enough.
        var queue = new int[width * height];
        int head = 0, tail = 0;
        for (int i = 0; i < known.Length; i++)
            if (known[i]) queue[tail++] = i;
        if (tail == 0) return;

        // ringEnd separates one ring from the next, so each outer pass grows the region by exactly
        // one four-neighbour step. A texel takes the position of whichever neighbour reaches it
        // first in queue order.
        int ringEnd = tail;
        for (int ring = 0; ring < GutterRings && head < tail; ring++)
        {
            while (head < ringEnd)
            {
                int from = queue[head++];
                int x = from % width, y = from / width;
                for (int side = 0; side < 4; side++)
                {
                    int nx = x + (side == 0 ? -1 : side == 1 ? 1 : 0);
                    int ny = y + (side == 2 ? -1 : side == 3 ? 1 : 0);
                    if (nx < 0 || nx >= width || ny < 0 || ny >= height) continue;

                    int to = ny * width + nx;
                    if (known[to]) continue;
                    px[to] = px[from];
                    py[to] = py[from];
                    pz[to] = pz[from];
                    known[to] = true;
                    queue[tail++] = to;
                }
            }
            ringEnd = tail;
        }
    }
}
