/*
 * Connects WinTab tablets to the tablet manager: Init creates and registers one device per
 * reported tablet, or only the first, then Start opens them all and Stop closes them. Opening a
 * device builds a digitizing context whose output spans the manager's resolution, attaches a
 * message hook and opens the context on a window handle. With more than one device, each device
 * gets its own hidden window. The hook turns packet messages into stylus move, leave and button
 * events, and expansion-key messages into extra button events. One static lock guards the
 * contexts, the open flags and the packet counter that all devices share.
 */
using System.Windows.Interop;
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Input;
using System.Timers;
using WintabDN;
using log4net;
using System.Reflection;

namespace VRKneeboardLib
{
    public class WinTabDevice : VrkTablet
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Shared by every device and the rate timer; held while a context is built, reopened or
        /// read from.
        /// </summary>
        private static readonly object _ctxLock = new object();
        /// <summary>
        /// Keyed by WinTab device index; Init clears and refills it.
        /// </summary>
        private static readonly Dictionary<uint, WinTabDevice> _devices = new Dictionary<uint, WinTabDevice>();

        private static bool _relativeButtons = false;
        /// <summary>
        /// A change is applied at once: each device rewrites PK_BUTTONS in its packet mode and
        /// reopens its context.
        /// </summary>
        public static bool RelativeButtons
        {
            get { return _relativeButtons; }
            set
            {
                if (_relativeButtons != value)
                {
                    _relativeButtons = value;
                    foreach (WinTabDevice dev in _devices.Values)
                        dev.UpdateContext();
                }
            }
        }

        /// <summary>
        /// Created only when debug logging is on at Start; each second the handler logs and resets
        /// the packet count.
        /// </summary>
        private static Timer _rateTimer = null;
        private static int _rateCnt = 0;
        private static void RatePeriodElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            int cnt;
            // The read and reset happen under the same lock the hook holds while it increments, so
            // no packet is counted twice or lost.
            lock (_ctxLock)
            {
                cnt = _rateCnt;
                _rateCnt = 0;
            }
            if (cnt != 0)
                Logger.Info($"Packet rate: {cnt} / s");
        }


        /// <summary>
        /// Returns false when WinTab is missing. Running devices are stopped and forgotten first,
        /// so a second Init enumerates again; with disableMultiple only device 0 is created, which
        /// also makes Open use the main window.
        /// </summary>
        public static bool Init(bool disableMultiple)
        {
            if (!IsWinTabAvailable())
                return false;

            Stop();
            _devices.Clear();
            uint n_devs = CWintabInfo.GetNumberOfDevices();
            for (uint i = 0; i < n_devs; i++)
            {
                AddDevice(new WinTabDevice(i));
                if (disableMultiple)
                    break;
            }
            return IsWinTabAvailable();
        }

        private static void AddDevice(WinTabDevice dev)
        {
            _devices.Add(dev._deviceId, dev);
            VrkTabletManager.RegisterTablet(dev);
        }

        public static void Start()
        {
            if (Logger.IsDebugEnabled)
            {
                _rateCnt = 0;
                // A second Start replaces the timer, so the old one is stopped first.
                _rateTimer?.Stop();
                _rateTimer?.Dispose();
                _rateTimer = new Timer(1000);
                _rateTimer.Elapsed += RatePeriodElapsed;
                _rateTimer.Start();
            }
            foreach (WinTabDevice dev in _devices.Values)
                dev.Open();
        }

        /// <summary>
        /// The null-conditional calls let Stop run before any Start.
        /// </summary>
        public static void Stop()
        {
            _rateTimer?.Stop();
            _rateTimer?.Dispose();
            _rateTimer = null;
            foreach (WinTabDevice dev in _devices.Values)
                dev.Close();
        }

        private readonly string _tabletId;
        public override string TabletId { get { return _tabletId; } }

        private CWintabContext _context;
        private bool _opened;
        public override bool IsOpened
        {
            get
            {
                lock (_ctxLock)
                    return _opened;
            }
        }
        private CWintabData _data;
        /// <summary>
        /// Stays at int.MaxValue until a context is built, then holds the tablet's maximum pressure
        /// used for the tip thresholds.
        /// </summary>
        private int _maxPressure = int.MaxValue;
        /// <summary>
        /// Button bits last reported in absolute mode; each packet's bits are compared with it to
        /// find presses and releases.
        /// </summary>
        private uint _btnmask = 0;

        private readonly uint _deviceId;
        private IntPtr _handle;
        private readonly HwndSourceHook _hwndHook;
        private HwndSource _hwndSource;

        private Window _window;

        private WinTabDevice(uint deviceId)
        {
            _deviceId = deviceId;
            _tabletId = string.Format("WinTab:{0}", _deviceId);
            // Keeping the delegate in a field gives RemoveHook the same instance that AddHook
            // received.
            _hwndHook = WndProc;
        }

        private static bool IsWinTabAvailable()
        {
            return CWintabInfo.IsWintabAvailable();
        }

        /// <summary>
        /// An open device is closed and reopened. With several devices each one gets a hidden
        /// zero-size window of its own to receive its context's messages; a single device uses the
        /// process's main window handle.
        /// </summary>
        private void Open()
        {
            if (!IsWinTabAvailable())
                return;
            lock (_ctxLock)
            {
                if (_opened)
                    Close();
                if (_devices.Count > 1)
                {
                    _window = new Window
                    {
                        ShowInTaskbar = false,
                        Width = 0,
                        Height = 0,
                        Visibility = Visibility.Hidden,
                    };
                    _window.Show();
                    _handle = (new WindowInteropHelper(_window)).Handle;
                }
                else
                    _handle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                _hwndSource = HwndSource.FromHwnd(_handle);
                BuildWinTabContext();
                _data = new CWintabData(_context);
                _hwndSource.AddHook(_hwndHook);
                // Clearing the mask makes the first absolute-mode packet compare against all
                // buttons released.
                _btnmask = 0;
                _context.Open((HWND)_handle, true);
                KeepAlive();
                _opened = true;
            }
        }

        private void Close()
        {
            lock (_ctxLock)
            {
                _hwndSource?.RemoveHook(_hwndHook);
                // No context exists until Open has built one.
                _context?.Close();
                // Set only when this device used its own hidden window.
                _window?.Close();
                _window = null;
                _opened = false;
            }
        }

        private void BuildWinTabContext()
        {
            lock (_ctxLock)
            {
                // Starts from the default digitizing context with message delivery turned on.
                _context = CWintabInfo.GetDefaultDigitizingContext(ECTXOptionValues.CXO_MESSAGES);
                _context.Name = "VRK Context";
                _context.Device = _deviceId;
                _maxPressure = CWintabInfo.GetMaxPressure();
                WintabAxis tdx = CWintabInfo.GetTabletAxis(EAxisDimension.AXIS_X);
                WintabAxis tdy = CWintabInfo.GetTabletAxis(EAxisDimension.AXIS_Y);
                _context.InOrgX = 0;
                _context.InOrgY = 0;
                // Input covers the whole tablet, from the origin to each axis maximum.
                _context.InExtX = tdx.axMax;
                _context.InExtY = tdy.axMax;
                // Clearing CXO_SYSTEM stops the context from driving the system cursor.
                _context.Options &= ~((uint)ECTXOptionValues.CXO_SYSTEM);

                // try to add required __extension__ for expkeys2 support
                uint expkeysMask = 0;
                // A result of 0xffffffff means the extension was not found, so the mask stays 0
                // and PktData is unchanged.
                if (CWintabExtensions.FindWTExtensionIndex(EWTXExtensionTag.WTX_EXPKEYS2) != 0xffffffff)
                    expkeysMask = CWintabExtensions.GetWTExtensionMask(EWTXExtensionTag.WTX_EXPKEYS2);
                Logger.Info($"WinTab expkeys2 extension mask 0x{expkeysMask:x}");
                _context.PktData |= (WTPKT)expkeysMask;

                _context.OutOrgX = 0;
                _context.OutOrgY = 0;
                _context.OutOrgZ = 0;
                // Output maps the tablet onto the manager's resolution; the negative Y extent
                // reverses the vertical direction.
                _context.OutExtX = VrkTabletManager.ResX;
                _context.OutExtY = -VrkTabletManager.ResY;
                _context.OutExtZ = 100;
                // With PK_BUTTONS set in PktMode, the driver reports button changes in relative
                // form; otherwise it sends full button masks that WndProc compares itself.
                if (RelativeButtons)
                    _context.PktMode |= WTPKT.PK_BUTTONS;
                else
                    _context.PktMode &= ~WTPKT.PK_BUTTONS;

                // Open opens the context once the hook is attached.
                _data = new CWintabData(_context);
                Logger.Debug($"Wintab Context created {_context.OutExtX}x{_context.OutExtY}");
            }
        }

        private void UpdateContext()
        {
            // Does nothing while the device is not open; the next Open builds the context with
            // the new mode.
            if (!_opened) return;
            lock (_ctxLock)
            {
                if (RelativeButtons)
                    _context.PktMode |= WTPKT.PK_BUTTONS;
                else
                    _context.PktMode &= ~WTPKT.PK_BUTTONS;
                // Reopening on the same handle applies the changed packet mode.
                _context.Close();
                _context.Open((HWND)_handle, true);
                KeepAlive();
            }
        }

        /// <summary>
        /// Puts this context at the top of the overlap order so it keeps getting packets while
        /// other contexts exist.
        /// </summary>
        public override void KeepAlive()
        {
            _context?.SetOverlapOrder(true);
        }

        /// <summary>
        /// Returns IntPtr.Zero for every message and marks a message handled only when it is a
        /// packet with changed fields. Exceptions are logged instead of being passed back into the
        /// message loop.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            try
            {
                if (msg == (int)EWintabEventMessage.WT_PACKET)
                {
                    lock (_ctxLock)
                    {
                        _rateCnt++;
                        // For WinTab packet messages, lParam carries the context handle and wParam
                        // the packet serial number.
                        WintabPacket packet = _data.GetDataPacket((uint)lParam, (uint)wParam);

                        // Packets with no changed fields are dropped and the message is left
                        // unhandled.
                        if (packet.pkChanged == WintabDN.EWintabPacketField.PK_NONE)
                            return IntPtr.Zero;
                        else
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.Debug($"Wintab Pkt chgd:{packet.pkChanged:X} btn:{packet.pkButtons:X} x:{packet.pkX} y:{packet.pkY} z:{packet.pkZ} pressure:{packet.pkNormalPressure}");
                            bool buttonsChanged = (packet.pkChanged & WintabDN.EWintabPacketField.PK_BUTTONS) != 0;
                            // In relative mode the driver already reports button changes, so a
                            // single event is forwarded for each change.
                            if (RelativeButtons)
                            {
                                if (buttonsChanged)
                                {
                                    TabButtonEventArgs eventArgs = new TabButtonEventArgs(packet, Rotation, ActiveControl, (uint)_maxPressure) { SourceId = TabletId };
                                    VrkTabletManager.OnButtonEvent(this, eventArgs);
                                }
                            }
                            else
                            {
                                // Bit 0 is taken out of the reported buttons, because tip contact
                                // is derived from pressure below.
                                uint btnv = packet.pkButtons & 0xFEu;
                                // The tip uses bit 0x0001, or bit 0x0100 when the pen is inverted,
                                // so the eraser end works as a separate button.
                                uint tstatus = 0x0001;
                                if ((packet.pkStatus & (uint)EWintabPacketStatusValue.TPS_INVERT) != 0)
                                    tstatus = 0x0100;
                                // The tip bit starts from its previous state, so pressure between
                                // the two thresholds keeps it as it was. For example, with max
                                // pressure 1000, HystHigh 4 and HystLow 10, pressure over 250 sets
                                // the tip, under 100 clears it, and 100 to 250 keeps it.
                                btnv = (btnv & ~tstatus) | (_btnmask & tstatus);
                                if (packet.pkNormalPressure > _maxPressure / VrkTabletManager.HystHigh)
                                    btnv |= tstatus;
                                if (packet.pkNormalPressure < _maxPressure / VrkTabletManager.HystLow)
                                    btnv &= ~tstatus;
                                // A derived mask that differs from the raw field also counts as a
                                // change; the comparison with _btnmask below decides which events
                                // fire, and an equal mask fires none.
                                buttonsChanged |= packet.pkButtons != btnv;
                                if (buttonsChanged)
                                {
                                    StylusEventArgs eventArgs = new StylusEventArgs(packet, Rotation, ActiveControl, (uint)_maxPressure) { SourceId = TabletId };
                                    uint diffMask = (btnv ^ _btnmask);
                                    // One down or up event for each bit that differs, lowest bit
                                    // first.
                                    for (int bit = 0; bit < 32; bit++)
                                    {
                                        if ((diffMask & (1u << bit)) != 0)
                                        {
                                            bool pressed = (btnv & (1u << bit)) != 0;
                                            VrkTabletManager.OnButtonEvent(this, new TabButtonEventArgs(eventArgs, bit, pressed ? EWintabPacketButtonCode.TBN_DOWN : EWintabPacketButtonCode.TBN_UP));
                                        }
                                    }
                                    _btnmask = btnv;
                                }
                            }

                            if ((packet.pkChanged & (EWintabPacketField.PK_X | EWintabPacketField.PK_Y | EWintabPacketField.PK_Z)) != 0)
                            {
                                // TPS_PROXIMITY set means the cursor is out of the context and is
                                // reported as a leave; otherwise InAir picks between the in-air
                                // move and the contact move.
                                bool leftTablet = ((packet.pkStatus & (uint)EWintabPacketStatusValue.TPS_PROXIMITY) != 0);
                                StylusEventArgs stylusEventArgs = new StylusEventArgs(packet, Rotation, ActiveControl, (uint)_maxPressure) { SourceId = TabletId };
                                if (leftTablet)
                                    VrkTabletManager.OnStylusLeave(this, stylusEventArgs);
                                else if (stylusEventArgs.InAir)
                                    VrkTabletManager.OnStylusInAirMove(this, stylusEventArgs);
                                else
                                    VrkTabletManager.OnStylusMove(this, stylusEventArgs);
                            }
                            handled = true;
                        }
                    }
                }
                else if (msg == (int)EWintabEventMessage.WT_PACKETEXT)
                {
                    lock (_ctxLock)
                    {
                        _rateCnt++;
                        WintabPacketExt packet = _data.GetDataPacketExt((uint)lParam, (uint)wParam);
                        // Only expansion-key packets with a nonzero state are forwarded.
                        if (packet.pkExpKey.nState != 0)
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.Debug($"Wintab ExpKey btn:{packet.pkExpKey.nControl} code:{packet.pkExpKey.nState}");
                            TabButtonEventArgs eventArgs = new TabButtonEventArgs(packet) { SourceId = TabletId };
                            VrkTabletManager.OnExtBtnEvent(this, eventArgs);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Error(exc);
            }

            return IntPtr.Zero;
        }
    }
}
