/*
 * Maps image file extensions to WPF bitmap encoders and writes a BitmapSource to disk with the
 * matching encoder. SaveBitmapAsImage picks the encoder from the file name's extension, wraps the
 * bitmap in one frame and overwrites the file, adding a text comment for 16-bit grayscale TIFFs.
 * The overload taking an ImageFormat only adds an extension when the name has none.
 * ShowSaveImageDialog asks the user for a file name, and the static format table lists the
 * supported kinds.
 */
using Microsoft.Win32;
using System;
using System.Linq;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace RENRIVAN.Common
{
	public static class ImageFileHandling
	{
		static readonly ImageFormat[] formats = {
		new ImageFormat()
		{
			Format = ImageFormats.Bmp,
			Extension = ".bmp",
			Description = "Bitmap"
		 },
		new ImageFormat()
		{
			Format = ImageFormats.Gif,
			Extension = ".gif",
			Description = "GIF"

		 },
		new ImageFormat()
		{
			Format = ImageFormats.Jpeg,
			Extension = ".jpg",
			Description = "JPEG"
		 },
		new ImageFormat()
		{
			Format = ImageFormats.Png,
			Extension = ".png",
			Description = "PNG"
		},
		new ImageFormat()
		{
			Format = ImageFormats.Tiff,
			Extension = ".tiff",
			Description = "TIFF"
		}
	};

		public enum ImageFormats
		{
			Bmp,
			Gif,
			Jpeg,
			Png,
			Tiff,
			/// <summary>
			/// Alias sharing the value of Bmp, so both names convert and compare as the same
			/// member.
			/// </summary>
			BMP = Bmp
		}

		public struct ImageFormat
		{
			public ImageFormats Format { get; set; }
			public string Extension { get; set; }
			public string Description { get; set; }
		}

		public static ImageFormat[] GetImageFormats()
		{
			return formats;
		}

		/// <summary>
		/// Return a new BitmapEncoder of the correct type from a file extension
		/// </summary>
		/// <param name="extension"></param>
		/// <returns></returns>
		public static BitmapEncoder ImageEncoderFromFileExtension(string extension)
		{
			BitmapEncoder encoder;
			// Matching ignores case, so ".PNG" and ".png" both choose PNG; the short and long
			// spellings of JPEG and TIFF are both accepted.
			var ext = extension.ToLowerInvariant();
			if (ext == ".gif")
			{
				encoder = new GifBitmapEncoder();
			}
			else if (ext == ".jpg" || ext == ".jpeg")
			{
				encoder = new JpegBitmapEncoder()
				{ QualityLevel = 60 };
			}
			else if (ext == ".png")
			{
				encoder = new PngBitmapEncoder();
			}
			else if (ext == ".tif" || ext == ".tiff")
			{
				encoder = new TiffBitmapEncoder();
			}
			else
			{
				// Any other extension falls back to BMP, including the empty string that
				// Path.GetExtension gives for a name without one.
				encoder = new BmpBitmapEncoder();
			}
			return encoder;
		}

		public static void SaveBitmapAsImage(string filename, BitmapSource bitmap)
		{
			var encoder = ImageEncoderFromFileExtension(Path.GetExtension(filename));

			// special case 16 bit grayscale tif format -- include text comment describing with units
			if (bitmap.Format == PixelFormats.Gray16 && encoder is TiffBitmapEncoder)
			{
				var userComment = "Data stored as 16 bits signed values, in units of 10 nanometers";
				var meta = new BitmapMetadata("tiff");
				// The same text is stored both under this metadata query path and as the frame's
				// Comment.
				meta.SetQuery("/ifd/exif/{ushort=37500}", userComment);
				meta.Comment = userComment;
				encoder.Frames.Add(BitmapFrame.Create(bitmap, null, meta, null));
			}
			else
			{
				encoder.Frames.Add(BitmapFrame.Create(bitmap));
			}

			// Create truncates an existing file, so saving over a larger existing file leaves none
			// of its old trailing bytes after the new image.
			using (var stream = File.Open(filename, FileMode.Create, FileAccess.Write))
			{
				encoder.Save(stream);
			}
		}

		public static void SaveBitmapAsImage(string filename, BitmapSource bitmap, ImageFormat format)
		{
			// The format only supplies a missing extension: "scan" with PNG becomes "scan.png",
			// but "scan.foo" keeps its name and is saved as BMP through the encoder fallback.
			if (!Path.HasExtension(filename))
				filename += format.Extension;
			SaveBitmapAsImage(filename, bitmap);
		}
        public static string ShowSaveImageDialog(string defaultName)
        {
            var saveFileDialog = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog.AddExtension = true;
            // FilterIndex is one-based, so 4 preselects the PNG entry of the filter below.
            saveFileDialog.FilterIndex = 4;
            saveFileDialog.Filter = "Bitmap (*.bmp)|*.bmp|GIF (*.gif)|*.gif|JPEG (*.jpg)|*.jpg|PNG (*.png)|*.png|TIFF (*.tif)|*.tif";
            saveFileDialog.FileName = defaultName;
            saveFileDialog.ValidateNames = true;

            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                return saveFileDialog.FileName;
            }
            // Null means the dialog was closed without OK.
            return null;
        }


    }
}
