using System.Collections.Generic;
using System.Linq;
using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.UI.Framework.Controls
{
	/// <summary>
	/// Comparisons of palette item lists.
	/// </summary>
	public static class PaletteItemList
	{
		/// <summary>
		/// True when both lists hold the same items in the same order.
		/// </summary>
		public static bool Identical(IEnumerable<PaletteItem> a, IEnumerable<PaletteItem> b)
		{
			var listA = a.ToList();
			var listB = b.ToList();
			return listA.Count == listB.Count && listA.Zip(listB, (x, y) => x.SameAs(y)).All(same => same);
		}
	}

	/// <summary>
	/// Orders palette items by their position.
	/// </summary>
	public class PaletteItemPositionComparer : IComparer<PaletteItem>
	{
		public int Compare(PaletteItem x, PaletteItem y)
		{
			return x.Position.CompareTo(y.Position);
		}
	}
}
