/*
 * Bundles the settings one frame analysis runs with: segmentation user settings, a manual
 * threshold offset and a WithCells flag. It can compare and copy them. It writes them to and reads
 * them from a FrameSetting XML element, storing the segmentation part through its
 * StoredSegmentationSettingsR2 form.
 */
using System;
using System.Xml;
using RENRIVAN.Common.Xml;
using RENRIVAN.ImageApplications.Segmentation;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    public class FrameAnalysisSettings
    {
        public SegmentationUserSettings SegmentationSettings;
        public int ManualThresholdOffset;
        public bool WithCells;

        /// <summary>
        /// Two settings match when their segmentation settings compare equal with ==, both agree on
        /// having old-revision handler settings, and their threshold offsets are equal; WithCells
        /// does not take part.
        /// </summary>
        public bool Identical(FrameAnalysisSettings s)
        {
            return s.SegmentationSettings == SegmentationSettings &&
            s.SegmentationSettings.HasOldRevisionHandlerSettings() == SegmentationSettings.HasOldRevisionHandlerSettings() &&
            s.ManualThresholdOffset == ManualThresholdOffset;
        }

        /// <summary>
        /// Builds a new SegmentationUserSettings from the current one, so the copy holds its own
        /// segmentation settings object rather than sharing this one.
        /// </summary>
        public FrameAnalysisSettings Copy()
        {
            return new FrameAnalysisSettings
            {
                SegmentationSettings = new SegmentationUserSettings(SegmentationSettings),
                ManualThresholdOffset = ManualThresholdOffset,
                WithCells = WithCells
            };
        }

        public void SaveToXML(XmlWriter xml)
        {
            xml.WriteStartElement("FrameSetting");
            xml.WriteAttributeString("Revision", "1");
            StoredSegmentationSettingsR2 storedSettings = SegmentationSettings.SaveToStoredSettings();
            xml.WriteAttribute("SegmThresholdMethod", storedSettings.ThresholdMethod);
            xml.WriteAttribute("SegmThresholdLevel", storedSettings.ThresholdLevel);
            xml.WriteAttribute("SegmMinObjectSize", storedSettings.MinObjectSize);
            xml.WriteAttribute("SegmPreSmooth", storedSettings.PreSmooth);
            xml.WriteAttribute("ManualThresholdOffset", ManualThresholdOffset);
            xml.WriteAttribute("WithCells", WithCells);

            // Manual steps are written as base64 text in a child element only when there is at
            // least one byte. LoadFromXML leaves them unset when that element is absent.
            if (storedSettings.ManualSteps != null && storedSettings.ManualSteps.Length > 0)
            {
                xml.WriteStartElement("SegmManualSteps");
                xml.WriteBase64(storedSettings.ManualSteps, 0, storedSettings.ManualSteps.Length);
                xml.WriteEndElement();
            }
            
            xml.WriteEndElement();
        }

        public static FrameAnalysisSettings LoadFromXML(XmlNode node)
        {
            // SelectNode takes node by reference, and the attribute reads below use whatever node
            // it leaves there. When it reports no FrameSetting element, null is returned.
            if (!XmlReadWriteExtensions.SelectNode(ref node, "FrameSetting"))
            {
                return null;
            }

            FrameAnalysisSettings settings = new FrameAnalysisSettings();
            StoredSegmentationSettingsR2 storedSettings = default(StoredSegmentationSettingsR2);
            // Each absent segmentation attribute, and the threshold offset, defaults to 0. The
            // Revision attribute that SaveToXML writes is not read back.
            storedSettings.ThresholdMethod = node.GetAttributeInt("SegmThresholdMethod") ?? 0;
            storedSettings.ThresholdLevel = node.GetAttributeInt("SegmThresholdLevel") ?? 0;
            storedSettings.MinObjectSize = node.GetAttributeInt("SegmMinObjectSize") ?? 0;
            storedSettings.PreSmooth = node.GetAttributeInt("SegmPreSmooth") ?? 0;
            XmlNode manualSteps = node.SelectSingleNode("SegmManualSteps");
            if (manualSteps != null)
            {
                // Decodes the element's inner XML as base64, the form SaveToXML wrote with
                // WriteBase64.
                storedSettings.ManualSteps = Convert.FromBase64String(manualSteps.InnerXml);
            }

            settings.SegmentationSettings = new SegmentationUserSettings();
            settings.SegmentationSettings.LoadFromStoredSettings(storedSettings);

            settings.ManualThresholdOffset = node.GetAttributeInt("ManualThresholdOffset") ?? 0;
            settings.WithCells = node.GetAttributeBoolOrDefault("WithCells");

            return settings;
        }
    }
}
