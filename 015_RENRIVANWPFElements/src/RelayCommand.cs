using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    ///     A command that can be bound to a control and relays execution back to delegates.
    /// </summary>
    /// <seealso cref="System.Windows.DependencyObject" />
    /// <seealso cref="System.Windows.Input.ICommand" />
    public class RelayCommand : DependencyObject, ICommand
    {
        #region Public Events

        /// <summary>
        /// CanExecute change event, hooks into relay command changed event
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                // Each subscriber is added both to the internal event and to RequerySuggested.
                // RaiseCanExecuteChanged reaches subscribers directly, while RequerySuggested
                // reaches them whenever WPF requeries commands.
                mCanExecuteChangedInternal += value;
                // RequerySuggested holds handlers weakly, so a subscriber must keep its own
                // reference to the handler it passes.
                CommandManager.RequerySuggested += value;
            }

            remove
            {
                // Removal must mirror add, so the handler leaves both lists.
                mCanExecuteChangedInternal -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        #endregion Public Events

        #region Constructors & Destructor

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        public RelayCommand()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        public RelayCommand(Action<object> execute)
        {
            // With no ExecuteFunc, CanExecute returns false.
            ExecuteFunc = execute;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        /// <param name="available">The available.</param>
        public RelayCommand(Action<object> execute, Func<bool> available)
        {
            ExecuteFunc = execute;
            AvailableFunc = available;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        /// <param name="canExecute">The can execute.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            ExecuteFunc = execute;
            CanExecuteFunc = canExecute;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        /// <param name="canExecute">The can execute.</param>
        /// <param name="available">The available.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute, Func<bool> available)
        {
            ExecuteFunc = execute;
            CanExecuteFunc = canExecute;
            AvailableFunc = available;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        /// <param name="canExecute">The can execute.</param>
        /// <param name="header">The header.</param>
        /// <param name="icon">The icon.</param>
        /// <param name="tooltip">The tooltip.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute, string header, FrameworkElement icon, object tooltip = null)
        {
            ExecuteFunc = execute;
            CanExecuteFunc = canExecute;
            Header = header;
            Icon = icon;
            ToolTip = tooltip;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        /// <param name="canExecute">The can execute.</param>
        /// <param name="header">The header.</param>
        /// <param name="icon">The icon.</param>
        /// <param name="foregroundHint">The foreground hint.</param>
        /// <param name="tooltip">The tooltip.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute, string header,
            FrameworkElement icon, Brush foregroundHint, object tooltip)
        {
            ExecuteFunc = execute;
            CanExecuteFunc = canExecute;
            Header = header;
            Icon = icon;
            ForegroundHint = foregroundHint;
            ToolTip = tooltip;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        /// <param name="canExecute">The can execute.</param>
        /// <param name="header">The header.</param>
        /// <param name="icon">The icon.</param>
        /// <param name="tooltip">The tooltip.</param>
        /// <param name="available">The available.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute, string header,
            FrameworkElement icon, object tooltip, Func<bool> available)
        {
            ExecuteFunc = execute;
            CanExecuteFunc = canExecute;
            Header = header;
            Icon = icon;
            ToolTip = tooltip;
            AvailableFunc = available;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        /// <param name="canExecute">The can execute.</param>
        /// <param name="header">The header.</param>
        /// <param name="icon">The icon.</param>
        /// <param name="foregroundHint">The foreground hint.</param>
        /// <param name="tooltip">The tooltip.</param>
        /// <param name="available">The available.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute, 
            string header, FrameworkElement icon, Brush foregroundHint, object tooltip, Func<bool> available)
        {
            ExecuteFunc = execute;
            CanExecuteFunc = canExecute;
            Header = header;
            Icon = icon;
            ForegroundHint = foregroundHint;
            ToolTip = tooltip;
            AvailableFunc = available;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class that can always execute,
        /// with an icon given either as an element or as an image.
        /// </summary>
        /// <param name="execute">The execute.</param>
        /// <param name="header">The header.</param>
        /// <param name="icon">The icon.</param>
        /// <param name="image">The icon image, used when no icon is given.</param>
        /// <param name="tooltip">The tooltip.</param>
        public RelayCommand(Action<object> execute, string header, FrameworkElement icon = null, ImageSource image = null, object tooltip = null)
        {
            ExecuteFunc = execute;
            Header = header;
            Icon = icon ?? ((image != null) ? GetIconFromImageSource(image) : null);
            ToolTip = tooltip;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">Action delegate for relaying the executable call.</param>
        /// <param name="canExecute">Predicate delegate for relaying the can execute call.</param>
        /// <param name="header">A human readable header name for data binding.</param>
        /// <param name="iconSource">Image for data binding.</param>
        /// <param name="tooltip">A object for the mouse over tooltip.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute, string header, ImageSource iconSource, object tooltip)
        {
            ExecuteFunc = execute;
            CanExecuteFunc = canExecute;
            Header = header;
            Icon = GetIconFromImageSource(iconSource);
            ToolTip = tooltip;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        /// <param name="canExecute">The can execute.</param>
        /// <param name="header">The header.</param>
        /// <param name="iconSource">The icon source.</param>
        /// <param name="tooltip">The tooltip.</param>
        /// <param name="available">The available.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute,
            string header, ImageSource iconSource, object tooltip, Func<bool> available)
        {
            ExecuteFunc = execute;
            CanExecuteFunc = canExecute;
            Header = header;
            Icon = GetIconFromImageSource(iconSource);
            ToolTip = tooltip;
            AvailableFunc = available;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        /// <param name="canExecute">The can execute.</param>
        /// <param name="header">The header.</param>
        /// <param name="uriString">The URI string.</param>
        /// <param name="tooltip">The tooltip.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute,
            string header, string uriString, object tooltip)
        {
            ExecuteFunc = execute;
            CanExecuteFunc = canExecute;
            Header = header;
            // new Uri requires an absolute URI string; a relative one throws UriFormatException.
            var imageSource = new BitmapImage(new Uri(uriString));
            Icon = GetIconFromImageSource(imageSource);
            ToolTip = tooltip;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RelayCommand"/> class.
        /// </summary>
        /// <param name="command">The command.</param>
        public RelayCommand(RelayCommand command)
        {
            // The copy wraps the source's methods, so it follows later delegate changes on the
            // source, and calling its CanExecute also updates the source's IsExecutable and
            // IsAvailable. AvailableFunc and ForegroundHint are not carried over. A null command
            // throws.
            ExecuteFunc = command.Execute;
            CanExecuteFunc = command.CanExecute;
            Header = command.Header;
            Icon = command.Icon;
            ToolTip = command.ToolTip;
        }
        #endregion
        #region Properties

        /// <summary>
        ///     An action delegate that should be relayed.
        /// </summary>
        /// <value>The execute function.</value>
        public Action<object> ExecuteFunc { get; set; }

        /// <summary>
        ///     A function delegate that should be relayed.
        /// </summary>
        /// <value>The function method to test.</value>
        public Predicate<object> CanExecuteFunc { get; set; }

        /// <summary>
        ///     A function delagate that should be relayed
        /// </summary>
        /// <value>The is available function.</value>
        public Func<bool> AvailableFunc { get; set; }

        /// <summary>
        ///     Used for data binding the header string to a element
        /// </summary>
        public string Header
        {
            // Header, Icon and ToolTip are dependency properties, so bound menu and toolbar items
            // update when they change.
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        ///     Used for data binding the icon image to a element
        /// </summary>
        public FrameworkElement Icon
        {
            get { return (FrameworkElement)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>
        ///     Used for data binding the tooltip object to a element
        /// </summary>
        public object ToolTip
        {
            get { return GetValue(ToolTipProperty); }
            set { SetValue(ToolTipProperty, value); }
        }

        /// <summary>
        ///     Indicator that determines if command is exectuable
        /// </summary>
        /// <value><c>true</c> if this instance is executable; otherwise, <c>false</c>.</value>
        public bool IsExecutable
        {
            get { return (bool)GetValue(IsExecutableProperty); }
            // This is read-only to bindings and is set only by CanExecute.
            private set { SetValue(IsExecutablePropertyKey, value); }
        }

        /// <summary>
        ///     Indicator that determinines if command is available
        /// </summary>
        /// <value><c>true</c> if this instance is available; otherwise, <c>false</c>.</value>
        public bool IsAvailable
        {
            get { return (bool)GetValue(IsAvailableProperty); }
            private set { SetValue(IsAvailablePropertyKey, value); }
        }

        /// <summary>
        /// Gets the foreground hint.
        /// </summary>
        /// <value>The foreground hint.</value>
        public Brush ForegroundHint
        {
            get { return (Brush) GetValue(ForegroundHintProperty); }
            // The setter is private, so only the constructors set this value.
            private set { SetValue(ForegroundHintProperty, value); }
        }
        #endregion
        #region Implimentation Methods

        /// <summary>
        ///     Determines if command can be executed given the specified parameter.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns>
        ///     Returns a <see langword="bool" /> value indicating if command is executable.
        /// </returns>
        public bool CanExecute(object parameter)
        {
            // Missing delegates count as true. Because this is a DependencyObject and the lines
            // below write dependency properties, CanExecute must run on the thread that created
            // the command.
            var executable = true;
            var available = true;

            // Check can exectue logic first
            if (CanExecuteFunc != null)
            {
                // Update executable and available state on change
                if ((executable = CanExecuteFunc(parameter)) != IsExecutable)
                {
                    // IsExecutable is written only when it changes, and only when CanExecute runs.
                    // Without a CanExecuteFunc it keeps its last value, which defaults to true.
                    IsExecutable = executable;
                }
            }

            // Check is availble logic second
            if (AvailableFunc != null)
            {
                // Update executable and available state on change
                if ((available = AvailableFunc()) != IsAvailable)
                {
                    // Availability is evaluated even when the command is not executable, so
                    // IsAvailable stays current for bindings.
                    IsAvailable = available;
                }
            }

            // Return availability
            return executable && available && ExecuteFunc != null;
        }

        /// <summary>
        ///     Issues the command
        /// </summary>
        /// <param name="parameter">An parameter object to pass through to delegate.</param>
        public void Execute(object parameter)
        {
            // Execute does not consult CanExecute; a direct call runs the delegate even when
            // CanExecute would return false.
            ExecuteFunc?.Invoke(parameter);
        }

        /// <summary>
        /// Issues raise CanExecute Changed if CanExecuteFunc is not null
        /// </summary>
        /// <seealso cref="System.EventArgs.Empty" />
        public void RaiseCanExecuteChanged()
        {
            // Only direct subscribers are notified, and only when CanExecuteFunc is set. A change
            // driven solely by AvailableFunc relies on RequerySuggested.
            if (CanExecuteFunc != null)
                mCanExecuteChangedInternal?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        ///     Handle the creation of the Icon image
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns>Returns a Image object containing the source.</returns>
        private Image GetIconFromImageSource(ImageSource source)
        {
            var image = new DisableableImage
            {
                Source = source
            };

            // High-quality scaling smooths icons drawn at a size other than the bitmap's own.
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            return image;
        }
        #endregion


        /// <summary>
        /// Used for data binding the header string to a element
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register(nameof(Header), typeof(string),
                typeof(RelayCommand), new PropertyMetadata(null));

        /// <summary>
        /// Used for data binding the icon image to a element
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register(nameof(Icon), typeof(FrameworkElement),
                typeof(RelayCommand), new PropertyMetadata(null));

        /// <summary>
        ///     Used for data binding the tooltip object to a element
        /// </summary>
        public static readonly DependencyProperty ToolTipProperty =
            DependencyProperty.Register(nameof(ToolTip), typeof(object), typeof(RelayCommand),
                new PropertyMetadata(null));

        /// <summary>
        /// Private property key for is executable.
        /// </summary>
        private static readonly DependencyPropertyKey IsExecutablePropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(IsExecutable), typeof(bool),
                typeof(RelayCommand), new PropertyMetadata(true));

        /// <summary>
        ///     Indicator that indiciates if command is executable
        /// </summary>
        public static readonly DependencyProperty IsExecutableProperty = IsExecutablePropertyKey.DependencyProperty;

        /// <summary>
        /// Private property key for is available.
        /// </summary>
        private static readonly DependencyPropertyKey IsAvailablePropertyKey =
            DependencyProperty.RegisterReadOnly(nameof(IsAvailable), typeof(bool),
                typeof(RelayCommand), new PropertyMetadata(true));

        /// <summary>
        ///     Indicator that indicates if command is avaialble
        /// </summary>
        public static readonly DependencyProperty IsAvailableProperty = IsAvailablePropertyKey.DependencyProperty;

        /// <summary>
        /// The foreground hint property.
        /// </summary>
        public static readonly DependencyProperty ForegroundHintProperty =
            DependencyProperty.Register(nameof(ForegroundHint), typeof(Brush),
                typeof(RelayCommand), new PropertyMetadata());

        /// <summary>
        /// Internal event handler tied to relaycommand changed event
        /// </summary>
        private event EventHandler mCanExecuteChangedInternal;
    }
}
