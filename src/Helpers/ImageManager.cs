using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorriBex.Helpers;

/// <summary>
/// Handles image rendering, zoom & tilt transform logic,
/// and bitmap lifecycle to prevent memory leaks.
/// </summary>
public class ImageManager
{
    private BitmapImage? _currentBitmap;

    /// <summary>
    /// Returns a frozen bitmap or null. Load errors are caught, and the converted copy is tried
    /// next.
    /// </summary>
    public static BitmapImage? SafeLoadForPreview(string path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

        try
        {
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open. Freeze
            // lets the bitmap be used from other threads.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(path);
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch
        {
            try
            {
                string cacheDir = SecurityHelper.SecurePathCombine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriBex", "PreviewCache");
                Directory.CreateDirectory(cacheDir);
                // The fallback converts the source into the preview cache folder and loads that
                // output instead.
                string? jpegPath = ImageProcessor.ProcessAndSave(path, cacheDir);
                // Retrying the same path would repeat the failure that led here, so it is skipped.
                if (jpegPath != path)
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(jpegPath);
                    bi.EndInit();
                    bi.Freeze();
                    return bi;
                }
            }
            catch { }

            // Both attempts failed; callers must handle null.
            return null;
        }
    }

    /// <summary>
    /// Loads and decodes an image from disk, disposing the old one properly.
    /// </summary>
    public BitmapImage? LoadImage(string path)
    {
        // Unlike SafeLoadForPreview, decode errors after this check propagate to the caller.
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;

        // The previous bitmap is released before decoding, even if the new load then throws.
        ClearCurrent();

        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.CreateOptions = BitmapCreateOptions.None;
        bi.UriSource = new Uri(path);
        bi.EndInit();
        bi.Freeze();
        _currentBitmap = bi;

        return bi;
    }

    /// <summary>
    /// Releases the current bitmap resources.
    /// </summary>
    public void ClearCurrent()
    {
        if (_currentBitmap != null)
        {
            try
            {
                // BitmapImage holds a lazy stream when not fully loaded
                var stream = _currentBitmap.StreamSource;
                // The field is cleared before disposing, so a throwing Dispose still leaves no
                // reference held.
                _currentBitmap = null;
                stream?.Dispose();
            }
            catch (Exception)
            {
                // Safe cleanup
            }
        }
    }

    // =================================================================
    // Viewport Transform Computations
    // =================================================================

    /// <summary>
    /// Computes the fit-to-container scale for the image.
    /// </summary>
    public static double CalculateFitScale(double imageWidth, double imageHeight, double containerWidth, double containerHeight)
    {
        // Any non-positive dimension gives a neutral scale of 1 instead of dividing by zero or
        // going negative.
        if (imageWidth <= 0 || imageHeight <= 0 || containerWidth <= 0 || containerHeight <= 0) return 1.0;
        
        double scaleX = containerWidth / imageWidth;
        double scaleY = containerHeight / imageHeight;
        // The smaller ratio keeps the whole image visible. Example: 2000×1000 in 800×600 gives
        // min(0.4, 0.6) = 0.4.
        return Math.Min(scaleX, scaleY);
    }

    /// <summary>
    /// Computes centering offsets for the image within the container.
    /// </summary>
    public static (double offsetX, double offsetY) CalculateCenteringOffset(double imageWidth, double imageHeight, double scale, double containerWidth, double containerHeight)
    {
        double scaledW = imageWidth * scale;
        double scaledH = imageHeight * scale;
        // Offsets turn negative when the scaled image is larger than the container on that axis.
        double offsetX = (containerWidth - scaledW) / 2.0;
        double offsetY = (containerHeight - scaledH) / 2.0;
        return (offsetX, offsetY);
    }

    /// <summary>
    /// Creates a transformation group for rendering the image and overlay.
    /// Order: 1) Center & Tilt 2) Scale (fit + zoom) 3) Translate to container & panning
    /// </summary>
    public static TransformGroup CreateDisplayTransform(
        double fitScale,
        double zoomScale,
        double offsetX,
        double offsetY,
        double tiltAngle,
        double centerX,
        double centerY)
    {
        // Children apply in order, so the rotation centre must be in unscaled image coordinates.
        var group = new TransformGroup();

        // 1. Tilt Rotation around image center
        if (Math.Abs(tiltAngle) > 0.01)
        {
            group.Children.Add(new RotateTransform(tiltAngle, centerX, centerY));
        }

        // 2. Scaling (Combined Fit + Zoom Scale)
        group.Children.Add(new ScaleTransform(fitScale * zoomScale, fitScale * zoomScale));

        // 3. Translation for centering and panning
        group.Children.Add(new TranslateTransform(offsetX, offsetY));

        return group;
    }
}
