/*
 * Gives native code access to managed callbacks by filling a caller-supplied table with function
 * pointers. InitializeFunctionTable looks up static methods on UnityEngine.Internal.$MethodUtility
 * by name and exact parameter list, and binds each one to a private delegate type declared at the
 * end of the class. It also adds delegates over this project's own BridgeTypeInformation,
 * TypeInformationGatherer, ObjectInstantiator, ArrayTools and UtilsBridge methods, then writes one
 * pointer per delegate in a fixed order. InitializeFuncPtrs separately passes a native address to
 * UnityEngine.Internal.$FuncPtrs.Initialize. The delegates live in instance fields, so the
 * pointers stay usable only as long as this instance is kept alive.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using BridgeInterface;

namespace WinRTBridge
{
    public unsafe sealed class MethodTools : IMethodTools
    {
        /// <summary>
        /// Each field keeps its delegate reachable. The garbage collector does not track pointers
        /// obtained through Marshal.GetFunctionPointerForDelegate, so a collected delegate would
        /// leave native code holding a dead pointer.
        /// </summary>
        GetUnityTypeDelegate getUnityTypeDelegate;
        CreateInstanceDelegate createInstanceDelegate;
        InvokeDefaultConstructorDelegate invokeDefaultConstructorDelegate;
        InvokeMethodDelegate invokeMethodDelegate;
        InvokeMethodTypeDelegate invokeMethodBooleanDelegate;
        InvokeMethodTypeDelegate invokeMethodInt32Delegate;
        InvokeMethodTypeDelegate invokeMethodSingleDelegate;
        InvokeMethodTypeDelegate invokeMethodDoubleDelegate;
        InvokeMethodTypeDelegate invokeMethodStringDelegate;
        InvokeMethodTypeDelegate invokeMethodClassDelegate;
        GetFieldBooleanDelegate getFieldBooleanDelegate;
        SetFieldBooleanDelegate setFieldBooleanDelegate;
        GetFieldSingleDelegate getFieldSingleDelegate;
        SetFieldSingleDelegate setFieldSingleDelegate;
        GetFieldStructDelegate getFieldStructDelegate;
        SetFieldStructDelegate setFieldStructDelegate;
        GetFieldInt64Delegate getFieldInt64Delegate;
        SetFieldInt64Delegate setFieldInt64Delegate;
        GetSystemTypeHandleDelegate getSystemTypeHandleDelegate;
        /// <summary>
        /// Shares its delegate type with the next field, because both map an Int64 instance to an
        /// Int32 type id; they are bound to different BridgeTypeInformation methods.
        /// </summary>
        GetTypeIdFromObjectDelegate getObjectTypeIdDelegate;
        GetTypeIdFromObjectDelegate getTypeIdFromSystemTypeDelegate;
        GatherTypeInformationDelegate gatherTypeInformationDelegate;
        CreateObjectFromTypeIdDelegate createObjectFromTypeIdDelegate;
        FillIListWithObjectsDelegate fillIListWithObjectsDelegate;
        IsDebuggerAttachedDelegate isDebuggerAttachedDelegate;

        /// <summary>
        /// Passes a native address, received as an Int64, to the static Initialize(IntPtr) method
        /// of UnityEngine.Internal.$FuncPtrs through reflection.
        /// </summary>
        public void InitializeFuncPtrs (long funcPtrs)
        {
            // Passing true makes GetType throw when the type is absent from the UnityEngine
            // assembly, instead of returning null.
            Type funcPtrsType = AssemblyProvider.UnityEngineAssembly.GetType ("UnityEngine.Internal.$FuncPtrs", true);
            // Matches only a public static method declared on that type itself that takes exactly
            // one IntPtr. If none matches, methodInfo is null and the Invoke below throws
            // NullReferenceException.
            var methodInfo = funcPtrsType.GetMethod ("Initialize",
                                                          BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly,
                                                          null,
                                                          new Type[] { typeof (IntPtr) },
                                                          null);

            // The target is null because Initialize is static; new IntPtr(funcPtrs) holds the
            // Int64 address at the platform pointer size.
            methodInfo.Invoke (null, new object[] { new IntPtr (funcPtrs) });
        }

        /// <summary>
        /// Builds 25 delegates and stores their native function pointers at the address table. That
        /// memory must have room for 25 pointer-sized slots, filled in the order written below.
        /// </summary>
        public void InitializeFunctionTable(long table)
        {
            Type methodUtilityType = AssemblyProvider.UnityEngineAssembly.GetType("UnityEngine.Internal.$MethodUtility", true);
            // Shared parameter list for the six typed InvokeMethod variants. It matches
            // InvokeMethodTypeDelegate, so a variant declared with any other signature is not
            // found.
            var types = new Type[] { typeof(Int64), typeof(Int64), typeof(IntPtr) };
            // DeclaredOnly excludes inherited members, so every method looked up here must be
            // declared on $MethodUtility itself.
            const BindingFlags bindingFlags = BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly;

            // GetMethod returns null when no overload has exactly these parameter types, and the
            // matching CreateDelegate call further down then throws.
            var getUnityType = methodUtilityType.GetMethod("GetUnityType",
                                                            bindingFlags,
                                                            null,
                                                            new Type[] { typeof(Int32), typeof(IntPtr) },
                                                            null);
				
            var createInstance = methodUtilityType.GetMethod("CreateInstance",
                                                            bindingFlags,
                                                            null,
                                                            new Type[] { typeof(IntPtr) },
                                                            null);

            var invokeDefaultConstructor = methodUtilityType.GetMethod("InvokeDefaultConstructor",
                                                            bindingFlags,
                                                            null,
                                                            new Type[] { typeof(Int64) },
                                                            null);

            // The Int64* parameter type, like the pointer writes at the end of this method, needs
            // the unsafe context of this class.
            var invokeMethod = methodUtilityType.GetMethod("InvokeMethod",
                                                              bindingFlags,
                                                              null,
                                                              new Type[] { typeof (Int64), typeof (Int64*), typeof (IntPtr) },
                                                              null);

            var invokeMethodBoolean = methodUtilityType.GetMethod("InvokeMethodBoolean",
                                                              bindingFlags,
                                                              null,
                                                              types,
                                                              null);

            var invokeMethodInt32 = methodUtilityType.GetMethod("InvokeMethodInt32",
                                                              bindingFlags,
                                                              null,
                                                              types,
                                                              null);

            var invokeMethodSingle = methodUtilityType.GetMethod("InvokeMethodSingle",
                                                              bindingFlags,
                                                              null,
                                                              types,
                                                              null);

            var invokeMethodDouble = methodUtilityType.GetMethod("InvokeMethodDouble",
                                                              bindingFlags,
                                                              null,
                                                              types,
                                                              null);

            var invokeMethodString = methodUtilityType.GetMethod("InvokeMethodString",
                                                              bindingFlags,
                                                              null,
                                                              types,
                                                              null);

            var invokeMethodClass = methodUtilityType.GetMethod("InvokeMethodClass",
                                                              bindingFlags,
                                                              null,
                                                              types,
                                                              null);

            // Each field getter and setter takes its accessor as a trailing IntPtr, matching the
            // last parameter of the corresponding delegate type.
            var getFieldBoolean = methodUtilityType.GetMethod("GetFieldBoolean",
                                                              bindingFlags,
                                                              null,
                                                              new Type[] { typeof (Int64), typeof (IntPtr) },
                                                              null);

            var setFieldBoolean = methodUtilityType.GetMethod("SetFieldBoolean",
                                                              bindingFlags,
                                                              null,
                                                              new Type[] { typeof (Int64), typeof (bool), typeof (IntPtr) },
                                                              null);

            var getFieldSingle = methodUtilityType.GetMethod("GetFieldSingle",
                                                              bindingFlags,
                                                              null,
                                                              new Type[] { typeof (Int64), typeof (IntPtr) },
                                                              null);

            var setFieldSingle = methodUtilityType.GetMethod("SetFieldSingle",
                                                              bindingFlags,
                                                              null,
                                                              new Type[] { typeof (Int64), typeof (Single), typeof (IntPtr) },
                                                              null);

            // GetFieldStruct takes an Int32 index between the instance and the accessor pointer
            // and returns a float, as GetFieldStructDelegate declares.
            var getFieldStruct = methodUtilityType.GetMethod("GetFieldStruct",
                                                              bindingFlags,
                                                              null,
                                                              new Type[] { typeof (Int64), typeof (Int32), typeof (IntPtr) },
                                                              null);

            // The parameter order here (instance, value, index, setter) must match
            // SetFieldStructDelegate. In GetFieldStruct, by contrast, the index comes directly
            // after the instance.
            var setFieldStruct = methodUtilityType.GetMethod("SetFieldStruct",
                                                              bindingFlags,
                                                              null,
                                                              new Type[] { typeof (Int64), typeof (Single), typeof (Int32), typeof (IntPtr) },
                                                              null);

            var getFieldInt64 = methodUtilityType.GetMethod("GetFieldInt64",
                                                              bindingFlags,
                                                              null,
                                                              new Type[] { typeof (Int64), typeof (IntPtr) },
                                                              null);

            var setFieldInt64 = methodUtilityType.GetMethod("SetFieldInt64",
                                                              bindingFlags,
                                                              null,
                                                              new Type[] { typeof (Int64), typeof (Int64), typeof (IntPtr) },
                                                              null);

            // CreateDelegate binds each static MethodInfo to a delegate type and throws
            // ArgumentException if the method's signature does not fit that delegate.
            getUnityTypeDelegate = (GetUnityTypeDelegate)getUnityType.CreateDelegate(typeof(GetUnityTypeDelegate));
            createInstanceDelegate = (CreateInstanceDelegate)createInstance.CreateDelegate(typeof(CreateInstanceDelegate));
            invokeDefaultConstructorDelegate = (InvokeDefaultConstructorDelegate)invokeDefaultConstructor.CreateDelegate(typeof(InvokeDefaultConstructorDelegate));
            invokeMethodDelegate = (InvokeMethodDelegate)invokeMethod.CreateDelegate(typeof(InvokeMethodDelegate));
            invokeMethodBooleanDelegate = (InvokeMethodTypeDelegate)invokeMethodBoolean.CreateDelegate(typeof(InvokeMethodTypeDelegate));
            invokeMethodInt32Delegate = (InvokeMethodTypeDelegate)invokeMethodInt32.CreateDelegate(typeof(InvokeMethodTypeDelegate));
            invokeMethodSingleDelegate = (InvokeMethodTypeDelegate)invokeMethodSingle.CreateDelegate(typeof(InvokeMethodTypeDelegate));
            invokeMethodDoubleDelegate = (InvokeMethodTypeDelegate)invokeMethodDouble.CreateDelegate(typeof(InvokeMethodTypeDelegate));
            invokeMethodStringDelegate = (InvokeMethodTypeDelegate)invokeMethodString.CreateDelegate(typeof(InvokeMethodTypeDelegate));
            invokeMethodClassDelegate = (InvokeMethodTypeDelegate)invokeMethodClass.CreateDelegate(typeof(InvokeMethodTypeDelegate));
            getFieldBooleanDelegate = (GetFieldBooleanDelegate)getFieldBoolean.CreateDelegate(typeof(GetFieldBooleanDelegate));
            setFieldBooleanDelegate = (SetFieldBooleanDelegate)setFieldBoolean.CreateDelegate (typeof (SetFieldBooleanDelegate));
            getFieldSingleDelegate = (GetFieldSingleDelegate)getFieldSingle.CreateDelegate(typeof(GetFieldSingleDelegate));
            setFieldSingleDelegate = (SetFieldSingleDelegate)setFieldSingle.CreateDelegate (typeof (SetFieldSingleDelegate));
            getFieldStructDelegate = (GetFieldStructDelegate)getFieldStruct.CreateDelegate(typeof(GetFieldStructDelegate));
            setFieldStructDelegate = (SetFieldStructDelegate)setFieldStruct.CreateDelegate (typeof (SetFieldStructDelegate));
            getFieldInt64Delegate = (GetFieldInt64Delegate)getFieldInt64.CreateDelegate(typeof(GetFieldInt64Delegate));
            setFieldInt64Delegate = (SetFieldInt64Delegate)setFieldInt64.CreateDelegate (typeof (SetFieldInt64Delegate));
            // These seven delegates wrap this project's own static methods rather than
            // $MethodUtility members, so they need no reflection lookup.
            getSystemTypeHandleDelegate = new GetSystemTypeHandleDelegate(BridgeTypeInformation.GetTypeObjectHandleFromTypeId);
            getObjectTypeIdDelegate = new GetTypeIdFromObjectDelegate(BridgeTypeInformation.GetObjectTypeIdFromObjectHandle);
            getTypeIdFromSystemTypeDelegate = new GetTypeIdFromObjectDelegate(BridgeTypeInformation.GetTypeIdFromSystemTypeObjectHandle);
            gatherTypeInformationDelegate = new GatherTypeInformationDelegate(TypeInformationGatherer.GatherTypeInfo);
            createObjectFromTypeIdDelegate = new CreateObjectFromTypeIdDelegate (ObjectInstantiator.CreateObjectFromTypeId);
            fillIListWithObjectsDelegate = new FillIListWithObjectsDelegate(ArrayTools.FillIListWithObjects);
            isDebuggerAttachedDelegate = new IsDebuggerAttachedDelegate (UtilsBridge.IsDebuggerAttached);

            // Whatever reads the table depends on this fixed order. With 8-byte pointers, slot 0
            // at offset 0 is getUnityTypeDelegate, slot 3 at offset 24 is invokeMethodDelegate,
            // and slot 24 at offset 192 is isDebuggerAttachedDelegate, 200 bytes in all. Inserting
            // or reordering a line shifts every later slot.
            IntPtr* funcPtr = (IntPtr*)table;
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(getUnityTypeDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(createInstanceDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(invokeDefaultConstructorDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodBooleanDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodInt32Delegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodSingleDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate (invokeMethodDoubleDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodStringDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(invokeMethodClassDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(getFieldBooleanDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate (setFieldBooleanDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(getFieldSingleDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate (setFieldSingleDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(getFieldStructDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate (setFieldStructDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(getFieldInt64Delegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate (setFieldInt64Delegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(getSystemTypeHandleDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(getObjectTypeIdDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(getTypeIdFromSystemTypeDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(gatherTypeInformationDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate(createObjectFromTypeIdDelegate);
            *funcPtr++ = Marshal.GetFunctionPointerForDelegate (fillIListWithObjectsDelegate);
            *funcPtr = Marshal.GetFunctionPointerForDelegate (isDebuggerAttachedDelegate); 
        }

        /// <summary>
        /// These signatures set the unmanaged shape of each table slot, since interop derives the
        /// native function signature from the delegate type.
        /// </summary>
        delegate IntPtr GetUnityTypeDelegate (Int32 id, IntPtr methodPtr);
        delegate Int64 CreateInstanceDelegate (IntPtr managedHandle);
        delegate Int64 InvokeDefaultConstructorDelegate (Int64 instance);
        /// <summary>
        /// args points at a native array of Int64 values; its length is not part of this signature.
        /// </summary>
        delegate Int64 InvokeMethodDelegate(Int64 instance, Int64* args, IntPtr methodPtr);
        /// <summary>
        /// Used by all six typed invoke variants, which take a single Int64 argument besides the
        /// instance.
        /// </summary>
        delegate Int64 InvokeMethodTypeDelegate(Int64 instance, Int64 arg, IntPtr unityMethod);
        /// <summary>
        /// This bool return and the bool parameter of the next delegate use default interop
        /// marshaling, a 4-byte value on the native side.
        /// </summary>
        delegate bool GetFieldBooleanDelegate (Int64 instance, IntPtr getterMethodPtr);
        delegate void SetFieldBooleanDelegate (Int64 instance, bool value, IntPtr setterMethodPtr);
        delegate float GetFieldSingleDelegate (Int64 instance, IntPtr getterMethodPtr);
        delegate void SetFieldSingleDelegate (Int64 instance, float value, IntPtr setterMethodPtr);
        /// <summary>
        /// The struct variants move one float at a time, selected by the Int32 index.
        /// </summary>
        delegate float GetFieldStructDelegate (Int64 instance, Int32 index, IntPtr getterMethodPtr);
        delegate void SetFieldStructDelegate (Int64 instance, float value, Int32 index, IntPtr setterMethodPtr);
        delegate Int64 GetFieldInt64Delegate (Int64 instance, IntPtr getterMethodPtr);
        delegate void SetFieldInt64Delegate (Int64 instance, Int64 value, IntPtr setterMethodPtr);
        delegate Int64 GetSystemTypeHandleDelegate(Int32 typeId);
        delegate Int32 GetTypeIdFromObjectDelegate(Int64 instance);
        delegate void GatherTypeInformationDelegate(Int32 typeId, IntPtr typeInformation);
        /// <summary>
        /// The returned Int64 is the GCHandledObjects.ObjectToGCHandle value for the new object, as
        /// ObjectInstantiator.CreateObjectFromTypeId produces it.
        /// </summary>
        delegate Int64 CreateObjectFromTypeIdDelegate(Int32 typeId);
        /// <summary>
        /// Native code passes a pointer to Int64 values together with objectCount, and the call is
        /// forwarded to ArrayTools.FillIListWithObjects.
        /// </summary>
        delegate void FillIListWithObjectsDelegate(Int64 listObject, Int64* scriptingObjects, Int32 objectCount);
        /// <summary>
        /// Lets native code reach UtilsBridge.IsDebuggerAttached through slot 24, the last slot in
        /// the table.
        /// </summary>
        delegate bool IsDebuggerAttachedDelegate ();
    }
}
