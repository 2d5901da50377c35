// Stand-in for SharpDX.DirectInput: the DirectInput entry point. No real device is read, and no
// game controller is ever listed.
using System;
using System.Collections.Generic;

namespace SharpDX.DirectInput
{
    /// <summary>
    /// The kind of device asked for by <see cref="DirectInput.GetDevices"/>.
    /// </summary>
    public enum DeviceClass
    {
        GameControl = 4,
    }

    /// <summary>
    /// Which devices <see cref="DirectInput.GetDevices"/> lists.
    /// </summary>
    [Flags]
    public enum DeviceEnumerationFlags
    {
        AllDevices = 0,
    }

    /// <summary>
    /// Lists the attached input devices and is handed to the device constructors.
    /// </summary>
    public class DirectInput : IDisposable
    {
        /// <summary>
        /// No game controller is attached to the stand-in, so the list is always empty.
        /// </summary>
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags)
        {
            return new List<DeviceInstance>();
        }

        public void Dispose()
        {
        }
    }
}
