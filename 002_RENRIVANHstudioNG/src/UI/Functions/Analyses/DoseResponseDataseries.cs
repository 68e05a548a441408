/*
 * Groups, for one condition, a dose-response series per timepoint and separate lists of count,
 * confluence and volume series; the constructor creates every collection empty and leaves
 * Condition null.
 */
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.UI.Framework;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
	public class DoseResponseDataseries
	{
		public VMCondition Condition;
		/// <summary>
		/// Keyed by timepoint; SetupDoseResponseGraphAxes passes this dictionary to GetAxesLimits
		/// to size the graph axes.
		/// </summary>
		public Dictionary<Timepoint, VMDataseries> DoseResponseDataseriesDictionary;
		public List<VMDataseries> CountDataseriesList;
		public List<VMDataseries> ConfluenceDataseriesList;
		public List<VMDataseries> VolumeDataseriesList;

		public DoseResponseDataseries()
		{
			DoseResponseDataseriesDictionary = new Dictionary<Timepoint, VMDataseries>();
			CountDataseriesList = new List<VMDataseries>();
			ConfluenceDataseriesList = new List<VMDataseries>();
			VolumeDataseriesList = new List<VMDataseries>();
		}
	}
}
