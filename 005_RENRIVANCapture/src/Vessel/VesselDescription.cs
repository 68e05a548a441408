/*
 * Describes a vessel type and loads it from an XML file. LoadFromFile reads the root Vessel
 * element's attributes and its Outline into the constructor, then appends the Decoration and Well
 * entries to the description's lists. An optional WellTemplate supplies default bottom distances,
 * thicknesses and geometries. LoadWell fills any value a Well element leaves out from that
 * template, and falls back to 0.0 or null when there is no template.
 */
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Utilities;
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Xml.XPath;

namespace RENRIVAN.Capture.Vessel
{
    /// <summary>
    /// Immutable object to describe a particular vessel type
    /// </summary>
    public sealed class VesselDescription
    {
        public readonly Guid GUID;
        public readonly string Name;
        public readonly string Manufacturer;
        public readonly string CatalogNumber;
        public readonly VesselType Type;
        public readonly int Revision;
        /// <summary>
        /// Overall box width. Center should be at (0,0)
        /// </summary>
        public readonly double Width;
        /// <summary>
        /// Overall box height. Center should be at (0,0)
        /// </summary>
        public readonly double Height;
        public readonly bool SupportedByLid;
        /// <summary>
        /// Is the vessel top geometry flat between wells. Can Well-Outline be flattened for entire vessel.
        /// </summary>
        public readonly bool FlatBetweenWells;
        public readonly Geometry Outline;
        /// <summary>
        /// LoadFromFile fills this list after construction; the field is readonly, but the list
        /// itself still accepts additions.
        /// </summary>
        public readonly List<Decoration> Decorations = new List<Decoration>();
        public readonly List<Well> Wells = new List<Well>();

        /// <summary>
        /// Stores the arguments unchanged and does no validation. The Decorations and Wells lists
        /// start empty.
        /// </summary>
        public VesselDescription(Guid guid, string name, string manufacturer, string catalogNumber, VesselType type, int revision, double width, double height, bool supportedByLid, bool flatBetweenWells, Geometry outline)
        {
            GUID = guid;
            Name = name;
            Manufacturer = manufacturer;
            CatalogNumber = catalogNumber;
            Type = type;
            Revision = revision;
            Width = width;
            Height = height;
            SupportedByLid = supportedByLid;
            FlatBetweenWells = flatBetweenWells;
            Outline = outline;
        }

        /// <summary>
        /// Expects a root element named Vessel with an Outline child; the Decoration, WellTemplate
        /// and Well children are optional. The reader is disposed when loading ends, including when
        /// an exception is thrown.
        /// </summary>
        public static VesselDescription LoadFromFile(string path)
        {
            VesselDescription retVal = null;
            using (var reader = System.Xml.XmlReader.Create(path))
            {
                var doc = new System.Xml.XmlDocument();
                doc.Load(reader);
                var vesselNode = doc.SelectSingleNode("Vessel");

                var guid = vesselNode.GetAttributeGuidOrDefault("GUID");
                var name = vesselNode.GetAttributeString("Name");
                var manufacturer = vesselNode.GetAttributeString("Manufacturer");
                var catalogNumber = vesselNode.GetAttributeString("CatalogNumber");
                // When these readers return null, the values fall back to their defaults: 0 for
                // Revision, Width and Height, and the enum's zero value for Type.
                var type = vesselNode.GetAttributeEnum<VesselType>("Type").GetValueOrDefault();
                var revision = vesselNode.GetAttributeInt("Revision").GetValueOrDefault();
                var width = vesselNode.GetAttributeDouble("Width").GetValueOrDefault();
                var height = vesselNode.GetAttributeDouble("Height").GetValueOrDefault();
                // The two flags default in opposite ways when the reader returns null:
                // SupportedByLid becomes false and FlatBetweenWells becomes true.
                var supportedByLid = vesselNode.GetAttributeBool("SupportedByLid") == true;
                var flatBetweenWells = vesselNode.GetAttributeBool("FlatBetweenWells") != false;
                // Outline is required: without the null-conditional used for wells and
                // decorations, a Vessel element with no Outline child throws
                // NullReferenceException.
                Geometry outline = Utils.GeometryFromXML(vesselNode.SelectSingleNode("Outline").InnerXml);

                retVal = new VesselDescription(guid, name, manufacturer, catalogNumber, type, revision, width, height, supportedByLid, flatBetweenWells, outline);
                foreach (System.Xml.XmlNode subNodeDecoration in vesselNode.SelectNodes("Decoration"))
                {
                    var posX = subNodeDecoration.GetAttributeDouble("X").GetValueOrDefault();
                    var posY = subNodeDecoration.GetAttributeDouble("Y").GetValueOrDefault();
                    var retDimWidth = subNodeDecoration.GetAttributeDouble("Width").GetValueOrDefault();
                    var retDimHeight = subNodeDecoration.GetAttributeDouble("Height").GetValueOrDefault();
                    var angle = subNodeDecoration.GetAttributeDouble("Angle").GetValueOrDefault();
                    var text = subNodeDecoration.GetAttributeString("Text");
                    // Decoration geometry is optional, so a missing Geometry child passes null to
                    // GeometryFromXML.
                    var geometry = Utils.GeometryFromXML(subNodeDecoration.SelectSingleNode("Geometry")?.InnerXml);
                    var dec = new Decoration(posX, posY, retDimWidth, retDimHeight, angle, text, geometry);
                    retVal.Decorations.Add(dec);
                }


                //Load Well Template
                Well templateWell = null;
                // The template must be read before the Well loop, because each well inherits its
                // missing values from it.
                var wellTemplate = vesselNode.SelectSingleNode("WellTemplate");
                if (wellTemplate != null)
                {
                    // The template itself is loaded with no template, so its missing values become
                    // 0.0 or null. If WellTemplate has no Well child, LoadWell returns null and
                    // the wells load as if there were no template.
                    templateWell = LoadWell(wellTemplate.SelectSingleNode("Well"), null);
                }

                foreach (System.Xml.XmlNode subNodeWell in vesselNode.SelectNodes("Well"))
                {
                    // Wells are appended in document order.
                    retVal.Wells.Add(LoadWell(subNodeWell, templateWell));
                }
            }

            return retVal;
        }


        /// <summary>
        /// Builds one Well from a node and returns null for a null node. Values present on the node
        /// win, and absent ones come from the template. Example: with a template BottomDistance of
        /// 1.2, a Well without that attribute gets 1.2, while one with BottomDistance="0.9" gets
        /// 0.9.
        /// </summary>
        private static Well LoadWell(System.Xml.XmlNode wellNode, Well template)
        {
            if (wellNode != null)
            {
                double templateBottomDistance = 0.0;
                double templateBottomThickness = 0.0;
                Geometry templateOutlibe = null;
                Geometry templateCaptureArea = null;
                Geometry templateCaptureAreaWithLid = null;
                if (template != null)
                {
                    templateBottomDistance = template.BottomDistance;
                    templateBottomThickness = template.BottomThickness;
                    templateOutlibe = template.Outline;
                    templateCaptureArea = template.CaptureArea;
                    templateCaptureAreaWithLid = template.CaptureAreaWithLid;
                }

                // Name and center are never taken from the template, so each well needs its own;
                // missing coordinates become 0.
                string name = wellNode.GetAttributeString("Name");
                double x = wellNode.GetAttributeDouble("CenterX").GetValueOrDefault();
                double y = wellNode.GetAttributeDouble("CenterY").GetValueOrDefault();
                double bottomDistance = wellNode.GetAttributeDouble("BottomDistance") ?? templateBottomDistance;
                double bottomThickness = wellNode.GetAttributeDouble("BottomThickness") ?? templateBottomThickness;
                // Where GeometryFromXML yields null for this well, the template's geometry is
                // used, and that may itself be null.
                Geometry outline = Utils.GeometryFromXML(wellNode.SelectSingleNode("Outline")?.InnerXml) ?? templateOutlibe;
                Geometry captureArea = Utils.GeometryFromXML(wellNode.SelectSingleNode("CaptureArea")?.InnerXml) ?? templateCaptureArea;
                Geometry captureAreaWithLid = Utils.GeometryFromXML(wellNode.SelectSingleNode("CaptureAreaWithLid")?.InnerXml) ?? templateCaptureAreaWithLid;
                return new Well(name, x, y, bottomDistance, bottomThickness, outline, captureArea, captureAreaWithLid);
            }
            return null;
        }

        /// <summary>
        /// Immutable object to describe a single Well.
        /// </summary>
        public sealed class Well
        {
            /// <param name="name">Name of the single well </param>
            /// <param name="centerX">not inital but should be, center of vessel is 0,0. Needs to be offset by vessel center</param>
            /// <param name="centerY">not inital but should be, center of vessel is 0,0. Needs to be offset by vessel center</param>
            /// <param name="bottomDistance">distance from imaging objective to well</param>
            /// <param name="bottomThickness">thickness of the material for plate / vessel bottom where it should be imaged through</param>
            /// <param name="outline">area covered by well. one usable for UI image fill</param>
            /// <param name="captureArea">area uses for image fill. if not real capture area defined should be the same as outline</param>
            /// <param name="captureAreaWithLid">special image fill area with covered by lid (inverse of captureArea)</param>
            public Well(string name, double centerX, double centerY, double bottomDistance, double bottomThickness, Geometry outline, Geometry captureArea, Geometry captureAreaWithLid)
            {
                Name = name;
                CenterX = centerX;
                CenterY = centerY;
                BottomDistance = bottomDistance;
                BottomThickness = bottomThickness;
                Outline = outline;
                CaptureArea = captureArea;
                CaptureAreaWithLid = captureAreaWithLid;
            }

            public readonly string Name;
            public readonly double CenterX;
            public readonly double CenterY;
            public readonly double BottomDistance;
            public readonly double BottomThickness;
            public readonly Geometry Outline;
            public readonly Geometry CaptureArea;
            public readonly Geometry CaptureAreaWithLid;
        }

        /// <summary>
        /// Holds one Decoration element's position, size, Angle, Text and optional Geometry exactly
        /// as LoadFromFile reads them; missing numbers are 0.
        /// </summary>
        public sealed class Decoration
        {
            public readonly double X;
            public readonly double Y;
            public readonly double Width;
            public readonly double Height;
            public readonly double Angle;
            public readonly string Text;
            public readonly Geometry Geometry;
            public Decoration(double x, double y, double width, double height, double angle, string text, Geometry geometry)
            {
                X = x;
                Y = y;
                Width = width;
                Height = height;
                Angle = angle;
                Text = text;
                Geometry = geometry;
            }
        }
    }
}
