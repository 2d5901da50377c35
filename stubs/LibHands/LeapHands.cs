// Stand-in for LibHands: the Leap Motion tracker. No real device is read: the samples are those a
// test hands to LeapHands.Feed.
using System.Collections.Generic;

namespace LibHands
{
    /// <summary>
    /// The Leap Motion tracker. Every instance reads the same device, and an instance raises
    /// DataAvailable only between its Start and Stop.
    /// </summary>
    public class LeapHands : Hands
    {
        private static readonly object RunningSync = new object();
        private static readonly List<LeapHands> Running = new List<LeapHands>();

        public override void Start()
        {
            lock (RunningSync)
            {
                if (!Running.Contains(this))
                {
                    Running.Add(this);
                }
            }
        }

        public override void Stop()
        {
            lock (RunningSync)
            {
                Running.Remove(this);
            }
        }

        /// <summary>
        /// Test hook: delivers one sample as if the device had produced it. Every started tracker
        /// raises DataAvailable with it, on the calling thread; with none started the sample is
        /// dropped.
        /// </summary>
        public static void Feed(HandsData data)
        {
            LeapHands[] trackers;
            lock (RunningSync)
            {
                trackers = Running.ToArray();
            }

            foreach (LeapHands tracker in trackers)
            {
                tracker.OnDataAvailable(data);
            }
        }
    }
}
