/*
 * Carries which button function changed and whether it is now on, for input-change events.
 */
using System;

namespace VRKneeboardLib
{
    public class InputFunctionEventArgs : EventArgs
    {
        public ButtonFunction Function { get; }
        public bool IsOn { get; }

        public InputFunctionEventArgs(ButtonFunction function, bool on)
        {
            Function = function;
            IsOn = on;
        }

    }
}
