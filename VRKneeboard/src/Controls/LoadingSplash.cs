/*
 * A splash window that shows a message and stays centred over, and in front of, the application's
 * main window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VRKneeboard;

namespace VRKneeboard.Controls
{
    /// <summary>
    /// Provides a splash window that shows a status message.
    /// </summary>
    public partial class LoadingSplash : Window
    {
        readonly Window MainWindow;

        public LoadingSplash()
        {
            InitializeComponent();

            // Captured once at construction; the handlers below assume it is set.
            MainWindow = System.Windows.Application.Current.MainWindow;
        }

        /// <summary>
        /// Shows the status
        /// </summary>
        /// <param name="message">message to show</param>
        new public void Show(string message)
        {
            MsgBlock.Text = message;
            base.Show();
        }

        /// <summary>
        /// Show the dialog
        /// </summary>
        /// <param name="message">message to show</param>
        public void ShowDialog(string message)
        {
            MsgBlock.Text = message;
            base.ShowDialog();
        }

        private void MainWindow_LocationChanged(object sender, EventArgs e)
        {
            UpdatePos();
        }

        private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePos();
        }

        /// <summary>
        /// Re-activating whenever focus leaves keeps the splash in front.
        /// </summary>
        private void Window_Deactivated(object sender, EventArgs e)
        {
            Activate();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdatePos();
            // Subscribed only after loading, so the splash re-centres when the main window moves
            // or resizes; the subscriptions are removed in Window_Unloaded.
            MainWindow.SizeChanged += MainWindow_SizeChanged;
            MainWindow.LocationChanged += MainWindow_LocationChanged;
        }

        /// <summary>
        /// Centres on the main window. With main Left 100 and Width 800 and a splash ActualWidth of
        /// 300, Left = 100 + (800 - 300) / 2 = 350.
        /// </summary>
        void UpdatePos()
        {
            Left = MainWindow.Left + (MainWindow.Width - this.ActualWidth) / 2;
            Top = MainWindow.Top + (MainWindow.Height - this.ActualHeight) / 2;
        }

        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            MainWindow.SizeChanged -= MainWindow_SizeChanged;
            MainWindow.LocationChanged -= MainWindow_LocationChanged;
        }
    }
}
