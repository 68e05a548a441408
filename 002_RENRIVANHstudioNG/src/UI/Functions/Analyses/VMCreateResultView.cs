/*
 * View model for a dialog where the user names a new analysis result and picks its type, caching
 * options, timepoint step, a single timepoint and, optionally, an earlier result to build on. The
 * creator fills AnalysisTypes, then calls SetupOldAnalysisList and SetTimeline. SetTimeline is the
 * only method that replaces the private timepoint list read by the index properties. The create
 * command sets CreateNew and closes the view.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
	public class VMCreateResultView : VMView
	{
		/// <summary>
		/// Set to true by CreateCommand just before the view closes; otherwise it stays false
		/// unless set from outside.
		/// </summary>
		public bool CreateNew = false;
		public List<IAnalysisInfo> AnalysisTypes { get; }
		private IAnalysisInfo mSelectedAnalysisType;

		public IAnalysisInfo SelectedAnalysisType
		{
			get => mSelectedAnalysisType;
			set => SetProperty(ref mSelectedAnalysisType, value);
		}

		private List<VMAnalysisDocument> mOldAnalysisList;

		public List<VMAnalysisDocument> OldAnalysisList
		{
			get { return mOldAnalysisList; }
			set { SetProperty(ref mOldAnalysisList, value); }
		}

		private VMAnalysisDocument mSelectedOldAnalysis;

		public VMAnalysisDocument SelectedOldAnalysis
		{
			get { return mSelectedOldAnalysis; }
			set { SetProperty(ref mSelectedOldAnalysis, value); }
		}

		/// <summary>
		/// The OldAnalysisList setter does not raise this notification; SetupOldAnalysisList raises
		/// it after changing the list.
		/// </summary>
		public bool HasNoOldAnalysis => !OldAnalysisList.Any();

		private bool mUseSelectedOldAnalysis;
		public bool UseSelectedOldAnalysis
		{
			get { return mUseSelectedOldAnalysis; }
			set { SetProperty(ref mUseSelectedOldAnalysis, value); }
		}



		private string mName;

		public string Name
		{
			get => mName;
			set => SetProperty(ref mName, value);
		}

		private bool mUseBadImagesCache;

		public bool UseBadImagesCache
		{
			get => mUseBadImagesCache;
			set => SetProperty(ref mUseBadImagesCache, value);
		}

		private bool mUseResultsCache;

		public bool UseResultsCache
		{
			get => mUseResultsCache;
			set => SetProperty(ref mUseResultsCache, value);
		}

		private int mEveryXTimepoint;

		public int EveryXTimepoint
		{
			get { return mEveryXTimepoint; }
			set { SetProperty(ref mEveryXTimepoint, value); }
		}

		private bool mEnableEveryXTimepoint;

		public bool EnableEveryXTimepoint
		{
			get => mEnableEveryXTimepoint;
			set => SetProperty(ref mEnableEveryXTimepoint, value);
		}

		private bool mHasIssue;

		public bool HasIssue
		{
			get => mHasIssue;
			set => SetProperty(ref mHasIssue, value);
		}

		private string mIssueText;

		public string IssueText
		{
			get => mIssueText;
			set => SetProperty(ref mIssueText, value);
		}

		private bool mShowTimePointSlider;
		public bool ShowTimePointSlider
		{
			get => mShowTimePointSlider;
			set => SetProperty(ref mShowTimePointSlider, value);
		}

		/// <summary>
		/// Holds one entry per timepoint index and is rebuilt from the current list on every read.
		/// </summary>
		public DoubleCollection TimepointIndices => new DoubleCollection(mTimepoints.Select(t => (double)t.Index));

		public int MaxTimepointIndex => mTimepoints.Count > 0 ? mTimepoints.Last().Index : 0;

		public int MinTimepointIndex => mTimepoints.Count > 0 ? mTimepoints.First().Index : 0;

		public int NumberOfTimepoints => mTimepoints.Count;

		private int mSelectedTimePointIndex;

		public int SelectedTimepointIndex
		{
			get => mSelectedTimePointIndex;
			set
			{
				// SelectedTimepoint is derived from this index, so it is notified only when the
				// index actually changes.
				if(SetProperty(ref mSelectedTimePointIndex, value))
				{
					NotifyPropertyChanged(nameof(SelectedTimepoint));
				}
			}
		}
		/// <summary>
		/// Null when no timepoint carries the selected index, e.g. before SetTimeline or after an
		/// empty timeline.
		/// </summary>
		public VMTimepoint SelectedTimepoint => mTimepoints.FirstOrDefault(t => t.Index == SelectedTimepointIndex);


		private List<VMTimepoint> mTimepoints = new List<VMTimepoint>();


		/// <summary>
		/// Each read of this property creates a new command object.
		/// </summary>
		public ICommand CreateCommand => new RelayCommand(p =>
		{
			CreateNew = true;
			CloseView(false);
		},
		p =>
		{
			// Creation is allowed only with a non-blank name and no availability issue.
			return !HasIssue && !string.IsNullOrWhiteSpace(Name);
		});

		public VMCreateResultView()
		{
			AnalysisTypes = new List<IAnalysisInfo>();
			OldAnalysisList = new List<VMAnalysisDocument>();
			UseSelectedOldAnalysis = false;
		}



		public void SetTimeline(Timeline timeline)
		{
			mTimepoints = new List<VMTimepoint>();
			if (timeline.Any())
			{
				mTimepoints.AddRange(timeline.Select(t => new VMTimepoint(t, timeline.First())));
				// Index 1 is selected whatever indices the timeline holds.
				SelectedTimepointIndex = 1;
			}

			NotifyPropertyChanged(nameof(NumberOfTimepoints));
			NotifyPropertyChanged(nameof(SelectedTimepoint));
		}

		/// <summary>
		/// Time-series types are offered only earlier time-series results; other types see every
		/// earlier result. The list is sorted newest first and its newest entry is selected. Unless
		/// UseSelectedOldAnalysis is set, that selection moves to the newest result of exactly the
		/// selected type when one exists.
		/// </summary>
		public void SetupOldAnalysisList(List<VMAnalysisDocument> oldAnalysisList, IAnalysisInfo selectedType)
		{
			if (selectedType.IsTimeSeriesAnalysis)
			{
				OldAnalysisList = oldAnalysisList.Where(a => AnalysisInfo.FromType(a.AnalysisType).IsTimeSeriesAnalysis).ToList();
			}
			else
			{
				OldAnalysisList = oldAnalysisList;
			}

			if (OldAnalysisList != null && OldAnalysisList.Any())
			{
				OldAnalysisList = OldAnalysisList.OrderByDescending(a => a.CreateTime).ToList();
				SelectedOldAnalysis = (OldAnalysisList.First());
				if (OldAnalysisList.Where(a => AnalysisInfo.FromType(a.AnalysisType).Type == selectedType.Type).Any() && !UseSelectedOldAnalysis)
				{
					SelectedOldAnalysis = OldAnalysisList.Where(a => AnalysisInfo.FromType(a.AnalysisType).Type == selectedType.Type).First();
				}
			}
			else
			{
				SelectedOldAnalysis = null;
			}

			NotifyPropertyChanged(nameof(HasNoOldAnalysis));
		}
	}
}
