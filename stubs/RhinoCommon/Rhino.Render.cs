// Stand-in for the Rhino.Render namespace of RhinoCommon's API, written for this project; it is not their code.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render.Fields;

namespace Rhino.Render
{
    public static partial class ContentUuids
    {
        public static Guid PhysicallyBasedMaterialType { get; } = new Guid("d904967f-070c-42c7-80a2-bcc6da26ded5");
        public static Guid SingleColorTextureType { get; } = new Guid("eb326041-d4e0-47ba-8e03-8bf48271ed0e");
        internal static Guid BitmapTextureType { get; } = new Guid("7464981f-0a3c-4e08-87fa-870beb94d733");
    }

    /// <summary>A material or texture; its children sit in named slots and form a tree.</summary>
    public abstract partial class RenderContent : IDisposable
    {
        RenderContent _parent;
        List<RenderContent> _children = new List<RenderContent>();
        Dictionary<string, bool> _slotOn = new Dictionary<string, bool>();
        Dictionary<string, double> _slotAmount = new Dictionary<string, double>();

        public string ChildSlotName { get; set; }
        public RhinoDoc DocumentAssoc { get; internal set; }
        public FieldDictionary Fields { get; private set; } = new FieldDictionary();
        public RenderContent FirstChild => _children.FirstOrDefault();
        public Guid Id { get; private set; } = Guid.NewGuid();
        public string Name { get; set; }
        public RenderContent NextSibling => _parent?._children.ElementAtOrDefault(_parent._children.IndexOf(this) + 1);
        public Guid TypeId { get; internal set; }
        /// <summary>
        /// BeginChange and EndChange do nothing in this stub, and EndChange always returns true; in
        /// Rhino they bracket a change and EndChange sends the change notifications.
        /// </summary>
        public void BeginChange(RenderContent.ChangeContexts changeContext) { }
        public bool EndChange() => true;
        public double ChildSlotAmount(string childSlotName) => _slotAmount.TryGetValue(childSlotName, out var amount) ? amount : 100;
        internal bool ChildSlotOn(string childSlotName) => !_slotOn.TryGetValue(childSlotName, out var on) || on;

        /// <summary>A Physically Based material (added to the document's materials) or a single-colour texture, put in the parent's slot when one is given.</summary>
        public static RenderContent Create(RhinoDoc doc, Guid type, RenderContent parent, string childSlotName)
        {
            // Only these two content types can be made here, and any other type gives null, while
            // Rhino creates any registered content type, bitmap textures included.
            RenderContent content = type == ContentUuids.PhysicallyBasedMaterialType ? new PbrMaterial()
                : type == ContentUuids.SingleColorTextureType ? new BasicTexture() : null;
            if (content == null)
                return null;
            content.TypeId = type;
            content.DocumentAssoc = doc;
            if (parent != null)
                parent.SetChild(content, childSlotName);
            else if (content is RenderMaterial material)
                doc?.RenderMaterials.Add(material);
            return content;
        }

        public static RenderContent Create(RhinoDoc doc, Guid type) => Create(doc, type, null, null);

        public RenderContent FindChild(string childSlotName) => _children.FirstOrDefault(c => c.ChildSlotName == childSlotName);

        /// <summary>A deep copy of the tree with new ids; names and settings kept.</summary>
        public RenderContent MakeCopy()
        {
            var copy = (RenderContent)MemberwiseClone();
            copy.Id = Guid.NewGuid();
            copy._parent = null;
            copy.Fields = Fields.Copy();
            copy._slotOn = new Dictionary<string, bool>(_slotOn);
            copy._slotAmount = new Dictionary<string, double>(_slotAmount);
            copy._children = _children.Select(c => c.MakeCopy()).ToList();
            foreach (var child in copy._children)
                child._parent = copy;
            return copy;
        }

        /// <summary>Puts the content (taken from wherever it was) in the slot in place of what was there; null is refused, as Rhino refuses it.</summary>
        public bool SetChild(RenderContent renderContent, string childSlotName)
        {
            if (renderContent == null)
                return false;
            renderContent._parent?._children.Remove(renderContent);
            var old = FindChild(childSlotName);
            int at = old == null ? _children.Count : _children.IndexOf(old);
            DeleteChild(childSlotName, ChangeContexts.Program);
            renderContent._parent = this;
            renderContent.ChildSlotName = childSlotName;
            renderContent.DocumentAssoc = DocumentAssoc;
            _children.Insert(at, renderContent);
            return true;
        }

        /// <summary>Empties the slot; false when it held nothing.</summary>
        public bool DeleteChild(string childSlotName, RenderContent.ChangeContexts cc)
        {
            var old = FindChild(childSlotName);
            if (old == null)
                return false;
            _children.Remove(old);
            old._parent = null;
            return true;
        }

        public bool SetChildSlotAmount(string childSlotName, double amount, RenderContent.ChangeContexts cc)
        {
            _slotAmount[childSlotName] = amount;
            return true;
        }

        public bool SetChildSlotOn(string childSlotName, bool bOn, RenderContent.ChangeContexts cc)
        {
            _slotOn[childSlotName] = bOn;
            return true;
        }

        /// <summary>
        /// Dispose does nothing here, whereas in Rhino it releases the underlying native content.
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// This stub defines only Program, unlike Rhino, whose enum has further contexts such as UI
        /// and Undo.
        /// </summary>
        public enum ChangeContexts
        {
            Program = 2,
        }
    }

    public abstract partial class RenderMaterial : RenderContent
    {
        /// <summary>A reference to a Brep face gives that face the material; any other gives it to the whole object, faces included.</summary>
        public bool AssignTo(IEnumerable<ObjRef> objrefs, RenderMaterial.AssignToSubFaceChoices sfc, RenderMaterial.AssignToBlockChoices bc, bool bInteractive)
        {
            // The sub-face, block and interactive arguments are ignored in this stub, so a
            // reference to a Brep face always puts the material on that face alone; Rhino acts on
            // these choices, and with WholeObject gives the material to the whole object.
            foreach (var objref in objrefs)
            {
                var obj = objref.Object();
                if (obj == null)
                    return false;
                if (objref.Component.ComponentIndexType == ComponentIndexType.BrepFace && obj.Geometry is Brep)
                {
                    obj.FaceMaterials[objref.Component.Index] = this;
                    continue;
                }
                obj.RenderMaterial = this;
                obj.FaceMaterials.Clear();
            }
            return true;
        }

        /// <summary>
        /// Here a material that is already Physically Based comes back as itself and any other
        /// gives null, while Rhino builds a Physically Based equivalent of the material.
        /// </summary>
        public RenderMaterial ConvertToPhysicallyBased(RenderTexture.TextureGeneration tg)
            => TypeId == ContentUuids.PhysicallyBasedMaterialType ? this : null;

        /// <summary>The slot's name: PbrBaseColor is "pbr-base-color".</summary>
        public string TextureChildSlotName(RenderMaterial.StandardChildSlots slot)
            => Regex.Replace(slot.ToString(), "(?<=[a-z])(?=[A-Z])", "-").ToLowerInvariant();

        public enum AssignToBlockChoices
        {
            AssignToLeaves = 0,
        }
        public enum AssignToSubFaceChoices
        {
            WholeObject = 1,
        }
        public enum StandardChildSlots
        {
            PbrAlpha = 123,
            PbrAmbientOcclusion = 120,
            PbrAnisotropic = 111,
            PbrBaseColor = 100,
            PbrBump = 102,
            PbrClearcoat = 115,
            PbrClearcoatRoughness = 116,
            PbrDisplacement = 121,
            PbrEmission = 119,
            PbrMetallic = 107,
            PbrOpacity = 101,
            PbrRoughness = 110,
            PbrSheen = 113,
            PbrSpecular = 108,
        }
    }

    sealed class PbrMaterial : RenderMaterial { }

    sealed class BasicTexture : RenderTexture { }

    public sealed partial class RenderMaterialTable : IEnumerable<RenderMaterial>
    {
        readonly RhinoDoc _doc;
        readonly List<RenderMaterial> _materials = new List<RenderMaterial>();
        internal RenderMaterialTable(RhinoDoc doc) { _doc = doc; }

        public bool Add(RenderMaterial c)
        {
            if (_materials.Contains(c))
                return false;
            c.DocumentAssoc = _doc;
            _materials.Add(c);
            return true;
        }

        public RenderMaterial Find(Guid id) => _materials.FirstOrDefault(m => m.Id == id);
        public bool Remove(RenderMaterial c) => _materials.Remove(c);
        public IEnumerator<RenderMaterial> GetEnumerator() => _materials.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// An image texture (a file, or pixels given in memory), a single colour (field "color-one"),
    /// or, when it holds child textures, the plain mean of them.
    /// </summary>
    public abstract partial class RenderTexture : RenderContent
    {
        /// <summary>
        /// Rotation, projection mode and mapping channel are only stored in this stub, and
        /// evaluation uses repeat, offset and wrap alone, whereas Rhino's local mapping also
        /// applies the rotation.
        /// </summary>
        Vector3d _repeat = new Vector3d(1, 1, 1), _offset, _rotation;
        TextureWrapType _wrap = TextureWrapType.Repeating;
        int _channel = 1;
        TextureProjectionMode _projection;
        // What one evaluation reads, set up by Load: pixels (ARGB, top row first), colour, children.
        int[] _pixels;
        int _width, _height, _colour;
        RenderTexture[] _mix;

        public string Filename { get; set; }

        public virtual (int width, int height, int depth)? PixelSize2
        {
            get
            {
                Load();
                return _pixels == null ? null : (_width, _height, 0);
            }
        }

        /// <summary>Fills the bitmap with the texture over 0..1, through its repeat and offset unless DisableLocalMapping;
        /// false when an image it reads is missing.</summary>
        public virtual bool GenerateTextureSimulation(ref Bitmap bitmap, RenderTexture.TextureEvaluatorFlags ef)
            => Render(bitmap, !ef.HasFlag(TextureEvaluatorFlags.DisableLocalMapping));

        public int GetMappingChannel() => _channel;
        public Vector3d GetOffset() => _offset;
        public TextureProjectionMode GetProjectionMode() => _projection;
        public Vector3d GetRepeat() => _repeat;
        public Vector3d GetRotation() => _rotation;
        public TextureWrapType GetWrapType() => _wrap;

        public static RenderTexture NewBitmapTexture(SimulatedTexture texture, RhinoDoc doc)
            => new BasicTexture
            {
                TypeId = ContentUuids.BitmapTextureType,
                DocumentAssoc = doc,
                Filename = texture.Filename,
                Name = Path.GetFileNameWithoutExtension(texture.Filename),
            };

        public static RenderTexture NewBitmapTexture(Bitmap bitmap, RhinoDoc doc)
        {
            var texture = new BasicTexture { TypeId = ContentUuids.BitmapTextureType, DocumentAssoc = doc };
            texture._pixels = ReadPixels(bitmap, out texture._width, out texture._height);
            return texture;
        }

        public virtual void PixelSize(out int u, out int v, out int w)
        {
            var size = PixelSize2 ?? default;
            u = size.width;
            v = size.height;
            w = size.depth;
        }

        /// <summary>Writes the texture, through its repeat and offset, as a PNG or (for a .bmp name) a BMP; false when an image it reads is missing.</summary>
        public bool SaveAsImage(string FullPath, int width, int height, int depth)
        {
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                if (!Render(bitmap, true))
                    return false;
                // Only BMP and PNG are written here, and any other extension gets PNG data with
                // the depth argument ignored, whereas Rhino picks the image format from the
                // extension.
                bool bmp = Path.GetExtension(FullPath).Equals(".bmp", StringComparison.OrdinalIgnoreCase);
                bitmap.Save(FullPath, bmp ? ImageFormat.Bmp : ImageFormat.Png);
            }
            return true;
        }

        public void SetMappingChannel(int value, RenderContent.ChangeContexts cc) => _channel = value;
        public void SetOffset(Vector3d value, RenderContent.ChangeContexts cc) => _offset = value;
        public void SetProjectionMode(TextureProjectionMode value, RenderContent.ChangeContexts cc) => _projection = value;
        public void SetRepeat(Vector3d value, RenderContent.ChangeContexts cc) => _repeat = value;
        public void SetRotation(Vector3d value, RenderContent.ChangeContexts cc) => _rotation = value;
        public void SetWrapType(TextureWrapType value, RenderContent.ChangeContexts cc) => _wrap = value;

        /// <summary>Reads the file (if any), the colour and the children in use, down the tree; false when a file is missing.</summary>
        bool Load()
        {
            var read = true;
            if (!string.IsNullOrEmpty(Filename))
            {
                _pixels = null;
                if (File.Exists(Filename))
                    using (var image = Image.FromFile(Filename))
                        _pixels = ReadPixels(image, out _width, out _height);
                else
                    read = false;
            }
            _colour = Fields.Get("color-one") is Color4f colour ? colour.AsSystemColor().ToArgb() : Color.Black.ToArgb();
            var mix = new List<RenderTexture>();
            for (var child = FirstChild; child != null; child = child.NextSibling)
                if (child is RenderTexture texture && ChildSlotOn(child.ChildSlotName))
                    mix.Add(texture);
            _mix = mix.ToArray();
            foreach (var texture in _mix)
                read &= texture.Load();
            return read;
        }

        bool Render(Bitmap bitmap, bool local)
        {
            if (!Load())
                return false;
            int w = bitmap.Width, h = bitmap.Height;
            var pixels = new int[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = Sample((x + 0.5) / w, 1 - (y + 0.5) / h, local);
            var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            bitmap.UnlockBits(data);
            return true;
        }

        /// <summary>The ARGB colour at (u, v), v up.</summary>
        int Sample(double u, double v, bool local)
        {
            if (local)
            {
                u = u * _repeat.X + _offset.X;
                v = v * _repeat.Y + _offset.Y;
            }
            if (_wrap == TextureWrapType.Repeating)
            {
                u -= Math.Floor(u);
                v -= Math.Floor(v);
            }
            else
            {
                u = Math.Max(0, Math.Min(1, u));
                v = Math.Max(0, Math.Min(1, v));
            }
            if (_mix.Length > 0)
            {
                int a = 0, r = 0, g = 0, b = 0;
                foreach (var texture in _mix)
                {
                    int c = texture.Sample(u, v, true);
                    a += (c >> 24) & 255;
                    r += (c >> 16) & 255;
                    g += (c >> 8) & 255;
                    b += c & 255;
                }
                int n = _mix.Length;
                return (a / n << 24) | (r / n << 16) | (g / n << 8) | b / n;
            }
            if (_pixels == null)
                return _colour;
            int px = Math.Min(_width - 1, (int)(u * _width)), py = Math.Min(_height - 1, (int)((1 - v) * _height));
            return _pixels[py * _width + px];
        }

        static int[] ReadPixels(Image image, out int width, out int height)
        {
            width = image.Width;
            height = image.Height;
            var pixels = new int[width * height];
            using (var argb = new Bitmap(image))
            {
                var data = argb.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                argb.UnlockBits(data);
            }
            return pixels;
        }

        public enum TextureEvaluatorFlags
        {
            DisableLocalMapping = 2,
        }
        public enum TextureGeneration
        {
            Skip = 2,
        }
    }

    public partial class SimulatedTexture : IDisposable
    {
        public SimulatedTexture(RhinoDoc doc) { }
        public string Filename { get; set; }
        public void Dispose() { }
    }

    /// <summary>
    /// This enum is empty here, unlike Rhino, whose enum lists the projection modes, such as
    /// mapping channel and view.
    /// </summary>
    public enum TextureProjectionMode
    {
    }

    public enum TextureWrapType
    {
        Clamped = 0,
        Repeating = 1,
    }
}
