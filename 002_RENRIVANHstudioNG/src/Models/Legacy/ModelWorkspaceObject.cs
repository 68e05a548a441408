/*
 * Holds the image database and lister that workspace model objects call into.
 */
using RENRIVAN.ImageDatabase;

namespace RENRIVAN.HstudioNG.Models.Legacy
{
    public class ModelWorkspaceObject
    {
        public ImageDB Database { get; set; }
        public ModelDatabaseLister DatabaseLister { get; set; }
    }
}
