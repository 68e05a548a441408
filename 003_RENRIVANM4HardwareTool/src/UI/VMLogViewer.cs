/*
 * Streams lines from a log reader into an observable list a view can bind to, and offers commands
 * to copy or clear that list. The constructor starts a follow loop tied to a cancellation token,
 * and Dispose cancels that token so the loop stops at its next check or through its exception
 * handler.
 */
using RENRIVAN.Common.Log;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace RENRIVAN.M4HardwareTool.UI
{
  public class VMLogViewer : VMBase, IDisposable
  {
    #region SETUP

    public ObservableCollection<string> LogEntries { get; }
    /// <summary>
    /// Each get builds a new command object.
    /// </summary>
    public ICommand CopyToClipboardCommand
    {
      get
      {
        return new RelayCommand
        (
        execute: (p) =>
        {

          // Each entry is followed by a newline, so the copied text ends with one.
          string allLogEntries = "";
          foreach (string logEntry in LogEntries)
          {
            allLogEntries += logEntry + System.Environment.NewLine;
          }

          Clipboard.SetText(allLogEntries);

        },
        image: new BitmapImage(new Uri("pack://application:,,,/Resources/Images/copy.png")),
        header: "Copy",
        tooltip: "Copy log contents to clipboard"
        );
      }
    }

    public ICommand ClearCommand
    {
      get
      {
        return new RelayCommand
        (
        execute: (p) => { LogEntries.Clear(); },
        image: new BitmapImage(new Uri("pack://application:,,,/Resources/Images/delete.png")),
        header: "Clear",
        tooltip: "Clear log contents"
        );
      }
    }
    #endregion //SETUP

    #region MEMBERS

    private ILogReader mLogReader;
    private CancellationTokenSource mCancellation = new CancellationTokenSource();
    #endregion MEMBERS

    #region METHODS
    public VMLogViewer(ILogReader reader)
    {
      mLogReader = reader;
      LogEntries = new ObservableCollection<string>();

      //Start asynchronous operation on the log
      FollowLogAsync(mCancellation.Token);
    }

    public void Dispose()
    {
      mCancellation.Cancel();
    }
    #endregion METHODS

    private async Task FollowLogAsync(CancellationToken cancel)
    {
      try
      {
        while (!cancel.IsCancellationRequested)
        {
          LogEntries.Add(await mLogReader.WaitAndReadLineAsync(cancel));
        }
      }
      catch (Exception e)
      {
        // Any exception, cancellation included, ends the loop and is only written to the console;
        // no further lines are added after that.
        Console.WriteLine("VMLogViewer: Follow log exiting: " + e.Message);
      }
    }
  }
}
