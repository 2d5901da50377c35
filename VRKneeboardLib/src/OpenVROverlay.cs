/*
 * Shows kneeboard images in SteamVR as OpenVR overlays. Each instance owns one overlay handle and
 * its own Direct3D 11 device, and all instances share one OpenVR system and one static overlay
 * thread. StartOverlayInt probes the runtime, initialises OpenVR in seated tracking on first use,
 * configures the overlay and starts the thread. SetBitmapInt may be called from any thread; it
 * stores the newest image under the bitmap lock, and on each pass the overlay thread's Present
 * turns that image into a texture and hands it to the compositor. The same loop reads HMD and
 * controller poses and drives focus and active-kneeboard switching. StopOverlayInt frees the
 * overlay, and when no kneeboards remain active it stops the thread and shuts OpenVR down.
 */
using log4net;
using OpenTK;
using SharpDX;
using SharpDX.Direct3D11;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Valve.VR;
using Device = SharpDX.Direct3D11.Device;

namespace VRKneeboardLib
{
    public class OpenVROverlay : VROverlay
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared by all instances: it is non-null once OpenVR has been initialised, and it is set
        /// back to null on shutdown so the next start initialises OpenVR again.
        /// </summary>
        private static CVRSystem _VrSystem = null;
        private static Thread _OvlThread = null;
        private static bool _QuitOvlThread;

        /// <summary>
        /// A value of 0 means there is no live overlay; UpdateTransformInt, StopOverlayInt and the
        /// thread loop all check for it.
        /// </summary>
        private ulong _overlayHandle;
        private Valve.VR.Texture_t _ovrTexture;
        /// <summary>
        /// Latest image waiting to be presented. This instance owns it and disposes it when a newer
        /// image replaces it.
        /// </summary>
        private CompositorResult _image;
        /// <summary>
        /// Guards _image, _textureUpdated, _texture and the overlay handle between the threads that
        /// call SetBitmapInt or StopOverlayInt and the overlay thread.
        /// </summary>
        private readonly object _bmpLockObj = new object();
        /// <summary>
        /// Set by SetBitmapInt and cleared by Present, so a texture is only rebuilt when a new
        /// image has arrived.
        /// </summary>
        private bool _textureUpdated;
        /// <summary>
        /// StartOverlayInt also reads a non-null texture as meaning the overlay is already running.
        /// </summary>
        private Texture2D _texture;
        private Device _d3dDevice { get; }

        /// <summary>
        /// Managed id of the overlay thread, recorded by InitThread; CheckThread compares against
        /// it.
        /// </summary>
        private static int _renderThreadId;

        /// <summary>
        /// Static and shared by all instances: it chooses in PrepareTexture between rewriting one
        /// dynamic texture and creating a new texture for every image.
        /// </summary>
        public static bool UseDynamicTexture { get; set; } = true;

        public OpenVROverlay() : base(true, true)
        {
            // BgraSupport matches the B8G8R8A8 textures built later; feature level 11_1 is tried
            // first, then 11_0.
            _d3dDevice = new Device(SharpDX.Direct3D.DriverType.Hardware, DeviceCreationFlags.BgraSupport,
                SharpDX.Direct3D.FeatureLevel.Level_11_1, SharpDX.Direct3D.FeatureLevel.Level_11_0);
        }

        /// <summary>
        /// Reports true only when both the runtime is installed and an HMD is present; any
        /// exception from these calls is logged as a warning and gives false.
        /// </summary>
        public override bool Probe()
        {
            try
            {
                return OpenVR.IsRuntimeInstalled() && OpenVR.IsHmdPresent();
            }
            catch (Exception e)
            {
                Logger.Warn(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs under the manager lock. It stops at the first failing step and returns false.
        /// </summary>
        private bool InitOpenVROverlay()
        {
            lock (_managerLockObj)
            {
                // OpenVR is initialised once for all instances, as an overlay application.
                if (_VrSystem == null)
                {
                    EVRInitError eError = EVRInitError.None;
                    _VrSystem = OpenVR.Init(ref eError, EVRApplicationType.VRApplication_Overlay);

                    if (eError != EVRInitError.None)
                    {
                        Logger.Error("Unable to Init VR: " + eError.ToString());
                        return false;
                    }
                    // Seated tracking matches the seated origin used for the overlay transforms
                    // and the pose queries below.
                    OpenVR.Compositor.SetTrackingSpace(ETrackingUniverseOrigin.TrackingUniverseSeated);
                }

                EVROverlayError oError;
                
                // The key includes Id so each instance gets its own overlay key, e.g. Id 3 gives
                // "VRK3".
                oError = OpenVR.Overlay.CreateOverlay(String.Format("VRK{0}", Id), "VR Kneeboard",
                    ref _overlayHandle);
                if (oError != EVROverlayError.None)
                {
                    Logger.Error("Unable to Create Overlay: " + oError.ToString());
                    return false;
                }

                // The overlay starts at the unfocused size and alpha; UpdateFocus switches them
                // later.
                if (!UpdateWidth(DefaultWidth)) return false;

                if (!UpdateAlpha(DefaultAlpha)) return false;


                OpenVR.Overlay.SetOverlayName(_overlayHandle, "VRKneeboard");

                // The image path is built from the folder of the entry assembly.
                string exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);


                // This image stays on the overlay until Present supplies the first texture.
                oError = OpenVR.Overlay.SetOverlayFromFile(_overlayHandle, exePath + "\\images\\amvi.png");
                if (oError != EVROverlayError.None)
                {
                    Logger.Error("Unable to Set Overlay File: " + oError.ToString());
                    return false;
                }

                if (!UpdateTransform()) return false;



                // Bounds from 0 to 1 in u and v show the whole texture with no crop or flip.
                VRTextureBounds_t bounds;
                bounds.uMin = 0;
                bounds.uMax = 1;
                bounds.vMin = 0;
                bounds.vMax = 1;
                oError = OpenVR.Overlay.SetOverlayTextureBounds(_overlayHandle, ref bounds);
                if (oError != EVROverlayError.None)
                {
                    Logger.Error("Unable to Set Texture Bounds: " + oError.ToString());
                    return false;
                }
                // Each Id gets its own sort order, e.g. Id 0 gives 101 and Id 2 gives 103.
                OpenVR.Overlay.SetOverlaySortOrder(_overlayHandle, (uint) (100 +  Id + 1));


                oError = OpenVR.Overlay.ShowOverlay(_overlayHandle);
                if (oError != EVROverlayError.None)
                {
                    Logger.Error("Unable to Show Overlay: " + oError.ToString());
                    return false;
                }

                Visible = true;
                // The stored last focus and visibility are set to the opposite of the current
                // values, so they start out differing from the current state.
                _lastFocused = !IsFocused;
                _lastVisible = !Visible;
            }
            return true;
        }

        /// <summary>
        /// The order is fixed: refuse a second start, probe the runtime, create the overlay, then
        /// make sure the shared thread is running.
        /// </summary>
        protected override bool StartOverlayInt()
        {
            lock (_managerLockObj)
            {
                if (_texture != null)
                {
                    Logger.Error("Already started");
                    return false;
                }
                if (!Probe())
                {
                    Logger.Error("VR not available");
                    return false;
                }

                if (!InitOpenVROverlay()) return false;

                // The overlay thread is shared; it is only started if it is not already running.
                CheckAndStartThread();
            }
            return true;
        }


        /// <summary>
        /// OpenVR needs no separate launch step, so this always succeeds.
        /// </summary>
        protected override bool LaunchOverlayInt()
        {
            return true;
        }

        /// <summary>
        /// Resets the seated zero pose; when OpenVR.System is null the null-conditional call does
        /// nothing.
        /// </summary>
        public override void Recenter()
        {
            OpenVR.System?.ResetSeatedZeroPose();
        }

        protected override void StopOverlayInt()
        {
            lock (_managerLockObj)
            {
                // The texture is released before the overlay is destroyed, under the bitmap lock
                // so a Present on the overlay thread never hands over a freed texture. The overlay
                // thread is then stopped only if no kneeboards remain active.
                lock (_bmpLockObj)
                {
                    _texture?.Dispose();
                    _texture = null;
                    if (_overlayHandle != 0)
                    {
                        OpenVR.Overlay.HideOverlay(_overlayHandle);
                        OpenVR.Overlay.DestroyOverlay(_overlayHandle);
                        // With the handle zeroed, the thread loop and UpdateTransformInt skip this
                        // overlay.
                        _overlayHandle = 0;
                    }
                }
                CheckAndStopThread();
            }
        }

        /// <summary>
        /// Switches between the focused and default width and alpha. The results of these calls are
        /// ignored, and IsFocusedSizeActive is set even if they fail.
        /// </summary>
        protected override void UpdateFocus(bool focused)
        {
            if (focused)
            {
                UpdateWidth(FocusedWidth);
                UpdateAlpha(FocusedAlpha);
            }
            else
            {
                UpdateWidth(DefaultWidth);
                UpdateAlpha(DefaultAlpha);
            }

            IsFocusedSizeActive = focused;
        }

        /// <summary>
        /// Returns false when no overlay exists. Otherwise it places the overlay in the seated
        /// origin from a position and rotation.
        /// </summary>
        protected override bool UpdateTransformInt(Vector3 pos, Quaternion rot)
        {
            if (_overlayHandle == 0)
                return false;

            // The RigidTransform is built from the inverse of the given rotation, not the rotation
            // itself.
            Quaternion invRot = Quaternion.Invert(rot);
            
            var ovl_transform = new OpenVRUtils.RigidTransform(pos, invRot);

            // OpenVR takes the transform as a 3x4 row matrix relative to the chosen tracking
            // origin.
            var txMat = ovl_transform.ToHmdMatrix34();

            var overlayError = OpenVR.Overlay.SetOverlayTransformAbsolute(_overlayHandle, ETrackingUniverseOrigin.TrackingUniverseSeated, ref txMat);
            if (overlayError != EVROverlayError.None)
            {
                Logger.Error("Unable to Set Overlay Tranformation: " + overlayError.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the physical width in meters; OpenVR derives the height from the texture's aspect
        /// ratio.
        /// </summary>
        protected override bool UpdateWidth(float width)
        {
            EVROverlayError oError = OpenVR.Overlay.SetOverlayWidthInMeters(_overlayHandle, width);
            if (oError != EVROverlayError.None)
            {
                Logger.Error("Unable to Set Overlay Size: " + oError.ToString());
                return false;
            }
            return true;
        }
        private bool UpdateAlpha(float alpha)
        {
            EVROverlayError oError = OpenVR.Overlay.SetOverlayAlpha(_overlayHandle, alpha);
            if (oError != EVROverlayError.None)
            {
                Logger.Error("Unable to Set Overlay Alpha: " + oError.ToString());
                return false;
            }
            return true;
        }

        /// <summary>
        /// No 3D context needs checking here, so this always returns true.
        /// </summary>
        protected static bool Is3DContextOk()
        {
            return true;
        }

        /// <summary>
        /// Runs at the start of OvlThreadRun, so the thread that calls it becomes the only one
        /// allowed to build and present textures.
        /// </summary>
        protected static void Init3DContext()
        {
            InitThread();
        }

        /// <summary>
        /// Each instance owns its own device, so there is no shared context to release.
        /// </summary>
        protected static void Dispose3DContext()
        {
        }

        protected static void InitThread()
        {
            _renderThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        /// <summary>
        /// Throws InvalidOperationException on any thread other than the one recorded by
        /// InitThread; PrepareTexture and Present both call it.
        /// </summary>
        protected static void CheckThread()
        {
            if (_renderThreadId != Thread.CurrentThread.ManagedThreadId)
            {
                throw new InvalidOperationException("Wrong Thread");
            }
        }

        /// <summary>
        /// Takes ownership of image and keeps only the newest one, so images that arrive between
        /// two passes of the overlay thread are disposed and never shown. If disposing the old
        /// image throws, the error is logged, the new image is not stored, and false is returned.
        /// </summary>
        protected override bool SetBitmapInt(CompositorResult image)
        {
            lock (_bmpLockObj)
            {
                try
                {
                    _image?.Dispose();

                    _image = image;
                    _textureUpdated = true;
                    return true;
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                    return false;
                }
            }
        }

        /// <summary>
        /// Called by Present while the bitmap lock is held. It expects _image to be set, and it
        /// reads 4 bytes per pixel to match the B8G8R8A8 format.
        /// </summary>
        protected void PrepareTexture()
        {
            lock (_bmpLockObj)
            {
                CheckThread();
                if (UseDynamicTexture)
                {
                    // Dynamic mode creates the texture from the first image and later overwrites
                    // its contents. An image of another width or height gets a new texture.
                    if (_texture == null || _texture.Description.Width != _image.Width || _texture.Description.Height != _image.Height)
                    {
                        _texture?.Dispose();
                        // The initial data is taken straight from the image buffer, using the
                        // image's own stride.
                        var dataRectangle = new DataRectangle(_image.Data, _image.Stride);
                        // Dynamic usage with CPU write access is what lets later images be mapped
                        // into this texture instead of creating a new one.
                        _texture = new Texture2D(_d3dDevice, new Texture2DDescription
                        {
                            Width = _image.Width,
                            Height = _image.Height,
                            ArraySize = 1,
                            BindFlags = BindFlags.ShaderResource,
                            Usage = ResourceUsage.Dynamic,
                            CpuAccessFlags = CpuAccessFlags.Write,
                            Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                            MipLevels = 1,
                            OptionFlags = ResourceOptionFlags.None,
                            SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0)
                        }, new[] { dataRectangle });
                    }
                    else
                    {
                        // WriteDiscard hands back fresh memory, so the whole image is written each
                        // time, row by row: the mapped row pitch can differ from the image stride.
                        // For example, 1024 rows of 1000 pixels come to 4000 bytes a row.
                        var box = _d3dDevice.ImmediateContext.MapSubresource(_texture, 0, MapMode.WriteDiscard, MapFlags.None,
                            out DataStream stream);
                        for (int y = 0; y < _image.Height; y++)
                        {
                            // The destination row starts at a multiple of RowPitch and the source
                            // row at a multiple of Stride; only Width times 4 bytes are copied
                            // from each row.
                            stream.Position = (long)y * box.RowPitch;
                            stream.Write(_image.Data, y * _image.Stride, _image.Width * 4);
                        }
                        // The texture is unmapped before it is handed to the compositor.
                        _d3dDevice.ImmediateContext.UnmapSubresource(_texture, 0);
                    }
                }
                else
                {
                    // Without dynamic mode, each new image replaces the texture with a GPU-only
                    // texture filled at creation time.
                    _texture?.Dispose();
                    var dataRectangle = new DataRectangle(_image.Data, _image.Stride);
                    _texture = new Texture2D(_d3dDevice, new Texture2DDescription
                    {
                        Width = _image.Width,
                        Height = _image.Height,
                        ArraySize = 1,
                        BindFlags = BindFlags.ShaderResource,
                        Usage = ResourceUsage.Default,
                        CpuAccessFlags = CpuAccessFlags.None,
                        Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                        MipLevels = 1,
                        OptionFlags = ResourceOptionFlags.None,
                        SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0)
                    }, new[] { dataRectangle });
                }

                // Flushing submits the queued upload so the texture holds the new pixels before
                // OpenVR reads it.
                _d3dDevice.ImmediateContext.Flush();

            }
        }
        /// <summary>
        /// Runs only on the overlay thread and does nothing unless a new image arrived since the
        /// last pass.
        /// </summary>
        protected void Present()
        {
            lock (_bmpLockObj)
            {
                CheckThread();
                if (_textureUpdated)
                {
                    // The flag is cleared before the work starts, so an image that fails is not
                    // retried on every pass; the next SetBitmapInt sets it again.
                    _textureUpdated = false;
                    try
                    {
                        PrepareTexture();

                        // The compositor receives the native D3D11 texture pointer and decides the
                        // color space itself.
                        _ovrTexture = new Valve.VR.Texture_t();
                        _ovrTexture.eColorSpace = EColorSpace.Auto;
                        _ovrTexture.eType = ETextureType.DirectX;
                        _ovrTexture.handle = _texture.NativePointer;
                        // Errors are only logged. Present returns nothing, so the thread loop
                        // carries on either way.
                        EVROverlayError oError = OpenVR.Overlay.SetOverlayTexture(_overlayHandle, ref _ovrTexture);
                        if (oError != EVROverlayError.None)
                        {
                            Logger.Error("Unable to Set Overlay Texture: " + oError.ToString());
                        }

                        _d3dDevice.ImmediateContext.Flush();
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                    }
                }
            }
        }

        /// <summary>
        /// The quit flag is reset before the thread starts, so a thread started after an earlier
        /// stop does not exit at once.
        /// </summary>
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

        /// <summary>
        /// Acts only when no kneeboards are active. It waits up to 2000 ms for the thread and then
        /// drops the reference whether or not the thread has finished. It also shuts OpenVR down,
        /// so a later start runs OpenVR.Init again.
        /// </summary>
        private static void CheckAndStopThread()
        {
            lock (VROverlay._managerLockObj)
            {
                if (ActiveKneeboards.Count == 0)
                {
                    _QuitOvlThread = true;
                    _OvlThread?.Join(2000);
                    _OvlThread = null;

                    if (_VrSystem != null)
                    {
                        OpenVR.Shutdown();
                    }
                    _VrSystem = null;
                }
            }
        }

        /// <summary>
        /// Pose buffers sized for every possible tracked device, reused on each pass; only the
        /// overlay thread fills them.
        /// </summary>
        private static readonly TrackedDevicePose_t[] renderPoses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
        private static readonly TrackedDevicePose_t[] gamePoses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];

        /// <summary>
        /// The HMD position and direction persist across passes, and GetHmdPose only writes them
        /// after a valid pose, so a failed read keeps the previous values. The hands array has one
        /// slot per VrkVRControllerId.
        /// </summary>
        private static void OvlThreadRun()
        {
            Vector3 hmdPos = new Vector3(0, 0, 0);
            Vector3 hmdDir = FORWARD;

            VrkHandStatus[] hands = new VrkHandStatus[2];

            Init3DContext();

            while (!_QuitOvlThread)
            {
                ActiveSwitchReset();

                bool hasPos = false;
                try
                {
                    // When arranging with controllers, hand poses and trigger states are read as
                    // well and fed to the arrange state machine.
                    if (ArrangeWithControllers)
                    {
                        hasPos = GetHmdPose(ref hmdPos, ref hmdDir, hands);
                        RunArrangeSM(hands);
                    }
                    else
                    {
                        hasPos = GetHmdPose(ref hmdPos, ref hmdDir);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e);
                }
                try
                {
                    // The loop iterates over a copy, so kneeboards can be added or removed while
                    // it runs.
                    var ovlArray = ActiveKneeboards.ToArray();
                    foreach (VROverlay baseOverlay in ovlArray)
                    {
                        // Active kneeboards of other overlay types are skipped.
                        OpenVROverlay overlay = baseOverlay as OpenVROverlay;
                        if (overlay == null)
                            continue;

                        overlay.Present();

                        // Focus is only updated for overlays that exist and that the compositor
                        // reports as visible.
                        if (overlay._overlayHandle != 0 &&
                            OpenVR.Overlay.IsOverlayVisible(overlay._overlayHandle))
                        {
                            overlay.UpdateFocusState(ref hmdPos, ref hmdDir);
                        }

                        // Active switching is evaluated only with a pose read on this pass, never
                        // with a stale one.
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
                    // The 16 ms sleep runs in finally, so the loop pauses even after an exception.
                    Thread.Sleep(16);
                }
            }
            Dispose3DContext();
        }

        /// <summary>
        /// Returns false when timing or display properties cannot be read or the HMD pose is
        /// missing or invalid; in those cases hmdPos and hmdDir are left unchanged.
        /// </summary>
        private static bool GetHmdPose(ref Vector3 hmdPos, ref Vector3 hmdDir, VrkHandStatus[] hands = null)
        {
            OpenVR.Compositor.WaitGetPoses(renderPoses, gamePoses);

            float timeSinceLastVsync = 0;
            ulong HmdFrame = 0;

            if (!OpenVR.System.GetTimeSinceLastVsync(ref timeSinceLastVsync, ref HmdFrame))
            {
                Logger.Error("Unable to get time from last VSync");
                return false;
            }

            ETrackedPropertyError propertyError = ETrackedPropertyError.TrackedProp_Success;

            float timePerFrame = OpenVR.System.GetFloatTrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd, ETrackedDeviceProperty.Prop_DisplayFrequency_Float, ref propertyError);
            if (propertyError != ETrackedPropertyError.TrackedProp_Success)
            {
                Logger.Error("Unable to get time update frequency " + propertyError.ToString());
                return false;
            }
            else
            {
                // Converts the display frequency into seconds per frame, e.g. 90 Hz gives about
                // 0.0111 s.
                timePerFrame = 1f / timePerFrame;
            }

            float timeFromVsyncToPhotons = OpenVR.System.GetFloatTrackedDeviceProperty(OpenVR.k_unTrackedDeviceIndex_Hmd, ETrackedDeviceProperty.Prop_SecondsFromVsyncToPhotons_Float, ref propertyError);
            if (propertyError != ETrackedPropertyError.TrackedProp_Success)
            {
                Logger.Error("Unable to get VSYNC to photons " + propertyError.ToString());
                return false;
            }

            // Predicts the moment the next frame reaches the display: two frames, minus the time
            // already passed since vsync, plus the vsync-to-photons delay. For example, 0.0222 -
            // 0.004 + 0.011 gives 0.0293 s.
            float predictedSecondsFromNow = timePerFrame * 2 - timeSinceLastVsync + timeFromVsyncToPhotons;

            // Overwrites renderPoses with the predicted seated poses that are read below.
            OpenVR.System.GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin.TrackingUniverseSeated, predictedSecondsFromNow, renderPoses);

            TrackedDevicePose_t poseTracked = renderPoses[OpenVR.k_unTrackedDeviceIndex_Hmd];
            if (!poseTracked.bDeviceIsConnected)
            {
                Logger.Debug("HMD is not connected");
                return false;
            }
            if (!poseTracked.bPoseIsValid)
            {
                Logger.Debug("HMD Pose is not valid");

                return false;
            }

            // After conversion, column 3 holds the position and column 2 the device's +Z axis,
            // which is negated because the HMD looks along -Z.
            Matrix3x4 HmdPoseTracked = OpenVRUtils.ToGLMatrix(poseTracked.mDeviceToAbsoluteTracking);

            hmdPos = HmdPoseTracked.Column3;
            hmdDir = -HmdPoseTracked.Column2;

            if (hands != null)
            {
                VRControllerState_t cstate = new VRControllerState_t();

                // Scans every device index and keeps only left and right hand controllers; if two
                // devices report the same role, the later index wins.
                for (uint i = 0; i < renderPoses.Length; i++)
                {
                    var role = OpenVR.System.GetControllerRoleForTrackedDeviceIndex(i);
                    int? hidx = null;
                    switch (role)
                    {
                        case ETrackedControllerRole.LeftHand:
                            hidx = (int)VrkVRControllerId.LeftHand;
                            break;
                        case ETrackedControllerRole.RightHand:
                            hidx = (int)VrkVRControllerId.RightHand;
                            break;
                    }

                    if (hidx.HasValue)
                    {

                        int h = hidx.Value;
                        var pose = renderPoses[i];

                        var poseTransform = new OpenVRUtils.RigidTransform(pose.mDeviceToAbsoluteTracking);

                        pose.mDeviceToAbsoluteTracking.m2 = -pose.mDeviceToAbsoluteTracking.m2;
                        pose.mDeviceToAbsoluteTracking.m6 = -pose.mDeviceToAbsoluteTracking.m6;
                        pose.mDeviceToAbsoluteTracking.m10 = -pose.mDeviceToAbsoluteTracking.m10;

                        hands[h].Pos = poseTransform.Pos;
                        hands[h].Rot = poseTransform.Rot;

                        // The trigger reads as pressed when the SteamVR trigger bit is set in the
                        // pressed-button mask. If the state cannot be read, the previous trigger
                        // value is kept.
                        if (OpenVR.System.GetControllerState(i, ref cstate, (uint)Marshal.SizeOf(typeof(VRControllerState_t))))
                        {
                            hands[h].Trigger = (cstate.ulButtonPressed & 1ul << ((int)EVRButtonId.k_EButton_SteamVR_Trigger)) != 0;
                        }
                    }
                }
            }

            // The check skips building the debug string when debug logging is off.
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug($"HMD pose: {hmdPos} -> {hmdDir}");
            }

            return true;
        }


    }
}
