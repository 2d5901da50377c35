/*
 * A kneeboard panel that works as a calculator. Its buttons append characters to a text buffer
 * shown in BufferBox, and "=" evaluates that buffer with DataTable.Compute and writes the number,
 * or "Error", to ResultBox. Every buffer change raises PageChanged so listeners can redraw the
 * panel. Activate records the kneeboard id and subscribes to that kneeboard's stylus events, which
 * are forwarded as CursorMoved while the panel is active; Deactivate unsubscribes.
 */
using log4net;
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Windows.Data.Json;

namespace VRKneeboardLib.Controls
{
    public partial class CalculatorControl : UserControl, IKneeboardControl, IDisposable
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Identity scale handed out by GetContentScaleTransform; nothing in this class changes it.
        /// </summary>
        private readonly ScaleTransform Scale = new ScaleTransform(1.0, 1.0);

        public CalculatorControl()
        {
            InitializeComponent();
            PageChanged?.Invoke(this, new(PanelGuid, 0));
        }

        public FrameworkElement ContentElement => MainControl;

        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Identifies this panel in every event it raises; Parse replaces the random default with
        /// the caller's id.
        /// </summary>
        public Guid PanelGuid { get; private set; } = Guid.NewGuid();

        public bool FitToCurve { get; set; } = false;

        /// <summary>
        /// -1 means no kneeboard is assigned, and then attaching and detaching the pen tablet do
        /// nothing.
        /// </summary>
        public int KneeboardId { get; set; } = -1;

        public event PageAddedHandler? PageAdded;
        public event PageDeletedHandler? PageDeleted;
        public event PageChangedHandler? PageChanged;
        public event ViewChangedHandler? ViewChanged;
        public event CursorMovedHandler? CursorMoved;
        public event StrokesChangedHandler? ContentChanged;
        public event RawPointsChangedHandler? RawPointsChanged;

        public void Activate(int kbid)
        {
            // Must be set before AttachPenTablet, which looks up the event helper by this id.
            KneeboardId = kbid;
            AttachPenTablet();
            IsActive = true;
        }

        public void Deactivate()
        {
            DetachPenTablet();
            IsActive = false;
        }

        public void AttachPenTablet()
        {
            if (KneeboardId == -1) return;
            // Pen contact moves and hover moves both go to the same handler, so the cursor follows
            // the pen either way.
            VrkTabletRouter.GetEventHelper(KneeboardId).StylusMove += PenTablet_StylusMove;
            VrkTabletRouter.GetEventHelper(KneeboardId).StylusInAirMove += PenTablet_StylusMove;
        }

        public void DetachPenTablet()
        {
            // Detaching uses the current KneeboardId, so it only removes the handlers if the id
            // has not changed since attaching.
            if (KneeboardId == -1) return;
            VrkTabletRouter.GetEventHelper(KneeboardId).StylusMove -= PenTablet_StylusMove;
            VrkTabletRouter.GetEventHelper(KneeboardId).StylusInAirMove -= PenTablet_StylusMove;
        }

        public ScaleTransform GetContentScaleTransform() => Scale;
        public TranslateTransform? GetContentTranslateTransform() => null;

        public void SetContents(int page, object contents)
        {

        }

        public void ProcessFunction(ButtonFunction fun, bool on)
        {

        }

        public void Save(JsonObject config, string dir, bool strokes)
        {

        }

        /// <summary>
        /// Position of MainControl's top-left corner within this control.
        /// </summary>
        public System.Windows.Point GetContentOffset() => MainControl.TranslatePoint(new System.Windows.Point(0,0), this);

        public void HideContent()
        {
            this.Visibility = Visibility.Collapsed;
        }

        public void ShowContent()
        {
            this.Visibility = Visibility.Visible;
        }

        public object[] DetachPages()
        {
            return null;
        }
        public void AttachPages(object[] pages)
        {

        }

        private void OnCursorMove(System.Windows.Point pos)
        {
            if (!IsActive) return;
            // Coordinates are truncated, e.g. 12.7 becomes 12.
            CursorMoved?.Invoke(this, new(PanelGuid,(int)pos.X, (int)pos.Y));
        }

        private void PenTablet_StylusMove(object source, StylusEventArgs ea)
        {
            // Tablet events are marshalled onto the UI thread; Invoke blocks the caller until
            // OnCursorMove has run.
            Dispatcher.Invoke(() => OnCursorMove(ea.Position));
        }
        /// <summary>
        /// Expression text as typed; after "=" it ends with "=", which ParseAndGenerateResult
        /// strips before evaluating.
        /// </summary>
        private string _Buffer = "";

        /// <summary>
        /// Set after "=", so the next key starts a new buffer instead of appending: "2+3=" followed
        /// by "4" leaves "4".
        /// </summary>
        private bool _NextAddClear = false;

        private void ButtonOpenPar_Click(object sender, RoutedEventArgs e)
        {
            // Special case: user enters (
            // After a number or ")" it means a product, so "4" followed by "(" becomes "4*(".
            // After an operator, another "(" or the "=" of a finished expression, nothing is added.
            if (_Buffer.Length > 0 && "+-*/(=".IndexOf(_Buffer.Last()) < 0)
            {
                AddToBuffer("*");
            }

            AddToBuffer("(");
        }

        private void ButtonClosePar_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer(")");
        }

        private void Button0_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("0");
        }

        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("1");
        }

        private void Button2_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("2");
        }

        private void Button3_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("3");
        }

        private void Button4_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("4");
        }

        private void Button5_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("5");
        }

        private void Button6_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("6");
        }

        private void Button7_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("7");
        }

        private void Button8_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("8");
        }

        private void Button9_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("9");
        }

        private void ButtonDec_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer(".");
        }

        private void ButtonAdd_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("+");
        }

        private void ButtonSub_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("-");
        }

        private void ButtonMul_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("*");
        }

        private void ButtonDiv_Click(object sender, RoutedEventArgs e)
        {
            AddToBuffer("/");
        }

        private void ButtonEq_Click(object sender, RoutedEventArgs e)
        {
            // "=" is appended before the flag is set, so it lands on the current expression rather
            // than replacing it.
            AddToBuffer("=");
            _NextAddClear = true;
            ParseAndGenerateResult();
            // Raised again because AddToBuffer already cleared ResultBox and signalled before the
            // result existed.
            PageChanged?.Invoke(this, new(PanelGuid, 0));
        }

        private void ButtonDelete_Click(object sender, RoutedEventArgs e)
        {
            // On an empty buffer nothing is removed, but the display is still refreshed.
            if (_Buffer.Length > 0)
            {
                _Buffer = _Buffer.Substring(0, _Buffer.Length - 1);
            }

            // Editing after "=" continues the shown expression instead of starting over.
            _NextAddClear = false;
            UpdateBuffer();
        }

        private void ButtonClear_Click(object sender, RoutedEventArgs e)
        {
            _Buffer = "";
            UpdateBuffer();
        }

        private void ParseAndGenerateResult()
        {
            DataTable? table = new DataTable();

            // Drops the trailing "=", e.g. "2+3*4=" is evaluated as "2+3*4", which gives 14.
            string expression = _Buffer.Substring(0, _Buffer.Length - 1);

            try
            {
                // DataTable.Compute parses the text as a data-column expression, so operator
                // precedence and parentheses follow that syntax.
                var value = table.Compute(expression, "");
                double result = Convert.ToDouble(value);
                ResultBox.Text = result.ToString();
            }
            catch (Exception)
            {
                ResultBox.Text = "Error";
            } 
        }

        private void AddToBuffer(string str)
        {
            if (_NextAddClear)
            {
                // A pending clear replaces the whole buffer with the new key.
                _Buffer = str;
            }
            else
            {
                _Buffer += str;
            }
            _NextAddClear = false;
            UpdateBuffer();
        }

        private void UpdateBuffer()
        {
            BufferBox.Text = _Buffer;
            // Clears the previous result so that it never stays beside an edited expression.
            ResultBox.Text = "";
            PageChanged?.Invoke(this, new(PanelGuid, 0));
        }

        public static CalculatorControl Parse(JsonObject? config, string filesdir, Guid guid, int kbid)
        {
            // The config and files directory are ignored; the id is stored but stylus events are
            // only subscribed once Activate runs.
            return new CalculatorControl { PanelGuid = guid, KneeboardId = kbid };
        }

        #region IDisposable Support
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            // Disposal only records that it happened, and repeated calls do nothing more.
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
