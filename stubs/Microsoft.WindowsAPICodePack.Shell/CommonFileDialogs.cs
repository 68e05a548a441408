// Stand-in for the common file dialogs of the Windows API Code Pack (Microsoft.WindowsAPICodePack.Shell):
// only the members RENRIVAN.UIBase calls. The dialogs are the framework's own: the WPF open and save
// dialogs, and the Windows Forms folder browser for folder picking.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using Microsoft.WindowsAPICodePack.Shell;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel,
    }

    /// <summary>
    /// One file type of a dialog: a description and its extension pattern, e.g. "*.csv".
    /// </summary>
    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            ExtensionList = extensionList;
        }

        public string DisplayName { get; }
        public string ExtensionList { get; }
    }

    public class CommonFileDialogFilterCollection : Collection<CommonFileDialogFilter>
    {
    }

    public abstract class CommonFileDialog
    {
        public string Title { get; set; }
        public bool AddToMostRecentlyUsedList { get; set; }
        public string InitialDirectory { get; set; }
        /// <summary>
        /// Used when InitialDirectory is not set, if it names an existing folder.
        /// </summary>
        public string DefaultDirectory { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureFileExists { get; set; }
        public bool EnsureValidNames { get; set; }
        public string DefaultFileName { get; set; }
        public string DefaultExtension { get; set; }
        public CommonFileDialogFilterCollection Filters { get; } = new CommonFileDialogFilterCollection();
        /// <summary>
        /// The chosen path, once ShowDialog returned Ok.
        /// </summary>
        public string FileName { get; protected set; }
        /// <summary>
        /// One-based index of the file type chosen in the dialog.
        /// </summary>
        public int SelectedFileTypeIndex { get; protected set; }

        public CommonFileDialogResult ShowDialog()
        {
            return ShowDialog(null);
        }

        public abstract CommonFileDialogResult ShowDialog(Window ownerWindow);

        /// <summary>
        /// Sets the options the WPF open and save dialogs share, shows the dialog and takes over
        /// the chosen file.
        /// </summary>
        protected CommonFileDialogResult ShowFileDialog(Microsoft.Win32.FileDialog dialog, Window ownerWindow)
        {
            if (Title != null)
                dialog.Title = Title;
            var directory = !string.IsNullOrEmpty(InitialDirectory) ? InitialDirectory : DefaultDirectory;
            if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                dialog.InitialDirectory = directory;
            dialog.CheckPathExists = EnsurePathExists;
            dialog.CheckFileExists = EnsureFileExists;
            dialog.ValidateNames = EnsureValidNames;
            dialog.FileName = DefaultFileName ?? string.Empty;
            dialog.DefaultExt = DefaultExtension ?? string.Empty;
            dialog.AddExtension = true;
            dialog.Filter = string.Join("|", Filters.Select(f => f.DisplayName + "|" + f.ExtensionList));

            var accepted = (ownerWindow != null) ? dialog.ShowDialog(ownerWindow) : dialog.ShowDialog();
            if (accepted != true)
                return CommonFileDialogResult.Cancel;

            FileName = dialog.FileName;
            SelectedFileTypeIndex = dialog.FilterIndex;
            return CommonFileDialogResult.Ok;
        }
    }

    public class CommonOpenFileDialog : CommonFileDialog
    {
        public bool IsFolderPicker { get; set; }

        public override CommonFileDialogResult ShowDialog(Window ownerWindow)
        {
            if (!IsFolderPicker)
                return ShowFileDialog(new Microsoft.Win32.OpenFileDialog(), ownerWindow);

            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                if (Title != null)
                    dialog.Description = Title;
                if (!string.IsNullOrEmpty(InitialDirectory))
                    dialog.SelectedPath = InitialDirectory;

                var result = (ownerWindow != null)
                    ? dialog.ShowDialog(new WindowHandle(new WindowInteropHelper(ownerWindow).Handle))
                    : dialog.ShowDialog();
                if (result != System.Windows.Forms.DialogResult.OK)
                    return CommonFileDialogResult.Cancel;

                FileName = dialog.SelectedPath;
                return CommonFileDialogResult.Ok;
            }
        }

        private class WindowHandle : System.Windows.Forms.IWin32Window
        {
            public WindowHandle(IntPtr handle)
            {
                Handle = handle;
            }

            public IntPtr Handle { get; }
        }
    }

    public class CommonSaveFileDialog : CommonFileDialog
    {
        public bool OverwritePrompt { get; set; }

        /// <summary>
        /// The chosen file as a shell item, or null before a file was chosen.
        /// </summary>
        public ShellObject FileAsShellObject => (FileName != null) ? new ShellObject(FileName) : null;

        public override CommonFileDialogResult ShowDialog(Window ownerWindow)
        {
            return ShowFileDialog(new Microsoft.Win32.SaveFileDialog { OverwritePrompt = OverwritePrompt }, ownerWindow);
        }
    }
}
