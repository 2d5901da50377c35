/*
 * Base class for VR overlays. It holds each overlay's pose, its default and focused sizes, and the
 * world-space corner rectangles that gaze ray tests run against. Backend subclasses supply start,
 * stop, bitmap upload and transform. Static state is shared by all overlays: the registered list,
 * the active overlay, the controller arrange state machine and the automatic active-overlay
 * switch. A switch pass runs ActiveSwitchReset, then ActiveSwitchEval for each overlay, then
 * ActiveSwitchApply. Any change to pose or width goes through UpdateTransform, which rebuilds the
 * test rectangles before handing the pose to the backend. SetBitmap work runs in order on a small
 * per-overlay Tasker queue that drops waiting frames when it is full.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Windows.Media.Imaging;
using w = System.Windows;
using d = System.Drawing;
using System.Drawing;
using System.Threading.Tasks;

namespace VRKneeboardLib
{
    public abstract class VROverlay
    {
        public delegate void ActiveOverlayChangedHandler(object source, ActiveOverlayChangedEventArgs ea);
        public delegate void ArrangeEndedEventHandler(object source, EventArgs ea);
        public delegate void FocusChangedEventHandler(object source, FocusChangedEventArgs ea);

        public enum VrkVRControllerId
        {
            LeftHand,
            RightHand
        }

        /// <summary>
        /// Snapshot of one controller for RunArrangeSM: Pos and Rot give the pose that arrange
        /// offsets are measured from, and a rising edge of Trigger starts a grab.
        /// </summary>
        public struct VrkHandStatus
        {
            public bool Valid;
            public OpenTK.Vector3 Pos;
            public OpenTK.Quaternion Rot;
            public bool Trigger;
        }

        /// <summary>
        /// Unit vector along negative Z, kept for subclasses.
        /// </summary>
        protected static readonly OpenTK.Vector3 FORWARD = new OpenTK.Vector3(0.0f, 0.0f, -1.0f);

        /// <summary>
        /// Static, so one subscription hears changes for every overlay; the source is the overlay
        /// involved.
        /// </summary>
        public static event ActiveOverlayChangedHandler ActiveOverlayChanged;
        public static event ArrangeEndedEventHandler ArrangeEnded;
        public event FocusChangedEventHandler FocusChanged;
        public event FocusChangedEventHandler FocusSizeActive;

        /// <summary>
        /// Changed with ActiveOverlayChanged by SetActiveOverlay, but set without raising it by
        /// RegisterKneeboard and UnregisterKneeboard.
        /// </summary>
        public static VROverlay ActiveOverlay { get; private set; }

        /// <summary>
        /// These four factors scale only the gaze hit-test rectangles built in
        /// UpdateOverlayVectors, not the displayed size; e.g. DefaultWFactor 1.2 makes the gaze
        /// area 20% wider than the drawn overlay.
        /// </summary>
        public static float DefaultHFactor { get; set; } = 1f;
        public static float DefaultWFactor { get; set; } = 1f;
        public static float FocusedHFactor { get; set; } = 1f;
        public static float FocusedWFactor { get; set; } = 1f;

        private readonly object _colorMtxSync = new object();
        private float _defaultWidth;
        private float _focusedWidth;
        private bool _isFocused;
        private bool _isFocusedSizeActive;
        /// <summary>
        /// Top edge vector AB of the default rectangle and its squared length, the bounds for the
        /// projection test in RayHitsOverlay.
        /// </summary>
        private OpenTK.Vector3 _ovlDefaultAB;
        private float _ovlDefaultABAB;
        /// <summary>
        /// Left edge vector AD (top-left to bottom-left) and its squared length.
        /// </summary>
        private OpenTK.Vector3 _ovlDefaultAD;
        private float _ovlDefaultADAD;
        /// <summary>
        /// World-space corners of the default-size rectangle, rewritten on every UpdateTransform;
        /// the order is listed in UpdateOverlayVectors.
        /// </summary>
        private readonly OpenTK.Vector3[] _ovlDefTestPoints = new OpenTK.Vector3[4];
        private OpenTK.Vector3 _ovlFocusedAB;
        private float _ovlFocusedABAB;
        private OpenTK.Vector3 _ovlFocusedAD;
        private float _ovlFocusedADAD;
        private readonly OpenTK.Vector3[] _ovlFocusedTestPoints = new OpenTK.Vector3[4];
        /// <summary>
        /// Starts as +Z and is recomputed from the default corners on each UpdateTransform.
        /// </summary>
        protected OpenTK.Vector3 _planeNormal = new OpenTK.Vector3(0f, 0f, 1f);
        private float _brightness;
        private VrOverlaySizeMode _sizeMode;

        /// <summary>
        /// Default identity color transformation.
        /// </summary>
        protected float[][] DefaultColorTransform = new float[][]
        {
            new float[] {1, 0, 0, 0, 0},
            new float[] {0, 1, 0, 0, 0},
            new float[] {0, 0, 1, 0, 0},
            new float[] {0, 0, 0, 1, 0},
            new float[] {0, 0, 0, 0, 1}
        };

        /// <summary>
        /// Offset from an in-progress controller drag. It is applied on top of _position/_rotation
        /// only when both parts are set, and folded into them by CommitArrangeTransform.
        /// </summary>
        protected OpenTK.Quaternion? ArrangeRotation;
        protected OpenTK.Vector3? ArrangeTranslation;
        protected OpenTK.Quaternion _rotation = OpenTK.Quaternion.Identity;
        protected OpenTK.Vector3 _position = OpenTK.Vector3.Zero;

        /// <summary>
        /// Taken from ReserveOverlay in the private constructor, so ids run 0, 1, 2… in
        /// construction order and are not reused.
        /// </summary>
        public int Id { get; private set; }
        public bool SoftwareBrightness { get; }
        public bool SoftwareAlpha { get; }
        public bool Visible { get; set; } = true;

        public static VrSwitchMode SwitchMode { get; set; }

        /// <summary>
        /// The setter pushes the new pose to the backend through UpdateTransform right away, so the
        /// hit rectangles follow each assignment.
        /// </summary>
        public OpenTK.Quaternion Rotation
        {
            get
            {
                return _rotation;
            }
            set
            {
                _rotation = value;
                UpdateTransform();
            }
        }

        public OpenTK.Vector3 Position
        {
            get
            {
                return _position;
            }
            set
            {
                _position = value;
                UpdateTransform();
            }
        }

        /// <summary>
        /// Use high quality scaling or not.
        /// </summary>
        public bool HQ { get; set; }

        /// <summary>
        /// Setting this also rebuilds the hit rectangles. A width of 0 or less here and in
        /// FocusedWidth leaves the overlay out of automatic switching in ActiveSwitchEval.
        /// </summary>
        public float DefaultWidth
        {
            get
            {
                return _defaultWidth;
            }
            set
            {
                _defaultWidth = value;
                UpdateTransform();
            }
        }

        /// <summary>
        /// Alpha multiplier for non focused overlay
        /// </summary>
        public float DefaultAlpha { get; set; }

        public float FocusedWidth
        {
            get
            {
                return _focusedWidth;
            }
            set
            {
                _focusedWidth = value;
                UpdateTransform();
            }
        }

        /// <summary>
        /// Alpha multiplier for focused overlay.
        /// </summary>
        public float FocusedAlpha { get; set; }

        /// <summary>
        /// Height follows width and the last bitmap aspect ratio, e.g. width 0.3 and ratio 1.5 give
        /// 0.2. It is 0 until the first SetBitmap sets a ratio.
        /// </summary>
        public float DefaultHeight
        {
            get
            {
                if (BitmapAspectRatio == 0)
                {
                    return 0;
                }

                return DefaultWidth / BitmapAspectRatio;
            }
        }

        public float FocusedHeight
        {
            get
            {
                if (BitmapAspectRatio == 0)
                {
                    return 0;
                }

                return FocusedWidth / BitmapAspectRatio;
            }
        }

        /// <summary>
        /// Seconds the focused size is held after the gaze leaves, before UpdateFocusState calls
        /// UpdateFocus(false).
        /// </summary>
        public float DefaultFocusDelay { get; set; }
        /// <summary>
        /// Set only inside the queued SetBitmap task, so it lags SetBitmap calls.
        /// </summary>
        public float BitmapAspectRatio { get; private set; }

        /// <summary>
        /// Overaly brighness. 0 - black, 1 - original
        /// </summary>
        public float Brightness
        {
            get
            {
                return _brightness;
            }
            set
            {
                // Out-of-range values are clamped, not rejected: -0.5 is stored as 0 and 1.7 as 1.
                if (value < 0.0f)
                {
                    _brightness = 0f;
                }
                else if (value > 1.0f)
                {
                    _brightness = 1f;
                }
                else
                {
                    _brightness = value;
                }
            }
        }

        /// <summary>
        /// Written by UpdateIsFocused from the gaze ray in NORMAL size mode. FocusChanged fires
        /// only on a real change, not on repeated equal values.
        /// </summary>
        public bool IsFocused
        {
            get
            {
                return _isFocused;
            }
            protected set
            {
                if (value != _isFocused)
                {
                    _isFocused = value;
                    FocusChanged?.Invoke(this, new FocusChangedEventArgs(value));
                }
            }
        }

        /// <summary>
        /// Like IsFocused, FocusSizeActive fires only when the value actually changes.
        /// </summary>
        public bool IsFocusedSizeActive
        {
            get
            {
                return _isFocusedSizeActive;
            }
            protected set
            {
                if (value != _isFocusedSizeActive)
                {
                    _isFocusedSizeActive = value;
                    FocusSizeActive?.Invoke(this, new FocusChangedEventArgs(value));
                }
            }
        }

        /// <summary>
        /// Stamped on every SizeMode assignment, even when the value is the same.
        /// </summary>
        protected DateTime SizeModeChangedTime { get; private set; }

        public VrOverlaySizeMode SizeMode
        {
            get
            {
                return _sizeMode;
            }
            set
            {
                _sizeMode = value;
                SizeModeChangedTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Runs this overlay's SetBitmap work one item at a time, in order.
        /// </summary>
        private readonly Tasker _tasker = new Tasker();

        /// <summary>
        /// Counts overlays ever constructed, not those currently registered in ActiveKneeboards.
        /// </summary>
        public static int NumOverlays { get; private set; } = 0;

        /// <summary>
        /// Every public path chains here, so each overlay reserves its Id under the manager lock.
        /// </summary>
        private VROverlay()
        {
            Id = ReserveOverlay();
        }

        protected VROverlay(bool swAlpha, bool swBrightness) : this()
        {
            SoftwareAlpha = swAlpha;
            SoftwareBrightness = swBrightness;
        }

        /// <summary>
        /// Cycles NORMAL → FORCED_UNFOCUSED → FORCED_FOCUSED → NORMAL; any other mode value throws.
        /// </summary>
        public void SwitchSizeMode()
        {
            switch (SizeMode)
            {
                case VrOverlaySizeMode.NORMAL:
                    SizeMode = VrOverlaySizeMode.FORCED_UNFOCUSED;
                    break;
                case VrOverlaySizeMode.FORCED_UNFOCUSED:
                    SizeMode = VrOverlaySizeMode.FORCED_FOCUSED;
                    break;
                case VrOverlaySizeMode.FORCED_FOCUSED:
                    SizeMode = VrOverlaySizeMode.NORMAL;
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Intersects the ray with the overlay plane, then projects the hit point P onto edges AB
        /// and AD. P is inside when each projection lies between 0 and the squared edge length.
        /// Example: AB 0.3 long gives ABAB 0.09, and a hit 0.1 along that edge gives t_ab = 0.1·0.3
        /// = 0.03, which is inside. The focused or default rectangle is chosen by the current
        /// IsFocused.
        /// </summary>
        public bool RayHitsOverlay(OpenTK.Vector3 rayDir, OpenTK.Vector3 rayPos)
        {
            // Both rectangles share centre and rotation, so default corner 0 and the normal fix
            // the plane for either size. The sign of the normal cancels in this ratio. A ray
            // parallel to the plane gives an infinite or NaN t, and the range checks below then
            // fail.
            float t = OpenTK.Vector3.Dot(_ovlDefTestPoints[0] - rayPos, _planeNormal) / OpenTK.Vector3.Dot(rayDir, _planeNormal);
            var P = rayPos + rayDir * t;

            if (IsFocused)
            {
                var AP = P - _ovlFocusedTestPoints[0];
                var t_ab = OpenTK.Vector3.Dot(AP, _ovlFocusedAB);
                var t_ad = OpenTK.Vector3.Dot(AP, _ovlFocusedAD);
                return (t_ab > 0 && t_ab < _ovlFocusedABAB && t_ad > 0 && t_ad < _ovlFocusedADAD);
            }
            else
            {
                var AP = P - _ovlDefTestPoints[0];
                var t_ab = OpenTK.Vector3.Dot(AP, _ovlDefaultAB);
                var t_ad = OpenTK.Vector3.Dot(AP, _ovlDefaultAD);
                return (t_ab > 0 && t_ab <= _ovlDefaultABAB && t_ad > 0 && t_ad <= _ovlDefaultADAD);
            }
        }

        public bool StartOverlay()
        {
            // Registration happens before the backend starts and stays in place even if
            // StartOverlayInt returns false.
            RegisterKneeboard(this);

            if (StartOverlayInt())
            {
                return true;
            }

            return false;
        }

        public bool LaunchOverlay()
        {
            return LaunchOverlayInt();
        }

        public void StopOverlay()
        {
            // Unregistering first lets ActiveOverlay move to another overlay before the backend
            // stops.
            UnregisterKneeboard(this);
            StopOverlayInt();
        }

        /// <summary>
        /// Returns before the bitmap is applied, because the work runs as a task. With the Tasker's
        /// default size of 2, a newer bitmap replaces one that is still waiting, so frames may be
        /// skipped but never reordered. A null bitmap is ignored.
        /// </summary>
        public void SetBitmap(CompositorResult bitmap)
        {
            if (bitmap == null)
            {
                return;
            }

            // Operations must be executed in order

            this._tasker.Enqueue(() =>
            {
                // For example, 800×600 gives 1.333.
                float ratio = (float)bitmap.Width / (float)bitmap.Height;

                // trigger update transform if our aspect ration changed
                if (Math.Abs(this.BitmapAspectRatio - ratio) > 0.01)
                {
                    this.BitmapAspectRatio = ratio;
                    this.UpdateTransform();
                }

                // Runs after any transform update above, so the backend sees the new size before
                // the new image.
                this.SetBitmapInt(bitmap);
            });
        }

        public abstract bool Probe();
        protected abstract bool StartOverlayInt();
        protected abstract bool LaunchOverlayInt();
        protected abstract void StopOverlayInt();
        protected abstract bool SetBitmapInt(CompositorResult bitmap);

        public abstract void Recenter();

        protected bool _lastFocused, _lastVisible;
        protected DateTime? _lastDefaultTransition;

        protected abstract void UpdateFocus(bool focused);
        protected abstract bool UpdateWidth(float width);

        private bool UpdateIsFocused(ref OpenTK.Vector3 hmdPos, ref OpenTK.Vector3 hmdDir)
        {
            bool rayHits = RayHitsOverlay(hmdDir, hmdPos);

            IsFocused = rayHits;
            return rayHits;
        }

        /// <summary>
        /// One pass of the overlay thread over this overlay: the focused or default size follows
        /// the gaze, and a page hidden through Visible is shrunk.
        /// </summary>
        protected internal void UpdateFocusState(ref OpenTK.Vector3 hmdPos, ref OpenTK.Vector3 hmdDir)
        {
            bool newVisible = Visible;

            var now = DateTime.Now;
            if (newVisible)
            {
                bool isFocused = false;
                switch (SizeMode)
                {
                    case VrOverlaySizeMode.FORCED_UNFOCUSED:
                        isFocused = false;
                        break;
                    case VrOverlaySizeMode.FORCED_FOCUSED:
                        isFocused = true;
                        break;
                    default:
                        // Only NORMAL mode reads the gaze. In the forced modes IsFocused is left
                        // at its last value.
                        isFocused = UpdateIsFocused(ref hmdPos, ref hmdDir);
                        break;
                }
                // A visibility change alone also enters here, so UpdateFocus runs again after the
                // UpdateWidth(0) shrink below.
                if (_lastFocused != isFocused || _lastVisible != newVisible)
                {
                    if (!isFocused)
                    {
                        // The timer starts on the first unfocused pass and is cleared only when
                        // focus returns.
                        if (!_lastDefaultTransition.HasValue)
                        {
                            _lastDefaultTransition = now;
                        }
                        // With DefaultFocusDelay 0.5, a gaze that leaves at time T keeps the
                        // focused size until T+0.5 s, then UpdateFocus(false) runs. A return
                        // before then calls UpdateFocus(true) and clears the timer.
                        if ((now - _lastDefaultTransition.Value).TotalSeconds >= DefaultFocusDelay)
                        {
                            UpdateFocus(isFocused);
                        }
                        else
                        {
                            // Reporting focused keeps _lastFocused true, so the next pass runs
                            // this check again until the delay has passed.
                            isFocused = true;
                        }
                    }
                    else
                    {
                        UpdateFocus(isFocused);
                        _lastDefaultTransition = null;
                    }
                }
                _lastFocused = isFocused;
            }
            else if (_lastVisible != newVisible)
            {
                // A page hidden through Visible is shrunk to zero width rather
                // than hidden in VR: OpenVR keeps its handle and texture, the
                // Oculus block stays enabled.
                UpdateWidth(0);
            }
            // _lastFocused is not updated while hidden, so the first visible pass compares against
            // the state from before hiding.
            _lastVisible = newVisible;
        }

        /// <summary>
        /// Apply color tranformation based on current values.
        /// </summary>
        private void ApplyBrightness(ColorMatrix mtx, float brightness)
        {
            // Scales only the RGB 3×3 block, leaving the alpha row and column and the translation
            // row as they are; brightness 0.5 halves each colour channel.
            mtx.Matrix00 *= brightness;
            mtx.Matrix01 *= brightness;
            mtx.Matrix02 *= brightness;
            mtx.Matrix10 *= brightness;
            mtx.Matrix11 *= brightness;
            mtx.Matrix12 *= brightness;
            mtx.Matrix20 *= brightness;
            mtx.Matrix21 *= brightness;
            mtx.Matrix22 *= brightness;
        }

        /// <summary>
        /// Apply color tranformation based on current values.
        /// </summary>
        private void ApplyAlpha(ColorMatrix mtx, float alpha)
        {
            // Replaces the alpha scale instead of multiplying it, so any earlier alpha factor in
            // mtx is discarded.
            mtx.Matrix33 = alpha;
        }

        /// <summary>
        /// The stored _position/_rotation are left untouched, so dropping the arrange offsets
        /// returns the overlay to its pose before the drag. Rotation is composed as rot *
        /// ArrangeRotation, and quaternion order matters.
        /// </summary>
        protected bool UpdateTransform()
        {
            var pos = Position;
            var rot = Rotation;

            // If we are arranging, apply the current transform
            if (ArrangeTranslation.HasValue && ArrangeRotation.HasValue)
            {
                rot *= ArrangeRotation.Value;
                pos += ArrangeTranslation.Value;
            }

            UpdateOverlayVectors(pos, rot);
            return UpdateTransformInt(pos, rot);
        }

        /// <summary>
        /// Writes the fields directly, bypassing the setters, so no UpdateTransform runs. The
        /// corners already match, because the last drag update used the same pos and rot.
        /// RunArrangeSM clears the offsets right after this, so they are not applied twice.
        /// </summary>
        private void CommitArrangeTransform()
        {
            if (!ArrangeTranslation.HasValue || !ArrangeRotation.HasValue)
            {
                return;
            }

            _position += ArrangeTranslation.Value;
            _rotation *= ArrangeRotation.Value;
        }

        /// <summary>
        /// Builds both rectangles in the local XY plane around pos with the same rotation, then
        /// takes the plane normal from the default corners. Example: DefaultWidth 0.4 with factor 1
        /// gives halfW 0.2, so corner 0 starts at (-0.2, halfH, 0) before rotation.
        /// </summary>
        private void UpdateOverlayVectors(OpenTK.Vector3 pos, OpenTK.Quaternion rot)
        {
            var rmat = OpenTK.Matrix3.CreateFromQuaternion(rot);

            // Point positions will get written directly into the respective arrays.
            // Array indices:
            //      0 .. left upper corner
            //      1 .. right upper corner
            //      2 .. right lower corner
            //      3 .. left lower corner
            var defPts = _ovlDefTestPoints;

            // default size
            float halfW = (DefaultWidth / 2) * DefaultWFactor;
            float halfH = (DefaultHeight / 2) * DefaultHFactor;

            // apply rotation
            defPts[0] = OpenTK.Vector3.Transform(rmat, new OpenTK.Vector3(-halfW, halfH, 0));

            defPts[1] = OpenTK.Vector3.Transform(rmat, new OpenTK.Vector3(halfW, halfH, 0));
            defPts[2] = OpenTK.Vector3.Transform(rmat, new OpenTK.Vector3(halfW, -halfH, 0));
            defPts[3] = OpenTK.Vector3.Transform(rmat, new OpenTK.Vector3(-halfW, -halfH, 0));

            // translation
            defPts[0] += pos;
            defPts[1] += pos;
            defPts[2] += pos;
            defPts[3] += pos;

            // edge vectors
            _ovlDefaultAB = defPts[1] - defPts[0];
            _ovlDefaultABAB = OpenTK.Vector3.Dot(_ovlDefaultAB, _ovlDefaultAB);
            _ovlDefaultAD = defPts[3] - defPts[0];
            _ovlDefaultADAD = OpenTK.Vector3.Dot(_ovlDefaultAD, _ovlDefaultAD);

            // focused size
            halfW = (FocusedWidth / 2) * FocusedWFactor;
            halfH = (FocusedHeight / 2) * FocusedHFactor;

            var ovlFocPts = _ovlFocusedTestPoints;

            // apply rotation
            ovlFocPts[0] = OpenTK.Vector3.Transform(rmat, new OpenTK.Vector3(-halfW, halfH, 0));

            ovlFocPts[1] = OpenTK.Vector3.Transform(rmat, new OpenTK.Vector3(halfW, halfH, 0));
            ovlFocPts[2] = OpenTK.Vector3.Transform(rmat, new OpenTK.Vector3(halfW, -halfH, 0));
            ovlFocPts[3] = OpenTK.Vector3.Transform(rmat, new OpenTK.Vector3(-halfW, -halfH, 0));

            // translation
            ovlFocPts[0] += pos;
            ovlFocPts[1] += pos;
            ovlFocPts[2] += pos;
            ovlFocPts[3] += pos;

            // edge vectors
            _ovlFocusedAB = ovlFocPts[1] - ovlFocPts[0];
            _ovlFocusedABAB = OpenTK.Vector3.Dot(_ovlFocusedAB, _ovlFocusedAB);
            _ovlFocusedAD = ovlFocPts[3] - ovlFocPts[0];
            _ovlFocusedADAD = OpenTK.Vector3.Dot(_ovlFocusedAD, _ovlFocusedAD);

            // plane normal
            _planeNormal = OpenTK.Vector3.Cross(defPts[1] - defPts[0], defPts[3] - defPts[0]);
            _planeNormal.Normalize();
        }

        /// <summary>
        /// Raises the event even when active is already the active overlay; the overlay itself is
        /// the event source.
        /// </summary>
        public static void SetActiveOverlay(VROverlay active, bool isManual = false)
        {
            ActiveOverlay = active;
            ActiveOverlayChanged?.Invoke(active, new ActiveOverlayChangedEventArgs(active, isManual));
        }

        public static void SetActiveOverlay(int idx, bool isManual = false)
        {
            // An idx outside ActiveKneeboards throws from the List indexer.
            SetActiveOverlay(ActiveKneeboards[idx], isManual);
        }

        /// <summary>
        /// Pixels are copied byte for byte into a premultiplied 32-bit bitmap, so the source must
        /// already use a matching 32-bit premultiplied BGRA layout. Int32Rect.Empty copies the
        /// whole image, and the buffer size is height times stride of the locked target.
        /// </summary>
        public static System.Drawing.Bitmap BitmapSourceToGDI(BitmapSource bitmap)
        {
            //Convert to a System.Drawing.Bitmap
            var outputBitmap = new System.Drawing.Bitmap(bitmap.PixelWidth, bitmap.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            var boundsRect = new System.Drawing.Rectangle(System.Drawing.Point.Empty, outputBitmap.Size);

            var bitmapData = outputBitmap.LockBits(boundsRect, System.Drawing.Imaging.ImageLockMode.WriteOnly, outputBitmap.PixelFormat);

            bitmap.CopyPixels(
                System.Windows.Int32Rect.Empty,
                bitmapData.Scan0,
                bitmapData.Height * bitmapData.Stride,
                bitmapData.Stride);

            outputBitmap.UnlockBits(bitmapData);

            return outputBitmap;
        }

        /// <summary>
        /// A duplicate registration is ignored. The first overlay registered becomes active without
        /// ActiveOverlayChanged being raised.
        /// </summary>
        private static void RegisterKneeboard(VROverlay kb)
        {
            lock (_managerLockObj)
            {
                if (!ActiveKneeboards.Contains(kb))
                {
                    ActiveKneeboards.Add(kb);

                    if (ActiveOverlay == null)
                    {
                        ActiveOverlay = kb;
                    }
                }
            }
        }

        /// <summary>
        /// When the active overlay leaves, the first remaining one, or null, takes over, again
        /// without raising ActiveOverlayChanged.
        /// </summary>
        private static void UnregisterKneeboard(VROverlay kb)
        {
            lock (_managerLockObj)
            {
                if (ActiveKneeboards.Contains(kb))
                {
                    ActiveKneeboards.Remove(kb);
                }

                if (ActiveOverlay == kb)
                {
                    ActiveOverlay = ActiveKneeboards.Count > 0 ? ActiveKneeboards[0] : null;
                }
            }
        }

        private static int ReserveOverlay()
        {
            lock (_managerLockObj)
            {
                // Post-increment: the first overlay gets Id 0 and NumOverlays becomes 1.
                return NumOverlays++;
            }
        }

        protected abstract bool UpdateTransformInt(OpenTK.Vector3 pos, OpenTK.Quaternion rot);

        /// <summary>
        /// Calculate dot product of current HMD direction and direction to overlay.
        /// </summary>
        /// <param name="hmdDir">HMD view direction</param>
        /// <param name="hmdPos">HMD position</param>
        /// <param name="ovlPos">Position of the overlay</param>
        protected static float GetOverlayToHMDDirAngle(ref OpenTK.Vector3 hmdDir, ref OpenTK.Vector3 hmdPos, ref OpenTK.Vector3 ovlPos)
        {
            // The direction to the overlay is normalized, so the result follows alignment alone,
            // not the distance to the overlay.
            OpenTK.Vector3 toOvl = ovlPos - hmdPos;
            // This is the cosine of the angle only when hmdDir has unit length: an overlay
            // straight ahead gives 1, one at 90° gives 0, and one directly behind gives −1.
            return OpenTK.Vector3.Dot(hmdDir, toOvl.Normalized());
        }

        /// <summary>
        /// Guards ActiveKneeboards and NumOverlays in RegisterKneeboard, UnregisterKneeboard and
        /// ReserveOverlay.
        /// </summary>
        protected static readonly object _managerLockObj = new object();
        public static readonly List<VROverlay> ActiveKneeboards = new List<VROverlay>();
        /// <summary>
        /// Working state of one switch pass, reset by ActiveSwitchReset. It starts at
        /// float.MinValue so the first scored overlay always wins.
        /// </summary>
        private static float SwitchMaxCosTheta = float.MinValue;
        private static VROverlay SwitchActive = null;

        public static bool ArrangeWithControllers { get; set; } = false;

        /// <summary>
        /// Trigger state of each hand from the previous RunArrangeSM call, used to detect the press
        /// edge.
        /// </summary>
        private static bool[] lastHTrigger = new bool[2] { false, false };
        private static VROverlay selectedOvl = null;
        /// <summary>
        /// -1 means no drag is in progress; otherwise it is the index of the hand that grabbed
        /// selectedOvl.
        /// </summary>
        private static int selectedHand = -1;
        /// <summary>
        /// Controller pose at the moment of the grab, the base the drag deltas are measured from.
        /// </summary>
        private static VrkHandStatus _handBase;

        /// <summary>
        /// Arrange state machine; hands must hold at least two entries, left then right. When idle,
        /// a trigger press on either hand grabs ActiveOverlay, and if both press in the same call,
        /// hand 1 wins. While dragging, only the grabbing hand is watched, and its pose relative to
        /// the grab pose becomes the overlay's arrange offset. Example: lifting the hand 0.1 yields
        /// translation (0, 0.1, 0).
        /// </summary>
        protected static void RunArrangeSM(VrkHandStatus[] hands)
        {
            if (selectedHand < 0)
            {
                for (int i = 0; i < 2; ++i)
                {
                    VrkHandStatus h = hands[i];

                    if (h.Trigger && !lastHTrigger[i])
                    {
                        selectedOvl = VROverlay.ActiveOverlay;
                        _handBase = h;
                        selectedHand = i;
                    }
                }
            }
            else
            {
                VrkHandStatus h = hands[selectedHand];

                // On release the offset is committed, both parts are cleared and ArrangeEnded
                // fires, even when no overlay was grabbed, in which case the source is null.
                if (!h.Trigger)
                {
                    selectedOvl?.CommitArrangeTransform();
                    selectedHand = -1;

                    if (selectedOvl != null)
                    {
                        selectedOvl.ArrangeRotation = null;
                        selectedOvl.ArrangeTranslation = null;
                    }

                    // Listeners get the overlay that was moved as the source.
                    ArrangeEnded?.Invoke(selectedOvl, new EventArgs());
                    selectedOvl = null;
                }
                else if (selectedOvl != null)
                {
                    // Rotation from the grab pose to the current hand pose, applied after the
                    // overlay's own rotation in UpdateTransform.
                    selectedOvl.ArrangeRotation = _handBase.Rot.Inverted() * h.Rot;
                    selectedOvl.ArrangeTranslation = new OpenTK.Vector3(
                        h.Pos.X - _handBase.Pos.X,
                        h.Pos.Y - _handBase.Pos.Y,
                        h.Pos.Z - _handBase.Pos.Z
                    );

                    // do a full update including arrange transform
                    selectedOvl.UpdateTransform();
                }
            }

            // Updated on every call, in both states, so the next press edge is measured from this
            // call.
            lastHTrigger[0] = hands[0].Trigger;
            lastHTrigger[1] = hands[1].Trigger;
        }

        protected static void ActiveSwitchReset()
        {
            SwitchMaxCosTheta = float.MinValue;
            SwitchActive = null;
        }

        /// <summary>
        /// Scores use kb._position, the stored position without any in-progress arrange offset. In
        /// AUTO_CLOSER the overlay best aligned with the gaze wins, and the strict &gt; keeps the
        /// earlier overlay on a tie. In AUTO_FOCUSED the last focused overlay evaluated wins. Other
        /// modes pick nothing.
        /// </summary>
        protected static void ActiveSwitchEval(VROverlay kb, ref OpenTK.Vector3 hmdDir, ref OpenTK.Vector3 hmdPos, ref OpenTK.Vector3 position)
        {
            // empty kneeboard are not switchable
            if (kb.DefaultWidth <= 0 && kb.FocusedWidth <= 0)
            {
                return;
            }

            switch (VROverlay.SwitchMode)
            {
                case VrSwitchMode.AUTO_CLOSER:
                {
                    // Overlays behind the viewer score below those in front.
                    float cosTheta = GetOverlayToHMDDirAngle(ref hmdDir, ref hmdPos, ref kb._position);

                    if (cosTheta > SwitchMaxCosTheta)
                    {
                        SwitchMaxCosTheta = cosTheta;
                        SwitchActive = kb;
                    }

                    break;
                }
                case VrSwitchMode.AUTO_FOCUSED:
                    if (kb.IsFocused)
                    {
                        SwitchActive = kb;
                    }

                    break;
            }
        }

        protected static void ActiveSwitchApply()
        {
            // With no candidate the active overlay is kept. A change is reported with isManual
            // false.
            if (SwitchActive != null && ActiveOverlay != SwitchActive)
            {
                VROverlay.SetActiveOverlay(SwitchActive);
            }
        }
    }

    /// <summary>
    /// Event args for FocusChanged event on VROverlay object.
    /// </summary>
    public class FocusChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the new focus state as boolean.
        /// </summary>
        public bool NewState { get; }

        /// <summary>
        /// Create args object.
        /// </summary>
        /// <param name="newState">True if gained focus, false if lost focus.</param>
        public FocusChangedEventArgs(bool newState)
        {
            NewState = newState;
        }
    }

    /// <summary>
    /// Event args for ActiveOverlayChanged event on VROverlay.
    /// </summary>
    public class ActiveOverlayChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the new active kneeboard as VROverlay object
        /// </summary>
        public VROverlay Active { get; }

        /// <summary>
        /// Carries the isManual flag given to SetActiveOverlay; automatic switching through
        /// ActiveSwitchApply passes false.
        /// </summary>
        public bool IsManual { get; }

        /// <summary>
        /// Create args object.
        /// </summary>
        public ActiveOverlayChangedEventArgs(VROverlay active, bool isManual)
        {
            Active = active;
            IsManual = isManual;
        }
    }

    /// <summary>
    /// Task executor which can only execute one task at one time.
    /// </summary>
    class Tasker
    {
        private readonly object _lock = new object();
        private readonly List<Task> _tasks;
        /// <summary>
        /// Built once in the constructor and reused as the continuation of every enqueued task.
        /// </summary>
        public Action<Task> _nextTask;

        /// <summary>
        /// Create tasker object.
        /// </summary>
        /// <param name="len">Internal queue size.</param>
        public Tasker(int len = 2)
        {
            // The list capacity is the queue limit; removal before each add keeps Count at or
            // below it.
            _tasks = new List<Task>(len);
            _nextTask = NextTask;
        }

        /// <summary>
        /// Enqueue new action to be executed.
        /// </summary>
        public void Enqueue(Action action)
        {
            lock (_lock)
            {
                // When full, the newest entry is dropped. With the default size 2, that is the
                // waiting task, never the running one at index 0, so the new action replaces it.
                // The dropped task is never started, so its continuation never runs.
                if (_tasks.Count >= _tasks.Capacity)
                {
                    _tasks.RemoveAt(_tasks.Count - 1);
                }

                var newTask = new Task(action);
                newTask.ContinueWith(_nextTask);
                _tasks.Add(newTask);

                // Only a task entering an empty queue starts here; all later ones are started by
                // NextTask.
                if (_tasks.Count == 1)
                {
                    newTask.Start();
                }
            }
        }

        /// <summary>
        /// Process next action in queue when previous one is done.
        /// </summary>
        private void NextTask(Task t)
        {
            // ContinueWith is registered without options, so this runs even after a task faults,
            // and the queue keeps moving past an exception.
            lock (_lock)
            {
                _tasks.Remove(t);

                // Only a task that has not started yet is started, which avoids a second Start on
                // the head.
                if (_tasks.Count > 0 && _tasks[0].Status == TaskStatus.Created)
                {
                    _tasks[0].Start();
                }
            }
        }
    }
}
