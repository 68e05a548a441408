/*
 * Lists the system's USB devices as a tree and flags the nodes that match known parts and M4
 * device layouts. The handler enumerates devices, keeps those without a parent hub as roots, and
 * wraps each root in a USBTreeViewItem that builds its own subtree recursively. Each item names
 * itself and picks an icon from keywords in its name. Once its children exist, it checks them
 * against fixed product names to set its part flags. The refresh command repeats the enumeration
 * and rebuilds the roots.
 */
using MahApps.Metro.IconPacks;
using RENRIVAN.Capture.Instrument.Laser;
using RENRIVAN.Hardware.USB;
using RENRIVAN.UIBase;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using static RENRIVAN.Hardware.USB.EnumUSB;

namespace RENRIVAN.M4HardwareTool.UI
{
    public class VMComponentsHandler : VMBase
    {
        private VMInstrumentManager mInstrumentManager;
        /// <summary>
        /// This is captured once with null-conditional access, so it is null when the manager or
        /// its instrument is null.
        /// </summary>
        private HAL.M4.IHardwareM4 mM4;
        
        /// <summary>
        /// The <see cref="M4LaserUnit"/> model that represents the instrument
        /// </summary>
        public M4LaserUnit Model { get; private set; }

        /// <summary>
        /// This property serves as a placeholder for the ObservableCollection of UsbDevice discovered on the system.
        /// </summary>
        private ObservableCollection<USBDevice> mUSBDevices;
        public ObservableCollection<USBDevice> USBDevices
        {
            get { return mUSBDevices; }
            set { SetProperty(ref mUSBDevices, value); }
        }

        /// <summary>
        /// This is a Windows Forms node with a fixed label, and the enumerated devices go into
        /// USBTreeViewItems rather than under this node.
        /// </summary>
        public TreeNode USBRootNode;

        /// <summary>
        /// This property serves as a placeholder for the ObservableCollection of USBTreeViewItem discovered on the system.
        /// </summary>
        public ObservableCollection<USBTreeViewItem> USBTreeViewItems { get; set; }

        public System.Windows.Input.ICommand RefreshUSBDevicesCommand
        {
            get { return new WPFElements.RelayCommand((p) => { UpdateUSBDevices(); }); }
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Devices are enumerated immediately, so the tree is filled as soon as the handler exists.
        /// </summary>
        public VMComponentsHandler(VMInstrumentManager instrumentManager)
        {
            mInstrumentManager = instrumentManager;
            mM4 = mInstrumentManager?.Instrument?.HardwareM4;
            USBTreeViewItems = new ObservableCollection<USBTreeViewItem>();
            USBRootNode = new TreeNode("USB Devices");

            USBTreeViewItems = new ObservableCollection<USBTreeViewItem>();

            UpdateUSBDevices();
        }

        /// <summary>
        /// The device list is replaced by a new enumeration and the roots are rebuilt. The tree
        /// collection is cleared and refilled rather than replaced, so controls bound to it see the
        /// clear and the additions.
        /// </summary>
        private void UpdateUSBDevices()
        {
            mUSBDevices = new ObservableCollection<USBDevice>(EnumUSB.EnumerateUSBDevices());

            USBTreeViewItems.Clear();
            // Only devices whose Hub is null become roots, and every other device appears only if
            // it is reached through a root's Devices chain.
            var hubs = mUSBDevices.Where((d) => d.Hub == null);

            foreach (var hub in hubs)
            {
                USBTreeViewItems.Add(new USBTreeViewItem(hub));
            }
        }
    }

    public class USBTreeViewItem
    {
        public ObservableCollection<USBTreeViewItem> Children { get; set; }
        public USBDevice Device { get; set; }
        public string Name { get; set; }
        public string ToolTip { get; set; }
        public PackIconMaterialKind Icon { get; set; }
        public bool KnownPart { get; set; }
        public bool PartOfM4 { get; set; }
        public bool PartOfM4Fls { get; set; }

        /// <summary>
        /// Children are built before the three checks run, and each child runs its own checks while
        /// being built, so the tree is classified bottom-up. The FLS check depends on this because
        /// it reads a child's PartOfM4.
        /// </summary>
        public USBTreeViewItem(USBDevice device)
        {
            Device = device;
            SetName();
            ToolTip = Device.ToString();
            SetIcon();

            Children = new ObservableCollection<USBTreeViewItem>();

            foreach (var child in Device.Devices) { Children.Add(new USBTreeViewItem(child)); }

            VerifyKnownPart();
            VerifyIfM4();
            VerifyIfM4Fls();
        }

        private void VerifyKnownPart()
        {
            // The stacked case labels share one body, so any of the three names sets KnownPart.
            switch (Name)
            {
                case "M4 Motorized Table":

                case "uEye UI-124xLE Series":

                case "STORE N GO":
                    KnownPart = true;
                    break;
            }
        }

        /// <summary>
        /// A hub with exactly three children, one of each of the three known names, is marked along
        /// with those children. Deeper descendants are not marked.
        /// </summary>
        private void VerifyIfM4()
        {
            if (Device.IsHub && Children.Count == 3)
            {
                if (Children.Where((d) => d.Name == "M4 Motorized Table").Count() == 1)
                {
                    if (Children.Where((d) => d.Name == "STORE N GO").Count() == 1)
                    {
                        if (Children.Where((d) => d.Name == "uEye UI-124xLE Series").Count() == 1)
                        {
                            PartOfM4 = true;

                            foreach (var child in Children) { child.PartOfM4 = true; }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A hub with exactly two children is marked, together with its children and grandchildren,
        /// when one child has the camera name and the other is a USB2.0 Hub already marked
        /// PartOfM4. For example, this matches a hub holding the camera and a USB2.0 Hub whose own
        /// three children passed the M4 check.
        /// </summary>
        private void VerifyIfM4Fls()
        {
            if (Device.IsHub && Children.Count == 2)
            {
                if (Children.Where((d) => d.Name == "uEye UI-124xLE Series").Count() == 1)
                {
                    if (Children.Where((d) => (d.Name == "USB2.0 Hub" && d.PartOfM4)).Count() == 1)
                    {
                        PartOfM4Fls = true;

                        foreach (var child in Children)
                        {
                            child.PartOfM4Fls = true;
                            foreach (var grandchild in child.Children)
                            {
                                grandchild.PartOfM4Fls = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The name falls back from the trimmed product name to the trimmed descriptor, then to a
        /// fixed label when both are blank.
        /// </summary>
        private void SetName()
        {
            Name = Device.ProductName?.Trim();
            if (string.IsNullOrWhiteSpace(Name)) { Name = Device.Descriptor.Trim(); }
            if (string.IsNullOrWhiteSpace(Name)) { Name = "Unknown USB device"; }
        }

        /// <summary>
        /// The icon starts at Help, which TrySetIcon treats as unset, and roots get UsbPort first
        /// and so keep it. For other devices the earliest matching keyword wins, so 'Camera Hub'
        /// matches 'hub' before 'camera' and gets the hub icon.
        /// </summary>
        private void SetIcon()
        {
            Icon = PackIconMaterialKind.Help;

            if (Device.Hub == null) { Icon = PackIconMaterialKind.UsbPort; }

            TrySetIcon("hub", PackIconMaterialKind.Hubspot);
            TrySetIcon("camera", PackIconMaterialKind.Camera);
            TrySetIcon("ueye", PackIconMaterialKind.Camera);
            TrySetIcon("mouse", PackIconMaterialKind.Mouse);
            TrySetIcon("keyboard", PackIconMaterialKind.Keyboard);
            TrySetIcon("print", PackIconMaterialKind.Printer);
            TrySetIcon("storage", PackIconMaterialKind.Harddisk);
            TrySetIcon("store", PackIconMaterialKind.Harddisk);
            TrySetIcon("disk", PackIconMaterialKind.Harddisk);
            TrySetIcon("drive", PackIconMaterialKind.Harddisk);
            TrySetIcon("card", PackIconMaterialKind.PackageVariant);
            TrySetIcon("headset", PackIconMaterialKind.Headset);
            TrySetIcon("headphone", PackIconMaterialKind.Headphones);
            TrySetIcon("speaker", PackIconMaterialKind.Speaker);
            TrySetIcon("microphone", PackIconMaterialKind.Microphone);
            TrySetIcon("wifi", PackIconMaterialKind.Wifi);
            TrySetIcon("wi-fi", PackIconMaterialKind.Wifi);
            TrySetIcon("bluetooth", PackIconMaterialKind.Bluetooth);
            TrySetIcon("controller", PackIconMaterialKind.GamepadVariant);
            TrySetIcon("phone", PackIconMaterialKind.Cellphone);
            TrySetIcon("apple", PackIconMaterialKind.Apple);
            TrySetIcon("android", PackIconMaterialKind.Android);
        }

        private void TrySetIcon(string containingString, PackIconMaterialKind icon)
        {
            // This is a case-insensitive substring test. A null Name makes the comparison false,
            // so the icon stays Help.
            if (Icon == PackIconMaterialKind.Help && (Name?.IndexOf(containingString, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                Icon = icon;
            }
        }
    }
}
