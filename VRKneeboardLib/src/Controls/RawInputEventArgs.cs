/*
 * Carries a batch of stylus points together with the stroke phase they belong to, copying a point
 * collection into an array.
 */
using System;
using System.Linq;
using System.Windows.Input;

namespace VRKneeboardLib.Controls
{
    public class RawInputEventArgs : EventArgs
    {
        public StylusPoint[] Points { get; }
        public RawStrokeMode Mode { get; }

        public RawInputEventArgs(StylusPoint[] points, RawStrokeMode mode) : this(mode)
        {
            Points = points;
        }

        public RawInputEventArgs(StylusPointCollection points, RawStrokeMode mode) : this(mode)
        {
            Points = points.ToArray();
        }

        /// <summary>
        /// Sets only Mode, leaving Points null.
        /// </summary>
        protected RawInputEventArgs(RawStrokeMode mode)
        {
            Mode = mode;
        }
    }
}
