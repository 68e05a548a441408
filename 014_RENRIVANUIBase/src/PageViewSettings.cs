using RENRIVAN.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace RENRIVAN.UIBase
{
    /// <summary>
    /// The place of a page view model in the page tree: its parent and child pages, which child is
    /// selected, and whether the page is active, i.e. selected with every page above it up to the
    /// top page. VMViewPage.ActivateView selects a page together with the pages above it.
    /// </summary>
    public class PageViewSettings : NotifyPropertyBase, IDisposable
    {
        private PageViewSettings mParent;
        private bool mIsSelected;
        private bool mIsActive;
        private bool mIsEnabled = true;
        private bool mMustHaveSelectedChild = true;

        public PageViewSettings(object view)
        {
            View = view;
        }

        /// <summary>
        /// The page view model these settings belong to.
        /// </summary>
        public object View { get; }

        public PageViewSettings Parent
        {
            get => mParent;
            private set => SetProperty(ref mParent, value);
        }

        public ObservableCollection<PageViewSettings> Children { get; } = new ObservableCollection<PageViewSettings>();

        public IEnumerable<object> ChildViews => Children.Select(c => c.View);

        /// <summary>
        /// Raised when the page becomes active, and when it stops being active.
        /// </summary>
        public event Action Activated;
        public event Action Deactivated;

        /// <summary>
        /// Selecting a page deselects its siblings. Deselecting the selected child of a parent that
        /// must have one selects its first child instead.
        /// </summary>
        public bool IsSelected
        {
            get => mIsSelected;
            set
            {
                if (SetProperty(ref mIsSelected, value))
                {
                    if (mParent != null)
                    {
                        if (value)
                        {
                            foreach (var sibling in mParent.Children.Where(c => c != this))
                            {
                                sibling.IsSelected = false;
                            }
                        }
                        else
                        {
                            mParent.EnsureSelectedChild();
                        }
                    }
                    UpdateIsActive();
                }
            }
        }

        public bool IsActive
        {
            get => mIsActive;
            private set => SetProperty(ref mIsActive, value);
        }

        public bool IsEnabled
        {
            get => mIsEnabled;
            set => SetProperty(ref mIsEnabled, value);
        }

        /// <summary>
        /// When true, the default, one child is always selected while there are children.
        /// </summary>
        public bool MustHaveSelectedChild
        {
            get => mMustHaveSelectedChild;
            set
            {
                if (SetProperty(ref mMustHaveSelectedChild, value))
                {
                    EnsureSelectedChild();
                }
            }
        }

        /// <summary>
        /// Adds the child page, moving it from any previous parent, and selects it when select is
        /// true.
        /// </summary>
        public void AddChildPage(PageViewSettings child, bool select = true)
        {
            child.Parent?.RemoveChildPage(child);
            child.Parent = this;
            Children.Add(child);
            if (select)
            {
                child.IsSelected = true;
            }
            else
            {
                child.UpdateIsActive();
                EnsureSelectedChild();
            }
        }

        public void RemoveChildPage(PageViewSettings child)
        {
            if (Children.Remove(child))
            {
                child.Parent = null;
                child.UpdateIsActive();
                EnsureSelectedChild();
            }
        }

        public void SelectFirstChild()
        {
            var first = Children.FirstOrDefault();
            if (first != null)
            {
                first.IsSelected = true;
            }
        }

        /// <summary>
        /// Leaves the parent page and drops the Activated and Deactivated handlers.
        /// </summary>
        public void Dispose()
        {
            mParent?.RemoveChildPage(this);
            Activated = null;
            Deactivated = null;
        }

        private void EnsureSelectedChild()
        {
            if (MustHaveSelectedChild && Children.Any() && !Children.Any(c => c.IsSelected))
            {
                SelectFirstChild();
            }
        }

        /// <summary>
        /// Works out IsActive again, raises Activated or Deactivated on a change, and passes the
        /// change down to the children.
        /// </summary>
        private void UpdateIsActive()
        {
            var isActive = mIsSelected && (mParent == null || mParent.IsActive);
            if (isActive != mIsActive)
            {
                IsActive = isActive;
                if (isActive)
                {
                    Activated?.Invoke();
                }
                else
                {
                    Deactivated?.Invoke();
                }
                foreach (var child in Children)
                {
                    child.UpdateIsActive();
                }
            }
        }
    }
}
