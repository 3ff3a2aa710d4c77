using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenteNo
{
    /// <summary>Reflection helpers for a soft dependency's assembly. Lookups that must succeed
    /// throw at once, so a renamed member fails when the dependency is connected, not later.</summary>
    static class DependencyRuntime
    {
        /// <summary>
        /// The full name is tried first; a type moved to another namespace is still found by its
        /// simple name.
        /// </summary>
        internal static Type RequiredType(Assembly assembly, string fullName, string name)
        {
            return assembly.GetType(fullName, false)
                ?? assembly.GetTypes().FirstOrDefault(t => t.Name == name)
                ?? throw new TypeLoadException(assembly.GetName().Name + " has no type " + fullName);
        }

        internal static MethodInfo Method(Type type, string name, params Type[] parameters) => AccessTools.Method(type, name, parameters);

        /// <summary>
        /// The returned reader looks the static field up on every call, so a value the dependency
        /// replaces later is still seen.
        /// </summary>
        internal static Func<T> Field<T>(Type type, string name)
        {
            FieldInfo field = AccessTools.Field(type, name) ?? throw new MissingFieldException(type.FullName, name);
            return () => (T)field.GetValue(null);
        }

        /// <summary>
        /// Binds a static method taking one T.
        /// </summary>
        internal static System.Action<T> Action<T>(Type type, string name)
        {
            MethodInfo method = AccessTools.Method(type, name, new[] { typeof(T) }) ?? throw new MissingMethodException(type.FullName, name);
            return AccessTools.MethodDelegate<System.Action<T>>(method);
        }
    }
}
