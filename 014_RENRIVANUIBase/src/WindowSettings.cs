/*
 * Holds window options as public fields; defaults are manual startup location, shown in taskbar,
 * not topmost, and usable as default owner.
 */
using System.Windows;

namespace RENRIVAN.UIBase
{
    public class WindowSettings
    {
        public WindowDefaultOwner DefaultOwner;

        public WindowModalMode ModalMode;

        public WindowStartupLocation Location = WindowStartupLocation.Manual;
        public bool ShowInTaskbar = true;
        public bool Topmost = false;

        public bool CanBeDefaultOwner = true;
    }
}
