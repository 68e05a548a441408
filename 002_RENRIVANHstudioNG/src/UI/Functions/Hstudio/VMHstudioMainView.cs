/*
 * Base for each main view of the window. A view counts as active only when it is enabled, visible
 * and selected. Each of those three setters compares the active state before and after, so the
 * activation or deactivation hook is called only on a real change. The view subscribes to the
 * project, group and frame selection events of its workspace and moves those subscriptions when
 * the workspace is replaced. Navigation goes through the owning VMHstudio, and a helper runs an
 * action over many frames on a background task behind a progress dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.UIBase;

using System.Threading.Tasks;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    // Base class for main views
    // Common to all is the workspace (project, group, frame selection)
    public class VMHstudioMainView : VMView
    {
        protected IUIServices mUIServices;
        public VMHstudio.MainTab Function { get; set; }
        public virtual bool IsViewEnabled { get { return mIsViewEnabled; } set { var wasActive = IsViewActive; mIsViewEnabled = value; NotifyPropertyChanged(nameof(IsViewEnabled)); NotifyPropertyChanged(nameof(IsViewActive)); NotifyActivation(wasActive); } }
        public virtual bool IsViewVisible { get { return mIsViewVisible; } set { var wasActive = IsViewActive; mIsViewVisible = value; NotifyPropertyChanged(nameof(IsViewVisible)); NotifyPropertyChanged(nameof(IsViewActive)); NotifyActivation(wasActive); } }
        /// <summary>
        /// Unlike IsViewActive, this ignores selection.
        /// </summary>
        public bool IsViewSelectable => IsViewEnabled && IsViewVisible;

        private string mViewIcon;
        public string ViewIcon { get { return mViewIcon; } set { mViewIcon = value; NotifyPropertyChanged("Icon"); } }

        private bool mViewIsAssay;
        public bool ViewIsAssay { get { return mViewIsAssay; } set { mViewIsAssay = value; NotifyPropertyChanged(nameof(ViewIsAssay)); } }

        IWorkspace mWorkspace;
        public IWorkspace Workspace
        {
            get { return mWorkspace; }
            private set {
                // Detaching from the old workspace before attaching to the new one keeps each
                // handler subscribed once, and assigning the same instance does nothing. The
                // setter is private, so only the constructor and Dispose replace the workspace.
                if (mWorkspace != value)
                {
                    if(mWorkspace != null)
                    {
                        mWorkspace.ProjectSelected -= OnWorkspaceProjectSelected;
                        mWorkspace.GroupSelected -= OnWorkspaceGroupSelected;
                        mWorkspace.FrameSelected -= OnWorkspaceFrameSelected;
                    }
                    mWorkspace = value;
                    if (mWorkspace != null)
                    {
                        mWorkspace.ProjectSelected += OnWorkspaceProjectSelected;
                        mWorkspace.GroupSelected += OnWorkspaceGroupSelected;
                        mWorkspace.FrameSelected += OnWorkspaceFrameSelected;
                    }

                    NotifyPropertyChanged(nameof(Workspace));
                    // Runs after the subscriptions and the notification, so overrides see the new
                    // workspace fully wired.
                    OnWorkspaceChanged();
                } }
        }

        protected bool mIsViewSelected;
        public virtual bool IsViewSelected
        {
            get { return mIsViewSelected; }
            set
            {
                var wasActive = IsViewActive;
                mIsViewSelected = value;
                NotifyPropertyChanged(nameof(IsViewSelected));
                NotifyPropertyChanged(nameof(IsViewActive));
                NotifyActivation(wasActive);
            }
        }

        /// <summary>
        /// Example: a selected but disabled view is inactive; enabling it makes all three true, so
        /// NotifyActivation sees the change and calls OnViewActivation.
        /// </summary>
        public bool IsViewActive { get { return IsViewEnabled && IsViewVisible && IsViewSelected; } }
        public VMHstudio Main { get; }
        protected bool mIsViewEnabled = true;
        protected bool mIsViewVisible = true;

        private VMHstudioMenuItem mMenu;
        public VMHstudioMenuItem Menu { get { return mMenu; } set { mMenu = value; NotifyPropertyChanged(nameof(Menu)); NotifyPropertyChanged(nameof(HasMenu)); } }
        public bool HasMenu { get { return mMenu != null; } }

        public VMHstudioMainView(VMHstudio main, IWorkspace workspace, IUIServices uiServices)
        {
            Main = main;
            mUIServices = uiServices;

            // Going through the property wires the workspace events.
            Workspace = workspace;
        }

        /// <summary>
        /// Setting Workspace to null detaches the three handlers, so the workspace's events no
        /// longer reference this view.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribe events
            Workspace = null;
        }


        // ---------------------------------------------------------------
        // Actions
        // ---------------------------------------------------------------

        public void ShowView()
        {
            // Raises the window first, then selects this view, which marks it selected through the
            // main setter.
            Main.ActivateView();
            Main.SelectedMainView = this;
        }

        public void ShowCellIdentifyForFrame(VMFrame frame, VMCell cell = null)
        {
            if (frame != null)
                Main.ShowCellIdentifyForFrame(frame, cell);
        }

        protected virtual void OnViewActivation() { }
        protected virtual void OnViewDeActivation() { }

        protected virtual void OnWorkspaceProjectSelected(VMProject project) { }
        protected virtual void OnWorkspaceGroupSelected(VMGroup group) { }
        protected virtual void OnWorkspaceFrameSelected(VMFrame frame) { }
        protected virtual void OnWorkspaceChanged() { }

        /// <summary>
        /// Runs frameAction for each frame on a thread-pool task, ticking progress and checking
        /// cancellation before each frame, while a job dialog appears after half a second.
        /// Cancellation ends silently, other exceptions are shown in an error box with their full
        /// text, and IsBusy is cleared in every case.
        /// </summary>
        protected async Task FramesJobInteractiveAsync(
            IEnumerable<ModelFrame> frames,
            string title,
            string operation,
            int dialogDelayMs,
            Action<ModelFrame> frameAction)
        {
            Job outputJob = new Job(title, true) { Operation = operation };
            try
            {
                IsBusy = true;
                outputJob.Task = Task.Run(() =>
                {

                    var progress = new Common.ProgressGenerator(outputJob.ProgressReport);
                    // The frames sequence is enumerated here and again in the loop, both on the
                    // background thread, and frameAction also runs on that thread rather than the
                    // UI thread.
                    progress.PrepareTicks(frames.Count(), 100);
                    outputJob.Cancellation.ThrowIfCancellationRequested();

                    foreach (var selectedFrame in frames)
                    {
                        progress.Tick();
                        outputJob.Cancellation.ThrowIfCancellationRequested();

                        frameAction(selectedFrame);
                    }
                });

                mUIServices.JobDialogs.DialogFor(outputJob).Show(TimeSpan.FromMilliseconds(500));
                // Awaiting rethrows the task's exception here, which routes cancellation and
                // failures into the handlers below.
                await outputJob.Task;
            }
            catch (OperationCanceledException)
            {

            }
            catch (Exception exception)
            {
                mUIServices.MessageBoxes.Show("Error", "The operation encountered a problem.", exception.ToString(), MessageIcon.Error, Main);
            }
            finally
            {
                IsBusy = false;
            }
        }


        // Implementation

        private void NotifyActivation(bool wasActive)
        {
            // Only transitions call the hooks; a change that leaves IsViewActive as it was calls
            // neither.
            if (wasActive && !IsViewActive) OnViewDeActivation();
            if (!wasActive && IsViewActive) OnViewActivation();
        }
    }
}
