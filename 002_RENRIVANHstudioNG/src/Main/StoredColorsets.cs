/*
 * Loads user colorsets from an XML file when constructed and offers them read-only next to two
 * built-in ones. After each save, and after each delete that removes something, the whole file is
 * rewritten from the in-memory list. The file has a Colorsets root with one Colorset element per
 * set. Each element carries a Name attribute and the coloring's own XML, and that element is the
 * node PaletteColoring.FromXML reads back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using RENRIVAN.Capture.UI.ImageViewers;
using RENRIVAN.HstudioNG.Models.Coloring;
using RENRIVAN.HstudioNG.Services;

namespace RENRIVAN.HstudioNG.Main
{
    /// <summary>
    /// Keeps the user colorsets in one XML file, rewritten on every save or delete. A saved
    /// colorset replaces the user colorset of the same name.
    /// </summary>
    internal sealed class StoredColorsets : IStoredColorsets
    {
        private readonly string mFilePath;
        private readonly ObservableCollection<StoredColorset> mUserColorsets = new ObservableCollection<StoredColorset>();

        public ReadOnlyObservableCollection<StoredColorset> UserColorsets { get; }

        /// <summary>
        /// Built in and never written to the file.
        /// </summary>
        public IEnumerable<StoredColorset> DefaultColorsets { get; } = new[]
        {
            new StoredColorset("Black to white", PaletteColoring.BlackToWhite(0, 1)),
            new StoredColorset("Black to green", PaletteColoring.BlackToGreen(0, 1)),
        };

        public StoredColorsets(string filePath)
        {
            mFilePath = filePath;
            UserColorsets = new ReadOnlyObservableCollection<StoredColorset>(mUserColorsets);
            try
            {
                if (File.Exists(filePath))
                {
                    var doc = new XmlDocument();
                    doc.Load(filePath);
                    foreach (XmlNode node in doc.SelectNodes("Colorsets/Colorset"))
                    {
                        var coloring = PaletteColoring.FromXML(node);
                        // A node for which FromXML returns null is skipped, and a missing Name
                        // becomes an empty string.
                        if (coloring != null)
                        {
                            mUserColorsets.Add(new StoredColorset(node.Attributes["Name"]?.Value ?? string.Empty, coloring));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("StoredColorsets: Could not read colorsets: " + e.Message);
            }
        }

        public void SaveColorset(StoredColorset colorset)
        {
            // ToList copies the matches first, because removing items while enumerating the
            // collection would throw. The new set then goes to the end, so a replaced set moves to
            // the last position.
            foreach (var same in mUserColorsets.Where(c => c.Name == colorset.Name).ToList())
            {
                mUserColorsets.Remove(same);
            }
            mUserColorsets.Add(colorset);
            Save();
        }

        public void DeleteColorset(StoredColorset colorset)
        {
            // Remove finds the set by equality, and nothing is written when the set is not in the
            // list.
            if (mUserColorsets.Remove(colorset))
            {
                Save();
            }
        }

        private void Save()
        {
            // Write errors are not caught here. They reach the caller of SaveColorset or
            // DeleteColorset after the in-memory list has already changed.
            Directory.CreateDirectory(Path.GetDirectoryName(mFilePath));
            using (var writer = XmlWriter.Create(mFilePath, new XmlWriterSettings { Indent = true }))
            {
                writer.WriteStartElement("Colorsets");
                foreach (var colorset in mUserColorsets)
                {
                    writer.WriteStartElement("Colorset");
                    writer.WriteAttributeString("Name", colorset.Name);
                    colorset.Coloring.ToXML(writer);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }
    }
}
