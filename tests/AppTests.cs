using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using OpenTK;
using Xunit;

namespace VRKneeboard.Tests
{
    internal static class ProfileFolder
    {
        // VrkProfile watches ~/VRK/Profiles, and its watcher handlers need a WPF Application: a file
        // created, deleted or renamed there once the type is loaded kills the test host. So HOME
        // points at a fresh folder and every profile file the tests use is written before any test
        // runs; tests only read these files or overwrite them.
        [ModuleInitializer]
        internal static void Prepare()
        {
            string home = Path.Combine(Path.GetTempPath(), "vrk-tests-" + Guid.NewGuid().ToString("N"));
            string profiles = Path.Combine(home, "VRK", "Profiles");
            Directory.CreateDirectory(profiles);
            Environment.SetEnvironmentVariable("HOME", home);

            // A 1.0-era profile: Euler angles in degrees and SuperSampling as a whole ratio.
            File.WriteAllText(Path.Combine(profiles, "Legacy.vrkprof"),
                "{ \"VR_Roll\": 10, \"VR_Pitch\": 20, \"VR_Yaw\": 30, \"SuperSampling\": 2, \"UcLogicRotation\": 180 }");
            File.WriteAllText(Path.Combine(profiles, "Saved.vrkprof"), "{}");

            // The legacy settings file that VrkProfile.FromConfig imports.
            string config = Path.Combine(home, "AppData", "Local", "VRKneeboard", "VRKneeboard.exe_StrongName_test", "1.0.0.0");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "user.config"),
                "<configuration><userSettings><VRKneeboard.Properties.Settings>" +
                "<setting name=\"VR_Roll\"><value>10</value></setting>" +
                "<setting name=\"VR_Pitch\"><value>20</value></setting>" +
                "<setting name=\"VR_Yaw\"><value>30</value></setting>" +
                "</VRKneeboard.Properties.Settings></userSettings></configuration>");
        }
    }

    public class VrkProfileTests
    {
        [Fact]
        public void NewProfileHasDefaults()
        {
            var p = new VrkProfile();

            Assert.False(p.Dirty);
            Assert.Equal("1.2.0", p.ProfileVersion);
            Assert.Equal(20, p.SuperSampling);
            Assert.Equal(90, p.Tablet_Rotation);
            Assert.Equal(0.15f, p.VR_Px);
            Assert.Equal(-0.15f, p.VR_Px2);
            // The default pose turns the panel's normal (+Z) 10° towards -X, then tilts it 70° about X.
            Vector3 n = Vector3.Transform(Vector3.UnitZ, new Quaternion(p.VR_RotX, p.VR_RotY, p.VR_RotZ, p.VR_RotW));
            Assert.Equal(70.0, MathHelper.RadiansToDegrees(Math.Atan2(n.Y, n.Z)), 3);
            Assert.Equal(-10.0, MathHelper.RadiansToDegrees(Math.Asin(n.X)), 3);
        }

        [Fact]
        public void LegacyFileLoadsUpgradedAndDirty()
        {
            VrkProfile p = VrkProfile.FromFile(" Legacy ");

            Assert.True(p.Dirty);
            Assert.Equal(20, p.SuperSampling);
            Assert.Equal(180, p.Tablet_Rotation);
            // The angles are negated and passed as (pitch, yaw, roll).
            AssertRotation(VrkProfile.FromPitchYawRoll(Rad(-20f), Rad(-30f), Rad(-10f)), p);
        }

        [Fact]
        public void LegacyConfigImportKeepsPanelRotation()
        {
            VrkProfile p = VrkProfile.FromConfig();

            AssertRotation(VrkProfile.FromPitchYawRoll(Rad(-20f), Rad(-30f), Rad(-10f)), p);
        }

        [Fact]
        public void SavedProfileReadsBack()
        {
            var p = new VrkProfile();
            p.SuperSampling = 15;
            p.DCS_UserDir = "/games/DCS";
            p["NotAKnownSetting"] = "kept";
            Assert.True(p.Dirty);

            Assert.False(p.Save("bad/name"));
            Assert.True(p.Save("Saved"));
            Assert.False(p.Dirty);

            VrkProfile back = VrkProfile.FromFile("Saved");
            Assert.Equal(p.ToString(), back.ToString());
            Assert.False(back.Dirty);
        }

        private static float Rad(float degrees) => MathHelper.DegreesToRadians(degrees);

        private static void AssertRotation(Quaternion expected, VrkProfile p)
        {
            var actual = new Vector4(p.VR_RotX, p.VR_RotY, p.VR_RotZ, p.VR_RotW);
            Assert.True((actual - new Vector4(expected.Xyz, expected.W)).Length < 1e-6f, $"expected {expected}, got {actual}");
        }

        [Theory]
        [InlineData("Night ops", true)]
        [InlineData("a/b", false)]
        public void IsNameValid(string name, bool valid)
        {
            Assert.Equal(valid, VrkProfile.IsNameValid(name));
        }

        [Theory]
        [InlineData("legacy", true)]
        [InlineData("Missing", false)]
        public void ProfileExists(string name, bool exists)
        {
            Assert.Equal(exists, VrkProfile.ProfileExists(name));
        }
    }

    public class SingleInstanceApplicationLockTests
    {
        [Fact]
        public void SecondLockRefusedWhileFirstHolds()
        {
            string name = "VRKneeboard.Tests." + Guid.NewGuid().ToString("N");
            var holding = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            bool firstGot = false;

            // Mutexes are owned per thread (and recursive), so the first instance holds it on its
            // own thread.
            var first = new Thread(() =>
            {
                firstGot = new SingleInstanceApplicationLock(name).TryAcquireExclusiveLock();
                holding.Set();
                release.Wait();
            });
            first.Start();
            Assert.True(holding.Wait(5000));

            var second = new SingleInstanceApplicationLock(name);
            Assert.True(firstGot);
            Assert.False(second.TryAcquireExclusiveLock());

            // The first instance ends without releasing: the abandoned mutex passes to the second
            // (the runtime marks it abandoned shortly after the thread has ended).
            release.Set();
            first.Join();
            Assert.True(SpinWait.SpinUntil(second.TryAcquireExclusiveLock, 5000));
        }
    }
}
