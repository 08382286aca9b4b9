/*
 * C++ symbol names for metadata records. Each name starts with the readable member or type name
 * and carries a stable hash of the full name, so overloads and generic instances get distinct
 * symbols and the same reference always gets the same one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mono.Cecil;

namespace Unity.IL2CPP
{
    public static class Naming
    {
        public static string ForType(TypeReference type)
        {
            return Clean(type.Name) + "_t" + Hash(KeyFor(type));
        }

        public static string ForTypeInfo(TypeReference type)
        {
            return ForType(type) + "_il2cpp_TypeInfo";
        }

        public static string ForIl2CppType(TypeReference type, int attrs = 0)
        {
            return ForType(type) + "_" + attrs + "_il2cpp_Type";
        }

        public static string ForMethod(MethodReference method)
        {
            return Clean(method.DeclaringType.Name) + "_" + Clean(method.Name) + "_m" + Hash(KeyFor(method.DeclaringType) + "::" + method.FullName);
        }

        public static string ForMethodInfo(MethodReference method)
        {
            return ForMethod(method) + "_MethodInfo";
        }

        public static string ForMethodInfos(TypeReference type)
        {
            return ForType(type) + "_MethodInfos";
        }

        public static string ForParameterInfos(MethodReference method)
        {
            return ForMethod(method) + "_ParameterInfos";
        }

        public static string ForGenericMethod(MethodReference method)
        {
            return ForMethod(method) + "_GenericMethod";
        }

        public static string ForGenericContainer(MethodReference method)
        {
            return ForMethod(method) + "_GenericContainer";
        }

        public static string ForGenericInst(IEnumerable<TypeReference> genericArguments)
        {
            var arguments = genericArguments.ToArray();
            return "GenInst_" + string.Join("_", arguments.Select(a => Clean(a.Name))) + "_g" + Hash(string.Join(",", arguments.Select(KeyFor)));
        }

        public static string ForNestedTypeInfos(TypeReference type)
        {
            return ForType(type) + "_NestedTypes";
        }

        public static string ForPropertyInfos(TypeReference type)
        {
            return ForType(type) + "_PropertyInfos";
        }

        public static string ForPropertyInfo(PropertyDefinition property, TypeReference declaringType)
        {
            return ForType(declaringType) + "_" + Clean(property.Name) + "_p" + Hash(property.FullName) + "_PropertyInfo";
        }

        public static string AddressOf(string name)
        {
            return "&" + name;
        }

        /// <summary>
        /// Keeps letters, digits and underscores and turns every other character into an underscore.
        /// </summary>
        public static string Clean(string name)
        {
            var builder = new StringBuilder(name.Length);
            foreach (var c in name)
                builder.Append(char.IsLetterOrDigit(c) && c < 128 ? c : '_');
            return builder.ToString();
        }

        // A generic parameter's full name is only its own name, so its owner is added to tell the
        // T of one type from the T of another.
        private static string KeyFor(TypeReference type)
        {
            var genericParameter = type as GenericParameter;
            if (genericParameter != null)
                return genericParameter.Name + "@" + ((MemberReference)genericParameter.Owner).FullName;
            return type.FullName;
        }

        // FNV-1a over the UTF-16 code units, stable from run to run.
        private static string Hash(string text)
        {
            uint hash = 2166136261;
            foreach (var c in text)
                hash = (hash ^ c) * 16777619;
            return hash.ToString("X8");
        }
    }
}
