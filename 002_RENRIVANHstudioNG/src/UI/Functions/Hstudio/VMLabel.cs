/*
 * Wraps a Label model for the view and forwards its name, color, enabled state and population
 * figures to bindings. Model changes come back through mModel_PropertyChanged, which raises each
 * view property and each string built from it, so setters that write to the model do not notify
 * for themselves. Name editing is allowed only while the label is both enabled and editable, and
 * changing either flag ends any edit in progress. Dispose detaches the model handler.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using RENRIVAN.HstudioNG.UI.Framework;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMLabel : VMBase, IDisposable
    {
        private bool mEditNameActive;
        private bool mIsEditable = true;

        #region Properties

        public Label Model { get; private set; }

        public string Name
        {
            get
            {
                return Model.Name;
            }
            set
            {
                Model.Name = value;
            }
        }

        public Color Color
        {
            get
            {
                return Model.Color;
            }
            set
            {
                Model.Color = value;
            }
        }

        /// <summary>
        /// A new brush is created on each read. It is refreshed when Color changes, because the
        /// model's Color change also raises ColorBrush.
        /// </summary>
        public Brush ColorBrush
        {
            get
            {
                return new SolidColorBrush(Color);
            }
        }

        /// <summary>
        /// The picker is modal, so the Closed handler runs before ShowDialog returns. The color
        /// changes only when the picker returns a value.
        /// </summary>
        public ICommand ChooseColorCommand
        {
            get
            {
                return new RelayCommand(p =>
                    {
                        var winPalette = new ColorPicker(Color);
                        winPalette.Closed += (sender, e) =>
                            {
                                if (winPalette.Color.HasValue)
                                {
                                    Color = winPalette.Color.Value;
                                }
                            };
                        winPalette.ShowDialog();
                    });
            }
        }

        /// <summary>
        /// Leaving the value unchanged still ends any edit in progress. Bindings are notified
        /// through the model's "Enabled" event, not here.
        /// </summary>
        public bool Enabled
        {
            get
            {
                return Model.Enabled;
            }
            set
            {
                Model.Enabled = value;
                EditNameActive = false;
            }
        }

        public bool IsEditable
        {
            get
            {
                return mIsEditable;
            }
            set
            {
                mIsEditable = value;
                NotifyPropertyChanged("IsEditable");
                EditNameActive = false;
            }
        }

        public int PopulationInLabelCount
        {
            get
            {
                return Model.PopulationInLabel.Count;
            }
        }

        /// <summary>
        /// Shows "--" while the label is disabled, so a disabled label with 42 cells still shows
        /// "--".
        /// </summary>
        public string PopulationInLabelCountString
        {
            get
            {
                if (!Enabled)
                    return "--";
                else
                    return Model.PopulationInLabel.Count.ToString();
            }
        }

        public double PercentageOfPopulationInLabel
        {
            get
            {
                return Model.PercentageOfPopulationInLabel;
            }
        }

        /// <summary>
        /// Combines the two strings: an enabled label with 42 cells at 12.5 percent gives "42
        /// (12.50%)", and a disabled one gives "-- (--)".
        /// </summary>
        public string CountAndPercentageOfPopulationInLabelString
        {
            get
            {
                return PopulationInLabelCountString + " (" + PercentageOfPopulationInLabelString + ")";
            }
        }

        /// <summary>
        /// F2 keeps two decimals in the current culture, so 12.5 becomes "12.50%".
        /// </summary>
        public string PercentageOfPopulationInLabelString
        {
            get
            {
                if (!Enabled)
                    return "--";
                else
                    return Model.PercentageOfPopulationInLabel.ToString("F2") + "%";
            }
        }

        public bool EditNameActive
        {
            get
            {
                return mEditNameActive;
            }
            set
            {
                mEditNameActive = value;
                NotifyPropertyChanged("EditNameActive");
            }
        }

        /// <summary>
        /// The parameter must be the string "True" or "False", because bool.Parse throws on null or
        /// on any other text. "True" switches editing on only if the label is enabled and editable,
        /// and "False" always switches it off.
        /// </summary>
        public Action<object> ActivateEditNameAction
        {
            get
            {
                return p =>
                       {
                           EditNameActive = (bool.Parse(p as string)) ? (Enabled && IsEditable) : false;
                       };
            }
        }
        #endregion

        #region Construction

        /// <summary>
        /// The label subscribes to the model's events here. Dispose must be called to detach it, or
        /// the model keeps a reference to this view model.
        /// </summary>
        public VMLabel(Label label)
        {
            Model = label;
            Model.PropertyChanged += mModel_PropertyChanged;
        }
        
        public void Dispose()
        {
            Model.PropertyChanged -= mModel_PropertyChanged;
        }

        #endregion

        /// <summary>
        /// Each model property maps to the view properties that depend on it. For example, an
        /// "Enabled" change also refreshes the three display strings, because each of them switches
        /// to "--".
        /// </summary>
        private void mModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Name")
            {
                NotifyPropertyChanged("Name");
            }
            else if (e.PropertyName == "Color")
            {
                NotifyPropertyChanged("Color");
                NotifyPropertyChanged("ColorBrush");
            }
            else if (e.PropertyName == "Enabled")
            {
                NotifyPropertyChanged("Enabled");
                NotifyPropertyChanged("PopulationInLabelCountString");
                NotifyPropertyChanged("PercentageOfPopulationInLabelString");
                NotifyPropertyChanged("CountAndPercentageOfPopulationInLabelString");
            }
            else if (e.PropertyName == "PopulationInLabel")
            {
                NotifyPropertyChanged("PopulationInLabelCount");
                NotifyPropertyChanged("PopulationInLabelCountString");
                NotifyPropertyChanged("CountAndPercentageOfPopulationInLabelString");
            }
            else if (e.PropertyName == "PercentageOfPopulationInLabel")
            {
                NotifyPropertyChanged("PercentageOfPopulationInLabel");
                NotifyPropertyChanged("PercentageOfPopulationInLabelString");
            }
        }
    }
}
