/*
 * Runs an interactive texture-painting command on one or more picked meshes, Breps, SubDs or
 * extrusions. A run picks the objects, lets PrepareObject ready them, then asks for a material and
 * for one or several texture slots. It may pack the UVs, which rebuilds the target and finds the
 * chosen slots again. It then drives a PaintSession through a GetPoint loop until Enter or cancel.
 * Brush, mask, view and panel settings live in static fields shared by every run: the static
 * constructor restores them from the plugin's settings store and RememberBrush writes them back.
 * Panel events are wired to local functions that close over the session and are unhooked in a
 * finally block. RunCommand wraps the run in one undo record and removes what was created when no
 * paint was committed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using UVPaint.Core;
using UVPaint.Display;
using UVPaint.UI;

namespace UVPaint.Commands
{
    /// <summary>
    /// Rhino command whose state is entirely static, so brush choices carry over from one run to
    /// the next within a Rhino session. Most of that state also carries across sessions through
    /// UVPaintPlugin's settings store.
    /// </summary>
    public class UVPaintCommand : Command
    {
        /// <summary>
        /// Color and opacity are never written to the settings store, so each Rhino session starts
        /// again at Crimson and fully opaque; within a session they carry over between runs.
        /// </summary>
        private static Color _color = Color.Crimson;
        /// <summary>
        /// Brush radius in texture pixels. LoadShape replaces it with the saved value for the
        /// current shape, and forces WindowRadius for the window brush.
        /// </summary>
        private static int _radius = 48;
        /// <summary>
        /// How fast a stroke builds; the Flow prompt limits it to 0.01 to 1 and rounds it to three
        /// decimals.
        /// </summary>
        private static double _flow = 0.6;
        /// <summary>
        /// Opacity a stroke settles at, 0 to 1. It is set from the Opacity prompt, the brush panel
        /// and the color panel's opacity buttons.
        /// </summary>
        private static double _opacity = 1.0;
        /// <summary>
        /// Which brush values follow pen pressure; while any of them is true FollowPressure keeps
        /// the tablet reader running.
        /// </summary>
        private static bool _pressureRadius, _pressureFlow, _pressureOpacity;
        /// <summary>
        /// Hardness runs 0 to 1; spacing is a multiple of the radius, 0.01 to 4 at the prompt, so
        /// 0.25 with a 48-pixel radius puts dabs 12 pixels apart.
        /// </summary>
        private static double _hardness = 0.5, _spacing = 0.25;
        /// <summary>
        /// Working resolution offered as the Resolution option when picking objects (64 to 8192).
        /// It is passed to SuggestResolution rather than used directly.
        /// </summary>
        private static int _resolution = 2048;
        /// <summary>
        /// Display path of the texture last painted on its own, or AllTargets after a multi-texture
        /// choice. PickNode looks it up to preselect an entry only when there is no "All" entry.
        /// </summary>
        private static string _lastTargetPath;
        /// <summary>
        /// True shows the painted texture through the material's shading; false shows the texture
        /// alone. Saved as Brush.ShadeWithMaterial.
        /// </summary>
        private static bool _shadeWithMaterial = true;
        /// <summary>
        /// Mask loaded from _maskPath by ApplyMask; null means the brush paints without one.
        /// </summary>
        private static AlphaMask _mask;

        /// <summary>
        /// Settings keys recording whether each of the three panels was open when last toggled.
        /// </summary>
        private const string ColorShownKey = "ColorWidget.Shown";
        private const string BrushShownKey = "BrushWidget.Shown";
        private const string AlphaShownKey = "AlphaWidget.Shown";

        /// <summary>
        /// Static field initializers run in text order before the static constructor body, so these
        /// read the store on first use of the class. RememberShown keeps the store in step when a
        /// panel is toggled.
        /// </summary>
        private static bool _colorWidgetShown = Shown(ColorShownKey, true);
        private static bool _brushWidgetShown = Shown(BrushShownKey, true);
        private static bool _alphaWidgetShown = Shown(AlphaShownKey, true);

        /// <summary>Whether a panel was open last session; a panel the user hid stays hidden.</summary>
        private static bool Shown(string key, bool fallback)
        {
            // Any failure reading the store falls through to the fallback, so a broken store shows
            // the panels rather than hiding them.
            try
            {
                // Binds the settings store only when the plugin and its settings exist; a missing
                // key also leads to the fallback.
                if (UVPaintPlugin.Instance?.Settings is { } store
                    && store.TryGetBool(key, out var shown))
                    return shown;
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Persists one panel's visibility. A failure is only reported, so toggling a panel never
        /// ends the command.
        /// </summary>
        private static void RememberShown(string key, bool value)
        {
            try { UVPaintPlugin.Instance?.Settings?.SetBool(key, value); }
            catch (Exception ex) { RhinoApp.WriteLine($"UVPaint: could not remember which panels are open ({ex.Message})."); }
        }

        /// <summary>
        /// Mask file, invert flag and blur amount, saved under Alpha.*. The blur is reported as a
        /// percentage, so 0.35 prints as "blurred 35%".
        /// </summary>
        private static string _maskPath;
        private static bool _maskInvert;
        private static double _maskBlur;

        /// <summary>
        /// Current brush shape; together with _blur it chooses which group of saved settings
        /// LoadShape and RememberBrush use.
        /// </summary>
        private static BrushShape _shape = BrushShape.Round;
        /// <summary>
        /// Blur turns the current shape into its blur variant, which keeps its own radius,
        /// hardness, flow, spacing and pressure settings under ShapeKey's ".Blur." keys.
        /// </summary>
        private static bool _blur;
        private static bool _blurSource = true;
        /// <summary>
        /// Restored only from stored values 0 to 2, which cast directly to AspectLock.
        /// </summary>
        private static AspectLock _lockAspect = AspectLock.None;
        /// <summary>
        /// Clone switches the brush to BrushMode.Clone; aligned cloning is on unless the user turns
        /// it off.
        /// </summary>
        private static bool _clone, _cloneAligned = true;
        private const double BlurOpacity = 0.25;
        /// <summary>
        /// The window brush always uses this radius; it is neither loaded from nor saved to the
        /// store.
        /// </summary>
        private const int WindowRadius = 100;
        /// <summary>
        /// Value stored in _lastTargetPath when several textures are painted together. It stands
        /// for a multi-texture choice rather than one node's path.
        /// </summary>
        private const string AllTargets = "\u0001all";

        /// <summary>
        /// Builds a per-brush settings key. For example Round with blur off and "Radius" gives
        /// "Brush.Round.Radius", and with blur on gives "Brush.Round.Blur.Radius". The blur flag
        /// itself is kept under "Brush.Round.Blur".
        /// </summary>
        private static string ShapeKey(BrushShape shape, bool blur, string name)
            => blur ? $"Brush.{shape}.Blur.{name}" : $"Brush.{shape}.{name}";

        /// <summary>Restores the brush, mask and view settings from the last session.</summary>
        static UVPaintCommand()
        {
            // Without a settings store the field defaults above stand for the whole session.
            var store = UVPaintPlugin.Instance?.Settings;
            if (store is null) return;
            try
            {
                // Any failure in this block is caught below. Settings read before the failure keep
                // their restored values and the rest keep their defaults.
                if (store.TryGetInteger("Brush.Resolution", out var res)) _resolution = res;
                // Enum.IsDefined drops a stored integer that names no BrushShape, leaving Round.
                if (store.TryGetInteger("Brush.Shape", out var shape) && System.Enum.IsDefined(typeof(BrushShape), shape))
                    _shape = (BrushShape)shape;
                // The blur flag is read for the restored shape, so the blur variant last used with
                // that shape comes back with it.
                if (store.TryGetBool(ShapeKey(_shape, false, "Blur"), out var savedBlur)) _blur = savedBlur;
                if (store.TryGetBool("Brush.Clone", out var clone)) _clone = clone;
                if (store.TryGetBool("Brush.CloneAligned", out var aligned)) _cloneAligned = aligned;
                if (store.TryGetBool("Brush.BlurSource", out var blurSource)) _blurSource = blurSource;
                if (store.TryGetInteger("Brush.LockAspect", out var lockAspect) && lockAspect is >= 0 and <= 2)
                    _lockAspect = (AspectLock)lockAspect;
                if (store.TryGetBool("Brush.ShadeWithMaterial", out var saved)) _shadeWithMaterial = saved;
                if (store.TryGetBool("Alpha.Invert", out var saveInvert)) _maskInvert = saveInvert;
                if (store.TryGetDouble("Alpha.Blur", out var saveBlur)) _maskBlur = saveBlur;
                // A mask path is restored only if the file still exists. The mask itself is read
                // later by ApplyMask when a session starts.
                if (store.TryGetString("Alpha.File", out var savePath) && !string.IsNullOrEmpty(savePath)
                    && File.Exists(savePath))
                    _maskPath = savePath;
                // Runs last because the per-brush keys depend on both _shape and _blur, which are
                // settled only just above.
                LoadShape(_shape, _blur);
            }
            catch (System.Exception ex)
            {
                RhinoApp.WriteLine($"UVPaint: could not read the brush settings ({ex.Message}).");
            }
        }

        /// <summary>Loads the settings remembered for one brush. The window brush always has a
        /// fixed radius, so its radius is neither loaded nor remembered.</summary>
        private static void LoadShape(BrushShape shape, bool blur)
        {
            // Set before the store check, so the window brush gets its fixed radius even when no
            // settings exist.
            if (shape == BrushShape.Window) _radius = WindowRadius;
            var store = UVPaintPlugin.Instance?.Settings;
            if (store is null) return;
            try
            {
                // A key missing from the store leaves its field as it was, so a brush with no
                // saved value keeps the value from the brush that was in use before.
                if (shape != BrushShape.Window
                    && store.TryGetInteger(ShapeKey(shape, blur, "Radius"), out var radius)) _radius = radius;
                if (store.TryGetDouble(ShapeKey(shape, blur, "Hardness"), out var hardness)) _hardness = hardness;
                if (store.TryGetDouble(ShapeKey(shape, blur, "Flow"), out var flow)) _flow = flow;
                if (store.TryGetDouble(ShapeKey(shape, blur, "Spacing"), out var spacing)) _spacing = spacing;
                if (store.TryGetBool(ShapeKey(shape, blur, "PressureRadius"), out var pressureRadius)) _pressureRadius = pressureRadius;
                if (store.TryGetBool(ShapeKey(shape, blur, "PressureFlow"), out var pressureFlow)) _pressureFlow = pressureFlow;
                if (store.TryGetBool(ShapeKey(shape, blur, "PressureOpacity"), out var pressureOpacity)) _pressureOpacity = pressureOpacity;
            }
            catch (System.Exception ex)
            {
                // The error is only reported, and the fields read so far keep their new values.
                RhinoApp.WriteLine($"UVPaint: could not read the settings for the {shape} brush ({ex.Message}).");
            }
        }

        /// <summary>
        /// Keeps the tablet reader in step with the brush: it runs while any setting follows pen
        /// pressure, and is stopped otherwise.
        /// </summary>
        private static void FollowPressure()
        {
            // Any of the three pressure flags is enough to keep the reader running.
            if (_pressureRadius || _pressureFlow || _pressureOpacity)
            {
                // Start is tried only when the reader is not already running. If it fails, the
                // tablet's report is printed and painting goes on without pressure.
                if (!Input.Tablet.Running && !Input.Tablet.Start())
                    RhinoApp.WriteLine($"UVPaint: {Input.Tablet.Report}");
            }
            else Input.Tablet.Stop();
        }

        /// <summary>
        /// Saves the settings of the brush now in use.
        /// </summary>
        private static void RememberBrush()
            => RememberBrush(_shape, _blur);

        /// <summary>
        /// Writes the given brush's own values under its shape keys, along with the settings shared
        /// by every brush. BrushChanged calls this with the old shape before switching, so that
        /// brush's values are not lost.
        /// </summary>
        private static void RememberBrush(BrushShape shape, bool blur)
        {
            var store = UVPaintPlugin.Instance?.Settings;
            if (store is null) return;
            try
            {
                // The window brush's radius is fixed, so it is skipped here just as LoadShape
                // skips it.
                if (shape != BrushShape.Window) store.SetInteger(ShapeKey(shape, blur, "Radius"), _radius);
                store.SetDouble(ShapeKey(shape, blur, "Hardness"), _hardness);
                store.SetDouble(ShapeKey(shape, blur, "Flow"), _flow);
                store.SetDouble(ShapeKey(shape, blur, "Spacing"), _spacing);
                store.SetBool(ShapeKey(shape, blur, "PressureRadius"), _pressureRadius);
                store.SetBool(ShapeKey(shape, blur, "PressureFlow"), _pressureFlow);
                store.SetBool(ShapeKey(shape, blur, "PressureOpacity"), _pressureOpacity);
                // Records whether this shape was last used as its blur variant; the static
                // constructor reads it back for the saved shape.
                store.SetBool(ShapeKey(shape, false, "Blur"), blur);
                store.SetInteger("Brush.Resolution", _resolution);
                // The shape recorded as current is always _shape, whichever shape's values were
                // written above.
                store.SetInteger("Brush.Shape", (int)_shape);
                store.SetBool("Brush.Clone", _clone);
                store.SetBool("Brush.CloneAligned", _cloneAligned);
                store.SetBool("Brush.BlurSource", _blurSource);
                store.SetInteger("Brush.LockAspect", (int)_lockAspect);
                store.SetBool("Brush.ShadeWithMaterial", _shadeWithMaterial);
                // A null path is saved as an empty string, which the static constructor treats as
                // having no mask.
                store.SetString("Alpha.File", _maskPath ?? "");
                store.SetBool("Alpha.Invert", _maskInvert);
                store.SetDouble("Alpha.Blur", _maskBlur);
            }
            catch (System.Exception ex)
            {
                // Saving failures are reported and otherwise ignored; the in-memory settings stay
                // as they are.
                RhinoApp.WriteLine($"UVPaint: could not save the brush settings ({ex.Message}).");
            }
        }

        /// <summary>
        /// Asks for one number, showing its current value, and reports whether one was entered.
        /// </summary>
        private static bool AskNumber(string prompt, ref double value, double low, double high)
        {
            // Works on a copy so the caller's value changes only on success; canceling or any
            // other result leaves it untouched.
            var current = value;
            if (RhinoGet.GetNumber(prompt, true, ref current, low, high) != Result.Success) return false;
            // Rounds to three decimals, so an entry of 0.12345 is kept as 0.123.
            value = Math.Round(current, 3);
            return true;
        }

        /// <summary>
        /// Changes how the panels are drawn, and brings them back when they have wandered off
        /// screen. Everything here changes the face the plugin shows; what it paints is unchanged.
        /// </summary>
        private static void SetUpPanels(RhinoDoc doc)
        {
            // The prompt is rebuilt on every pass so option labels, such as Default/Custom, and
            // the reset options that exist only when something differs from its default, match the
            // current state.
            while (true)
            {
                using var get = new GetOption();
                get.SetCommandPrompt("Preferences");
                get.AcceptNothing(true);

                var size = get.AddOption("PanelSize");
                var labelSize = get.AddOption("LabelSize");
                // Compared by ARGB value, so a color equal to the default counts as default even
                // if it is a different Color instance.
                var labelIsDefault = WidgetDraw.LabelColor.ToArgb() == WidgetDraw.DefaultLabelColor.ToArgb();
                var labelColor = get.AddOption("LabelColor", labelIsDefault ? "Default" : "Custom");
                // -1 when the option is not added; option indices from GetOption are never -1, so
                // the branch below cannot be taken.
                var labelDefault = labelIsDefault ? -1 : get.AddOption("DefaultLabelColor");
                var uvWire = get.AddOption("UVWireColor");
                var uvWireSolidity = get.AddOption("UVWireOpacity");
                var uvWireDefault = PaintConduit.UvWireIsDefault ? -1 : get.AddOption("DefaultUVWire");
                var layout = get.AddOption("ResetLayout");

                // Enter, cancel or anything other than an option leaves the preferences loop.
                if (get.Get() != GetResult.Option) break;
                var option = get.OptionIndex();

                if (option == size)
                {
                    // The scale is shown as a whole percentage: a scale of 1.25 is offered as 125,
                    // and an entry of 80 stores 0.8.
                    var percent = System.Math.Round(WidgetDraw.UiScale * 100.0);
                    if (AskNumber("Panel size, as a percentage of the standard size", ref percent, 50, 200))
                        WidgetDraw.UiScale = (float)(percent / 100.0);
                }
                else if (option == labelSize)
                {
                    var percent = System.Math.Round(WidgetDraw.LabelScale * 100.0);
                    if (AskNumber("Label size, as a percentage of the standard size", ref percent, 50, 300))
                        WidgetDraw.LabelScale = percent / 100.0;
                }
                else if (option == labelColor)
                {
                    // An empty label color falls back to the default, so the dialog opens on a
                    // real color.
                    var chosen = WidgetDraw.LabelColor.IsEmpty
                        ? WidgetDraw.DefaultLabelColor
                        : WidgetDraw.LabelColor;

                    if (Rhino.UI.Dialogs.ShowColorDialog(ref chosen))
                        WidgetDraw.LabelColor = chosen;
                }
                else if (option == labelDefault)
                {
                    WidgetDraw.LabelColor = WidgetDraw.DefaultLabelColor;
                }
                else if (option == uvWire)
                {
                    // The dialog carries no alpha, so it is drawn solid and the solidity is set
                    // on its own, as a percentage.
                    var chosen = Color.FromArgb(255, PaintConduit.UvWireColor);

                    // The chosen color is stored fully opaque; how solid the wires look is set
                    // only by UvWireOpacity.
                    if (Rhino.UI.Dialogs.ShowColorDialog(ref chosen))
                        PaintConduit.UvWireColor = Color.FromArgb(255, chosen);
                }
                else if (option == uvWireSolidity)
                {
                    // Opacity is kept as 0 to 1 and edited as 0 to 100, so an entry of 40 stores
                    // 0.4.
                    var percent = System.Math.Round(PaintConduit.UvWireOpacity * 100.0);
                    if (AskNumber("How solid the UV layout's wires are, as a percentage", ref percent, 0, 100))
                        PaintConduit.UvWireOpacity = percent / 100.0;
                }
                else if (option == uvWireDefault)
                {
                    PaintConduit.UvWireColor = PaintConduit.DefaultUvWireColor;
                    PaintConduit.UvWireOpacity = PaintConduit.DefaultWireOpacity;
                    RhinoApp.WriteLine("UVPaint: the UV layout's wires are back to their default.");
                }
                else if (option == layout)
                {
                    // A panel can be dragged out of reach. Docking all three down the viewport
                    // puts them somewhere a mouse can always find.
                    ColorWidget.Redock();
                    BrushWidget.Redock();
                    AlphaWidget.Redock();
                    RhinoApp.WriteLine("UVPaint: panels docked down the left of the viewport again.");
                }

                // Label preferences are saved after every option chosen, so changes survive even
                // if the command is canceled later.
                WidgetDraw.SaveLabelPreferences();
                // Redraws so panel and wire changes show at once.
                if (doc is not null) doc.Views.Redraw();
            }
        }

        /// <summary>
        /// Integer version of AskNumber: the value changes only when a number is entered, and it is
        /// not rounded.
        /// </summary>
        private static bool AskInteger(string prompt, ref int value, int low, int high)
        {
            var current = value;
            if (RhinoGet.GetInteger(prompt, true, ref current, low, high) != Result.Success) return false;
            value = current;
            return true;
        }

        /// <summary>
        /// Snapshot of the static brush settings in the form the brush panel shows; the panel reads
        /// these values, not the session.
        /// </summary>
        private static BrushValues CurrentBrushValues() => new BrushValues
        {
            RadiusPixels = _radius,
            Hardness = _hardness,
            Flow = _flow,
            Spacing = _spacing,
            Opacity = _opacity,
            Color = _color,
            Shape = _shape,
            Blur = _blur,
            BlurSource = _blurSource,
            LockAspect = _lockAspect,
            Clone = _clone,
            CloneAligned = _cloneAligned,
            PressureRadius = _pressureRadius,
            PressureFlow = _pressureFlow,
            PressureOpacity = _pressureOpacity
        };

        /// <summary>
        /// Snapshot of the mask settings for the alpha panel.
        /// </summary>
        private static AlphaValues CurrentAlphaValues() => new AlphaValues
        {
            File = _maskPath,
            Invert = _maskInvert,
            Blur = _maskBlur
        };

        /// <summary>Reads the chosen mask and gives it to the session's brush.</summary>
        private static void ApplyMask(PaintSession session)
        {
            // An empty path means no mask. A file that cannot be read clears both the mask and its
            // path, so the empty path is what RememberBrush saves next.
            try { _mask = string.IsNullOrEmpty(_maskPath) ? null : AlphaMask.FromFile(_maskPath, _maskInvert, _maskBlur); }
            catch (Exception ex) { _mask = null; _maskPath = null; RhinoApp.WriteLine($"UVPaint: could not read that mask ({ex.Message})."); }

            // With no session only the mask is (re)loaded.
            if (session is null) return;

            // The brush panel's pattern preview is refreshed so it shows the new mask.
            session.Brush.Mask = _mask;
            BrushWidget.ShowPattern(session.Brush);

            // The session gets the mask's preview file, or null when there is no mask.
            session.MaskFile = _mask?.PreviewFile;
        }

        /// <summary>
        /// Name the command is run by.
        /// </summary>
        public override string EnglishName => "UVPaint";

        #region Command

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // One undo record covers everything the run does to the document.
            var undoRecord = doc.BeginUndoRecord("UVPaint");

            try
            {
                // Reset on every run because the field is static and would otherwise carry the
                // last run's result.
                _keptPaint = false;
                var result = Paint(doc, mode);

                // When nothing was painted, whatever was created for the run is removed again.
                if (!_keptPaint) PrepareObject.RemoveCreated(doc);
                // Returns Paint's result unchanged; removing created objects above happens for
                // failures and cancels too, whenever no paint was kept.
                return result;
            }
            finally
            {
                // Zero means no undo record was begun, so there is nothing to end.
                if (undoRecord != 0) doc.EndUndoRecord(undoRecord);
            }
        }

        /// <summary>Whether the session committed any paint.</summary>
        private static bool _keptPaint;

        /// <summary>
        /// Runs the whole command after the undo record is opened. The steps must come in this
        /// order because each one works on what the one before it returned: object, prepared
        /// object, material, target, slot, then session.
        /// </summary>
        private static Result Paint(RhinoDoc doc, RunMode mode)
        {
            // Several objects may be picked; the first is the one prepared and the rest travel as
            // others into PaintTarget.
            var initial = PickTarget(doc, true, out var obj, out var others);
            if (initial != Result.Success) return initial;

            // Counts the primary object too: three picked objects give two in others and print "3
            // objects".
            if (others is { Count: > 0 })
                RhinoApp.WriteLine($"UVPaint: {others.Count + 1} objects picked; they are painted together.");

            // PrepareObject returns null when it stops, and its result is returned as the
            // command's result.
            var prepared = PrepareObject.Run(doc, obj, out var prepareResult);
            if (prepared is null) return prepareResult;

            // Which material to paint: a mesh wears one per face and every other object one at all.
            var matResult = PickMaterial(prepared, out var material);
            // A cancel or failure while choosing the material ends the run with that result.
            if (matResult != Result.Success) return matResult;

            // The reason text comes from PaintTarget and is shown as it is.
            if (!PaintTarget.TryCreate(doc, prepared, material, others, out var target, out var reason))
            {
                RhinoApp.WriteLine("UVPaint: " + reason);
                return Result.Failure;
            }

            // Done before the slot prompt so the viewport already shades the object while the user
            // chooses.
            EnsureRenderedDisplay(doc);

            // --- Pick which map to paint ---

            var nodes = PaintNode.Build(target.Material);
            // A material with no slots offers nothing to paint, so the run fails.
            if (nodes.Count == 0)
            {
                RhinoApp.WriteLine(
                    $"UVPaint: material '{target.Material.Name}' has no paintable texture slots.");
                return Result.Failure;
            }

            // alongside stays null when one texture is painted, and lists every texture when
            // several are painted together.
            var chosenResult = PickNode(nodes, out var node, out var alongside);
            if (chosenResult != Result.Success) return chosenResult;

            // --- Give the object UVs before anything else is fixed and repeats on them ---

            prepared = PrepareObject.OfferPack(doc, prepared, out var packedUvs);
            if (prepared is null) return Result.Failure;

            if (packedUvs)
            {
                // The packed object is a new one, so the target is built again for it.
                if (!PaintTarget.TryCreate(doc, prepared, material, others, out target, out reason))
                {
                    RhinoApp.WriteLine("UVPaint: " + reason);
                    return Result.Failure;
                }

                // The node was picked from the old material, so it must be found again in the new
                // one. Losing it means the picked texture is gone.
                nodes = PaintNode.Build(target.Material);
                // Rechoose matches by display path; if the shown slot or any of the alongside ones
                // is missing, the run stops.
                if (!Rechoose(nodes, ref node, ref alongside))
                {
                    RhinoApp.WriteLine("UVPaint: the texture to paint went missing when the UVs were packed.");
                    return Result.Failure;
                }
            }

            // --- Choose a working resolution from the source image ---

            var suggested = target.SuggestResolution(node.Channel, _resolution);
            if (alongside is not null)
                foreach (var extra in alongside)
                    suggested = Math.Max(suggested, target.SuggestResolution(extra.Channel, _resolution));

            // The session is disposed when Paint returns, after the finally block below has run.
            using var session = new PaintSession(target, node, suggested, alongside);

            // The mask is loaded first because ApplyBrushSettings copies _mask into the brush;
            // Start comes only after the brush is fully set.
            ApplyMask(session);
            ApplyBrushSettings(session);
            session.Start();

            // A color picked on the color panel goes to the static, the brush and the brush panel,
            // so all three agree.
            void OnColorPicked(Color colour)
            {
                _color = colour;
                session.Brush.Color = colour;
                if (BrushWidget.Instance is not null) BrushWidget.Show(CurrentBrushValues());
            }

            // Strokes do not start over the panels.
            PaintMouseHandler.CursorOverUi = (x, y) =>
                ColorWidget.ContainsCursor(x, y) || BrushWidget.ContainsCursor(x, y) || AlphaWidget.ContainsCursor(x, y);

            // Follows the brush panel's sliders and switches.
            void BrushChanged(BrushValues v)
            {
                // A shape or blur change means a different saved brush.
                if (v.Shape != _shape || v.Blur != _blur)
                {
                    // Each brush remembers its own sizes, so switching away must keep what was set
                    // here, and switching back must load it, rather than one brush's sizes leaking
                    // into another's sliders.
                    RememberBrush(_shape, _blur);
                    _shape = v.Shape;
                    _blur = v.Blur;
                    // Only clone settings come across from the panel here; the new brush's other
                    // values come from LoadShape.
                    _clone = v.Clone;
                    _cloneAligned = v.CloneAligned;
                    // Load, apply to the session, match the tablet, then save the new brush as
                    // current. The panel is shown again so its sliders take the loaded values.
                    LoadShape(_shape, _blur);
                    ApplyBrushSettings(session);
                    FollowPressure();
                    RememberBrush();
                    BrushWidget.Show(CurrentBrushValues());
                    // The circle on the object is drawn at the size in force when it last moved, so
                    // merely resizing on screen would leave it as it was until the next stroke.
                    session.RefreshCursorNow();
                    // Returns early so the panel's old slider values are not copied over the ones
                    // just loaded.
                    return;
                }

                // Same brush: the panel's values are kept as the statics and set on the session's
                // brush.
                _radius = v.RadiusPixels;
                _hardness = v.Hardness;
                _flow = v.Flow;
                _spacing = v.Spacing;
                _opacity = v.Opacity;
                session.Brush.RadiusPixels = v.RadiusPixels;
                session.Brush.Hardness = v.Hardness;
                session.Brush.Flow = v.Flow;
                session.Brush.Spacing = v.Spacing;
                session.Brush.Opacity = v.Opacity;

                _shape = v.Shape;
                _blur = v.Blur;
                _blurSource = v.BlurSource;
                _lockAspect = v.LockAspect;
                session.Brush.Shape = v.Shape;
                session.Brush.Blur = v.Blur;
                session.Brush.BlurSource = v.BlurSource;
                session.LockAspect = v.LockAspect;

                _clone = v.Clone;
                _cloneAligned = v.CloneAligned;
                session.Brush.Mode = v.Clone ? BrushMode.Clone : BrushMode.Paint;
                session.Brush.CloneAligned = v.CloneAligned;

                // Clone mode needs a source point, so the session sets one if it has none.
                if (v.Clone) session.EnsureCloneAnchor();
                session.RefreshCursorNow();

                _pressureRadius = v.PressureRadius;
                _pressureFlow = v.PressureFlow;
                _pressureOpacity = v.PressureOpacity;
                session.Brush.PressureDrivesRadius = v.PressureRadius;
                session.Brush.PressureDrivesFlow = v.PressureFlow;
                session.Brush.PressureDrivesOpacity = v.PressureOpacity;
                // Pressure flags may have changed, so the tablet reader is started or stopped to
                // match.
                FollowPressure();

                // The color panel also shows opacity, so it is refreshed after an opacity slider
                // change.
                if (ColorWidget.Instance is not null) ColorWidget.Show(_color, _opacity);

                // Saved on every change, so the settings survive even if Rhino closes during the
                // session.
                RememberBrush();
            }

            // The color panel's events are static, so each handler added here is removed in the
            // finally block below.
            ColorWidget.ColorPicked += OnColorPicked;

            // A null path goes back to the flat color; otherwise the image becomes the session's
            // pattern.
            void OnPatternPicked(string path)
            {
                var pattern = path is null ? null : ColorWidget.PatternImage(path);
                session.UsePattern(pattern);

                RhinoApp.WriteLine(pattern is null
                    ? "UVPaint: painting the flat color."
                    : $"UVPaint: painting with '{Path.GetFileName(path)}' " +
                      $"({pattern.Width}x{pattern.Height}), tiled and anchored to the texture.");
            }

            ColorWidget.PatternPicked += OnPatternPicked;

            // Shows what the pattern looks like at the brush's current size, and keeps it up to
            // date.
            void OnPatternShown() => BrushWidget.ShowPattern(session.Brush);
            // Keeps the brush panel's pattern preview in step with the session.
            session.PatternChanged += OnPatternShown;

            // While the radius is being dragged the panel's previews are held, and they are
            // updated once the adjustment settles.
            bool sizing = false;

            // The radius can change inside the session; the static follows it. The panel is
            // refreshed only when no adjustment is in progress.
            void OnRadiusChanged()
            {
                _radius = session.Brush.RadiusPixels;
                if (!sizing && BrushWidget.Instance is not null) BrushWidget.Show(CurrentBrushValues());
            }

            session.RadiusChanged += OnRadiusChanged;

            // true holds the panel's previews; false releases them and shows the settled values
            // once.
            void OnSizing(bool hold)
            {
                sizing = hold;
                BrushWidget.HoldPreviews(hold);
                if (!hold && BrushWidget.Instance is not null) BrushWidget.Show(CurrentBrushValues());
            }

            session.PatternSettling += OnSizing;

            // A mask change from the alpha panel reloads the mask, refreshes the preview, saves
            // the settings and reports the result.
            void OnAlphaChanged(AlphaValues v)
            {
                _maskPath = v.File;
                _maskInvert = v.Invert;
                _maskBlur = v.Blur;

                ApplyMask(session);
                BrushWidget.ShowPattern(session.Brush);
                RememberBrush();
                RhinoApp.WriteLine(_mask is null ? "UVPaint: alpha mask cleared."
                    : $"UVPaint: alpha mask '{_mask.Name}' ({_mask.Width}x{_mask.Height})"
                      + (_maskInvert ? ", inverted" : "")
                      + (_maskBlur > 0 ? $", blurred {_maskBlur * 100:0}%" : "") + ".");
            }

            BrushWidget.Changed += BrushChanged;
            AlphaWidget.MaskChosen += OnAlphaChanged;

            // The opacity buttons on the color panel set the brush's opacity and refresh the brush
            // panel.
            ColorWidget.OpacityPicked += OnOpacityButtonPicked;
            void OnOpacityButtonPicked(double opacity) { _opacity = opacity; session.Brush.Opacity = opacity; if(BrushWidget.Instance is not null) BrushWidget.Show(CurrentBrushValues()); }

			// Label preferences are loaded before any panel is drawn.
			WidgetDraw.LoadLabelPreferences();
            // Panels open only if they were open when last toggled.
            if (_colorWidgetShown) ColorWidget.Show(_color, _opacity);
            if (_brushWidgetShown) BrushWidget.Show(CurrentBrushValues());
            // Shows the starting pattern preview whether or not the brush panel is open.
            OnPatternShown();
            if (_alphaWidgetShown) AlphaWidget.Show(CurrentAlphaValues());

            try
            {
                // true when the loop ended with Enter, false when it was canceled.
                var result = RunPaintLoop(doc, target, session);

                // The session is told whether the loop ended with Enter or was canceled.
                session.Finish(result);
                // RunCommand uses this to decide whether to remove the objects created for the
                // run.
                _keptPaint = session.CommittedAnything;

                if (result) doc.Views.Redraw();
                // Enter gives Success, a cancel gives Cancel.
                return result ? Result.Success : Result.Cancel;
            }
            finally
            {
                // Every handler added above is removed, along with the panels and the cursor test.
                // The events are static, so leaving one in place would call into this run's
                // session on the next run.
                ColorWidget.ColorPicked -= OnColorPicked;
                ColorWidget.PatternPicked -= OnPatternPicked;
                session.PatternChanged -= OnPatternShown;
                session.RadiusChanged -= OnRadiusChanged;
                session.PatternSettling -= OnSizing;
                BrushWidget.HoldPreviews(false);
                ColorWidget.OpacityPicked -= OnOpacityButtonPicked;
                // The pattern is dropped from the brush and from the panel preview, so neither
                // carries it into the next run.
                session.Brush.Pattern = null;
                BrushWidget.ShowPattern(null);
                ColorWidget.Hide();
                BrushWidget.Changed -= BrushChanged;
                BrushWidget.Hide();
                AlphaWidget.MaskChosen -= OnAlphaChanged;
                AlphaWidget.Hide();
                PaintMouseHandler.CursorOverUi = null;
                // The tablet reader is stopped whatever the pressure settings; ApplyBrushSettings
                // starts it again in the next run if needed.
                UVPaint.Input.Tablet.Stop();

                // The next session starts from the settings the panels were closed on.
                RememberBrush();
            }
        }

        /// <summary>True when a UV editor view is open.</summary>
        private static bool UvEditorOpen(RhinoDoc doc)
        {
            // Any exception from the view query counts as no UV editor being open.
            try { return doc.Views.GetViewList(Rhino.Display.ViewTypeFilter.UVEditor).Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// The material to paint. A mesh wears one per run of faces and every other object one at
        /// all, so the run is the unit that is chosen and painted.
        /// </summary>
        private static Result PickMaterial(RhinoObject obj, out PaintTarget.FaceMaterial chosen)
        {
            // chosen stays null when the object has no materials, and success lets
            // PaintTarget.TryCreate report the problem.
            chosen = null;
            var materials = PaintTarget.MaterialsOn(obj);
            if (materials.Count == 0) return Result.Success;     // nothing to pick from; TryCreate will explain
            if (materials.Count == 1) { chosen = materials[0]; return Result.Success; }

            // Lists each material with its face count before asking, with "face" or "faces" to
            // match the count.
            RhinoApp.WriteLine($"UVPaint: this object wears {materials.Count} materials, one per face:");
            foreach (var m in materials)
                RhinoApp.WriteLine(
                    $"   {m.Name}   ({m.Faces.Count} {(m.Faces.Count == 1 ? "face)" : "faces)")}");

            // Option names may hold only letters and digits and may not begin with a digit, so
            // each material is offered under its name cut down to those.
            var tags = new string[materials.Count];
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < materials.Count; i++)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var c in materials[i].Name ?? "")
                {
                    if (char.IsLetterOrDigit(c)) sb.Append(c);
                    if (sb.Length >= 24) break;
                }
                while (sb.Length > 0 && !char.IsLetter(sb[0])) sb.Remove(0, 1);
                var label = sb.Length > 0 ? sb.ToString() : "Material";

                // Two materials can share a name, and option names must be unique within a prompt.
                if (!used.Add(label))
                {
                    var n = 2;
                    while (!used.Add(label + n)) n++;
                    label += n;
                }
                tags[i] = label;
            }

            // The material on the most faces is offered first; on a tie the earlier one wins
            // because the comparison is strict.
            var listIndex = 0;
            for (var i = 1; i < materials.Count; i++)
                if (materials[i].Faces.Count > materials[listIndex].Faces.Count) listIndex = i;

            // Choosing from the list only moves the selection and prompts again; Enter accepts it
            // and cancel ends the command.
            using var get = new GetOption();
            while (true)
            {
                get.ClearCommandOptions();
                get.SetCommandPrompt("Which material should this paint? Enter when done");
                // Options are rebuilt on each pass so the list shows the current selection.
                var opt = get.AddOptionList("Material", tags, listIndex);
                get.AcceptNothing(true);

                var res = get.Get();
                if (res == GetResult.Cancel) return Result.Cancel;
                if (res == GetResult.Nothing) break;

                if (res == GetResult.Option && get.OptionIndex() == opt)
                {
                    // Option indices are compared against the list's own index, so another result
                    // type is ignored.
                    listIndex = get.Option().CurrentListOptionIndex;
                    RhinoApp.WriteLine($"UVPaint: {materials[listIndex].Name} selected.");
                }
            }

            // Reached only by Enter, so the selection at that moment is the answer.
            chosen = materials[listIndex];
            RhinoApp.WriteLine($"UVPaint: painting {chosen.Name} on {chosen.Faces.Count} of the object's faces.");
            return Result.Success;
        }

        /// <summary>
        /// Finds the material's entry for the texture already chosen, by tree position. After the UVs
        /// are packed the material is new, so the old entry, which belongs to the old one, is worth
        /// nothing: the texture and its slot are what decide painting, and both survive the rebuild.
        /// </summary>
        private static bool Rechoose(
            IReadOnlyList<PaintNode> nodes, ref PaintNode node, ref IReadOnlyList<PaintNode> alongside)
        {
            // Nodes are matched on their display path, with an exact ordinal comparison.
            PaintNode found = null;
            foreach (var n in nodes)
                if (string.Equals(n.DisplayPath, node.DisplayPath, StringComparison.Ordinal)) { found = n; break; }
            if (found is null) return false;

            node = found;
            // No alongside list means a single texture, which is found once node is.
            if (alongside is null) return true;

            var related = new List<PaintNode>();
            foreach (var n in alongside)
                foreach (var candidate in nodes)
                    if (string.Equals(candidate.DisplayPath, n.DisplayPath, StringComparison.Ordinal))
                    { related.Add(candidate); break; }
            // All alongside textures must be found again, or the choice fails as a whole.
            if (related.Count != alongside.Count) return false;

            alongside = related;
            return true;
        }

        /// <param name="chosen">The tree position in use: under a parent, several textures are
        /// one unit and are all painted.</param>
        private static Result PickNode(IReadOnlyList<PaintNode> nodes, out PaintNode chosen)
            => PickNode(nodes, out chosen, out _);

        /// <summary>
        /// Lets the user turn each texture that could be painted on or off, after "Targets" was
        /// chosen. Returns false when canceled.
        /// </summary>
        private static bool ChooseTargets(
            IReadOnlyList<PaintNode> filled, HashSet<string> wanted)
        {
            // Option tags may not begin with a digit.
            var tags = new string[filled.Count];
            // Tags are built as in PickMaterial: letters and digits only, no leading digit, at
            // most 24 characters, case-insensitively unique. The fallback here is "Slot".
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < filled.Count; i++)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var c in filled[i].Label)
                {
                    if (char.IsLetterOrDigit(c)) sb.Append(c);
                    if (sb.Length >= 24) break;
                }
                while (sb.Length > 0 && !char.IsLetter(sb[0])) sb.Remove(0, 1);
                var tag = sb.Length > 0 ? sb.ToString() : "Slot";

                if (!used.Add(tag))
                {
                    var n = 2;
                    while (!used.Add(tag + n)) n++;
                    tag += n;
                }
                tags[i] = tag;
            }

            RhinoApp.WriteLine("UVPaint: turn each texture on or off, then press Enter:");
            for (var i = 0; i < filled.Count; i++)
                RhinoApp.WriteLine($"   {tags[i],-26} {filled[i].Label}");

            // Copy of the starting choice, restored when the prompt is canceled.
            var before = new List<string>(wanted);
            using var toggles = new GetOption();
            while (true)
            {
                toggles.ClearCommandOptions();
                toggles.SetCommandPrompt(
                    "Which textures should a stroke paint? Enter when done");
                // Toggles are rebuilt from wanted on each pass, so All and None show at once in
                // every toggle.
                var options = new OptionToggle[filled.Count];
                var keys = new int[filled.Count];
                for (var i = 0; i < filled.Count; i++)
                {
                    // Each toggle starts from whether the slot's display path is currently wanted.
                    options[i] = new OptionToggle(wanted.Contains(filled[i].DisplayPath), "No", "Yes");
                    keys[i] = toggles.AddOptionToggle(tags[i], ref options[i]);
                }
                var all = toggles.AddOption("All");
                var none = toggles.AddOption("None");
                toggles.AcceptNothing(true);

                var res = toggles.Get();
                // Cancel puts wanted back exactly as it was and reports false.
                if (res == GetResult.Cancel) { wanted.Clear(); wanted.UnionWith(before); return false; }
                // Enter accepts the current set, even an empty one.
                if (res == GetResult.Nothing) return true;

                if (res == GetResult.Option)
                {
                    // A toggle's key is matched against the index of the option chosen, and its
                    // new value adds or removes that slot's path.
                    var i = toggles.OptionIndex();
                    if (i == all) { wanted.Clear();
                        foreach (var n in filled) wanted.Add(n.DisplayPath); }
                    else if (i == none) wanted.Clear();
                    else for (var j = 0; j < filled.Count; j++)
                        if (i == keys[j])
                        { if (options[j].CurrentValue) wanted.Add(filled[j].DisplayPath);
                          else wanted.Remove(filled[j].DisplayPath); break; }

                    // Reports the count after each change; an empty set is allowed but warned
                    // about.
                    RhinoApp.WriteLine(wanted.Count == 0
                        ? "UVPaint: no textures selected — pick at least one, or Enter to leave it as it was."
                        : $"UVPaint: {wanted.Count} of {filled.Count} textures selected.");
                }
            }
        }

        private static Result PickNode(
            IReadOnlyList<PaintNode> nodes, out PaintNode chosen,
            out IReadOnlyList<PaintNode> alongside)
        {
            // Both outputs start null, so callers see null on cancel or failure.
            chosen = null;
            alongside = null;
            if (nodes.Count == 0) return Result.Failure;

            // The tree is shown in full and every entry is an option. "All" paints together every
            // slot that has a texture and holds no other textured slot, while "Targets" picks any
            // set of those.
            var filled = new List<PaintNode>();
            // A node with a texture counts as a parent when any other textured node lies below it,
            // shown by a path starting with its own path plus " > ". For example "Base" and "Base
            // > Tint" both textured make Base a parent and Tint filled. Nodes without a texture
            // land in neither list.
            var parents = new List<PaintNode>();
            foreach (var n in nodes)
            {
                if (n.IsEmpty) continue;

                var hasPaintable = false;
                foreach (var m in nodes)
                    if (!m.IsEmpty && !ReferenceEquals(m, n)
                        && m.DisplayPath.StartsWith(n.DisplayPath + " > ", StringComparison.Ordinal))
                    { hasPaintable = true; break; }

                if (hasPaintable) parents.Add(n);
                else filled.Add(n);
            }

            // When any slot has a texture, "All" comes first in the list.
            var hasAll = filled.Count > 0;
            var allListIndex = hasAll ? 0 : -1;
            var firstOption = hasAll ? 1 : 0;

            RhinoApp.WriteLine("UVPaint: paintable textures in this material:");
            if (hasAll)
                RhinoApp.WriteLine(filled.Count == 1
                    ? "   All   (" + filled[0].Label + ", the only slot below with a texture)"
                    : $"   All   (the {filled.Count} slots below that have a texture, painted together)");

            if (filled.Count > 1)
                RhinoApp.WriteLine(
                    $"   Targets   (tick any {filled.Count} of them, for a set of your own)");

            // The whole tree is printed, indented three spaces per depth level.
            foreach (var n in nodes)
                RhinoApp.WriteLine("   " + new string(' ', n.Depth * 3) + n.TreeLabel);

            foreach (var n in parents)
                RhinoApp.WriteLine(
                    $"UVPaint: {n.Label} holds the textures below it, so All paints those instead of replacing it.");

            // Without "All" to default to, the last choice is offered again.
            var listIndex = hasAll ? allListIndex : 0;
            if (!hasAll)
                for (var i = 0; i < nodes.Count; i++)
                    if (nodes[i].DisplayPath == _lastTargetPath) { listIndex = i; break; }

            var listNames = new string[nodes.Count + firstOption];
            if (hasAll) listNames[allListIndex] = "All";
            for (var i = 0; i < nodes.Count; i++)
                listNames[firstOption + i] = nodes[i].OptionName;

            // The textures a stroke will touch; with "All" these are every slot that has a texture.
            var wanted = new HashSet<string>(StringComparer.Ordinal);
            if (listIndex == allListIndex)
                foreach (var n in filled) wanted.Add(n.DisplayPath);

            using var get = new GetOption();
            while (true)
            {
                get.ClearCommandOptions();
                get.SetCommandPrompt("Choose a texture to paint, press Enter when done");
                var listKey = get.AddOptionList("Texture", listNames, listIndex);
                // "Targets" is offered only when there are at least two textured slots to choose
                // between.
                var targetsKey = filled.Count > 1 ? get.AddOption("Targets") : -1;
                get.AcceptNothing(true);

                var res = get.Get();
                if (res == GetResult.Cancel) return Result.Cancel;
                if (res == GetResult.Nothing) break;

                // After Targets, a set that holds every textured slot is reported as "All". A
                // canceled Targets prompt comes back here; an accepted one ends the prompt at
                // once.
                if (res == GetResult.Option && get.OptionIndex() == targetsKey)
                {
                    var saved = ChooseTargets(filled, wanted);
                    // Choosing all of them of one's own accord is "All", which is what the tree
                    // entry is called and what the numbered list reports it back as.
                    listIndex = wanted.Count == filled.Count && hasAll ? allListIndex : listIndex;
                    if (!saved) continue;
                    break;
                }
                if (res == GetResult.Option && get.OptionIndex() == listKey)
                {
                    // A list choice replaces the whole set: every textured slot for All, or just
                    // the picked node.
                    listIndex = get.Option().CurrentListOptionIndex;
                    wanted.Clear();
                    if (listIndex == allListIndex)
                        foreach (var n in filled) wanted.Add(n.DisplayPath);
                    else
                        wanted.Add(nodes[listIndex - firstOption].DisplayPath);

                    RhinoApp.WriteLine(listIndex == allListIndex
                        ? $"UVPaint: All selected — the {filled.Count} slots with a texture, painted together."
                        : $"UVPaint: {nodes[listIndex - firstOption].Label} selected.");
                }
            }

            // What is to be painted: the textures behind "All", or the handful behind "Targets",
            // in tree order. Anything else is the one texture the numbered list points at.
            var target = new List<PaintNode>();
            foreach (var n in filled) if (wanted.Contains(n.DisplayPath)) target.Add(n);

            // A partial set of two or more is painted together. The first color slot is the one
            // shown, or the first slot when none holds color.
            if (target.Count > 1 && target.Count < filled.Count)
            {
                // A color slot is the one shown, when there is one.
                var colorIndex = 0;
                for (var i = 0; i < target.Count; i++)
                    if (target[i].Channel.IsColor) { colorIndex = i; break; }

                chosen = target[colorIndex];
                alongside = target;
                // Stored so that next time no single node is preselected from the last choice.
                _lastTargetPath = AllTargets;
                RhinoApp.WriteLine(
                    $"UVPaint: painting {target.Count} of {filled.Count} slots, showing {chosen.Label}:");
                foreach (var n in target) RhinoApp.WriteLine("   " + n.Label);
                return Result.Success;
            }

            // One texture, however it was chosen, is painted on its own.
            if (target.Count == 1)
            {
                // A unit of one is just that texture, whether "All" or "Targets" named it.
                chosen = target[0];
                _lastTargetPath = chosen.DisplayPath;
                RhinoApp.WriteLine($"UVPaint: painting {chosen.Label}");
                return Result.Success;
            }

            // Reached with every textured slot wanted, or with an empty set while All is selected.
            // Both paint all textured slots, showing the first color slot.
            if (listIndex == allListIndex)
            {
                var colorIndex = 0;
                for (var i = 0; i < filled.Count; i++)
                    if (filled[i].Channel.IsColor) { colorIndex = i; break; }

                chosen = filled[colorIndex];
                alongside = filled;
                _lastTargetPath = AllTargets;
                RhinoApp.WriteLine(
                    $"UVPaint: painting {filled.Count} slots together, showing {chosen.Label}:");
                foreach (var n in filled) RhinoApp.WriteLine("   " + n.Label);
                return Result.Success;
            }

            // Reached when the list picked a parent or empty node, so no textured slot is wanted.
            // That node is painted alone; the clamp keeps the index inside the node list.
            chosen = nodes[Math.Max(0, Math.Min(nodes.Count - 1, listIndex - firstOption))];
            _lastTargetPath = chosen.DisplayPath;
            RhinoApp.WriteLine($"UVPaint: painting {chosen.Label}");
            return Result.Success;
        }



        /// <summary>
        /// Undo only in this session's stroke history; an empty history is reported instead.
        /// </summary>
        private static void UndoStroke(PaintSession session)
        {
            if (!session.UndoStroke()) RhinoApp.WriteLine("UVPaint: nothing left to undo in this session.");
        }

        private static void RedoStroke(PaintSession session)
        {
            if (!session.RedoStroke()) RhinoApp.WriteLine("UVPaint: nothing to redo.");
        }

        /// <summary>
        /// Pushes every static brush setting onto the session's brush. Every prompt change calls
        /// this, so the session always matches the statics.
        /// </summary>
        private static void ApplyBrushSettings(PaintSession session)
        {
            session.Brush.Color = _color;
            session.Brush.RadiusPixels = _radius;
            session.Brush.Flow = _flow;
            session.Brush.Opacity = _opacity;
            session.Brush.Hardness = _hardness;
            session.Brush.Spacing = _spacing;
            session.Brush.PressureDrivesRadius = _pressureRadius;
            session.Brush.PressureDrivesFlow = _pressureFlow;
            session.Brush.PressureDrivesOpacity = _pressureOpacity;
            session.Brush.Shape = _shape;
            session.Brush.Blur = _blur;
            session.Brush.BlurSource = _blurSource;
            session.LockAspect = _lockAspect;
            session.Brush.Mode = _clone ? BrushMode.Clone : BrushMode.Paint;
            session.Brush.CloneAligned = _cloneAligned;
            // As in BrushChanged, clone mode makes sure a clone source exists.
            if (_clone) session.EnsureCloneAnchor();
            session.Brush.Mask = _mask;
            session.MaskFile = _mask?.PreviewFile;

            session.ShadeWithMaterial = _shadeWithMaterial;

            // Last, so the tablet reader follows the pressure flags just applied.
            FollowPressure();

        }

        private static Result PickTarget(RhinoDoc doc, out RhinoObject obj)
            => PickTarget(doc, false, out obj, out _);

        /// <param name="several">
        /// Allows more than one object, which are then painted together.
        /// </param>
        private static Result PickTarget(
            RhinoDoc doc, bool several, out RhinoObject obj, out IReadOnlyList<RhinoObject> others)
        {
            // Both outputs are null unless an object is returned.
            obj = null;
            others = null;

            using var get = new GetObject();
            get.SetCommandPrompt(several ? "Select the objects to paint" : "Select an object to paint");
            // Meshes, Breps, SubDs and extrusions.
            get.GeometryFilter = ObjectType.Mesh | ObjectType.Brep | ObjectType.SubD | ObjectType.Extrusion;
            get.SubObjectSelect = false;
            // Objects that live in the UV editor's space are left out.
            get.SetCustomGeometryFilter((rhObject, geometry, componentIndex) =>
            {
                if (rhObject is null) return true;
                return rhObject.Attributes?.Space != ActiveSpace.UVEditorSpace;
            });
            // Objects selected before the command count, and objects already selected stay
            // selected.
            get.EnablePreSelect(true, true);
            get.DeselectAllBeforePostSelect = false;

            // The working resolution, remembered between runs.
            var resolutionOption = new OptionInteger(_resolution, 64, 8192);
            get.AddOptionInteger("Resolution", ref resolutionOption);

            while (true)
            {
                // GetMultiple(1, 0) needs at least one object and has no upper limit.
                var res = several ? get.GetMultiple(1, 0) : get.Get();
                if (res == GetResult.Object)
                {
                    // The resolution is read whether the pick ends with objects or the option was
                    // changed.
                    _resolution = resolutionOption.CurrentValue;
                    // The first object picked is the primary one; the rest go to others.
                    obj = get.Object(0).Object();
                    if (obj is null) return Result.Failure;

                    // The extras only ever come along with "several".
                    if (several && get.ObjectCount > 1)
                    {
                        var rest = new List<RhinoObject>();
                        for (var i = 1; i < get.ObjectCount; i++)
                        {
                            var extra = get.Object(i).Object();
                            if (extra is not null) rest.Add(extra);
                        }
                        if (rest.Count > 0) others = rest;
                    }
                    return Result.Success;
                }
                // Any result other than objects or an option ends the pick as a cancel.
                if (res != GetResult.Option) return Result.Cancel;

                _resolution = resolutionOption.CurrentValue;
            }
        }

        /// <summary>
        /// Switches the active viewport to Rendered unless its display mode already shades, so the
        /// painted texture can be seen.
        /// </summary>
        private static void EnsureRenderedDisplay(RhinoDoc doc)
        {
            // With no active view nothing is changed.
            var view = doc.Views.ActiveView;
            if (view is null) return;
            var viewport = view.ActiveViewport;

            var current = viewport.DisplayMode;
            // A display mode that supports the Shade command is taken as already shading and left
            // alone.
            if (current is not null && current.SupportsShadeCommand) return;

            // The mode is looked up by the name "Rendered"; if none is found the viewport keeps
            // its mode.
            var rendered = Rhino.Display.DisplayModeDescription.FindByName("Rendered");
            if (rendered is null) return;

            viewport.DisplayMode = rendered;
            view.Redraw();
            RhinoApp.WriteLine("UVPaint: switched the viewport to Rendered so the texture is visible.");
        }

        /// <summary>
        /// Runs the prompt until Enter (true) or cancel (false). Every option acts on the statics
        /// and the session, then prompts again.
        /// </summary>
        private static bool RunPaintLoop(RhinoDoc doc, PaintTarget target, PaintSession session)
        {
            while (true)
            {
                // A new getter on each pass, so option labels, such as Show or Hide and whether
                // Undo, Redo and ClearMask exist, match the state after the last action.
                using var get = new PaintGetPoint(session);
                get.SetCommandPrompt("Drag to paint " + session.TargetName + ". Ctrl erases. Press Enter when done");

                get.AcceptNothing(true);
                // Backspace undoes a stroke while drawing.
                get.AcceptUndo(true);

                var radiusOption = get.AddOption("Radius");
                var opacityOption = get.AddOption("Opacity");
                var flowOption = get.AddOption("Flow");
                var hardnessOption = get.AddOption("Hardness");
                var spacingOption = get.AddOption("Spacing");
                var colorOption = get.AddOption("Color", ColorWidget.Instance is null ? "Show" : "Hide");
                var brushOption = get.AddOption("Brush", BrushWidget.Instance is null ? "Show" : "Hide");
                var alphaOption = get.AddOption("Alpha", AlphaWidget.Instance is null ? "Show" : "Hide");
                var preferencesOption = get.AddOption("Preferences");
                var targetOption = get.AddOption("Target");
                var uvOption = get.AddOption("UVView",
                    session.UvViewId == Guid.Empty ? "Show" : "Hide");
                var previewOption = get.AddOptionList(
                    "View", new[] { "Material", "TextureOnly" }, session.ShadeWithMaterial ? 0 : 1);
                var paintModeOption = get.AddOptionList(
                    "Mode", new[] { "Paint", "Clone" }, session.Brush.Mode == BrushMode.Clone ? 1 : 0);
                var formatOption = get.AddOptionList(
                    "Format", new[] { "Bmp", "Png" }, PaintTarget.TextureFormat == PaintedTextureFormat.Png ? 1 : 0);
                var cloneSourceOption = get.AddOption("CloneSource");
                var maskOption = get.AddOption("AlphaMask");
                // -1 when the option is absent, which never matches an option index.
                var clearMaskOption = _mask is null ? -1 : get.AddOption("ClearMask");
                var undoOption = session.UndoDepth > 0 ? get.AddOption("Undo") : -1;
                var redoOption = session.RedoDepth > 0 ? get.AddOption("Redo") : -1;

                // While this prompt is up the brush's cursor circle is drawn from OnDynamicDraw.
                session.CursorDrawnByGetter = true;
                GetResult result;
                try { result = get.Get(); }
                finally { session.CursorDrawnByGetter = false; }

                // A point needs no work here; the loop just prompts again.
                if (result == GetResult.Point) continue;
                if (result == GetResult.Nothing) return true;
                if (result == GetResult.Cancel) return false;

                // Undo at the prompt undoes the last stroke.
                if (result == GetResult.Undo) { UndoStroke(session); continue; }
                // Any other result not handled above is ignored.
                if (result != GetResult.Option) continue;

                var index = get.OptionIndex();

                if (index == undoOption) { UndoStroke(session); continue; }
                if (index == redoOption) { RedoStroke(session); continue; }
                if (index == preferencesOption) { SetUpPanels(doc); continue; }

                // Shows or hides the alpha panel, then records whether it is open after the
                // toggle.
                if (index == alphaOption)
                {
                    if (AlphaWidget.Instance is null) AlphaWidget.Show(CurrentAlphaValues());
                    else AlphaWidget.Hide();

                    _alphaWidgetShown = AlphaWidget.Instance is not null;
                    RememberShown(AlphaShownKey, _alphaWidgetShown);
                    continue;
                }

                if (index == brushOption)
                {
                    if (BrushWidget.Instance is null) BrushWidget.Show(CurrentBrushValues());
                    else BrushWidget.Hide();

                    _brushWidgetShown = BrushWidget.Instance is not null;
                    RememberShown(BrushShownKey, _brushWidgetShown);
                    continue;
                }

                if (index == colorOption)
                {
                    if (ColorWidget.Instance is null) ColorWidget.Show(_color, _opacity);
                    else ColorWidget.Hide();

                    _colorWidgetShown = ColorWidget.Instance is not null;
                    RememberShown(ColorShownKey, _colorWidgetShown);
                    continue;
                }

                if (index == uvOption)
                {
                    if (session.UvViewId != Guid.Empty) { session.HideUvView(); continue; }

                    // Another view if there is one, so the active view keeps showing the object.
                    var host = doc.Views.ActiveView;
                    foreach (var v in doc.Views)
                    {
                        var pane = v.ActiveViewport;
                        if (pane is null || pane.ViewportType == Rhino.Display.ViewportType.UVEditorViewport) continue;
                        if (!ReferenceEquals(v, doc.Views.ActiveView)) { host = v; break; }
                    }
                    session.ShowUvView(host);
                    continue;
                }

                if (index == targetOption)
                {
                    // Which texture a stroke lands on, changed without letting go of the object.
                    var nodes = PaintNode.Build(target.LiveMaterial);
                    if (nodes.Count > 0 && PickNode(nodes, out var chosen, out var more) == Result.Success)
                        session.SwitchTarget(chosen, more);
                }

                if (index == paintModeOption)
                {
                    // List entry 1 is Clone, entry 0 Paint.
                    _clone = get.Option().CurrentListOptionIndex == 1;
                    session.Brush.Mode = _clone ? BrushMode.Clone : BrushMode.Paint;
                }

                // Material shows the painted texture through the material's own shading;
                // TextureOnly shows the texture on its own.
                if (index == previewOption)
                {
                    _shadeWithMaterial = get.Option().CurrentListOptionIndex == 0;
                    session.ShadeWithMaterial = _shadeWithMaterial;
                    RhinoApp.WriteLine(_shadeWithMaterial
                        ? "UVPaint: previewing with the material's shading."
                        : "UVPaint: previewing the painted texture on its own.");
                }

                if (index == formatOption)
                {
                    // List entry 1 is PNG, entry 0 BMP; the choice is kept on PaintTarget.
                    PaintTarget.TextureFormat = get.Option().CurrentListOptionIndex == 1
                        ? PaintedTextureFormat.Png : PaintedTextureFormat.Bmp;
                    RhinoApp.WriteLine(PaintTarget.TextureFormat == PaintedTextureFormat.Png
                        ? "UVPaint: painted textures will be written as PNG - smaller files, slower to commit."
                        : "UVPaint: painted textures will be written as BMP - larger files, faster to commit.");
                }

                if (index == cloneSourceOption)
                {
                    PickCloneSource(session);
                }

                if (index == maskOption)
                {
                    LoadAlphaMask(session);
                }

                // Present only when a mask is loaded; clearing the path makes ApplyMask set the
                // mask to null.
                if (index == clearMaskOption)
                {
                    _maskPath = null;
                    ApplyMask(session);
                    if (AlphaWidget.Instance is not null) AlphaWidget.Show(CurrentAlphaValues());
                    RhinoApp.WriteLine("UVPaint: alpha mask cleared.");
                }

                // The prompts write straight into the statics and only a successful entry applies
                // them. Ranges: radius 1 to 2048, opacity 0 to 1, flow 0.01 to 1, hardness 0 to 1,
                // spacing 0.01 to 4.
                if (index == radiusOption &&
                    AskInteger("Brush radius in texture pixels", ref _radius, 1, 2048))
                    ApplyBrushSettings(session);
                else if (index == opacityOption &&
                         AskNumber("Opacity a stroke settles at", ref _opacity, 0, 1))
                    ApplyBrushSettings(session);
                else if (index == flowOption &&
                         AskNumber("How fast a stroke builds", ref _flow, 0.01, 1))
                    ApplyBrushSettings(session);
                else if (index == hardnessOption &&
                         AskNumber("Edge hardness", ref _hardness, 0, 1))
                    ApplyBrushSettings(session);
                else if (index == spacingOption &&
                         AskNumber("Dab spacing, as a multiple of the radius", ref _spacing, 0.01, 4.0))
                    ApplyBrushSettings(session);

                // The panels are refreshed after every option that reaches this point, so they
                // match the statics.
                if (ColorWidget.Instance is not null) ColorWidget.Show(_color, _opacity);
                if (BrushWidget.Instance is not null) BrushWidget.Show(CurrentBrushValues());
            }
        }

        /// <summary>
        /// Position of the channel in PaintChannel.All, matched by reference; a channel not in the
        /// list gives 0.
        /// </summary>
        private static int IndexOfChannel(PaintChannel channel)
        {
            for (var i = 0; i < PaintChannel.All.Count; i++)
                if (ReferenceEquals(PaintChannel.All[i], channel)) return i;
            return 0;
        }

        /// <summary>
        /// Asks for a point on the painted mesh and makes it the clone source.
        /// </summary>
        private static void PickCloneSource(PaintSession session)
        {
            // Painting input is paused while the point is picked.
            session.SuspendInput();

            try
            {
                using var get = new GetPoint();
                get.SetCommandPrompt("Pick the clone source on the object");
                // The point must lie on the session's mesh.
                get.Constrain(session.Mesh, false);
                if (get.Get() != GetResult.Point)
                {
                    RhinoApp.WriteLine("UVPaint: clone source unchanged.");
                    return;
                }

                // A point the session refuses as a source changes nothing; an accepted one also
                // switches the brush to Clone mode.
                if (session.SetCloneAnchor(get.Point()))
                {
                    _clone = true;
                    session.Brush.Mode = BrushMode.Clone;
                    RhinoApp.WriteLine("UVPaint: clone source set. Painting now copies from there.");
                }
                else
                    RhinoApp.WriteLine("UVPaint: that point is not on the paintable surface.");
            }
            finally
            {
                session.ResumeInput();
            }
        }

        private static void LoadAlphaMask(PaintSession session)
        {
            // Offers the common image types as the only filter.
            var dialog = new Rhino.UI.OpenFileDialog
            {
                Title = "Select an alpha mask image",
                Filter = "Images (*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff)|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff"
            };

            // A closed dialog leaves the current mask as it is.
            if (!dialog.ShowOpenDialog()) return;

            try
            {
                // ApplyMask reports its own read errors and clears the path, so no "loaded"
                // message follows a failed read.
                _maskPath = dialog.FileName;
                ApplyMask(session);
                if (AlphaWidget.Instance is not null) AlphaWidget.Show(CurrentAlphaValues());
                if (_mask is not null)
                    RhinoApp.WriteLine($"UVPaint: alpha mask '{_mask.Name}' loaded ({_mask.Width}x{_mask.Height}).");
            }
            catch (Exception ex)
            {
                // Catches failures from the panel update as well as from loading.
                RhinoApp.WriteLine($"UVPaint: could not load that mask ({ex.Message}).");
            }
        }

        /// <summary>
        /// The paint prompt: snapping and constraints are off, and the brush's cursor circle is
        /// drawn with every dynamic redraw.
        /// </summary>
        private sealed class PaintGetPoint : GetPoint
        {
            /// <summary>
            /// The session whose cursor circle this prompt draws.
            /// </summary>
            private readonly PaintSession _session;

            public PaintGetPoint(PaintSession session)
            {
                _session = session;

                // Snaps, constraints, elevator, From and Tab modes are all turned off, so each
                // mouse position reaches painting as it is.
                PermitObjectSnap(false);
                EnableObjectSnapCursors(false);
                PermitConstraintOptions(false);
                PermitOrthoSnap(false);
                PermitElevatorMode(0);
                PermitFromOption(false);
                PermitTabMode(false);
                EnableSnapToCurves(false);
                SetCursor(Rhino.UI.CursorStyle.Default);
            }

            /// <summary>
            /// The cursor circle is drawn first, then the base class draws its own feedback.
            /// </summary>
            protected override void OnDynamicDraw(GetPointDrawEventArgs e)
            {
                _session.DrawCursor(e);
                base.OnDynamicDraw(e);
            }
        }

        #endregion
    }
}
