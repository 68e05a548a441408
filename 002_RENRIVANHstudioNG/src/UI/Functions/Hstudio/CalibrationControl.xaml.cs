/*
 * A WPF user control that publishes two refractive indices (cells and medium), three apply
 * commands and an apply-visibility flag as dependency properties that the hosting view can bind
 * to. When either index changes, OnPropertyChanged copies the new value into a private field and
 * raises the parameterless ZScaleChanged event, so listeners can recompute from the current
 * indices. The constructor gives the control's context menu the control's name scope so names
 * inside the menu resolve.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
  /// <summary>
  /// Interaktionslogik für CalibrationControl.xaml
  /// </summary>
  public partial class CalibrationControl : UserControl
  {
        /// <summary>
        /// Registered without metadata, so the default is 0.0, the same value the cached nCell and
        /// nMed fields start with.
        /// </summary>
        public static readonly DependencyProperty RefIndexCellsProperty = DependencyProperty.Register("RefIndexCells", typeof(double), typeof(CalibrationControl));
        public double RefIndexCells
        {
            get { return (double)GetValue(RefIndexCellsProperty); }
            set { SetValue(RefIndexCellsProperty, value); }
        }


        public static readonly DependencyProperty RefIndexMediumProperty = DependencyProperty.Register("RefIndexMedium", typeof(double), typeof(CalibrationControl));
        public double RefIndexMedium
        {
            get { return (double)GetValue(RefIndexMediumProperty); }
            set { SetValue(RefIndexMediumProperty, value); }
        }

        /// <summary>
        /// The event carries no arguments; handlers must read RefIndexCells and RefIndexMedium
        /// themselves to get the new values.
        /// </summary>
        public delegate void UpdateImageCalibrationControlEventHandler();
        public event UpdateImageCalibrationControlEventHandler ZScaleChanged;

        public static readonly DependencyProperty ApplyCommandProperty = DependencyProperty.Register("ApplyCommand", typeof(ICommand), typeof(CalibrationControl));
        public ICommand ApplyCommand
        {
            get
            {
                return (ICommand)GetValue(ApplyCommandProperty);
            }
            set
            {
                SetValue(ApplyCommandProperty, value);
            }
        }

        public static readonly DependencyProperty ApplyCheckedCommandProperty = DependencyProperty.Register("ApplyCheckedCommand", typeof(ICommand), typeof(CalibrationControl));
        public ICommand ApplyCheckedCommand
        {
            get
            {
                return (ICommand)GetValue(ApplyCheckedCommandProperty);
            }
            set
            {
                SetValue(ApplyCheckedCommandProperty, value);
            }
        }


        public static readonly DependencyProperty ApplyAllCommandProperty = DependencyProperty.Register("ApplyAllCommand", typeof(ICommand), typeof(CalibrationControl));
        public ICommand ApplyAllCommand
        {
            get
            {
                return (ICommand)GetValue(ApplyAllCommandProperty);
            }
            set
            {
                SetValue(ApplyAllCommandProperty, value);
            }
        }
    
        public static readonly DependencyProperty ApplyVisibleProperty = DependencyProperty.Register("ApplyVisible", typeof(bool), typeof(CalibrationControl));
        public bool ApplyVisible
        {
            get { return (bool)GetValue(ApplyVisibleProperty); }
            set { SetValue(ApplyVisibleProperty, value); }
        }

        /// <summary>
        /// Cached copies of the two indices, used only to decide whether ZScaleChanged should be
        /// raised; both start at 0, so setting an index to 0 first raises nothing.
        /// </summary>
        private double nCell = 0;
        private double nMed;

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Only the two index properties are handled here; changes to the commands or
            // ApplyVisible never raise ZScaleChanged.
            if (e.Property == RefIndexCellsProperty)
            {
                // Raises the event only when the value differs from the cache, e.g. 1.33 to 1.37
                // raises it, while 1.37 to 1.37 does not.
                if (nCell != (double)e.NewValue)
                {
                    nCell = (double)e.NewValue;
                    DispatchChange();
                }
            }
            else if (e.Property == RefIndexMediumProperty)
            {
                if (nMed != (double)e.NewValue)
                {
                    nMed = (double)e.NewValue;
                    DispatchChange();
                }
            }
        }

        private void DispatchChange()
        {
            // The delegate is null while nobody is subscribed, so invoking it without this check
            // would throw.
            if (ZScaleChanged != null)
            {
                ZScaleChanged.Invoke();
            }
        }

        public CalibrationControl()
    {
      InitializeComponent();
            // A context menu is not in the control's visual tree, so ElementName lookups inside it
            // would not find the control's named elements without sharing the scope; this must
            // follow InitializeComponent, which creates both the menu and the scope.
            NameScope.SetNameScope(this.MainContextMenu, NameScope.GetNameScope(this));
        }
    }
}
