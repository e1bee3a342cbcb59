/*
 * Stand-in for Il2CppInterop, the bridge that wraps the game's native objects for managed plug-ins.
 * Here every wrapper is a plain managed object with a made-up native pointer; wrappers that share a
 * pointer (an interface view of an object, say) cast to each other as the real bridge allows.
 */
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long lastPointer;
        private static readonly Dictionary<IntPtr, Il2CppObjectBase> objects = new();

        public IntPtr Pointer { get; }
        public bool WasCollected { get; protected set; }

        public Il2CppObjectBase() : this(IntPtr.Zero) { }

        /// <summary>IntPtr.Zero makes a new native object; any other pointer gives another view of it.</summary>
        public Il2CppObjectBase(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero) pointer = new IntPtr(++lastPointer);
            Pointer = pointer;
            objects.TryAdd(pointer, this);
        }

        public T TryCast<T>() where T : Il2CppObjectBase =>
            this as T ?? (objects.TryGetValue(Pointer, out var first) ? first as T : null);

        public T Cast<T>() where T : Il2CppObjectBase =>
            TryCast<T>() ?? throw new InvalidCastException($"{GetType().Name} is not a {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Managed delegates are native ones here, so conversion only rebinds the method.</summary>
        public static T ConvertDelegate<T>(Delegate function) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), function.Target, function.Method);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The game's own list type.</summary>
    public class List<T> : System.Collections.Generic.List<T>
    {
        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> items) : base(items) { }
    }
}
