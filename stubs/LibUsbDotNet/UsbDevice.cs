// Stand-in for LibUsbDotNet's device classes: no USB tablet is attached, so the device list is
// empty and no device or endpoint reader is ever opened.

using System;
using System.Collections.Generic;
using LibUsbDotNet.Info;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public class UsbDevice
    {
        /// <summary>
        /// Only UsbRegistry.Open hands out a device, and it never succeeds here.
        /// </summary>
        private UsbDevice()
        {
        }

        /// <summary>
        /// Every USB device on the system: none here.
        /// </summary>
        public static IReadOnlyList<UsbRegistry> AllDevices
        {
            get { return Array.Empty<UsbRegistry>(); }
        }

        public string DevicePath
        {
            get { return string.Empty; }
        }

        public UsbDeviceInfo Info
        {
            get { return new UsbDeviceInfo(); }
        }

        public IReadOnlyList<UsbConfigInfo> Configs
        {
            get { return Array.Empty<UsbConfigInfo>(); }
        }

        public bool GetString(out string value, short langId, byte index)
        {
            value = null;
            return false;
        }

        public bool GetDescriptor(byte descriptorType, byte index, short langId, IntPtr buffer, int bufferLength, out int transferLength)
        {
            transferLength = 0;
            return false;
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpointId, int readBufferSize, EndpointType endpointType)
        {
            return new UsbEndpointReader();
        }

        public void Close()
        {
        }
    }
}
