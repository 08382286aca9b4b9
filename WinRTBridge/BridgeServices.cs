/*
 * Bridges native engine code and managed objects. AssemblyProvider loads and orders the script
 * assemblies and returns the metadata pointer. GCHandledObjects turns managed objects into 64-bit
 * numeric handles kept in fixed-size blocks, and ArrayTools, GCHandles and ExceptionBridge
 * translate between those handles and objects, with -1 standing for null throughout. Each slot
 * carries a reference count in a pinned array whose address is handed out through
 * GetPointerToReferences, and each FreeHandles sweep releases slots that have stayed at a count of
 * one for two passes in a row. Errors are routed to ExceptionBridge.HandleException, which
 * forwards them only after SetupExceptionHandler has stored a native handler. FieldWrapper
 * compiles expression-tree delegates that read and write one field through object-typed
 * parameters.
 */
namespace WinRTBridge
{
    internal class DebugOutput : global::BridgeInterface.IDebugOutput
    {
        public void Log(global::System.String message)
        {
            global::System.Diagnostics.Debug.WriteLine(message);
        }
    }

    /// <summary>
    /// Keeps the assembly list and the two engine assemblies in static fields, so every instance
    /// shares them; they are filled only by LoadAssemblies, and until then UnityEngineAssembly and
    /// UnityEngineProxyAssembly return null.
    /// </summary>
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    [global::Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16777216)]
    internal sealed class AssemblyProvider : IAssemblyProviderClass
    {

        private static global::System.Collections.Generic.List<global::System.Reflection.Assembly> _assemblies;
        private static global::System.Reflection.Assembly _unityEngineAssembly;
        private static global::System.Reflection.Assembly _unityEngineProxyAssembly;

        internal static global::System.Collections.Generic.List<global::System.Reflection.Assembly> LoadedAssemblies
        {
            get
            {
                // An empty stored list is turned into an exception, so callers get an exception
                // instead of an empty list.
                if (_assemblies.Count == 0)
                    throw new global::System.Exception("No assemblies loaded?!");
                return _assemblies; 
            }
        }
        internal static global::System.Reflection.Assembly UnityEngineAssembly { get { return _unityEngineAssembly; } }
        internal static global::System.Reflection.Assembly UnityEngineProxyAssembly { get { return _unityEngineProxyAssembly; } }

        /// <summary>
        /// Orders assemblies by a fixed priority taken from the manifest module file name, compared
        /// without regard to case; higher priorities sort first.
        /// </summary>
        internal class AssemblySorter : global::System.Collections.Generic.IComparer<global::System.Reflection.Assembly>
        {
            private int GetPriority(global::System.Reflection.Assembly a)
            {
                string name = a.ManifestModule.Name;
                // The engine gets 1000, the main script assemblies the 49x range and the firstpass
                // ones the 39x range. Names not listed, including the core library that
                // LoadAssemblies adds first, all get 0.
                if (global::System.String.Compare(name, "UnityEngine.dll", global::System.StringComparison.OrdinalIgnoreCase) == 0) return 1000;
                if (global::System.String.Compare(name, "Assembly-CSharp.dll", global::System.StringComparison.OrdinalIgnoreCase) == 0) return 499;
                if (global::System.String.Compare(name, "Assembly-UnityScript.dll", global::System.StringComparison.OrdinalIgnoreCase) == 0) return 498;
                if (global::System.String.Compare(name, "Assembly-Boo.dll", global::System.StringComparison.OrdinalIgnoreCase) == 0) return 497;
                if (global::System.String.Compare(name, "Assembly-CSharp-firstpass.dll", global::System.StringComparison.OrdinalIgnoreCase) == 0) return 399;
                if (global::System.String.Compare(name, "Assembly-UnityScript-firstpass.dll", global::System.StringComparison.OrdinalIgnoreCase) == 0) return 398;
                if (global::System.String.Compare(name, "Assembly-Boo-firstpass.dll", global::System.StringComparison.OrdinalIgnoreCase) == 0) return 397;
                return 0; // Unknown ones last
            }

            public int Compare(global::System.Reflection.Assembly a, global::System.Reflection.Assembly b)
            {
                // Subtracting a's priority from b's gives a descending order. For UnityEngine.dll
                // (1000) against Assembly-CSharp.dll (499), Compare returns 499 - 1000 = -501, so
                // the engine comes first. The priorities are small, so the subtraction cannot
                // overflow. List.Sort is not stable, so assemblies with equal priority, such as
                // all the unknown ones at 0, have no guaranteed relative order.
                return GetPriority(b) - GetPriority(a);
            }
        }

        /// <summary>
        /// Builds the list in three steps: the core library that defines object, then the engine
        /// and proxy assemblies, then each script assembly from assemblyPaths. It then sorts the
        /// list, publishes it to _assemblies and returns the pointer from LoadUnityMetadata. If the
        /// engine step fails, the failure is reported, IntPtr.Zero is returned and _assemblies
        /// keeps its previous value.
        /// </summary>
        internal static global::System.IntPtr LoadAssemblies(string[] assemblyPaths)
        {
            var assemblies = new global::System.Collections.Generic.List<global::System.Reflection.Assembly>();

            assemblies.Add(global::System.Reflection.IntrospectionExtensions.GetTypeInfo(typeof(object)).Assembly);

            try
            {
                _unityEngineAssembly = global::System.Reflection.Assembly.Load(new global::System.Reflection.AssemblyName("UnityEngine"));

                // Both registrations sit inside the try, so a failure in either is reported like a
                // failed engine load, ends loading with IntPtr.Zero and keeps the engine assembly
                // out of the list.
                global::UnityEngineInternal.ScriptingUtils.SetupGCHandleToObjectCallback(WinRTBridge.GetGCHandles().GetObject);

                // Setup connection for getting methods for internal calls
                global::UnityEngineInternal.ScriptingUtils._getMethodDelegate = InternalUtils.GetMethod;
                assemblies.Add(_unityEngineAssembly);
            }
            catch (global::System.Exception ex)
            {
                ExceptionBridge.HandleException(ex, "Failed to load UnityEngine.dll");
                return global::System.IntPtr.Zero;
            }

            // The proxy assembly is loaded outside any try block, so a failure here propagates to
            // the caller instead of going through ExceptionBridge.
            _unityEngineProxyAssembly = global::System.Reflection.Assembly.Load(new global::System.Reflection.AssemblyName("UnityEngineProxy"));
            assemblies.Add(_unityEngineProxyAssembly);

            foreach (var assemblyPath in assemblyPaths)
            {
                // Entries are skipped only on an exact, case-sensitive match of the whole string.
                // A path with a directory part or with different letter case does not match and
                // goes on to the load attempt below.
                if (assemblyPath == "UnityEngine.dll" || 
                    assemblyPath == "UnityPlayer.dll" ||
                    assemblyPath == "BridgeInterface.dll" ||
                    assemblyPath == "UnityEngineDelegates.dll" ||
                    assemblyPath == "UnityEngineProxyAssembly.dll" ||
                    assemblyPath == "d3dcompiler_45.dll" ||
                    assemblyPath == "StubCppComponent.dll")
                    continue;

                // Assembly.Load takes a display name, so any directory and the extension are
                // dropped first; for example, Assembly-CSharp.dll is loaded as Assembly-CSharp.
                var fileName = global::System.IO.Path.GetFileNameWithoutExtension(assemblyPath);
                // Any load failure is swallowed, so a file that cannot be loaded as an assembly
                // simply does not appear in the list.
                try
                {
                    var assembly = global::System.Reflection.Assembly.Load(new global::System.Reflection.AssemblyName(fileName));
                    assemblies.Add(assembly);

                }
                catch
                {
                }
            }
            // Sorting happens before the list is stored, so LoadedAssemblies returns the priority
            // order.
            assemblies.Sort(new AssemblySorter());

            _assemblies = assemblies;


            
            return LoadUnityMetadata();
        }

        /// <summary>
        /// Must run after _unityEngineAssembly has been set. Enumerable.Single throws unless
        /// exactly one public static method named Load is declared on the metadata type. Invoke
        /// boxes the IntPtr result, and the cast unboxes it.
        /// </summary>
        static global::System.IntPtr LoadUnityMetadata()
        {
            // get the internal metadata type named "UnityEngine.Internal.$Metadata"
            var metadataType = _unityEngineAssembly.GetType("UnityEngine.Internal.$Metadata");

            // now get the public static method named "Load", which will return the pointer to the metadata.
            var loadMethod = global::System.Linq.Enumerable.Single(global::System.Reflection.IntrospectionExtensions.GetTypeInfo(metadataType).DeclaredMethods, m => m.Name == "Load" && m.IsPublic && m.IsStatic);

            // invoke the method, and as it returns an IntPtr, we can safely cast the return value to IntPtr..
            return (global::System.IntPtr)loadMethod.Invoke(null, null);
        }
    }

    /// <summary>
    /// Native code refers to arrays by handles whose objects are ScriptingPinnedArray wrappers, as
    /// created by GCHandledObjects.ArrayToGCHandle. Each method resolves the handle to its wrapper
    /// and then reads or writes through it.
    /// </summary>
    [global::Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16777216)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(16777216)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    internal sealed class ArrayTools : global::BridgeInterface.IArrayTools
    {
        /// <summary>
        /// Element values also arrive as handles and are resolved to objects before they are
        /// stored, so a value of -1 stores null.
        /// </summary>
        public void SetArrayValue(long arrayObject, int index, long value)
        {
            var pinnedArray = global::WinRTBridge.GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            pinnedArray.SetValue(index, global::WinRTBridge.GCHandledObjects.GCHandleToObject(value));
        }

        /// <summary>
        /// Returns a fresh handle for the element. ObjectToGCHandle takes a new slot on every call,
        /// even for an object that already has one. The slot is not retained, so the sweep releases
        /// it once its count has stayed at one for two passes. A null element gives -1.
        /// </summary>
        public long GetArrayValue(long arrayObject, int index)
        {
            var pinnedArray = global::WinRTBridge.GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            return global::WinRTBridge.GCHandledObjects.ObjectToGCHandle(pinnedArray.GetValue(index));
        }

        /// <summary>
        /// String elements cross the bridge as plain objects, with no handle involved.
        /// </summary>
        public void SetArrayStringValue(long arrayObject, int index, object value)
        {
            var pinnedArray = global::WinRTBridge.GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            pinnedArray.SetValue(index, value);
        }

        public object GetArrayStringValue(long arrayObject, int index)
        {
            var pinnedArray = global::WinRTBridge.GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            return pinnedArray.GetValue(index);
        }

        /// <summary>
        /// Type elements travel as numeric type ids. BridgeTypeInformation maps an id to a
        /// System.Type before storing, and GetArrayTypeValue maps it back.
        /// </summary>
        public void SetArrayTypeValue(long arrayObject, int index, int typeId)
        {
            var type = global::WinRTBridge.BridgeTypeInformation.GetTypeFromTypeId(typeId);
            var pinnedArray = global::WinRTBridge.GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            pinnedArray.SetValue(index, type);
        }

        public int GetArrayTypeValue(long arrayObject, int index)
        {
            var pinnedArray = global::WinRTBridge.GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            // The element is cast to Type, so an element of any other type throws
            // InvalidCastException.
            var type = (global::System.Type)pinnedArray.GetValue(index);
            return global::WinRTBridge.BridgeTypeInformation.GetTypeIdFromType(type);
        }

        public int GetArrayLength(long arrayObject)
        {
            var pinnedArray = global::WinRTBridge.GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            return pinnedArray.Length;
        }

        public object GetArrayObject(long arrayObject)
        {
            var pinnedArray = global::WinRTBridge.GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            return pinnedArray.ArrayObject;
        }

        public long GetArrayPointerToElement(long arrayObject)
        {
            var pinnedArray = global::WinRTBridge.GCHandledObjects.GCHandleToObject(arrayObject) as ScriptingPinnedArray;
            return pinnedArray.Ptr;
        }

        /// <summary>
        /// Makes the list hold exactly the objectCount objects named by the native handle array, in
        /// order, overwriting existing positions before adding or removing any. scriptingObjects
        /// must point to at least objectCount handles. For example, a list of 5 filled with 3
        /// handles has positions 0 to 2 overwritten and then positions 4 and 3 removed; a list of 2
        /// filled with 4 has positions 0 and 1 overwritten and two items appended.
        /// </summary>
        internal unsafe static void FillIListWithObjects(long listObject, long* scriptingObjects, global::System.Int32 objectCount)
        {
            var list = (global::System.Collections.IList)global::WinRTBridge.GCHandledObjects.GCHandleToObject(listObject);

            var oldCount = list.Count;
            if(oldCount > objectCount)
            {
                for (int i = 0;i < objectCount;i++)
                    list[i] = global::WinRTBridge.GCHandledObjects.GCHandleToObject(scriptingObjects[i]);
                // Removing from the end backward means each RemoveAt leaves the positions still to
                // be removed where they were, so no items have to shift.
                for (int i = oldCount - 1;i >= objectCount;i--)
                    list.RemoveAt(i);
            }
            else
            {
                // Equal counts also land here; the appending loop then runs zero times.
                for (int i = 0;i < oldCount;i++)
                    list[i] = global::WinRTBridge.GCHandledObjects.GCHandleToObject(scriptingObjects[i]);
                for (int i = oldCount; i < objectCount; i++)
                    list.Add(global::WinRTBridge.GCHandledObjects.GCHandleToObject(scriptingObjects[i]));
            }

        }
    }

    /// <summary>
    /// Forwards managed exceptions to a native callback stored in a static field, so all instances
    /// share one handler and the last SetupExceptionHandler call wins.
    /// </summary>
    [global::Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16777216)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(16777216)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    internal sealed class ExceptionBridge : global::BridgeInterface.IExceptionHandling
    {
        static global::BridgeInterface.ExceptionHandler _exceptionHandler;

        public void SetupExceptionHandler(global::BridgeInterface.ExceptionHandler handler)
        {
            _exceptionHandler = handler;
            // Also registers HandleException with MonoBehaviour, so exceptions from the engine's
            // fast call path reach the same native handler.
            global::UnityEngine.MonoBehaviour.SetupFastCallExceptionHandler(HandleException);
        }

        public void RaiseException(global::System.Int32 exceptionType, global::System.String exceptionMessage)
        {
            // Only type 0 is mapped; any other exceptionType returns without throwing.
            switch (exceptionType)
            {
                case 0: // Generic exception
                    throw new global::UnityEngine.UnityException(exceptionMessage);
            }
        }
        /// <summary>
        /// Resolves the handle and builds a description: the condition is the type name, a colon
        /// and the message, and the stripped stack trace equals the full one. The fields get
        /// placeholders first, so a struct is still returned when the handle does not hold an
        /// exception. In that case the cast or GetType throws, the failure is reported with the
        /// handle in its text, and the placeholder condition is returned. errorNum, file and line
        /// always keep their placeholder values.
        /// </summary>
        public global::BridgeInterface.ExceptionDescription GetExceptionDescription(long handleId)
        {
            global::BridgeInterface.ExceptionDescription ret;

            var o = global::WinRTBridge.GCHandledObjects.GCHandleToObject(handleId);

            ret.condition = "<Exception occured while getting exception description.";
            ret.strippedStacktrace = "<Unknown>";
            ret.stacktrace = "<Unknown>";
            ret.errorNum = 0;
            ret.file = "<Unknown>";
            ret.line = 0;

            try
            {
                var exception = (global::System.Exception)o;

                ret.condition = exception.GetType().Name + ": " + exception.Message;
                // StackTrace is null on an exception that was never thrown, and that case becomes
                // an empty string.
                ret.stacktrace = exception.StackTrace ?? "";
                ret.strippedStacktrace = ret.stacktrace;
            }
            catch (global::System.Exception ex)
            {
                HandleException(ex, "GetExceptionDescription(" + handleId + ")");
            }
            return ret;
        }

        internal static void HandleException(global::System.Exception ex)
        {
            HandleException(ex, null);
        }

        /// <summary>
        /// Does nothing until SetupExceptionHandler has stored a handler, and ignores a null
        /// exception. Otherwise the exception gets a new, unretained handle and is passed with a
        /// text holding the message, full type name, source, inner message and additional info,
        /// with missing parts shown as &lt;No Data&gt;, followed by the stack trace.
        /// </summary>
        internal static void HandleException(global::System.Exception ex, string additionalInfo)
        {
            if (_exceptionHandler != null && ex != null)
                _exceptionHandler(global::WinRTBridge.GCHandledObjects.ObjectToGCHandle(ex), string.Format("Exception: {0}\nType: {1}\nModule: {2}\nInnerException: {3}\nAdditionalInfo:{4}\n{5}",
                    ex.Message,
                    ex.GetType().FullName,
                    ex.Source,
                    ex.InnerException != null ? ex.InnerException.Message : "<No Data>",
                    additionalInfo != null ? additionalInfo : "<No Data>",
                    ex.StackTrace));
        }

        /// <summary>
        /// Runs the action and routes any exception to HandleException instead of letting it
        /// propagate, so the caller continues after a failure.
        /// </summary>
        internal static void Invoke(global::System.Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (global::System.Exception ex)
            {
                HandleException(ex);
            }
        }
    }
}


namespace WinRTBridge
{
    /*
     * Summary:
     *  Objects are stored in blocks of 2048 (1 << 11) handles each; the list of blocks grows when required.
     *  Objects whose only reference is held here are released after they stay unreferenced for 2 frames.
     *
     *  Handle layout:
     *     Upper 32 bits - hashcode of the object for data integrity purposes
     *     Lower 11 bits - handle index inside the block
     *     Remaining bits of the lower 32 bits - block id
     *
     * Determine:
     *  blockId = ((handle & ~kHandleMask) >> kMaxHandlesShift);
     *  handleId = (handle & kHandleMask);
     */
    [global::Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.StaticAttribute(typeof(IGCHandledObjectsStatic), 16777216)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16777216)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(16777216)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    internal sealed class GCHandledObjects : global::BridgeInterface.IGCHandledObjects
    {
        /// <summary>
        /// Stores up to 2048 objects in one array, with a parallel reference count and a parallel
        /// count of sweep passes for each slot. A slot is free when its object entry is null, and
        /// _freeHandlesCount tracks how many such slots exist; Validate checks that pairing.
        /// </summary>
        internal class Block
        {
            public const global::System.Int32 kMaxHandlesShift = 11;
            public const global::System.Int32 kMaxHandlesPerBlock = 1 << kMaxHandlesShift;
            public const global::System.Int32 kHandleMask = kMaxHandlesPerBlock - 1;
            /// <summary>
            /// Extra count added when a handle is allocated with retain. A retained slot starts at
            /// 2, and neither FreeHandle nor the sweep releases it until its count is back at 1.
            /// </summary>
            public const global::System.Int32 kObjectAllocateOnlyByGCHandledObjects = 1;

            private global::System.Runtime.InteropServices.GCHandle _handleToReferences;
            private global::System.Int32 _freeHandlesCount = kMaxHandlesPerBlock;
            /// <summary>
            /// Slot where the next free-slot search starts; it is left on the last slot handed out,
            /// so each search resumes from there.
            /// </summary>
            private global::System.Int32 _cachedNextFreeHandle;

            private global::System.Object[] _handles = new global::System.Object[kMaxHandlesPerBlock];
            private global::System.Int32[] _handlesReferenceCount = new global::System.Int32[kMaxHandlesPerBlock];
            private global::System.Int32[] _handlesPendingForDeletionFrameCount = new global::System.Int32[kMaxHandlesPerBlock];

            public Block()
            {
                // Pinning fixes the count array's address, so PtrToReferences can give it out. The
                // pin is released only in the finalizer, so the array stays pinned until the block
                // itself is collected.
                _handleToReferences = global::System.Runtime.InteropServices.GCHandle.Alloc(_handlesReferenceCount, global::System.Runtime.InteropServices.GCHandleType.Pinned);
                _cachedNextFreeHandle = 0;
            }

            ~Block()
            {
                _handleToReferences.Free();
            }

            public global::System.IntPtr PtrToReferences { get { return _handleToReferences.AddrOfPinnedObject(); } }

            /// <summary>
            /// Returns a slot index in this block, or -1 when the block is full. The search walks
            /// forward from the cached index, wraps after slot 2047, takes at most 2048 steps and
            /// stops at the first null entry. The new count is 1 for the bridge's own reference, or
            /// 2 with retain, and the sweep counter is reset to 0.
            /// </summary>
            public global::System.Int32 AllocateHandle(global::System.Object o, global::System.Boolean retain)
            {
                lock (this)
                {
                    if (_freeHandlesCount == 0)
                        return -1;

                    for (int i = 0; i < kMaxHandlesPerBlock && _handles[_cachedNextFreeHandle] != null; i++)
                    {
                        _cachedNextFreeHandle = (_cachedNextFreeHandle + 1) % kMaxHandlesPerBlock;
                    }

                    int freeHandle = _cachedNextFreeHandle;

                    if (_handles[freeHandle] != null || _handlesReferenceCount[freeHandle] >= 1)
                        ExceptionBridge.HandleException(new global::System.Exception("GCHandledObjects::AllocateHandle failed to find free handle"));


                    _handles[freeHandle] = o;
                    _handlesReferenceCount[freeHandle] = 1 + (retain ? kObjectAllocateOnlyByGCHandledObjects : 0); // 1 reference is held by GCHandledObjects
                    _handlesPendingForDeletionFrameCount[freeHandle] = 0;
                    _freeHandlesCount--;
                    return freeHandle;
                }
            }
            /// <summary>
            /// Releases a slot only when its count is exactly 1, meaning only the bridge's own
            /// reference remains; a retained slot at 2, or any other count, is left untouched.
            /// CompareExchange with 1 as both the new value and the comparand is an atomic read
            /// that never changes the count. A slot at count 1 with a null entry is reported as
            /// freeing an already freed object.
            /// </summary>
            public void FreeHandle(global::System.Int32 handleId)
            {
                lock (this)
                {
                    if (global::System.Threading.Interlocked.CompareExchange(ref _handlesReferenceCount[handleId], 1, 1) == 1)
                    {
                        if (_handles[handleId] != null)
                        {
                            global::System.Threading.Interlocked.Exchange(ref _handlesReferenceCount[handleId], 0);
                            _handles[handleId] = null;
                            _freeHandlesCount++;
                        }
                        else
                            ExceptionBridge.HandleException(new global::System.Exception("Trying to free freed object."));

                    }
                }
            }

            /// <summary>
            /// One sweep pass over the block. A slot at count exactly 1 has its pass counter raised
            /// and is released once the counter exceeds 1: after the first pass the counter is 1,
            /// and after the second it is 2 and the slot is freed. Any other count resets the
            /// counter, which restarts the wait.
            /// </summary>
            public void FreeHandles()
            {
                // A block whose slots are all free has nothing to sweep, so it returns before
                // taking the lock.
                if (_freeHandlesCount == kMaxHandlesPerBlock) return;

                lock (this)
                {
                    for (int i = 0; i < kMaxHandlesPerBlock; i++)
                    {
                        // If we hold one reference only to the object (our own reference), then it is safe to increment frame count.
                        // We release object only after 2 frames to put much delay as possible for clients to use
                        // the object.
                        if (global::System.Threading.Interlocked.CompareExchange(ref _handlesReferenceCount[i], 1, 1) == 1)
                        {
                            _handlesPendingForDeletionFrameCount[i]++;
                            if (_handles[i] != null && _handlesPendingForDeletionFrameCount[i] > 1)
                            {
                                global::System.Threading.Interlocked.Exchange(ref _handlesReferenceCount[i], 0);
                                _handles[i] = null;
                                _freeHandlesCount++;
                            }
                        }
                        else
                        {
                            // Free slots, whose count is 0 after release, also land here, so their
                            // counter stays at 0.
                            _handlesPendingForDeletionFrameCount[i] = 0;
                        }

                    }
                }

            }

            public global::System.Int32 FreeHandleCount
            {
                get { return _freeHandlesCount; }
            }

            /// <summary>
            /// Returns the block's own array, not a copy, and callers index it without taking the
            /// block's lock.
            /// </summary>
            public global::System.Object[] Handles
            {
                get { return _handles; }
            }

            public global::System.Int32[] HandlesReferenceCount
            {
                get { return _handlesReferenceCount; }
            }

            /// <summary>
            /// Checks that no count is negative, that counted slots do not outnumber occupied ones,
            /// and that occupied slots equal 2048 minus the free count. A breach is reported
            /// through ExceptionBridge rather than thrown.
            /// </summary>
            public void Validate()
            {
                int objectCount = 0;
                int refCount = 0;
                for (int i = 0; i < kMaxHandlesPerBlock; i++)
                {
                    if (_handles[i] != null)
                        objectCount++;

                    if (_handlesReferenceCount[i] < 0)
                        ExceptionBridge.HandleException(new global::System.Exception("Impossible"));

                    if (_handlesReferenceCount[i] >= 1)
                        refCount++;
                }

                if (refCount > objectCount)
                    ExceptionBridge.HandleException(new global::System.Exception("Impossible"));

                if (objectCount != kMaxHandlesPerBlock - _freeHandlesCount)
                    ExceptionBridge.HandleException(new global::System.Exception("Impossible"));
            }

        }

        // Global variable to the Block structure. List can grow, when required.
        private static global::System.Collections.Generic.List<Block> _blocks = new global::System.Collections.Generic.List<Block>();

        private static GCHandledObjects _instance;

        /// <summary>
        /// Every construction adds another block to the static list shared by all instances, while
        /// _instance keeps only the most recent instance.
        /// </summary>
        public GCHandledObjects()
        {
            _instance = this;

            lock (_blocks)
            {
                _blocks.Add(new Block());
            }
        }

        /// <summary>
        /// Returns one block's pinned count address as a 64-bit number. A block id at or above the
        /// block count is reported through ExceptionBridge before the list is indexed.
        /// </summary>
        public long GetPointerToReferences(global::System.Int32 blockId)
        {
            lock (_blocks)
            {
                if (!(blockId < _blocks.Count))
                    ExceptionBridge.HandleException(new global::System.Exception("Requested in correct block " + blockId + ", max blocks " + _blocks.Count));
                return _blocks[blockId].PtrToReferences.ToInt64();
            }
        }
        /// <summary>
        /// The null handle -1 reads as false. Any other handle must hold a boxed Boolean, or the
        /// unboxing cast throws.
        /// </summary>
        public bool ConvertObjectToBool(global::System.Int64 handleId)
        {
            if (handleId == -1L) return false;
            return (global::System.Boolean)GCHandleToObject(handleId);
        }
        /// <summary>
        /// Packs the block id above the 11 slot bits, the slot index into the low bits, and the
        /// identity hash into the upper 32 bits. For block 3, slot 5: 3 &lt;&lt; 11 = 6144, OR 5
        /// gives 6149, and the hash then fills bits 32 to 63. RuntimeHelpers.GetHashCode ignores
        /// any overridden GetHashCode, so the hash stays the same for the object's lifetime.
        /// </summary>
        static long GenerateHandleIdDbg(int blockId, int objectHandleIdInBlock, object o)
        {
            //blockId<<11 leaves 21bit for block id. In 32bit machine the upper most bit has to be 0 (otherwise id would be negative)
            long handleId = blockId << Block.kMaxHandlesShift | objectHandleIdInBlock;
            int hash = global::System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
            handleId |= ((long)hash << 32);
            return handleId;
        }

        public static global::System.Int64 ObjectToGCHandle([global::System.Runtime.InteropServices.In] global::System.Object o)
        {
            return ObjectToGCHandle(o, false);
        }

        /// <summary>
        /// A retained handle starts at a count of 2, so neither FreeHandle nor the sweep releases
        /// it while that count holds.
        /// </summary>
        public static global::System.Int64 ObjectToGCHandleRetain([global::System.Runtime.InteropServices.In] global::System.Object o)
        {
            return ObjectToGCHandle(o, true);
        }

        /// <summary>
        /// Null maps to -1. Otherwise the first block with a free slot is used, searching from
        /// block 0, so earlier blocks are refilled before later ones. The search and the allocation
        /// both run under the list lock, so two allocating callers cannot both take a block's last
        /// free slot.
        /// </summary>
        private static global::System.Int64 ObjectToGCHandle(global::System.Object o, bool retain)
        {
            if (o == null) return -1L;

            lock (_blocks)
            {
                // Find free entry from existing blocks (if exists)
                for (int i = 0; i < _blocks.Count; i++)
                {
                    if (_blocks[i].FreeHandleCount > 0)
                    {
                        return GenerateHandleIdDbg(i, _blocks[i].AllocateHandle(o, retain), o);
                    }
                }

                // Create a new block because current blocks are full.
                Block block = new Block();
                // The new block's id is the block count before Add, which is the index the block
                // gets once it is added.
                long handleId = GenerateHandleIdDbg(_blocks.Count, block.AllocateHandle(o, retain), o);
                _blocks.Add(block);
                return handleId;
            }
        }

        /// <summary>
        /// Decodes the handle the same way GCHandleToObject does; the block frees the slot only if
        /// its count is exactly 1, and -1 is ignored.
        /// </summary>
        public static void FreeGCHandledObject([global::System.Runtime.InteropServices.In] global::System.Int64 handleId)
        {
            if (handleId == -1L) return;
            long handle = handleId & 0xFFFF_FFFF;
            int blockId = (int)(handle >> Block.kMaxHandlesShift);
            int handleIdInBlock = (int)(handle & Block.kHandleMask);

            _blocks[blockId].FreeHandle(handleIdInBlock);
        }

        /// <summary>
        /// The handle -1 resolves to null. The slot is read under the list lock. The stored hash is
        /// then compared with the identity hash of whatever the slot now holds, so a handle whose
        /// slot has since been given to another object will most likely fail the check. A mismatch
        /// is reported, but the slot's current object is still returned.
        /// </summary>
        public static global::System.Object GCHandleToObject([global::System.Runtime.InteropServices.In] global::System.Int64 handleId)
        {
            if (handleId == -1L) return null;
            int hashcode = (int)(handleId >> 32);
            // Keeping the low 32 bits of a handle built for block 3, slot 5 leaves 6149, so
            // blockId = 6149 >> 11 = 3 and the slot index = 6149 & 2047 = 5.
            long handle = handleId & 0xFFFF_FFFF;
            int blockId = (int)(handle >> Block.kMaxHandlesShift);
            int handleIdInBlock = (int)(handle & Block.kHandleMask);
            object o;
            lock (_blocks)
            {
                o = _blocks[blockId].Handles[handleIdInBlock];
            }
            if (hashcode != global::System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o))
                ExceptionBridge.HandleException(new global::System.Exception("Incorrect hashcode"));

            return o;
        }

        /// <summary>
        /// When the handle holds a ScriptingPinnedArray wrapper, the wrapped array is returned
        /// instead, so callers get the array whether the handle came from ArrayToGCHandle or
        /// ObjectToGCHandle.
        /// </summary>
        public static global::System.Object GCHandleToPinnedArrayObject([global::System.Runtime.InteropServices.In] global::System.Int64 handleId)
        {
            if (handleId == -1L) return null;
            var o = GCHandleToObject(handleId);

            if (o is ScriptingPinnedArray)
                return ((ScriptingPinnedArray)o).ArrayObject;

            return o;
        }

        /// <summary>
        /// Wraps the array in a new ScriptingPinnedArray and returns a handle to the wrapper, which
        /// is the form ArrayTools expects.
        /// </summary>
        public static global::System.Int64 ArrayToGCHandle([global::System.Runtime.InteropServices.In] global::System.Object o)
        {
            if (o == null) return -1L;
            return ObjectToGCHandle(new ScriptingPinnedArray(o));
        }

        public global::System.Int32 BlockCount
        {
            get
            {
                lock (_blocks)
                {
                    return _blocks.Count;
                }
            }
        }

        public void FreeHandles()
        {
            lock (_blocks)
            {
                foreach (Block block in _blocks)
                {
                    block.FreeHandles();
                }
            }
        }

        /// <summary>
        /// Sums the occupied slots of all blocks, computed as 2048 minus each block's free count;
        /// retained slots count as allocated.
        /// </summary>
        public global::System.Int32 AllocatedObjectCount
        {
            get
            {
                int objectCount = 0;
                lock (_blocks)
                {
                    for (int i = 0; i < _blocks.Count; i++)
                    {
                        objectCount += _blocks[i].Handles.Length - _blocks[i].FreeHandleCount;
                    }
                }
                return objectCount;
            }
        }

        public void ValidateBlocks()
        {
            lock (_blocks)
            {
                for (int i = 0; i < _blocks.Count; i++)
                {
                    _blocks[i].Validate();
                }
            }
        }

        /// <summary>
        /// Compares native code's view of a handle with managed state: the decoded block id and
        /// slot, the current reference count, the block's pinned address, and
        /// the identity hash of the slot's object. The first mismatch throws inside the try and is
        /// reported through ExceptionBridge instead of propagating.
        /// </summary>
        public void ValidateObject(global::System.Int64 handleId, global::System.Int32 blockId, global::System.Int32 handleIdInBlock, global::System.Int32 referenceCount, global::System.Int64 ptrToReferences)
        {
            try
            {
                int hashcode = (int)(handleId >> 32);
                long handle = handleId & 0xFFFF_FFFF;
                int decodedBlockId = (int)(handle >> Block.kMaxHandlesShift);
                int decodedHandleIdInBlock = (int)(handle & Block.kHandleMask);

                if (decodedBlockId != blockId)
                    throw new global::System.Exception("ValidateObject: blockId");

                if (decodedHandleIdInBlock != handleIdInBlock)
                    throw new global::System.Exception("ValidateObject: handleIdInBlock");

                Block block;
                lock (_blocks)
                {
                    block = _blocks[blockId];
                }
                int actualReferenceCount = block.HandlesReferenceCount[handleIdInBlock];
                if (referenceCount != actualReferenceCount)
                    throw new global::System.Exception("ValidateObject: referenceCount");

                if (ptrToReferences != block.PtrToReferences.ToInt64())
                    throw new global::System.Exception("ValidateObject: ptrToReferences");

                var o = block.Handles[handleIdInBlock];
                if (hashcode != global::System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o))
                    throw new global::System.Exception("ValidateObject: Incorrect hashcode");
            }
            catch (global::System.Exception ex)
            {
                ExceptionBridge.HandleException(ex);
            }
        }

        /// <summary>
        /// Runs one sweep, optionally treats any still-occupied slot as a leak, and then replaces
        /// all blocks with one empty block. A single sweep frees only slots that had already waited
        /// one pass, so objects freed only by the sweep can still count as allocated here. When the
        /// leak check throws, the exception is reported and the blocks are kept, because the throw
        /// comes before the clear.
        /// </summary>
        public void FreeAllBlocks(global::System.Boolean checkForLeaks)
        {
            try
            {
                FreeHandles();
                if (checkForLeaks)
                {
                    int count = AllocatedObjectCount;
                    if (count > 0)
                        throw new global::System.Exception("There were still " + count + " allocated objects.");
                }
                lock (_blocks)
                {
                    // The dropped blocks keep their contents until they are collected; each
                    // block's finalizer then releases its pinned array.
                    _blocks.Clear();
                    _blocks.Add(new Block());
                }
            }
            catch (global::System.Exception ex)
            {
                ExceptionBridge.HandleException(ex);
            }
        }
    }
}


namespace WinRTBridge
{

    /// <summary>
    /// Exposes runtime GCHandles to native code as 64-bit values, separate from the numeric handles
    /// of GCHandledObjects. The methods ending in GC convert between the two kinds by way of the
    /// object, and 0 stands for no handle.
    /// </summary>
    [global::Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [global::Windows.Foundation.Metadata.VersionAttribute(16777216)]
    [global::Windows.Foundation.Metadata.ActivatableAttribute(16777216)]
    [global::Windows.Foundation.Metadata.MarshalingBehaviorAttribute(global::Windows.Foundation.Metadata.MarshalingType.Agile)]
    internal sealed class GCHandles : global::BridgeInterface.IGCHandles
    {
        /// <summary>
        /// A normal handle keeps the object alive until Release is called with the same value.
        /// </summary>
        public long Create(object objWrapper)
        {
            var gcHandle = global::System.Runtime.InteropServices.GCHandle.Alloc(objWrapper);
            return global::System.Runtime.InteropServices.GCHandle.ToIntPtr(gcHandle).ToInt64();
        }
        /// <summary>
        /// A weak handle does not keep the object alive; once the object has been collected,
        /// GetObject returns null for it.
        /// </summary>
        public long CreateWeak(object objWrapper)
        {
            var gcHandle = global::System.Runtime.InteropServices.GCHandle.Alloc(objWrapper, global::System.Runtime.InteropServices.GCHandleType.Weak);
            return global::System.Runtime.InteropServices.GCHandle.ToIntPtr(gcHandle).ToInt64();
        }
        public void Release(long handle)
        {
            if (handle == 0)
                return;

            // Each value from Create or CreateWeak must be released exactly once and must not be
            // used afterwards.
            var gcHandle = global::System.Runtime.InteropServices.GCHandle.FromIntPtr(new global::System.IntPtr(handle));
            gcHandle.Free();
        }
        public object GetObject(long handle)
        {
            if (handle == 0)
                return null;

            var gcHandle = global::System.Runtime.InteropServices.GCHandle.FromIntPtr(new global::System.IntPtr(handle));
            return gcHandle.Target;
        }

        public long CreateGC(long objWrapper)
        {
            return Create(global::WinRTBridge.GCHandledObjects.GCHandleToObject(objWrapper));
        }
        public long CreateWeakGC(long objWrapper)
        {
            return CreateWeak(global::WinRTBridge.GCHandledObjects.GCHandleToObject(objWrapper));
        }
        /// <summary>
        /// Each call takes a new, unretained slot in GCHandledObjects, so the sweep releases the
        /// returned handle once its count has stayed at one for two passes.
        /// </summary>
        public long GetObjectGC(long handle)
        {
            return global::WinRTBridge.GCHandledObjects.ObjectToGCHandle(GetObject(handle));
        }
    }
}


namespace WinRTBridge
{
    /// <summary>
    /// Wraps one field with delegates that are compiled once from expression trees, so repeated
    /// reads and writes skip reflection. Both delegates take the owning object as object and cast
    /// it to the field's declaring type.
    /// </summary>
    internal class FieldWrapper
    {
        internal global::System.Reflection.FieldInfo field;
        internal global::System.Action<object, object> setter;
        internal global::System.Func<object, object> getter;
        internal global::System.Boolean needToRemap;

        internal FieldWrapper(global::System.Reflection.FieldInfo _field)
        {
            field = _field;
            needToRemap = SerializationRemapper.ShouldFieldBeRemapped(field);
            setter = CreateSetter(field, field.DeclaringType);
            getter = CreateGetter(field, field.DeclaringType);

        }
        /// <summary>
        /// Builds the equivalent of (target, value) =&gt; ((T)target).field = (F)value. For a field
        /// type that is not a class, such as a struct or enum, the value is unboxed and must be a
        /// boxed instance of that type. For a class-typed field, TypeAs turns a value of an
        /// unrelated type into null rather than throwing.
        /// </summary>
        private static global::System.Action<object, object> CreateSetter(global::System.Reflection.FieldInfo field, global::System.Type classType)
        {
            var target = global::System.Linq.Expressions.Expression.Parameter(typeof(object), "target");
            var typedTarget = global::System.Linq.Expressions.Expression.TypeAs(target, classType);
            var value = global::System.Linq.Expressions.Expression.Parameter(typeof(object), "value");
            global::System.Linq.Expressions.UnaryExpression typedValue;
            if (!global::System.Reflection.IntrospectionExtensions.GetTypeInfo(field.FieldType).IsClass)
                typedValue = global::System.Linq.Expressions.Expression.Unbox(value, field.FieldType);
            else
                typedValue = global::System.Linq.Expressions.Expression.TypeAs(value, field.FieldType);
            var fieldAccess = global::System.Linq.Expressions.Expression.Field(typedTarget, field);
            var assign = global::System.Linq.Expressions.Expression.Assign(fieldAccess, typedValue);
            return global::System.Linq.Expressions.Expression.Lambda<global::System.Action<object, object>>(assign, target, value).Compile();
        }
        /// <summary>
        /// Builds the equivalent of target =&gt; (object)((T)target).field. The Convert to object
        /// boxes value-type fields, so each read of a struct field returns a new boxed copy.
        /// </summary>
        private static global::System.Func<object, object> CreateGetter(global::System.Reflection.FieldInfo field, global::System.Type classType)
        {
            var target = global::System.Linq.Expressions.Expression.Parameter(typeof(object), "target");
            var typedTarget = global::System.Linq.Expressions.Expression.TypeAs(target, classType);
            var fieldAccess = global::System.Linq.Expressions.Expression.Field(typedTarget, field);
            return global::System.Linq.Expressions.Expression.Lambda<global::System.Func<object, object>>(global::System.Linq.Expressions.Expression.Convert(fieldAccess, typeof(object)), target).Compile();
        }
        internal global::System.Object GetValue(global::System.Object parent)
        {
            return getter.Invoke(parent);
        }
        internal void SetValue(global::System.Object parent, global::System.Object value)
        {
            setter.Invoke(parent, value);
        }
        internal global::System.Type FieldType
        {
            get
            {
                return field.FieldType;
            }
        }
        public global::System.String Name
        {
            get { return field.Name; }
        }
        public global::System.String GetFieldTypeName()
        {
            return Serialization.GetFieldTypeName(field);
        }
        public override global::System.String ToString()
        {
            return field.ToString();
        }
    }

}
