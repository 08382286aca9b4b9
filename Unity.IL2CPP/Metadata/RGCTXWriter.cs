/*
 * Writes the runtime generic context table that shared generic code reads, with one C++ array
 * entry per RuntimeGenericData referring to a class, type, array class or method. The Pointers
 * format emits tagged {kind, reference} pairs ending in an invalid sentinel. The other format
 * emits plain addresses of TypeInfo, type and MethodInfo objects. Each entry's extern declaration
 * goes to the same writer before the array that uses it.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.GenericsCollection;
using Unity.IL2CPP.GenericSharing;
using Unity.IL2CPP.Metadata.Types;

namespace Unity.IL2CPP.Metadata
{
	internal class RGCTXWriter
	{
		internal static void WriteRuntimeGenericData(CppCodeWriter writer, InflatedCollection allGenerics, 
		                                             string prefix, GenericSharingData data, TypeInfoWriter.RGCTXFormat format)
		{
			// When there are no entries, no array is written at all.
			if(data.RuntimeGenericDatas.Count > 0)
			{
				// The Pointers format reserves one extra slot for the sentinel, so 3 entries give
				// a 4-element array in that format and a 3-element array otherwise.
				var rgctxData = new string[data.RuntimeGenericDatas.Count + (format == TypeInfoWriter.RGCTXFormat.Pointers ? 1 : 0)];

				for(int i = 0; i < data.RuntimeGenericDatas.Count; i ++)
				{
					// The trailing C comment records the entry's info type and format in the
					// generated source.
					rgctxData[i] = WriteExternAndFormatRuntimeGenericData(writer, allGenerics, 
					                                                      data.RuntimeGenericDatas[i], format) +
					               "/* " + data.RuntimeGenericDatas[i].InfoType + " " + format + " */";
				}

				// Runtime expects an invalid entry at the end, so add a sentinel
				if(format == TypeInfoWriter.RGCTXFormat.Pointers)
					rgctxData[data.RuntimeGenericDatas.Count] = "{IL2CPP_RGCTX_DATA_INVALID, NULL}";
				
				// Both formats name the array prefix_RGCTXData; only the element type differs.
				if(format == TypeInfoWriter.RGCTXFormat.Pointers)
					writer.WriteArrayInitializer("static Il2CppRGCTXDefinition", prefix + "_RGCTXData", rgctxData);
				else
					writer.WriteArrayInitializer("static Il2CppRGCTXData", prefix + "_RGCTXData", rgctxData);
			}
		}

		private static string WriteExternAndFormatRuntimeGenericData(CppCodeWriter writer, InflatedCollection allGenerics, 
		                                                             RuntimeGenericData data, TypeInfoWriter.RGCTXFormat format)
		{
			// Which of these casts is read depends on the info type: the type-based cases use the
			// inflated type data, and the method case uses the method data.
			var typeData = data as RuntimeGenericInflatedTypeData;
			var methodData = data as RuntimeGenericMethodData;

			if(format == TypeInfoWriter.RGCTXFormat.Pointers)
			{
				switch (data.InfoType)
				{
					// Class and Static both produce a class entry; they differ only in the info
					// type written in the trailing comment.
					case RuntimeGenericContextInfo.Class:
					case RuntimeGenericContextInfo.Static:
						writer.WriteExternForIl2CppType(typeData.Data);
						return "{ " + "IL2CPP_RGCTX_DATA_CLASS" + ", " + MetadataWriter.TypeRepositoryTypeFor(typeData.Data) + " }";
					case RuntimeGenericContextInfo.Type:
						writer.WriteExternForIl2CppType(typeData.Data);
						return "{ " + "IL2CPP_RGCTX_DATA_TYPE" + ", " + MetadataWriter.TypeRepositoryTypeFor(typeData.Data) + " }";
					case RuntimeGenericContextInfo.Array:
						// An array entry refers to the array type whose element is the stored
						// type, not to the stored type itself.
						var array = new Mono.Cecil.ArrayType(typeData.Data);
						writer.WriteExternForIl2CppType(array);
						return "{ " + "IL2CPP_RGCTX_DATA_CLASS" + ", " + MetadataWriter.TypeRepositoryTypeFor(array) + " }";
					case RuntimeGenericContextInfo.Method:
						writer.WriteExternForGenericMethod(methodData.Data);
						// In this format the method is always referenced and is also recorded in
						// the shared generic method collector.
						Il2CppGenericMethodCollector.Instance.Add(methodData.Data);
						return "{ " + "IL2CPP_RGCTX_DATA_METHOD" + ", " + Naming.AddressOf(Naming.ForGenericMethod(methodData.Data)) + " }";
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
			else
			{
				switch (data.InfoType)
				{
					case RuntimeGenericContextInfo.Class:
					case RuntimeGenericContextInfo.Static:
						writer.WriteLine("extern TypeInfo {0};", Naming.ForTypeInfo(typeData.Data));
						return Naming.AddressOf(Naming.ForTypeInfo(typeData.Data));
					case RuntimeGenericContextInfo.Type:
						writer.WriteExternForIl2CppType(typeData.Data);
						return MetadataWriter.TypeRepositoryTypeFor(typeData.Data);
					case RuntimeGenericContextInfo.Array:
						var array = new Mono.Cecil.ArrayType(typeData.Data);
						writer.WriteLine("extern TypeInfo {0};", Naming.ForTypeInfo(array));
						return Naming.AddressOf(Naming.ForTypeInfo(array));
					case RuntimeGenericContextInfo.Method:
						// If this method isn't in our method collection we can't expect to have it compiled and therefore
						// we don't need to reference it: It won't be reachable at runtime.
						var methodRef = methodData.Data;
						// A method that is not a generic instance is always referenced.
						if (methodRef.IsGenericInstance && !allGenerics.Methods.Contains((GenericInstanceMethod)methodRef))
							return "NULL";
						
						writer.WriteExternForMethodInfo(methodData.Data);
						return Naming.AddressOf(Naming.ForMethodInfo(methodData.Data));
					default:
						throw new ArgumentOutOfRangeException();
				}
			}
		}
	}
}
