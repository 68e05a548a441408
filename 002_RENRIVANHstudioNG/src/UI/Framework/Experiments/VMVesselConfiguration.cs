using System.Collections.Generic;
using System.Linq;
using RENRIVAN.Capture.Vessel;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// A vessel configuration with one view model per well, in the configuration's well order.
    /// </summary>
    public class VMVesselConfiguration : VMBase
    {
        public VesselConfiguration Model { get; }
        public string Name => Model.Name;
        public List<VMWell> Wells { get; }

        public VMVesselConfiguration(VesselConfiguration model)
        {
            Model = model;
            Wells = model.GetAllWells().Select(w => new VMWell(w)).ToList();
        }

        /// <summary>
        /// Null for an ID that the vessel does not have.
        /// </summary>
        public VMWell GetWell(int id)
        {
            return Wells.FirstOrDefault(w => w.ID == id);
        }

        public IEnumerable<VMWell> GetWells(IEnumerable<int> ids)
        {
            return ids.Select(GetWell).Where(w => w != null);
        }
    }
}
