// Stand-in for the Rhino.Input.Custom namespace of RhinoCommon's API, written for this project; it is not their code.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;

namespace Rhino.Input.Custom
{
    /// <summary>An option of a prompt: plain, with a shown value, an integer, a list or a toggle.</summary>
    public partial class CommandLineOption
    {
        internal string Name, Value;
        internal string[] List;
        internal OptionInteger Integer;
        internal OptionToggle Toggle;

        public int CurrentListOptionIndex { get; internal set; }

        /// <summary>How the prompt shows it: <c>Name</c> or <c>Name=Value</c>.</summary>
        internal string Shown =>
            Integer != null ? $"{Name}={Integer.CurrentValue}"
            : Toggle != null ? $"{Name}={(Toggle.CurrentValue ? Toggle.On : Toggle.Off)}"
            : List != null ? $"{Name}={List[CurrentListOptionIndex]}"
            : Value != null ? $"{Name}={Value}" : Name;

        /// <summary>
        /// Takes the value typed after <c>=</c>, or asks for it (a toggle flips); false when it is
        /// wrong (said) or the sub-prompt was left with Enter or Esc.
        /// </summary>
        internal bool Take(string value)
        {
            if (Integer != null)
            {
                double number;
                if (value != null)
                {
                    if (!RhinoGet.TryNumber(value, Integer.Lower, Integer.Upper, true, out number)) return false;
                }
                else
                {
                    var asked = RhinoGet.AskNumber(Name, Integer.CurrentValue, Integer.Lower, Integer.Upper, true);
                    if (asked == null) return false;
                    number = asked.Value;
                }
                Integer.CurrentValue = (int)number;
            }
            else if (Toggle != null)
            {
                if (value == null) Toggle.CurrentValue = !Toggle.CurrentValue;
                else if (GetBaseClass.Same(value, Toggle.On) || GetBaseClass.Same(value, Toggle.Off))
                    Toggle.CurrentValue = GetBaseClass.Same(value, Toggle.On);
                else
                {
                    RhinoApp.WriteLine($"{Name} is {Toggle.Off} or {Toggle.On}.");
                    return false;
                }
            }
            else if (List != null)
            {
                while (true)
                {
                    var v = value ?? RhinoApp.ReadAnswer($"{Name} <{List[CurrentListOptionIndex]}> ( {string.Join("  ", List)} )");
                    if (string.IsNullOrEmpty(v)) return false;
                    var i = Array.FindIndex(List, item => GetBaseClass.Same(item, v));
                    if (i >= 0)
                    {
                        CurrentListOptionIndex = i;
                        return true;
                    }
                    RhinoApp.WriteLine($"{Name} is one of {string.Join(", ", List)}.");
                    if (value != null) return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// What every prompt shares: its text, its options, Enter (AcceptNothing), Esc and Undo. The
    /// prompt is printed as <c>Prompt ( Option=Value  Option ):</c> and answered on the command line.
    /// </summary>
    public abstract partial class GetBaseClass : IDisposable
    {
        readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        CommandLineOption _option;
        string _prompt = "";
        bool _acceptNothing, _acceptUndo;
        internal Point3d Chosen;

        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        public void AcceptUndo(bool enable) => _acceptUndo = enable;
        public int AddOption(string englishOption, string englishOptionValue) => Add(new CommandLineOption { Name = englishOption, Value = englishOptionValue });
        public int AddOption(string englishOption) => Add(new CommandLineOption { Name = englishOption });
        public int AddOptionInteger(string englishName, ref OptionInteger intValue) => Add(new CommandLineOption { Name = englishName, Integer = intValue });
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex) =>
            Add(new CommandLineOption { Name = englishOptionName, List = listValues.ToArray(), CurrentListOptionIndex = listCurrentIndex });
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => Add(new CommandLineOption { Name = englishName, Toggle = toggleValue });
        public void ClearCommandOptions() => _options.Clear();
        public CommandLineOption Option() => _option;
        /// <summary>The chosen option's number, as its Add call returned it (options count from 1).</summary>
        public int OptionIndex() => _options.IndexOf(_option) + 1;
        public Point3d Point() => Chosen;
        public void SetCommandPrompt(string prompt) => _prompt = prompt;
        /// <summary>
        /// Dispose does nothing in this stub, since there is nothing to free; RhinoCommon's
        /// GetBaseClass releases the native getter it wraps when disposed.
        /// </summary>
        public void Dispose() { }

        int Add(CommandLineOption option)
        {
            _options.Add(option);
            return _options.Count;
        }

        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        internal virtual string Prompt => _prompt;

        /// <summary>Asks until an answer gives a result.</summary>
        internal GetResult Ask()
        {
            while (true)
            {
                var line = Prompt;
                if (_options.Count > 0) line += " ( " + string.Join("  ", _options.Select(o => o.Shown)) + " )";
                var answer = RhinoApp.ReadAnswer(line, this as GetPoint);
                var result = answer == null ? GetResult.Cancel : Choose(answer) ?? Typed(answer);
                if (result != GetResult.NoResult) return result;
            }
        }

        /// <summary>An option typed as <c>Name</c> or <c>Name=Value</c>, or Undo; null when the answer names none.</summary>
        GetResult? Choose(string answer)
        {
            var eq = answer.IndexOf('=');
            var name = eq < 0 ? answer : answer.Substring(0, eq).Trim();
            var option = _options.Find(o => Same(o.Name, name));
            if (option == null) return _acceptUndo && Same(answer, "Undo") ? GetResult.Undo : null;
            if (!option.Take(eq < 0 ? null : answer.Substring(eq + 1).Trim())) return GetResult.NoResult;
            _option = option;
            return GetResult.Option;
        }

        /// <summary>An answer that is no option: Enter gives Nothing when accepted, else Cancel.</summary>
        internal virtual GetResult Typed(string answer)
        {
            if (answer.Length == 0) return _acceptNothing ? GetResult.Nothing : GetResult.Cancel;
            RhinoApp.WriteLine($"Unknown option \"{answer}\".");
            return GetResult.NoResult;
        }
    }

    /// <summary>Picks objects by their names, typed at the prompt; Enter ends a multiple pick.</summary>
    public partial class GetObject : GetBaseClass
    {
        readonly List<RhinoObject> _objects = new List<RhinoObject>();
        GetObjectGeometryFilter _filter;
        bool _done, _preSelect;
        int _least, _most;

        public GetObject() { }
        /// <summary>
        /// Stored but never read in this stub, so objects selected earlier stay selected when
        /// picking by name; in Rhino, true clears the selection before the user starts picking.
        /// </summary>
        public bool DeselectAllBeforePostSelect { get; set; }
        public ObjectType GeometryFilter { get; set; }
        public int ObjectCount => _objects.Count;
        /// <summary>
        /// Stored but never read in this stub, which only picks whole objects, and Object(index)
        /// always gives ComponentIndex.Unset; in Rhino, true lets the user pick sub-objects such as
        /// faces or edges.
        /// </summary>
        public bool SubObjectSelect { get; set; }
        /// <summary>Lets the objects selected before the prompt (and acceptable to it) be the pick.</summary>
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) => _preSelect = enable;
        public GetResult Get() => GetMultiple(1, 1);

        /// <summary>Picks at least <paramref name="minimumNumber"/> objects and at most <paramref name="maximumNumber"/> (0: any number).</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            if (_done) _objects.Clear();
            _least = Math.Max(1, minimumNumber);
            _most = maximumNumber;
            var fresh = _preSelect && _objects.Count == 0;
            if (fresh) _objects.AddRange(Candidates().Where(o => o.Selected && Accepts(o)).Take(_most > 0 ? _most : int.MaxValue));
            var result = fresh && _objects.Count >= _least ? GetResult.Object : Ask();
            _done = result == GetResult.Object;
            return result;
        }

        public ObjRef Object(int index) => new ObjRef(RhinoApp.Document, _objects[index].Id, ComponentIndex.Unset);
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => _filter = filter;

        internal override string Prompt => _objects.Count > 0 ? base.Prompt + ". Press Enter when done" : base.Prompt;

        internal override GetResult Typed(string answer)
        {
            if (answer.Length == 0)
            {
                if (_objects.Count >= _least) return GetResult.Object;
                if (_objects.Count == 0) return base.Typed(answer);
                RhinoApp.WriteLine($"Pick {_least - _objects.Count} more.");
                return GetResult.NoResult;
            }
            var all = Candidates();
            foreach (var name in answer.Split((char[])null, StringSplitOptions.RemoveEmptyEntries))
            {
                var named = all.FindAll(o => Same(o.Name, name));
                if (named.Count == 0) RhinoApp.WriteLine($"No object is named \"{name}\".");
                foreach (var obj in named)
                {
                    if (!Accepts(obj)) RhinoApp.WriteLine($"{name} cannot be picked here.");
                    else if (!_objects.Contains(obj))
                    {
                        _objects.Add(obj);
                        RhinoApp.Document.Objects.Select(obj.Id);
                    }
                    if (_most > 0 && _objects.Count >= _most) return GetResult.Object;
                }
            }
            return GetResult.NoResult;
        }

        static List<RhinoObject> Candidates() => RhinoApp.Document.Objects.GetObjectList(new ObjectEnumeratorSettings()).ToList();

        bool Accepts(RhinoObject obj) =>
            (GeometryFilter == 0 || (obj.ObjectType & GeometryFilter) != 0)
            && (_filter == null || _filter(obj, obj.Geometry, ComponentIndex.Unset));
    }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public partial class GetOption : GetBaseClass
    {
        public GetOption() { }
        public GetResult Get() => Ask();
    }

    /// <summary>
    /// A point, typed as <c>x,y[,z]</c> or clicked in a view (on the construction plane z = 0, or on
    /// the constraint mesh). While it waits, every redraw calls <see cref="OnDynamicDraw"/>.
    /// Snapping, ortho and cursors do not exist here, so their switches change nothing.
    /// </summary>
    public partial class GetPoint : GetBaseClass
    {
        internal static GetPoint Waiting;
        internal bool Picked;
        Mesh _mesh;
        bool _offObject;

        public GetPoint() { }

        public bool Constrain(Mesh mesh, bool allowPickingPointOffObject)
        {
            _mesh = mesh;
            _offObject = allowPickingPointOffObject;
            return mesh != null;
        }

        public void EnableObjectSnapCursors(bool enable) { }
        public void EnableSnapToCurves(bool enable) { }

        public GetResult Get()
        {
            var outer = Waiting;
            Waiting = this;
            Picked = false;
            try { return Ask(); }
            finally { Waiting = outer; }
        }

        protected virtual void OnDynamicDraw(GetPointDrawEventArgs e) { }
        public void PermitConstraintOptions(bool permit) { }
        public void PermitElevatorMode(int permitMode) { }
        public void PermitFromOption(bool permit) { }
        public void PermitObjectSnap(bool permit) { }
        public void PermitOrthoSnap(bool permit) { }
        public void PermitTabMode(bool permit) { }
        public void SetCursor(CursorStyle cursor) { }

        internal void DrawDynamic(GetPointDrawEventArgs e) => OnDynamicDraw(e);

        internal override GetResult Typed(string answer)
        {
            if (Picked) return GetResult.Point;
            var xyz = answer.Split(',');
            var n = new double[3];
            if (xyz.Length >= 2 && xyz.Length <= 3
                && xyz.Select((s, i) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n[i])).All(ok => ok))
            {
                var p = new Point3d(n[0], n[1], n[2]);
                Chosen = _mesh == null ? p : _mesh.ClosestMeshPoint(p, 0).Point;
                return GetResult.Point;
            }
            return base.Typed(answer);
        }

        /// <summary>Takes the point under a clicked pixel; a click off a constraint mesh that must be hit is ignored.</summary>
        internal void Pick(RhinoViewport viewport, System.Drawing.Point pixel)
        {
            viewport.GetFrustumLine(pixel.X, pixel.Y, out var line);
            if (_mesh != null)
            {
                var hits = Intersection.MeshLine(_mesh, line, out _);
                if (hits != null && hits.Length > 0)
                {
                    Chosen = hits.OrderBy(h => h.DistanceTo(line.From)).First();
                    Picked = true;
                    return;
                }
                if (!_offObject) return;
            }
            var rise = line.To.Z - line.From.Z;
            if (rise == 0) return;
            Chosen = line.PointAt(-line.From.Z / rise);
            Picked = true;
        }
    }

    public partial class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(RhinoViewport viewport, DisplayPipeline display) : base(viewport, display) { }
    }

    public partial class OptionInteger
    {
        internal readonly int Lower, Upper;

        public OptionInteger(int initialValue, int lowerLimit, int upperLimit)
        {
            CurrentValue = initialValue;
            Lower = lowerLimit;
            Upper = upperLimit;
        }

        public int CurrentValue { get; set; }
    }

    public partial class OptionToggle
    {
        internal readonly string Off, On;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            Off = offValue;
            On = onValue;
        }

        public bool CurrentValue { get; set; }
    }
}
