using System;
using System.Collections.Generic;
using System.ComponentModel;
using LibHands;
using OpenTK;
using SharpDX.DirectInput;
using VRKneeboardLib;
using Xunit;
using static VRKneeboardLib.OVRShm;

namespace VRKneeboard.Tests
{
    public class EnumDescriptionTypeConverterTests
    {
        // WPF finds the converter through the [TypeConverter] on the enum, as here.
        [Theory]
        [InlineData(ButtonFunction.PAGE_DOWN, "Next Page")]
        [InlineData(TabletRotation.ROT_270, "270")]
        public void DescriptionIsTheTextBothWays(object value, string text)
        {
            TypeConverter conv = TypeDescriptor.GetConverter(value.GetType());

            Assert.Equal(text, conv.ConvertToInvariantString(value));
            Assert.Equal(value, conv.ConvertFromInvariantString(text));
        }

        [Fact]
        public void MemberNameStillReadsBack()
        {
            TypeConverter conv = TypeDescriptor.GetConverter(typeof(ButtonFunction));

            Assert.Equal(ButtonFunction.TAB_NEXT_CYCLE, conv.ConvertFromInvariantString("TAB_NEXT_CYCLE"));
        }
    }

    public class OpenVRUtilsTests
    {
        // OpenVROverlay hands SteamVR the matrix of the inverted rotation; read back as SteamVR's
        // poses are read, it must be the kneeboard's rotation. One rotation per branch of the
        // matrix-to-quaternion conversion (positive trace, then the largest diagonal entry on X,
        // Y or Z).
        [Theory]
        [InlineData(0f, 1f, 0f, 30f)]
        [InlineData(1f, 0f, 0f, 180f)]
        [InlineData(0f, 1f, 0f, 180f)]
        [InlineData(0f, 0f, 1f, 180f)]
        public void InvertedRotationReachesSteamVRAsRotation(float ax, float ay, float az, float degrees)
        {
            var pos = new Vector3(1f, 2f, -3f);
            var rot = Quaternion.FromAxisAngle(new Vector3(ax, ay, az), MathHelper.DegreesToRadians(degrees));

            var back = new OpenVRUtils.RigidTransform(new OpenVRUtils.RigidTransform(pos, Quaternion.Invert(rot)).ToHmdMatrix34());

            Assert.True((back.Pos - pos).Length < 1e-5f, $"position {back.Pos}");
            // q and -q are the same rotation.
            Quaternion b = back.Rot.Normalized();
            float dot = Math.Abs(b.X * rot.X + b.Y * rot.Y + b.Z * rot.Z + b.W * rot.W);
            Assert.True(Math.Abs(dot - 1f) < 1e-4f, $"rotation {back.Rot} vs {rot}");
        }

        [Fact]
        public void GazeOfYaw90LooksAlongMinusX()
        {
            // A device turned 90° about Y at (0.5, 1.2, 0), as SteamVR reports it: rows of [R | pos].
            var pose = new Valve.VR.HmdMatrix34_t { m2 = 1f, m3 = 0.5f, m5 = 1f, m7 = 1.2f, m8 = -1f };

            Matrix3x4 gl = OpenVRUtils.ToGLMatrix(pose);

            Assert.True((-gl.Column2 - new Vector3(-1f, 0f, 0f)).Length < 1e-5f, $"gaze {-gl.Column2}");
            Assert.True((gl.Column3 - new Vector3(0.5f, 1.2f, 0f)).Length < 1e-6f, $"position {gl.Column3}");
        }
    }

    public class ButtonTextTests
    {
        [Fact]
        public void KeyComboProfileText()
        {
            KeyCombo kc = KeyCombo.Parse("50,54,29");

            Assert.Equal(new KeyCombo(new[] { Key.RightShift, Key.LeftControl, Key.M }), kc);
            Assert.Equal("50,54,29", kc.Serialize());
            // Display text puts the modifiers first.
            Assert.Equal("RShift LCtrl M", kc.ToString());
        }

        // The tablet ID ends at the last comma; T is a tablet key, any other letter a stylus button.
        [Theory]
        [InlineData("{2B5E3C1A-7F00-4D2E-9A11-0C3B5D6E7F80},S1", "{2B5E3C1A-7F00-4D2E-9A11-0C3B5D6E7F80}", false, 1)]
        [InlineData("usb,0,T2", "usb,0", true, 2)]
        public void PenTabletButtonProfileText(string text, string tabletId, bool isTablet, int button)
        {
            PenTabletButton b = PenTabletButton.Parse(text);

            Assert.Equal(new PenTabletButton(tabletId, button, isTablet), b);
            Assert.Equal(text, b.Serialize());
        }

        [Fact]
        public void KeyComboFindsItsMappingInAnyKeyOrder()
        {
            var map = new Dictionary<KeyCombo, ButtonFunction>
            {
                [new KeyCombo(new[] { Key.LeftControl, Key.M })] = ButtonFunction.PAGE_DOWN,
            };

            Assert.True(map.ContainsKey(new KeyCombo(new[] { Key.M, Key.LeftControl })));
        }

        [Fact]
        public void MalformedTextGivesNull()
        {
            Assert.Null(KeyCombo.Parse("54,,50"));
            Assert.Null(PenTabletButton.Parse("no-comma"));
            Assert.Null(PenTabletButton.Parse("abc,T"));
        }
    }

    public class VrkHandsTests
    {
        [Fact]
        public void SampleComesOutInWorldSpace()
        {
            var hands = new VrkHands();
            hands.Start();
            try
            {
                LeapHands.Feed(new HandsData
                {
                    LeftHandValid = true,
                    Timestamp = 0x1_0000_0007,
                    LeftHandPos = new Vector3(0f, 0f, -0.5f),
                    RightHandPos = new Vector3(0.1f, 0f, 0f),
                    LeftHandVel = new Vector3(0f, 0f, -1f),
                    RightHandVel = new Vector3(1f, 0f, 0f),
                    LeftHandRotation = Quaternion.Identity,
                    RightHandRotation = Quaternion.Identity,
                });

                // Head at (1,2,3), turned 90° left about +Y: head-forward -Z becomes world -X,
                // head-right +X becomes world -Z.
                float s = (float)Math.Sqrt(0.5);
                var shm = new ShmStruct
                {
                    HMD_OrientationX = 0f, HMD_OrientationY = s, HMD_OrientationZ = 0f, HMD_OrientationW = s,
                    HMD_PositionX = 1f, HMD_PositionY = 2f, HMD_PositionZ = 3f,
                };

                hands.HandsUpdate(ref shm);

                Assert.Equal(1u, shm.Hands_Status);
                Assert.Equal(7u, shm.Hands_Timestamp);
                AssertNear(new Vector3(0.5f, 2f, 3f), shm.HandLeft_PositionX, shm.HandLeft_PositionY, shm.HandLeft_PositionZ);
                AssertNear(new Vector3(1f, 2f, 2.9f), shm.HandRight_PositionX, shm.HandRight_PositionY, shm.HandRight_PositionZ);
                // Velocities are directions: turned with the head, not moved by its position.
                AssertNear(new Vector3(-1f, 0f, 0f), shm.HandLeft_VelX, shm.HandLeft_VelY, shm.HandLeft_VelZ);
                AssertNear(new Vector3(0f, 0f, -1f), shm.HandRight_VelX, shm.HandRight_VelY, shm.HandRight_VelZ);
                // An unrotated hand takes the head's orientation (q and -q are the same rotation).
                float dot = s * shm.HandLeft_OrientationY + s * shm.HandLeft_OrientationW;
                Assert.True(Math.Abs(Math.Abs(dot) - 1f) < 1e-5f, $"orientation dot {dot}");
            }
            finally
            {
                hands.Stop();
            }
        }

        private static void AssertNear(Vector3 expected, float x, float y, float z)
        {
            var actual = new Vector3(x, y, z);
            Assert.True((actual - expected).Length < 1e-5f, $"expected {expected}, got {actual}");
        }
    }
}
