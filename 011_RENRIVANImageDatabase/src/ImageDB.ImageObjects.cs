/*
 * Keeps image objects as files in the Images folder under the database root, with one subfolder
 * per object class and each file named after the ID of the row it belongs to. SaveImageObject
 * first removes whatever that class and ID held, then writes one of three forms: a PNG bitmap, a
 * float matrix (raw or quantized PNG) with an XML file of its figures, or a large float matrix
 * split into raw tiles with an XML index and an optional overview PNG. LoadImageObject reverses
 * this and picks the form from the files it finds. ImageObjectFiles finds and orders an object's
 * files by name, and deletion, path listing and copying between databases all use it. The
 * memory-mapped helpers open raw files read-only through an opaque handle that is later released.
 */
namespace RENRIVAN.ImageDatabase
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.MemoryMappedFiles;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Xml.Linq;
    using RENRIVAN.Common;

    public partial class ImageDB
    {
        /// <summary>
        /// The kinds of image object, each stored in its own folder under Images and keyed by the
        /// ID of the row it belongs to (a thumbnail by its channel's thumb image ID).
        /// </summary>
        public enum ImageObjectClass
        {
            /// <summary>
            /// The numeric values 0 to 5 index ImageObjectFolders, so a new kind needs its folder
            /// name at the same position in that array.
            /// </summary>
            Hologram,
            Matrix,
            PhaseContrastImage,
            FlsImage,
            Panorama,
            ChannelThumb,

            // The other names callers use for the same kinds.
            Holgram = Hologram,
            HOLOGRAM = Hologram,
            ICOHologram = Hologram,
            PhaseMatrix = Matrix,
            SingleHologramPhaseMatrix = Matrix
        }

        /// <summary>
        /// Folder names, in the order of ImageObjectClass.
        /// </summary>
        private static readonly string[] ImageObjectFolders =
            { "Holograms", "PhaseMatrices", "PhaseContrastImages", "FlsImages", "Panoramas", "ChannelThumbs" };

        /// <summary>
        /// Width and height of the parts a large float matrix is stored in.
        /// </summary>
        private const int LargeFloatMatrixPartSize = 1024;

        /// <summary>
        /// Stores an image object, replacing any stored under the same class and ID. A bitmap is
        /// stored as PNG; a float matrix as raw floats or, quantized over its range, as an 8 or 16
        /// bit PNG, with its figures in an XML file beside it; a large float matrix as raw float
        /// parts.
        /// </summary>
        public void SaveImageObject(ImageObjectClass imageClass, int id, ImageDBNewImageObject imageObject)
        {
            // Clearing first removes files of an earlier form, such as old .N.raw parts or an .xml
            // beside a new bitmap. A stale .xml would otherwise be loaded in place of the new PNG,
            // since LoadImageObject checks for the XML first.
            DeleteImageObject(imageClass, id);
            string folder = ImageObjectFolder(imageClass);
            Directory.CreateDirectory(folder);
            // This is the path without an extension; for ID 42 of a hologram it is
            // Images/Holograms/42, and the writers add .png, .raw, .N.raw, .overview.png or .xml.
            string path = Path.Combine(folder, id.ToString(CultureInfo.InvariantCulture));

            // A format not named below writes nothing, so the object is left deleted.
            switch (imageObject.Format)
            {
                case ImageDBImageObjectFormats.BitmapSource:
                    WritePng(path + ".png", imageObject.Image.ValidManagedBitmap ? imageObject.Image.Bitmap : imageObject.Image.ToBitmap());
                    break;
                case ImageDBImageObjectFormats.FloatMatrix:
                    SaveFloatMatrix(path, imageObject);
                    break;
                case ImageDBImageObjectFormats.LargeFloatMatrix:
                    SaveLargeFloatMatrix(path, imageObject);
                    break;
            }
        }

        /// <summary>
        /// Stores a new version of an image object under the same class and ID.
        /// </summary>
        public void ReplaceImageObject(ImageObjectClass imageClass, int id, ImageDBNewImageObject imageObject)
        {
            // This gives the same result as SaveImageObject, because saving already clears the
            // earlier files.
            SaveImageObject(imageClass, id, imageObject);
        }

        /// <summary>
        /// Null when nothing is stored under the class and ID.
        /// </summary>
        public ImageDBStoredImageObject LoadImageObject(ImageObjectClass imageClass, int id)
        {
            string path = Path.Combine(ImageObjectFolder(imageClass), id.ToString(CultureInfo.InvariantCulture));
            // The XML is checked before the PNG because a float matrix stored as Png8 or Png16
            // also has a .png. That file would otherwise be returned as a plain bitmap without its
            // value range.
            if (File.Exists(path + ".xml"))
            {
                var figures = XDocument.Load(path + ".xml").Root;
                // The root element written by the save methods tells a tiled large float matrix
                // apart from a single float matrix.
                return figures.Name == "LargeFloatMatrix" ? LoadLargeFloatMatrix(path, figures) : LoadFloatMatrix(path, figures);
            }
            if (File.Exists(path + ".png"))
            {
                var bitmap = ReadPng(path + ".png");
                return new ImageDBStoredImageObject(this)
                {
                    Format = ImageDBImageObjectFormats.BitmapSource,
                    Width = bitmap.PixelWidth,
                    Height = bitmap.PixelHeight,
                    Image = new ImageData(bitmap)
                };
            }
            // A leftover .raw or part file with no .xml beside it is not loaded either.
            return null;
        }

        public void DeleteImageObject(ImageObjectClass imageClass, int id)
        {
            // With withFigures set, the XML file is removed too, so nothing is left that
            // LoadImageObject would find.
            foreach (string file in ImageObjectFiles(imageClass, id, true))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// The image files of an object that exist: the image first, then the parts of a large
        /// float matrix in order, then its overview. With part 0 or more only that file, if it
        /// exists.
        /// </summary>
        public List<string> GetImageObjectFilePaths(ImageObjectClass imageClass, int id, int part = -1)
        {
            var files = ImageObjectFiles(imageClass, id, false);
            // The index counts into the ordered list. For an ordinary object, part 0 is its .png
            // or .raw. For a large float matrix, which has no single image file, part n is the
            // file n.raw, and the index after the last part is the overview. An index past the end
            // gives an empty list.
            return part < 0 ? files : files.Skip(part).Take(1).ToList();
        }

        #region Memory mapped files

        internal object RequestMemoryMappedFile(string path)
        {
            // Capacity 0 maps the file at its current length. The handle is returned as an object,
            // and callers pass it back to MapMemoryMappedFileForRead and ReleaseMemoryMappedFile.
            return MemoryMappedFile.CreateFromFile(path, FileMode.Open, null, 0, MemoryMappedFileAccess.Read);
        }

        /// <summary>
        /// Null when the file cannot be mapped.
        /// </summary>
        internal MemoryMappedViewAccessor MapMemoryMappedFileForRead(object handle)
        {
            try
            {
                // Offset 0 and size 0 give a view over the whole mapping. Only an IOException is
                // turned into null; any other exception reaches the caller.
                return ((MemoryMappedFile)handle).CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// The handle must be one returned by RequestMemoryMappedFile, or the cast throws.
        /// </summary>
        internal void ReleaseMemoryMappedFile(object handle)
        {
            ((MemoryMappedFile)handle).Dispose();
        }

        #endregion

        #region Private

        private string ImageObjectFolder(ImageObjectClass imageClass)
        {
            // The enum value is used directly as the array index, which is why the aliases share
            // folders.
            return Path.Combine(RootPath, ImagesFolderName, ImageObjectFolders[(int)imageClass]);
        }

        /// <summary>
        /// The object's files in the order GetImageObjectFilePaths gives, with the XML file last
        /// when withFigures is set.
        /// </summary>
        private List<string> ImageObjectFiles(ImageObjectClass imageClass, int id, bool withFigures)
        {
            string folder = ImageObjectFolder(imageClass);
            if (!Directory.Exists(folder))
            {
                // A class that has never stored anything has no folder, so deleting or listing its
                // objects does nothing.
                return new List<string>();
            }
            string prefix = id.ToString(CultureInfo.InvariantCulture);
            // The pattern is anchored, and the dot after the ID is literal. For ID 42 it accepts
            // 42.png, 42.raw, 42.7.raw, 42.overview.png and 42.xml. It rejects 420.png, which the
            // wildcard below would not return anyway, and names such as 42.bak, which the wildcard
            // does return.
            var name = new Regex("^" + prefix + @"\.(?:(?<image>png|raw)|(?<part>\d+)\.raw|(?<overview>overview\.png)|(?<figures>xml))$", RegexOptions.IgnoreCase);
            return Directory.GetFiles(folder, prefix + ".*")
                .Select(f => new { File = f, Match = name.Match(Path.GetFileName(f)) })
                .Where(f => f.Match.Success && (withFigures || !f.Match.Groups["figures"].Success))
                .OrderBy(f => f.Match.Groups["image"].Success ? 0 : f.Match.Groups["part"].Success ? 1 : f.Match.Groups["overview"].Success ? 2 : 3)
                .ThenBy(f => f.Match.Groups["part"].Success ? int.Parse(f.Match.Groups["part"].Value, CultureInfo.InvariantCulture) : 0)
                .Select(f => f.File)
                .ToList();
        }

        /// <summary>
        /// Copies the files of an image object of another (or this) database to this database
        /// under a new ID.
        /// </summary>
        private void CopyImageObjectFrom(ImageDB source, ImageObjectClass imageClass, int sourceID, int id)
        {
            string folder = ImageObjectFolder(imageClass);
            // Only the leading source ID is cut from each name, and the rest of the name is kept.
            // For source 7 copied to ID 120, 7.3.raw becomes 120.3.raw and 7.xml becomes 120.xml.
            int prefixLength = sourceID.ToString(CultureInfo.InvariantCulture).Length;
            foreach (string file in source.ImageObjectFiles(imageClass, sourceID, true))
            {
                // The folder is created inside the loop, so an object with no files leaves no
                // empty folder behind.
                Directory.CreateDirectory(folder);
                File.Copy(file, Path.Combine(folder, id.ToString(CultureInfo.InvariantCulture) + Path.GetFileName(file).Substring(prefixLength)), true);
            }
        }

        private void SaveFloatMatrix(string path, ImageDBNewImageObject imageObject)
        {
            var method = imageObject.FloatStorageMethod;
            // The stored range is the object's value range clipped to its dynamic range. For Min
            // -3, Max 5 and a dynamic range of -1 to 10, low is -1 and high is 5.
            float low = Math.Max(imageObject.MinValue, imageObject.DynamicRangeMin);
            float high = Math.Min(imageObject.MaxValue, imageObject.DynamicRangeMax);
            // A bitmap-only image is converted to unmanaged floats here, and the finally block
            // disposes only that temporary copy, never the caller's image.
            var image = imageObject.Image.ValidUnmanaged ? imageObject.Image : ImageData.FromBitmapToUnmanaged(imageObject.Image.Bitmap);
            try
            {
                int width = image.Width, height = image.Height;
                var values = new float[width * height];
                for (int y = 0; y < height; y++)
                {
                    // The source rows may be padded, so each row starts at y times the stride in
                    // pixels times 4 bytes. Only width floats per row are copied into the packed
                    // array.
                    Marshal.Copy(IntPtr.Add(image.Data, y * image.DataRowStridePixels * sizeof(float)), values, y * width, width);
                }

                if (method == ImageDBFloatMatrixStorageMethod.Raw)
                {
                    var bytes = new byte[values.Length * sizeof(float)];
                    // The raw file is packed floats in the machine's byte order with no header;
                    // its width and height live only in the XML.
                    Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
                    File.WriteAllBytes(path + ".raw", bytes);
                }
                else
                {
                    int levels = method == ImageDBFloatMatrixStorageMethod.Png8 ? byte.MaxValue : ushort.MaxValue;
                    // The mapping is linear and clamped. With low -1, high 5 and Png8, v = 2 gives
                    // 3/6 = 0.5, times 255 = 127.5, which rounds to 128. Values outside the range
                    // become 0 or the top level. When high is not above low, every pixel becomes
                    // 0.
                    var steps = values.Select(v => high > low ? (int)Math.Round(Math.Min(Math.Max((v - low) / (high - low), 0), 1) * levels) : 0);
                    // The stride is width bytes for Gray8 and twice that for Gray16.
                    WritePng(path + ".png", levels == byte.MaxValue
                        ? BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, steps.Select(s => (byte)s).ToArray(), width)
                        : BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray16, null, steps.Select(s => (ushort)s).ToArray(), width * sizeof(ushort)));
                }

                // Min and Max keep the full value range. Low and High keep the clipped range,
                // which LoadFloatMatrix needs to turn levels back into values.
                new XElement("FloatMatrix",
                    new XAttribute("Method", method),
                    new XAttribute("Width", width),
                    new XAttribute("Height", height),
                    new XAttribute("Min", imageObject.MinValue),
                    new XAttribute("Max", imageObject.MaxValue),
                    new XAttribute("Low", low),
                    new XAttribute("High", high),
                    HistogramElement(imageObject.Histogram)).Save(path + ".xml");
            }
            finally
            {
                if (image != imageObject.Image)
                {
                    image.Dispose();
                }
            }
        }

        private ImageDBStoredImageObject LoadFloatMatrix(string path, XElement figures)
        {
            var method = (ImageDBFloatMatrixStorageMethod)Enum.Parse(typeof(ImageDBFloatMatrixStorageMethod), (string)figures.Attribute("Method"));
            int width = (int)figures.Attribute("Width"), height = (int)figures.Attribute("Height");
            float low = (float)figures.Attribute("Low"), high = (float)figures.Attribute("High");
            var values = new float[width * height];

            if (method == ImageDBFloatMatrixStorageMethod.Raw)
            {
                // The .raw file must hold at least width × height × 4 bytes, or BlockCopy throws.
                Buffer.BlockCopy(File.ReadAllBytes(path + ".raw"), 0, values, 0, values.Length * sizeof(float));
            }
            else
            {
                bool eightBit = method == ImageDBFloatMatrixStorageMethod.Png8;
                // The conversion makes sure the decoded pixels match the 8- or 16-bit buffer that
                // CopyPixels fills below.
                var bitmap = new FormatConvertedBitmap(ReadPng(path + ".png"), eightBit ? PixelFormats.Gray8 : PixelFormats.Gray16, null, 0);
                // Each level is worth (high - low) / levels. With low -1, high 5 and 8 bits, one
                // level is about 0.0235, so level 128 reads back as about 2.01. Values that were
                // clamped when saving come back as low or high.
                float step = (high - low) / (eightBit ? byte.MaxValue : ushort.MaxValue);
                if (eightBit)
                {
                    var steps = new byte[values.Length];
                    bitmap.CopyPixels(steps, width, 0);
                    for (int i = 0; i < values.Length; i++) values[i] = low + steps[i] * step;
                }
                else
                {
                    var steps = new ushort[values.Length];
                    bitmap.CopyPixels(steps, width * sizeof(ushort), 0);
                    for (int i = 0; i < values.Length; i++) values[i] = low + steps[i] * step;
                }
            }

            // The packed copy has a stride of exactly width. The callback handed to ImageData
            // frees this unmanaged block.
            IntPtr data = Marshal.AllocHGlobal(values.Length * sizeof(float));
            Marshal.Copy(values, 0, data, values.Length);
            return new ImageDBStoredImageObject(this)
            {
                Format = ImageDBImageObjectFormats.FloatMatrix,
                Width = width,
                Height = height,
                MinValue = (float)figures.Attribute("Min"),
                MaxValue = (float)figures.Attribute("Max"),
                Histogram = ReadHistogram(figures),
                Image = new ImageData(width, height, data, width, PixelFormats.Gray32Float, () => Marshal.FreeHGlobal(data))
            };
        }

        /// <summary>
        /// The parts are filled one at a time by the object's callback and written as raw floats,
        /// numbered row by row.
        /// </summary>
        private void SaveLargeFloatMatrix(string path, ImageDBNewImageObject imageObject)
        {
            var figures = new XElement("LargeFloatMatrix",
                new XAttribute("Width", imageObject.Width),
                new XAttribute("Height", imageObject.Height),
                new XAttribute("Min", imageObject.MinValue),
                new XAttribute("Max", imageObject.MaxValue),
                HistogramElement(imageObject.Histogram));
            int part = 0;
            // The tiles run row by row and are numbered in that order. For 2500 × 1500 there are 3
            // × 2 = 6 tiles: the top row is 0 to 2 and the bottom row is 3 to 5. Their widths are
            // 1024, 1024 and 452, and their heights are 1024 and 476.
            for (int y = 0; y < imageObject.Height; y += LargeFloatMatrixPartSize)
            {
                for (int x = 0; x < imageObject.Width; x += LargeFloatMatrixPartSize, part++)
                {
                    var rect = new Int32Rect(x, y, Math.Min(LargeFloatMatrixPartSize, imageObject.Width - x), Math.Min(LargeFloatMatrixPartSize, imageObject.Height - y));
                    var bytes = new byte[rect.Width * rect.Height * sizeof(float)];
                    IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
                    try
                    {
                        // The callback fills a packed buffer of rect.Width × rect.Height floats.
                        // The buffer is freed even if the callback throws.
                        imageObject.LargeFloatMatrixGetData(rect, buffer);
                        Marshal.Copy(buffer, bytes, 0, bytes.Length);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buffer);
                    }
                    File.WriteAllBytes(path + "." + part.ToString(CultureInfo.InvariantCulture) + ".raw", bytes);
                    // The Part elements are added in tile order, and LoadLargeFloatMatrix rebuilds
                    // the file names from that order.
                    figures.Add(new XElement("Part", new XAttribute("X", rect.X), new XAttribute("Y", rect.Y),
                        new XAttribute("Width", rect.Width), new XAttribute("Height", rect.Height)));
                }
            }
            if (imageObject.OverviewImage != null)
            {
                WritePng(path + ".overview.png", imageObject.OverviewImage.ValidManagedBitmap ? imageObject.OverviewImage.Bitmap : imageObject.OverviewImage.ToBitmap());
            }
            // The XML is saved last. If writing stops early, LoadImageObject sees no object,
            // because it recognizes a large matrix only by this file.
            figures.Save(path + ".xml");
        }

        private ImageDBStoredImageObject LoadLargeFloatMatrix(string path, XElement figures)
        {
            var stored = new ImageDBStoredImageObject(this)
            {
                Format = ImageDBImageObjectFormats.LargeFloatMatrix,
                Width = (int)figures.Attribute("Width"),
                Height = (int)figures.Attribute("Height"),
                MinValue = (float)figures.Attribute("Min"),
                MaxValue = (float)figures.Attribute("Max"),
                Histogram = ReadHistogram(figures),
                OverviewImage = File.Exists(path + ".overview.png") ? new ImageData(ReadPng(path + ".overview.png")) : null,
                LargeFloatMatrixParts = new List<ImageDBStoredImageObject.LargeFloatMatrixPart>()
            };
            // Only each tile's rectangle and file path are recorded here; no raw data is read.
            int part = 0;
            foreach (var element in figures.Elements("Part"))
            {
                var rect = new Int32Rect((int)element.Attribute("X"), (int)element.Attribute("Y"), (int)element.Attribute("Width"), (int)element.Attribute("Height"));
                stored.LargeFloatMatrixParts.Add(new ImageDBStoredImageObject.LargeFloatMatrixPart(rect, path + "." + (part++).ToString(CultureInfo.InvariantCulture) + ".raw", this));
            }
            return stored;
        }

        private static XElement HistogramElement(uint[] histogram)
        {
            // A null histogram gives a null element, which XElement skips when it is added. No
            // Histogram element is written, and ReadHistogram returns null for it.
            return histogram == null ? null : new XElement("Histogram", string.Join(" ", histogram));
        }

        private static uint[] ReadHistogram(XElement figures)
        {
            var histogram = figures.Element("Histogram");
            // RemoveEmptyEntries makes an empty Histogram element read back as an empty array.
            return histogram == null ? null : ((string)histogram)
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => uint.Parse(v, CultureInfo.InvariantCulture))
                .ToArray();
        }

        private static void WritePng(string path, BitmapSource bitmap)
        {
            // A single-frame PNG is written, and File.Create replaces any existing file.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// The file is read in full and closed, and the bitmap frozen.
        /// </summary>
        private static BitmapSource ReadPng(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                // PreservePixelFormat keeps a stored Gray16 image at 16 bits, so it is not
                // converted to another format when it is read.
                var bitmap = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                bitmap.Freeze();
                return bitmap;
            }
        }

        #endregion
    }
}
