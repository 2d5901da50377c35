// Stand-in for SharpDX.DirectInput: the members common to the keyboard and the joystick. No real
// device is read.
using System;
using System.Threading;

namespace SharpDX.DirectInput
{
    /// <summary>
    /// Acquisition and the notification handle shared by <see cref="Keyboard"/> and
    /// <see cref="Joystick"/>.
    /// </summary>
    public abstract class Device : IDisposable
    {
        private readonly object sync = new object();
        private WaitHandle notification;
        private bool acquired;

        protected Device(DeviceInstance information)
        {
            Information = information;
        }

        public DeviceInstance Information { get; }

        public void Acquire()
        {
            lock (sync)
            {
                acquired = true;
            }
        }

        public void Unacquire()
        {
            lock (sync)
            {
                acquired = false;
            }
        }

        /// <summary>
        /// The stand-in holds its state in memory, so there is nothing to poll.
        /// </summary>
        public void Poll()
        {
        }

        /// <summary>
        /// The handle is signalled when the device state changes while the device is acquired.
        /// Null removes the handle.
        /// </summary>
        public void SetNotification(WaitHandle eventHandle)
        {
            lock (sync)
            {
                notification = eventHandle;
            }
        }

        /// <summary>
        /// The stand-in holds no native device, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Signals the notification handle, if one is set and the device is acquired.
        /// </summary>
        protected void Notify()
        {
            lock (sync)
            {
                if (acquired && notification is EventWaitHandle handle)
                {
                    handle.Set();
                }
            }
        }
    }
}
