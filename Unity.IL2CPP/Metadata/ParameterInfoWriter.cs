/*
 * Emits C++ metadata for a method's parameters: extern declarations for each parameter's
 * Il2CppType and custom attribute cache, then a static ParameterInfo array. ParameterInfosFor
 * gives callers that array's name, or NULL for a parameterless method, which agrees with
 * WriteDefinitions emitting nothing in that case.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.ILPreProcessor;
using Unity.IL2CPP.Metadata.Types;

namespace Unity.IL2CPP.Metadata
{
    class ParameterInfoWriter : MetadataWriter
    {
        public ParameterInfoWriter(CppCodeWriter writer) : base(writer)
        {
        }

        public static string ParameterInfosFor(MethodReference method)
        {
            return !HasParameterInfos(method) ? "NULL" : Naming.ForParameterInfos(method);
        }

        public static bool HasParameterInfos(MethodReference method)
        {
            return method.Parameters.Count != 0;
        }

        public void WriteDeclarations(MethodReference method)
        {
        }

        public void WriteDefinitions(MethodReference method)
        {
            if (!HasParameterInfos(method))
                return;

            // Resolves generic parameters against the declaring generic instance type and the
            // method's own generic arguments, so each parameter type is written in its concrete
            // form; either constructor argument is null when the type or method is not a generic
            // instance.
            var typeResolver = new TypeResolver(method.DeclaringType as GenericInstanceType, method as GenericInstanceMethod);
            var methodDefinition = method.Resolve();
            foreach (var parameter in method.Parameters)
            {
                WriteLine("extern Il2CppType {0};", Naming.ForIl2CppType(typeResolver.ResolveParameterType(method, parameter), AttrsForParameter(parameter)));
                Writer.WriteExternForIl2CppType(typeResolver.ResolveParameterType(method, parameter));

                if (AttributesSupport.HasCustomAttributes(parameter))
                    WriteLine(AttributesSupport.CustomAttributesCacheDeclarationFor(parameter, methodDefinition));
            }

            WriteLine("static ParameterInfo {0}[] = ", Naming.ForParameterInfos(method));
            // Emits one row per parameter in declaration order, so Foo(int a, string b) gives
            // {"a", 0, ...} and {"b", 1, ...}; ArrayTerminator.None adds no end-marker row.
            WriteArrayInitializer(method.Parameters.Select(p => string.Format("{{\"{0}\", {1}, {2}, {3}, {4}}}",
                p.Name,
                p.Index,
                p.MetadataToken.ToUInt32(),
                AttributesSupport.CustomAttributesCacheFor(p, methodDefinition),
                TypeRepositoryTypeFor(typeResolver.ResolveParameterType(method, p), AttrsForParameter(p)))), ArrayTerminator.None);
        }

        /// <summary>
        /// The flags are passed with the resolved type both when naming and when referencing a
        /// parameter's Il2CppType.
        /// </summary>
        public static int AttrsForParameter(ParameterDefinition parameter)
        {
            return (int)parameter.Attributes;
        }
    }
}
