/*
 * Stand-in for the IL2CPP interop layer (Il2CppInterop) and the wrapped system types of the game
 * (Il2CppSystem), which come with the loader and are not served by any registry. Only what the mod
 * calls: every wrapped object has a distinct non-zero Pointer and TryCast, managed delegates are
 * converted to wrapped delegates that combine and remove like the generated ones, and the wrapped
 * List is a plain list.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every wrapped game object.</summary>
    public abstract class Il2CppObjectBase
    {
        private static readonly ConditionalWeakTable<Il2CppObjectBase, object> Pointers = new ConditionalWeakTable<Il2CppObjectBase, object>();
        private static long _lastPointer = 0x10000;

        /// <summary>Distinct and non-zero for every object, copies included, as a native pointer is.</summary>
        public IntPtr Pointer
        {
            get { return (IntPtr)Pointers.GetValue(this, _ => (object)new IntPtr(Interlocked.Add(ref _lastPointer, 16))); }
        }

        /// <summary>This object as a T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase
        {
            return this as T;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A wrapped array of references.</summary>
    public sealed class Il2CppReferenceArray<T> : Il2CppObjectBase
    {
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Fields
{
    /// <summary>A wrapped reference field.</summary>
    public sealed class Il2CppReferenceField<T> : Il2CppObjectBase
    {
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the wrapped delegate type T.</summary>
        public static T ConvertDelegate<T>(Delegate managed) where T : Il2CppSystem.Delegate, new()
        {
            return new T { Managed = managed };
        }
    }
}

namespace Il2CppSystem
{
    /// <summary>A wrapped delegate: the managed delegates it holds, combined.</summary>
    public class Delegate : Il2CppObjectBase
    {
        internal System.Delegate Managed;

        protected static T Combine<T>(T a, T b) where T : Delegate, new()
        {
            if (a == null) return b;
            if (b == null) return a;
            return new T { Managed = System.Delegate.Combine(a.Managed, b.Managed) };
        }

        protected static T Remove<T>(T a, T b) where T : Delegate, new()
        {
            if (a == null || b == null) return a;
            System.Delegate rest = System.Delegate.Remove(a.Managed, b.Managed);
            return rest == null ? null : new T { Managed = rest };
        }
    }

    public sealed class Action : Delegate
    {
        public static implicit operator Action(System.Action action)
        {
            return action == null ? null : new Action { Managed = action };
        }

        public static Action operator +(Action a, Action b) { return Combine(a, b); }

        public static Action operator -(Action a, Action b) { return Remove(a, b); }

        public void Invoke()
        {
            ((System.Action)Managed)?.Invoke();
        }
    }

    public sealed class Action<T> : Delegate
    {
        public static implicit operator Action<T>(System.Action<T> action)
        {
            return action == null ? null : new Action<T> { Managed = action };
        }

        public static Action<T> operator +(Action<T> a, Action<T> b) { return Combine(a, b); }

        public static Action<T> operator -(Action<T> a, Action<T> b) { return Remove(a, b); }

        public void Invoke(T arg)
        {
            ((System.Action<T>)Managed)?.Invoke(arg);
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>A wrapped list.</summary>
    public class List<T> : System.Collections.Generic.List<T>
    {
    }
}
