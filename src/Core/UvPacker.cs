using Rhino.Geometry;

namespace UVPaint.Core;

/// <summary>
/// Packs a mesh's UV islands at ONE common scale into the unit square.
///
/// Island size follows the surface: each island is first scaled by the square root of its
/// 3-D surface area over its UV area, so texels per unit of surface stay uniform across
/// the object.
///
/// An island is a connected region of the mesh - joined by shared face vertices, and by
/// vertices that coincide in both position and UV, because texture coordinates are
/// per-vertex and a seam splits one position into several vertices.
///
/// Islands are placed on shelves at the largest scale, found by bisection, at which the
/// gap-padded layout still fits. The mesh it's handed is duplicated before anything is
/// touched.
/// </summary>
internal static class UvPacker
{
    /// <summary>
    /// Packs every island at one common scale that fits the gap-padded layout, writing the
    /// new coordinates back into a duplicate of the mesh (so the input is left untouched).
    /// </summary>
    /// <param name="gap">The empty margin between, and round, the islands.</param>
    public static Mesh? Pack(Mesh source, double gap,
        out int islandCount, out double used)
        => Pack(source, gap, keepTextureScale: false, out islandCount, out used, out _);

    /// <summary>
    /// Packs the islands; with <paramref name="keepTextureScale"/> they keep their current
    /// order (by V, then U) and the scale is capped so they cover no more UV area than they
    /// did before. <paramref name="before"/> reports that earlier UV area,
    /// <paramref name="used"/> the area covered after packing.
    /// </summary>
    public static Mesh? Pack(Mesh source, double gap, bool keepTextureScale,
        out int islandCount, out double used, out double before)
    {
        islandCount = 0; used = 0; before = 0;
        if (source == null || source.TextureCoordinates.Count != source.Vertices.Count
            || source.Vertices.Count == 0) return null;

        Mesh mesh = source.DuplicateMesh();
        var islands = FindIslands(mesh);
        if (islands.Count == 0) return null;
        islandCount = islands.Count;
        foreach (var island in islands)
        {
            // Scale from UV area to 3-D surface area keeps texel density uniform; an island
            // without surface area packs at a neutral scale.
            double uvArea = island.UvArea > 1e-18 ? island.UvArea
                            : Math.Max(1e-12, (island.MaxU - island.MinU) * (island.MaxV - island.MinV));
            island.Scale = island.WorldArea > 0 ? Math.Sqrt(island.WorldArea / uvArea) : 1.0;
            island.Turned = false;
        }

        if (keepTextureScale)
        {
            // Keep the islands in the order they already sit: by V, then by U.
            islands.Sort((a, b) => Math.Abs(a.MinV - b.MinV) > 1e-3 ? a.MinV.CompareTo(b.MinV) : a.MinU.CompareTo(b.MinU));
        }
        else
        {
            // Tallest islands first, so heights on a shelf vary as little as possible.
            islands.Sort((a, b) => b.H.CompareTo(a.H));
        }
        double best = Fit(islands, gap);
        if (keepTextureScale) best = Math.Min(best, SameArea(islands));
        if (best <= 0) return null;
        foreach (var i in islands) before += i.UvArea;
        Place(islands, gap, best);

        var tc = mesh.TextureCoordinates;
        foreach (var island in islands)
        {
            double size = island.Scale * best;
            double span = island.MaxU - island.MinU;
            foreach (int v in island.Vertices)
            {
                var uv = tc[v];
                double lu = uv.X - island.MinU, lv = uv.Y - island.MinV;
                // Turning maps (u, v) -> (v, u): the island's bounding box swaps with it.
                double nu = island.Turned ? lv * size : lu * size;
                double nv = island.Turned ? (span - lu) * size : lv * size;
                tc[v] = new Point2f((float)(island.X + nu), (float)(island.Y + nv));
            }
            // UV area the island covers after scaling.
            used += island.UvArea * size * size;
        }
        return mesh;
    }

    /// <summary>Islands: faces connected through their vertex roots, each with its UV and
    /// 3-D area and its UV bounding box.</summary>
    static List<Island> FindIslands(Mesh mesh)
    {
        int n = mesh.Vertices.Count;
        var roots = IslandRoots(mesh);

        var byRoot = new Dictionary<int, Island>();
        var tc = mesh.TextureCoordinates;
        Island IslandOf(int v)
        {
            int r = roots[v];
            if (!byRoot.TryGetValue(r, out var island)) byRoot[r] = island = new Island();
            return island;
        }
        void Area(Island island, int a, int b, int c)
        {
            var A = tc[a]; var B = tc[b]; var C = tc[c];
            island.UvArea += Math.Abs((B.X - A.X) * (C.Y - A.Y) - (C.X - A.X) * (B.Y - A.Y)) * 0.5;
            // 3-D surface area of the same triangle.
            var P = (Point3d)mesh.Vertices[a]; var Q = (Point3d)mesh.Vertices[b]; var R = (Point3d)mesh.Vertices[c];
            island.WorldArea += Vector3d.CrossProduct(Q - P, R - P).Length * 0.5;
        }
        var touched = new bool[n];
        foreach (var f in mesh.Faces)
        {
            var island = IslandOf(f.A);
            Area(island, f.A, f.B, f.C);
            if (f.IsQuad) Area(island, f.A, f.C, f.D);
            var vs = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
            foreach (int v in vs)
            {
                if (touched[v]) continue;
                touched[v] = true;
                island.Vertices.Add(v);
                var p = tc[v];
                island.MinU = Math.Min(island.MinU, p.X); island.MaxU = Math.Max(island.MaxU, p.X);
                island.MinV = Math.Min(island.MinV, p.Y); island.MaxV = Math.Max(island.MaxV, p.Y);
            }
        }

        // An island with no extent in U or V has nothing to pack.
        var result = new List<Island>();
        foreach (var i in byRoot.Values)
            if (i.Vertices.Count > 0 && i.MaxU > i.MinU && i.MaxV > i.MinV) result.Add(i);
        return result;
    }

    /// <summary>
    /// Per-vertex island roots: vertices sharing a face are joined, and so are vertices that
    /// weld in position and still have the same UV to the micro-unit (the rounding absorbs
    /// float noise). Shared by finding the islands and by <see cref="TouchingShare"/>.
    /// </summary>
    static int[] IslandRoots(Mesh mesh)
    {
        int n = mesh.Vertices.Count;
        var parent = new int[n];
        int Find(int v) { while (parent[v] != v) { parent[v] = parent[parent[v]]; v = parent[v]; } return v; }
        void Union(int a, int b) { int ra = Find(a), rb = Find(b); if (ra != rb) parent[ra] = rb; }
        for (int i = 0; i < n; i++) parent[i] = i;
        foreach (var f in mesh.Faces)
        {
            Union(f.A, f.B); Union(f.B, f.C);
            if (f.IsQuad) Union(f.C, f.D);
        }
        // Position weld tolerance: a millionth of the bounding box diagonal.
        var bbox = mesh.GetBoundingBox(false);
        double tol = Math.Max(1e-12, bbox.Diagonal.Length * 1e-6);
        var byKey = new Dictionary<(long, long, long, long, long), int>();
        var pts = mesh.Vertices;
        for (int i = 0; i < n; i++)
        {
            var p = pts[i]; var uv = mesh.TextureCoordinates[i];
            var key = ((long)Math.Round(p.X / tol), (long)Math.Round(p.Y / tol), (long)Math.Round(p.Z / tol),
                       (long)Math.Round(uv.X * 1e6), (long)Math.Round(uv.Y * 1e6));
            if (byKey.TryGetValue(key, out int w)) Union(i, w);
            else byKey[key] = i;
        }
        var roots = new int[n];
        for (int i = 0; i < n; i++) roots[i] = Find(i);
        return roots;
    }

    /// <summary>The common scale at which the scaled islands cover the same total UV area
    /// they covered before packing.</summary>
    static double SameArea(List<Island> islands)
    {
        double uv = 0, world = 0;
        foreach (var i in islands)
        {
            double area = i.UvArea > 1e-18 ? i.UvArea : Math.Max(1e-12, (i.MaxU - i.MinU) * (i.MaxV - i.MinV));
            uv += area; world += area * i.Scale * i.Scale;
        }
        return world > 1e-18 ? Math.Sqrt(uv / world) : double.MaxValue;
    }

    static double Fit(List<Island> islands, double gap)
    {
        double tallest = 0, widest = 0;
        foreach (var i in islands) { tallest = Math.Max(tallest, i.H); widest = Math.Max(widest, i.W); }
        if (tallest <= 0 || widest <= 0) return 0;

        double lo = 0, hi = (1.0 - gap) / Math.Max(tallest, widest);
        for (int i = 0; i < 40; i++)
        {
            double mid = (lo + hi) * 0.5;
            if (Fits(islands, gap, mid)) lo = mid; else hi = mid;
        }
        return lo;
    }

    static bool Fits(List<Island> islands, double gap, double size)
    {
        double margin = gap * 0.5;
        double x = margin, y = margin, rowHeight = 0;
        foreach (var i in islands)
        {
            double w = i.W * size, h = i.H * size;
            if (w + 2 * margin > 1.0) return false;
            if (x + w + margin > 1.0) { x = margin; y += rowHeight + gap; rowHeight = 0; }
            x += w + gap;
            rowHeight = Math.Max(rowHeight, h);
            if (y + rowHeight + margin > 1.0) return false;
        }
        return true;
    }

    /// <summary>Same order, same shelves, same gap margins, at the scale the fit settled on -
    /// Fit's rule, executed.</summary>
    static void Place(List<Island> islands, double gap, double size)
    {
        double margin = gap * 0.5;
        double x = margin, y = margin, rowHeight = 0;
        foreach (var i in islands)
        {
            double w = i.W * size, h = i.H * size;
            if (x + w + margin > 1.0) { x = margin; y += rowHeight + gap; rowHeight = 0; }
            i.X = x; i.Y = y;
            x += w + gap;
            rowHeight = Math.Max(rowHeight, h);
        }
    }

    /// <summary>A connected region, its extent in UV and its placement.</summary>
    sealed class Island
    {
        public readonly List<int> Vertices = new();
        public double MinU = double.MaxValue, MinV = double.MaxValue;
        public double MaxU = double.MinValue, MaxV = double.MinValue;
        /// <summary>Size in UV - the thing the shelves pack.</summary>
        public double UvArea;
        /// <summary>Size in 3-D.</summary>
        public double WorldArea;
        public double Scale;
        public bool Turned;
        public double X, Y;
        /// <summary>Scaled extent, with U and V swapped when turned.</summary>
        public double W => (Turned ? MaxV - MinV : MaxU - MinU) * Scale;
        public double H => (Turned ? MaxU - MinU : MaxV - MinV) * Scale;
    }

    /// <summary>
    /// Rasterises the mesh's UV layout into a 1024×1024 grid of island labels and reads the
    /// island edges back: the share of edge pixels within <paramref name="margin"/> of a pixel
    /// belonging to another island.
    /// </summary>
    /// <returns>0..1: the share of island edge pixels touching another island.</returns>
    public static double TouchingShare(Mesh? mesh, double margin)
    {
        if (mesh == null || mesh.TextureCoordinates.Count != mesh.Vertices.Count
            || mesh.Vertices.Count == 0) return 0;

        // Island-aware, so the UV seam between coincident twins isn't counted as two islands
        // touching.
        var root = IslandRoots(mesh);
        const int n = 1024;
        var label = new int[n * n];
        var tc = mesh.TextureCoordinates;
        void Triangle(int a, int b, int c)
        {
            var A = tc[a]; var B = tc[b]; var C = tc[c];
            double den = (B.Y - C.Y) * (A.X - C.X) + (C.X - B.X) * (A.Y - C.Y);
            if (Math.Abs(den) < 1e-14) return;
            int minX = Math.Max(0, (int)Math.Floor(Math.Min(A.X, Math.Min(B.X, C.X)) * n));
            int maxX = Math.Min(n - 1, (int)Math.Ceiling(Math.Max(A.X, Math.Max(B.X, C.X)) * n));
            int minY = Math.Max(0, (int)Math.Floor(Math.Min(A.Y, Math.Min(B.Y, C.Y)) * n));
            int maxY = Math.Min(n - 1, (int)Math.Ceiling(Math.Max(A.Y, Math.Max(B.Y, C.Y)) * n));
            int id = root[a] + 1;
            for (int y = minY; y <= maxY; y++)
            for (int x = minX; x <= maxX; x++)
            {
                double px = (x + 0.5) / n, py = (y + 0.5) / n;
                double w1 = ((B.Y - C.Y) * (px - C.X) + (C.X - B.X) * (py - C.Y)) / den;
                double w2 = ((C.Y - A.Y) * (px - C.X) + (A.X - C.X) * (py - C.Y)) / den;
                if (w1 < 0 || w2 < 0 || w1 + w2 > 1) continue;
                int idx = y * n + x;
                if (label[idx] == 0) label[idx] = id;
            }
        }
        int At(int x, int y) => x >= 0 && y >= 0 && x < n && y < n ? label[y * n + x] : -1;
        foreach (var f in mesh.Faces)
        {
            Triangle(f.A, f.B, f.C);
            if (f.IsQuad) Triangle(f.A, f.C, f.D);
        }

        int pad = Math.Max(1, (int)Math.Ceiling(margin * n));
        int edgePixels = 0, touched = 0;
        for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
            int id = label[y * n + x];
            if (id == 0) continue;
            if (At(x - 1, y) == id && At(x + 1, y) == id && At(x, y - 1) == id && At(x, y + 1) == id) continue;
            edgePixels++;
            bool near = false;
            for (int j = -pad; j <= pad && !near; j++)
            for (int i = -pad; i <= pad; i++)
            {
                int other = At(x + i, y + j);
                if (other != 0 && other != id) { near = true; break; }
            }
            if (near) touched++;
        }
        return edgePixels > 0 ? (double)touched / edgePixels : 0;
    }
}
