// Stand-in for the OpenVR C# binding (Valve.VR): the SteamVR runtime is not rebuilt; no runtime
// or headset is present. It holds only the members that OpenVROverlay.cs uses. The probes answer
// false, Init fails (so System, Compositor and Overlay stay null), and every call that would need
// the runtime does nothing and reports failure.
using System;

namespace Valve.VR
{
    /// <summary>
    /// The OpenVR class hands out the CVRSystem, CVRCompositor and CVROverlay interfaces; in this
    /// stub these three properties return null even after Init, unlike the real binding, where they
    /// return the interfaces once Init succeeds.
    /// </summary>
    public static class OpenVR
    {
        public const uint k_unMaxTrackedDeviceCount = 64;
        public const uint k_unTrackedDeviceIndex_Hmd = 0;

        public static CVRSystem System
        {
            get { return null; }
        }

        public static CVRCompositor Compositor
        {
            get { return null; }
        }

        public static CVROverlay Overlay
        {
            get { return null; }
        }

        public static bool IsRuntimeInstalled()
        {
            return false;
        }

        public static bool IsHmdPresent()
        {
            return false;
        }

        /// <summary>
        /// Ignores eApplicationType and tries no connection, where the real Init reports None and
        /// returns the system interface when a runtime and headset are found.
        /// </summary>
        public static CVRSystem Init(ref EVRInitError peError, EVRApplicationType eApplicationType)
        {
            peError = EVRInitError.Init_HmdNotFound;
            return null;
        }

        public static void Shutdown()
        {
        }
    }

    public class CVRSystem
    {
        public void ResetSeatedZeroPose()
        {
        }

        public bool GetTimeSinceLastVsync(ref float pfSecondsSinceLastVsync, ref ulong pulFrameCounter)
        {
            pfSecondsSinceLastVsync = 0;
            pulFrameCounter = 0;
            return false;
        }

        public float GetFloatTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop,
            ref ETrackedPropertyError pError)
        {
            pError = ETrackedPropertyError.TrackedProp_CouldNotContactServer;
            return 0;
        }

        public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin eOrigin,
            float fPredictedSecondsToPhotonsFromNow, TrackedDevicePose_t[] pTrackedDevicePoseArray)
        {
            // No device is tracked: every pose reads as not connected and not valid.
            if (pTrackedDevicePoseArray != null)
            {
                Array.Clear(pTrackedDevicePoseArray, 0, pTrackedDevicePoseArray.Length);
            }
        }

        public ETrackedControllerRole GetControllerRoleForTrackedDeviceIndex(uint unDeviceIndex)
        {
            return ETrackedControllerRole.Invalid;
        }

        /// <summary>
        /// The index and size are ignored and the state is always empty, where the real call fills
        /// it and returns true for a connected controller.
        /// </summary>
        public bool GetControllerState(uint unControllerDeviceIndex, ref VRControllerState_t pControllerState,
            uint unControllerStateSize)
        {
            pControllerState = new VRControllerState_t();
            return false;
        }
    }

    public class CVRCompositor
    {
        /// <summary>
        /// Does nothing, where the real call changes the compositor's tracking space.
        /// </summary>
        public void SetTrackingSpace(ETrackingUniverseOrigin eOrigin)
        {
        }

        public void WaitGetPoses(TrackedDevicePose_t[] pRenderPoseArray, TrackedDevicePose_t[] pGamePoseArray)
        {
            // Nothing to wait for: the poses are cleared and the call returns at once.
            if (pRenderPoseArray != null)
            {
                Array.Clear(pRenderPoseArray, 0, pRenderPoseArray.Length);
            }
            if (pGamePoseArray != null)
            {
                Array.Clear(pGamePoseArray, 0, pGamePoseArray.Length);
            }
        }
    }

    public class CVROverlay
    {
        public EVROverlayError CreateOverlay(string pchOverlayKey, string pchOverlayName, ref ulong pOverlayHandle)
        {
            // The handle stays 0, which the callers treat as "no overlay".
            pOverlayHandle = 0;
            return EVROverlayError.RequestFailed;
        }

        public EVROverlayError SetOverlayName(ulong ulOverlayHandle, string pchName)
        {
            return EVROverlayError.RequestFailed;
        }

        public EVROverlayError SetOverlayFromFile(ulong ulOverlayHandle, string pchFilePath)
        {
            return EVROverlayError.RequestFailed;
        }

        public EVROverlayError SetOverlayTextureBounds(ulong ulOverlayHandle, ref VRTextureBounds_t pOverlayTextureBounds)
        {
            return EVROverlayError.RequestFailed;
        }

        public EVROverlayError SetOverlaySortOrder(ulong ulOverlayHandle, uint unSortOrder)
        {
            return EVROverlayError.RequestFailed;
        }

        public EVROverlayError ShowOverlay(ulong ulOverlayHandle)
        {
            return EVROverlayError.RequestFailed;
        }

        public EVROverlayError HideOverlay(ulong ulOverlayHandle)
        {
            return EVROverlayError.RequestFailed;
        }

        public EVROverlayError DestroyOverlay(ulong ulOverlayHandle)
        {
            return EVROverlayError.RequestFailed;
        }

        public EVROverlayError SetOverlayTransformAbsolute(ulong ulOverlayHandle, ETrackingUniverseOrigin eTrackingOrigin,
            ref HmdMatrix34_t pmatTrackingOriginToOverlayTransform)
        {
            return EVROverlayError.RequestFailed;
        }

        public EVROverlayError SetOverlayWidthInMeters(ulong ulOverlayHandle, float fWidthInMeters)
        {
            return EVROverlayError.RequestFailed;
        }

        public EVROverlayError SetOverlayAlpha(ulong ulOverlayHandle, float fAlpha)
        {
            return EVROverlayError.RequestFailed;
        }

        public EVROverlayError SetOverlayTexture(ulong ulOverlayHandle, ref Texture_t pTexture)
        {
            return EVROverlayError.RequestFailed;
        }

        public bool IsOverlayVisible(ulong ulOverlayHandle)
        {
            return false;
        }
    }

    public struct Texture_t
    {
        public IntPtr handle;
        public ETextureType eType;
        public EColorSpace eColorSpace;
    }

    public struct VRTextureBounds_t
    {
        public float uMin;
        public float vMin;
        public float uMax;
        public float vMax;
    }

    /// <summary>
    /// A 3x4 matrix stored row by row: m0..m3 is the first row, m4..m7 the second, m8..m11 the
    /// third. The last column (m3, m7, m11) is the translation.
    /// </summary>
    public struct HmdMatrix34_t
    {
        public float m0;
        public float m1;
        public float m2;
        public float m3;
        public float m4;
        public float m5;
        public float m6;
        public float m7;
        public float m8;
        public float m9;
        public float m10;
        public float m11;
    }

    public struct TrackedDevicePose_t
    {
        public HmdMatrix34_t mDeviceToAbsoluteTracking;
        public bool bPoseIsValid;
        public bool bDeviceIsConnected;
    }

    public struct VRControllerState_t
    {
        /// <summary>
        /// One bit per button, at bit number (int)EVRButtonId.
        /// </summary>
        public ulong ulButtonPressed;
    }

    public enum EVRInitError
    {
        None = 0,
        Init_HmdNotFound = 108,
    }

    public enum EVRApplicationType
    {
        VRApplication_Overlay = 2,
    }

    public enum ETrackingUniverseOrigin
    {
        TrackingUniverseSeated = 0,
    }

    public enum EVROverlayError
    {
        None = 0,
        RequestFailed = 23,
    }

    public enum EColorSpace
    {
        Auto = 0,
    }

    public enum ETextureType
    {
        DirectX = 0,
    }

    public enum ETrackedPropertyError
    {
        TrackedProp_Success = 0,
        TrackedProp_CouldNotContactServer = 6,
    }

    public enum ETrackedDeviceProperty
    {
        Prop_SecondsFromVsyncToPhotons_Float = 2001,
        Prop_DisplayFrequency_Float = 2002,
    }

    public enum ETrackedControllerRole
    {
        Invalid = 0,
        LeftHand = 1,
        RightHand = 2,
    }

    /// <summary>
    /// The values are bit numbers in VRControllerState_t.ulButtonPressed.
    /// </summary>
    public enum EVRButtonId
    {
        k_EButton_SteamVR_Trigger = 33,
    }
}
