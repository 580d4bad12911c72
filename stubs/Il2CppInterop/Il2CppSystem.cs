// Stand-in for Il2CppInterop: the base of every proxied game object.
using System.Threading;

namespace Il2CppSystem
{
    public class Object
    {
        private static long _next = 0x10000;

        internal static nint Allocate() => (nint)Interlocked.Add(ref _next, 16);

        /// <summary>Native address of the object: one distinct non-zero value per object.</summary>
        public nint Pointer { get; }

        public Object() { Pointer = Allocate(); }

        public Object(nint pointer) { Pointer = pointer; }

        /// <summary>The object as T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Object => this as T;
    }
}
