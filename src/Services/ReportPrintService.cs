/*
 * Prints or exports a WPF element as a stack of page images. The element is temporarily set to a
 * page width, laid out at its full height, rendered once into a single bitmap and then cut into
 * page-height slices. PrintReportPages sends each slice to the printer as its own visual, while
 * ExportToPdfDirect encodes the slices as PNG and places one per A4 page in a QuestPDF document.
 * Both paths record layout state through PrintElementState before changing anything. In a finally
 * block they clear the DataGrid and TextBox heights and then restore that state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;

namespace TorriBex.Services;

/// <summary>
/// Print/export using rendered bitmaps.
/// </summary>
public static partial class ReportPrintService
{
    private const double A4WidthInches = 8.27;
    private const double A4HeightInches = 11.69;
    private const double ScreenDpi = 96.0;
    /// <summary>
    /// Rendering at PrintDpi instead of ScreenDpi scales bitmaps by 150 / 96 = 1.5625. A 794 DIP
    /// width, for example, becomes ceil(1240.6) = 1241 pixels.
    /// </summary>
    private const double PrintDpi = 150.0;
    /// <summary>
    /// Upper bound on the rendered bitmap height in pixels. Taller content is rendered at a smaller
    /// scale instead of being cut off.
    /// </summary>
    private const int MaxBitmapPixels = 16000;

    /// <summary>
    /// Shows the print dialog, preset to A4 portrait where the ticket accepts it. It prints only
    /// when the user confirms and returns false on cancel.
    /// </summary>
    public static bool PrintReport(FrameworkElement printRoot, Window? owner = null)
    {
        var dlg = new PrintDialog();
        try
        {
            var ticket = dlg.PrintTicket ?? new System.Printing.PrintTicket();
            ticket.PageMediaSize = new System.Printing.PageMediaSize(System.Printing.PageMediaSizeName.ISOA4);
            ticket.PageOrientation = System.Printing.PageOrientation.Portrait;
            dlg.PrintTicket = ticket;
        }
        catch (Exception)
        {
            // A4 ticket not critical — printer default page size still respects printable area width.
        }

        if (dlg.ShowDialog() != true)
            return false;

        PrintReportPages(dlg, printRoot);
        return true;
    }

    /// <summary>
    /// Lays the element out at the printer's printable width, renders it and prints it page by
    /// page. Capture must run before any change so that Restore has the earlier values.
    /// </summary>
    public static void PrintReportPages(PrintDialog dialog, FrameworkElement printRoot)
    {
        double contentWidth = GetContentWidth(dialog);
        var state = PrintElementState.Capture(printRoot);
        try
        {
            state.ApplyForPrint(contentWidth);
            PrepareExpandableControls(printRoot, state);
            // Flow is forced to left-to-right for printing; the state keeps each element's own
            // flow value so that Restore puts it back.
            ApplyFlowDirectionLeftToRight(printRoot, state);

            // Measuring with infinite height yields the full content height. The UpdateLayout
            // calls around it let the width, margin, height and flow changes take effect before
            // measuring and rendering.
            printRoot.UpdateLayout();
            printRoot.Measure(new Size(contentWidth, double.PositiveInfinity));
            double contentHeight = Math.Max(1, printRoot.DesiredSize.Height);
            printRoot.Arrange(new Rect(0, 0, contentWidth, contentHeight));
            printRoot.UpdateLayout();
            if (VisualTreeHelper.GetParent(printRoot) is FrameworkElement parent)
                parent.UpdateLayout();

            double renderScale = PrintDpi / ScreenDpi;
            int pixelWidth = ClampBitmapSize((int)Math.Ceiling(contentWidth * renderScale));
            int pixelHeight = ClampBitmapSize((int)Math.Ceiling(contentHeight * renderScale));
            // When the scaled height exceeds MaxBitmapPixels, the scale is lowered so the height
            // fits exactly. For example, 12000 DIP gives 18750 px, so the scale becomes 16000 /
            // 12000 ≈ 1.333 and the width shrinks to match.
            if (pixelHeight > MaxBitmapPixels)
            {
                renderScale = MaxBitmapPixels / contentHeight;
                pixelWidth = ClampBitmapSize((int)Math.Ceiling(contentWidth * renderScale));
                pixelHeight = MaxBitmapPixels;
            }

            // The dpi follows the render scale (pixels = DIP × dpi / 96), so reduced-scale content
            // still fits the bitmap whole.
            var fullBitmap = new RenderTargetBitmap(
                pixelWidth,
                pixelHeight,
                ScreenDpi * renderScale,
                ScreenDpi * renderScale,
                PixelFormats.Pbgra32);
            fullBitmap.Render(printRoot);

            // The final scale is passed on so the slicer works in the same pixel units as the
            // bitmap.
            PrintBitmapPages(dialog, fullBitmap, contentHeight, renderScale);
        }
        finally
        {
            // Heights are cleared before state.Restore, so the explicit heights saved in the
            // state's local-value list are set back afterwards and win.
            RestoreExpandableControls(printRoot);
            state.Restore();
        }
    }

    /// <summary>
    /// Saves the rendered element as a PDF at a path the user picks, then opens the file. Unlike
    /// printing, flow direction is not forced to left-to-right; a right-to-left root is drawn
    /// through a horizontal mirror transform instead. A cancelled dialog returns before any layout
    /// change.
    /// </summary>
    public static void ExportToPdfDirect(FrameworkElement printRoot)
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        QuestPDF.Settings.UseSystemFonts = true;
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF Document (*.pdf)|*.pdf",
            FileName = "ElvavoReport.pdf",
            Title = "حفظ التقرير (Save Report)"
        };

        if (dialog.ShowDialog() != true) return;

        // Fixed layout width in DIPs, close to A4WidthInches × ScreenDpi = 793.92.
        double contentWidth = 794.0;
        var state = PrintElementState.Capture(printRoot);
        try
        {
            state.ApplyForPrint(contentWidth);
            PrepareExpandableControls(printRoot, state);

            printRoot.UpdateLayout();
            printRoot.Measure(new Size(contentWidth, double.PositiveInfinity));
            double contentHeight = Math.Max(1, printRoot.DesiredSize.Height);
            printRoot.Arrange(new Rect(0, 0, contentWidth, contentHeight));
            printRoot.UpdateLayout();
            if (VisualTreeHelper.GetParent(printRoot) is FrameworkElement parent)
                parent.UpdateLayout();

            double renderScale = PrintDpi / ScreenDpi;
            int pixelWidth = ClampBitmapSize((int)Math.Ceiling(contentWidth * renderScale));
            int pixelHeight = ClampBitmapSize((int)Math.Ceiling(contentHeight * renderScale));
            if (pixelHeight > MaxBitmapPixels)
            {
                renderScale = MaxBitmapPixels / contentHeight;
                pixelWidth = ClampBitmapSize((int)Math.Ceiling(contentWidth * renderScale));
                pixelHeight = MaxBitmapPixels;
            }

            // At 96 dpi one DIP of the visual below is one pixel, so it is drawn in pixel units.
            var fullBitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, ScreenDpi, ScreenDpi, PixelFormats.Pbgra32);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The mirror flips around the bitmap's horizontal centre, pixelWidth / 2, so the
                // flipped image stays inside the bitmap.
                if (printRoot.FlowDirection == FlowDirection.RightToLeft)
                    dc.PushTransform(new ScaleTransform(-1, 1, pixelWidth / 2.0, 0));
                
                // Fills a white background under the image, since a new Pbgra32 render target
                // starts transparent.
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pixelWidth, pixelHeight));
                
                // Render original visual into a temporary bitmap, its dpi following the render scale
                var tempBitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, ScreenDpi * renderScale, ScreenDpi * renderScale, PixelFormats.Pbgra32);
                tempBitmap.Render(printRoot);
                // The temporary bitmap has the same pixel size as fullBitmap, so drawing it into a
                // pixelWidth × pixelHeight rect at 96 dpi copies it pixel for pixel.
                dc.DrawImage(tempBitmap, new Rect(0, 0, pixelWidth, pixelHeight));
            }
            fullBitmap.Render(visual);

            // Page height in bitmap pixels comes from the A4 height and the render scale: 11.69 ×
            // 96 × 1.5625 ≈ 1753.5 px. 2000 DIP of content is 3125 px, which gives ceil(3125 /
            // 1753.5) = 2 pages.
            double pageHeightPx = A4HeightInches * ScreenDpi * renderScale;
            int pageCount = Math.Max(1, (int)Math.Ceiling(contentHeight * renderScale / pageHeightPx));
            var pageImages = new List<byte[]>();
            for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                double offsetPx = pageIndex * pageHeightPx;
                // The last slice is only the remainder, here 3125 − 1753.5 = 1371.5 px. The break
                // stops on a slice of zero or less.
                double sliceHeightPx = Math.Min(pageHeightPx, contentHeight * renderScale - offsetPx);
                if (sliceHeightPx <= 0) break;

                int offsetYInt = (int)Math.Floor(offsetPx);
                int sliceHeightInt = Math.Max(1, (int)Math.Ceiling(sliceHeightPx));
                // Flooring the offset and rounding the height up can reach past the bitmap's
                // bottom edge. The slice is trimmed to that edge so the CroppedBitmap rect stays
                // inside the bitmap.
                if (offsetYInt + sliceHeightInt > fullBitmap.PixelHeight)
                {
                    sliceHeightInt = fullBitmap.PixelHeight - offsetYInt;
                }

                var slice = new CroppedBitmap(fullBitmap, new Int32Rect(
                    0,
                    offsetYInt,
                    fullBitmap.PixelWidth,
                    sliceHeightInt));

                using var ms = new MemoryStream();
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(slice));
                encoder.Save(ms);
                pageImages.Add(ms.ToArray());
            }

            // Each PNG becomes the content of one zero-margin white A4 page, in slice order.
            Document.Create(container =>
            {
                foreach (var imgData in pageImages)
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.Margin(0);
                        page.PageColor(QuestPDF.Helpers.Colors.White);
                        page.Content().Image(imgData);
                    });
                }
            }).GeneratePdf(dialog.FileName);

            // Opens the saved file with whatever program the shell associates with it.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = dialog.FileName,
                UseShellExecute = true
            });
        }
        finally
        {
            RestoreExpandableControls(printRoot);
            state.Restore();
        }
    }

    /// <summary>
    /// Sends one PrintVisual call per slice. Slices are one printable page height times scale, and
    /// each is drawn back in DIPs. With a page height of 1056 DIP and a scale of 1.5625, a slice is
    /// 1650 px, and 2500 DIP of content (3906.25 px) makes ceil(3906.25 / 1650) = 3 calls.
    /// </summary>
    private static void PrintBitmapPages(
        PrintDialog dialog,
        RenderTargetBitmap fullBitmap,
        double contentHeight,
        double scale)
    {
        double pageWidthDip = GetPageWidthDip(dialog);
        double pageHeightDip = GetPageHeightDip(dialog);
        double sliceHeightPx = pageHeightDip * scale;
        int pageCount = Math.Max(1, (int)Math.Ceiling(contentHeight * scale / sliceHeightPx));

        for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
        {
            double offsetPx = pageIndex * sliceHeightPx;
            int offsetYInt = (int)Math.Floor(offsetPx);
            double sliceHeightPxD = Math.Min(sliceHeightPx, contentHeight * scale - offsetPx);
            if (sliceHeightPxD <= 0) break;
            int sliceHeightInt = Math.Max(1, (int)Math.Ceiling(sliceHeightPxD));
            if (offsetYInt + sliceHeightInt > fullBitmap.PixelHeight)
            {
                sliceHeightInt = fullBitmap.PixelHeight - offsetYInt;
            }
            var slice = new CroppedBitmap(fullBitmap, new Int32Rect(
                0,
                offsetYInt,
                fullBitmap.PixelWidth,
                sliceHeightInt));

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, pageWidthDip, pageHeightDip));
                // The slice is stretched to the page width, which matches the bitmap because the
                // content was laid out at the printable width. Its height is converted back to
                // DIPs, so a short last page keeps its proportions.
                dc.DrawImage(slice, new Rect(0, 0, pageWidthDip, sliceHeightPxD / scale));
            }

            dialog.PrintVisual(visual, $"Elvavo Report - Page {pageIndex + 1}/{pageCount}");
        }
    }

    /// <summary>
    /// Returns the printable width from the dialog, or the A4 width at 96 DIP per inch (about 794)
    /// when the dialog reports 1 or less.
    /// </summary>
    private static double GetContentWidth(PrintDialog dialog)
    {
        double printable = dialog.PrintableAreaWidth;
        return printable > 1 ? printable : A4WidthInches * ScreenDpi;
    }

    private static double GetPageWidthDip(PrintDialog dialog)
    {
        double printable = dialog.PrintableAreaWidth;
        return printable > 1 ? printable : A4WidthInches * ScreenDpi;
    }

    /// <summary>
    /// Applies the same fallback rule to height, giving about 1122 DIPs for A4.
    /// </summary>
    private static double GetPageHeightDip(PrintDialog dialog)
    {
        double printable = dialog.PrintableAreaHeight;
        return printable > 1 ? printable : A4HeightInches * ScreenDpi;
    }

    /// <summary>
    /// Keeps bitmap dimensions at 1 or more, since RenderTargetBitmap needs positive sizes.
    /// </summary>
    private static int ClampBitmapSize(int value) => Math.Max(1, value);

    /// <summary>
    /// Walks the visual tree and sets each DataGrid and TextBox to the height it asks for when
    /// measured with unlimited height. Each old local Height is saved first. The measuring width
    /// falls back to 698 when ActualWidth is 1 or less. A DataGrid is resized only when its desired
    /// height is positive. A TextBox gets at least its MinHeight, then is capped at 300.
    /// </summary>
    private static void PrepareExpandableControls(DependencyObject root, PrintElementState state)
    {
        if (root is DataGrid dg)
        {
            state.SaveLocalValue(dg, FrameworkElement.HeightProperty);
            dg.UpdateLayout();
            double w = dg.ActualWidth > 1 ? dg.ActualWidth : 698;
            dg.Measure(new Size(w, double.PositiveInfinity));
            if (dg.DesiredSize.Height > 0)
                dg.Height = dg.DesiredSize.Height;
        }

        if (root is TextBox tb)
        {
            double w2 = tb.ActualWidth > 1 ? tb.ActualWidth : 698;
            tb.Measure(new Size(w2, double.PositiveInfinity));
            double desired = Math.Max(tb.MinHeight, tb.DesiredSize.Height);
            state.SaveLocalValue(tb, FrameworkElement.HeightProperty);
            tb.Height = Math.Min(desired, 300);
        }

        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
            PrepareExpandableControls(VisualTreeHelper.GetChild(root, i), state);
    }

    private static void RestoreExpandableControls(DependencyObject root)
    {
        if (root is DataGrid dg)
        {
            // Clearing the value, rather than setting a number, returns the Height property to its
            // style or default value; an explicit height it had is put back by the print state.
            dg.ClearValue(FrameworkElement.HeightProperty);
        }
        if (root is TextBox tb)
        {
            tb.ClearValue(FrameworkElement.HeightProperty);
        }
        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
            RestoreExpandableControls(VisualTreeHelper.GetChild(root, i));
    }

    /// <summary>
    /// Sets every FrameworkElement in the tree to left-to-right, saving its local FlowDirection
    /// first. Elements that only inherited their flow record UnsetValue, so Restore clears them
    /// back to inherited.
    /// </summary>
    private static void ApplyFlowDirectionLeftToRight(DependencyObject root, PrintElementState state)
    {
        if (root is FrameworkElement fe)
        {
            state.SaveLocalValue(fe, FrameworkElement.FlowDirectionProperty);
            fe.FlowDirection = FlowDirection.LeftToRight;
        }

        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < childCount; i++)
            ApplyFlowDirectionLeftToRight(VisualTreeHelper.GetChild(root, i), state);
    }

    /// <summary>
    /// Walks up the visual parents and returns the nearest one of type T, or null when there is
    /// none.
    /// </summary>
    private static T? FindAncestor<T>(DependencyObject child) where T : DependencyObject
    {
        for (var parent = VisualTreeHelper.GetParent(child); parent != null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is T match)
                return match;
        }
        return null;
    }

    private sealed partial class PrintElementState
    {
        /// <summary>
        /// Layout values of the printed element and of its nearest ScrollViewer ancestor, read once
        /// at capture and written back by Restore.
        /// </summary>
        private readonly FrameworkElement _element;
        private readonly System.Windows.FlowDirection _flow;
        private readonly double _width;
        private readonly Thickness _margin;
        private readonly ScrollViewer? _scrollViewer;
        private readonly double? _scrollHeight;
        private readonly ScrollBarVisibility _verticalScroll;
        private readonly ScrollBarVisibility _horizontalScroll;
        // Local values replaced for printing (flow, heights); UnsetValue marks a property without one.
        private readonly List<(DependencyObject Target, DependencyProperty Property, object Value)> _localValues = new();

        /// <summary>
        /// Reads all values before any print change. Width is NaN when no width is set, and Restore
        /// then clears the property instead of setting a number.
        /// </summary>
        private PrintElementState(FrameworkElement element)
        {
            _element = element;
            _flow = element.FlowDirection;
            _width = element.Width;
            _margin = element.Margin;
            _scrollViewer = FindAncestor<ScrollViewer>(element);
            if (_scrollViewer != null)
            {
                // The ScrollViewer's Height is likewise NaN when unset, while a null _scrollHeight
                // means there was no ScrollViewer ancestor.
                _scrollHeight = _scrollViewer.Height;
                _verticalScroll = _scrollViewer.VerticalScrollBarVisibility;
                _horizontalScroll = _scrollViewer.HorizontalScrollBarVisibility;
            }
        }

        public static PrintElementState Capture(FrameworkElement element) => new(element);

        public void SaveLocalValue(DependencyObject target, DependencyProperty property) =>
            _localValues.Add((target, property, target.ReadLocalValue(property)));

        /// <summary>
        /// Sets the element to the given width with no margin and turns off both scroll bars of the
        /// ScrollViewer ancestor, if there is one.
        /// </summary>
        public void ApplyForPrint(double contentWidth)
        {
            _element.Width = contentWidth;
            _element.Margin = new Thickness(0);
            if (_scrollViewer != null)
            {
                _scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                _scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
        }

        /// <summary>
        /// Writes the captured values back. The saved local values are applied last, so for the
        /// root element a saved local FlowDirection overrides _flow, and an UnsetValue entry clears
        /// it back to inherited.
        /// </summary>
        public void Restore()
        {
            _element.FlowDirection = _flow;
            _element.Margin = _margin;
            if (double.IsNaN(_width))
                _element.ClearValue(FrameworkElement.WidthProperty);
            else
                _element.Width = _width;

            if (_scrollViewer != null)
            {
                // Scroll bars are set back to the values they had before printing.
                _scrollViewer.VerticalScrollBarVisibility = _verticalScroll;
                _scrollViewer.HorizontalScrollBarVisibility = _horizontalScroll;
                if (_scrollHeight.HasValue && !double.IsNaN(_scrollHeight.Value))
                    _scrollViewer.Height = _scrollHeight.Value;
                else
                    _scrollViewer.ClearValue(FrameworkElement.HeightProperty);
            }

            foreach (var (target, property, value) in _localValues)
            {
                if (value == DependencyProperty.UnsetValue)
                    target.ClearValue(property);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
