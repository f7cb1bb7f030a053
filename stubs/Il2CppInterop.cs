// Stand-in for the game's interop layer (Il2CppInterop) and its system types (Il2CppSystem): only the members this mod calls.
using System.Runtime.CompilerServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// Unlike Il2CppInterop, where Pointer is the address of the native object and every
        /// wrapper of one native object shares it, each managed object here gets the next counter
        /// value.
        /// </summary>
        static readonly ConditionalWeakTable<Il2CppObjectBase, object> Ids = new ConditionalWeakTable<Il2CppObjectBase, object>();
        static long _next;

        // One native address per live object; a copy gets its own.
        public IntPtr Pointer => (IntPtr)(long)Ids.GetValue(this, _ => Interlocked.Increment(ref _next));

        public T TryCast<T>() where T : class => this as T;
        public T Cast<T>() where T : class => (T)(object)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : class
    {
        readonly T[] _a;
        public Il2CppReferenceArray(long n) { _a = new T[n]; }
        public Il2CppReferenceArray(T[] a) { _a = a ?? new T[0]; }
        public int Length => _a.Length;
        public T this[int i] { get => _a[i]; set => _a[i] = value; }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public class Il2CppStructArray<T> where T : unmanaged
    {
        readonly T[] _a;
        public Il2CppStructArray(long n) { _a = new T[n]; }
        public Il2CppStructArray(T[] a) { _a = a ?? new T[0]; }
        public int Length => _a.Length;
        public T this[int i] { get => _a[i]; set => _a[i] = value; }
        public T[] ToArray() => (T[])_a.Clone();
        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
    }
}
