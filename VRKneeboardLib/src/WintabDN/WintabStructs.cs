/*
 * Value structs that mirror Wintab data for interop. C# structs default to sequential layout, so
 * field order sets the native layout. Fixed-size arrays are marshalled inline through ByValArray
 * with SizeConst.
 */
using System.Runtime.InteropServices;

namespace WintabDN
{
    public struct WTExpKeyData
    {
        public byte nTablet;
        public byte nControl;
        public byte nLocation;
        public byte nReserved;
        public WTPKT nState;
    }

    public struct WTOrientation
    {
        public int orAzimuth;
        public int orAltitude;
        public int orTwist;
    }

    public struct WTRotation
    {
        public int rotPitch;
        public int rotRoll;
        public int rotYaw;
    }

    public struct WTSliderData
    {
        public byte nTablet;
        public byte nControl;
        public byte nMode;
        public byte nReserved;
        public WTPKT nPosition;
    }

    public struct WintabAxis
    {
        public int axMin;
        public int axMax;
        public uint axUnits;
        public FIX32 axResolution;
    }

    public struct WintabAxisArray
    {
        /// <summary>
        /// Marshalled inline as exactly three WintabAxis entries.
        /// </summary>
        [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 3)]
        public WintabAxis[] array;
    }

    public struct WTExtensionImageProperty
    {
        public WTExtensionPropertyBase extBase;
        /// <summary>
        /// Occupies 64*64 = 4096 bytes inline, after extBase.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64*64)]
        public byte[] data;
    }

    public struct WTExtensionProperty
    {
        public WTExtensionPropertyBase extBase;
        /// <summary>
        /// Occupies 32 bytes inline, after extBase.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] data;
    }

    /// <summary>
    /// The field order is base, expression keys, touch strip, then touch ring, and this order sets
    /// the marshalled layout.
    /// </summary>
    public struct WintabPacketExt
    {
        public WTExtensionBase          pkBase;
        public WTExpKeyData             pkExpKey;
        public WTSliderData             pkTouchStrip;
        public WTSliderData             pkTouchRing;
    }

    public struct WTExtensionBase
    {
        public HCTX                         nContext;
        public uint                         nStatus;
        public WTPKT                        nTime;
        public uint                         nSerialNumber;
    }
}
