// Stand-in for Il2CppInterop, which joins managed plug-ins to the game's IL2CPP runtime: the base of
// the game's projected classes and the class injector.
namespace Il2CppInterop.Runtime
{
    public class Il2CppObjectBase
    {
        /// <summary>The object as T, or null when it is of another type.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() => Registered.Add(typeof(T));
    }
}
