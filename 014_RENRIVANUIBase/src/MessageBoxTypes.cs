namespace RENRIVAN.UIBase
{
    /// <summary>
    /// Result of a message box shown with the MessageOptions overloads.
    /// </summary>
    public enum MessageResult
    {
        /// <summary>
        /// Returned if the message box is closed without an actual button being pressed.
        /// </summary>
        None,
        /// <summary>
        /// Returned if "OK" is the selected option.
        /// </summary>
        OK,
        /// <summary>
        /// Returned if "Yes" is the selected option.
        /// </summary>
        Yes,
        /// <summary>
        /// Returned if "No" is the selected option.
        /// </summary>
        No,
        /// <summary>
        /// Returned if "Cancel" is the selected option.
        /// </summary>
        Cancel,
        /// <summary>
        /// Returned if "Continue" is the selected option.
        /// </summary>
        Continue,
        /// <summary>
        /// Returned if "Close" is the selected option.
        /// </summary>
        Close,
        /// <summary>
        /// The same as OK.
        /// </summary>
        Ok = OK,
    }

    /// <summary>
    /// Button sets available for a message box.
    /// </summary>
    public enum MessageOptions
    {
        /// <summary>
        /// Display just "OK".
        /// </summary>
        OK,
        /// <summary>
        /// Display just "Cancel".
        /// </summary>
        Cancel,
        /// <summary>
        /// Display "OK" and "Cancel".
        /// </summary>
        OkCancel,
        /// <summary>
        /// Display "Yes" and "No".
        /// </summary>
        YesNo,
        /// <summary>
        /// Display "Yes", "No" and "Cancel".
        /// </summary>
        YesNoCancel,
        /// <summary>
        /// Display "Continue" and "Close".
        /// </summary>
        ContinueClose,
        /// <summary>
        /// The same as OkCancel.
        /// </summary>
        OKCancel = OkCancel,
    }

    /// <summary>
    /// Predefined message box icons. The numeric values are explicit and should be kept stable.
    /// </summary>
    public enum MessageIcon
    {
        /// <summary>
        /// Display no icon.
        /// </summary>
        None = 0,
        /// <summary>
        /// Display a question mark icon.
        /// </summary>
        Question = 1,
        /// <summary>
        /// Display an information icon.
        /// </summary>
        Information = 2,
        /// <summary>
        /// Display an exclamation mark icon.
        /// </summary>
        Exclamation = 3,
        /// <summary>
        /// Display a warning icon.
        /// </summary>
        Warning = 4,
        /// <summary>
        /// Display an error icon.
        /// </summary>
        Error = 5,
        /// <summary>
        /// Display the icon of an error the application cannot continue after.
        /// </summary>
        FatalError = 6,
        /// <summary>
        /// Display the icon of a successful operation.
        /// </summary>
        Ok = 7,
        /// <summary>
        /// Display the icon of an unknown condition.
        /// </summary>
        Unknown = 8,
        /// <summary>
        /// The same as Information.
        /// </summary>
        Info = Information,
        /// <summary>
        /// The same as Error.
        /// </summary>
        Stop = Error,
    }
}
