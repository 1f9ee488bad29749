using Rhino;
using Rhino.Commands;
using Rhino.Render;

namespace UVPaint.Core;

/// <summary>
/// Rhino's undo doesn't touch render materials, so the texture an earlier stroke baked in
/// carries on after undo. This records, per stroke, the texture that was there before, and
/// registers a custom undo event to put it back.
///
/// Copies are held and handed out rather than the live content, so later changes to the
/// slot don't alter what undo restores.
///
/// Held lightly: if the material or tree is odd at that point, the stroke still goes on.
/// </summary>
internal sealed class PaintUndo
{
    readonly Guid _materialId;
    readonly string _slotPath;
    readonly string _slotName;
    readonly RenderContent _previous;
    readonly Guid _paintedTextureId;

    PaintUndo(Guid materialId, string slotPath, string slotName, RenderContent previous, Guid paintedTextureId)
    {
        _materialId = materialId;
        _slotPath = slotPath;
        _slotName = slotName;
        _previous = previous;
        _paintedTextureId = paintedTextureId;
    }

    /// <summary>Record that the next change to this slot can be unwound back to <paramref name="previous"/>.</summary>
    public static void Register(RhinoDoc doc, Guid materialId, string slotPath, string slotName,
        RenderContent previous, Guid paintedTextureId)
    {
        if (doc == null) return;
        try
        {
            var item = new PaintUndo(materialId, slotPath, slotName, previous, paintedTextureId);
            doc.AddCustomUndoEvent("UVPaint", item.Restore);
        }
        catch (Exception ex)
        {
            // An event per stroke, so worth a line when it can't be kept - but the stroke
            // itself already happened, and carrying on is better than refusing to paint.
            RhinoApp.WriteLine($"UVPaint: undo will not restore this texture ({ex.Message}).");
        }
    }

    void Restore(object? sender, CustomUndoEventArgs e)
    {
        try
        {
            // Falls back to the active document when the event carries none.
            var doc = e.Document ?? RhinoDoc.ActiveDoc;
            if (doc == null) return;
            var mat = doc.RenderMaterials.Find(_materialId);
            if (mat == null) return;

            PaintNode? target = null;
            // The tree is rebuilt on every restore, and the first node whose display path matches
            // is used.
            foreach (var node in PaintNode.Build(mat))
            {
                if (node.DisplayPath == _slotPath) { target = node; break; }
            }
            if (target == null || target.Parent == null) return;  // the slot went - nothing to put it back into

            // What's there now is registered in turn, so redo can put it back without
            // repainting.
            RenderContent? before = null;
            // If the copy fails, before stays null, and the next restore will then delete the
            // child instead of setting it.
            try { if (target.Texture != null) before = target.Texture.MakeCopy(); } catch { }

            var parent = target.Parent;
            // EndChange sits in finally so the change bracket still closes if SetChild or
            // DeleteChild throws.
            parent.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                // A null previous means the slot was empty before the stroke, so the child is
                // removed.
                if (_previous == null) parent.DeleteChild(_slotName, RenderContent.ChangeContexts.Program);
                else parent.SetChild(_previous.MakeCopy(), _slotName);
            }
            finally
            {
                parent.EndChange();
            }
            // Registering again is what makes redo work: each restore records the content it
            // replaced, so undo and redo keep swapping the same slot.
            Register(doc, _materialId, _slotPath, _slotName, before, _paintedTextureId);
            PaintTarget.ForgetRemembered(_paintedTextureId);
            doc.Views.Redraw();
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"UVPaint: could not restore '{_slotPath}' on undo ({ex.Message}).");
        }
    }
}
