/*
 * Runs an interactive cephalometric tracing screen for one patient's radiograph. The user picks
 * named hard- and soft-tissue landmarks from two lists, clicks them onto the image, drags or
 * undoes them, calibrates pixels per millimetre from two ruler clicks, levels the image by the
 * Po–Or line, and toggles reference planes between landmark pairs. Landmark positions are kept in
 * the image container's own coordinates, while tilt, fit scale, zoom and pan feed one render
 * transform that UpdateTransform rebuilds before it repositions markers, lines and the ruler.
 * Mouse handlers on the image grid choose between panning, calibrating, dragging and placing from
 * shared flags. State is read from a JSON analysis file when the image loads and written back on
 * save or before opening results, carrying over any stored custom points.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using TorriBex.Models;
using TorriBex.Services;
using CommunityToolkit.Mvvm.Input;

namespace TorriBex.Views
{
    public partial class CephAnalysisView : UserControl
    {
        /// <summary>
        /// Host window used only for navigation to other screens.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// May be null; the save and results handlers check it, and image loading falls back to an
        /// empty view.
        /// </summary>
        private readonly Patient? _patient;
        private readonly PatientService _patientService;
        
        /// <summary>
        /// Last cursor position in ImageGrid coordinates; panning moves _offset by the change since
        /// this point.
        /// </summary>
        private Point _lastMousePos;
        private bool _isPanning = false;
        /// <summary>
        /// Id of the landmark the next left click will place; null means a click on the image
        /// places nothing.
        /// </summary>
        private string? _activeLandmarkId = null;

        /// <summary>
        /// True while the reference planes from btnDrawLines_Click are on the overlay.
        /// </summary>
        private bool _isReferenceLinesVisible = false;
        /// <summary>
        /// Image rotation in degrees, applied first in the render transform; positive values turn
        /// clockwise on screen because WPF's y axis points down.
        /// </summary>
        private double _tiltAngle = 0;

        /// <summary>
        /// True between btnCalibrate_Click and the second calibration click; while set, left clicks
        /// collect ruler points instead of placing landmarks.
        /// </summary>
        private bool _isCalibrating = false;
        /// <summary>
        /// The two confirmed ruler ends, in image coordinates, and the length the user gave them;
        /// all three are needed before the ruler is drawn.
        /// </summary>
        private Point? _savedCalibrationP1 = null;
        private Point? _savedCalibrationP2 = null;
        private double _calibrationMm = 0;
        /// <summary>
        /// Drag state set by a marker's MouseDown and cleared by ImageGrid_MouseUp; while set,
        /// mouse moves relocate that landmark.
        /// </summary>
        private bool _isDragging = false;
        private string? _draggingLandmarkId = null;
        private Point _dragStartImgPos;

        /// <summary>
        /// Bound to the side lists; item order here is also the order that AutoAdvanceLandmark
        /// steps through.
        /// </summary>
        public ObservableCollection<LandmarkItem> HardTissueLandmarks { get; set; } = new ObservableCollection<LandmarkItem>();
        public ObservableCollection<LandmarkItem> SoftTissueLandmarks { get; set; } = new ObservableCollection<LandmarkItem>();

        /// <summary>
        /// User zoom factor, clamped to 0.1–10 by the mouse wheel; 1.0 means the fitted view and
        /// shows as 100%.
        /// </summary>
        private double _scale = 1.0;
        /// <summary>
        /// Factor that fits the whole image into the grid, recomputed on resize; it multiplies
        /// _scale to give the total scale.
        /// </summary>
        private double _fitScale = 1.0;
        /// <summary>
        /// Pan distance in screen units; the translate comes after the scale, so dragging moves the
        /// image exactly as far as the cursor.
        /// </summary>
        private Point _offset = new Point(0, 0);
        
        private string _activeTool = "pointer";
        /// <summary>
        /// One marker Grid per placed landmark id; each Grid's first child must be the Ellipse,
        /// because UpdateTransform rescales only Children[0].
        /// </summary>
        private Dictionary<string, UIElement> _landmarkShapes = new Dictionary<string, UIElement>();
        /// <summary>
        /// Landmark positions keyed by id, in TransformContainer coordinates, so they stay tied to
        /// the image whatever the zoom, pan or tilt.
        /// </summary>
        private Dictionary<string, Point> _landmarkPlacements = new Dictionary<string, Point>();
        /// <summary>
        /// Every PlaceLandmark call pushes its id, including loads from file and repeat placements,
        /// and undo pops from here.
        /// </summary>
        private Stack<string> _landmarkPlacementOrder = new Stack<string>();

        /// <summary>
        /// Lines and labels currently drawn for the reference planes; each carries a "first-second"
        /// Tag that UpdateLandmarkPositions splits to find its endpoints.
        /// </summary>
        private List<Line> _referenceLines = new List<Line>();
        private List<Border> _referenceLabels = new List<Border>();

        /// <summary>
        /// Image pixels per millimetre; stays 1.0 until a calibration or a saved value sets it.
        /// </summary>
        private double _pixelsPerMm = 1.0;

        /// <summary>
        /// Ruler clicks gathered during calibration; cleared at the start and processed when a
        /// second point arrives.
        /// </summary>
        private List<Point> _calibrationPoints = new List<Point>();

        public CephAnalysisView(MainWindow mainWindow, Patient? patient, PatientService patientService)
        {
            InitializeComponent();
            _patientService = patientService;
            _mainWindow = mainWindow;
            _patient = patient;
            
            // The view is its own binding source, so XAML can bind to the landmark collections.
            this.DataContext = this;
            
            // Landmarks must be loaded before the image, because loading saved placements calls
            // PlaceLandmark, which looks up each list item to mark it placed.
            LoadLandmarks();
            LoadPatientImage();
            icHardTissue.ItemsSource = HardTissueLandmarks;
            icSoftTissue.ItemsSource = SoftTissueLandmarks;
        }

        /// <summary>
        /// Fills both lists with fixed ids; these ids are the keys written to and read from the
        /// analysis JSON, so renaming one breaks older saved files.
        /// </summary>
        private void LoadLandmarks()
        {
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Sella (S)", Id = "S" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Nasion (N)", Id = "N" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Basion (Ba)", Id = "Ba" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Anterior Nasal Spine (ANS)", Id = "ANS" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Posterior Nasal Spine (PNS)", Id = "PNS" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Point A (A)", Id = "A" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Point B (B)", Id = "B" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Pogonion (Pog)", Id = "Pog" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Gnathion (Gn)", Id = "Gn" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Menton (Me)", Id = "Me" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Gonion (Go)", Id = "Go" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Porion (Po)", Id = "Po" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Orbitale (Or)", Id = "Or" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Pterygoid (Pt)", Id = "Pt" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Articulare (Ar)", Id = "Ar" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Condylion (Cd)", Id = "Cd" });
            
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Upper Incisor Edge (U1)", Id = "U1" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Upper Incisor Apex (U1A)", Id = "U1A" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Lower Incisor Edge (L1)", Id = "L1" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Lower Incisor Apex (L1A)", Id = "L1A" });

            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Upper First Premolar (U4)", Id = "U4" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Lower First Premolar (L4)", Id = "L4" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Upper First Molar (U6)", Id = "U6" });
            HardTissueLandmarks.Add(new LandmarkItem { DisplayName = "Lower First Molar (L6)", Id = "L6" });

            SoftTissueLandmarks.Add(new LandmarkItem { DisplayName = "Glabella (G)", Id = "G" });
            // Ids here are not all plain abbreviations: n_prime and the primed soft-tissue ids are
            // the stored keys, so they must stay exactly as written.
            SoftTissueLandmarks.Add(new LandmarkItem { DisplayName = "soft tissue Nasion (n')", Id = "n_prime" });
            SoftTissueLandmarks.Add(new LandmarkItem { DisplayName = "Pronasale (Prn)", Id = "Prn" });
            SoftTissueLandmarks.Add(new LandmarkItem { DisplayName = "Columella (Cm)", Id = "Cm" });
            SoftTissueLandmarks.Add(new LandmarkItem { DisplayName = "Subnasale (Sn)", Id = "Sn" });
            SoftTissueLandmarks.Add(new LandmarkItem { DisplayName = "Labial superius (Ls)", Id = "Ls" });
            SoftTissueLandmarks.Add(new LandmarkItem { DisplayName = "Labial inferius (Li)", Id = "Li" });
            SoftTissueLandmarks.Add(new LandmarkItem { DisplayName = "Sublabial (SL)", Id = "SL" });
            SoftTissueLandmarks.Add(new LandmarkItem { DisplayName = "soft tissue Pogonion (Pog')", Id = "Pog'" });
            SoftTissueLandmarks.Add(new LandmarkItem { DisplayName = "soft tissue Gnathion (Gn')", Id = "Gn'" });
            SoftTissueLandmarks.Add(new LandmarkItem { DisplayName = "soft tissue Menton (Me')", Id = "Me'" });
        }

        private void LoadPatientImage()
        {
            // Without a patient or an existing image file, only the transform and zoom text are
            // set up, and no saved analysis is read.
            if (_patient == null || string.IsNullOrEmpty(_patient.CephImagePath) || !File.Exists(_patient.CephImagePath))
            {
                UpdateTransform();
                return;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit so the file is not held open, and Freeze
            // makes the bitmap immutable and shareable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(_patient.CephImagePath);
            bitmap.EndInit();
            bitmap.Freeze();
            imgCeph.Source = bitmap;
            // The container takes the image's pixel size, which makes landmark coordinates pixel
            // positions and gives OnImageGridSizeChanged the size to fit.
            TransformContainer.Width = bitmap.PixelWidth;
            TransformContainer.Height = bitmap.PixelHeight;

            // Load Saved Placements
            try
            {
                // Any failure from here on ends loading without a message; values and landmarks
                // read before the failure stay applied.
                string analysisPath = StorageManager.ResolveAnalysisPath(_patient.PatientGuid, _patient.PatientIdNumber, _patient.CephImagePath);
                if (File.Exists(analysisPath))
                {
                    string json = File.ReadAllText(analysisPath);
                    using (JsonDocument doc = JsonDocument.Parse(json))
                    {
                        var root = doc.RootElement;
                        // Metadata keys are stored as two-element arrays whose scalar sits at
                        // index 0, e.g. "__TiltAngle__": [5.7, 0].
                        if (root.TryGetProperty("__TiltAngle__", out var tiltProp))
                        {
                            _tiltAngle = tiltProp[0].GetDouble();
                        }
                        if (root.TryGetProperty("__PixelsPerMm__", out var ruleProp))
                        {
                            _pixelsPerMm = ruleProp[0].GetDouble();
                        }
                        if (root.TryGetProperty("__CalibrationP1__", out var cp1Prop))
                        {
                            _savedCalibrationP1 = new Point(cp1Prop[0].GetDouble(), cp1Prop[1].GetDouble());
                        }
                        if (root.TryGetProperty("__CalibrationP2__", out var cp2Prop))
                        {
                            _savedCalibrationP2 = new Point(cp2Prop[0].GetDouble(), cp2Prop[1].GetDouble());
                        }
                        if (root.TryGetProperty("__CalibrationMm__", out var cpMmProp))
                        {
                            _calibrationMm = cpMmProp[0].GetDouble();
                        }
                        // Landmark entries are any key not starting with "__" whose value is a
                        // two-number array; placing them here also pushes them onto the undo
                        // stack.
                        foreach (var p in root.EnumerateObject())
                        {
                            string id = p.Name;
                            if (id.StartsWith("__")) continue;
                            var val = p.Value;
                            if (val.ValueKind == JsonValueKind.Array && val.GetArrayLength() == 2)
                            {
                                double x = val[0].GetDouble();
                                double y = val[1].GetDouble();
                                PlaceLandmark(id, x, y);
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Runs after loading so markers created before any transform existed get the inverse
            // scale and the saved tilt is shown.
            UpdateTransform();
        }

        /// <summary>
        /// Toggles the reference planes; each click either builds all lines and labels from the
        /// current placements or removes them all.
        /// </summary>
        private void btnDrawLines_Click(object sender, RoutedEventArgs e)
        {
            _isReferenceLinesVisible = !_isReferenceLinesVisible;
            
            // Only landmarks that define a plane stay visible while the lines are shown; the rest
            // are hidden, not removed, so their placements and shapes remain.
            string[] allowed = new string[] { "S", "N", "Po", "Or", "ANS", "PNS", "U6", "U1", "Go", "Me" };

            if (_isReferenceLinesVisible)
            {
                // Hide all dots except allowed ones
                foreach (var kvp in _landmarkShapes)
                {
                    if (Array.IndexOf(allowed, kvp.Key) >= 0)
                    {
                        kvp.Value.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        kvp.Value.Visibility = Visibility.Hidden;
                    }
                }

                var lines = new[]
                {
                    (L1: "S", L2: "N", Color: Brushes.Cyan, Label: "SN Plane (مستوى قاعدة الجمجمة)"),
                    (L1: "Po", L2: "Or", Color: Brushes.Yellow, Label: "FH Plane (مستوى فرانكفورت)"),
                    (L1: "ANS", L2: "PNS", Color: Brushes.LimeGreen, Label: "Palatal Plane (المستوى الحنكي)"),
                    (L1: "U6", L2: "U1", Color: Brushes.Orange, Label: "Occlusal Plane (المستوى الإطباقي)"),
                    (L1: "Go", L2: "Me", Color: Brushes.Magenta, Label: "Mandibular Plane (مستوى الفك السفلي)")
                };

                // A plane is drawn only when both its endpoints are placed; a plane whose
                // landmarks are placed after this toggle appears only after toggling off and on.
                foreach (var l in lines)
                {
                    // The Tag "S-N" style string is how later position updates find the endpoints,
                    // so landmark ids used here must not contain a hyphen.
                    if (_landmarkPlacements.ContainsKey(l.L1) && _landmarkPlacements.ContainsKey(l.L2))
                    {
                        Line line = new Line
                        {
                            Stroke = l.Color,
                            StrokeThickness = 2,
                            StrokeDashArray = new DoubleCollection { 4, 4 },
                            Tag = $"{l.L1}-{l.L2}"
                        };
                        // Lines are added without coordinates; UpdateTransform at the end of the
                        // handler sets them through UpdateLandmarkPositions.
                        OverlayCanvas.Children.Add(line);
                        _referenceLines.Add(line);

                        Border border = new Border
                        {
                            Background = new SolidColorBrush(Color.FromArgb(180, 15, 23, 42)),
                            CornerRadius = new CornerRadius(3),
                            Padding = new Thickness(5, 2, 5, 2),
                            Child = new TextBlock
                            {
                                Text = l.Label,
                                Foreground = l.Color,
                                FontSize = 10,
                                FontWeight = FontWeights.Bold
                            },
                            Tag = $"{l.L1}-{l.L2}"
                        };
                        OverlayCanvas.Children.Add(border);
                        _referenceLabels.Add(border);
                    }
                }
            }
            else
            {
                // Remove lines and labels
                foreach (var kvp in _landmarkShapes)
                {
                    // Turning the planes off makes every marker visible again, including ones
                    // hidden when the planes were turned on.
                    kvp.Value.Visibility = Visibility.Visible;
                }

                foreach (var line in _referenceLines)
                {
                    OverlayCanvas.Children.Remove(line);
                }
                foreach (var label in _referenceLabels)
                {
                    OverlayCanvas.Children.Remove(label);
                }
                _referenceLines.Clear();
                _referenceLabels.Clear();
            }

            UpdateTransform();
        }

        /// <summary>
        /// Writes the current analysis to the analysis file only; the database is not touched here,
        /// unlike btnResults_Click.
        /// </summary>
        private void btnSaveAnalysis_Click(object sender, RoutedEventArgs e)
        {
            // AsyncRelayCommand runs the async body when Execute is called; the click handler
            // returns without waiting for the save to finish.
            var command = new AsyncRelayCommand(async () => {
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
                    // Every value is written as a two-number array so the loader can read all keys
                    // the same way; scalars use [value, 0].
                    string path = StorageManager.GetAnalysisPath(_patient.PatientGuid);

                    var data = new Dictionary<string, object>();
                    data["__TiltAngle__"] = new double[] { _tiltAngle, 0 };
                    data["__PixelsPerMm__"] = new double[] { _pixelsPerMm, 0 };
                    // Zoom and pan are saved with the analysis; the loader in this class reads
                    // only tilt, scale ratio and calibration.
                    data["__ZoomScale__"] = new double[] { _scale, 0 };
                    data["__OffsetX__"] = new double[] { _offset.X, 0 };
                    data["__OffsetY__"] = new double[] { _offset.Y, 0 };
                    if (_savedCalibrationP1.HasValue)
                    {
                        data["__CalibrationP1__"] = new double[] { _savedCalibrationP1.Value.X, _savedCalibrationP1.Value.Y };
                    }
                    if (_savedCalibrationP2.HasValue)
                    {
                        data["__CalibrationP2__"] = new double[] { _savedCalibrationP2.Value.X, _savedCalibrationP2.Value.Y };
                    }
                    if (_calibrationMm > 0)
                    {
                        data["__CalibrationMm__"] = new double[] { _calibrationMm, 0 };
                    }
                    // Landmark keys go last so they share the flat object with the "__" metadata
                    // keys; the loader skips the metadata by that prefix.
                    foreach (var kvp in _landmarkPlacements)
                    {
                        data[kvp.Key] = new double[] { kvp.Value.X, kvp.Value.Y };
                    }

                    // Preserve Custom Points if they exist
                    if (File.Exists(path))
                    {
                        try
                        {
                            var oldJson = await File.ReadAllTextAsync(path);
                            using var doc = JsonDocument.Parse(oldJson);
                            if (doc.RootElement.TryGetProperty("__CustomPoints__", out var customPointsProp))
                            {
                                var customPoints = new List<object>();
                                foreach (var cp in customPointsProp.EnumerateArray())
                                {
                                    double x = cp.GetProperty("x").GetDouble();
                                    double y = cp.GetProperty("y").GetDouble();
                                    // A JSON null colour falls back to opaque red; a missing x, y
                                    // or c property throws, which is caught and drops all custom
                                    // points from this save.
                                    string color = cp.GetProperty("c").GetString() ?? "#FFFF0000";
                                    customPoints.Add(new { x = x, y = y, c = color });
                                }
                                data["__CustomPoints__"] = customPoints;
                            }
                        }
                        catch (Exception) { }
                    }

                    var analysisJson = JsonSerializer.Serialize(data);
                    await File.WriteAllTextAsync(path, analysisJson);

                    CustomMessageBox.Show("تم حفظ النقاط وميل الأشعة بنجاح!", "حفظ التحليل", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show("حدث خطأ أثناء الحفظ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            });
            command.Execute(null);
        }

        private void btnDiagram_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToCephDiagram(_patient);
        }

        /// <summary>
        /// Saves the analysis to the database and the analysis file, then opens the results screen
        /// for the patient.
        /// </summary>
        private void btnResults_Click(object sender, RoutedEventArgs e)
        {
            var command = new AsyncRelayCommand(async () => {
                if (_patient == null)
                {
                    CustomMessageBox.Show("الرجاء فتح ملف مريض أولاً.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                try
                {
                    // The JSON is built before a missing patient GUID is assigned, so the
                    // custom-point lookup inside uses the GUID as it was.
                    string json = BuildAnalysisJson();
                    // A patient with an empty GUID gets a new one in memory, and the service is
                    // then asked by the patient's Id to ensure a stored GUID.
                    if (_patient.PatientGuid == Guid.Empty)
                    {
                        _patient.PatientGuid = Guid.NewGuid();
                        await _patientService.EnsurePatientHasGuidAsync(_patient.Id);
                    }
                    var updateResult = await _patientService.UpdateAnalysisDataAsync(_patient.PatientGuid, json, AnalysisType.Ceph);
                    string path = StorageManager.GetAnalysisPath(_patient.PatientGuid);
                    string? directory = System.IO.Path.GetDirectoryName(path);
                    if (directory != null)
                    {
                        // The folder is created first so the file write below does not fail on a
                        // missing directory.
                        Directory.CreateDirectory(directory);
                    }
                    // The same JSON goes to both the database and the analysis file; if either
                    // write fails, the catch below shows the error and the results page is not
                    // opened with stale data.
                    await File.WriteAllTextAsync(path, json);
                    // The database result is checked only after the file write, so a failed
                    // database update still leaves the new file on disk before the error is shown.
                    if (!updateResult.Success)
                        throw new InvalidOperationException(updateResult.Error.ToString());
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show("حدث خطأ أثناء الحفظ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Navigation runs only once the save above succeeded.
                _mainWindow.NavigateToResults(_patient);
            });
            command.Execute(null);
        }

        /// <summary>
        /// Builds the same JSON shape as btnSaveAnalysis_Click, synchronously; _patient must be
        /// non-null, which btnResults_Click checks before calling.
        /// </summary>
        private string BuildAnalysisJson()
        {
            var data = new Dictionary<string, object>();
            data["__TiltAngle__"] = new double[] { _tiltAngle, 0 };
            data["__PixelsPerMm__"] = new double[] { _pixelsPerMm, 0 };
            data["__ZoomScale__"] = new double[] { _scale, 0 };
            data["__OffsetX__"] = new double[] { _offset.X, 0 };
            data["__OffsetY__"] = new double[] { _offset.Y, 0 };
            if (_savedCalibrationP1.HasValue)
            {
                data["__CalibrationP1__"] = new double[] { _savedCalibrationP1.Value.X, _savedCalibrationP1.Value.Y };
            }
            if (_savedCalibrationP2.HasValue)
            {
                data["__CalibrationP2__"] = new double[] { _savedCalibrationP2.Value.X, _savedCalibrationP2.Value.Y };
            }
            if (_calibrationMm > 0)
            {
                data["__CalibrationMm__"] = new double[] { _calibrationMm, 0 };
            }
            foreach (var kvp in _landmarkPlacements)
            {
                data[kvp.Key] = new double[] { kvp.Value.X, kvp.Value.Y };
            }

            // Preserve Custom Points if they exist
            string path = StorageManager.GetAnalysisPath(_patient.PatientGuid);
            // Same preservation of __CustomPoints__ as in btnSaveAnalysis_Click; any read or parse
            // failure leaves them out of the result.
            if (File.Exists(path))
            {
                try
                {
                    var oldJson = File.ReadAllText(path);
                    using var doc = JsonDocument.Parse(oldJson);
                    if (doc.RootElement.TryGetProperty("__CustomPoints__", out var customPointsProp))
                    {
                        var customPoints = new List<object>();
                        foreach (var cp in customPointsProp.EnumerateArray())
                        {
                            double x = cp.GetProperty("x").GetDouble();
                            double y = cp.GetProperty("y").GetDouble();
                            string color = cp.GetProperty("c").GetString() ?? "#FFFF0000";
                            customPoints.Add(new { x = x, y = y, c = color });
                        }
                        data["__CustomPoints__"] = customPoints;
                    }
                }
                catch (Exception) { }
            }

            return JsonSerializer.Serialize(data);
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToPatientDetails(_patient);
        }

        private void btnGoHome_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToDashboard();
        }

        /// <summary>
        /// Handles a click on a list entry: exactly one item across both lists ends up selected,
        /// and it becomes the landmark the next image click places.
        /// </summary>
        private void Landmark_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.DataContext is LandmarkItem item)
            {
                // Deselect all items first
                foreach (var h in HardTissueLandmarks) h.IsSelected = false;
                foreach (var s in SoftTissueLandmarks) s.IsSelected = false;

                // Select the clicked one
                item.IsSelected = true;
                _activeLandmarkId = item.Id;
                _activeTool = "pointer";
                // Marking it handled stops the press from bubbling on to ancestor handlers.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Rebuilds the full render transform and everything that depends on it; most handlers call
        /// this after changing state rather than updating pieces themselves.
        /// </summary>
        private void UpdateTransform()
        {
            TransformGroup tg = new TransformGroup();
            // Order matters: rotate, then scale, then translate, so pan stays in screen units and
            // tilt turns the image about the container's origin before zooming.
            if (_tiltAngle != 0)
            {
                tg.Children.Add(new RotateTransform(_tiltAngle));
            }
            
            // Example: a fit of 0.4 and a wheel zoom of 1.21 give a total of 0.484, while the
            // label reads 121% because it shows only the user zoom.
            double totalScale = _fitScale * _scale;
            tg.Children.Add(new ScaleTransform(totalScale, totalScale));
            tg.Children.Add(new TranslateTransform(_offset.X, _offset.Y));
            TransformContainer.RenderTransform = tg;
            
            txtZoom.Text = $"{(int)(_scale * 100)}%";
            
            // Landmarks and plane lines are positioned before rescaling markers; both steps are
            // needed after any placement change.
            UpdateLandmarkPositions();

            // Compensate marker sizes to stay small
            double invScale = 1.0 / totalScale;
            foreach (var kvp in _landmarkShapes)
            {
                if (kvp.Value is Grid g && g.Children.Count > 0)
                {
                    if (g.Children[0] is Ellipse e)
                    {
                        e.RenderTransform = new ScaleTransform(invScale, invScale);
                    }
                }
            }

            // Also called here so the ruler reappears after calibration is cancelled or the view
            // changes.
            UpdateCalibrationVisual();
        }

        /// <summary>
        /// Moves every overlay element to match _landmarkPlacements; ids without a placement are
        /// left where they are.
        /// </summary>
        private void UpdateLandmarkPositions()
        {
            foreach (var kvp in _landmarkShapes)
            {
                if (_landmarkPlacements.TryGetValue(kvp.Key, out Point imgPos))
                {
                    // 4.5 is half the 9-unit dot, so the dot is centred on the stored point rather
                    // than having its corner there.
                    Canvas.SetLeft(kvp.Value, imgPos.X - 4.5);
                    Canvas.SetTop(kvp.Value, imgPos.Y - 4.5);
                }
            }

            foreach (var line in _referenceLines)
            {
                // Split on '-' recovers the two landmark ids from the Tag; lines whose ids are not
                // both placed keep their old coordinates.
                var ids = ((string)line.Tag).Split('-');
                if (ids.Length == 2 && 
                    _landmarkPlacements.TryGetValue(ids[0], out Point p1) && 
                    _landmarkPlacements.TryGetValue(ids[1], out Point p2))
                {
                    line.X1 = p1.X;
                    line.Y1 = p1.Y;
                    line.X2 = p2.X;
                    line.Y2 = p2.Y;
                }
            }

            foreach (var label in _referenceLabels)
            {
                var ids = ((string)label.Tag).Split('-');
                // Labels hang off the first landmark of their pair, 10 right and 15 up from it in
                // image units.
                if (ids.Length == 2 && _landmarkPlacements.TryGetValue(ids[0], out Point p1))
                {
                    Canvas.SetLeft(label, p1.X + 10);
                    Canvas.SetTop(label, p1.Y - 15);
                }
            }
        }

        private void OnImageGridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Does nothing until an image is loaded and the grid has a real size, which would
            // otherwise divide by zero or fit to nothing.
            if (imgCeph.Source == null) return;
            double viewWidth = ImageGrid.ActualWidth;
            double viewHeight = ImageGrid.ActualHeight;
            if (viewWidth <= 0 || viewHeight <= 0) return;

            // The smaller of the two ratios fits the whole image in the view without cropping.
            // Example: an 800×600 view and a 2000×1000 image give min(0.4, 0.6) = 0.4. The
            // container's pixel size is used, the unit the image is laid out in.
            _fitScale = Math.Min(viewWidth / TransformContainer.Width, viewHeight / TransformContainer.Height);
            UpdateTransform();
        }

        /// <summary>
        /// Shows the saved ruler only when both ends and a positive length exist; otherwise it is
        /// collapsed.
        /// </summary>
        private void UpdateCalibrationVisual()
        {
            if (_savedCalibrationP1.HasValue && _savedCalibrationP2.HasValue && _calibrationMm > 0)
            {
                var p1 = _savedCalibrationP1.Value;
                var p2 = _savedCalibrationP2.Value;

                RulerLine.X1 = p1.X;
                RulerLine.Y1 = p1.Y;
                RulerLine.X2 = p2.X;
                RulerLine.Y2 = p2.Y;

                txtRulerMm.Text = $"{_calibrationMm}mm";

                // The label is centred roughly on the ruler's midpoint; e.g. ends at (100,100) and
                // (100,400) put its corner at (80,240).
                double midX = (p1.X + p2.X) / 2;
                double midY = (p1.Y + p2.Y) / 2;

                Canvas.SetLeft(RulerLabelBorder, midX - 20);
                Canvas.SetTop(RulerLabelBorder, midY - 10);

                CalibrationRulerVisual.Visibility = Visibility.Visible;
            }
            else
            {
                CalibrationRulerVisual.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// With Po and Or placed, rotates the image so the Po–Or line is level; without them, opens
        /// a slider window to set the tilt by hand.
        /// </summary>
        private void btnAdjustTilt_Click(object sender, RoutedEventArgs e)
        {
            if (_landmarkPlacements.ContainsKey("Po") && _landmarkPlacements.ContainsKey("Or"))
            {
                Point po = _landmarkPlacements["Po"];
                Point or = _landmarkPlacements["Or"];

                double dx = or.X - po.X;
                double dy = or.Y - po.Y;
                // Example: Po (100,200) and Or (300,180) give dx 200, dy −20, an angle of about
                // −5.7°, and a tilt of +5.7°, a clockwise turn that levels the line.
                double angleDeg = Math.Atan2(dy, dx) * 180.0 / Math.PI;

                _tiltAngle = -angleDeg;

                // When Or lies left of Po the raw angle is near ±180°; shifting by 180° levels the
                // same line without turning the image upside down. Example: −174.3° tilt becomes
                // +5.7°... (raw +174.3° becomes −5.7°).
                if (Math.Abs(_tiltAngle) > 90)
                {
                    _tiltAngle = (_tiltAngle > 0) ? _tiltAngle - 180 : _tiltAngle + 180;
                }

                UpdateTransform();
                
                // The button turns green to show the tilt now comes from the landmarks.
                btnAdjustTilt.Background = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                btnAdjustTilt.Foreground = Brushes.White;
            }
            else
            {
                var tiltWindow = new Window
                {
                    Title = "تعديل ميل الأشعة يدوياً",
                    Width = 400,
                    Height = 120,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Topmost = true,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStyle = WindowStyle.ToolWindow,
                    Background = new SolidColorBrush(Color.FromRgb(15, 23, 42))
                };

                var panel = new StackPanel { Margin = new Thickness(20) };
                panel.Children.Add(new TextBlock
                {
                    Text = "حرك المؤشر لضبط زاوية دوران الأشعة",
                    Foreground = Brushes.White,
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center
                });

                // The slider spans ±45° in whole degrees; a current tilt beyond that range is
                // shown at the nearest end because the slider coerces its value.
                var slider = new Slider
                {
                    Minimum = -45,
                    Maximum = 45,
                    Value = _tiltAngle,
                    TickFrequency = 1,
                    IsSnapToTickEnabled = true
                };

                // Each slider move applies at once; the window is modeless, so the view keeps
                // responding while it is open.
                slider.ValueChanged += (s, ev) =>
                {
                    _tiltAngle = slider.Value;
                    UpdateTransform();
                };

                panel.Children.Add(slider);
                tiltWindow.Content = panel;
                tiltWindow.Show();
            }
        }

        /// <summary>
        /// Enters calibration mode: clears old ruler clicks and landmark selection so the next two
        /// left clicks on the image go to the ruler.
        /// </summary>
        private void btnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            _isCalibrating = true;
            _calibrationPoints.Clear();
            _activeLandmarkId = null;
            _activeTool = "pointer";
            
            foreach (var h in HardTissueLandmarks) h.IsSelected = false;
            foreach (var s in SoftTissueLandmarks) s.IsSelected = false;

            CalibrationLine.Visibility = Visibility.Collapsed;
            // The saved ruler is hidden now; if the new calibration is not confirmed,
            // UpdateTransform shows the previous one again.
            CalibrationRulerVisual.Visibility = Visibility.Collapsed;
            CustomMessageBox.Show("يرجى الضغط على نقطتين على المسطرة الموجودة في الأشعة لتحديد مقياس الرسم.", "معايرة المسطرة", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// TranslatePoint maps through the container's render transform, so the result is in image
        /// coordinates, independent of zoom, pan and tilt.
        /// </summary>
        private Point ScreenToImage(Point screenPos)
        {
            return ImageGrid.TranslatePoint(screenPos, TransformContainer);
        }

        /// <summary>
        /// Dispatches a press by priority: a right button always starts panning, even during
        /// calibration; a left button calibrates if that mode is on, otherwise places the active
        /// landmark.
        /// </summary>
        private void ImageGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _lastMousePos = e.GetPosition(ImageGrid);

            if (e.RightButton == MouseButtonState.Pressed)
            {
                _isPanning = true;
                // Capturing the mouse keeps move and up events coming while the cursor leaves the
                // grid during a pan.
                ImageGrid.CaptureMouse();
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed && _isCalibrating)
            {
                Point mousePos = e.GetPosition(ImageGrid);
                Point imgPos = ScreenToImage(mousePos);
                
                _calibrationPoints.Add(imgPos);
                
                // The first point starts a zero-length guide line whose far end
                // ImageGrid_MouseMove then pulls to the cursor.
                if (_calibrationPoints.Count == 1)
                {
                    Point p = _calibrationPoints[0];
                    CalibrationLine.X1 = p.X;
                    CalibrationLine.Y1 = p.Y;
                    CalibrationLine.X2 = p.X;
                    CalibrationLine.Y2 = p.Y;
                    CalibrationLine.Visibility = Visibility.Visible;
                }
                else if (_calibrationPoints.Count == 2)
                {
                    // Calibration mode ends at the second click even if the dialog is cancelled;
                    // closing it without confirming leaves the previous scale and ruler unchanged.
                    _isCalibrating = false;
                    CalibrationLine.Visibility = Visibility.Collapsed;

                    Point p1 = _calibrationPoints[0];
                    Point p2 = _calibrationPoints[1];
                    
                    // Distance is in image units, so it does not depend on zoom. Example: ends at
                    // (100,100) and (100,400) are 300 apart; entering 10 mm gives 30 pixels per
                    // mm.
                    double pixelDist = Math.Sqrt(Math.Pow(p2.X - p1.X, 2) + Math.Pow(p2.Y - p1.Y, 2));

                    Window dialog = new Window
                    {
                        Title = "تحديد الطول الحقيقي",
                        Width = 300,
                        Height = 150,
                        WindowStartupLocation = WindowStartupLocation.CenterScreen,
                        Background = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                        WindowStyle = WindowStyle.ToolWindow,
                        Topmost = true
                    };

                    StackPanel sp = new StackPanel { Margin = new Thickness(15) };
                    sp.Children.Add(new TextBlock { Text = "أدخل الطول بالمليمتر (مثلاً 10 أو 50):", Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 10) });
                    TextBox txtInput = new TextBox { Text = "10", Background = new SolidColorBrush(Color.FromRgb(30, 41, 59)), Foreground = Brushes.White, BorderThickness = new Thickness(1) };
                    sp.Children.Add(txtInput);
                    Button btnOk = new Button { Content = "تأكيد", Margin = new Thickness(0, 10, 0, 0), Background = new SolidColorBrush(Color.FromRgb(56, 189, 248)), BorderThickness = new Thickness(0) };
                    btnOk.Click += (s, ev) =>
                    {
                        // Parsing uses the current culture, and only positive numbers are
                        // accepted; other input shows a message and keeps the dialog open.
                        if (double.TryParse(txtInput.Text, out double mm) && mm > 0)
                        {
                            _pixelsPerMm = pixelDist / mm;
                            _calibrationMm = mm;
                            _savedCalibrationP1 = p1;
                            _savedCalibrationP2 = p2;
                            UpdateCalibrationVisual();
                            CustomMessageBox.Show($"تمت المعايرة بنجاح!\nالمقياس الحالي: {pixelDist:F1} بكسل = {mm} ملم", "نجاح المعايرة", MessageBoxButton.OK, MessageBoxImage.Information);
                            dialog.Close();
                        }
                        else
                        {
                            CustomMessageBox.Show("يرجى إدخال رقم صحيح أكبر من الصفر.");
                        }
                    };
                    sp.Children.Add(btnOk);
                    dialog.Content = sp;
                    // ShowDialog blocks until the dialog closes, so the mouse handler finishes
                    // only after calibration is confirmed or abandoned.
                    dialog.ShowDialog();
                }
            }
            else if (e.LeftButton == MouseButtonState.Pressed && _activeTool == "pointer" && !string.IsNullOrEmpty(_activeLandmarkId))
            {
                // Click-to-place active point on coordinate canvas under cursor
                Point mousePos = e.GetPosition(ImageGrid);
                Point imgPos = ScreenToImage(mousePos);
                // The placement goes at the cursor; if the landmark was already placed, its marker
                // is moved rather than duplicated.
                PlaceLandmark(_activeLandmarkId!, imgPos.X, imgPos.Y);

                // Auto-advance to the next landmark in the list, or deselect after the last one
                AutoAdvanceLandmark();
            }
        }

        /// <summary>
        /// Records or overwrites a landmark's position and builds its marker the first time an id
        /// appears; later calls for that id only move the existing marker.
        /// </summary>
        private void PlaceLandmark(string id, double x, double y)
        {
            _landmarkPlacements[id] = new Point(x, y);
            _landmarkPlacementOrder.Push(id);

            if (!_landmarkShapes.ContainsKey(id))
            {
                Grid markerGrid = new Grid
                {
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0)
                };

                Ellipse shape = new Ellipse
                {
                    Width = 9,
                    Height = 9,
                    Fill = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
                    Stroke = Brushes.White,
                    StrokeThickness = 2,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Cursor = Cursors.SizeAll,
                    RenderTransformOrigin = new Point(0.5, 0.5)
                };
                markerGrid.Children.Add(shape);

                // Sync with current transform scale
                if (TransformContainer.RenderTransform is TransformGroup tg)
                {
                    foreach (var t in tg.Children)
                    {
                        if (t is ScaleTransform scaleT)
                        {
                            shape.RenderTransform = new ScaleTransform(1.0 / scaleT.ScaleX, 1.0 / scaleT.ScaleY);
                            break;
                        }
                    }
                }

                // The id text sits 14 units to the right of the dot's corner so it does not cover
                // it.
                TextBlock lbl = new TextBlock
                {
                    Text = id,
                    Foreground = Brushes.Yellow,
                    FontWeight = FontWeights.Bold,
                    FontSize = 10,
                    Margin = new Thickness(14, -3, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Top,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 1 }
                };
                markerGrid.Children.Add(lbl);

                // Click & drag mechanics
                markerGrid.MouseDown += (s, args) =>
                {
                    if (args.LeftButton == MouseButtonState.Pressed)
                    {
                        _isDragging = true;
                        _draggingLandmarkId = id;
                        Point mp = args.GetPosition(ImageGrid);
                        _dragStartImgPos = ScreenToImage(mp);
                        // The capture is on ImageGrid, so its MouseMove and MouseUp handlers drive
                        // and end the drag.
                        ImageGrid.CaptureMouse();
                        args.Handled = true;
                    }
                };

                OverlayCanvas.Children.Add(markerGrid);
                _landmarkShapes[id] = markerGrid;
            }
            
            // Ids that match no list item, such as unknown keys from a saved file, still get a
            // marker but mark nothing as placed.
            var landmarkItem = FindLandmarkItem(id);
            if (landmarkItem != null)
                landmarkItem.IsPlaced = true;

            UpdateLandmarkPositions();
        }

        /// <summary>
        /// Searches hard-tissue items first, then soft-tissue; returns the first item with a
        /// matching id or null.
        /// </summary>
        private LandmarkItem? FindLandmarkItem(string id)
        {
            foreach (var h in HardTissueLandmarks)
                if (h.Id == id) return h;
            foreach (var s in SoftTissueLandmarks)
                if (s.Id == id) return s;
            return null;
        }

        /// <summary>
        /// Treats both lists as one sequence and selects the item after the active one. Example:
        /// after L6, the last hard-tissue item, G is selected; after the last soft-tissue item,
        /// everything is deselected.
        /// </summary>
        private void AutoAdvanceLandmark()
        {
            bool foundCurrent = false;
            foreach (var h in HardTissueLandmarks)
            {
                if (foundCurrent)
                {
                    SelectLandmark(h.Id);
                    return;
                }
                if (h.Id == _activeLandmarkId) foundCurrent = true;
            }
            foreach (var s in SoftTissueLandmarks)
            {
                if (foundCurrent)
                {
                    SelectLandmark(s.Id);
                    return;
                }
                if (s.Id == _activeLandmarkId) foundCurrent = true;
            }
            
            // Reached only when the active id was the final item; an id found in neither list
            // leaves the selection unchanged.
            if (foundCurrent)
            {
                foreach (var h in HardTissueLandmarks) h.IsSelected = false;
                foreach (var s in SoftTissueLandmarks) s.IsSelected = false;
                _activeLandmarkId = null;
            }
        }

        /// <summary>
        /// Makes id the only selected item in both lists and the landmark that the next click
        /// places.
        /// </summary>
        private void SelectLandmark(string id)
        {
            foreach (var h in HardTissueLandmarks)
                h.IsSelected = (h.Id == id);
            foreach (var s in SoftTissueLandmarks)
                s.IsSelected = (s.Id == id);
            _activeLandmarkId = id;
            _activeTool = "pointer";
        }

        private void ImageGrid_MouseMove(object sender, MouseEventArgs e)
        {
            Point current = e.GetPosition(ImageGrid);

            // A drag takes priority over panning and the calibration guide; the landmark is moved
            // to the cursor's image position on every move.
            if (_isDragging && _draggingLandmarkId != null)
            {
                _landmarkPlacements[_draggingLandmarkId] = ScreenToImage(current);
                var li = FindLandmarkItem(_draggingLandmarkId);
                if (li != null) li.IsPlaced = true;
                UpdateTransform();
                return;
            }

            if (_isPanning)
            {
                // Pan moves by the change since the last event, and _lastMousePos is advanced so
                // movements are not counted twice.
                Vector delta = current - _lastMousePos;
                _offset.X += delta.X;
                _offset.Y += delta.Y;
                _lastMousePos = current;
                UpdateTransform();
                return;
            }

            // While waiting for the second ruler click, the guide line's far end follows the
            // cursor in image coordinates.
            if (_isCalibrating && _calibrationPoints.Count == 1)
            {
                Point imgPos = ScreenToImage(current);
                CalibrationLine.X2 = imgPos.X;
                CalibrationLine.Y2 = imgPos.Y;
            }
        }

        private void ImageGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Any button release ends a drag; panning ends only when the right button is released.
            if (_isDragging)
            {
                _isDragging = false;
                _draggingLandmarkId = null;
                ImageGrid.ReleaseMouseCapture();
                return;
            }

            if (_isPanning && e.RightButton == MouseButtonState.Released)
            {
                _isPanning = false;
                ImageGrid.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Removes the most recently placed landmark outright, including its marker, rather than
        /// restoring an earlier position.
        /// </summary>
        private void btnUndoLandmark_Click(object sender, RoutedEventArgs e)
        {
            // The count check uses placements, so the stack is popped only while at least one
            // landmark is placed.
            if (_landmarkPlacements.Count == 0) return;

            string lastId = _landmarkPlacementOrder.Pop();
            _landmarkPlacements.Remove(lastId);

            if (_landmarkShapes.TryGetValue(lastId, out var shape) && shape != null)
            {
                OverlayCanvas.Children.Remove(shape);
                _landmarkShapes.Remove(lastId);
            }

            var li = FindLandmarkItem(lastId);
            if (li != null) li.IsPlaced = false;

            // Selection is cleared so the next image click does not place the previous active
            // landmark again.
            _activeLandmarkId = null;
            foreach (var h in HardTissueLandmarks) h.IsSelected = false;
            foreach (var s in SoftTissueLandmarks) s.IsSelected = false;

            UpdateTransform();
        }

        /// <summary>
        /// Each wheel notch multiplies or divides the zoom by 1.1; e.g. two notches forward from
        /// 1.0 give 1.21, shown as 121%.
        /// </summary>
        private void ImageGrid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0) _scale *= 1.1;
            else _scale /= 1.1;
            
            // Clamping to 0.1–10 keeps repeated scrolling from shrinking the image to nothing or
            // zooming without limit.
            if (_scale < 0.1) _scale = 0.1;
            if (_scale > 10.0) _scale = 10.0;

            UpdateTransform();
        }
    }
}
