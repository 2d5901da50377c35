// Stand-in for LibUsbDotNet.Info: the descriptions of a device's configurations, interfaces and
// endpoints. No USB tablet is attached, so the lists are empty.

using System;
using System.Collections.Generic;

namespace LibUsbDotNet.Info
{
    public class UsbDeviceInfo
    {
    }

    public class UsbConfigInfo
    {
        public IReadOnlyList<UsbInterfaceInfo> InterfaceInfoList
        {
            get { return Array.Empty<UsbInterfaceInfo>(); }
        }
    }

    public class UsbInterfaceInfo
    {
        public IReadOnlyList<UsbEndpointInfo> EndpointInfoList
        {
            get { return Array.Empty<UsbEndpointInfo>(); }
        }
    }

    public class UsbEndpointInfo
    {
        public UsbEndpointDescriptor Descriptor { get; } = new UsbEndpointDescriptor();
    }

    public class UsbEndpointDescriptor
    {
        /// <summary>
        /// The endpoint address; bit 7 set marks an IN endpoint.
        /// </summary>
        public byte EndpointID { get; }
    }
}
