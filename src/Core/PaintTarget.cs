using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.Fields;
using Rhino.Render.ChangeQueue;
using System.Diagnostics;

namespace UVPaint.Core
{
    /// <summary>
    /// A paintable target: an object, its render mesh, and the material it wears.
    /// The editor reads this, paints onto it, and commits the result back as
    /// textures on the material it wears, or on a copy of it.
    /// </summary>
    public sealed class PaintTarget
    {
        /// <summary>
        /// -1 matches no channel, so nothing is recalled until a mesh has been remembered.
        /// </summary>
        private static int _preparedChannel = -1;

        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        /// <summary>
        /// -1 means no channel has been mapped yet.
        /// </summary>
        private int _mappedChannel = -1;

        /// <summary>
        /// Guid.Empty means not yet resolved; EnsureOwnMaterial and LiveMaterial both test for it.
        /// </summary>
        private Guid _ownedMaterialId = Guid.Empty;

        /// <summary>
        /// This sets the weight probe's size, the smallest backdrop, and the sample grid MeanLevel
        /// aims for.
        /// </summary>
        private const int WeightProbeSize = 256;

        /// <summary>
        /// This bounds the doubling in SuggestResolution.
        /// </summary>
        public const int MaxResolution = 8192;

        private const string PaintedFileSuffix = "_UVPaint";

        private PaintTarget(RhinoDoc doc, RhinoObject obj, Mesh mesh, RenderMaterial material)
        {
            Document = doc;
            Object = obj;
            Mesh = mesh;
            Material = material;
        }

        /// <summary>The document the object lives in.</summary>
        public RhinoDoc Document { get; }

        /// <summary>The object being painted.</summary>
        public RhinoObject Object { get; }

        /// <summary>The render mesh the paint is mapped onto, with texture coordinates.</summary>
        public Mesh Mesh { get; }

        /// <summary>The material on the object at the time painting began.</summary>
        public RenderMaterial Material { get; private set; }

        /// <summary>The material the object wore before painting, if painting moved it to a copy — otherwise null.</summary>
        public RenderMaterial OriginalMaterial { get; private set; }

        /// <summary>A name built from the object's id and the original material's id, independent of the object's name.</summary>
        public string CacheName => $"UVPaint_{Object.Id:N}_{(OriginalMaterial ?? Material)?.Id:N}";

        public static bool TryCreate(RhinoDoc doc, RhinoObject obj, out PaintTarget target, out string error)
                    => TryCreate(doc, obj, null, out target, out error);

        /// <summary>
        /// The overload for an object wearing different materials on different faces, where only one of them should be paintable.
        /// </summary>
        public static bool TryCreate(RhinoDoc doc, RhinoObject obj, FaceMaterial wearing, out PaintTarget target, out string error)
                    => TryCreate(doc, obj, wearing, null, out target, out error);

        public static bool TryCreate(RhinoDoc doc, RhinoObject obj, FaceMaterial wearing, IReadOnlyList<RhinoObject> alsoPaint, out PaintTarget target, out string error)
        {
            target = null;
            error = null;

            if (obj == null)
            {
                error = "No object.";
                return false;
            }

            // The mapping's own mesh is hashed too, so a changed mapping is not taken for the prepared one.
            uint sourceHash = 0;
            // The channel 1 mapping is read here only for its mapping mesh. Any failure leaves
            // sourceHash at 0 rather than stopping creation.
            try
            {
                var m = obj.GetTextureMapping(1, out var xf);
                if (m != null && m.TryGetMappingMesh(out var mappingMesh) && mappingMesh != null)
                    sourceHash = TextureHash(mappingMesh);
            }
            catch { }

            Mesh mesh = ExtractRenderMesh(doc, obj, wearing?.Faces);
            if (mesh == null)
            {
                error = "That object has no render mesh to paint on.";
                return false;
            }

            // Many objects can share one attributed mesh; keep prepared data per
            // object so shared UV attributes cannot make one object paint another.
            bool recalled = false;
            // This static is set before RecallPreparedMesh compares against it and before
            // ApplyMappingToMesh stores it through RememberPreparedMesh, so both see the hash of
            // this call's mesh. The value is (TextureHash(mesh) * 16777619) ^ sourceHash, because
            // * binds tighter than ^, and it wraps in uint. When no mapping mesh was read,
            // sourceHash is 0 and the xor leaves the product unchanged.
            _pendingSourceHash = TextureHash(mesh) * 16777619u ^ sourceHash;
            try
            {
                var m = obj.GetTextureMapping(1, out var xf);
                if (m != null)
                {
                    // A hit needs the same runtime serial, mapping id, channel, vertex count and
                    // source hash. The mesh handed back is the stored instance itself, so every
                    // target recalled this way edits one shared Mesh.
                    Mesh prepared = RecallPreparedMesh(obj, m.Id, 1, mesh.Vertices.Count);
                    if (prepared != null)
                    {
                        mesh = prepared;
                        recalled = true;
                    }
                }
            }
            catch { }

            // This runs after the recall, so a recalled mesh is checked too. A mesh whose
            // coordinate count differs from its vertex count is refused the same as one with none.
            if (mesh.TextureCoordinates.Count != mesh.Vertices.Count || mesh.TextureCoordinates.Count == 0)
            {
                error = "That object's render mesh has no texture coordinates. Apply a UV mapping (or run Unwrap) first.";
                return false;
            }

            // What is worn — the face's own material if a subset was chosen, otherwise the
            // one material the object wears.
            RenderMaterial source = wearing?.Material;
            if (source == null)
                source = obj.RenderMaterial;

            if (source == null)
            {
                error = "That object has no material. Assign a Physically Based material first.";
                return false;
            }

            // Only the null test is used here; the material kept for painting is source itself,
            // not the converted one.
            var physicallyBased = source.ConvertToPhysicallyBased(RenderTexture.TextureGeneration.Skip);
            if (physicallyBased == null)
            {
                error = $"Material '{source.Name}' is not Physically Based. UVPaint paints PBR channels.";
                return false;
            }

            target = new PaintTarget(doc, obj, mesh, source);
            // An empty face list counts as no restriction, so WearMaterial later covers whole
            // objects.
            target._wornFaces = wearing?.Faces is { Count: > 0 } ? wearing.Faces : null;

            // A recalled mesh already carries mapped, cached coordinates. Setting _mappedChannel
            // to 1 makes a later ApplyMappingToMesh(1) return at once instead of remapping them.
            if (recalled)
            {
                // The recalled mesh is already mapped and cached, so only the mapping is read back.
                target.Mapping = obj.GetTextureMapping(1, out var xf);
                target._mappedChannel = 1;
            }
            else
            {
                target.ApplyMappingToMesh(1);
            }

            // Put every object that wears the same material onto one mesh, before anything is
            // measured, since everything after this is a property of the mesh.
            target.JoinWith(doc, 1, alsoPaint);

            return true;
        }

        /// <summary>All objects being painted together - normally only Object.</summary>
        public IReadOnlyList<RhinoObject> Objects =>
            _objects.Count > 0 ? _objects : new[] { Object };

        /// <summary>True when painting drew on every object that wears it.</summary>
        public bool PaintingAllSharers { get; private set; }

        /// <summary>
        /// Puts the other objects that wear the same material onto the same mesh, so they are paintable together. Always runs over one channel, since which objects share is a property of the material rather than the channel being painted.
        /// </summary>
        private void JoinWith(RhinoDoc doc, int channel, IReadOnlyList<RhinoObject> others)
        {
            JoinMeshes(doc, channel, others);
            CacheJoinedLayout(channel);
            ReportLayout();
        }

        /// <summary>The mesh joining itself, held apart from the cache step.</summary>
        private void JoinMeshes(RhinoDoc doc, int channel, IReadOnlyList<RhinoObject> others)
        {
            // The list is reset on every call so nothing is listed twice, and Object always comes
            // first.
            _objects.Clear();
            _objects.Add(Object);

            if (others == null || others.Count == 0)
            {
                RhinoApp.WriteLine("UVPaint: nothing else wears this material, so one object is painted.");
                return;
            }

            // Joining onto a blank would silently repaint the object it joins onto.
            RenderMaterial ours = Material;
            if (ours == null)
            {
                RhinoApp.WriteLine("UVPaint: this object has no render material to match the others against, so one object is painted.");
                return;
            }

            foreach (var other in others)
            {
                // Object is skipped even when the caller lists it.
                if (other == null || other.Id == Object.Id)
                    continue;

                RenderMaterial theirs;
                try { theirs = other.RenderMaterial; } catch { continue; }

                if (theirs != null && theirs.Id != ours.Id)
                {
                    // Something the caller did not ask for, saying why - the list they got it
                    // from is the caller's business, but the reason is not.
                    RhinoApp.WriteLine($"UVPaint: '{other.Name}' wears '{theirs?.Name}' rather than " +
                        $"'{ours.Name}', so it is left out - a texture belongs to one material.");
                    continue;
                }

                // Null faces means the other object's whole render mesh is used, even when Object
                // was limited to some faces.
                Mesh theirMesh = ExtractRenderMesh(doc, other, null);
                if (theirMesh == null)
                {
                    RhinoApp.WriteLine($"UVPaint: '{other.Name}' wears the same material but has no render mesh, so it is left out.");
                    continue;
                }
                if (theirMesh.TextureCoordinates.Count != theirMesh.Vertices.Count ||
                    theirMesh.TextureCoordinates.Count == 0)
                {
                    RhinoApp.WriteLine($"UVPaint: '{other.Name}' wears the same material but has no texture coordinates, so it is left out.");
                    continue;
                }

                // Each other mesh is mapped with its own object's mapping before Append, so its
                // coordinates match what that object renders with.
                if (!MapMeshFor(other, theirMesh, channel))
                {
                    RhinoApp.WriteLine($"UVPaint: '{other.Name}' wears the same material but its mapping did not resolve, so it is left out.");
                    continue;
                }

                // The counts are taken before Append, so the message below can show each side and
                // the total.
                int vertices = Mesh.Vertices.Count;
                int coordinates = Mesh.TextureCoordinates.Count;
                Mesh.Append(theirMesh);
                _objects.Add(other);

                if (Mesh.TextureCoordinates.Count != Mesh.Vertices.Count)
                    RhinoApp.WriteLine($"UVPaint: joining '{other.Name}' lost the texture coordinates " +
                        $"({vertices}+{theirMesh.Vertices.Count} vertices, {coordinates}+{theirMesh.TextureCoordinates.Count} coordinates, {Mesh.TextureCoordinates.Count} after) - its UVs will not show.");
            }

            if (_objects.Count <= 1)
                return;

            // All of them share the material means all of them draw the same canvas.
            PaintingAllSharers = SharersOf(doc, Object, ours).Count + 1 <= _objects.Count;
            // Mesh has just had other objects appended, and it may be the very instance
            // RememberPreparedMesh stored. Dropping it stops a later TryCreate for Object alone
            // from recalling the joined mesh.
            ForgetPreparedMesh();
            RhinoApp.WriteLine($"UVPaint: painting {_objects.Count} objects that share " +
                $"'{ours.Name}' - they share its texture, so they share this canvas.");
        }

        /// <summary>Says what the mesh being painted says about its layout, because a layout out of the 0..1 square is the commonest cause of paint showing in the wrong place.</summary>
        private void ReportLayout()
        {
            if (Mesh == null)
                return;

            // A mesh with no coordinates is either a failed bake or one nobody mapped.
            if (Mesh.TextureCoordinates.Count == 0 ||
                Mesh.TextureCoordinates.Count != Mesh.Vertices.Count)
            {
                RhinoApp.WriteLine("UVPaint: the mesh being painted has no texture coordinates, so the UV view has no layout to draw.");
                return;
            }

            // Worth saying on its own - a layout that is not cached is recomputed each time
            // something asks, and the display asking is where it first shows.
            if (!Mesh.HasCachedTextureCoordinates)
                RhinoApp.WriteLine("UVPaint: the layout is not cached, so the display may recompute it - paint may land away from where it is aimed.");

            // One line when the layout is off the canvas, with the span.
            if (OutsideTheCanvas(Mesh))
                RhinoApp.WriteLine($"UVPaint: the layout spans {Span(Mesh)}.");
        }

        /// <summary>True when the mesh's layout reaches outside the 0..1 square by more than float noise.</summary>
        private static bool OutsideTheCanvas(Mesh mesh)
        {
            var coords = mesh.TextureCoordinates;
            for (int i = 0; i < coords.Count; i++)
            {
                var t = coords[i];
                // The 0.001 slack is about 4 pixels on a 4096 canvas. Example: 1.0005 counts as
                // inside and 1.002 as outside.
                if (t.X < -0.001f || t.X > 1.001f || t.Y < -0.001f || t.Y > 1.001f)
                    return true;
            }
            return false;
        }

        /// <summary>Builds a mapping for the joined mesh and caches it, so the display and the paint agree about where the layout is. Never replaces a cache that is already there.</summary>
        private void CacheJoinedLayout(int channel)
        {
            if (Mesh == null || Mesh.Vertices.Count == 0)
                return;
            if (Mesh.TextureCoordinates.Count != Mesh.Vertices.Count)
                return;

            // A recalled mesh arrives already cached against the mapping it was built with.
            if (Mesh.HasCachedTextureCoordinates)
                return;

            // Objects that share a material usually share the texture too, and then share a
            // mapping component.
            var wanted = new Point2f[Mesh.TextureCoordinates.Count];
            for (int i = 0; i < wanted.Length; i++)
                wanted[i] = Mesh.TextureCoordinates[i];

            // The shared mapping is tried first because, with its transform, it is what every
            // object renders with. The joined mesh's custom mapping is used only when that cache
            // does not reproduce the coordinates.
            var shared = SharedMapping(channel, out var transform);
            if (shared != null && TryCacheAgainst(shared, ref transform, wanted, "the mapping they share"))
                return;

            // Otherwise a custom mapping made from the joined mesh itself.
            try
            {
                var own = TextureMapping.CreateCustomMeshMapping(Mesh);
                var identity = Transform.Identity;
                if (own != null && TryCacheAgainst(own, ref identity, wanted, "the joined layout"))
                    return;
            }
            catch { }

            RhinoApp.WriteLine("UVPaint: the joined layout could not be cached, so the display may recompute it as surface parameters - paint on several objects at once may land away from where it is aimed.");
        }

        /// <summary>
        /// Caches with one mapping and checks that what ends up cached is what was asked for, taking the cache back if it is not. Either way the mesh's own coordinates are restored afterwards.
        /// </summary>
        private bool TryCacheAgainst(TextureMapping mapping, ref Transform xform, Point2f[] wanted, string what)
        {
            try { Mesh.SetCachedTextureCoordinates(mapping, ref xform); }
            catch { return false; }

            if (CacheReproduces(mapping.Id, wanted))
            {
                // Caching can rewrite the coordinates the mesh carries - restore them, so the
                // mesh and its cache agree.
                Restore(wanted);
                return true;
            }

            // The cache was built and is wrong, so take it back rather than leaving later
            // reads to trust it.
            try { Mesh.InvalidateCachedTextureCoordinates(false); } catch { }
            Restore(wanted);
            return false;
        }

        /// <summary>True when the mesh's cache under this mapping gives the coordinates asked for.</summary>
        private bool CacheReproduces(Guid mappingId, Point2f[] wanted)
        {
            try
            {
                var cached = Mesh.GetCachedTextureCoordinates(mappingId);
                if (cached == null || cached.Count != wanted.Length)
                    return false;

                for (int i = 0; i < wanted.Length; i++)
                {
                    if (!cached.TryGetAt(i, out double u, out double v, out _))
                        return false;
                    // 1e-4 is about 0.8 pixel on an 8192 canvas and 0.1 pixel at 1024.
                    if (Math.Abs(u - wanted[i].X) > 1e-4 || Math.Abs(v - wanted[i].Y) > 1e-4)
                        return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Puts back the coordinates the mesh carried before the cache was asked for.</summary>
        private void Restore(Point2f[] wanted)
        {
            if (Mesh.TextureCoordinates.Count != wanted.Length)
                return;
            for (int i = 0; i < wanted.Length; i++)
                Mesh.TextureCoordinates[i] = wanted[i];
        }

        /// <summary>The one mapping every target object resolves to, or null where they disagree - mapping and transform both have to agree before one cache can serve them all.</summary>
        private TextureMapping SharedMapping(int channel, out Transform xform)
        {
            xform = Transform.Identity;
            TextureMapping first = null;
            Transform firstXform = Transform.Identity;

            foreach (var obj in Objects)
            {
                if (obj == null)
                    return null;
                TextureMapping m;
                Transform x;
                try { m = obj.GetTextureMapping(channel, out x); } catch { return null; }
                if (m == null)
                    return null;

                if (first == null)
                {
                    first = m;
                    firstXform = x;
                }
                else if (m.Id != first.Id || !x.Equals(firstXform))
                {
                    return null;
                }
            }
            xform = firstXform;
            return first;
        }

        private static string Span(Mesh mesh)
        {
            var coords = mesh?.TextureCoordinates;
            if (coords == null || coords.Count == 0)
                return "nothing (no texture coordinates)";
            float minU = float.MaxValue, minV = float.MaxValue, maxU = float.MinValue, maxV = float.MinValue;
            for (int i = 0; i < coords.Count; i++)
            {
                var t = coords[i];
                if (t.X < minU) minU = t.X;
                if (t.X > maxU) maxU = t.X;
                if (t.Y < minV) minV = t.Y;
                if (t.Y > maxV) maxV = t.Y;
            }
            bool outside = minU < -0.001f || minV < -0.001f || maxU > 1.001f || maxV > 1.001f;
            return $"u {minU:F3}..{maxU:F3}, v {minV:F3}..{maxV:F3}" +
                   (outside ? " (outside the unit square, so some of it is off the canvas)" : "");
        }

        /// <summary>
        /// Every object in the document whose material is the same one as this one's, or as the one given - the objects a texture on that material could land on too.
        /// </summary>
        public static IReadOnlyList<RhinoObject> SharersOf(RhinoDoc doc, RhinoObject obj, RenderMaterial material = null)
        {
            var shared = new List<RhinoObject>();

            if (doc == null || obj == null)
                return shared;

            try { material ??= obj.RenderMaterial; } catch { return shared; }
            if (material == null) return shared;

            ObjectEnumeratorSettings settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true,
                ReferenceObjects = true,
                DeletedObjects = false,
            };

            foreach (RhinoObject other in doc.Objects.GetObjectList(settings))
            {
                if (other == null || other.Id == obj.Id)
                    continue;

                RenderMaterial theirs;
                try { theirs = other.RenderMaterial; } catch { continue; }
                if (theirs != null && theirs.Id == material.Id)
                    shared.Add(other);
            }

            return shared;
        }

        /// <summary>
        /// Maps another object's mesh with that object's own mapping on the channel, keeping the mesh's coordinates where the mapping does not resolve, and caches the result.
        /// </summary>
        private static bool MapMeshFor(RhinoObject obj, Mesh mesh, int channel)
        {
            TextureMapping mapping;
            Transform xform;
            try { mapping = obj.GetTextureMapping(channel, out xform); }
            catch { return false; }
            if (mapping == null)
                return true;

            try
            {
                var original = new Point2f[mesh.TextureCoordinates.Count];
                for (int i = 0; i < original.Length; i++)
                    original[i] = mesh.TextureCoordinates[i];
                bool originallyParameters = LooksLikeSurfaceParameters(original);

                mesh.SetTextureCoordinates(mapping, xform, false, true);
                var mapped = new Point2f[mesh.TextureCoordinates.Count];
                for (int i = 0; i < mapped.Length; i++)
                    mapped[i] = mesh.TextureCoordinates[i];

                // A mapping that did not resolve comes back as bare surface parameters; the
                // mesh already had valid UVs, so keep them in that case.
                if (!originallyParameters && LooksLikeSurfaceParameters(mapped) && mapped.Length == original.Length)
                {
                    for (int i = 0; i < original.Length; i++)
                        mesh.TextureCoordinates[i] = original[i];
                }

                mesh.SetCachedTextureCoordinates(mapping, ref xform);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>The mapping applied to the target mesh, remembered so callers know whether it has been sorted out yet.</summary>
        public TextureMapping Mapping { get; internal set; }

        /// <summary>
        /// This is an order-sensitive hash of the raw float bits of the coordinates. The seed
        /// depends on the count, and each X and Y is folded in by a multiply and then an xor,
        /// wrapping in uint. An empty mesh hashes to 0. Coordinates equal in value but different in
        /// bits, such as 0 and -0, hash differently.
        /// </summary>
        private static uint TextureHash(Mesh mesh)
                    {
                        var coords = mesh.TextureCoordinates;
                        // The unchecked cast is needed because the constant is larger than
                        // int.MaxValue.
                        uint h = (uint)(coords.Count * unchecked((int)0x9E3779B1));
                        for (int i = 0; i < coords.Count; i++)
                        {
                            h = h * 16777619u ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(coords[i].X), 0);
                            h = h * 16777619u ^ (uint)BitConverter.ToInt32(BitConverter.GetBytes(coords[i].Y), 0);
                        }
                        return h;
                    }

                    /// <summary>The last prepared mesh, held statically so a second PaintTarget for the same object reuses it.</summary>
                    private static Guid _preparedMappingId = Guid.Empty;
                    private static uint _preparedSerial = 0;
                    private static Mesh _preparedMesh;
                    private static uint _preparedSourceHash = 0;
                    private static uint _pendingSourceHash = 0;

                    /// <summary>Return the prepared mesh if it was prepared for this object, mapping, channel and source, so all callers see the same coordinates.</summary>
                    private static Mesh RecallPreparedMesh(RhinoObject obj, Guid mappingId, int channel, int expectedVertices)
                    {
                        if (_preparedMesh == null) return null;
                        if (_preparedSerial != obj.RuntimeSerialNumber) return null;
                        if (_preparedMappingId != mappingId) return null;
                        if (_preparedChannel != channel) return null;
                        if (_preparedMesh.Vertices.Count != expectedVertices) return null;
                        if (_preparedSourceHash != _pendingSourceHash) return null;
                        return _preparedMesh;
                    }

                    /// <summary>Remember the prepared mesh so the next caller asking about this object can reuse it.</summary>
                    private static void RememberPreparedMesh(RhinoObject obj, Guid mappingId, int channel, Mesh mesh)
                    {
                        _preparedSerial = obj.RuntimeSerialNumber;
                        _preparedMappingId = mappingId;
                        _preparedChannel = channel;
                        _preparedMesh = mesh;
                        _preparedSourceHash = _pendingSourceHash;
                    }

                    /// <summary>Release the prepared mesh, for instance when the paint is committed and the object might be edited.</summary>
                    public static void ForgetPreparedMesh()
                    {
                        _preparedMesh = null;
                        _preparedChannel = -1;
                        _preparedMappingId = Guid.Empty;
                        _preparedSerial = 0;
                        _preparedSourceHash = 0;
                        _pendingSourceHash = 0;
                    }

                    /// <summary>
                    /// Ask Rhino for the object's own channel mapping and map the target mesh with it, so our layout is identical to the one the object renders with.
                    /// </summary>
                    public bool ApplyMappingToMesh(int channel)
                    {
                        // When the channel is already mapped there is no remapping, and the result
                        // says whether a mapping was found then.
                        if (_mappedChannel == channel)
                            return Mapping != null;
                        try
                        {
                            TextureMapping mapping = Object.GetTextureMapping(channel, out Transform xform);
                            Mapping = mapping;

                            // _mappedChannel stays unchanged here, so a later call asks again.
                            if (mapping == null)
                                return false;

                            // A mapping that does not resolve comes back as bare surface
                            // parameters; keep the render mesh's own coordinates then, since
                            // they are what the paint has to follow.
                            var before = new Point2f[Mesh.TextureCoordinates.Count];
                            for (int i = 0; i < before.Length; i++)
                                before[i] = Mesh.TextureCoordinates[i];
                            bool wasParameters = LooksLikeSurfaceParameters(before);

                            Mesh.SetTextureCoordinates(mapping, xform, false, true);

                            var after = new Point2f[Mesh.TextureCoordinates.Count];
                            for (int i = 0; i < after.Length; i++)
                                after[i] = Mesh.TextureCoordinates[i];

                            // The originals come back only when they did not already look like
                            // parameters, the mapped ones do, and the count is unchanged;
                            // otherwise the mapped coordinates stand.
                            if (!wasParameters && LooksLikeSurfaceParameters(after) && after.Length == before.Length)
                            {
                                for (int i = 0; i < before.Length; i++)
                                    Mesh.TextureCoordinates[i] = before[i];
                                RhinoApp.WriteLine("UVPaint: the object's mapping did not resolve; keeping the render mesh's own texture coordinates.");
                            }

                            Mesh.SetCachedTextureCoordinates(mapping, ref xform);
                            // This stores a reference to Mesh itself, together with the hash
                            // TryCreate put in _pendingSourceHash.
                            RememberPreparedMesh(Object, mapping.Id, channel, Mesh);

                            _mappedChannel = channel;
                            return true;
                        }
                        catch (Exception ex)
                        {
                            RhinoApp.WriteLine($"UVPaint: could not apply the object's channel {channel} mapping ({ex.Message}); painting may be offset.");
                            Mapping = null;
                            return false;
                        }
                    }

                    /// <summary>True if the UVs look like surface parameters (u,v) spanning the whole 0..1 square.</summary>
                    private static bool LooksLikeSurfaceParameters(Point2f[] coords)
                    {
                        if (coords == null || coords.Length == 0)
                            return false;
                        float minU = float.MaxValue, maxU = float.MinValue;
                        float minV = float.MaxValue, maxV = float.MinValue;
                        foreach (var uv in coords)
                        {
                            if (uv.X < minU) minU = uv.X; if (uv.X > maxU) maxU = uv.X;
                            if (uv.Y < minV) minV = uv.Y; if (uv.Y > maxV) maxV = uv.Y;
                        }
                        // Require a little slack so floating-point noise at the seam does not count.
                        return minU < 0.002f && maxU > 0.99f && minV < 0.002f && maxV > 0.99f;
                    }

        /// <summary>
        /// Puts a material on the listed faces of the object, or on every object being painted when no faces are given.
        /// </summary>
        private void WearMaterial(RenderMaterial material, IReadOnlyList<int> faces = null)
        {
            if (material == null)
                return;

            // Every hidden object is shown for the duration, then put back the way it was -
            // showing it for good would change what the caller's document looks like.
            var shown = new List<Guid>();
            foreach (var obj in Objects)
                if (!obj.Visible)
                {
                    Document.Objects.Show(obj.Id, true);
                    shown.Add(obj.Id);
                }

            try
            {
                var refs = new List<ObjRef>();
                if (faces != null && faces.Count > 0)
                {
                    foreach (int f in faces)
                        refs.Add(new ObjRef(Document, Object.Id,
                                            new ComponentIndex(ComponentIndexType.BrepFace, f)));
                }
                else
                {
                    // Every object that shares this material gets it, not just the one the
                    // user happened to pick - otherwise committing leaves a painted copy and
                    // an unpainted original side by side.
                    foreach (var obj in Objects)
                        refs.Add(new ObjRef(Document, obj.Id, ComponentIndex.Unset));
                }

                // On success this returns, and the finally block re-hides what was shown. A false
                // result or an exception falls through to the whole-object assignment below for
                // every object.
                if (material.AssignTo(refs, RenderMaterial.AssignToSubFaceChoices.WholeObject,
                                      RenderMaterial.AssignToBlockChoices.AssignToLeaves, false))
                    return;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: assigning '{material.Name}' the careful way failed ({ex.Message}).");
            }
            finally
            {
                if (shown.Count > 0)
                    foreach (Guid id in shown)
                        Document.Objects.Hide(id, true);
            }

            // The direct assignment, for when the careful one did not succeed.
            foreach (var obj in Objects)
            {
                obj.RenderMaterial = material;
                obj.CommitChanges();
            }
        }

        /// <summary>
        /// The material or materials that show on an object, by face, because an object can wear different materials on different faces.
        /// </summary>
        public static IReadOnlyList<FaceMaterial> MaterialsOn(RhinoObject obj)
        {
            var found = new List<FaceMaterial>();

            if (obj == null)
                return found;

            Brep brep = obj.Geometry as Brep;
            if (brep != null)
            {
                for (int f = 0; f < brep.Faces.Count; f++)
                {
                    RenderMaterial mat;
                    try { mat = obj.GetRenderMaterial(new ComponentIndex(ComponentIndexType.BrepFace, f)); }
                    catch { mat = null; }
                    // A face with no material, or whose lookup throws, is left out of every entry.
                    if (mat == null)
                        continue;

                    FaceMaterial entry = null;
                    // Faces are grouped by material id, so entries keep first-seen order and each
                    // face appears once.
                    foreach (var existing in found)
                        if (existing.Material != null && existing.Material.Id == mat.Id)
                        {
                            entry = existing;
                            break;
                        }
                    if (entry == null)
                    {
                        entry = new FaceMaterial { Material = mat, Name = mat.Name };
                        found.Add(entry);
                    }
                    entry.Faces.Add(f);
                }
            }

            // Whatever the object itself wears, for anything that is not a brep or showed on
            // no face of one - and so the one-material answer is the same as it always was.
            if (found.Count == 0)
            {
                RenderMaterial whole = obj.RenderMaterial;
                if (whole != null)
                    found.Add(new FaceMaterial { Material = whole, Name = whole.Name });
            }

            // One material on every face is not a choice the user is making, so it stands for
            // the whole object rather than showing up as if it were a restriction to faces.
            if (found.Count == 1)
                found[0].Faces.Clear();

            return found;
        }

        private IReadOnlyList<int> _wornFaces;

        /// <summary>The materials an object wears, split by the faces they are on.</summary>
        public sealed class FaceMaterial
        {
            public RenderMaterial Material;
            public string Name;
            /// <summary>
            /// An empty list means the whole object.
            /// </summary>
            public List<int> Faces = new List<int>();
        }

        /// <summary>
        /// Render mesh of just the listed faces, or the whole object's render mesh if no faces are given or the object is not Brep-based.
        /// </summary>
        private static Mesh ExtractRenderMesh(RhinoDoc doc, RhinoObject obj, IReadOnlyList<int> faces)
        {
            // A single render mesh is duplicated for the caller, so nothing that was handed
            // out can be changed by the next one who asks.
            if (faces != null && faces.Count > 0)
            {
                Brep brep = obj.Geometry as Brep;
                if (brep != null)
                {
                    var combined = new Mesh();
                    foreach (int fi in faces)
                    {
                        // Out-of-range face indices are skipped.
                        if (fi < 0 || fi >= brep.Faces.Count)
                            continue;
                        Mesh m = brep.Faces[fi].GetMesh(MeshType.Render);
                        if (m == null)
                        {
                            // Render meshes are built on demand with the document's current
                            // meshing settings, then read again.
                            obj.CreateMeshes(MeshType.Render, MeshingParameters.DocumentCurrentSetting(doc), false);
                            m = brep.Faces[fi].GetMesh(MeshType.Render);
                        }
                        if (m != null)
                            combined.Append(m);
                    }
                    // If no listed face gave a mesh, the whole object's render mesh is used
                    // instead.
                    if (combined.Faces.Count > 0)
                        return combined;
                }
            }

            Mesh[] meshes = obj.GetMeshes(MeshType.Render);
            if (meshes == null || meshes.Length == 0)
            {
                obj.CreateMeshes(MeshType.Render, MeshingParameters.DocumentCurrentSetting(doc), false);
                meshes = obj.GetMeshes(MeshType.Render);
            }

            if (meshes == null || meshes.Length == 0)
                return null;

            if (meshes.Length == 1)
                return meshes[0].DuplicateMesh();

            // Several render meshes are appended into a new mesh, so the object's own meshes are
            // left as they are.
            var combinedMesh = new Mesh();
            foreach (var m in meshes)
                if (m != null) combinedMesh.Append(m);

            if (combinedMesh.Faces.Count <= 0) return null;
            return combinedMesh;
        }

        /// <summary>
        /// The material in the document right now, which is the owned material once it has been resolved and the original before it.
        /// </summary>
        public RenderMaterial LiveMaterial
        {
            get
            {
                if (_ownedMaterialId != Guid.Empty)
                {
                    // If the owned material has left the document, Find gives null and Material is
                    // returned.
                    var live = Document.RenderMaterials.Find(_ownedMaterialId);
                    if (live != null)
                        return live;
                }
                return Material;
            }
        }

        /// <summary>
        /// Makes sure the object is wearing a material this session is allowed to edit - the one it wears if nothing else is affected, otherwise a copy.
        /// </summary>
        public RenderMaterial EnsureOwnMaterial()
        {
            // Already resolved - either to the material we copied, or to one already recorded
            // as ours - so nothing below should run a second time and make another.
            if (_ownedMaterialId != Guid.Empty)
                return LiveMaterial;

            // The checks run in this order: name suffix, recorded copy, sole wearer, all wearers
            // being painted, and only then a new copy. The first that matches decides, and each
            // one sets _ownedMaterialId so later calls return at the top.
            RenderMaterial source = Material;

            // The object is already wearing one of our copies. Only the name is checked.
            if (IsOwnedMaterialName(source.Name))
            {
                _ownedMaterialId = source.Id;
                return LiveMaterial;
            }

            // Keyed on the id of the material being edited rather than on a fixed attribute
            // name, because an object can wear several distinct materials at once - keyed on
            // the name, a second distinct source would find the first one's copy in the
            // document and paint straight into it.
            Guid recordedMaterialId = ReadRecordedMaterialId(source.Id);
            if (recordedMaterialId != Guid.Empty)
            {
                var recorded = Document.RenderMaterials.Find(recordedMaterialId);
                if (recorded != null)
                {
                    _ownedMaterialId = recordedMaterialId;
                    OriginalMaterial = source;
                    Material = recorded;
                    WearMaterial(recorded, _wornFaces);
                    return LiveMaterial;
                }
            }

            // Only this object wears it, so painting into it touches nothing else.
            int sharers = CountObjectsUsing(Document, source.Id);
            // Zero wearers falls in here as well.
            if (sharers <= 1)
            {
                _ownedMaterialId = source.Id;
                PaintedInPlace = true;
                RhinoApp.WriteLine($"UVPaint: '{source.Name}' is only on this object, so painting into it directly.");
                return LiveMaterial;
            }

            // Everything that wears it is being painted, so one set of textures serves them
            // all correctly - a copy is not needed.
            if (PaintingAllSharers)
            {
                _ownedMaterialId = source.Id;
                PaintedInPlace = true;
                RhinoApp.WriteLine($"UVPaint: painting into '{source.Name}' directly - all {sharers} objects " +
                                   $"wearing it are being painted together.");
                return LiveMaterial;
            }

            // When the copy fails, source is returned and _ownedMaterialId stays empty, so the
            // next call tries again from the top.
            RenderMaterial copy = source.MakeCopy() as RenderMaterial;
            if (copy == null)
                return source;

            RhinoApp.WriteLine($"UVPaint: '{source.Name}' is used by {sharers} objects, " +
                               $"so painting into a copy — the others are left alone.");

            // The suffix is what IsOwnedMaterialName looks for, so a later session that finds the
            // object wearing this copy takes it as its own instead of copying again. Example:
            // "Oak" becomes "Oak (UVPaint)", and a null name gives "Material (UVPaint)".
            copy.Name = (source.Name ?? "Material") + OwnedMaterialSuffix;

            // The copy is added to the document before it is worn, because LiveMaterial finds the
            // owned material by id in the document's table.
            Document.RenderMaterials.Add(copy);

            _ownedMaterialId = copy.Id;
            // MadeFreshCopy makes WritePaintedTexture choose a free file name rather than
            // overwrite a painted file that the source material, still worn by the others, points
            // at.
            MadeFreshCopy = true;
            OriginalMaterial = source;
            Material = copy;
            WearMaterial(LiveMaterial, _wornFaces);
            // This is keyed by the source id, which is what ReadRecordedMaterialId looks up and
            // what RestoreOriginalMaterial deletes.
            RecordMaterialId(source.Id, copy.Id);
            return LiveMaterial;
        }

        /// <summary>True when the name carries the suffix our copies are given.</summary>
        private static bool IsOwnedMaterialName(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;

            return name.Contains(OwnedMaterialSuffix);
        }

        /// <summary>The suffix that makes an automatic copy of a material recognisable.</summary>
        public const string OwnedMaterialSuffix = " (UVPaint)";

        /// <summary>True when painting goes straight into the material the object wore rather than into a copy.</summary>
        public bool PaintedInPlace { get; private set; }


        /// <summary>True when this session wired a fresh copy into the scene.</summary>
        public bool MadeFreshCopy { get; private set; }

        /// <summary>How many objects wear the material, stopping once it is more than one.</summary>
        private static int CountObjectsUsing(RhinoDoc doc, Guid materialId)
        {
            // The result is 0, 1 or 2, where 2 means "more than one". CountIn stops at the second
            // match, and the definition pass runs only while the total is still at most one.
            var settings = new ObjectEnumeratorSettings
            {
                NormalObjects = true,
                LockedObjects = true,
                HiddenObjects = true,
                ReferenceObjects = true,
                DeletedObjects = false,
            };

            int count = CountIn(doc, materialId, settings, 0);
            if (count > 1)
                return count;

            // Objects inside instance definitions count too - the paint is being written onto
            // that material, so editing it in place would reach into every instance of the block.
            var insideDefinitions = new ObjectEnumeratorSettings
            {
                IdefObjects = true,
                ReferenceObjects = true,
                DeletedObjects = false,
            };
            // The running count is passed in, so one wearer outside definitions plus one inside
            // gives 2.
            return CountIn(doc, materialId, insideDefinitions, count);
        }

        private static int CountIn(RhinoDoc doc, Guid materialId,
                                   ObjectEnumeratorSettings settings, int count)
        {
            foreach (RhinoObject o in doc.Objects.GetObjectList(settings))
            {
                RenderMaterial m;
                try { m = o.RenderMaterial; }
                catch { continue; }

                if (m == null || m.Id != materialId)
                    continue;

                // Pre-increment, so the second match returns 2 at once.
                if (++count > 1)
                    return count;
            }
            return count;
        }

        private const string OwnedMaterialKeyPrefix = "UVPaint.Material.";

        private static string OwnedMaterialKey(Guid sourceMaterialId)
        {
            // A separate key for each material being painted with, so an object wearing
            // more than one does not have the second record stepped on by the first.
            return OwnedMaterialKeyPrefix + sourceMaterialId.ToString("N");
        }

        /// <summary>The copy of this material already recorded on the object, if any - so repeating the step finds it instead of adding another copy.</summary>
        private Guid ReadRecordedMaterialId(Guid sourceMaterialId)
        {
            try
            {
                string value = Object.Attributes.GetUserString(OwnedMaterialKey(sourceMaterialId));
                if (!string.IsNullOrEmpty(value) && Guid.TryParse(value, out Guid id))
                    return id;
            }
            catch { }
            return Guid.Empty;
        }

        /// <summary>
        /// Records on the object which copy belongs to which source material, as a user string keyed by the source material's id.
        /// </summary>
        private void RecordMaterialId(Guid sourceMaterialId, Guid ownedMaterialId)
        {
            try
            {
                Object.Attributes.SetUserString(OwnedMaterialKey(sourceMaterialId), ownedMaterialId.ToString());

                // The single key an earlier version wrote.
                Object.Attributes.DeleteUserString("UVPaint.MaterialId");
                Object.CommitChanges();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: could not record the material id on the object ({ex.Message}).");
            }
        }

        /// <summary>
        /// Puts the worn material back to what the object wore before painting, and takes this session's working copy back out of the scene.
        /// </summary>
        public void RestoreOriginalMaterial()
        {
            // OriginalMaterial is set only when a copy was worn, so painting in place has nothing
            // to put back.
            if (OriginalMaterial == null)
                return;

            // Every object that shares the material is put back, not only this one.
            RenderMaterial painted = LiveMaterial;

            WearMaterial(OriginalMaterial, _wornFaces);
            Material = OriginalMaterial;
            OriginalMaterial = null;
            _ownedMaterialId = Guid.Empty;

            try
            {
                // The record names the copy, and the copy no longer exists.
                if (Material != null)
                    Object.Attributes.DeleteUserString(OwnedMaterialKey(Material.Id));
                Object.CommitChanges();
            }
            catch { }

            // The copy is removed last, after every wearer has been moved back, so no object is
            // left wearing a material that has left the document.
            if (painted != null)
                Document.RenderMaterials.Remove(painted);
        }

        /// <summary>The UV mapping already on a channel's texture, so painting lands where the texture already does.</summary>
        public UvTransform ReadChannelMapping(PaintChannel channel)
        {
            string slot = channel.SlotName(LiveMaterial);
            if (string.IsNullOrEmpty(slot))
                return UvTransform.Identity;

            RenderContent child = LiveMaterial.FindChild(slot);
            if (child is RenderTexture texture)
                return UvTransform.FromTexture(texture);

            return UvTransform.Identity;
        }

        /// <summary>The mapping already on this node's texture.</summary>
        public UvTransform ReadNodeMapping(PaintNode node)
        {
            if (node != null && node.Texture != null)
                return UvTransform.FromTexture(node.Texture);
            return UvTransform.Identity;
        }

        /// <summary>The pixels of the node's texture.</summary>
        public Bitmap ReadNodeTexture(PaintNode node, int resolution)
        {
            if (node == null || node.Texture == null)
                return null;
            return ReadTexturePixels(node.Texture, node.Channel, resolution);
        }

        /// <summary>
        /// What shows under a texture layer — its parent rendered with the layer replaced by black — and how much of it gets through, measured by replacing the layer with white.
        /// </summary>
        public Bitmap CaptureBackdrop(PaintNode node, int resolution, out double weight)
        {
            // Every early return leaves weight at 1, which treats the layer as covering fully.
            weight = 1.0;
            if (node == null || !(node.Parent is RenderTexture))
                return null;

            Bitmap backdrop = null;
            try
            {
                // On a copy, so the material the document renders with is never changed.
                RenderMaterial copy = Material.MakeCopy() as RenderMaterial;
                if (copy == null)
                    return null;

                PaintNode match = null;
                foreach (var pn in PaintNode.Build(copy))
                    if (pn.DisplayPath == node.DisplayPath) { match = pn; break; }
                // The node is found again in the copy by DisplayPath, because node belongs to the
                // worn tree.
                if (!(match?.Parent is RenderTexture parent))
                    return null;

                int size = BackdropSize(parent, match.SlotName, resolution);

                // Backdrop — the parent with this layer replaced by black.
                backdrop = RenderWithFlatChild(parent, match.SlotName, Color.Black, size);
                if (backdrop == null)
                    return null;

                // Weight — how much brighter the parent gets when the layer is white instead.
                using (Bitmap throughMap = RenderWithFlatChild(parent, match.SlotName, Color.White,
                                                               WeightProbeSize))
                {
                    if (throughMap == null)
                    {
                        weight = 1.0;
                        backdrop.Dispose();
                        return null;
                    }
                    // Weight is how much of the layer reaches the result: (mean with white - mean
                    // with black) / 255, clamped to 0..1. Example: means of 40 and 200 give
                    // 160/255, about 0.63. The white probe is 256 pixels and the backdrop is its
                    // own size; both are means, so the sizes need not match.
                    weight = Math.Max(0.0, Math.Min(1.0,
                        (MeanLevel(throughMap) - MeanLevel(backdrop)) / 255.0));
                }

                // At 0.999 or more the layer covers everything under it, so no backdrop is
                // returned.
                if (weight >= 0.999)
                {
                    backdrop.Dispose();
                    return null;
                }
                return backdrop;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("UVPaint: could not read what is under this texture (" + ex.Message + ").");
                backdrop?.Dispose();
                weight = 1.0;
                return null;
            }
        }

        /// <summary>
        /// The largest natural pixel size among a node's sibling textures, for a backdrop comparable with them.
        /// </summary>
        private static int BackdropSize(RenderTexture parent, string slotName, int canvasSize)
        {
            int best = 0;
            for (var c = parent.FirstChild; c != null; c = c.NextSibling)
            {
                // The slot being painted is skipped, so the layer's own size does not set the
                // backdrop's size.
                if (c.ChildSlotName == slotName)
                    continue;
                best = Math.Max(best, NaturalSize(c));
            }
            if (best <= 0)
                best = 512;
            // Siblings with no pixel size give 512. The result is then held to canvasSize but
            // never below 256. Examples: a 2048 canvas with a 4096 sibling gives 2048, and a 128
            // canvas gives 256.
            return Math.Max(WeightProbeSize, Math.Min(canvasSize, best));
        }

        /// <summary>
        /// The texture evaluated without its local mapping, so it is read once over its whole extent rather than through its own tiling.
        /// </summary>
        private static Bitmap RasteriseWithoutTiling(RenderTexture texture, int width, int height)
        {
            if (width < 1 || height < 1)
                return null;

            Bitmap bmp = null;
            try
            {
                bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                // The bitmap is passed by ref because GenerateTextureSimulation may hand back a
                // different one. A false result or a null bitmap falls through to the dispose
                // below.
                if (texture.GenerateTextureSimulation(ref bmp,
                        RenderTexture.TextureEvaluatorFlags.DisableLocalMapping) && bmp != null)
                    return bmp;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: could not evaluate '{texture.Name}' ({ex.Message}); falling back to a plain rasterise.");
            }
            try { bmp?.Dispose(); } catch { }

            return null;
        }

        /// <summary>True if image adjustments other than their neutral setting are to be baked into painted output.</summary>
        private static bool HasAdjustments(RenderTexture texture)
        {
            try
            {
                foreach (var field in texture.Fields)
                {
                    if (!field.Name.StartsWith("rdk-texture-adjust", StringComparison.OrdinalIgnoreCase))
                        continue;
                    object raw = field.ValueAsObject();
                    if (raw == null)
                        continue;
                    if (raw is bool b)
                    {
                        if (b)
                            return true;
                        continue;
                    }
                    if (raw is IConvertible)
                    {
                        double v = Convert.ToDouble(raw);
                        // Neutral is 0.5 for gain, 0 for clamp minimum and hue shift, and 1 for
                        // any other adjust field; a difference above 1e-6 counts as adjusted.
                        // Boolean fields count only when true.
                        double neutral = field.Name.ToLowerInvariant() switch
                        {
                            "rdk-texture-adjust-gain"      => 0.5,
                            "rdk-texture-adjust-clamp-min" => 0.0,
                            "rdk-texture-adjust-hue-shift" => 0.0,
                            _                               => 1.0,
                        };
                        if (Math.Abs(v - neutral) > 1e-6)
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: could not read the image adjustments on '{texture.Name}' ({ex.Message}).");
            }
            return false;
        }

        /// <summary>The largest natural pixel dimension of the content or any descendant in its tree.</summary>
        private static int NaturalSize(RenderContent content)
        {
            int size = 0;
            if (content is RenderTexture texture)
            {
                try
                {
                    var ps = texture.PixelSize2;
                    if (ps.HasValue)
                        size = Math.Max(ps.Value.Item1, ps.Value.Item2);
                }
                catch { }
            }
            try
            {
                for (var c = content.FirstChild; c != null; c = c.NextSibling)
                    size = Math.Max(size, NaturalSize(c));
            }
            catch { }
            return size;
        }

        /// <summary>
        /// Renders the parent with a solid colour as the child on the named slot. SetChild never accepts null, so a solid colour stands in for "this layer removed".
        /// </summary>
        private static Bitmap RenderWithFlatChild(RenderTexture parent, string slotName, Color color, int size)
        {
            string path = null;
            try
            {
                // An 8 x 8 bitmap is enough because every pixel is the same colour.
                using (var bitmap = new Bitmap(8, 8))
                {
                    using (var g = Graphics.FromImage(bitmap))
                        g.Clear(color);

                    RenderTexture replacement = RenderTexture.NewBitmapTexture(bitmap, parent.DocumentAssoc);
                    if (replacement == null)
                        return null;

                    // The swap is bracketed by BeginChange/EndChange, and EndChange runs even when
                    // SetChild refuses.
                    parent.BeginChange(RenderContent.ChangeContexts.Program);
                    try
                    {
                        if (!parent.SetChild(replacement, slotName))
                            return null;
                    }
                    finally
                    {
                        parent.EndChange();
                    }
                }

                // Each probe gets a unique name, so two probes never share a file.
                path = Path.Combine(Path.GetTempPath(), $"uvpaint_probe_{Guid.NewGuid():N}.bmp");
                if (!parent.SaveAsImage(path, size, size, 32) || !File.Exists(path))
                    return null;

                // The pixels are copied out of the loaded bitmap, so the file is closed before the
                // finally block deletes it.
                using (var loaded = new Bitmap(path))
                    return new Bitmap(loaded);
            }
            finally
            {
                try { if (path != null && File.Exists(path)) File.Delete(path); } catch { }
            }
        }

        /// <summary>Mean luminance of a bitmap, sparse-sampled so the probe is not paying for a full pass it throws away.</summary>
        private static double MeanLevel(Bitmap bitmap)
        {
            var rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(rect, ImageLockMode.ReadOnly,
                                       PixelFormat.Format32bppArgb);
            try
            {
                int rowBytes = bitmap.Width * 4;
                var row = new byte[rowBytes];
                // One step serves both rows and columns. Example: a 1024-wide bitmap gives step 4,
                // about 256 x 256 samples; at 256 wide or narrower every pixel is read.
                int step = Math.Max(1, bitmap.Width / WeightProbeSize);

                double sum = 0;
                int n = 0;
                for (int y = 0; y < bitmap.Height; y += step)
                {
                    // Rows are addressed by Stride, not by width times four.
                    System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride),
                                                                row, 0, rowBytes);
                    for (int x = 0; x < rowBytes; x += step * 4)
                    {
                        // Format32bppArgb keeps each pixel in memory as blue, green, red, alpha,
                        // so the weights are applied to B, G, R. These are the Rec. 601 luma
                        // weights, giving 0..255.
                        sum += 0.114 * row[x] + 0.587 * row[x + 1] + 0.299 * row[x + 2];
                        n++;
                    }
                }
                return n == 0 ? 0 : sum / n;
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        /// <summary>Commits painted pixels to a node: writes them to a file, sets the new texture on the node's slot in the live material, applies the layer's mapping and registers an undo step.</summary>
        /// <param name="bitmap">The painted layer</param>
        /// <param name="eraseBase">What the layer was before this session painted it, kept once beside the painted file so erasing can go back to it.</param>
        /// <param name="textureName">The new texture's name, used when the created texture has none.</param>
        /// <param name="mapping">The layer's UV mapping, applied to the committed texture.</param>
        public bool CommitNode(PaintNode node, Bitmap bitmap, Bitmap eraseBase, string textureName,
                               UvTransform mapping)
        {
            if (node == null)
                return false;

            var clock = Stopwatch.StartNew();

            // Asks the worn material before every commit, not once - an object can arrive
            // pre-wired to a copy left by an earlier run.
            EnsureOwnMaterial();

            // The node may belong to a material tree read before the live one was resolved.
            PaintNode target = ResolveAgainstLiveMaterial(node);
            if (target == null)
            {
                RhinoApp.WriteLine($"UVPaint: could not find '{node.DisplayPath}' in '{LiveMaterial.Name}'.");
                return false;
            }
            long afterMaterial = clock.ElapsedMilliseconds;

            // The edited pixels go to a file, so the texture loads like any other file texture.
            string writtenFile;
            // The file name comes from node as passed in, not from target.
            RenderTexture texture = CreatePaintedTexture(bitmap, node, out writtenFile);
            long afterTexture = clock.ElapsedMilliseconds;
            if (texture == null)
            {
                RhinoApp.WriteLine("UVPaint: could not create a texture from the painted pixels.");
                return false;
            }

            if (string.IsNullOrEmpty(texture.Name))
                texture.Name = textureName;

            // A copy of the texture being replaced, for undo.
            RenderContent memento = null;
            try
            {
                // The memento is copied before SetChild, because afterwards the slot holds the new
                // texture.
                if (target.Texture != null)
                    memento = target.Texture.MakeCopy();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: undo will not restore '{target.DisplayPath}' ({ex.Message}).");
            }

            // One change bracket around the slot edits on the parent.
            RenderContent parent = target.Parent;
            parent.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                if (!parent.SetChild(texture, target.SlotName))
                {
                    RhinoApp.WriteLine($"UVPaint: the slot '{target.SlotName}' rejected the painted texture.");
                    return false;
                }
                parent.SetChildSlotOn(target.SlotName, true, RenderContent.ChangeContexts.Program);
                // An amount already above zero is kept; zero or less is raised to 100 so the new
                // texture shows.
                if (parent.ChildSlotAmount(target.SlotName) <= 0)
                    parent.SetChildSlotAmount(target.SlotName, 100.0, RenderContent.ChangeContexts.Program);
            }
            finally
            {
                parent.EndChange();
            }
            long afterCommit = clock.ElapsedMilliseconds;

            // The texture is read back from the slot rather than taken from the one passed in. Its
            // id keys the remembered pixels and the undo step.
            if (!(parent.FindChild(target.SlotName) is RenderTexture committed))
            {
                RhinoApp.WriteLine($"UVPaint: the painted texture did not stick to '{target.DisplayPath}'.");
                return false;
            }

            // The layer's mapping goes on the committed texture rather than the pixels, so
            // panning or scaling it later moves it in the viewport without repainting.
            committed.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                mapping.ApplyTo(committed);
            }
            finally
            {
                committed.EndChange();
            }

            // What the next read of this texture gets back, instead of the file.
            RememberCommitted(committed.Id, bitmap);

            // Erasing goes back to this, since the child just replaced is the last committed
            // version rather than what was there before.
            WriteEraseBase(writtenFile, eraseBase, node);

            // EnsureOwnMaterial above set _ownedMaterialId, and undo finds the material by it.
            PaintUndo.Register(Document, _ownedMaterialId, target.DisplayPath, target.SlotName,
                               memento, committed.Id);

            if (ReportCommitTiming)
                RhinoApp.WriteLine($"UVPaint timing: material={afterMaterial}ms " +
                    $"texture={afterTexture - afterMaterial}ms " +
                    $"SetChild={afterCommit - afterTexture}ms " +
                    $"({bitmap.Width}x{bitmap.Height})");
            return true;
        }

        /// <summary>The node in the live material at the same place as the given one.</summary>
        private PaintNode ResolveAgainstLiveMaterial(PaintNode node)
        {
            RenderMaterial live = LiveMaterial;
            // This is a reference comparison with the live material.
            if (node.Parent is RenderMaterial && node.Parent == live)
                return node;

            // When the material itself is painted in place, the node already belongs to it.
            if (PaintedInPlace)
                return node;

            foreach (PaintNode candidate in PaintNode.Build(live))
            {
                if (candidate.DisplayPath == node.DisplayPath)
                    return candidate;
            }
            return null;
        }

        /// <summary>Says how large a canvas would keep all the detail of a tiled source texture. Returns the requested size.</summary>
        public int SuggestResolution(PaintChannel channel, int requested)
        {
            try
            {
                UvTransform mapping = ReadChannelMapping(channel);
                string slot = channel.SlotName(LiveMaterial);
                if (string.IsNullOrEmpty(slot))
                    return requested;

                if (!(LiveMaterial.FindChild(slot) is RenderTexture texture))
                    return requested;

                int width = 0, height = 0;
                string file = texture.Filename;
                // A file on disk is measured directly; otherwise PixelSize reports the texture's
                // own size.
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    using (var image = Image.FromFile(file))
                    {
                        width = image.Width;
                        height = image.Height;
                    }
                }
                else
                {
                    texture.PixelSize(out width, out height, out _);
                }
                if (width <= 0 || height <= 0)
                    return requested;

                // The larger axis tells how finely the image has to be painted to keep up
                // with how hard it is tiled.
                double tiledPixels = Math.Max(width * Math.Abs(mapping.RepeatU),
                                              height * Math.Abs(mapping.RepeatV));
                if (tiledPixels <= requested)
                    return requested;

                int size = requested;
                // Doubling stops once size reaches tiledPixels or MaxResolution; starting from
                // 1024, the largest suggestion is 8192.
                while (size < tiledPixels && size < MaxResolution)
                    size *= 2;

                RhinoApp.WriteLine($"UVPaint: {channel.DisplayName} is {width}x{height} at " +
                    $"repeat {mapping.RepeatU:0.###}, so about {tiledPixels:0} pixels across " +
                    $"would keep all its detail. Painting at {requested}; re-run with " +
                    $"Resolution={size} for full detail (slower to commit).");
                // The suggestion is only printed; the canvas always stays at the requested size.
                return requested;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: could not size the canvas from the source texture ({ex.Message}).");
                return requested;
            }
        }

        /// <summary>
        /// Remembers what a committed child holds, so the next read can take it instead of re-rendering the texture.
        /// </summary>
        private static void RememberCommitted(Guid textureId, Bitmap pixels)
        {
            try
            {
                _rememberedBitmap?.Dispose();
                // This keeps its own copy, so the caller may dispose pixels. Only the latest
                // commit is held, and the previous bitmap is disposed.
                _rememberedBitmap = new Bitmap(pixels);
                _rememberedTextureId = textureId;
            }
            catch
            {
                _rememberedBitmap = null;
                _rememberedTextureId = Guid.Empty;
            }
        }

        private static Guid _rememberedTextureId = Guid.Empty;

        private static Bitmap _rememberedBitmap;

        private static Bitmap RecallCommitted(Guid textureId)
        {
            try
            {
                if (textureId == Guid.Empty || textureId != _rememberedTextureId)
                    return null;
                if (_rememberedBitmap == null)
                    return null;
                // A copy is handed out, so disposing it does not lose the stored one.
                return new Bitmap(_rememberedBitmap);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Drops what the last commit remembered.</summary>
        public static void ForgetRemembered()
        {
            _rememberedBitmap?.Dispose();
            _rememberedBitmap = null;
            _rememberedTextureId = Guid.Empty;
        }

        /// <summary>Drops the remembered picture if it belongs to a particular texture.</summary>
        public static void ForgetRemembered(Guid textureId)
        {
            if (textureId != Guid.Empty && textureId == _rememberedTextureId)
                ForgetRemembered();
        }

        public Bitmap ReadChannelTexture(PaintChannel channel, int resolution)
        {
            string slot = channel.SlotName(LiveMaterial);
            if (string.IsNullOrEmpty(slot))
                return null;

            if (!(LiveMaterial.FindChild(slot) is RenderTexture existing))
                return null;

            return ReadTexturePixels(existing, channel, resolution);
        }

        private Bitmap ReadTexturePixels(RenderTexture existing, PaintChannel channel, int resolution)
        {
            if (existing == null)
                return null;

            // Image adjustments are applied only by GenerateTextureSimulation. File bytes would
            // make the layer editor preview disagree with Rhino's material preview.
            bool adjusted = HasAdjustments(existing);

            // Sources are tried in this order: file bytes when there are no adjustments, then
            // pixels remembered from the last commit, then an evaluation, then SaveAsImage.
            if (!adjusted)
            {
                try
                {
                    string path = existing.Filename;
                    if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        // The pixels are copied, so the file is not held open when the next commit
                        // overwrites it.
                        using (var file = new Bitmap(path))
                            return new Bitmap(file);
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"UVPaint: could not read '{existing.Filename}' ({ex.Message}); falling back to a rendered sample.");
                }
            }

            // The pixels the last commit put on this texture, if it is the one committed.
            var remembered = RecallCommitted(existing.Id);
            if (remembered != null)
                return remembered;

            // Read at the canvas size, or with adjustments at the texture's own size up to
            // twice the canvas.
            int width = resolution, height = resolution;
            if (adjusted)
            {
                try
                {
                    var natural = existing.PixelSize2;
                    if (natural.HasValue && natural.Value.Item1 > 0 && natural.Value.Item2 > 0)
                    {
                        // Example: a 1024 canvas with a 4096 x 2048 texture reads at 2048 x 2048.
                        // A 512 x 512 texture reads at 512 x 512, smaller than the canvas.
                        width = Math.Min(resolution * 2, natural.Value.Item1);
                        height = Math.Min(resolution * 2, natural.Value.Item2);
                    }
                }
                catch { }
            }
            // No tiling, so a map is read over its whole extent rather than once per tile.
            var evaluated = RasteriseWithoutTiling(existing, width, height);
            if (evaluated != null)
            {
                if (adjusted)
                    RhinoApp.WriteLine($"UVPaint: '{existing.Name}' has image adjustments set, so it is read as the material sees it and they are baked into what you paint.");
                return evaluated;
            }

            // Last resort: save the texture as an image and read that back.
            string tempPath = null;
            try
            {
                tempPath = Path.Combine(Path.GetTempPath(), $"uvpaint_read_{Guid.NewGuid():N}.bmp");
                if (existing.SaveAsImage(tempPath, width, height, 32) && File.Exists(tempPath))
                {
                    using (var file = new Bitmap(tempPath))
                        return new Bitmap(file);
                }

                RhinoApp.WriteLine($"UVPaint: could not read back the existing {channel.DisplayName} texture; starting from a blank canvas.");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: could not read back the existing texture ({ex.Message}).");
            }
            finally
            {
                try { if (tempPath != null && File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
            return null;
        }

        public bool CommitChannel(PaintChannel channel, Bitmap bitmap, string textureName,
                                  UvTransform mapping)
        {
            var clock = Stopwatch.StartNew();

            RenderMaterial owned = EnsureOwnMaterial();
            long afterMaterial = clock.ElapsedMilliseconds;

            string slot = channel.SlotName(owned);
            if (string.IsNullOrEmpty(slot))
            {
                RhinoApp.WriteLine($"UVPaint: material '{owned.Name}' has no {channel.DisplayName} slot.");
                return false;
            }

            string writtenFile;
            // With no node, PaintedBaseName gives "Texture", so each channel commit writes a new
            // name: "Texture_UVPaint", then "Texture_UVPaint_2", and so on. No erase base is kept
            // on this path.
            RenderTexture texture = CreatePaintedTexture(bitmap, null, out writtenFile);
            long afterTexture = clock.ElapsedMilliseconds;

            if (texture == null)
            {
                RhinoApp.WriteLine("UVPaint: could not create a texture from the painted pixels.");
                return false;
            }

            // The caller's name for the texture, so the Material Editor lists the painted layer by it.
            texture.Name = textureName;

            owned.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                if (!owned.SetChild(texture, slot))
                {
                    RhinoApp.WriteLine($"UVPaint: the {channel.DisplayName} slot rejected the painted texture.");
                    return false;
                }
                owned.SetChildSlotOn(slot, true, RenderContent.ChangeContexts.Program);
                // The amount is always 100 here, unlike CommitNode, which keeps a positive amount
                // already on the slot.
                owned.SetChildSlotAmount(slot, 100.0, RenderContent.ChangeContexts.Program);
            }
            finally
            {
                owned.EndChange();
            }
            long afterCommit = clock.ElapsedMilliseconds;

            RenderTexture committed = LiveMaterial.FindChild(slot) as RenderTexture;
            if (committed == null)
            {
                RhinoApp.WriteLine($"UVPaint: the painted texture did not stick to the {channel.DisplayName} slot of '{owned.Name}'.");
                return false;
            }

            committed.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                mapping.ApplyTo(committed);
            }
            finally
            {
                committed.EndChange();
            }
            long afterMapping = clock.ElapsedMilliseconds;

            RememberCommitted(committed.Id, bitmap);

            if (ReportCommitTiming)
                RhinoApp.WriteLine($"UVPaint timing: material={afterMaterial}ms " +
                    $"NewBitmapTexture={afterTexture - afterMaterial}ms " +
                    $"SetChild={afterCommit - afterTexture}ms " +
                    $"mapping={afterMapping - afterCommit}ms " +
                    $"({bitmap.Width}x{bitmap.Height})");
            return true;
        }

        /// <summary>Whether to report how long each phase of a commit took.</summary>
        public static bool ReportCommitTiming { get; set; } = true;

        /// <summary>Writes the painted bitmap to a file and makes a bitmap texture that loads from it, falling back to an in-memory texture.</summary>
        private RenderTexture CreatePaintedTexture(Bitmap bitmap, PaintNode node, out string writtenFile)
        {
            writtenFile = null;
            try
            {
                string path = WritePaintedTexture(bitmap, node);
                // This is set as soon as the write returns, so it names the file even when the
                // texture below ends up in memory. If the write throws it stays null, and
                // WriteEraseBase keeps no base.
                writtenFile = path;
                if (path != null)
                {
                    // Put the pixels in Rhino's texture cache first, so the file is not read cold.
                    try
                    {
                        // The cache is filled before NewBitmapTexture, so the first load finds the
                        // pixels there.
                        Rhino.Display.TextureCache.Set(path, bitmap);
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"UVPaint: could not pre-load the painted texture ({ex.Message}); expect a brief flash.");
                    }

                    RenderTexture loadable = RenderTexture.NewBitmapTexture(new SimulatedTexture(Document) { Filename = path }, Document);
                    if (loadable != null)
                    {
                        loadable.Name = Path.GetFileNameWithoutExtension(path);
                        return loadable;
                    }
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: could not write the painted texture ({ex.Message}); falling back to an in-memory one.");
            }

            // This is reached when the write threw or the file-based texture came back null.
            return RenderTexture.NewBitmapTexture(bitmap, Document);
        }

        private string WritePaintedTexture(Bitmap bitmap, PaintNode node)
        {
            string folder = null;
            // An unsaved document, or one whose folder is gone, writes its painted files to the
            // temp folder.
            if (!string.IsNullOrEmpty(Document.Path))
                folder = Path.GetDirectoryName(Document.Path);
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                folder = Path.GetTempPath();

            bool png = TextureFormat == PaintedTextureFormat.Png;
            string ext = png ? ".png" : ".bmp";

            // A file this tool painted before is written over under its own name, unless this
            // session made a fresh copy; anything else gets a free name beside it.
            string stem;
            string current = null;
            try { current = node?.Texture?.Filename; } catch { }

            // The current name is reused only when the node's texture is already a painted file
            // and this session made no copy. After a fresh copy the existing file still belongs to
            // the source material the other objects wear, so a new name is taken instead.
            if (MadeFreshCopy ||
                string.IsNullOrEmpty(current) ||
                !IsPaintedStem(Path.GetFileNameWithoutExtension(current)))
                stem = FreeName(folder, PaintedBaseName(node) + PaintedFileSuffix, ext);
            else
                stem = Path.GetFileNameWithoutExtension(current);

            string path = Path.Combine(folder, stem + ext);
            bitmap.Save(path, png ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Bmp);

            try
            {
                // This keeps one file per stem, matching FreeName, which counts either extension
                // as taking the name.
                string other = Path.ChangeExtension(path, png ? ".bmp" : ".png");
                if (File.Exists(other))
                    File.Delete(other);
            }
            catch { }

            return path;
        }

        /// <summary>The copy of a painted texture that is kept untouched, which erasing goes back to.</summary>
        private static string EraseBasePath(string paintedFile)
        {
            // Example: "Wood_UVPaint.png" gives "Wood_UVPaint_Base.png" in the same folder.
            if (string.IsNullOrEmpty(paintedFile))
                return null;
            string dir = Path.GetDirectoryName(paintedFile);
            string stem = Path.GetFileNameWithoutExtension(paintedFile) + EraseBaseSuffix;
            return Path.Combine(dir ?? string.Empty, stem + Path.GetExtension(paintedFile));
        }

        /// <summary>
        /// The kept copy, in whichever of the two formats it was written.
        /// </summary>
        private static string ExistingEraseBase(string paintedFile)
        {
            string preferred = EraseBasePath(paintedFile);
            if (preferred == null)
                return null;
            if (File.Exists(preferred))
                return preferred;

            // The other format is checked because the format setting can change between the
            // session that kept the base and this one.
            string other = Path.ChangeExtension(preferred,
                Path.GetExtension(preferred).Equals(".png", StringComparison.OrdinalIgnoreCase)
                    ? ".bmp" : ".png");
            return File.Exists(other) ? other : null;
        }

        public Bitmap ReadEraseBase(PaintNode node)
        {
            try
            {
                string current = node?.Texture?.Filename;
                if (string.IsNullOrEmpty(current))
                    return null;

                // The base copy is only ever kept next to a painted file - a map this
                // material shipped with could have `_Base` in its own name too.
                if (!IsPaintedStem(Path.GetFileNameWithoutExtension(current)))
                    return null;

                string basePath = ExistingEraseBase(current);
                if (basePath == null)
                    return null;

                // Through a copy, so the disk file stays unlocked and WriteEraseBase can replace it.
                using (var loaded = new Bitmap(basePath))
                    return new Bitmap(loaded);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: could not read the unpainted copy ({ex.Message}); erasing will go back to the last session instead.");
                return null;
            }
        }

        private const string EraseBaseSuffix = "_Base";

        /// <summary>Keeps the original of a painted texture once, so erasing returns to what the texture was at the start rather than to the last thing painted over it.</summary>
        private void WriteEraseBase(string paintedFile, Bitmap original, PaintNode node)
        {
            if (original == null || string.IsNullOrEmpty(paintedFile))
                return;

            try
            {
                // Written once - a later copy would already carry paint.
                if (ExistingEraseBase(paintedFile) != null)
                    return;

                string path = EraseBasePath(paintedFile);
                if (path == null)
                    return;

                // The base takes the painted file's extension, so it sits beside it in the same
                // format.
                bool png = Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase);
                original.Save(path,
                              png ? System.Drawing.Imaging.ImageFormat.Png
                                  : System.Drawing.Imaging.ImageFormat.Bmp);

                // Whether the node's texture was already one this tool painted, for the message.
                bool ours = false;
                try
                {
                    string current = node?.Texture?.Filename;
                    ours = !string.IsNullOrEmpty(current) &&
                           IsPaintedStem(Path.GetFileNameWithoutExtension(current));
                }
                catch { }

                RhinoApp.WriteLine(ours
                    ? $"UVPaint: no unpainted copy existed, so '{Path.GetFileName(path)}' keeps this texture as it was at the start of this session — erasing goes back to that."
                    : $"UVPaint: kept the unpainted copy as '{Path.GetFileName(path)}' — erasing goes back to this.");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: could not keep an unpainted copy ({ex.Message}); erasing will only go back to this session.");
            }
        }

        /// <summary>True when the stem carries the painted suffix.</summary>
        private static bool IsPaintedStem(string stem)
        {
            // A stem such as "Wood_UVPaint_Base" ends in neither the suffix nor a number after it,
            // so erase-base files never count as painted.
            return StripPaintedSuffix(stem) != stem;
        }

        /// <summary>Removes any painted suffixes, each with or without a collision number after it.</summary>
        private static string StripPaintedSuffix(string stem)
        {
            // Example: "Wood_UVPaint_3_UVPaint" gives "Wood_UVPaint_3" and then "Wood". "Brick_2"
            // comes back unchanged, because a number is removed only when the suffix comes before
            // it. Matching ignores case.
            while (true)
            {
                string stripped = stem;
                int underscore = stripped.LastIndexOf('_');
                // underscore > 0 keeps a name that is only "_5" whole, and the upper bound needs
                // at least one character after the underscore.
                if (underscore > 0 && underscore < stripped.Length - 1 &&
                    AllDigits(stripped.Substring(underscore + 1)))
                    stripped = stripped.Substring(0, underscore);

                if (!stripped.EndsWith(PaintedFileSuffix, StringComparison.OrdinalIgnoreCase))
                    return stem;

                stem = stripped.Substring(0, stripped.Length - PaintedFileSuffix.Length);
            }
        }

        /// <summary>True for a non-empty run of digits, as a collision counter such as _5 is.</summary>
        private static bool AllDigits(string text)
        {
            foreach (char c in text)
                if (!char.IsDigit(c))
                    return false;
            return text.Length > 0;
        }

        /// <summary>
        /// The name a painted layer is saved under, taken from the texture it reports rather than from its number in the tree.
        /// </summary>
        private string PaintedBaseName(PaintNode node)
        {
            string raw = null;

            try
            {
                string file = node?.Texture?.Filename;
                if (!string.IsNullOrEmpty(file))
                    raw = Path.GetFileNameWithoutExtension(file);
            }
            catch { }

            if (string.IsNullOrEmpty(raw))
                raw = node?.Texture?.Name;
            if (string.IsNullOrEmpty(raw))
                raw = node?.Channel?.DisplayName;
            if (string.IsNullOrEmpty(raw))
                raw = "Texture";

            // A texture that was painted before still carries the suffix and the collision
            // number — strip them, or saving again stacks them up.
            raw = StripPaintedSuffix(raw);

            // Only characters a file name cannot hold are replaced.
            var buffer = new System.Text.StringBuilder(raw.Length);
            foreach (char c in raw)
                buffer.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);

            // Trimming happens after replacement, and a name left empty, such as all spaces,
            // becomes "Texture".
            raw = buffer.ToString().Trim();
            return raw.Length > 0 ? raw : "Texture";
        }

        /// <summary>
        /// A name not already used by a file, including the other format's version of it.
        /// </summary>
        private static string FreeName(string folder, string stem, string ext)
        {
            // Both formats are checked because WritePaintedTexture deletes the other format's file
            // under the chosen stem, so taking a name held only by a .bmp would delete that file.
            // Example: if "Wood_UVPaint" is taken, the next is "Wood_UVPaint_2"; numbering starts
            // at 2.
            string other = ext.Equals(".png", StringComparison.OrdinalIgnoreCase) ? ".bmp" : ".png";
            for (int n = 1; n < 1000; n++)
            {
                string candidate = n == 1 ? stem : $"{stem}_{n}";
                if (File.Exists(Path.Combine(folder, candidate + ext)) ||
                    File.Exists(Path.Combine(folder, candidate + other)))
                    continue;
                return candidate;
            }
            // After 999 taken names the plain stem comes back, and its file is written over.
            return stem;
        }

        private const string TextureFormatKey = "PaintedTextureFormat";

        private const string FormatMigrationKey = "PaintedTextureFormatDefaultRetired";

        /// <summary>True once the one-time retirement of the old BMP default has been checked this session.</summary>
        private static bool _checkedTheOldDefault;

        /// <summary>
        /// The format painted textures are written in when the plugin's settings hold no choice.
        /// </summary>
        private static PaintedTextureFormat _textureFormat = PaintedTextureFormat.Png;

        public static PaintedTextureFormat TextureFormat
        {
            get
            {
                var settings = UVPaintPlugin.Instance?.Settings;
                // Without plugin settings the static field decides, and a value set then lasts
                // only for the session.
                if (settings == null)
                    return _textureFormat;

                // Once, for settings still holding the old BMP default.
                RetireTheOldDefault(settings);

                if (!settings.TryGetString(TextureFormatKey, out string stored) ||
                    string.IsNullOrEmpty(stored))
                    return _textureFormat;

                // Any stored value other than "png", in any case, reads as Bmp.
                return string.Equals(stored, "png", StringComparison.OrdinalIgnoreCase)
                    ? PaintedTextureFormat.Png : PaintedTextureFormat.Bmp;
            }
            set
            {
                _textureFormat = value;
                var settings = UVPaintPlugin.Instance?.Settings;
                settings?.SetString(TextureFormatKey,
                    value == PaintedTextureFormat.Png ? "png" : "bmp");
            }
        }

        /// <summary>Clears a stored BMP setting from before the default changed — once, so a later choice to paint in bitmap stays made.</summary>
        private static void RetireTheOldDefault(Rhino.PersistentSettings settings)
        {
            if (_checkedTheOldDefault)
                return;
            // The flag is set before the try, so a failure inside is not retried this session.
            _checkedTheOldDefault = true;

            try
            {
                // The persisted flag stops this from running in later sessions, so a BMP chosen
                // afterwards stays chosen.
                if (settings.TryGetBool(FormatMigrationKey, out bool done) && done)
                    return;

                // Marked first, so the change is announced only once.
                settings.SetBool(FormatMigrationKey, true);

                if (settings.TryGetString(TextureFormatKey, out string stored) &&
                    string.Equals(stored, "bmp", StringComparison.OrdinalIgnoreCase))
                {
                    settings.DeleteItem(TextureFormatKey);
                    RhinoApp.WriteLine("UVPaint: painted textures are written as PNG now — about a third the size of the BMP they used to be. Set Format=Bmp if you want the old, faster commit.");
                }
            }
            catch { }
        }
    }
}
