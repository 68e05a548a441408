using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Asks where a movie is saved. Each method returns the chosen path, or null when the dialog
    /// was cancelled.
    /// </summary>
    public class SaveMovieDialog
    {
        private readonly IFileDialogService mFileDialogs;

        public SaveMovieDialog(IFileDialogService fileDialogs)
        {
            mFileDialogs = fileDialogs;
        }

        /// <summary>
        /// Any of the formats the movie writer knows, the format chosen by the extension.
        /// </summary>
        public string Show(string suggestedName, object ownerVM)
        {
            return mFileDialogs.ShowSaveDialog("Save movie", null, suggestedName,
                new[] { "MPEG-4 movie|*.mp4", "Windows Media movie|*.wmv", "AVI movie|*.avi" }, ".mp4", ownerVM);
        }

        public string ShowMp4(string suggestedName, object ownerVM)
        {
            return mFileDialogs.ShowSaveDialog("Save movie", null, suggestedName, new[] { "MPEG-4 movie|*.mp4" }, ".mp4", ownerVM);
        }

        public string ShowWmv(string suggestedName, object ownerVM)
        {
            return mFileDialogs.ShowSaveDialog("Save movie", null, suggestedName, new[] { "Windows Media movie|*.wmv" }, ".wmv", ownerVM);
        }
    }
}
