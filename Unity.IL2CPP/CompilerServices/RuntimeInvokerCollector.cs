/*
 * Gathers the runtime invokers that call methods from reflection. Methods whose resolved return
 * and parameter types reduce to the same signature share one invoker: reference types count as
 * Object, by-reference parameters as their element type with a Ref suffix, value types by name.
 * Add names the invoker for a method and records it once.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.ILPreProcessor;

namespace Unity.IL2CPP.CompilerServices
{
    public class RuntimeInvokerCollector
    {
        public static readonly RuntimeInvokerCollector Instance = new RuntimeInvokerCollector();

        private readonly HashSet<string> _invokers = new HashSet<string>();

        public ICollection<string> Invokers
        {
            get { return _invokers; }
        }

        public string Add(MethodReference method)
        {
            var typeResolver = new TypeResolver(method.DeclaringType as GenericInstanceType, method as GenericInstanceMethod);
            var types = new[] { typeResolver.ResolveReturnType(method) }.Concat(method.Parameters.Select(p => typeResolver.ResolveParameterType(method, p)));
            var name = "RuntimeInvoker_" + string.Join("_", types.Select(SignatureNameFor));
            _invokers.Add(name);
            return name;
        }

        private static string SignatureNameFor(TypeReference type)
        {
            var byReferenceType = type as ByReferenceType;
            if (byReferenceType != null)
                return SignatureNameFor(byReferenceType.ElementType) + "Ref";
            if (type.MetadataType == MetadataType.Void)
                return "Void";
            if (!type.IsValueType || type.IsGenericParameter)
                return "Object";
            return Naming.Clean(type.Name);
        }
    }
}
