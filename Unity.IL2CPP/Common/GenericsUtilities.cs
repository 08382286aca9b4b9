/*
 * Recognises the generic instances of Interlocked.CompareExchange and Interlocked.Exchange, whose
 * bodies the runtime supplies.
 */
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
    public static class GenericsUtilities
    {
        public static bool IsGenericInstanceOfCompareExchange(MethodReference method)
        {
            return IsGenericInstanceOfInterlocked(method, "CompareExchange");
        }

        public static bool IsGenericInstanceOfExchange(MethodReference method)
        {
            return IsGenericInstanceOfInterlocked(method, "Exchange");
        }

        /// <summary>
        /// Only generic instances with this exact name on System.Threading.Interlocked match. For
        /// example, CompareExchange&lt;string&gt; matches, while the non-generic int overload fails
        /// on IsGenericInstance.
        /// </summary>
        private static bool IsGenericInstanceOfInterlocked(MethodReference method, string name)
        {
            return method.IsGenericInstance && method.Name == name && method.DeclaringType.FullName == "System.Threading.Interlocked";
        }
    }
}
