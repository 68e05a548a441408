/*
 * Keeps an analysis's descriptive data (type, name, save and creation times, and the GUIDs of its
 * experiments) in one in-memory description object and moves it to and from a description.xml file
 * in the storage's directory. SaveDescription serializes the current description and replaces any
 * existing file. LoadDescription overwrites that same object in place, so anyone holding
 * Description sees the loaded values. Nothing is read from disk at construction, so
 * LoadDescription must be called before the description reflects the file.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using RENRIVAN.Common;
using RENRIVAN.Common.Xml;
using static RENRIVAN.ImageDatabase.ImageDB;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    public sealed class AnalysisStorage : IAnalysisStorage
    {
        public IAnalysisDescription Description { get; }

        public IDBDirectoryStorage Directory { get; }

        public Guid StorageGuid { get; }

        /// <summary>
        /// The description starts empty, with the default type, a null name, default times and an
        /// empty experiment list, until LoadDescription fills it or a caller sets its properties.
        /// </summary>
        public AnalysisStorage(IDBDirectoryStorage directory, Guid storageGuid)
        {
            Directory = directory;
            StorageGuid = storageGuid;
            Description = new AnalysisStorageDescription();
        }

        private const string DescriptionFileName = "description.xml";

        public void SaveDescription()
        {
            string path = System.IO.Path.Combine(Directory.Path, DescriptionFileName);
            XmlWriterSettings settings = new XmlWriterSettings { Indent = true };

            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("Analysis");
                writer.WriteAttribute("Type", Description.Type.ToString());
                writer.WriteAttribute("Name", Description.Name);
                writer.WriteAttribute("LastSaveTime", Description.LastSaveTime, null);
                writer.WriteAttribute("CreateTime", Description.CreateTime, null);
                // Each experiment becomes an empty Experiment child that carries only its GUID
                // attribute. They sit inside a single Experiments element, which is written even
                // when the list is empty.
                writer.WriteStartElement("Experiments");
                foreach (Guid experimentGuid in Description.Experiments)
                {
                    writer.WriteStartElement("Experiment");
                    writer.WriteAttribute("GUID", experimentGuid);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        public void LoadDescription()
        {
            string path = System.IO.Path.Combine(Directory.Path, DescriptionFileName);

            using (XmlReader reader = XmlReader.Create(path))
            {
                XmlDocument document = new XmlDocument();
                document.Load(reader);

                XmlNode analysis = document.SelectSingleNode("Analysis");
                // A missing or unparsed Type falls back to the enum's default value instead of
                // failing the load.
                Description.Type = analysis.GetAttributeEnum<AnalysisType>("Type").GetValueOrDefault();
                Description.Name = analysis.GetAttributeString("Name");
                // Missing times are filled in. An absent LastSaveTime becomes the current local
                // time, and CreateTime falls back to that already resolved LastSaveTime, so this
                // line must run first.
                Description.LastSaveTime = analysis.GetAttributeDateTime("LastSaveTime", null) ?? DateTime.Now;
                Description.CreateTime = analysis.GetAttributeDateTime("CreateTime", null) ?? Description.LastSaveTime;

                // The list is cleared rather than replaced because Experiments has no setter. An
                // absent Experiments element leaves it empty, and Experiment entries whose GUID
                // attribute yields no value are skipped.
                Description.Experiments.Clear();
                XmlNode experiments = analysis.SelectSingleNode("Experiments");
                if (experiments != null)
                {
                    foreach (XmlNode node in experiments.SelectNodes("Experiment"))
                    {
                        Guid? experimentGuid = node.GetAttributeGuid("GUID");
                        if (experimentGuid.HasValue)
                        {
                            Description.Experiments.Add(experimentGuid.Value);
                        }
                    }
                }
            }
        }

        private class AnalysisStorageDescription : IAnalysisDescription
        {
            public AnalysisType Type { get; set; }

            public string Name { get; set; }

            public DateTime LastSaveTime { get; set; }

            public DateTime CreateTime { get; set; }

            public List<Guid> Experiments { get; }

            public AnalysisStorageDescription()
            {
                Experiments = new List<Guid>();
            }
        }
    }
}
