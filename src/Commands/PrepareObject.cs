using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Render;
using System;
using UVPaint.Core;

namespace UVPaint.Commands
{
    /// <summary>
    /// The work done to an object before painting starts: making sure it has something
    /// to paint, and offering to untangle its UVs when it does not.
    /// </summary>
    static class PrepareObject
    {
        /// <summary>The material UVPaint gave this run, if any; RemoveCreated removes it.</summary>
        static Guid _createdMaterial = Guid.Empty;
        /// <summary>
        /// The object the created material was given to. RemoveCreated restores attributes only on
        /// this object, and only while it still carries that material.
        /// </summary>
        static Guid _createdFor = Guid.Empty;
        /// <summary>What the object looked like before, so RemoveCreated can put it back.</summary>
        static Rhino.DocObjects.ObjectAttributes _previousAttributes;

        /// <summary>Share of the used UV area painted twice from which packing is offered.</summary>
        const double OverlapTolerance = 0.005;          // 0.5 %

        /// <summary>
        /// Distance, in texture units, within which an island edge counts as touching
        /// another island or the texture's edge.
        /// </summary>
        const double TouchMargin = 1.0 / 120;

        /// <summary>
        /// Share of the island boundary lying within TouchMargin of another island or of
        /// the texture's edge from which packing is offered.
        /// </summary>
        const double TouchingTolerance = 0.05;

        /// <summary>
        /// Shown only when overlap stays under OverlapTolerance. AskToPack may add a note about an
        /// existing image.
        /// </summary>
        const string TouchingMessage =
            "This object's UV islands are too close to each other or to the edge of the " +
            "texture, so thin lines can show along the seams where a stroke crosses from one " +
            "island to the next.\n\n" +
            "Pack UVs rearranges them with space around each island.";

        /// <summary>Gap, in texture units, the packer keeps around each island.</summary>
        const double PackGap = 1.0 / 30;

        /// <summary>Guarantees the object has a material with editable textures.</summary>
        public static RhinoObject Run(RhinoDoc doc, RhinoObject obj, out Result early)
        {
            // Success with an object means carry on. Failure with null means the object cannot be
            // painted.
            early = Result.Success;

            // Each run starts with nothing recorded, so RemoveCreated after a run that found a
            // material already in place removes nothing.
            _createdMaterial = Guid.Empty;
            _createdFor = Guid.Empty;
            _previousAttributes = null;

            // Catch mapless geometry early rather than letting it fail later with a murkier
            // message. An object with no usable UVs is rejected as a target: there is no
            // sensible texture position for a stroke to use.
            var mesh = MappedRenderMesh(doc, obj);
            // A null mesh is let through to the material step. Otherwise the object is rejected
            // unless it has at least one texture coordinate and exactly one per vertex.
            if (mesh != null &&
                (mesh.TextureCoordinates.Count != mesh.Vertices.Count || mesh.TextureCoordinates.Count == 0))
            {
                RhinoApp.WriteLine("UVPaint: that object has no texture coordinates, so there is nowhere on the texture for paint to go. Run Unwrap or apply a mapping first.");
                early = Result.Failure;
                return null;
            }

            // Reached only when the UVs passed the check or no mesh could be built.
            return EnsureMaterial(doc, obj);
        }

        /// <summary>
        /// Offers to pack the object's UVs when its islands overlap or touch. Returns the
        /// object as found after packing, or the given object when nothing was packed.
        /// </summary>
        public static RhinoObject OfferPack(RhinoDoc doc, RhinoObject obj, out bool packed)
        {
            // Stays false on every path that returns before a successful pack.
            packed = false;
            // A missing object comes back as null, not as a packed one.
            if (obj == null) return null;

            var mesh = MappedRenderMesh(doc, obj);
            if (mesh == null) return obj;
            // The same per-vertex test as Run. Here such an object is simply returned, since there
            // is nothing to measure.
            if (mesh.TextureCoordinates.Count != mesh.Vertices.Count || mesh.TextureCoordinates.Count == 0)
                return obj;

            // Overlap is checked first; a touching layout is only asked about when the
            // islands do not overlap.
            double overlap = OverlapShare(mesh);
            // The touching share is computed only when overlap is under the tolerance. An overlap
            // of 0.004 goes on to the touching test; 0.006 shows the overlap message.
            string problem = overlap >= OverlapTolerance
                ? OverlapMessage(overlap)
                : UvPacker.TouchingShare(mesh, TouchMargin) >= TouchingTolerance
                    ? TouchingMessage
                    : null;
            if (problem == null) return obj;
            // Declining, or a dialog that could not be shown, keeps the object as it is.
            if (!AskToPack(problem, HasTextureImage(obj))) return obj;

            var packedObj = PackInPlace(doc, obj, mesh);
            // A failed pack keeps the original object; PackInPlace has already written the reason.
            if (packedObj == null) return obj;

            packed = true;
            return packedObj;
        }

        /// <summary>Removes the material UVPaint created, when the run kept no paint; it was only scaffolding.</summary>
        public static void RemoveCreated(RhinoDoc doc)
        {
            // Nothing was created this run.
            if (_createdMaterial == Guid.Empty) return;
            try
            {
                // Attributes go back only if the object still wears the created material, so a
                // material assigned since is left alone.
                var obj = doc.Objects.FindId(_createdFor);
                if (obj != null && _previousAttributes != null && obj.RenderMaterial?.Id == _createdMaterial)
                    doc.Objects.ModifyAttributes(obj, _previousAttributes, quiet: true);
                var material = doc.RenderMaterials.Find(_createdMaterial);
                if (material != null) doc.RenderMaterials.Remove(material);
            }
            catch { }
            // Cleared even when removal threw, so a second call does nothing.
            _createdMaterial = Guid.Empty;
        }

        static RhinoObject EnsureMaterial(RhinoDoc doc, RhinoObject obj)
        {
            // An object that already has a render material is used as it is; nothing is created or
            // recorded.
            if (obj.RenderMaterial != null) return obj;

            // The Physically Based material that Rhino 8 listed is also the one whose
            // base color Cycles and Raytraced use, so the paint is the object's color.
            var material = RenderContent.Create(doc, ContentUuids.PhysicallyBasedMaterialType) as RenderMaterial;
            if (material == null) return obj;

            // Give its base color slot a single-color child set to white: an empty slot
            // gives a black base, which strokes cannot lighten.
            var baseSlot = material.TextureChildSlotName(RenderMaterial.StandardChildSlots.PbrBaseColor);
            // Created as the child in the base color slot. A null result leaves the slot empty,
            // and the field step below is skipped.
            var texture = RenderContent.Create(doc, ContentUuids.SingleColorTextureType,
                material, baseSlot) as RenderTexture;

            // The document's instance is edited when it can be found by id; otherwise the local
            // one is used.
            var committed = doc.RenderMaterials.Find(material.Id) ?? material;
            // BeginChange and EndChange bracket the edits as one change. EndChange sits in finally
            // so a throw does not leave the content mid-change.
            committed.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                committed.Name = "UVPaint " + Describe(obj);
                // Turns the slot on, so the child texture drives the base color.
                committed.SetChildSlotOn(baseSlot, true, RenderContent.ChangeContexts.Program);
            }
            finally
            {
                committed.EndChange();
            }

            if (texture != null)
            {
                // The child as the material now holds it, falling back to the instance just
                // created.
                var live = committed.FindChild(baseSlot) ?? texture;
                live.BeginChange(RenderContent.ChangeContexts.Program);
                try
                {
                    // White, so strokes start from full brightness.
                    live.Fields.Set("color-one", Rhino.Display.Color4f.White);
                }
                finally
                {
                    live.EndChange();
                }
            }

            // A copy taken before any change, so RemoveCreated can restore the object exactly. A
            // separate copy is edited below.
            _previousAttributes = obj.Attributes.Duplicate();
            _createdMaterial = committed.Id;
            _createdFor = obj.Id;

            var attributes = obj.Attributes.Duplicate();
            attributes.RenderMaterial = committed;
            // Without this the object could take its material from its layer and ignore the one
            // assigned.
            attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            doc.Objects.ModifyAttributes(obj, attributes, quiet: true);

            RhinoApp.WriteLine($"UVPaint: the object had no material, so it now has '{committed.Name}': Physically Based, with a white base color to paint into.");
            // The object is looked up again by id after the attribute change; the old reference is
            // the fallback.
            return doc.Objects.FindId(obj.Id) ?? obj;
        }

        /// <summary>
        /// The object's name when it has one, otherwise its type, e.g. "UVPaint Brep".
        /// </summary>
        static string Describe(RhinoObject obj)
            => string.IsNullOrEmpty(obj.Attributes.Name) ? obj.ObjectType.ToString() : obj.Attributes.Name;

        /// <summary>
        /// The render mesh exactly as the display draws it, texture coordinates applied,
        /// or null when there is no mesh to ask.
        /// </summary>
        static Mesh MappedRenderMesh(RhinoDoc doc, RhinoObject obj)
        {
            // Any exception yields null, which callers treat as no mesh to ask.
            try
            {
                // Mapping channel 1. Its transform is applied with the coordinates below.
                var mapping = obj.GetTextureMapping(1, out var mappingTransform);
                var meshes = obj.GetMeshes(MeshType.Render);
                // Render meshes may not exist yet. They are built with the document's current
                // settings and fetched again.
                if (meshes == null || meshes.Length == 0)
                {
                    obj.CreateMeshes(MeshType.Render, MeshingParameters.DocumentCurrentSetting(doc), false);
                    meshes = obj.GetMeshes(MeshType.Render);
                }
                if (meshes == null || meshes.Length == 0) return null;

                // Joined into one mesh so vertex and texture-coordinate counts can be compared as
                // a whole.
                var joined = new Mesh();
                foreach (var m in meshes) if (m != null) joined.Append(m);
                // No faces means nothing to measure.
                if (joined.Faces.Count == 0) return null;

                // Without a mapping, the meshes keep whatever coordinates they already carry.
                if (mapping != null)
                    joined.SetTextureCoordinates(mapping, mappingTransform, false, true);
                return joined;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Share of the used UV area that two or more triangles cover, sampled on a
        /// 512 by 512 grid that wraps at the texture's edges.
        /// </summary>
        static double OverlapShare(Mesh mesh)
        {
            // 512 cells per side, one byte each, counting the triangles that cover a cell.
            const int n = 512;
            var count = new byte[n * n];

            void Triangle(Point2f a, Point2f b, Point2f c)
            {
                // Twice the signed area of the UV triangle; it is also the denominator of the
                // barycentric weights below.
                double area = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
                // A degenerate triangle covers no cells.
                if (Math.Abs(area) < 1e-14) return;
                // Bounds in cell units. UVs outside 0..1 give negative or large indices, which are
                // wrapped below.
                int xMin = (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X)) * n),
                    xMax = (int)Math.Ceiling(Math.Max(a.X, Math.Max(b.X, c.X)) * n),
                    yMin = (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y)) * n),
                    yMax = (int)Math.Ceiling(Math.Max(a.Y, Math.Max(b.Y, c.Y)) * n);
                // A bounding box of 2049 cells, more than 4 * 512, is skipped entirely.
                if (xMax - xMin > 4 * n || yMax - yMin > 4 * n) return; // far too large; no counts from it
                for (int y = yMin; y <= yMax; y++)
                    for (int x = xMin; x <= xMax; x++)
                    {
                        // Each cell is sampled at its centre.
                        double px = (x + 0.5) / n, py = (y + 0.5) / n;
                        double w1 = ((b.Y - c.Y) * (px - c.X) + (c.X - b.X) * (py - c.Y)) / area;
                        double w2 = ((c.Y - a.Y) * (px - c.X) + (a.X - c.X) * (py - c.Y)) / area;
                        // The third weight is 1 - w1 - w2, so this rejects every point outside the
                        // triangle.
                        if (w1 < 0 || w2 < 0 || w1 + w2 > 1) continue;
                        // The double modulo wraps negative indices: x = -1 becomes 511.
                        int i = ((y % n + n) % n) * n + (x % n + n) % n;
                        // Capped at 255 so a heavily stacked cell cannot roll over to 0.
                        if (count[i] < 255) count[i]++;
                    }
            }

            var tcs = mesh.TextureCoordinates;
            foreach (var f in mesh.Faces)
            {
                Triangle(tcs[f.A], tcs[f.B], tcs[f.C]);
                // A quad is split into A-B-C and A-C-D.
                if (f.IsQuad) Triangle(tcs[f.A], tcs[f.C], tcs[f.D]);
            }
            int covered = 0, twice = 0;
            foreach (var c in count)
            {
                if (c > 0) covered++;
                if (c > 1) twice++;
            }
            // The share is of the cells covered, not of the whole texture: 100 covered cells, 3 of
            // them twice, give 0.03. No coverage gives 0.
            return covered == 0 ? 0 : (double)twice / covered;
        }

        /// <summary>
        /// P0 prints a whole percentage, so 0.012 shows as 1 percent.
        /// </summary>
        static string OverlapMessage(double overlap)
            => $"This object's UVs overlap ({overlap:P0} of the area it uses), so paint will reach " +
               "multiple areas on the model at once.\n\n" +
               "Pack UVs rearranges them so no two parts share the same place on the texture.";

        /// <summary>Asks whether to pack, naming the problem found.</summary>
        static bool AskToPack(string message, bool painted)
        {
            // Packing moves the islands, so the user is warned that an existing image will stop
            // lining up.
            if (painted)
                message += "\n\nThis object already has a texture image. Packing moves the islands, " +
                           "so that image will no longer line up with the model.";
            try
            {
                var dialog = new Dialog<bool>
                {
                    Title = "UVPaint",
                    Padding = 16,
                    Resizable = false,
                };

                var yesButton = new Button { Text = "Pack UVs" };
                var noButton = new Button { Text = "Paint Anyway" };

                yesButton.Click += (s, e) => dialog.Close(true);
                noButton.Click += (s, e) => dialog.Close(false);

                // Enter chooses Pack UVs. Escape acts as Paint Anyway and returns false.
                dialog.DefaultButton = yesButton;
                dialog.AbortButton = noButton;
                dialog.PositiveButtons.Add(yesButton);
                dialog.NegativeButtons.Add(noButton);

                dialog.Content = new Label { Text = message, Width = 420, Wrap = WrapMode.Word };
                // Blocks until a button closes the dialog.
                return dialog.ShowModal(Rhino.UI.RhinoEtoApp.MainWindow);
            }
            catch (Exception ex)
            {
                // A dialog that cannot be shown counts as a no.
                RhinoApp.WriteLine($"UVPaint: could not show the UV question ({ex.Message}); painting as it is.");
                return false;
            }
        }

        /// <summary>Whether the object's material already holds an image texture.</summary>
        static bool HasTextureImage(RhinoObject obj)
        {
            try
            {
                var material = obj.RenderMaterial;
                return material != null && HoldsImage(material);
            }
            catch { return false; }
        }

        /// <summary>
        /// True when any child, at any depth, is a texture other than a single colour.
        /// </summary>
        static bool HoldsImage(RenderContent content)
        {
            // Depth-first over children and their children.
            for (var child = content.FirstChild; child != null; child = child.NextSibling)
            {
                // A texture that is not a single colour is an image the user installed.
                if (child is RenderTexture texture && texture.TypeId != ContentUuids.SingleColorTextureType)
                    return true;
                // A single-color child can still hold an image texture further down.
                if (HoldsImage(child))
                    return true;
            }
            return false;
        }

        /// <summary>A mesh of the SubD at level 2 carrying the render mapping's coordinates, or null.</summary>
        static Mesh SubDMappingMesh(RhinoObject obj, SubD subd)
        {
            try
            {
                // Subdivision level 2. The render mapping is applied afterwards so the coordinates
                // match the display.
                var mesh = Mesh.CreateFromSubD(subd, 2);
                if (mesh == null || mesh.Vertices.Count == 0) return null;
                var mapping = obj.GetTextureMapping(1, out var transform);
                if (mapping != null)
                    mesh.SetTextureCoordinates(mapping, transform, false, true);
                // Null unless every vertex got a coordinate, so the caller falls back to the
                // render mesh.
                return mesh.TextureCoordinates.Count == mesh.Vertices.Count ? mesh : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Packs the island UVs in place: same object, new texture coordinates given to
        /// it as a custom mesh mapping.
        /// </summary>
        static RhinoObject PackInPlace(RhinoDoc doc, RhinoObject obj, Mesh mesh)
        {
            try
            {
                // On a SubD the packer works on a mesh built from the SubD itself, with
                // the render mapping applied.
                var subd = obj.Geometry as SubD;
                // Falls back to the joined render mesh when the SubD mesh cannot be built.
                if (subd != null) mesh = SubDMappingMesh(obj, subd) ?? mesh;

                // The three out values feed the report below.
                var packed = UvPacker.Pack(mesh, PackGap,
                    HasTextureImage(obj), out int islands,
                    out double texelShare, out double previousShare);
                if (packed == null)
                {
                    RhinoApp.WriteLine("UVPaint: could not pack those UVs; painting as they are.");
                    return null;
                }

                // When the mapping carries a transform, the packed mesh is pulled back
                // through its inverse before being stored.
                obj.GetTextureMapping(1, out var transform);
                // Skipped when the transform is invalid, identity or has no inverse.
                if (transform.IsValid && !transform.IsIdentity && transform.TryGetInverse(out var inverse))
                    packed.Transform(inverse);

                var mapping = TextureMapping.CreateCustomMeshMapping(packed);
                // A null mapping counts as a failed assignment.
                bool assigned = mapping != null && doc.Objects.ModifyTextureMapping(obj, 1, mapping);
                if (!assigned)
                {
                    RhinoApp.WriteLine("UVPaint: could not give the object its packed UVs; painting as they are.");
                    return null;
                }

                // The target's detached mesh belonged to the old layout.
                PaintTarget.ForgetPreparedMesh();

                RhinoApp.WriteLine(
                    $"UVPaint: packed {islands} UV island{(islands == 1 ? "" : "s")} with room around each, " +
                    $"using {texelShare:P0} of the texture; they used {previousShare:P0} before.");
                // Printed only when the new share is under 90 percent of the old one. Shares are
                // areas, so detail lost along each side is 1 - sqrt(ratio): 0.36 over 0.64 gives
                // sqrt 0.5625 = 0.75, about 25 percent.
                if (previousShare > 0 && texelShare < previousShare * 0.9)
                    RhinoApp.WriteLine(
                        $"UVPaint: the room between islands costs about {(1.0 - Math.Sqrt(texelShare / previousShare)):P0} " +
                        $"of the texture's detail. Re-run with Resolution=4096 to get it back.");

                // Looked up again after the mapping change. A null here makes OfferPack keep the
                // original object.
                return doc.Objects.FindId(obj.Id);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: packing failed ({ex.Message}); painting as it is.");
                return null;
            }
        }
    }
}
