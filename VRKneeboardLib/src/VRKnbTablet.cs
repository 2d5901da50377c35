/*
 * Brings up the WinTab and UcLogic tablet back ends and fans their input out as static events.
 * Init stops everything, then records which enabled back end initialised; Start and Stop switch
 * the enabled back ends on and off under a lock on the tablet list. Back ends call the On…
 * methods, which route button packets by their up/down code and pass stylus events straight
 * through to subscribers. The event-args classes turn raw packets or pen reports into a position
 * in the active control's coordinates, corrected for the tablet's rotation, plus pressure, in-air
 * and inverted state.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using VRKneeboardLib.Controls;
using WintabDN;

namespace VRKneeboardLib
{
    public static class VrkTabletManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Full-scale raw coordinate range on each axis; GetPoint divides by these to map a raw
        /// value onto the control, e.g. px 8192 at ROT_0 on a 400-wide control gives x 200.
        /// </summary>
        public const int ResX = 16384;
        public const int ResY = 26214;
        public const int HystHigh = 32;
        public const int HystLow = 64;

        // public properties
        public static bool WinTabEnabled { get; set; } = true;
        /// <summary>
        /// Passed unchanged to both back ends' Init.
        /// </summary>
        public static bool DisableMultiple { get; set; } = false;
        public static bool UcLogicEnabled { get; set; } = true;

        /// <summary>
        /// Reflects the last Init; false until Init runs, and false when both back ends are
        /// disabled or fail to initialise.
        /// </summary>
        public static bool IsTabletAvailable
        {
            get
            {
                return wintabAvailable || ucLogicAvailable;
            }
        }

        // events
        public delegate void TabletButtonEventHandler(object source, TabButtonEventArgs ea);
        public delegate void TabletStylusEventHandler(object source, StylusEventArgs ea);
        public static event TabletButtonEventHandler StylusButtonDown;
        public static event TabletButtonEventHandler StylusButtonUp;

        public static event TabletButtonEventHandler ExtButtonDown;
        public static event TabletButtonEventHandler ExtButtonUp;

        public static event TabletStylusEventHandler StylusInAirMove;
        public static event TabletStylusEventHandler StylusMove;
        public static event TabletStylusEventHandler StylusLeave;

        private static bool wintabAvailable = false;
        private static bool ucLogicAvailable = false;
        /// <summary>
        /// Also serves as the lock object guarding the started state in Start, Stop and IsStarted.
        /// </summary>
        private static readonly List<VrkTablet> Tablets = new List<VrkTablet>();

        public static void RegisterTablet(VrkTablet dev)
        {
            Tablets.Add(dev);
        }

        public static void UnregisterTablet(VrkTablet dev)
        {
            Tablets.Remove(dev);
        }

        /// <summary>
        /// Returns a snapshot array, so a tablet registered or unregistered while the caller
        /// iterates does not disturb that enumeration.
        /// </summary>
        public static VrkTablet[] GetTablets()
        {
            return Tablets.ToArray();
        }

        /// <summary>
        /// Stop runs first so re-initialising never leaves a back end running; Init starts nothing,
        /// so Start must follow before input flows.
        /// </summary>
        public static void Init()
        {
            // close in anyway
            Stop();

            if (WinTabEnabled)
                wintabAvailable = WinTabDevice.Init(DisableMultiple);
            else
                wintabAvailable = false;

            if (UcLogicEnabled)
                ucLogicAvailable = UcLogicDevice.Init(DisableMultiple);
            else
                ucLogicAvailable = false;
        }

        /// <summary>
        /// Codes other than TBN_DOWN and TBN_UP, such as TBN_NONE, raise no event; with no
        /// subscriber the null-conditional call does nothing.
        /// </summary>
        public static void OnButtonEvent(object source, TabButtonEventArgs bargs)
        {
            if (bargs.Code == VrkButtonCode.TBN_DOWN)
            {
                StylusButtonDown?.Invoke(source, bargs);
            }
            else if (bargs.Code == VrkButtonCode.TBN_UP)
            {
                StylusButtonUp?.Invoke(source, bargs);
            }
        }

        /// <summary>
        /// Same routing as OnButtonEvent, but onto the separate extension-button events.
        /// </summary>
        public static void OnExtBtnEvent(object source, TabButtonEventArgs bargs)
        {
            if (bargs.Code == VrkButtonCode.TBN_DOWN)
            {
                ExtButtonDown?.Invoke(source, bargs);
            }
            else if (bargs.Code == VrkButtonCode.TBN_UP)
            {
                ExtButtonUp?.Invoke(source, bargs);
            }
        }

        public static void OnStylusLeave(object source, StylusEventArgs ea)
        {
            StylusLeave?.Invoke(source, ea);
        }

        public static void OnStylusInAirMove(object source, StylusEventArgs ea)
        {
            StylusInAirMove?.Invoke(source, ea);
        }

        public static void OnStylusMove(object source, StylusEventArgs ea)
        {
            StylusMove?.Invoke(source, ea);
        }

        /// <summary>
        /// Iterates a copy of the list, so a tablet may unregister itself from inside its
        /// KeepAlive.
        /// </summary>
        public static void KeepAlive()
        {
            foreach (VrkTablet tab in GetTablets())
            {
                tab.KeepAlive();
            }
        }

        private static bool _isStarted = false;
        public static bool IsStarted
        {
            get
            {
                lock(Tablets)
                {
                    return _isStarted;
                }
            }
        }          
        

        /// <summary>
        /// Marks the manager started even when a back end reported itself unavailable in Init.
        /// </summary>
        public static void Start()
        {
            lock(Tablets)
            {
                if (WinTabEnabled)
                {
                    WinTabDevice.Start();
                }
                if (UcLogicEnabled)
                {
                    UcLogicDevice.Start();
                }
                _isStarted = true;
            }
        }
        /// <summary>
        /// Calls Stop on each enabled back end whether or not it was started; Init relies on this
        /// to reset state.
        /// </summary>
        public static void Stop()
        {
            lock (Tablets)
            {
                if (WinTabEnabled)
                {
                    WinTabDevice.Stop();
                }
                if (UcLogicEnabled)
                {
                    UcLogicDevice.Stop();
                }
                _isStarted = false;
            }
        }
    }

    /// <summary>
    /// Base for one physical tablet; stylus coordinates are scaled to ActiveControl's actual size
    /// and mapped through Rotation, which defaults to ROT_90.
    /// </summary>
    public abstract class VrkTablet
    {
        public abstract string TabletId { get; }

        public FrameworkElement ActiveControl { get; set; }
        public TabletRotation Rotation { get; set; } = TabletRotation.ROT_90;
        public abstract bool IsOpened { get; }

        public abstract void KeepAlive();
    }

    /// <summary>
    /// Bit numbers of TabButtonEventArgs.Button for the stylus. Bit 0 is the pen tip, which is
    /// not a pen button.
    /// </summary>
    public static class StylusButtonBit
    {
        public const int None = 0;
    }

    public class TabButtonEventArgs : StylusEventArgs
    {
        public int Button { get; }
        public VrkButtonCode Code { get; }

        public TabButtonEventArgs(WintabPacket pkt, TabletRotation rot, FrameworkElement ctrl, uint maxpress) :
            base(pkt, rot, ctrl, maxpress)
        {
            // pkButtons packs two 16-bit fields: the low half is the button number and the high
            // half the event code, so 0x00010002 gives Button 2 and Code (VrkButtonCode)1.
            Button = (int)pkt.pkButtons & 0xffff;
            Code = (VrkButtonCode)((pkt.pkButtons >> 16) & 0xffff);
        }

        /// <summary>
        /// Reuses the stylus state of an earlier event and attaches a button number and code to it.
        /// </summary>
        public TabButtonEventArgs(StylusEventArgs ea, int button, EWintabPacketButtonCode code) :
            base(ea)
        {
            Button = button;
            Code = (VrkButtonCode)code;
        }

        /// <summary>
        /// Extension-key packets carry no stylus data, only a timestamp, so Position is (0,0) and
        /// Stylus is -1.
        /// </summary>
        public TabButtonEventArgs(WintabPacketExt pkt) :
            base(pkt)
        {
            Button = pkt.pkExpKey.nControl;

            // State 1 maps to down, 2 to up and anything else to TBN_NONE, which the manager's
            // routing ignores.
            switch (pkt.pkExpKey.nState)
            {
                case 1:
                    Code = VrkButtonCode.TBN_DOWN;
                    break;
                case 2:
                    Code = VrkButtonCode.TBN_UP;
                    break;
                default:
                    Code = VrkButtonCode.TBN_NONE;
                    break;
            }
        }
    }

    /// <summary>
    /// Stylus state in the coordinates of the control the tablet is bound to; Position can be
    /// rotated further after construction.
    /// </summary>
    public class StylusEventArgs : EventArgs
    {
        public string SourceId { get; set; }

        public int Stylus { get; }

        public bool InAir { get; }

        public bool Inverted { get; }

        public Point Position { get; private set; }

        public uint Timestamp { get; }

        public float Pressure { get; }

        public StylusEventArgs(WintabPacket pkt, TabletRotation rot, FrameworkElement ctrl, uint maxpress)
        {
            Timestamp = pkt.pkTime;
            Stylus = (int)pkt.pkCursor;
            // Zero pressure counts as hovering; pressure is divided by the device maximum, so 512
            // out of 1023 gives about 0.5.
            InAir = (pkt.pkNormalPressure == 0);
            Inverted = ((pkt.pkStatus & (uint)EWintabPacketStatusValue.TPS_INVERT) != 0);
            Position = GetPoint(pkt.pkX, pkt.pkY, rot, ctrl);
            Pressure = (float)pkt.pkNormalPressure / maxpress;
        }

        public StylusEventArgs(WintabPacketExt pkt) : this(pkt.pkBase.nTime)
        {
        }

        /// <summary>
        /// Used for events with no pen data: no stylus (-1), origin position, zero pressure, not in
        /// air.
        /// </summary>
        public StylusEventArgs(uint timestamp)
        {
            Timestamp = timestamp;
            Stylus = -1;
            InAir = false;
            Inverted = false;
            Position = default;
            Pressure = 0;
        }

        /// <summary>
        /// Pen reports carry no timestamp or stylus id, so both are 0; pressure is taken as
        /// reported with no scaling, and a non-positive value means in air.
        /// </summary>
        public StylusEventArgs(PenReportEventArgs rep, TabletRotation rot, FrameworkElement ctrl)
        {
            Timestamp = 0;
            Stylus = 0;
            InAir = rep.Pressure <= 0;
            Inverted = false;
            Position = GetPoint(rep.X, rep.Y, rot, ctrl);
            Pressure = rep.Pressure;
        }

        /// <summary>
        /// Copies every field including SourceId, which the other constructors leave unset.
        /// </summary>
        public StylusEventArgs(StylusEventArgs other)
        {
            Timestamp = other.Timestamp;
            Stylus = other.Stylus;
            InAir = other.InAir;
            Inverted = other.Inverted;
            Position = other.Position;
            Pressure = other.Pressure;
            SourceId = other.SourceId;
        }

        /// <summary>
        /// Rotates Position about (0,0) by the angle whose sine and cosine are given; with sin 1
        /// and cos 0, (10,0) becomes (0,10).
        /// </summary>
        public void Rotate(double sintheta, double costheta)
        {
            double x1 = Position.X;
            double y1 = Position.Y;
            double x2 = costheta * x1 - sintheta * y1;
            double y2 = sintheta * x1 + costheta * y1;
            Position = new Point(x2, y2);
        }

        /// <summary>
        /// At ROT_0 raw X and Y scale straight onto width and height; ROT_90 and ROT_270 swap axes,
        /// so the axis fed from py is scaled by ResY and the one fed from px by ResX; ROT_180
        /// mirrors both. An undefined rotation throws InvalidEnumArgumentException.
        /// </summary>
        private Point GetPoint(double px, double py, TabletRotation rot, FrameworkElement ctrl)
        {
            double x;
            double y;
            switch (rot)
            {
                case TabletRotation.ROT_0:
                    x = (px * ctrl.ActualWidth) / VrkTabletManager.ResX;
                    y = (py * ctrl.ActualHeight) / VrkTabletManager.ResY;
                    break;
                // Example on a 400 × 600 control: px 16384, py 0 gives x = (26214 − 0) × 400 /
                // 26214 = 400 and y = 16384 × 600 / 16384 = 600, the bottom-right corner.
                case TabletRotation.ROT_90:
                    x = (VrkTabletManager.ResY - py) * ctrl.ActualWidth / VrkTabletManager.ResY;
                    y = px * ctrl.ActualHeight / VrkTabletManager.ResX;
                    break;
                case TabletRotation.ROT_180:
                    x = (VrkTabletManager.ResX - px) * ctrl.ActualWidth / VrkTabletManager.ResX;
                    y = (VrkTabletManager.ResY - py) * ctrl.ActualHeight / VrkTabletManager.ResY;
                    break;
                case TabletRotation.ROT_270:
                    x = py * ctrl.ActualWidth / VrkTabletManager.ResY;
                    y = (VrkTabletManager.ResX - px) * ctrl.ActualHeight / VrkTabletManager.ResX;
                    break;
                default:
                    throw new System.ComponentModel.InvalidEnumArgumentException();
            }
            return new Point(x, y);
        }
    }
}
