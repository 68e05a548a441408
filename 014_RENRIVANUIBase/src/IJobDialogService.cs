namespace RENRIVAN.UIBase
{
    /// <summary>
    /// Creates a dialog control for a job. owner, a view model, selects the owning window.
    /// </summary>
    public interface IJobDialogService
    {
        IJobDialogControl DialogFor(object job, object owner = null);
    }
}
