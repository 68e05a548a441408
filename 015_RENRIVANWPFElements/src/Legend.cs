using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace RENRIVAN.WPFElements
{
	/// <summary>
	/// Shows one checkbox entry per graph, stacked vertically. It scrolls both ways once the
	/// entries outgrow the control.
	/// </summary>
	public class Legend : ScrollViewer
	{
		private Dictionary<PlotGraph, FrameworkElement> mEntries = new Dictionary<PlotGraph, FrameworkElement>();
		private StackPanel mPanel = new StackPanel { Orientation = Orientation.Vertical };

		public Legend()
		{
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
			
			Content = mPanel;
		}

		/// <summary>
		/// Adds an entry for a particular <see cref="PlotGraph"/> object to the <see cref="Legend"/>.
		/// </summary>
		/// <param name="graph">The <see cref="PlotGraph"/> to show in the <see cref="Legend"/>.</param>
		/// <param name="index">The index in the <see cref="Legend"/> at which the entry must be inserted.</param>
		public void AddEntryForGraph(PlotGraph graph, int index = -1)
		{
			var entry = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 10, 3) };
			var checkbox = new LegendCheckBox();
			// Each binding uses the graph as its source, so brush and title changes appear without
			// re-adding the entry. IsChecked binds two-way by default, so ticking the box writes
			// back to Show.
			checkbox.SetBinding(BackgroundProperty, new Binding(nameof(PlotGraph.Brush)) { Source = graph });
			checkbox.SetBinding(ContentProperty, new Binding(nameof(PlotGraph.Title)) { Source = graph });
			checkbox.SetBinding(CheckBox.IsCheckedProperty, new Binding(nameof(PlotGraph.Show)) { Source = graph });
			checkbox.SetBinding(IsEnabledProperty, new Binding(nameof(PlotGraph.IsEnabled)) { Source = graph });
			entry.Children.Add(checkbox);
			
			// A negative or past-the-end index appends, which is what the default of -1 relies on.
			if (index < 0 || index >= mPanel.Children.Count)
			{
				mPanel.Children.Add(entry);
			}
			else
			{
				mPanel.Children.Insert(index, entry);
			}

			// The indexer overwrites. Adding the same graph twice leaves the first entry in the
			// panel with no link to it here.
			mEntries[graph] = entry;
		}

		/// <summary>
		/// Removes the entry for a particular <see cref="PlotGraph"/> object from the <see cref="Legend"/>.
		/// </summary>
		/// <param name="graph">The <see cref="PlotGraph"/> whose entry must be removed.</param>
		public void RemoveEntryForGraph(PlotGraph graph)
		{
			// Throws KeyNotFoundException for a graph that was never added.
			mPanel.Children.Remove(mEntries[graph]);
			mEntries.Remove(graph);
		}

		/// <summary>
		/// Removes all entries currently in the <see cref="Legend"/>.
		/// </summary>
		public void RemoveAllEntries()
		{
			mPanel.Children.Clear();
			mEntries.Clear();
		}

		/// <summary>
		/// Orders the entries in the <see cref="Legend"/>.
		/// </summary>
		/// <param name="graphs">An order in which to rearrange the entries in.</param>
		public void OrderEntries(IEnumerable<PlotGraph> graphs)
		{
			// Each listed graph moves to the next slot from the top. Entries not listed keep their
			// relative order after them. Every listed graph must already have an entry.
			var index = 0;
			foreach (var graph in graphs)
			{
				mPanel.Children.Remove(mEntries[graph]);
				mPanel.Children.Insert(index, mEntries[graph]);
				index++;
			}
		}
	}
}
