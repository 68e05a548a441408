/*
 * Asks the user for a single text value in a blocking OK/Cancel dialog built on ShowInternal, with
 * OK as the default button, and returns the entered text only when the dialog was accepted. The
 * shorter overloads pass null for the initial value and the validation.
 */
namespace RENRIVAN.UIBase.Services.Default
{
    using System;
    using System.Windows;

    public class InputDialogService : DialogServiceBase, IInputDialogService
    {
        public InputDialogService(WindowService ws, Func<MessageIcon, FrameworkElement> provideIcon) : base(ws, provideIcon)
        {
        }

        public string Show(string title, string message, object ownerVM)
        {
            return Show(title, message, null, null, ownerVM);
        }

        public string Show(string title, string message, string initialValue, object ownerVM)
        {
            return Show(title, message, initialValue, null, ownerVM);
        }

        public string Show(string title, string message, string initialValue, Func<string, string> validation, object ownerVM)
        {
            VMInputDialog vm = new VMInputDialog {
                Title = title,
                Message = message,
                Value = initialValue,
                Validation = validation
            };
            // No reject label is passed, so only OK and Cancel are shown; the returned label is
            // ignored, and vm.Accepted decides the result.
            ShowInternal(vm, ResultToString(MessageResult.OK), null, ResultToString(MessageResult.Cancel), ResultToString(MessageResult.OK), ownerVM);

            // Any outcome other than Accepted true, including null, returns null rather than the
            // edited text.
            if (vm.Accepted != true)
                return null;

            return vm.Value;
        }
    }
}
