// Stand-in for ShellObject of the Windows API Code Pack (Microsoft.WindowsAPICodePack.Shell): a file
// system item with its name, the only member RENRIVAN.UIBase calls.
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellObject
    {
        public ShellObject(string path)
        {
            Name = Path.GetFileName(path);
        }

        /// <summary>
        /// The item's file name.
        /// </summary>
        public string Name { get; }
    }
}
