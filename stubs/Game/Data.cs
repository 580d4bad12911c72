// Stand-in for the game's data layer (namespace data): facts, operations, faces.
using System.Collections.Generic;
using System.Globalization;

namespace data
{
    /// <summary>Facts kept by path, as text.</summary>
    public class FactSet : Il2CppSystem.Object
    {
        private readonly Dictionary<string, string> _values = new();

        public string getValueText(string path, string defaultValue) => _values.TryGetValue(path, out var v) ? v : defaultValue;
        public void setValueText(string path, string value) => _values[path] = value;

        public int getValueInt(string path, int? defaultValue) =>
            int.TryParse(getValueText(path, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue ?? 0;
        public void setValueInt(string path, int value) => _values[path] = value.ToString(CultureInfo.InvariantCulture);
        public void incInt(string path) => setValueInt(path, getValueInt(path, 0) + 1);
    }

    public class FactValue : Il2CppSystem.Object
    {
        public string text, localizedText;
        public Name name;
        public FactValue(string text) { this.text = text; }
    }

    public class Name : Il2CppSystem.Object
    {
        public string first, last;
        public string getFormatted(string format) => format.Replace("First", first).Replace("Last", last);
    }

    public class Op : Il2CppSystem.Object { }

    public class Op_SETFACT : Op
    {
        public string factPath, value;
        public Op_SETFACT(string factPath, string value) { this.factPath = factPath; this.value = value; }
    }

    public class Op_RUNSTEPS : Op
    {
        public string id;
        public Array ops;
        public Op_RUNSTEPS(string id, Array ops) { this.id = id; this.ops = ops; }
    }

    public class StampApprovalKind : Il2CppSystem.Object
    {
        public static readonly StampApprovalKind APPROVED = new("APPROVED"), DENIED = new("DENIED");
        private readonly string _name;
        private StampApprovalKind(string name) { _name = name; }
        public override string ToString() => _name;
    }

    public class Db : Il2CppSystem.Object
    {
        public FaceLib faceLib = new();
    }

    public class FaceSpec : Il2CppSystem.Object
    {
        public string text;
        public static FaceSpec fromString(app.Rand rand, string text) => new() { text = text };
    }

    public class Face : Il2CppSystem.Object
    {
        public app.vis.Image headOnlyImage;
    }

    public class FaceLib : Il2CppSystem.Object
    {
        public Face makeFace(FaceSpec spec, bool withBody) => new() { headOnlyImage = new app.vis.Image(24, 30) };
    }
}
