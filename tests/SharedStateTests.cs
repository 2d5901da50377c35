/*
 * Tests the process-wide overlay and input state: which kneeboard overlay is active and how a
 * switching pass picks one, how keyboard combos and joystick hat directions mapped in DxInput
 * reach the active kneeboard through VrkTabletRouter's numbered event helpers, and that a repeated
 * router Init leaves one handler per tablet event. Each routing test sets up the shared singletons
 * and then sets pressed keys or a hat angle. It then waits up to five seconds on a
 * BlockingCollection filled by the event handler. The finally blocks restore the state so the next
 * test of the collection starts clean.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using OpenTK;
using SharpDX.DirectInput;
using VRKneeboardLib;
using Xunit;

namespace VRKneeboard.Tests
{
    // VROverlay.ActiveKneeboards/ActiveOverlay, VrkTabletRouter, DxInput.Instance and the stand-in
    // keyboard are process-wide, so these tests never run in parallel with each other.
    [CollectionDefinition("Shared input and overlay state", DisableParallelization = true)]
    public class SharedStateCollection : ICollectionFixture<AttachedJoystick>
    {
    }

    // DxInput lists the game controllers once, when DxInput.Instance is first used, so the stand-in
    // stick is attached before any test of the collection runs.
    public class AttachedJoystick
    {
        /// <summary>
        /// The two GUIDs differ only in their first group, so the sticks can be told apart by GUID
        /// even though their names match.
        /// </summary>
        public static readonly Guid Guid = new Guid("6f1d2b61-d5a0-11cf-bfc7-444553540000");

        // A second stick of the same model: the same name under another GUID.
        public static readonly Guid TwinGuid = new Guid("6f1d2b62-d5a0-11cf-bfc7-444553540000");

        public AttachedJoystick()
        {
            Joystick.Attach(new DeviceInstance(Guid, "Test stick"));
            // JoyBtnPovIsOneControlOfOneStick uses this twin to show that a control of one stick
            // is never equal to the same control of a same-named stick.
            Joystick.Attach(new DeviceInstance(TwinGuid, "Test stick"));
        }
    }

    [Collection("Shared input and overlay state")]
    public class VROverlayTests
    {
        [Fact]
        public void BitmapAspectGivesThePanelItsHitArea()
        {
            var ovl = new DummyVROverlay();
            ovl.DefaultWidth = 0.4f;
            ovl.Position = new Vector3(0f, 0f, -1f);
            ovl.Rotation = Quaternion.Identity;
            var forward = new Vector3(0f, 0f, -1f);

            // 4:3 → 0.4 m wide, 0.3 m high. Applied on a background task.
            ovl.SetBitmap(new CompositorResult(400, 300, 1600));

            // SpinUntil polls because the size is applied later; the test takes a hit by the
            // straight-ahead ray on the panel 1 m in front as the sign that it has landed, and the
            // 5000 ms bound turns a hang into a failure.
            Assert.True(SpinWait.SpinUntil(() => ovl.RayHitsOverlay(forward, Vector3.Zero), 5000));
            Assert.Equal(4f / 3f, ovl.BitmapAspectRatio, 5);
            // 0.2 m up is above the 0.15 m half height (a 3:4 panel would still be hit).
            Assert.False(ovl.RayHitsOverlay(forward, new Vector3(0f, 0.2f, 0f)));
        }

        [Fact]
        public void FirstStartedOverlayIsActiveUntilItStops()
        {
            var a = new DummyVROverlay();
            var b = new DummyVROverlay();
            try
            {
                // Both starts succeed, but only the first started becomes active; the later one
                // just joins ActiveKneeboards after it, in start order.
                Assert.True(a.StartOverlay());
                Assert.True(b.StartOverlay());
                Assert.Same(a, VROverlay.ActiveOverlay);
                Assert.Equal(new VROverlay[] { a, b }, VROverlay.ActiveKneeboards);

                // Stopping the active kneeboard hands activity to the next one still running, and
                // stopping the last leaves none.
                a.StopOverlay();
                Assert.Same(b, VROverlay.ActiveOverlay);
                b.StopOverlay();
                Assert.Null(VROverlay.ActiveOverlay);
            }
            finally
            {
                // Stopping both again keeps a failed assertion from leaving them in the shared
                // lists; the test expects a second StopOverlay on a stopped overlay to do no harm.
                a.StopOverlay();
                b.StopOverlay();
            }
        }

        // Looking down -Z from the origin: one panel straight ahead at 1 m, one 3 m behind, one
        // 3 m ahead but off to the side. AUTO_CLOSER picks the one nearest the line of sight.
        [Fact]
        public void AutoCloserPicksThePanelInTheLineOfSight()
        {
            // SwitchMode is static and shared by the collection, so its value is saved here and
            // put back in finally.
            VrSwitchMode mode = VROverlay.SwitchMode;
            VROverlay.SwitchMode = VrSwitchMode.AUTO_CLOSER;
            var behind = new DummyVROverlay { DefaultWidth = 0.4f, Position = new Vector3(0f, 0f, 3f) };
            var aside = new DummyVROverlay { DefaultWidth = 0.4f, Position = new Vector3(1f, 0f, -3f) };
            var ahead = new DummyVROverlay { DefaultWidth = 0.4f, Position = new Vector3(0f, 0f, -1f) };
            try
            {
                // Panels are passed in the order behind, aside, ahead, so the expected one is
                // evaluated last; the test expects it to win even though behind also lies on the Z
                // axis.
                Assert.Same(ahead, SwitchPass.Run(new Vector3(0f, 0f, -1f), behind, aside, ahead));
            }
            finally
            {
                VROverlay.SwitchMode = mode;
                // Run leaves its pick as the active overlay, so it is cleared to keep later tests
                // from starting with this panel active.
                VROverlay.SetActiveOverlay(null);
            }
        }

        // The overlay threads' switching pass over the given panels.
        private class SwitchPass : DummyVROverlay
        {
            public static VROverlay Run(Vector3 hmdDir, params VROverlay[] overlays)
            {
                Vector3 hmdPos = Vector3.Zero;
                // Reset comes first so nothing from earlier passes carries over; each panel is
                // then evaluated with the HMD at the origin, and Apply commits the pick that Run
                // reads back from ActiveOverlay.
                ActiveSwitchReset();
                foreach (VROverlay o in overlays)
                {
                    Vector3 pos = o.Position;
                    // The position is copied to a local because a property cannot be passed by
                    // ref.
                    ActiveSwitchEval(o, ref hmdDir, ref hmdPos, ref pos);
                }
                ActiveSwitchApply();
                return ActiveOverlay;
            }
        }
    }

    [Collection("Shared input and overlay state")]
    public class KeyboardRoutingTests
    {
        /// <summary>
        /// KeyFunctions belongs to the single DxInput.Instance, so every test that maps this combo
        /// removes it again in CleanUp.
        /// </summary>
        private static readonly KeyCombo Combo = new KeyCombo(new[] { Key.LeftControl, Key.M });

        [Fact]
        public void MappedComboReachesActiveKneeboard()
        {
            // Two kneeboards give the router helpers 1 and 2, and the test checks that only the
            // active one's helper fires.
            InitRouter(2);
            var kb1 = new DummyVROverlay();
            var kb2 = new DummyVROverlay();
            // The handlers run on the input thread, so a BlockingCollection lets the test thread
            // wait for each event with TryTake and a timeout.
            var toKb1 = new BlockingCollection<InputFunctionEventArgs>();
            var toKb2 = new BlockingCollection<InputFunctionEventArgs>();
            VrkTabletRouter.GetEventHelper(1).Function += (s, e) => toKb1.Add(e);
            VrkTabletRouter.GetEventHelper(2).Function += (s, e) => toKb2.Add(e);
            DxInput.Instance.KeyFunctions[Combo] = ButtonFunction.PAGE_DOWN;
            try
            {
                kb1.StartOverlay();
                kb2.StartOverlay();
                // kb1 was started first and would be active, so kb2 is made active explicitly to
                // show that routing follows the active overlay and not start order.
                VROverlay.SetActiveOverlay(kb2);
                DxInput.Instance.Start();

                // Pressing the mapped combo must give PAGE_DOWN on, and clearing all keys the
                // matching off, both to kb2.
                Keyboard.SetPressedKeys(Key.LeftControl, Key.M);
                Assert.True(toKb2.TryTake(out InputFunctionEventArgs down, 5000));
                Assert.Equal((ButtonFunction.PAGE_DOWN, true), (down.Function, down.IsOn));

                Keyboard.SetPressedKeys();
                Assert.True(toKb2.TryTake(out InputFunctionEventArgs up, 5000));
                Assert.Equal((ButtonFunction.PAGE_DOWN, false), (up.Function, up.IsOn));
                // Checked only after the release has reached kb2.
                Assert.Empty(toKb1);
            }
            finally
            {
                CleanUp(kb1, kb2);
            }
        }

        [Fact]
        public void WithNoActiveKneeboardTheFunctionIsDropped()
        {
            InitRouter(1);
            var got = new BlockingCollection<InputFunctionEventArgs>();
            VrkTabletRouter.GetEventHelper(1).Function += (s, e) => got.Add(e);
            var seen = new BlockingCollection<KeyCombo>();
            // With no active kneeboard nothing reaches got, so the KeyCombo event is the test's
            // only sign that each input pass ran.
            DxInput.KeyComboHandler onCombo = (s, e) => seen.Add(e.KeyCombo);
            DxInput.Instance.KeyCombo += onCombo;
            DxInput.Instance.KeyFunctions[Combo] = ButtonFunction.PAGE_DOWN;
            try
            {
                Assert.Null(VROverlay.ActiveOverlay);
                DxInput.Instance.Start();

                // KeyCombo is raised by the pass that then routes the functions; the input thread
                // survives the press and the release.
                Keyboard.SetPressedKeys(Key.LeftControl, Key.M);
                Assert.True(seen.TryTake(out KeyCombo pressed, 5000));
                Assert.Equal(Combo, pressed);
                Keyboard.SetPressedKeys();
                Assert.True(seen.TryTake(out KeyCombo released, 5000));
                // The pass after the release reports an empty combo.
                Assert.Equal(0, released.Count);
            }
            finally
            {
                // Stop waits for the input thread, so every pass above has finished.
                CleanUp();
                // DxInput.Instance outlives the test, so the handler is removed to keep it from
                // collecting into a dead queue in later tests.
                DxInput.Instance.KeyCombo -= onCombo;
            }

            // Checked after CleanUp, so any function routed during either pass is already in got.
            Assert.Empty(got);
        }

        // Linux only: a second handler on a VrkTabletManager event makes the runtime load the
        // event's argument types, whose System.Windows.Point is in WindowsBase (not installed).
        // Init and DxInput.Start both subscribe, so the router's tablet handlers (not on the
        // keyboard path) are detached again after Init.
        internal static void InitRouter(int kneeboards)
        {
            VrkTabletRouter.Init(kneeboards);
            DetachTabletManagerEvents();
        }

        internal static void DetachTabletManagerEvents()
        {
            // This relies on each public static event being backed by a private static field of
            // the same name, and a missing field would throw; setting the field to null drops
            // every handler at once, whoever added it.
            foreach (EventInfo ev in typeof(VrkTabletManager).GetEvents(BindingFlags.Public | BindingFlags.Static))
            {
                typeof(VrkTabletManager).GetField(ev.Name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
        }

        /// <summary>
        /// Input is stopped first so no pass runs while keys, the combo mapping, KeyboardActive and
        /// the overlays are reset, and the keys are released so the next test's Start sees nothing
        /// held.
        /// </summary>
        private static void CleanUp(params VROverlay[] overlays)
        {
            DxInput.Instance.Stop();
            Keyboard.SetPressedKeys();
            DxInput.Instance.KeyFunctions.Remove(Combo);
            DxInput.Instance.KeyboardActive.Clear();
            foreach (VROverlay o in overlays)
            {
                o.StopOverlay();
            }
        }
    }

    [Collection("Shared input and overlay state")]
    public class JoystickRoutingTests
    {
        [Fact]
        public void JoyBtnPovIsOneControlOfOneStick()
        {
            var input = new DirectInput();
            var stick = new Joystick(input, AttachedJoystick.Guid);

            // Same second argument, but sticks with one name and different GUIDs must give unequal
            // controls.
            Assert.NotEqual(new JoyBtnPov(stick, 1), new JoyBtnPov(new Joystick(input, AttachedJoystick.TwinGuid), 1));
            // The same angle of 9000 with different second arguments must also be unequal.
            Assert.NotEqual(new JoyBtnPov(stick, 0, 9000), new JoyBtnPov(stick, 1, 9000));
        }

        [Fact]
        public void HatReleasesTheDirectionItLeaves()
        {
            KeyboardRoutingTests.InitRouter(1);
            var kb = new DummyVROverlay();
            var got = new BlockingCollection<InputFunctionEventArgs>();
            VrkTabletRouter.GetEventHelper(1).Function += (s, e) => got.Add(e);
            (ButtonFunction, bool) Next() => got.TryTake(out InputFunctionEventArgs e, 5000) ? (e.Function, e.IsOn) : default;
            // The two mapping strings differ only in their last field, matching the hat angles 0
            // and 9000 set below.
            DxInput.Instance.JoyFunctions[DxInput.Instance.BuildJoyBtn(AttachedJoystick.Guid + ",0,0")] = ButtonFunction.PAN_UP;
            DxInput.Instance.JoyFunctions[DxInput.Instance.BuildJoyBtn(AttachedJoystick.Guid + ",0,9000")] = ButtonFunction.PAN_RIGHT;
            try
            {
                kb.StartOverlay();
                DxInput.Instance.Start();

                // Hat 0 up, then straight to right, then centred.
                Joystick.SetPointOfViewControllers(AttachedJoystick.Guid, 0);
                Assert.Equal((ButtonFunction.PAN_UP, true), Next());
                Joystick.SetPointOfViewControllers(AttachedJoystick.Guid, 9000);
                // Moving straight from 0 to 9000 must release PAN_UP before pressing PAN_RIGHT,
                // and this order is asserted.
                Assert.Equal((ButtonFunction.PAN_UP, false), Next());
                Assert.Equal((ButtonFunction.PAN_RIGHT, true), Next());
                // -1 is the centred hat in DirectInput's convention; it releases PAN_RIGHT and
                // presses nothing.
                Joystick.SetPointOfViewControllers(AttachedJoystick.Guid, -1);
                Assert.Equal((ButtonFunction.PAN_RIGHT, false), Next());
            }
            finally
            {
                DxInput.Instance.Stop();
                // Clear drops every joystick mapping, both added above.
                DxInput.Instance.JoyFunctions.Clear();
                kb.StopOverlay();
            }
        }
    }

    [Collection("Shared input and overlay state")]
    public class TabletRouterTests
    {
        [Fact]
        public void SecondInitRoutesEachTabletEventOnce()
        {
            try
            {
                VrkTabletRouter.Init(1);
                // A second Init with another count must replace the router's handlers rather than
                // add to them, so StylusButtonDown's backing field holds exactly one delegate.
                VrkTabletRouter.Init(2);

                var field = typeof(VrkTabletManager).GetField(nameof(VrkTabletManager.StylusButtonDown), BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Single(((Delegate)field.GetValue(null)).GetInvocationList());
            }
            finally
            {
                // Init leaves its handlers on VrkTabletManager's static events, and they are
                // cleared for the reason given above InitRouter.
                KeyboardRoutingTests.DetachTabletManagerEvents();
            }
        }
    }
}
