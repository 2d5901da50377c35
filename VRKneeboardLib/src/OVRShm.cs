/*
 * Shares a 64 MiB named memory map between processes, guarded by a named mutex: a header struct
 * sits at offset 0 and two bitmap slots follow at fixed offsets. Open creates or attaches to both,
 * resets the header only when this process made the mutex, and turns the view's base address into
 * one raw pointer per slot. Init brackets its header read and write with Lock and Unlock. SetBmp
 * copies pixels straight into a slot, and Close releases the view, pointers, mutex and map.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using log4net;

namespace VRKneeboardLib
{
    public class OVRShm
    {
        private readonly string ShmName = "VrkOvrShm";
        private readonly string ShmMtxName = "VrkOvrMtx";

        /// <summary>
        /// The 64 MiB must cover BmpOff plus NumOverlays slots: 1 + 2 × 31 = 63 MiB, which leaves 1
        /// MiB unused at the end.
        /// </summary>
        private const int ShmSize = 64 * 1024 * 1024;
        private const int BmpOff = 1024 * 1024;
        /// <summary>
        /// Slot i starts at BmpOff + i × BmpMaxSize, so slot 0 is at 1 MiB and slot 1 at 32 MiB.
        /// This is also the largest count SetBmp may copy.
        /// </summary>
        internal const int BmpMaxSize = 31 * 1024 * 1024;
        private const int NumOverlays = 2;

        /// <summary>
        /// These are addresses inside shmView and are valid only while that view is open, which is
        /// why Close clears them as it disposes the view.
        /// </summary>
        private IntPtr[] bmpPtr = new IntPtr[NumOverlays];

        [DllImport("kernel32.dll", EntryPoint = "CopyMemory")]
        static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        [DllImport("kernel32.dll", EntryPoint = "RtlZeroMemory")]
        static extern void ZeroMemory(IntPtr dest, IntPtr size);

        private MemoryMappedFile Shm;
        private Mutex ShmMtx;
        private MemoryMappedViewAccessor shmView;

        /// <summary>
        /// True only after an Open that made the mutex and so zeroed the header; false after
        /// attaching, after reopening or after a failure.
        /// </summary>
        public bool Created { get; private set; }
        public bool IsValid { get => Shm != null; }

        /// <summary>
        /// Sequential layout makes field order the byte order in the map, so adding, removing or
        /// reordering fields here or in ShmStruct moves every later offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct ShmKbStruct
        {
            public uint Idx;
            public uint Flags;                      // Enable 1<<0

            public const uint FLAGS_ENABLE = 1 << 0;

            public float Alpha;
            public float VRKWidth;
            public float VRK_OrientationW;
            public float VRK_OrientationX;
            public float VRK_OrientationY;
            public float VRK_OrientationZ;
            public float VRK_PositionX;
            public float VRK_PositionY;
            public float VRK_PositionZ;
            public uint BmpIdx;
            public uint Width;
            public uint Height;
            public uint Stride;
            public uint BmpSz;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct ShmStruct
        {
            public uint Idx;                        // Increment when any field is updated
            public uint Flags;                      // Enable 1<<0, Enable_hands 1<<2, Drop_depth 1<<3, APIs are 1<<28 thru 1<<31

            public const uint FLAGS_ENABLE = 1 << 0;
            public const uint FLAGS_RECENTER = 1 << 1;
            public const uint FLAGS_HANDS = 1 << 2;
            public const uint FLAGS_DROP_DEPTH = 1 << 3;

            public const uint FLAGS_API_VK = 1 << 28;
            public const uint FLAGS_API_GL = 1 << 29;
            public const uint FLAGS_API_D3D12 = 1 << 30;
            /// <summary>
            /// The u suffix is required: 1 &lt;&lt; 31 as an int is negative and cannot convert to
            /// a uint constant.
            /// </summary>
            public const uint FLAGS_API_D3D11 = 1u << 31;

            public ShmKbStruct KBData1;
            public ShmKbStruct KBData2;

            public uint HMD_Status;
            public float HMD_OrientationW;
            public float HMD_OrientationX;
            public float HMD_OrientationY;
            public float HMD_OrientationZ;
            public float HMD_PositionX;
            public float HMD_PositionY;
            public float HMD_PositionZ;

            public float LC_OrientationW;
            public float LC_OrientationX;
            public float LC_OrientationY;
            public float LC_OrientationZ;
            public float LC_PositionX;
            public float LC_PositionY;
            public float LC_PositionZ;
            public uint LC_Buttons;

            public float RC_OrientationW;
            public float RC_OrientationX;
            public float RC_OrientationY;
            public float RC_OrientationZ;
            public float RC_PositionX;
            public float RC_PositionY;
            public float RC_PositionZ;
            public uint RC_Buttons;

            public uint Hands_Status;
            public uint Hands_Timestamp;

            public float HandLeft_PositionX;
            public float HandLeft_PositionY;
            public float HandLeft_PositionZ;
            public float HandLeft_VelX;
            public float HandLeft_VelY;
            public float HandLeft_VelZ;
            public float HandLeft_OrientationW;
            public float HandLeft_OrientationX;
            public float HandLeft_OrientationY;
            public float HandLeft_OrientationZ;
            public float HandLeft_ThumbAngle;
            public float HandLeft_IndexAngle;
            public float HandLeft_MiddleAngle;
            public float HandLeft_RingAngle;
            public float HandLeft_PinkyAngle;

            public float HandRight_PositionX;
            public float HandRight_PositionY;
            public float HandRight_PositionZ;
            public float HandRight_VelX;
            public float HandRight_VelY;
            public float HandRight_VelZ;
            public float HandRight_OrientationW;
            public float HandRight_OrientationX;
            public float HandRight_OrientationY;
            public float HandRight_OrientationZ;
            public float HandRight_ThumbAngle;
            public float HandRight_IndexAngle;
            public float HandRight_MiddleAngle;
            public float HandRight_RingAngle;
            public float HandRight_PinkyAngle;
        }

        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The view is disposed before the pointers into it are cleared, then the mutex and the
        /// map. Null checks make a repeat call, or a call after a failed Open, do no further work.
        /// </summary>
        public void Close()
        {
            shmView?.Dispose();
            shmView = null;

            for (int i = 0; i < NumOverlays; i++)
                bmpPtr[i] = IntPtr.Zero;

            if(ShmMtx != null)
            {
                ShmMtx.Dispose();
                ShmMtx = null;
            }
            if (Shm != null)
            {
                Shm.Dispose();
                Shm = null;
            }
        }

        /// <summary>
        /// With create, the Mutex constructor grants initial ownership only when the mutex is new,
        /// so only the first opener holds it while resetting the header, and it releases it in
        /// finally. Without create, a missing mutex returns false and a missing map throws into the
        /// catch. An instance that is already open returns true at once with Created false.
        /// </summary>
        public bool Open(bool create = true)
        {
            bool mutexCreated = false;
            MemoryMappedFile shm = null;

            if (Shm != null)
            {
                Created = false;
                return true;
            }

            try
            {
                if (create)
                {
                    ShmMtx = new Mutex(true, ShmMtxName, out mutexCreated);
                    Created = mutexCreated;
                    shm = MemoryMappedFile.CreateOrOpen(ShmName, ShmSize);
                }
                else
                {
                    if (!Mutex.TryOpenExisting(ShmMtxName, out ShmMtx))
                        return false;
                    Created = false;
                    shm = MemoryMappedFile.OpenExisting(ShmName);
                }


                // The header is reset only when the mutex was newly created, while this process
                // still owns it; an attach leaves the header the creator and writers set.
                if(mutexCreated == true)
                {
                    MemoryMappedViewAccessor shmView = shm.CreateViewAccessor();

                    // A new struct is all zeros, so every header field is cleared, not only the
                    // ones assigned below.
                    ShmStruct shmStruct = new ShmStruct();
                    shmStruct.KBData1.Idx = 0;
                    shmStruct.Flags = 0;

                    shmStruct.KBData1.BmpIdx = 0;
                    shmStruct.KBData1.Flags = 0;

                    shmStruct.KBData2.Idx = 0;
                    shmStruct.KBData2.BmpIdx = 0;
                    shmStruct.KBData2.Flags = 0;

                    SetStruct(ref shmStruct, shmView);

                    shmView.Dispose();
                }

                Shm = shm;
                shmView = Shm.CreateViewAccessor();

                var viewBase = shmView.SafeMemoryMappedViewHandle.DangerousGetHandle();

                // With view base B, slot 0 is at B + 1048576 and slot 1 at B + 33554432.
                for (int i = 0; i < NumOverlays; i++)
                    bmpPtr[i] = new IntPtr(viewBase.ToInt64() + BmpOff + i * BmpMaxSize);

                return true;
            }
            catch(Exception e)
            {
                Created = false;
                Logger.Error(e);
            }
            finally
            {
                // Runs on both outcomes. The mutex is owned here only when it was created, so only
                // then is it released.
                if(mutexCreated == true)
                {
                    ShmMtx?.ReleaseMutex();
                }
            }

            // A failed attach keeps neither the mutex nor the map it opened.
            shm?.Dispose();
            // Close also resets the slot pointers and any view that was opened before the failure.
            Close();
            return false;
        }

        /// <summary>
        /// Does a read-modify-write of the header under the mutex. Flags is replaced, not combined,
        /// so earlier recenter, hands, depth and API bits are cleared, and one API bit is added for
        /// the four listed values; any other Api3D value leaves only the enable bit. For example,
        /// flags 0x0000000C with DX11 become 0x80000001.
        /// </summary>
        public ShmStruct Init(Api3D api)
        {
            Lock();

            ShmStruct data = new ShmStruct();
            GetStruct(ref data);
            data.Flags = ShmStruct.FLAGS_ENABLE;

            switch (api)
            {
                case Api3D.DX11:
                    data.Flags |= ShmStruct.FLAGS_API_D3D11;
                    break;
                case Api3D.DX12:
                    data.Flags |= ShmStruct.FLAGS_API_D3D12;
                    break;
                case Api3D.GL:
                    data.Flags |= ShmStruct.FLAGS_API_GL;
                    break;
                case Api3D.VK:
                    data.Flags |= ShmStruct.FLAGS_API_VK;
                    break;
            }

            data.Idx++;

            SetStruct(ref data);

            Unlock();

            return data;
        }

        /// <summary>
        /// CopyMemory checks no bounds, so Id must be 0 or 1, sz must be at most BmpMaxSize, and
        /// Open must have succeeded. No lock is taken here.
        /// </summary>
        internal void SetBmp(int Id, IntPtr scan, uint sz)
        {
            CopyMemory(bmpPtr[Id], scan, sz);
        }

        public void SetStruct(ref ShmStruct data)
        {
            SetStruct(ref data, shmView);
        }

        private static void SetStruct(ref ShmStruct data, MemoryMappedViewAccessor accessor)
        {
            accessor.Write(0, ref data);
        }

        /// <summary>
        /// Reads at offset 0 without locking; surround the call with Lock and Unlock to get a
        /// consistent snapshot.
        /// </summary>
        public void GetStruct(ref ShmStruct data)
        {
            shmView.Read(0, out data);
        }

        /// <summary>
        /// An AbandonedMutexException means the last owner ended without releasing. The wait still
        /// grants ownership, so the exception is logged and treated as locked, and Unlock is still
        /// needed.
        /// </summary>
        public bool Lock()
        {
            try
            {
                return ShmMtx.WaitOne();
            }
            catch (AbandonedMutexException e)
            {
                Logger.Error(e);
                return true;
            }
        }

        /// <summary>
        /// Returns false when ms passes without gaining ownership; a value of 0 polls once.
        /// </summary>
        public bool Lock(int ms)
        {
            try
            {
                return ShmMtx.WaitOne(ms);
            }
            catch (AbandonedMutexException e)
            {
                Logger.Error(e);
                return true;
            }
        }

        /// <summary>
        /// Waits zero time and releases at once, so true means the mutex was free, or already held
        /// by this thread, at that moment. The caller holds nothing afterwards.
        /// </summary>
        public bool TestLock()
        {
            if (ShmMtx.WaitOne(0))
            {
                ShmMtx.ReleaseMutex();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Call once per successful Lock, on the same thread; releasing a mutex that the thread
        /// does not own throws.
        /// </summary>
        public void Unlock()
        {
            ShmMtx.ReleaseMutex();
        }
    }
}
