// Stand-in for the part of WintabDN that src/WintabDN lacks: no Wintab driver is present.
// The pen packet that CWintabData returns, and the flags that say which of its fields changed.

using System;

namespace WintabDN
{
    /// <summary>
    /// The fields of a packet that changed since the previous one. The bits are those of
    /// EWintabPacketBit.
    /// </summary>
    [Flags]
    public enum EWintabPacketField : uint
    {
        PK_NONE     = 0,
        PK_BUTTONS  = 0x0040,
        PK_X        = 0x0080,
        PK_Y        = 0x0100,
        PK_Z        = 0x0200
    }

    public struct WintabPacket
    {
        public uint pkStatus;
        public uint pkTime;
        public EWintabPacketField pkChanged;
        public uint pkCursor;
        public uint pkButtons;
        public int pkX;
        public int pkY;
        public int pkZ;
        public uint pkNormalPressure;
    }
}
