/*
 * Tracks hardware reported by a lookup and wraps M4 hardware in HoloMonitorM4 instruments, shown
 * through a read-only observable collection. RunLookupAsync subscribes to the connection and
 * disconnection streams on the caller's synchronization context and runs the lookup loop on the
 * thread pool. It waits for all three to end, then clears and disposes every instrument.
 * Connections are recorded first and become instruments only while delivery is enabled.
 * Disconnections remove the hardware and take its instrument offline.
 */
using RENRIVAN.HAL;
using RENRIVAN.HAL.M4;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.Common.Log;
using RENRIVAN.Capture.Reconstruction;

namespace RENRIVAN.Capture.Instrument
{
    /// <summary>
    /// Manages the collection of connected/disconnected instruments.
    /// </summary>
	public class InstrumentManager : IInstrumentList
	{
        #region Private Variables
        private IHardwareLookup<IInstrumentHardware> mLookup;
        private InstrumentLogs mInstrumentLogs;
        private IReconstructionFactory mReconstructionFactory;
        /// <summary>
        /// Every connected hardware is kept here, including hardware that has no instrument yet
        /// because delivery was disabled, it is not M4, or it was rejected as a duplicate.
        /// </summary>
        private List<IInstrumentHardware> mHardwares = new List<IInstrumentHardware>();
        private ObservableCollection<IHoloMonitor> mInstruments;
        /// <summary>
        /// Only a real change of IsDeliveryEnabled runs DeliverInstruments. Setting false adds
        /// nothing because DeliverInstruments checks the flag. Setting true wraps any hardware that
        /// connected in the meantime.
        /// </summary>
        private bool mIsDeliveryEnabled = true;
        #endregion

        #region Public Properties
        public ReadOnlyObservableCollection<IHoloMonitor> Instruments { get; }

        public bool IsDeliveryEnabled
        {
            get { return mIsDeliveryEnabled; }
            set
            {
                if (mIsDeliveryEnabled != value)
                {
                    mIsDeliveryEnabled = value;
                    DeliverInstruments();
                }
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor given the hardware lookup singleton.
        /// </summary>
        /// <param name="lookup">The hardware lookup singleton.</param>
        /// <param name="instrumentLogs">InstrumentLogs.</param>
        /// <param name="reconstruction">The reconstruction factory.</param>
        public InstrumentManager(IHardwareLookup<IInstrumentHardware> lookup, InstrumentLogs instrumentLogs
            , IReconstructionFactory reconstruction)
		{
            mLookup = lookup;
            mInstrumentLogs = instrumentLogs;
            mReconstructionFactory = reconstruction;
            mInstruments = new ObservableCollection<IHoloMonitor>();
            // Outside code sees the adds and removes made to mInstruments but cannot change the
            // collection itself.
            Instruments = new ReadOnlyObservableCollection<IHoloMonitor>(mInstruments);
		}
		#endregion

		#region Methods
		/// <summary>
		/// Runs the lookup and updates the Instruments collection with instruments connecting and disconnecting.
		/// </summary>
		/// <param name="cancel">A cancellation token that, when cancelled, will break out of the loop used to constantly search for instruments.</param>
		/// <returns>A task that is completed once the run method breaks out of its lookup loop.</returns>
		public async Task RunLookupAsync(CancellationToken cancel)
		{
            // Without a current context, a plain SynchronizationContext posts the handlers to the
            // thread pool instead of the caller's thread.
            SynchronizationContext synchronizationContext = SynchronizationContext.Current?? new SynchronizationContext();
            // Stream errors are ignored, and each subscription is disposed when cancel is
            // signalled.
            mLookup.Connections.ObserveOn(synchronizationContext).Subscribe(h => HandleConnection(h),		// OnNext
																			   ex => { },				// OnError
                                                                               cancel);

            mLookup.Disconnections.ObserveOn(synchronizationContext).Subscribe(async h => await HandleDisconnection(h),		// OnNext
                                                                               ex => { },				// OnError
                                                                              cancel);

			Task runTask = Task.Run(() => mLookup.Run(cancel));

			try
			{
                // The method returns only when the lookup loop has ended and both streams have
                // completed. An OperationCanceledException counts as a normal stop. Any other
                // exception is rethrown after the finally block runs.
                await Task.WhenAll(runTask, mLookup.Connections.ToTask(), mLookup.Disconnections.ToTask());
			}
			catch (Exception ex)
			{
				if (ex is OperationCanceledException)
                    Console.WriteLine("RunAsync cancelled");
                else
                    throw;
			}
            finally
            {
                // The collection is copied before Clear so that observers see the instruments
                // removed before each one is disposed.
                var instruments = mInstruments.ToArray();
                mInstruments.Clear();
                //shut all instruments down
                instruments.ForEach(i => i.Dispose());
            }
        }

		protected void HandleConnection(IInstrumentHardware hardware)
		{
			// A duplicate connection of hardware that is already known is ignored.
			if (!mHardwares.Contains(hardware))
			{
				mHardwares.Add(hardware);

				DeliverInstruments();
            }
        }

		protected async Task HandleDisconnection(IInstrumentHardware hardware)
		{
			// Unknown hardware is ignored. The instrument leaves the collection before
			// TakeOfflineAsync is awaited, so observers stop seeing it at once.
			if (mHardwares.Remove(hardware))
			{
                var hd = mInstruments.FirstOrDefault(i => i.Hardware == hardware);
                if (hd != null)
                {
                    mInstruments.Remove(hd);
                    await hd.TakeOfflineAsync();
                }
            }
        }
		#endregion

		#region Helpers
		private void DeliverInstruments()
		{
			if (IsDeliveryEnabled)
			{
				// Only hardware that has no instrument yet is considered, so repeated calls do not
				// wrap the same hardware twice.
				foreach (var hardware in mHardwares.Where(h => !mInstruments.Any(i => i.Hardware == h)))
				{
					if (hardware is IHardwareM4 m4Hardware)
					{
						var newHD = new HoloMonitorM4(m4Hardware, mInstrumentLogs, mReconstructionFactory);
                        // The new instrument is added only if no existing instrument has the same
                        // IsEmulation value and none has the same serial number. With one real
                        // instrument already present, a second real one is skipped. Its hardware
                        // stays in mHardwares and is tried again on the next delivery.
                        if (!mInstruments.Any(h => h.IsEmulation == newHD.IsEmulation ) &&
                            !mInstruments.Any(h => h.SerialNumber == newHD.SerialNumber))
                        {
                            mInstruments.Add(newHD);
                        }
                    }
                    else
						Console.WriteLine("Instrument hardware not handled");
				}
			}
		}
		#endregion
	}
}
