/*
 * Gives managed objects 64-bit numeric handles by storing them in blocks of 2048 slots, adding a
 * block whenever all existing ones are full. Each slot has a reference count in an int array that
 * is pinned per block. GetPointerToReferences exposes that array's address, and the Interlocked
 * reads treat the counts as values that can change outside the locks. A handle packs the block and
 * slot into its low 32 bits and the object's identity hash into its high 32 bits, and lookup
 * checks the hash. A slot at the base count of 1 is freed by FreeGCHandledObject at once, or by
 * the second of two back-to-back FreeHandles passes. -1 means null throughout.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace WinRTBridge
{
    public sealed class GCHandledObjects : BridgeInterface.IGCHandledObjects
    {
        internal class Block
        {
            /// <summary>
            /// 11 bits give 2048 slots per block, and the mask is 2047.
            /// </summary>
            public const int kMaxHandlesShift = 11;
            public const int kMaxHandlesPerBlock = 1 << kMaxHandlesShift;
            public const int kHandleMask = (1 << kMaxHandlesShift) - 1;
            /// <summary>
            /// A count of exactly this value means only this table holds the slot; a retained
            /// allocation starts one higher.
            /// </summary>
            public const int kObjectAllocateOnlyByGCHandledObjects = 1;

            /// <summary>
            /// Pins _handlesReferenceCount at a fixed address for the block's lifetime; the
            /// finalizer releases it.
            /// </summary>
            private GCHandle _handleToReferences;
            private object[] _handles = new object[kMaxHandlesPerBlock];
            private int[] _handlesReferenceCount = new int[kMaxHandlesPerBlock];
            private int _freeHandlesCount;
            private int _cachedNextFreeHandle;
            /// <summary>
            /// Counts back-to-back FreeHandles passes that found the slot at the base count.
            /// </summary>
            private int[] _handlesPendingForDeletionFrameCount = new int[kMaxHandlesPerBlock];

            public Block()
            {
                _handleToReferences = GCHandle.Alloc(_handlesReferenceCount, GCHandleType.Pinned);
                _freeHandlesCount = kMaxHandlesPerBlock;
                _cachedNextFreeHandle = 0;
            }

            ~Block()
            {
                _handleToReferences.Free();
            }

            public IntPtr PtrToReferences { get { return _handleToReferences.AddrOfPinnedObject(); } }

            /// <summary>
            /// Scans for an empty slot starting at the cached position and wraps around. Example:
            /// if the cache is 2047 and that slot is taken, slot 0 is checked next. Returns -1 when
            /// the block is full. The cache is not advanced after a slot is taken, so the next call
            /// first skips over that slot.
            /// </summary>
            public int AllocateHandle(object o, bool retain)
            {
                lock (this)
                {
                    if (_freeHandlesCount == 0)
                        return -1;

                    int j;
                    for (j = 0; j < kMaxHandlesPerBlock; ++j)
                    {
                        if ((_handles[_cachedNextFreeHandle])  == null)
                            break;

                        _cachedNextFreeHandle = (_cachedNextFreeHandle + 1) % kMaxHandlesPerBlock;
                    }

                    int next = _cachedNextFreeHandle;

                    if ((_handles[next]) != null || _handlesReferenceCount[next] >= kObjectAllocateOnlyByGCHandledObjects)
                        ExceptionHandling.HandleException(new Exception("GCHandledObjects::AllocateHandle failed to find free handle"));

                    _handles[next] = o;
                    // A retained slot starts at 2, so FreeHandles and FreeHandle leave it alone
                    // until its count drops back to 1.
                    _handlesReferenceCount[next] = kObjectAllocateOnlyByGCHandledObjects + (retain ? 1 : 0);
                    // Resets the pending counter so the new object does not take over its previous
                    // occupant's progress toward release.
                    _handlesPendingForDeletionFrameCount[next] = 0;

                    _freeHandlesCount--;

                    return next;
                }
            }

            /// <summary>
            /// Frees the slot at once, but only when its count is exactly 1. A higher count leaves
            /// the slot untouched and reports nothing. The CompareExchange swaps 1 for 1, so it is
            /// an atomic read that never changes the count.
            /// </summary>
            public void FreeHandle(int handleId)
            {
                lock (this)
                {
                    if (Interlocked.CompareExchange(ref _handlesReferenceCount[handleId], kObjectAllocateOnlyByGCHandledObjects, kObjectAllocateOnlyByGCHandledObjects) == kObjectAllocateOnlyByGCHandledObjects)
                    {
                        if (_handles[handleId] != null)
                        {
                            Interlocked.Exchange(ref _handlesReferenceCount[handleId], 0);
                            _handles[handleId] = null;
                            _freeHandlesCount++;
                        }
                        else
                        {
                            ExceptionHandling.HandleException(new Exception("Trying to free freed object."));
                        }
                    }
                }
            }

            /// <summary>
            /// A slot found at count 1 has its pending counter raised and is freed once the counter
            /// exceeds 1, which is on the second back-to-back pass. Example: a handle made between
            /// passes survives pass one (pending 1) and is freed on pass two (pending 2). Any pass
            /// that sees another count, including 0 for an empty slot, resets the counter.
            /// </summary>
            public void FreeHandles()
            {
                // A block with no occupied slots returns without taking the lock.
                if (_freeHandlesCount == kMaxHandlesPerBlock)
                    return;

                lock (this)
                {
                    for (int i = 0; i < kMaxHandlesPerBlock; ++i)
                    {
                        if (Interlocked.CompareExchange(ref _handlesReferenceCount[i], kObjectAllocateOnlyByGCHandledObjects, kObjectAllocateOnlyByGCHandledObjects) == kObjectAllocateOnlyByGCHandledObjects)
                        {
                            _handlesPendingForDeletionFrameCount[i]++;

                            if (_handles[i] != null && (_handlesPendingForDeletionFrameCount[i] > 1))
                            {
                                Interlocked.Exchange(ref _handlesReferenceCount[i], 0);
                                _handles[i] = null;
                                _freeHandlesCount++;
                            }
                        }
                        else
                        {
                            _handlesPendingForDeletionFrameCount[i] = 0;
                        }
                    }
                }
            }

            public int FreeHandleCount { get { return _freeHandlesCount; } }

            /// <summary>
            /// These return the block's own arrays rather than copies.
            /// </summary>
            public object[] Handles { get { return _handles; } }

            public int[] HandlesReferenceCount { get { return _handlesReferenceCount; } }

            /// <summary>
            /// Checks that no count is negative, that no more slots are counted than are occupied,
            /// and that the number of occupied slots equals 2048 minus the free count. Any failure
            /// is reported to the handler, not thrown.
            /// </summary>
            public void Validate()
            {
                int handleCount = 0;
                int referenceCount = 0;

                for (int i = 0; i < kMaxHandlesPerBlock; ++i)
                {
                    if (_handles[i] != null)
                        handleCount++;
                    if (_handlesReferenceCount[i] < 0)
                        ExceptionHandling.HandleException(new Exception("Impossible"));
                    if (_handlesReferenceCount[i] >= 1)
                        referenceCount++;
                }

                if (referenceCount > handleCount)
                    ExceptionHandling.HandleException(new Exception("Impossible"));

                if (handleCount != kMaxHandlesPerBlock - _freeHandlesCount)
                    ExceptionHandling.HandleException(new Exception("Impossible"));
            }
        }
        /// <summary>
        /// Each constructor sets _instance and adds one more block to the shared static list.
        /// </summary>
        private static GCHandledObjects _instance;
        private static List<Block> _blocks = new List<Block>();

        public GCHandledObjects()
        {
            _instance = this;
            lock (_blocks)
            {
                _blocks.Add(new Block());
            }
        }

        public long GetPointerToReferences(int blockId)
        {
            lock (_blocks)
            {
                if (blockId >= _blocks.Count)
                {
                    ExceptionHandling.HandleException(new Exception("Requested in correct block " + blockId + ", max blocks " + _blocks.Count));
                }
                return _blocks[blockId].PtrToReferences.ToInt64();
            }
        }

        public bool ConvertObjectToBool(long handleId)
        {
            if (handleId == -1)
                return false;

            object o = GCHandleToObject(handleId);

            return (bool)o;
        }

        /// <summary>
        /// Bits 0–10 hold the slot, bits 11–31 the block and bits 32–63 the identity hash. Example:
        /// block 2, slot 5 and hash 0x1234 give 0x0000123400001005.
        /// </summary>
        static long GenerateHandleIdDbg(int blockId, int objectHandleIdInBlock, object o)
        {
            long id = (blockId << Block.kMaxHandlesShift) | (long)(objectHandleIdInBlock);
            int hashcode = RuntimeHelpers.GetHashCode(o);
            id |= ((long)hashcode) << 32;
            return id;
        }

        public static long ObjectToGCHandle(object o)
        {
            return ObjectToGCHandle(o, false);
        }

        public static long ObjectToGCHandleRetain(object o)
        {
            return ObjectToGCHandle(o, true);
        }

        /// <summary>
        /// The first block with a free slot wins, so lower blocks fill first. A new block is
        /// appended only when every block is full.
        /// </summary>
        private static long ObjectToGCHandle(object o, bool retain)
        {
            if (o == null)
                return -1;

            lock (_blocks)
            {
                for (int i = 0; i < _blocks.Count; ++i)
                {
                    if (_blocks[i].FreeHandleCount > 0)
                    {
                        return GenerateHandleIdDbg(i, _blocks[i].AllocateHandle(o, retain), o);
                    }
                }

                Block newBlock = new Block();
                // The new block's index is the current count, because it is added right after.
                long newId = GenerateHandleIdDbg(_blocks.Count, newBlock.AllocateHandle(o, retain), o);

                _blocks.Add(newBlock);
                return newId;
            }
        }

        public static void FreeGCHandledObject(long handleId)
        {
            if (handleId == -1)
                return;
            // The hash half is masked off, and only the block and slot are used; the slot is freed
            // only if its count is exactly 1.
            long id = handleId & 0x00000000ffffffff;

            int blockId = (int)(id >> Block.kMaxHandlesShift);
            int objectHandleIdInBlock = (int)(id & Block.kHandleMask);

            _blocks[blockId].FreeHandle(objectHandleIdInBlock);
        }

        public static object GCHandleToObject(long handleId)
        {
            if (handleId == -1)
                return null;

            int hashcode = (int)((handleId) >> 32);
            long id = handleId & 0x00000000ffffffff;

            int blockId = (int)(id >> Block.kMaxHandlesShift);
            int objectHandleIdInBlock = (int)(id & Block.kHandleMask);

            object o;

            lock (_blocks)
            {
                o = _blocks[blockId].Handles[objectHandleIdInBlock];
            }

            // A slot that was freed and reused by another object gives a different hash, which is
            // reported through the exception handler.
            if (hashcode != RuntimeHelpers.GetHashCode(o))
                ExceptionHandling.HandleException(new Exception("Incorrect hashcode"));

            return o;
        }

        /// <summary>
        /// Gives back the array inside a ScriptingPinnedArray and returns any other object as it
        /// is.
        /// </summary>
        public static object GCHandleToPinnedArrayObject(long handleId)
        {
            if (handleId == -1)
                return null;

            object potentialArrayObject = GCHandleToObject(handleId);
            if (potentialArrayObject is ScriptingPinnedArray)
                return ((ScriptingPinnedArray)potentialArrayObject).ArrayObject;
            return potentialArrayObject;
        }

        public static long ArrayToGCHandle(object o)
        {
            if (o == null)
                return -1;

            // The handle refers to a new ScriptingPinnedArray wrapper, which is the form
            // ArrayTools expects, and not to the raw array.
            return ObjectToGCHandle(new ScriptingPinnedArray(o));
        }

        public int BlockCount
        {
            get
            {
                lock (_blocks)
                {
                    return _blocks.Count;
                }
            }
        }

        /// <summary>
        /// Runs one pass on every block, advancing each slot's two-pass counter.
        /// </summary>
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
        /// Sums the occupied slots. Example: two blocks with 2000 and 48 free give 48 + 2000 =
        /// 2048.
        /// </summary>
        public int AllocatedObjectCount
        {
            get
            {
                int allocatedCount = 0;
                lock (_blocks)
                {
                    for (int iBlock = 0; iBlock < _blocks.Count; ++iBlock)
                    {
                        allocatedCount += Block.kMaxHandlesPerBlock - _blocks[iBlock].FreeHandleCount;
                    }
                }
                return allocatedCount;
            }
        }

        public void ValidateBlocks()
        {
            lock (_blocks)
            {
                for (int iBlock = 0; iBlock < _blocks.Count; ++iBlock)
                {
                    _blocks[iBlock].Validate();
                }
            }
        }

        /// <summary>
        /// Compares the caller's view of a handle (block, slot, count, 32-bit pointer to the
        /// counts, hash) with the managed state. Each mismatch is thrown here and reported through
        /// the handler.
        /// </summary>
        public void ValidateObject(long handleId, int blockId, int handleIdInBlock, int referenceCount, int ptrToReferences)
        {
            try
            {
                int hashcode = (int)((handleId) >> 32);
                long id = handleId & 0x00000000ffffffff;

                int iBlockId = (int)(id >> Block.kMaxHandlesShift);
                int iObjectHandleIdInBlock = (int)(id & Block.kHandleMask);

                if (iBlockId != blockId)
                    throw new Exception("ValidateObject: blockId");
                if (iObjectHandleIdInBlock != handleIdInBlock)
                    throw new Exception("ValidateObject: handleIdInBlock");

                Block block;

                lock (_blocks)
                {
                    block = _blocks[blockId];
                }

                int iReferenceCount = block.HandlesReferenceCount[handleIdInBlock];

                if (referenceCount != iReferenceCount)
                    throw new Exception("ValidateObject: referenceCount");

                if (ptrToReferences != block.PtrToReferences.ToInt32())
                    throw new Exception("ValidateObject: ptrToReferences");

                object o = block.Handles[iObjectHandleIdInBlock];

                if (hashcode != RuntimeHelpers.GetHashCode(o))
                    throw new Exception("ValidateObject: Incorrect hashcode");
            }
            catch (Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }
        }

        /// <summary>
        /// Runs only one FreeHandles pass, so a slot at count 1 that no earlier pass had seen is
        /// still counted as allocated. If the leak check throws, the blocks are not reset.
        /// Otherwise every block is dropped and one empty block replaces them, so handles issued
        /// earlier no longer resolve to their objects.
        /// </summary>
        public void FreeAllBlocks(bool checkForLeaks)
        {
            try
            {
                FreeHandles();

                if (checkForLeaks)
                {
                    int freeCount = AllocatedObjectCount;

                    if (freeCount > 0)
                        throw new Exception("There were still " + freeCount + " allocated objects.");
                }

                lock (_blocks)
                {
                    _blocks.Clear();
                    _blocks.Add(new Block());
                }
            }
            catch(Exception ex)
            {
                ExceptionHandling.HandleException(ex);
            }
        }
    }
}
