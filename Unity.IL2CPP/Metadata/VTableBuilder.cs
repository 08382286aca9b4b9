/*
 * Compares two methods' signatures after substituting generic arguments, and holds a type's
 * virtual method slots together with an offset for each interface. Signature matching checks
 * instance-ness and counts first, then compares the resolved return and parameter types exactly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.ILPreProcessor;

namespace Unity.IL2CPP.Metadata
{
	internal class VirtualMethodResolution
	{
		/// <summary>
		/// Methods have matching signatures if they have return types that match, they have the same number
		/// of parameters and each parameter has a matching type.
		/// </summary>
		internal static bool MethodSignaturesMatch(MethodReference candidate, MethodReference method)
		{
			// The cheap structural checks run first, so type resolution is skipped for methods
			// that clearly differ; parameter names are never compared.
			if (candidate.HasThis != method.HasThis)
				return false;
			if (candidate.Parameters.Count != method.Parameters.Count)
				return false;
			if (candidate.GenericParameters.Count != method.GenericParameters.Count)
				return false;

			// Each side is resolved with its own resolver, so a parameter of type T on a method of
			// List<int> and an int parameter elsewhere both compare as int.
			var candidateTypeResolver = new TypeResolver(candidate.DeclaringType as GenericInstanceType, candidate as GenericInstanceMethod);
			var methodTypeResolver = new TypeResolver(method.DeclaringType as GenericInstanceType, method as GenericInstanceMethod);
			if (!TypeReferenceEqualityComparer.AreEqual(candidateTypeResolver.ResolveReturnType(candidate), methodTypeResolver.ResolveReturnType(method), TypeComparisonMode.Exact))
				return false;

			for (int i = 0; i < candidate.Parameters.Count; i++)
				if (!TypeReferenceEqualityComparer.AreEqual(candidateTypeResolver.ResolveParameterType(candidate, candidate.Parameters[i]), methodTypeResolver.ResolveParameterType(method, method.Parameters[i]), TypeComparisonMode.Exact))
					return false;

			return true;
		}
	}

	public class VTable
	{
		readonly ReadOnlyCollection<MethodReference> _slots;
		readonly Dictionary<TypeReference, int> _interfaceOffsets;

		/// <summary>
		/// Both collections are stored as passed, without copying, so later changes the caller
		/// makes to the dictionary show through InterfaceOffsets.
		/// </summary>
		public VTable(ReadOnlyCollection<MethodReference> slots, Dictionary<TypeReference, int> interfaceOffsets)
		{
			_slots = slots;
			_interfaceOffsets = interfaceOffsets;
		}

		public ReadOnlyCollection<MethodReference> Slots
		{
			get { return _slots; }
		}

		public Dictionary<TypeReference, int> InterfaceOffsets
		{
			get { return _interfaceOffsets; }
		}
	}

	/// <summary>
	/// Builds and caches each type's virtual method slots: the base type's slots first, an
	/// override taking the slot of the method it overrides, each new virtual method appended, and
	/// then a block of slots for each interface the type declares, filled with its implementations.
	/// </summary>
	public class VTableBuilder
	{
		readonly Dictionary<TypeDefinition, VTable> _vtables = new Dictionary<TypeDefinition, VTable>();

		public VTable VTableFor(TypeReference type)
		{
			var typeDefinition = type.Resolve();
			VTable vTable;
			if (!_vtables.TryGetValue(typeDefinition, out vTable))
				_vtables[typeDefinition] = vTable = Build(typeDefinition);

			var genericInstance = type as GenericInstanceType;
			if (genericInstance == null)
				return vTable;
			var slots = vTable.Slots.Select(m => m.DeclaringType == typeDefinition ? CloneMethodReference(genericInstance, m) : m).ToList();
			return new VTable(slots.AsReadOnly(), vTable.InterfaceOffsets);
		}

		/// <summary>
		/// The method's slot in its declaring type's table, or -1 for a method that is not virtual.
		/// </summary>
		public int IndexFor(MethodDefinition method)
		{
			if (!method.IsVirtual)
				return -1;
			var slots = VTableFor(method.DeclaringType).Slots;
			for (int i = 0; i < slots.Count; i++)
				if (slots[i] == method)
					return i;
			return -1;
		}

		/// <summary>
		/// A reference to the method as a member of the generic instance type, with the same
		/// name, signature and generic parameters.
		/// </summary>
		public static MethodReference CloneMethodReference(GenericInstanceType declaringType, MethodReference method)
		{
			var clone = new MethodReference(method.Name, method.ReturnType, declaringType)
			{
				HasThis = method.HasThis,
				ExplicitThis = method.ExplicitThis,
				CallingConvention = method.CallingConvention
			};
			foreach (var parameter in method.Parameters)
				clone.Parameters.Add(new ParameterDefinition(parameter.Name, parameter.Attributes, parameter.ParameterType));
			foreach (var genericParameter in method.GenericParameters)
				clone.GenericParameters.Add(new GenericParameter(genericParameter.Name, clone));
			return clone;
		}

		VTable Build(TypeDefinition type)
		{
			var slots = new List<MethodReference>();
			var interfaceOffsets = new Dictionary<TypeReference, int>(new TypeReferenceEqualityComparer());
			if (type.BaseType != null && type.BaseType.Resolve() != null)
			{
				var baseVTable = VTableFor(type.BaseType);
				slots.AddRange(baseVTable.Slots);
				foreach (var offset in baseVTable.InterfaceOffsets)
					interfaceOffsets[offset.Key] = offset.Value;
			}

			foreach (var method in type.Methods.Where(m => m.IsVirtual))
			{
				int slot = method.IsNewSlot ? -1 : slots.FindIndex(s => s.Name == method.Name && VirtualMethodResolution.MethodSignaturesMatch(s, method));
				if (slot < 0)
				{
					slots.Add(method);
					continue;
				}
				var overridden = slots[slot];
				for (int i = 0; i < slots.Count; i++)
					if (slots[i] == overridden)
						slots[i] = method;
			}

			if (type.IsInterface)
				return new VTable(slots.AsReadOnly(), interfaceOffsets);

			int classSlots = slots.Count;
			foreach (var interfaceType in type.Interfaces.Select(i => i.InterfaceType))
			{
				var interfaceDefinition = interfaceType.Resolve();
				if (interfaceDefinition == null)
					continue;
				int offset;
				if (!interfaceOffsets.TryGetValue(interfaceType, out offset))
				{
					offset = slots.Count;
					interfaceOffsets[interfaceType] = offset;
					slots.AddRange(interfaceDefinition.Methods.Where(m => m.IsVirtual));
				}
				var interfaceMethods = interfaceDefinition.Methods.Where(m => m.IsVirtual).ToArray();
				for (int i = 0; i < interfaceMethods.Length; i++)
				{
					var interfaceMethod = interfaceType is GenericInstanceType ? CloneMethodReference((GenericInstanceType)interfaceType, interfaceMethods[i]) : interfaceMethods[i];
					slots[offset + i] = ImplementationOf(type, slots.Take(classSlots), interfaceMethod) ?? slots[offset + i];
				}
			}
			return new VTable(slots.AsReadOnly(), interfaceOffsets);
		}

		// An explicit implementation in the type wins; otherwise the last class slot with the
		// interface method's name and signature.
		static MethodReference ImplementationOf(TypeDefinition type, IEnumerable<MethodReference> classSlots, MethodReference interfaceMethod)
		{
			var explicitImplementation = type.Methods.FirstOrDefault(m => m.Overrides.Any(o => o.Name == interfaceMethod.Name
				&& TypeReferenceEqualityComparer.AreEqual(o.DeclaringType, interfaceMethod.DeclaringType, TypeComparisonMode.Exact)
				&& VirtualMethodResolution.MethodSignaturesMatch(o, interfaceMethod)));
			if (explicitImplementation != null)
				return explicitImplementation;
			return classSlots.LastOrDefault(s => s.Name == interfaceMethod.Name && VirtualMethodResolution.MethodSignaturesMatch(s, interfaceMethod));
		}
	}
}
