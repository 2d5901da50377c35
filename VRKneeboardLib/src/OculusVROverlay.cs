using log4net;
using OpenTK;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using static VRKneeboardLib.OVRShm;

namespace VRKneeboardLib
{
    /// <summary>
    /// The overlay of VR mode "OculusVR". It draws nothing itself: it drives the Oculus overlay
    /// process through the shared memory of OVRShm, overlay Id 0 through KBData1 and Id 1 through
    /// KBData2.
    /// </summary>
    public class OculusVROverlay : VROverlay
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One shared memory per process. Init opens it, possibly before any overlay exists.
        /// </summary>
        private static readonly OVRShm _Shm = new OVRShm();
        private static string _CmdLine = "";
        /// <summary>
        /// A single static thread drives all overlays. It is started once and stopped with the last
        /// active kneeboard.
        /// </summary>
        private static Thread _OvlThread = null;
        private static bool _QuitOvlThread;

        private delegate bool ShmUpdate(ref ShmStruct data);
        private delegate void KbUpdate(ref ShmKbStruct kb);

        /// <summary>
        /// Mirrored into the header flags FLAGS_HANDS and FLAGS_DROP_DEPTH by the overlay thread.
        /// </summary>
        public static bool HandsEnabled { get; set; }
        public static bool DropDepth { get; set; }

        /// <summary>
        /// The overlay process applies the alpha of the block; brightness stays in software.
        /// </summary>
        public OculusVROverlay() : base(false, true)
        {
        }

        /// <summary>
        /// Opens (or creates) the shared memory and sets it up for the graphics API. cmdLine is the
        /// program to start on Launch with its arguments, or empty.
        /// </summary>
        public static bool Init(string cmdLine, Api3D api)
        {
            _CmdLine = cmdLine;

            if (!_Shm.Open())
            {
                Logger.Error("Unable to open the Oculus shared memory");
                return false;
            }

            _Shm.Init(api);
            return true;
        }

        public override bool Probe()
        {
            return _Shm.IsValid;
        }

        protected override bool StartOverlayInt()
        {
            lock (_managerLockObj)
            {
                if (!Probe())
                {
                    Logger.Error("VR not available");
                    return false;
                }

                var pos = Position;
                var rot = Rotation;
                UpdateBlock((ref ShmKbStruct kb) =>
                {
                    kb.Flags |= ShmKbStruct.FLAGS_ENABLE;
                    kb.VRKWidth = DefaultWidth;
                    kb.Alpha = DefaultAlpha;
                    SetPose(ref kb, pos, rot);
                });

                Visible = true;
                // Both last-states are set to the opposite of the current ones. The first loop
                // pass then sees a change and applies focus size and alpha at once.
                _lastFocused = !IsFocused;
                _lastVisible = !Visible;

                CheckAndStartThread();
            }
            return true;
        }

        /// <summary>
        /// Starts the command line given to Init: the path through ".exe" is the program, the rest
        /// its arguments.
        /// </summary>
        protected override bool LaunchOverlayInt()
        {
            if (string.IsNullOrWhiteSpace(_CmdLine))
            {
                return true;
            }

            try
            {
                int idx = _CmdLine.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                int end = idx < 0 ? _CmdLine.Length : idx + 4;
                Process.Start(new ProcessStartInfo(_CmdLine.Substring(0, end).Trim(), _CmdLine.Substring(end).Trim()));
                return true;
            }
            catch (Exception e)
            {
                Logger.Error("Unable to start " + _CmdLine, e);
                return false;
            }
        }

        public override void Recenter()
        {
            UpdateShm((ref ShmStruct data) =>
            {
                data.Flags |= ShmStruct.FLAGS_RECENTER;
                return true;
            });
        }

        protected override void StopOverlayInt()
        {
            lock (_managerLockObj)
            {
                UpdateBlock((ref ShmKbStruct kb) => kb.Flags &= ~ShmKbStruct.FLAGS_ENABLE);
                CheckAndStopThread();
            }
        }

        protected override void UpdateFocus(bool focused)
        {
            float width = focused ? FocusedWidth : DefaultWidth;
            float alpha = focused ? FocusedAlpha : DefaultAlpha;
            UpdateBlock((ref ShmKbStruct kb) =>
            {
                kb.VRKWidth = width;
                kb.Alpha = alpha;
            });

            IsFocusedSizeActive = focused;
        }

        protected override bool UpdateWidth(float width)
        {
            return UpdateBlock((ref ShmKbStruct kb) => kb.VRKWidth = width);
        }

        protected override bool UpdateTransformInt(Vector3 pos, Quaternion rot)
        {
            return UpdateBlock((ref ShmKbStruct kb) => SetPose(ref kb, pos, rot));
        }

        private static void SetPose(ref ShmKbStruct kb, Vector3 pos, Quaternion rot)
        {
            kb.VRK_PositionX = pos.X;
            kb.VRK_PositionY = pos.Y;
            kb.VRK_PositionZ = pos.Z;
            kb.VRK_OrientationW = rot.W;
            kb.VRK_OrientationX = rot.X;
            kb.VRK_OrientationY = rot.Y;
            kb.VRK_OrientationZ = rot.Z;
        }

        protected override bool SetBitmapInt(CompositorResult image)
        {
            try
            {
                uint sz = (uint)(image.Stride * image.Height);
                if (sz > BmpMaxSize)
                {
                    Logger.Error(string.Format("Bitmap of {0} bytes does not fit the shared memory slot of {1} bytes, frame skipped", sz, BmpMaxSize));
                    return false;
                }
                // The pixels are copied under the lock too, so the overlay process never reads a
                // half-written slot.
                return UpdateBlock((ref ShmKbStruct kb) =>
                {
                    _Shm.SetBmp(Id, image.Data, sz);
                    kb.Width = (uint)image.Width;
                    kb.Height = (uint)image.Height;
                    kb.Stride = (uint)image.Stride;
                    kb.BmpSz = sz;
                    kb.BmpIdx++;
                });
            }
            catch (Exception e)
            {
                Logger.Error(e);
                return false;
            }
            finally
            {
                // The pixels now live in the shared memory, so the image is released at once.
                image.Dispose();
            }
        }

        /// <summary>
        /// Read-modify-write of this overlay's block; the block's Idx is incremented with it.
        /// </summary>
        private bool UpdateBlock(KbUpdate update)
        {
            return UpdateShm((ref ShmStruct data) =>
            {
                ref ShmKbStruct kb = ref (Id == 0 ? ref data.KBData1 : ref data.KBData2);
                update(ref kb);
                kb.Idx++;
                return true;
            });
        }

        /// <summary>
        /// Read-modify-write of the header under the lock of the shared memory. When update
        /// returns true, the header Idx is incremented and the header written back, since the
        /// overlay process compares Idx to see changes. False when the shared memory is not open.
        /// </summary>
        private static bool UpdateShm(ShmUpdate update)
        {
            if (!_Shm.IsValid)
            {
                return false;
            }

            _Shm.Lock();
            try
            {
                ShmStruct data = new ShmStruct();
                _Shm.GetStruct(ref data);
                if (update(ref data))
                {
                    data.Idx++;
                    _Shm.SetStruct(ref data);
                }
            }
            finally
            {
                _Shm.Unlock();
            }
            return true;
        }

        private static void CheckAndStartThread()
        {
            lock (_managerLockObj)
            {
                if (_OvlThread == null)
                {
                    _QuitOvlThread = false;
                    _OvlThread = new Thread(OvlThreadRun);
                    _OvlThread.Start();
                }
            }
        }

        private static void CheckAndStopThread()
        {
            lock (VROverlay._managerLockObj)
            {
                // The thread is shared, so it is stopped only once the last kneeboard has left the
                // active list.
                if (ActiveKneeboards.Count == 0)
                {
                    _QuitOvlThread = true;
                    _OvlThread?.Join(2000);
                    _OvlThread = null;
                }
            }
        }

        /// <summary>
        /// The overlay process leaves a pose it has not written at zero; a real orientation is
        /// never the zero quaternion.
        /// </summary>
        private static bool IsPoseValid(Quaternion rot)
        {
            return rot.LengthSquared > 0;
        }

        private static VrkHandStatus GetController(float ow, float ox, float oy, float oz, float px, float py, float pz, uint buttons)
        {
            var rot = new Quaternion(ox, oy, oz, ow);
            return new VrkHandStatus
            {
                Valid = IsPoseValid(rot),
                Pos = new Vector3(px, py, pz),
                Rot = rot,
                Trigger = (buttons & 1) != 0
            };
        }

        private static uint SetFlag(uint flags, uint flag, bool set)
        {
            return set ? flags | flag : flags & ~flag;
        }

        private static void OvlThreadRun()
        {
            Vector3 hmdPos = new Vector3(0, 0, 0);
            // Defaults to the origin looking down -Z until the first valid pose arrives.
            Vector3 hmdDir = FORWARD;

            VrkHandStatus[] hands = new VrkHandStatus[2];
            VrkHands vrkHands = null;

            while (!_QuitOvlThread)
            {
                // Active-switch state is reset at the start of each pass. It is evaluated per
                // overlay and applied once after the loop.
                ActiveSwitchReset();

                bool hasPos = false;
                try
                {
                    if (HandsEnabled && vrkHands == null)
                    {
                        vrkHands = new VrkHands();
                        vrkHands.Start();
                    }

                    // One locked pass over the header: the flags follow the settings, the hands
                    // are filled, and the poses are read.
                    ShmStruct header = new ShmStruct();
                    UpdateShm((ref ShmStruct data) =>
                    {
                        uint flags = SetFlag(data.Flags, ShmStruct.FLAGS_HANDS, HandsEnabled);
                        flags = SetFlag(flags, ShmStruct.FLAGS_DROP_DEPTH, DropDepth);
                        bool changed = flags != data.Flags;
                        data.Flags = flags;

                        if (HandsEnabled && vrkHands != null)
                        {
                            vrkHands.HandsUpdate(ref data, 0);
                            changed = true;
                        }

                        header = data;
                        return changed;
                    });

                    var hmdRot = new Quaternion(header.HMD_OrientationX, header.HMD_OrientationY, header.HMD_OrientationZ, header.HMD_OrientationW);
                    hasPos = IsPoseValid(hmdRot);
                    if (hasPos)
                    {
                        hmdPos = new Vector3(header.HMD_PositionX, header.HMD_PositionY, header.HMD_PositionZ);
                        // The head looks down its local -Z.
                        hmdDir = Vector3.Transform(FORWARD, hmdRot);
                    }

                    if (ArrangeWithControllers)
                    {
                        hands[(int)VrkVRControllerId.LeftHand] = GetController(header.LC_OrientationW, header.LC_OrientationX, header.LC_OrientationY, header.LC_OrientationZ,
                            header.LC_PositionX, header.LC_PositionY, header.LC_PositionZ, header.LC_Buttons);
                        hands[(int)VrkVRControllerId.RightHand] = GetController(header.RC_OrientationW, header.RC_OrientationX, header.RC_OrientationY, header.RC_OrientationZ,
                            header.RC_PositionX, header.RC_PositionY, header.RC_PositionZ, header.RC_Buttons);
                        RunArrangeSM(hands);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
                try
                {
                    // A snapshot is taken so kneeboards can be added or removed while this pass
                    // iterates.
                    var ovlArray = ActiveKneeboards.ToArray();
                    foreach (VROverlay baseOverlay in ovlArray)
                    {
                        OculusVROverlay overlay = baseOverlay as OculusVROverlay;
                        if (overlay == null)
                            continue;

                        overlay.UpdateFocusState(ref hmdPos, ref hmdDir);

                        if (hasPos)
                        {
                            ActiveSwitchEval(overlay, ref hmdDir, ref hmdPos, ref overlay._position);
                        }
                    }

                    if (!_QuitOvlThread && hasPos)
                    {
                        ActiveSwitchApply();
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
                finally
                {
                    Thread.Sleep(16);
                }
            }

            vrkHands?.Stop();
        }
    }
}
