/*
 * Holds five feature on/off flags with change notification. LicenseManager sets all five from the
 * license status on each reload. Its developer override writes them by property name through
 * reflection, so renaming a property changes the name that override expects.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Services;

namespace RENRIVAN.HstudioNG.Main
{
    internal sealed class ProductConfig : NotifyPropertyBase, IProductConfig
    {
        public bool FeatureApplications
        {
            get { return mFeatureApplications; }
            set { SetProperty(ref mFeatureApplications, value); }
        }
        private bool mFeatureApplications;
        
        public bool FeatureLiveView
        {
            get { return mFeatureLiveView; }
            set { SetProperty(ref mFeatureLiveView, value); }
        }
        private bool mFeatureLiveView;

        public bool FeatureDatabaseManager
        {
            get { return mFeatureDatabaseManager; }
            set { SetProperty(ref mFeatureDatabaseManager, value); }
        }
        private bool mFeatureDatabaseManager;

        public bool FeatureResultsList
        {
            get { return mFeatureResultsList; }
            set { SetProperty(ref mFeatureResultsList, value); }
        }
        private bool mFeatureResultsList;

        public bool FeatureInstrument
        {
            get { return mFeatureInstrument; }
            set { SetProperty(ref mFeatureInstrument, value); }
        }
        private bool mFeatureInstrument;

        /// <summary>
        /// Passes null to the base, whereas LicenseManager passes the current
        /// SynchronizationContext.
        /// </summary>
        public ProductConfig() : base(null)
        {
        }
    }
}
