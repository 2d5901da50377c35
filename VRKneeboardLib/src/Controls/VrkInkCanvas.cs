/*
 * An InkCanvas that inks both from WPF stylus input and from pen positions pushed in by callers,
 * and re-raises its renderer's raw events as RawInputChanged. The Inject methods build one stroke
 * per sequence: ButtonDown starts a point collection shown as a preview, Move appends to it, and
 * ButtonUp removes the preview and then either commits a stroke (Ink) or passes it to gesture
 * recognition (GestureOnly). In EraseByStroke mode, each Inject method removes strokes under the
 * pen.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Input.StylusPlugIns;
using log4net;

namespace VRKneeboardLib.Controls
{
    public class VrkInkCanvas : InkCanvas
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly VrkDynamicRenderer vrkDynRender = new VrkDynamicRenderer();

        /// <summary>
        /// Recognises injected strokes; SetEnabledGestures enables the same gestures here and on
        /// the base canvas.
        /// </summary>
        private readonly GestureRecognizer recognizer = new GestureRecognizer();

        /// <summary>
        /// Holds up to the two latest injected GestureOnly strokes, recognised together so that a
        /// gesture can span two strokes.
        /// </summary>
        private readonly StrokeCollection gestureStrokes = new StrokeCollection();
        /// <summary>
        /// Time of the last injected pen up; MinValue makes the first down always count as expired.
        /// </summary>
        private DateTime lastGestureEnd = DateTime.MinValue;

        /// <summary>
        /// Preview stroke shown while an injected stroke is in progress.
        /// </summary>
        private Stroke rawPoints;
        /// <summary>
        /// Points of the injected stroke in progress; null before any down and after an Ink stroke
        /// is committed.
        /// </summary>
        private StylusPointCollection winTabPoints;

        public delegate void RawInputChangedHandler(object sender, RawInputEventArgs ea);

        public event RawInputChangedHandler RawInputChanged;

        public static readonly DependencyProperty FitToCurveProperty = DependencyProperty.Register("FitToCurve",
            typeof(bool), typeof(VrkInkCanvas), new FrameworkPropertyMetadata(true, FitToCurvePropertyChanged));

        public bool FitToCurve
        {
            get => (bool)GetValue(FitToCurveProperty);
            set
            {
                SetValue(FitToCurveProperty, value);
                // A binding or style bypasses this setter; FitToCurvePropertyChanged then updates
                // the renderer's attributes.
                DynamicRenderer.DrawingAttributes.FitToCurve = value;
            }
        }

        private static void FitToCurvePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((VrkInkCanvas)d).DynamicRenderer.DrawingAttributes.FitToCurve = (bool)e.NewValue;
        }

        public VrkInkCanvas()
        {
            DynamicRenderer.DrawingAttributes.FitToCurve = FitToCurve;

            vrkDynRender.RawInputChanged += Filter_RawInputChanged;
            // Installs the reporting renderer, so strokes made with a real stylus also raise
            // RawInputChanged.
            DynamicRenderer = vrkDynRender;
        }

        /// <summary>
        /// This hides the base method rather than overriding it, so a call through an InkCanvas
        /// reference leaves the recognizer unchanged.
        /// </summary>
        public new void SetEnabledGestures(IEnumerable<ApplicationGesture> applicationGestures)
        {
            base.SetEnabledGestures(applicationGestures);
            recognizer.SetEnabledGestures(applicationGestures);
        }

        public void Inject_StylusButtonDown(Point pt, int btns, float pressureNormalized)
        {
            switch (ActiveEditingMode)
            {
                case InkCanvasEditingMode.GestureOnly:
                case InkCanvasEditingMode.Ink:
                    if (btns == StylusButtonBit.None)
                    {
                        // Each down starts a fresh collection and drops any earlier unfinished
                        // one.
                        winTabPoints = new StylusPointCollection();
                        StylusPoint sp = new StylusPoint(pt.X, pt.Y, pressureNormalized);
                        winTabPoints.Add(sp);

                        // The clone lets the preview turn off curve fitting without changing the
                        // renderer's own settings.
                        DrawingAttributes tmpAttr = DynamicRenderer.DrawingAttributes.Clone();
                        tmpAttr.FitToCurve = false;
                        rawPoints = new Stroke(winTabPoints, tmpAttr);

                        if (!InkPresenter.Strokes.Contains(rawPoints))
                            InkPresenter.Strokes.Add(rawPoints);

                        RawInputChanged?.Invoke(this, new RawInputEventArgs(new[] {sp}, RawStrokeMode.FIRST));
                        // If an up happens at 0 s and the next down at 1.2 s, the buffer is
                        // cleared; a down at 0.8 s keeps it, so the new stroke joins the last one.
                        if ((DateTime.Now - lastGestureEnd).TotalMilliseconds > 1000)
                        {
                            Logger.Debug("Gestures expired");
                            gestureStrokes.Clear();
                        }
                    }

                    break;

                case InkCanvasEditingMode.EraseByStroke:
                    if (btns == StylusButtonBit.None)
                        DeleteStroke(pt);
                    break;
            }
        }

        public void Inject_StylusMove(Point pt, bool inair, bool inverted, float pressureNormalized)
        {
            switch (ActiveEditingMode)
            {
                case InkCanvasEditingMode.GestureOnly:
                case InkCanvasEditingMode.Ink:
                    // Points are added only while the pen touches and is not inverted, and only
                    // after a down has created the collection.
                    if (!inair && !inverted && winTabPoints != null)
                    {
                        StylusPoint sp = new StylusPoint(pt.X, pt.Y, pressureNormalized);
                        winTabPoints.Add(sp);
                        RawInputChanged?.Invoke(this, new RawInputEventArgs(new[] {sp}, RawStrokeMode.INCREMENT));
                    }

                    break;

                case InkCanvasEditingMode.EraseByStroke:
                    // Dragging the touching pen erases every stroke it passes over.
                    if (!inair && !inverted)
                        DeleteStroke(pt);
                    break;
            }
        }

        public void Inject_StylusButtonUp(Point pt, int btns, float pressureNormalized)
        {
            switch (ActiveEditingMode)
            {
                case InkCanvasEditingMode.GestureOnly:
                case InkCanvasEditingMode.Ink:
                    if (btns == StylusButtonBit.None)
                    {
                        if (winTabPoints != null)
                        {
                            lastGestureEnd = DateTime.Now;

                            StylusPoint sp = new StylusPoint(pt.X, pt.Y, pressureNormalized);
                            winTabPoints.Add(sp);
                            RawInputChanged?.Invoke(this, new RawInputEventArgs(new[] {sp}, RawStrokeMode.LAST));

                            // The preview is removed in both modes; in Ink mode the committed
                            // stroke takes its place.
                            if (rawPoints != null)
                                InkPresenter.Strokes.Remove(rawPoints);

                            if (ActiveEditingMode == InkCanvasEditingMode.GestureOnly)
                            {
                                //Can't inject to this. We'll fire event for external listeners, though
                                if (gestureStrokes.Contains(rawPoints) == false)
                                    gestureStrokes.Add(rawPoints);

                                // Keeps the two newest strokes: after strokes A, B and C, A is
                                // dropped and B with C are recognised.
                                while (gestureStrokes.Count > 2)
                                    gestureStrokes.RemoveAt(0);

                                var results = recognizer.Recognize(gestureStrokes);
                                OnGesture(new InkCanvasGestureEventArgs(gestureStrokes, results));
                                // A recognised gesture empties the buffer so the next stroke
                                // starts afresh; NoGesture keeps the strokes for a two-stroke
                                // match.
                                if (results.Count > 0 && results[0].ApplicationGesture != ApplicationGesture.NoGesture)
                                {
                                    gestureStrokes.Clear();
                                }
                            }
                            else
                            {
                                // Uses a copy of the renderer's attributes, so FitToCurve applies to
                                // the committed stroke but not to the preview, and later changes to
                                // the renderer leave committed strokes as drawn.
                                Stroke stroke = new Stroke(winTabPoints) {DrawingAttributes = DynamicRenderer.DrawingAttributes.Clone()};
                                if (!InkPresenter.Strokes.Contains(stroke))
                                    InkPresenter.Strokes.Add(stroke);

                                // Ends the stroke, so later moves and ups are ignored until the
                                // next down.
                                winTabPoints = null;
                            }
                        }
                    }

                    break;

                case InkCanvasEditingMode.EraseByStroke:
                    if (btns == StylusButtonBit.None)
                        DeleteStroke(pt);
                    break;
            }
        }

        private void DeleteStroke(Point pos)
        {
            // Finds the strokes touching a circle of diameter 10 around the point and removes them
            // all in one call.
            var strokes = Strokes.HitTest(pos, 10);
            if (strokes.Count > 0)
                Strokes.Remove(strokes);
        }

        private void Filter_RawInputChanged(object sender, RawInputEventArgs ea)
        {
            // Re-raises the event with the canvas as sender, on the thread the renderer called
            // from.
            RawInputChanged?.Invoke(this, ea);
        }
    }
}
