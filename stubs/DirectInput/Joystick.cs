// Stand-in for SharpDX.DirectInput: a game controller. No real device is read: every button reads
// released and every hat reads centred.
using System;

namespace SharpDX.DirectInput
{
    /// <summary>
    /// A game controller opened by its instance GUID.
    /// </summary>
    public class Joystick : Device
    {
        /// <summary>
        /// Any GUID is accepted. The name is built from the GUID, so two instances made from the
        /// same GUID carry the same name.
        /// </summary>
        public Joystick(DirectInput directInput, Guid instanceGuid)
            : base(new DeviceInstance(instanceGuid, "Joystick " + instanceGuid))
        {
        }

        public JoystickState GetCurrentState()
        {
            return new JoystickState();
        }
    }

    /// <summary>
    /// One reading of a game controller.
    /// </summary>
    public class JoystickState
    {
        public JoystickState()
        {
            Buttons = new bool[128];
            PointOfViewControllers = new int[4];
            for (int i = 0; i < PointOfViewControllers.Length; i++)
            {
                PointOfViewControllers[i] = -1;
            }
        }

        /// <summary>
        /// True for each button held down.
        /// </summary>
        public bool[] Buttons { get; }

        /// <summary>
        /// Hat angles in hundredths of a degree clockwise from up, or -1 for a centred hat.
        /// </summary>
        public int[] PointOfViewControllers { get; }
    }
}
