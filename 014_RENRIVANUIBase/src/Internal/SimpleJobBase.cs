using RENRIVAN.Common;
using RENRIVAN.WPFElements;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace RENRIVAN.UIBase.Internal
{
    /// <summary>
    /// Sample service with blocking and async variants. Both ignore the cancellation token and the
    /// progress reporter.
    /// </summary>
    internal class Model
    {
        public bool ServiceFunctionality(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            Thread.Sleep(2000);
            return true;
        }

        public async Task<bool> ServiceFunctionalityAsync(CancellationToken cancel, IProgress<ProgressToken> progress)
        {
            await Task.Delay(2000);
            return true;
        }
    }

    /// <summary>
    /// Sample view model showing ways to start jobs, display them in progress dialogs and collect
    /// their results.
    /// </summary>
    internal class VM
    {
        private Model mModel;
        private IJobDialogService mJobDialogService;

        public async Task RunEasyJobWithDialogAsync()
        {
            try
            {
                var job = new Job<bool>("Easy job");
                job.Task = mModel.ServiceFunctionalityAsync(job.Cancellation, job.ProgressReport);

                // A zero delay shows the dialog right away.
                mJobDialogService.DialogFor(job, this).Show(TimeSpan.Zero);

                var jobResult = await job.Task;
                System.Console.WriteLine("Job done: " + jobResult);
            }
            catch (OperationCanceledException)
            {
                // An issue with the service functionality is that it can not be canceled, this will be the common case.
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Exceptions from the job are passed on to the caller here, unlike in the easy job.
        /// </summary>
        public async Task RunSimpleJobWithDialogAsync()
        {
            var job = StartSimpleJob();

            mJobDialogService.DialogFor(job, this).Show(TimeSpan.Zero);

            var jobResult = await job.Task;
            System.Console.WriteLine("Job done: " + jobResult);
        }

        public async Task RunCompositeJobWithDialogAsync()
        {
            var job = StartCompositeJob();

            mJobDialogService.DialogFor(job, this).Show(TimeSpan.Zero);

            var jobResult = await job.Task;
            System.Console.WriteLine("Job done: " + jobResult);
        }

        public IJob<bool> StartSimpleJob()
        {
            var job = new Job<bool>("Simple");
            // The blocking service runs on the thread pool so that it does not freeze the UI
            // thread.
            job.Task = Task.Run(() =>
            {
                return mModel.ServiceFunctionality(job.Cancellation, job.ProgressReport);
            });

            return job;
        }

        public IJob<bool> StartCompositeJob()
        {
            var job = new Job<bool>("Composite");
            job.Task = CompositeJobWorkAsync(job);
            return job;
        }

        public async Task<bool> CompositeJobWorkAsync(Job job)
        {
            var pg = new ProgressGenerator(job.ProgressReport);

            pg.Report("Starting");

            // the progress spaces dedicated for each phase does not have to be disjoint, or disjoint and during the whole job.
            // multiple reports from the same space is not an issue, i.e. if phase 1 and 2 are run concurrently.

            // continue cancellation and error ignoring because of the nature of the demo code

            // a job can has several cancellation levels for different phases, yet it has to enable cancellation from the previous levels.
            // cancellation here is waited only for the current phase to finish. For the previous ones, it means that job core code doesn't react while waiting
            // to cancellation point in the current phase. If there is a chain of different service functionality/spaces, then it would wait for the full chain.
            // Immediate cancellation, while there is another phase running in the background, would require a different concept of phases. Which is not 
            // always possible with a given service functionalities. Otherwise we can always provide the immediate exit, with possible task still running in the
            // background (its cancellation should happen in that case through its own mechanisms, like OutputStreams retrieved by optional callbacks, or with
            // some object destructors). Such approach would complicate a code a lot in this case, so we can be grateful that this is not needed.
            try
            {
                pg.Report("Phase 1 - cpu");
                await Task.Run(() =>
                {
                    // Phase 1 fills the progress range up to 50.
                    return mModel.ServiceFunctionality(job.Cancellation, pg.ObserveTo(50).NewTokenProgress());
                });
            }
            catch { }
            // The phase boundary is reported even when the phase failed, so progress keeps moving
            // forward.
            pg.Report(50);
            try
            {
                pg.Report("Phase 2 - io");
                // Phase 2 fills the progress range from 50 to 100.
                await mModel.ServiceFunctionalityAsync(job.Cancellation, pg.ObserveTo(100).NewTokenProgress());
            }
            catch { }
            pg.Report(100);
            job.Cancellation.ThrowIfCancellationRequested(); // cancellation point

            job.Cancellable = false; // won't react on the last cancellation after this point (even when issued on background or possibly by other service)

            pg.Report("Wrapping up"); // still last step before finishing

            await Task.Delay(2000);

            return true;
        }

        private async Task PickUpResultInAPossiblyDistantVM(IJob<bool> job)
        {
            try
            {
                var jobResult = await job.Task;
                System.Console.WriteLine("Job done: " + jobResult);
            }
            catch
            {
            }
        }

        private async Task ShowDialogInAPossiblyDistantVM(IJob<bool> job)
        {
            try
            {
                var dialog = mJobDialogService.DialogFor(job, this);
                // The dialog closes by itself when the job finishes, and the user may dismiss it
                // while the job continues.
                dialog.AutoClose = true;
                dialog.CanDismiss = true;

                dialog.Show(TimeSpan.Zero);

                // Waits for the dialog rather than the job, so the job's result or failure is not
                // seen here.
                await dialog.WhenClosed();
            }
            catch
            {
            }
        }

        private async Task ShowDialogAndPickUpResultInAPossiblyDistantVM(IJob<bool> job)
        {
            try
            {
                var dialog = mJobDialogService.DialogFor(job, this);
                dialog.AutoClose = true;
                dialog.CanDismiss = true;

                dialog.Show(TimeSpan.Zero);

                var jobResult = await job.Task;
                System.Console.WriteLine("Job done: " + jobResult);
            }
            catch
            {
            }
        }
    }
}
