/*
 * Turns DirectInput keyboard and game-controller state, plus pen-tablet button events from
 * VrkTabletManager, into press and release events and into ButtonFunction injections through
 * VrkTabletRouter. A single shared instance enumerates the controllers once, when it is first
 * used. Start acquires every device, points them all at one AutoResetEvent and launches a worker
 * thread, and Stop reverses each of those steps. The worker wakes on that event and runs Process,
 * which compares the current key combination, buttons and hats against state kept from the
 * previous pass. Press and release lists are gathered across all devices and injected together at
 * the end of each pass, while tablet buttons are forwarded as events and mapped on request through
 * GetTabletFunction and GetStylusFunction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using SharpDX.DirectInput;
using log4net;

namespace VRKneeboardLib
{
    /// <summary>
    /// Constructed only through Instance, so every caller shares one set of devices, mapping tables
    /// and held-key state.
    /// </summary>
    public class DxInput : IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Every Joystick and the Keyboard are created from this object, which is why Dispose
        /// releases it after them.
        /// </summary>
        private readonly DirectInput input = new DirectInput();

        /// <summary>
        /// Filled once in the constructor, so controllers attached afterwards are not seen by this
        /// instance.
        /// </summary>
        private readonly List<Joystick> sticks = new List<Joystick>();

        /// <summary>
        /// Last seen button states per controller InstanceGuid, created on the first successful
        /// poll of that controller with every button unpressed.
        /// </summary>
        private readonly Dictionary<Guid, bool[]> btnstate = new Dictionary<Guid, bool[]>();
        /// <summary>
        /// Last seen hat angles per controller InstanceGuid, compared against each new reading in
        /// Process.
        /// </summary>
        private readonly Dictionary<Guid, int[]> povstate = new Dictionary<Guid, int[]>();

        private readonly Keyboard keyboard;

        /// <summary>
        /// The worker running Run; it is non-null exactly while started, which is how Start and
        /// Stop detect a repeated call.
        /// </summary>
        private Thread th;
        /// <summary>
        /// Serialises Start and Stop so the thread, notifications, acquisitions and tablet
        /// subscriptions change together.
        /// </summary>
        private readonly object thsync = new object();
        /// <summary>
        /// Checked by Run between waits, so after Stop sets it the join can take up to one 500 ms
        /// timeout plus a Process pass already running.
        /// </summary>
        private bool _threadExit;

        public delegate void JoyBtnHandler(object source, JoyControllerEventArgs ea);

        public event JoyBtnHandler JoyBtnPressed;
        public event JoyBtnHandler JoyBtnReleased;

        public delegate void KeyComboHandler(object source, KeyComboEventArgs ea);

        /// <summary>
        /// Key combination from the previous pass, used only to decide whether the KeyCombo event
        /// fires.
        /// </summary>
        private KeyCombo LastKeys;

        private bool disposed;

        public delegate void PenTabletButtonHandler(object source, PenTabletButtonEventArgs ea);

        public event KeyComboHandler KeyCombo;
        public event PenTabletButtonHandler PenTabletButtonPressed;
        public event PenTabletButtonHandler PenTabletButtonReleased;


        /// <summary>
        /// Devices are only created here; none is acquired or given a notification handle until
        /// Start.
        /// </summary>
        private DxInput()
        {
            IEnumerable<DeviceInstance> jsticks = input.GetDevices(DeviceClass.GameControl, DeviceEnumerationFlags.AllDevices);

            foreach (DeviceInstance instance in jsticks)
            {
                Joystick joystick = new Joystick(input, instance.InstanceGuid);
                sticks.Add(joystick);
            }

            keyboard = new Keyboard(input);
        }

        /// <summary>
        /// Holding the instance in a nested class defers construction, and with it the device
        /// enumeration, until Instance is first read, and static initialisation runs that
        /// construction once.
        /// </summary>
        private class Nested
        {
            internal static readonly DxInput instance = new DxInput();
        }

        public static DxInput Instance
        {
            get { return Nested.instance; }
        }

        /// <summary>
        /// Lookup tables read by Process and GetFunction; the equality of each key type decides
        /// which mapping matches.
        /// </summary>
        public Dictionary<JoyBtnPov, ButtonFunction> JoyFunctions { get; set; } = new Dictionary<JoyBtnPov, ButtonFunction>();
        public Dictionary<KeyCombo, ButtonFunction> KeyFunctions { get; set; } = new Dictionary<KeyCombo, ButtonFunction>();
        public Dictionary<PenTabletButton, ButtonFunction> PenTabletFunctions { get; set; } = new Dictionary<PenTabletButton, ButtonFunction>();

        /// <summary>
        /// Functions currently held through the keyboard; Process adds a function when its
        /// combination appears and removes it, with a release, once the combination is gone.
        /// </summary>
        public List<ButtonFunction> KeyboardActive { get; set; } = new List<ButtonFunction>();

        /// <summary>
        /// Shared by the keyboard and every stick, so input on any device wakes the worker; several
        /// signals before a wait collapse into one pass, which is enough because Process reads full
        /// state.
        /// </summary>
        private readonly AutoResetEvent _inputEvt = new AutoResetEvent(false);

        public void Start()
        {
            lock (thsync)
            {
                // Runs even when already started, so a pending signal is dropped and the worker
                // waits for the next device input.
                _inputEvt.Reset();
                if (th != null)
                {
                    return;
                }

                // The handle is set before Acquire because DirectInput accepts an event
                // notification only while the device is unacquired.
                keyboard.SetNotification(_inputEvt);
                keyboard.Acquire();

                foreach (Joystick j in sticks)
                {
                    j.SetNotification(_inputEvt);
                    j.Acquire();
                }

                // Tablet events are forwarded only while started; Stop removes these same
                // handlers.
                VrkTabletManager.ExtButtonDown += VrkTabletManager_ExtButtonDown;
                VrkTabletManager.ExtButtonUp += VrkTabletManager_ExtButtonUp;
                VrkTabletManager.StylusButtonDown += VrkTabletManager_StylusButtonDown;
                VrkTabletManager.StylusButtonUp += VrkTabletManager_StylusButtonUp;

                _threadExit = false;
                th = new Thread(Run);
                th.Start();
            }
        }

        public void Stop()
        {
            lock (thsync)
            {
                if (th == null)
                {
                    return;
                }

                _threadExit = true;
                // Join waits for any running Process to finish, so the devices are not unacquired
                // while the worker is still polling them.
                th.Join();
                th = null;

                keyboard.Unacquire();
                keyboard.SetNotification(null);

                foreach (Joystick j in sticks)
                {
                    j.Unacquire();
                    j.SetNotification(null);
                }

                VrkTabletManager.ExtButtonDown -= VrkTabletManager_ExtButtonDown;
                VrkTabletManager.ExtButtonUp -= VrkTabletManager_ExtButtonUp;
                VrkTabletManager.StylusButtonDown -= VrkTabletManager_StylusButtonDown;
                VrkTabletManager.StylusButtonUp -= VrkTabletManager_StylusButtonUp;
            }
        }

        /// <summary>
        /// Blocks until _threadExit is set; the 500 ms timeout lets the loop notice the flag even
        /// when no input arrives.
        /// </summary>
        public void Run()
        {
            while (!_threadExit)
            {
                if (_inputEvt.WaitOne(500))
                {
                    Process();
                }
            }
        }

        /// <summary>
        /// One pass builds funcdown and funcup from keyboard, buttons and hats, then injects them,
        /// releases first. It changes the state dictionaries and KeyboardActive without a lock, and
        /// Run is its only caller here.
        /// </summary>
        private void Process()
        {
            List<ButtonFunction> funcdown = new List<ButtonFunction>();
            List<ButtonFunction> funcup = new List<ButtonFunction>();

            List<ButtonFunction> activenow = new List<ButtonFunction>();

            keyboard.Poll();
            // A mapping matches only when its KeyCombo equals this one, which is built from every
            // key pressed right now.
            KeyCombo kc = new KeyCombo(keyboard.GetCurrentState().PressedKeys);

            if (!kc.Equals(LastKeys))
            {
                KeyCombo?.Invoke(this, new KeyComboEventArgs(kc));
            }

            // /
            // / KEYBOARD
            // /

            foreach (KeyValuePair<KeyCombo, ButtonFunction> keyfunc in KeyFunctions)
            {
                if (keyfunc.Key.Equals(kc))
                {
                    activenow.Add(keyfunc.Value);
                }
            }

            // With one combination held for two passes, the first pass adds its function to
            // funcdown and KeyboardActive and the second finds it already active and adds nothing.
            foreach (ButtonFunction func in activenow)
            {
                if (!KeyboardActive.Contains(func))
                {
                    funcdown.Add(func);
                    KeyboardActive.Add(func);
                }
            }

            // Stale entries are gathered first because KeyboardActive cannot be changed while the
            // loop below enumerates it.
            List<ButtonFunction> removeFunctions = new List<ButtonFunction>();

            foreach (ButtonFunction func in KeyboardActive)
            {
                if (!activenow.Contains(func))
                {
                    removeFunctions.Add(func);
                }
            }

            foreach (ButtonFunction func in removeFunctions)
            {
                funcup.Add(func);
                KeyboardActive.Remove(func);
            }


            LastKeys = kc;

            // /
            // / JOYSTICK
            // /

            foreach (Joystick j in sticks)
            {
                JoystickState state;
                try
                {
                    // Any exception while polling skips this controller for the pass and leaves
                    // its stored state unchanged.
                    j.Poll();
                    state = j.GetCurrentState();
                }
                catch (Exception)
                {
                    continue;
                }

                if (!btnstate.ContainsKey(j.Information.InstanceGuid))
                {
                    btnstate[j.Information.InstanceGuid] = new bool[state.Buttons.Length];
                }

                bool[] buttonstate = btnstate[j.Information.InstanceGuid];

                for (int btn = 0; btn < state.Buttons.Length; btn++)
                {
                    bool pressed = state.Buttons[btn];
                    // Only changes are reported, so a button held across passes raises nothing
                    // after its first press.
                    if (buttonstate[btn] != pressed)
                    {
                        // Each change raises an event whether or not the button is mapped; mapped
                        // ones also join the injection lists.
                        JoyBtnPov jp = new JoyBtnPov(j, btn);

                        JoyControllerEventArgs ja = new JoyControllerEventArgs(jp);

                        if (pressed)
                        {
                            JoyBtnPressed?.Invoke(this, ja);
                            if (JoyFunctions.ContainsKey(jp))
                            {
                                funcdown.Add(JoyFunctions[jp]);
                            }
                        }
                        else
                        {
                            JoyBtnReleased?.Invoke(this, ja);
                            if (JoyFunctions.ContainsKey(jp))
                            {
                                funcup.Add(JoyFunctions[jp]);
                            }
                        }

                        buttonstate[btn] = pressed;
                    }
                }

                if (!povstate.ContainsKey(j.Information.InstanceGuid))
                {
                    // Every slot starts at -1, the centred reading, so a hat resting at 9000 on
                    // the first pass raises a press for 9000 and no release.
                    int[] a = new int[state.Buttons.Length];
                    povstate[j.Information.InstanceGuid] = a;
                    for (int i = 0; i < a.Length; i++)
                    {
                        a[i] = -1;
                    }
                }

                int[] lpovs = povstate[j.Information.InstanceGuid];

                for (int pov = 0; pov < state.PointOfViewControllers.Length; pov++)
                {
                    int angle = state.PointOfViewControllers[pov];

                    if (lpovs[pov] != angle)
                    {
                        JoyBtnPov jp = new JoyBtnPov(j, pov, angle);

                        JoyControllerEventArgs ja = new JoyControllerEventArgs(jp);

                        // A centred hat reads -1. The angle is part of the JoyBtnPov key, so a
                        // change presses the new direction unless the hat is now centred, and
                        // releases the previous one unless the hat was centred.
                        if (angle >= 0)
                        {
                            JoyBtnPressed?.Invoke(this, ja);
                            if (JoyFunctions.ContainsKey(jp))
                            {
                                funcdown.Add(JoyFunctions[jp]);
                            }
                        }

                        if (lpovs[pov] >= 0)
                        {
                            jp = new JoyBtnPov(j, pov, lpovs[pov]);
                            JoyBtnReleased?.Invoke(this, new JoyControllerEventArgs(jp));
                            if (JoyFunctions.ContainsKey(jp))
                            {
                                funcup.Add(JoyFunctions[jp]);
                            }
                        }

                        lpovs[pov] = angle;
                    }
                }
            }

            //
            // Inject functions
            //

            foreach (ButtonFunction func in funcup)
            {
                // A function both released and pressed in one pass is injected neither way and
                // keeps its state; a hat moving from 0 to 9000 with both directions mapped to one
                // function keeps that function held.
                if (funcdown.Contains(func))
                {
                    // DO NOT DO A THING
                }
                else
                {
                    // Releases are injected before presses, so a function replaced by another in
                    // one pass goes up before the new one goes down.
                    VrkTabletRouter.InjectFunctionToActive(this, func, false);
                }
            }

            foreach (ButtonFunction func in funcdown)
            {
                if (funcup.Contains(func))
                {
                    // DO NOT DO A THING
                }
                else
                {
                    VrkTabletRouter.InjectFunctionToActive(this, func, true);
                }
            }
        }

        /// <summary>
        /// Tablet buttons are looked up with isTablet true and stylus buttons with false, so the
        /// same button value can map to different functions for each.
        /// </summary>
        public ButtonFunction GetTabletFunction(TabButtonEventArgs ea)
        {
            return GetFunction(ea, true);
        }

        public ButtonFunction GetStylusFunction(TabButtonEventArgs ea)
        {
            return GetFunction(ea, false);
        }

        private ButtonFunction GetFunction(TabButtonEventArgs ea, bool isTablet)
        {
            PenTabletButton tb = new PenTabletButton(ea.SourceId, ea.Button, isTablet);

            if (PenTabletFunctions.ContainsKey(tb))
            {
                return PenTabletFunctions[tb];
            }

            // Unmapped buttons yield ButtonFunction.NOTHING rather than null.
            return ButtonFunction.NOTHING;
        }

        private void VrkTabletManager_StylusButtonUp(object source, TabButtonEventArgs ea)
        {
            // Stylus events carrying no button bit are dropped, while the express-button handlers
            // below forward every event.
            if (ea.Button == StylusButtonBit.None)
            {
                return;
            }

            // The tablet manager's source is passed on rather than this instance.
            PenTabletButtonReleased?.Invoke(source, new PenTabletButtonEventArgs(new PenTabletButton(ea.SourceId, ea.Button, false)));
        }

        private void VrkTabletManager_StylusButtonDown(object source, TabButtonEventArgs ea)
        {
            if (ea.Button == StylusButtonBit.None)
            {
                return;
            }

            PenTabletButtonPressed?.Invoke(source, new PenTabletButtonEventArgs(new PenTabletButton(ea.SourceId, ea.Button, false)));
        }

        private void VrkTabletManager_ExtButtonUp(object source, TabButtonEventArgs ea)
        {
            PenTabletButtonReleased?.Invoke(source, new PenTabletButtonEventArgs(new PenTabletButton(ea.SourceId, ea.Button, true)));
        }

        private void VrkTabletManager_ExtButtonDown(object source, TabButtonEventArgs ea)
        {
            PenTabletButtonPressed?.Invoke(source, new PenTabletButtonEventArgs(new PenTabletButton(ea.SourceId, ea.Button, true)));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // The flag turns repeated calls into no-ops.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Stop runs first, so the devices are unacquired and the thread has ended before
                // the devices and then the DirectInput object are released.
                Stop();

                keyboard.Dispose();
                foreach (Joystick j in sticks)
                {
                    j.Dispose();
                }

                input.Dispose();
                
            }
            
            disposed = true;
        }

        public JoyBtnPov BuildJoyBtn(Guid guid, int btn)
        {
            // A stick listed in sticks is reused; only a GUID not listed there gets a fresh
            // Joystick, which is never acquired or polled.
            Joystick joy = sticks.Find(s => s.Information.InstanceGuid == guid) ?? new Joystick(input, guid);
            return new JoyBtnPov(joy, btn);
        }

        /// <summary>
        /// JoyBtnPov.Parse defines the accepted string format; this instance supplies its
        /// DirectInput object to it.
        /// </summary>
        public JoyBtnPov BuildJoyBtn(string id)
        {
            return JoyBtnPov.Parse(input, id);
        }
    }
}
