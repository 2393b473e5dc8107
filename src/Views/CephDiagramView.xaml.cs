/*
 * Shows a patient's radiograph with saved landmark markers, a calibration ruler and user-placed
 * coloured points, and applies fit, zoom, pan and tilt through one render transform on
 * TransformContainer. The constructor loads the bitmap and then the saved JSON analysis. That
 * analysis fills the landmark dictionary, the calibration fields and the custom-point list, then
 * renders them. Overlay positions are kept in image pixel coordinates. UpdateTransform runs after
 * each zoom, pan or resize: it repositions markers, counter-scales dots, redraws the ruler and, in
 * trace mode, rebuilds the trace lines. Save merges the in-memory points into the JSON file, and
 * Print snapshots the untransformed container at a calibration-based scale for preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TorriBex.Models;
using TorriBex.Services;

namespace TorriBex.Views
{
    public partial class CephDiagramView : UserControl
    {
        /// <summary>
        /// In the shown code this is used only by the exit button to navigate back.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// May be null; the load methods return early on null, and the handlers read it with
        /// null-conditional access or check it first.
        /// </summary>
        private readonly Patient _patient;

        /// <summary>
        /// Pixel size of the loaded bitmap, used as the image's own coordinate unit; both stay 0
        /// when no image loads, and in that case the resize handler is never attached.
        /// </summary>
        public double ImageWidth { get; set; }
        public double ImageHeight { get; set; }

        /// <summary>
        /// Landmark positions in image pixels, keyed by the name read from the analysis file;
        /// _landmarkShapes holds the visual for each key, and UpdateTransform repositions every
        /// shape from this dictionary.
        /// </summary>
        private Dictionary<string, Point> _landmarkPlacements = new Dictionary<string, Point>();
        private Dictionary<string, UIElement> _landmarkShapes = new Dictionary<string, UIElement>();
        /// <summary>
        /// _customPoints and _customPointVisuals are index-aligned: entry i of one belongs to entry
        /// i of the other. UpdateTransform and UndoLastPoint rely on this, so both lists must be
        /// added to and removed from together.
        /// </summary>
        private List<(Point position, Color color)> _customPoints = new List<(Point, Color)>();
        private List<UIElement> _customPointVisuals = new List<UIElement>();
        /// <summary>
        /// Trace lines and ruler parts are tracked separately so each group can be taken off
        /// OverlayCanvas without touching landmarks or dots.
        /// </summary>
        private List<Line> _colorTraceLines = new List<Line>();
        private List<UIElement> _rulerVisuals = new List<UIElement>();
        /// <summary>
        /// Degrees for the RotateTransform; set only from the analysis file.
        /// </summary>
        private double _tiltAngle;
        private Point? _savedCalibrationP1;
        private Point? _savedCalibrationP2;
        private double _calibrationMm;
        /// <summary>
        /// Stays 1.0 unless the analysis file supplies a value; Print divides by it.
        /// </summary>
        private double _pixelsPerMm = 1.0;

        private bool _isXrayVisible = true;
        private bool _isLandmarksVisible = true;
        private bool _isPointMode;
        private bool _isTraceMode;
        /// <summary>
        /// _scale is the user zoom shown as a percentage, _fitScale fits the image to the grid, and
        /// their product is applied; _offset is the pan in ImageGrid units.
        /// </summary>
        private double _scale = 1.0;
        private double _fitScale = 1.0;
        private Point _offset = new Point(0, 0);
        /// <summary>
        /// Pointer position in ImageGrid coordinates, taken at mouse down and after each pan step,
        /// so each move adds only the delta since the last event.
        /// </summary>
        private Point _lastMousePos;
        private bool _isPanning;

        public CephDiagramView(MainWindow mainWindow, Patient patient)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            _patient = patient;
            // The image must load first because it sets ImageWidth, sizes TransformContainer and
            // hooks the resize handler, and LoadAnalysisData ends by drawing overlays onto that
            // container.
            LoadPatientImage();
            LoadAnalysisData();
        }

        private Color GetSelectedColor()
        {
            // Reads the colour from the selected item's Tag string; with no selection, or a Tag
            // that is not a string, red is used.
            if (cmbPointColor.SelectedItem is ComboBoxItem item)
            {
                string? color = item.Tag as string;
                if (color != null)
                {
                    return (Color)ColorConverter.ConvertFromString(color);
                }
            }
            return Colors.Red;
        }

        private void LoadPatientImage()
        {
            // If any check fails, imgCeph.Source stays unset, the size handler is never attached,
            // and ImageWidth and ImageHeight stay 0.
            if (_patient == null || string.IsNullOrEmpty(_patient.CephImagePath) || !File.Exists(_patient.CephImagePath))
                return;

            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad decodes the whole file during EndInit, so the bitmap does not read from the
            // file afterwards; Freeze makes it immutable so it can be shared, as when it is passed
            // to the drawing lab.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(_patient.CephImagePath);
            bi.EndInit();
            bi.Freeze();
            imgCeph.Source = bi;
            ImageWidth = bi.PixelWidth;
            ImageGrid.SizeChanged += OnImageGridSizeChanged;
            ImageHeight = bi.PixelHeight;
            // The container is sized to the bitmap's pixels, so before the render transform one
            // container unit is one image pixel; landmark, point and ruler coordinates all use
            // this unit.
            TransformContainer.Width = bi.PixelWidth;
            TransformContainer.Height = bi.PixelHeight;
            Canvas.SetLeft(imgCeph, 0);
            Canvas.SetTop(imgCeph, 0);
        }

        private void LoadAnalysisData()
        {
            // Without an image path there is nothing to resolve the analysis file from, so the
            // view keeps its defaults.
            if (_patient == null || string.IsNullOrEmpty(_patient.CephImagePath)) return;

            try
            {
                var savePath = StorageManager.ResolveAnalysisPath(_patient.PatientGuid, _patient.PatientIdNumber, _patient.CephImagePath);
                if (!File.Exists(savePath)) return;

                using var doc = JsonDocument.Parse(File.ReadAllText(savePath));
                var root = doc.RootElement;

                // Each setting is stored as a one-element array and read at index 0; calibration
                // points are two-element [x, y] arrays.
                if (root.TryGetProperty("__TiltAngle__", out var tilt))
                    _tiltAngle = tilt[0].GetDouble();

                if (root.TryGetProperty("__PixelsPerMm__", out var ppm))
                    _pixelsPerMm = ppm[0].GetDouble();

                if (root.TryGetProperty("__CalibrationP1__", out var cp1))
                    _savedCalibrationP1 = new Point(cp1[0].GetDouble(), cp1[1].GetDouble());

                if (root.TryGetProperty("__CalibrationP2__", out var cp2))
                    _savedCalibrationP2 = new Point(cp2[0].GetDouble(), cp2[1].GetDouble());

                if (root.TryGetProperty("__CalibrationMm__", out var cmm))
                    _calibrationMm = cmm[0].GetDouble();

                // Every remaining key not starting with "__" whose value is a two-element array
                // becomes a landmark. For example, "S": [512.0, 300.5] gives a landmark named S at
                // (512, 300.5); values of any other shape are skipped.
                _landmarkPlacements.Clear();
                foreach (var prop in root.EnumerateObject())
                {
                    var key = prop.Name;
                    if (key.StartsWith("__")) continue;
                    var valueElement = prop.Value;
                    if (valueElement.ValueKind == JsonValueKind.Array && valueElement.GetArrayLength() == 2)
                    {
                        double x = valueElement[0].GetDouble();
                        double y = valueElement[1].GetDouble();
                        _landmarkPlacements[key] = new Point(x, y);
                    }
                }

                // Each custom point is an object with x, y and colour c, and a null c falls back
                // to opaque red. Points are appended in file order, which is the order trace lines
                // later connect them.
                if (root.TryGetProperty("__CustomPoints__", out var customPts))
                {
                    foreach (var ptElement in customPts.EnumerateArray())
                    {
                        double px = ptElement.GetProperty("x").GetDouble();
                        double py = ptElement.GetProperty("y").GetDouble();
                        string hex = ptElement.GetProperty("c").GetString() ?? "#FFFF0000";
                        var color = (Color)ColorConverter.ConvertFromString(hex);
                        _customPoints.Add((new Point(px, py), color));
                    }
                }

                // Any parse, missing-property or colour-format error jumps to the empty catch and
                // skips this call; fields set before the error keep their values, but nothing is
                // drawn.
                RenderAll();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Landmark visuals and the ruler are placed at their coordinates here, while custom dots
        /// are only created, so UpdateTransform must come last to position them and apply the dot
        /// counter-scale.
        /// </summary>
        private void RenderAll()
        {
            foreach (var kvp in _landmarkPlacements)
            {
                PlaceLandmarkVisual(kvp.Key, kvp.Value);
            }
            DrawCalibrationRuler();
            RenderCustomPoints();
            UpdateTransform();
        }

        /// <summary>
        /// The dots are created without a canvas position or counter-scale; UpdateTransform sets
        /// both, matching each dot to _customPoints by index.
        /// </summary>
        private void RenderCustomPoints()
        {
            foreach (var (position, color) in _customPoints)
            {
                var dot = new Ellipse
                {
                    Width = 8,
                    Height = 8,
                    Fill = new SolidColorBrush(color),
                    Stroke = Brushes.White,
                    StrokeThickness = 1.5,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };

                OverlayCanvas.Children.Add(dot);
                _customPointVisuals.Add(dot);
            }
        }

        private void UpdateTransform()
        {
            // Children apply in order: tilt first, then scale, then translation. The pan offset is
            // therefore in ImageGrid units and is not multiplied by the zoom.
            var group = new TransformGroup();
            if (_tiltAngle != 0)
            {
                group.Children.Add(new RotateTransform(_tiltAngle));
            }

            // For a fit scale of 0.4 and a user zoom of 1.5, the image is drawn at 0.6.
            double FinalScale = _fitScale * _scale;
            group.Children.Add(new ScaleTransform(FinalScale, FinalScale));
            group.Children.Add(new TranslateTransform(_offset.X, _offset.Y));
            TransformContainer.RenderTransform = group;

            // Only the user zoom is shown, so 1.5 reads "150%" whatever the fit scale is, and the
            // cast truncates, so 0.909 reads "90%".
            txtZoom.Text = $"{(int)(_scale * 100.0)}%";
            // Dots get the reciprocal scale around their centre, so they keep a constant on-screen
            // size. At 0.6, the inverse is about 1.667, and a 9-unit dot appears 9 pixels wide at
            // any zoom.
            double inverseScale = 1.0 / FinalScale;

            foreach (var kvp in _landmarkShapes)
            {
                if (_landmarkPlacements.TryGetValue(kvp.Key, out Point pos))
                {
                    // Subtracting 4 puts the dot's centre roughly on the stored point, since the
                    // dots are 8 or 9 units wide.
                    Canvas.SetLeft(kvp.Value, pos.X - 4.0);
                    Canvas.SetTop(kvp.Value, pos.Y - 4.0);
                }

                // Only Children[0], the dot added first by PlaceLandmarkVisual, is counter-scaled,
                // so landmark labels grow and shrink with the zoom.
                if (kvp.Value is Grid landmarkGrid && landmarkGrid.Children.Count > 0)
                {
                    if (landmarkGrid.Children[0] is Ellipse ellipse)
                    {
                        ellipse.RenderTransform = new ScaleTransform(inverseScale, inverseScale);
                    }
                }
            }

            // The loop runs over _customPoints and indexes _customPointVisuals with the same i,
            // which holds only while both lists have the same length.
            for (int i = 0; i < _customPoints.Count; i++)
            {
                Canvas.SetLeft(_customPointVisuals[i], _customPoints[i].position.X - 4.0);
                Canvas.SetTop(_customPointVisuals[i], _customPoints[i].position.Y - 4.0);
                _customPointVisuals[i].RenderTransform = new ScaleTransform(inverseScale, inverseScale);
            }

            // In trace mode the lines are removed and rebuilt on each transform update; their
            // stroke is not counter-scaled, so it thickens as the zoom grows.
            if (_isTraceMode)
            {
                RegenerateColorTraces();
            }
            // The ruler is removed and redrawn on each update; because the calibration fields
            // outlive btnClear_Click, the next update brings it back.
            UpdateCalibrationVisual();
        }

        private void UpdateCalibrationVisual()
        {
            // DrawCalibrationRuler clears the previous ruler first, so repeated calls do not stack
            // copies.
            DrawCalibrationRuler();
        }

        private void PlaceLandmarkVisual(string id, Point position)
        {
            // The first visual for an id is kept; a later call with the same id neither adds a
            // second marker nor moves the existing one, though UpdateTransform still repositions
            // it from _landmarkPlacements.
            if (_landmarkShapes.ContainsKey(id)) return;

            Color red = Color.FromRgb(0xDC, 0x26, 0x26);

            var landmarkGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top
            };

            var dot = new Ellipse
            {
                Width = 9,
                Height = 9,
                Fill = new SolidColorBrush(red),
                Stroke = Brushes.White,
                StrokeThickness = 2,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            // The dot must be the grid's first child, because UpdateTransform counter-scales only
            // Children[0].
            landmarkGrid.Children.Add(dot);

            var textBlock = new TextBlock
            {
                Text = id,
                Foreground = Brushes.Yellow,
                FontWeight = FontWeights.Bold,
                FontSize = 10.0,
                Margin = new Thickness(14, -3, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 4,
                    ShadowDepth = 1
                }
            };
            landmarkGrid.Children.Add(textBlock);

            OverlayCanvas.Children.Add(landmarkGrid);
            _landmarkShapes[id] = landmarkGrid;
            // This uses the same 4-unit offset that UpdateTransform applies, so the marker does
            // not jump on the first transform update.
            Canvas.SetLeft(landmarkGrid, position.X - 4.0);
            Canvas.SetTop(landmarkGrid, position.Y - 4.0);
        }

        private void DrawCalibrationRuler()
        {
            // Old ruler visuals are removed before the checks, so a missing point or a
            // non-positive length leaves no ruler on screen.
            ClearRulerVisuals();
            if (_savedCalibrationP1 == null || _savedCalibrationP2 == null || _calibrationMm <= 0)
                return;

            var p1 = _savedCalibrationP1.Value;
            var p2 = _savedCalibrationP2.Value;

            var line = new Line
            {
                X1 = p1.X,
                Y1 = p1.Y,
                X2 = p2.X,
                Y2 = p2.Y,
                Stroke = Brushes.YellowGreen,
                StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 2, 2 }
            };
            // The ruler is drawn in image pixels without counter-scaling, so its thickness and
            // label scale with the zoom.
            OverlayCanvas.Children.Add(line);
            _rulerVisuals.Add(line);

            var label = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 30, 41, 59)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 3, 6, 3),
                Child = new TextBlock
                {
                    Text = $"{_calibrationMm}mm",
                    Foreground = Brushes.YellowGreen,
                    FontSize = 12,
                    FontWeight = FontWeights.Bold
                }
            };
            OverlayCanvas.Children.Add(label);
            _rulerVisuals.Add(label);

            // The label is nudged up and left of the midpoint to roughly centre it. For p1 at
            // (100, 200) and p2 at (300, 200), the midpoint is (200, 200) and the label's corner
            // lands at (180, 190).
            var midX = (p1.X + p2.X) / 2;
            var midY = (p1.Y + p2.Y) / 2;
            Canvas.SetLeft(label, midX - 20);
            Canvas.SetTop(label, midY - 10);
        }

        private void ClearRulerVisuals()
        {
            // Only ruler elements are removed, leaving landmarks, dots and traces on the canvas.
            foreach (var v in _rulerVisuals)
            {
                OverlayCanvas.Children.Remove(v);
            }
            _rulerVisuals.Clear();
        }

        private Point CanvasToImage(Point screenPos)
        {
            // TranslatePoint includes the render transform, so a click converts to image pixel
            // coordinates whatever the current fit, zoom, pan and tilt.
            return ImageGrid.TranslatePoint(screenPos, TransformContainer);
        }

        private void PlaceCustomPoint(Point imagePos, Color color)
        {
            // The point and its dot are appended in the same step to keep both lists
            // index-aligned.
            _customPoints.Add((imagePos, color));

            var dot = new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = new SolidColorBrush(color),
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            OverlayCanvas.Children.Add(dot);
            _customPointVisuals.Add(dot);

            // Unlike RenderCustomPoints, this places the dot immediately; the counter-scale other
            // dots carry is applied at the next UpdateTransform.
            Canvas.SetLeft(dot, imagePos.X - 4.0);
            Canvas.SetTop(dot, imagePos.Y - 4.0);

            if (_isTraceMode)
            {
                RegenerateColorTraces();
            }
        }

        private void UndoLastPoint()
        {
            // With no points the call does nothing, so repeated undo clicks stop at empty;
            // landmarks are never affected.
            if (_customPoints.Count == 0) return;
            // Traces go first because they may include a segment ending at the point being
            // removed, and they are rebuilt only in trace mode.
            RemoveColorTraces();
            var visual = _customPointVisuals[_customPointVisuals.Count - 1];
            OverlayCanvas.Children.Remove(visual);
            _customPointVisuals.RemoveAt(_customPointVisuals.Count - 1);
            _customPoints.RemoveAt(_customPoints.Count - 1);
            if (_isTraceMode)
            {
                RegenerateColorTraces();
            }
        }

        private void OnImageGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (imgCeph.Source == null) return;
            double actualWidth = ImageGrid.ActualWidth;
            double actualHeight = ImageGrid.ActualHeight;
            // A zero size would give a fit scale of 0, making the inverse dot scale infinite, so
            // updates wait until the grid has been laid out.
            if (actualWidth <= 0 || actualHeight <= 0) return;

            // This fits the whole image into the grid while keeping its aspect ratio. For a
            // 2000×1500 image in an 800×900 grid, Min(0.4, 0.6) gives 0.4. The sizes are the
            // bitmap's pixel sizes, the unit TransformContainer is sized in.
            _fitScale = Math.Min(actualWidth / ImageWidth, actualHeight / ImageHeight);
            UpdateTransform();
        }

        private void ImageGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The position is stored for both buttons, so a pan starts from where the right button
            // went down.
            _lastMousePos = e.GetPosition(ImageGrid);

            // When both buttons are pressed the right button wins, so panning never places a
            // point.
            if (e.RightButton == MouseButtonState.Pressed)
            {
                _isPanning = true;
                // Capturing the mouse keeps move and up events coming to ImageGrid even when the
                // pointer leaves it, so the pan ends cleanly.
                ImageGrid.CaptureMouse();
            }
            else if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Left clicks place a point only in point or trace mode and are ignored otherwise.
                if (_isPointMode || _isTraceMode)
                {
                    Point canvasPos = e.GetPosition(ImageGrid);
                    Point imagePos = CanvasToImage(canvasPos);
                    Color color = GetSelectedColor();
                    PlaceCustomPoint(imagePos, color);
                }
            }
        }

        private void ImageGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isPanning)
            {
                Point currentPos = e.GetPosition(ImageGrid);
                // Because translation is applied after scaling, a 10-pixel drag moves the image 10
                // pixels at any zoom.
                _offset.X += currentPos.X - _lastMousePos.X;
                _offset.Y += currentPos.Y - _lastMousePos.Y;
                _lastMousePos = currentPos;
                UpdateTransform();
            }
        }

        private void ImageGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Panning ends only when the right button is released; releasing the left button
            // leaves the capture in place.
            if (_isPanning && e.RightButton == MouseButtonState.Released)
            {
                _isPanning = false;
                ImageGrid.ReleaseMouseCapture();
            }
        }

        private void ImageGrid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event scales by a fixed 1.1 whatever the delta's size. From 1.0, one step
            // up gives 1.1, shown as "110%", and one step down gives about 0.909, shown as "90%";
            // _offset is left unchanged.
            if (e.Delta > 0)
                _scale *= 1.1;
            else
                _scale /= 1.1;

            // The zoom is held between 10% and 1000% of the fitted size.
            if (_scale < 0.1) _scale = 0.1;
            if (_scale > 10.0) _scale = 10.0;
            UpdateTransform();
        }

        private void btnDrawPoints_Click(object sender, RoutedEventArgs e)
        {
            // Point mode and trace mode are exclusive: turning either on clears the other's flag
            // and restyles both buttons.
            _isPointMode = !_isPointMode;
            if (_isPointMode)
            {
                _isTraceMode = false;
                btnDrawPoints.Background = new SolidColorBrush(Color.FromRgb(0x16, 0xD3, 0xEE));
                btnDrawPoints.Foreground = Brushes.Black;
                btnTraceMode.Background = new SolidColorBrush(Color.FromRgb(0x17, 0x22, 0x33));
                btnTraceMode.Foreground = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8));
            }
            else
            {
                btnDrawPoints.Background = new SolidColorBrush(Color.FromRgb(0x17, 0x22, 0x33));
                btnDrawPoints.Foreground = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8));
            }
        }

        private void RemoveColorTraces()
        {
            // Only lines recorded in _colorTraceLines are removed, so other overlays stay.
            foreach (var line in _colorTraceLines)
            {
                OverlayCanvas.Children.Remove(line);
            }
            _colorTraceLines.Clear();
        }

        private void RegenerateColorTraces()
        {
            RemoveColorTraces();

            // With fewer than two points in total no line is possible, so the old traces are just
            // removed.
            if (_customPoints.Count < 2) return;

            // Points are grouped by equal colour, keeping their placement order within each group.
            // For red A, blue B, then red C, one red line joins A and C, and blue, with a single
            // point, gets no line.
            var byColor = new Dictionary<Color, List<Point>>();
            foreach (var (position, color) in _customPoints)
            {
                if (!byColor.ContainsKey(color))
                    byColor[color] = new List<Point>();
                byColor[color].Add(position);
            }

            foreach (var kvp in byColor)
            {
                var colorPoints = kvp.Value;
                if (colorPoints.Count < 2) continue;

                // Consecutive points of one colour are joined into an open polyline: n points give
                // n − 1 segments, and the last point is not linked back to the first.
                for (int i = 1; i < colorPoints.Count; i++)
                {
                    var line = new Line
                    {
                        X1 = colorPoints[i - 1].X,
                        Y1 = colorPoints[i - 1].Y,
                        X2 = colorPoints[i].X,
                        Y2 = colorPoints[i].Y,
                        Stroke = new SolidColorBrush(kvp.Key),
                        StrokeThickness = 2,
                        Tag = "colorTrace"
                    };

                    OverlayCanvas.Children.Add(line);
                    _colorTraceLines.Add(line);
                }
            }
        }

        private void btnTraceMode_Click(object sender, RoutedEventArgs e)
        {
            // Turning trace mode on builds the traces and hides the dots, so only the lines show;
            // turning it off removes the lines and shows the dots again.
            _isTraceMode = !_isTraceMode;
            if (_isTraceMode)
            {
                _isPointMode = false;
                btnDrawPoints.Background = new SolidColorBrush(Color.FromRgb(0x17, 0x22, 0x33));
                btnDrawPoints.Foreground = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8));
                btnTraceMode.Background = new SolidColorBrush(Color.FromRgb(0xA8, 0x55, 0xF7));
                btnTraceMode.Foreground = Brushes.White;
                RegenerateColorTraces();

                foreach (var visual in _customPointVisuals)
                {
                    // Hidden keeps the dots in the layout, and UpdateTransform still positions and
                    // scales them, so they reappear in place.
                    visual.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                RemoveColorTraces();
                foreach (var visual in _customPointVisuals)
                {
                    visual.Visibility = Visibility.Visible;
                }
                btnTraceMode.Background = new SolidColorBrush(Color.FromRgb(0x17, 0x22, 0x33));
                btnTraceMode.Foreground = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8));
            }
        }

        private void btnUndoPoint_Click(object sender, RoutedEventArgs e)
        {
            UndoLastPoint();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Saving needs a patient and a linked image; otherwise a warning is shown and nothing
            // is written.
            if (_patient == null)
            {
                CustomMessageBox.Show("الرجاء فتح ملف مريض أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrEmpty(_patient.CephImagePath))
            {
                CustomMessageBox.Show("لا توجد صورة أشعة مرتبطة بهذا المريض.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The file is written to the path GetAnalysisPath returns for the patient GUID.
                var savePath = StorageManager.GetAnalysisPath(_patient.PatientGuid);
                var data = new Dictionary<string, object>();

                if (File.Exists(savePath))
                {
                    // If the existing file cannot be read or parsed, the inner catch discards it,
                    // and only the in-memory landmarks and custom points are written.
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(savePath));
                        foreach (var prop in doc.RootElement.EnumerateObject())
                        {
                            var key = prop.Name;
                            // Every existing entry (calibration points and settings such as
                            // __TiltAngle__, __PixelsPerMm__ and __CalibrationMm__) is copied
                            // through. Custom points and landmarks (the plain two-element keys
                            // read on load) come from memory below, so points cleared on screen
                            // stay cleared. Clone keeps each value after the document is disposed.
                            if (key == "__CustomPoints__") continue;
                            if (!key.StartsWith("__") && prop.Value.ValueKind == JsonValueKind.Array && prop.Value.GetArrayLength() == 2) continue;
                            data[key] = prop.Value.Clone();
                        }
                    }
                    catch { }
                }

                // Landmarks are written back as plain [x, y] arrays, the shape LoadAnalysisData
                // reads as landmarks.
                foreach (var kvp in _landmarkPlacements)
                {
                    data[kvp.Key] = new double[] { kvp.Value.X, kvp.Value.Y };
                }

                var pointsList = new List<object>();
                foreach (var (position, color) in _customPoints)
                {
                    // Color.ToString gives the "#AARRGGBB" form, which ColorConverter parses back
                    // on load.
                    pointsList.Add(new { x = position.X, y = position.Y, c = color.ToString() });
                }
                data["__CustomPoints__"] = pointsList;

                // The whole file is replaced with the merged dictionary; copied JsonElement values
                // are written out as their original JSON.
                var jsonString = JsonSerializer.Serialize(data);
                File.WriteAllText(savePath, jsonString);

                CustomMessageBox.Show("تم حفظ الرسم التخطيطي بنجاح!", "حفظ", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("حدث خطأ أثناء الحفظ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                double ppm = _pixelsPerMm;
                // The print scale divides by this value, so zero or negative would give an
                // infinite or flipped page. An uncalibrated analysis is saved with 1.0, so a
                // missing calibration length (as for the ruler drawing) also warns.
                if (ppm <= 0 || _calibrationMm <= 0)
                {
                    CustomMessageBox.Show("تنبيه: يرجى إتمام عملية معايرة المسطرة (10 ملم) أولاً لضمان دقة أبعاد الطباعة الطبية الحقيقية.", "تنبيه المعايرة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The scale maps image pixels to page units through the calibration; with 10
                // pixels per millimetre, s is about 0.378, so a 100-pixel span prints about 37.8
                // units wide.
                double s = 3.7795275590551185 / ppm;

                // ActualWidth is 0 before layout, so the declared pixel size is used as a
                // fallback.
                int BitmapWidth = (int)TransformContainer.ActualWidth;
                int BitmapHeight = (int)TransformContainer.ActualHeight;
                if (BitmapWidth <= 0 || BitmapHeight <= 0)
                {
                    BitmapWidth = (int)TransformContainer.Width;
                    BitmapHeight = (int)TransformContainer.Height;
                }

                // The snapshot is rendered at 96 DPI, the standard WPF unit density, so bitmap
                // pixels match container units.
                var renderBitmap = new RenderTargetBitmap(BitmapWidth, BitmapHeight, 96.0, 96.0, PixelFormats.Pbgra32);
                // Render draws the container with its own RenderTransform, so the on-screen fit,
                // zoom, pan and tilt are set aside for the snapshot and restored afterwards.
                var screenTransform = TransformContainer.RenderTransform;
                try
                {
                    TransformContainer.RenderTransform = Transform.Identity;
                    TransformContainer.UpdateLayout();
                    renderBitmap.Render(TransformContainer);
                }
                finally
                {
                    TransformContainer.RenderTransform = screenTransform;
                }

                var imageVisual = new System.Windows.Controls.Image
                {
                    Source = renderBitmap,
                    Width = BitmapWidth,
                    Height = BitmapHeight
                };

                var container = new Grid();
                container.Background = Brushes.White;
                container.Children.Add(imageVisual);
                var scaleGroup = new TransformGroup();
                scaleGroup.Children.Add(new ScaleTransform(s, s));
                // A LayoutTransform, unlike a RenderTransform, changes the measured size, so the
                // page is sized to the scaled image.
                container.LayoutTransform = scaleGroup;

                // Measuring with unlimited space and arranging at the desired size gives final
                // sizes before the page is built, since the container is never placed in a
                // window's layout.
                container.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                container.Arrange(new Rect(new Point(0, 0), container.DesiredSize));

                var previewWindow = new Window
                {
                    Title = "معاينة الطباعة الطبية بمقياس 1:1 حقيقي - " + (_patient?.PatientName ?? ""),
                    Width = 900,
                    Height = 950,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF2))
                };

                var docViewer = new DocumentViewer();
                var document = new System.Windows.Documents.FixedDocument();
                var pageContent = new System.Windows.Documents.PageContent();
                var fixedPage = new System.Windows.Documents.FixedPage();
                // The page matches the scaled image; a 2000×1500 snapshot at s 0.378 gives a page
                // of about 756×567 units.
                fixedPage.Width = container.DesiredSize.Width;
                fixedPage.Height = container.DesiredSize.Height;
                fixedPage.Children.Add(container);
                ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
                document.Pages.Add(pageContent);
                docViewer.Document = document;
                previewWindow.Content = docViewer;
                // The preview is modal, so this handler returns only after the window closes.
                previewWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                // Any failure while building the snapshot or preview ends in this message instead
                // of propagating.
                CustomMessageBox.Show("حدث خطأ أثناء معالجة المعاينة والطباعة: " + ex.Message, "خطأ في نظام الطباعة", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            var result = CustomMessageBox.Show("هل أنت متأكد من مسح جميع النقاط التشريحية؟", "تأكيد المسح", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            // Anything but Yes leaves every overlay unchanged.
            if (result != MessageBoxResult.Yes) return;

            // Every landmark, custom point and trace is removed from the canvas and from memory.
            // The change reaches the file only on the next save, which then writes the emptied
            // lists.
            foreach (var kvp in _landmarkShapes)
            {
                OverlayCanvas.Children.Remove(kvp.Value);
            }
            _landmarkShapes.Clear();
            _landmarkPlacements.Clear();

            foreach (var visual in _customPointVisuals)
            {
                OverlayCanvas.Children.Remove(visual);
            }
            _customPointVisuals.Clear();
            _customPoints.Clear();

            foreach (var line in _colorTraceLines)
            {
                OverlayCanvas.Children.Remove(line);
            }
            _colorTraceLines.Clear();
            // The ruler visuals are removed, but the calibration fields are kept, so the next
            // transform update redraws the ruler.
            ClearRulerVisuals();

            CustomMessageBox.Show("تم مسح جميع النقاط.", "مسح", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private void btnToggleXray_Click(object sender, RoutedEventArgs e)
        {
            _isXrayVisible = !_isXrayVisible;
            // Hidden keeps the image's layout space, so the grid and the transforms stay the same.
            imgCeph.Visibility = _isXrayVisible ? Visibility.Visible : Visibility.Hidden;

            if (_isXrayVisible)
            {
                paperBackground.Visibility = Visibility.Collapsed;
                paperInfoBorder.Visibility = Visibility.Collapsed;
                // While the image shows, the paper background and patient info are collapsed;
                // hiding the image shows them on a white background with the patient's name and
                // ID.
                ImageGrid.Background = new SolidColorBrush(Color.FromRgb(0x0A, 0x0F, 0x1A));
            }
            else
            {
                paperBackground.Visibility = Visibility.Visible;
                ImageGrid.Background = Brushes.White;
                txtPaperInfoName.Text = _patient?.PatientName ?? "";
                txtPaperInfoId.Text = _patient?.PatientIdNumber ?? "";
                paperInfoBorder.Visibility = Visibility.Visible;
            }

            txtToggleXray.Text = _isXrayVisible ? "إخفاء الأشعة" : "إظهار الأشعة";
        }

        private void btnToggleLandmarks_Click(object sender, RoutedEventArgs e)
        {
            _isLandmarksVisible = !_isLandmarksVisible;
            // Only existing landmark shapes are toggled.
            foreach (var kvp in _landmarkShapes)
            {
                kvp.Value.Visibility = _isLandmarksVisible ? Visibility.Visible : Visibility.Hidden;
            }
            txtToggleLandmarks.Text = _isLandmarksVisible ? "إخفاء النقاط" : "إظهار النقاط";
        }

        private void btnDrawingLab_Click(object sender, RoutedEventArgs e)
        {
            // The frozen bitmap is passed directly with the patient details, and this view's
            // window is the owner of the modal dialog.
            new DrawingLabWindow(imgCeph.Source, _patient?.PatientName ?? "", _patient?.PatientIdNumber ?? "", Window.GetWindow(this)).ShowDialog();
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            // The main window is asked to navigate to the analysis view for the same patient;
            // nothing is saved here.
            _mainWindow.NavigateToCephAnalysis(_patient);
        }
    }
}
