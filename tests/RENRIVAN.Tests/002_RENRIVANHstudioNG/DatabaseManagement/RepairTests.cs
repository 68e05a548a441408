/*
 * Checks the missing database data repairer of VMDatabaseRepair in a temporary root/Experiments/e1
 * layout, made per test and deleted by Dispose. Setting an experiment file path must derive the
 * database folder, allow validation and clear repair. Validating a file that holds other XML must
 * fail and leave repair off.
 */
using System;
using System.IO;
using System.Threading;
using RENRIVAN.HstudioNG.UI.Functions.DatabaseManagement;
using Xunit;

namespace RENRIVAN.Tests.HstudioNG.DatabaseManagement
{
    /// <summary>
    /// The repairers of the database manager: where they look for the database, and that a file
    /// that is no experiment is never found repairable.
    /// </summary>
    public class RepairTests : IDisposable
    {
        private readonly string mRoot = Path.Combine(Path.GetTempPath(), "repair-" + Guid.NewGuid().ToString("N"));

        public RepairTests()
        {
            Directory.CreateDirectory(Path.Combine(mRoot, "Experiments", "e1"));
        }

        public void Dispose()
        {
            Directory.Delete(mRoot, true);
        }

        [Fact]
        public void Repairers_FindTheDatabaseTwoFoldersAboveTheExperiment()
        {
            using (var vm = new VMDatabaseRepair(null))
            {
                // This test never writes the file, so the folder comes from the path alone.
                // root/Experiments/e1/experiment.xml, two folders above e1, gives root.
                var file = Path.Combine(mRoot, "Experiments", "e1", "experiment.xml");
                // Set first, so the assertion below shows that a new path resets it.
                vm.MissingDatabaseDataRepairer.CanRepair = true;

                vm.MissingDatabaseDataRepairer.ExperimentFilePath = file;

                Assert.Equal(mRoot, vm.MissingDatabaseDataRepairer.DatabaseFolderPath);
                Assert.True(vm.MissingDatabaseDataRepairer.CanValidate);
                // A new experiment file needs a new validation before a repair.
                Assert.False(vm.MissingDatabaseDataRepairer.CanRepair);
            }
        }

        [Fact]
        public void MissingDatabaseData_AFileThatIsNoExperimentCannotBeRepaired()
        {
            var file = Path.Combine(mRoot, "Experiments", "e1", "experiment.xml");
            // Well-formed XML whose root element is Analysis, not an experiment.
            File.WriteAllText(file, "<Analysis />");
            using (var vm = new VMDatabaseRepair(null))
            {
                var repairer = vm.MissingDatabaseDataRepairer;
                repairer.ExperimentFilePath = file;

                Assert.False(repairer.Validate(CancellationToken.None, null));
                Assert.False(repairer.CanRepair);
            }
        }
    }
}
