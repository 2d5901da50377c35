using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using log4net;
using log4net.Repository.Hierarchy;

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

        /// <summary>
        /// Keeps the latest log events that the window lists. It receives events from log4net's
        /// root logger from the window's creation until the window really closes.
        /// </summary>
        private readonly DebugWindowAppender LogAppender = new DebugWindowAppender();

        public DebugWindow() {
            InitializeComponent();
            // The appender changes its list and raises its change events on the logging threads,
            // holding a lock on its events; WPF then replays the changes on this window's thread.
            // This must come before the list is bound.
            BindingOperations.EnableCollectionSynchronization(LogAppender, LogAppender.events);
            // Bound before the appender is attached, so the list starts empty and in step with it.
            EventList.ItemsSource = LogAppender;

            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            hierarchy.Root.AddAppender(LogAppender);
            // log4net passes no event to any appender until its repository is configured.
            if (!hierarchy.Configured) {
                hierarchy.Configured = true;
            }
            hierarchy.RaiseConfigurationChanged(EventArgs.Empty);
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

        /// <summary>
        /// Only a forced close gets here; the appender is taken off the root logger with it.
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosed(EventArgs e) {
            ((Hierarchy)LogManager.GetRepository()).Root.RemoveAppender(LogAppender);
            base.OnClosed(e);
        }
    }
}
