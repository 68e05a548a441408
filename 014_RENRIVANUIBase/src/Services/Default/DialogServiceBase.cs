/*
 * Shows a view model as a blocking, owner-modal window and maps its result back to a button label.
 * ShowInternal turns up to three label strings into button flags, texts and a default command. It
 * then calls ShowLikeDialog, which waits in a nested dispatcher loop until the window's task
 * completes, and returns the label that matches vm.Accepted. ResultToString and StringToResult
 * convert MessageResult values to and from those labels, so subclasses can use enum results over
 * the same string path.
 */
namespace RENRIVAN.UIBase.Services.Default
{
    using System;
    using System.Windows;
    using System.Windows.Threading;

    public abstract class DialogServiceBase
    {
        protected WindowService mWindowService;

        /// <summary>
        /// Maps a MessageIcon to the element that subclasses place in the dialog.
        /// </summary>
        protected Func<MessageIcon, FrameworkElement> mProvideIcon;

        protected DialogServiceBase(WindowService windowService, Func<MessageIcon, FrameworkElement> provideIcon)
        {
            mWindowService = windowService;
            mProvideIcon = provideIcon;
        }

        /// <summary>
        /// Must run on a thread with a dispatcher: PushFrame runs a nested message loop there, so
        /// the caller does not return until the window closes, while the UI keeps processing input.
        /// </summary>
        protected void ShowLikeDialog(VMGenericDialog vm, object ownerVM)
        {
            var showDialogTask = mWindowService.Show(vm, ownerVM,
                new WindowSettings {
                    DefaultOwner = WindowDefaultOwner.ActiveOrMainWindow,
                    Location = WindowStartupLocation.CenterOwner,
                    ModalMode = WindowModalMode.Owner,
                    ShowInTaskbar = true,
                    Topmost = false,
                    CanBeDefaultOwner = false
                });
            var frame = new DispatcherFrame();
            // The task from Show completes when the window closes; clearing Continue ends the
            // nested loop pushed below.
            showDialogTask.ContinueWith(_ => frame.Continue = false);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Returns the enum member's name, or null for None and any other value, so a null label
        /// means no button.
        /// </summary>
        protected string ResultToString(MessageResult result) {
            switch(result) {
                case MessageResult.OK: return nameof(MessageResult.OK);
                case MessageResult.Cancel: return nameof(MessageResult.Cancel);
                case MessageResult.Yes: return nameof(MessageResult.Yes);
                case MessageResult.No: return nameof(MessageResult.No);
                case MessageResult.Close: return nameof(MessageResult.Close);
                case MessageResult.Continue: return nameof(MessageResult.Continue);
                default: return null;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match; null or any other text gives None, so ResultToString
        /// followed by StringToResult round-trips every listed member.
        /// </summary>
        protected MessageResult StringToResult(string @string)
        {
            switch(@string) {
                case nameof(MessageResult.OK):          return MessageResult.OK;
                case nameof(MessageResult.Cancel):      return MessageResult.Cancel;
                case nameof(MessageResult.Yes):         return MessageResult.Yes;
                case nameof(MessageResult.No):          return MessageResult.No;
                case nameof(MessageResult.Close):       return MessageResult.Close;
                case nameof(MessageResult.Continue):    return MessageResult.Continue;
                default: return MessageResult.None;
            }

        }

        protected string ShowInternal(VMGenericDialog vm, string accept, string reject, string cancel, string @default, object ownerVM)
        {
            // A null, empty or whitespace label hides that button.
            vm.HasAccept = !string.IsNullOrWhiteSpace(accept);
            vm.HasReject = !string.IsNullOrWhiteSpace(reject);
            vm.HasCancel = !string.IsNullOrWhiteSpace(cancel);
            // The default is matched by string equality in accept, reject, cancel order. When two
            // labels are equal, e.g. accept and cancel both "OK", the accept command wins; a
            // default that matches no shown label leaves DefaultCommand unset.
            if (vm.HasAccept && @default == accept)
                vm.DefaultCommand = vm.AcceptCommand;
            else if (vm.HasReject && @default == reject)
                vm.DefaultCommand = vm.RejectCommand;
            else if (vm.HasCancel && @default == cancel)
                vm.DefaultCommand = vm.CancelCommand;

            vm.AcceptText = accept;
            vm.RejectText = reject;
            vm.CancelText = cancel;

            ShowLikeDialog(vm, ownerVM);

            // Accepted true gives the accept label, false the reject label and null the cancel
            // label, which is null when that button was not shown.
            if (vm.Accepted == true)
                return accept;
            else if (vm.Accepted == false)
                return reject;
            else
                return cancel;
        }
    }
}
