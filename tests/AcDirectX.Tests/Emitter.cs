/*
 * Creates ILEmitter's private nested types, calls their members and reads their fields by
 * reflection, each looked up by name. New, Call and Static pass their work through Invoke, which
 * unwraps TargetInvocationException so a test sees the thrown exception itself, as Assert.Throws
 * needs.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace AcDirectX.Tests
{
    /// <summary>
    /// Reaches ILEmitter's private nested value classes by reflection.
    /// </summary>
    internal static class Emitter
    {
        /// <summary>
        /// Covers public and private, instance and static members, so one lookup finds a member of
        /// any kind.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static object New(string type, params object[] args)
        {
            // The nested types are private, so the lookup uses NonPublic only, while the
            // constructor lookup uses Any.
            return Invoke(() => Activator.CreateInstance(typeof(ILEmitter).GetNestedType(type, BindingFlags.NonPublic), Any, null, args, null));
        }

        public static object Call(object target, string method, params object[] args)
        {
            return Invoke(() => target.GetType().GetMethod(method, Any).Invoke(target, args));
        }

        public static object Static(string type, string method, params object[] args)
        {
            return Invoke(() => typeof(ILEmitter).GetNestedType(type, BindingFlags.NonPublic).GetMethod(method, Any).Invoke(null, args));
        }

        public static object Field(object target, string field)
        {
            // Field does not go through Invoke, because reading a field raises no
            // TargetInvocationException.
            return target.GetType().GetField(field, Any).GetValue(target);
        }

        public static object Value(object value)
        {
            return Call(value, "GetValue");
        }

        public static object Wrap(object value, Type target)
        {
            // WrapForType returns another value object, and GetValue then turns it into the plain
            // CLR value that the asserts compare.
            return Value(Call(value, "WrapForType", target));
        }

        private static object Invoke(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException e)
            {
                // This rethrows the inner exception and keeps its original stack trace.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                // This line is never reached; it lets the catch block end without a return.
                throw;
            }
        }
    }
}
