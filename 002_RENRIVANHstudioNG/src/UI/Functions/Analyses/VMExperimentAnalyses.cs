/*
 * Hands out per-experiment analysis lists and new-analysis view models, sharing the services given
 * to the constructor. Lists are cached by Experiment, so the first request for an experiment
 * builds a VMAnalysisList over the store returned by StoreForExperiment. Later requests, including
 * those from NewAnalysis, get that same instance.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.UIBase;
using System.Collections.Generic;
using System.Linq;

namespace RENRIVAN.HstudioNG.UI.Functions.Analyses
{
    public sealed class VMExperimentAnalyses : IVMExperimentAnalyses
    {
        IAnalysisStores mAnalysisStores;
        IAnalysisFactory mAnalysisFactory;
        IApplicationRegistry mApplicationRegistry;
        IUIServices mUIServices;

        /// <summary>
        /// Keyed by the Experiment's own equality, so two Experiment objects that compare equal
        /// share one list.
        /// </summary>
        Dictionary<Experiment, VMAnalysisList> mAnalysesLists;

        object mOwnerVM;

        public VMExperimentAnalyses(
            IAnalysisStores analysisStores,
            IAnalysisFactory analysisFactory,
            IApplicationRegistry applicationRegistry,
            IUIServices uiServices,
            object ownerVM)
        {
            mAnalysisStores = analysisStores;
            mAnalysisFactory = analysisFactory;
            mApplicationRegistry = applicationRegistry;
            mUIServices = uiServices;

            mOwnerVM = ownerVM;

            mAnalysesLists = new Dictionary<Experiment, VMAnalysisList>();
        }

        /// <summary>
        /// Retrieves the analysis list for the given experiment, creating it if
        /// it doesn't already exist
        /// </summary>
        /// <param name="experiment"></param>
        /// <returns></returns>
        public VMAnalysisList AnalysesForExperiment(Experiment experiment)
        {
            // Only a cache miss asks for the store and constructs a list, which in turn reads the
            // store's current documents.
            if (!mAnalysesLists.TryGetValue(experiment, out var list))
            {
                var store = mAnalysisStores.StoreForExperiment(experiment);

                list = new VMAnalysisList(experiment, store, mUIServices, mOwnerVM);

                mAnalysesLists.Add(experiment, list);
            }

            return list;
        }

        /// <summary>
        /// Starts a new analysis
        /// </summary>
        /// <param name="experiment"></param>
        /// <returns></returns>
        public VMNewAnalysis NewAnalysis(Experiment experiment)
        {
            // The cached list is passed in, so the new analysis works on the same list instance
            // that views of this experiment show.
            return new VMNewAnalysis(
                experiment,
                AnalysesForExperiment(experiment),
                mAnalysisFactory,
                mApplicationRegistry,
                mUIServices,
                mOwnerVM);
        }

        public IEnumerable<IAnalysisInfo> AllAnalysisTypes()
        {
            // Flattens the analyses of every registered application in order; for example,
            // applications with 2 and 3 analyses give 5 entries.
            return mApplicationRegistry.Applications.SelectMany((a) => a.Analyses);
        }
    }
}
