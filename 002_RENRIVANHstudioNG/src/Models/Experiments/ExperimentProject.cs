using System;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.Models.Experiments
{
    /// <summary>
    /// The database project that holds an experiment's frames: the project whose experiment GUID
    /// is the experiment's, with one group per name (e.g. per well).
    /// </summary>
    internal static class ExperimentProject
    {
        public static ModelProject GetProject(Experiment experiment, ModelDatabaseLister lister)
        {
            var project = lister.GetProjects().FirstOrDefault(p => p.ExperimentGuid == experiment.GUID);
            if (project == null)
            {
                string name = string.IsNullOrWhiteSpace(experiment.Title) ? experiment.GUID.ToString() : experiment.Title;
                // Project names are unique in a database, so a taken name gets a number.
                for (int i = 2; lister.CheckNewProjectName(name) == ModelDatabaseLister.Errors.NameExists; i++)
                {
                    name = experiment.Title + " (" + i + ")";
                }
                if (lister.CreateNewProject(name, out int id, experiment.Date == default(DateTime) ? DateTime.Now : experiment.Date) != ModelDatabaseLister.Errors.Success)
                {
                    throw new InvalidOperationException("Could not create the experiment's project");
                }
                project = lister.GetProject(id);
                project.SetExperimentGuid(experiment.GUID);
            }
            return project;
        }

        public static ModelGroup GetGroup(Experiment experiment, ModelDatabaseLister lister, string groupName)
        {
            var project = GetProject(experiment, lister);
            var group = lister.GetGroups(new[] { project }).FirstOrDefault(g => g.Name == groupName);
            if (group == null)
            {
                if (lister.CreateNewGroup(project, groupName, out int id) != ModelDatabaseLister.Errors.Success)
                {
                    throw new InvalidOperationException("Could not create group " + groupName);
                }
                group = lister.GetGroup(id);
            }
            return group;
        }
    }
}
