using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// A cell feature as the views list it: its name and unit, and whether the user selected it.
    /// </summary>
    public class VMCellFeature : VMBase
    {
        private bool mIsSelected;

        public CellFeature Feature { get; }

        public string Name => Feature.Name();

        public string NameAndUnit => Feature.NameAndUnit();

        public bool IsSelected
        {
            get { return mIsSelected; }
            set { SetProperty(ref mIsSelected, value); }
        }

        public VMCellFeature(CellFeature feature, bool isSelected = false)
        {
            Feature = feature;
            mIsSelected = isSelected;
        }
    }
}
