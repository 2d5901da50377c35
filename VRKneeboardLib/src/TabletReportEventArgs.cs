/*
 * Immutable event data holding tablet button bits, widened from one byte.
 */
using System;

namespace VRKneeboardLib
{
    public class TabletReportEventArgs : EventArgs
    {
        public UInt32 Buttons { get; }

        public TabletReportEventArgs(byte buttons)
        {
            Buttons = buttons;
        }
    }
}
