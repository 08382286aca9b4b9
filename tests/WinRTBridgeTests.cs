/*
 * Drives the WinRT bridge through its IBridge services: GC handles and handle-owned objects,
 * marshalling, pinned arrays, the native function table, type information, exceptions, debug
 * output, assembly loading, serialization and phone utilities. All state is static: one bridge, a
 * byte list that the write and read callbacks share as a stream, a list of written instance ids
 * with a read cursor, and a map from id to object that the read and remap callbacks resolve.
 * Objects cross the bridge as long values: Handle creates a handle and converts it with
 * GetObjectGC, and Resolve reverses this with CreateGC and GetObject. The function table is filled
 * once after loading the engine assembly, and tests call its slots as unmanaged function pointers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using BridgeInterface;
using Xunit;

namespace Tests {
    // The bridge's services are static, so these tests share one bridge and run one after another.
    public unsafe class WinRTBridgeTests {
        public class Player : UnityEngine.MonoBehaviour { }
        /// <summary>
        /// Byte-backed enum whose type id is used to create an array of it.
        /// </summary>
        public enum Size : byte { Small, Large }
        /// <summary>
        /// One field of each kind the serializer is checked on: int, float, string, bool, a list of
        /// ints and an engine object reference.
        /// </summary>
        public class Level : UnityEngine.MonoBehaviour { public int score; public float speed; public string title; public bool open; public List<int> waves; public Player boss; }

        static readonly IBridge bridge = WinRTBridge.WinRTBridge.GetInstance();
        /// <summary>
        /// Bytes written by the Write callback are appended here, and Read copies them back
        /// starting at readPosition.
        /// </summary>
        static readonly List<byte> stream = new List<byte>();
        /// <summary>
        /// Instance ids recorded by WritePPtr, consumed in order through readInstance.
        /// </summary>
        static readonly List<int> instanceIds = new List<int>();
        /// <summary>
        /// Lets the read and remap callbacks turn an id into an object; Replace looks up id plus
        /// one, so the object at 7 is replaced by the one at 8.
        /// </summary>
        static readonly Dictionary<int, object> objectsById = new Dictionary<int, object>();
        static int readPosition, readInstance;

        static long Handle(object o) { return bridge.GCHandles.GetObjectGC(bridge.GCHandles.Create(o)); }
        static object Resolve(long handle) { return bridge.GCHandles.GetObject(bridge.GCHandles.CreateGC(handle)); }

        /// <summary>
        /// Declared after bridge because static initializers run in text order and CreateTable
        /// needs the bridge.
        /// </summary>
        static readonly IntPtr* table = CreateTable();

        // Each test starts on an empty native stream.
        public WinRTBridgeTests() { stream.Clear(); instanceIds.Clear(); readPosition = readInstance = 0; }

        static IntPtr* CreateTable() {
            bridge.Utils.LoadAssemblies("UnityEngine.dll");
            // The table lives in unmanaged memory, sized for 25 pointers, so the bridge can write
            // function pointers into it by address.
            var table = (IntPtr*)Marshal.AllocHGlobal(25 * IntPtr.Size);
            bridge.MethodTools.InitializeFunctionTable((long)table);
            return table;
        }

        /// <summary>
        /// These callbacks are static and UnmanagedCallersOnly so their addresses can be taken as
        /// unmanaged function pointers and handed to the bridge.
        /// </summary>
        [UnmanagedCallersOnly] static void Align() { }
        [UnmanagedCallersOnly] static void IgnoreStruct(long ptr) { }
        [UnmanagedCallersOnly] static void WritePPtr(int instanceID) { instanceIds.Add(instanceID); }
        [UnmanagedCallersOnly] static long ReadPPtr() { return ReadObject(); }
        [UnmanagedCallersOnly] static long Remap(int oldInstanceId) { return Replace(oldInstanceId); }
        [UnmanagedCallersOnly] static void Write(long ptr, int size) { WriteBytes(ptr, size); }
        [UnmanagedCallersOnly] static void Read(long ptr, int size) { ReadBytes(ptr, size); }
        /// <summary>
        /// Each call consumes the next recorded id, so objects must be read in the order they were
        /// written.
        /// </summary>
        static long ReadObject() { return Handle(objectsById[instanceIds[readInstance++]]); }
        static long Replace(int oldInstanceId) { return Handle(objectsById[oldInstanceId + 1]); }
        /// <summary>
        /// Copies size bytes from native memory onto the end of the stream.
        /// </summary>
        static void WriteBytes(long ptr, int size) { var b = new byte[size]; Marshal.Copy((IntPtr)ptr, b, 0, size); stream.AddRange(b); }
        /// <summary>
        /// Copies the next size bytes into native memory and advances readPosition; reading past
        /// what was written makes Marshal.Copy throw.
        /// </summary>
        static void ReadBytes(long ptr, int size) { Marshal.Copy(stream.ToArray(), readPosition, (IntPtr)ptr, size); readPosition += size; }

        [Fact]
        public void GCHandlesResolveTheirObjectAndZeroStandsForNone() {
            var player = new Player();
            long handle = bridge.GCHandles.Create(player);
            Assert.Same(player, bridge.GCHandles.GetObject(handle));
            // Converting the handle to its GC form and back reaches the same object.
            Assert.Same(player, Resolve(bridge.GCHandles.GetObjectGC(handle)));
            bridge.GCHandles.Release(handle);
            // Releasing 0 must not throw and GetObject(0) gives null, so zero means no object.
            bridge.GCHandles.Release(0);
            Assert.Null(bridge.GCHandles.GetObject(0));
        }

        [Fact]
        public void HandledObjectsAreSweptAfterTwoUnreferencedPasses() {
            // Two sweeps first settle objects left by earlier tests so the count starts from a
            // steady value.
            bridge.GCHandledObjects.FreeHandles();
            bridge.GCHandledObjects.FreeHandles();
            int before = bridge.GCHandledObjects.AllocatedObjectCount;
            // Handle allocates one handled object for the boxed true; the handle -1 is converted
            // to false.
            Assert.True(bridge.GCHandledObjects.ConvertObjectToBool(Handle(true)));
            Assert.False(bridge.GCHandledObjects.ConvertObjectToBool(-1));
            Assert.Equal(before + 1, bridge.GCHandledObjects.AllocatedObjectCount);
            // One sweep leaves the unreferenced object in place; only the second removes it and
            // restores the count.
            bridge.GCHandledObjects.FreeHandles();
            Assert.Equal(before + 1, bridge.GCHandledObjects.AllocatedObjectCount);
            bridge.GCHandledObjects.FreeHandles();
            Assert.Equal(before, bridge.GCHandledObjects.AllocatedObjectCount);
        }

        [Fact]
        public void MarshallingMovesNativePointersAndReportsUnknownTypes() {
            var rectOffset = new UnityEngine.RectOffset();
            // The value stored into the first field comes back unchanged.
            bridge.Marshalling.MarshalNativePtrIntoFirstField(rectOffset, 0x1234);
            Assert.Equal(0x1234, bridge.Marshalling.MarshalFirstFieldIntoNativePtr(rectOffset));

            string reported = null;
            bridge.ExceptionHandling.SetupExceptionHandler((handle, message) => reported = message);
            // A type with no pointer field gives 0 and reports through the exception handler
            // instead of throwing.
            Assert.Equal(0, bridge.Marshalling.MarshalFirstFieldIntoNativePtr("no pointer field"));
            Assert.Contains("MarshalFirstFieldIntoNativePtr type: System.String", reported);

            // Builds a parameter from native values and returns its handle; the name and the float
            // land in m_Name and m_DefaultFloat.
            var parameter = (UnityEngine.AnimatorControllerParameter)Resolve(bridge.Marshalling.MarshallNativeMonoAnimatorControllerParameterTo("Speed", 1, 2.5f, 3, true));
            Assert.Equal("Speed", parameter.m_Name);
            Assert.Equal(2.5f, parameter.m_DefaultFloat);
        }

        [Fact]
        public void PinnedArraysWrapNativeArraysAndArrayToolsReachTheirElements() {
            // Wraps a managed array; its handle then works with ArrayTools like any other array.
            IScriptingPinnedArray pinned = bridge.CreateArrayFromNativeArray(new object[] { "a", 2 });
            Assert.Equal(2, pinned.Length);
            Assert.Equal(2, pinned.GetValue(1));
            long array = Handle(pinned);
            Assert.Equal("a", bridge.ArrayTools.GetArrayStringValue(array, 0));
            Assert.Equal(2, Resolve(bridge.ArrayTools.GetArrayValue(array, 1)));

            // The table slot gives the enum's type id, from which a two-element array of that type
            // is created.
            long sizes = bridge.ObjectInstantiation.CreateArray(((delegate* unmanaged<long, int>)table[19])(Handle(Size.Large)), 2);
            Assert.Equal(2, bridge.ArrayTools.GetArrayLength(sizes));
        }

        [Fact]
        public void MethodToolsTableReachesTypeIdsAndObjectCreation() {
            // Each slot is cast to the signature the test expects there; a wrong index or
            // signature would call another function with mismatched arguments.
            var getObjectTypeId = (delegate* unmanaged<long, int>)table[19];
            var createObjectFromTypeId = (delegate* unmanaged<int, long>)table[22];
            var gatherTypeInfo = (delegate* unmanaged<int, IntPtr, void>)table[21];
            int typeId = getObjectTypeId(Handle(new Player()));
            // Two different Player objects give the same id, so ids belong to the type, not the
            // object.
            Assert.Equal(typeId, getObjectTypeId(Handle(new Player())));
            Assert.IsType<Player>(Resolve(createObjectFromTypeId(typeId)));

            // gatherTypeInfo fills two string pointers: the type name including its declaring
            // class, then the namespace.
            var info = stackalloc IntPtr[2];
            gatherTypeInfo(typeId, (IntPtr)info);
            Assert.Equal("WinRTBridgeTests+Player", Marshal.PtrToStringUni(info[0]));
            Assert.Equal("Tests", Marshal.PtrToStringUni(info[1]));
        }

        [Fact]
        public void TypeInformationAndInstantiationKeepVectorsApartFromRankOneArrays() {
            var getObjectTypeId = (delegate* unmanaged<long, int>)table[19];
            var getSystemTypeHandle = (delegate* unmanaged<int, long>)table[18];
            int intTypeId = getObjectTypeId(Handle(5));
            // Rank 1 yields the vector type int[] and rank 2 the two-dimensional int[,]; each type
            // id is turned back into a Type to compare.
            Assert.Equal(typeof(int[]), Resolve(getSystemTypeHandle(bridge.TypeInformation.MakeArrayType(intTypeId, 1))));
            Assert.Equal(typeof(int[,]), Resolve(getSystemTypeHandle(bridge.TypeInformation.MakeArrayType(intTypeId, 2))));

            // A 2 by 3 array reports 6 elements; flat index 4 is 1 times 3 plus 1, so row 1,
            // column 1 in row-major order, which the typed read confirms.
            long array = bridge.ObjectInstantiation.CreateArray2D(intTypeId, 2, 3);
            Assert.Equal(6, bridge.ArrayTools.GetArrayLength(array));
            bridge.ArrayTools.SetArrayValue(array, 4, Handle(7));
            Assert.Equal(7, Resolve(bridge.ArrayTools.GetArrayValue(array, 4)));
            Assert.Equal(7, ((int[,])bridge.ArrayTools.GetArrayObject(array))[1, 1]);
            // A handle of -1 passes through unchanged.
            Assert.Equal(-1, bridge.TypeInformation.CastObjectToArray(-1));
        }

        [Fact]
        public void ExceptionsAreRaisedDescribedAndReported() {
            // Kind 0 throws UnityException; the call with kind 1 must return normally for the test
            // to go on.
            Assert.Throws<UnityEngine.UnityException>(() => bridge.ExceptionHandling.RaiseException(0, "generic"));
            bridge.ExceptionHandling.RaiseException(1, "no such kind");

            // A real exception is described as its type name, a colon and its message.
            Assert.Equal("InvalidOperationException: made here", bridge.ExceptionHandling.GetExceptionDescription(Handle(new InvalidOperationException("made here"))).condition);
            string reported = null;
            bridge.ExceptionHandling.SetupExceptionHandler((handle, message) => reported = message);
            // A value that is not an exception gets "<Unknown>" as its file and reports the call
            // to the handler.
            Assert.Equal("<Unknown>", bridge.ExceptionHandling.GetExceptionDescription(Handle("not an exception")).file);
            Assert.Contains("GetExceptionDescription(", reported);
        }

        [Fact]
        public void DebugOutputWritesToTheTraceListeners() {
            var written = new StringWriter();
            var listener = new TextWriterTraceListener(written);
            // The listener is removed right after logging so later trace output is not captured.
            Trace.Listeners.Add(listener);
            bridge.DebugOutput.Log("from the bridge");
            Trace.Listeners.Remove(listener);
            Assert.Contains("from the bridge", written.ToString());
        }

        [Fact]
        public void AssemblyProviderAndUtilsLoadTheEngineAndCompareObjects() {
            // A missing assembly in a newline-separated list still returns 0 with no error; null
            // also returns 0 but sets LoadAssembliesError.
            Assert.Equal(0, bridge.Utils.LoadAssemblies("UnityEngine.dll\nMissing.dll"));
            Assert.Null(bridge.Utils.LoadAssembliesError);
            Assert.Equal(0, bridge.Utils.LoadAssemblies(null));
            Assert.Contains("Failed to load assemblies", bridge.Utils.LoadAssembliesError);

            Assert.True(bridge.Utils.IsPlatformInvokeSupported());
            var player = new Player();
            // Two handles to the same object compare equal, and handles to different players do
            // not.
            Assert.True(bridge.Utils.CompareObjects(Handle(player), Handle(player)));
            Assert.False(bridge.Utils.CompareObjects(Handle(player), Handle(new Player())));
            string text = null;
            // An empty GUIContent hands "(Null)" as its text to the callback.
            bridge.Utils.ScriptingGUIContentToTempNative(new UnityEngine.GUIContent(), (t, tooltip, image) => text = t);
            Assert.Equal("(Null)", text);
        }

        [Fact]
        public void SerializationRoundTripsThroughNativeCallbacks() {
            // Ids 7 and 8 map to two players, so remapping the player with id 7 yields the one at
            // 8.
            var player = new Player { m_InstanceID = 7 };
            objectsById[7] = player;
            objectsById[8] = new Player { m_InstanceID = 8 };
            // All the remaining callback slots point at IgnoreStruct.
            long ignore = (long)(delegate* unmanaged<long, void>)&IgnoreStruct;
            // Writer, reader and remapper get the raw addresses of the static callbacks; the
            // writer appends to stream and the reader consumes it in the same order.
            bridge.SetupSerializationWriter((long)(delegate* unmanaged<void>)&Align, (long)(delegate* unmanaged<long, int, void>)&Write, (long)(delegate* unmanaged<int, void>)&WritePPtr, ignore, ignore, ignore, ignore);
            bridge.SetupSerializationReader((long)(delegate* unmanaged<void>)&Align, (long)(delegate* unmanaged<long, int, void>)&Read, (long)(delegate* unmanaged<long>)&ReadPPtr, ignore, ignore, ignore, ignore);
            bridge.SetupSerializationRemapper((long)(delegate* unmanaged<int, long>)&Remap);

            var writer = UnityEngine.Serialization.SerializedStateWriter.Instance;
            writer.WriteInt32(1234);
            writer.WriteString("level");
            writer.WriteUnityEngineObject(player);
            var reader = UnityEngine.Serialization.SerializedStateReader.Instance;
            // Reads follow the write order of int, string, object; the object comes back by its
            // id, recorded by WritePPtr and returned through ReadPPtr.
            Assert.Equal(1234, reader.ReadInt32());
            Assert.Equal("level", reader.ReadString());
            Assert.Same(player, reader.ReadUnityEngineObject());
            Assert.Same(objectsById[8], UnityEngine.Serialization.PPtrRemapper.Instance.GetNewInstanceToReplaceOldInstance(player));
            // A value that is not an engine object gets null from the remapper.
            Assert.Null(UnityEngine.Serialization.PPtrRemapper.Instance.GetNewInstanceToReplaceOldInstance("not an engine object"));
        }

        [Fact]
        public void MonoBehaviourFieldsRoundTripRemapAndAreListedWhenReadingFails() {
            IMonoBehaviourSerialization serialization = bridge.MonoBehaviourSerialization;
            // Managed delegates take the place of function pointers here; the align argument is
            // ignored and the other three callbacks are null.
            serialization.SetNativeWriter(bridge.CreateSerializationWriter((ptr, size, align) => WriteBytes(ptr, size), instanceIds.Add, null, null, null));
            serialization.SetNativeReader(bridge.CreateSerializationReader((ptr, size, align) => ReadBytes(ptr, size), ReadObject, null, null, null));
            serialization.SetNativeRemapper(Replace);
            objectsById[20] = new Player { m_InstanceID = 20 };
            objectsById[21] = new Player { m_InstanceID = 21 };
            // Serializing sends each Level field through the writer, and boss as its instance id
            // 20.
            serialization.Serialize(Handle(new Level { score = 3, speed = 1.5f, title = "cave", open = true, waves = new List<int> { 4, 5 }, boss = (Player)objectsById[20] }));

            var level = new Level();
            // Reads the stream back into a fresh Level in the same field order.
            serialization.Deserialize(Handle(level));
            Assert.Equal((3, 1.5f, "cave", true), (level.score, level.speed, level.title, level.open));
            Assert.Equal(new List<int> { 4, 5 }, level.waves);
            Assert.Same(objectsById[20], level.boss);
            // Remap swaps boss from id 20 to 21 through Replace.
            serialization.Remap(Handle(level));
            Assert.Same(objectsById[21], level.boss);

            var listed = new List<string>();
            // Each reported error makes the handler record the field listing of the object being
            // read.
            bridge.ExceptionHandling.SetupExceptionHandler((handle, message) => listed.Add(serialization.OutputFieldsOfLastSerializable()));
            // The stream was already consumed, so reading another Level fails; six reports are
            // expected, matching the six fields, and the first names score.
            serialization.Deserialize(Handle(new Level()));
            Assert.Equal(6, listed.Count);
            Assert.Contains("   System.Int32 score", listed[0]);
            // After those failures the listing comes back empty.
            Assert.Equal("", serialization.OutputFieldsOfLastSerializable());
        }

        [Fact]
        public void PhoneKeyboardTakesTypedTextAndGeolocatorCallsBothCallbacks() {
            // The keyboard adds a TextBox to the bridge's control; typing into it updates
            // keyboard.Text, and Hide removes it again.
            var grid = new System.Windows.Controls.DrawingSurfaceBackgroundGrid();
            bridge.Control = grid;
            IWP8Keyboard keyboard = bridge.WP8Utility.CreateKeyboard();
            keyboard.Show("abc", WP8KeyboardType.Default, false, false, false);
            ((System.Windows.Controls.TextBox)grid.Children[0]).Text = "abcd";
            Assert.Equal("abcd", keyboard.Text);
            keyboard.Hide();
            Assert.False(keyboard.IsActive);
            Assert.Empty(grid.Children);

            var calls = new List<string>();
            // SetupGeolocator calls the enable callback and then the position callback, once each
            // and in that order, with a non-null position.
            bridge.WP8Utility.SetupGeolocator(enable => calls.Add("enabled " + enable), (geolocator, position) => calls.Add("position " + (position != null)));
            Assert.Equal(new[] { "enabled True", "position True" }, calls);
        }
    }
}
