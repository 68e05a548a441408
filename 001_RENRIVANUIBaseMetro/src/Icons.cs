/*
 * Turns an icon kind from one of six MahApps icon packs into the matching pack icon control. An
 * overload also sets the control's foreground brush.
 */
namespace RENRIVAN.UIBase.Metro
{
    using System;
    using MahApps.Metro.IconPacks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public static class Icons
    {
        /// <summary>
        /// The runtime type of kind picks the control class, and that value becomes the control's
        /// Kind. A null, a non-enum value, or an enum from any other pack fails every type pattern
        /// and throws ArgumentException.
        /// </summary>
        public static Control Icon(object kind)
        {
            switch (kind)
            {
                case PackIconFontAwesomeKind fa:
                    return new PackIconFontAwesome()
                    {
                        Kind = fa,
                    };

                case PackIconMaterialKind mk:
                    return new PackIconMaterial()
                    {
                        Kind = mk,
                    };

                case PackIconMaterialLightKind mlk:
                    return new PackIconMaterialLight()
                    {
                        Kind = mlk,
                    };

                case PackIconModernKind mok:
                    return new PackIconModern()
                    {
                        Kind = mok,
                    };

                case PackIconOcticonsKind ock:
                    return new PackIconOcticons()
                    {
                        Kind = ock,
                    };

                case PackIconEntypoKind enp:
                    return new PackIconEntypo()
                    {
                        Kind = enp,
                    };

                default:
                    throw new ArgumentException("Unknown icon type");
            }
        }

        /// <summary>
        /// The control is built by the one-argument overload first, so it throws the same
        /// ArgumentException for unknown kinds. Foreground is only assigned once a control exists.
        /// </summary>
        public static Control Icon(object kind, Brush foreground)
        {
            var control = Icon(kind);
            control.Foreground = foreground;

            return control;
        }
    }
}
