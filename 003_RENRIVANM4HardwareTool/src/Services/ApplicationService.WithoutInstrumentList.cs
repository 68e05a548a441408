using RENRIVAN.M4HardwareTool.UI;
using RENRIVAN.UIBase;
using System;
using System.Threading.Tasks;

namespace RENRIVAN.M4HardwareTool.Services
{
    /// <summary>
    /// The constructor for a service without an instrument list; the rest of the class is in
    /// ApplicationService.cs.
    /// </summary>
    sealed partial class ApplicationService : IApplicationService
    {
        #region Constructors

        public ApplicationService(IUIServices uiServices)
        {
            mUIServices = uiServices;
        }

        #endregion
    }
}
