/*
 * Shows message boxes with caller-chosen button labels or with standard MessageOptions sets,
 * returning the chosen label or a MessageResult. The overloads differ only in how the icon
 * arrives: a MessageIcon passed through the icon provider, an ImageSource set as IconSource, or a
 * FrameworkElement set as Icon. The label overloads go straight to ShowInternal. The enum
 * overloads go through ShowWithResult, which turns the option set into enum-name labels and parses
 * the returned label back. ShowSystemMessage repeats the button setup but shows an ownerless box
 * centred on the screen.
 */
namespace RENRIVAN.UIBase.Services.Default
{
    using System;
    using System.Windows;
    using System.Windows.Media;

    public class MessageBoxService : DialogServiceBase, IMessageBoxService
    {
        public MessageBoxService(WindowService ws, Func<MessageIcon, FrameworkElement> provideIcon) : base(ws, provideIcon)
        {
        }

        public string Show(string title, string message, string details, MessageIcon icon, string accept, string reject, string cancel, string @default, object ownerVM)
        {
            VMMessageBox vm = new VMMessageBox {
                Title = title,
                Message = message,
                MessageDetails = details
            };
            vm.Icon = mProvideIcon(icon);
            return ShowInternal(vm, accept, reject, cancel, @default, ownerVM);
        }

        public string Show(string title, string message, string details, ImageSource icon, string accept, string reject, string cancel, string @default, object ownerVM)
        {
            VMMessageBox vm = new VMMessageBox {
                Title = title,
                Message = message,
                MessageDetails = details,
                IconSource = icon
            };
            return ShowInternal(vm, accept, reject, cancel, @default, ownerVM);
        }

        public string Show(string title, string message, string details, FrameworkElement icon, string accept, string reject, string cancel, string @default, object ownerVM)
        {
            VMMessageBox vm = new VMMessageBox {
                Title = title,
                Message = message,
                MessageDetails = details,
                Icon = icon
            };
            return ShowInternal(vm, accept, reject, cancel, @default, ownerVM);
        }

        /// <summary>
        /// These shortcuts use a single OK button that is also the default.
        /// </summary>
        public MessageResult Show(string title, string message, string details, object ownerVM)
        {
            return Show(title, message, details, MessageIcon.None, MessageOptions.OK, MessageResult.OK, ownerVM);
        }

        public MessageResult Show(string title, string message, string details, MessageIcon icon, object ownerVM)
        {
            return Show(title, message, details, icon, MessageOptions.OK, MessageResult.OK, ownerVM);
        }

        public MessageResult Show(string title, string message, string details, ImageSource icon, object ownerVM)
        {
            return Show(title, message, details, icon, MessageOptions.OK, MessageResult.OK, ownerVM);
        }

        public MessageResult Show(string title, string message, string details, FrameworkElement icon, object ownerVM)
        {
            return Show(title, message, details, icon, MessageOptions.OK, MessageResult.OK, ownerVM);
        }

        public MessageResult Show(string title, string message, string details, MessageOptions option, MessageResult @default, object ownerVM)
        {
            return Show(title, message, details, MessageIcon.None, option, @default, ownerVM);
        }

        public MessageResult Show(string title, string message, string details, MessageIcon icon, MessageOptions option, MessageResult @default, object ownerVM)
        {
            VMMessageBox vm = new VMMessageBox {
                Title = title,
                Message = message,
                MessageDetails = details
            };
            // The provider is also called for MessageIcon.None, which the shortcuts pass, so its
            // return value for None decides whether an icon appears.
            vm.Icon = mProvideIcon(icon);
            return ShowWithResult(vm, option, @default, ownerVM);
        }

        public MessageResult Show(string title, string message, string details, ImageSource icon, MessageOptions option, MessageResult @default, object ownerVM)
        {
            VMMessageBox vm = new VMMessageBox {
                Title = title,
                Message = message,
                MessageDetails = details,
                IconSource = icon
            };
            return ShowWithResult(vm, option, @default, ownerVM);
        }

        public MessageResult Show(string title, string message, string details, FrameworkElement icon, MessageOptions option, MessageResult @default, object ownerVM)
        {
            VMMessageBox vm = new VMMessageBox {
                Title = title,
                Message = message,
                MessageDetails = details,
                Icon = icon
            };
            return ShowWithResult(vm, option, @default, ownerVM);
        }

        /// <summary>
        /// Returns the accept, reject or cancel label in the same way as ShowInternal, with null
        /// for a button that was not given.
        /// </summary>
        public string ShowSystemMessage(string title, string message, string details, MessageIcon icon, string accept, string reject, string cancel, string @default)
        {
            VMMessageBox vm = new VMMessageBox {
                Title = title,
                Message = message,
                MessageDetails = details,
            };
            vm.Icon = mProvideIcon(icon);

            vm.HasAccept = !string.IsNullOrWhiteSpace(accept);
            vm.HasReject = !string.IsNullOrWhiteSpace(reject);
            vm.HasCancel = !string.IsNullOrWhiteSpace(cancel);
            if (vm.HasAccept && @default == accept)
                vm.DefaultCommand = vm.AcceptCommand;
            else if (vm.HasReject && @default == reject)
                vm.DefaultCommand = vm.RejectCommand;
            else if (vm.HasCancel && @default == cancel)
                vm.DefaultCommand = vm.CancelCommand;

            vm.AcceptText = accept;
            vm.RejectText = reject;
            vm.CancelText = cancel;

            // With no owner view model and DefaultOwner None, the box has no owner and is centred
            // on the screen; ModalMode is All rather than the Owner mode used by ShowLikeDialog.
            var showDialogTask = mWindowService.Show(vm, null,
                new WindowSettings {
                    DefaultOwner = WindowDefaultOwner.None,
                    Location = WindowStartupLocation.CenterScreen,
                    ModalMode = WindowModalMode.All,
                    ShowInTaskbar = true,
                    Topmost = false,
                    CanBeDefaultOwner = false
                });
            // Runs a nested dispatcher loop until the window's task completes, as ShowLikeDialog
            // does, so this must also be called on a dispatcher thread.
            var frame = new System.Windows.Threading.DispatcherFrame();
            showDialogTask.ContinueWith(_ => frame.Continue = false);
            System.Windows.Threading.Dispatcher.PushFrame(frame);

            if (vm.Accepted == true)
                return accept;
            else if (vm.Accepted == false)
                return reject;
            else
                return cancel;
        }

        MessageResult ShowWithResult(VMMessageBox vm, MessageOptions option, MessageResult @default, object ownerVM)
        {
            // Labels left null hide their buttons, so an option value not listed below shows no
            // buttons at all.
            string accept = null, reject = null, cancel = null;
            switch (option) {
                case MessageOptions.OK:
                    accept = ResultToString(MessageResult.OK);
                    break;
                case MessageOptions.Cancel:
                    cancel = ResultToString(MessageResult.Cancel);
                    break;
                case MessageOptions.OkCancel:
                    accept = ResultToString(MessageResult.OK);
                    cancel = ResultToString(MessageResult.Cancel);
                    break;
                case MessageOptions.YesNo:
                    accept = ResultToString(MessageResult.Yes);
                    reject = ResultToString(MessageResult.No);
                    break;
                case MessageOptions.YesNoCancel:
                    accept = ResultToString(MessageResult.Yes);
                    reject = ResultToString(MessageResult.No);
                    cancel = ResultToString(MessageResult.Cancel);
                    break;
                // Continue is the accept button and Close is the reject button.
                case MessageOptions.ContinueClose:
                    accept = ResultToString(MessageResult.Continue);
                    reject = ResultToString(MessageResult.Close);
                    break;
            }
            // The default becomes a label matched against the shown ones: YesNo with default
            // Cancel matches nothing, so no default command is set. A cancel outcome with no
            // cancel label, e.g. Accepted null under YesNo, returns null, which parses to
            // MessageResult.None.
            return StringToResult(ShowInternal(vm, accept, reject, cancel, ResultToString(@default), ownerVM));
        }
    }
}
