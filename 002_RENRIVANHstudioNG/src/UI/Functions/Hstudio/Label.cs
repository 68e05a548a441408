/*
 * Abstract base for labels that pick a subset of cells from a population and keep the per-frame
 * counts and the share of the population picked. It raises PropertyChanged so bound views update.
 * Subclasses set PopulationInLabel, CellPerRegion and PercentageOfPopulationInLabel through the
 * protected setters when Populate runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public abstract class Label : INotifyPropertyChanged, ICloneable
    {
        protected string mName;
        protected int mRegionNr;
        protected List<ModelCell> mCells = new List<ModelCell>();
        protected List<CellInFrameRegion> mCellPerRegion = new List<CellInFrameRegion>();
        protected Color mColor;
        protected bool mEnabled;
        protected double mPercentage;
        public PopulationAnalysis BelongingTo { get; set; }
        public Label CopyOf { get; set; }

        /// <summary>
        /// Name, RegionNr, Color and Enabled raise PropertyChanged only when the new value differs,
        /// so assigning the same value sends no event.
        /// </summary>
        public string Name
        {
            get { return mName; }
            set
            {
                if (mName != value)
                {
                    mName = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        public int RegionNr
        {
            get { return mRegionNr; }
            set
            {
                if (mRegionNr != value)
                {
                    mRegionNr = value;
                    NotifyPropertyChanged("RegionNr");
                }
            }
        }

        public System.Windows.Media.Color Color
        {
            get { return mColor; }
            set
            {
                if (mColor != value)
                {
                    mColor = value;
                    NotifyPropertyChanged("Color");
                }
            }
        }

        public bool Enabled
        {
            get { return mEnabled; }
            set
            {
                if (mEnabled != value)
                {
                    mEnabled = value;
                    NotifyPropertyChanged("Enabled");
                }
            }
        }

        /// <summary>
        /// Unlike the properties above, this setter and the two below notify on every assignment,
        /// even when the same value is set again. Adding or removing items inside the list raises
        /// nothing.
        /// </summary>
        public List<ModelCell> PopulationInLabel
        {
            get { return mCells; }
            protected set { mCells = value; NotifyPropertyChanged("PopulationInLabel"); }
        }

        public List<CellInFrameRegion> CellPerRegion
        {
            get { return mCellPerRegion; }
            protected set { mCellPerRegion = value; NotifyPropertyChanged("CellPerRegion"); }
        }

        public double PercentageOfPopulationInLabel
        {
            get { return mPercentage; }

            protected set
            {
                mPercentage = value;
                NotifyPropertyChanged("PercentageOfPopulationInLabel");
            }
        }

        /// <summary>
        /// Implementations replace PopulationInLabel from filteredPopulation and return per-frame
        /// counts through the out list. In FeatureRegionLabel that list is filled only when
        /// labelCount is above zero.
        /// </summary>
        public abstract void Populate(IEnumerable<ModelCell> filteredPopulation, out List<CellInFrameRegion> cellPrFrameList, int labelCount = 0, int labelIndex = 0, String lableName = "");

        public abstract object Clone();

        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no subscribers this does nothing. The name passed must match the property's name
        /// for WPF bindings to refresh.
        /// </summary>
        protected void NotifyPropertyChanged(String strPropertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName));
            }
        }

        #endregion Implementation of INotifyPropertyChanged
    }
}
