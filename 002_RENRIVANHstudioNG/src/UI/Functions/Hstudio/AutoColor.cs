using System.Collections.Generic;
using System.Windows.Media;
using System.Linq;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
	/// <summary>
	/// Returns a sequence of distinct colors that can be used for fast classification.
	/// </summary>
	public class AutoColor
	{
		#region Members
		private List<KeyValuePair<string, Color>> mColors;
		private int mNextColorIndex;
		#endregion Members

		public AutoColor(Color? startColor = null)
		{
			mColors = ColorHelper.GetKnownColors();
			// Remove colors that are mostly white
			mColors.RemoveAll(t => t.Value == Colors.AliceBlue || t.Value == Colors.Azure || t.Value == Colors.Beige || t.Value == Colors.Cornsilk || t.Value == Colors.FloralWhite || t.Value == Colors.GhostWhite || t.Value == Colors.Honeydew || t.Value == Colors.Ivory || t.Value == Colors.LavenderBlush || t.Value == Colors.LightYellow || t.Value == Colors.Linen || t.Value == Colors.MintCream || t.Value == Colors.OldLace || t.Value == Colors.SeaShell || t.Value == Colors.Snow || t.Value == Colors.Transparent || t.Value == Colors.White || t.Value == Colors.WhiteSmoke);
			// Move colors to the end of the color table
			mColors.RemoveAll(t => t.Value == Colors.Coral);
			// Coral and DarkSalmon are removed and re-added at the end, so they are handed out
			// last in each cycle.
			mColors.Add(new KeyValuePair<string, Color>("Coral", Colors.Coral));
			mColors.RemoveAll(t => t.Value == Colors.DarkSalmon);
			mColors.Add(new KeyValuePair<string, Color>("DarkSalmon", Colors.DarkSalmon));
			Reset(startColor);
		}

		/// <summary>
		/// Reset the sequence of colors.
		/// </summary>
		/// <param name="startColor">Start color (if contained in the color table)</param>
		public void Reset(Color? startColor = null)
		{
			// Start preference: the given colour, otherwise the entry keyed "Blue", otherwise
			// index 0.
			mNextColorIndex = -1;
			if (startColor != null)
			{
				// Find color and make next
				mNextColorIndex = mColors.IndexOf(mColors.FirstOrDefault(c => c.Value == startColor.Value));
			}

			// When nothing matches, FirstOrDefault yields a default pair that is not in the list.
			// IndexOf then returns -1 and the next fallback applies.
			if (mNextColorIndex < 0)
			{
				// Find color and make next
				mNextColorIndex = mColors.IndexOf(mColors.FirstOrDefault(c => c.Key == "Blue"));
			}

			if (mNextColorIndex < 0)
			{
				mNextColorIndex = 0;
			}
		}

		/// <summary>
		/// Return next color in the sequence.
		/// </summary>
		/// <returns>Next color</returns>
		public Color GetNext()
		{
			Color ret = mColors[mNextColorIndex].Value;
			mNextColorIndex++;
			// After the last colour the sequence wraps to the first, so colours repeat every
			// mColors.Count calls.
			if (mNextColorIndex >= mColors.Count)
				mNextColorIndex = 0; // loop
			return ret;
		}
	}
}
