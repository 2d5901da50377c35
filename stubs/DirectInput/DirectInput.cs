// Stand-in for SharpDX.DirectInput: the DirectInput entry point. No real device is read, and the
// only game controllers listed are those a test attaches with Joystick.Attach.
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
        /// Lists the game controllers attached now; with none attached the list is empty.
        /// </summary>
        public IList<DeviceInstance> GetDevices(DeviceClass deviceClass, DeviceEnumerationFlags flags)
        {
            return Joystick.AttachedDevices();
        }

        public void Dispose()
        {
        }
    }
}
