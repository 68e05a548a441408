/*
 * Pairs a tracking cell with whether it belongs to no tracked cell.
 */
namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMSelectedCell
    {
        public VMCellTracking Cell { get; set; }
        public bool IsUntracked => Cell.TrackedCell == null;
    }
}
