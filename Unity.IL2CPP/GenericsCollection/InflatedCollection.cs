/*
 * The closed generic instance types and methods of an assembly's own generic definitions that
 * its code uses: read from the operands of every method body and from base types. Two references
 * to the same instance count once.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.IL2CPP.GenericsCollection
{
    public class InflatedCollection
    {
        /// <summary>
        /// Both sets compare by FullName, so distinct reference objects for the same instance count
        /// once.
        /// </summary>
        public readonly HashSet<GenericInstanceType> Types = new HashSet<GenericInstanceType>(new FullNameComparer<GenericInstanceType>());
        public readonly HashSet<GenericInstanceMethod> Methods = new HashSet<GenericInstanceMethod>(new FullNameComparer<GenericInstanceMethod>());

        public static InflatedCollection For(ModuleDefinition module)
        {
            var collection = new InflatedCollection();
            // GetTypes also yields nested types, so their base types and bodies are scanned too.
            foreach (var type in module.GetTypes())
            {
                // BaseType is null for interfaces and System.Object. AddType ignores null, because
                // the cast to GenericInstanceType fails.
                collection.AddType(module, type.BaseType);
                foreach (var method in type.Methods.Where(m => m.HasBody))
                {
                    foreach (var instruction in method.Body.Instructions)
                    {
                        var methodReference = instruction.Operand as MethodReference;
                        var fieldReference = instruction.Operand as FieldReference;
                        if (methodReference != null)
                        {
                            // The declaring type of every called or referenced method is tried. A
                            // generic method's declaring type is tried as well as the method
                            // itself.
                            collection.AddType(module, methodReference.DeclaringType);
                            var genericInstanceMethod = methodReference as GenericInstanceMethod;
                            if (genericInstanceMethod != null && IsOwnClosedInstance(module, genericInstanceMethod.ElementMethod.DeclaringType, genericInstanceMethod))
                                collection.Methods.Add(genericInstanceMethod);
                        }
                        else if (fieldReference != null)
                            collection.AddType(module, fieldReference.DeclaringType);
                        else
                            collection.AddType(module, instruction.Operand as TypeReference);
                    }
                }
            }
            return collection;
        }

        private void AddType(ModuleDefinition module, TypeReference type)
        {
            var genericInstanceType = type as GenericInstanceType;
            if (genericInstanceType != null && IsOwnClosedInstance(module, genericInstanceType.ElementType, genericInstanceType))
                Types.Add(genericInstanceType);
        }

        /// <summary>
        /// Closed means no generic parameter anywhere; own means the element type's scope is this
        /// module. For example, Foo&lt;int&gt; with Foo defined here is kept, while Foo&lt;T&gt;
        /// and List&lt;int&gt; from another assembly are not.
        /// </summary>
        private static bool IsOwnClosedInstance(ModuleDefinition module, TypeReference elementType, MemberReference instance)
        {
            return !instance.ContainsGenericParameter && elementType.Scope == module;
        }

        private class FullNameComparer<T> : IEqualityComparer<T> where T : MemberReference
        {
            public bool Equals(T x, T y)
            {
                return x.FullName == y.FullName;
            }

            public int GetHashCode(T obj)
            {
                return obj.FullName.GetHashCode();
            }
        }
    }
}
