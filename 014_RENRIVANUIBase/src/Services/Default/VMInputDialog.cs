/*
 * Input dialog view model whose Validation returns null for valid text or an error, reported
 * through IDataErrorInfo.
 */
using System;
using System.ComponentModel;

namespace RENRIVAN.UIBase.Services.Default
{
    public class VMInputDialog : VMGenericDialog, IDataErrorInfo
    {
        public Func<string, string> Validation { get; set; }

        private string mValueError;
        private string mValue;
        public string Value
        {
            get => mValue;
            set
            {
                if (mValue != value)
                {
                    mValue = value;
                    // Runs only on a real change, so setting the same text keeps the old error.
                    mValueError = Validation?.Invoke(Value);
                    NotifyPropertyChanged(nameof(Value));
                }
            }
        }

        public string this[string columnName] => columnName == nameof(Value) ? mValueError : null;

        public string Error => string.Empty;

        /// <summary>
        /// Validates afresh, since mValueError is stale if Validation was assigned after Value.
        /// </summary>
        protected override bool CanAccept() => Validation?.Invoke(Value) == null;
    }
}
