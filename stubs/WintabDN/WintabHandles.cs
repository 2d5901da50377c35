// Stand-in for the part of WintabDN that src/WintabDN lacks: no Wintab driver is present.
// The small value types that the packet, context and extension structs are built from.

using System;

namespace WintabDN
{
    /// <summary>
    /// A packet word: a 32-bit mask of EWintabPacketBit values, or a plain 32-bit packet value.
    /// Its only implicit conversion to a number is to uint, so a switch on it uses uint cases.
    /// </summary>
    public struct WTPKT
    {
        private readonly uint _value;

        public WTPKT(uint value)
        {
            _value = value;
        }

        public static readonly WTPKT PK_BUTTONS = new WTPKT((uint)EWintabPacketBit.PK_BUTTONS);

        public static implicit operator uint(WTPKT pkt)
        {
            return pkt._value;
        }

        public static implicit operator WTPKT(uint value)
        {
            return new WTPKT(value);
        }

        public static WTPKT operator |(WTPKT a, WTPKT b)
        {
            return new WTPKT(a._value | b._value);
        }

        public static WTPKT operator &(WTPKT a, WTPKT b)
        {
            return new WTPKT(a._value & b._value);
        }

        public static WTPKT operator ~(WTPKT a)
        {
            return new WTPKT(~a._value);
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }

    /// <summary>
    /// A Wintab context handle. No driver is present, so no context is ever opened and the
    /// handle carries nothing.
    /// </summary>
    public struct HCTX
    {
    }

    /// <summary>
    /// A Wintab fixed-point number (the axis resolution). Nothing reads it here.
    /// </summary>
    public struct FIX32
    {
    }

    /// <summary>
    /// The common head of the extension property structs. Nothing reads it here.
    /// </summary>
    public struct WTExtensionPropertyBase
    {
    }

    /// <summary>
    /// The window that receives a context's messages.
    /// </summary>
    public struct HWND
    {
        private readonly IntPtr _handle;

        private HWND(IntPtr handle)
        {
            _handle = handle;
        }

        public static explicit operator HWND(IntPtr handle)
        {
            return new HWND(handle);
        }
    }
}
