/*
 * Declares shared enums and event delegates for kneeboard controls: button actions, graphics API,
 * tablet rotation, VR switching and overlay sizing, and raw stroke phases. Enums marked with
 * EnumDescriptionTypeConverter take their display text from the Description attribute, so the text
 * can differ from the member name.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Windows;
using System.Windows.Ink;
using Windows.Data.Json;
using Windows.UI.Xaml;
using WintabDN;
using Point = System.Windows.Point;

namespace VRKneeboardLib
{
    /// <summary>
    /// Values are explicit and leave gaps, since no member has 1 or 3, so an integer cast to this
    /// type may not match any member.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum ButtonFunction : int
    {
        [Description("Nothing")]
        NOTHING = 0,

        [Description("Eraser")]
        STROKE_ERASER = 2,
        [Description("Gesture")]
        GESTURE = 4,
        [Description("Previous Page")]
        PAGE_UP = 5,
        [Description("Next Page")]
        PAGE_DOWN = 6,
        [Description("Next Tab")]
        TAB_NEXT = 7,
        [Description("Previous Tab")]
        TAB_PREVIOUS = 8,
        [Description("Toggle VR")]
        VR_TOGGLE = 9,
        [Description("Sizing Mode")]
        SIZING_MODE = 10,
        [Description("Zoom Reset")]
        ZOOM_RESET = 11,
        [Description("Brighness -")]
        BRIGHTNESS_DEC = 12,
        [Description("Brightness +")]
        BRIGHTNESS_INC = 13,
        [Description("Zoom In")]
        ZOOM_IN = 14,
        [Description("Zoom Out")]
        ZOOM_OUT = 15,
        [Description("Pan Left")]
        PAN_LEFT = 16,
        [Description("Pan Up")]
        PAN_UP = 17,
        [Description("Pan right")]
        PAN_RIGHT = 18,
        [Description("Pan Down")]
        PAN_DOWN = 19,
        [Description("Switch Active")]
        SWITCH_ACTIVE = 20,
        [Description("Previous Bookamrk")]
        BOOKMARK_PREV = 21,
        [Description("Next Bookmark")]
        BOOKMARK_NEXT = 22,
        [Description("Next Page (Cycle)")]
        PAGE_DOWN_CYCLE = 23,
        [Description("Next Tab (Cycle)")]
        TAB_NEXT_CYCLE = 24,
    }

    /// <summary>
    /// Uses the same numbers as WintabDN's EWintabPacketButtonCode, so casting between the two
    /// keeps each meaning.
    /// </summary>
    public enum VrkButtonCode : int
    {
        TBN_NONE = 0,
        TBN_UP = 1,
        TBN_DOWN = 2
    }

    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum Api3D
    {
        [Description("D3D11")]
        DX11,
        [Description("D3D12")]
        DX12,
        [Description("OpenGL")]
        GL,
        [Description("Vulkan")]
        VK
    }

    /// <summary>
    /// Each value equals its angle in degrees, so (int)ROT_270 is 270 and can be used directly as a
    /// rotation angle.
    /// </summary>
    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum TabletRotation
    {
        [Description("0")]
        ROT_0 = 0,
        [Description("90")]
        ROT_90 = 90,
        [Description("180")]
        ROT_180 = 180,
        [Description("270")]
        ROT_270 = 270
    }

    [TypeConverter(typeof(EnumDescriptionTypeConverter))]
    public enum VrSwitchMode
    {
        [Description("Auto (Closer)")]
        AUTO_CLOSER = 0,
        [Description("Auto (Focused)")]
        AUTO_FOCUSED = 1,
        [Description("Manual")]
        MANUAL = 2
    }

    /// <summary>
    /// No explicit values are given, so NORMAL is 0, FORCED_UNFOCUSED is 1 and FORCED_FOCUSED is 2.
    /// </summary>
    public enum VrOverlaySizeMode
    {
        NORMAL,
        FORCED_UNFOCUSED,
        FORCED_FOCUSED,
    }

    /// <summary>
    /// Byte-backed, so each value takes one byte.
    /// </summary>
    public enum RawStrokeMode : byte
    {
        FIRST = 0,

        INCREMENT = 1,

        LAST = 2
    }

    /// <summary>
    /// These delegates type the IKneeboardControl events; ContentChanged uses StrokesChangedHandler
    /// with ContentChangedEventArgs.
    /// </summary>
    public delegate void PageAddedHandler(object sender, PageAddedEventArgs e);

    public delegate void PageDeletedHandler(object sender, PageDeletedEventArgs e);

    public delegate void PageChangedHandler(object sender, PageChangedEventArgs e);

    public delegate void ViewChangedHandler(object sender, ViewChangedEventArgs e);

    public delegate void CursorMovedHandler(object sender, CursorUpdatedEventArgs e);

    public delegate void StrokesChangedHandler(object sender, ContentChangedEventArgs e);

    public delegate void RawPointsChangedHandler(object sender, RawPointsEventArgs e);
}
