/*
 * Builds the default UI services around a window manager. A WindowService is created first and
 * passed into the dialog services. Then each dialog view-model type is mapped to the window class
 * that displays it. Input and message dialogs share GenericDialog and take their icons from
 * ProvideIcon. Job dialogs use JobDialog with their own window settings.
 */
using System.Windows;
using System.Windows.Media;
using MahApps.Metro.IconPacks;
using RENRIVAN.UIBase.Services.Default;

namespace RENRIVAN.UIBase.Metro
{
    public class UIServices : IUIServices
    {
        /// <summary>
        /// These setters stay public after construction. The explicit interface members below read
        /// them on every access, so a replaced service is what IUIServices callers see.
        /// </summary>
        public FileAndFolderServices FileAndFolders { get; set; }
        public InputDialogService InputDialogs { get; set; }
        public MessageBoxService MessageBoxes { get; set; }
        public JobDialogService JobDialogs { get; set; }
        public WindowService Windows { get; set; }

        /// <summary>
        /// File and folder dialogs are both served by the same FileAndFolderServices object, so
        /// replacing that one property changes both.
        /// </summary>
        IFileDialogService IUIServices.FileDialogs => FileAndFolders;

        IFolderDialogService IUIServices.FolderDialogs => FileAndFolders;

        IInputDialogService IUIServices.InputDialogs => InputDialogs;

        IMessageBoxService IUIServices.MessageBoxes => MessageBoxes;

        IJobDialogService IUIServices.JobDialogs => JobDialogs;

        IWindowService IUIServices.Windows => Windows;

        public UIServices(IWindowManager windowManager)
        {
            // This is created first because each service constructed below takes it as a
            // constructor argument.
            Windows = new WindowService(windowManager);

            InputDialogs = new InputDialogService(Windows, ProvideIcon);
            MessageBoxes = new MessageBoxService(Windows, ProvideIcon);
            FileAndFolders = new FileAndFolderServices(Windows);

            JobDialogs = new JobDialogService(Windows);

            // Two different view-model types map to the same GenericDialog window class.
            Windows.RegisterWindow(typeof(VMInputDialog), typeof(GenericDialog));
            Windows.RegisterWindow(typeof(VMMessageBox), typeof(GenericDialog));

            // Job dialogs show modally on the main thread, centred on their owner. They are not
            // topmost, stay out of the taskbar, have no default owner, and are never picked as a
            // default owner.
            Windows.RegisterWindow(typeof(VMJobDialog), typeof(JobDialog), new WindowSettings()
            {
                DefaultOwner = WindowDefaultOwner.None,
                Location = System.Windows.WindowStartupLocation.CenterOwner,
                ModalMode = WindowModalMode.ModalWindowOnMainThread,
                ShowInTaskbar = false,
                Topmost = false,
                CanBeDefaultOwner = false,
            });
        }

        /// <summary>
        /// Each known MessageIcon becomes a new FontAwesome icon built from a numeric kind value.
        /// Error keeps the control's default foreground, and the others get a fixed brush. Any
        /// unlisted value returns null instead of throwing.
        /// </summary>
        private FrameworkElement ProvideIcon(MessageIcon icon)
        {
            switch (icon)
            {
                case MessageIcon.Error:
                    return new PackIconFontAwesome()
                    {
                        Kind = (PackIconFontAwesomeKind)893,
                    };

                case MessageIcon.Info:
                    return new PackIconFontAwesome()
                    {
                        Kind = (PackIconFontAwesomeKind)639,
                        Foreground = Brushes.RoyalBlue,
                    };

                case MessageIcon.Question:
                    return new PackIconFontAwesome()
                    {
                        Kind = (PackIconFontAwesomeKind)372,
                        Foreground = Brushes.RoyalBlue,
                    };

                case MessageIcon.Warning:
                    return new PackIconFontAwesome()
                    {
                        Kind = (PackIconFontAwesomeKind)374,
                        Foreground = Brushes.Orange,
                    };

                case MessageIcon.FatalError:
                    return new PackIconFontAwesome()
                    {
                        Kind = (PackIconFontAwesomeKind)1115,
                        Foreground = Brushes.DarkRed,
                    };

                default:
                    return null;
            }
        }
    }
}
