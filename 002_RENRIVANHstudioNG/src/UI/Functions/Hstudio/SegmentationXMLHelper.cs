/*
 * Saves and loads SegmentationUserSettings as one XML element. The four scalar settings become
 * attributes, and each manual step becomes a child of a Manual element, with its type and its
 * numbered parameters P1, P2 and so on as attributes. The reader expects the given node to contain
 * the element the writer produced, and it reports any missing or unparsable item by returning
 * false instead of throwing.
 */
using System;
using RENRIVAN.ImageApplications.Segmentation;
using System.Collections.Generic;
using System.Xml;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
	public static class SegmentationXMLHelper
	{
		#region XML key names

		// Segmentation user settings
		static string XML_SEGMENTATIONUSERSETTINGS = "SegmentationUserSettings";
		/// <summary>
		/// These attribute and element names make up the stored format, so renaming any of them
		/// stops settings saved under the old names from loading.
		/// </summary>
		static string XML_THRESHOLD_METHOD = "ThresholdMeth";
		static string XML_THRESHOLD_LEVEL  = "Level";
		static string XML_PRE_SMOOTH = "PreSmooth";
		static string XML_MINOBJECTSIZE = "Size";
		static string XML_MANUAL = "Manual";
		static string XML_MANUAL_STEP = "Step";
		static string XML_MANUAL_TYPE = "Type";
		/// <summary>
		/// Prefix for step parameter attributes, which are numbered from 1, as in P1 and P2.
		/// </summary>
		static string XML_MANUAL_PAR = "P";
		#endregion


		/// <summary>
		/// Write segmentation settings into the xml writer.
		/// </summary>
		/// <param name="writer">XML writer</param>
		/// <param name="settings">Settings to save</param>
		public static void WriteSegmentationUserSettingsAsXml(XmlWriter writer, SegmentationUserSettings settings)
		{
			writer.WriteStartElement(XML_SEGMENTATIONUSERSETTINGS);
			writer.WriteAttributeString(XML_THRESHOLD_METHOD, settings.ThresholdMethod.ToString());
			writer.WriteAttributeString(XML_THRESHOLD_LEVEL, settings.ThresholdLevel.ToString());
			writer.WriteAttributeString(XML_PRE_SMOOTH, settings.PreSmooth.ToString());
			writer.WriteAttributeString(XML_MINOBJECTSIZE, settings.MinObjectSize.ToString());
			{
				// The Manual element is written even when there are no steps, because the reader
				// treats its absence as an error.
				writer.WriteStartElement(XML_MANUAL);
				foreach (SegmentationManualStep step in settings.ManualSteps)
				{
					writer.WriteStartElement(XML_MANUAL_STEP);
					writer.WriteAttributeString(XML_MANUAL_TYPE, step.type.ToString());
					// Parameter numbers start at 1 and run without gaps, which the reader relies
					// on when it counts them.
					int parInd = 1;
					foreach (ushort par in step.pars)
					{
						writer.WriteAttributeString(XML_MANUAL_PAR + parInd.ToString(), par.ToString());
						++parInd;
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
		}

		/// <summary>
		/// Read segmentation settings from the xml node.
		/// </summary>
		/// <param name="node">XML node to read from</param>
		/// <param name="settings">Settings to read</param>
		/// <returns>True on success</returns>
		public static bool ReadSegmentationUserSettingsAsXml(XmlNode node, SegmentationUserSettings settings)
		{
			// Let's make sure if something fails, we do not overwrite existing settings
			try
			{
				// Looks up a child element of node, so node must be the parent of what the writer
				// emitted; if none is found, the null result throws on the next line and the
				// method returns false.
				XmlNode segmentNode = node.SelectSingleNode(XML_SEGMENTATIONUSERSETTINGS);
				// All four required attributes are checked before any field is assigned, so a
				// missing one leaves settings unchanged.
				if (segmentNode.Attributes.GetNamedItem(XML_THRESHOLD_METHOD) == null)
				{
					throw new Exception("Failed to read threshold method");
				}
				if (segmentNode.Attributes.GetNamedItem(XML_THRESHOLD_LEVEL) == null)
				{
					throw new Exception("Failed to read threshold level");
				}
				if (segmentNode.Attributes.GetNamedItem(XML_PRE_SMOOTH) == null)
				{
					throw new Exception("Failed to read presmooth status");
				}
				if (segmentNode.Attributes.GetNamedItem(XML_MINOBJECTSIZE) == null)
				{
					throw new Exception("Failed to read min object size");
				}

				// Everything is here, now continue with reading values
				settings.ThresholdMethod = (SegmentationThresholdMethod)Enum.Parse(typeof(SegmentationThresholdMethod), segmentNode.Attributes.GetNamedItem(XML_THRESHOLD_METHOD).Value);
				settings.ThresholdLevel = int.Parse(segmentNode.Attributes.GetNamedItem(XML_THRESHOLD_LEVEL).Value);
				settings.PreSmooth = bool.Parse(segmentNode.Attributes.GetNamedItem(XML_PRE_SMOOTH).Value);
				settings.MinObjectSize = int.Parse(segmentNode.Attributes.GetNamedItem(XML_MINOBJECTSIZE).Value);
				XmlNode manualNode = segmentNode.SelectSingleNode(XML_MANUAL);
				if (manualNode == null)
				{
					throw new Exception("Failed to read manual steps");
				}
				XmlNodeList stepNodes = manualNode.SelectNodes(XML_MANUAL_STEP);
				// The step list is replaced rather than appended to.
				settings.ManualSteps = new List<SegmentationManualStep>();
				foreach (XmlNode stepNode in stepNodes)
				{
					SegmentationManualStep newStep = new SegmentationManualStep();
					if (stepNode.Attributes.GetNamedItem(XML_MANUAL_TYPE) == null)
					{
						throw new Exception("Failed to read manual steps");
					}
					newStep.type = (SegmentationManualStepType)Enum.Parse(typeof(SegmentationManualStepType), stepNode.Attributes.GetNamedItem(XML_MANUAL_TYPE).Value);
					// Every attribute other than Type is taken to be a parameter: Type, P1 and P2
					// give 2, and any other extra attribute makes one of the P lookups fail.
					int nPar = stepNode.Attributes.Count - 1;
					newStep.pars = new List<ushort>();
					for (int i = 1; i <= nPar; ++i)
					{
						XmlNode parNode = stepNode.Attributes.GetNamedItem(XML_MANUAL_PAR + i.ToString());
						if (parNode == null)
						{
							throw new Exception("Failed to read manual steps");
						}
						// Parameters must parse as ushort, so a value above 65535 or below 0
						// throws and the read fails.
						newStep.pars.Add(ushort.Parse(parNode.Value));
					}
					settings.ManualSteps.Add(newStep);
				}
			}
			catch (Exception e)
			{
				// Errors are only written to the console, so callers see nothing but the false
				// result.
				Console.WriteLine("Error when reading Segmentation data. " + e.Message);
				return false;
			}

				return true;
		}
	}
}
