/*
 * User control exposing two command properties, one to train a model and one to export quality
 * data, registered as dependency properties so that a parent can bind commands to them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Interaction logic for ImageQualityControl.xaml
    /// </summary>
    public partial class ImageQualityControl : UserControl
    {
        /// <summary>
        /// The wrapper only forwards to GetValue and SetValue; bindings go to the dependency
        /// property directly, so logic added here would be bypassed.
        /// </summary>
        public ICommand TrainModelCommand
        {
            get
            {
                return (ICommand)GetValue(TrainModelCommandProperty);
            }
            set
            {
                SetValue(TrainModelCommandProperty, value);
            }
        }

        /// <summary>
        /// Registered without metadata, so the value stays null until a command is bound or set.
        /// </summary>
        public static readonly DependencyProperty TrainModelCommandProperty =
            DependencyProperty.Register(
            "TrainModelCommand",
            typeof(ICommand),
            typeof(ImageQualityControl));

        public ICommand ExportQualityCommand
        {
            get
            {
                return (ICommand)GetValue(ExportQualityCommandProperty);
            }
            set
            {
                SetValue(ExportQualityCommandProperty, value);
            }
        }

        public static readonly DependencyProperty ExportQualityCommandProperty =
            DependencyProperty.Register(
            "ExportQualityCommand",
            typeof(ICommand),
            typeof(ImageQualityControl));


        public ImageQualityControl()
        {
            InitializeComponent();
        }
    }
}
