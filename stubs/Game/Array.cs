// Stand-in for the game's Haxe Array, in the global namespace as the Haxe-to-C# output has it.
using System.Collections.Generic;

public class Array : Il2CppSystem.Object
{
    private readonly List<Il2CppSystem.Object> _items = new();

    public Array(params object[] items)
    {
        foreach (var item in items) push(item);
    }

    public int length => _items.Count;

    public Il2CppSystem.Object __get(int index) => index >= 0 && index < _items.Count ? _items[index] : null;

    /// <summary>Plain values (strings, numbers) are boxed, as Il2CppInterop hands them back.</summary>
    public void push(object item) => _items.Add(item as Il2CppSystem.Object ?? new Boxed(item));

    /// <summary>
    /// Unlike Haxe's splice, which counts a negative pos from the end and gives an empty array past
    /// the end, this throws for either.
    /// </summary>
    public Array splice(int pos, int len)
    {
        len = System.Math.Max(0, System.Math.Min(len, _items.Count - pos));
        var removed = new Array();
        removed._items.AddRange(_items.GetRange(pos, len));
        _items.RemoveRange(pos, len);
        return removed;
    }

    private sealed class Boxed : Il2CppSystem.Object
    {
        private readonly object _value;
        public Boxed(object value) { _value = value; }
        public override string ToString() => _value?.ToString();
    }
}

namespace haxe.ds
{
    public class StringMap : Il2CppSystem.Object
    {
        private readonly Dictionary<string, Il2CppSystem.Object> _map = new();
        public Il2CppSystem.Object @get(string key) => _map.TryGetValue(key, out var v) ? v : null;
        public void @set(string key, Il2CppSystem.Object value) => _map[key] = value;
    }
}
