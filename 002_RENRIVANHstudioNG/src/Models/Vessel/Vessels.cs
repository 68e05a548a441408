/*
 * Builds the application-wide list of vessel configurations, each placing vessel descriptions at
 * named positions of a vessel holder and numbering and naming their wells. Initialize reads the
 * holder and vessel description XML files from the install vessel folder, then every XML file
 * under Configs in the given path. It resolves each configuration's holder and vessels by GUID,
 * checks positions and types, and computes vessel centres with revision-2 corrections. Invalid
 * input throws, and a second pass names unnamed configurations. BuildAutoConfigurations instead
 * derives configurations from every compatible holder and vessel pair.
 */
using RENRIVAN.Common;
using RENRIVAN.Capture.Vessel;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Main;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace RENRIVAN.HstudioNG.Models.Vessel
{
    public sealed class Vessels
    {
        private const string ConfigsFolder = "Configs";
        private const string DescriptionsFolder = "Descriptions";
        private const string HoldersFolder = "Holders";

        private List<VesselConfiguration> mConfigurations = new List<VesselConfiguration>();
        public List<VesselConfiguration> Configurations => mConfigurations;

        private Vessels()
        { }

        /// <summary>
        /// A single shared instance; the private constructor prevents others, and the list stays
        /// empty until Initialize runs.
        /// </summary>
        public static Vessels Instance = new Vessels();

        public void Initialize(string vesselsPath)
        {
            // Only the Configs folder comes from vesselsPath; holder and vessel descriptions are
            // always read from App.Paths.InstallVessel.
            LoadDefaultConfigurations(vesselsPath);
        }

        private void LoadDefaultConfigurations(string vesselsPath)
        {
            var vessels = LoadVessels();
            var holders = LoadHolders();

            // Cleared before reading, so if a file throws part-way, the configurations added
            // before the failure stay in the list.
            mConfigurations.Clear();
            var configsPath = System.IO.Path.Combine(vesselsPath, ConfigsFolder);
            if (System.IO.Directory.Exists(configsPath))
            {
                foreach (var path in System.IO.Directory.EnumerateFiles(configsPath, "*.xml", System.IO.SearchOption.AllDirectories))
                {
                    System.Console.WriteLine("Vessels: Loading configurations from " + path);

                    using (var reader = System.Xml.XmlReader.Create(path))
                    {
                        var doc = new System.Xml.XmlDocument();
                        doc.Load(reader);
                        var root = doc.SelectSingleNode(ConfigsFolder);

                        // The file-level Holder GUID and IsInternal flag apply to every
                        // configuration in the file; a HolderGUID on an individual configuration
                        // overrides the holder.
                        System.Guid? holderGuid = root.GetAttributeGuid("Holder");
                        bool isInternal = root.GetAttributeBoolOrDefault("IsInternal");

                        var configNodes = root.SelectNodes("VesselConfiguration");
                        foreach (System.Xml.XmlNode node in configNodes)
                        {
                            var GUID = node.GetAttributeGuidOrDefault("GUID");
                            var name = node.GetAttributeString(nameof(VesselConfiguration.Name));
                            var aliases = node.SelectNodes("Alias").Cast<System.Xml.XmlNode>().Select(n => n.GetAttributeString("Name")).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

                            // Each Vessel element becomes a tuple of position name, lid flag and
                            // vessel description GUID, used below as Item1, Item2 and Item3.
                            var configVessels = node.SelectNodes(nameof(VesselConfiguration.Vessel)).Cast<System.Xml.XmlNode>().Select(n => (n.GetAttributeString("AtPosition"), n.GetAttributeBoolOrDefault("WithLid"), n.GetAttributeGuidOrDefault("VesselGUID"))).ToList();

                            System.Guid? effectiveHolderGuid = node.GetAttributeGuid("HolderGUID") ?? holderGuid;
                            var holder = holders.FirstOrDefault(h => h.GUID == effectiveHolderGuid);

                            // A configuration needs a non-empty GUID, a resolvable holder and at
                            // least one vessel. Its GUID must not repeat any configuration already
                            // loaded from this file or an earlier one.
                            if (GUID == System.Guid.Empty || holder == null || !configVessels.Any())
                                throw new Exception("Invalid vessel config in " + path + " (guid: " + GUID + ")");
                            if (mConfigurations.Any(c => c.GUID == GUID))
                                throw new Exception("Duplicate GUID encountered while reading " + path + " (guid: " + GUID + ")");

                            var config = new VesselConfiguration()
                            {
                                GUID = GUID,
                                Name = name,
                                Aliases = aliases,
                                HolderDescription = holder,
                                Internal = isInternal,
                                Vessels = new List<VesselConfiguration.Vessel>(),
                            };

                            // Well IDs start at 1 for each configuration and keep counting across
                            // all its vessels, so two 96-well plates give IDs 1 to 192.
                            int wellId = 1;
                            var usedPositions = new HashSet<VesselHolderDescription.VesselPosition>();
                            foreach (var info in configVessels)
                            {
                                var desc = vessels.FirstOrDefault(v => v.GUID == info.Item3);
                                var pos = holder.Positions.FirstOrDefault(p => p.Name == info.Item1);

                                // The vessel must exist, its position must exist on the holder,
                                // the position type must match the vessel type and the position
                                // must still be free; any violation throws and names the file.
                                if (desc == null)
                                    throw new Exception("Couldn't find vessel " + info.Item3 + ", file " + path);
                                if (pos == null)
                                    throw new Exception("Couldn't find vessel position \"" + info.Item1 + "\", file " + path);
                                if (pos.Type != desc.Type)
                                    throw new Exception("Incorrect vessel type \"" + desc.Type + "\", file " + path);
                                if (!usedPositions.Add(pos))
                                    throw new Exception("Vessels: Vessel position already occupied \"" + info.Item1 + "\", file " + path);

                                double OffsetX = 0.0;
                                double OffsetY = 0.0;
                                double AnchorOffsetX = 0.0;
                                double AnchorOffsetY = 0.0;

                                // On revision-2 holders every vessel centre is shifted by a fixed
                                // anchor offset of 0.15 in X and 0.25 in Y, on top of the
                                // type-specific offsets below; other revisions use the raw
                                // position centre.
                                if (holder.Revision == 2)
                                {
                                    AnchorOffsetX = 0.15;
                                    AnchorOffsetY = 0.25;
                                }

                                // Plates and slides get X and Y offsets from their size. Dishes
                                // get only an X offset, which depends on the side of the holder
                                // their position lies on.
                                if (holder.Revision == 2 && desc.Type == VesselType.Plate)
                                {
                                    OffsetX = CalcRev2PlateOffsetX(desc.Width);
                                    OffsetY = CalcRev2PlateOffsetY(desc.Height);
                                }
                                else if (holder.Revision == 2 && desc.Type == VesselType.Slide)
                                {
                                    OffsetX = CalcRev2SlideOffsetX(desc.Width);
                                    OffsetY = CalcRev2SlideOffsetY(desc.Height);
                                }
                                else if (holder.Revision == 2 && desc.Type == VesselType.Dish)
                                {
                                    OffsetX = CalcRev2DishOffsetX(desc.Width, pos.CenterX);
                                }

                                var vessel = new VesselConfiguration.Vessel()
                                {
                                    Name = desc.Name,
                                    Center = new System.Windows.Media.Media3D.Point3D(pos.CenterX + OffsetX + AnchorOffsetX, pos.CenterY + OffsetY + AnchorOffsetY, pos.BottomDistance),
                                    Wells = new List<VesselConfiguration.Well>(),
                                    UsesLid = info.Item2,
                                    Description = desc,
                                    ParentConfig = config,
                                };
                                // Well centres are copied unchanged from the well description, so
                                // they stay relative to the vessel;
                                // VesselWellPosition.OffsetInHolder adds the vessel centre back.
                                foreach (var wellD in desc.Wells)
                                {
                                    // The lid capture area is chosen when this vessel was
                                    // configured WithLid.
                                    var well = new VesselConfiguration.Well()
                                    {
                                        ID = wellId++,
                                        Center = new System.Windows.Media.Media3D.Point3D(wellD.CenterX, wellD.CenterY, wellD.BottomDistance),
                                        Description = wellD,
                                        ActiveArea = vessel.UsesLid ? wellD.CaptureAreaWithLid : wellD.CaptureArea,
                                        ParentVessel = vessel,
                                    };
                                    // A named well gets the position prefix only when the
                                    // configuration holds more than one vessel. Unnamed wells of a
                                    // multi-well vessel are numbered from 1 by the count of wells
                                    // already added, and a single unnamed well takes the position
                                    // name. Example: position "B" with three unnamed wells gives
                                    // B-1, B-2 and B-3.
                                    if (!string.IsNullOrWhiteSpace(wellD.Name))
                                    {
                                        if (configVessels.Count > 1)
                                            well.Name = pos.Name + "-" + wellD.Name;
                                        else
                                            well.Name = wellD.Name;
                                    }
                                    else if (desc.Wells.Count > 1)
                                    {
                                        well.Name = pos.Name + "-" + (vessel.Wells.Count + 1).ToString();
                                    }
                                    else
                                    {
                                        well.Name = pos.Name;
                                    }
                                    vessel.Wells.Add(well);
                                }

                                if (!vessel.Wells.Any())
                                    throw new Exception("Vessels: Vessel without wells (guid " + GUID + " in file " + path + ")");

                                config.Vessels.Add(vessel);
                            }

                            if (!config.Vessels.Any())
                                throw new Exception("Vessels: Vessel config without vessels (guid " + GUID + " in file " + path + ")");

                            mConfigurations.Add(config);
                        }
                    }
                }
            }

            // Naming pass for configurations without a Name. When every vessel uses the same
            // description, the name is built from that vessel's Name, plus the lid suffix when
            // every vessel uses the lid, " x N" for N vessels and a manufacturer prefix. Example:
            // three lidded "Slide" vessels give "<Manufacturer> Slide" plus the lid suffix and " x
            // 3". Otherwise, or if the name is still blank, the first alias is used.
            foreach (var config in mConfigurations)
            {
                if (string.IsNullOrWhiteSpace(config.Name))
                {
                    if (config.Vessels.All(v => v.Description.GUID == config.Vessels[0].Description.GUID))
                    {
                        config.Name = config.Vessels[0].Name;
                        if (config.Vessels.All(v => v.UsesLid))
                            config.Name += " - with HoloLid™";
                        if (config.Vessels.Count > 1)
                            config.Name += " x " + config.Vessels.Count;
                        if (!string.IsNullOrWhiteSpace(config.Vessels[0].Description.Manufacturer))
                            config.Name = config.Vessels[0].Description.Manufacturer + " " + config.Name;
                    }

                    if (string.IsNullOrWhiteSpace(config.Name))
                        config.Name = config.Aliases.FirstOrDefault();
                }

                // Final fallback, logged as a warning, so that every configuration ends up with a
                // non-blank name.
                if (string.IsNullOrWhiteSpace(config.Name))
                {
                    System.Console.WriteLine("Vessels: Warning, failed to create a name for vessel config: " + config.GUID);
                    config.Name = "Vessel Configuration";
                }
            }

            if (mConfigurations.DistinctBy(c => c.GUID).Count() < mConfigurations.Count)
                throw new Exception("Vessels: Duplicate GUIDs");

            System.Console.WriteLine("Vessels: Loaded " + mConfigurations.Count + " vessel configurations:");
            foreach (var config in mConfigurations.OrderBy(c => c.Name))
                System.Console.WriteLine("   " + config.Name);
        }

        /// <summary>
        /// Replaces the list with generated configurations. For every vessel description, each
        /// holder with at least one position of the vessel's type yields one configuration without
        /// the lid and, when the vessel supports it, a second one with the lid.
        /// </summary>
        private void BuildAutoConfigurations()
        {
            var vessels = LoadVessels();
            var holders = LoadHolders();

            mConfigurations.Clear();
            foreach (var vessel in vessels)
            {
                foreach (var holder in holders.Where(h => h.Positions.Any(p => p.Type == vessel.Type)))
                {
                    mConfigurations.Add(BuildAutoConfiguration(holder, vessel, false));
                    if (vessel.SupportedByLid)
                        mConfigurations.Add(BuildAutoConfiguration(holder, vessel, true));
                }
            }
        }

        /// <summary>
        /// Reads every holder XML file under the Holders subfolder recursively. A missing folder
        /// yields an empty list, and LoadDefaultConfigurations then fails the holder lookup of any
        /// configuration.
        /// </summary>
        private IEnumerable<VesselHolderDescription> LoadHolders()
        {
            var holders = new List<VesselHolderDescription>();
            var descsPath = System.IO.Path.Combine(App.Paths.InstallVessel, HoldersFolder);
            if (System.IO.Directory.Exists(descsPath))
            {
                foreach (var path in System.IO.Directory.EnumerateFiles(descsPath, "*.xml", System.IO.SearchOption.AllDirectories))
                {
                    System.Console.WriteLine("Vessels: Loading holder from " + path);
                    holders.Add(VesselHolderDescription.LoadFromFile(path));
                }
            }

            return holders;
        }

        private IEnumerable<VesselDescription> LoadVessels()
        {
            var vessels = new List<VesselDescription>();
            var descsPath = System.IO.Path.Combine(App.Paths.InstallVessel, DescriptionsFolder);
            if (System.IO.Directory.Exists(descsPath))
            {
                foreach (var path in System.IO.Directory.EnumerateFiles(descsPath, "*.xml", System.IO.SearchOption.AllDirectories))
                {
                    System.Console.WriteLine("Vessels: Loading vessel from " + path);
                    vessels.Add(VesselDescription.LoadFromFile(path));
                }
            }

            return vessels;
        }

        /// <summary>
        /// Half the difference between the plate width and 128; for example, a plate 127.76 wide
        /// shifts X by -0.12. The Y variant does the same with 86.
        /// </summary>
        private double CalcRev2PlateOffsetX(double width)
        {
            return (width - 128.0) / 2.0;
        }

        private double CalcRev2PlateOffsetY(double height)
        {
            return (height - 86.0) / 2.0;
        }

        /// <summary>
        /// Slide counterpart using 25 for the width. The Y formula subtracts the height from 75, so
        /// its sign runs opposite to the plate Y offset.
        /// </summary>
        private double CalcRev2SlideOffsetX(double width)
        {
            return (width - 25.0) / 2.0;
        }

        private double CalcRev2SlideOffsetY(double height)
        {
            return (75.0 - height) / 2.0;
        }
        /// <summary>
        /// Returns 0 outside diameters 18 to 38, and the lower bound keeps r² − 81 non-negative.
        /// Otherwise offset = 47 − |baseX| − sqrt(r² − 81), signed like baseX, so both sides move
        /// symmetrically and baseX 0 gives 0. Example: diameter 35 and baseX −20 give r 17.5,
        /// sqrt(225.25) ≈ 15.01, offset ≈ 11.99 and a result of about −11.99.
        /// </summary>
        private double CalcRev2DishOffsetX(double diameter, double baseX)
        {
            if (diameter < 18 || diameter > 38)
                return 0;

            var circleR = diameter / 2.0;
            var a = Math.Sqrt(circleR * circleR - 81.0);
            var offset = 47.0 - Math.Abs(baseX) - a;

            return Math.Sign(baseX) * offset;
        }

        /// <summary>
        /// Throws ArgumentException for a holder without positions, or for a lid request on a
        /// vessel that does not support the lid. Only positions of the vessel's type are used. The
        /// name gets a lid suffix, " x N" for N such positions and a manufacturer prefix.
        /// </summary>
        private VesselConfiguration BuildAutoConfiguration(VesselHolderDescription holder, VesselDescription vessel, bool useLid)
        {
            if (!holder.Positions.Any() || (useLid && !vessel.SupportedByLid))
                throw new ArgumentException();

            var unitCount = holder.Positions.Count(p => p.Type == vessel.Type);

            string configName = vessel.Name;
            if (useLid)
                configName += " - with HoloLid™";
            if (unitCount > 1)
                configName += " x " + unitCount;
            if (!string.IsNullOrWhiteSpace(vessel.Manufacturer))
                configName = vessel.Manufacturer + " " + configName;

            var config = new VesselConfiguration()
            {
                Name = configName,
                HolderDescription = holder,
            };

            config.Vessels = new List<VesselConfiguration.Vessel>();
            // Well IDs run from 1 across all vessels. vesselId counts only matching positions and
            // supplies the name when a position has none.
            int wellId = 1;
            int vesselId = 0;

            foreach (var pos in holder.Positions)
            {
                if (pos.Type != vessel.Type)
                    continue;

                string vesselName = pos.Name;
                if (string.IsNullOrWhiteSpace(vesselName))
                    vesselName = vesselId.ToString();

                // Only the revision-2 dish X offset is applied here; the anchor, plate and slide
                // offsets of LoadDefaultConfigurations are not.
                double dishOffsetX = 0;
                if (holder.Revision == 2 && vessel.Type == VesselType.Dish)
                {
                    dishOffsetX = CalcRev2DishOffsetX(vessel.Width, pos.CenterX);
                }

                var cfgVessel = new VesselConfiguration.Vessel()
                {
                    Name = vessel.Name,
                    Center = new Point3D(pos.CenterX + dishOffsetX, pos.CenterY, pos.BottomDistance),
                    Wells = new List<VesselConfiguration.Well>(vessel.Wells.Count),
                    Description = vessel,
                    ParentConfig = config,
                };
                foreach (var wellD in vessel.Wells)
                {
                    var well = new VesselConfiguration.Well()
                    {
                        ID = wellId++,
                        Center = new Point3D(wellD.CenterX, wellD.CenterY, wellD.BottomDistance),
                        Description = wellD,
                        ActiveArea = useLid ? wellD.CaptureAreaWithLid : wellD.CaptureArea,
                        ParentVessel = cfgVessel,
                    };
                    // Unnamed wells take the vessel name, so several unnamed wells in one vessel
                    // share it; named wells are prefixed only when more than one unit is placed.
                    if (string.IsNullOrWhiteSpace(wellD.Name))
                        well.Name = vesselName;
                    else if (unitCount > 1)
                        well.Name = vesselName + "-" + wellD.Name;
                    else
                        well.Name = wellD.Name;
                    cfgVessel.Wells.Add(well);
                }

                config.Vessels.Add(cfgVessel);

                ++vesselId;
            }

            return config;
        }
    }
}
