/*
 * Answers which methods get a callable entry point in the generated code.
 */
using Mono.Cecil;

namespace Unity.IL2CPP
{
    public static class MethodWriter
    {
        /// <summary>
        /// Array's GetGenericValueImpl and SetGenericValueImpl are supplied by the runtime.
        /// </summary>
        public static bool IsGetOrSetGenericValueImplOnArray(MethodReference method)
        {
            return method.DeclaringType.FullName == "System.Array" && (method.Name == "GetGenericValueImpl" || method.Name == "SetGenericValueImpl");
        }

        /// <summary>
        /// A method can be called directly when it has code of its own: a body, a native import,
        /// an internal call or a runtime-supplied implementation. Abstract methods have none.
        /// </summary>
        public static bool MethodCanBeDirectlyCalled(MethodDefinition method)
        {
            return !method.IsAbstract && (method.HasBody || method.IsPInvokeImpl || method.IsInternalCall || method.IsRuntime);
        }
    }
}
