using System.Windows;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
	public static class ComboBoxAttached
	{

		/// <summary>
		/// Attached property that lets any element carry a header object for a ComboBox; it
		/// defaults to null when never set.
		/// </summary>
		public static object GetComboHeader(DependencyObject obj)
		{
			return obj.GetValue(ComboHeaderProperty);
		}

		public static void SetComboHeader(DependencyObject obj, object value)
		{
			obj.SetValue(ComboHeaderProperty, value);
		}

		// Using a DependencyProperty as the backing store for ComboHeader.  This enables animation, styling, binding, etc...
		public static readonly DependencyProperty ComboHeaderProperty =
			DependencyProperty.RegisterAttached("ComboHeader", typeof(object), typeof(ComboBoxAttached), new PropertyMetadata(null));

	}

}
