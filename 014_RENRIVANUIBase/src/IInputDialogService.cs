/*
 * Declares text input dialogs, optionally with an initial value and a validator.
 */
using System;

namespace RENRIVAN.UIBase
{
    public interface IInputDialogService
    {
        string Show(string title, string message, object ownerVM = null);
        string Show(string title, string message, string initialValue, object ownerVM = null);
        /// <summary>
        /// The validator returns null for acceptable text, otherwise an error message.
        /// </summary>
        string Show(string title, string message, string initialValue, Func<string, string> validation, object ownerVM = null);
    }
}
