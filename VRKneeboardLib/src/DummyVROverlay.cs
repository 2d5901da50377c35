using OpenTK;

namespace VRKneeboardLib
{
    /// <summary>
    /// The overlay of VR mode "Off": it keeps the pose, sizes and hit-test geometry of the base
    /// class, takes every bitmap and shows nothing, so the panels work without a headset.
    /// </summary>
    public class DummyVROverlay : VROverlay
    {
        public DummyVROverlay() : base(true, true)
        {
        }

        public override bool Probe()
        {
            return true;
        }

        protected override bool StartOverlayInt()
        {
            return true;
        }

        protected override bool LaunchOverlayInt()
        {
            return true;
        }

        protected override void StopOverlayInt()
        {
        }

        protected override bool SetBitmapInt(CompositorResult bitmap)
        {
            // The overlay owns the bitmap it is given; nothing shows it, so it is released at once.
            bitmap.Dispose();
            return true;
        }

        public override void Recenter()
        {
        }

        protected override void UpdateFocus(bool focused)
        {
        }

        protected override bool UpdateWidth(float width)
        {
            return true;
        }

        protected override bool UpdateTransformInt(Vector3 pos, Quaternion rot)
        {
            return true;
        }
    }
}
