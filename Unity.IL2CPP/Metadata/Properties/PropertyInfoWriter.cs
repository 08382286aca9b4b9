/*
 * Writes a static C++ PropertyInfo record for each property a type exposes, followed by a table of
 * their addresses; For picks the subclass by kind of type reference. Each record points at its
 * declaring TypeInfo and at the MethodInfo of its getter and setter, and the externs for those are
 * written just before it. For generic instance types the accessors are first cloned against the
 * instance, so the MethodInfos they name belong to it. The declaration pass writes nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.IL2CPP.GenericsCollection;
using Unity.IL2CPP.Metadata.Types;
using Mono.Cecil;

namespace Unity.IL2CPP.Metadata.Properties
{
    internal abstract class PropertyInfoWriter : MetadataWriter
    {
        protected PropertyInfoWriter(CppCodeWriter writer)
            : base(writer)
        {
        }

        public bool HasPropertyInfos
        {
            get
            {
                return GetPropertyDefinitions().Any();
            }
        }

        /// <summary>
        /// Any type reference that is not a definition, generic instance or array throws an
        /// Exception with no message.
        /// </summary>
        internal static PropertyInfoWriter For(TypeReference type, CppCodeWriter writer)
        {
            if (type is TypeDefinition)
                return new TypeDefinitionPropertyInfoWriter((TypeDefinition)type, writer);
            if (type is GenericInstanceType)
                return new GenericInstanceTypePropertyInfoWriter((GenericInstanceType)type, writer);
            if (type is ArrayType)
                return new ArrayTypePropertyInfoWriter((ArrayType)type, writer);
            throw new Exception();
        }

        internal abstract TypeReference GetTypeReference();
        internal abstract IEnumerable<PropertyDefinition> GetPropertyDefinitions();

        internal void WriteMetadataDeclarationsFor()
        {
            // There are no property info declarations since they are static variables.
        }

        internal void WriteMetadataDefinitionsFor()
        {
            var typeReference = GetTypeReference();

            var propertyDefinitions = GetPropertyDefinitions();
            // Reuses the collection when it is already an array and otherwise copies it once, so
            // the records and the table iterate the same list. An empty list returns before
            // anything is written.
            var definitions = propertyDefinitions as PropertyDefinition[] ?? propertyDefinitions.ToArray();
            if (!definitions.Any())
                return;

            foreach (var definition in definitions)
                WritePropertyInformationFor(definition, typeReference);

            if (HasPropertyInfos)
            {
                // The table is named after the declaring type reference and lists each record's
                // address in the same order, with ArrayTerminator.Null passed for its end.
                WriteLine("static PropertyInfo* {0}[] =", Naming.ForPropertyInfos(typeReference));
                WriteArrayInitializer(definitions.Select(property => Naming.AddressOf(Naming.ForPropertyInfo(property, typeReference))), ArrayTerminator.Null);
            }
        }

        private void WritePropertyInformationFor(PropertyDefinition property, TypeReference declaringType)
        {
            MethodReference getMethodReference = property.GetMethod;
            MethodReference setMethodReference = property.SetMethod;
            
            var declaringGenericInstanceType = declaringType as GenericInstanceType;
            // Only accessors that exist are cloned and declared extern; for a property without a
            // setter, both steps are skipped for the setter.
            if (declaringGenericInstanceType != null)
            {
                if (getMethodReference != null)
                    getMethodReference = VTableBuilder.CloneMethodReference(declaringGenericInstanceType, getMethodReference);

                if (setMethodReference != null)
                    setMethodReference = VTableBuilder.CloneMethodReference(declaringGenericInstanceType, setMethodReference);
            }

            if (getMethodReference != null)
                Writer.WriteExternForMethodInfo(getMethodReference);
            if (setMethodReference != null)
                Writer.WriteExternForMethodInfo(setMethodReference);

            if (AttributesSupport.HasCustomAttributes(property))
                WriteLine(AttributesSupport.CustomAttributesCacheDeclarationFor(property));

            WriteLine("static PropertyInfo {0} = ", Naming.ForPropertyInfo(property, declaringType));
            // get and set test the original accessors for null but take their names from the
            // possibly cloned references. attrs holds the property's attribute bits widened to
            // uint. For a property with custom attributes, the cache declaration was written just
            // above.
            FieldInitializers initializers = new FieldInitializers
            {
                { "parent", Naming.AddressOf(Naming.ForTypeInfo(declaringType)) },
                { "name", Quote(property.Name) },
                { "get", property.GetMethod == null ? "NULL" : Naming.AddressOf(Naming.ForMethodInfo(getMethodReference)) },
                { "set", property.SetMethod == null ? "NULL" : Naming.AddressOf(Naming.ForMethodInfo(setMethodReference)) },
                { "attrs", (uint)property.Attributes },
                { "custom_attributes_cache", AttributesSupport.CustomAttributesCacheFor(property) }
            };

            WriteFieldInitializer(initializers);
        }
    }
}
