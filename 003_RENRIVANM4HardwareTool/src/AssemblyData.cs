using System.Reflection;

namespace RENRIVAN.M4HardwareTool
{
    /// <summary>
    /// Facts about the program's assembly, used to name its folders.
    /// </summary>
    static class AssemblyData
    {
        /// <summary>
        /// The assembly's title (its AssemblyTitle attribute), or its name when it has none.
        /// </summary>
        public static string Title
        {
            get
            {
                Assembly assembly = typeof(AssemblyData).Assembly;
                return assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? assembly.GetName().Name;
            }
        }
    }
}
