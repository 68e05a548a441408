using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using RENRIVAN.Common;

namespace RENRIVAN.HAL {
    /// <summary>
    /// Base class for hardware access. Provides functionality for multiple operations, but implements an exclusive-op
    /// mode. Similar to the role played by an OpcuaConnection object for OPC-UA servers.
    /// </summary>
    public abstract class HardwareBase : IHardwareComponent, INotifyPropertyChanged, IHardwareOpenClose, IHardwareAsyncInitialize, IHardwareAsyncClose, IHardwareEventsSource {
        /// <summary>
        /// Implements multithreaded access, so needed for expected behavior of mOperations and such.
        /// Callers should use this object to ensure that state changes do not happen out-of-order.
        /// Please don't lock this object from a derived class ctor, will not be initialized yet.
        /// </summary>
        protected AsyncSemaphore mMutex = new AsyncSemaphore(1, 1, null);

        /// <summary>
        /// Started in Close(), provides a way to cancel operations (similar to App.lifetimeCts).
        /// OpenHardware() implementations should monitor this and return in a timely manner, throwing
        /// an OperationCanceledException is usually best.
        /// </summary>
        protected CancellationTokenSource mDetachCTS = new CancellationTokenSource();

        /// <summary>
        /// The events context on which events are raised. Set in Open. Simple hardware control methods should
        /// have little to no dependence on this context; it is primarily for async operations and notifications.
        /// Note that this is not always the GUI main context; example would be devices wired into atomic operations.
        /// In an application, this may also be an empty synchronization context to force events to be sent on
        /// a thread pool thread.
        /// </summary>
        protected SynchronizationContext mEventsContext;

        /// <summary>
        /// Dataflow buffer for raised hardware events; published on a periodic basis (or immediately).
        /// </summary>
        protected BufferBlock<HardwareEvent> mHardwareEvents = new BufferBlock<HardwareEvent>();

        /// <summary>
        /// Writing these fields directly raises no PropertyChanged; the property setters below go
        /// through SetProperty.
        /// </summary>
        protected string mModelName;
        protected string mSerialNumber;
        protected bool mIsOpen;
        protected bool mIsInitialized;

        /// <summary>
        /// Async operations that have started, and are not yet completed.
        /// </summary>
        protected List<Task> mOperations = new List<Task>();

        /// <summary>
        /// Forcibly detach the hardware and raise a special InvalidOperationException with a message saying that forced detachment has happened
        /// </summary>
        protected bool isForcedDetach;

        // Summary:
        //     Occurs when a property value changes.
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A string representation for the hardware type, model number, or similar description.
        /// Symbolically translatable for UI purposes, but should also describe model in log or error messages.
        /// </summary>
        public string ModelName {
            get { return mModelName; }
            protected set { SetProperty(ref mModelName, value); }
        }

        /// <summary>
        /// A string representation for the hardware serial number, or probably some other unique id. Can be null or empty if not available.
        /// </summary>
        public string SerialNumber {
            get { return mSerialNumber; }
            protected set { SetProperty(ref mSerialNumber, value); }
        }

        /// <summary>
        /// True if in the opened state. Might fault on hardware operations or problems. Opening is expected to be fast.
        /// </summary>
        public bool IsOpen {
            get { return mIsOpen; }
            protected set { SetProperty(ref mIsOpen, value); }
        }

        /// <summary>
        /// True if the device is fully initialized. This can take various actions like back-and-forth talk to the device,
        /// calibration loads or calculation, homing, etc. Initialization should sometimes be optional, so that some
        /// features are available before initialized.
        /// </summary>
        public bool IsInitialized {
            get { return mIsInitialized; }
            protected set { SetProperty(ref mIsInitialized, value); }
        }

        /// <summary>
        /// Exposes an IObservable for subscriptions to hardware events. Useful for Rx
        /// subscribers.
        /// </summary>
        public IObservable<IHardwareEvent> HardwareEvents { get; protected set; }

        /// <summary>
        /// Context on which hardware events are raised. For some components, this can be null if not available.
        /// To ensure that events are sent on a thread pool thread, set the open cotnext to a new
        /// SynchronizationContext.
        /// </summary>
        public SynchronizationContext OpenContext { get { return mEventsContext; } }

        public HardwareBase() {
            // Assigned once here so subscribers can attach before Open.
            HardwareEvents = mHardwareEvents.AsObservable();
        }
        /// <summary>
        /// Called with mMutex held and the events context already set. Returning false leaves
        /// IsOpen false and skips OnOpened, so a later Open tries again.
        /// </summary>
        protected abstract bool OpenHardware(CancellationToken cancel);
        /// <summary>
        /// Called from Close with mMutex held. Any exception is only written to the console, and
        /// the component is still marked closed.
        /// </summary>
        protected abstract void CloseHardware();

        /// <summary>
        /// Opens the hardware using the SynchronizationContext.Current as the context for events to be raised on.
        /// </summary>
        /// <param name="cancel">A cancellation token that can be signalled to request the hardware stop the open.</param>
        /// <returns>True if the hardware opened successfully, otherwise false.</returns>
        public bool Open(CancellationToken cancel) {
            // Current is read on the calling thread, so events go back to that thread's context.
            return Open(cancel, SynchronizationContext.Current);
        }
        /// <summary>
        /// Opens the hardware.
        /// </summary>
        /// <param name="cancel">A cancellation token that can be signalled to request the hardware stop the open.</param>
        /// <param name="eventsContext">The context to use for raising hardware events (calling OnOpen at least), or null to use the <see cref="SynchronizationContext.Current"/></param>
        /// <returns>True if the hardware opened successfully, otherwise false.</returns>
        public bool Open(CancellationToken cancel, SynchronizationContext eventsContext = null) {
            using (mMutex.Lock()) {
                // A second Open changes nothing: it neither calls OpenHardware again nor replaces
                // the events context.
                if (this.IsOpen) { return true; }

                // A bare SynchronizationContext posts to the thread pool, so a caller with no
                // context of its own still gets events off its own thread.
                this.mEventsContext = eventsContext ?? SynchronizationContext.Current ?? new SynchronizationContext();

                // OpenHardware runs under mMutex and Detach needs that lock first, so an open in
                // progress can only be stopped through its own cancel token.
                this.IsOpen = this.OpenHardware(cancel);
                if (this.IsOpen) { OnOpened(); }
                return this.IsOpen;
            }
        }
        /// <summary>
        /// Close the hardware.
        /// </summary>
        public void Close() {
            // Detach runs first and outside the lock, so running operations see their token
            // cancelled before Close waits for the mutex.
            this.Detach();
            using (mMutex.Lock()) {
                if (!this.IsOpen) { this.mDetachCTS = new CancellationTokenSource(); return; }
                if (this.mOperations.Any(t => !t.IsCompleted)) { Console.WriteLine("HardwareComponent: Warning, component has unfinished operations."); }
                // Cleared without waiting for the operations. A still-running operation later
                // removes its entry itself, and removing an absent task does nothing.
                this.mOperations.Clear();

                try {
                    CloseHardware();
                }
                catch (Exception e) {
                    Console.WriteLine("HardwareComponent: Warning, error during close: " + e.Message);
                }

                // IsInitialized is reset too, so after reopening InitializeAsync runs the hardware
                // initialization again.
                this.IsOpen = false;
                this.IsInitialized = false;

                // reset detach tokensource so that module can be opened again. all exposed tokens are already canceled
                this.mDetachCTS = new CancellationTokenSource();

                OnClosed();
            }
        }

        /// <summary>
        /// Forcibly detach the hardware. This should cause any pending operations to cancel at their next chance, or throw, or similar.
        /// This where we throw an InvalidOperationException when hardware is detached. The other place is in AsyncOperation which should throw an Operation cancelled exception.
        /// This style of implementation allow the async task to return faster, without waiting for the cancellation to really propagate which might take time.
        /// This means that the IsDetached and IsClosed property has to be used to check whether the object has been detached or closed.
        /// </summary>
        public void Detach(bool isForced = false) {
            // Set before the token is cancelled, so the catch in DoAsyncOperation reads the forced
            // flag that matches this detach.
            isForcedDetach = isForced;
            CancellationTokenSource detachTokenSrc;
            using (mMutex.Lock()) {
                detachTokenSrc = this.mDetachCTS;
                OnDetach();
            }
            // Cancelled after releasing mMutex, because Cancel runs registered callbacks
            // synchronously and they must not find the lock held.
            if (detachTokenSrc != null) { detachTokenSrc.Cancel(); }
        }

        /// <summary>
        /// Awaits for all pending async operations to complete (or error). Does not detach or close first.
        /// </summary>
        /// <param name="cancel">Caller supplied cancellation token to cancel the Task awaits</param>
        /// <returns>a Task that completes when all active operations are done</returns>
        public async Task WaitForOperationsAsync(CancellationToken cancel) {
            List<Task> ops;
            using (mMutex.Lock()) {
                // The snapshot is copied under the lock, so the await below never holds the mutex.
                ops = new List<Task>(mOperations.Where(t => !t.IsCompleted));
            }

            // With nothing pending or an already-cancelled token, this returns at once.
            if (ops.Any() && !cancel.IsCancellationRequested) {

                var cancelTCS = new TaskCompletionSource<bool>();
                using (var reg = cancel.Register(() => { cancelTCS.TrySetCanceled(); })) {
                    try {
                        // Neither outcome throws: tracked tasks always complete with a result, and
                        // cancellation only finishes the wait early.
                        await Task.WhenAny(Task.WhenAll(ops), cancelTCS.Task).ConfigureAwait(false);
                    }
                    catch {
                        // ignored
                    }
                }
            }
        }

        /// <summary>
        /// Detach the device, wait for all pending operations, and then call Close(). This allows that the class handles
        /// the wait for the operations in a uniform manner.
        /// </summary>
        /// <returns></returns>
        public async Task CloseAsync() {
            // The order matters: cancel, wait with no timeout for every operation to end, then
            // close.
            Detach();
            await WaitForOperationsAsync(CancellationToken.None);
            Close();
        }

        /// <summary>
        /// Initializes the hardware by running an async operation. This typically runs a home operation or sets the location to a well-known state,
        /// and the class automatically sets IsInitialized flag when completed.
        /// </summary>
        /// <param name="cancel">Cancellation token that can cancel the initialization</param>
        /// <returns>a Task on async completion</returns>
        public Task InitializeAsync(CancellationToken cancel) {
            // Passed as exclusive, so this fails with InvalidOperationException if another
            // operation is still running.
            return AsyncOperation(async (c) => {
                using (await mMutex.LockAsync(c)) {
                    // Already initialized, closed or detached returns without error and does no
                    // hardware work.
                    if (!IsOpenAndNotDetached() || IsInitialized) { return; }
                }

                // Runs without mMutex, so Detach, Close and property changes are not blocked
                // during a long homing.
                await InitializeHardwareAsync(c);
                // Checks the caller's token only. A detach that InitializeHardwareAsync ignored is
                // caught by the recheck below.
                cancel.ThrowIfCancellationRequested();

                using (await mMutex.LockAsync(c)) {
                    // Checked again because the lock was released meanwhile. A detach or close in
                    // between leaves IsInitialized false.
                    if (IsOpenAndNotDetached()) {
                        IsInitialized = true;
                        OnInitialized();
                    }
                }
            }, cancel, true);
        }

        /// <summary>
        /// Does the actual device initialization (InitializeAsync does the mutex, checks, etc.)
        /// </summary>
        /// <param name="cancel"></param>
        /// <returns></returns>
        protected virtual Task InitializeHardwareAsync(CancellationToken cancel) {
            // Default does no device work, so InitializeAsync only sets IsInitialized.
            return Task.CompletedTask;
        }

        public override string ToString() {
            // For example, ModelName "M" and SerialNumber "42" give "M (42)". An empty serial
            // gives just "M".
            return this.ModelName + (!string.IsNullOrEmpty(this.SerialNumber) ? " (" + this.SerialNumber + ")" : "");
        }

        /// <summary>
        /// OnOpened, OnInitialized, OnDetach and OnClosed are all called with mMutex held.
        /// </summary>
        protected virtual void OnOpened() { }
        protected virtual void OnInitialized() { }

        /// <summary>
        /// Called from a Detach call.
        /// </summary>
        protected virtual void OnDetach() { }

        protected virtual void OnClosed() { }

        /// <summary>
        /// Semaphore for syncing single threads in the async helper.
        /// </summary>
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Specialized async framework used by all commands implemented in class to perform exclusive async operation.
        /// </summary>
        protected async Task AsyncOperation(Func<CancellationToken, Task> run, CancellationToken cancel, bool exclusive) {
            // Delay is needed here to make sure that an exception from checking PropertyChanged events will be first caught
            // in AsyncCommand and print error messages.
            await Task.Delay(100).ConfigureAwait(true);

            // Two threads enter the Mutex await one of them will pass the mutex
            // the other one waits till the mutex is free and then passes it.
            // Here Mutex means a thread level mutex, lock means an Asynchronous mutex also knows as semaphore.
            // Additional Semaphore introduced because of Mutex constraint
            await semaphore.WaitAsync();
            try {
                // Calls queue here one at a time, and that wait ignores cancel. Because each
                // operation leaves mOperations before Release, the exclusive check never sees
                // another operation from this path.
                await DoAsyncOperation(run, exclusive, cancel).ConfigureAwait(false);
            }
            finally {
                // Released even when run throws, so a failed operation does not block the ones
                // queued after it.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Async operation is mutually exclusive on the mutex lock all operations are awaited serially
        /// make calls to this function carefully since the operations are meant to be EXCLUSIVE.
        /// Mutex is used at the function level granularity. Meaning; a <see cref="Task.Wait()"/>.
        /// the barrier should be inside run if <see cref="Task.Wait()"/> is expected to be inside a mutex block.
        /// </summary>
        private async Task DoAsyncOperation(Func<CancellationToken, Task> run, bool exclusive,
            CancellationToken cancel) {
            Console.WriteLine(string.Format("Thread {0} start the operation.", Thread.CurrentThread.ManagedThreadId));

            // These stay null if taking the lock is cancelled; the catch then rethrows the plain
            // cancellation.
            CancellationTokenSource detachCTS = null,
                                     cts = null;
            // This task stands in for the operation in mOperations. It only ever completes with
            // true, so waiters never see the operation's fault.
            var tcs = new TaskCompletionSource<bool>();
            try {
                using (await mMutex.LockAsync(cancel)) {
                    this.ThrowOnDetachedOrClosed(isForcedDetach);
                    if (exclusive && mOperations.Any(t => !t.IsCompleted)) {
                        throw new InvalidOperationException("Operations already in progress.");
                    }
                    // Captured now, so the later check still reads this operation's token after
                    // Close swaps in a new source.
                    detachCTS = mDetachCTS;
                    // The linked token fires on either the caller's cancel or a Detach.
                    cts = CancellationTokenSource.CreateLinkedTokenSource(cancel, detachCTS.Token);
                    mOperations.Add(tcs.Task);
                }

                // run executes outside the mutex, so it may itself take mMutex.
                await run(cts.Token).ConfigureAwait(false);
                tcs.TrySetResult(true);
            }
            catch (OperationCanceledException) {
                // A detach becomes InvalidOperationException with the forced or plain message. If
                // the caller's own token was also cancelled, that takes precedence and the
                // cancellation is rethrown.
                if (isForcedDetach && (detachCTS != null && detachCTS.IsCancellationRequested) && !cancel.IsCancellationRequested) {
                    throw new InvalidOperationException("Component is forced to detach!");
                }
                else if (!isForcedDetach && (detachCTS != null && detachCTS.IsCancellationRequested) && !cancel.IsCancellationRequested) {
                    throw new InvalidOperationException("Component is detached");
                }
                else {
                    //We do not know the reason for cancelling the current thread, throw the error again.
                    throw;
                }
            }
            finally {
                // Completes on every path, so WaitForOperationsAsync is never left waiting on a
                // failed operation.
                tcs.TrySetResult(true);
                cts?.Dispose();
                using (mMutex.Lock()) {
                    mOperations.Remove(tcs.Task);
                }
            }
        }

        /// <summary>
        /// Throw an exception if the hardware is currently detached or closed. Helper method for derived classes
        /// to throw on legacy API when hardware is detached.
        /// </summary>
        protected void ThrowOnDetachedOrClosed(bool isForced = false) {
            // The detach check comes before the closed check, so a detached and closed component
            // reports detached.
            if(this.mDetachCTS.IsCancellationRequested & isForced)
                throw new InvalidOperationException("Component is forced to detach!");
            else if (!isForced && this.mDetachCTS.IsCancellationRequested)
                throw new InvalidOperationException("Component is detached");
            else if (!this.IsOpen)
                throw new InvalidOperationException("Component is closed.");
        }

        protected bool IsOpenAndNotDetached() {
            return this.IsOpen && !this.mDetachCTS.IsCancellationRequested;
        }

        protected void NotifyPropertyChanged([CallerMemberName]string name = null, bool async = true) {
            // Copied once so a concurrent Open cannot change the context between the null check
            // and its use.
            var c = mEventsContext;
            if (c != null) {
                SendOrPostCallback work = (s) => { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(s as string)); };
                // Post returns before handlers run, while Send blocks until they finish.
                // SetProperty always posts.
                if (async) { c.Post(work, name); }
                else { c.Send(work, name); }
            }
            else {
                // Before the first Open there is no context, so handlers run inline on the
                // setter's thread.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName]String propertyName = null) {
            // Equal values raise no notification and return false. Value types are boxed for the
            // comparison.
            if (object.Equals(storage, value)) return false;

            storage = value;
            this.NotifyPropertyChanged(propertyName);
            return true;
        }
    }
}
