/*
 * Builds a page hierarchy of views on top of PageViewSettings, so that loading, activation and
 * closing reach a page's child views as well. Activation goes upward: a page first activates its
 * parent view and then marks itself selected. Closing goes downward: each child view in
 * Page.ChildViews, excluding this page itself, is asked, notified or awaited before the page's own
 * handling runs.
 */
using RENRIVAN.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RENRIVAN.WPFElements;

namespace RENRIVAN.UIBase
{
    public class VMViewPage : VMView
    {
        #region VM Page handling

        public PageViewSettings Page
        {
            get;
        }

        public VMViewPage()
        {
            Page = new PageViewSettings(this);
        }

        #endregion

        #region Overrides

        public override void ActivateView()
        {
            (Page.Parent?.View as VMView)?.ActivateView();

            // The parent is activated before this page marks itself selected, so selection happens
            // inside an already active parent.
            Page.IsSelected = true;

            base.ActivateView();
        }

        public override bool OnViewClosing()
        {
            if (!IsClosing)
            {
                // Any child that returns true stops the loop at once and is reported as the
                // result, and then this page's own hook is not asked.
                foreach (var closingView in Page.ChildViews.OfType<VMView>())
                {
                    if (closingView != this)
                    {
                        if (closingView.OnViewClosing())
                        {
                            return true;
                        }
                    }
                }
            }

            return base.OnViewClosing();
        }

        public override void OnViewClosed()
        {
            foreach (var closingView in Page.ChildViews.OfType<VMView>())
            {
                if (closingView != this)
                {
                    closingView.OnViewClosed();
                }
            }

            base.OnViewClosed();
        }

        public override async Task HandleViewClosingAsync(bool silent = false)
        {
            if (mIsClosingAsync)
            {
                return;
            }

            // The base method is not called because it would see mIsClosingAsync already set and
            // return immediately, so its steps are repeated here after the children.
            IsClosing = true;
            mIsClosingAsync = true;

            foreach (var closingView in Page.ChildViews.OfType<VMView>())
            {
                if (closingView != this)
                {
                    // Children are closed one after another, each awaited before the next starts,
                    // and all of them before this page's own hook.
                    await closingView.HandleViewClosingAsync(silent);
                }
            }

            try
            {
                await HandleViewClosingInternalAsync(silent);
            }
            catch
            { }
            finally
            {
                mIsClosingAsync = false;
                IsClosing = false;
                IsClosed = true;
            }
        }

        #endregion

        public void AddChildView(VMViewPage child)
        {
            Page.AddChildPage(child.Page);
        }

        public void AddChildViews(IEnumerable<VMViewPage> children)
        {
            children.ForEach(c => Page.AddChildPage(c.Page));
        }

        public void RemoveChildView(VMViewPage child)
        {
            Page.RemoveChildPage(child.Page);
        }
    }
}
