// Stand-in for LibHands: one hand-tracking sample. No real tracker is read.
using OpenTK;

namespace LibHands
{
    /// <summary>
    /// Both hands at one instant, relative to the head. Fields, not properties, because callers
    /// pass some of them by ref.
    /// </summary>
    public struct HandsData
    {
        public bool LeftHandValid;
        public bool RightHandValid;

        /// <summary>
        /// The tracker's time for the sample.
        /// </summary>
        public long Timestamp;

        public Vector3 LeftHandPos;
        public Vector3 RightHandPos;
        public Vector3 LeftHandVel;
        public Vector3 RightHandVel;
        public Quaternion LeftHandRotation;
        public Quaternion RightHandRotation;

        /// <summary>
        /// Five fingers, thumb first through pinky, or null when there is no finger data.
        /// </summary>
        public FingerData[] LeftHandFingers;
        public FingerData[] RightHandFingers;
    }

    /// <summary>
    /// One finger of a sample.
    /// </summary>
    public struct FingerData
    {
        public float Angle;
    }
}
