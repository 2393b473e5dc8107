namespace TorriBex.Helpers;

/// <summary>
/// Image formats that ImageProcessor recognises on import.
/// </summary>
public enum ImageFormatType
{
    Unknown,
    Jpeg,
    Png,
    Bmp,
    Tiff,
    Webp,
    Heic,
    Heif,
    Dicom,
    Nifti,
    NiftiGz,
    Nrrd,
    Mha,
    Mhd,
    Raw,
    Cr2,
    Nef,
    Arw
}
