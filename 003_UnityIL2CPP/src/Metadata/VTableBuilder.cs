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
}
