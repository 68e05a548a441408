/*
 * Drives creation of a new analysis result for one experiment in two stages. PrepareForNewAnalysis
 * builds a VMCreateResultView limited to licensed, supported analysis types, and keeps its name,
 * options and earlier-result list in step with the chosen type through a PropertyChanged handler.
 * StartNewAnalysisInteractiveAsync then creates the analysis through the factory and sets it up in
 * a background task while a job dialog shows progress. It then adds the result to the shared
 * analysis list and saves it. Both stages share the availability check and name generation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RENRIVAN.Common;
using RENRIVAN.HAL;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Analysis.CellCount;
using RENRIVAN.HstudioNG.Models.Analysis.CellQC;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
	public sealed class VMNewAnalysis : VMBase
	{
		public VMNewAnalysis(Experiment experiment, VMAnalysisList analysisList, IAnalysisFactory factory, IApplicationRegistry appRegistry, IUIServices uiServices, object ownerVM)
		{
			mExperiment = experiment;
			mAnalysisList = analysisList;
			mFactory = factory;
			mAppRegistry = appRegistry;
			mUIServices = uiServices;
			mOwnerVM = ownerVM;
		}

		/// <summary>
		/// Returns null when no licensed type is supported by the experiment. Otherwise both caches
		/// start on, every timepoint is used, and the factory's default type is preselected if
		/// offered, else the first type.
		/// </summary>
		public VMCreateResultView PrepareForNewAnalysis()
		{
			VMCreateResultView vm = new VMCreateResultView();

			vm.UseBadImagesCache = true;
			vm.UseResultsCache = true;
			vm.EveryXTimepoint = 1;

			var analysisTypes = GetLicensedAnalysisTypes().Where(t => !mFactory.CheckAnalysisAvailablity(mExperiment, t).HasFlag(AnalysisAvailablity.NotSupported));
			vm.AnalysisTypes.AddRange(analysisTypes.Select(t => AnalysisInfo.FromType(t)));
			if (vm.AnalysisTypes.Any())
			{
				vm.SelectedAnalysisType = vm.AnalysisTypes.FirstOrDefault(i => i.Type == GetDefaultAnalysisType()) ?? vm.AnalysisTypes.First();
				vm.SetupOldAnalysisList(mAnalysisList.Analyses.ToList(), vm.SelectedAnalysisType);
			}
			else
			{
				return null;
			}

			string autoName = null;

			// Recomputes everything that depends on the type: auto name, step option, availability
			// issue and timeline. It also decides whether one timepoint can be picked, which needs
			// a non-time-series type and more than one timepoint. autoName keeps the generated
			// name so later events can tell whether the user edited it.
			void OnTypeChanged(IAnalysisInfo analysis)
			{
				vm.Name = GenerateAutoName(analysis);

				vm.EnableEveryXTimepoint = analysis.IsTimeSeriesAnalysis && analysis.SupportsAnalyzingEveryXTimepoint;
				vm.IssueText = CheckAnalysisAvailabilityIssue(vm.SelectedAnalysisType);
				vm.HasIssue = vm.IssueText != null;
				vm.SetTimeline(Timeline.CreateFromFrames(mExperiment.Data.AllFrames));
				vm.ShowTimePointSlider = !analysis.IsTimeSeriesAnalysis && vm.NumberOfTimepoints > 1;
				autoName = vm.Name;
			}

			OnTypeChanged(vm.SelectedAnalysisType);

			// A type change rebuilds the earlier-result list and reruns OnTypeChanged, which
			// overwrites the name. A timepoint change renames only while the name still equals the
			// last generated one, so a name the user typed is kept.
			vm.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == nameof(VMCreateResultView.SelectedAnalysisType))
				{
					vm.SetupOldAnalysisList(mAnalysisList.Analyses.ToList(), vm.SelectedAnalysisType);
					OnTypeChanged(vm.SelectedAnalysisType);
				}
				else if (e.PropertyName == nameof(VMCreateResultView.SelectedTimepoint) && vm.Name == autoName)
				{
					autoName = vm.Name = GenerateAutoName(vm.SelectedAnalysisType, vm.SelectedTimepoint);
				}
			};

			return vm;
		}

		/// <summary>
		/// Loads the earlier result if needed, creates and configures the analysis, sets it up off
		/// the UI thread, adds it to the list and saves it. Progress runs 0–5 for loading, to 10
		/// for adding the experiment, to 80 for setup, and 85–100 for saving. Returns the saved
		/// document, or null on cancellation or on any error, which is logged and shown.
		/// </summary>
		public async Task<VMAnalysisDocument> StartNewAnalysisInteractiveAsync(AnalysisType type, string name, int everyXTimepoint = 1, 
			bool useResultsCache = true, bool useBadImagesCache = true, int timeIndex = 1, bool baseOnOldAnalysis = false, VMAnalysisDocument oldAnalysis = null)
		{
			Console.WriteLine($@"VMAnalysisDocuments: Starting new {type} analysis.");

			var job = new Job($"Analyzing {type}");

			var dialog = mUIServices.JobDialogs.DialogFor(job, mOwnerVM);
			dialog.AutoClose = false;
			var pg = new ProgressGenerator(job.ProgressReport);
			AnalysisBase analysis = null;
			try
			{
				if (baseOnOldAnalysis && oldAnalysis != null)
				{
					// Loaded only when not already in memory, because its datasets are handed to
					// SetupNew below.
					if (oldAnalysis?.Model?.Analysis == null)
					{
						await Task.Run(() =>
						{
							oldAnalysis.Model.LoadFromStorage(job.Cancellation, pg.ObserveTo(5).NewTokenProgress());
						});
					}
				}

				pg.Report(5);
				await dialog.Show().WhenShown();

				try
				{
					analysis = mFactory.CreateAnalysis(type);
					// Only these two analysis kinds take a single time index; other kinds ignore
					// timeIndex.
					if (analysis is CellCountAnalysis count)
					{
						count.TimeIndexToAnalyze = timeIndex;
					}
					else if (analysis is CellQCAnalysis qc)
					{
						qc.TimeIndexToAnalyze = timeIndex;
					}

					analysis.UseBadImagesCache = useBadImagesCache;
					analysis.UseResultsCache = useResultsCache;

					// A time-series analysis based on an earlier time-series result takes that
					// result's step; in every other case it takes everyXTimepoint.
					if (analysis is TimeseriesAnalysis timeSeriesAnalysis)
					{
						if (baseOnOldAnalysis && oldAnalysis != null)
						{
							if (oldAnalysis?.Model?.Analysis != null)
							{
								if (oldAnalysis?.Model?.Analysis is TimeseriesAnalysis timeSeriesOld)
								{
									timeSeriesAnalysis.EveryXTimepoint = timeSeriesOld.EveryXTimepoint;
								}
								else
								{
									timeSeriesAnalysis.EveryXTimepoint = everyXTimepoint;
								}
							}
							else
							{
								timeSeriesAnalysis.EveryXTimepoint = everyXTimepoint;
							}
						}
						else
						{
							timeSeriesAnalysis.EveryXTimepoint = everyXTimepoint;
						}
					}

					job.Task = Task.Run(() =>
					{
						analysis.AddExperiment(mExperiment, pg.ObserveTo(10).NewTokenProgress());

						if (baseOnOldAnalysis && oldAnalysis != null)
						{
							// The analysis should re-use valid results from the old analysis
							analysis.SetupNew(job.Cancellation, pg.ObserveTo(80).NewTokenProgress(), oldAnalysis.Model.Analysis.Datasets);
						}
						else
						{
							analysis.SetupNew(job.Cancellation, pg.ObserveTo(80).NewTokenProgress(), null);
						}

						// Set back to true after setup, so the passed cache flags only govern this
						// setup run.
						analysis.UseBadImagesCache = true;
						analysis.UseResultsCache = true;
					});
					await job.Task;
				}
				catch
				{
					// The partly created analysis never reaches the list, so it is disposed here
					// before the outer handlers see the exception.
					analysis?.Dispose();
					throw;
				}

				var document = mAnalysisList.AddAnalysis(analysis, name);

				pg.Report(85, "Saving");
				await document.SaveAsync(pg.ObserveTo(100).NewTokenProgress());
				return document;
			}
			catch (OperationCanceledException)
			{
				// Cancellation, including a canceled job task, ends quietly with null.
				return null;
			}
			catch (Exception ex)
			{
				App.LogException(ex);
				mUIServices.MessageBoxes.Show("Error", "There was a problem creating the analysis result.", ex.Message, MessageIcon.Error, mOwnerVM);
				return null;
			}
			finally
			{
				// Runs on success, cancellation and error alike. The dialog has AutoClose off, so
				// it is filled to 100, kept for 200 ms and closed here.
				pg.Report(100);
				await Task.Delay(200);
				dialog.Close();

				// Setup counts frames whose settings differed between the treatments they belonged
				// to; the message names the earlier result.
				if (analysis != null && analysis.NumSetupFrameConflicts > 0)
				{
					mUIServices.MessageBoxes.Show("Frame merges", $"\"{oldAnalysis.Name}\" had one or more control groups where {analysis.NumSetupFrameConflicts } frames had different settings depending on which treatment they were associated with. For these frames, the settings from their first occurrence are used in the new result.", null, MessageIcon.Info, mOwnerVM);
				}
			}
		}

		/// <summary>
		/// Shows the availability issue in a message box and returns false, or returns true when
		/// there is none.
		/// </summary>
		public bool CheckAnalysisAvailableInteractive(IAnalysisInfo analysisInfo)
		{
			var message = CheckAnalysisAvailabilityIssue(analysisInfo);
			if (message != null)
			{
				mUIServices.MessageBoxes.Show("Could not create result", message, null, MessageIcon.Exclamation, mOwnerVM);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Evaluated lazily; a type listed by more than one application appears once per listing.
		/// </summary>
		private IEnumerable<AnalysisType> GetLicensedAnalysisTypes()
		{
			return mAppRegistry.Applications
				.SelectMany(a => a.Analyses)
				.Select(a => a.Type)
				.Where(a => mAppRegistry.IsLicensed(a));
		}

		private AnalysisType GetDefaultAnalysisType()
		{
			return mFactory.GetDefaultAnalysisType(mExperiment);
		}

		/// <summary>
		/// Returns null only when the factory reports exactly Available. Flags are tested in order,
		/// so with several set, the first matching message wins.
		/// </summary>
		private string CheckAnalysisAvailabilityIssue(IAnalysisInfo analysisInfo)
		{
			AnalysisAvailablity availability = mFactory.CheckAnalysisAvailablity(mExperiment, analysisInfo.Type);
			if (availability != AnalysisAvailablity.Available)
			{
				if (availability.HasFlag(AnalysisAvailablity.TooFewTimepoints))
				{
					return "The experiment has too few timepoints for " + analysisInfo.NameLong;
				}
				else if (availability.HasFlag(AnalysisAvailablity.NeedConditions))
				{
					return analysisInfo.NameLong + 
					       " requires conditions and doses to be defined for the experiment. Please use the edit experiment functionality to setup conditions and doses.";
				}
				else if (availability.HasFlag(AnalysisAvailablity.NeedTreatments))
				{
					return analysisInfo.NameLong +
					       " requires treatments to be defined for the experiment. Please use the edit experiment functionality to setup treatments.";
				}
				else
				{
					return analysisInfo.NameLong + " is not supported for the experiment.";
				}
			}

			return null;
		}
		
		/// <summary>
		/// Appends the elapsed time for timepoints past index 1. On a clash with an existing result
		/// name, numbers from 2 are tried, e.g. a taken "Name" becomes "Name (2)", then "Name (3)".
		/// The numbered form drops the time suffix.
		/// </summary>
		private string GenerateAutoName(IAnalysisInfo analysisInfo, VMTimepoint timepoint = null)
		{
			if (analysisInfo == null)
			{
				return string.Empty;
			}

			string baseName = analysisInfo.NameShort;
			if (timepoint != null && timepoint.Index > 1)
			{
				baseName += $@" @ {timepoint.PassedTimeString}";
			}
			string name = baseName;

			int resultNumber = 2;
			while (mAnalysisList.Analyses.Any(a => a.Name.Equals(name)))
			{
				name = $"{analysisInfo.NameShort} ({resultNumber})";
				resultNumber++;
			}
			return name;
		}

		/// <summary>
		/// This field and those below are supplied once by the constructor.
		/// </summary>
		private Experiment mExperiment;

		private VMAnalysisList mAnalysisList;

		private IAnalysisFactory mFactory;
		private IApplicationRegistry mAppRegistry;
		private IUIServices mUIServices;
		private object mOwnerVM;
	}
}
