using RENRIVAN.UIBase;

namespace RENRIVAN.M4HardwareTool.UI
{
    /// <summary>
    /// This class provides a general class for parameter pages used by the application
    /// </summary>
    public class VMInstrumentViewPage : VMViewPage
    {
        #region PROPERTIES

        /// <summary>
        /// Exposes the application-wide developer-mode flag so that pages can bind to it.
        /// </summary>
        public bool IsDeveloperMode { get { return App.IsDeveloperMode; } }

        public VMInstrumentManager InstrumentManager { get; }

        /// <summary>
        /// The <see cref="IUIServices"/> used by the view model
        /// </summary>
        public IUIServices UIServices { get; }

        #endregion PROPERTIES

        #region CONSTRUCTORS

        /// <summary>
        /// Keeps the services and instrument manager for derived pages. Neither is checked for null
        /// here.
        /// </summary>
        public VMInstrumentViewPage(IUIServices uiServices, VMInstrumentManager instrumentManager)
        {
            InstrumentManager = instrumentManager;
            UIServices = uiServices;
        }

        #endregion CONSTRUCTORS



    }
}
