/*
 * Shows the common folder, open and save dialogs and returns the chosen path, or null when the
 * user does not confirm. Each method configures a dialog from its arguments and resolves an owner
 * window: first from the given view model, then the active window, then the application's main
 * window. It shows the dialog modal to that owner, or with no owner if none is found. Filters
 * arrive as "description|pattern" strings. The save path also derives a default extension from the
 * default name and, after the dialog closes, appends the selected filter's extension to a name
 * typed without a valid one.
 */
using Microsoft.WindowsAPICodePack.Dialogs;
using RENRIVAN.UIBase.Services.Default;
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.UIBase.Services.Default
{
    public class FileAndFolderServices : IFolderDialogService, IFileDialogService
    {
        /// <summary>
        /// Passed as DefaultDirectory to every dialog, for use when InitialDirectory is not set.
        /// </summary>
        const string DefaultDirectory = "::{20D04FE0-3AEA-1069-A2D8-08002B30309D}";

        WindowService mWindowService;

        public FileAndFolderServices(WindowService windowService)
        {
            mWindowService = windowService;
        }

        /// <summary>
        /// Returns the selected folder's path from FileName; a null title keeps the dialog's own
        /// title.
        /// </summary>
        string IFolderDialogService.ShowDialog(string title, string initialDirectory, object ownerVM)
        {
            var dlg = new CommonOpenFileDialog();
            if (title != null)
                dlg.Title = title;
            dlg.AddToMostRecentlyUsedList = true;
            dlg.IsFolderPicker = true;
            dlg.InitialDirectory = initialDirectory;
            dlg.EnsurePathExists = true;
            dlg.DefaultDirectory = DefaultDirectory;

            Window owner = null;
            // The lookup passes each window's view model to the predicate and keeps the one that
            // equals ownerVM.
            if (ownerVM != null)
                owner = mWindowService.GetWindow((vm) => { return (vm == ownerVM); });
            if (owner == null)
                owner = mWindowService.GetActiveWindow();
            if (owner == null)
                owner = Application.Current.MainWindow;

            if (owner != null)
            {
                if (dlg.ShowDialog(owner) == CommonFileDialogResult.Ok)
                    return dlg.FileName;
            }
            else
            {
                if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
                    return dlg.FileName;
            }

            return null;
        }

        public string ShowOpenDialog(string title, string initialDirectory, string defaultname, string[] filters, object ownerVM)
        {
            var dlg = new CommonOpenFileDialog();
            if (title != null)
                dlg.Title = title;
            dlg.AddToMostRecentlyUsedList = true;
            dlg.InitialDirectory = initialDirectory;
            dlg.EnsurePathExists = true;
            dlg.EnsureFileExists = true;
            dlg.EnsureValidNames = true;
            dlg.DefaultFileName = defaultname;

            // Each filter is split at '|': "Images|*.png;*.jpg" gives the description "Images" and
            // the pattern "*.png;*.jpg"; any text after a second '|' is ignored.
            if (filters != null)
            {
                foreach (var item in filters)
                {
                    try
                    {
                        var descriptionAndExtension = item.Split(new char[] { '|' });
                        var description = descriptionAndExtension[0];
                        var extension = descriptionAndExtension[1];

                        dlg.Filters.Add(new CommonFileDialogFilter(description, extension));
                    }
                    catch
                    {
                        throw new ArgumentException("Malformed extension specification");
                    }
                }
            }

            dlg.DefaultDirectory = DefaultDirectory;

            Window owner = null;
            if (ownerVM != null)
                owner = mWindowService.GetWindow((vm) => { return (vm == ownerVM); });
            if (owner == null)
                owner = mWindowService.GetActiveWindow();
            if (owner == null)
                owner = Application.Current.MainWindow;

            if (owner != null)
            {
                if (dlg.ShowDialog(owner) == CommonFileDialogResult.Ok)
                    return dlg.FileName;
            }
            else
            {
                if (dlg.ShowDialog() == CommonFileDialogResult.Ok)
                    return dlg.FileName;
            }

            return null;
        }

        public string ShowSaveDialog(string title, string initialDirectory, string defaultname, string[] filters, string defaultExtension, object ownerVM)
        {
            var dlg = new CommonSaveFileDialog();
            if (title != null)
                dlg.Title = title;
            dlg.AddToMostRecentlyUsedList = true;
            dlg.InitialDirectory = initialDirectory;
            dlg.EnsurePathExists = true;
            dlg.EnsureValidNames = true;
            dlg.OverwritePrompt = true;
            dlg.DefaultFileName = defaultname;

            // Holds the default name's extension without the dot, e.g. "report.CSV" gives "CSV"; a
            // name without an extension gives an empty string.
            string defaultExtensionFromFilename = null;
            if (!string.IsNullOrWhiteSpace(defaultname))
            {
                defaultExtensionFromFilename = Path.GetExtension(defaultname);
                if (defaultExtensionFromFilename != null && defaultExtensionFromFilename.StartsWith("."))
                    defaultExtensionFromFilename = defaultExtensionFromFilename.Substring(1);
            }

            if (filters != null)
            {
                foreach (var item in filters)
                {
                    try
                    {
                        var descriptionAndExtension = item.Split(new char[] { '|' });
                        var description = descriptionAndExtension[0];
                        var extension = descriptionAndExtension[1];

                        // Substring(2) drops the leading "*." of the pattern. With default name
                        // "report.CSV" and filter "Data|*.csv", "csv" matches "CSV" ignoring case,
                        // so the caller's defaultExtension is replaced by "CSV". A pattern shorter
                        // than two characters throws and becomes ArgumentException.
                        if (extension.Substring(2).Equals(defaultExtensionFromFilename, StringComparison.InvariantCultureIgnoreCase))
                            defaultExtension = defaultExtensionFromFilename;

                        dlg.Filters.Add(new CommonFileDialogFilter(description, extension));
                    }
                    catch
                    {
                        throw new ArgumentException("Malformed extension specification");
                    }
                }
            }
            dlg.DefaultExtension = defaultExtension;


            dlg.DefaultDirectory = DefaultDirectory;

            Window owner = null;
            if (ownerVM != null)
                owner = mWindowService.GetWindow((vm) => { return (vm == ownerVM); });
            if (owner == null)
                owner = mWindowService.GetActiveWindow();
            if (owner == null)
                owner = Application.Current.MainWindow;

            // Both branches below overwrite this, so the initial value is never returned.
            CommonFileDialogResult result = CommonFileDialogResult.Cancel;
            if (owner != null)
                result = dlg.ShowDialog(owner);
            else
                result = dlg.ShowDialog();

            if (result == CommonFileDialogResult.Ok)
            {
                // Takes the name of the chosen shell item so the extension check below works on
                // the name alone; if it yields no name, the dialog's FileName is returned as is.
                var selectedFilename = dlg.FileAsShellObject?.Name;
                if (selectedFilename != null)
                {
                    // Appends only when filters exist, the name matches none of them and the
                    // selected filter index lies in 1..filters.Length; the code treats that index
                    // as one-based and subtracts one before reading the filter.
                    if (filters != null && !ValidExtension(selectedFilename, filters) && (dlg.SelectedFileTypeIndex > 0 && dlg.SelectedFileTypeIndex <= filters.Count()))
                    {
                        // Appends the first extension of the selected filter, e.g. "Data|*.csv" gives ".csv"
                        // added to "report". A wildcard extension such as ".*" is not appended.
                        var filterExtension = GetExtensionStringFromFilterString(filters.ElementAt(dlg.SelectedFileTypeIndex - 1).ToString()).Split(';')[0].Trim();
                        if (!filterExtension.Contains("*"))
                            selectedFilename = selectedFilename + filterExtension;
                    }

                    // Rebuilds the full path from the directory of FileName and the possibly
                    // extended name.
                    return Path.Combine(Path.GetDirectoryName(dlg.FileName), selectedFilename);
                }
                else
                {
                    return dlg.FileName;
                }
            }
            else
                return null;
        }

        /// <summary>
        /// Compares the file's extension, dot included and case-sensitive, with each ';'-separated
        /// pattern in each filter's text after "|*". Any malformed filter throws.
        /// </summary>
        bool ValidExtension(string filename, string[] filters)
        {
            // Path.GetExtension returns an empty string for a name without an extension, which
            // matches only a pattern that is empty after trimming, such as the one from "Any|*".
            string ext = Path.GetExtension(filename);

            for (int i = 0; i < filters.Count(); i++)
            {
                // "Pictures|*.jpg;*.png" yields ".jpg;*.png", split into ".jpg" and "*.png";
                // trimming whitespace and the leading '*' leaves ".jpg" and ".png".
                foreach (var pattern in GetFilterExtension(filters[i]).Split(';'))
                {
                    if (pattern.Trim().TrimStart('*').Equals(ext))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the text after the single "|*" separator, e.g. "Data|*.csv" gives ".csv"; zero
        /// or several separators throw ArgumentException.
        /// </summary>
        string GetFilterExtension(string filter)
        {
            const string separator = "|*";
            string[] splitFilter = filter.Split(new string[] { separator }, StringSplitOptions.None);

            if (splitFilter.Count() != 2)
                throw new ArgumentException("Filter-string does not contain one and only one '|*'");

            return splitFilter[1];
        }

        /// <summary>
        /// Same split as GetFilterExtension; the save path takes the first ';' part of the result
        /// as the extension to append.
        /// </summary>
        string GetExtensionStringFromFilterString(string filterString)
        {
            const string separator = "|*";
            string[] splitFilterString = filterString.Split(new string[] { separator }, StringSplitOptions.None);

            if (splitFilterString.Count() != 2)
                throw new ArgumentException("Filter-string does not contain one and only one '|*'");

            return splitFilterString[1];
        }
    }
}
