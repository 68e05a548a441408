using System;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// A correction marking a cell as dying: its track ends there, as with Disappear. Only Clone
    /// and the XML output are overridden here; everything else comes from Disappear.
    /// </summary>
    public class Die : Disappear
    {
        public Die(ModelFrame frame, ModelCell cell, DateTime dateTime) : base(frame, cell, dateTime)
        {

        }

        public override object Clone()
        {
            return new Die(Frame, Cell, DateTime);
        }

        public override void WriteToXml(System.Xml.XmlTextWriter writer)
        {
            writer.WriteStartElement("Die");
            writer.WriteAttributeString("Cell", Cell.Label.ToString());
            writer.WriteAttributeString("CellPosX", Cell.PositionPxl().X.ToString());
            writer.WriteAttributeString("CellPosY", Cell.PositionPxl().Y.ToString());
            writer.WriteAttributeString("Frame", Frame.GUID.ToString());
            writer.WriteAttributeString("DateTime", DateTime.ToString());
            writer.WriteEndElement();
        }
    }
}
