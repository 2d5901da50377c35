using log4net;
using Microsoft.Win32;
using OpenTK;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using VRKneeboard.Controls;
using VRKneeboardLib;
using VRKneeboardLib.Controls;

namespace VRKneeboard
{
    /// <summary>
    /// Holds the two kneeboards, applies the profile to them and to the library's settings, and
    /// starts VR, tablets and buttons.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Layout written at exit and reopened at start when the profile's ReopenLast is set.
        /// </summary>
        private static readonly string LastLayoutFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "VRK", "LastLayout.vrkl");

        /// <summary>
        /// Created in the constructor and closed at exit through Close(true); Log only shows it.
        /// </summary>
        private readonly DebugWindow debugWindow;

        /// <summary>
        /// Starts false to match a kneeboard that has not been enabled, so the first
        /// EnableKB2(true) calls KB2.Enable.
        /// </summary>
        private bool kb2Enabled;

        /// <summary>
        /// A new array on each read, always KB1 then KB2; Save and Load take the panels in this
        /// order.
        /// </summary>
        private KneeboardPanel[] Panels => new[] { KB1, KB2 };

        /// <summary>
        /// Falls back to KB1 when neither overlay is the active one, so menu actions always have a
        /// target.
        /// </summary>
        private KneeboardPanel ActivePanel => Panels.FirstOrDefault(kb => kb.Overlay == VROverlay.ActiveOverlay) ?? KB1;

        public MainWindow()
        {
            InitializeComponent();
            // Made after this window, which is then the application's main window.
            debugWindow = new DebugWindow();

            // The router's helpers are indexed by KneeboardId - 1, which must be set before the
            // overlay, because setting the overlay attaches the panel to its helper.
            VrkTabletRouter.Init(2);
            KB1.KneeboardId = 1;
            KB2.KneeboardId = 2;
            KB1.Overlay = App.NewVROverlayInstance();
            KB2.Overlay = App.NewVROverlayInstance();
            // IsLoaded is still false here, so ApplyProfile leaves enabling KB2 to Window_Loaded.
            ApplyProfile();

            // Each handler is bound to its own panel, so a function acts on the kneeboard whose
            // helper raised it.
            VrkTabletRouter.GetEventHelper(1).Function += (s, ea) => Kneeboard_Function(KB1, ea);
            VrkTabletRouter.GetEventHelper(2).Function += (s, ea) => Kneeboard_Function(KB2, ea);
            VROverlay.ActiveOverlayChanged += VROverlay_ActiveOverlayChanged;
        }

        /// <summary>
        /// Applies App.VRKCurProfile: the library's static settings first (notes and text controls
        /// read them when created), then each kneeboard, the tablets and the button mappings.
        /// </summary>
        private void ApplyProfile()
        {
            VrkProfile p = App.VRKCurProfile;

            // Stored in tenths: a profile value of 15 gives a ratio of 1.5.
            VRRefresher.SuperSamplingRatio = p.SuperSampling / 10d;
            VRRefresher.CursorSize = p.CursorSize;
            VRRefresher.CursorUnfocusedSize = p.CursorUnfocusedSize;
            VROverlay.DefaultWFactor = p.VR_DefaultFocusFactorW;
            VROverlay.DefaultHFactor = p.VR_DefaultFocusFactorH;
            VROverlay.FocusedWFactor = p.VR_FocusedFocusFactorW;
            VROverlay.FocusedHFactor = p.VR_FocusedFocusFactorH;
            VROverlay.SwitchMode = (VrSwitchMode)p.VR_SwitchMode;
            KneeboardPanel.Pen_InvertDrawGesture = p.Pen_InvertDrawGesture;
            // An unrecognised colour string throws here. Every setting after this point is then
            // left unapplied, including the panels and the button mappings.
            NotesControl.Stroke1_Color = (Color)ColorConverter.ConvertFromString(p.Stroke1_Color);
            NotesControl.Stroke1_Size = p.Stroke1_Size;
            NotesControl.Stroke2_Color = (Color)ColorConverter.ConvertFromString(p.Stroke2_Color);
            NotesControl.Stroke2_Size = p.Stroke2_Size;
            NotesControl.Stroke3_Color = (Color)ColorConverter.ConvertFromString(p.Stroke3_Color);
            NotesControl.Stroke3_Size = p.Stroke3_Size;
            NotesControl.Stroke4_Color = (Color)ColorConverter.ConvertFromString(p.Stroke4_Color);
            NotesControl.Stroke4_Size = p.Stroke4_Size;
            NotesControl.FitToCurve = p.Ink_FitToCurve;
            NotesControl.ProtectDeleteWithErase = p.ProtectDeleteWithErase;
            TextNotesControl.TextFontSize = p.TextFont;
            PageManager.CacheSize = p.PageCacheSize;
            WinTabDevice.RelativeButtons = p.WinTab_RelativeButtons;
            VrkHands.Offset = new Vector3(p.Hand_Ox, p.Hand_Oy, p.Hand_Oz);
            OculusVROverlay.HandsEnabled = p.OVR_HandsEnabled;
            OculusVROverlay.DropDepth = p.OVR_DropDepth;

            ApplyPanel(KB1, new Vector3(p.VR_Px, p.VR_Py, p.VR_Pz), new Quaternion(p.VR_RotX, p.VR_RotY, p.VR_RotZ, p.VR_RotW),
                p.VR_DefaultWidth, p.VR_DefaultAlpha, p.VR_FocusedWidth, p.VR_FocusedAlpha, p.TabsLocation, p.BookmarksLocation);
            ApplyPanel(KB2, new Vector3(p.VR_Px2, p.VR_Py2, p.VR_Pz2), new Quaternion(p.VR_RotX2, p.VR_RotY2, p.VR_RotZ2, p.VR_RotW2),
                p.VR_DefaultWidth2, p.VR_DefaultAlpha2, p.VR_FocusedWidth2, p.VR_FocusedAlpha2, p.TabsLocation2, p.BookmarksLocation2);
            KB2.VrVisible = p.Kneeboard2Visible;
            // Hidden, not collapsed: the panel keeps its size, which its VR rendering uses.
            KB2.Visibility = p.Kneeboard2Visible ? Visibility.Visible : Visibility.Hidden;
            // Before loading, Window_Loaded enables KB2 itself; after loading, a profile change
            // toggles it here.
            if (IsLoaded)
            {
                EnableKB2(p.Kneeboard2Visible);
            }

            // A tablet assigned to kneeboard 2 feeds it; every other tablet feeds kneeboard 1.
            foreach (VrkTablet tablet in VrkTabletManager.GetTablets())
            {
                bool second = tablet.TabletId == p.KB2_Tablet;
                tablet.ActiveControl = second ? KB2 : KB1;
                tablet.Rotation = (TabletRotation)(second ? p.Tablet_Rotation2 : p.Tablet_Rotation);
            }
            // Cleared first so that a tablet id removed from the profile stops routing. An empty
            // id registers nothing.
            VrkTabletRouter.ClearRegisteredTablets();
            if (!string.IsNullOrEmpty(p.KB1_Tablet))
            {
                VrkTabletRouter.RegisterId(p.KB1_Tablet, 1);
            }
            if (!string.IsNullOrEmpty(p.KB2_Tablet))
            {
                VrkTabletRouter.RegisterId(p.KB2_Tablet, 2);
            }

            // When two entries have equal inputs, the later one wins.
            var keys = new Dictionary<KeyCombo, ButtonFunction>();
            var joys = new Dictionary<JoyBtnPov, ButtonFunction>();
            var pens = new Dictionary<PenTabletButton, ButtonFunction>();
            // Parse does not throw, and it yields an empty collection for a broken InputConfig,
            // which leaves no button mapped.
            foreach (InputFunction f in InputFunctionCollection.Parse(p.InputConfig))
            {
                // Inputs of any other type are ignored.
                switch (f.Input)
                {
                    case KeyCombo kc:
                        keys[kc] = f.Function;
                        break;
                    case JoyBtnPov jb:
                        joys[jb] = f.Function;
                        break;
                    case PenTabletButton pb:
                        pens[pb] = f.Function;
                        break;
                }
            }
            // New dictionaries replace the old ones, so DxInput's thread never reads one that is
            // being filled.
            DxInput.Instance.KeyFunctions = keys;
            DxInput.Instance.JoyFunctions = joys;
            DxInput.Instance.PenTabletFunctions = pens;
        }

        /// <summary>
        /// Only position, rotation, widths, alphas and strip placements differ per kneeboard. The
        /// remaining values come straight from the profile and are the same for both.
        /// </summary>
        private void ApplyPanel(KneeboardPanel kb, Vector3 pos, Quaternion rot, float defaultWidth, float defaultAlpha,
            float focusedWidth, float focusedAlpha, int tabsLocation, int bookmarksLocation)
        {
            VrkProfile p = App.VRKCurProfile;
            kb.Position = pos;
            kb.Rotation = rot;
            kb.VR_DefaultWidth = defaultWidth;
            kb.VR_DefaultAlpha = defaultAlpha;
            kb.VR_FocusedWidth = focusedWidth;
            kb.VR_FocusedAlpha = focusedAlpha;
            kb.VR_DefaultFocusDelay = p.VR_FocusDelay;
            kb.Overlay.Brightness = p.VR_Brightness;
            kb.Overlay.HQ = p.VR_HQ;
            // The int follows the WPF Dock order: 0 Left, 1 Top, 2 Right, 3 Bottom.
            kb.TabsStripPlacement = (Dock)tabsLocation;
            kb.BookmarksStripPlacement = (Dock)bookmarksLocation;
            kb.BottomBar = !p.ToolbarOnTop;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Enabled once laid out, KB1 first, so that ActiveKneeboards follows KneeboardId.
            KB1.Enable();
            EnableKB2(App.VRKCurProfile.Kneeboard2Visible);
            UpdateActive(VROverlay.ActiveOverlay);
            // Started after the constructor's ApplyProfile has set the mapping dictionaries.
            DxInput.Instance.Start();
            if (App.VRKCurProfile.OVR_AutostartExe)
            {
                KB1.Launch();
            }

            // A layout named by App.VRKLFile wins over the last layout. The default Notes tabs are
            // added only when neither one loads.
            if (App.VRKLFile != null && await LoadLayout(App.VRKLFile))
            {
                return;
            }
            if (App.VRKCurProfile.ReopenLast && File.Exists(LastLayoutFile) && await LoadLayout(LastLayoutFile))
            {
                return;
            }
            KB1.AddPanel("Notes", NewNotes());
            KB2.AddPanel("Notes", NewNotes());
        }

        /// <summary>
        /// Kneeboard 2 runs in VR only while the profile shows it: a started overlay is visible
        /// and takes part in the active switch.
        /// </summary>
        private void EnableKB2(bool enable)
        {
            // ApplyProfile calls this on every apply, so an unchanged setting must not enable or
            // disable KB2 again.
            if (enable == kb2Enabled)
            {
                return;
            }
            kb2Enabled = enable;
            if (enable)
            {
                KB2.Enable();
            }
            else
            {
                // The active role then passes to KB1 without a change event.
                KB2.Disable();
            }
            UpdateActive(VROverlay.ActiveOverlay);
        }

        /// <summary>
        /// A new tab gets its first page before it is added, as the layout loader does.
        /// </summary>
        private static NotesControl NewNotes()
        {
            NotesControl notes = new NotesControl();
            notes.AddNewPage();
            return notes;
        }

        /// <summary>
        /// WinTab opens its context on the process's main window, which exists once it is shown.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            VrkTabletManager.Start();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The order matters here. The layout is saved while the panels still hold their
            // content. Tablets and DxInput stop before the panels are disposed, so no further
            // input is delivered to them. Temporary folders are deleted only after every panel is
            // disposed.
            if (App.VRKCurProfile.ReopenLast)
            {
                KneeboardPanel.Save(LastLayoutFile, Panels, App.VRKCurProfile.ReopenKeepStrokes);
            }
            VrkTabletManager.Stop();
            DxInput.Instance.Stop();
            foreach (KneeboardPanel kb in Panels)
            {
                kb.Dispose();
            }
            KneeboardPanel.DeleteTempDirs();
            debugWindow.Close(true);
        }

        private async Task<bool> LoadLayout(string file)
        {
            // Any failure becomes false, so Window_Loaded falls back to the next source instead of
            // ending with an exception.
            try
            {
                return await KneeboardPanel.Load(file, Panels);
            }
            catch (Exception ex)
            {
                Logger.Error($"Unable to load layout {file}", ex);
                return false;
            }
        }

        /// <summary>
        /// The two functions that no panel handles, raised on press and release by the router
        /// helper of the kneeboard that received them.
        /// </summary>
        private void Kneeboard_Function(KneeboardPanel kb, InputFunctionEventArgs ea)
        {
            // Functions arrive on both press and release; acting only on press makes each toggle
            // fire once.
            if (!ea.IsOn)
            {
                return;
            }
            switch (ea.Function)
            {
                case ButtonFunction.VR_TOGGLE:
                    kb.VrVisible = !kb.VrVisible;
                    break;
                case ButtonFunction.SWITCH_ACTIVE:
                    // Cycles through the active kneeboards: with two of them and the second
                    // active, (1 + 1) % 2 = 0 selects the first. An active overlay missing from
                    // the list gives IndexOf -1 and so selects index 0.
                    int count = VROverlay.ActiveKneeboards.Count;
                    if (count > 0)
                    {
                        VROverlay.SetActiveOverlay((VROverlay.ActiveKneeboards.IndexOf(VROverlay.ActiveOverlay) + 1) % count, true);
                    }
                    break;
            }
        }

        private void VROverlay_ActiveOverlayChanged(object source, ActiveOverlayChangedEventArgs ea)
        {
            // Run through the dispatcher so that panel activation happens on this window's thread,
            // whatever thread raised the event.
            Dispatcher.BeginInvoke(new Action(() => UpdateActive(ea.Active)));
        }

        private void UpdateActive(VROverlay active)
        {
            foreach (KneeboardPanel kb in Panels)
            {
                if (kb.Overlay == active)
                {
                    kb.Activate();
                }
                else
                {
                    kb.Deactivate();
                }
            }
        }

        private static string AskFile(string filter)
        {
            OpenFileDialog dlg = new OpenFileDialog { Filter = filter };
            // ShowDialog returns a nullable bool, so only an explicit true counts as a chosen
            // file; cancel gives null.
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        private async void OpenLayout_Click(object sender, RoutedEventArgs e)
        {
            string file = AskFile("VRK Layout file|*.vrkl");
            if (file != null)
            {
                await LoadLayout(file);
            }
        }

        private void SaveLayout_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog { Filter = "VRK Layout file|*.vrkl" };
            if (dlg.ShowDialog() == true)
            {
                // Always keeps strokes, while the exit save follows ReopenKeepStrokes.
                KneeboardPanel.Save(dlg.FileName, Panels, true);
            }
        }

        // Each document opens in a new tab of the active kneeboard, named after its file or folder.
        private async void OpenPdf_Click(object sender, RoutedEventArgs e)
        {
            string file = AskFile("PDF document|*.pdf");
            if (file != null)
            {
                NotesControl notes = new NotesControl();
                await notes.LoadPdf(file);
                ActivePanel.AddPanel(Path.GetFileNameWithoutExtension(file), notes);
            }
        }

        private async void OpenDirectory_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog dlg = new OpenFolderDialog();
            if (dlg.ShowDialog() == true)
            {
                NotesControl notes = new NotesControl();
                await notes.LoadDirectory(dlg.FolderName);
                ActivePanel.AddPanel(Path.GetFileName(dlg.FolderName), notes);
            }
        }

        private async void OpenForm_Click(object sender, RoutedEventArgs e)
        {
            string file = AskFile("Form|*.pdf;*.png;*.jpg;*.jpeg;*.bmp|All files|*.*");
            if (file != null)
            {
                NotesControl notes = new NotesControl();
                await notes.LoadForm(file);
                ActivePanel.AddPanel(Path.GetFileNameWithoutExtension(file), notes);
            }
        }

        private async void OpenText_Click(object sender, RoutedEventArgs e)
        {
            string file = AskFile("Text file|*.txt|All files|*.*");
            if (file != null)
            {
                TextNotesControl text = new TextNotesControl();
                await text.LoadText(File.ReadAllText(file));
                ActivePanel.AddPanel(Path.GetFileNameWithoutExtension(file), text);
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            ConfigWindow cfg = new ConfigWindow { Owner = this };
            // Each apply rereads App.VRKCurProfile, for as long as the settings window raises
            // these events.
            cfg.ApplyRequested += (s, ea) => ApplyProfile();
            cfg.RecenterRequested += (s, ea) => Recenter();
            cfg.Show();
            // Cancel and a profile switch replace App.VRKCurProfile: apply whichever stands now.
            ApplyProfile();
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AddNotes_Click(object sender, RoutedEventArgs e)
        {
            ActivePanel.AddPanel("Notes", NewNotes());
        }

        private void AddText_Click(object sender, RoutedEventArgs e)
        {
            TextNotesControl text = new TextNotesControl();
            text.AddNewPage();
            ActivePanel.AddPanel("Text", text);
        }

        private void AddCalculator_Click(object sender, RoutedEventArgs e)
        {
            ActivePanel.AddPanel("Calculator", new CalculatorControl());
        }

        private void DeleteTab_Click(object sender, RoutedEventArgs e)
        {
            ActivePanel.DeleteCurrentTab();
        }

        private void MoveTab_Click(object sender, RoutedEventArgs e)
        {
            KneeboardPanel from = ActivePanel;
            (string name, IKneeboardControl ctrl) = from.RemoveCurrentTab();
            // A null control means there was no tab to remove. A moved tab keeps its name on the
            // other kneeboard.
            if (ctrl != null)
            {
                (from == KB1 ? KB2 : KB1).AddPanel(name, ctrl);
            }
        }

        private void Recenter()
        {
            KB1.Recenter();
            KB2.Recenter();
        }

        private void Recenter_Click(object sender, RoutedEventArgs e)
        {
            Recenter();
        }

        private void Launch_Click(object sender, RoutedEventArgs e)
        {
            // Launch is only ever started from KB1, both here and at autostart.
            KB1.Launch();
        }

        private void Log_Click(object sender, RoutedEventArgs e)
        {
            debugWindow.Show();
        }
    }
}
