/*
 * Keeps a list of selectable wrappers around data analyses in step with a given set of analyses,
 * and reports changes to the selection. Update adds and removes wrappers, and each wrapper reports
 * its own IsSelected changes back to the selection that owns it. A flag shared by the bulk setter
 * and the notifier holds back per-item notices, so a bulk change raises SelectionChanged once.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RENRIVAN.Common;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMAnalysisSelection : VMBase
    {
        private ObservableCollection<VMSelectableAnalysis> mAnalyses = new ObservableCollection<VMSelectableAnalysis>();


        public ObservableCollection<VMSelectableAnalysis> Analyses
        {
            get { return this.mAnalyses; }
        }


        public bool HasObjects
        {
            get { return this.mAnalyses.Count > 0; }
        }


        public bool AllAreSelected
        {
            // An empty list counts as all selected, since no unselected item is found.
            get { return this.mAnalyses.FirstOrDefault(a => a.IsSelected == false) == null; }
            set
            {
                mInternalSelectionInProgress = true;
                
                // Setting false clears the selection only when every item is selected; with a
                // mixed selection nothing changes. Setting true selects any items not yet
                // selected.
                if (value == false && this.mAnalyses.FirstOrDefault(a => a.IsSelected == false) == null)
                    this.mAnalyses.ForEach(a => { a.IsSelected = false; });
                else if (value && this.mAnalyses.FirstOrDefault(a => a.IsSelected == false) != null)
                    this.mAnalyses.ForEach(a => { a.IsSelected = true; });
                
                mInternalSelectionInProgress = false;
                this.NotifySelectionChanged();
            }
        }


        public IEnumerable<VMDataAnalysis> GetSelectedObjects()
        {
            return this.mAnalyses.Where(a => a.IsSelected).Select(a => a.Analysis);
        }
        

        public void Update(IEnumerable<VMDataAnalysis> analyses)
        {
            var selectionChanged = false;

            // ToList takes a snapshot of the stale wrappers first, because removing items from the
            // collection while enumerating it would throw.
            foreach (var analysis in this.mAnalyses.Where(a => analyses.FirstOrDefault(aa => aa == a.Analysis) == null).ToList())
            {
                if (analysis.IsSelected)
                    selectionChanged = true;

                this.mAnalyses.Remove(analysis);
            }

            // New wrappers start unselected, so adding them changes no selection but can turn
            // AllAreSelected false.
            foreach (var analysis in analyses.Where(a => this.mAnalyses.FirstOrDefault(aa => aa.Analysis == a) == null).ToList())
                this.mAnalyses.Add(new VMSelectableAnalysis { Analysis = analysis, Selection = this });

            base.NotifyPropertyChanged("HasObjects");
            base.NotifyPropertyChanged("AllAreSelected");

            if (selectionChanged)
                this.NotifySelectionChanged();
        }


        public event Action SelectionChanged;

        private void NotifySelectionChanged()
        {
            // Per-item changes made by the AllAreSelected setter land here and are ignored; the
            // setter calls this once after clearing the flag.
            if (mInternalSelectionInProgress) return;
            base.NotifyPropertyChanged("AllAreSelected");
            SelectionChanged?.Invoke();
        }

        
        private bool mInternalSelectionInProgress;


        public class VMSelectableAnalysis : VMBase
        {
            private bool mIsSelected;


            public VMAnalysisSelection Selection { get; set; }


            public VMDataAnalysis Analysis { get; set; }


            public bool IsSelected
            {
                get { return this.mIsSelected; }
                set
                {
                    this.mIsSelected = value;
                    base.NotifyPropertyChanged("IsSelected");
                    
                    // Selection must be assigned before this setter runs; Update assigns it when
                    // it creates the wrapper.
                    this.Selection.NotifySelectionChanged();
                }    
            }
        }

    }
}
