/*
 * Hosts a strip of tabs, each holding an IKneeboardControl, and keeps a VR overlay in step with
 * what the selected tab shows. Assigning Overlay subscribes to the tablet event helper for
 * KneeboardId and creates a VRRefresher. After that, pen events are marshalled to the UI thread
 * and hit-tested into the visual tree, and button functions switch tabs, sizing mode or
 * brightness. Changing the selected tab moves the page, view, cursor and stroke handlers from the
 * old control to the new one, and each of those handlers asks the refresher to redraw. The static
 * Save and Load methods store several panels in one zip file, with a config.json and a TabNN
 * folder per tab.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VRKneeboardLib;
using Windows.Data.Json;
using static VRKneeboardLib.VrkTabletRouter;

namespace VRKneeboardLib.Controls
{
    public partial class KneeboardPanel : UserControl
    {
        /// <summary>
        /// Holds the state for one hit-test pass: the tablet event and the element whose coordinate
        /// space its position is in. Its callbacks are passed to VisualTreeHelper.HitTest. For each
        /// hit they either inject stylus input into an ink canvas or raise mouse and click events
        /// on the element that was hit.
        /// </summary>
        private class HitManager
        {
            /// <summary>
            /// Built from the event position. HitPoint is read back by the callbacks to translate
            /// the point into canvas coordinates.
            /// </summary>
            public PointHitTestParameters Point { get; }

            private readonly FrameworkElement _panel;
            /// <summary>
            /// Only one of these two is set, depending on the constructor. The button callbacks
            /// read _btnEventArgs and StylusMoveResultCb reads _stylusEventArgs, so each callback
            /// must be used with a HitManager built from the matching event type.
            /// </summary>
            private readonly TabButtonEventArgs _btnEventArgs;
            private readonly StylusEventArgs _stylusEventArgs;

            private HitManager(FrameworkElement panel)
            {
                _panel = panel;
            }

            public HitManager(FrameworkElement panel, TabButtonEventArgs ea) : this(panel)
            {
                _btnEventArgs = ea;
                _stylusEventArgs = null;
                Point = new PointHitTestParameters(ea.Position);
            }

            public HitManager(FrameworkElement panel, StylusEventArgs ea) : this(panel)
            {
                _panel = panel;
                _btnEventArgs = null;
                _stylusEventArgs = ea;
                Point = new PointHitTestParameters(ea.Position);
            }

            /// <summary>
            /// Returns null when pt lies outside refCtrl's rectangle from 0 up to but not including
            /// ActualWidth and ActualHeight; otherwise returns pt translated into targetCtrl
            /// coordinates. With an 800x600 refCtrl, (800, 10) gives null because the upper bound
            /// is exclusive, while (799, 10) is translated.
            /// </summary>
            private Point? GetStylusPointInCtrl(Point pt, FrameworkElement refCtrl, FrameworkElement targetCtrl)
            {
                var p0 = new Point(0, 0);
                var p1 = new Point(refCtrl.ActualWidth, refCtrl.ActualHeight);
                // Outside? Stop
                if (pt.X < p0.X || pt.X >= p1.X || pt.Y < p0.Y || pt.Y >= p1.Y)
                {
                    return null;
                }

                return refCtrl.TranslatePoint(pt, targetCtrl);
            }

            /// <summary>
            /// Walks up from the element that was hit. The nearest VrkInkCanvas ancestor receives
            /// an injected stylus-down and the walk stops there. Each Button ancestor passed before
            /// that point gets a Click event. If no canvas is found, the hit element receives
            /// MouseEnter and then MouseDown, as a real mouse press would produce. Returning Stop
            /// ends the hit test after the topmost UIElement.
            /// </summary>
            public HitTestResultBehavior BtnDownResultCb(HitTestResult result)
            {
                // Visuals that are not UIElements cannot receive routed events, so the hit test
                // moves on to the next visual underneath.
                if (!(result.VisualHit is UIElement uiElem))
                {
                    return HitTestResultBehavior.Continue;
                }

                // The loop moves to the parent before testing, so only ancestors are matched. The
                // hit element itself is never checked as a canvas or button.
                DependencyObject parent = uiElem;
                do
                {
                    parent = VisualTreeHelper.GetParent(parent);
                    if (parent != null)
                    {
                        if (parent is VrkInkCanvas canvas)
                        {
                            // HitPoint is in _panel coordinates. When it falls outside the panel
                            // nothing is injected, but Stop is still returned, so no mouse events
                            // are raised either.
                            var v = GetStylusPointInCtrl(Point.HitPoint, _panel, (FrameworkElement)parent);
                            if (v != null)
                            {
                                canvas.Inject_StylusButtonDown((Point)v, _btnEventArgs.Button, _btnEventArgs.Pressure);
                            }
                            return HitTestResultBehavior.Stop;
                        }
                        else if (parent is Button button)
                        {
                            // The walk continues after raising Click, so nested buttons each get
                            // one. If no canvas lies above, the element also receives the
                            // synthesized MouseDown below.
                            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, result));
                        }
                    }
                } while (parent != null);

                {
                    // MouseEnter is raised before MouseDown, giving the hit element the same
                    // enter-then-press order a real mouse produces.
                    var args = new MouseEventArgs(Mouse.PrimaryDevice, 0)
                    {
                        RoutedEvent = Mouse.MouseEnterEvent,
                        Source = uiElem,
                    };
                    uiElem.RaiseEvent(args);
                }
                {
                    var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                    {
                        RoutedEvent = Mouse.MouseDownEvent,
                        Source = uiElem,
                    };
                    uiElem.RaiseEvent(args);
                }
                return HitTestResultBehavior.Stop;
            }

            /// <summary>
            /// Mirrors BtnDownResultCb for the pen lifting. A canvas ancestor gets an injected
            /// stylus-up; otherwise the hit element receives MouseUp. No Click is raised here,
            /// because clicks are raised on the press.
            /// </summary>
            public HitTestResultBehavior BtnUpResultCb(HitTestResult result)
            {
                if (!(result.VisualHit is UIElement uiElem))
                {
                    return HitTestResultBehavior.Continue;
                }

                DependencyObject parent = uiElem;
                do
                {
                    parent = VisualTreeHelper.GetParent(parent);
                    if (parent is VrkInkCanvas canvas)
                    {
                        var v = GetStylusPointInCtrl(Point.HitPoint, _panel, (FrameworkElement)parent);
                        if (v != null)
                        {
                            canvas.Inject_StylusButtonUp((Point)v, _btnEventArgs.Button, _btnEventArgs.Pressure);
                        }
                        return HitTestResultBehavior.Stop;
                    }
                } while (parent != null);

                {
                    var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
                    {
                        RoutedEvent = Mouse.MouseUpEvent,
                        Source = uiElem,
                    };
                    uiElem.RaiseEvent(args);
                }
                return HitTestResultBehavior.Stop;
            }

            /// <summary>
            /// Only ink canvases receive moves, along with the in-air, inverted and pressure flags.
            /// Hits outside a canvas produce no mouse-move events, and Stop is returned either way.
            /// </summary>
            public HitTestResultBehavior StylusMoveResultCb(HitTestResult result)
            {
                if (!(result.VisualHit is UIElement uiElem))
                {
                    return HitTestResultBehavior.Continue;
                }

                DependencyObject parent = uiElem;
                do
                {
                    parent = VisualTreeHelper.GetParent(parent);

                    if (parent is VrkInkCanvas canvas)
                    {
                        var v = GetStylusPointInCtrl(Point.HitPoint, _panel, (FrameworkElement)parent);
                        if (v != null)
                        {
                            canvas.Inject_StylusMove((Point)v, _stylusEventArgs.InAir, _stylusEventArgs.Inverted, _stylusEventArgs.Pressure);
                        }
                        return HitTestResultBehavior.Stop;
                    }
                } while (parent != null);

                return HitTestResultBehavior.Stop;
            }
        }

        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Static, so one value is shared by every panel instance.
        /// </summary>
        public static bool Pen_InvertDrawGesture { get; set; } = false;

        /// <summary>
        /// vr is created only once, by the first Init call that has a non-null Overlay. Most
        /// methods below call vr without a null check, so they require Overlay to be set
        /// beforehand.
        /// </summary>
        private VROverlay _overlay;
        private VRRefresher vr;

        /// <summary>
        /// A value of (-1, -1) means there is no cursor; it is set on stylus leave and in Disable.
        /// Otherwise it holds the coordinates from the control's CursorMoved events.
        /// </summary>
        private Point _cursorPosition;

        /// <summary>
        /// The control whose events are currently attached. Tabs_SelectionChanged uses it to detach
        /// the previous control even when that control's tab has already been removed.
        /// </summary>
        private IKneeboardControl lastctrl;

        /// <summary>
        /// The default of 270 matches the angle that TabsStripPlacement assigns for Dock.Left.
        /// </summary>
        public static readonly DependencyProperty TabsAngleProperty =
            DependencyProperty.Register("TabsAngle", typeof(double), typeof(KneeboardPanel), new FrameworkPropertyMetadata(270.0));

        public static readonly DependencyProperty BookmarksStripPlacementProperty = DependencyProperty
            .Register("BookmarksStripPlacement", typeof(Dock), typeof(KneeboardPanel), new FrameworkPropertyMetadata(Dock.Right));

        public static readonly DependencyProperty BottomBarProperty = DependencyProperty
            .Register("BottomBar", typeof(bool), typeof(KneeboardPanel), new FrameworkPropertyMetadata(true));

        /// <summary>
        /// Every assignment runs Init. A non-null overlay therefore subscribes the tablet handlers
        /// again on each assignment, while the refresher keeps the overlay it was built with.
        /// </summary>
        public VROverlay Overlay
        {
            get => _overlay;
            set
            {
                _overlay = value;
                Init();
            }
        }

        public bool IsActive { get; set; }

        /// <summary>
        /// Position, Rotation and the VR_* properties pass straight through to Overlay, so they
        /// need Overlay to be set.
        /// </summary>
        public OpenTK.Vector3 Position
        {
            get => Overlay.Position;
            set => Overlay.Position = value;
        }

        public OpenTK.Quaternion Rotation
        {
            get => Overlay.Rotation;
            set => Overlay.Rotation = value;
        }

        public float VR_DefaultWidth
        {
            get => Overlay.DefaultWidth;
            set => Overlay.DefaultWidth = value;
        }

        public float VR_DefaultAlpha
        {
            get => Overlay.DefaultAlpha;
            set => Overlay.DefaultAlpha = value;
        }

        public float VR_FocusedWidth
        {
            get => Overlay.FocusedWidth;
            set => Overlay.FocusedWidth = value;
        }

        public float VR_FocusedAlpha
        {
            get => Overlay.FocusedAlpha;
            set => Overlay.FocusedAlpha = value;
        }

        public float VR_DefaultFocusDelay
        {
            get => Overlay.DefaultFocusDelay;
            set => Overlay.DefaultFocusDelay = value;
        }

        /// <summary>
        /// Selects the tablet event helper and is copied into each control added by AddPanel. Set
        /// it before Overlay and before adding tabs. Shutdown unsubscribes from the helper for the
        /// current value, so it must not change in between.
        /// </summary>
        public int KneeboardId { get; set; } = -1;
        public int TxFrequency { get; set; } = 20;
        public bool Disposed { get; private set; }

        /// <summary>
        /// Load extracts each archive into one of these directories and leaves it in place; only
        /// DeleteTempDirs removes them from disk.
        /// </summary>
        private static List<string> TempDirs = new List<string>();

        public Point CursorPosition => _cursorPosition;

        private bool _vrVis = true;

        /// <summary>
        /// The value is always stored, but it reaches the overlay only if the refresher and its
        /// overlay exist at the moment it is set.
        /// </summary>
        public bool VrVisible
        {
            get => _vrVis;
            set
            {
                _vrVis = value;
                if (vr != null)
                {
                    if (vr.Overlay != null)
                    {
                        vr.Overlay.Visible = _vrVis;
                    }
                }

            }
        }

        /// <summary>
        /// Sets both the strip side and the header rotation: Top and Bottom give 0, Left gives 270
        /// and Right gives 90. TabsAngle has a private setter, so this is the only way to change
        /// it.
        /// </summary>
        public Dock TabsStripPlacement
        {
            get => Tabs.TabStripPlacement;
            set
            {
                Tabs.TabStripPlacement = value;
                switch (value)
                {
                    case Dock.Top:
                    case Dock.Bottom:
                        TabsAngle = 0.0;
                        break;
                    case Dock.Left:
                        TabsAngle = 270.0;
                        break;
                    case Dock.Right:
                        TabsAngle = 90.0;
                        break;
                }
            }
        }

        public double TabsAngle
        {
            get => (double)GetValue(TabsAngleProperty);
            private set => SetValue(TabsAngleProperty, value);
        }

        public Dock BookmarksStripPlacement
        {
            get => (Dock)GetValue(BookmarksStripPlacementProperty);
            set => SetValue(BookmarksStripPlacementProperty, value);
        }

        public bool BottomBar
        {
            get => (bool)GetValue(BottomBarProperty);
            set => SetValue(BottomBarProperty, value);
        }

        /// <summary>
        /// Serialises attaching and detaching of control event handlers.
        /// </summary>
        private readonly object _ctrlLock = new object();

        /// <summary>
        /// The content of the selected TabItem, or null when nothing is selected. The cast throws
        /// if a tab holds content that is not an IKneeboardControl.
        /// </summary>
        private IKneeboardControl CurPanel => Tabs.SelectedItem != null ? (IKneeboardControl)((TabItem)Tabs.SelectedItem).Content : null;

        public KneeboardPanel()
        {
            InitializeComponent();
        }

        public void Activate()
        {
            IsActive = true;
            CurPanel?.Activate(KneeboardId);
        }

        public void Deactivate()
        {
            IsActive = false;
            CurPanel?.Deactivate();
        }

        /// <summary>
        /// Sizes the tab control explicitly to match this panel's new size.
        /// </summary>
        private void KneeboardPanel_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Tabs.Width = e.NewSize.Width;
            Tabs.Height = e.NewSize.Height;
        }

        /// <summary>
        /// Nothing happens until an overlay exists. StylusMove and StylusInAirMove share one
        /// handler, so the cursor follows the pen whether it touches the surface or hovers.
        /// </summary>
        private void Init()
        {
            if (Overlay == null) return;

            var helper = GetEventHelper(KneeboardId);

            helper.StylusButtonDown += PenTab_StylusButtonDown;
            helper.StylusButtonUp += PenTab_StylusButtonUp;
            helper.StylusMove += PenTablet_StylusMove;
            helper.StylusInAirMove += PenTablet_StylusMove;
            helper.StylusLeave += PenTablet_StylusLeave;

            helper.Function += VrkInput_FunctionTriggered;

            if (vr == null)
            {
                vr = new VRRefresher(this, Overlay);
            }
        }

        /// <summary>
        /// Calls Disable first, which stops VR and clears the cursor, then unsubscribes the
        /// handlers that Init added and disposes the refresher.
        /// </summary>
        private void Shutdown()
        {
            Disable();
            var helper = GetEventHelper(KneeboardId);

            helper.StylusButtonDown -= PenTab_StylusButtonDown;
            helper.StylusButtonUp -= PenTab_StylusButtonUp;
            helper.StylusMove -= PenTablet_StylusMove;
            helper.StylusInAirMove -= PenTablet_StylusMove;
            helper.StylusLeave -= PenTablet_StylusLeave;

            helper.Function -= VrkInput_FunctionTriggered;

            vr?.Dispose();
        }

        /// <summary>
        /// Detaches and deactivates the previous control, then attaches the new one. The new
        /// control is activated only while this panel's overlay is VROverlay.ActiveOverlay. The VR
        /// content is then redrawn for the new selection.
        /// </summary>
        private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lastctrl != null)
            {
                DetachControl(lastctrl);
                lastctrl.Deactivate();
            }
            lastctrl = null;
            if (Tabs.SelectedItem != null)
            {
                var ctrl = CurPanel;
                AttachControl(ctrl);
                lastctrl = ctrl;
                if (VROverlay.ActiveOverlay == Overlay)
                {
                    ctrl.Activate(KneeboardId);
                }
            }

            UpdateVrContent();
        }

        /// <summary>
        /// Every handler attached here ends in a VR refresh: a full content update, a cursor update
        /// or a stroke update.
        /// </summary>
        private void AttachControl(IKneeboardControl ctrl)
        {
            lock (_ctrlLock)
            {
                ctrl.PageChanged += Panel_PageChanged;
                ctrl.PageAdded += Panel_PageAdded;
                ctrl.PageDeleted += Panel_PageDeleted;
                ctrl.ViewChanged += Panel_ViewChanged;
                ctrl.CursorMoved += Panel_CursorMoved;
                ctrl.ContentChanged += Panel_StrokesChanged;
                ctrl.RawPointsChanged += Panel_RawPointsChanged;
            }
        }
        private void DetachControl(IKneeboardControl ctrl)
        {
            lock (_ctrlLock)
            {
                ctrl.PageChanged -= Panel_PageChanged;
                ctrl.PageAdded -= Panel_PageAdded;
                ctrl.PageDeleted -= Panel_PageDeleted;
                ctrl.ViewChanged -= Panel_ViewChanged;
                ctrl.CursorMoved -= Panel_CursorMoved;
                ctrl.ContentChanged -= Panel_StrokesChanged;
                ctrl.RawPointsChanged -= Panel_RawPointsChanged;
            }
        }

        /// <summary>
        /// Tablet input arrives off the UI thread, so the work is marshalled with
        /// Dispatcher.Invoke. The current control sees every function, both press and release. The
        /// panel-level actions below react only to the press, when IsOn is true. The nested Invoke
        /// calls already run on the UI thread, so they execute synchronously.
        /// </summary>
        private void VrkInput_FunctionTriggered(object source, InputFunctionEventArgs ea)
        {
            Dispatcher.Invoke(() =>
            {
                CurPanel?.ProcessFunction(ea.Function, ea.IsOn);
                switch (ea.Function)
                {
                    case ButtonFunction.TAB_NEXT:
                        if (ea.IsOn)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                // TAB_NEXT stops at the last tab. TAB_NEXT_CYCLE below wraps
                                // instead: with 3 tabs and index 2 selected, it sets index 0.
                                // TAB_PREVIOUS stops at index 0.
                                if (Tabs.SelectedIndex < Tabs.Items.Count - 1)
                                {
                                    Tabs.SelectedIndex++;
                                }
                            });
                        }
                        break;
                    case ButtonFunction.TAB_NEXT_CYCLE:
                        if (ea.IsOn)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                if (Tabs.SelectedIndex < Tabs.Items.Count - 1)
                                {
                                    Tabs.SelectedIndex++;
                                }
                                else
                                {
                                    Tabs.SelectedIndex = 0;
                                }
                            });
                        }
                        break;
                    case ButtonFunction.TAB_PREVIOUS:
                        if (ea.IsOn)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                if (Tabs.SelectedIndex > 0)
                                {
                                    Tabs.SelectedIndex--;
                                }
                            });
                        }
                        break;
                    case ButtonFunction.SIZING_MODE:
                        if (ea.IsOn)
                        {
                            // Moves to the next size mode and then shows the notification bitmap
                            // for the mode that results.
                            vr.Overlay.SwitchSizeMode();
                            switch (vr.Overlay.SizeMode)
                            {
                                case VrOverlaySizeMode.NORMAL:
                                    vr.StartNotification(VRRefresher.SizingNormalBitmap, 0.5, 1.5);
                                    break;
                                case VrOverlaySizeMode.FORCED_FOCUSED:
                                    vr.StartNotification(VRRefresher.SizingFocusedBitmap, 0.5, 1.5);
                                    break;
                                case VrOverlaySizeMode.FORCED_UNFOCUSED:
                                    vr.StartNotification(VRRefresher.SizingUnfocusedBitmap, 0.5, 1.5);
                                    break;
                            }
                        }
                        break;
                    case ButtonFunction.BRIGHTNESS_DEC:
                        if (ea.IsOn)
                        {
                            // Converts the 0 to 1 float into whole tenths. The +0.1 keeps a
                            // product that lands just below a whole number, such as 4.99999, from
                            // truncating one step too low. Example: 0.5 gives 5.1, truncated to 5,
                            // minus 1 is 4, so brightness becomes 0.4. The result is clamped at 1
                            // (0.1), so b indexes BrightnessBitmap within 1..10.
                            var b = (int)(Overlay.Brightness * 10 + 0.1) - 1;
                            if (b <= 1)
                            {
                                b = 1;
                                Overlay.Brightness = 0.1f;
                            }
                            else
                            {
                                Overlay.Brightness = b / 10.0f;
                            }
                            vr.UpdateVRContent();
                            vr.StartNotification(VRRefresher.BrightnessBitmap[b], 0.5, 1.5);
                        }
                        break;
                    case ButtonFunction.BRIGHTNESS_INC:
                        if (ea.IsOn)
                        {
                            // The same tenths conversion, stepping up and clamped at 10 (1.0).
                            // Example: 0.9 gives 9.1, truncated to 9, plus 1 is 10, so brightness
                            // becomes 1.
                            var b = (int)(Overlay.Brightness * 10 + 0.1) + 1;
                            if (b >= 10)
                            {
                                b = 10;
                                Overlay.Brightness = 1f;
                            }
                            else
                            {
                                Overlay.Brightness = b / 10.0f;
                            }
                            vr.UpdateVRContent();
                            vr.StartNotification(VRRefresher.BrightnessBitmap[b], 0.5, 1.5);
                        }

                        break;
                }
            });
        }

        /// <summary>
        /// Only plain tip contacts, with no barrel button and not the inverted (eraser) end, are
        /// hit-tested. The event position is taken in this panel's coordinates.
        /// </summary>
        private void PenTab_StylusButtonDown(object source, TabButtonEventArgs ea)
        {
            Dispatcher.Invoke(() =>
            {
                if (ea.Button == StylusButtonBit.None && !ea.Inverted)
                {
                    var hit = new HitManager(this, ea);
                    VisualTreeHelper.HitTest(this, HitFilter, hit.BtnDownResultCb, hit.Point);
                }
            });
        }

        private void PenTab_StylusButtonUp(object source, TabButtonEventArgs ea)
        {
            Dispatcher.Invoke(() =>
            {
                if (ea.Button == StylusButtonBit.None && !ea.Inverted)
                {
                    var hit = new HitManager(this, ea);
                    VisualTreeHelper.HitTest(this, HitFilter, hit.BtnUpResultCb, hit.Point);
                }
            });
        }

        /// <summary>
        /// Centres the cursor image on the pen position, then hit-tests from the element named
        /// Canvas, treating the position as being in that element's coordinates.
        /// </summary>
        private void PenTablet_StylusMove(object source, StylusEventArgs ea)
        {
            Dispatcher.Invoke(() =>
            {
                if (TabletCursor.Visibility != Visibility.Visible)
                {
                    TabletCursor.Visibility = Visibility.Visible;
                }
                Canvas.SetTop(TabletCursor, ea.Position.Y - (TabletCursor.ActualHeight / 2));
                Canvas.SetLeft(TabletCursor, ea.Position.X - (TabletCursor.ActualWidth / 2));
                var hit = new HitManager(Canvas, ea);
                VisualTreeHelper.HitTest(Canvas, HitFilter, hit.StylusMoveResultCb, hit.Point);
            });
        }
        /// <summary>
        /// Leaves out the cursor image and its children, so the cursor drawn under the pen never
        /// absorbs the hit and the content beneath it is found.
        /// </summary>
        public HitTestFilterBehavior HitFilter(DependencyObject o)
        {
            return o == TabletCursor ? HitTestFilterBehavior.ContinueSkipSelfAndChildren : HitTestFilterBehavior.Continue;
        }

        /// <summary>
        /// Hides the cursor and marks the position as none with -1, so the VR view also drops its
        /// cursor.
        /// </summary>
        private void PenTablet_StylusLeave(object source, StylusEventArgs ea)
        {
            Dispatcher.Invoke(() =>
            {
                TabletCursor.Visibility = Visibility.Hidden;
                _cursorPosition.X = _cursorPosition.Y = -1;
                vr.UpdateVRCursor();
            });
        }

        public TabItem AddPanel(string name, IKneeboardControl ctrl, Brush headerBrush)
        {
            return AddPanel(name, ctrl, -1, true, headerBrush);
        }

        /// <summary>
        /// Copies KneeboardId into the control and binds NotesControl or TextNotesControl strip
        /// settings one-way to this panel. The header is a TextBlock, which RemoveTab, Save and the
        /// tab menu handlers rely on. A pos of -1 appends; 0..Count inserts; anything larger is
        /// logged and returns null. With 3 tabs, pos 3 appends and pos 4 is rejected, although the
        /// id and bindings have already been applied. The new tab is then selected.
        /// </summary>
        public TabItem AddPanel(string name, IKneeboardControl ctrl,
            int pos = -1, bool notifyPanel = true, Brush brush = null)
        {
            ctrl.KneeboardId = KneeboardId;
            if (ctrl is NotesControl)
            {
                var ctrl2 = ctrl as NotesControl;
                var binding = new Binding()
                {
                    Source = this,
                    Path = new PropertyPath("BookmarksStripPlacement"),
                    Mode = BindingMode.OneWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };
                ctrl2.SetBinding(NotesControl.BookmarksStripPlacementProperty, binding);
                binding = new Binding()
                {
                    Source = this,
                    Path = new PropertyPath("BottomBar"),
                    Mode = BindingMode.OneWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };
                ctrl2.SetBinding(NotesControl.BottomBarProperty, binding);
            }
            if (ctrl is TextNotesControl)
            {
                var ctrl2 = ctrl as TextNotesControl;
                var binding = new Binding()
                {
                    Source = this,
                    Path = new PropertyPath("BookmarksStripPlacement"),
                    Mode = BindingMode.OneWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };
                ctrl2.SetBinding(TextNotesControl.BookmarksStripPlacementProperty, binding);
                binding = new Binding()
                {
                    Source = this,
                    Path = new PropertyPath("BottomBar"),
                    Mode = BindingMode.OneWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                };
                ctrl2.SetBinding(TextNotesControl.BottomBarProperty, binding);
            }
            var tab = new TabItem();
            var tb = new TextBlock { Text = name };
            if (brush != null)
            {
                tb.Foreground = brush;
            }
            tab.Header = tb;
            tab.Content = ctrl;
            if (pos < 0)
            {
                Tabs.Items.Add(tab);
                pos = Tabs.Items.Count - 1;
            }
            else if (pos <= Tabs.Items.Count)
            {
                Tabs.Items.Insert(pos, tab);
            }
            else
            {
                Logger.Error($"Unable to add Tab in position {pos} because we only have {Tabs.Items.Count} tabs");
                return null;
            }

            Tabs.SelectedIndex = pos;

            UpdateVrContent();
            return tab;
        }

        /// <summary>
        /// Matches the control by reference and removes only the first tab holding it; does nothing
        /// when it is not found.
        /// </summary>
        public void DeletePanel(IKneeboardControl ctrl)
        {
            for (var i = 0; i < Tabs.Items.Count; i++)
            {
                if (((TabItem)Tabs.Items[i]).Content == ctrl)
                {
                    DeleteTab(i);
                    return;
                }
            }
        }
        public void DeleteCurrentTab()
        {
            if (Tabs.SelectedItem == null)
            {
                return;
            }
            DeleteTab(Tabs.SelectedIndex);
        }

        public (string, IKneeboardControl) RemoveCurrentTab()
        {
            if (Tabs.SelectedItem == null)
            {
                return (null, null);
            }
            return RemoveTab(Tabs.SelectedIndex);
        }

        /// <summary>
        /// Removes the tab and then deactivates and disposes its control. RemoveTab below instead
        /// returns the header text and the live control without disposing it, so the caller can
        /// place it elsewhere.
        /// </summary>
        private void DeleteTab(int i)
        {
            var ctrl = ((TabItem)Tabs.Items[i]).Content as IKneeboardControl;
            Tabs.Items.RemoveAt(i);
            ctrl.Deactivate();
            ctrl.Dispose();
            UpdateVrContent();
        }

        private (string, IKneeboardControl) RemoveTab(int i)
        {
            var tab = (TabItem)Tabs.Items[i];
            var name = ((TextBlock)tab.Header).Text;
            var ctrl = tab.Content as IKneeboardControl;
            Tabs.Items.RemoveAt(i);
            ctrl.Deactivate();
            UpdateVrContent();
            return (name, ctrl);
        }

        /// <summary>
        /// Finds a tab by the PanelGuid of its control, returning (-1, null) when none matches.
        /// </summary>
        private (int, IKneeboardControl) GetPanel(Guid guid)
        {
            for (var i = 0; i < Tabs.Items.Count; i++)
            {
                var ctrl = (IKneeboardControl)((TabItem)Tabs.Items[i]).Content;
                if (ctrl.PanelGuid.Equals(guid))
                {
                    return (i, ctrl);
                }
            }

            return (-1, null);
        }

        /// <summary>
        /// Page additions, deletions, page switches and view changes all lead to a full VR content
        /// refresh.
        /// </summary>
        private void Panel_PageAdded(object sender, PageAddedEventArgs e)
        {
            UpdateVrContent();
        }
        private void Panel_PageDeleted(object sender, PageDeletedEventArgs e)
        {
            UpdateVrContent();
        }
        private void Panel_PageChanged(object sender, PageChangedEventArgs e)
        {
            UpdateVrContent();
        }
        private void Panel_ViewChanged(object sender, ViewChangedEventArgs e)
        {
            UpdateVrContent();
        }
        private void UpdateVrContent()
        {
            vr.UpdateVRContent();
        }

        /// <summary>
        /// Cursor moves coming from the control are stored in panel state and forwarded to the VR
        /// cursor.
        /// </summary>
        private void Panel_CursorMoved(object sender, CursorUpdatedEventArgs e)
        {
            MoveCursor(e.X, e.Y);
        }

        /// <summary>
        /// Stroke and raw-point changes refresh only the strokes, not the whole content.
        /// </summary>
        private void Panel_StrokesChanged(object sender, ContentChangedEventArgs e)
        {
            vr.UpdateVRStrokes();
        }
        private void Panel_RawPointsChanged(object sender, RawPointsEventArgs e)
        {
            vr.UpdateVRStrokes();
        }

        private void MoveCursor(double x, double y)
        {
            _cursorPosition.X = x;
            _cursorPosition.Y = y;
            vr.UpdateVRCursor();
        }

        public void Enable()
        {
            vr.StartVR();
        }
        public void Disable()
        {
            // The cursor is cleared before VR stops, so the next start does not show a stale
            // position.
            _cursorPosition.X = _cursorPosition.Y = -1;
            vr.StopVR();
        }

        public void Launch()
        {
            vr.LaunchExe();
        }
        /// <summary>
        /// Each panel saves into a PanelN folder inside a fresh temp directory, and that directory
        /// is then zipped. If any panel fails, false is returned before the target file is touched.
        /// An existing target is deleted first because ZipFile.CreateFromDirectory throws when the
        /// destination exists. The temp directory is removed in every case.
        /// </summary>
        public static bool Save(string filename, KneeboardPanel[] panels, bool strokes = true)
        {
            var baseDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                Directory.CreateDirectory(baseDir);
                for (var i = 0; i < panels.Length; i++)
                {
                    var dir = Path.Combine(baseDir, $"Panel{i}");
                    Directory.CreateDirectory(dir);
                    if (!panels[i].Save(dir, strokes))
                    {
                        return false;
                    }
                }
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
                ZipFile.CreateFromDirectory(baseDir, filename);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return false;
            }
            finally
            {
                if (Directory.Exists(baseDir))
                {
                    Directory.Delete(baseDir, true);
                }
            }
        }
        /// <summary>
        /// Writes config.json containing a Tabs array with TabHeader, TabType and Guid for each
        /// tab. Each control adds its own fields to its JSON entry and files to its own folder.
        /// TabType is the runtime class name, which Load switches on. The folder name uses two
        /// digits: tab 3 becomes Tab03, and tab 100 becomes Tab100, which Load formats the same
        /// way.
        /// </summary>
        private bool Save(string baseDir, bool strokes = true)
        {
            try
            {
                var jsonConfig = new JsonObject();
                var tabList = new JsonArray();
                for (var i = 0; i < Tabs.Items.Count; i++)
                {
                    var jsonTab = new JsonObject();
                    var tab = (TabItem)Tabs.Items[i];
                    var curPanel = (IKneeboardControl)tab.Content;
                    jsonTab.Add("TabHeader", JsonValue.CreateStringValue(((TextBlock)tab.Header).Text));
                    jsonTab.Add("TabType", JsonValue.CreateStringValue(curPanel.GetType().Name));
                    jsonTab.Add("Guid", JsonValue.CreateStringValue(curPanel.PanelGuid.ToString()));
                    var dir = Path.Combine(baseDir, $"Tab{i:00}");
                    Directory.CreateDirectory(dir);
                    curPanel.Save(jsonTab, dir, strokes);
                    tabList.Add(jsonTab);
                }
                jsonConfig.Add("Tabs", tabList);
                File.WriteAllText(Path.Combine(baseDir, "config.json"), jsonConfig.ToString());
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to save " + ex.ToString());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Extracts into a new temp directory. A config.json at the root means a single-panel
        /// archive, which is loaded into panels[0] only. Otherwise each PanelN folder loads into
        /// panels[i], missing folders are skipped, and loading stops at the first failure, leaving
        /// earlier panels filled. Restored tabs are appended to any existing ones. Extraction
        /// errors are not caught here, but the directory is recorded in TempDirs whatever the
        /// outcome.
        /// </summary>
        public static async Task<bool> Load(string filename, KneeboardPanel[] panels)
        {
            var baseDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            try
            {
                ZipFile.ExtractToDirectory(filename, baseDir);
                if (File.Exists(Path.Combine(baseDir, "config.json")))
                {
                    await panels[0].Load(baseDir);
                }
                else
                {
                    for (var i = 0; i < panels.Length; i++)
                    {
                        var dir = Path.Combine(baseDir, $"Panel{i}");
                        if (Directory.Exists(dir))
                        {
                            if (!(await panels[i].Load(dir)))
                            {
                                return false;
                            }
                        }
                    }
                }
                return true;
            }
            finally
            {
                TempDirs.Add(baseDir);
            }
        }
        /// <summary>
        /// Rebuilds each tab from config.json by its TabType, reading from the matching TabNN
        /// folder. An unrecognised type returns false, and tabs already added remain. Any exception
        /// is logged and also returns false.
        /// </summary>
        private async Task<bool> Load(string baseDir)
        {
            try
            {
                var json = File.ReadAllText(Path.Combine(baseDir, "config.json"));
                var jsonConfig = JsonObject.Parse(json);
                var tabList = jsonConfig["Tabs"].GetArray();
                for (var i = 0; i < tabList.Count; i++)
                {
                    var dir = Path.Combine(baseDir, $"Tab{i:00}");
                    var jsonTab = tabList.GetObjectAt((uint)i);
                    var headertxt = jsonTab["TabHeader"].GetString();
                    var tabtype = jsonTab["TabType"].GetString();
                    // The saved Guid is passed to the parser so the restored control keeps the
                    // identity it was saved with.
                    Guid guid = Guid.Parse(jsonTab["Guid"].GetString());
                    IKneeboardControl panel = null;
                    switch (tabtype)
                    {
                        case "TextNotesControl":
                            var textctrl = TextNotesControl.Parse(jsonTab, dir, guid,
                                KneeboardId);
                            var binding = new Binding()
                            {
                                Source = BookmarksStripPlacement,
                                Mode = BindingMode.OneWay,
                                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                            };
                            textctrl.SetBinding(TextNotesControl.BookmarksStripPlacementProperty, binding);
                            binding = new Binding()
                            {
                                Source = BottomBar,
                                Mode = BindingMode.OneWay,
                                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                            };
                            textctrl.SetBinding(TextNotesControl.BottomBarProperty, binding);
                            panel = textctrl;
                            break;
                        case "NotesControl":
                            var ctrl = await NotesControl.Parse(jsonTab, dir, guid,
                                KneeboardId);
                            binding = new Binding()
                            {
                                Source = BookmarksStripPlacement,
                                Mode = BindingMode.OneWay,
                                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                            };
                            ctrl.SetBinding(NotesControl.BookmarksStripPlacementProperty, binding);
                            binding = new Binding()
                            {
                                Source = BottomBar,
                                Mode = BindingMode.OneWay,
                                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                            };
                            ctrl.SetBinding(NotesControl.BottomBarProperty, binding);
                            panel = ctrl;
                            break;
                        case "CalculatorControl":
                            panel = CalculatorControl.Parse(jsonTab, dir, guid, KneeboardId);
                            break;
                    }
                    if (panel == null)
                    {
                        return false;
                    }

                    // AddPanel appends and selects each restored tab, so the last tab in the file
                    // ends up selected.
                    AddPanel(headertxt, panel);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unable to load " + ex.ToString());
                return false;
            }
            return true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The Disposed flag makes repeat calls do nothing. Only the currently selected control is
        /// disposed here, before Shutdown unhooks the tablet events and disposes the refresher.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }
            if (disposing)
            {
                CurPanel?.Dispose();
                Shutdown();
            }
            Disposed = true;
        }

        /// <summary>
        /// A directory that cannot be deleted is logged as a warning, and the loop continues with
        /// the rest.
        /// </summary>
        public static void DeleteTempDirs()
        {
            foreach (var dir in TempDirs)
            {
                if (Directory.Exists(dir))
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn(ex);
                    }
                }
            }
        }

        /// <summary>
        /// The menu item's DataContext is the tab's header TextBlock, so editing its Text renames
        /// the tab in place, and Save later stores that text.
        /// </summary>
        private void TabRename_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                if (mi.DataContext is TextBlock tb)
                {
                    var d = new InputDialog("Please enter new tab title:", tb.Text)
                    {
                        Owner = Application.Current.MainWindow
                    };
                    if (d.ShowDialog() == true)
                    {
                        tb.Text = d.Answer;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the tab whose Header is this same TextBlock instance. The search starts at 1
        /// because the first tab cannot move up. Example: a header at index 2 is removed and
        /// reinserted at index 1.
        /// </summary>
        private void TabMoveUp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                if (mi.DataContext is TextBlock tb)
                {
                    for (var i = 1; i < Tabs.Items.Count; i++)
                    {
                        if (Tabs.Items[i] is TabItem ti)
                        {
                            if (ti.Header == tb)
                            {
                                Tabs.Items.RemoveAt(i);
                                Tabs.Items.Insert(i - 1, ti);
                                return;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The search ends at Count - 2 because the last tab cannot move down; the tab is removed
        /// and reinserted one place later.
        /// </summary>
        private void TabMoveDown_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                if (mi.DataContext is TextBlock tb)
                {
                    for (var i = 0; i < Tabs.Items.Count - 1; i++)
                    {
                        if (Tabs.Items[i] is TabItem ti)
                        {
                            if (ti.Header == tb)
                            {
                                Tabs.Items.RemoveAt(i);
                                Tabs.Items.Insert(i + 1, ti);
                                return;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Moves every page from this tab's control into the tab above using DetachPages and
        /// AttachPages, then removes this tab from the strip. The first tab has nothing above it,
        /// so the search starts at 1.
        /// </summary>
        private void TabMergeUp_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                if (mi.DataContext is TextBlock tb)
                {
                    for (var i = 1; i < Tabs.Items.Count; i++)
                    {
                        if (Tabs.Items[i] is TabItem ti)
                        {
                            if (ti.Header == tb)
                            {
                                var ctrl0 = (Tabs.Items[i - 1] as TabItem).Content as IKneeboardControl;
                                var ctrl1 = ti.Content as IKneeboardControl;
                                ctrl0.AttachPages(ctrl1.DetachPages());
                                Tabs.Items.RemoveAt(i);
                                return;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The same merge in the other direction: the pages go into the tab below, and the last tab
        /// is never matched.
        /// </summary>
        private void TabMergeDown_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                if (mi.DataContext is TextBlock tb)
                {
                    for (var i = 0; i < Tabs.Items.Count - 1; i++)
                    {
                        if (Tabs.Items[i] is TabItem ti)
                        {
                            if (ti.Header == tb)
                            {
                                var ctrl0 = (Tabs.Items[i + 1] as TabItem).Content as IKneeboardControl;
                                var ctrl1 = ti.Content as IKneeboardControl;
                                ctrl0.AttachPages(ctrl1.DetachPages());
                                Tabs.Items.RemoveAt(i);
                                return;
                            }
                        }
                    }
                }
            }
        }

        public void Recenter()
        {
            Overlay.Recenter();
        }

        public void HideStrokes()
        {
            CurPanel?.HideContent();
        }
        public void ShowStrokes()
        {
            CurPanel?.ShowContent();
        }
        public FrameworkElement GetStrokes()
        {
            return CurPanel?.ContentElement;
        }
        /// <summary>
        /// Adds the selected content's origin, translated into panel coordinates, to the control's
        /// own content offset. Example: content at (10, 40) with an offset of (5, 0) gives (15,
        /// 40). A tab must be selected, since both the cast and CurPanel are used without checks.
        /// </summary>
        public Point GetStrokesOffset()
        {
            var a = ((UIElement)Tabs.SelectedContent).TranslatePoint(new Point(0, 0), this);
            var b = CurPanel.GetContentOffset();
            return new Point(a.X + b.X, a.Y + b.Y);
        }
        /// <summary>
        /// Falls back to this panel's RenderSize when the selected content is not a UIElement,
        /// which includes the case where nothing is selected.
        /// </summary>
        public Size GetStrokesSize()
        {
            return Tabs.SelectedContent is UIElement e ? e.RenderSize : RenderSize;
        }
    }
}
