// Stand-in for SharpDX.DirectInput: a game controller. No real device is read: the controllers are
// those a test attaches with Joystick.Attach; every button reads released and every hat reads
// centred unless a test sets it with Joystick.SetPointOfViewControllers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharpDX.DirectInput
{
    /// <summary>
    /// A game controller opened by its instance GUID.
    /// </summary>
    public class Joystick : Device
    {
        private static readonly object StatesSync = new object();
        private static readonly List<DeviceInstance> Attached = new List<DeviceInstance>();
        private static readonly Dictionary<Guid, int[]> Hats = new Dictionary<Guid, int[]>();
        private static readonly List<Joystick> Instances = new List<Joystick>();

        /// <summary>
        /// Throws for a GUID that <see cref="DirectInput.GetDevices"/> does not list, as the real
        /// library fails for a device that is not attached.
        /// </summary>
        public Joystick(DirectInput directInput, Guid instanceGuid)
            : base(directInput.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AllDevices)
                .FirstOrDefault(d => d.InstanceGuid == instanceGuid)
                ?? throw new ArgumentException("No game controller is attached with GUID " + instanceGuid))
        {
            lock (StatesSync)
            {
                Instances.Add(this);
            }
        }

        /// <summary>
        /// Test hook: attaches a game controller, which GetDevices lists from then on.
        /// </summary>
        public static void Attach(DeviceInstance device)
        {
            lock (StatesSync)
            {
                Attached.Add(device);
            }
        }

        /// <summary>
        /// Test hook: sets the angles of the controller's hats from hat 0 on; hats not given read
        /// centred. Every acquired instance of that controller signals the handle given to its
        /// SetNotification.
        /// </summary>
        public static void SetPointOfViewControllers(Guid instanceGuid, params int[] angles)
        {
            Joystick[] joysticks;
            lock (StatesSync)
            {
                Hats[instanceGuid] = (int[])angles.Clone();
                joysticks = Instances.Where(j => j.Information.InstanceGuid == instanceGuid).ToArray();
            }

            foreach (Joystick joystick in joysticks)
            {
                joystick.Notify();
            }
        }

        internal static IList<DeviceInstance> AttachedDevices()
        {
            lock (StatesSync)
            {
                return new List<DeviceInstance>(Attached);
            }
        }

        /// <summary>
        /// Each call returns a new state with the hat angles set now.
        /// </summary>
        public JoystickState GetCurrentState()
        {
            JoystickState state = new JoystickState();
            lock (StatesSync)
            {
                if (Hats.TryGetValue(Information.InstanceGuid, out int[] angles))
                {
                    Array.Copy(angles, state.PointOfViewControllers, Math.Min(angles.Length, state.PointOfViewControllers.Length));
                }
            }

            return state;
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
