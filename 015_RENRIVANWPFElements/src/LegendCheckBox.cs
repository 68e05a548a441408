/*
 * Makes each legend entry a CheckBox subclass with its own default style key.
 */
using System.Windows.Controls;

namespace RENRIVAN.WPFElements
{
	public class LegendCheckBox : CheckBox
	{
		public LegendCheckBox()
		{
			DefaultStyleKey = typeof(LegendCheckBox);
		}
	}
}
