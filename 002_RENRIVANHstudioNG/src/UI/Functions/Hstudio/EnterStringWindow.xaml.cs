/*
 * A modal dialog that asks for a non-empty string. The OK button is enabled only while the text
 * box has text; OK stores the text and closes with true, Cancel stores an empty string and closes
 * with false, and the caller reads the result through GetName after ShowDialog returns.
 */
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
  /// <summary>
  /// Interaktionslogik für EnterStringWindow.xaml
  /// </summary>
  public partial class EnterStringWindow : Window
  {
    private string newName;

    private void DebugPrint(string text)
    {
    }

    public EnterStringWindow()
    {
      InitializeComponent();
    }
    /// <summary>
    /// Returns null if the window was closed some other way, such as the title bar, because newName
    /// is then never assigned.
    /// </summary>
    public string GetName()
    {
      return newName;
    }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtNew.Focus();
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // An empty entry keeps the dialog open and shows this namespace's own MessageBox
            // window rather than the System.Windows one.
            if (txtNew.Text == "")
            {
                MessageBox msg = new MessageBox(null, "You must enter a name!");
                msg.ShowDialog();
                txtNew.Text = "";
            }
            else
            {
                newName = txtNew.Text;
                this.DialogResult = true;   
                this.Close();
            }

        }

        private void txtNew_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtNew.Text != "")
            {
                this.btnOk.IsEnabled = true;
            }
            else
            {
                this.btnOk.IsEnabled = false;
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            newName = "";
            this.DialogResult = false;
            this.Close();
        }

        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
           
        }
    }
}
