/*
 * Holds an immutable description of a vessel holder loaded from XML: identity, name, revision, an
 * optional offset, a frame geometry and named vessel positions. LoadFromFile reads the root
 * VesselHolder element, parses an optional Offset child and turns the Frame child's inner XML into
 * a geometry. It then appends one position for each VesselPosition child, in document order.
 * Missing numeric or enum attributes fall back to their type defaults through GetValueOrDefault.
 */
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Utilities;
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Xml;

namespace RENRIVAN.Capture.Vessel
{
    public sealed class VesselHolderDescription
    {
        public readonly Guid GUID;
        public readonly string Name;
        public readonly int Revision;
        public readonly Offsets Offset;
        public readonly Geometry Frame;
        /// <summary>
        /// The reference is readonly but the list is not; LoadFromFile fills it after the
        /// constructor has run.
        /// </summary>
        public readonly List<VesselPosition> Positions = new List<VesselPosition>();

        public VesselHolderDescription(Guid guid, string name, int revision, Offsets offset, Geometry frame)
        {
            GUID = guid;
            Name = name;
            Revision = revision;
            Offset = offset;
            Frame = frame;
        }

        public static VesselHolderDescription LoadFromFile(string path)
        {
            VesselHolderDescription holder = null;

            // The reader is disposed once the document has been loaded and parsed.
            using (var reader = XmlReader.Create(path))
            {
                // Load xml doc
                var doc = new XmlDocument();
                doc.Load(reader);

                // Get holder description element
                var holdereElem = doc.SelectSingleNode("VesselHolder");

                // Parse offset
                Offsets offset = null;
                // The root and Frame elements must exist: SelectSingleNode returns null for a
                // missing element, and the member access on that null then throws.
                var offsetElem = holdereElem.SelectSingleNode("Offset");
                // Without an Offset element, Offset stays null; missing X, Y or Z attributes
                // become 0.
                if(offsetElem != null)
                {
                    offset = new Offsets(offsetElem.GetAttributeDouble("X").GetValueOrDefault(), offsetElem.GetAttributeDouble("Y").GetValueOrDefault(), offsetElem.GetAttributeDouble("Z").GetValueOrDefault());
                }

                // Parse vessel holder
                holder = new VesselHolderDescription(
                    holdereElem.GetAttributeGuidOrDefault("GUID"),
                    holdereElem.GetAttributeString("Name"),
                    holdereElem.GetAttributeInt("Revision").GetValueOrDefault(),
                    offset,
                    Utils.GeometryFromXML(holdereElem.SelectSingleNode("Frame").InnerXml));

                // Parse vessel positions
                var vesselPosElements = holdereElem.SelectNodes("VesselPosition");
                // A holder with no VesselPosition elements ends up with an empty Positions list.
                foreach (XmlNode vesselPosElem in vesselPosElements)
                {
                    var vesselPos = new VesselPosition(
                        vesselPosElem.GetAttributeEnum<VesselType>("Type").GetValueOrDefault(),
                        vesselPosElem.GetAttributeString("Name"),
                        vesselPosElem.GetAttributeDouble("CenterX").GetValueOrDefault(),
                        vesselPosElem.GetAttributeDouble("CenterY").GetValueOrDefault(),
                        vesselPosElem.GetAttributeDouble("BottomDistance").GetValueOrDefault());
                    holder.Positions.Add(vesselPos);
                }
            }

            return holder;
        }

        /// <summary>
        /// Describes one place in the holder where a vessel of the given type sits, by its center
        /// coordinates and BottomDistance.
        /// </summary>
        public sealed class VesselPosition
        {
            public readonly VesselType Type;
            public readonly string Name;
            public readonly double CenterX;
            public readonly double CenterY;
            public readonly double BottomDistance;

            public VesselPosition(VesselType type, string name, double centerX, double centerY, double bottomDistance)
            {
                Type = type;
                Name = name;
                CenterX = centerX;
                CenterY = centerY;
                BottomDistance = bottomDistance;
            }
        }

        /// <summary>
        /// An X, Y and Z triple read from the holder's Offset element.
        /// </summary>
        public sealed class Offsets
        {
            public readonly double X;
            public readonly double Y;
            public readonly double Z;

            public Offsets(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }
        }
    }
}
