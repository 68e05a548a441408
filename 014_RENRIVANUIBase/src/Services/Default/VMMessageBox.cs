/*
 * Message box view model adding a details text to the generic dialog.
 */
namespace RENRIVAN.UIBase.Services.Default
{
    public class VMMessageBox : VMGenericDialog
    {
        public string MessageDetails { get; set; }
    }
}
