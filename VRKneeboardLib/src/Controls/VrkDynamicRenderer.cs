/*
 * Extends the WPF stylus DynamicRenderer so that each pen down, move and up is drawn as usual and
 * also reported through RawInputChanged, with its points and stroke phase. InitInjector must run
 * first: it records which tablets are pens, and the handlers check each input against that list,
 * which stays null until then. The handlers run where DynamicRenderer callbacks run, on the stylus
 * input thread, so subscribers receive the events there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;

namespace VRKneeboardLib.Controls
{
    internal class VrkDynamicRenderer : DynamicRenderer
    {
        public delegate void RawInputChangedHandler(object sender, RawInputEventArgs ea);

        public event RawInputChangedHandler RawInputChanged;

        private static object InitLock = new object();
        private static int[] StylusTabletIds = null;
        private static StylusDevice InjectingStylus = null;

        public static void InitInjector()
        {
            lock (InitLock)
            {
                // Only the first call builds the list; the lock stops concurrent first calls from
                // both building it, and later calls return at once.
                if (StylusTabletIds != null)
                    return;

                var tablets = Tablet.TabletDevices;

                List<int> tabletIds = new List<int>();
                foreach (TabletDevice dev in tablets)
                {
                    if (dev.Type == TabletDeviceType.Stylus)
                    {
                        tabletIds.Add(dev.Id);
                        // Remembers the first stylus of the first pen tablet found.
                        if (dev.StylusDevices.Count > 0 && InjectingStylus == null)
                            InjectingStylus = dev.StylusDevices[0];
                    }
                }

                StylusTabletIds = tabletIds.ToArray();
            }
        }

        protected override void OnStylusDown(RawStylusInput rawStylusInput)
        {
            base.OnStylusDown(rawStylusInput);
            // Only input from a recorded pen tablet, or with tablet id 0, is reported; if
            // InitInjector was never called the list is null and Contains throws.
            if (StylusTabletIds.Contains(rawStylusInput.TabletDeviceId) || rawStylusInput.TabletDeviceId == 0)
            {
                RawInputChanged?.Invoke(this, new RawInputEventArgs(rawStylusInput.GetStylusPoints(), RawStrokeMode.FIRST));
            }
        }

        protected override void OnStylusMove(RawStylusInput rawStylusInput)
        {
            base.OnStylusMove(rawStylusInput);
            if (StylusTabletIds.Contains(rawStylusInput.TabletDeviceId) || rawStylusInput.TabletDeviceId == 0)
            {
                RawInputChanged?.Invoke(this, new RawInputEventArgs(rawStylusInput.GetStylusPoints(), RawStrokeMode.INCREMENT));
            }
        }

        protected override void OnStylusUp(RawStylusInput rawStylusInput)
        {
            base.OnStylusUp(rawStylusInput);
            if (StylusTabletIds.Contains(rawStylusInput.TabletDeviceId) || rawStylusInput.TabletDeviceId == 0)
            {
                RawInputChanged?.Invoke(this, new RawInputEventArgs(rawStylusInput.GetStylusPoints(), RawStrokeMode.LAST));
            }
        }
    }
}
