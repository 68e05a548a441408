using System;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.HAL.M4;
using RENRIVAN.M4HardwareTool.Models;
using RENRIVAN.UIBase;

namespace RENRIVAN.M4HardwareTool.UI
{
    /// <summary>
    /// Looks for an M4 and opens and initializes the first one found. RunAsync ends when that is
    /// done, or when it is cancelled before an M4 was found.
    /// </summary>
    public class VMInstrumentFinder : VMBase
    {
        private IHardwareM4 mInstrument;
        private string mError;

        /// <summary>
        /// The M4 found, or null while none was found.
        /// </summary>
        public IHardwareM4 Instrument
        {
            get { return mInstrument; }
            private set { SetProperty(ref mInstrument, value); }
        }

        /// <summary>
        /// Why the M4 found could not be opened or initialized.
        /// </summary>
        public string Error
        {
            get { return mError; }
            private set
            {
                if (SetProperty(ref mError, value))
                    NotifyPropertyChanged(nameof(HasError));
            }
        }

        public bool HasError => !string.IsNullOrEmpty(Error);

        public async Task RunAsync(CancellationToken cancel)
        {
            var found = new TaskCompletionSource<IHardwareM4>();
            var lookup = new InstrumentLookup();
            lookup.Connected += m4 => found.TrySetResult(m4);

            using (var lookupCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                Task lookupTask = lookup.RunAsync(lookupCancellation.Token);
                await Task.WhenAny(found.Task, lookupTask);

                // One M4 is all the tool works with, so the search ends with the first.
                lookupCancellation.Cancel();
                try
                {
                    await lookupTask;
                }
                catch (OperationCanceledException)
                {
                }
            }

            if (found.Task.IsCompleted)
            {
                Instrument = found.Task.Result;
                await OpenAsync(Instrument, cancel);
            }
        }

        private async Task OpenAsync(IHardwareM4 m4, CancellationToken cancel)
        {
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            try
            {
                if (await Task.Run(() => m4.Open(cancel, context)))
                    await m4.InitializeAsync(cancel);
                else
                    Error = "The instrument could not be opened.";
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Error = "The instrument could not be initialized: " + e.Message;
            }
        }
    }
}
