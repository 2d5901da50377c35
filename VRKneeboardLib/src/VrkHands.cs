/*
 * Writes hand-tracking samples into the shared-memory struct, converting hand data given relative
 * to the head into the HMD's reference frame. Start creates the tracker once and subscribes to it.
 * Its callback stores the latest sample under a lock and wakes a waiting reader. HandsUpdate can
 * wait for a new sample, then copies the latest one out of the lock and writes status, timestamp,
 * position, velocity, orientation and finger angles for both hands. The HMD pose must already be
 * in the struct, because every hand value is derived from it.
 */
using LibHands;
using OpenTK;
using static VRKneeboardLib.OVRShm;

namespace VRKneeboardLib {
    public class VrkHands
    {
        /// <summary>
        /// This static value is shared by all instances. It is added to both hand positions before
        /// rotation, so it is given in head-local coordinates.
        /// </summary>
        public static Vector3 Offset { get; set; } = Vector3.Zero;
        readonly object synchObj = new object();

        private Hands hands;
        private HandsData data;
        /// <summary>
        /// Repeated calls reuse the existing tracker, so the handler is attached only once.
        /// </summary>
        public void Start()
        {
            if (hands == null)
            {
                hands = new LeapHands();
                hands.DataAvailable += Hands_DataAvailable;
            }
            hands.Start();
        }

        /// <summary>
        /// Does nothing before the first Start. The tracker is kept, so a later Start restarts it.
        /// </summary>
        public void Stop()
        {
            hands?.Stop();
        }
        private void Hands_DataAvailable(object source, HandsDataEventArgs ea)
        {
            lock (synchObj)
            {
                data = ea.Data;
                // Wakes one thread blocked in HandsUpdate's wait, so it reads this sample at once.
                System.Threading.Monitor.Pulse(synchObj);
            }
        }

        /// <summary>
        /// With timeout 0 this returns the latest stored sample without waiting. Otherwise it waits
        /// up to timeout milliseconds, and on expiry it uses whatever sample is stored anyway.
        /// Monitor.Wait releases the lock while waiting, so the callback can still deliver data.
        /// The conversion runs outside the lock.
        /// </summary>
        public void HandsUpdate(ref ShmStruct shmdata, int timeout = 0)
        {
            HandsData handsdata;
            lock (synchObj)
            {
                if (timeout > 0)
                {
                    System.Threading.Monitor.Wait(synchObj, timeout);
                }
                handsdata = data;
            }
            UpdateHands(ref shmdata, ref handsdata);
        }

        private static void UpdateHands(ref ShmStruct shmdata, ref HandsData handsdata)
        {
            // Bit 0 marks a valid left hand and bit 1 a valid right hand, so both valid gives 3.
            shmdata.Hands_Status = (uint)((handsdata.LeftHandValid ? 1 : 0) | (handsdata.RightHandValid ? 2 : 0));
            shmdata.Hands_Timestamp = (uint)(handsdata.Timestamp);

            // The constructor takes X, Y, Z, W in that order.
            var headOri = new Quaternion(shmdata.HMD_OrientationX, shmdata.HMD_OrientationY, shmdata.HMD_OrientationZ, shmdata.HMD_OrientationW);
            Vector3 headPos;
            headPos.X = shmdata.HMD_PositionX;
            headPos.Y = shmdata.HMD_PositionY;
            headPos.Z = shmdata.HMD_PositionZ;

            // Left
            Vector3 result;
            // World position is the hand position plus Offset, rotated by the head orientation,
            // plus the head position. For example, with a hand at (0, 0, -0.3), zero Offset, and
            // an unrotated head at (0, 1.2, 0), the result is (0, 1.2, -0.3).
            Vector3 tempLeftHandPos = handsdata.LeftHandPos + Offset;
            Vector3.Transform(ref tempLeftHandPos, ref headOri, out result);
            Vector3.Add(ref result, ref headPos, out result);
            shmdata.HandLeft_PositionX = result.X;
            shmdata.HandLeft_PositionY = result.Y;
            shmdata.HandLeft_PositionZ = result.Z;

            // Velocity is a direction, so it is only rotated and not translated.
            Vector3.Transform(ref handsdata.LeftHandVel, ref headOri, out result);
            shmdata.HandLeft_VelX = result.X;
            shmdata.HandLeft_VelY = result.Y;
            shmdata.HandLeft_VelZ = result.Z;

            Quaternion orientation;
            // The orientation is the head orientation multiplied by the inverse of the hand
            // rotation.
            var temp = handsdata.LeftHandRotation.Inverted();
            Quaternion.Multiply(ref headOri, ref temp, out orientation);
            shmdata.HandLeft_OrientationW = orientation.W;
            shmdata.HandLeft_OrientationX = orientation.X;
            shmdata.HandLeft_OrientationY = orientation.Y;
            shmdata.HandLeft_OrientationZ = orientation.Z;

            // Entries 0 to 4 run from thumb to pinky. When the array is null, the struct keeps its
            // previous angles.
            if (handsdata.LeftHandFingers != null)
            {
                shmdata.HandLeft_ThumbAngle = handsdata.LeftHandFingers[0].Angle;
                shmdata.HandLeft_IndexAngle = handsdata.LeftHandFingers[1].Angle;
                shmdata.HandLeft_MiddleAngle = handsdata.LeftHandFingers[2].Angle;
                shmdata.HandLeft_RingAngle = handsdata.LeftHandFingers[3].Angle;
                shmdata.HandLeft_PinkyAngle = handsdata.LeftHandFingers[4].Angle;
            }

            // Right

            UpdateHandsRight(ref shmdata, ref handsdata, ref headOri, ref headPos);
        }

        /// <summary>
        /// Mirrors the left-hand conversion, with the same position, velocity, orientation and
        /// finger rules.
        /// </summary>
        private static void UpdateHandsRight(ref ShmStruct shmdata, ref HandsData handsdata, ref Quaternion headOri, ref Vector3 headPos)
        {
            // Right
            Vector3 result;
            Vector3 tempRightHandPos = handsdata.RightHandPos + Offset;
            Vector3.Transform(ref tempRightHandPos, ref headOri, out result);
            Vector3.Add(ref result, ref headPos, out result);
            shmdata.HandRight_PositionX = result.X;
            shmdata.HandRight_PositionY = result.Y;
            shmdata.HandRight_PositionZ = result.Z;

            Vector3.Transform(ref handsdata.RightHandVel, ref headOri, out result);
            shmdata.HandRight_VelX = result.X;
            shmdata.HandRight_VelY = result.Y;
            shmdata.HandRight_VelZ = result.Z;

            Quaternion orientation;
            var temp = handsdata.RightHandRotation.Inverted();
            Quaternion.Multiply(ref headOri, ref temp, out orientation);
            shmdata.HandRight_OrientationW = orientation.W;
            shmdata.HandRight_OrientationX = orientation.X;
            shmdata.HandRight_OrientationY = orientation.Y;
            shmdata.HandRight_OrientationZ = orientation.Z;

            if (handsdata.RightHandFingers != null)
            {
                shmdata.HandRight_ThumbAngle = handsdata.RightHandFingers[0].Angle;
                shmdata.HandRight_IndexAngle = handsdata.RightHandFingers[1].Angle;
                shmdata.HandRight_MiddleAngle = handsdata.RightHandFingers[2].Angle;
                shmdata.HandRight_RingAngle = handsdata.RightHandFingers[3].Angle;
                shmdata.HandRight_PinkyAngle = handsdata.RightHandFingers[4].Angle;
            }
        }
  
    }
}
