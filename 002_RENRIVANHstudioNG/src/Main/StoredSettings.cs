/*
 * Keeps the whole settings file as one XElement and fills settings objects from it by reflection
 * over their [Setting] properties. The file is written back whenever General or any cached
 * instrument's settings raise PropertyChanged. Instrument settings are created on first request
 * for each serial number and then cached. Each save rebuilds General and the elements of every
 * cached instrument, while elements of instruments not requested in this run stay as read. The
 * lock on mInstruments serializes lookups and saves.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.HstudioNG.Models.StoredSettings;
using RENRIVAN.HstudioNG.Services;

namespace RENRIVAN.HstudioNG.Main
{
    /// <summary>
    /// Keeps the [Setting] properties of the general and the per-instrument settings in one XML
    /// file. A changed setting is written at once; a setting missing from the file takes the
    /// Default of its attribute.
    /// </summary>
    internal sealed class StoredSettings : IStoredSettings
    {
        private readonly string mFilePath;
        private readonly Dictionary<string, Settings.Instrument> mInstruments = new Dictionary<string, Settings.Instrument>();
        /// <summary>
        /// Holds the file's content, or an empty Settings element when the file is missing or
        /// unreadable.
        /// </summary>
        private readonly XElement mStored;

        public Settings.General General { get; } = new Settings.General();

        public StoredSettings(string filePath)
        {
            mFilePath = filePath;
            try
            {
                mStored = File.Exists(filePath) ? XElement.Load(filePath) : new XElement("Settings");
            }
            catch (Exception e)
            {
                Console.WriteLine("StoredSettings: Could not read settings: " + e.Message);
                mStored = new XElement("Settings");
            }
            // Restore runs before the handler is attached, so loading values does not trigger a
            // save.
            Restore(General, mStored.Element("General"));
            General.PropertyChanged += (s, e) => Save();
        }

        /// <summary>
        /// The settings of one instrument, found by its serial number.
        /// </summary>
        public Settings.Instrument PerInstrument(IHoloMonitor monitor)
        {
            // An instrument with no hardware info uses the empty serial, so all such instruments
            // share one settings object.
            string serial = monitor.Hardware?.SerialNumber ?? string.Empty;
            lock (mInstruments)
            {
                if (!mInstruments.TryGetValue(serial, out Settings.Instrument settings))
                {
                    settings = new Settings.Instrument();
                    // When no matching Instrument element exists, every property takes its
                    // attribute's Default.
                    Restore(settings, mStored.Elements("Instrument").FirstOrDefault(e => (string)e.Attribute("Serial") == serial));
                    settings.PropertyChanged += (s, e) => Save();
                    mInstruments[serial] = settings;
                }
                return settings;
            }
        }

        private void Save()
        {
            lock (mInstruments)
            {
                // Setting the value to null removes the General element, and the rebuilt one is
                // appended at the end of the root.
                mStored.SetElementValue("General", null);
                mStored.Add(Store(General, new XElement("General")));
                foreach (var pair in mInstruments)
                {
                    // Removes every element with this serial, duplicates included, before one
                    // rebuilt element is appended.
                    mStored.Elements("Instrument").Where(e => (string)e.Attribute("Serial") == pair.Key).Remove();
                    mStored.Add(Store(pair.Value, new XElement("Instrument", new XAttribute("Serial", pair.Key))));
                }
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(mFilePath));
                    mStored.Save(mFilePath);
                }
                catch (Exception e)
                {
                    Console.WriteLine("StoredSettings: Could not save settings: " + e.Message);
                }
            }
        }

        private static IEnumerable<PropertyInfo> SettingProperties(object settings)
        {
            return settings.GetType().GetProperties().Where(p => p.IsDefined(typeof(SettingAttribute), true));
        }

        private static void Restore(object settings, XElement element)
        {
            foreach (var property in SettingProperties(settings))
            {
                // For example, a child <HolderRevision>2</HolderRevision> gives the text "2",
                // which the Int32 converter turns into 2 for an int property. Without the child or
                // the element, the attribute's Default is used, and a null Default leaves the
                // property as constructed.
                string text = element?.Element(property.Name)?.Value;
                object value = property.GetCustomAttribute<SettingAttribute>(true).Default;
                if (text != null)
                {
                    value = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(text);
                }
                if (value != null)
                {
                    property.SetValue(settings, value);
                }
            }
        }

        private static XElement Store(object settings, XElement element)
        {
            // Writes each [Setting] property as a child named after it, holding the converter's
            // invariant string, which is the form Restore parses back.
            foreach (var property in SettingProperties(settings))
            {
                element.Add(new XElement(property.Name,
                    TypeDescriptor.GetConverter(property.PropertyType).ConvertToInvariantString(property.GetValue(settings))));
            }
            return element;
        }
    }
}
