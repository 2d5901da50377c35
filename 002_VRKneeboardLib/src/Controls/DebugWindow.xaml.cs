using System.ComponentModel;
using System.Windows;

namespace VRKneeboardLib.Controls {

    /// <summary>
    /// Interaction logic for DebugWindow.xaml
    /// </summary>
    public partial class DebugWindow : Window {

        /// <summary>
        /// Set only by Close(true) and never cleared, so once forced, any later close (including
        /// the title-bar button) really closes the window.
        /// </summary>
        private bool ForceClose;

        public DebugWindow() {
            InitializeComponent();
        }

        /// <summary>
        /// Normall close.  Flag to close for real, vs just hide
        /// </summary>
        /// <param name="force"></param>
        public void Close(bool force) {
            // Close(false) leaves the flag as is, so it still only hides unless forced earlier.
            if (force) {
                ForceClose = true;
            }
            base.Close();
        }

        /// <summary>
        /// close for real, if forced, otherwise just hide
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosing(CancelEventArgs e) {
            // Cancelling keeps the window object alive so it can be shown again; a closed WPF
            // window cannot be reopened.
            if (!ForceClose) {
                Hide();
                e.Cancel = true;
            }

            base.OnClosing(e);
        }
    }
}
