/*
 * Caches per-frame analysis results and per-cell features in analysis data stores, both the one a
 * frame's database provides for its experiment and local .sdf files in a directory. Each store
 * keeps its settings records in memory, and a result is keyed by frame GUID plus the GUID of the
 * matching settings record. Loading searches the stores in list order, rejects results older than
 * the frame's change time or missing required values, and moves the store that answered to the
 * front. Saving prefers the experiment's database store, then a writable local store, then a new
 * local file. Local files are opened lazily on the first load or save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.ImageDatabase;
using System.IO;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
	public class AnalysisDataCaches
	{
		/// <summary>
		/// Wraps one open store together with an in-memory list of its settings records, so
		/// settings can be matched to their stored GUID without querying the store each time.
		/// </summary>
		private class ADSCache
		{
			/// <summary>
			/// Cache points back to the store that produced the entry; EnsureCachedWithDatabase
			/// compares it to tell whether the result already lives in the database store.
			/// </summary>
			public class ADSCacheEntry
			{
				public ADSCache Cache;
				public ADSFrameResult Result;
				public ADSFrameCellList CellList;
			}

			private class ADSSettingsEntry
			{
				public FrameAnalysisSettings Setting;
				public Guid GUID;
			}
			
			public AnalysisDataStore ADS;
			/// <summary>
			/// Set from the store's size warning and tracked by the handler in the constructor;
			/// only the choice of a local store in CacheSave checks it, and saving to a database
			/// store ignores it.
			/// </summary>
			public bool Writable;
			/// <summary>
			/// Null marks a local file store, while a value marks the database store for that
			/// experiment; CloseLocalCaches and the lookups in CacheSave rely on this split.
			/// </summary>
			public Guid? ExperimentGuid;

			public ADSCache(AnalysisDataStore ads)
			{
				// The store must already be open, because LoadSettings reads from it right away.
				if (!ads.IsOpen) throw new ArgumentException();
				ADS = ads;
				Writable = !ADS.SizeWarning;
				ADS.SizeWarningChanged += delegate { Writable = !ADS.SizeWarning; };
				LoadSettings();
			}

			/// <summary>
			/// Returns null when no settings record matches, when no result is stored, or when
			/// cells are requested but the cell list is missing.
			/// </summary>
			public ADSCacheEntry Load(Guid frameGUID, FrameAnalysisSettings settings)
			{
				var settingsGUID = FindSettingsGuid(settings);
				if (settingsGUID != Guid.Empty) return Load(frameGUID, settingsGUID, settings.WithCells);
				return null;
			}

			public void Save(FrameAnalysisData data)
			{
				// A settings record is registered before anything else so that the result and the
				// cell list can be stored under its GUID.
				var settingsGUID = FindSettingsGuid(data.Settings);
				if (settingsGUID == Guid.Empty)
				{
					settingsGUID = Guid.NewGuid();
					var settingsToSave = FrameAnalysisSettingToADSFrameSetting(data.Settings, settingsGUID);
					// Save to database
					ADS.SaveFrameSetting(settingsGUID, settingsToSave);
					// Save to internal list
					var item = new ADSSettingsEntry { GUID = settingsGUID, Setting = data.Settings.Copy() };
					mSettings.Add(item);
					// The lookup is keyed by the caller's object, so the next FindSettingsGuid
					// call with the same object takes the dictionary path.
					mSettingsLookup[data.Settings] = item;
				}

				// The loaders compare the frame's ChangeTime with this timestamp, and a frame
				// changed after this save makes the result count as stale.
				var adsResult = new ADSFrameResult { TimeStamp = DateTime.Now };
				data.StoreToADSInstance(adsResult);
				ADS.SaveFrameResult(data.Frame.GUID, settingsGUID, adsResult);

				// Without cells only the result is written, so later loads whose settings have
				// WithCells set find no cell list and miss.
				if (data.Cells != null)
				{
					var adsCellList = new ADSFrameCellList { TimeStamp = DateTime.Now };
					adsCellList.Cells = new ADSCell[data.Cells.Count];
					for (int i = 0; i < data.Cells.Count; i++)
					{
						adsCellList.Cells[i] = CellToADS(data.Cells[i]);
					}
					// SaveCells is called on the list before it is handed to the store, and
					// CreateDataFromEntry calls LoadCells after loading, so the two calls must
					// stay paired.
					adsCellList.SaveCells();
					ADS.SaveFrameCellList(data.Frame.GUID, settingsGUID, adsCellList);
				}
			}			

			private ADSCacheEntry Load(Guid frameGUID, Guid settingsGUID, bool withCells)
			{
				var adsResult = ADS.LoadFrameResult(frameGUID, settingsGUID);
				if (adsResult == null) return null;

				var entry = new ADSCacheEntry { Cache = this, Result = adsResult };
				if (withCells)
				{
					entry.CellList = ADS.LoadFrameCellList(frameGUID, settingsGUID);
					// A missing cell list discards the whole entry, even though the result itself
					// was found.
					if (entry.CellList == null) return null;
				}

				return entry;
			}

			/// <summary>
			/// Tries the dictionary first and confirms the hit with Identical, because the key is a
			/// caller's object that may have changed after it was stored; on a miss it scans every
			/// record. Guid.Empty means no record matches, and callers test for it.
			/// </summary>
			private Guid FindSettingsGuid(FrameAnalysisSettings settings)
			{
				ADSSettingsEntry item;
				if (mSettingsLookup.TryGetValue(settings, out item) && settings.Identical(item.Setting))
				{
					return item.GUID;
				}
				else
				{
					for (int i = 0; i < mSettings.Count; i++)
					{
						if (settings.Identical(mSettings[i].Setting))
						{
							// The scan match is remembered under this object so that repeated
							// calls skip the scan.
							mSettingsLookup[settings] = mSettings[i];
							return mSettings[i].GUID;
						}
					}
				}
				return Guid.Empty;
			}

			private void LoadSettings()
			{
				// Both collections are rebuilt from the store; the lookup stays empty and fills
				// lazily through FindSettingsGuid.
				mSettingsLookup.Clear();
				mSettings.Clear();

				foreach (var adsSetting in ADS.LoadAllFrameSettings())
				{
					var settingToAdd = ADSFrameSettingToFrameAnalysisSettings(adsSetting);
					mSettings.Add(new ADSSettingsEntry { GUID = adsSetting.GUID, Setting = settingToAdd });
				}
			}

			private FrameAnalysisSettings ADSFrameSettingToFrameAnalysisSettings(ADSFrameSetting ads)
			{
				var settings = new FrameAnalysisSettings();
				settings.SegmentationSettings = new SegmentationUserSettings();
				// A missing revision reads as 0 and takes the R1 branch together with revision 1,
				// while revision 2 takes the R2 branch; any other revision leaves the segmentation
				// settings at their defaults. Missing nullable fields become their type defaults.
				if (ads.SegmRevision.GetValueOrDefault(0) <= 1)
				{
					var stored = new StoredSegmentationSettingsR1();
					stored.ThresholdMethod = ads.SegmThresholdMethod.GetValueOrDefault();
					stored.ThresholdLevel = ads.SegmThresholdLevel.GetValueOrDefault();
					stored.ThresholdMethodAdaptiveGaussian = ads.SegmThresholdMethodAdaptiveGaussian.GetValueOrDefault();
					stored.MinObjectSize = ads.SegmMinObjectSize.GetValueOrDefault();
					stored.ManualSteps = ads.SegmManualSteps != null ? ads.SegmManualSteps.ToArray() : null;
					stored.CloseMarkers = ads.SegmCloseMarkers.GetValueOrDefault();
					stored.PreSmooth = ads.SegmPreSmooth.GetValueOrDefault();
					settings.SegmentationSettings.LoadFromStoredSettings(stored);
				}
				else if (ads.SegmRevision.GetValueOrDefault(0) == 2)
				{
					var stored = new StoredSegmentationSettingsR2();
					stored.ThresholdMethod = ads.SegmThresholdMethod.GetValueOrDefault();
					stored.ThresholdLevel = ads.SegmThresholdLevel.GetValueOrDefault();
					stored.MinObjectSize = ads.SegmMinObjectSize.GetValueOrDefault();
					stored.ManualSteps = ads.SegmManualSteps != null ? ads.SegmManualSteps.ToArray() : null;
					stored.PreSmooth = ads.SegmPreSmooth.GetValueOrDefault();
					settings.SegmentationSettings.LoadFromStoredSettings(stored);
				}
				// A missing offset becomes 0.
				settings.ManualThresholdOffset = ads.ThresholdOffset.GetValueOrDefault(0);
				return settings;
			}

			private ADSFrameSetting FrameAnalysisSettingToADSFrameSetting(FrameAnalysisSettings settings, Guid guid)
			{
				var ads = new ADSFrameSetting { GUID = guid };
				var stored = settings.SegmentationSettings.SaveToStoredSettings();
				// Revision 2 is written here, so settings saved by this cache are read back
				// through the R2 branch.
				ads.SegmRevision = 2;
				ads.SegmThresholdMethod = stored.ThresholdMethod;
				ads.SegmThresholdLevel = stored.ThresholdLevel;
				ads.SegmMinObjectSize = stored.MinObjectSize;
				ads.SegmPreSmooth = stored.PreSmooth;
				ads.SegmManualSteps = stored.ManualSteps;
				ads.ThresholdOffset = settings.ManualThresholdOffset;
				return ads;
			}

			List<ADSSettingsEntry> mSettings = new List<ADSSettingsEntry>();
			Dictionary<FrameAnalysisSettings, ADSSettingsEntry> mSettingsLookup = new Dictionary<FrameAnalysisSettings, ADSSettingsEntry>();
		}

		/// <summary>
		/// Order matters: LoadBestEntry searches front to back and moves the answering store to the
		/// front, and stores found closed are removed when they are reached.
		/// </summary>
		List<ADSCache> mCaches = new List<ADSCache>();

		/// <summary>
		/// Set by OpenLocalCaches and cleared by CloseLocalCaches; CreateNewLocalCache works only
		/// while it is set.
		/// </summary>
		bool mLocalCachesOpened;
		string mLocalCachesPath;

		public AnalysisDataCaches(string localCachesPath)
		{
			mLocalCachesPath = localCachesPath;		
		}

		public FrameAnalysisData CacheLoad(ModelFrame frame, FrameAnalysisSettings settings)
		{
			// Returns null when no store holds a fresh, complete entry, or when the entry's cell
			// list cannot be unpacked.
			var entry = LoadBestEntry(frame, settings);
			if (entry != null) return CreateDataFromEntry(frame, settings, entry);
			else return null;
		}

		public void CacheSave(ModelFrame frame, FrameAnalysisData data, bool withDatabase)
		{
			// Save preference goes:
			//		1. database (live), 2. database (reload)
			//		3. local (live), 4. local (new)

			ADSCache preferredCache = null;

			#region Try database
			// With withDatabase false the save goes straight to the local stores.
			if (withDatabase)
			{
				// Look for DB with this experiment live
				preferredCache = mCaches.FirstOrDefault(c => c.ExperimentGuid == frame.Take);
				// A database store that has closed is dropped so that a fresh one is fetched
				// below.
				if (preferredCache != null && !preferredCache.ADS.IsOpen)
				{
					mCaches.Remove(preferredCache);
					preferredCache = null;
				}

				if (preferredCache == null)
				{
					var ads = frame.Database.GetAnalysisDataStoreByExperiment(frame.Take, true);
					if (ads != null)
					{
                        preferredCache = new ADSCache(ads) { ExperimentGuid = frame.Take };
						mCaches.Add(preferredCache);
					}
				}
			}
			#endregion

			#region Try local cache
			if (preferredCache == null)
			{
				if (!mLocalCachesOpened) OpenLocalCaches();
				// Takes the first writable local store in list order, which loads may reorder.
				preferredCache = mCaches.FirstOrDefault(c => c.ExperimentGuid == null && c.Writable);
				// CreateNewLocalCache returns null when the directory is missing or the file
				// cannot be created and opened, which leads to the message below.
				if (preferredCache == null) preferredCache = CreateNewLocalCache();
			}
			#endregion

			if (preferredCache == null)
			{
				Console.WriteLine("No cache available for save");
				return;
			}

			preferredCache.Save(data);
		}

        // Check to see if a database ADS entry has been cached.  If it has not been cached, save it
        public void EnsureCachedWithDatabase(ModelFrame frame, FrameAnalysisSettings settings)
        {
            // The experiment's database store is found or fetched the same way as in CacheSave,
            // but here its absence throws instead of falling back to a local store.
            ADSCache databaseCache = mCaches.FirstOrDefault(c => c.ExperimentGuid == frame.Take);
            if (databaseCache != null && !databaseCache.ADS.IsOpen)
            {
                mCaches.Remove(databaseCache);
                databaseCache = null;
            }


            if (databaseCache == null)
            {
                var ads = frame.Database.GetAnalysisDataStoreByExperiment(frame.Take, true);
                if (ads != null)
                {
                    databaseCache = new ADSCache(ads) { ExperimentGuid = frame.Take };
                    mCaches.Add(databaseCache);
                }
            }

            if (databaseCache == null) throw new Exception("Failed to aquire database ADS for experiment");

            var entry = databaseCache.Load(frame.GUID, settings);
            // A result older than the frame's last change is treated as absent.
            if (entry != null && frame.ChangeTime > entry.Result.TimeStamp)
            {
                entry = null;
            }

            // When the database store has no fresh, complete entry, all stores are searched and
            // the best entry is copied into the database store, but only when it came from another
            // store.
            if (entry == null || Incomplete(entry))
            {
                entry = LoadBestEntry(frame, settings);
                if (entry != null && entry.Cache != databaseCache)
                {
                    databaseCache.Save(CreateDataFromEntry(frame, settings, entry));
                }
            }
        }

		private ADSCache.ADSCacheEntry LoadBestEntry(ModelFrame frame, FrameAnalysisSettings settings)
		{			
			// Every store in the list is opened lazily before searching, so the first load or save
			// triggers it.
			if (!mLocalCachesOpened) OpenLocalCaches();

			ADSCache.ADSCacheEntry foundEntry = null;
			ADSCache.ADSCacheEntry entry = null;
			int i = 0;
			// The loop stops at the first usable entry, which leaves i one past the index of the
			// store that answered.
			while (i < mCaches.Count && entry == null)
			{				
				if (!mCaches[i].ADS.IsOpen)
				{
					// i is not advanced, because the next store shifts into slot i.
					mCaches.RemoveAt(i);
				}
				else
				{
					entry = mCaches[i].Load(frame.GUID, settings);
					// A stale entry is discarded and the search moves on to the next store.
					if (entry != null && frame.ChangeTime > entry.Result.TimeStamp)
					{
						entry = null;
					}
					if (entry != null)
					{
						if ( Incomplete(entry) )
						{
							entry = null;
						}

						// This runs only after the freshness and completeness checks, so
						// foundEntry only ever holds a usable entry or null.
						foundEntry = entry;
					}

					++i;
				}

                //If we reach the end and do not find a cache entry, look up the DB cache
                if (entry == null && i >= mCaches.Count)
				{
					// The database store is added at most once, because after it is appended Any
					// finds it and no further store is appended.
					if (!mCaches.Any(c => c.ExperimentGuid == frame.Take))
					{
						var ads = frame.Database.GetAnalysisDataStoreByExperiment(frame.Take, false);
						if (ads != null)
						{
							mCaches.Add(new ADSCache(ads) { ExperimentGuid = frame.Take });
						}
					}
				}
			}
			
			//Move the cache holding the entry that was found to the beginning of the lookup queue.
			if(foundEntry != null && i-1 > 0)
			{
				ADSCache foundCache = mCaches[i-1];
				mCaches.RemoveAt(i-1);
				mCaches.Insert(0, foundCache);
			}

			return foundEntry;

		}

		/// <summary>
		/// An entry counts as incomplete when it lacks a threshold level or its average hull
		/// convexity is infinite; callers treat such entries as misses so that the result can be
		/// replaced.
		/// </summary>
		private bool Incomplete(ADSCache.ADSCacheEntry entry)
		{
			bool incomplete = false;

			if (!entry.Result.ThresholdLevel.HasValue)
			{
				incomplete = true;
			}
			if (Double.IsInfinity(entry.Result.AvgHULLCONVEXITY))
			{
				incomplete = true;
			}
			return incomplete;
		}

		private void OpenLocalCaches()
		{
			// Local stores are closed first so that repeated calls do not add the same files
			// twice, while database stores stay in the list.
			CloseLocalCaches();
			if (!Directory.Exists(mLocalCachesPath))
				Directory.CreateDirectory(mLocalCachesPath);

			// Every .sdf file in the directory is tried, and files that fail to open are skipped.
			foreach (var file in Directory.GetFiles(mLocalCachesPath, "*.sdf"))
			{
				var ads = new AnalysisDataStore(file);
				if (ads.Open())
				{
					var cache = new ADSCache(ads);
					mCaches.Add(cache);
				}
			}
			mLocalCachesOpened = true;
		}

		private void CloseLocalCaches()
		{
			// The loop walks backwards so that RemoveAt does not skip the item shifted into the
			// freed slot.
			for (int i = mCaches.Count - 1; i >= 0; i--)
			{
				if (mCaches[i].ExperimentGuid == null)
				{
					mCaches[i].ADS.Close();
					mCaches.RemoveAt(i);
				}
			}
			mLocalCachesOpened = false;
		}

		private ADSCache CreateNewLocalCache()
		{
			if (mLocalCachesOpened && Directory.Exists(mLocalCachesPath))
			{
				// The dot is removed from the random name and the extension is added; for example
				// "abcdefgh.ijk" becomes "abcdefghijk.sdf".
				var fileName = Path.GetRandomFileName().Replace(".", "") + ".sdf";
				var ads = new AnalysisDataStore(Path.Combine(mLocalCachesPath, fileName));
				if (ads.Create() && ads.Open())
				{
					var cache = new ADSCache(ads);
					mCaches.Add(cache);
					return cache;
				}
			}
			return null;
		}

		/// <summary>
		/// Uses the caller's settings object, leaves Cells null when the entry has no cell list,
		/// and returns null when LoadCells leaves the stored cells null.
		/// </summary>
		private FrameAnalysisData CreateDataFromEntry(ModelFrame frame, FrameAnalysisSettings settings, ADSCache.ADSCacheEntry entry)
		{
			var data = new FrameAnalysisData();
			data.Frame = frame;
			data.Settings = settings;
			// Runs before ADSToCell, which reads the holographic channel values from data to
			// derive physical units.
			data.LoadFromADS(entry.Result);
			if (entry.CellList != null)
			{
				entry.CellList.LoadCells();
				if (entry.CellList.Cells != null)
				{
					data.Cells = new List<ModelCell>();
					foreach (var cell in entry.CellList.Cells)
					{
						data.Cells.Add(ADSToCell(cell, data));
					}
				}
				else return null;
			}
			return data;
		}

		/// <summary>
		/// Copies the stored raw values and derives physical ones from data's scales; for example,
		/// 100 pixels of area at 0.5 um per pixel give 25 um². CENTROIDYUM flips the axis: a height
		/// of 100 um with a centroid row of 40 at 0.5 gives 100 - 20 = 80. Volume is the phase sum
		/// times the Z scale times the square of um per pixel.
		/// </summary>
		private static ModelCell ADSToCell(ADSCell ads, FrameAnalysisData data)
		{
			return new ModelCell
			{
				Frame = data.Frame,
				OnEdge = ads.OnEdge,
				Label = ads.Label,
				Perimeter = ads.Perimeter,
				Features =
				{
					[CellFeature.PHASESHIFTSUM] = ads.RawIntensitySum,
					[CellFeature.PHASESHIFTMAX] = ads.RawIntensityMax,
					[CellFeature.PHASESHIFTMIN] = ads.RawIntensityMin,
					[CellFeature.PHASESHIFTAVG] = ads.RawIntensityAvg,
					[CellFeature.PHASESHIFTSTD] = ads.RawIntensityStd,
					[CellFeature.OPTICALPATHLENGTHMAXUM] = (float)(ads.RawIntensityMax * data.HolographicChannelWavelengthUm),
					[CellFeature.OPTICALPATHLENGTHAVGUM] = (float)(ads.RawIntensityAvg * data.HolographicChannelWavelengthUm),
					[CellFeature.THICKNESSMAXUM] = (float)(ads.RawIntensityMax * data.HolographicChannelZscale),
					[CellFeature.THICKNESSAVUM] = (float)(ads.RawIntensityAvg * data.HolographicChannelZscale),
					[CellFeature.VOLUMEUM3] = (float)(ads.RawIntensitySum * data.HolographicChannelZscale * data.HolographicChannelUmPerPixel * data.HolographicChannelUmPerPixel),
					[CellFeature.PEAKX] = ads.PeakX,
					[CellFeature.PEAKY] = ads.PeakY,
					[CellFeature.AREAPXL] = ads.AreaPxl,
					[CellFeature.AREAUM2] = (float)(ads.AreaPxl * data.HolographicChannelUmPerPixel * data.HolographicChannelUmPerPixel),
					[CellFeature.PERIMETERPXL] = ads.PerimeterLengthPxl,
					[CellFeature.PERIMETERUM] = (float)(ads.PerimeterLengthPxl * data.HolographicChannelUmPerPixel),
					[CellFeature.BOXEDCENTERX] = ads.BoxedCenterX,
					[CellFeature.BOXEDCENTERY] = ads.BoxedCenterY,
					[CellFeature.BOXEDLENGTHPXL] = ads.BoxedLengthPxl,
					[CellFeature.BOXEDBREADTHPXL] = ads.BoxedHeightPxl,
					[CellFeature.BOXEDLENGTHUM] = (float)(ads.BoxedLengthPxl * data.HolographicChannelUmPerPixel),
					[CellFeature.BOXEDBREADTHUM] = (float)(ads.BoxedHeightPxl * data.HolographicChannelUmPerPixel),
					[CellFeature.ECCENTRICITY] = ads.Eccentricity,
					[CellFeature.IRREGULARITY] = ads.Irregularity,
					[CellFeature.HULLCONVEXITY] = ads.HullConvexity,
					[CellFeature.SHAPECONVEXITY] = ads.ShapeConvexity,
					[CellFeature.ROUGHNESSAV] = ads.RoughnessAv,
					[CellFeature.ROUGHNESSRMS] = ads.RoughnessRMS,
					[CellFeature.ROUGHNESSSKEW] = ads.RoughnessSkew,
					[CellFeature.ROUGHNESSKURT] = ads.RoughnessKurt,
					[CellFeature.TEXTURECONTRAST] = ads.TextureContrast,
					[CellFeature.TEXTUREHOMOGENEITY] = ads.TextureHomogeneity,
					[CellFeature.TEXTUREENTROPY] = ads.TextureEntropy,
					[CellFeature.TEXTUREENERGY] = ads.TextureEnergy,
					[CellFeature.TEXTUREMAXPROB] = ads.TextureMaxProb,
					[CellFeature.TEXTURECLUSTERTENDENCY] = ads.TextureClusterTendency,
					[CellFeature.TEXTURECLUSTERSHADE] = ads.TextureClusterShade,
					[CellFeature.TEXTURECORRELATIONINFO1] = ads.TextureCorrelationInfo1,
					[CellFeature.TEXTURECORRELATIONINFO2] = ads.TextureCorrelationInfo2,
					[CellFeature.TEXTURECORRELATION] = ads.TextureCorrelation,
					[CellFeature.CENTROIDXPXL] = ads.CentroidX,
					[CellFeature.CENTROIDYPXL] = ads.CentroidY,
					[CellFeature.CENTROIDXUM] = (float)(ads.CentroidX * data.HolographicChannelUmPerPixel),
					[CellFeature.CENTROIDYUM] = (float)(data.HolographicChannelHeightUm - ads.CentroidY * data.HolographicChannelUmPerPixel),
					[CellFeature.FLSAINTENSITYSUM] = ads.FlsAIntensitySum,
					[CellFeature.FLSAINTENSITYAVG] = ads.FlsAIntensityAvg,
					[CellFeature.FLSAINTENSITYMIN] = ads.FlsAIntensityMin,
					[CellFeature.FLSAINTENSITYMAX] = ads.FlsAIntensityMax,
					[CellFeature.FLSAINTENSITYSTD] = ads.FlsAIntensityStd,
					[CellFeature.FLSAINTENSITYAREA] = (float)(ads.FlsAIntensityArea * data.HolographicChannelUmPerPixel * data.HolographicChannelUmPerPixel)
				}
			};
		}

		/// <summary>
		/// Writes only raw and pixel-unit features, since ADSToCell derives the physical ones again
		/// on load. The int casts drop fractions, so a centroid of 12.7 is stored as 12.
		/// </summary>
		private static ADSCell CellToADS(ModelCell cell)
		{
			return new ADSCell
			{
				Perimeter = cell.Perimeter,
				Label = cell.Label,
				OnEdge = cell.OnEdge,
				RawIntensitySum = cell.Features[CellFeature.PHASESHIFTSUM],
				RawIntensityMax = cell.Features[CellFeature.PHASESHIFTMAX],
				RawIntensityMin = cell.Features[CellFeature.PHASESHIFTMIN],
				RawIntensityAvg = cell.Features[CellFeature.PHASESHIFTAVG],
				RawIntensityStd = cell.Features[CellFeature.PHASESHIFTSTD],
				AreaPxl = (int)cell.Features[CellFeature.AREAPXL],
				PerimeterLengthPxl = cell.Features[CellFeature.PERIMETERPXL],
				PeakX = (int)cell.Features[CellFeature.PEAKX],
				PeakY = (int)cell.Features[CellFeature.PEAKY],
				BoxedCenterX = (int)cell.Features[CellFeature.BOXEDCENTERX],
				BoxedCenterY = (int)cell.Features[CellFeature.BOXEDCENTERY],
				BoxedLengthPxl = (int)cell.Features[CellFeature.BOXEDLENGTHPXL],
				BoxedHeightPxl = (int)cell.Features[CellFeature.BOXEDBREADTHPXL],
				CentroidX = (int)cell.Features[CellFeature.CENTROIDXPXL],
				CentroidY = (int)cell.Features[CellFeature.CENTROIDYPXL],
				Eccentricity = cell.Features[CellFeature.ECCENTRICITY],
				Irregularity = cell.Features[CellFeature.IRREGULARITY],
				HullConvexity = cell.Features[CellFeature.HULLCONVEXITY],
				ShapeConvexity = cell.Features[CellFeature.SHAPECONVEXITY],
				RoughnessAv = cell.Features[CellFeature.ROUGHNESSAV],
				RoughnessRMS = cell.Features[CellFeature.ROUGHNESSRMS],
				RoughnessSkew = cell.Features[CellFeature.ROUGHNESSSKEW],
				RoughnessKurt = cell.Features[CellFeature.ROUGHNESSKURT],
				TextureContrast = cell.Features[CellFeature.TEXTURECONTRAST],
				TextureHomogeneity = cell.Features[CellFeature.TEXTUREHOMOGENEITY],
				TextureEntropy = cell.Features[CellFeature.TEXTUREENTROPY],
				TextureEnergy = cell.Features[CellFeature.TEXTUREENERGY],
				TextureMaxProb = cell.Features[CellFeature.TEXTUREMAXPROB],
				TextureClusterTendency = cell.Features[CellFeature.TEXTURECLUSTERTENDENCY],
				TextureClusterShade = cell.Features[CellFeature.TEXTURECLUSTERSHADE],
				TextureCorrelationInfo1 = cell.Features[CellFeature.TEXTURECORRELATIONINFO1],
				TextureCorrelationInfo2 = cell.Features[CellFeature.TEXTURECORRELATIONINFO2],
				TextureCorrelation = cell.Features[CellFeature.TEXTURECORRELATION],
				FlsAIntensitySum = cell.Features[CellFeature.FLSAINTENSITYSUM],
				FlsAIntensityAvg = cell.Features[CellFeature.FLSAINTENSITYAVG],
				FlsAIntensityMin = cell.Features[CellFeature.FLSAINTENSITYMIN],
				FlsAIntensityMax = cell.Features[CellFeature.FLSAINTENSITYMAX],
				FlsAIntensityStd = cell.Features[CellFeature.FLSAINTENSITYSTD],
				FlsAIntensityArea = cell.Features[CellFeature.FLSAINTENSITYAREA]
			};
		}
	}
}
