using RENRIVAN.Capture.UI.ImageViewers;

namespace RENRIVAN.HstudioNG.Models.Coloring
{
    /// <summary>
    /// A named colouring of grayscale images, kept for use throughout the application.
    /// </summary>
    public sealed class StoredColorset
    {
        public StoredColorset(string name, PaletteColoring coloring)
        {
            Name = name;
            Coloring = coloring;
        }

        public string Name { get; }

        public PaletteColoring Coloring { get; }
    }
}
