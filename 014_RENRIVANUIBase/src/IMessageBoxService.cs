/*
 * Declares message boxes in two families: overloads taking accept, reject, cancel and default
 * texts that return a string, and overloads taking MessageOptions that return a MessageResult. The
 * icon may be a MessageIcon, an ImageSource or any FrameworkElement.
 */
using System.Windows;
using System.Windows.Media;

namespace RENRIVAN.UIBase
{
    public interface IMessageBoxService
    {
        string Show(string title, string message, string details, MessageIcon icon, string accept, string reject, string cancel, string @default, object ownerVM = null);
        string Show(string title, string message, string details, ImageSource icon, string accept, string reject, string cancel, string @default, object ownerVM = null);
        string Show(string title, string message, string details, FrameworkElement icon, string accept, string reject, string cancel, string @default, object ownerVM = null);
        /// <summary>
        /// Passing an ImageSource or FrameworkElement as the fourth argument binds to the icon
        /// overloads below instead, because those types are more specific than object.
        /// </summary>
        MessageResult Show(string title, string message, string details, object owner);
        MessageResult Show(string title, string message, string details, MessageIcon icon, object owner);
        MessageResult Show(string title, string message, string details, ImageSource icon, object ownerVM = null);
        MessageResult Show(string title, string message, string details, FrameworkElement icon, object ownerVM = null);
        /// <summary>
        /// A positional call with options fourth binds here, since the named-argument overload
        /// expects an icon in that place.
        /// </summary>
        MessageResult Show(string title, string message, string details, MessageOptions option, MessageResult defaultOption, object ownerVM = null);
        /// <summary>
        /// Every argument after the message may be left out or named, e.g.
        /// Show(title, message, icon: MessageIcon.Warning, options: MessageOptions.OkCancel).
        /// </summary>
        MessageResult Show(string title, string message, string details = null, MessageIcon icon = MessageIcon.None, MessageOptions options = MessageOptions.OK, MessageResult defaultResult = MessageResult.OK, object owner = null);
        MessageResult Show(string title, string message, string details, ImageSource icon, MessageOptions option, MessageResult defaultOption, object ownerVM = null);
        MessageResult Show(string title, string message, string details, FrameworkElement icon, MessageOptions option, MessageResult defaultOption, object ownerVM = null);
        /// <summary>
        /// Unlike every Show overload, takes no owner argument.
        /// </summary>
        string ShowSystemMessage(string title, string message, string details, MessageIcon icon, string accept, string reject, string cancel, string @default);
    }
}
