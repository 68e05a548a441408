/*
 * Tests the non-visual parts of 014: jobs that run a task while following progress reported
 * through ProgressGenerator, the rules for cancel and forced cancel, and the operation delimiter.
 * It also tests JobDialogService against a stub window service, and the VMViewPage tree that
 * routes activation, selection and closing. The stub's Show returns a task that completes only
 * when Close is called, so the dialog test can observe when the service closes the job's window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Services.Default;
using Xunit;

namespace RENRIVAN.Tests.UIBase
{
    /// <summary>
    /// The jobs of 014 that run without WPF: jobs with progress and cancellation as the view models
    /// run them, and the page tree that routes activation and closing between page view models.
    /// </summary>
    public class UIBaseTests
    {
        /// <summary>
        /// A page whose closing hook returns KeepOpen; the closing test shows that true keeps the
        /// parent page open.
        /// </summary>
        private class ClosingPage : VMViewPage
        {
            public bool KeepOpen;

            protected override bool OnViewClosingInternal() => KeepOpen;
        }

        // A window service whose window stays open until it is closed.
        private class Windows : IWindowService
        {
            /// <summary>
            /// Completes on the first Close. TrySetResult lets later Close calls pass without
            /// throwing.
            /// </summary>
            private readonly TaskCompletionSource<bool> mOpen = new TaskCompletionSource<bool>();
            /// <summary>
            /// The last view model passed to Close(object).
            /// </summary>
            public object Closed;

            public void RegisterWindow(Type vmType, Type windowType, WindowSettings defaultSettings = null) { }
            /// <summary>
            /// Returning the pending task makes the window look open until Close is called.
            /// </summary>
            public Task Show(object vm, object ownerVM = null, WindowSettings settings = null, Action onLoaded = null) => mOpen.Task;
            public bool? ShowDialog(object vm, object ownerVM = null, WindowSettings settings = null, Action onLoaded = null) => null;
            public void Close(object vm) { Closed = vm; mOpen.TrySetResult(true); }
            public void Close(Type vmType) { }
            public void Close(Predicate<object> vm) { }
            public bool HasWindow(object vm, bool activate) => false;
            public bool HasWindow(Type vmType, bool activate) => false;
            public bool HasWindow(Predicate<object> vm, bool activate) => false;
            public void HideAndCloseChildren(object vm) { }
        }

        [Fact]
        public async Task Job_RunsItsWorkAndFollowsTheReportedProgress()
        {
            var job = new Job<int>("Export", true);
            var changed = new List<string>();
            // A lock is needed because property changes may be raised on another thread while the
            // work runs.
            job.PropertyChanged += (s, e) => { lock (changed) changed.Add(e.PropertyName); };

            // The work reports through job.ProgressReport from a thread-pool thread.
            job.Task = Task.Run(() =>
            {
                var pg = new ProgressGenerator(job.ProgressReport);
                // The first report sets 40 and the operation "Writing"; the second sets 100 and
                // gives no operation.
                pg.Report(40, "Writing");
                pg.Report(100);
                return 7;
            });

            Assert.Equal(7, await job.Task);
            Assert.Same(job.Task, ((IJob)job).Task);
            Assert.Equal(100, job.Progress);
            // A report without an operation keeps the last one.
            Assert.Equal("Writing", job.Operation);
            // Property changes are raised on the context that created the job, so they may still arrive.
            Assert.True(SpinWait.SpinUntil(() => { lock (changed) return changed.Contains("Task") && changed.Contains("Progress"); }, 5000));
        }

        [Fact]
        public async Task Job_CancelReachesTheWorkOnlyWhileTheJobIsCancellable()
        {
            var job = new Job("Analyzing", cancellable: true);
            // The delay never ends by itself, so only the job's cancellation token can finish the
            // task.
            job.Task = Task.Run(() => Task.Delay(Timeout.Infinite, job.Cancellation));

            job.Cancel();

            Assert.True(job.IsCancelling);
            // The task ends cancelled, which proves Cancel reached the token the work observed.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => job.Task);

            // Cancellable is cleared after construction. Neither Cancel nor ForceCancel then
            // requests the token or sets either flag.
            var late = new Job("Wrapping up", cancellable: true) { Cancellable = false };
            late.Cancel();
            late.ForceCancel();
            Assert.False(late.Cancellation.IsCancellationRequested);
            Assert.False(late.IsCancelling || late.IsForcedCancelling);

            var forced = new Job("Copying", cancellable: true);
            // On a cancellable job, ForceCancel sets the forced flag and also requests the token.
            forced.ForceCancel();
            Assert.True(forced.IsForcedCancelling && forced.Cancellation.IsCancellationRequested);
        }

        [Fact]
        public void JobDialog_ClosesWhenTheJobEndsThoughItGotItsTaskBeforeShow()
        {
            var windows = new Windows();
            var job = new Job("Export");
            var dialog = new JobDialogService(windows).DialogFor(job);
            var work = new TaskCompletionSource<bool>();
            // The task is assigned after DialogFor but before Show, and the dialog still tracks
            // it.
            job.Task = work.Task;

            Task closed = dialog.Show().WhenClosed();
            // Finishing the work must make the service close the dialog's window, which completes
            // the stub's Show task.
            work.SetResult(true);

            // Bounded so that a dialog that never closes fails the test instead of hanging it.
            Assert.True(closed.Wait(5000));
            Assert.IsType<VMJobDialog>(windows.Closed);
        }

        [Fact]
        public void Job_OperationDelimeterPutsReportsAfterTheJobsOwnOperation()
        {
            // With a delimiter, a report's operation is appended after the job's own: "Saving" + "
            // - " + "frame 3". Without one, the report replaces it.
            var joined = new Job("Save changes") { Operation = "Saving", OperationDelimeter = " - " };
            var replaced = new Job("Save changes") { Operation = "Saving" };

            joined.ProgressReport.Report(new ProgressToken { Progress = 10, Operation = "frame 3" });
            replaced.ProgressReport.Report(new ProgressToken { Progress = 10, Operation = "frame 3" });

            Assert.Equal("Saving - frame 3", joined.Operation);
            Assert.Equal("frame 3", replaced.Operation);
        }

        [Fact]
        public void Pages_ActivatingAChildSelectsItAndDeactivatesItsSibling()
        {
            var main = new VMViewPage();
            var results = new VMViewPage();
            var settings = new VMViewPage();
            var events = new List<string>();
            results.Page.Activated += () => events.Add("results on");
            results.Page.Deactivated += () => events.Add("results off");
            settings.Page.Activated += () => events.Add("settings on");
            settings.Page.Deactivated += () => events.Add("settings off");

            // Adding children to an inactive parent raises no activation events.
            main.AddChildView(results);
            main.AddChildView(settings);
            Assert.Empty(events);
            // Activating the child activates the top page too, which first shows the child selected
            // last.
            results.ActivateView();

            Assert.Equal(new[] { "settings on", "settings off", "results on" }, events);
            Assert.True(results.Page.IsActive && !settings.Page.IsActive);
            Assert.Same(main.Page, results.Page.Parent);
        }

        [Fact]
        public void Pages_KeepOneChildSelectedUnlessTheyMayHaveNone()
        {
            var parent = new VMViewPage();
            var first = new VMViewPage();
            var second = new VMViewPage();
            // first is added with false and second with the default argument; of the two, only
            // second ends up selected.
            parent.Page.AddChildPage(first.Page, false);
            parent.Page.AddChildPage(second.Page);

            // A page that must have a selected child selects the first one it gets.
            Assert.True(second.Page.IsSelected && !first.Page.IsSelected);
            // Removing the selected child moves selection to the remaining child and clears the
            // removed page's Parent.
            parent.RemoveChildView(second);
            Assert.True(first.Page.IsSelected);
            Assert.Null(second.Page.Parent);

            var list = new VMViewPage();
            // A page allowed to have no selected child leaves a child added with false unselected.
            list.Page.MustHaveSelectedChild = false;
            var result = new VMViewPage();
            list.Page.AddChildPage(result.Page, false);
            Assert.False(result.Page.IsSelected);
            // Disposing a child page takes it out of its parent's Children.
            result.Page.Dispose();
            Assert.Empty(list.Page.Children);
        }

        [Fact]
        public void Pages_AnyChildCanKeepThePageOpenAndAllAreToldWhenItCloses()
        {
            var page = new VMViewPage();
            var child = new ClosingPage { KeepOpen = true };
            page.AddChildView(child);

            // True here means closing is refused, because one child returns KeepOpen.
            Assert.True(page.OnViewClosing());

            child.KeepOpen = false;
            Assert.False(page.OnViewClosing());
            // Once closing is allowed, closing the page marks both the child and the page as
            // closed.
            page.OnViewClosed();
            Assert.True(child.IsClosed && page.IsClosed);
        }
    }
}
