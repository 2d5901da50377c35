// Stand-in for SharpDX.DirectInput: the system keyboard. No real device is read: the pressed keys
// are those a test sets with Keyboard.SetPressedKeys.
using System;
using System.Collections.Generic;
using System.Linq;

namespace SharpDX.DirectInput
{
    /// <summary>
    /// The system keyboard. Every instance reads the same keyboard, as every instance made on a
    /// real machine would.
    /// </summary>
    public class Keyboard : Device
    {
        private static readonly object KeysSync = new object();
        private static readonly List<Keyboard> Instances = new List<Keyboard>();
        private static Key[] pressedKeys = new Key[0];

        public Keyboard(DirectInput directInput)
            : base(new DeviceInstance(Guid.Empty, "Keyboard"))
        {
            lock (KeysSync)
            {
                Instances.Add(this);
            }
        }

        /// <summary>
        /// Test hook: sets the keys held down on the keyboard, in the given order and without
        /// repeats; no keys releases them all. The keys stay held until the next call. Every
        /// acquired keyboard signals the handle given to its SetNotification.
        /// </summary>
        public static void SetPressedKeys(params Key[] keys)
        {
            Keyboard[] keyboards;
            lock (KeysSync)
            {
                pressedKeys = (keys ?? new Key[0]).Distinct().ToArray();
                keyboards = Instances.ToArray();
            }

            foreach (Keyboard keyboard in keyboards)
            {
                keyboard.Notify();
            }
        }

        /// <summary>
        /// Each call returns a new state with its own list of the keys held now.
        /// </summary>
        public KeyboardState GetCurrentState()
        {
            lock (KeysSync)
            {
                return new KeyboardState(new List<Key>(pressedKeys));
            }
        }
    }

    /// <summary>
    /// One reading of the keyboard.
    /// </summary>
    public class KeyboardState
    {
        public KeyboardState(List<Key> pressedKeys)
        {
            PressedKeys = pressedKeys;
        }

        public List<Key> PressedKeys { get; }
    }
}
