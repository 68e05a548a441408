using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// The save dialog of the Excel exports: asks for an .xlsx file.
    /// </summary>
    public class SaveExcelXLSXDialog
    {
        private readonly IFileDialogService mFileDialogs;

        public SaveExcelXLSXDialog(IFileDialogService fileDialogs)
        {
            mFileDialogs = fileDialogs;
        }

        /// <summary>
        /// Returns the chosen path, or null when the user cancels.
        /// </summary>
        public string Show(string defaultName, object ownerVM)
        {
            return mFileDialogs.ShowSaveDialog("Export to Excel", null, defaultName + ".xlsx", new[] { "Excel workbook|*.xlsx" }, ".xlsx", ownerVM);
        }
    }
}
