namespace RENRIVAN.UIBase
{
    /// <summary>
    /// Creates a dialog control for a job. ownerVM selects the owning window.
    /// </summary>
    public interface IJobDialogService
    {
        IJobDialogControl DialogFor(object job, object ownerVM = null);
    }
}
