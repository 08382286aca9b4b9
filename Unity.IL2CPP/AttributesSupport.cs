/*
 * Names the custom attribute caches of methods, parameters and properties that carry custom
 * attributes: an extern declaration for the cache, and its address (or NULL without attributes)
 * for the record that refers to it.
 */
using Mono.Cecil;

namespace Unity.IL2CPP
{
    /// <summary>
    /// Each declaration and address pair is built from the same CacheName, so the address a record
    /// takes always names the extern written for that member.
    /// </summary>
    public static class AttributesSupport
    {
        public static bool HasCustomAttributes(ICustomAttributeProvider provider)
        {
            return provider.HasCustomAttributes;
        }

        /// <summary>
        /// The declaration is produced whether or not the method has attributes. The caller decides
        /// when to write it.
        /// </summary>
        public static string CustomAttributesCacheDeclarationFor(MethodDefinition method)
        {
            return Declaration(CacheName(method));
        }

        public static string CustomAttributesCacheDeclarationFor(ParameterDefinition parameter, MethodDefinition method)
        {
            return Declaration(CacheName(parameter, method));
        }

        public static string CustomAttributesCacheDeclarationFor(PropertyDefinition property)
        {
            return Declaration(CacheName(property));
        }

        /// <summary>
        /// Yields the cache's address, or the literal NULL when the method carries no custom
        /// attributes, so a record can state that it has no cache.
        /// </summary>
        public static string CustomAttributesCacheFor(MethodDefinition method)
        {
            return AddressOrNull(method, CacheName(method));
        }

        public static string CustomAttributesCacheFor(ParameterDefinition parameter, MethodDefinition method)
        {
            return AddressOrNull(parameter, CacheName(parameter, method));
        }

        public static string CustomAttributesCacheFor(PropertyDefinition property)
        {
            return AddressOrNull(property, CacheName(property));
        }

        private static string CacheName(MethodDefinition method)
        {
            return Naming.ForMethod(method) + "_CustomAttributesCache";
        }

        /// <summary>
        /// Adds the cleaned parameter name to the method's name, so parameters of one method get
        /// distinct caches as long as their cleaned names differ.
        /// </summary>
        private static string CacheName(ParameterDefinition parameter, MethodDefinition method)
        {
            return Naming.ForMethod(method) + "_" + Naming.Clean(parameter.Name) + "_CustomAttributesCache";
        }

        private static string CacheName(PropertyDefinition property)
        {
            // The property's own declaring type is passed, so the name is qualified by the type
            // that defines the property.
            return Naming.ForPropertyInfo(property, property.DeclaringType) + "_CustomAttributesCache";
        }

        private static string Declaration(string name)
        {
            return "extern CustomAttributesCache " + name + ";";
        }

        /// <summary>
        /// The test is on the provider itself, not on the name. A parameter is judged by its own
        /// attributes, not its method's.
        /// </summary>
        private static string AddressOrNull(ICustomAttributeProvider provider, string name)
        {
            return HasCustomAttributes(provider) ? Naming.AddressOf(name) : "NULL";
        }
    }
}
