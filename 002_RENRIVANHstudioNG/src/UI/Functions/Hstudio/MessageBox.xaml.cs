/*
 * A simple modal message window showing a title and text. OK closes it with true; Cancel, made
 * visible by SetSelectionMode, closes it with false. On load it places itself relative to the
 * first screen, and becoming hidden closes it with a false result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
  /// <summary>
  /// Interaktionslogik für MessageBox.xaml
  /// </summary>
  public partial class MessageBox : Window
  {
    private void DebugPrint(string text)
    {
    }

    public MessageBox(string title, string message)
    {
      this.InitializeComponent();
      if (title == null)
      {
        title = "";
      }
      else
      {
        this.Title = title;
      }
      if (message == null)
      {
        this.txtMessage.Text = "";
      }
      else
      {
        this.txtMessage.Text = message;
      }
    }

    public void SetSelectionMode()
    {
      // Turns the box into a two-way choice, so the caller can tell OK from Cancel by the
      // ShowDialog result.
      this.btnCancel.Visibility = Visibility.Visible;
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
      this.DialogResult = true;
      this.Close();
    }

    private void btnCancel_Click(object sender, RoutedEventArgs e)
    {
      this.DialogResult = false;
      this.Close();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // Uses the first entry of AllScreens; with bounds of 1920 by 1080 at the origin the window's
      // top-left corner goes to Left 576, Top 324.
      int left = System.Windows.Forms.Screen.AllScreens.ElementAt(0).Bounds.Left;
      int top = System.Windows.Forms.Screen.AllScreens.ElementAt(0).Bounds.Top;
      int height = System.Windows.Forms.Screen.AllScreens.ElementAt(0).Bounds.Height;
      int width = System.Windows.Forms.Screen.AllScreens.ElementAt(0).Bounds.Width;
      this.Left = left + width * 0.3;
      this.Top = top + height * 0.3;
    }

    private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // Closing on hide with a false result lets a caller waiting on ShowDialog get an answer
      // instead of a window that is hidden but still modal.
      if (this != null && this.Visibility == Visibility.Hidden)
      {
        this.DialogResult = false;
        this.Close();
      }
    }
  }
}
