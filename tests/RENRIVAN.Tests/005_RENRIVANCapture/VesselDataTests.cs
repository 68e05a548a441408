using System;
using System.IO;
using System.Linq;
using System.Xml;
using RENRIVAN.Capture.Vessel;
using RENRIVAN.Common.Xml;
using Xunit;

namespace RENRIVAN.Tests.Capture
{
    /// <summary>
    /// The vessel data shipped beside HMAppSuite.exe (copied to the test output in the same layout).
    /// VesselDescription, VesselHolderDescription and Vessels hold WPF types (Geometry, Point3D),
    /// which Mono cannot load, so the files are read here by the names and rules those loaders use.
    /// </summary>
    public class VesselDataTests
    {
        private static XmlNode[] Roots(string folder, string root)
        {
            return Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Vessel", folder), "*.xml", SearchOption.AllDirectories)
                .Select(path => { var doc = new XmlDocument(); doc.Load(path); return doc.SelectSingleNode(root); }).ToArray();
        }

        [Fact]
        public void ShippedVessels_GiveAConfigurationWithWells()
        {
            var vessels = Roots("Descriptions", "Vessel");
            var holders = Roots("Holders", "VesselHolder");
            Assert.All(vessels.Concat(holders), n => Assert.NotNull(n.SelectSingleNode(n.Name == "Vessel" ? "Outline" : "Frame")));

            // As Vessels.LoadDefaultConfigurations: the holder, each vessel and its position must
            // resolve, the position must take the vessel's type, and the vessel must have wells.
            int wells = 0;
            foreach (var file in Roots("Configs", "Configs"))
            {
                foreach (XmlNode config in file.SelectNodes("VesselConfiguration"))
                {
                    Assert.NotEqual(Guid.Empty, config.GetAttributeGuidOrDefault("GUID"));
                    var holderGuid = config.GetAttributeGuid("HolderGUID") ?? file.GetAttributeGuid("Holder");
                    var holder = holders.Single(h => h.GetAttributeGuidOrDefault("GUID") == holderGuid);
                    foreach (XmlNode entry in config.SelectNodes("Vessel"))
                    {
                        var vessel = vessels.Single(v => v.GetAttributeGuidOrDefault("GUID") == entry.GetAttributeGuidOrDefault("VesselGUID"));
                        var position = holder.SelectNodes("VesselPosition").Cast<XmlNode>().Single(p => p.GetAttributeString("Name") == entry.GetAttributeString("AtPosition"));
                        Assert.Equal(vessel.GetAttributeEnum<VesselType>("Type") ?? VesselType.None, position.GetAttributeEnum<VesselType>("Type") ?? VesselType.None);
                        Assert.NotEmpty(vessel.SelectNodes("Well"));
                        wells += vessel.SelectNodes("Well").Count;
                    }
                }
            }
            Assert.Equal(96, wells);
        }
    }
}
