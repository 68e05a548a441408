/*
 * Code-behind for the generic dialog window. When it loads, it checks its VMGenericDialog data
 * context and gives at most one button the highlighted style. Each time the window is activated,
 * it moves keyboard focus to a TextBox named PART_TextInput.
 */
namespace RENRIVAN.UIBase.Metro
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using global::RENRIVAN.UIBase.Services.Default;

    public partial class GenericDialog : MahApps.Metro.Controls.MetroWindow
    {
        public GenericDialog()
        {
            this.InitializeComponent();

            this.Activated += this.HandleActivated;
            this.Loaded += this.HandleLoaded;
        }

        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is VMGenericDialog vmAlert)
            {
                // The checks run in order: accept, then reject, then cancel. If several flags are
                // true, only the first gets HighlightButtonStyle. Any other data context leaves
                // all buttons unchanged.
                if (vmAlert.IsAcceptDefault)
                    this.PART_AcceptButton.Style = this.FindResource("HighlightButtonStyle") as Style;

                else if (vmAlert.IsRejectDefault)
                    this.PART_RejectButton.Style = this.FindResource("HighlightButtonStyle") as Style;

                else if (vmAlert.IsCancelDefault)
                    this.PART_CancelButton.Style = this.FindResource("HighlightButtonStyle") as Style;
            }
        }

        private void HandleActivated(object sender, EventArgs e)
        {
            // This runs on every activation, so focus goes back to the input each time the window
            // is reactivated. If several boxes match, each is focused in turn and the last one
            // found keeps focus.
            foreach (var tb in RENRIVAN.WPFElements.VisualUtils.FindVisualChildren<TextBox>(this))
            {
                if (tb.Name == "PART_TextInput")
                {
                    tb.Focus();
                }
            }
        }
    }
}
