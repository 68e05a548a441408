// Stand-in for the icon controls of MahApps.Metro.IconPacks: each control holds its Kind and draws
// nothing, since the packs' glyph data is not available. The Kind enums list the values the code
// uses; 001 also casts numbers to PackIconFontAwesomeKind, which the control accepts as they are.
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.IconPacks
{
    public abstract class PackIconControlBase<TKind> : Control
    {
        public static readonly DependencyProperty KindProperty
            = DependencyProperty.Register(nameof(Kind), typeof(TKind), typeof(PackIconControlBase<TKind>), new PropertyMetadata(default(TKind)));
        public TKind Kind
        {
            get { return (TKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }
    }

    public class PackIconFontAwesome : PackIconControlBase<PackIconFontAwesomeKind>
    {
    }

    public class PackIconMaterial : PackIconControlBase<PackIconMaterialKind>
    {
    }

    public class PackIconMaterialLight : PackIconControlBase<PackIconMaterialLightKind>
    {
    }

    public class PackIconModern : PackIconControlBase<PackIconModernKind>
    {
    }

    public class PackIconOcticons : PackIconControlBase<PackIconOcticonsKind>
    {
    }

    public class PackIconEntypo : PackIconControlBase<PackIconEntypoKind>
    {
    }

    public enum PackIconFontAwesomeKind
    {
        ArrowCircleDownSolid, CompressSolid, ExitSolid, FolderOpen, FolderOpenSolid, PencilRegular, PlusSolid,
        SaveRegular, TrashAltRegular, TrashAltSolid, TrashSolid,
    }

    public enum PackIconMaterialKind
    {
        Android, Apple, ApplicationParentheses, ArrowExpand, Bluetooth, Broom, Calculator, Camera, Cellphone,
        CheckAll, CheckCircleOutline, Checkbox, CheckboxBlankOutline, CheckboxMarked, CheckboxMarkedOutline, Close,
        CloseCircleOutline, ContentCopy, ContentCut, ContentDuplicate, ContentPaste, ContentSave, DatabasePlus,
        Export, EyeOffOutline, EyeOutline, FilterRemoveOutline, FolderMove, GamepadVariant, Harddisk, Headphones,
        Headset, Help, Hubspot, Import, InboxArrowDown, Keyboard, LockOpenVariant, LockReset, Microphone, Minus,
        Mouse, PackageVariant, Pencil, PlaylistMinus, Plus, PlusCircle, PlusCircleOutline, PlusThick, Printer,
        Refresh, RefreshCircle, Rename, Speaker, ToolboxOutline, UsbPort, Wifi,
    }

    /// <summary>
    /// No value is used by name.
    /// </summary>
    public enum PackIconMaterialLightKind
    {
    }

    public enum PackIconModernKind
    {
        Cog, DoorLeave, Next, Previous,
    }

    /// <summary>
    /// No value is used by name.
    /// </summary>
    public enum PackIconOcticonsKind
    {
    }

    public enum PackIconEntypoKind
    {
        Folder,
    }
}
