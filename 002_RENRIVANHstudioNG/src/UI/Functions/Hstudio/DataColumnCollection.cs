/*
 * Holds the headers, label colours, row values and row count of a table built by
 * DataColumnBuilderVM. It raises PropertyChanged when a property is given a different object.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

using Brush = System.Windows.Media.Brush;
namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class DataColumnCollection : INotifyPropertyChanged
    {
        /// <summary>
        /// The setters compare references, so adding to or editing the existing list, as the
        /// builder does, raises no notification. Only assigning a different list does.
        /// </summary>
        public List<string> Header { get { return mHeader; }
            set
            {
                if( mHeader != value)
                {
                    mHeader = value;
                    NotifyPropertyChanged(nameof(Header));
                }
            } }
        public List<Brush> LabelColor
        {
            get { return mLabelColor; }
            set
            {
                if (mLabelColor != value)
                {
                    mLabelColor = value;
                    NotifyPropertyChanged(nameof(LabelColor));
                }
            }
        }
        public List<object[]> Data {
            get { return mData; }
            set
            {
                if (mData != value)
                {
                    mData = value;
                    NotifyPropertyChanged(nameof(Data));
                }
            }
        }

        /// <summary>
        /// RowCount stays null until a builder sets it. The builder sets it to the count of the
        /// included source frames, which is the number of rows in Data.
        /// </summary>
        private int? mRowCount;
        public int? RowCount { 
            get { return mRowCount; }
            set
            {
                if (mRowCount != value)
                {
                    mRowCount = value;
                    NotifyPropertyChanged(nameof(RowCount));
                }
            } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only when a handler is attached.
        /// </summary>
        protected void NotifyPropertyChanged(string strPropertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(strPropertyName));
            }
        }

        /// <summary>
        /// The lists start empty rather than null, so callers can add to Header, LabelColor and
        /// Data directly on a new instance.
        /// </summary>
        private List<string> mHeader = new List<string>();
        private List<Brush> mLabelColor = new List<Brush>();
        private List<object[]> mData = new List<object[]>();


    }
}
