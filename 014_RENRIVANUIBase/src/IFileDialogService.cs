/*
 * Declares open and save file dialogs that return a string; every argument, including the owning
 * view model, is optional.
 */
namespace RENRIVAN.UIBase
{
    public interface IFileDialogService
    {
        string ShowOpenDialog(string title = null, string initialDirectory = null, string defaultname = null, string[] filters = null, object ownerVM = null);
        string ShowSaveDialog(string title = null, string initialDirectory = null, string defaultname = null, string[] filters = null, string defaultExtension = null, object ownerVM = null);
    }
}
