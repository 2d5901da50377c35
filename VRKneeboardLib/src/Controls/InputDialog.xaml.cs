/*
 * Shows a modal prompt with a question label and a text box pre-filled with a default answer, and
 * exposes what the user typed through Answer. The window is kept on top once loaded, and when its
 * content first renders the text is selected and focused so the user can type straight over the
 * default.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.IO;
using System.Windows.Threading;
using System.Runtime.ExceptionServices;
using Path = System.IO.Path;
using Label = System.Windows.Controls.Label;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using TextBox = System.Windows.Controls.TextBox;

namespace VRKneeboardLib.Controls
{
    /// <summary>
    /// InputDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class InputDialog : Window
    {
        public InputDialog()
        {
            InitializeComponent();
            Loaded += InputDialog_Loaded;
        }

        private void InputDialog_Loaded(object sender, RoutedEventArgs e)
        {
            Topmost = true;
        }

        /// <summary>
        /// Chaining to this() runs InitializeComponent first, so the label and text box exist
        /// before they are filled.
        /// </summary>
        public InputDialog(string question, string def = "") : this()
        {
            lblQuestion.Content = question;
            txtAnswer.Text = def;
        }

        private void btnDialogOk_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Selecting everything before focusing means the first keystroke replaces the default
            // text instead of appending to it.
            txtAnswer.SelectAll();
            txtAnswer.Focus();
        }

        public string Answer
        {
            get { return txtAnswer.Text; }
        }

    }
}
