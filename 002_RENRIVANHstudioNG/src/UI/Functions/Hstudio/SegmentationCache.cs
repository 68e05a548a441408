using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Legacy;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
	/// <summary>
	/// Provides a cache for holding segmentation results to prevent threads from re-running segmentation unless needed.
	/// </summary>
	class SegmentationCache
	{
		/// <summary>
		/// Cache entry.
		/// </summary>
		private class CacheEntry
		{
			public ModelFrame Frame;
			public SegmentationResult Result;
			public DateTime Entered;
			/// <summary>
			/// Non-null if reserved, containing existing users.
			/// </summary>
			public List<object> Users;
		}

		#region Members

		/// <summary>
		/// Keyed by frame. An entry whose Users is non-null is reserved, and MakeRoomFor never
		/// evicts it. A reserved entry may still have a null Result until a result is inserted.
		/// </summary>
		Dictionary<ModelFrame, CacheEntry> Data = new Dictionary<ModelFrame, CacheEntry>();
		/// <summary>
		/// The limit counts every entry, reserved ones included. Only unreserved entries are
		/// evicted, so the count can exceed it when reservations alone fill the cache.
		/// </summary>
		int mNonReservedMaxSize = 50;

		#endregion Members

		public SegmentationCache(int nonReservedMaxSize)
		{
			mNonReservedMaxSize = nonReservedMaxSize;
		}

		/// <summary>
		/// Get result of a particular frame
		/// </summary>
		/// <param name="frame">Frame to look up</param>
		/// <returns>Cached result or null</returns>
		public SegmentationResult Get(ModelFrame frame)
		{
			SegmentationResult ret = null;
			lock (this)
			{
				if (Data.ContainsKey(frame))
				{
					// Null here means either no entry or a reserved entry still waiting for a
					// result.
					ret = Data[frame].Result;
				}
			}

			return ret;
		}

		/// <summary>
		/// Get result of a set of frames
		/// </summary>
		/// <param name="frames">Frames to look up</param>
		/// <param name="nonPresent">If not null, this list is populated by frames that do not have result</param>
		/// <returns>Cached results of the frames that have one</returns>
		public List<SegmentationResult> Get(IEnumerable<ModelFrame> frames, List<ModelFrame> nonPresent = null)
		{
			List<SegmentationResult> ret = new List<SegmentationResult>();
			lock (this)
			{
				foreach (ModelFrame f in frames)
				{
					// Unlike NonPresent, an entry with a null Result counts as missing here.
					if (Data.ContainsKey(f) && Data[f].Result != null)
					{
						ret.Add(Data[f].Result);
					}
					else
					{
						if (nonPresent != null)
							nonPresent.Add(f);
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Insert segmentation result into the cache (results will be preserved only for reserved frames)
		/// </summary>
		public void Insert(SegmentationResult result)
		{
			lock (this)
			{
				// already contains
				if (Data.ContainsKey(result.Frame))
				{
					Data[result.Frame].Result = result;
					// Refreshing Entered makes the entry the newest, so it is evicted last.
					Data[result.Frame].Entered = DateTime.Now;
				}
				else
				{
					// When every remaining entry is reserved and the cache is full, the result is
					// dropped.
					if(MakeRoomFor(1) >= 1)
						Data.Add(result.Frame, new CacheEntry() { Frame = result.Frame, Result = result, Entered = DateTime.Now });
				}
			}
		}

		/// <summary>
		/// Insert segmentation result into the cache (results will be preserved only for reserved frames)
		/// </summary>
		public void Insert(IEnumerable<SegmentationResult> results)
		{
			lock (this)
			{
				List<SegmentationResult> notAlreadyIn = new List<SegmentationResult>();
				foreach (SegmentationResult result in results)
				{
					// already contains
					if (Data.ContainsKey(result.Frame))
					{
						Data[result.Frame].Result = result;
						Data[result.Frame].Entered = DateTime.Now;
					}
					else
					{
						notAlreadyIn.Add(result);
					}
				}

				// Example with limit 50, 48 entries and 5 new results: 5 - (50 - 48) = 3 oldest
				// unreserved entries are evicted and 5 is returned. With only one unreserved
				// entry, the call returns 50 - 47 = 3.
				int availableSpace = MakeRoomFor(notAlreadyIn.Count);

				// Results beyond the free space are dropped, in the order they were enumerated.
				for (int i = 0; i < Math.Min(availableSpace, notAlreadyIn.Count); ++i)
				{
					Data.Add(notAlreadyIn[i].Frame, new CacheEntry() { Frame = notAlreadyIn[i].Frame, Result = notAlreadyIn[i], Entered = DateTime.Now });
				}
			}
		}

		/// <summary>
		/// Update the result if it already exists
		/// </summary>
		public void Update(SegmentationResult result)
		{
			lock (this)
			{
				// already contains
				if (Data.ContainsKey(result.Frame))
				{
					Data[result.Frame].Result = result;
					Data[result.Frame].Entered = DateTime.Now;
				}
			}
		}

		/// <summary>
		/// Remove all results for the given frame (does not error if already absent)
		/// </summary>
		public void Remove(ModelFrame frame)
		{
			lock (this)
			{
				Data.Remove(frame);
			}
		}

		/// <summary>
		/// Remove all results for the frames with given GUIDs (does not error if already absent)
		/// </summary>
		public void Remove(IEnumerable<Guid> frameGuids)
		{
			lock (this)
			{
				foreach (Guid guid in frameGuids)
				{
					// Each GUID is found by a linear scan of the keys.
					ModelFrame found = Data.Keys.FirstOrDefault(f => f.GUID == guid);
					if (found != null)
					{
						Data.Remove(found);
					}
				}
			}
		}

		/// <summary>
		/// Remove all results for the frames with given GUID if not reserved (does not error if already absent)
		/// </summary>
		public void RemoveNonReserved(Guid guid)
		{
			lock (this)
			{
				ModelFrame found = Data.Keys.FirstOrDefault(f => f.GUID == guid);
				if (found != null && Data[found].Users == null)
				{
					Data.Remove(found);
				}
			}
		}

		/// <summary>
		/// List of frames without result in the cache
		/// </summary>
		public List<ModelFrame> NonPresent(IEnumerable<ModelFrame> frames)
		{
			List<ModelFrame> ret = null;
			lock (this)
			{
				// A reserved placeholder with a null Result counts as present here.
				ret = frames.Where(f => !Data.ContainsKey(f)).ToList();
			}

			return ret;
		}

		/// <summary>
		/// Reserves the frames for user. Adds empty entries for frames not in the cache and releases the user's reservation of frames not given.
		/// Afterwards removes the oldest non-reserved results exceeding the cache size.
		/// </summary>
		public void ReserveForUser(object user, IEnumerable<ModelFrame> frames)
		{
			if (user == null)
				throw new ArgumentException("User cannot be null");

			lock (this)
			{
				// Release all, if no frames given
				if (frames == null || !frames.Any())
				{
					// Frames with user
					foreach (CacheEntry e in Data.Values.Where(e => e.Users != null))
					{
						e.Users.Remove(user);

						// No longer reserved
						if (e.Users.Count == 0)
						{
							// Resetting to null keeps the rule that a null Users means unreserved,
							// which MakeRoomFor relies on.
							e.Users = null;
						}
					}
				}
				else
				{
					// Load non-present for the user reservation
					foreach (ModelFrame f in frames.Where(f => !Data.ContainsKey(f)).ToList())
					{
						// A placeholder has no Result and the default Entered value. If it is
						// released before a result arrives, it is therefore the first to be
						// evicted.
						CacheEntry entry = new CacheEntry();
						entry.Frame = f;
						Data.Add(f, entry);
					}

					// Reserve frames for user
					foreach (ModelFrame frame in frames)
					{
						// This entry exists because of the loop above. The Contains check keeps a
						// frame listed twice from registering the user twice.
						CacheEntry entry = Data[frame];
						if (entry.Users == null)
						{
							entry.Users = new List<object>();
						}
						if (!entry.Users.Contains(user))
						{
							entry.Users.Add(user);
						}
					}

					// Unreserve for frames not included
					HashSet<ModelFrame> framesHash = new HashSet<ModelFrame>(frames);
					foreach (CacheEntry e in Data.Values.Where(e => !framesHash.Contains(e.Frame)))
					{
						// Remove if reserved
						if (e.Users != null && e.Users.Contains(user))
						{
							e.Users.Remove(user);

							if (e.Users.Count == 0)
							{
								e.Users = null;
							}
						}
					}
				}

				// Trims the entries released above down to the limit. The new placeholders are
				// reserved, so they can keep the count above it.
				MakeRoomFor(0);
			}
		}

		/// <summary>
		/// Removes unreserved results (oldest first) so that count new results can fit into the cache.
		/// </summary>
		/// <returns>Number of new results that can fit in the cache</returns>
		int MakeRoomFor(int count)
		{
			// Must be called with the lock held. This is the number of entries to evict, computed
			// as count minus the free slots. Example: limit 50, 52 entries, count 0 gives 2.
			int additionalNeeded = count - (mNonReservedMaxSize - Data.Count);

			if (additionalNeeded > 0)
			{
				List<CacheEntry> unreserved = Data.Values.Where(e => e.Users == null).OrderBy(e => e.Entered).ToList();
				for (int i = 0; i < Math.Min(additionalNeeded, unreserved.Count); ++i)
				{
					Data.Remove(unreserved[i].Frame);
				}
			}

			// This can be negative when reserved entries exceed the limit. Callers then add
			// nothing, because of the >= 1 test and Math.Min.
			return mNonReservedMaxSize - Data.Count;
		}
	}
}
