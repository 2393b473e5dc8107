/*
 * Converts medical-format and photo files into PNG copies in an output folder, with optional
 * contrast enhancement. DetectFormat classifies a path by its extension first and by its leading
 * bytes second. ExtractMetadata passes that result to a per-format reader that fills an
 * ImageMetadata, and IsValidImage builds on it. ProcessAndSave and ProcessPhotoAndSave both run
 * ProcessAndSaveInternal, which reads metadata, decodes the file with a format-specific loader
 * into a frozen bitmap, shrinks it, runs ApplyClahe on the enhanced path only, and writes it with
 * SaveAsPng. Most failures become invalid metadata, a null bitmap or the source path being
 * returned, rather than an exception.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FellowOakDicom;
using FellowOakDicom.Imaging;

namespace TorriBex.Helpers;

public static class ImageProcessor
{
    /// <summary>
    /// Upper bounds in pixels for the enhanced path. ProcessAndSaveInternal shrinks an image to fit
    /// inside 2000 by 2500 before ApplyClahe, keeping the aspect ratio and never enlarging it.
    /// </summary>
    public const int CanvasWidth = 2000;
    public const int CanvasHeight = 2500;
    /// <summary>
    /// Bound for both sides on the photo path. A 4000 by 3000 photo becomes 1600 by 1200.
    /// </summary>
    public const int PhotoMaxDimension = 1600;
    /// <summary>
    /// Multiplier on the average bin count of a tile's 256-bin histogram that gives the per-bin cap
    /// in ApplyClahe. Example: a 250 by 250 tile has 62500 pixels, so the cap is (int)(2.0 * 62500
    /// / 256) = 488.
    /// </summary>
    public const double ClipLimit = 2.0;
    /// <summary>
    /// The number of tiles along each side of the image in ApplyClahe.
    /// </summary>
    public const int TileGridSize = 8;

    /// <summary>
    /// Each name maps to one or more alternative leading-byte signatures, and keys are matched
    /// regardless of case.
    /// </summary>
    private static readonly Dictionary<string, byte[][]> _formatSignatures = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Jpeg", new[] { new byte[] { 0xFF, 0xD8, 0xFF } } },
        { "Png", new[] { new byte[] { 0x89, 0x50, 0x4E, 0x47 } } },
        { "Bmp", new[] { new byte[] { 0x42, 0x4D } } },
        { "Tiff", new[] { new byte[] { 0x49, 0x49, 0x2A, 0x00 }, new byte[] { 0x4D, 0x4D, 0x00, 0x2A } } },
        { "Webp", new[] { new byte[] { 0x52, 0x49, 0x46, 0x46 } } },
        { "Heic", new[] { new byte[] { 0x00, 0x00, 0x00, 0x18, 0x66, 0x74, 0x79, 0x70 } } },
        { "Heif", new[] { new byte[] { 0x00, 0x00, 0x00, 0x20, 0x66, 0x74, 0x79, 0x70 } } },
        { "Cr2", new[] { new byte[] { 0x49, 0x49, 0x1A, 0x00 } } },
        { "Nef", new[] { new byte[] { 0x4D, 0x4D, 0x00, 0x2A } } },
        { "Arw", new[] { new byte[] { 0x49, 0x49, 0x2A, 0x00 } } },
        { "Nrrd", new[] { Encoding.ASCII.GetBytes("NRRD") } },
        { "Mhd", new[] { Encoding.ASCII.GetBytes("ObjectType") } },
        { "Mha", new[] { new byte[] { 0x00 } } },
        { "Nifti", new[] { new byte[] { 0x01, 0x00, 0x00, 0x00 }, new byte[] { 0x00, 0x00, 0x00, 0x01 } } },
        { "NiftiGz", new[] { new byte[] { 0x1F, 0x8B } } },
        { "Raw", new[] { new byte[] { 0x00 } } },
    };

    /// <summary>
    /// DetectFormat compares these lists with the lower-cased result of Path.GetExtension, so the
    /// entries must be lowercase and include the leading dot.
    /// </summary>
    private static readonly string[] _dicomExtensions = { ".dcm", ".dicom", ".dic", ".ima" };
    private static readonly string[] _niftiExtensions = { ".nii", ".nii.gz" };
    private static readonly string[] _nrrdExtensions = { ".nrrd", ".nhdr" };
    private static readonly string[] _metaImageExtensions = { ".mha", ".mhd" };
    private static readonly string[] _rawExtensions = { ".raw", ".dat", ".bin" };
    private static readonly string[] _heicExtensions = { ".heic", ".heif", ".hif" };
    private static readonly string[] _rawPhotoExtensions = { ".cr2", ".nef", ".arw", ".orf", ".srw" };

    /// <summary>
    /// Returns Unknown for a missing file. The extension takes precedence over content, and content
    /// is checked only when no extension list matches. The first matching test wins, so the order
    /// of the checks decides ambiguous cases.
    /// </summary>
    public static ImageFormatType DetectFormat(string path)
    {
        if (!File.Exists(path)) return ImageFormatType.Unknown;

        // Lower-casing lets ".DCM" and ".dcm" match the same entry.
        var ext = Path.GetExtension(path).ToLowerInvariant();

        // A file with a DICOM extension is reported as Dicom whatever its bytes hold.
        if (_dicomExtensions.Contains(ext)) return ImageFormatType.Dicom;
        if (ext == ".nii.gz") return ImageFormatType.NiftiGz;
        if (_niftiExtensions.Contains(ext)) return ImageFormatType.Nifti;
        if (_nrrdExtensions.Contains(ext)) return ImageFormatType.Nrrd;
        if (_metaImageExtensions.Contains(ext)) return ImageFormatType.Mha;
        if (_heicExtensions.Contains(ext)) return ImageFormatType.Heic;
        // ".orf" and ".srw" pass this test but match none of the three branches inside. They fall
        // through to the raw-extension test and then to byte sniffing.
        if (_rawPhotoExtensions.Contains(ext))
        {
            if (ext == ".cr2") return ImageFormatType.Cr2;
            if (ext == ".nef") return ImageFormatType.Nef;
            if (ext == ".arw") return ImageFormatType.Arw;
        }
        if (_rawExtensions.Contains(ext)) return ImageFormatType.Raw;

        try
        {
            using var fs = File.OpenRead(path);
            // 132 bytes reach offsets 128 to 131, which the DICOM test below inspects.
            var buffer = new byte[132];
            // A single Read may return fewer bytes than asked for. Bytes past bytesRead stay zero
            // from the array allocation, so tests at offsets 4 to 7 see zeros on a four-byte file.
            var bytesRead = fs.Read(buffer, 0, buffer.Length);

            // Files shorter than four bytes skip every content test and end as Unknown.
            if (bytesRead >= 4)
            {
                // Each test compares the first bytes with a fixed signature, and the first match
                // wins. These start-of-file tests run before the tests at later offsets.
                if (buffer[0] == 0x89 && buffer[1] == 0x50 && buffer[2] == 0x4E && buffer[3] == 0x47)
                    return ImageFormatType.Png;
                if (buffer[0] == 0xFF && buffer[1] == 0xD8 && buffer[2] == 0xFF)
                    return ImageFormatType.Jpeg;
                if (buffer[0] == 0x42 && buffer[1] == 0x4D)
                    return ImageFormatType.Bmp;
                if ((buffer[0] == 0x49 && buffer[1] == 0x49 && buffer[2] == 0x2A && buffer[3] == 0x00) ||
                    (buffer[0] == 0x4D && buffer[1] == 0x4D && buffer[2] == 0x00 && buffer[3] == 0x2A))
                    return ImageFormatType.Tiff;
                if (buffer[0] == 0x52 && buffer[1] == 0x49 && buffer[2] == 0x46 && buffer[3] == 0x46)
                    return ImageFormatType.Webp;
                // This test looks only at bytes 4 to 7, whatever the first four bytes are.
                if (buffer[4] == 0x66 && buffer[5] == 0x74 && buffer[6] == 0x79 && buffer[7] == 0x70)
                    return ImageFormatType.Heic;
                // The marker follows the 128-byte preamble of a DICOM Part 10 file. The length
                // test keeps index 131 inside what was actually read.
                if (bytesRead > 131 && buffer[128] == 0x44 && buffer[129] == 0x49 && buffer[130] == 0x43 && buffer[131] == 0x4D)
                    return ImageFormatType.Dicom;
                if (buffer[0] == 0x1F && buffer[1] == 0x8B)
                    return ImageFormatType.NiftiGz;
                if (buffer[0] == 0x4E && buffer[1] == 0x52 && buffer[2] == 0x52 && buffer[3] == 0x44)
                    return ImageFormatType.Nrrd;
            }
        }
        catch (Exception) { }

        // Reached on short files, on no match, or when opening or reading threw and the empty
        // catch discarded the error.
        return ImageFormatType.Unknown;
    }

    /// <summary>
    /// Returns a populated ImageMetadata with IsValid set, and reports failures through IsValid and
    /// ErrorMessage instead of throwing.
    /// </summary>
    public static ImageMetadata ExtractMetadata(string path)
    {
        var metadata = new ImageMetadata { Extension = Path.GetExtension(path) };

        if (!File.Exists(path))
        {
            metadata.IsValid = false;
            metadata.ErrorMessage = "File not found";
            return metadata;
        }

        try
        {
            // DetectFormat handles its own I/O errors, so this call yields Unknown rather than
            // throwing for an unreadable file.
            metadata.Format = DetectFormat(path);

            switch (metadata.Format)
            {
                case ImageFormatType.Dicom:
                    // Each reader builds and returns its own ImageMetadata, so values set on the
                    // object above are not carried into the result.
                    return ExtractDicomMetadata(path);
                case ImageFormatType.Nifti:
                case ImageFormatType.NiftiGz:
                    return ExtractNiftiMetadata(path);
                case ImageFormatType.Nrrd:
                    return ExtractNrrdMetadata(path);
                case ImageFormatType.Mha:
                case ImageFormatType.Mhd:
                    return ExtractMetaImageMetadata(path);
                case ImageFormatType.Jpeg:
                case ImageFormatType.Png:
                case ImageFormatType.Bmp:
                case ImageFormatType.Tiff:
                case ImageFormatType.Webp:
                case ImageFormatType.Heic:
                case ImageFormatType.Heif:
                case ImageFormatType.Cr2:
                case ImageFormatType.Nef:
                case ImageFormatType.Arw:
                    return ExtractStandardMetadata(path);
                // Raw and Unknown end here, so IsValidImage returns false for them and
                // ProcessAndSaveInternal hands back the source path.
                default:
                    metadata.IsValid = false;
                    metadata.ErrorMessage = "Unsupported format";
                    return metadata;
            }
        }
        catch (Exception ex)
        {
            // Catches any exception that escapes a reader's own try block and keeps its message.
            metadata.IsValid = false;
            metadata.ErrorMessage = ex.Message;
            return metadata;
        }
    }

    /// <summary>
    /// Reads tags through fo-dicom. String values fall back to empty strings. Height, Width and
    /// BitDepth are set only when their tags read as ushort and otherwise keep the values
    /// ImageMetadata starts with.
    /// </summary>
    private static ImageMetadata ExtractDicomMetadata(string path)
    {
        var metadata = new ImageMetadata
        {
            Format = ImageFormatType.Dicom,
            Extension = Path.GetExtension(path),
            IsValid = true
        };

        try
        {
            // Opening a file that is not DICOM, or is damaged, throws here and produces the "DICOM
            // parse error" result.
            var file = DicomFile.Open(path);
            var dataset = file.Dataset;

            metadata.Modality = dataset.GetSingleValueOrDefault(DicomTag.Modality, "");
            metadata.PatientId = dataset.GetSingleValueOrDefault(DicomTag.PatientID, "");
            metadata.StudyDescription = dataset.GetSingleValueOrDefault(DicomTag.StudyDescription, "");

            // DICOM Rows is the pixel height and Columns is the width.
            if (dataset.TryGetSingleValue(DicomTag.Rows, out ushort rows))
                metadata.Height = rows;
            if (dataset.TryGetSingleValue(DicomTag.Columns, out ushort cols))
                metadata.Width = cols;
            if (dataset.TryGetSingleValue(DicomTag.BitsAllocated, out ushort bits))
                metadata.BitDepth = bits;

            // Missing tags are stored as empty strings, so these three keys are always present
            // after a successful parse.
            metadata.Tags["SOPClassUID"] = dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, "");
            metadata.Tags["Manufacturer"] = dataset.GetSingleValueOrDefault(DicomTag.Manufacturer, "");
            metadata.Tags["InstitutionName"] = dataset.GetSingleValueOrDefault(DicomTag.InstitutionName, "");
        }
        catch (Exception ex)
        {
            metadata.IsValid = false;
            metadata.ErrorMessage = "DICOM parse error: " + ex.Message;
        }

        return metadata;
    }

    /// <summary>
    /// Reads the fixed 348-byte NIfTI-1 header, through GZipStream when the path ends in ".gz",
    /// which is a case-sensitive test. The header shorts are read in the machine's byte order.
    /// </summary>
    private static ImageMetadata ExtractNiftiMetadata(string path)
    {
        var metadata = new ImageMetadata
        {
            Format = path.EndsWith(".gz") ? ImageFormatType.NiftiGz : ImageFormatType.Nifti,
            Extension = Path.GetExtension(path),
            IsValid = true
        };

        try
        {
            // The FileStream stays open for the whole method because the GZipStream reads from it.
            using var fs = File.OpenRead(path);
            using Stream stream = path.EndsWith(".gz") ? new GZipStream(fs, CompressionMode.Decompress) : fs;

            var header = new byte[348];
            // A stream shorter than 348 bytes makes ReadExactly throw, which gives the "NIfTI
            // parse error" result.
            stream.ReadExactly(header, 0, 348);

            // dim[0] at byte 40 is the number of dimensions; dim[1] to dim[3] follow it.
            var dim1 = BitConverter.ToInt16(header, 42);
            var dim2 = BitConverter.ToInt16(header, 44);
            var dim3 = BitConverter.ToInt16(header, 46);

            metadata.Width = dim1;
            metadata.Height = dim2;
            // Byte 72 holds bitpix, the bits per voxel.
            metadata.BitDepth = BitConverter.ToInt16(header, 72);

            // The third dimension is recorded only in Tags. For a 256 by 256 by 120 volume, Dim3
            // is "120".
            metadata.Tags["Dim1"] = dim1.ToString();
            metadata.Tags["Dim2"] = dim2.ToString();
            metadata.Tags["Dim3"] = dim3.ToString();
        }
        catch (Exception ex)
        {
            metadata.IsValid = false;
            metadata.ErrorMessage = "NIfTI parse error: " + ex.Message;
        }

        return metadata;
    }

    /// <summary>
    /// Scans at most the first 50 text lines. ReadLines is lazy, so the rest of the file, including
    /// binary data, is not read. Keys must start the line exactly as written. A later line with the
    /// same key overwrites an earlier one.
    /// </summary>
    private static ImageMetadata ExtractNrrdMetadata(string path)
    {
        var metadata = new ImageMetadata
        {
            Format = ImageFormatType.Nrrd,
            Extension = Path.GetExtension(path),
            IsValid = true
        };

        try
        {
            var lines = File.ReadLines(path).Take(50).ToList();
            foreach (var line in lines)
            {
                if (line.StartsWith("sizes:"))
                {
                    // Splitting on single spaces takes the first two sizes. "sizes: 512 512 100"
                    // gives width 512 and height 512. A doubled space yields an empty entry that
                    // int.Parse rejects, which makes the result invalid.
                    var parts = line.Substring(6).Trim().Split(' ');
                    // With a single size, Width and Height keep their start values. IsValid stays
                    // true, but IsValidImage still returns false.
                    if (parts.Length >= 2)
                    {
                        metadata.Width = int.Parse(parts[0]);
                        metadata.Height = int.Parse(parts[1]);
                    }
                }
                else if (line.StartsWith("dimension:"))
                {
                    metadata.Tags["Dimension"] = line.Substring(10).Trim();
                }
                else if (line.StartsWith("type:"))
                {
                    metadata.Tags["Type"] = line.Substring(5).Trim();
                }
            }
        }
        catch (Exception ex)
        {
            metadata.IsValid = false;
            metadata.ErrorMessage = "NRRD parse error: " + ex.Message;
        }

        return metadata;
    }

    /// <summary>
    /// Uses the same line scan as the NRRD reader. The Format is set to Mha whether the file is an
    /// .mha or an .mhd header.
    /// </summary>
    private static ImageMetadata ExtractMetaImageMetadata(string path)
    {
        var metadata = new ImageMetadata
        {
            Format = ImageFormatType.Mha,
            Extension = Path.GetExtension(path),
            IsValid = true
        };

        try
        {
            var lines = File.ReadLines(path).Take(50).ToList();
            foreach (var line in lines)
            {
                // The prefix needs exactly one space before "=", so a line such as "DimSize=512
                // 512" is not matched.
                if (line.StartsWith("DimSize ="))
                {
                    var parts = line.Substring(9).Trim().Split(' ');
                    if (parts.Length >= 2)
                    {
                        metadata.Width = int.Parse(parts[0]);
                        metadata.Height = int.Parse(parts[1]);
                    }
                }
                else if (line.StartsWith("ElementType ="))
                {
                    metadata.Tags["ElementType"] = line.Substring(13).Trim();
                }
            }
        }
        catch (Exception ex)
        {
            metadata.IsValid = false;
            metadata.ErrorMessage = "MetaImage parse error: " + ex.Message;
        }

        return metadata;
    }

    /// <summary>
    /// Decodes the whole image with WPF to read its pixel size, DPI and pixel format. DetectFormat
    /// runs again here to fill Format.
    /// </summary>
    private static ImageMetadata ExtractStandardMetadata(string path)
    {
        var metadata = new ImageMetadata
        {
            Format = DetectFormat(path),
            Extension = Path.GetExtension(path),
            IsValid = true
        };

        try
        {
            using var fs = File.OpenRead(path);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad copies the pixels during EndInit, so disposing fs at the end of the method
            // does not affect the frozen bitmap.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = fs;
            bitmap.EndInit();
            bitmap.Freeze();

            metadata.Width = bitmap.PixelWidth;
            metadata.Height = bitmap.PixelHeight;
            metadata.DpiX = bitmap.DpiX;
            metadata.DpiY = bitmap.DpiY;

            var format = bitmap.Format;
            // BitsPerPixel covers every WPF pixel format. Indexed formats report the size of their
            // index, such as 8 for Indexed8.
            metadata.BitDepth = format.BitsPerPixel;

            if (format == PixelFormats.Bgra32 || format == PixelFormats.Pbgra32)
                metadata.BitDepth = 32;
            else if (format == PixelFormats.Bgr24)
                metadata.BitDepth = 24;
            else if (format == PixelFormats.Gray8)
                metadata.BitDepth = 8;
            else if (format == PixelFormats.Gray16)
                metadata.BitDepth = 16;
        }
        catch (Exception ex)
        {
            // Any decoder failure ends here, including a file for which WPF has no codec.
            metadata.IsValid = false;
            metadata.ErrorMessage = "Standard image parse error: " + ex.Message;
        }

        return metadata;
    }

    /// <summary>
    /// Also requires positive dimensions. An NRRD file without a sizes line is valid metadata but
    /// not a valid image.
    /// </summary>
    public static bool IsValidImage(string path)
    {
        var metadata = ExtractMetadata(path);
        return metadata.IsValid && metadata.Width > 0 && metadata.Height > 0;
    }

    /// <summary>
    /// Cephalogram path: shrinks to at most 2000 by 2500 and applies CLAHE. Returns the new PNG
    /// path, or sourcePath on failure, so callers can tell success by comparing the two.
    /// </summary>
    public static string ProcessAndSave(string sourcePath, string outputFolder)
    {
        return ProcessAndSaveInternal(sourcePath, outputFolder, applyEnhancement: true, isCeph: true);
    }

    /// <summary>
    /// Photo path: shrinks to at most 1600 on each side, without enhancement, and returns the same
    /// way as ProcessAndSave.
    /// </summary>
    public static string ProcessPhotoAndSave(string sourcePath, string outputFolder)
    {
        return ProcessAndSaveInternal(sourcePath, outputFolder, applyEnhancement: false, isCeph: false);
    }

    /// <summary>
    /// Returns sourcePath when the file is missing, when its metadata is invalid, when a loader
    /// returns null, or when anything in the try block throws.
    /// </summary>
    private static string ProcessAndSaveInternal(string sourcePath, string outputFolder, bool applyEnhancement, bool isCeph)
    {
        if (!File.Exists(sourcePath))
            return sourcePath;

        var metadata = ExtractMetadata(sourcePath);
        if (!metadata.IsValid)
            return sourcePath;

        var prefix = isCeph ? "ceph_" : "photo_";
        // "N" formats the Guid as 32 hex digits without hyphens, giving names such as "ceph_" plus
        // 32 digits plus ".png", which are fresh on each call.
        var fileName = $"{prefix}{Guid.NewGuid():N}.png";

        try
        {
            // The destination is built before the folder exists. Any exception from this call
            // reaches the catch below and returns sourcePath.
            var destPath = SecurityHelper.SecurePathCombine(outputFolder, fileName);

            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(outputFolder);

            BitmapSource? processed;

            switch (metadata.Format)
            {
                case ImageFormatType.Dicom:
                    processed = LoadDicomImage(sourcePath);
                    break;
                case ImageFormatType.Nifti:
                case ImageFormatType.NiftiGz:
                    processed = LoadNiftiImage(sourcePath);
                    break;
                case ImageFormatType.Nrrd:
                    processed = LoadNrrdImage(sourcePath);
                    break;
                case ImageFormatType.Mha:
                case ImageFormatType.Mhd:
                    processed = LoadMetaImage(sourcePath);
                    break;
                case ImageFormatType.Heic:
                case ImageFormatType.Heif:
                    processed = LoadHeicImage(sourcePath);
                    break;
                // JPEG, PNG, BMP, TIFF, WebP and camera raw are decoded through WPF, in the same
                // way as in ExtractStandardMetadata.
                default:
                    using (var fs = File.OpenRead(sourcePath))
                    {
                        var bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.StreamSource = fs;
                        bitmap.EndInit();
                        bitmap.Freeze();
                        processed = bitmap;
                    }
                    break;
            }

            // Every loader returns null rather than throwing when decoding fails.
            if (processed == null) return sourcePath;

            BitmapSource result;
            if (applyEnhancement)
            {
                // Shrinking comes first, so ApplyClahe works on at most 2000 by 2500 pixels.
                result = ScaleToMaxDimensions(processed, CanvasWidth, CanvasHeight);
                result = ApplyClahe(result);
            }
            else
            {
                result = ScaleToMaxDimensions(processed, PhotoMaxDimension, PhotoMaxDimension);
            }

            // If writing fails, the catch returns sourcePath instead of destPath.
            SaveAsPng(result, destPath);
            return destPath;
        }
        catch
        {
            return sourcePath;
        }
    }

    /// <summary>
    /// Copies raw PixelData samples into a greyscale Pbgra32 bitmap. Only BitsAllocated of 16 or
    /// less is converted. Above 16, neither branch runs and every output byte stays zero.
    /// </summary>
    private static BitmapSource? LoadDicomImage(string path)
    {
        try
        {
            var file = DicomFile.Open(path);
            var dataset = file.Dataset;

            // Without pixel data, rows or columns, there is no bitmap to build, so the method
            // returns null.
            if (!dataset.TryGetSingleValue(DicomTag.PixelData, out byte[] pixelData))
                return null;

            if (!dataset.TryGetSingleValue(DicomTag.Rows, out ushort rows) ||
                !dataset.TryGetSingleValue(DicomTag.Columns, out ushort cols))
                return null;

            // The defaults assume 8 allocated bits, stored bits equal to allocated bits, and one
            // sample per pixel.
            var bitsAllocated = dataset.GetSingleValueOrDefault(DicomTag.BitsAllocated, (ushort)8);
            var bitsStored = dataset.GetSingleValueOrDefault(DicomTag.BitsStored, bitsAllocated);
            var samplesPerPixel = dataset.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, (ushort)1);
            var photometric = dataset.GetSingleValueOrDefault(DicomTag.PhotometricInterpretation, (ushort)0);

            // Four output bytes per pixel. A 512 by 512 image needs 1,048,576 bytes.
            var rgbaData = new byte[rows * cols * 4];

            // One byte per pixel, read in order and copied into B, G and R with alpha set to 255.
            if (bitsAllocated <= 8)
            {
                for (int i = 0; i < rows * cols; i++)
                {
                    var value = pixelData[i];
                    int rgbaIndex = i * 4;
                    rgbaData[rgbaIndex] = value;
                    rgbaData[rgbaIndex + 1] = value;
                    rgbaData[rgbaIndex + 2] = value;
                    rgbaData[rgbaIndex + 3] = 255;
                }
            }
            else if (bitsAllocated <= 16)
            {
                // Sample values are stretched linearly from the stored range (BitsStored, 12 or 14
                // bits for most detectors) down to 0 to 255; bits above it are not part of the
                // sample. Example: with 12 bits stored, maxVal is 4095 and a sample of 2048 becomes 127.
                int maxVal = (int)Math.Pow(2, bitsStored) - 1;
                for (int i = 0; i < rows * cols; i++)
                {
                    // The mask drops bits above BitsStored before scaling. With 12 bits stored,
                    // the raw value 0xF800 masks to 0x0800, which is 2048, and becomes 127.
                    int value = (int)((BitConverter.ToUInt16(pixelData, i * 2) & maxVal) * 255.0 / maxVal);
                    int rgbaIndex = i * 4;
                    rgbaData[rgbaIndex] = (byte)value;
                    rgbaData[rgbaIndex + 1] = (byte)value;
                    rgbaData[rgbaIndex + 2] = (byte)value;
                    rgbaData[rgbaIndex + 3] = 255;
                }
            }

            // With alpha at 255, equal grey bytes are already valid premultiplied Pbgra32 values.
            // The stride is four bytes times the number of columns.
            var wb = new WriteableBitmap(cols, rows, 96, 96, PixelFormats.Pbgra32, null);
            wb.WritePixels(new Int32Rect(0, 0, cols, rows), rgbaData, cols * 4, 0);
            wb.Freeze();
            return wb;
        }
        catch
        {
            // Any exception, such as pixel data shorter than rows times columns, gives null.
            return null;
        }
    }

    /// <summary>
    /// The first width by height slice starts at vox_offset. Only one-, two- and four-byte
    /// datatypes change the voxel size, and every other code is read as one byte.
    /// </summary>
    private static BitmapSource? LoadNiftiImage(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using Stream stream = path.EndsWith(".gz") ? new GZipStream(fs, CompressionMode.Decompress) : fs;

            var header = new byte[348];
            stream.ReadExactly(header, 0, 348);

            // dim[0] at byte 40 is the number of dimensions; dim[1] and dim[2] are width and height.
            var width = BitConverter.ToInt16(header, 42);
            var height = BitConverter.ToInt16(header, 44);
            // Only the first byte of the two-byte datatype field is read. Codes 2, 4 and 8 give 1,
            // 2 and 4 bytes per voxel.
            var datatype = header[70];
            var bytesPerVoxel = datatype switch { 2 => 1, 4 => 2, 8 => 4, _ => 1 };

            // The voxels start at vox_offset (a float at byte 108, usually 352 in a .nii file),
            // so the extension bytes between the header and it are skipped.
            var voxOffset = (int)BitConverter.ToSingle(header, 108);
            // A GZipStream cannot seek, so the gap is consumed by reading it into a throwaway
            // buffer.
            if (voxOffset > 348)
                stream.ReadExactly(new byte[voxOffset - 348], 0, voxOffset - 348);

            // Only the first slice is read. A 256 by 256 slice with two-byte voxels is 131,072
            // bytes.
            var dataSize = width * height * bytesPerVoxel;
            var data = new byte[dataSize];
            // A file that ends before the slice is complete makes ReadExactly throw, so the method
            // returns null.
            stream.ReadExactly(data, 0, dataSize);

            var rgbaData = new byte[width * height * 4];
            for (int i = 0; i < width * height; i++)
            {
                // Two- and four-byte voxels map the low two bytes, 0 to 65535, onto 0 to 255 in
                // integer maths. Example: 65535 gives 255 and 257 gives 1.
                byte value = bytesPerVoxel == 1 ? data[i] : (byte)(BitConverter.ToUInt16(data, i * bytesPerVoxel) * 255 / 65535);
                int rgbaIndex = i * 4;
                rgbaData[rgbaIndex] = value;
                rgbaData[rgbaIndex + 1] = value;
                rgbaData[rgbaIndex + 2] = value;
                rgbaData[rgbaIndex + 3] = 255;
            }

            var wb = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            wb.WritePixels(new Int32Rect(0, 0, width, height), rgbaData, width * 4, 0);
            wb.Freeze();
            return wb;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Parses the header up to the first blank line and finds the data by counting newline bytes.
    /// It gunzips the data or takes it as is, then reads one byte per pixel whatever the "type"
    /// field says.
    /// </summary>
    private static BitmapSource? LoadNrrdImage(string path)
    {
        try
        {
            // The whole file is read as text, binary part included, but the scan below stops at
            // the blank line.
            var lines = File.ReadAllLines(path);
            var width = 0;
            var height = 0;
            var dataStart = 0;
            var encoding = "raw";

            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    // dataStart counts the header lines plus the blank one. A blank line at index
                    // 6 gives 7, so the data begins after the seventh '\n'.
                    dataStart = i + 1;
                    break;
                }
                if (lines[i].StartsWith("sizes:"))
                {
                    var parts = lines[i].Substring(6).Trim().Split(' ');
                    // No length check is made here. A single size throws IndexOutOfRangeException,
                    // and the method returns null.
                    width = int.Parse(parts[0]);
                    height = int.Parse(parts[1]);
                }
                if (lines[i].StartsWith("encoding:"))
                {
                    encoding = lines[i].Substring(9).Trim();
                }
            }

            var fileBytes = File.ReadAllBytes(path);
            var dataOffset = 0;
            // When the loop ends, dataOffset points just past the dataStart-th '\n' byte, or at
            // the file's end if there are fewer newlines.
            for (int lineCount = 0; lineCount < dataStart && dataOffset < fileBytes.Length; dataOffset++)
            {
                if (fileBytes[dataOffset] == (byte)'\n') lineCount++;
            }

            byte[] data;
            // Only "gzip" and "gz" are decompressed. Any other encoding takes the remaining bytes
            // unchanged.
            if (encoding == "gzip" || encoding == "gz")
            {
                using var fs = File.OpenRead(path);
                // Seeking before wrapping makes decompression begin at the first byte of the gzip
                // data rather than at the text header.
                fs.Seek(dataOffset, SeekOrigin.Begin);
                using var gzip = new GZipStream(fs, CompressionMode.Decompress);
                using var ms = new MemoryStream();
                gzip.CopyTo(ms);
                data = ms.ToArray();
            }
            else
            {
                data = fileBytes.Skip(dataOffset).ToArray();
            }

            var rgbaData = new byte[width * height * 4];
            // The first width times height bytes of data become the pixels. Shorter data throws,
            // and the method returns null.
            for (int i = 0; i < width * height; i++)
            {
                byte value = data[i];
                int rgbaIndex = i * 4;
                rgbaData[rgbaIndex] = value;
                rgbaData[rgbaIndex + 1] = value;
                rgbaData[rgbaIndex + 2] = value;
                rgbaData[rgbaIndex + 3] = 255;
            }

            var wb = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            wb.WritePixels(new Int32Rect(0, 0, width, height), rgbaData, width * 4, 0);
            wb.Freeze();
            return wb;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// With ElementDataFile = LOCAL the pixel bytes follow that header line in the same file.
    /// Otherwise they live in a separate file: when ElementDataFile is absent, a ".raw" file beside
    /// the header is used, and a named file is resolved through SecurePathCombine relative to the
    /// header's folder.
    /// </summary>
    private static BitmapSource? LoadMetaImage(string path)
    {
        try
        {
            var lines = File.ReadAllLines(path);
            var width = 0;
            var height = 0;
            var dataFile = "";
            var binaryData = false;

            foreach (var line in lines)
            {
                // The first two DimSize values are width and height, and a later DimSize line
                // replaces an earlier one.
                if (line.StartsWith("DimSize ="))
                {
                    var parts = line.Substring(9).Trim().Split(' ');
                    width = int.Parse(parts[0]);
                    height = int.Parse(parts[1]);
                }
                if (line.StartsWith("ElementDataFile ="))
                {
                    dataFile = line.Substring(17).Trim();
                }
                if (line.StartsWith("BinaryData ="))
                {
                    binaryData = line.Substring(12).Trim() == "True";
                }
            }

            byte[] data;
            if (dataFile == "LOCAL")
            {
                // ElementDataFile is the last header line. The data starts just after the newline
                // that ends it. Example: as the fifth line, the data starts after the fifth '\n'.
                var headerLines = Array.FindIndex(lines, l => l.StartsWith("ElementDataFile =")) + 1;
                var fileBytes = File.ReadAllBytes(path);
                var dataOffset = 0;
                // Uses the same newline counting as LoadNrrdImage. dataOffset ends just past the
                // header's last '\n'.
                for (int lineCount = 0; lineCount < headerLines && dataOffset < fileBytes.Length; dataOffset++)
                {
                    if (fileBytes[dataOffset] == (byte)'\n') lineCount++;
                }
                data = fileBytes.Skip(dataOffset).ToArray();
            }
            else
            {
                var dataPath = string.IsNullOrEmpty(dataFile)
                    ? Path.ChangeExtension(path, ".raw")
                    : SecurityHelper.SecurePathCombine(Path.GetDirectoryName(path)!, dataFile);
                // A missing data file gives null without throwing.
                if (!File.Exists(dataPath)) return null;

                data = File.ReadAllBytes(dataPath);
            }
            var rgbaData = new byte[width * height * 4];

            // The data.Length bound stops the copy early for short data. Pixels not reached keep
            // all four bytes at zero, so they are transparent black.
            for (int i = 0; i < width * height && i < data.Length; i++)
            {
                byte value = data[i];
                int rgbaIndex = i * 4;
                rgbaData[rgbaIndex] = value;
                rgbaData[rgbaIndex + 1] = value;
                rgbaData[rgbaIndex + 2] = value;
                rgbaData[rgbaIndex + 3] = 255;
            }

            var wb = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            wb.WritePixels(new Int32Rect(0, 0, width, height), rgbaData, width * 4, 0);
            wb.Freeze();
            return wb;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Decoding goes through WPF's imaging codecs, so success depends on a HEIC or HEIF decoder
    /// being installed. Any failure gives null.
    /// </summary>
    private static BitmapSource? LoadHeicImage(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = fs;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scales the source uniformly to fit the canvas and centres it on a black background. Unlike
    /// ScaleToMaxDimensions, it enlarges small images. Example: 1000 by 1000 onto 2000 by 2500
    /// gives scale min(2, 2.5) = 2, an image of 2000 by 2000, and offsets of 0 and 250.
    /// </summary>
    private static BitmapSource FitToCanvas(BitmapSource source, int canvasWidth, int canvasHeight)
    {
        double scaleX = (double)canvasWidth / source.PixelWidth;
        double scaleY = (double)canvasHeight / source.PixelHeight;
        double scale = Math.Min(scaleX, scaleY);

        int newW = (int)(source.PixelWidth * scale);
        int newH = (int)(source.PixelHeight * scale);
        // Integer halving puts any odd leftover pixel on the right or bottom. A 5-pixel gap gives
        // an offset of 2, leaving 3 pixels on the far side.
        int offsetX = (canvasWidth - newW) / 2;
        int offsetY = (canvasHeight - newH) / 2;

        var resized = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        resized.Freeze();

        // At 96 DPI one device-independent unit equals one pixel, so the Rect values below are
        // pixel coordinates.
        var canvas = new RenderTargetBitmap(
            canvasWidth,
            canvasHeight,
            96,
            96,
            PixelFormats.Pbgra32);

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The black fill shows in the bars left around an image whose aspect ratio differs
            // from the canvas.
            var bgBrush = new SolidColorBrush(Color.FromRgb(0, 0, 0));
            dc.DrawRectangle(bgBrush, null, new Rect(0, 0, canvasWidth, canvasHeight));
            dc.DrawImage(resized, new Rect(offsetX, offsetY, newW, newH));
        }

        canvas.Render(visual);
        canvas.Freeze();
        return canvas;
    }

    /// <summary>
    /// Returns the source unchanged when it already fits, so this method only ever shrinks.
    /// </summary>
    private static BitmapSource ScaleToMaxDimensions(BitmapSource source, int maxWidth, int maxHeight)
    {
        if (source.PixelWidth <= maxWidth && source.PixelHeight <= maxHeight)
            return source;

        // The tighter of the two ratios wins. A 3000 by 3000 image with bounds 2000 by 2500 gets
        // min(0.667, 0.833) = 0.667 and becomes 2000 by 2000.
        double scale = Math.Min((double)maxWidth / source.PixelWidth, (double)maxHeight / source.PixelHeight);
        var resized = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        resized.Freeze();
        return resized;
    }

    /// <summary>
    /// Contrast-limited adaptive histogram equalisation on luminance. The image is split into an 8
    /// by 8 grid, each tile gets a clipped-histogram lookup table, and each pixel blends four
    /// tables by its position. The colour channels are then rescaled by the ratio of new grey to
    /// old grey, and alpha bytes pass through unchanged.
    /// </summary>
    private static BitmapSource ApplyClahe(BitmapSource source)
    {
        int width = source.PixelWidth;
        int height = source.PixelHeight;
        int channels = 4;
        int stride = width * channels;

        // The pixels are copied as four bytes each in B, G, R, A order. Decoders hand over their
        // own format (8-bit grey X-rays among them), so the source is converted to Bgra32 first.
        var inputData = new byte[height * stride];
        new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0).CopyPixels(inputData, stride, 0);

        var grayPixels = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * channels;
                // Rec. 601 luma weights. In BGRA order, index i+2 is red, i+1 is green and i is
                // blue.
                grayPixels[y * width + x] = (byte)(inputData[i + 2] * 0.299 + inputData[i + 1] * 0.587 + inputData[i] * 0.114);
            }
        }

        // Integer division sets the tile size. Up to 7 edge columns or rows fall outside every
        // tile histogram. Example: width 1003 gives tiles 125 wide, so columns 1000 to 1002 are
        // not counted.
        int tileW = width / TileGridSize;
        int tileH = height / TileGridSize;
        // One 256-entry lookup table for each of the 64 tiles.
        var tileLuts = new byte[TileGridSize, TileGridSize, 256];

        for (int tileY = 0; tileY < TileGridSize; tileY++)
        {
            for (int tileX = 0; tileX < TileGridSize; tileX++)
            {
                int startX = tileX * tileW;
                int startY = tileY * tileH;
                int endX = Math.Min(startX + tileW, width);
                int endY = Math.Min(startY + tileH, height);

                int[] hist = new int[256];
                int pixelCount = 0;

                for (int y = startY; y < endY; y++)
                {
                    for (int x = startX; x < endX; x++)
                    {
                        hist[grayPixels[y * width + x]]++;
                        pixelCount++;
                    }
                }

                // The cap scales with the tile's own pixel count. A 250 by 312 tile of 78000
                // pixels gets (int)(2.0 * 78000 / 256) = 609.
                int clipLimit = (int)(ClipLimit * pixelCount / 256.0);
                int excess = 0;
                for (int i = 0; i < 256; i++)
                {
                    if (hist[i] > clipLimit)
                        excess += hist[i] - clipLimit;
                }

                // The clipped excess is spread evenly, and the remainder adds one each to the
                // lowest bins. An excess of 1000 gives 3 to every bin and one more to bins 0 to
                // 231, so the total still equals pixelCount.
                int bonus = excess / 256;
                int rem = excess % 256;
                for (int i = 0; i < 256; i++)
                {
                    if (hist[i] > clipLimit) hist[i] = clipLimit;
                    hist[i] += bonus;
                    if (i < rem) hist[i]++;
                }

                // cdf[i] counts the tile's pixels at grey i or darker, after clipping and
                // redistribution.
                int[] cdf = new int[256];
                cdf[0] = hist[0];
                for (int i = 1; i < 256; i++) cdf[i] = cdf[i - 1] + hist[i];
                int cdfTotal = cdf[255];

                for (int i = 0; i < 256; i++)
                {
                    // Grey i maps to the fraction of the tile at or below it, scaled to 255. A cdf
                    // at half the total gives 127.
                    tileLuts[tileY, tileX, i] = (byte)((cdf[i] * 255) / cdfTotal);
                }
            }
        }

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // The pixel's tile is chosen by proportion. The neighbour to the right and below
                // is clamped to the last tile, so pixels in the last row and column blend a tile
                // with itself.
                int ctxX = x * TileGridSize / width;
                int ctxY = y * TileGridSize / height;
                ctxX = Math.Min(ctxX, TileGridSize - 1);
                ctxY = Math.Min(ctxY, TileGridSize - 1);

                int ctx2X = Math.Min(ctxX + 1, TileGridSize - 1);
                int ctx2Y = Math.Min(ctxY + 1, TileGridSize - 1);

                // dx is the pixel's position within its tile band, from 0 to under 1. With width
                // 2000 and x = 300, 2400 % 2000 = 400 gives dx = 0.2 and ctxX = 1.
                double dx = (double)(x * TileGridSize % width) / width;
                double dy = (double)(y * TileGridSize % height) / height;

                byte v00 = tileLuts[ctxY, ctxX, grayPixels[y * width + x]];
                byte v01 = tileLuts[ctxY, ctx2X, grayPixels[y * width + x]];
                byte v10 = tileLuts[ctx2Y, ctxX, grayPixels[y * width + x]];
                byte v11 = tileLuts[ctx2Y, ctx2X, grayPixels[y * width + x]];

                // The blend runs across first, then down. With v00 = 100, v01 = 200 and dx = 0.2,
                // top is 120.
                double top = v00 + (v01 - v00) * dx;
                double bottom = v10 + (v11 - v10) * dx;
                byte newVal = (byte)(top + (bottom - top) * dy);

                int outI = (y * width + x) * channels;
                // Double division does not throw. An old grey of 0 gives infinity or NaN, and the
                // test below sends those pixels to the flat-grey branch.
                double ratio = (double)newVal / grayPixels[y * width + x];

                // Scaling B, G and R by the same ratio keeps the colour's hue. Grey 50 becoming
                // 100 gives a ratio of 2, so (40, 60, 30) becomes (80, 120, 60), with each channel
                // capped at 255. Black pixels and ratios of 3 or more get the plain grey value
                // instead.
                if (grayPixels[y * width + x] > 0 && ratio < 3.0)
                {
                    inputData[outI] = (byte)Math.Min(255, inputData[outI] * ratio);
                    inputData[outI + 1] = (byte)Math.Min(255, inputData[outI + 1] * ratio);
                    inputData[outI + 2] = (byte)Math.Min(255, inputData[outI + 2] * ratio);
                }
                else
                {
                    inputData[outI] = newVal;
                    inputData[outI + 1] = newVal;
                    inputData[outI + 2] = newVal;
                }
            }
        }

        // The alpha bytes at offset 3 still hold the values from the Bgra32 conversion.
        var wb = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
        wb.WritePixels(new Int32Rect(0, 0, width, height), inputData, stride, 0);
        wb.Freeze();
        return wb;
    }

    /// <summary>
    /// Writes a single-frame PNG. The stream is closed when the method returns, after encoder.Save
    /// has finished writing.
    /// </summary>
    private static void SaveAsPng(BitmapSource source, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var fs = File.OpenWrite(path);
        encoder.Save(fs);
    }
}
