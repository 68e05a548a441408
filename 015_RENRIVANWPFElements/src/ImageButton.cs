/*
 * A Button whose content is a DockPanel that is rebuilt from Text, TextCasing, Image and
 * ImageSource whenever one of them changes. OnPropertyChanged sorts changes into three kinds:
 * those four trigger a full rebuild in SetContents, ImagePadding is copied onto the existing image
 * holder, and Width resizes the panel. SetContents removes the previous children, then adds an
 * image inside a Viewbox whose width follows ImageWidth, then a Label with the cased text. The
 * panel is created once in the constructor and stays as Content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace RENRIVAN.WPFElements
{
    public class ImageButton : Button
    {
        #region Dependency Properties
        /// <summary>
        /// Image wins over ImageSource when both are set. ImageWidth defaults to 16 and
        /// ImagePadding to zero on every side.
        /// </summary>
        public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(FrameworkElement), typeof(ImageButton));
        public static readonly DependencyProperty ImageSourceProperty = DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(ImageButton));
        public static readonly DependencyProperty ImageWidthProperty = DependencyProperty.Register("ImageWidth", typeof(double), typeof(ImageButton), new PropertyMetadata(16.0));
        public static readonly DependencyProperty ImagePaddingProperty = DependencyProperty.Register("ImagePadding", typeof(Thickness), typeof(ImageButton), new PropertyMetadata(new Thickness(0, 0, 0, 0)));
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ImageButton), new FrameworkPropertyMetadata());
        public static readonly DependencyProperty TextCasingProperty = DependencyProperty.Register("TextCasing", typeof(CharacterCasing), typeof(ImageButton), new PropertyMetadata(CharacterCasing.Normal));
        #endregion

        #region Public Properties
        public FrameworkElement Image
        {
            get { return (FrameworkElement)GetValue(ImageProperty); }
            set { SetValue(ImageProperty, value); }
        }
        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }
        public double ImageWidth
        {
            get { return (double)GetValue(ImageWidthProperty); }
            set { SetValue(ImageWidthProperty, value); }
        }
        public Thickness ImagePadding
        {
            get { return (Thickness)GetValue(ImagePaddingProperty); }
            set { SetValue(ImagePaddingProperty, value); }
        }
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public CharacterCasing TextCasing
        {
            get { return (CharacterCasing)GetValue(TextCasingProperty); }
            set { SetValue(TextCasingProperty, value); }
        }
        #endregion

        /// <summary>
        /// mPanel is always the Content. mImageControl and mText hold the current children and are
        /// null while that part is not shown.
        /// </summary>
        private DockPanel mPanel = null;
        private Viewbox mImageControl = null;
        private Label mText = null;
        
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // Any of these can change whether the image or the text appears, so the whole content
            // is rebuilt rather than patched.
            if (e.Property == TextProperty ||
                e.Property == TextCasingProperty ||
                e.Property == ImageProperty ||
                e.Property == ImageSourceProperty)
            {
                SetContents();
            }
            else if (e.Property == ImagePaddingProperty)
            {
                if (mImageControl != null)
                {
                    mImageControl.Margin = ImagePadding;
                }
            }
            else if(e.Property == WidthProperty)
            {
                // The panel width is the button width less the horizontal padding. For example,
                // Width 100 with Padding 5 left and 5 right gives 90. An unset Width is NaN, which
                // fails the comparison and takes the else branch.
                if (Width > Padding.Left + Padding.Right)
                {
                    mPanel.Width = Width - (Padding.Left + Padding.Right);
                }
                else
                {
                    mPanel.Margin = Padding;
                }
            }
        }

        public ImageButton() : base()
        {
            SnapsToDevicePixels = true;
            mPanel = new DockPanel();
            mPanel.Margin = new Thickness(0);
            Content = mPanel;
        }

        private void SetContents()
        {
            // Clearing Child detaches a caller-supplied Image element, because a WPF element can
            // have only one logical parent and the new Viewbox must take it.
            if (mImageControl != null)
            {
                mImageControl.Child = null;
                mPanel.Children.Remove(mImageControl);
                mImageControl = null;
            }

            if(mText != null)
            {
                mPanel.Children.Remove(mText);
                mText = null;
            }

            // A null or empty Text shows no label. Either image property is enough to show an
            // image.
            bool showText = !string.IsNullOrEmpty(Text);
            bool showImage = (Image != null || ImageSource != null);
            
            if (showImage)
            {
                FrameworkElement imgContent = Image;
                // With no Image element, a DisableableImage is built with its source bound to this
                // button's ImageSource and high-quality bitmap scaling.
                if(imgContent == null)
                {
                    imgContent = new DisableableImage();
                    imgContent.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding("ImageSource") { Source = this });
                    RenderOptions.SetBitmapScalingMode(imgContent, BitmapScalingMode.HighQuality);
                }
                mImageControl = new Viewbox() { Child = imgContent };
                mImageControl.SetBinding(WidthProperty, new Binding("ImageWidth") { Source = this });
                mImageControl.HorizontalAlignment = HorizontalAlignment.Center;
                mImageControl.VerticalAlignment = VerticalAlignment.Center;
                mImageControl.Margin = ImagePadding;
                // The image is docked left only when text is also shown. The label is added last,
                // so DockPanel lets it fill the remaining space.
                if (showText)
                {
                    mImageControl.SetValue(DockPanel.DockProperty, Dock.Left);
                }
                mPanel.Children.Add(mImageControl);
            }

            if (showText)
            {
                mText = new Label();

                string text = Text;
                // Casing changes only the displayed copy: "Save" with Upper shows "SAVE" while
                // Text stays "Save".
                if (TextCasing == CharacterCasing.Lower)
                {
                    text = Text.ToLower();
                }else if(TextCasing == CharacterCasing.Upper)
                {
                    text = Text.ToUpper();
                }

                mText.Content = text;
                mText.Padding = new Thickness(0);
                mText.HorizontalAlignment = HorizontalAlignment.Center;
                mText.VerticalAlignment = VerticalAlignment.Center;
                // A 4-pixel left margin separates the label from the image, and only when both are
                // shown.
                mText.Margin = showImage ? new Thickness(4, 0, 0, 0) : new Thickness(0);
                mPanel.Children.Add(mText);
            }
        }
    }
}
