/*
 * Keeps the VR overlay in step with the WPF kneeboard panel. The Update… methods set content,
 * strokes or cursor flags under the _evt lock and wake a background thread, spacing wake-ups at
 * least MaxFrameTimeMs apart; repeated calls before the thread takes a flag coalesce. ThRun wakes,
 * takes and clears the flags, and posts a render action to the panel's dispatcher, which renders
 * the tabs and ink to bitmaps, feeds them to the compositor, runs Compose and hands the result to
 * the overlay. StartVR and StopVR create and join that thread on the dispatcher thread, and
 * StartNotification adds a bitmap that fades in and out.
 */
using log4net;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VRKneeboardLib.Controls;

namespace VRKneeboardLib
{
    public class VRRefresher : IDisposable
    {
        static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public KneeboardPanel Source { get; private set; }
        public VROverlay Overlay { get; private set; }

        /// <summary>
        /// Lock and monitor for the three change flags, _lastEvt and the wake-up signal; every flag
        /// change and every Pulse happens while holding it.
        /// </summary>
        private readonly object _evt = new object();
        private DateTime _lastEvt = DateTime.MinValue;
        /// <summary>
        /// Minimum spacing between wake-ups, which caps frames at about 30 per second.
        /// </summary>
        private const int MaxFrameTimeMs = 33;

        /// <summary>
        /// Set from StartOverlay's result; while false the Update methods return without
        /// signalling.
        /// </summary>
        private bool vron = false;
        private bool contentNotified = false;
        private bool strokesNotified = false;
        private bool cursorNotified = false;
        private Thread _th = null;
        private bool _thExit = false;

        /// <summary>
        /// Pending delayed wake-up; SetEvent starts a new one only after this one has finished.
        /// </summary>
        private Task _evtTask = null;

        public static readonly BitmapSource SizingFocusedBitmap = new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Images/sizing_focused.png", UriKind.Absolute));
        public static readonly BitmapSource SizingUnfocusedBitmap = new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Images/sizing_unfocused.png", UriKind.Absolute));
        public static readonly BitmapSource SizingNormalBitmap = new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Images/sizing_normal.png", UriKind.Absolute));
        public static readonly BitmapSource CursorBitmap = new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/Images/cursor.png", UriKind.Absolute));
        /// <summary>
        /// Eleven images, brightness_0 to brightness_10, loaded by the static constructor.
        /// </summary>
        public static readonly BitmapSource[] BrightnessBitmap = new BitmapSource[11];

        /// <summary>
        /// The background is rendered at this multiple of the panel size and DPI, e.g. a 400 × 600
        /// panel at 2.0 gives an 800 × 1200 bitmap at 192 DPI.
        /// </summary>
        public static double SuperSamplingRatio { get; set; } = 2.0;
        public int FocusedRatio { get; set; } = 2;
        public static int CursorSize { get; set; } = 16;
        public static int CursorUnfocusedSize { get; set; } = 32;


        /// <summary>
        /// One compositor per refresher, fed only from the dispatcher action and released in
        /// Dispose.
        /// </summary>
        private readonly VRCompositor _compositor = new VRCompositorDX11();

        static VRRefresher()
        {
            for (int i = 0; i <= 10; i++)
            {
                BrightnessBitmap[i] = new BitmapImage(new Uri("pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";component/" + string.Format("Images/brightness_{0}.png", i), UriKind.Absolute));
            }
        }


       
        /// <summary>
        /// Subscribes to focus-size changes because cursor size and alpha depend on that state and
        /// need a fresh frame; the cursor image is set once here, and test mode is switched on
        /// whenever a debugger is attached.
        /// </summary>
        public VRRefresher(KneeboardPanel source, VROverlay overlay)
        {
            Source = source;
            Overlay = overlay;
            Overlay.FocusSizeActive += Overlay_FocusSizeActive;

            _compositor.SetCursorImage(CursorBitmap);
            if (Debugger.IsAttached)
            {
                _compositor.TestMode = true;
            }
        }

        private void Overlay_FocusSizeActive(object source, FocusChangedEventArgs ea)
        {
            UpdateVRContent();
        }

        /// <summary>
        /// Ring of 256 render timings in milliseconds; the average is logged each time the index
        /// wraps back to 0.
        /// </summary>
        readonly Stopwatch _stopWatch = new Stopwatch();
        readonly long[] _perfElapsed = new long[256];
        int _perfIndex = 0;

        /// <summary>
        /// Notification state: written by StartNotification and read by the dispatcher action to
        /// set the fade alpha.
        /// </summary>
        BitmapSource notificationBitmap = null;
        DateTime notificationStart = DateTime.MinValue;
        DateTime notificationInEnd = DateTime.MinValue;
        DateTime notificationOutEnd = DateTime.MinValue;

        private void ThRun()
        {
            // Lets the first pass post a render action without waiting for any signal.
            bool first = true;
            while (!_thExit)
            {
                bool content = false;
                bool strokes = false;
                bool cursor = false;
                bool notif = false;

                lock (_evt)
                {
                    // Short-circuit order matters: Wait is reached only when nothing is pending.
                    // If it were reached with a flag already set, the thread could sleep through
                    // work that was signalled before it started waiting. _thExit is read under
                    // the lock, so a StopVR pulse sent before the Wait is not lost.
                    if (!_thExit && (first || contentNotified || strokesNotified || cursorNotified || Monitor.Wait(_evt)))
                    {
                        // Flags are copied and cleared in one locked step, so a change signalled
                        // afterwards sets them again and triggers another pass.
                        content = contentNotified;
                        strokes = strokesNotified;
                        cursor = cursorNotified;
                        contentNotified = false;
                        strokesNotified = false;
                        cursorNotified = false;
                        notif = true;
                        first = false;
                    }
                }

                // notif stays false only when _thExit was already set, so no action is posted on
                // the way out.
                if (notif)
                {
                    // WPF visuals can only be rendered on the panel's dispatcher thread, so all
                    // bitmap and compositor work is wrapped in this action.
                    var act = new Action(() =>
                    {
                        try
                        {
                            bool needCompose = false;
                            // Only content and stroke frames are timed; cursor-only frames are
                            // left out of the average.
                            if (content || strokes)
                                _stopWatch.Start();
                            if (content)
                            {
                                // Ink is hidden while the tabs render so the background holds no
                                // strokes; they are composited separately at StrokesPosition.
                                Source.HideStrokes();
                                Source.InvalidateVisual();
                                int w = (int)(Source.Tabs.ActualWidth * SuperSamplingRatio);
                                int h = (int)(Source.Tabs.ActualHeight * SuperSamplingRatio);
                                int dpi = (int)(_compositor.Dpi * SuperSamplingRatio);
                                var bmp = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);
                                bmp.Render(Source.Tabs);
                                Source.ShowStrokes();
                                // A frozen bitmap is read-only and can be used from threads other
                                // than the one that created it.
                                bmp.Freeze();
                                _compositor.SetBackgroundImage(bmp);
                            }

                            if (content || strokes)
                            {
                                var strokesElem = Source.GetStrokes();
                                if (strokesElem != null)
                                {
                                    // A zero-sized strokes element is skipped, which leaves the
                                    // compositor's previous strokes image in place.
                                    if (strokesElem.ActualHeight > 0 && strokesElem.ActualWidth > 0)
                                    {
                                        // Strokes are rendered at the panel's own size and DPI,
                                        // not supersampled.
                                        int w = (int)Source.Tabs.ActualWidth;
                                        int h = (int)Source.Tabs.ActualHeight;

                                        int dpi = (int)_compositor.Dpi;
                                        var bmp = new RenderTargetBitmap(w, h, dpi, dpi, PixelFormats.Pbgra32);
                                        bmp.Render(strokesElem);
                                        bmp.Freeze();
                                        _compositor.SetStrokesImage(bmp);
                                        var pos = Source.GetStrokesOffset();
                                        _compositor.StrokesPosition = new System.Drawing.Point((int)pos.X, (int)pos.Y);
                                    }
                                }
                            }

                            if (content || strokes || cursor)
                            {
                                // A negative coordinate means there is no cursor, which is passed
                                // on as null.
                                if (Source.CursorPosition.X < 0 || Source.CursorPosition.Y < 0)
                                    _compositor.CursorPosition = null;
                                else
                                    _compositor.CursorPosition = new System.Drawing.Point((int)Source.CursorPosition.X, (int)Source.CursorPosition.Y);

                                if (Overlay.IsFocusedSizeActive)
                                {
                                    _compositor.CursorSize = CursorSize;
                                }
                                else
                                {
                                    _compositor.CursorSize = CursorUnfocusedSize;
                                }

                                needCompose = true;
                            }

                            var now = DateTime.Now;
                            // While a notification fades, each frame asks for the next one (at most
                            // one per MaxFrameTimeMs); the first frame after the fade clears it.
                            if (now < notificationOutEnd)
                                UpdateVRCursor();
                            // Fade-in ramps alpha from 0 to 1 and fade-out from 1 to 0; with
                            // timeIn 0.5 s and timeOut 1 s, alpha is 0.5 at 0.25 s and again at
                            // 1.0 s.
                            if (DateTime.Now < notificationInEnd)
                            {
                                _compositor.NotificationAlpha = (float)((now - notificationStart).TotalSeconds / (notificationInEnd - notificationStart).TotalSeconds);
                            }
                            else if (DateTime.Now < notificationOutEnd)
                            {
                                _compositor.NotificationAlpha = (float)(1.0 - ((now - notificationInEnd).TotalSeconds / (notificationOutEnd - notificationInEnd).TotalSeconds));
                            }
                            else
                            {
                                // The null check makes this cleanup run once per notification; the
                                // content update then draws a frame without it.
                                if (notificationBitmap != null)
                                {
                                    notificationBitmap = null;
                                    _compositor.SetNotificationImage(null);
                                    UpdateVRContent();
                                }
                            }

                            if (needCompose)
                            {
                                // Composing only happens when a flag asked for it, so alpha and
                                // brightness are read from the overlay fresh for each composed
                                // frame.
                                if (Overlay.SoftwareAlpha)
                                    _compositor.Alpha = Overlay.IsFocusedSizeActive ? Overlay.FocusedAlpha : Overlay.DefaultAlpha;
                                else
                                    _compositor.Alpha = -1.0f;

                                _compositor.Brightness = Overlay.SoftwareBrightness ? Overlay.Brightness : -1.0f;

                                var bmpres = _compositor.Compose();
                                Overlay.SetBitmap(bmpres);

                                if (_stopWatch.IsRunning)
                                {
                                    _stopWatch.Stop();
                                    _perfIndex = (_perfIndex + 1) % _perfElapsed.Length;
                                    _perfElapsed[_perfIndex] = _stopWatch.ElapsedMilliseconds;
                                    _stopWatch.Reset();

                                    // Every 256th timed frame the ring is full again and its
                                    // integer mean is logged.
                                    if (_perfIndex == 0)
                                    {
                                        long avg = 0;
                                        foreach (var x in _perfElapsed) avg += x;
                                        avg /= _perfElapsed.Length;
                                        Logger.Info(string.Format("Average Rendering time: {0}", avg));
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Error(ex);
                        }
                    });
                    try
                    {
                        // Posting is skipped once the dispatcher starts shutting down; BeginInvoke
                        // does not wait, so the thread goes straight back to checking the flags.
                        if (!Source.Dispatcher.HasShutdownStarted)
                            Source.Dispatcher.BeginInvoke(act, DispatcherPriority.Render);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                    }
                }
            }
        }

        System.Drawing.Bitmap GetBitmap(BitmapSource source)
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(source.PixelWidth, source.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            System.Drawing.Imaging.BitmapData data = bmp.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bmp.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            source.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
            bmp.UnlockBits(data);

            return bmp;
        }

        /// <summary>
        /// Times are in seconds. The fade-out phase starts when the fade-in ends. This hands the
        /// bitmap to the compositor, sets the timing and requests the first frame of the fade.
        /// </summary>
        public void StartNotification(BitmapSource bmp, double timeIn, double timeOut)
        {
            notificationBitmap = bmp;
            _compositor.SetNotificationImage(bmp);
            notificationStart = DateTime.Now;
            // With timeIn 0.5 and timeOut 1, the notification is fully visible at 0.5 s and gone
            // at 1.5 s.
            notificationInEnd = notificationStart.Add(TimeSpan.FromSeconds(timeIn));
            notificationOutEnd = notificationInEnd.Add(TimeSpan.FromSeconds(timeOut));
            UpdateVRCursor();
        }

        /// <summary>
        /// Must be called holding _evt, since Monitor.Pulse requires the lock. If no delayed
        /// wake-up is pending and more than 33 ms have passed since the last one, it pulses now;
        /// otherwise it starts a task that sleeps the remainder, e.g. 23 ms after a pulse 10 ms
        /// ago, then pulses. While such a task is pending it returns false, and the flag already
        /// set is picked up when that task pulses.
        /// </summary>
        private bool SetEvent()
        {
            DateTime now = DateTime.Now;
            TimeSpan diff = now.Subtract(_lastEvt);
            if (_evtTask == null || _evtTask.IsCompleted || _evtTask.IsFaulted || _evtTask.IsCanceled)
            {
                if (diff > TimeSpan.FromMilliseconds(MaxFrameTimeMs))
                {
                    _lastEvt = now;
                    Monitor.Pulse(_evt);
                    return true;
                }
                else
                {
                    _evtTask = Task.Run(() =>
                    {
                        int toSleep = (int)(MaxFrameTimeMs - diff.TotalMilliseconds);
                        if (toSleep > 0)
                        {
                            Thread.Sleep(toSleep);
                        }
                        lock (_evt)
                        {
                            _lastEvt = DateTime.Now;
                            Monitor.Pulse(_evt);
                        }
                    });
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The flag is set only if not already pending, so a burst of calls produces one frame. A
        /// cursor update is also scheduled 50 ms later, which gives a second composed frame after
        /// the content one.
        /// </summary>
        public void UpdateVRContent()
        {
            if (!vron)
                return;

            lock (_evt)
            {
                if (!contentNotified)
                {
                    contentNotified = true;
                    SetEvent();
                }
            }

            Task.Run(async () =>
            {
                await Task.Delay(50);
                UpdateVRCursor();
            });
        }

        /// <summary>
        /// Same coalescing as UpdateVRContent; a cursor-only pass places the cursor and recomposes
        /// without re-rendering any bitmap.
        /// </summary>
        public void UpdateVRCursor()
        {
            if (!vron)
                return;

            lock (_evt)
            {
                if (!cursorNotified)
                {
                    cursorNotified = true;
                    SetEvent();
                }
            }
        }

        /// <summary>
        /// A strokes pass re-renders only the ink layer over the existing background.
        /// </summary>
        public void UpdateVRStrokes()
        {
            if (!vron)
                return;

            lock (_evt)
            {
                if (!strokesNotified)
                {
                    strokesNotified = true;
                    SetEvent();
                }
            }
        }

        /// <summary>
        /// Runs synchronously on the dispatcher thread. Clearing the flags and pulsing under the
        /// lock wakes a waiting thread with nothing to do, and Join blocks until ThRun returns
        /// before the overlay is stopped.
        /// </summary>
        public void StopVR()
        {
            Source.Dispatcher.Invoke(() =>
            {
                _thExit = true;
                lock (_evt)
                {
                    contentNotified = false;
                    strokesNotified = false;
                    cursorNotified = false;
                    Monitor.Pulse(_evt);
                }
                _th?.Join();
                _th = null;
                Overlay.StopOverlay();
                vron = false;
            });
        }
        /// <summary>
        /// Called on the dispatcher thread, the nested StopVR runs inline. The thread is started
        /// even if StartOverlay fails, but with vron false the Update methods never signal it, so
        /// it makes only its first pass.
        /// </summary>
        public void StartVR()
        {
            Source.Dispatcher.Invoke(() =>
            {
                if (_th != null)
                {
                    StopVR();
                }
                vron = Overlay.StartOverlay();
                _thExit = false;
                _th = new Thread(ThRun);
                _th.Start();
                UpdateVRContent();
            });
        }

        public void LaunchExe()
        {
            Overlay.LaunchOverlay();
        }

        #region IDisposable Support
        private bool disposedValue = false; // Pour détecter les appels redondants

        /// <summary>
        /// Releases the compositor once; repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    _compositor?.Dispose();
                }

                disposedValue = true;
            }
        }

        // Ce code est ajouté pour implémenter correctement le modèle supprimable.
        public void Dispose()
        {
            // Ne changez pas ce code. Placez le code de nettoyage dans Dispose(bool disposing) ci-dessus.
            Dispose(true);
        }
        #endregion
    }
}
