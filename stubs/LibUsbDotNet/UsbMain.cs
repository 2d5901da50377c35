// Stand-in for LibUsbDotNet.Main: no USB tablet is attached, so no registry entry exists and
// opening one fails.

using System;

namespace LibUsbDotNet.Main
{
    /// <summary>
    /// One entry of the system's USB device list.
    /// </summary>
    public class UsbRegistry
    {
        public int Vid { get; }
        public int Pid { get; }
        public string DevicePath { get; }

        public bool Open(out UsbDevice device)
        {
            device = null;
            return false;
        }
    }

    /// <summary>
    /// An IN endpoint address (bit 7 set), cast from the endpoint descriptor.
    /// </summary>
    public enum ReadEndpointID : byte
    {
    }

    /// <summary>
    /// The USB transfer types; the value is the one of the endpoint descriptor's attributes.
    /// </summary>
    public enum EndpointType : byte
    {
        Interrupt = 3
    }

    /// <summary>
    /// The USB descriptor types; the value is the one sent in a GET_DESCRIPTOR request.
    /// </summary>
    public enum DescriptorType : byte
    {
        String = 3
    }

    public class EndpointDataEventArgs : EventArgs
    {
        public byte[] Buffer { get; }
        public int Count { get; }
    }

    public class DataReceivedEnabledChangedEventArgs : EventArgs
    {
        public bool Enabled { get; }
    }
}
