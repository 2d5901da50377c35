/*
 * Reads pen tablets over raw USB. Init scans the attached devices, keeps those whose VID and PID
 * appear in Models and whose path names the expected interface, and registers an instance for each
 * match. Start then runs each instance's connect loop, which opens the device, reads its parameter
 * string to learn the maximum X, Y and pressure, and attaches an interrupt reader. Each report is
 * decoded into pen or frame-button data, scaled, and forwarded to VrkTabletManager as move, hover,
 * leave and button events. When the reader stops delivering, the loop runs again, and Stop halts
 * it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using LibUsbDotNet;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;
using WintabDN;
using log4net;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;

namespace VRKneeboardLib
{
    public class UcLogicDevice : VrkTablet
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string Device_GUID = "{ef819bec-8d42-4b80-835e-ecc72351ad6e}";

        private const UInt32 HUION_VID = 0x256c;
        private const UInt32 UGEE_VID = 0x28bd;

        public struct UcLogicDescriptor
        {
            public string Name { get; internal set; }

            public Int32 Interface { get; internal set; }

            public byte FrameMask { get; internal set; }

            public byte ProximityMask { get; internal set; }

            public byte PenReport { get; internal set; }

            public byte TabletReport { get; internal set; }

            public bool V1Protocol { get; internal set; }
        }

        /// <summary>
        /// Keyed by (VID &lt;&lt; 16) | PID. GetDeviceDescriptor, and through it IsUcLogic, accept
        /// only devices listed here.
        /// </summary>
        public static readonly Dictionary<UInt32, UcLogicDescriptor> Models = new Dictionary<UInt32, UcLogicDescriptor>();

        static UcLogicDevice()
        {
            Models.Add(0x256c006d, new UcLogicDescriptor() {
                Name = "Huion H640P/H905P", Interface = 0, FrameMask = 0x20, ProximityMask = 0x80, PenReport = 8, V1Protocol = false
            });
            Models.Add(0x256c006e, new UcLogicDescriptor()
            {
                Name = "Huion", Interface = 0, FrameMask = 0x20, ProximityMask = 0x80, PenReport = 8, V1Protocol = false
            });
        }

        /// <summary>
        /// A packet counter and a one-second timer, used only when debug logging is on. Each tick
        /// logs the count gathered from all devices and resets it.
        /// </summary>
        private static Timer _rateTimer;
        private static int _rateCnt;

        /// <summary>
        /// Builds the same key as Models: VID 0x1234 and PID 0x0056 give 0x12340056. Returns null
        /// for a pair that is not listed.
        /// </summary>
        public static UcLogicDescriptor? GetDeviceDescriptor(UInt32 vid, UInt32 pid)
        {
            UInt32 key = (vid << 16) | pid;

            if(Models.ContainsKey(key))
                return Models[key];

            return null;
        }

        /// <summary>
        /// Stops any running loops and closes the devices, forgets the previous list, then rescans.
        /// With disableMultiple, only the first match is kept. Returns true even when nothing
        /// matched, and Start must be called afterwards to open anything.
        /// </summary>
        public static bool Init(bool disableMultiple)
        {
            Logger.Info("Custom driver");

            Stop();

            _devices.Clear();

            foreach (UsbRegistry usbReg in UsbDevice.AllDevices)
            {
                if (IsUcLogic(usbReg))
                {
                    // Value cannot fail here because IsUcLogic already required a known
                    // descriptor.
                    var descriptor = GetDeviceDescriptor((UInt32)usbReg.Vid, (UInt32)usbReg.Pid).Value;

                    Logger.Info($"Custom driver detected VID:{usbReg.Vid:X4} PID:{usbReg.Pid:X4} Device:{descriptor.Name}");
                    AddDevice(new UcLogicDevice(usbReg, descriptor));

                    if (disableMultiple)
                        break;
                }
            }

            return true;
        }

        private const byte LANG = 0;
        private const byte IDX_PARAMS_1 = 100;
        private const byte IDX_PARAMS_2 = 200;

        public override string TabletId { get { return _tabletId; } }

        private static readonly Byte[] idxListV1 = new Byte[] { 0, 1, 2, 3, IDX_PARAMS_1 };
        private static readonly Byte[] idxListV2 = new Byte[] { 0, 1, 2, 3, IDX_PARAMS_2 };

        /// <summary>
        /// One lock shared by every instance. It guards open, close and connect-loop state, and the
        /// counter swap in the timer.
        /// </summary>
        private static readonly object _lockObj = new object();
        private static readonly List<UcLogicDevice> _devices = new List<UcLogicDevice>();

        private readonly string _tabletId;
        private UsbDevice _usbDev;

        private UInt32 _maxX, _maxY;
        private UsbRegistry _reg;

        UsbEndpointReader reader = null;
        ReadEndpointID endpointId;
        private UInt32 _btnmask;
        private UInt32 _extbtnmask;

        private Task _startTask;
        private bool _haltStartTask;

        /// <summary>
        /// Starts the connect loop of every registered device. Each loop opens its device on its
        /// own thread, so Start returns before any device is open.
        /// </summary>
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

            foreach (var device in _devices)
            {
                device.StartTask();
            }
        }

        /// <summary>
        /// For a device whose loop is still running, this sets the halt flag and blocks until the
        /// loop ends; the loop then closes a device it managed to open. Any other device is closed
        /// directly.
        /// </summary>
        public static void Stop()
        {
            _rateTimer?.Stop();
            _rateTimer?.Dispose();
            _rateTimer = null;

            foreach (var device in _devices)
            {
                // The loop clears _startTask when it ends, so it is read once.
                var startTask = device._startTask;
                if(startTask != null && startTask.IsCompleted == false)
                {
                    device._haltStartTask = true;
                    startTask.Wait();
                }
                else
                    device.Close();
            }
        }

        private static void RatePeriodElapsed(object sender, ElapsedEventArgs e)
        {
            int cnt;

            lock (_lockObj)
            {
                cnt = _rateCnt;
                _rateCnt = 0;
            }

            if (cnt != 0)
                Logger.Info($"Packet rate: {cnt} / s");
        }

        private static void AddDevice(UcLogicDevice dev) 
        {
            _devices.Add(dev);
            VrkTabletManager.RegisterTablet(dev);
        }

        public override bool IsOpened { get { lock (_lockObj) { return _usbDev != null; } } }

        public UsbDevice Device { get { return _usbDev; } }

        public UInt32 MaxX { get { return _maxX; } }
        public UInt32 MaxY { get { return _maxY; } }
        public UInt32 MaxPressure { get; protected set; }
        public UInt32 Resolution { get; protected set; }

        public Boolean Available { get { return _reg != null; } }

        public UcLogicDescriptor Descriptor { get; private set; }

        private UcLogicDevice(UsbRegistry reg, UcLogicDescriptor descriptor)
        {
            _reg = reg;
            Descriptor = descriptor;
            _tabletId = "UcLogic:" + reg.DevicePath;
        }

        /// <summary>
        /// Runs under the shared lock. It resets the button masks, then returns true at once when
        /// the device is already open, or false when the registry entry cannot be opened. It next
        /// walks the index list for the protocol: index 0 is read as a raw string descriptor, the
        /// parameter index goes to DecodeParams, and the other indexes are only logged. Finally it
        /// opens an interrupt reader on the IN endpoint that DecodeEndpoint found.
        /// </summary>
        private bool Open()
        {
            Logger.Info("Custom driver start");

            lock (_lockObj)
            {
                _btnmask = 0;
                _extbtnmask = 0;

                if (Device != null)
                {
                    Logger.Error("Already started");
                    return true;
                }

                if (false == _reg.Open(out _usbDev))
                {
                    return false;
                }

                var idxList = Descriptor.V1Protocol ? idxListV1 : idxListV2;

                foreach (byte idx in idxList)
                {
                    if (idx == 0)
                    {
                        ReadDescriptor((byte)DescriptorType.String, idx, 64);
                    }
                    else if (idx == IDX_PARAMS_1 || idx == IDX_PARAMS_2)
                    {
                        DecodeParams(idx);
                    }
                    else
                    {
                        Device.GetString(out string val, (Int16)0x0409, idx);
                        Logger.Info($"Index: {idx} Val: {val}");
                    }
                }

                DecodeEndpoint();

                reader = Device.OpenEndpointReader(endpointId, 1024, EndpointType.Interrupt);
                reader.DataReceived += Reader_DataReceived;
                reader.DataReceivedEnabled = true;
                reader.DataReceivedEnabledChanged += Reader_DataReceivedEnabledChanged;

                return true;
            }
        }

        /// <summary>
        /// When the reader stops delivering data, the connect loop runs to close and reopen the
        /// device.
        /// </summary>
        private void Reader_DataReceivedEnabledChanged(object sender, DataReceivedEnabledChangedEventArgs e)
        {
            if (e.Enabled == false)
            {
                StartTask();
            }
        }

        /// <summary>
        /// First clears the halt flag, even when a loop is already running, and starts a new loop
        /// only if none is. The loop closes the device, then every 500 ms rescans for the same
        /// device path and tries Open, until it connects or Stop sets the halt flag. Exceptions
        /// from Open are logged and retried. If Stop halts the loop after a successful Open, the
        /// loop closes the device again. _startTask is cleared when the loop ends, so a later call
        /// can start a new one.
        /// </summary>
        private void StartTask()
        {
            lock (_lockObj)
            {
                _haltStartTask = false;

                if (_startTask != null)
                {
                    Logger.Error("StartTask already started");
                    return;
                }

                _startTask = Task.Run(async () =>
                {
                    try
                    {
                        Close();

                        bool connected = false;

                        do
                        {
                            await Task.Delay(500);

                            if (UpdateDescriptor())
                            {
                                // A reopen that throws leaves the device closed, and the loop
                                // tries again.
                                try
                                {
                                    connected = Open();
                                }
                                catch (Exception e)
                                {
                                    Logger.Error(e);
                                    Close();
                                }
                            }

                        } while (false == connected && _haltStartTask == false);

                        if (_haltStartTask && connected)
                            Close();
                    }
                    catch (Exception e)
                    {
                        Logger.Debug(e);
                    }
                    finally
                    {
                        _startTask = null;
                    }
                });
            }
        }

        /// <summary>
        /// Rescans the attached devices for one with the same path and refreshes _reg and
        /// Descriptor from it. Returns false while the device is absent, which keeps the connect
        /// loop waiting.
        /// </summary>
        private bool UpdateDescriptor()
        {
            foreach (UsbRegistry usbReg in UsbDevice.AllDevices)
            {
                if (IsUcLogic(usbReg) && usbReg.DevicePath.Equals(_reg.DevicePath))
                {
                    var descriptor = GetDeviceDescriptor((UInt32)usbReg.Vid, (UInt32)usbReg.Pid).Value;

                    Logger.Info($"Custom driver updated descriptor");

                    _reg = usbReg;
                    Descriptor = descriptor;

                    return true;
                }
            }

            return false;
        }

        private void Close()
        {
            lock(_lockObj)
            {
                if (reader != null)
                {
                    // Clear to prevent StartTask spam
                    reader.DataReceivedEnabledChanged -= Reader_DataReceivedEnabledChanged;
                    reader.Dispose();
                }

                reader = null;

                _usbDev?.Close();
                _usbDev = null;
            }
        }

        private void Reader_DataReceived(object sender, EndpointDataEventArgs e)
        {
            _rateCnt++;
            HandleReport(e.Buffer, e.Count);
        }

        /// <summary>
        /// Dispatches on the first byte, the report ID. The descriptor's pen ID goes to the V1 or
        /// V2 decoder, its tablet ID goes to the frame-button handler, and any other ID is dropped.
        /// </summary>
        private void HandleReport(byte[] report, int len)
        {
            if (len <= 0)
                return;

            if (Logger.IsDebugEnabled)
                Logger.Debug($"Report: {ByteArrayToString(report)}");

            if (report[0] == Descriptor.PenReport)
            {
                if (Descriptor.V1Protocol) HandlePenReportV1(report);
                else HandlePenReportV2(report);
            }
            else if (report[0] == Descriptor.TabletReport)
            {
                HandleTabletReport(report);
            }
        }

        private void HandlePenReportV1(byte[] report)
        {
            // When FrameMask is nonzero and all its bits are set in byte 1, the packet carries
            // frame buttons instead of pen data. With FrameMask 0x20, a byte 1 of 0xA0 takes this
            // branch.
            if (Descriptor.FrameMask != 0 && ((report[1] & Descriptor.FrameMask) == Descriptor.FrameMask))
            {
                HandleTabletReport(report);
            }
            else
            {
                bool prox = (report[1] & Descriptor.ProximityMask) != 0;
                // These are little-endian 16-bit fields: bytes 0x10 and 0x27 give 0x2710, which is
                // 10000. Byte 1 supplies proximity through ProximityMask and the buttons in its
                // low four bits.
                UInt32 x = (UInt32)(report[2] | report[3] << 8);
                UInt32 y = (UInt32)(report[4] | report[5] << 8);
                UInt32 pressure = (UInt32)(report[6] | report[7] << 8);
                byte buttons = (byte)(report[1] & 0x0F);
                OnPenEvent(x, y, pressure, buttons, prox);
            }
        }

        private void HandlePenReportV2(byte[] report)
        {
            if (Descriptor.FrameMask != 0 && ((report[1] & Descriptor.FrameMask) == Descriptor.FrameMask))
            {
                HandleTabletReport(report);
            }
            else
            {
                bool prox = (report[1] & Descriptor.ProximityMask) != 0;
                // V2 puts the high coordinate byte, bits 16 to 23, at bytes 8 and 9.
                UInt32 x = (UInt32)(report[2] | report[3] << 8 | report[8] << 16);
                UInt32 y = (UInt32)(report[4] | report[5] << 8 | report[9] << 16);
                UInt32 pressure = (UInt32)(report[6] | report[7] << 8);
                byte buttons = (byte)(report[1] & 0x0F);
                OnPenEvent(x, y, pressure, buttons, prox);
            }
        }

        /// <summary>
        /// Only byte 4 is used, as the frame-button bits.
        /// </summary>
        private void HandleTabletReport(byte[] report)
        {
            OnTabletEvent(report[4]);
        }

        private void OnPenEvent(UInt32 x, UInt32 y, UInt32 pressure, byte buttons, bool proximity)
        {
            // Scales device units to the manager's resolution: with x 20000, MaxX 40000 and ResX
            // 1000, xres is 500. MaxX and MaxY come from DecodeParams.
            UInt32 xres = (x * VrkTabletManager.ResX) / MaxX;
            UInt32 yres = (y * VrkTabletManager.ResY) / MaxY;

            // The pressure thresholds override bit 0, which decides below between a contact move
            // and an in-air move. Above MaxPressure / HystHigh the bit is forced on, below
            // MaxPressure / HystLow it is forced off, and between the two the bit from the report
            // stands.
            if (pressure > (MaxPressure / VrkTabletManager.HystHigh))
            {
                buttons |= 1;
            }
            if (pressure < (MaxPressure / VrkTabletManager.HystLow))
            {
                buttons &= 0xFE;
            }

            var args = new StylusEventArgs(
                new PenReportEventArgs(xres, yres, buttons, (float)pressure / (float)MaxPressure, proximity),
                Rotation, ActiveControl) { SourceId = TabletId };

            // XOR with the previous mask finds the changed bits: a previous 0x01 and a current
            // 0x03 give 0x02, so one down event is sent for button 1. _btnmask is updated only
            // after all events are sent.
            var buttonsChanged = buttons ^ _btnmask;

            for (int i = 0; i < 32; i++)
            {
                if ((buttonsChanged & (1 << i)) != 0)
                {
                    bool pressed = (buttons & (1 << i)) != 0;
                    VrkTabletManager.OnButtonEvent(this, new TabButtonEventArgs(args, i, pressed ? EWintabPacketButtonCode.TBN_DOWN : EWintabPacketButtonCode.TBN_UP));
                }
            }

            _btnmask = buttons;

            // Out of proximity always reports a leave, whatever the buttons are; in proximity, bit
            // 0 picks a contact move over an in-air move.
            if (proximity == false)
            {
                VrkTabletManager.OnStylusLeave(this, args);
            }
            else
            if ((buttons & 0x01) == 0)
            {
                VrkTabletManager.OnStylusInAirMove(this, args);
            }
            else
            {
                VrkTabletManager.OnStylusMove(this, args);
            }
        }

        /// <summary>
        /// Uses the same change detection as the pen buttons, kept in a separate mask. Because
        /// buttons is one byte, only bits 0 to 7 can ever produce events.
        /// </summary>
        private void OnTabletEvent(byte buttons)
        {
            var bargs = new StylusEventArgs(0u) { SourceId = TabletId };

            var extButtonsChanged = buttons ^ _extbtnmask;

            for (int i = 0; i < 32; i++)
            {
                if ((extButtonsChanged & (1 << i)) != 0)
                {
                    bool pressed = (buttons & (1 << i)) != 0;
                    VrkTabletManager.OnExtBtnEvent(this, new TabButtonEventArgs(bargs, i, pressed ? EWintabPacketButtonCode.TBN_DOWN : EWintabPacketButtonCode.TBN_UP));
                }
            }

            _extbtnmask = buttons;
        }

        /// <summary>
        /// Parses the parameter string descriptor. Bytes 0 and 1 are the USB descriptor length and
        /// type, so the values start at byte 2. Index 100 holds 16-bit maxima at bytes 2 to 5, and
        /// index 200 holds 24-bit maxima at bytes 2 to 7. Both carry pressure at bytes 8 and 9 and
        /// resolution at bytes 10 and 11, little-endian. An empty read leaves the previous values.
        /// </summary>
        private void DecodeParams(byte idx)
        {
            byte[] ParamsBuf = ReadDescriptor((byte)DescriptorType.String, idx, 512);
            if (ParamsBuf.Length == 0) return;
            if (idx == IDX_PARAMS_1)
            {
                _maxX = (uint)((ParamsBuf[2] << 0) | (ParamsBuf[3] << 8));
                _maxY = (uint)((ParamsBuf[4] << 0) | (ParamsBuf[5] << 8));
            }
            else
            {
                _maxX = (uint)(ParamsBuf[2] << 0 | ParamsBuf[3] << 8 | ParamsBuf[4] << 16);
                _maxY = (uint)(ParamsBuf[5] << 0 | ParamsBuf[6] << 8 | ParamsBuf[7] << 16);
            }
            MaxPressure = (uint)(ParamsBuf[8] << 0 | ParamsBuf[9] << 8);
            Resolution = (uint)(ParamsBuf[10] << 0 | ParamsBuf[11] << 8);
            Logger.Info($"MaxX: {MaxX}");
            Logger.Info($"MaxY: {MaxY}");
            Logger.Info($"MaxPressure: {MaxPressure}");
            Logger.Info($"Resolution: {Resolution}");
        }

        /// <summary>
        /// Walks every configuration, interface and endpoint. An endpoint address with bit 7 set is
        /// an IN endpoint, and the last one found wins. With none found, endpointId keeps its
        /// earlier value.
        /// </summary>
        private void DecodeEndpoint()
        {
            Logger.Debug(Device.Info.ToString());
            for (int i = 0; i < Device.Configs.Count; i++)
            {
                UsbConfigInfo configInfo = Device.Configs[i];
                Logger.Debug(configInfo.ToString());

                foreach (UsbInterfaceInfo interfaceInfo in (configInfo.InterfaceInfoList))
                {
                    Logger.Debug(interfaceInfo.ToString());

                    foreach (UsbEndpointInfo endpointInfo in interfaceInfo.EndpointInfoList)
                    {
                        Logger.Debug(endpointInfo.ToString());

                        if ((endpointInfo.Descriptor.EndpointID & 0x80) == 0x80)
                        {
                            endpointId = (ReadEndpointID)endpointInfo.Descriptor.EndpointID;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads into an unmanaged buffer of maxSize bytes and copies out only the reported length.
        /// Returns an empty array when the read fails, which DecodeParams checks for.
        /// </summary>
        public byte[] ReadDescriptor(byte type, byte idx, int maxSize = 1024, Int16 langId = 0x0409)
        {
            IntPtr buf = Marshal.AllocHGlobal(maxSize);

            if (false == Device.GetDescriptor(type, idx, langId, buf, maxSize, out int length))
            {
                Marshal.FreeHGlobal(buf);
                Logger.Error($"{Device.DevicePath} unable to read idx {idx:X}");
                return new byte[0];
            }

            byte[] ret = new byte[length];
            Marshal.Copy(buf, ret, 0, length);

            Marshal.FreeHGlobal(buf);

            return ret;
        }

        /// <summary>
        /// Formats every byte of the array, not just the received length, as space-padded hex: 0x08
        /// and 0xA0 give " 8 A0 ".
        /// </summary>
        public string ByteArrayToString(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in data)
            {
                sb.Append(String.Format("{0,2:X} ", b));
            }
            return sb.ToString();
        }

        /// <summary>
        /// A match needs a known VID and PID, a path ending in Device_GUID, and an "&amp;mi_"
        /// marker whose two digits equal the descriptor's Interface; "&amp;mi_00" matches Interface
        /// 0. Paths without the marker are rejected.
        /// </summary>
        public static bool IsUcLogic(UsbRegistry usbReg)
        {
            var descriptor = GetDeviceDescriptor((UInt32)usbReg.Vid, (UInt32)usbReg.Pid);
            if (descriptor == null) return false;
            if (false == usbReg.DevicePath.EndsWith(Device_GUID)) return false;
            int miIndex = usbReg.DevicePath.IndexOf("&mi_");
            if (miIndex >= 0)
            {
                return (int.Parse(usbReg.DevicePath.Substring(miIndex + 4, 2)) == descriptor.Value.Interface);
            }
            return false;
        }

        public override void KeepAlive()
        {
            return;
        }
    }
}
