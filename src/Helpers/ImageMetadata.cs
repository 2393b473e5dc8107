using System.Collections.Generic;

namespace TorriBex.Helpers;

/// <summary>
/// Metadata extracted from a medical image file during validation/import.
/// </summary>
public class ImageMetadata
{
    /// <summary>
    /// The Extension is kept separately from Format so the original file suffix is preserved.
    /// </summary>
    public ImageFormatType Format { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// DPI and bit depth are stored as read from the file header.
    /// </summary>
    public int BitDepth { get; set; }
    public double DpiX { get; set; }
    public double DpiY { get; set; }
    public string Extension { get; set; } = "";

    // ---- DICOM-specific fields (empty for non-DICOM formats) ----
    public string Modality { get; set; } = "";
    public string PatientId { get; set; } = "";
    public string StudyDescription { get; set; } = "";

    /// <summary>All DICOM tags parsed from the file (tag name → display value).</summary>
    public Dictionary<string, string> Tags { get; set; } = new();

    /// <summary>
    /// When IsValid is false, ErrorMessage carries the reason and the other fields may be unset.
    /// </summary>
    public bool IsValid { get; set; }
    public string ErrorMessage { get; set; } = "";
}
