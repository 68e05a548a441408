using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.UIBase
{
    /// <summary>
    /// The string overloads return the text of the pressed button, with custom labels for accept,
    /// reject and cancel. The others return a MessageResult.
    /// </summary>
    public interface IMessageBoxService
    {
        string Show(string title, string message, string details, MessageIcon icon, string accept, string reject, string cancel, string @default, object ownerVM = null);
        string Show(string title, string message, string details, ImageSource icon, string accept, string reject, string cancel, string @default, object ownerVM = null);
        string Show(string title, string message, string details, FrameworkElement icon, string accept, string reject, string cancel, string @default, object ownerVM = null);
        MessageResult Show(string title, string message, string details, object ownerVM = null);
        MessageResult Show(string title, string message, string details, MessageIcon icon, object ownerVM = null);
        MessageResult Show(string title, string message, string details, ImageSource icon, object ownerVM = null);
        MessageResult Show(string title, string message, string details, FrameworkElement icon, object ownerVM = null);
        MessageResult Show(string title, string message, string details, MessageOptions option, MessageResult defaultOption, object ownerVM = null);
        MessageResult Show(string title, string message, string details, MessageIcon icon, MessageOptions option, MessageResult defaultOption, object ownerVM = null);
        MessageResult Show(string title, string message, string details, ImageSource icon, MessageOptions option, MessageResult defaultOption, object ownerVM = null);
        MessageResult Show(string title, string message, string details, FrameworkElement icon, MessageOptions option, MessageResult defaultOption, object ownerVM = null);
        /// <summary>
        /// Takes no ownerVM, unlike the other overloads.
        /// </summary>
        string ShowSystemMessage(string title, string message, string details, MessageIcon icon, string accept, string reject, string cancel, string @default);
    }
}
