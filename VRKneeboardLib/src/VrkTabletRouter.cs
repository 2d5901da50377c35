/*
 * Routes tablet input from VrkTabletManager to one TabletEventHelper per kneeboard slot, so each
 * kneeboard subscribes only to its own stylus, button and function events. Init(num) must run
 * first: it creates the helpers and attaches the manager handlers. Each incoming event picks a
 * zero-based slot in GetDestinationKb. In MANUAL switch mode a source registered with RegisterId
 * goes to its fixed slot; otherwise input follows the position of VROverlay.ActiveOverlay in
 * ActiveKneeboards. Button events are also mapped through DxInput to a ButtonFunction and raised
 * as Function, with true for down and false for up. Public kneeboard numbers are 1-based.
 */
using System;
using System.Collections.Generic;

namespace VRKneeboardLib
{
    /// <summary>
    /// Handles routing tablet inputs to specific kneeboards.
    /// </summary>
    public static class VrkTabletRouter
    {
        /// <summary>
        /// Helper class for event handling of tablet events.
        /// </summary>
        public class TabletEventHelper
        {
            // --------------------------------------------------------------------------
            public delegate void FunctionEventHandler(object source, InputFunctionEventArgs ea);

            // --------------------------------------------------------------------------
            public event VrkTabletManager.TabletButtonEventHandler StylusButtonDown;

            // --------------------------------------------------------------------------
            public event VrkTabletManager.TabletButtonEventHandler StylusButtonUp;

            // --------------------------------------------------------------------------
            public event VrkTabletManager.TabletButtonEventHandler ExtButtonDown;

            // --------------------------------------------------------------------------
            public event VrkTabletManager.TabletButtonEventHandler ExtButtonUp;

            // --------------------------------------------------------------------------
            public event VrkTabletManager.TabletStylusEventHandler StylusInAirMove;

            // --------------------------------------------------------------------------
            public event VrkTabletManager.TabletStylusEventHandler StylusMove;

            // --------------------------------------------------------------------------
            public event VrkTabletManager.TabletStylusEventHandler StylusLeave;

            // --------------------------------------------------------------------------
            public event FunctionEventHandler Function;

            // --------------------------------------------------------------------------
            public void OnStylusButtonUp(object source, TabButtonEventArgs ea)
            {
                // Each On method only forwards to the helper's own event, so handlers added
                // through GetEventHelper receive the source object and args unchanged.
                StylusButtonUp?.Invoke(source, ea);
            }

            // --------------------------------------------------------------------------
            public void OnStylusButtonDown(object source, TabButtonEventArgs ea)
            {
                StylusButtonDown?.Invoke(source, ea);
            }

            // --------------------------------------------------------------------------
            public void OnExtButtonUp(object source, TabButtonEventArgs ea)
            {
                ExtButtonUp?.Invoke(source, ea);
            }

            // --------------------------------------------------------------------------
            public void OnExtButtonDown(object source, TabButtonEventArgs ea)
            {
                ExtButtonDown?.Invoke(source, ea);
            }

            // --------------------------------------------------------------------------
            public void OnStylusInAirMove(object source, StylusEventArgs ea)
            {
                StylusInAirMove?.Invoke(source, ea);
            }

            // --------------------------------------------------------------------------
            public void OnStylusMove(object source, StylusEventArgs ea)
            {
                StylusMove?.Invoke(source, ea);
            }

            // --------------------------------------------------------------------------
            public void OnStylusLeave(object source, StylusEventArgs ea)
            {
                StylusLeave?.Invoke(source, ea);
            }

            // --------------------------------------------------------------------------
            public void OnFunction(object source, InputFunctionEventArgs ea)
            {
                Function?.Invoke(source, ea);
            }
        }

        // ==========================================================================

        private static readonly Dictionary<string, int> _sources = new Dictionary<string, int>();

        // --------------------------------------------------------------------------
        private static VrkTabletRouter.TabletEventHelper[] _kbs;

        // --------------------------------------------------------------------------
        public static void Init(int num)
        {
            // Registrations are cleared because the slot count may change. The old helpers are
            // replaced, so handlers attached to them no longer receive input.
            _sources.Clear();
            _kbs = new TabletEventHelper[num];

            for (int i = 0; i < num; ++i)
            {
                _kbs[i] = new VrkTabletRouter.TabletEventHelper();
            }

            // Each handler is detached before it is attached, so a second Init leaves it
            // subscribed once.
            VrkTabletManager.StylusButtonUp -= VrkTabletManager_StylusButtonUp;
            VrkTabletManager.StylusButtonDown -= VrkTabletManager_StylusButtonDown;
            VrkTabletManager.ExtButtonUp -= VrkTabletManager_ExtButtonUp;
            VrkTabletManager.ExtButtonDown -= VrkTabletManager_ExtButtonDown;
            VrkTabletManager.StylusInAirMove -= VrkTabletManager_StylusInAirMove;
            VrkTabletManager.StylusMove -= VrkTabletManager_StylusMove;
            VrkTabletManager.StylusLeave -= VrkTabletManager_StylusLeave;
            VrkTabletManager.StylusButtonUp += VrkTabletManager_StylusButtonUp;
            VrkTabletManager.StylusButtonDown += VrkTabletManager_StylusButtonDown;
            VrkTabletManager.ExtButtonUp += VrkTabletManager_ExtButtonUp;
            VrkTabletManager.ExtButtonDown += VrkTabletManager_ExtButtonDown;
            VrkTabletManager.StylusInAirMove += VrkTabletManager_StylusInAirMove;
            VrkTabletManager.StylusMove += VrkTabletManager_StylusMove;
            VrkTabletManager.StylusLeave += VrkTabletManager_StylusLeave;
        }

        // --------------------------------------------------------------------------
        public static void RegisterId(string sourceId, int kb)
        {
            // Takes the 1-based number; with num 4, numbers 1 to 4 are accepted and 0 or 5 throws.
            // Registering the same source again overwrites its slot.
            if (kb <= 0 || kb > _kbs.Length)
            {
                throw new ArgumentException("Invalid kneeboard number");
            }

            // map to zero based index
            _sources[sourceId] = kb - 1;
        }

        // --------------------------------------------------------------------------
        public static void ClearRegisteredTablets()
        {
            // Afterwards every source follows the active overlay, even in MANUAL mode.
            _sources.Clear();
        }

        // --------------------------------------------------------------------------
        public static TabletEventHelper GetEventHelper(int kb)
        {
            // kb number usually comes from 1 to kb num

            if (kb <= 0 || kb > _kbs.Length)
            {
                // Out-of-range numbers return null here instead of throwing as RegisterId does.
                return null;
            }

            return _kbs[kb - 1];
        }

        // --------------------------------------------------------------------------
        public static void InjectFunctionToActive(object source, ButtonFunction fun, bool on)
        {
            // The active overlay's index in ActiveKneeboards is used directly as the slot, so it
            // must be below the num given to Init. Manual source mappings are not consulted here.
            int idx = VROverlay.ActiveKneeboards.IndexOf(VROverlay.ActiveOverlay);

            if (idx < 0)
            {
                // No active overlay, or one that is not registered, gives -1 and the function is
                // dropped.
                return;
            }

            _kbs[idx].OnFunction(source, new InputFunctionEventArgs(fun, on));
        }

        // --------------------------------------------------------------------------
        private static void VrkTabletManager_StylusButtonUp(object source, TabButtonEventArgs ea)
        {
            // A negative slot means the source has no usable mapping and no overlay is active, so
            // the event is dropped.
            int kb = GetDestinationKb(ea.SourceId);

            if (kb < 0)
            {
                return;
            }

            // The raw button event is delivered before the derived Function event, so subscribers
            // see the press first.
            _kbs[kb].OnStylusButtonUp(source, ea);

            // Stylus buttons are looked up with GetStylusFunction, tablet express keys below with
            // GetTabletFunction. NOTHING means no function is bound, and then only the raw event
            // goes out.
            var btnFun = DxInput.Instance.GetStylusFunction(ea);

            if (btnFun != ButtonFunction.NOTHING)
            {
                // false marks the release; the matching ButtonDown handler sends true.
                _kbs[kb].OnFunction(source, new InputFunctionEventArgs(btnFun, false));
            }
        }

        // --------------------------------------------------------------------------
        private static void VrkTabletManager_StylusButtonDown(object source, TabButtonEventArgs ea)
        {
            int kb = GetDestinationKb(ea.SourceId);

            if (kb < 0)
            {
                return;
            }

            _kbs[kb].OnStylusButtonDown(source, ea);

            var btnFun = DxInput.Instance.GetStylusFunction(ea);

            if (btnFun != ButtonFunction.NOTHING)
            {
                _kbs[kb].OnFunction(source, new InputFunctionEventArgs(btnFun, true));
            }
        }

        // --------------------------------------------------------------------------
        private static void VrkTabletManager_ExtButtonUp(object source, TabButtonEventArgs ea)
        {
            int kb = GetDestinationKb(ea.SourceId);

            if (kb < 0)
            {
                return;
            }

            _kbs[kb].OnExtButtonUp(source, ea);

            // Express keys on the tablet body map through GetTabletFunction rather than the stylus
            // table.
            var btnFun = DxInput.Instance.GetTabletFunction(ea);

            if (btnFun != ButtonFunction.NOTHING)
            {
                _kbs[kb].OnFunction(source, new InputFunctionEventArgs(btnFun, false));
            }
        }

        // --------------------------------------------------------------------------
        private static void VrkTabletManager_ExtButtonDown(object source, TabButtonEventArgs ea)
        {
            int kb = GetDestinationKb(ea.SourceId);

            if (kb < 0)
            {
                return;
            }

            _kbs[kb].OnExtButtonDown(source, ea);

            var btnFun = DxInput.Instance.GetTabletFunction(ea);

            if (btnFun != ButtonFunction.NOTHING)
            {
                _kbs[kb].OnFunction(source, new InputFunctionEventArgs(btnFun, true));
            }
        }

        // --------------------------------------------------------------------------
        private static void VrkTabletManager_StylusInAirMove(object source, StylusEventArgs ea)
        {
            // Move and leave events carry no button, so they are forwarded without a Function
            // lookup.
            int kb = GetDestinationKb(ea.SourceId);

            if (kb < 0)
            {
                return;
            }

            _kbs[kb].OnStylusInAirMove(source, ea);
        }

        // --------------------------------------------------------------------------
        private static void VrkTabletManager_StylusMove(object source, StylusEventArgs ea)
        {
            int kb = GetDestinationKb(ea.SourceId);

            if (kb < 0)
            {
                return;
            }

            _kbs[kb].OnStylusMove(source, ea);
        }

        // --------------------------------------------------------------------------
        private static void VrkTabletManager_StylusLeave(object source, StylusEventArgs ea)
        {
            int kb = GetDestinationKb(ea.SourceId);

            if (kb < 0)
            {
                return;
            }

            _kbs[kb].OnStylusLeave(source, ea);
        }

        // --------------------------------------------------------------------------
        private static int GetDestinationKb(string sourceId)
        {
            // kb number will be mapped from 0 to num -1

            if (VROverlay.SwitchMode == VrSwitchMode.MANUAL && _sources.ContainsKey(sourceId))
            {
                // Manual mappings count only in MANUAL mode. For example, a source registered with
                // kneeboard 3 goes to slot 2 there but follows the active overlay in the automatic
                // modes.
                return _sources[sourceId];
            }

            // An unregistered source falls back to the active overlay; with none, IndexOf returns
            // -1 and callers drop the event.
            return VROverlay.ActiveKneeboards.IndexOf(VROverlay.ActiveOverlay);
        }
    }
}
