// Stand-in for Il2CppInterop's array wrappers and Il2CppSystem's List: plain managed collections.
// Il2CppStructArray keeps its elements in unmanaged memory after a header of four pointer-sized
// fields, as an Il2Cpp array does, so a caller that copies from Pointer reads the elements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime { internal static class Namespace { } }
namespace Il2CppInterop.Runtime.Injection { internal static class Namespace { } }

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T> where T : class
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(long length) { _items = new T[length]; }
        public Il2CppReferenceArray(T[] items) { _items = (T[])items.Clone(); }
        public int Length => _items.Length;
        public int Count => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
        public static implicit operator T[](Il2CppReferenceArray<T> a) => a == null ? null : (T[])a._items.Clone();
    }

    public class Il2CppStructArray<T> : IEnumerable<T> where T : unmanaged
    {
        private static readonly int Header = 4 * IntPtr.Size;
        public IntPtr Pointer { get; }
        public int Length { get; }
        public unsafe Il2CppStructArray(long length)
        {
            Length = (int)length;
            Pointer = Marshal.AllocHGlobal(Header + Length * sizeof(T));
        }
        public Il2CppStructArray(T[] items) : this(items.Length) { for (int i = 0; i < items.Length; i++) this[i] = items[i]; }
        ~Il2CppStructArray() { Marshal.FreeHGlobal(Pointer); }
        public unsafe T this[int i]
        {
            get { if ((uint)i >= (uint)Length) throw new IndexOutOfRangeException(); return ((T*)(Pointer + Header))[i]; }
            set { if ((uint)i >= (uint)Length) throw new IndexOutOfRangeException(); ((T*)(Pointer + Header))[i] = value; }
        }
        public T[] ToArray() { var a = new T[Length]; for (int i = 0; i < Length; i++) a[i] = this[i]; return a; }
        public IEnumerator<T> GetEnumerator() { for (int i = 0; i < Length; i++) yield return this[i]; }
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
        public static implicit operator T[](Il2CppStructArray<T> a) => a?.ToArray();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// Unlike the real Il2CppSystem List, which wraps an object on the Il2Cpp side, this stub
    /// derives from the managed System List, so it has every member of that class.
    /// </summary>
    public class List<T> : System.Collections.Generic.List<T> { }
}
