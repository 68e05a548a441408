using RENRIVAN.Capture.Instrument;
using RENRIVAN.UIBase;
using System;
using System.Threading.Tasks;

namespace RENRIVAN.M4HardwareTool.Services
{
    /// <summary>
    /// This is the concrete implementation of the IApplicationService which provides application level operations
    /// </summary>
    public sealed partial class ApplicationService : IApplicationService
    {
        private IUIServices mUIServices;

        /// <summary>
        /// This is the instrument defined for the application.
        /// </summary>
        public IInstrumentList InstrumentManager { get; }

        public ApplicationService(IInstrumentList instrumentManager, IUIServices uiServices)
        {
            InstrumentManager = instrumentManager;
            mUIServices = uiServices;
        }

        public async Task ShowApplicationLogView()
        {
            // Opens at most one log viewer; the view model is disposed only after the awaited Show
            // completes.
            if (!mUIServices.Windows.HasWindow(typeof(UI.VMLogViewer), true))
            using (var vm = new UI.VMLogViewer(App.Instance.GetApplicationLogReader()))
                await mUIServices.Windows.Show(vm);
        }
    
    }
}
