// Stand-in for Microsoft.WindowsAPICodePack.Dialogs (Windows API Code Pack), which no package
// registry serves here: the members ConfigWindow calls, handing the work on to WPF's own
// Microsoft.Win32 OpenFileDialog, OpenFolderDialog and SaveFileDialog.
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonFileDialogFilter
    {
        public string DisplayName { get; }
        public string ExtensionList { get; }

        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            ExtensionList = extensionList;
        }
    }

    public abstract class CommonFileDialog
    {
        public Collection<CommonFileDialogFilter> Filters { get; } = new Collection<CommonFileDialogFilter>();
        public bool EnsurePathExists { get; set; }
        public bool EnsureValidNames { get; set; }
        public string Title { get; set; }
        public string FileName { get; protected set; }

        public abstract CommonFileDialogResult ShowDialog();

        /// <summary>
        /// Shows a WPF file dialog set up from this one, and takes its file name when confirmed.
        /// </summary>
        protected CommonFileDialogResult Show(FileDialog dlg)
        {
            dlg.Filter = string.Join("|", Filters.Select(f => f.DisplayName + "|" + f.ExtensionList));
            dlg.CheckPathExists = EnsurePathExists;
            dlg.ValidateNames = EnsureValidNames;
            dlg.Title = Title;
            if (dlg.ShowDialog() != true)
            {
                return CommonFileDialogResult.Cancel;
            }
            // With Multiselect on, WPF's FileName is only the first chosen path, and this stub
            // keeps no FileNames list like the Code Pack's CommonOpenFileDialog, so any further
            // selections are lost.
            FileName = dlg.FileName;
            return CommonFileDialogResult.Ok;
        }
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }

        public override CommonFileDialogResult ShowDialog()
        {
            if (!IsFolderPicker)
            {
                return Show(new OpenFileDialog { Multiselect = Multiselect });
            }
            OpenFolderDialog dlg = new OpenFolderDialog { Title = Title, Multiselect = Multiselect };
            if (dlg.ShowDialog() != true)
            {
                return CommonFileDialogResult.Cancel;
            }
            FileName = dlg.FolderName;
            return CommonFileDialogResult.Ok;
        }
    }

    public class CommonSaveFileDialog : CommonFileDialog
    {
        public string DefaultFileName { get; set; }

        public override CommonFileDialogResult ShowDialog()
        {
            return Show(new SaveFileDialog { FileName = DefaultFileName });
        }
    }
}
