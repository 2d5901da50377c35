/*
 * Immutable event data carrying stylus points for one page of the item with this Guid, plus a
 * stroke mode.
 */
using System;

using System.Windows.Input;

namespace VRKneeboardLib
{
    public class RawPointsEventArgs : EventArgs
    {
        public Guid Guid { get; }

        public int Page { get; }
        public RawStrokeMode Mode { get; }

        public StylusPoint[] Points { get; }

        /// <summary>
        /// The array is stored as given, so later changes by the caller show through Points.
        /// </summary>
        public RawPointsEventArgs(Guid guid, int page, RawStrokeMode mode, StylusPoint[] points)
        {
            Guid = guid;
            Page = page;
            Mode = mode;
            Points = points;
        }
     }
}
