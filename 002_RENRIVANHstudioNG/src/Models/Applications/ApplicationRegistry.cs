/*
 * Builds the fixed set of operating modes as AppEntry objects when the registry is constructed.
 * Each entry holds the assay and analysis descriptors it offers, plus a licence status that
 * outside code sets through the property. The constructor fills each entry's lists via
 * AssayInfo.FromType and AnalysisInfo.FromType, then gathers the entries into Applications, whose
 * order decides lookups. The IApplicationRegistry members hand out the same objects under
 * interface types. IsLicensed maps an assay or analysis type to the first entry in Applications
 * that offers it and reports whether that entry is Licensed.
 */
using System.Linq;
using RENRIVAN.Common;
using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Applications.Info;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    /// <summary>
    /// This class provides definitions and information of all operating modes in HSTUDIO. For defining a new operating mode,
    /// just instantiate a new ApplicationRegistry.AppEntry, add it to the Applications list and assign its Name property.
    /// In order to add a specific assay, instantiate a new IAssayInfo object, add it to the applications Assays list and
    /// set the AssayType property to the required type. Repeat for analyses in the same way, adding AnalysisInfo objects
    /// to the Analyses list and set the AnalysisType property accordingly.
    /// </summary>
    public class ApplicationRegistry : IApplicationRegistry
    {
        #region Apps
        /// <summary>
        /// IsLicensed searches only the entries in this list; most of the named properties below
        /// refer to the same AppEntry instances that it holds.
        /// </summary>
        public List<AppEntry> Applications { get; }
        public AppEntry Proliferation { get; }
        public AppEntry Motility { get; }
        public AppEntry CellQC { get; }
        public AppEntry CellCount { get; }
        public AppEntry DoseResponse { get; }
        public AppEntry FlsCapture { get; }
        public AppEntry ImmuneCellActivation { get; }
        public AppEntry SingleMorphology { get; }
        public AppEntry Hstudio { get; }
        public AppEntry HstudioTracking { get; }
        public AppEntry HstudioMorphology { get; }
        public AppEntry HstudioWoundHealing { get; }
        #endregion

        /// <summary>
        /// The explicit interface members return the same instances, only widened to IApp and
        /// IEnumerable&lt;IApp&gt;, so a licence status set on a concrete entry is visible through
        /// the interface too.
        /// </summary>
        IEnumerable<IApp> IApplicationRegistry.Applications => Applications;
        IApp IApplicationRegistry.Proliferation => Proliferation;
        IApp IApplicationRegistry.Motility => Motility;
        IApp IApplicationRegistry.CellQC => CellQC;
        IApp IApplicationRegistry.CellCount => CellCount;
        IApp IApplicationRegistry.DoseResponse => DoseResponse;
        IApp IApplicationRegistry.FlsCapture => FlsCapture;
        IApp IApplicationRegistry.ImmuneCellActivation => ImmuneCellActivation;
        IApp IApplicationRegistry.SingleMorphology => SingleMorphology;
        IApp IApplicationRegistry.Hstudio => Hstudio;
        IApp IApplicationRegistry.HstudioTracking => HstudioTracking;
        IApp IApplicationRegistry.HstudioMorphology => HstudioMorphology;
        IApp IApplicationRegistry.HstudioWoundHealing => HstudioWoundHealing;

        /// <summary>
        /// The constructor gives every entry a name and zero or one descriptor per list, but sets
        /// no LicenseStatus, so each status stays at the enum default until set elsewhere.
        /// </summary>
        public ApplicationRegistry()
        {
            Proliferation = new AppEntry { Name = "Proliferation" };
            Proliferation.Assays.Add(AssayInfo.FromType(Assay.AssayType.Proliferation));
            Proliferation.Analyses.Add(AnalysisInfo.FromType(AnalysisType.Proliferation));

            Motility = new AppEntry { Name = "Motility" };
            Motility.Assays.Add(AssayInfo.FromType(Assay.AssayType.Motility));
            Motility.Analyses.Add(AnalysisInfo.FromType(AnalysisType.Motility));

            CellQC = new AppEntry { Name = "CellQC" };
            CellQC.Assays.Add(AssayInfo.FromType(Assay.AssayType.CellQC));
            CellQC.Analyses.Add(AnalysisInfo.FromType(AnalysisType.CellQC));

            CellCount = new AppEntry { Name = "CellCount" };
            CellCount.Assays.Add(AssayInfo.FromType(Assay.AssayType.CellCount));
            CellCount.Analyses.Add(AnalysisInfo.FromType(AnalysisType.CellCount));

            DoseResponse = new AppEntry { Name = "DoseResponse" };
            DoseResponse.Assays.Add(AssayInfo.FromType(Assay.AssayType.DoseResponse));
            DoseResponse.Analyses.Add(AnalysisInfo.FromType(AnalysisType.DoseResponse));

            // This entry gets an assay but no analysis, so IsLicensed(AnalysisType) can never
            // match it.
            FlsCapture = new AppEntry { Name = "FluorescenceCapture" };
            FlsCapture.Assays.Add(AssayInfo.FromType(Assay.AssayType.FluorescenceCapture));

            ImmuneCellActivation = new AppEntry { Name = "ImmuneCellActivation" };
            ImmuneCellActivation.Assays.Add(AssayInfo.FromType(Assay.AssayType.ImmuneCellActivation));
            ImmuneCellActivation.Analyses.Add(AnalysisInfo.FromType(AnalysisType.ImmuneCellActivation));

            // This entry gets an analysis but no assay, so IsLicensed(AssayType) can never match
            // it.
            SingleMorphology = new AppEntry { Name = "SingleMorphology" };
            SingleMorphology.Analyses.Add(AnalysisInfo.FromType(AnalysisType.SingleMorphology));

            // These four entries receive no assays or analyses here, so IsLicensed matches them
            // only if their lists are filled later.
            Hstudio = new AppEntry { Name = "Hstudio" };
            HstudioTracking = new AppEntry { Name = "Tracking" };
            HstudioMorphology = new AppEntry { Name = "Morphology" };
            HstudioWoundHealing = new AppEntry { Name = "WoundHealing" };

            // Order matters, because IsLicensed takes the first entry that offers a type; an
            // earlier entry shadows any later one that offers the same type.
            Applications = new List<AppEntry>
            {
                Proliferation,
                Motility,
                CellQC,
                CellCount,
                DoseResponse,
                FlsCapture,
                Hstudio,
                HstudioTracking,
                HstudioMorphology,
                HstudioWoundHealing
            };
        }

        /// <summary>
        /// One operating mode with a display name, its assay and analysis descriptors, and a
        /// licence status. Assays and Analyses are get-only references, but the lists stay mutable,
        /// which is how the registry constructor fills them.
        /// </summary>
        public class AppEntry : NotifyPropertyBase, IApp
        {
            public string Name { get; set; }
            public List<IAssayInfo> Assays { get; }
            public List<IAnalysisInfo> Analyses { get; }
            private AppLicenceStatus mLicenceStatus;

            public AppLicenceStatus LicenseStatus { get => mLicenceStatus; set => SetProperty(ref mLicenceStatus, value); }

            IEnumerable<IAssayInfo> IApp.Assays => Assays;

            IEnumerable<IAnalysisInfo> IApp.Analyses => Analyses;

            /// <summary>
            /// Both lists are created here so that callers can Add to them straight after
            /// construction.
            /// </summary>
            public AppEntry() : base(null)
            {
                Assays = new List<IAssayInfo>();
                Analyses = new List<IAnalysisInfo>();
            }
        }

        /// <summary>
        /// Returns true only when the first entry in Applications whose Assays contain the type is
        /// Licensed. A type that no entry offers yields false; for example, GeneralCapture appears
        /// in no entry built by the constructor.
        /// </summary>
        public bool IsLicensed(Assay.AssayType assay)
        {
            var appEntry = this.Applications.FirstOrDefault(a => a.Assays.Any(i => i.Type == assay));
            return appEntry == null ? false : appEntry.LicenseStatus == AppLicenceStatus.Licensed;
        }

        /// <summary>
        /// Same lookup over each entry's Analyses: the first entry in list order decides, and a
        /// miss returns false rather than throwing.
        /// </summary>
        public bool IsLicensed(AnalysisType analysis)
        {
            var appEntry = this.Applications.FirstOrDefault(a => a.Analyses.Any(i => i.Type == analysis));
            return appEntry == null ? false : appEntry.LicenseStatus == AppLicenceStatus.Licensed;
        }
    }
}
