/*
 * Bundles the file, folder, input, message box, job dialog and window services behind one
 * interface.
 */
namespace RENRIVAN.UIBase
{
    public interface IUIServices
    {
        IFileDialogService FileDialogs { get; }
        IFolderDialogService FolderDialogs { get; }
        IInputDialogService InputDialogs { get; }
        IMessageBoxService MessageBoxes { get; }
        IJobDialogService JobDialogs { get; }
        IWindowService Windows { get; }
    }
}
