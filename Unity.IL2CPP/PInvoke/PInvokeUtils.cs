/*
 * Recognises methods marked as native callbacks by an attribute named MonoPInvokeCallbackAttribute
 * (in any namespace), and names the native wrapper written for such a method.
 */
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.PInvoke
{
    public static class PInvokeUtils
    {
        public static bool IsMonoPInvokeCallback(MethodDefinition method)
        {
            return method.HasCustomAttributes && method.CustomAttributes.Any(a => a.AttributeType.Name == "MonoPInvokeCallbackAttribute");
        }

        public static string NameOfNativeWrapperForDelegateMethod(MethodDefinition method)
        {
            return Naming.ForMethod(method) + "_NativeWrapper";
        }
    }
}
