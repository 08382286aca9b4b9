/*
 * Writes the C++ MethodInfo records for a type's methods, and For picks a writer subclass by the
 * kind of type reference. Subclasses carry out the declaration and definition passes. The shared
 * helpers here handle one method at a time: they emit an extern for every symbol its record names,
 * register the method with the invoker, generic method and generic instance collectors, and then
 * write the record as a field initializer. WriteGenericMethodInfoDefinition covers inflated
 * generic method instances, and WriteMethodInformationFor covers ordinary and open generic
 * methods. Both use MethodPointerFor and GetRGCTXData, and ParameterInfoWriter supplies the
 * parameters table name and count.
 */
using System;
using System.Collections.Generic;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.CompilerServices;
using Unity.IL2CPP.GenericsCollection;
using Unity.IL2CPP.GenericSharing;
using Unity.IL2CPP.ILPreProcessor;
using Unity.IL2CPP.Metadata.NestedTypes;
using Unity.IL2CPP.Metadata.Types;
using Unity.IL2CPP.PInvoke;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata.Methods
{
    internal abstract class MethodInfoWriter : MetadataWriter
    {
        /// <summary>
        /// Built on this writer's own CppCodeWriter, so parameter tables go to the same C++ output
        /// as the method records that point at them.
        /// </summary>
        private readonly ParameterInfoWriter _parameterInfoWriter;

        protected MethodInfoWriter(CppCodeWriter writer)
            : base(writer)
        {
            _parameterInfoWriter = new ParameterInfoWriter(writer);
        }

        public ParameterInfoWriter ParameterInfoWriter
        {
            get
            {
                return _parameterInfoWriter;
            }
        }

        /// <summary>
        /// Picks the subclass from the runtime kind of type reference. Any other kind, such as a
        /// pointer or by-reference type, throws an Exception with no message.
        /// </summary>
        internal static MethodInfoWriter For(TypeReference type, CppCodeWriter writer)
        {
            if (type is TypeDefinition)
                return new TypeDefinitionMethodInfoWriter((TypeDefinition)type, writer);
            if (type is GenericInstanceType)
                return new GenericInstanceTypeMethodInfoWriter((GenericInstanceType)type, writer);
            if (type is ArrayType)
                return new ArrayTypeMethodInfoWriter((ArrayType)type, writer);
            throw new Exception();
        }

        internal abstract void WriteMetadataDeclarationsFor();
        internal abstract void WriteMetadataDefinitionsFor(VTableBuilder vTableBuilder, InflatedCollection allGenerics);

        internal void WriteGenericMethodInfoDeclarations(CppCodeWriter writer, IEnumerable<MethodDefinition> methods)
        {
            foreach (MethodDefinition method in methods)
                WriteGenericMethodInfoDeclaration(writer, method);
        }

        internal static void WriteGenericMethodInfoDeclaration(CppCodeWriter writer, MethodReference method)
        {
            writer.WriteExternForMethodInfo(method);
        }

        /// <summary>
        /// Emits an inflated generic method instance in this order: its runtime generic context
        /// data in Usage format; externs and collector entries for the method's generic arguments,
        /// and for the declaring type's arguments when that type is a generic instance; externs for
        /// the return type, declaring type and generic method; the invoker prototype; and last the
        /// MethodInfo definition. The externs come first because the initializer refers to those
        /// names.
        /// </summary>
        internal void WriteGenericMethodInfoDefinition(CppCodeWriter writer, InflatedCollection allGenerics, GenericInstanceMethod method, VTableBuilder vTableBuilder)
        {
            var genericSharingData = GenericSharingAnalysis.RuntimeGenericContextFor(method);
            RGCTXWriter.WriteRuntimeGenericData(writer, allGenerics, Naming.ForMethod(method), genericSharingData, TypeInfoWriter.RGCTXFormat.Usage);

            TypeResolver typeResolver = TypeResolver.For(method.DeclaringType);

            Writer.WriteExternForIl2CppGenericInst(method.GenericArguments);
            Il2CppGenericInstCollector.Instance.Add(method.GenericArguments);

            if (method.DeclaringType.IsGenericInstance)
            {
                Writer.WriteExternForIl2CppGenericInst(((GenericInstanceType)method.DeclaringType).GenericArguments);
                Il2CppGenericInstCollector.Instance.Add(((GenericInstanceType)method.DeclaringType).GenericArguments);
            }

            WriteLine("extern Il2CppType {0};", Naming.ForIl2CppType(typeResolver.ResolveReturnType(method)));
            Writer.WriteExternForTypeInfo(method.DeclaringType);
            Writer.WriteExternForGenericMethod(method);
            Il2CppGenericMethodCollector.Instance.Add(method);

            // Registering the method yields the invoker's name. The initializer calls Add again
            // for invoker_method and uses whatever name that call returns.
            string invokerName = RuntimeInvokerCollector.Instance.Add(method);
            WriteLine("extern void* {0} (MethodInfo* method, void* obj, void** args);", invokerName);
            Stats.RecordMethodInfo(method);

            writer.WriteLine("MethodInfo {0} = ", Naming.ForMethodInfo(method));
            WriteFieldInitializer(InitializersForGenericMethodInfoDefinition(method, vTableBuilder));
        }

        /// <summary>
        /// Builds the record for an inflated instance: is_generic is false, is_inflated is true, no
        /// custom attribute cache or native delegate wrapper is attached, and genericMethod points
        /// at the symbol from Naming.ForGenericMethod. Flags, implementation flags and the vtable
        /// slot come from the resolved definition.
        /// </summary>
        private FieldInitializers InitializersForGenericMethodInfoDefinition(GenericInstanceMethod method, VTableBuilder vTableBuilder)
        {
            TypeReference declaringType = method.DeclaringType;

            var typeResolver = TypeResolver.For(declaringType);
            TypeReference returnType = typeResolver.ResolveReturnType(method);

            FieldInitializers initializers = new FieldInitializers
            {
                { "name", Quote(method.Name) },
                { "method", MethodPointerFor(method) },
                { "declaring_type", TypeInfoAddressFor(declaringType) },
                { "return_type", TypeRepositoryTypeFor(returnType) },
                { "invoker_method", RuntimeInvokerCollector.Instance.Add(method) },
                { "parameters", ParameterInfoWriter.ParameterInfosFor(method) },
                { "custom_attributes_cache", "NULL" },
                { "flags", (ushort)method.Resolve().Attributes },
                { "iflags", (ushort)method.Resolve().ImplAttributes },
                { "slot", vTableBuilder.IndexFor(method.Resolve()) },
                { "parameters_count", ParameterInfoWriter.HasParameterInfos(method) ? method.Parameters.Count : 0 },
                { "is_generic", false },
                { "is_inflated", true },
                { "token", method.MetadataToken.RID },
                { "rgctx_data", GetRGCTXData(method) },
                { "native_delegate_wrapper", "NULL" },
                { "genericMethod", "&" + Naming.ForGenericMethod(method) },
            };

            DebuggerSupport.ExtendMethodInfoInitializer(initializers, method);

            return initializers;
        }

        /// <summary>
        /// Returns the Naming.ForMethod prefix (the same prefix callers pass to
        /// RGCTXWriter.WriteRuntimeGenericData) with _RGCTXData appended, but only when the
        /// method's runtime generic context has entries. Otherwise returns NULL.
        /// </summary>
        private static string GetRGCTXData(MethodReference method)
        {
            var genericSharingData = GenericSharingAnalysis.RuntimeGenericContextFor(method);
            if (genericSharingData.RuntimeGenericDatas.Count > 0)
                return Naming.ForMethod(method) + "_RGCTXData";

            return "NULL";
        }

        /// <summary>
        /// Returns the C++ expression for the method's entry point. Methods matched by
        /// IsGetOrSetGenericValueImplOnArray, IsGenericInstanceOfCompareExchange or
        /// IsGenericInstanceOfExchange get NULL before the direct-call check is reached.
        /// </summary>
        private static string MethodPointerFor(MethodReference method)
        {
            if (MethodWriter.IsGetOrSetGenericValueImplOnArray(method))
                return "NULL";

            if (GenericsUtilities.IsGenericInstanceOfCompareExchange(method) || GenericsUtilities.IsGenericInstanceOfExchange(method))
                return "NULL";

            // Methods that cannot be called directly get null as the method pointer.
            if (!MethodWriter.MethodCanBeDirectlyCalled(method.Resolve()))
                return "NULL";

            // When sharing is enabled and the shared method format is Disabled, a shareable method
            // points at the shared method's _gshared symbol: if Naming.ForMethod gives S for the
            // shared method, the text is (methodPointerType)&S_gshared. Every other case casts the
            // address of the method's own symbol.
            if (CodeGenOptions.SharedMethodFormat == Options.SharedGenericMethodFormat.Disabled && CodeGenOptions.EnableGenericSharing && GenericSharingAnalysis.CanShareMethod(method))
                return string.Format("(methodPointerType)&{0}_gshared", Naming.ForMethod(GenericSharingAnalysis.GetSharedMethod(method)));

            return string.Format("(methodPointerType)&{0}", Naming.ForMethod(method));
        }

        /// <summary>
        /// Writes one method's record, for a type definition's method or a member of a generic
        /// instance type. Externs for the declaring type info and the return type come first. A
        /// method with its own generic parameters also gets its generic container and its RGCTX
        /// data in Definition format.
        /// </summary>
        protected void WriteMethodInformationFor(MethodReference method, VTableBuilder vTableBuilder, InflatedCollection allGenerics)
        {
            var methodDefinition = method.Resolve();
            var declaringType = method.DeclaringType;
            var typeResolver = TypeResolver.For(declaringType);

            Writer.WriteExternForTypeInfo(declaringType);
            TypeReference returnType = typeResolver.ResolveReturnType(method);
            WriteLine("extern Il2CppType {0};", Naming.ForIl2CppType(returnType));

            if (method.HasGenericParameters)
            {
                new GenericContainerWriter(Writer).WriteDefinition(method);

                var genericSharingData = GenericSharingAnalysis.RuntimeGenericContextFor(method);
                RGCTXWriter.WriteRuntimeGenericData(Writer, allGenerics, Naming.ForMethod(method), genericSharingData, TypeInfoWriter.RGCTXFormat.Definition);
            }

            // Both values stay NULL when the declaring type or the method has generic parameters,
            // so such methods get no invoker prototype and no entry point.
            string methodPointer = "NULL";
            string invokerName = "NULL";
            if (!(
                    declaringType.HasGenericParameters
                    || method.HasGenericParameters
                ))
            {
                // Run-time generic methods are never directly called either.
                invokerName = RuntimeInvokerCollector.Instance.Add(method);
                WriteLine("extern void* {0} (MethodInfo* method, void* obj, void** args);", invokerName);
                methodPointer = MethodPointerFor(method);
            }

            if (AttributesSupport.HasCustomAttributes(methodDefinition))
                WriteLine(AttributesSupport.CustomAttributesCacheDeclarationFor(methodDefinition));

            // The last initializer field depends on the case. A member of a generic instance type
            // sets genericMethod and registers the method with the generic method collector. A
            // generic method definition sets genericContainer. Anything else fills a field named
            // dummy with NULL.
            string genericMethodVar = "NULL";
            string genericMethodField = "dummy";
            if (declaringType.IsGenericInstance)
            {
                Writer.WriteExternForGenericMethod(method);
                Il2CppGenericMethodCollector.Instance.Add(method);
                genericMethodVar = "&" + Naming.ForGenericMethod(method);
                genericMethodField = "genericMethod";
            }
            else if (method.HasGenericParameters)
            {
                genericMethodVar = "&" + Naming.ForGenericContainer(method);
                genericMethodField = "genericContainer";
            }


            Stats.RecordMethodInfo(method);
            Writer.WriteCommentedLine(method.FullName);
            WriteLine("MethodInfo {0} = ", Naming.ForMethodInfo(method));
            // parameters_count is the parameter count only when ParameterInfoWriter reports
            // parameter infos, otherwise 0; for example, a two-parameter method with infos writes
            // 2. native_delegate_wrapper names a native wrapper only for methods that
            // PInvokeUtils.IsMonoPInvokeCallback accepts.
            FieldInitializers initializers = new FieldInitializers
            {
                { "name", Quote(method.Name) },
                { "method", methodPointer },
                { "declaring_type", TypeInfoAddressFor(declaringType) },
                { "return_type", TypeRepositoryTypeFor(returnType) },
                { "invoker_method", invokerName },
                { "parameters", ParameterInfoWriter.ParameterInfosFor(method) },
                { "custom_attributes_cache", AttributesSupport.CustomAttributesCacheFor(methodDefinition) },
                { "flags", (ushort)methodDefinition.Attributes },
                { "iflags", (ushort)methodDefinition.ImplAttributes },
                { "slot", vTableBuilder.IndexFor(methodDefinition) },
                { "parameters_count", ParameterInfoWriter.HasParameterInfos(method) ? method.Parameters.Count : 0 },
                { "is_generic", method.HasGenericParameters },
                { "is_inflated", declaringType.IsGenericInstance},
                { "token", method.MetadataToken.RID },
                { "rgctx_data", GetRGCTXData(method) },
                { "native_delegate_wrapper", string.Format("(methodPointerType){0}", PInvokeUtils.IsMonoPInvokeCallback(methodDefinition) ? PInvokeUtils.NameOfNativeWrapperForDelegateMethod(methodDefinition) : "NULL") },
                { genericMethodField, genericMethodVar },
            };

            // DebuggerSupport receives the initializer list, here with an extra false argument,
            // before WriteFieldInitializer writes it.
            DebuggerSupport.ExtendMethodInfoInitializer(initializers, method, false);

            WriteFieldInitializer(initializers);
        }
    }
}
