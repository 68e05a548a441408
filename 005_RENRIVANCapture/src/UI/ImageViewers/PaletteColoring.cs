/*
 * Describes a color palette stretched over a float value range. The constructor copies the given
 * palette items into a list, exposes that list read-only, and passes it to GraphicsTools to build
 * the BitmapPalette. Equality compares both range bounds and then the items pairwise, and the ==
 * and != operators route through Equals. ToXML writes nested elements that FromXML reads back.
 * FromXML yields null when no PaletteColoring element is selected or when fewer than two items are
 * read. Two factory methods build fixed gradients.
 */
using RENRIVAN.Common;
using RENRIVAN.Common.Xml;
using RENRIVAN.ImageApplications.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Xml;

namespace RENRIVAN.Capture.UI.ImageViewers
{
    public sealed class PaletteColoring : IPaletteColoring
    {
        #region [Private Variables]

        /// <summary>
        /// ToList in the constructor gives this instance its own list, and PaletteItems wraps this
        /// same list.
        /// </summary>
        private List<PaletteItem> mPaletteItems;

        #endregion

        #region [Constructor]
        public PaletteColoring(float min, float max, IEnumerable<PaletteItem> paletteItems)
        {
            mPaletteItems = paletteItems.ToList();
            ColorRangeMin = min;
            ColorRangeMax = max;
            PaletteItems = new ReadOnlyCollection<PaletteItem>(mPaletteItems);
            // The palette is built once here from the copied items and is never rebuilt.
            Palette = GraphicsTools.PaletteItemsToBitmapPalette(mPaletteItems);
        }

        #endregion

        #region [Public  Propertis] 
        public float ColorRangeMax { get; }
        public float ColorRangeMin { get; }

        public BitmapPalette Palette { get; }
        public IReadOnlyList<PaletteItem> PaletteItems { get; }
        #endregion

        #region [Override Function]

        public override bool Equals(object obj)
        {
            PaletteColoring pc = obj as PaletteColoring;
            // The cast to object makes this a plain reference null check rather than a call to the
            // overloaded == operator.
            if ((object)pc == null)
                return false;
            if (ColorRangeMax != pc.ColorRangeMax)
                return false;
            if (ColorRangeMin != pc.ColorRangeMin)
                return false;
            // Items are compared by index, so the same items in a different order compare unequal.
            if (mPaletteItems.Count != pc.mPaletteItems.Count)
                return false;            
            for (int i = 0; i < mPaletteItems.Count; i++)
                if (!mPaletteItems[i].SameAs(pc.mPaletteItems[i]))
                    return false;
            return true;
        }


        public static bool operator ==(PaletteColoring obj1, PaletteColoring obj2)
        {
            // This also covers both sides being null, which returns true.
            if (ReferenceEquals(obj1, obj2))
            {
                return true;
            }
            // The casts to object keep these null checks from calling this operator again.
            if ((object)obj1 == null || (object)obj2 == null)
            {
                return false;
            }
            return obj1.Equals(obj2);
        }
        public static bool operator !=(PaletteColoring obj1, PaletteColoring obj2)
        {
            return !(obj1 == obj2);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion

        #region [Public Functions]

        public PaletteColoring Clone()
        {
            // The constructor's ToList gives the clone a separate list with the same items in the
            // same order.
            return new PaletteColoring(ColorRangeMin, ColorRangeMax, mPaletteItems);
        }
        public void ToXML(XmlWriter writer)
        {
            writer.WriteStartElement(nameof(PaletteColoring));

            // Both bounds are written as double attributes, and FromXML reads them back as doubles
            // before narrowing them to float.
            writer.WriteAttribute("ColorRangeMin", (double)ColorRangeMin);
            writer.WriteAttribute("ColorRangeMax", (double)ColorRangeMax);

            writer.WriteStartElement(nameof(PaletteItems));
            foreach (var palItem in PaletteItems)
            {
                writer.WriteStartElement(nameof(PaletteItem));

                writer.WriteAttribute("R", (int)palItem.R);
                writer.WriteAttribute("G", (int)palItem.G);
                writer.WriteAttribute("B", (int)palItem.B);
                writer.WriteAttribute("Position", (int)palItem.Position);

                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            writer.WriteEndElement(); //PaletteColoring
        }

        public static PaletteColoring FromXML(XmlNode node)
        {
            // If SelectNode reports no PaletteColoring element, null is returned. The node is
            // passed by ref, so the reads below use the node it leaves.
            if (!XmlReadWriteExtensions.SelectNode(ref node, nameof(PaletteColoring)))
                return null;

            // A missing minimum defaults to 0 and a missing maximum defaults to 1.
            float min = (float)(node.GetAttributeDouble("ColorRangeMin") ?? 0);
            float max = (float)(node.GetAttributeDouble("ColorRangeMax") ?? 1);

            var items = new List<PaletteItem>();
            XmlNode palNode = node.SelectSingleNode("PaletteItems");
            if (palNode != null)
            {
                foreach (XmlNode itemNode in palNode.SelectNodes("PaletteItem"))
                {
                    // Missing color channels take GetAttributeIntOrDefault's value. A missing
                    // Position falls back to the item's index, so a third item without one gets
                    // position 2.
                    items.Add(new PaletteItem(
                        (byte)itemNode.GetAttributeIntOrDefault("R"),
                        (byte)itemNode.GetAttributeIntOrDefault("G"),
                        (byte)itemNode.GetAttributeIntOrDefault("B"),
                        (byte)(itemNode.GetAttributeInt("Position") ?? items.Count)
                    ));
                }
            }
            // A missing or empty PaletteItems element, or a single item, returns null instead of a
            // palette.
            if (items.Count < 2)
                return null;
            return new PaletteColoring(min, max, items);
        }



        #endregion

        #region [Public Static Function]


        public static PaletteColoring BlackToWhite(float min, float max)
        {
            return new PaletteColoring(min, max, new[]
            {
                new PaletteItem(System.Windows.Media.Colors.Black, 0),
                new PaletteItem(System.Windows.Media.Colors.White, 255),
            });
        }

        /// <summary>
        /// Black ramps toward green through position 254, and only the top position 255 is red.
        /// </summary>
        public static PaletteColoring BlackToGreen(float min, float max)
        {
            return new PaletteColoring(min, max, new[]
            {
                new PaletteItem(System.Windows.Media.Colors.Black, 0),
                new PaletteItem(System.Windows.Media.Colors.Green, 254),
                new PaletteItem(System.Windows.Media.Colors.Red, 255),
            });
        }

        #endregion


    }
}
