using System;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.Models.Legacy.ModelHelpers;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// A correction marking a cell as dying. Only Clone and the XML output are overridden here;
    /// everything else comes from TrackCorrection.
    /// </summary>
    public class Die : TrackCorrection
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
