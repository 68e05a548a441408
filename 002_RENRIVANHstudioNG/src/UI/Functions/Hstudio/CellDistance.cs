/*
 * Pairs a legacy model cell with two probability values, one for migration and one for no
 * migration.
 */
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class CellDistance
    {
        public ModelCell Cell;
        public double ProbMigration;
        public double ProbNoMigration;
    }
}
