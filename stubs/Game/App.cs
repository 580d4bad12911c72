// Stand-in for the game's engine layer (namespaces app, app.ent, app.vis): clock, input, trunk, drawing.
using System.Collections.Generic;
using app.vis;
using U = UnityEngine;

namespace app
{
    /// <summary>Wall clock: update reads the real time.</summary>
    public class Clock : Il2CppSystem.Object
    {
        public double sysStartTime, sysCurTime;
        public Clock() { sysStartTime = sysCurTime = U.Time.realtimeSinceStartup; }
        public void update() { sysCurTime = U.Time.realtimeSinceStartup; }
    }

    public class Rand : Il2CppSystem.Object
    {
        public readonly int seed;
        public Rand(int seed) { this.seed = seed; }
    }
}

namespace app.ent
{
    public class Ent : Il2CppSystem.Object
    {
        public Env env = new();
    }

    public class Env : Il2CppSystem.Object
    {
        public Layout layout = new();
        public data.Db db = new();
    }

    public class MousePointer : Il2CppSystem.Object
    {
        public PointData worldPos;
        public bool down, justDown, justUp, justDoubleClicked;
    }

    /// <summary>The game's input: the main pointer follows Unity's mouse, key reads ask Unity's keys.</summary>
    public class Input : Il2CppSystem.Object
    {
        private readonly MousePointer _main = new();
        private bool _masked;
        private float _lastDown = -10f;

        public MousePointer getMainPointer() => _main;

        public void update()
        {
            bool held = U.Input.GetMouseButton(0);
            if (!held) _masked = false;
            _main.worldPos = new PointData(U.Input.mousePosition.x, U.Input.mousePosition.y);
            _main.justUp = _main.down && !held;
            _main.justDown = !_masked && U.Input.GetMouseButtonDown(0);
            _main.justDoubleClicked = _main.justDown && U.Time.realtimeSinceStartup - _lastDown < 0.3f;
            if (_main.justDown) _lastDown = U.Time.realtimeSinceStartup;
            _main.down = !_masked && held;
        }

        public void maskAllPointersDownUntilRelease() => _masked = true;

        public bool getKeyDown(int key) => U.Input.GetKey((U.KeyCode)key);
        public bool getKeyUp(int key) => !U.Input.GetKey((U.KeyCode)key);
        public bool getKeyJustDown(int key) => U.Input.GetKeyDown((U.KeyCode)key);
        public bool getKeyJustUp(int key) => U.Input.GetKeyUp((U.KeyCode)key);
        public bool getAnyKeyJustDown() => U.Input.Down.Count > 0;
    }

    public class Trunk : Il2CppSystem.Object
    {
        public TrunkEnv trunkEnv = new();

        /// <summary>Each frame's drawing starts anew.</summary>
        public void draw(Drawer drawer) => drawer.items.Clear();
    }

    public class TrunkEnv : Il2CppSystem.Object
    {
        public Res res = new();
        public Speaker speaker = new();
    }

    public class Speaker : Il2CppSystem.Object
    {
        public readonly List<string> played = new();
        public void play(string id) => played.Add(id);
    }
}

namespace app.vis
{
    public class PointData : Il2CppSystem.Object
    {
        public double x, y;
        public PointData(double x, double y) { this.x = x; this.y = y; }
    }

    public class Rect : Il2CppSystem.Object
    {
        public double x, y, w, h;
        public Rect(double? x, double? y, double? w, double? h) { this.x = x ?? 0; this.y = y ?? 0; this.w = w ?? 0; this.h = h ?? 0; }
        public bool contains(PointData p) => p.x >= x && p.x < x + w && p.y >= y && p.y < y + h;
    }

    public class Layout : Il2CppSystem.Object
    {
        public static int kDesktopPixelHeight = 360;
        public Rect desk = new(180, 120, 380, 200);
    }

    public class Image : Il2CppSystem.Object
    {
        public static Image white1x1 = new(1, 1);
        public int width, height;
        public Image(int width, int height) { this.width = width; this.height = height; }
    }

    public class PartData : Il2CppSystem.Object
    {
        public Image image;
        public Rect rect;
        public PartData(Image image, Rect rect) { this.image = image; this.rect = rect; }
    }

    public class ColorData : Il2CppSystem.Object
    {
        public float a, r, g, b;
        public ColorData(double? r, double? g, double? b, double? a) { this.r = (float)(r ?? 0); this.g = (float)(g ?? 0); this.b = (float)(b ?? 0); this.a = (float)(a ?? 1); }
    }

    public class Sprite : Il2CppSystem.Object
    {
        public int layer;
        public PartData part;
        public double scaleX = 1, scaleY = 1;
        public ColorData color;
        public Sprite(PartData part) { this.part = part; }
        public double set_scaleX(double v) => scaleX = v;
        public double set_scaleY(double v) => scaleY = v;
        public ColorData set_color(ColorData v) => color = v;
    }

    /// <summary>A fixed-width font: a text is as wide as its characters.</summary>
    public class Font : Il2CppSystem.Object
    {
        public int lineHeight, spaceWidth;
        public Font(int lineHeight, int spaceWidth) { this.lineHeight = lineHeight; this.spaceWidth = spaceWidth; }
    }

    public class FontDef : Il2CppSystem.Object
    {
        public Font font;
        public FontDef(Font font) { this.font = font; }
    }

    public static class FontLib
    {
        public static haxe.ds.StringMap fontDefs = Fonts();

        private static haxe.ds.StringMap Fonts()
        {
            var map = new haxe.ds.StringMap();
            map.set("large", new FontDef(new Font(14, 7)));
            map.set("title_tall", new FontDef(new Font(20, 9)));
            map.set("regular", new FontDef(new Font(10, 5)));
            return map;
        }
    }

    public class Text : Il2CppSystem.Object
    {
        public int layer, paddingX, paddingY;
        public uint color, backgroundColor;
        public string text = "";
        public Font font;
        public Text(Font font) { this.font = font; }
        public int set_paddingX(int v) => paddingX = v;
        public int set_paddingY(int v) => paddingY = v;
        public uint set_color(uint v) => color = v;
        public uint set_backgroundColor(uint v) => backgroundColor = v;
        public string set_text(string v) => text = v ?? "";
        public Font set_font(Font v) => font = v;
        public double width() => text.Length * font.spaceWidth + 2 * paddingX;
        public double height() => font.lineHeight + 2 * paddingY;
    }

    /// <summary>Records what is drawn this frame, for the host to read.</summary>
    public class Drawer : Il2CppSystem.Object
    {
        public readonly List<(PointData at, Il2CppSystem.Object item)> items = new();
        public void add(PointData at, Il2CppSystem.Object item, Il2CppSystem.Object parent) => items.Add((at, item));
    }

    public class Res : Il2CppSystem.Object
    {
        public readonly Dictionary<string, Image> images = new();
        public Image getImage(string path) => images.TryGetValue(path, out var image) ? image : null;
    }
}
