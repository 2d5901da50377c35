/*
 * Immutable pen sample for events: coordinates, pressure, button bits and proximity.
 */
using System;

namespace VRKneeboardLib
{
    public class PenReportEventArgs : EventArgs
    {
        public UInt32 X { get; }
        public UInt32 Y { get; }
        public float Pressure { get; }

        public UInt32 Buttons { get; }
        public bool Proximity { get; }

        /// <summary>
        /// The buttons byte widens to UInt32, so only the low eight bits can ever be set.
        /// </summary>
        public PenReportEventArgs(UInt32 x, UInt32 y, byte buttons, float pressure, bool proximity)
        {
            X = x;
            Y = y;
            Buttons = buttons;

            Pressure = pressure;

            Proximity = proximity;
        }
    }
}
