/*
 * Builds the table of entry points that native engine code uses to call into managed code, and
 * writes it into memory the caller supplies. InitializeFunctionTable uses reflection to find
 * eighteen invoke and field-access methods by name on an engine-assembly utility type and binds
 * each one to a typed delegate. It then adds seven bridge statics for type ids, object creation,
 * list filling and debugger detection, and writes a native function pointer for all 25 delegates
 * in a fixed order. The delegates are kept in instance fields because a pointer from
 * Marshal.GetFunctionPointerForDelegate stays valid only while its delegate is reachable, so this
 * object must outlive native use of the table.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using System.Reflection;

namespace WinRTBridge
{
	sealed internal class UnityFunctionTable
	{
		/// <summary>
		/// Each field keeps one delegate reachable for as long as this instance lives; dropping any
		/// of them would let the collector reclaim a delegate whose pointer native code may still
		/// call.
		/// </summary>
		private GetUnityTypeDelegate getUnityTypeDelegate;
		private CreateInstanceDelegate createInstanceDelegate;
		private InvokeDefaultConstructorDelegate invokeDefaultConstructorDelegate;
		private InvokeMethodDelegate invokeMethodDelegate;
		private InvokeMethodTypeDelegate invokeMethodBooleanDelegate;
		private InvokeMethodTypeDelegate invokeMethodInt32Delegate;
		private InvokeMethodTypeDelegate invokeMethodSingleDelegate;
		private InvokeMethodTypeDelegate invokeMethodDoubleDelegate;
		private InvokeMethodTypeDelegate invokeMethodStringDelegate;
		private InvokeMethodTypeDelegate invokeMethodClassDelegate;
		private GetFieldBooleanDelegate getFieldBooleanDelegate;
		private SetFieldBooleanDelegate setFieldBooleanDelegate;
		private GetFieldSingleDelegate getFieldSingleDelegate;
		private SetFieldSingleDelegate setFieldSingleDelegate;
		private GetFieldStructDelegate getFieldStructDelegate;
		private SetFieldStructDelegate setFieldStructDelegate;
		private GetFieldInt64Delegate getFieldInt64Delegate;
		private SetFieldInt64Delegate setFieldInt64Delegate;
		private GetSystemTypeHandleDelegate getSystemTypeHandleDelegate;
		private GetTypeIdFromObjectDelegate getObjectTypeIdDelegate;
		/// <summary>
		/// This field shares GetTypeIdFromObjectDelegate with the field above: both take an Int64
		/// and return an int type id, but each is bound to a different bridge method.
		/// </summary>
		private GetTypeIdFromObjectDelegate getTypeIdFromSystemTypeDelegate;
		private GatherTypeInformationDelegate gatherTypeInformationDelegate;
		private CreateObjectFromTypeIdDelegate createObjectFromTypeIdDelegate;
		private FillIListWithObjectsDelegate fillIListWithObjectsDelegate;
		private IsDebuggerAttachedDelegate isDebuggerAttachedDelegate;

		/// <summary>
		/// table is the address of a native buffer, passed as an int, that must have room for 25
		/// consecutive pointer-sized slots; in a 32-bit process that is 100 bytes.
		/// </summary>
		unsafe public void InitializeFunctionTable(int table)
		{
			// The utility type is looked up by its full name; if it is absent, GetType returns
			// null and the loop below fails before any slot is written.
			var methodUtilityType = AssemblyProvider.UnityEngineAssembly.GetType("UnityEngine.Internal.$MethodUtility");
			MethodInfo getUnityType = null;
			MethodInfo createInstance = null;
			MethodInfo invokeDefaultConstructor = null;
			MethodInfo invokeMethod = null;
			MethodInfo invokeMethodBoolean = null;
			MethodInfo invokeMethodInt32 = null;
			MethodInfo invokeMethodSingle = null;
			MethodInfo invokeMethodDouble = null;
			MethodInfo invokeMethodString = null;
			MethodInfo invokeMethodClass = null;
			MethodInfo getFieldBoolean = null;
			MethodInfo setFieldBoolean = null;
			MethodInfo getFieldSingle = null;
			MethodInfo setFieldSingle = null;
			MethodInfo getFieldStruct = null;
			MethodInfo setFieldStruct = null;
			MethodInfo getFieldInt64 = null;
			MethodInfo setFieldInt64 = null;

			// Only methods declared on the type itself are searched, not inherited ones; when two
			// overloads share a listed name, the one enumerated last is kept.
			foreach (var method in methodUtilityType.GetTypeInfo().DeclaredMethods)
			{
				// Names starting with '$' are skipped before matching; any other unlisted name
				// falls to the default case and is ignored.
				if (method.Name[0] == '$')
					continue;
				switch (method.Name)
				{
					case "GetUnityType": { getUnityType = method; break; }
					case "CreateInstance": { createInstance = method; break; }
					case "InvokeDefaultConstructor": { invokeDefaultConstructor = method; break; }
					case "InvokeMethod": { invokeMethod = method; break; }
					case "InvokeMethodBoolean": { invokeMethodBoolean = method; break; }
					case "InvokeMethodInt32": { invokeMethodInt32 = method; break; }
					case "InvokeMethodSingle": { invokeMethodSingle = method; break; }
					case "InvokeMethodDouble": { invokeMethodDouble = method; break; }
					case "InvokeMethodString": { invokeMethodString = method; break; }
					case "InvokeMethodClass": { invokeMethodClass = method; break; }
					case "GetFieldBoolean": { getFieldBoolean = method; break; }
					case "SetFieldBoolean": { setFieldBoolean = method; break; }
					case "GetFieldSingle": { getFieldSingle = method; break; }
					case "SetFieldSingle": { setFieldSingle = method; break; }
					case "GetFieldStruct": { getFieldStruct = method; break; }
					case "SetFieldStruct": { setFieldStruct = method; break; }
					case "GetFieldInt64": { getFieldInt64 = method; break; }
					case "SetFieldInt64": { setFieldInt64 = method; break; }
					default:
						break;
				}
			}
		
			// Every lookup must have succeeded: a name that was not found leaves its variable null
			// and the call throws, and a method whose signature does not fit the delegate type
			// makes CreateDelegate throw ArgumentException.
			getUnityTypeDelegate = (GetUnityTypeDelegate)getUnityType.CreateDelegate(typeof(GetUnityTypeDelegate));
			createInstanceDelegate = (CreateInstanceDelegate)createInstance.CreateDelegate(typeof(CreateInstanceDelegate));
			invokeDefaultConstructorDelegate = (InvokeDefaultConstructorDelegate)invokeDefaultConstructor.CreateDelegate(typeof(InvokeDefaultConstructorDelegate));
			invokeMethodDelegate = (InvokeMethodDelegate)invokeMethod.CreateDelegate(typeof(InvokeMethodDelegate));
			// Six return-typed invokers share InvokeMethodTypeDelegate, which takes one Int64
			// argument plus a method pointer; they differ only in the method bound, so the slot
			// position alone tells native code which kind of result it gets.
			invokeMethodBooleanDelegate = (InvokeMethodTypeDelegate)invokeMethodBoolean.CreateDelegate(typeof(InvokeMethodTypeDelegate));
			invokeMethodInt32Delegate = (InvokeMethodTypeDelegate)invokeMethodInt32.CreateDelegate(typeof(InvokeMethodTypeDelegate));
			invokeMethodSingleDelegate = (InvokeMethodTypeDelegate)invokeMethodSingle.CreateDelegate(typeof(InvokeMethodTypeDelegate));
			invokeMethodDoubleDelegate = (InvokeMethodTypeDelegate)invokeMethodDouble.CreateDelegate(typeof(InvokeMethodTypeDelegate));
			invokeMethodStringDelegate = (InvokeMethodTypeDelegate)invokeMethodString.CreateDelegate(typeof(InvokeMethodTypeDelegate));
			invokeMethodClassDelegate = (InvokeMethodTypeDelegate)invokeMethodClass.CreateDelegate(typeof(InvokeMethodTypeDelegate));
			getFieldBooleanDelegate = (GetFieldBooleanDelegate)getFieldBoolean.CreateDelegate(typeof(GetFieldBooleanDelegate));
			setFieldBooleanDelegate = (SetFieldBooleanDelegate)setFieldBoolean.CreateDelegate(typeof(SetFieldBooleanDelegate));
			getFieldSingleDelegate = (GetFieldSingleDelegate)getFieldSingle.CreateDelegate(typeof(GetFieldSingleDelegate));
			setFieldSingleDelegate = (SetFieldSingleDelegate)setFieldSingle.CreateDelegate(typeof(SetFieldSingleDelegate));
			getFieldStructDelegate = (GetFieldStructDelegate)getFieldStruct.CreateDelegate(typeof(GetFieldStructDelegate));
			setFieldStructDelegate = (SetFieldStructDelegate)setFieldStruct.CreateDelegate(typeof(SetFieldStructDelegate));
			getFieldInt64Delegate = (GetFieldInt64Delegate)getFieldInt64.CreateDelegate(typeof(GetFieldInt64Delegate));
			setFieldInt64Delegate = (SetFieldInt64Delegate)setFieldInt64.CreateDelegate(typeof(SetFieldInt64Delegate));
			// These seven come from bridge statics through method-group conversion rather than
			// reflection, so a signature mismatch here is a compile error instead of a run-time
			// one.
			getSystemTypeHandleDelegate = BridgeTypeInformation.GetTypeObjectHandleFromTypeId;
			getObjectTypeIdDelegate = BridgeTypeInformation.GetObjectTypeIdFromObjectHandle;
			getTypeIdFromSystemTypeDelegate = BridgeTypeInformation.GetTypeIdFromSystemTypeObjectHandle;
			gatherTypeInformationDelegate = TypeInformationGatherer.GatherTypeInfo;
			createObjectFromTypeIdDelegate = ObjectInstantiator.CreateObjectFromTypeId;
			fillIListWithObjectsDelegate = ArrayTools.FillIListWithObjects;
			isDebuggerAttachedDelegate = UtilsBridge.IsDebuggerAttached;

			// Slots are written in field order: getUnityType first, then the invokers, the four
			// field getter-setter pairs and the seven bridge entries, ending with
			// isDebuggerAttached in the 25th slot. Inserting or reordering a line shifts every
			// later slot the native side reads.
			var tableptr = (IntPtr*)table;
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(getUnityTypeDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(createInstanceDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(invokeDefaultConstructorDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodBooleanDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodInt32Delegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodSingleDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodDoubleDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodStringDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodClassDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(getFieldBooleanDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(setFieldBooleanDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(getFieldSingleDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(setFieldSingleDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(getFieldStructDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(setFieldStructDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(getFieldInt64Delegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(setFieldInt64Delegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(getSystemTypeHandleDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(getObjectTypeIdDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(getTypeIdFromSystemTypeDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(gatherTypeInformationDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(createObjectFromTypeIdDelegate);
			*tableptr++ = Marshal.GetFunctionPointerForDelegate(fillIListWithObjectsDelegate);
			*tableptr = Marshal.GetFunctionPointerForDelegate(isDebuggerAttachedDelegate);
		}

		private delegate Int64 CreateInstanceDelegate(IntPtr managedHandle);
		/// <summary>
		/// CreateObjectFromTypeId, bound below, returns the value of
		/// GCHandledObjects.ObjectToGCHandle, so its Int64 result is an object handle rather than a
		/// raw address.
		/// </summary>
		private delegate Int64 CreateObjectFromTypeIdDelegate(int typeId);
		/// <summary>
		/// scriptingObjects points at a native run of objectCount consecutive Int64 values, read
		/// together with the listObject handle.
		/// </summary>
		private unsafe delegate void FillIListWithObjectsDelegate(Int64 listObject, Int64* scriptingObjects, int objectCount);
		private delegate void GatherTypeInformationDelegate(int typeId, IntPtr typeInformation);
		private delegate bool GetFieldBooleanDelegate(Int64 instance, IntPtr getterMethodPtr);
		private delegate Int64 GetFieldInt64Delegate(Int64 instance, IntPtr getterMethodPtr);
		private delegate float GetFieldSingleDelegate(Int64 instance, IntPtr getterMethodPtr);
		/// <summary>
		/// The struct field pair moves a single float at a time, chosen by index.
		/// </summary>
		private delegate float GetFieldStructDelegate(Int64 instance, int index, IntPtr getterMethodPtr);
		private delegate Int64 GetSystemTypeHandleDelegate(int typeId);
		private delegate int GetTypeIdFromObjectDelegate(Int64 instance);
		private delegate IntPtr GetUnityTypeDelegate(int id, IntPtr methodPtr);
		private delegate Int64 InvokeDefaultConstructorDelegate(Int64 instance);
		private unsafe delegate Int64 InvokeMethodDelegate(Int64 instance, Int64* args, IntPtr methodPtr);
		private delegate Int64 InvokeMethodTypeDelegate(Int64 instance, Int64 arg, IntPtr unityMethod);
		private delegate bool IsDebuggerAttachedDelegate();
		private delegate void SetFieldBooleanDelegate(Int64 instance, bool value, IntPtr setterMethodPtr);
		private delegate void SetFieldInt64Delegate(Int64 instance, Int64 value, IntPtr setterMethodPtr);
		private delegate void SetFieldSingleDelegate(Int64 instance, float value, IntPtr setterMethodPtr);
		private delegate void SetFieldStructDelegate(Int64 instance, float value, int index, IntPtr setterMethodPtr);
	}
}
