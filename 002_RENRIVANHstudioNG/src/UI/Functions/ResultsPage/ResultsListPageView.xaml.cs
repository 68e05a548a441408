/*
 * Wires the three combo boxes' SelectionChanged events to one handler that resets the selected
 * index to -1, so none of them keeps a selected item after the user picks one.
 */
using System.Windows.Controls;
using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.UI.Functions.ResultsPage {
    public partial class ResultsListPageView : UserControl {
        public ResultsListPageView() {
            InitializeComponent();

            cbxSearchIn.SelectionChanged += ComboBoxSelectionChanged;
            cbxResultTypes.SelectionChanged += ComboBoxSelectionChanged;
            cbxDatabaseNames.SelectionChanged += ComboBoxSelectionChanged;
        }
        
        void ComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e) {
            (sender as ComboBox).SelectedIndex = -1;   //Make all combo boxes never have selection
        }

    }
}
