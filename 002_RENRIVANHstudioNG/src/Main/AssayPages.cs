/*
 * Tracks assay view models while their windows are open. Show adds a view model to the list and
 * starts its window without waiting. The entry is removed when that window's Show task ends,
 * including when it ends with an exception. A view model that is already in the list is not shown
 * a second time.
 */
using System.Collections;
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.Main
{
    /// <summary>
    /// Shows each assay view model in its own window; Active lists those still open.
    /// </summary>
    internal sealed class AssayPages : IAssayPages
    {
        private readonly IWindowService mWindows;
        private readonly List<object> mActive = new List<object>();

        /// <summary>
        /// Returns a copy, so callers such as the main window's Closing handler can enumerate it
        /// while windows open and close.
        /// </summary>
        public IEnumerable Active => mActive.ToArray();

        public AssayPages(IWindowService windows)
        {
            mWindows = windows;
        }

        public void Show(object assayVM)
        {
            if (mActive.Contains(assayVM))
            {
                mWindows.HasWindow(assayVM, true);
                return;
            }
            mActive.Add(assayVM);
            ShowAsync(assayVM);
        }

        public void Close(object assayVM)
        {
            mWindows.Close(assayVM);
        }

        private async void ShowAsync(object assayVM)
        {
            try
            {
                await mWindows.Show(assayVM);
            }
            finally
            {
                mActive.Remove(assayVM);
            }
        }
    }
}
