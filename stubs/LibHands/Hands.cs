// Stand-in for LibHands: the hand-tracker base class. No real tracker is read.
using System;

namespace LibHands
{
    /// <summary>
    /// A hand tracker that raises DataAvailable with each new sample.
    /// </summary>
    public abstract class Hands
    {
        public event EventHandler<HandsDataEventArgs> DataAvailable;

        public abstract void Start();

        public abstract void Stop();

        protected void OnDataAvailable(HandsData data)
        {
            DataAvailable?.Invoke(this, new HandsDataEventArgs(data));
        }
    }

    /// <summary>
    /// Carries one sample.
    /// </summary>
    public class HandsDataEventArgs : EventArgs
    {
        public HandsDataEventArgs(HandsData data)
        {
            Data = data;
        }

        public HandsData Data { get; }
    }
}
