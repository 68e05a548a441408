/*
 * A dialog view model that lists the known databases with the current one preselected, and records
 * whether the user confirmed a choice.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.ImageDatabase;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// Picks the database an assay stores its experiment in, among the known databases.
    /// </summary>
    public class VMChangeDatabase : VMView
    {
        private ImageDB mSelectedDatabase;

        public ReadOnlyObservableCollection<ImageDB> Databases { get; }

        public ImageDB SelectedDatabase
        {
            get { return mSelectedDatabase; }
            set { SetProperty(ref mSelectedDatabase, value); }
        }

        public bool IsConfirmed { get; private set; }

        /// <summary>
        /// IsConfirmed is set before closing, so the caller reading it after the dialog returns can
        /// tell OK from cancel; OK stays disabled while nothing is selected.
        /// </summary>
        public ICommand OkCommand => new RelayCommand(p => { IsConfirmed = true; CloseView(true); }, p => SelectedDatabase != null);
        public ICommand CancelCommand => new RelayCommand(p => CloseView(true));

        public VMChangeDatabase(IDatabases databases, ImageDB current)
        {
            Databases = databases.Databases;
            mSelectedDatabase = current;
            ViewTitle = "Change database";
        }
    }
}
