/*
 * Plain startup settings; both flags default to null, which is distinct from false.
 */
using System.Collections.Generic;


namespace RENRIVAN.HstudioNG.Main
{ 
    public class StartupOptions
    {
        public string Basedir;
        public bool? DeveloperMode = null;
        public List<string> Dlldirs = new List<string>();
        public bool? StartHstudio = null;
    }
}
