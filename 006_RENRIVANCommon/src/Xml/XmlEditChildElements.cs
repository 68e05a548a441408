using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace RENRIVAN.Common.Xml
{
	/// <summary>
	/// Copies an XML reader to a writer node by node. Only direct children of the root whose names
	/// have an editor registered are replaced by that editor's output.
	/// </summary>
	public class XmlEditChildElements
	{
		private XmlReader mReader;
		private XmlWriter mWriter;
		private List<string> mHandledElements = new List<string>();
		private Dictionary<string, Action<XmlReader, XmlWriter>> mEditors = new Dictionary<string, Action<XmlReader, XmlWriter>>();

		public XmlEditChildElements(XmlReader reader, XmlWriter writer)
		{
			mReader = reader;
			mWriter = writer;
		}

		public void AddEditor(string elementName, Action<XmlReader, XmlWriter> editor)
		{
			// Registering the same name again replaces the earlier editor.
			mEditors[elementName] = editor;
		}

		private void WriteMissingElements()
		{
			foreach (var pair in mEditors)
			{
				if (!mHandledElements.Contains(pair.Key))
				{
					// create a new writer with no input
					// WARNING assumes that each missing element is a with no sub elements
					pair.Value(null, XmlWriter.Create(mWriter));
				}
			}
		}

		/// <summary>
		/// The reader must already be on the first node to copy; the loop handles the current node
		/// before it calls Read.
		/// </summary>
		public void Run(bool createMissing)
		{
			// find element whose name matches one of the editors
			var editingDepth = -1;
			do
			{
				switch (mReader.NodeType)
				{
					case XmlNodeType.Element:
						// handle the first element, which will be the root node
						// continue through here for normal elements (not editors) if editingDepth is positive
						if (editingDepth < 0)
						{
							// assume this is the root element and start handling child elements
							editingDepth = mReader.Depth + 1;
							// write out the start element
							mWriter.WriteStartElement(mReader.Prefix, mReader.LocalName, mReader.NamespaceURI);
							mWriter.WriteAttributes(mReader, true);

							if (mReader.IsEmptyElement) // <Element Attr="x"/>
							{
								if (createMissing)
								{
									WriteMissingElements();
									// WriteFullEndElement is used because child elements may have
									// been written just above.
									mWriter.WriteFullEndElement();
								}
								else
								{
									mWriter.WriteEndElement();
								}
							}

						}
						else if (mReader.Depth != editingDepth || !EditElement())
						{
							// write every element that is not selected for editing
							mWriter.WriteStartElement(mReader.Prefix, mReader.LocalName, mReader.NamespaceURI);
							mWriter.WriteAttributes(mReader, true);

							if (mReader.IsEmptyElement) // <Element Attr="x"/>
							{
								mWriter.WriteEndElement();
							}
						}
						break;
					case XmlNodeType.Text:
						mWriter.WriteString(mReader.Value);
						break;
					case XmlNodeType.Whitespace:
					case XmlNodeType.SignificantWhitespace:
						mWriter.WriteWhitespace(mReader.Value);
						break;
					case XmlNodeType.CDATA:
						mWriter.WriteCData(mReader.Value);
						break;
					case XmlNodeType.EntityReference:
						mWriter.WriteEntityRef(mReader.Name);
						break;
					case XmlNodeType.ProcessingInstruction:
					case XmlNodeType.XmlDeclaration:
						mWriter.WriteProcessingInstruction(mReader.Name, mReader.Value);
						break;
					case XmlNodeType.DocumentType:
						mWriter.WriteDocType(
							mReader.Name,
							mReader.GetAttribute("PUBLIC"),
							mReader.GetAttribute("SYSTEM"),
							mReader.Value
						);
						break;
					case XmlNodeType.Comment:
						mWriter.WriteComment(mReader.Value);
						break;
					case XmlNodeType.EndElement:
						// Missing elements are added just before the root's closing tag, after
						// every child that already existed.
						if (editingDepth > 0 && mReader.Depth == editingDepth - 1 && createMissing)
						{
							WriteMissingElements();
						}

						mWriter.WriteFullEndElement();
						break;
				}
			} while (mReader.Read());
		}

		private bool EditElement()
		{
			Action<XmlReader, XmlWriter> editor = null;
			if (mEditors.TryGetValue(mReader.Name, out editor))
			{
				// Matching uses the qualified Name, so a prefixed element needs its editor
				// registered under the prefixed name.
				mHandledElements.Add(mReader.Name);

				using (var reader = mReader.ReadSubtree())
				{
					using (var writer = XmlWriter.Create(mWriter))
					{
						editor(reader, writer);
					}
				}

				// disposing the subtree reader leaves mReader on the edited element's
				// end node, so the Read() in Run advances past it.

				return true;
			}

			return false;
		}

		#region Section writers

		private void SaveXmlPartA(XmlReader reader, XmlWriter writer)
		{
			if (reader == null)
			{
				writer.WriteStartElement("PartA");
				writer.WriteEndElement();
				return;
			}
			var subEditor = new XmlEditChildElements(reader, writer);
			// handle <PartA> inner nodes
			subEditor.Run(false);
		}

		/// <summary>
		/// Always writes an empty Datasets element and ignores the reader, so any existing content
		/// is dropped.
		/// </summary>
		private void SaveXmlDatasets(XmlReader reader, XmlWriter writer)
		{
			// no current source of information, we're just making the 
			// element exist for backwards compatibility with the original 
			// schema implementation.
			writer.WriteStartElement("Datasets");
			writer.WriteEndElement();
		}

		public void SaveToMySection(XmlReader reader, XmlWriter writer)
		{
			var editor = new XmlEditChildElements(reader, writer);

			// we have to swap for our own section writer
			editor.AddEditor("PartA", SaveXmlPartA);
			editor.AddEditor("Datasets", SaveXmlDatasets);

			// write out missing elements
			editor.Run(true);
		}
		#endregion
	}
}
