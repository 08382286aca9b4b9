/*
 * Works out what shared generic code needs at run time. A generic method's context lists, in
 * first-use order and once each, the types and methods its body uses that depend on the method's
 * own generic parameters; for an inflated instance those are inflated with its arguments. A
 * method is shareable when every generic argument of it and of its declaring type is a reference
 * type; its shared form has System.Object in their place.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.GenericsCollection;
using Unity.IL2CPP.Metadata;

namespace Unity.IL2CPP.GenericSharing
{
    public static class GenericSharingAnalysis
    {
        /// <summary>
        /// Returns an empty context when the reference does not resolve, when the definition has no
        /// generic parameters of its own (a plain method of a generic type included) or when it has
        /// no body. Entries follow instruction order.
        /// </summary>
        public static GenericSharingData RuntimeGenericContextFor(MethodReference method)
        {
            var datas = new List<RuntimeGenericData>();
            var definition = method.Resolve();
            if (definition == null || !definition.HasGenericParameters || !definition.HasBody)
                return new GenericSharingData(datas);

            // Arguments come from the reference, not the definition, so the entries are inflated
            // for this particular instance.
            var context = new GenericContext(method.DeclaringType as GenericInstanceType, method as GenericInstanceMethod);
            var seen = new HashSet<string>();
            foreach (var instruction in definition.Body.Instructions)
            {
                var type = instruction.Operand as TypeReference;
                var field = instruction.Operand as FieldReference;
                var methodOperand = instruction.Operand as MethodReference;
                // Branch order decides the kind. A newobj records its constructor's declaring type
                // as Class and never as Method. Static field access records the field's declaring
                // type as Static. Other type operands take their kind from InfoFor. Instance field
                // access and calls that do not depend on the method's parameters record nothing.
                if (methodOperand != null && instruction.OpCode.Code == Code.Newobj)
                    Add(datas, seen, RuntimeGenericContextInfo.Class, methodOperand.DeclaringType, context);
                else if (methodOperand != null && DependsOnMethodParameters(methodOperand))
                    AddMethod(datas, seen, methodOperand, context);
                else if (field != null && (instruction.OpCode.Code == Code.Ldsfld || instruction.OpCode.Code == Code.Ldsflda || instruction.OpCode.Code == Code.Stsfld))
                    Add(datas, seen, RuntimeGenericContextInfo.Static, field.DeclaringType, context);
                else if (type != null)
                    Add(datas, seen, InfoFor(instruction.OpCode.Code), type, context);
            }
            return new GenericSharingData(datas);
        }

        /// <summary>
        /// At least one argument is required, so a non-generic method of a non-generic type is not
        /// shareable. For example, List&lt;string&gt;.Add qualifies, but List&lt;int&gt;.Add and
        /// List&lt;T&gt;.Add do not.
        /// </summary>
        public static bool CanShareMethod(MethodReference method)
        {
            var arguments = GenericArgumentsOf(method).ToArray();
            return arguments.Length > 0 && arguments.All(a => !a.IsValueType && !a.ContainsGenericParameter && !(a is GenericParameter));
        }

        /// <summary>
        /// Replaces every argument of the declaring type and of the method with the module's
        /// Object, e.g. Dictionary&lt;string,Foo&gt;.M&lt;Bar&gt; becomes
        /// Dictionary&lt;object,object&gt;.M&lt;object&gt;. It does not check CanShareMethod first.
        /// </summary>
        public static MethodReference GetSharedMethod(MethodReference method)
        {
            var objectType = method.Module.TypeSystem.Object;
            var genericInstanceMethod = method as GenericInstanceMethod;
            var elementMethod = genericInstanceMethod != null ? genericInstanceMethod.ElementMethod : method;

            var declaringType = method.DeclaringType as GenericInstanceType;
            if (declaringType != null)
            {
                // One Object is added per original argument, which keeps the type's arity. The
                // element method is then rebound to this shared type.
                var sharedType = new GenericInstanceType(declaringType.ElementType);
                foreach (var argument in declaringType.GenericArguments)
                    sharedType.GenericArguments.Add(objectType);
                elementMethod = VTableBuilder.CloneMethodReference(sharedType, elementMethod);
            }

            if (genericInstanceMethod == null)
                return elementMethod;
            var sharedMethod = new GenericInstanceMethod(elementMethod);
            foreach (var argument in genericInstanceMethod.GenericArguments)
                sharedMethod.GenericArguments.Add(objectType);
            return sharedMethod;
        }

        /// <summary>
        /// The declaring type's arguments come first, then the method's own.
        /// </summary>
        private static IEnumerable<TypeReference> GenericArgumentsOf(MethodReference method)
        {
            var declaringType = method.DeclaringType as GenericInstanceType;
            var genericInstanceMethod = method as GenericInstanceMethod;
            return (declaringType != null ? declaringType.GenericArguments : Enumerable.Empty<TypeReference>())
                .Concat(genericInstanceMethod != null ? genericInstanceMethod.GenericArguments : Enumerable.Empty<TypeReference>());
        }

        /// <summary>
        /// newarr needs an array class and ldtoken a type handle. Every other type operand, such as
        /// castclass or box, needs the class.
        /// </summary>
        private static RuntimeGenericContextInfo InfoFor(Code code)
        {
            switch (code)
            {
                case Code.Newarr:
                    return RuntimeGenericContextInfo.Array;
                case Code.Ldtoken:
                    return RuntimeGenericContextInfo.Type;
                default:
                    return RuntimeGenericContextInfo.Class;
            }
        }

        private static void Add(List<RuntimeGenericData> datas, HashSet<string> seen, RuntimeGenericContextInfo info, TypeReference type, GenericContext context)
        {
            // The key is the kind plus the uninflated full name. For example, newarr T and box T
            // give an Array entry and a Class entry, but a second box T adds nothing.
            if (!DependsOnMethodParameters(type) || !seen.Add(info + " " + type.FullName))
                return;
            datas.Add(new RuntimeGenericInflatedTypeData(info, Inflater.InflateType(context, type)));
        }

        /// <summary>
        /// The key uses the uninflated name. Only a generic method's arguments are inflated, and
        /// only when the context has a method instance; the declaring type is left as referenced.
        /// </summary>
        private static void AddMethod(List<RuntimeGenericData> datas, HashSet<string> seen, MethodReference method, GenericContext context)
        {
            if (!seen.Add("Method " + method.FullName))
                return;
            var genericInstanceMethod = method as GenericInstanceMethod;
            if (genericInstanceMethod != null && context.Method != null)
            {
                var inflated = new GenericInstanceMethod(genericInstanceMethod.ElementMethod);
                foreach (var argument in genericInstanceMethod.GenericArguments)
                    inflated.GenericArguments.Add(Inflater.InflateType(context, argument));
                method = inflated;
            }
            datas.Add(new RuntimeGenericMethodData(RuntimeGenericContextInfo.Method, method));
        }

        private static bool DependsOnMethodParameters(MethodReference method)
        {
            var genericInstanceMethod = method as GenericInstanceMethod;
            return DependsOnMethodParameters(method.DeclaringType)
                || (genericInstanceMethod != null && genericInstanceMethod.GenericArguments.Any(DependsOnMethodParameters));
        }

        /// <summary>
        /// Only method-level generic parameters count, so a type parameter T of the declaring class
        /// gives false. Instances are checked through their arguments, and arrays, by-refs and
        /// pointers through their element types, e.g. List&lt;M[]&gt; with M a method parameter
        /// gives true.
        /// </summary>
        private static bool DependsOnMethodParameters(TypeReference type)
        {
            var genericParameter = type as GenericParameter;
            if (genericParameter != null)
                return genericParameter.Type == GenericParameterType.Method;
            var genericInstanceType = type as GenericInstanceType;
            if (genericInstanceType != null)
                return genericInstanceType.GenericArguments.Any(DependsOnMethodParameters);
            var specification = type as TypeSpecification;
            return specification != null && DependsOnMethodParameters(specification.ElementType);
        }
    }
}
