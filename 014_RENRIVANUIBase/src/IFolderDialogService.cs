/*
 * Declares a folder picker returning a string, with all arguments optional.
 */
namespace RENRIVAN.UIBase
{
    public interface IFolderDialogService
    {
        string ShowDialog(string title = null, string initialDirectory = null, object ownerVM = null);
    }
}
