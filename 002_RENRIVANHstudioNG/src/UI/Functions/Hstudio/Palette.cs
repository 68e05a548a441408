/*
 * Turns stored palette stops into WPF colour palettes. Database rows are filtered into PaletteItem
 * lists, or a black-to-white default. CreatePalette or CreateHistogramPalette then expand such a
 * list into 256 entries by linear interpolation between consecutive stops. AddPaletteItem and
 * RemovePaletteItem edit a list in place and return it. SavePaletteItems writes a list back,
 * reusing the palette ID's existing rows before adding new ones and marking leftover rows with
 * Position -1, which BuildPaletteItems drops on the next read.
 */
using System;
using System.Collections.Generic;
using RENRIVAN.ImageDatabase;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using RENRIVAN.Common;
using System.Drawing.Imaging;
using System.Linq;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public static class Palette
    {
        /// <summary>
        /// Returns the default only when the source is null or empty. If every row has a null or
        /// negative Position, the result is an empty list, which CreatePalette later replaces with
        /// the default because it has fewer than two stops.
        /// </summary>
        public static List<RENRIVAN.Common.PaletteItem> BuildPaletteItems(IEnumerable<PIPaletteItem> paletteItems)
        {
            if (paletteItems != null && paletteItems.Any())
            {
                List<RENRIVAN.Common.PaletteItem> retPaletteItems = new List<RENRIVAN.Common.PaletteItem>();
                // Null positions count as -1, so rows retired by SavePaletteItems with Position -1
                // are skipped here.
                foreach (PIPaletteItem pi in paletteItems.Where(i => i.Position.GetValueOrDefault(-1) >= 0))
                {
                    retPaletteItems.Add(new RENRIVAN.Common.PaletteItem((byte)pi.R.Value, (byte)pi.G.Value, (byte)pi.B.Value, (byte)pi.Position.Value));
                }
                return retPaletteItems;
            }
            else
            {
                return GetDefaultPaletteItems();
            }
        }

        public static List<RENRIVAN.Common.PaletteItem> GetPaletteItems(ImageDB db, int paletteID)
        {
            // An ID of 0 skips the database lookup and yields the black-to-white default.
            if (paletteID != 0)
            {
                return BuildPaletteItems(db.DB.PIPaletteItems.GetPaletteItemsByPaletteID(paletteID));
            }
            else
            {
                return GetDefaultPaletteItems();
            }
        }

        public static List<RENRIVAN.Common.PaletteItem> GetDefaultPaletteItems()
        {
            // Two stops, black at entry 0 and white at entry 255, give a plain greyscale ramp.
            return new List<RENRIVAN.Common.PaletteItem>(new RENRIVAN.Common.PaletteItem[] { new RENRIVAN.Common.PaletteItem(Colors.Black, 0), new RENRIVAN.Common.PaletteItem(Colors.White, 255) });
        }
        /// <summary>
        /// Stops must be sorted by ascending Position. A pair whose next Position is not greater
        /// contributes no entries, because its inner loop runs zero times. Any exception yields
        /// null rather than a palette.
        /// </summary>
        public static BitmapPalette CreatePalette(List<RENRIVAN.Common.PaletteItem> colors)
        {
            BitmapPalette returnPalette;
            try
            {
                // With fewer than two stops there is no segment to interpolate, so the default
                // ramp is used instead.
                if (colors == null || colors.Count < 2)
                {
                    colors = GetDefaultPaletteItems();
                }

                int numberColors = colors.Count;
                Color[] paletteColor = new Color[256];
                // One slot per segment between neighbouring stops, so n stops give n-1 segments.
                int[] nSkipped = new int[numberColors - 1];
                float[] redStep = new float[numberColors - 1];
                float[] greenStep = new float[numberColors - 1];
                float[] blueStep = new float[numberColors - 1];
                int nset = 0;
                for (int i = 0; i < numberColors - 1; i++)
                {
                    nSkipped[i] = colors.ElementAt(i + 1).Position - colors.ElementAt(i).Position;
                    redStep[i] = (colors.ElementAt(i + 1).R - colors.ElementAt(i).R) / (float)nSkipped[i];
                    greenStep[i] = (colors.ElementAt(i + 1).G - colors.ElementAt(i).G) / (float)nSkipped[i];
                    blueStep[i] = (colors.ElementAt(i + 1).B - colors.ElementAt(i).B) / (float)nSkipped[i];
                    // Segment i fills entries from its own Position up to one before the next
                    // stop. That next stop's colour is written as the start of the following
                    // segment. Example: stop R=0 at 0 and R=200 at 100 gives redStep=2, so entry 50 gets
                    // R=100.
                    for (int j = 0; j < nSkipped[i]; j++)
                    {
                        byte rplus = (byte)(colors.ElementAt(i).R + redStep[i] * j);
                        byte gplus = (byte)(colors.ElementAt(i).G + greenStep[i] * j);
                        byte bplus = (byte)(colors.ElementAt(i).B + blueStep[i] * j);

                        // Keeps writes inside the 256-entry table when a segment runs past entry
                        // 255.
                        if (colors.ElementAt(i).Position + j < 256)
                        {
                            paletteColor[colors.ElementAt(i).Position + j] = Color.FromArgb(255, rplus, gplus, bplus);
                            nset++;
                        }
                    }
                }
                // The segment loops stop one short of the final stop, so entry 255 is set to the
                // last stop's colour here. Entries that no segment reaches, such as those below
                // the first stop, keep the default Color value.
                paletteColor[paletteColor.Length - 1].A = 255;
                paletteColor[paletteColor.Length - 1].R = colors.ElementAt(colors.Count - 1).R;
                paletteColor[paletteColor.Length - 1].G = colors.ElementAt(colors.Count - 1).G;
                paletteColor[paletteColor.Length - 1].B = colors.ElementAt(colors.Count - 1).B;

                returnPalette = new BitmapPalette(paletteColor);
            }
            catch
            {
                returnPalette = null;
            }
            return returnPalette;
        }

        /// <summary>
        /// Uses the same segment interpolation as CreatePalette, but entry 254 takes the last
        /// stop's colour while entries 0 and 255 are forced to black and white. There is no default
        /// fallback: null gives null, and an empty list makes the array sizes negative, which
        /// throws and also gives null. A single stop leaves only entries 0, 254 and 255 set.
        /// </summary>
        public static BitmapPalette CreateHistogramPalette(List<RENRIVAN.Common.PaletteItem> fixColors)
        {
            BitmapPalette returnPalette;
            try
            {
                if (fixColors != null)
                {
                    int numberColors = fixColors.Count;
                    Color[] paletteColor = new Color[256];
                    int[] nSkipped = new int[numberColors - 1];
                    float[] redStep = new float[numberColors - 1];
                    float[] greenStep = new float[numberColors - 1];
                    float[] blueStep = new float[numberColors - 1];
                    int nset = 0;
                    for (int i = 0; i < numberColors - 1; i++)
                    {
                        nSkipped[i] = fixColors.ElementAt(i + 1).Position - fixColors.ElementAt(i).Position;
                        redStep[i] = (fixColors.ElementAt(i + 1).R - fixColors.ElementAt(i).R) / (float)nSkipped[i];
                        greenStep[i] = (fixColors.ElementAt(i + 1).G - fixColors.ElementAt(i).G) / (float)nSkipped[i];
                        blueStep[i] = (fixColors.ElementAt(i + 1).B - fixColors.ElementAt(i).B) / (float)nSkipped[i];
                        for (int j = 0; j < nSkipped[i]; j++)
                        {
                            byte rplus = (byte)(fixColors.ElementAt(i).R + redStep[i] * j);
                            byte gplus = (byte)(fixColors.ElementAt(i).G + greenStep[i] * j);
                            byte bplus = (byte)(fixColors.ElementAt(i).B + blueStep[i] * j);

                            if (fixColors.ElementAt(i).Position + j < 256)
                            {
                                paletteColor[fixColors.ElementAt(i).Position + j] = Color.FromArgb(255, rplus, gplus, bplus);
                                nset++;
                            }
                        }
                    }
                    // Written before the fixed ends, so the last stop's colour sits just below the
                    // white entry.
                    paletteColor[paletteColor.Length - 2].A = 255;
                    paletteColor[paletteColor.Length - 2].R = fixColors.ElementAt(fixColors.Count - 1).R;
                    paletteColor[paletteColor.Length - 2].G = fixColors.ElementAt(fixColors.Count - 1).G;
                    paletteColor[paletteColor.Length - 2].B = fixColors.ElementAt(fixColors.Count - 1).B;

                    // Pinned after interpolation, so any stop colour placed at entry 0 or 255 is
                    // overwritten.
                    paletteColor[0].A = 255;
                    paletteColor[0].R = 0;
                    paletteColor[0].G = 0;
                    paletteColor[0].B = 0;

                    paletteColor[paletteColor.Length - 1].A = 255;
                    paletteColor[paletteColor.Length - 1].R = 255;
                    paletteColor[paletteColor.Length - 1].G = 255;
                    paletteColor[paletteColor.Length - 1].B = 255;

                    returnPalette = new BitmapPalette(paletteColor);
                }
                else
                {
                    returnPalette = null;
                }
            }
            catch
            {
                returnPalette = null;
            }
            return returnPalette;
        }

        /// <summary>
        /// Appends the new stop and re-sorts by Position, so the result is ordered for
        /// CreatePalette. A stop at an existing position is kept alongside the old one, and
        /// List.Sort does not promise the order of equal items. The same list object is changed and
        /// returned; an exception, such as from a null list, returns null.
        /// </summary>
        public static List<RENRIVAN.Common.PaletteItem> AddPaletteItem(RENRIVAN.Common.PaletteItem newPaletteItem, List<RENRIVAN.Common.PaletteItem> paletteItems)
        {
            try
            {
                bool ifAdd = false;
                for (int i = 0; i < paletteItems.Count; i++)
                {
                    CompareX(paletteItems.ElementAt(i), newPaletteItem);
                }
                if (!ifAdd)
                {
                    paletteItems.Add(newPaletteItem);
                    paletteItems.Sort(CompareX);
                }
                for (int cn = 0; cn < paletteItems.Count; cn++)
                {
                    Console.WriteLine("AfterColoradd = " + paletteItems.ElementAt<RENRIVAN.Common.PaletteItem>(cn).Position.ToString());
                }
                return paletteItems;
            }
            catch
            {
                return null;
            }

        }

        /// <summary>
        /// Removes every stop whose Position and R, G and B all match; alpha is not compared. Edits
        /// the given list in place, and any exception returns null.
        /// </summary>
        public static List<RENRIVAN.Common.PaletteItem> RemovePaletteItem(int removePosition, System.Windows.Media.Color removeColor, List<RENRIVAN.Common.PaletteItem> paletteItems)
        {
            try
            {
                int r = removeColor.R;
                int b = removeColor.B;
                int g = removeColor.G;
                int deletecount = 0;
                // cn stays at the starting count while items are removed, so i - deletecount maps
                // the loop counter to the current index. Example: with three items, once index 0
                // is removed the next pass has i=1 and deletecount=1, and reads index 0, the
                // former second item.
                for (int cn = paletteItems.Count, i = 0; i < cn; i++)
                {
                    Console.WriteLine("Positopn = " + paletteItems.ElementAt<RENRIVAN.Common.PaletteItem>(i - deletecount).Position.ToString());
                    if (removePosition == paletteItems.ElementAt<RENRIVAN.Common.PaletteItem>(i - deletecount).Position && r == paletteItems.ElementAt<RENRIVAN.Common.PaletteItem>(i - deletecount).R && b == paletteItems.ElementAt<RENRIVAN.Common.PaletteItem>(i - deletecount).B && g == paletteItems.ElementAt<RENRIVAN.Common.PaletteItem>(i - deletecount).G)
                    {
                        paletteItems.RemoveAt(i - deletecount);
                        Console.WriteLine("Color removed");
                        deletecount++;
                    }
                }
                return paletteItems;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches existing rows to new stops by order, not by position. The first retCount stops
        /// overwrite existing rows, leftover rows are retired, and extra stops become new rows
        /// under paletteID. Returns false if any database call throws, which can happen after some
        /// rows were already updated.
        /// </summary>
        public static bool SavePaletteItems(ImageDB db, List<RENRIVAN.Common.PaletteItem> newPaletteItems, Int32 paletteID)
        {
            try
            {
                IEnumerable<PIPaletteItem> retPaletteItems = db.DB.PIPaletteItems.GetPaletteItemsByPaletteID(paletteID);
                int retCount = 0;
                if (retPaletteItems != null)
                {
                    retCount = retPaletteItems.Count();
                }

                for (int i = 0; i < retCount; i++)
                {
                    PIPaletteItem retItem = retPaletteItems.ElementAt(i);
                    if (i < newPaletteItems.Count)
                    {
                        retItem.R = newPaletteItems.ElementAt(i).R;
                        retItem.G = newPaletteItems.ElementAt(i).G;
                        retItem.B = newPaletteItems.ElementAt(i).B;
                        retItem.Position = newPaletteItems.ElementAt(i).Position;
                    }
                    else
                    {
                        // Keeps the row but marks it unused; BuildPaletteItems filters out
                        // negative positions on reload.
                        retItem.Position = -1;
                    }
                    db.DB.PIPaletteItems.Update(retItem);
                }

                // Starts after the reused rows, so only stops beyond the existing row count are
                // inserted.
                for (int i = retCount; i < newPaletteItems.Count; i++)
                {
                    PIPaletteItem newItem = new PIPaletteItem();
                    newItem.Position = newPaletteItems.ElementAt(i).Position;
                    newItem.R = newPaletteItems.ElementAt(i).R;
                    newItem.G = newPaletteItems.ElementAt(i).G;
                    newItem.B = newPaletteItems.ElementAt(i).B;
                    db.DB.PIPaletteItems.Add(paletteID, newItem);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Orders palette items by ascending Position, returning -1 when a comes first, 1 when it
        /// comes later and 0 when positions are equal, as List.Sort expects.
        /// </summary>
        private static int CompareX(RENRIVAN.Common.PaletteItem a, RENRIVAN.Common.PaletteItem b)
        {
            if (a.Position <= b.Position)
            {
                if (a.Position >= b.Position)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                return 1;
            }
        }
    }
}
