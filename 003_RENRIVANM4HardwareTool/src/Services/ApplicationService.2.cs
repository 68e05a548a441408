using RENRIVAN.M4HardwareTool.UI;
using RENRIVAN.UIBase;
using System;
using System.Threading.Tasks;

namespace RENRIVAN.M4HardwareTool.Services
{
    internal sealed class ApplicationService : IApplicationService
    {
        #region Fields

        private IUIServices mUIServices;

        #endregion

        #region Constructors

        public ApplicationService(IUIServices uiServices)
        {
            mUIServices = uiServices;
        }

        #endregion

        #region Public Method

        public async Task ShowApplicationLogView()
        {
            // Skips opening a second log viewer when one already exists.
            if(!mUIServices.Windows.HasWindow(typeof(VMLogViewer), true))
            {
                // The using block disposes the view model only after the awaited Show completes,
                // so the reader it wraps stays alive while the log window is open.
                using(var vm = new VMLogViewer(App.Instance.GetApplicationLogReader()))
                {
                    await mUIServices.Windows.Show(vm);
                }
            }            
        }

        #endregion
    }
}
