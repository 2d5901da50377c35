// Stand-in for SharpDX.DirectInput: the description of one input device. No real device is read.
using System;

namespace SharpDX.DirectInput
{
    /// <summary>
    /// Identifies one device: its GUID and its display name.
    /// </summary>
    public class DeviceInstance
    {
        public DeviceInstance(Guid instanceGuid, string instanceName)
        {
            InstanceGuid = instanceGuid;
            InstanceName = instanceName;
        }

        public Guid InstanceGuid { get; }

        public string InstanceName { get; }
    }
}
