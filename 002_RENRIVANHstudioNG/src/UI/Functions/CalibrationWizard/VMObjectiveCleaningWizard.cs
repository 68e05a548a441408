/*
 * Drives a two-step stage move for objective cleaning. The first command sends the stage to its
 * removal position. The second homes the stage and marks the instrument as needing calibration.
 * Both commands run MoveAsync, which keeps IsRunning true while it runs, so neither command can
 * start during a move, and it updates Status at each step. One shared cancellation source lets
 * Dispose stop a move in progress. A cancelled move leaves Status at its in-progress text and
 * shows no error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.CalibrationWizard
{
    /// <summary>
    /// Moves the stage to its removal position so the objective can be cleaned, and back home
    /// afterwards. The instrument then needs a new calibration.
    /// </summary>
    public class VMObjectiveCleaningWizard : VMView, IDisposable
    {
        private readonly IHoloMonitorM4 mInstrument;
        private readonly IUIServices mUIServices;
        /// <summary>
        /// Never replaced, so once Dispose has cancelled it, the token stays cancelled for any
        /// later move.
        /// </summary>
        private CancellationTokenSource mCancellation = new CancellationTokenSource();
        private bool mIsRunning;
        private bool mIsInCleaningPosition;
        private string mStatus = "Remove any vessel, then move the stage aside.";

        public bool IsRunning
        {
            get { return mIsRunning; }
            private set { SetProperty(ref mIsRunning, value); }
        }

        public bool IsInCleaningPosition
        {
            get { return mIsInCleaningPosition; }
            private set { SetProperty(ref mIsInCleaningPosition, value); }
        }

        public string Status
        {
            get { return mStatus; }
            private set { SetProperty(ref mStatus, value); }
        }

        /// <summary>
        /// Enabled only when no move runs, the stage is not already aside and the instrument has a
        /// motorized stage. After a successful move out, IsInCleaningPosition is true, so this
        /// command disables and FinishCleaningCommand enables.
        /// </summary>
        public ICommand MoveToCleaningPositionCommand => new RelayCommand(async p => await MoveAsync(true), p => !IsRunning && !IsInCleaningPosition && mInstrument.HasMotorizedStage);
        public ICommand FinishCleaningCommand => new RelayCommand(async p => await MoveAsync(false), p => !IsRunning && IsInCleaningPosition);

        public VMObjectiveCleaningWizard(IHoloMonitorM4 instrument, IUIServices uiServices)
        {
            mInstrument = instrument;
            mUIServices = uiServices;
            ViewTitle = "Objective cleaning - " + instrument.ProductName + " " + instrument.SerialNumber;
        }

        public void Dispose()
        {
            mCancellation.Cancel();
        }

        private async Task MoveAsync(bool toCleaningPosition)
        {
            // Set before the try so the finally can clear it on every path; while it is true, both
            // command predicates return false.
            IsRunning = true;
            try
            {
                var stage = mInstrument.GetStage();
                if (toCleaningPosition)
                {
                    Status = "Moving the stage...";
                    await stage.MoveToRemovalAsync(mCancellation.Token);
                    // Set only after the await completes, so a failed or cancelled move keeps the
                    // wizard in its previous state and the same command can be tried again.
                    IsInCleaningPosition = true;
                    Status = "Clean the objective, then finish.";
                }
                else
                {
                    Status = "Homing the stage...";
                    await stage.DoHomingAsync(mCancellation.Token);
                    IsInCleaningPosition = false;
                    // Raised only after homing succeeded. A failed homing leaves the flag
                    // untouched and IsInCleaningPosition true for another try.
                    mInstrument.NeedCalibrationFlag = true;
                    Status = "Cleaning finished. Calibrate the instrument before the next capture.";
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure leaves IsInCleaningPosition unchanged, so the failed command
                // becomes available again once the finally clears IsRunning.
                Status = "The stage could not be moved.";
                mUIServices.MessageBoxes.Show("Objective cleaning", "The stage could not be moved.", ex.Message, MessageIcon.Error, this);
            }
            finally
            {
                IsRunning = false;
            }
        }
    }
}
