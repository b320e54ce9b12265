/*
 * Stand-in for Il2CppInterop and the IL2CPP class library (Il2CppSystem). Here every object is a
 * managed one, so a cast is a plain cast, a delegate converts to another delegate type over the
 * same method, and injecting a class only records that it was registered.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer;

        /// <summary>Stands for the native object's address: fixed for the object's life.</summary>
        public IntPtr Pointer { get; } = new(Interlocked.Increment(ref _nextPointer));

        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
            => (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(System.Type type) => new(type);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppSystem
{
    public delegate void Action();

    public sealed class Type
    {
        internal Type(System.Type type) => Managed = type;
        internal System.Type Managed { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
