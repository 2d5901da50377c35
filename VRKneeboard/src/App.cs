/*
 * Starts the application: a static constructor reads a processor ID through WMI, and the Startup
 * handler takes a single-instance lock, parses command-line options, loads or creates the default
 * profile, picks and loads the current profile, and may start the Oculus overlay before the main
 * window opens. The chosen profile, layout file and Oculus flag are kept in static properties that
 * other code reads, including NewVROverlayInstance, which chooses an overlay type from them.
 * Startup and Exit each send an HTTP usage event without waiting for it, tagged with the processor
 * ID. ProfileUpgradeException, when caught around either profile read, ends startup with exit code
 * 1.
 */
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using System;
using System.Diagnostics;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Windows;
using VRKneeboard.Properties;
using VRKneeboardLib;

namespace VRKneeboard {
    /// <summary>
    /// Caught by App_Startup around both profile reads: its message is shown, the app shuts down
    /// with code 1, and StartupUri is cleared.
    /// </summary>
    [Serializable]
    internal class ProfileUpgradeException : Exception {
        public ProfileUpgradeException() {
        }

        public ProfileUpgradeException(string message) : base(message) {
        }

        public ProfileUpgradeException(string message, Exception innerException) : base(message, innerException) {
        }

        /// <summary>
        /// Serialization constructor used with [Serializable] to rebuild the exception from
        /// serialized data.
        /// </summary>
        protected ProfileUpgradeException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }

    public partial class App : Application {
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One shared HttpClient serves every usage request for the life of the process.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient();
        private static readonly string URL = "http://www.google-analytics.com/collect";
        private static readonly string TID = "UA-XXXXXXXXX-X";

        /// <summary>
        /// Processor ID from the first Win32_Processor entry that reports it as a string. It stays
        /// null if none does, and is sent as the client id in usage events.
        /// </summary>
        public static string ProcId { get; private set; }
        public static IPAddress BroadcastIP { get; set; } = null;
        public static IPAddress ServerIP { get; set; } = null;
        public static string VRKLFile { get; set; } = null;
        public static VrkProfile VRKCurProfile { get; set; }
        /// <summary>
        /// Set only by --startovr. It makes NewVROverlayInstance return an Oculus overlay whatever
        /// the profile's VR mode is.
        /// </summary>
        public static bool ForceOculusMode { get; private set; } = false;

        public static string VRKProfileName { get; set; } = null;

        public static readonly DateTime? ExpirationDate = null;

        private const string MutexId = @"Local\{1109F104-B4B4-4ED1-920C-F4D8EFE9E833}";
        /// <summary>
        /// The Local\ prefix scopes the named mutex to the current session, so a second instance in
        /// the same session fails to acquire it at startup.
        /// </summary>
        private static readonly SingleInstanceApplicationLock appLock = new SingleInstanceApplicationLock(MutexId);

        /// <summary>
        /// Runs once, before App is first used, so ProcId is ready before any usage event is built.
        /// </summary>
        static App() {
            var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor");
            foreach (ManagementObject mo in searcher.Get()) {
                // Only a string value counts. The loop stops at the first processor that reports
                // one.
                if (mo["ProcessorId"] is string str) {
                    ProcId = str;
                    break;
                }
            }
        }

        private async void App_Startup(object sender, StartupEventArgs e) {

            bool startOVR = false;
            Api3D api3D = Api3D.DX11; 

            // Registered first, so exceptions that escape handling during the rest of the process
            // are logged.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            if (!appLock.TryAcquireExclusiveLock()) {
                MessageBox.Show("VRK is already running", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                Application.Current.Shutdown();
                // WPF would still open the StartupUri window after Shutdown.
                StartupUri = null;
                return;
            }
            Logger.Info($"Application Startup: {VersionChecker.GetRunningVersionString()}");
            // Each argument is followed by a space for the log line, so [a, b] gives "a b ".
            var sb = new System.Text.StringBuilder();
            foreach (var i in e.Args) {
                sb.Append(i);
                sb.Append(' ');
            }
            Logger.Info($"Application Args: {sb}");
            // Options are read left to right. A graphics API option such as --dx12 only affects
            // --startovr if it comes before it, because the API is passed at the moment --startovr
            // is handled. --startovr or --profile with no value after it is an unrecognized option.
            for (int i = 0; i < e.Args.Length; ++i) {
                var arg = e.Args[i];
                // --debug lowers the root log4net level to Debug and raises the repository's
                // configuration-changed event so the new level is announced.
                if (arg.Equals("--debug")) {
                    ((Hierarchy)log4net.LogManager.GetRepository()).Root.Level = Level.Debug;
                    ((Hierarchy)log4net.LogManager.GetRepository()).RaiseConfigurationChanged(EventArgs.Empty);
                }
                else if (arg.Equals("--dx11")) {
                    api3D = Api3D.DX11;
                }
                else if (arg.Equals("--dx12")) {
                    api3D = Api3D.DX12;
                }
                else if (arg.Equals("--gl")) {
                    api3D = Api3D.GL;
                }
                else if (arg.Equals("--vk")) {
                    api3D = Api3D.VK;
                }
                else if (arg.Equals("--startovr") && i + 1 < e.Args.Length) {
                    startOVR = true;
                    ++i;
                    ForceOculusMode = true;
                    if (!OculusVROverlay.Init(e.Args[i], api3D)) {
                        MessageBox.Show("Unable to start Oculus Interface", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        Application.Current.Shutdown();
                        StartupUri = null;
                        return;
                    }
                }
                else if (arg.Equals("--waitdebugger")) {
                    Logger.Warn("Waiting for debugger to attach");
                    // Polls every 100 ms on the UI thread with no timeout, so startup is blocked
                    // until a debugger attaches.
                    while (!Debugger.IsAttached) {
                        System.Threading.Thread.Sleep(100);
                    }
                    Logger.Warn("Debugger attached");
                }
                else if (arg.Equals("--profile") && i + 1 < e.Args.Length) {
                    ++i;
                    var prof = e.Args[i];
                    Logger.Info($"Profile selected: {prof}");
                    VRKProfileName = prof;
                }
                else if (!arg.StartsWith("-")) {
                    Logger.Info($"Loading file {arg}");
                    VRKLFile = arg;
                }
                else {
                    Logger.Error($"Unrecognized option {arg}");
                }
            }

            // Appears in the log only if the level allows Debug, for example after --debug.
            Logger.Debug("Debug Enabled");

            // Failures here are logged and startup carries on, unless no profile was loaded.
            try {
                VrkTabletManager.Init();

                VrkProfile dflt = null;
                try {
                    // Handled here rather than by the outer catch, so the user sees the upgrade
                    // message and the process exits with code 1.
                    dflt = VrkProfile.GetDefaultProfile();
                } catch (ProfileUpgradeException ex) {
                    Logger.Error(ex);
                    MessageBox.Show($"Profile upgrade error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Shutdown(1);
                    StartupUri = null;
                    return;
                }
                // With no default profile, one is imported from the legacy configuration, or a
                // blank one is used if the import throws. It is then saved as the default, so the
                // fallback read further down can find it.
                if (dflt == null) {
                    Logger.Warn("Unble to find default profile, creating a new one from legacy configuration");
                    VrkProfile profile;
                    try {
                        profile = VrkProfile.FromConfig();
                    }
                    catch (Exception ex) {
                        Logger.Error(ex);
                        MessageBox.Show("Unable to import data from old configuration, starting with fresh one", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                        profile = new VrkProfile();
                    }
                    profile.SaveDefaultProfile();
                }
                else {
                    // A dirty profile is written back, so the stored copy matches what was loaded.
                    if (dflt.Dirty) {
                        dflt.SaveDefaultProfile();
                        Logger.Info("Default profile updated");
                    }
                }

                // The name is chosen in this order: the --profile value, then the last profile if
                // ReloadLastProfile is set, then the default name. An empty name also falls back
                // to the default.
                if (VRKProfileName == null) {
                    if (Settings.Default.ReloadLastProfile) {
                        VRKProfileName = Settings.Default.LastProfile;
                    } 
                    else {
                        VRKProfileName = VrkProfile.DefaultProfileName;
                    }
                }
                if (VRKProfileName.Length == 0) {
                    VRKProfileName = VrkProfile.DefaultProfileName;
                }

                try {
                    VRKCurProfile = VrkProfile.FromFile(VRKProfileName);
                }
                catch (ProfileUpgradeException ex) {
                    Logger.Error(ex);
                    MessageBox.Show($"Profile upgrade error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Shutdown(1);
                    StartupUri = null;
                    return;
                }
                // If the named profile fails to load, the default profile saved or checked above
                // is used instead.
                if (VRKCurProfile == null) {
                    Logger.Error($"Unble to load profile {VRKProfileName}, reverting to default");
                    VRKProfileName = VrkProfile.DefaultProfileName;
                    VRKCurProfile = VrkProfile.GetDefaultProfile();
                }
                else {
                    if (VRKCurProfile.Dirty) {
                        VRKCurProfile.Save(VRKProfileName);
                        Logger.Info("Profile updated");
                    }
                }
            } 
            catch(Exception ex) {
                Logger.Error("Something bad happened in profile initialization", ex);
                // Errors after VRKCurProfile was set, such as while saving a dirty profile, are
                // only logged. Before that point, startup cannot continue without a profile.
                if (VRKCurProfile == null) {
                    MessageBox.Show($"Profile loading error: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Shutdown(1);
                    StartupUri = null;
                    return;
                }
            }

            // Upgrade migrates stored settings. The flag is then cleared and saved, so this runs
            // once.
            if (Settings.Default.UpdateSettings) {
                Settings.Default.Upgrade();
                Settings.Default.UpdateSettings = false;
                Settings.Default.Save();
            }

            // SuperSampling is stored in tenths: a value of 15 gives a ratio of 1.5.
            VRRefresher.SuperSamplingRatio = VRKCurProfile.SuperSampling / 10d;

            // Starts the overlay when the profile asks for Oculus mode and --startovr did not
            // already start it. Unlike --startovr, a failure here only shows a message and startup
            // goes on.
            if (startOVR == false && VRKCurProfile.VR_Mode == (int)VRMode.OculusVR) {
                var args = "";
                // A blank OVR_Exe passes an empty string. Otherwise the path, its arguments and an
                // optional flag are joined: "game.exe" with "-w" and DCS_ExeArgsForceVR set gives
                // "game.exe -w --force_enable_VR".
                if (VRKCurProfile.OVR_Exe.Trim().Length > 0) {
                    args = VRKCurProfile.OVR_Exe + " " + VRKCurProfile.OVR_ExeArgs;
                    if (VRKCurProfile.DCS_ExeArgsForceVR) {
                        args += " --force_enable_VR";
                    }
                }
                if(!OculusVROverlay.Init(args, (Api3D)VRKCurProfile.OVR_3DApi)) {
                    MessageBox.Show("Unable to start Oculus Interface", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }

            // A layout given on the command line wins. The profile's DefaultLayout is used only
            // when none was given and it is non-empty.
            if(VRKLFile == null && VRKCurProfile.DefaultLayout != null && VRKCurProfile.DefaultLayout.Length > 0) {
                VRKLFile = VRKCurProfile.DefaultLayout;
            }

            await ARunRequest();
        }

        private async void App_Exit(object sender, ExitEventArgs e) {
            await AExitRequest();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            Logger.Error((Exception)e.ExceptionObject);
        }

        private static async Task ARunRequest() {
            // The request task is discarded, not awaited, so startup does not wait on the network.
            _ = ARequest("Run", "start");
        }

        private static async Task AExitRequest() {
            // Like the run event, the request is started and not awaited, and it sends "end" as
            // the sc value.
            _ = ARequest("Exit", "end");
        }

        public static async Task ARequest(string evt) {
            // Entry point for other events: it sends no sc parameter and does not wait for the
            // request.
            _ = ARequest(evt, null);
        }

        private static async Task ARequest(string evt, string sc) {
            // No events are sent while a debugger is attached.
            if (Debugger.IsAttached)
                return;
            try {
                // The query carries the event action and ProcId as client id. If ProcId is null,
                // cid is sent empty.
                var url = URL + $"?v=1&tid={TID}&cid={ProcId}&t=event&ec=Application&ea={evt}";
                if(sc != null) {
                    url += "&sc=" + sc;
                }
                var response = await HttpClient.GetStringAsync(url);
                Logger.Debug($"Response String: {response}");
            }
            catch (Exception ex) {
                // Network and HTTP errors are only logged and never reach the caller.
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Build a new VROverlay instance, depending on current mode and configuration
        /// </summary>
        /// <returns>New VROverlay instance</returns>
        public static VROverlay NewVROverlayInstance() {
            // ForceOculusMode overrides the profile. Otherwise SteamVR mode gives an OpenVR
            // overlay, and any other mode a dummy overlay. VRKCurProfile must already be set by
            // startup.
            if (VRKCurProfile.VR_Mode == (int)VRMode.OculusVR || ForceOculusMode) {
                return new OculusVROverlay();
            }
            else if(VRKCurProfile.VR_Mode == (int)VRMode.SteamVR) {
                return new OpenVROverlay();
            }
            return new DummyVROverlay();
        }
    }
}
