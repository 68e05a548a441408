/*
 * Reports M4 instruments as they connect and disconnect, raising Connected and Disconnected on the
 * synchronization context captured at construction. RunAsync gives a lookup object observer views
 * of two buffer blocks. It subscribes to each block so that posted items reach the handlers
 * through that context. It then waits until the lookup task and both blocks have completed.
 */
using RENRIVAN.HAL.M4;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace RENRIVAN.M4HardwareTool.Models
{
    public class InstrumentLookup
    {
        private SynchronizationContext mContext;

        public event Action<RENRIVAN.HAL.M4.IHardwareM4> Connected;
        public event Action<RENRIVAN.HAL.M4.IHardwareM4> Disconnected;

        public InstrumentLookup()
        {
            // Captured here so that handlers run on the constructing thread's context; when there
            // is none, the default context posts them to the thread pool.
            mContext = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        public async Task RunAsync(CancellationToken cancel)
        {
            var connections = new BufferBlock<RENRIVAN.HAL.IInstrumentHardware>();
            var disconnections = new BufferBlock<RENRIVAN.HAL.IInstrumentHardware>();

            var lookup = new RENRIVAN.HAL.InstrumentLookup.M4Lookup(connections.AsObserver(), disconnections.AsObserver());

            //Subscribe to messages
            connections.AsObservable()
                .ObserveOn(mContext)
                .Subscribe(
                    h => HandleConnection(h),
                    ex => { },
                    cancel);

            // The empty handler discards stream errors, and the token disposes the subscription
            // when cancelled.
            disconnections.AsObservable()
               .ObserveOn(mContext)
               .Subscribe(
                   h => HandleDisconnection(h),
                   ex => { },
                   cancel);

            //Run the task
            try
            {
                // The lookup runs on the thread pool rather than on the caller's thread.
                var lookupTask = Task.Run(() => lookup.Run(cancel));

                //Wait until the message blocks have completed
                await Task.WhenAll(lookupTask, connections.Completion, disconnections.Completion);
            }
            //Exit gracefully
            catch (Exception ex)
            {
                // Only an AggregateException whose flattened first inner exception is an
                // OperationCanceledException counts as cancellation.
                if (ex as AggregateException != null && ((AggregateException)ex).Flatten().InnerException as OperationCanceledException != null)
                {
                    Console.WriteLine("InstrumentLookup: Cancelled");
                }
                else
                {
                    throw;
                }
            }
        }


        private void HandleConnection(RENRIVAN.HAL.IInstrumentHardware hardware)
        {
            // Hardware that is not an M4 raises no event.
            var m4 = hardware as RENRIVAN.HAL.M4.IHardwareM4;

            if(m4 != null)
            {
                Connected?.Invoke(m4);
            }
        }
        

        private void HandleDisconnection(RENRIVAN.HAL.IInstrumentHardware hardware)
        {
            var m4 = hardware as RENRIVAN.HAL.M4.IHardwareM4;

            if (m4 != null)
            {
                Disconnected?.Invoke(m4);
            }
        }
    }
}
