// Stand-in for LibUsbDotNet's endpoint reader: no USB tablet is attached, so no data ever
// arrives.

using System;
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    public class UsbEndpointReader : IDisposable
    {
        internal UsbEndpointReader()
        {
        }

        /// <summary>
        /// Never raised: there is no device to read from, so handlers are not kept.
        /// </summary>
        public event EventHandler<EndpointDataEventArgs> DataReceived
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Never raised, for the same reason.
        /// </summary>
        public event EventHandler<DataReceivedEnabledChangedEventArgs> DataReceivedEnabledChanged
        {
            add { }
            remove { }
        }

        public bool DataReceivedEnabled { get; set; }

        public void Dispose()
        {
        }
    }
}
