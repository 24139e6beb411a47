/*
 * Reflection helpers for the tests. They create an instance of a nested type with any constructor,
 * call a static method by name, and get or set a property. Every lookup uses the Any flags, so
 * non-public and instance members are found as well as public static ones.
 */
using System;
using System.Reflection;

namespace CopySheets.Tests
{
    /// <summary>
    /// Reaches the add-in's private nested types by name, so that the WPF window type is never
    /// loaded: Mono has no PresentationFramework.
    /// </summary>
    internal static class Reach
    {
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static Type Nested(string name)
        {
            // The "+" joins the nested type to CopySheetsCommand, and ", CopySheets" names the
            // assembly to search. Passing true makes an unknown name throw instead of giving null.
            return Type.GetType("CopySheets.CopySheetsCommand+" + name + ", CopySheets", true);
        }

        public static object New(string typeName, params object[] args)
        {
            return Activator.CreateInstance(Nested(typeName), Any, null, args, null);
        }

        public static object Call(Type type, string method, params object[] args)
        {
            try
            {
                // The null target means only static methods can be called. GetMethod looks the
                // method up by name alone, so the name must not be overloaded.
                return type.GetMethod(method, Any).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                // The reflection wrapper is unwrapped so that a test sees the exception type the
                // method itself threw.
                throw ex.InnerException;
            }
        }

        public static T Get<T>(object target, string property)
        {
            return (T)target.GetType().GetProperty(property, Any).GetValue(target, null);
        }

        public static void Set(object target, string property, object value)
        {
            target.GetType().GetProperty(property, Any).SetValue(target, value, null);
        }
    }
}
