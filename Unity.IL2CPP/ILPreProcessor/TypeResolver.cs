/*
 * Resolves the types in a method's signature against a generic instance type and a generic
 * instance method: each generic parameter is replaced by the matching generic argument. Either
 * may be null, and parameters without a matching argument stay as they are.
 */
using Mono.Cecil;
using Unity.IL2CPP.GenericsCollection;

namespace Unity.IL2CPP.ILPreProcessor
{
    public class TypeResolver
    {
        private readonly GenericContext _genericContext;

        public TypeResolver(GenericInstanceType typeDefinitionContext, GenericInstanceMethod methodDefinitionContext)
        {
            _genericContext = new GenericContext(typeDefinitionContext, methodDefinitionContext);
        }

        public static TypeResolver For(TypeReference type)
        {
            return new TypeResolver(type as GenericInstanceType, null);
        }

        public TypeReference Resolve(TypeReference type)
        {
            return Inflater.InflateType(_genericContext, type);
        }

        public TypeReference ResolveReturnType(MethodReference method)
        {
            return Resolve(method.ReturnType);
        }

        public TypeReference ResolveParameterType(MethodReference method, ParameterReference parameter)
        {
            return Resolve(parameter.ParameterType);
        }
    }
}
