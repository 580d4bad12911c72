using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using app.ent;
using app.vis;
using BepInEx;
using data;

namespace PapersPleasePlus.Interface
{
    /// <summary>
    /// Half-open bounds: X is inside and X+W is not. A zero-width rectangle contains no point.
    /// </summary>
    public struct UiRect
    {
        public double X, Y, W, H;
        public UiRect(double x, double y, double w, double h) { X = x; Y = y; W = w; H = h; }
        public bool Contains(double px, double py) => px >= X && px < X + W && py >= Y && py < Y + H;
    }

    // Texte et zones cliquables dessinés par-dessus le jeu.
    // Les affectations de propriétés Haxe passent par la réflexion, une fois par propriété.
    // Les objets dessinés sont réutilisés par ordre de placement d'une image à l'autre,
    // et seuls leurs contenus changent.
    internal sealed class GameUi
    {
        public const int Layer = 50;

        /// <summary>
        /// A missing font is cached as null, so its lookup and warning happen once per id.
        /// </summary>
        private readonly Dictionary<string, Font> _fonts = new();
        private readonly List<Slot> _pool = new();
        private int _next;
        private Drawer _drawer;

        public double MouseX = -1, MouseY = -1;
        private List<(UiRect r, Action a)> _clicks = new(); // zones de l'image en cours
        /// <summary>
        /// The two lists are swapped each frame. A click is tested against the zones that were on
        /// screen.
        /// </summary>
        private List<(UiRect r, Action a)> _lastClicks = new(); // zones de l'image d'avant :
                                                                // c'est sur ces boîtes affichées que le clic compte

        public Font GetFont(string id)
        {
            if (_fonts.TryGetValue(id, out var f)) return f;
            f = null;
            try { f = FontLib.fontDefs?.@get(id)?.TryCast<FontDef>()?.font; }
            catch (Exception e) { Plugin.Logger.LogWarning($"[Interface] Police « {id} » : {e.Message}"); }
            if (f == null) Plugin.Logger.LogWarning($"[Interface] Police « {id} » introuvable.");
            _fonts[id] = f;
            return f;
        }

        // Setters Haxe trouvés par réflexion, mis en cache par type et par propriété.
        private static readonly Dictionary<string, MethodInfo> _setters = new();
        private static void HxSet<T>(T target, string name, object value)
        {
            // The key uses only the type's short name, so two types sharing a name share an entry.
            var key = typeof(T).Name + "." + name;
            if (!_setters.TryGetValue(key, out var m))
            {
                // Only a public instance set_ method with one parameter and a non-void return is
                // accepted. A failed search is cached as null, and later calls then do nothing.
                m = typeof(T).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(x => x.Name == "set_" + name && x.ReturnType != typeof(void) && x.GetParameters().Length == 1);
                _setters[key] = m;
                if (m == null) Plugin.Logger.LogWarning($"[Interface] Setter Haxe {key} introuvable.");
            }
            m?.Invoke(target, new[] { value });
        }

        public bool Hover(UiRect r) => r.Contains(MouseX, MouseY);

        public void HandleClick(double x, double y)
        {
            // The first registered zone containing the point wins. The click is used even if its
            // action throws.
            foreach (var (r, a) in _lastClicks)
            {
                if (!r.Contains(x, y)) continue;
                try { a(); }
                catch (Exception e) { Plugin.Logger.LogError($"[Interface] Action : {e}"); }
                return;
            }
        }

        private sealed class Slot
        {
            public Text Text;
            public Font Font;
            public string Str;
            public uint Color;
            public uint Bg;
            /// <summary>
            /// -1 never matches a real padding, so the first use always sets it.
            /// </summary>
            public int PadX = -1, PadY = -1;
        }

        private sealed class RectSlot
        {
            public Sprite Sprite;
            /// <summary>
            /// Rect only accepts sizes above 0, so -1 forces the first scale.
            /// </summary>
            public double W = -1, H = -1;
            public uint Color = 0x12345678u;
        }
        private readonly List<RectSlot> _rects = new();
        private int _nextRect;
        private bool _rectFailed; // après un échec, plus de retentative

        // Bornes verticales de découpe ; sans découpe, les valeurs extrêmes.
        public double ClipTop = double.MinValue, ClipBottom = double.MaxValue;
        public void NoClip() { ClipTop = double.MinValue; ClipBottom = double.MaxValue; }
        /// <summary>
        /// An element partly outside the bounds is hidden entirely, never cut.
        /// </summary>
        private bool Clipped(double y, double h) => y < ClipTop || y + h > ClipBottom;

        /// <summary>
        /// Call once per frame before any Label, Rect or OnClick. Slots are then reused in the same
        /// order.
        /// </summary>
        public void Begin(Drawer drawer)
        {
            NoClip();
            _drawer = drawer;
            _next = 0;
            _nextRect = 0;
            // Les zones de l'image précédente deviennent celles qui reçoivent les clics.
            var prev = _clicks;
            _clicks = _lastClicks;
            _lastClicks = prev;
            _clicks.Clear();
        }

        // Image sans panneau : plus aucune zone cliquable.
        public void Skip() { _clicks.Clear(); _lastClicks.Clear(); }
        public void OnClick(UiRect r, Action action)
        { if (!Clipped(r.Y, r.H)) _clicks.Add((r, action)); }

        public UiRect Label(double x, double y, string text, Font font, uint color,
                            uint bg = 0, int padX = 0, int padY = 0, Align align = Align.Left,
                            double boxW = 0)
        {
            // No slot is used, so the slots of later labels keep their order.
            if (font == null || _drawer == null) return new UiRect(x, y, 0, 0);
            if (_next == _pool.Count) _pool.Add(new Slot());
            var s = _pool[_next++];
            // Un objet Text par police : il est recréé quand la police change.
            if (s.Text == null || s.Font != font)
            {
                s.Text = new Text(font); s.Text.layer = Layer;
                s.Font = font;
                // Null and -1 force the string and padding setters on the new Text.
                s.Str = null; s.Color = 0; s.Bg = 0; s.PadX = -1; s.PadY = -1;
            }
            var t = s.Text;
            // Un setter n'est appelé que si la valeur a changé.
            if (s.PadX != padX) { HxSet(t, "paddingX", padX); s.PadX = padX; }
            if (s.PadY != padY) { HxSet(t, "paddingY", padY); s.PadY = padY; }
            if (s.Color != color) { HxSet(t, "color", color); s.Color = color; }
            if (s.Bg != bg) { HxSet(t, "backgroundColor", bg); s.Bg = bg; }
            if (s.Str != text) { HxSet(t, "text", text); s.Str = text; }
            // Size is read after the setters, so it reflects the new text and padding.
            var w = t.width();
            var height = t.height();
            var px = align switch
            {
                Align.Right => x - w,
                Align.Center => x + Math.Round((boxW - w) / 2),
                _ => x
            };
            // A clipped label still uses its slot and returns its box.
            if (Clipped(y, height)) return new UiRect(px, y, w, height);
            _drawer.add(new PointData(px, y), t, null);
            return new UiRect(px, y, w, height);
        }

        public enum Align { Left, Right, Center }

        // Un Text à part, jamais dessiné, sert à mesurer la largeur d'un texte.
        private Text _measure;
        private Font _measureFont;
        public double Measure(string text, Font font, int padX = 0)
        {
            if (font == null) return 0;
            if (_measure == null) { _measure = new Text(font); }
            // Compared by reference. Text and padding are set on every call.
            if (!ReferenceEquals(_measureFont, font)) { HxSet(_measure, "font", font); _measureFont = font; }
            HxSet(_measure, "paddingX", padX);
            HxSet(_measure, "text", text);
            return _measure.width();
        }

        // Rectangle d'une couleur unie : un sprite blanc de 1×1 mis à l'échelle et teinté.
        public void Rect(UiRect r, uint argb)
        {
            // After one failure, every later rectangle is skipped for the life of this instance.
            if (_rectFailed || _drawer == null || r.W <= 0 || r.H <= 0) return;
            try
            {
                // Un sprite par emplacement, créé une seule fois ; taille et couleur ne sont
                // modifiées que lorsqu'elles changent.
                if (_nextRect == _rects.Count)
                {
                    var src = new Rect(null, null, null, null) { x = 0, y = 0, w = 1, h = 1 };
                    var sp = new Sprite(new PartData(Image.white1x1, src)); sp.layer = Layer;
                    _rects.Add(new RectSlot { Sprite = sp });
                }
                var s = _rects[_nextRect++];
                // The source is 1×1, so the scale equals the size in pixels.
                if (s.W != r.W) { HxSet(s.Sprite, "scaleX", r.W); s.W = r.W; }
                if (s.H != r.H) { HxSet(s.Sprite, "scaleY", r.H); s.H = r.H; }
                if (s.Color != argb)
                {
                    var c = new ColorData(null, null, null, null);
                    // 0xAARRGGBB split into 0–1 channels. For example, 0x80FF0000 gives a≈0.502,
                    // r=1, g=0, b=0.
                    c.a = (argb >> 24 & 255) / 255f; c.r = (argb >> 16 & 255) / 255f;
                    c.g = (argb >> 8 & 255) / 255f; c.b = (argb & 255) / 255f;
                    HxSet(s.Sprite, "color", c); s.Color = argb;
                }
                _drawer.add(new PointData(r.X, r.Y), s.Sprite, null);
            }
            catch (Exception e)
            {
                _rectFailed = true;
                Plugin.Logger.LogError($"[Interface] Rectangles indisponibles : {e}");
            }
        }

        public void Check(double x, double y, double size, bool on,
                          uint border, uint fill, uint inner)
        {
            // Insets of 1 and 3 px. Size 12 gives an inner of 10 and a fill of 6. At size 6 or
            // less the fill has no area and is skipped.
            Rect(new UiRect(x, y, size, size), border);
            Rect(new UiRect(x + 1, y + 1, size - 2, size - 2), inner);
            if (on) Rect(new UiRect(x + 3, y + 3, size - 6, size - 6), fill);
        }

        // Case pleine : un « . » dont le fond coloré et le remplissage couvrent la boîte.
        public void Box(UiRect r, Font font, uint color)
        {
            if (font == null) return;
            // Pads centre the dot. For example, width 20 with spaceWidth 4 gives padX 8. The
            // background colour fills the box.
            var padX = Math.Max(0, (int)Math.Round((r.W - font.spaceWidth) / 2));
            var padY = Math.Max(0, (int)Math.Round((r.H - font.lineHeight) / 2));
            Label(r.X, r.Y, ".", font, 0u, color, padX, padY);
        }
    }
}
