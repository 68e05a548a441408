using System.Collections.Generic;
using RENRIVAN.Capture.Vessel;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// A well of the vessel, as shown and selected in the vessel controls.
    /// </summary>
    public class VMWell : VMBase
    {
        private bool mIsHighlighted;

        public VesselConfiguration.Well Model { get; }
        public int ID => Model.ID;
        public string Name => Model.Name;

        public bool IsHighlighted
        {
            get { return mIsHighlighted; }
            set { SetProperty(ref mIsHighlighted, value); }
        }

        public VMWell(VesselConfiguration.Well well)
        {
            Model = well;
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Wells are the same when their IDs are, whichever view model instance holds them.
    /// </summary>
    public class VMWellIDComparer : IEqualityComparer<VMWell>
    {
        public bool Equals(VMWell x, VMWell y)
        {
            return x?.ID == y?.ID;
        }

        public int GetHashCode(VMWell well)
        {
            return well.ID;
        }
    }
}
