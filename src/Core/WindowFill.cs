using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.Geometry;

namespace UVPaint.Core;

/// <summary>
/// A window-driven splat: the mesh's visible surface inside a screen
/// window is found with a depth buffer, and the texels it stands on are
/// weighted by the brush's falloff and mask in UV space.
/// </summary>
internal static class WindowFill
{
    /// <summary>
    /// One dab laid directly at a window's uv cover: a weight per texel
    /// (anti-aliased at the rim, so the dab ends as softly as a small
    /// one's tip) plus where each texel lands on screen for sampling.
    /// </summary>
    internal sealed class Coverage
    {
        /// <summary>
        /// Row-major, Width * Height, 0..255. X and Y are the cover's first canvas texel.
        /// </summary>
        public byte[] Weights;
        public int X, Y, Width, Height;
        /// <summary>
        /// Each texel's offset within the window box (Build) or within the cover itself
        /// (BuildInUv).
        /// </summary>
        public short[] ScreenX, ScreenY;
    }

    /// <summary>
    /// The uv dab-drag's cover: the texels of the uv rectangle between the
    /// two corners, each weighted by the brush's falloff and mask. Nothing
    /// is projected, so the cover never depends on what the view sees.
    /// </summary>
    /// <param name="hardness">0 a full diameter ramp from centre to rim, 1 a flat dab with a 1-px antialiased rim, in between a flat core with a ramp across the rim.</param>
    /// <param name="maskAngle">Radians the mask is turned about its centre; the texture itself is untouched.</param>
    public static Coverage BuildInUv(double u0, double v0, double u1, double v1, int canvasWidth, int canvasHeight,
        double hardness, AlphaMask mask, double maskAngle)
    {
        if (canvasWidth < 2 || canvasHeight < 2)
        {
            return null;
        }

        // The covered rectangle, clamped to the canvas.
        int left = (int)System.Math.Round(System.Math.Min(u0, u1) * (canvasWidth - 1));
        int right = (int)System.Math.Round(System.Math.Max(u0, u1) * (canvasWidth - 1));
        // The top row comes from the larger v, since v runs upward.
        int top = (int)System.Math.Round((1 - System.Math.Max(v0, v1)) * (canvasHeight - 1));
        int bottom = (int)System.Math.Round((1 - System.Math.Min(v0, v1)) * (canvasHeight - 1));
        if (left < 0) left = 0;
        if (top < 0) top = 0;
        if (right > canvasWidth - 1) right = canvasWidth - 1;
        if (bottom > canvasHeight - 1) bottom = canvasHeight - 1;
        int width = right - left + 1;
        int height = bottom - top + 1;
        // A drag wholly outside the canvas also ends here, with a width or height of zero or less.
        if (width < 2 || height < 2)
        {
            return null;
        }

        var result = new Coverage
        {
            X = left, Y = top, Width = width, Height = height,
            Weights = new byte[width * height],
            ScreenX = new short[width * height], ScreenY = new short[width * height],
        };
        // The ramp is in texels. A 40 by 20 cover at hardness 0.5 ramps over 20 * 0.5 * 0.5 = 5.
        double ramp = System.Math.Min(width, height) * 0.5 * (1 - System.Math.Max(0, System.Math.Min(1, hardness)));
        double cos = System.Math.Cos(-maskAngle);
        double sin = System.Math.Sin(-maskAngle);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                double falloff = System.Math.Min(System.Math.Min(x, width - 1 - x),
                    System.Math.Min(y, height - 1 - y));
                // A ramp of a pixel or less gives full weight everywhere and keeps falloff / ramp
                // from dividing by zero at hardness 1.
                double weight = ramp <= 1 ? 1 : System.Math.Min(1, falloff / ramp);
                // Smoothstep: 0.5 stays 0.5, 0.25 becomes 0.15625.
                weight = weight * weight * (3 - 2 * weight);
                if (mask != null)
                {
                    // Texel centres map to -1..1. Column 0 of a 4-wide cover gives -0.75.
                    double cx = (x + 0.5) / width * 2 - 1, cy = (y + 0.5) / height * 2 - 1;
                    // Turning the sample point by -maskAngle turns the mask itself by +maskAngle.
                    double rx = cx * cos - cy * sin, ry = cx * sin + cy * cos;
                    weight *= System.Math.Max(0, System.Math.Min(1, mask.Sample(rx, ry)));
                }
                int i = y * width + x;
                result.Weights[i] = (byte)(System.Math.Max(0, System.Math.Min(1, weight)) * 255 + 0.5);
                // Offsets within the cover, so each side must fit in a short.
                result.ScreenX[i] = (short)x;
                result.ScreenY[i] = (short)y;
            }
        }
        return result;
    }

    /// <param name="hardness">
    /// 0 a full diameter ramp from the dab's centre to its rim, 1 a flat
    /// dab with a 1-px antialiased rim, in between a flat core with a ramp
    /// across the rim.
    /// </param>
    /// <param name="maskAngle">
    /// Radians the mask is turned, about its centre.
    /// </param>
    public static Coverage Build(Mesh mesh, RhinoViewport viewport,
        Rectangle box, int canvasWidth, int canvasHeight, double hardness,
        AlphaMask mask, double maskAngle)
    {
        if (mesh == null || viewport == null)
        {
            return null;
        }
        if (box.Width < 2 || box.Height < 2)
        {
            return null;
        }

        int vertexCount = mesh.Vertices.Count;
        // One texture coordinate per vertex is required, because corners are looked up by vertex
        // index.
        if (vertexCount < 3 || mesh.TextureCoordinates.Count != vertexCount)
        {
            return null;
        }

        // Each vertex's place on screen and its depth from the eye, once.
        var sx = new double[vertexCount];
        var sy = new double[vertexCount];
        var depth = new double[vertexCount];
        Point3d eye = viewport.CameraLocation;
        Vector3d forward = viewport.CameraDirection;
        // A zero camera direction cannot be unitized. A unit direction makes depth a world-unit
        // distance along the view, which slack is measured in.
        if (!forward.Unitize())
        {
            return null;
        }
        for (int i = 0; i < vertexCount; i++)
        {
            Point3d world = mesh.Vertices[i];
            Point2d screen = viewport.WorldToClient(world);
            sx[i] = screen.X;
            sy[i] = screen.Y;
            // This is the distance along the view axis, not the straight-line distance to the eye.
            depth[i] = (world - eye) * forward;
        }

        // The triangles the window's box touches, both triangles of a quad
        // listed apart.
        List<int> triangles = Candidates(mesh, sx, sy, box);
        if (triangles.Count == 0)
        {
            return null;
        }

        // The surface the viewer can see there. Nothing is painted; this is
        // only what it is against.
        int bw = box.Width;
        int bh = box.Height;
        // One float per box pixel. MaxValue means no surface there yet.
        var zbuffer = new float[bw * bh];
        for (int i = 0; i < zbuffer.Length; i++)
        {
            zbuffer[i] = float.MaxValue;
        }
        // Every triangle's depth must be in the buffer before any texel is tested against it, so
        // this pass has to finish before the texture pass.
        for (int i = 0; i < triangles.Count; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            RasterDepth(sx[a], sy[a], depth[a], sx[b], sy[b], depth[b],
                sx[c], sy[c], depth[c], box, zbuffer);
        }

        // The scene's scale only to fix how far off a triangle may lie
        // before its surface no longer counts.
        double slack = mesh.GetBoundingBox(true).Diagonal.Length * 0.001;
        // This also catches a NaN diagonal, not only zero. For a diagonal of 100 the slack is 0.1.
        if (!(slack > 0))
        {
            slack = 1e-6;
        }

        // Only the uv cover the box reaches, not a canvas-sized sheet the
        // weighting would almost all be zero in.
        Rectangle region = TextureBounds(mesh, triangles, canvasWidth, canvasHeight);
        if (region.Width < 1 || region.Height < 1)
        {
            return null;
        }
        var weights = new byte[region.Width * region.Height];
        var screenXs = new short[weights.Length];
        var screenYs = new short[weights.Length];
        double ramp = System.Math.Min(bw, bh) * 0.5 * (1 - System.Math.Max(0, System.Math.Min(1, hardness)));
        double cos = System.Math.Cos(-maskAngle), sin = System.Math.Sin(-maskAngle);
        // With no turn, the rotation is skipped.
        bool turned = maskAngle != 0;
        for (int i = 0; i < triangles.Count; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            RasterTexture(mesh, a, b, c, sx, sy, depth, box, zbuffer, slack,
                canvasWidth, canvasHeight, region, weights, screenXs, screenYs, ramp, mask, turned, cos, sin);
        }

        // An all-zero cover is returned as null, so callers never receive one.
        foreach (byte w in weights)
        {
            if (w != 0)
            {
                return new Coverage
                {
                    Weights = weights, ScreenX = screenXs, ScreenY = screenYs,
                    X = region.X, Y = region.Y, Width = region.Width, Height = region.Height,
                };
            }
        }
        return null;
    }

    /// <summary>
    /// All arrays are gridW * gridH, row-major. Texel is py * canvasWidth + px.
    /// </summary>
    internal sealed class ScreenMap
    {
        /// <summary>The canvas texel each map's position lands on, -1 for none.</summary>
        public int[] Texel;

        /// <summary>That texel's position on the canvas, in pixels.</summary>
        public float[] U, V;

        /// <summary>How much of the dab falls on each position.</summary>
        public byte[] Weight;

        public int Width, Height;
    }

    /// <summary>
    /// Where the visible surface is within the window, at the brush's
    /// coarseness: for each lattice position the texel it lands on and
    /// the dab's weight there.
    /// </summary>
    /// <param name="step">Samples one in every <paramref name="step"/>th pixel in each direction.</param>
    public static ScreenMap BuildScreen(Mesh mesh, RhinoViewport viewport, Rectangle box,
        int canvasWidth, int canvasHeight, double hardness, AlphaMask mask, double maskAngle, int step = 1)
    {
        // A step below 1 is treated as 1.
        if (step < 1)
        {
            step = 1;
        }
        if (mesh == null || viewport == null)
        {
            return null;
        }
        if (box.Width < 2 || box.Height < 2)
        {
            return null;
        }

        int vertexCount = mesh.Vertices.Count;
        if (vertexCount < 3 || mesh.TextureCoordinates.Count != vertexCount)
        {
            return null;
        }

        var sx = new double[vertexCount];
        var sy = new double[vertexCount];
        var depth = new double[vertexCount];
        Point3d eye = viewport.CameraLocation;
        Vector3d forward = viewport.CameraDirection;
        if (!forward.Unitize())
        {
            return null;
        }
        for (int i = 0; i < vertexCount; i++)
        {
            Point3d world = mesh.Vertices[i];
            Point2d screen = viewport.WorldToClient(world);
            sx[i] = screen.X;
            sy[i] = screen.Y;
            depth[i] = (world - eye) * forward;
        }

        List<int> triangles = Candidates(mesh, sx, sy, box);
        if (triangles.Count == 0)
        {
            return null;
        }

        // The visible surface there, on a lattice of the given step,
        // carrying for each position the texel it lands on and where that
        // texel is on the canvas.
        int gridW = (box.Width + step - 1) / step;
        int gridH = (box.Height + step - 1) / step;
        var zbuffer = new float[gridW * gridH];
        for (int i = 0; i < zbuffer.Length; i++)
        {
            zbuffer[i] = float.MaxValue;
        }
        var texels = new int[gridW * gridH];
        for (int i = 0; i < texels.Length; i++)
        {
            texels[i] = -1;
        }
        var us = new float[gridW * gridH];
        var vs = new float[gridW * gridH];
        for (int i = 0; i < triangles.Count; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            RasterScreen(mesh, a, b, c, sx, sy, depth, box, step, gridW, gridH, zbuffer, texels, us, vs,
                canvasWidth, canvasHeight);
        }

        var weight = new byte[gridW * gridH];
        // The ramp is in lattice positions, not pixels.
        double ramp = System.Math.Min(gridW, gridH) * 0.5 * (1 - System.Math.Max(0, System.Math.Min(1, hardness)));
        double cx = gridW * 0.5, cy = gridH * 0.5;
        double cos = System.Math.Cos(-maskAngle), sin = System.Math.Sin(-maskAngle);
        bool turned = maskAngle != 0;
        bool any = false;
        for (int y = 0; y < gridH; y++)
        {
            for (int x = 0; x < gridW; x++)
            {
                int i = y * gridW + x;
                if (texels[i] < 0)
                {
                    continue;
                }
                double dx = x - cx, dy = y - cy;
                double w = 1;
                if (ramp > 1e-9)
                {
                    // Here x = 0 or y = 0 gives falloff 0, so with any ramp that position's weight
                    // is 0 and it is dropped.
                    double falloff = System.Math.Min(System.Math.Min(x, gridW - x), System.Math.Min(y, gridH - y));
                    if (falloff < ramp)
                    {
                        double t = falloff / ramp;
                        w = t * t * (3 - 2 * t);
                    }
                }
                if (mask != null)
                {
                    // At x = 0 this is -1; at the far side it approaches 1.
                    double nx = dx / cx;
                    double ny = dy / cy;
                    if (turned)
                    {
                        double rx = nx * cos - ny * sin;
                        ny = nx * sin + ny * cos;
                        nx = rx;
                    }
                    w *= mask.Sample(nx, ny);
                }
                if (w <= 0)
                {
                    // A zero weight is marked as no texel, so callers need only test Texel.
                    texels[i] = -1;
                    continue;
                }
                if (w > 1)
                {
                    w = 1;
                }
                weight[i] = (byte)(w * 255 + 0.5);
                any = true;
            }
        }
        if (!any)
        {
            return null;
        }
        return new ScreenMap { Texel = texels, U = us, V = vs, Weight = weight, Width = gridW, Height = gridH };
    }

    /// <summary>
    /// Where that triangle's surface is, on the window's screen lattice;
    /// the nearest the eye keeps the lattice point and the texel it gives.
    /// </summary>
    private static void RasterScreen(Mesh mesh, int a, int b, int c,
        double[] sx, double[] sy, double[] depth, Rectangle box, int step, int gridW, int gridH,
        float[] zbuffer, int[] texels, float[] us, float[] vs, int canvasWidth, int canvasHeight)
    {
        double ax = sx[a], ay = sy[a], bx = sx[b], by = sy[b], cx = sx[c], cy = sy[c];
        double area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
        if (System.Math.Abs(area) < 1e-12)
        {
            return;
        }
        // Box.Right and Box.Bottom are exclusive, hence the -1.
        int left = System.Math.Max(box.Left, (int)System.Math.Floor(System.Math.Min(ax, System.Math.Min(bx, cx))));
        int right = System.Math.Min(box.Right - 1, (int)System.Math.Ceiling(System.Math.Max(ax, System.Math.Max(bx, cx))));
        int top = System.Math.Max(box.Top, (int)System.Math.Floor(System.Math.Min(ay, System.Math.Min(by, cy))));
        int bottom = System.Math.Min(box.Bottom - 1, (int)System.Math.Ceiling(System.Math.Max(ay, System.Math.Max(by, cy))));
        Point2f ua = mesh.TextureCoordinates[a], ub = mesh.TextureCoordinates[b], uc = mesh.TextureCoordinates[c];
        double dep0 = depth[a], dep1 = depth[b], dep2 = depth[c];
        double inverse = 1 / area;
        // Rounds up to the first lattice column at or after left: an offset of 4 at step 3 gives
        // column 2, pixel 6.
        int x0 = (left - box.Left + step - 1) / step;
        int x1 = (right - box.Left) / step;
        int y0 = (top - box.Top + step - 1) / step;
        int y1 = (bottom - box.Top) / step;
        if (x0 < 0) x0 = 0;
        if (y0 < 0) y0 = 0;
        if (x1 > gridW - 1) x1 = gridW - 1;
        if (y1 > gridH - 1) y1 = gridH - 1;

        for (int gy = y0; gy <= y1; gy++)
        {
            double cyp = box.Top + gy * step + 0.5;
            for (int gx = x0; gx <= x1; gx++)
            {
                double cxp = box.Left + gx * step + 0.5;
                // w0 weighs corner b, w1 corner c and w2 corner a, as the depth and uv sums below
                // use them.
                double w0 = ((cxp - ax) * (cy - ay) - (cx - ax) * (cyp - ay)) * inverse;
                if (w0 < 0 || w0 > 1)
                {
                    continue;
                }
                double w1 = ((bx - ax) * (cyp - ay) - (cxp - ax) * (by - ay)) * inverse;
                if (w1 < 0 || w0 + w1 > 1)
                {
                    continue;
                }
                double w2 = 1 - w0 - w1;
                double d = w2 * dep0 + w0 * dep1 + w1 * dep2;
                int i = gy * gridW + gx;
                // On equal depth the triangle listed first keeps the position.
                if (d >= zbuffer[i])
                {
                    continue;
                }
                double u = w2 * ua.X + w0 * ub.X + w1 * uc.X;
                double v = w2 * ua.Y + w0 * ub.Y + w1 * uc.Y;
                int px = PixelX((float)u, canvasWidth), py = PixelY((float)v, canvasHeight);
                // A texel off the canvas is skipped before the depth is written, so such a
                // triangle never hides the surface behind it at this position.
                if (px < 0 || px >= canvasWidth || py < 0 || py >= canvasHeight)
                {
                    continue;
                }
                zbuffer[i] = (float)d;
                texels[i] = py * canvasWidth + px;
                // These are kept unfloored, as fractional pixel positions on the canvas.
                us[i] = (float)PixelXd((float)u, canvasWidth);
                vs[i] = (float)PixelYd((float)v, canvasHeight);
            }
        }
    }

    /// <summary>
    /// The faces whose screen triangles reach the window's box. A box
    /// against each triangle's own bounds, not a test of the box against a
    /// triangle corner, so a face standing across the box is a candidate
    /// though none of its corners is inside.
    /// </summary>
    private static List<int> Candidates(Mesh mesh, double[] sx, double[] sy, Rectangle box)
    {
        var list = new List<int>();
        for (int i = 0; i < mesh.Faces.Count; i++)
        {
            MeshFace face = mesh.Faces[i];
            Consider(sx, sy, box, list, face.A, face.B, face.C);
            if (face.IsQuad)
            {
                // A quad is split along A–C into two triangles.
                Consider(sx, sy, box, list, face.A, face.C, face.D);
            }
        }
        return list;
    }

    private static void Consider(double[] sx, double[] sy, Rectangle box, List<int> into, int a, int b, int c)
    {
        // These are bounds tests only and let through faces that merely touch the box. The rasters
        // clip to the box exactly.
        if (System.Math.Min(sx[a], System.Math.Min(sx[b], sx[c])) > box.Right)
        {
            return;
        }
        if (System.Math.Max(sx[a], System.Math.Max(sx[b], sx[c])) < box.Left)
        {
            return;
        }
        if (System.Math.Min(sy[a], System.Math.Min(sy[b], sy[c])) > box.Bottom)
        {
            return;
        }
        if (System.Math.Max(sy[a], System.Math.Max(sy[b], sy[c])) < box.Top)
        {
            return;
        }
        into.Add(a);
        into.Add(b);
        into.Add(c);
    }

    /// <summary>
    /// The canvas texels the triangles' corners stand on, bounded and
    /// clamped to the canvas.
    /// </summary>
    private static Rectangle TextureBounds(Mesh mesh, List<int> triangles, int width, int height)
    {
        // With no triangles the bounds stay inverted and Empty is returned.
        int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
        foreach (int i in triangles)
        {
            Point2f uv = mesh.TextureCoordinates[i];
            int x = PixelX(uv.X, width);
            int y = PixelY(uv.Y, height);
            if (x < left) left = x;
            if (x > right) right = x;
            if (y < top) top = y;
            if (y > bottom) bottom = y;
        }
        left = System.Math.Max(0, left);
        top = System.Math.Max(0, top);
        right = System.Math.Min(width - 1, right);
        bottom = System.Math.Min(height - 1, bottom);
        if (right < left || bottom < top)
        {
            return Rectangle.Empty;
        }
        // FromLTRB takes an exclusive right and bottom, hence the +1.
        return Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
    }

    /// <summary>
    /// A triangle's depth across the screen pixels inside it, keeping the
    /// nearest.
    /// </summary>
    private static void RasterDepth(double ax, double ay, double az,
        double bx, double by, double bz, double cx, double cy, double cz,
        Rectangle box, float[] zbuffer)
    {
        double area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
        if (System.Math.Abs(area) < 1e-12)
        {
            return;
        }
        int left = System.Math.Max(box.Left, (int)System.Math.Floor(System.Math.Min(ax, System.Math.Min(bx, cx))));
        int right = System.Math.Min(box.Right - 1, (int)System.Math.Ceiling(System.Math.Max(ax, System.Math.Max(bx, cx))));
        int top = System.Math.Max(box.Top, (int)System.Math.Floor(System.Math.Min(ay, System.Math.Min(by, cy))));
        int bottom = System.Math.Min(box.Bottom - 1, (int)System.Math.Ceiling(System.Math.Max(ay, System.Math.Max(by, cy))));
        double inverse = 1 / area;
        for (int y = top; y <= bottom; y++)
        {
            double cyp = y + 0.5;
            for (int x = left; x <= right; x++)
            {
                double cxp = x + 0.5;
                double w0 = ((cxp - ax) * (cy - ay) - (cx - ax) * (cyp - ay)) * inverse;
                if (w0 < 0 || w0 > 1)
                {
                    continue;
                }
                double w1 = ((bx - ax) * (cyp - ay) - (cxp - ax) * (by - ay)) * inverse;
                if (w1 < 0 || w0 + w1 > 1)
                {
                    continue;
                }
                double depth = (1 - w0 - w1) * az + w0 * bz + w1 * cz;
                // The index is relative to the box, matching the buffer's size.
                int i = (y - box.Top) * box.Width + (x - box.Left);
                if (depth < zbuffer[i])
                {
                    zbuffer[i] = (float)depth;
                }
            }
        }
    }

    /// <summary>
    /// One triangle's texels that pass the depth test, each weighted by
    /// the brush's falloff and mask at the point on screen where the texel
    /// lands; a texel keeps the highest weight any triangle gives it.
    /// </summary>
    private static void RasterTexture(Mesh mesh, int a, int b, int c,
        double[] sx, double[] sy, double[] depth, Rectangle box, float[] zbuffer, double slack,
        int canvasWidth, int canvasHeight, Rectangle region,
        byte[] weights, short[] screenXs, short[] screenYs, double ramp, AlphaMask mask, bool turned,
        double cos, double sin)
    {
        Point2f ua = mesh.TextureCoordinates[a];
        Point2f ub = mesh.TextureCoordinates[b];
        Point2f uc = mesh.TextureCoordinates[c];
        // Corners in continuous canvas pixels. Texel centres are tested at +0.5.
        double uax = PixelXd(ua.X, canvasWidth), uay = PixelYd(ua.Y, canvasHeight);
        double ubx = PixelXd(ub.X, canvasWidth), uby = PixelYd(ub.Y, canvasHeight);
        double ucx = PixelXd(uc.X, canvasWidth), ucy = PixelYd(uc.Y, canvasHeight);
        double area = (ubx - uax) * (ucy - uay) - (ucx - uax) * (uby - uay);
        if (System.Math.Abs(area) < 1e-12)
        {
            return;
        }
        int left = System.Math.Max(region.Left, (int)System.Math.Floor(System.Math.Min(uax, System.Math.Min(ubx, ucx))));
        int right = System.Math.Min(region.Right - 1, (int)System.Math.Ceiling(System.Math.Max(uax, System.Math.Max(ubx, ucx))));
        int top = System.Math.Max(region.Top, (int)System.Math.Floor(System.Math.Min(uay, System.Math.Min(uby, ucy))));
        int bottom = System.Math.Min(region.Bottom - 1, (int)System.Math.Ceiling(System.Math.Max(uay, System.Math.Max(uby, ucy))));
        double inverse = 1 / area;
        double half = box.Width * 0.5, halfHeight = box.Height * 0.5;

        for (int y = top; y <= bottom; y++)
        {
            double cyp = y + 0.5;
            for (int x = left; x <= right; x++)
            {
                double cxp = x + 0.5;
                double w0 = ((cxp - uax) * (ucy - uay) - (ucx - uax) * (cyp - uay)) * inverse;
                if (w0 < 0 || w0 > 1)
                {
                    continue;
                }
                double w1 = ((ubx - uax) * (cyp - uay) - (cxp - uax) * (uby - uay)) * inverse;
                if (w1 < 0 || w0 + w1 > 1)
                {
                    continue;
                }

                // Where the texel lands on screen, by the barycentric
                // weights carried across from the corners.
                double w2 = 1 - w0 - w1;
                double sxp = w2 * sx[a] + w0 * sx[b] + w1 * sx[c];
                double syp = w2 * sy[a] + w0 * sy[b] + w1 * sy[c];
                // Points outside the box are dropped, which also keeps the buffer index below in
                // range.
                if (sxp < box.Left || sxp >= box.Right || syp < box.Top || syp >= box.Bottom)
                {
                    continue;
                }
                double surface = w2 * depth[a] + w0 * depth[b] + w1 * depth[c];
                int i = ((int)syp - box.Top) * box.Width + ((int)sxp - box.Left);
                // The slack lets texels of the visible face pass, though their depth is found
                // through uv interpolation and the buffer holds floats. Anything farther than that
                // behind the nearest surface is hidden.
                if (surface > zbuffer[i] + slack)
                {
                    continue;
                }

                // The brush's falloff: a smooth ramp by the distance from
                // the window's nearest edge on screen.
                double shape = 1;
                if (ramp > 1e-9)
                {
                    // Falloff is measured in screen pixels from the box's nearest edge.
                    double edge = System.Math.Min(sxp - box.Left, box.Right - sxp);
                    double rim = System.Math.Min(syp - box.Top, box.Bottom - syp);
                    double falloff = System.Math.Min(edge, rim);
                    if (falloff < ramp)
                    {
                        double t = falloff / ramp;
                        shape = t * t * (3 - 2 * t);
                    }
                }
                if (mask != null)
                {
                    // -1..1 across the box on each axis, centred on the box.
                    double mx = (sxp - box.Left - half) / half;
                    double my = (syp - box.Top - halfHeight) / halfHeight;
                    if (turned)
                    {
                        double rx = mx * cos - my * sin;
                        my = mx * sin + my * cos;
                        mx = rx;
                    }
                    shape *= mask.Sample(mx, my);
                }
                if (shape <= 0)
                {
                    continue;
                }
                if (shape > 1)
                {
                    shape = 1;
                }

                int index = (y - region.Top) * region.Width + (x - region.Left);
                byte coverage = (byte)(shape * 255 + 0.5);
                // A texel keeps the greatest weight and the screen spot that gave it. On a tie the
                // first triangle's spot stays.
                if (coverage > weights[index])
                {
                    weights[index] = coverage;
                    // Offsets within the box, so its sides must fit in a short.
                    screenXs[index] = (short)(sxp - box.Left);
                    screenYs[index] = (short)(syp - box.Top);
                }
            }
        }
    }

    // The texture maps straight onto uvs, with v running upward.
    private static double PixelXd(double u, int width) => u * width;
    /// <summary>
    /// v runs upward, so v = 1 is row 0 and v = 0 is the canvas's full height. For example, v 0.25
    /// on a 256-high canvas gives 192.
    /// </summary>
    private static double PixelYd(double v, int height) => (1 - v) * height;

    private static int PixelX(double u, int width) => Clamp((int)System.Math.Floor(PixelXd(u, width)), width);
    private static int PixelY(double v, int height) => Clamp((int)System.Math.Floor(PixelYd(v, height)), height);

    /// <summary>
    /// Only the top end is clamped, so u or v of exactly 1 lands on the last texel rather than one
    /// past it. Negative results pass through, and callers reject or clamp them.
    /// </summary>
    private static int Clamp(int i, int size) => i < size ? i : size - 1;
}
