namespace RENRIVAN.M4HardwareTool.Services
{
    #region Using Directives

    using System.Threading.Tasks;

    #endregion Using Directives

    /// <summary>
    /// Offers a service that provides some methods for general runtime operations of the application
    /// </summary>
    public interface IApplicationService
    {
        /// <summary>
        /// Shows the user interface view which displays information about log details of the application
        /// </summary>
        Task ShowApplicationLogView();
    }
}
