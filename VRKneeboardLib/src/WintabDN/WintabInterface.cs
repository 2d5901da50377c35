/*
 * Wintab tablet API constants as .NET enums: axis indices, context lock, option and status flags,
 * cursor name indices, extension tags, window message numbers, packet field bits, button codes and
 * packet status bits. The flag enums hold single-bit values that are combined with bitwise OR and
 * tested with AND.
 */
using System.Windows;

using System.Windows.Interop;
using System.Windows.Ink;

namespace WintabDN
{
    public enum EAxisDimension : int
    {
        AXIS_X              = 12,
        AXIS_Y              = 13,
        AXIS_Z              = 14
    }

    /// <summary>
    /// No Flags attribute is applied, so ToString on a combination such as 0x3 prints the number
    /// instead of member names.
    /// </summary>
    public enum ECTXLockValues : int
    {
        CXL_INSIZE          = 0x00000001,
        CXL_INASPECT        = 0x00000002,
        CXL_SENSITIVITY     = 0x00000004,
        CXL_MARGIN          = 0x00000008,
        CXL_SYSOUT          = 0x00000010
    }

    /// <summary>
    /// The last two options are 0x4000 and 0x8000, so the bits from 0x10 through 0x2000 have no
    /// member.
    /// </summary>
    public enum ECTXOptionValues : int
    {
        CXO_SYSTEM          = 0x00000001,
        CXO_PEN             = 0x00000002,
        CXO_MESSAGES        = 0x00000004,
        CXO_CSRMESSAGES     = 0x00000008,
        CXO_MGNINSIDE       = 0x00004000,
        CXO_MARGIN          = 0x00008000
    }

    public enum ECTXStatusValues : int
    {
        CXS_DISABLED        = 0x00000001,
        CXS_OBSCURED        = 0x00000002,
        CXS_ONTOP           = 0x00000004
    }

    public enum EWTICursorNameIndex
    {
        CSR_NAME_PUCK           = 200,
        CSR_NAME_PRESSURE_STYLUS= 201,
        CSR_NAME_ERASER         = 202
    }

    public enum EWTExtensionIconProperty
    {
        TABLET_ICON_FMT_NONE    = 0,
        TABLET_ICON_FMT_4BPP_GRAY = 1
    }

    public enum EWTXExtensionTag
    {
        WTX_OBT         = 0,
        WTX_FKEYS       = 1,
        WTX_TILT        = 2,
        WTX_CSRMASK     = 3,
        WTX_XBTN        = 4,
        WTX_EXPKEYS     = 5,
        WTX_TOUCHSTRIP  = 6,
        WTX_TOUCHRING   = 7,
        WTX_EXPKEYS2    = 8,
    }

    /// <summary>
    /// These are consecutive message numbers from 32752 (0x7FF0) to 32760 (0x7FF8), compared
    /// against the message id a window receives.
    /// </summary>
    public enum EWintabEventMessage
    {
        WT_PACKET       = 32752,
        WT_CTXOPEN      = 32753,
        WT_CTXCLOSE     = 32754,
        WT_CTXUPDATE    = 32755,
        WT_CTXOVERLAP   = 32756,
        WT_PROXIMITY    = 32757,
        WT_INFOCHANGE   = 32758,
        WT_CSRCHANGE    = 32759,
        WT_PACKETEXT    = 32760
    }

    /// <summary>
    /// PK_PKTBITS_ALL (0x1FFF) is the OR of all thirteen single bits, 0x0001 through 0x1000.
    /// </summary>
    public enum EWintabPacketBit : int
    {
        PK_CONTEXT          = 0x0001,
        PK_STATUS           = 0x0002,
        PK_TIME             = 0x0004,
        PK_CHANGED          = 0x0008,
        PK_SERIAL_NUMBER    = 0x0010,
        PK_CURSOR           = 0x0020,
        PK_BUTTONS          = 0x0040,
        PK_X                = 0x0080,
        PK_Y                = 0x0100,
        PK_Z                = 0x0200,
        PK_NORMAL_PRESSURE  = 0x0400,
        PK_TANGENT_PRESSURE = 0x0800,
        PK_ORIENTATION      = 0x1000,
        PK_PKTBITS_ALL      = 0x1FFF
    }

    /// <summary>
    /// Has the same values as VrkButtonCode in VRKneeboardLib.
    /// </summary>
    public enum EWintabPacketButtonCode
    {
        TBN_NONE    = 0,
        TBN_UP      = 1,
        TBN_DOWN    = 2
    }

    /// <summary>
    /// Test a status word by masking, for example (status &amp; TPS_INVERT) != 0, because several
    /// bits can be set at once.
    /// </summary>
    public enum EWintabPacketStatusValue : int
    {
        TPS_PROXIMITY = 0x0001,
        TPS_QUEUE_ERR = 0x0002,
        TPS_MARGIN    = 0x0004,
        TPS_GRAB      = 0x0008,
        TPS_INVERT    = 0x0010
    }
}
