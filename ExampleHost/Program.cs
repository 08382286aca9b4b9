/*
 * Example host: plays the engine's native player against the bridge. It takes the bridge from
 * WinRTBridge.GetInstance() and, through the BridgeInterface contract alone, hands each service
 * objects that it makes and prints what comes back. The native side's callbacks are this file's
 * own methods, passed as function pointers where the contract asks for addresses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using BridgeInterface;

namespace ExampleHost
{
    /// <summary>
    /// An engine object with no fields of its own; the host gives it an m_InstanceID, which keys
    /// objectsById and shows in the output when remapping swaps one object for another.
    /// </summary>
    public class Player : UnityEngine.MonoBehaviour
    {
    }

    // A script whose fields the MonoBehaviour serialization saves, loads and remaps.
    public class Level : UnityEngine.MonoBehaviour
    {
        public int score;
        public float speed;
        public string title;
        public bool open;
        public List<int> waves;
        /// <summary>
        /// This object reference does not go into the byte stream: it is written as an instance id
        /// through the pptr callback, and read back through ReadObject, so its object must already
        /// be registered in objectsById.
        /// </summary>
        public Player boss;
    }

    /// <summary>
    /// The class is marked unsafe because it takes function pointers to its own
    /// UnmanagedCallersOnly methods and reads the bridge's tables through raw pointers.
    /// </summary>
    static unsafe class Program
    {
        /// <summary>
        /// Main assigns this before anything else runs, because Handle, Resolve and every callback
        /// go through it.
        /// </summary>
        static IBridge bridge;
        /// <summary>
        /// Holds the bytes for both serialization paths, the function-pointer one and the delegate
        /// one. Writes only append to it, and reads move through it by readPosition.
        /// </summary>
        static readonly List<byte> stream = new List<byte>();
        /// <summary>
        /// Instance ids in the order they were written; ReadObject hands them back in that same
        /// order.
        /// </summary>
        static readonly List<int> instanceIds = new List<int>();
        static readonly Dictionary<int, object> objectsById = new Dictionary<int, object>();
        /// <summary>
        /// Neither cursor is ever reset. The delegate-path Deserialize therefore starts where the
        /// function-pointer reader stopped, which is where Serialize began appending, as long as
        /// each reader consumed exactly what its writer wrote.
        /// </summary>
        static int readPosition, readInstance;
        /// <summary>
        /// The one object that remapping returns for any old id. It must be set before a remap
        /// runs.
        /// </summary>
        static Player replacement;
        /// <summary>
        /// A single IgnoreStruct address, passed for all four struct slots of both the writer and
        /// the reader.
        /// </summary>
        static readonly long ignoredStruct = (long)(delegate* unmanaged<long, void>)&IgnoreStruct;

        /// <summary>
        /// Makes a GC handle for o and returns its object-GC form, which is the kind of long that
        /// the contract's handle-taking methods expect.
        /// </summary>
        static long Handle(object o) { return bridge.GCHandles.GetObjectGC(bridge.GCHandles.Create(o)); }

        /// <summary>
        /// Does the reverse of Handle for a handle that comes from the native side. It wraps the
        /// handle in a temporary GC handle, reads the object, and releases only that temporary
        /// handle.
        /// </summary>
        static object Resolve(long handle)
        {
            long gcHandle = bridge.GCHandles.CreateGC(handle);
            object o = bridge.GCHandles.GetObject(gcHandle);
            bridge.GCHandles.Release(gcHandle);
            return o;
        }

        // The native side of serialization: a byte stream and the instance ids written beside it,
        // reached through function pointers (the weaver path) or through delegates.
        [UnmanagedCallersOnly] static void Align() { }
        [UnmanagedCallersOnly] static void IgnoreStruct(long ptr) { }
        [UnmanagedCallersOnly] static void WritePPtr(int instanceID) { instanceIds.Add(instanceID); }
        /// <summary>
        /// Returns the handle of the next object, in the order the ids were written.
        /// </summary>
        [UnmanagedCallersOnly] static long ReadPPtr() { return ReadObject(); }
        /// <summary>
        /// Ignores the id it is given and returns replacement.
        /// </summary>
        [UnmanagedCallersOnly] static long Remap(int oldInstanceId) { return Replace(oldInstanceId); }
        [UnmanagedCallersOnly] static void Write(long ptr, int size) { WriteBytes(ptr, size); }
        [UnmanagedCallersOnly] static void Read(long ptr, int size) { ReadBytes(ptr, size); }

        /// <summary>
        /// Takes the next written id and looks it up. For example, after the writer records [7],
        /// the first call returns the player's handle and readInstance becomes 1. If the ids have
        /// run out, or an id was never registered, the call throws.
        /// </summary>
        static long ReadObject() { return Handle(objectsById[instanceIds[readInstance++]]); }
        static long Replace(int oldInstanceId) { return Handle(replacement); }

        /// <summary>
        /// Copies size bytes from native memory onto the end of stream.
        /// </summary>
        static void WriteBytes(long ptr, int size)
        {
            var bytes = new byte[size];
            // When size is 0, ptr is never read, and adding an empty array leaves the stream as it
            // was.
            if (size > 0)
                Marshal.Copy((IntPtr)ptr, bytes, 0, size);
            stream.AddRange(bytes);
        }

        /// <summary>
        /// Copies the next size bytes of stream to ptr, then moves readPosition on by size.
        /// </summary>
        static void ReadBytes(long ptr, int size)
        {
            // If fewer than size bytes remain, Marshal.Copy throws before readPosition moves. This
            // is how the final Deserialize fails.
            Marshal.Copy(stream.ToArray(), readPosition, (IntPtr)ptr, size);
            readPosition += size;
        }

        static void Main()
        {
            // Lets anything written through Trace appear on the console.
            Trace.Listeners.Add(new ConsoleTraceListener());
            bridge = WinRTBridge.WinRTBridge.GetInstance();

            // Debug output.
            bridge.DebugOutput.Log("debug output: logged through the bridge");

            // GC handles and handled objects.
            var player = new Player { m_InstanceID = 7 };
            long gcHandle = bridge.GCHandles.Create(player);
            // playerHandle is the form the contract methods take; gcHandle is kept so it can be
            // released at the end.
            long playerHandle = bridge.GCHandles.GetObjectGC(gcHandle);
            Console.WriteLine("gc handles: handle resolves to the player: " + ReferenceEquals(bridge.GCHandles.GetObject(gcHandle), player));
            Console.WriteLine("handled objects: " + bridge.GCHandledObjects.AllocatedObjectCount + " allocated in " + bridge.GCHandledObjects.BlockCount + " block(s); true converts to " + bridge.GCHandledObjects.ConvertObjectToBool(Handle(true)));

            // Exception handling.
            bridge.ExceptionHandling.SetupExceptionHandler((handle, message) => Console.WriteLine("exception handler: " + message.Split('\n')[0]));
            // The exception handler above is set up before this call, and the raised exception is
            // expected back as a UnityException.
            try { bridge.ExceptionHandling.RaiseException(0, "raised by the host"); }
            catch (UnityEngine.UnityException e) { Console.WriteLine("raised exception: " + e.Message); }
            // The condition field of the description holds the exception's text.
            Console.WriteLine("exception description: " + bridge.ExceptionHandling.GetExceptionDescription(Handle(new InvalidOperationException("made by the host"))).condition);
            // This passes a handle to a string rather than to an exception, and the result is not
            // used.
            bridge.ExceptionHandling.GetExceptionDescription(Handle("not an exception"));

            // Engine object tools.
            bridge.UnityEngineObjectTools.ScriptingObjectSetReferenceDataInstanceIDGC(playerHandle, 42);
            Console.WriteLine("object tools: instance id set to " + player.m_InstanceID + ", read back " + bridge.UnityEngineObjectTools.ScriptingObjectGetReferenceDataInstanceID(player));
            // Restores 7, the id the player is registered under in objectsById and the one the
            // serialization output prints.
            player.m_InstanceID = 7;

            // Marshalling of native pointers, strings and objects.
            var rectOffset = new UnityEngine.RectOffset();
            bridge.Marshalling.MarshalNativePtrIntoFirstField(rectOffset, 0x1234);
            // This reads back the pointer stored just above, so it prints 1234 in hex.
            Console.WriteLine("marshalling: RectOffset pointer 0x" + bridge.Marshalling.MarshalFirstFieldIntoNativePtr(rectOffset).ToString("x"));
            long parameter = bridge.Marshalling.MarshallNativeMonoAnimatorControllerParameterTo("Speed", 1, 2.5f, 3, true);
            // Only the animator-parameter slot gets a callback, and it must be in place before the
            // call below passes the parameter built above with target 99.
            bridge.Marshalling.SetupMarshalCallbacks(null, null, null, null, null, null, null, null, null, null, null,
                (target, name, type, defaultFloat, defaultInt, defaultBool) => Console.WriteLine("marshalling: parameter " + name + " float " + defaultFloat + " int " + defaultInt + " bool " + defaultBool + " to target " + target), null);
            bridge.Marshalling.MarshallManagedAnimatorControllerParameter(parameter, 99);

            // Assembly provider and utils.
            long metadata = bridge.Utils.LoadAssemblies("UnityEngine.dll\nExampleHost.dll\nMissing.dll");
            // Missing.dll is in the list on purpose to produce an error; a null error prints as
            // none.
            Console.WriteLine("assembly provider: metadata pointer " + metadata + ", error: " + (bridge.Utils.LoadAssembliesError ?? "none"));
            // CompareObjects is given two separately created handles to the same player.
            Console.WriteLine("utils: platform invoke supported " + bridge.Utils.IsPlatformInvokeSupported() + ", same object " + bridge.Utils.CompareObjects(playerHandle, Handle(player)) + ", max generation " + bridge.Utils.GCMaxGeneration());

            // Method tools: the function table, then the bridge's own entries called through it.
            IntPtr table = Marshal.AllocHGlobal(25 * IntPtr.Size);
            // The bridge fills the 25-pointer table allocated above.
            bridge.MethodTools.InitializeFunctionTable((long)table);
            bridge.MethodTools.InitializeFuncPtrs((long)Marshal.AllocHGlobal(16));
            var entries = (IntPtr*)table;
            // Each cast must match the signature of the entry the bridge places in that slot.
            var getObjectTypeId = (delegate* unmanaged<long, int>)entries[19];
            var getSystemTypeHandle = (delegate* unmanaged<int, long>)entries[18];
            var gatherTypeInfo = (delegate* unmanaged<int, IntPtr, void>)entries[21];
            var createObjectFromTypeId = (delegate* unmanaged<int, long>)entries[22];
            var isDebuggerAttached = (delegate* unmanaged<int>)entries[24];
            int playerTypeId = getObjectTypeId(playerHandle);
            int intTypeId = getObjectTypeId(Handle(5));
            // Two string pointers that gatherTypeInfo fills; the output prints info[1], a dot,
            // then info[0].
            var info = (IntPtr*)Marshal.AllocHGlobal(2 * IntPtr.Size);
            gatherTypeInfo(playerTypeId, (IntPtr)info);
            // createObjectFromTypeId returns a handle, and Resolve turns it back into the new
            // object.
            Console.WriteLine("method tools: Player has type id " + playerTypeId + ", gathered as " + Marshal.PtrToStringUni(info[1]) + "." + Marshal.PtrToStringUni(info[0]) + "; new object from it: " + Resolve(createObjectFromTypeId(playerTypeId)).GetType().Name + "; debugger attached " + (isDebuggerAttached() != 0));

            // Type information and object instantiation.
            int arrayTypeId = bridge.TypeInformation.MakeArrayType(intTypeId, 1);
            // The returned handle refers to a System.Type, which Resolve recovers for printing.
            Console.WriteLine("type information: array of type id " + intTypeId + " is " + Resolve(getSystemTypeHandle(arrayTypeId)));
            long array = bridge.ObjectInstantiation.CreateArray(intTypeId, 3);
            // Stores 10, 20 and 30 through boxed-int handles.
            for (int i = 0; i < 3; i++)
                bridge.ArrayTools.SetArrayValue(array, i, Handle(10 * (i + 1)));
            // Reading the elements as int* is valid only because the element type id is that of
            // int.
            var elements = (int*)bridge.ArrayTools.GetArrayPointerToElement(array);
            Console.WriteLine("object instantiation: int[" + bridge.ArrayTools.GetArrayLength(array) + "] holds " + elements[0] + ", " + elements[1] + ", " + elements[2] + " at its pinned address");

            // Pinned arrays from native arrays.
            IScriptingPinnedArray pinned = bridge.CreateArrayFromNativeArray(new object[] { "a", player, 3 });
            Console.WriteLine("pinned array: length " + pinned.Length + ", element 1 is " + pinned.GetValue(1).GetType().Name);

            // Serialization through native function pointers.
            objectsById[player.m_InstanceID] = player;
            // Sets the writer's align, byte-write and pptr-write slots; the four struct slots all
            // take the ignoring callback.
            bridge.SetupSerializationWriter((long)(delegate* unmanaged<void>)&Align, (long)(delegate* unmanaged<long, int, void>)&Write,
                (long)(delegate* unmanaged<int, void>)&WritePPtr, ignoredStruct, ignoredStruct, ignoredStruct, ignoredStruct);
            // The reader mirrors the writer slot for slot, with Read and ReadPPtr in place of
            // Write and WritePPtr.
            bridge.SetupSerializationReader((long)(delegate* unmanaged<void>)&Align, (long)(delegate* unmanaged<long, int, void>)&Read,
                (long)(delegate* unmanaged<long>)&ReadPPtr, ignoredStruct, ignoredStruct, ignoredStruct, ignoredStruct);
            replacement = new Player { m_InstanceID = 8 };
            bridge.SetupSerializationRemapper((long)(delegate* unmanaged<int, long>)&Remap);

            var writer = UnityEngine.Serialization.SerializedStateWriter.Instance;
            writer.WriteInt32(1234);
            writer.WriteString("level one");
            writer.WriteUnityEngineObject(player);
            Console.WriteLine("serialization writer: " + stream.Count + " bytes and instance ids [" + string.Join(", ", instanceIds) + "]");
            var reader = UnityEngine.Serialization.SerializedStateReader.Instance;
            // The reads come in the same order and sizes as the writes, because they share
            // readPosition and readInstance.
            Console.WriteLine("serialization reader: " + reader.ReadInt32() + ", \"" + reader.ReadString() + "\", object with instance id " + ((UnityEngine.Object)reader.ReadUnityEngineObject()).m_InstanceID);
            // Remap ignores the player's id, so the result is replacement, with id 8.
            var remapped = (UnityEngine.Object)UnityEngine.Serialization.PPtrRemapper.Instance.GetNewInstanceToReplaceOldInstance(player);
            Console.WriteLine("serialization remapper: instance id " + player.m_InstanceID + " replaced by " + remapped.m_InstanceID);

            // MonoBehaviour serialization through delegates, on the same stream.
            IMonoBehaviourSerialization serialization = bridge.MonoBehaviourSerialization;
            // The delegate path ignores the align argument and records pptr writes straight into
            // instanceIds.
            serialization.SetNativeWriter(bridge.CreateSerializationWriter((ptr, size, align) => WriteBytes(ptr, size), instanceIds.Add, null, null, null));
            serialization.SetNativeReader(bridge.CreateSerializationReader((ptr, size, align) => ReadBytes(ptr, size), ReadObject, null, null, null));
            serialization.SetNativeRemapper(Replace);
            var level = new Level { score = 250, speed = 1.5f, title = "the cave", open = true, waves = new List<int> { 3, 5, 8 }, boss = player };
            serialization.Serialize(Handle(level));
            var loaded = new Level();
            // Reads continue from where the reader above left off, which is where Serialize began
            // its bytes.
            serialization.Deserialize(Handle(loaded));
            Console.WriteLine("monobehaviour serialization: read back score " + loaded.score + ", speed " + loaded.speed + ", title \"" + loaded.title + "\", open " + loaded.open + ", waves [" + string.Join(", ", loaded.waves) + "], boss with instance id " + loaded.boss.m_InstanceID);
            // The remapper swaps boss for replacement, so its id becomes 8.
            serialization.Remap(Handle(loaded));
            Console.WriteLine("monobehaviour serialization: remapped boss has instance id " + loaded.boss.m_InstanceID);

            // Reading again, from a stream that has run out: each field's error reaches the handler
            // while the fields being read can still be listed.
            int errors = 0;
            string fields = null;
            // This replaces the earlier handler. Each error adds to the count and captures the
            // field listing while the read is still in progress.
            bridge.ExceptionHandling.SetupExceptionHandler((handle, message) => { errors++; fields = serialization.OutputFieldsOfLastSerializable(); });
            // By now readPosition equals stream.Count, so every byte read fails.
            serialization.Deserialize(Handle(new Level()));
            Console.Write("monobehaviour serialization: reading past the end reported " + errors + " errors; " + fields);

            // The phone services, as the phone's player uses them.
            Phone.Run(bridge);

            // Releases only the handle from the start of Main; handles made by Handle are not
            // released here.
            bridge.GCHandles.Release(gcHandle);
            bridge.GCHandledObjects.FreeHandles();
            bridge.GCHandledObjects.FreeHandles();
            Console.WriteLine("handled objects after two sweeps: " + bridge.GCHandledObjects.AllocatedObjectCount);
        }
    }
}
