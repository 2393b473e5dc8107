/*
 * Shows a patient's cephalometric results: it loads the X-ray, reads the saved landmark
 * coordinates and calibration, computes measurements through CephCalculator, lists them by
 * category and writes an English diagnosis into DiagnosisText. The analysis JSON comes from
 * PatientService first and from a file on disk second. Landmark keys map to [x, y] pairs in bitmap
 * pixels, and keys starting with "__" carry the tilt angle and pixels-per-millimetre. Choosing a
 * category filters the list and redraws OverlayCanvas; choosing a measurement draws its lines and
 * points and, for angles, a protractor with an optional red normal line. One TransformGroup on
 * TransformContainer applies the tilt, the fit-times-zoom scale and the pan, and landmark dots are
 * counter-scaled so they keep one screen size.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using System.Collections.Generic;
using TorriBex.Models;
using TorriBex.Helpers;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Text.Json;
using System.Linq;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Text.RegularExpressions;
using TorriBex.Services;

namespace TorriBex.Views
{
    public partial class ResultsView : UserControl
    {
        private readonly MainWindow _mainWindow;
        private readonly Patient _patient;
        private readonly PatientService _patientService;
        /// <summary>
        /// Every measurement CephCalculator returned for the loaded landmarks. Category filters,
        /// the final report and the "All" overlay all read this list, and it stays empty until
        /// LoadAnalysisData succeeds.
        /// </summary>
        private List<AnalysisResult> _allResults = new List<AnalysisResult>();
        /// <summary>
        /// Landmark name to position in bitmap pixels, filled from the analysis JSON. Every drawing
        /// method looks points up here by the names in AnalysisResult.PointIds.
        /// </summary>
        private Dictionary<string, Point2D> _landmarks = new Dictionary<string, Point2D>();
        /// <summary>
        /// Calibration read from "__PixelsPerMm__"; it stays at 1.0 when the JSON has no such key.
        /// </summary>
        private double _pixelsPerMm = 1.0;
        /// <summary>
        /// Image tilt in degrees from "__TiltAngle__". It feeds the RotateTransform built in
        /// UpdateTransform and placed by ApplyTiltTransform.
        /// </summary>
        private double _tiltAngle = 0;
        private string _currentCategory = "Skeletal";

        /// <summary>
        /// User zoom factor, changed by the mouse wheel and clamped to 0.1–10. It multiplies
        /// _fitScale to give the container's final scale.
        /// </summary>
        private double _scale = 1.0;
        /// <summary>
        /// Scale that fits the whole bitmap inside ImageGrid, recomputed on load and on every
        /// resize.
        /// </summary>
        private double _fitScale = 1.0;
        /// <summary>
        /// Last pointer position in ImageGrid coordinates; each pan step adds the difference from
        /// it to _offset.
        /// </summary>
        private Point _lastMousePos;
        private bool _isPanning = false;
        /// <summary>
        /// Pan offset in ImageGrid units. It feeds the TranslateTransform that comes last in the
        /// group, so panning is not affected by zoom.
        /// </summary>
        private Point _offset = new Point(0, 0);

        /// <summary>
        /// Labels are built from TranslationProxy keys. The task returned by LoadAnalysisData is
        /// not awaited, so the view can appear before results arrive; that method reports its own
        /// failures in DiagnosisText.
        /// </summary>
        public ResultsView(MainWindow mainWindow, Patient patient, PatientService patientService)
        {
            _patientService = patientService;
            InitializeComponent();

            _mainWindow = mainWindow;
            _patient = patient;

            PatientNameText.Text = TranslationProxy.Instance["results.patient_label"] + " " + patient.PatientName;
            PatientIdText.Text = TranslationProxy.Instance["patient.id_label"] + " " + patient.PatientIdNumber;

            // The image goes first: it sets TransformContainer's pixel size, which the fit scale
            // and the tilt centre depend on.
            LoadPatientImage();
            LoadAnalysisData();
        }

        #region Image And Tilt
        /// <summary>
        /// Returns without doing anything when there is no image path or the file is missing. In
        /// that case CephImage.Source stays null, and the Loaded and SizeChanged handlers then skip
        /// fitting.
        /// </summary>
        private void LoadPatientImage()
        {
            if (_patient == null || string.IsNullOrEmpty(_patient.CephImagePath) || !File.Exists(_patient.CephImagePath))
                return;

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the image file is not held open after
            // loading. Freeze then makes the bitmap read-only.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(_patient.CephImagePath);
            bitmap.EndInit();
            bitmap.Freeze();

            CephImage.Source = bitmap;
            // The container is sized in bitmap pixels, the unit of the landmarks and the tilt
            // centre, whatever DPI the file declares.
            TransformContainer.Width = bitmap.PixelWidth;
            TransformContainer.Height = bitmap.PixelHeight;
            // The fit needs ImageGrid's real size, which exists only after layout, so the first
            // fit happens in CephImage_Loaded.
            CephImage.Loaded += CephImage_Loaded;
            CephImage.Unloaded += CephImage_Unloaded;
        }

        /// <summary>
        /// Runs once the image element is in the visual tree. It places any tilt, then computes the
        /// fit scale and rebuilds the transform group.
        /// </summary>
        private void CephImage_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyTiltTransform();

            if (CephImage.Source == null) return;
            double vw = ImageGrid.ActualWidth;
            double vh = ImageGrid.ActualHeight;
            if (vw > 0 && vh > 0)
            {
                // Example: a 1000×800 grid and a 2000×2400 bitmap give min(0.5, 0.333) = 0.333, so
                // the whole image fits and its height fills the grid.
                _fitScale = Math.Min(vw / TransformContainer.Width, vh / TransformContainer.Height);
                UpdateTransform();
            }
        }

        /// <summary>
        /// Both handlers are removed here, so if the image element is loaded again later, the fit
        /// is not recomputed from this event.
        /// </summary>
        private void CephImage_Unloaded(object sender, RoutedEventArgs e)
        {
            CephImage.Loaded -= CephImage_Loaded;
            CephImage.Unloaded -= CephImage_Unloaded;
        }

        /// <summary>
        /// Makes the tilt a rotation about the bitmap centre. It updates the group's existing
        /// RotateTransform, adds one, or removes it. When the container's RenderTransform is not a
        /// TransformGroup, nothing is rotated.
        /// </summary>
        private void ApplyTiltTransform()
        {
            if (CephImage.Source is not BitmapSource bmp) return;

            if (TransformContainer.RenderTransform is not TransformGroup group) return;
            var rotate = group.Children
                .OfType<RotateTransform>()
                .FirstOrDefault();

            // The centre is in bitmap pixels because the rotation comes before the scale in the
            // group. Example: a 2000×1600 image pivots at (1000, 800) at any zoom.
            double centerX = bmp.PixelWidth / 2.0;
            double centerY = bmp.PixelHeight / 2.0;

            // Tilts of 0.01° or less count as none, and any rotation left in the group is removed.
            if (Math.Abs(_tiltAngle) > 0.01)
            {
                if (rotate != null)
                {
                    rotate.Angle = _tiltAngle;
                    rotate.CenterX = centerX;
                    rotate.CenterY = centerY;
                }
                else
                {
                    var newRotate = new RotateTransform(_tiltAngle, centerX, centerY);
                    // Inserting at index 0 makes the rotation apply before scale and translate, so
                    // it acts in pixel space around the centre computed above.
                    group.Children.Insert(0, newRotate);
                }
            }
            else
            {
                if (rotate != null)
                    group.Children.Remove(rotate);
            }
        }
        #endregion

        #region Data Loading
        /// <summary>
        /// Loads the landmark data, then computes results, shows the Skeletal category and
        /// re-applies the tilt. It stops early with a message in DiagnosisText when there is no
        /// data, no landmarks or no computable measurement. Any exception from parsing or
        /// calculation is caught by the outer handler, which writes a generic message.
        /// </summary>
        private async Task LoadAnalysisData()
        {
            if (_patient == null || string.IsNullOrEmpty(_patient.CephImagePath))
                return;

            try
            {
                string? analysisJson = null;

                // Database lookup happens only when a user is signed in. Any failure here is
                // swallowed, so the file fallback below still runs.
                try
                {
                    if (AppSession.CurrentUser != null)
                    {
                        var freshPatient = await _patientService.GetPatientWithAnalysisAsync(_patient.PatientGuid, AppSession.CurrentUser);
                        if (freshPatient != null && !string.IsNullOrEmpty(freshPatient.CephAnalysisData))
                        {
                            analysisJson = freshPatient.CephAnalysisData;
                        }
                    }
                }
                catch
                {
                }

                // The file is read only when the database gave no non-empty analysis string.
                if (analysisJson == null)
                {
                    analysisJson = await ReadAnalysisFromFile();
                }

                if (analysisJson == null)
                {
                    DiagnosisText.Text = "لم يتم العثور على ملف تحليل. الرجاء حفظ التحليل أولاً من واجهة المحرر.";
                    return;
                }

                // The root must be a JSON object; a different root kind makes EnumerateObject
                // throw, and the outer catch handles that.
                using var doc = JsonDocument.Parse(analysisJson);
                var root = doc.RootElement;

                // Metadata values are arrays, and only their first element is read.
                if (root.TryGetProperty("__TiltAngle__", out var tiltProp))
                    _tiltAngle = tiltProp[0].GetDouble();
                if (root.TryGetProperty("__PixelsPerMm__", out var ppmProp))
                    _pixelsPerMm = ppmProp[0].GetDouble();

                // Cleared first so a repeated load cannot keep stale landmarks.
                _landmarks.Clear();
                foreach (var prop in root.EnumerateObject())
                {
                    string key = prop.Name;
                    if (key.StartsWith("__")) continue;

                    var jsonElement = prop.Value;
                    // Only entries that are two-element arrays become landmarks; any other shape
                    // is skipped. A non-numeric element makes GetDouble throw, which the outer
                    // catch reports.
                    if (jsonElement.ValueKind == JsonValueKind.Array && jsonElement.GetArrayLength() == 2)
                    {
                        double x = jsonElement[0].GetDouble();
                        double y = jsonElement[1].GetDouble();
                        _landmarks[key] = new Point2D(x, y);
                    }
                }

                if (_landmarks.Count == 0)
                {
                    DiagnosisText.Text = "لم يتم العثور على نقاط تشريحية. الرجاء وضع النقاط في المحرر أولاً.";
                    return;
                }

                string currentGender = _patient?.Gender;
                // Gender is passed through unchanged; CephCalculator receives null when the
                // patient has none.
                _allResults = CephCalculator.CalculateAll(_landmarks, _pixelsPerMm, currentGender);

                if (_allResults.Count == 0)
                {
                    DiagnosisText.Text = "النقاط المتوفرة لا تكفي لحساب أي قياس. الرجاء وضع المزيد من النقاط التشريحية.";
                    return;
                }

                // Filtering selects the first Skeletal result. That raises SelectionChanged, which
                // draws it and writes its diagnosis.
                ApplyFilter("Skeletal");
                if (_allResults.Count > 0)
                {
                    ResultsList.SelectedIndex = 0;
                }
                // The tilt is read from JSON only now, after the image's Loaded handler may
                // already have run, so it is applied again here.
                ApplyTiltTransform();
            }
            catch (Exception)
            {
                DiagnosisText.Text = "حدث خطأ أثناء قراءة بيانات التحليل.";
            }
        }

        /// <summary>
        /// Tries the path from StorageManager.ResolveAnalysisPath. If that file does not exist, it
        /// returns null at once. The legacy path from GetOldAnalysisPath is tried only when
        /// resolving or reading the main path throws. All failures end in null, never in an
        /// exception.
        /// </summary>
        private async Task<string?> ReadAnalysisFromFile()
        {
            try
            {
                string savePath = StorageManager.ResolveAnalysisPath(_patient.PatientGuid, _patient.PatientIdNumber, _patient.CephImagePath);
                
                if (!File.Exists(savePath))
                {
                    return null;
                }

                return await File.ReadAllTextAsync(savePath);
            }
            catch (Exception)
            {
                try
                {
                    string legacyPath = StorageManager.GetOldAnalysisPath(_patient.PatientIdNumber);
                    if (File.Exists(legacyPath))
                    {
                        return await File.ReadAllTextAsync(legacyPath);
                    }
                }
                catch (Exception) { }

                return null;
            }
        }
        #endregion

        #region Filter And Results List
        /// <summary>
        /// Shows one category: it sets the list's source, writes the category diagnosis, highlights
        /// the matching button and redraws the overlay. The category strings come from the filter
        /// buttons' Tag values and must equal AnalysisResult.Category, except "All", which matches
        /// everything.
        /// </summary>
        private void ApplyFilter(string category)
        {
            _currentCategory = category;

            List<AnalysisResult> filteredResults;
            string diagnosisCategory;

            // The "All" branch passes a diagnosis label that no case in GenerateCategoryDiagnosis
            // matches, so its default text is shown.
            if (category == "All")
            {
                filteredResults = _allResults;
                diagnosisCategory = "الكل";
            }
            else
            {
                filteredResults = _allResults.Where(r => r.Category == category).ToList();
                diagnosisCategory = category;
            }

            ResultsList.ItemsSource = filteredResults;
            // Selection is cleared so the new list starts with nothing selected before the branch
            // below decides what to draw.
            ResultsList.SelectedIndex = -1;

            // In the non-"All" branch this text is replaced as soon as index 0 is selected,
            // because SelectionChanged writes that measurement's diagnosis. It stays visible when
            // the filtered list is empty.
            GenerateCategoryDiagnosis(diagnosisCategory, filteredResults);
            UpdateActiveButton(category);

            // The All button overlays every result without clearing
            // between them, so all visuals stack.
            if (category == "All")
            {
                OverlayCanvas.Children.Clear();
                DrawAllLandmarks();
                foreach (var res in filteredResults)
                {
                    DrawVisual(res, clearCanvas: false);
                }
            }
            else
            {
                OverlayCanvas.Children.Clear();
                DrawAllLandmarks();
                if (filteredResults.Count > 0)
                {
                    // Selecting index 0 raises SelectionChanged. Its DrawVisual clears the canvas,
                    // so the landmark layer drawn just above gives way to the first measurement's
                    // drawing. With an empty list, the landmarks remain.
                    ResultsList.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Gives the button whose category matches the active style and every other button the
        /// normal one. A new category needs its own line here. Both styles must exist as resources,
        /// or FindResource throws.
        /// </summary>
        private void UpdateActiveButton(string category)
        {
            var normalStyle = (Style)FindResource("CategoryButtonStyle");
            var activeStyle = (Style)FindResource("ActiveCategoryButtonStyle");

            btnSkeletal.Style = category == "Skeletal" ? activeStyle : normalStyle;
            btnSoftTissue.Style = category == "Soft Tissue" ? activeStyle : normalStyle;
            btnDental.Style = category == "Dental" ? activeStyle : normalStyle;
            btnVertical.Style = category == "Vertical" ? activeStyle : normalStyle;
            btnAll.Style = category == "All" ? activeStyle : normalStyle;
            btnWits.Style = category == "Wits" ? activeStyle : normalStyle;
            btnHAngle.Style = category == "H-Angle" ? activeStyle : normalStyle;
        }
        #endregion

        #region Diagnosis Logic
        private void UpdateDiagnosis(string category, List<AnalysisResult> results)
        {
            if (results.Count == 0)
            {
                DiagnosisText.Text = $"No measurements available in category \"{category}\".";
                return;
            }

            var selectedResult = ResultsList.SelectedItem as AnalysisResult;
            if (selectedResult != null)
            {
                GenerateSingleMeasurementDiagnosis(selectedResult);
            }
            else
            {
                GenerateCategoryDiagnosis(category, results);
            }
        }

        /// <summary>
        /// Builds a category summary from fixed clinical cutoffs by looking results up by name.
        /// Each category uses only the measurements it finds, and a fallback sentence covers the
        /// case where none are present. Categories without a case, such as "Wits" or "H-Angle", get
        /// the default prompt.
        /// </summary>
        private void GenerateCategoryDiagnosis(string category, List<AnalysisResult> results)
        {
            string diagnosis = "";
            // Result names must be unique in the list, because ToDictionary throws on a duplicate
            // key.
            var valueMap = results.ToDictionary(r => r.Name, r => r);

            switch (category)
            {
                case "Skeletal":
                    if (valueMap.TryGetValue("SNA", out var sna) && valueMap.TryGetValue("SNB", out var snb) && valueMap.TryGetValue("ANB", out var anb))
                    {
                        // All three of SNA, SNB and ANB are required. Example: ANB 5.2, SNA 83 and
                        // SNB 77 give Class II, an orthognathic maxilla and mandibular
                        // retrognathism.
                        string classDesc = anb.Value > 4 ? "Skeletal Class II" : (anb.Value < 0 ? "Skeletal Class III" : "Skeletal Class I");
                        string maxDesc = sna.Value > 84 ? "maxillary prognathism" : (sna.Value < 80 ? "maxillary retrognathism" : "orthognathic maxilla");
                        string manDesc = snb.Value > 82 ? "mandibular prognathism" : (snb.Value < 78 ? "mandibular retrognathism" : "orthognathic mandible");
                        diagnosis = $"The patient presents a {classDesc} relationship (ANB: {anb.Value:F1}°). " +
                                    $"This discrepancy is primarily attributed to {manDesc} (SNB: {snb.Value:F1}°) relative to the cranial base, " +
                                    $"while the {maxDesc} (SNA: {sna.Value:F1}°).";
                    }
                    else
                        diagnosis = "Insufficient skeletal landmarks available for comprehensive skeletal diagnosis.";
                    break;

                case "Vertical":
                    var varDiag = new List<string>();
                    if (valueMap.TryGetValue("FMA (FH-MP)", out var fma))
                    {
                        // Each vertical measure uses a band of norm ± tolerance with strict
                        // comparisons. Example: FMA 28.0 is normodivergent, while 28.1 is
                        // hyperdivergent.
                        string fmaDiag = fma.Value > 28 ? "hyperdivergent growth pattern" : (fma.Value < 22 ? "hypodivergent growth pattern" : "normodivergent growth pattern");
                        varDiag.Add($"FMA: {fma.Value:F1}° (norm: 25°±3°) indicates a {fmaDiag}.");
                    }
                    if (valueMap.TryGetValue("SN-MP", out var snmp))
                    {
                        string snmpDiag = snmp.Value > 35 ? "steep mandibular plane (hyperdivergent)" : (snmp.Value < 29 ? "flat mandibular plane (hypodivergent)" : "normal mandibular plane inclination");
                        varDiag.Add($"SN-MP: {snmp.Value:F1}° (norm: 32°±3°) indicates {snmpDiag}.");
                    }
                    if (valueMap.TryGetValue("PP-MP", out var ppmp))
                    {
                        string ppmpDiag = ppmp.Value > 31 ? "increased maxillomandibular divergence" : (ppmp.Value < 23 ? "decreased maxillomandibular divergence" : "normal palatal-mandibular plane angle");
                        varDiag.Add($"PP-MP: {ppmp.Value:F1}° (norm: 27°±4°) indicates {ppmpDiag}.");
                    }
                    if (valueMap.TryGetValue("Y-Axis (SGn-FH)", out var yaxis))
                    {
                        string yaxisDiag = yaxis.Value > 62 ? "downward/backward growth direction" : (yaxis.Value < 56 ? "forward/horizontal growth direction" : "normal Y-axis vector");
                        varDiag.Add($"Y-Axis: {yaxis.Value:F1}° (norm: 59°±3°) indicates {yaxisDiag}.");
                    }
                    if (valueMap.TryGetValue("Facial Axis", out var faceAxis))
                    {
                        string faceAxisDiag = faceAxis.Value > 93 ? "horizontal/brachyfacial pattern" : (faceAxis.Value < 87 ? "vertical/dolichofacial pattern" : "mesiofacial growth pattern");
                        varDiag.Add($"Facial Axis: {faceAxis.Value:F1}° (norm: 90°±3°) indicates {faceAxisDiag}.");
                    }
                    if (valueMap.TryGetValue("Gonial Angle", out var gocgo))
                    {
                        string gonialDiag = gocgo.Value > 135 ? "high/obtuse gonial angle" : (gocgo.Value < 125 ? "low/acute gonial angle" : "normal gonial angle");
                        varDiag.Add($"Gonial Angle: {gocgo.Value:F1}° (norm: 130°±5°) indicates {gonialDiag}.");
                    }
                    if (valueMap.TryGetValue("Sum of Angles (Bjork)", out var bjork))
                    {
                        string bjorkDiag = bjork.Value > 402 ? "increased sum (clockwise growth tendency)" 
                                         : (bjork.Value < 390 ? "decreased sum (counterclockwise growth tendency)" 
                                         : "normal Bjork sum");
                        varDiag.Add($"Bjork Sum: {bjork.Value:F1}° (norm: 396°±6°) indicates {bjorkDiag}.");
                    }
                    // The sentences are joined in the fixed order of the checks above, whatever
                    // order the results came in.
                    diagnosis = varDiag.Count > 0 ? string.Join(" ", varDiag) : "Insufficient vertical landmarks available for comprehensive vertical diagnosis.";
                    break;

                case "Dental":
                    var detDiag = new List<string>();
                    if (valueMap.TryGetValue("U1-SN", out var u1sn))
                    {
                        string u1Diag = u1sn.Value > 106 ? "proclined upper incisors" : (u1sn.Value < 102 ? "retroclined upper incisors" : "normally inclined upper incisors");
                        detDiag.Add($"U1-SN: {u1sn.Value:F1}° (norm: 104°±2°) indicates {u1Diag} relative to SN plane.");
                    }
                    if (valueMap.TryGetValue("L1-MP (IMPA)", out var l1mp))
                    {
                        string l1Diag = l1mp.Value > 93 ? "proclined lower incisors" : (l1mp.Value < 87 ? "retroclined lower incisors" : "normally inclined lower incisors");
                        detDiag.Add($"L1-MP: {l1mp.Value:F1}° (norm: 90°±3°) indicates {l1Diag} relative to mandibular plane.");
                    }
                    if (valueMap.TryGetValue("Interincisal", out var interin))
                    {
                        string interinDiag = interin.Value > 136 ? "increased interincisal angle" : (interin.Value < 126 ? "decreased interincisal angle" : "normal interincisal relationship");
                        detDiag.Add($"Interincisal angle: {interin.Value:F1}° (norm: 131°) indicates {interinDiag}.");
                    }
                    diagnosis = detDiag.Count > 0 ? string.Join(" ", detDiag) : "Insufficient dental landmarks available for comprehensive dental diagnosis.";
                    break;

                case "Soft Tissue":
                    var stDiag = new List<string>();
                    if (valueMap.TryGetValue("Nasolabial Angle", out var nla))
                    {
                        string nlaDiag = nla.Value > 110 ? "an obtuse nasolabial angle" : (nla.Value < 94 ? "an acute nasolabial angle" : "a normal nasolabial angle");
                        stDiag.Add($"Nasolabial angle: {nla.Value:F1}° (norm: 102°±8°) indicates {nlaDiag}.");
                    }
                    if (valueMap.TryGetValue("Upper Lip to E-Line", out var ulele) && valueMap.TryGetValue("Lower Lip to E-Line", out var llele))
                    {
                        stDiag.Add($"Upper lip to E-line: {ulele.Value:F1}mm (norm: -4mm). Lower lip to E-line: {llele.Value:F1}mm (norm: -2mm).");
                    }
                    if (valueMap.TryGetValue("Soft Tissue Convexity", out var stConv))
                    {
                        // The band 164–172 includes both ends; below it the profile is reported as
                        // convex and above it as concave.
                        string stConvDiag = (stConv.Value >= 164 && stConv.Value <= 172) ? "a straight normal profile" : (stConv.Value < 164 ? "a convex profile" : "a concave profile");
                        stDiag.Add($"Soft tissue convexity: {stConv.Value:F1}° (norm: 168°±4°) indicates {stConvDiag}.");
                    }
                    diagnosis = stDiag.Count > 0 ? string.Join(" ", stDiag) : "Insufficient soft tissue landmarks available for comprehensive soft tissue diagnosis.";
                    break;

                // Reached by "Wits", "H-Angle" and the "All" label, since none of them has a case
                // above.
                default:
                    diagnosis = "Select a specific measurement for a detailed diagnosis.";
                    break;
            }

            DiagnosisText.Text = diagnosis;
        }

        /// <summary>
        /// Writes one sentence for the selected measurement. Most cases use isWithinNormal to
        /// decide "normal", then pick the direction from fixed cutoffs. ANB, FMA, Interincisal,
        /// Wits, H-Angle and Soft Tissue Convexity use only fixed ranges, and unknown names get a
        /// generic line.
        /// </summary>
        private void GenerateSingleMeasurementDiagnosis(AnalysisResult result)
        {
            string diagnosis = "";
            // The tolerance comes from the display text in result.Normal, while the centre is
            // result.NormalValue. Example: Normal "80 (±2)" with NormalValue 80 and Value 81.5
            // counts as within normal.
            double tolerance = ParseTolerance(result.Normal);
            // When a value falls outside the band, the direction is chosen by the hard-coded
            // cutoff in each case, not by NormalValue.
            bool isWithinNormal = Math.Abs(result.Value - result.NormalValue) <= tolerance;

            switch (result.Name)
            {
                case "SNA":
                    diagnosis = $"The SNA angle ({result.Value:F1}°) is {(isWithinNormal ? "within the normal clinical range (82°±2°), indicating a neutral anteroposterior position of the maxilla relative to the anterior cranial base." : (result.Value > 84 ? "increased, indicating maxillary prognathism." : "decreased, indicating maxillary retrognathism."))}";
                    break;
                case "SNB":
                    diagnosis = $"The SNB angle ({result.Value:F1}°) is {(isWithinNormal ? "within the normal clinical range (80°±2°), indicating a neutral anteroposterior position of the mandible relative to the anterior cranial base." : (result.Value > 82 ? "increased, indicating mandibular prognathism." : "decreased, indicating mandibular retrognathism."))}";
                    break;
                case "ANB":
                    // ANB ignores the tolerance: above 4 is Class II, below 0 is Class III, and 0
                    // to 4 inclusive is Class I.
                    diagnosis = $"The ANB angle ({result.Value:F1}°) indicates {(result.Value > 4 ? "a Skeletal Class II relationship." : (result.Value < 0 ? "a Skeletal Class III relationship." : "a Skeletal Class I relationship."))}";
                    break;
                case "FMA (FH-MP)":
                    diagnosis = $"The FMA angle ({result.Value:F1}°) indicates {(result.Value > 28 ? "a hyperdivergent growth pattern, suggesting a clockwise rotation of the mandible and a potential tendency toward vertical maxillary excess." : (result.Value < 22 ? "a hypodivergent growth pattern, suggesting a counterclockwise rotation of the mandible and a potential tendency toward vertical maxillary deficiency." : "a normodivergent growth pattern, indicating a balanced vertical relationship."))}";
                    break;
                case "SN-MP":
                    diagnosis = $"The SN-MP angle ({result.Value:F1}°) is {(isWithinNormal ? "within the normal clinical range (32°±3°), indicating a normal mandibular plane inclination relative to the anterior cranial base." : (result.Value > 35 ? "increased, indicating a steep mandibular plane angle and hyperdivergent growth pattern." : "decreased, indicating a flat mandibular plane angle and hypodivergent growth pattern."))}";
                    break;
                case "PP-MP":
                    diagnosis = $"The PP-MP angle ({result.Value:F1}°) is {(isWithinNormal ? "within the normal clinical range (27°±4°), indicating a balanced relationship between the palatal and mandibular planes." : (result.Value > 31 ? "increased, indicating hyperdivergent maxillomandibular relationship." : "decreased, indicating hypodivergent maxillomandibular relationship."))}";
                    break;
                case "Y-Axis (SGn-FH)":
                    diagnosis = $"The Y-Axis angle ({result.Value:F1}°) is {(isWithinNormal ? "within the normal clinical range (59°±3°), indicating a balanced direction of facial growth." : (result.Value > 62 ? "increased, indicating downward and backward growth of the chin." : "decreased, indicating forward and horizontal growth of the chin."))}";
                    break;
                case "Facial Axis":
                    diagnosis = $"The Facial Axis angle ({result.Value:F1}°) is {(isWithinNormal ? "within the normal clinical range (90°±3°), indicating a mesiofacial growth pattern." : (result.Value > 93 ? "increased, indicating a brachyfacial growth vector (horizontal/forward chin movement)." : "decreased, indicating a dolichofacial growth vector (vertical/downward chin movement)."))}";
                    break;
                case "Gonial Angle":
                    diagnosis = $"The Gonial Angle ({result.Value:F1}°) is {(isWithinNormal ? "within the normal clinical range (130°±5°), indicating a normal jaw angle." : (result.Value > 135 ? "increased, indicating an obtuse mandibular angle associated with vertical growth." : "decreased, indicating an acute mandibular angle associated with horizontal growth."))}";
                    break;
                case "Sum of Angles (Bjork)":
                    diagnosis = $"The Bjork Sum of Angles ({result.Value:F1}°) is {(isWithinNormal ? "within the normal clinical range (396°±6°), indicating a normodivergent facial growth pattern." : (result.Value > 402 ? "increased, indicating a clockwise rotational tendency of the mandible." : "decreased, indicating a counterclockwise rotational tendency of the mandible."))}";
                    break;
                case "U1-SN":
                    diagnosis = $"The U1-SN angle ({result.Value:F1}°) is {(isWithinNormal ? "within the normal clinical range (104°±2°), indicating normally inclined upper incisors relative to the SN plane." : (result.Value > 106 ? "increased, indicating proclined upper incisors." : "decreased, indicating retroclined upper incisors."))}";
                    break;
                case "L1-MP (IMPA)":
                    diagnosis = $"The L1-MP (IMPA) angle ({result.Value:F1}°) is {(isWithinNormal ? "within the normal clinical range (90°±3°), indicating normally inclined lower incisors relative to the mandibular plane." : (result.Value > 93 ? "increased, indicating proclined lower incisors." : "decreased, indicating retroclined lower incisors."))}";
                    break;
                case "Interincisal":
                    // Uses a fixed 131° ± 5° band. Example: 137 is increased, while 125.5 is
                    // decreased.
                    diagnosis = $"The interincisal angle ({result.Value:F1}°) is {(Math.Abs(result.Value - 131) <= 5 ? "within the normal range (131°), indicating a normal interincisal relationship." : (result.Value > 136 ? "increased, suggesting retroclined incisors." : "decreased, suggesting proclined incisors."))}";
                    break;
                case "Nasolabial Angle":
                    diagnosis = $"The nasolabial angle ({result.Value:F1}°) is {(isWithinNormal ? "within the normal clinical range (102°±8°)." : (result.Value > 110 ? "obtuse, potentially indicating a retroclined upper incisor or a deficient upper lip." : "acute, potentially indicating a proclined upper incisor or a prominent upper lip."))}";
                    break;
                case "Wits Appraisal":
                    // Female is detected by comparing the trimmed, lower-cased gender against a
                    // fixed set of spellings. Any other value, or no gender, counts as male.
                    bool isFemale = false;
                    if (_patient != null && !string.IsNullOrWhiteSpace(_patient.Gender))
                    {
                        var genderNormalized = _patient.Gender.Trim().ToLowerInvariant();
                        isFemale = (genderNormalized == "f" || genderNormalized == "female" || genderNormalized == "أنثى" || genderNormalized == "انثى" || genderNormalized == "انثي" || genderNormalized == "female ");
                    }
                    // The expected value is 0 mm for female and −1 mm otherwise, with ±1 mm
                    // allowed. Example: a male with 1.5 mm exceeds −1 + 1 = 0, so the result reads
                    // Class II.
                    double expectedWits = isFemale ? 0.0 : -1.0;
                    if (Math.Abs(result.Value - expectedWits) <= 1.0)
                    {
                        diagnosis = $"The Wits appraisal ({result.Value:F1}mm) is within the normal range ({expectedWits}mm), indicating a neutral anteroposterior skeletal relationship (Class I).";
                    }
                    else if (result.Value > expectedWits + 1.0)
                    {
                        diagnosis = $"The Wits appraisal ({result.Value:F1}mm) is positive/increased, indicating a Class II skeletal relationship.";
                    }
                    else
                    {
                        diagnosis = $"The Wits appraisal ({result.Value:F1}mm) is negative/decreased, indicating a Class III skeletal relationship.";
                    }
                    break;
                case "H-Angle":
                    // Both ends of the 7°–15° band count as normal; values above 15 read convex
                    // and values below 7 read concave.
                    diagnosis = $"The H-angle ({result.Value:F1}°) is {(result.Value >= 7 && result.Value <= 15 ? "within the normal range (7°–15°), indicating a balanced soft tissue profile." : result.Value > 15 ? "increased, suggesting a convex soft tissue profile." : "decreased, suggesting a concave soft tissue profile.")}";
                    break;
                case "Soft Tissue Convexity":
                    if (result.Value >= 164 && result.Value <= 172)
                        diagnosis = $"The soft tissue convexity angle ({result.Value:F1}°) is within the normal range (168°±4°), indicating a straight normal profile (ملف جانبي طبيعي مستقيم).";
                    else if (result.Value < 164)
                        diagnosis = $"The soft tissue convexity angle ({result.Value:F1}°) is decreased, indicating a convex profile (ملف جانبي محدب).";
                    else
                        diagnosis = $"The soft tissue convexity angle ({result.Value:F1}°) is increased, indicating a concave profile (ملف جانبي مقعر).";
                    break;
                default:
                    // Falls back to the result's own display value and normal text for names
                    // without a dedicated case.
                    diagnosis = $"{result.Name}: {result.ValueDisplay} (normal: {result.Normal}).";
                    break;
            }

            DiagnosisText.Text = diagnosis;
        }

        /// <summary>
        /// Fires whenever the selection changes, including when ApplyFilter sets index 0. A null
        /// selection draws nothing and leaves the canvas and text as they are.
        /// </summary>
        private void ResultsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ResultsList.SelectedItem is AnalysisResult result)
            {
                DrawVisual(result, clearCanvas: true);
                GenerateSingleMeasurementDiagnosis(result);
            }
        }

        /// <summary>
        /// Redraws the selected measurement so the normal line appears or disappears. The null
        /// check on ResultsList covers the checkbox firing while InitializeComponent is still
        /// building the view.
        /// </summary>
        private void ToggleNormalLine_Changed(object sender, RoutedEventArgs e)
        {
            if (ResultsList?.SelectedItem is AnalysisResult result)
            {
                DrawVisual(result, clearCanvas: true);
            }
        }
        #endregion

        #region Drawing Geometry on Canvas
        /// <summary>
        /// Clears the overlay and draws every landmark as a cyan dot with its name. Positions are
        /// in bitmap pixels, the same unit as the image inside TransformContainer.
        /// </summary>
        private void DrawAllLandmarks()
        {
            OverlayCanvas.Children.Clear();
            Color color = Colors.Cyan;

            foreach (var kvp in _landmarks)
            {
                // The "landmark" tag and the inverse-zoom scale let UpdateTransform keep the dot
                // at a constant on-screen size. RenderTransformOrigin at the centre keeps the dot
                // centred on its point while it scales.
                var dot = new Ellipse
                {
                    Width = 6,
                    Height = 6,
                    Fill = new SolidColorBrush(color),
                    Stroke = Brushes.White,
                    StrokeThickness = 1.5,
                    Opacity = 0.7,
                    Tag = "landmark",
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = new ScaleTransform(1.0 / (_fitScale * _scale), 1.0 / (_fitScale * _scale))
                };
                OverlayCanvas.Children.Add(dot);
                // A 6-unit dot offset by 3 centres it on the landmark. Labels have no tag, so they
                // grow and shrink with zoom.
                Canvas.SetLeft(dot, kvp.Value.X - 3);
                Canvas.SetTop(dot, kvp.Value.Y - 3);

                var label = new TextBlock
                {
                    Text = kvp.Key,
                    Foreground = Brushes.White,
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Black,
                        BlurRadius = 3,
                        ShadowDepth = 1,
                        Opacity = 0.8
                    }
                };
                OverlayCanvas.Children.Add(label);
                Canvas.SetLeft(label, kvp.Value.X + 8);
                Canvas.SetTop(label, kvp.Value.Y - 8);
            }
        }

        /// <summary>
        /// Draws one measurement: its construction lines, its points and, for angular results, a
        /// protractor. With clearCanvas false it adds to whatever is already drawn, which the "All"
        /// view uses to stack every result.
        /// </summary>
        private void DrawVisual(AnalysisResult res, bool clearCanvas = true)
        {
            if (clearCanvas)
            {
                OverlayCanvas.Children.Clear();
            }

            // A result needs at least two point names, and every name must exist in _landmarks;
            // otherwise nothing more is drawn, although the canvas may already have been cleared.
            if (res.PointIds == null || res.PointIds.Count < 2) return;

            var points = res.PointIds;
            if (!points.All(p => _landmarks.ContainsKey(p))) return;

            Color lineColor = (Color)ColorConverter.ConvertFromString("#22D3EE");
            Color pointColor = Colors.Yellow;

            // The point count selects the construction: 2 is one segment, 3 is two segments
            // meeting at the middle point, 4 is two lines extended to their intersection, and 5 or
            // more is a polyline.
            if (points.Count == 2)
            {
                DrawLine(_landmarks[points[0]], _landmarks[points[1]], lineColor);
            }
            else if (points.Count == 3)
            {
                DrawLine(_landmarks[points[0]], _landmarks[points[1]], lineColor);
                DrawLine(_landmarks[points[1]], _landmarks[points[2]], lineColor);
            }
            else if (points.Count == 4)
            {
                // A null intersection means the lines are parallel or degenerate, and then the two
                // segments are drawn as they are.
                Point2D? extendedPoint = LineIntersection(_landmarks[points[0]], _landmarks[points[1]], _landmarks[points[2]], _landmarks[points[3]]);

                if (extendedPoint != null)
                {
                    DrawExtendedLine(_landmarks[points[0]], _landmarks[points[1]], extendedPoint.Value, lineColor);
                    DrawExtendedLine(_landmarks[points[2]], _landmarks[points[3]], extendedPoint.Value, lineColor);
                }
                else
                {
                    DrawLine(_landmarks[points[0]], _landmarks[points[1]], lineColor);
                    DrawLine(_landmarks[points[2]], _landmarks[points[3]], lineColor);
                }
            }
            else if (points.Count >= 5)
            {
                for (int i = 0; i < points.Count - 1; i++)
                {
                    DrawLine(_landmarks[points[i]], _landmarks[points[i + 1]], lineColor);
                }
            }

            // Points are added after the lines so they sit on top.
            foreach (var pt in points)
            {
                if (_landmarks.TryGetValue(pt, out var point))
                {
                    DrawPoint(point, pointColor, pt);
                }
            }

            // Only degree results get a protractor; millimetre results show just lines and points.
            if (res.Unit == "°")
            {
                if (TryGetProtractorGeometry(res, out Point2D vertex, out Point2D arm1, out Point2D arm2))
                {
                    DrawProtractor(vertex, arm1, arm2, res.Value);

                    // The normal line needs a positive, finite NormalValue and the checkbox
                    // checked.
                    if (double.IsFinite(res.NormalValue) && res.NormalValue > 0)
                    {
                        bool showNormal = chkShowNormal.IsChecked == true;
                        if (showNormal)
                        {
                            DrawNormalLine(vertex, arm1, arm2, res.NormalValue, res.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws a red ray from the vertex at the normal angle measured from arm1 toward arm2.
        /// Angles come from Atan2 in screen coordinates with y pointing down, so a growing angle
        /// turns clockwise on screen.
        /// </summary>
        private void DrawNormalLine(Point2D vertex, Point2D arm1, Point2D arm2, double normalValue, double currentValue)
        {
            double angle1 = Math.Atan2(arm1.Y - vertex.Y, arm1.X - vertex.X);
            double angle2 = Math.Atan2(arm2.Y - vertex.Y, arm2.X - vertex.X);
            // Both angles are moved into [0, 2π) so their difference can be normalised the same
            // way.
            if (angle1 < 0) angle1 += 2 * Math.PI;
            if (angle2 < 0) angle2 += 2 * Math.PI;

            double angularDiff = angle2 - angle1;
            if (angularDiff < 0) angularDiff += 2 * Math.PI;

            // Example: arm1 at 0 and arm2 at 300° give a difference above π, so direction is −1,
            // and a 30° normal is laid at −30°, on arm2's side.
            int direction = (angularDiff > Math.PI) ? -1 : 1;
            double normalRadians = normalValue * Math.PI / 180.0;
            
            double normAngle = angle1 + (direction * normalRadians);
            // The ray is twice as long as arm2 but at least 150 units, so it reaches beyond the
            // short protractor arms.
            double dist = Math.Max(Math.Sqrt(Math.Pow(arm2.X - vertex.X, 2) + Math.Pow(arm2.Y - vertex.Y, 2)) * 2.0, 150.0);
            
            Point2D normalArm = new Point2D(vertex.X + dist * Math.Cos(normAngle), vertex.Y + dist * Math.Sin(normAngle));

            Line normalLine = new Line
            {
                X1 = vertex.X,
                Y1 = vertex.Y,
                X2 = normalArm.X,
                Y2 = normalArm.Y,
                Stroke = new SolidColorBrush(Colors.Red),
                StrokeThickness = 0.8,
                Opacity = 0.8,
                ToolTip = $"المعدل الطبيعي: {normalValue:F1}°"
            };
            OverlayCanvas.Children.Add(normalLine);
        }

        /// <summary>
        /// Turns a result's points into a vertex and two arm endpoints for DrawProtractor and
        /// DrawNormalLine. It returns false when a point is missing, an arm has zero length or the
        /// point count is under 3. DrawProtractor uses only the arm directions; DrawNormalLine also
        /// uses arm2's length.
        /// </summary>
        private bool TryGetProtractorGeometry(AnalysisResult res, out Point2D vertex, out Point2D arm1, out Point2D arm2)
        {
            vertex = default;
            arm1 = default;
            arm2 = default;

            var points = res.PointIds;
            if (points == null || !points.All(p => _landmarks.ContainsKey(p)))
                return false;

            // With three points the middle one is the vertex. Each arm is 42% of its segment,
            // clamped to 40–100; example: a 150-unit segment gives 63.
            if (points.Count == 3)
            {
                vertex = _landmarks[points[1]];
                var a = _landmarks[points[0]];
                var b = _landmarks[points[2]];

                double len1 = Dist(vertex, a);
                double len2 = Dist(vertex, b);

                if (len1 < 1e-6 || len2 < 1e-6) return false;

                double drawRadius1 = Math.Clamp(len1 * 0.42, 40, 100);
                double drawRadius2 = Math.Clamp(len2 * 0.42, 40, 100);

                arm1 = new Point2D(vertex.X + (a.X - vertex.X) / len1 * drawRadius1, vertex.Y + (a.Y - vertex.Y) / len1 * drawRadius1);
                arm2 = new Point2D(vertex.X + (b.X - vertex.X) / len2 * drawRadius2, vertex.Y + (b.Y - vertex.Y) / len2 * drawRadius2);
                return true;
            }

            if (points.Count == 4)
            {
                var p1 = _landmarks[points[0]];
                var p2 = _landmarks[points[1]];
                var p3 = _landmarks[points[2]];
                var p4 = _landmarks[points[3]];

                // Named four-point measures use their own helpers, which fix which way each arm
                // points. The names must match CephCalculator's result names exactly.
                if (res.Name == "FMA (FH-MP)" || res.Name == "SN-MP" || res.Name == "PP-MP" || res.Name == "Y-Axis (SGn-FH)" || res.Name == "Facial Axis")
                {
                    return TryGetFmaProtractorGeometry(p1, p2, p3, p4, out vertex, out arm1, out arm2);
                }
                if (res.Name == "U1-SN")
                {
                    return TryGetU1SnProtractorGeometry(p1, p2, p3, p4, out vertex, out arm1, out arm2);
                }
                if (res.Name == "L1-MP (IMPA)")
                {
                    return TryGetL1MpProtractorGeometry(p1, p2, p3, p4, out vertex, out arm1, out arm2);
                }
                if (res.Name == "L1-NB" || res.Name == "U1-NA")
                {
                    return TryGetAcuteProtractorGeometry(p1, p2, p3, p4, out vertex, out arm1, out arm2);
                }
                if (res.Name == "H-Angle")
                {
                    return TryGetHAngleProtractorGeometry(p1, p2, p3, p4, out vertex, out arm1, out arm2);
                }
                if (res.Name == "Interincisal")
                {
                    return TryGetInterincisalProtractorGeometry(p1, p2, p3, p4, out vertex, out arm1, out arm2);
                }

                // For other four-point measures the vertex starts at p1 and moves to the line
                // intersection only when that point lies near the landmarks.
                vertex = p1;
                var intersection = LineIntersection(p1, p2, p3, p4);

                if (intersection != null)
                {
                    double minDist = Math.Min(Math.Min(Dist(intersection.Value, p1), Dist(intersection.Value, p2)), Math.Min(Dist(intersection.Value, p3), Dist(intersection.Value, p4)));
                    double maxSeg = Math.Max(Dist(p1, p2), Dist(p3, p4));
                    // The intersection is accepted when it lies within 0.8 times the longer
                    // segment of some landmark; a far-off crossing would put the protractor
                    // outside the drawing.
                    if (minDist <= maxSeg * 0.8)
                    {
                        vertex = intersection.Value;
                    }
                }

                double len1 = Dist(p1, p2);
                double len2 = Dist(p3, p4);

                Point2D unit1 = len1 > 1e-6 ? new Point2D((p2.X - p1.X) / len1, (p2.Y - p1.Y) / len1) : new Point2D(0, 0);
                Point2D unit2 = len2 > 1e-6 ? new Point2D((p4.X - p3.X) / len2, (p4.Y - p3.Y) / len2) : new Point2D(0, 0);

                // Arms follow the p1→p2 and p3→p4 directions. The length is the nearest landmark's
                // distance times 0.42, clamped to 40–100; when the vertex stays at p1 that
                // distance is 0, giving 40.
                double armLen = ProtractorArmLength(vertex, points.Select(p => _landmarks[p]));
                arm1 = new Point2D(vertex.X + unit1.X * armLen, vertex.Y + unit1.Y * armLen);
                arm2 = new Point2D(vertex.X + unit2.X * armLen, vertex.Y + unit2.Y * armLen);
                return true;
            }

            if (points.Count >= 5)
            {
                // With five or more points, the third is the vertex and the arms point to the
                // second and the fourth.
                vertex = _landmarks[points[2]];
                var refPt = _landmarks[points[1]];
                var destPt = _landmarks[points[3]];

                double len1 = Dist(vertex, refPt);
                double len2 = Dist(vertex, destPt);

                if (len1 < 1e-6 || len2 < 1e-6) return false;

                double drawRadius1 = Math.Clamp(len1 * 0.42, 40, 100);
                double drawRadius2 = Math.Clamp(len2 * 0.42, 40, 100);

                arm1 = new Point2D(vertex.X + (refPt.X - vertex.X) / len1 * drawRadius1, vertex.Y + (refPt.Y - vertex.Y) / len1 * drawRadius1);
                arm2 = new Point2D(vertex.X + (destPt.X - vertex.X) / len2 * drawRadius2, vertex.Y + (destPt.Y - vertex.Y) / len2 * drawRadius2);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The vertex is the crossing of the incisor and mandibular-plane lines, or l1 when they
        /// are parallel. The arms run in the l1a→l1 and me→go directions and are not flipped toward
        /// any landmark.
        /// </summary>
        private static bool TryGetL1MpProtractorGeometry(Point2D l1, Point2D l1a, Point2D go, Point2D me, out Point2D vertex, out Point2D arm1, out Point2D arm2)
        {
            vertex = l1;
            arm1 = default;
            arm2 = default;

            var intersection = LineIntersection(l1, l1a, go, me);
            if (intersection != null) vertex = intersection.Value;

            double dx1 = l1.X - l1a.X;
            double dy1 = l1.Y - l1a.Y;
            double dx2 = go.X - me.X;
            double dy2 = go.Y - me.Y;

            double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);

            if (len1 < 1e-10 || len2 < 1e-10) return false;

            // Arm length is 40% of the shorter line, clamped to 30–80.
            double drawRadius = Math.Clamp(Math.Min(len1, len2) * 0.4, 30, 80);

            arm1 = new Point2D(vertex.X + (dx1 / len1) * drawRadius, vertex.Y + (dy1 / len1) * drawRadius);
            arm2 = new Point2D(vertex.X + (dx2 / len2) * drawRadius, vertex.Y + (dy2 / len2) * drawRadius);

            return true;
        }

        /// <summary>
        /// Lays the two lines' directions so they span the acute angle between them. The vertex is
        /// at their intersection, or at a0 when they are parallel.
        /// </summary>
        private static bool TryGetAcuteProtractorGeometry(Point2D a0, Point2D a1, Point2D b0, Point2D b1, out Point2D vertex, out Point2D arm1, out Point2D arm2)
        {
            vertex = a0;
            arm1 = default;
            arm2 = default;

            var intersection = LineIntersection(a0, a1, b0, b1);
            if (intersection != null) vertex = intersection.Value;

            double dx1 = a1.X - a0.X;
            double dy1 = a1.Y - a0.Y;
            double dx2 = b1.X - b0.X;
            double dy2 = b1.Y - b0.Y;

            double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);

            if (len1 < 1e-10 || len2 < 1e-10) return false;

            double ux1 = dx1 / len1;
            double uy1 = dy1 / len1;
            double ux2 = dx2 / len2;
            double uy2 = dy2 / len2;

            // With y pointing down, this flip makes each direction point up the screen (uy ≤ 0).
            if (uy1 > 0)
            {
                ux1 = -ux1;
                uy1 = -uy1;
            }

            if (uy2 > 0)
            {
                ux2 = -ux2;
                uy2 = -uy2;
            }

            // A negative dot product means the arms are more than 90° apart, so flipping the
            // second makes the angle acute. Example: (0, −1) and (0.6, 0.8) become (0, −1) and
            // (−0.6, −0.8), and the dot product becomes 0.8.
            if ((ux1 * ux2 + uy1 * uy2) < 0)
            {
                ux2 = -ux2;
                uy2 = -uy2;
            }

            double drawRadius = Math.Clamp(Math.Min(len1, len2) * 0.4, 30, 80);

            arm1 = new Point2D(vertex.X + ux1 * drawRadius, vertex.Y + uy1 * drawRadius);
            arm2 = new Point2D(vertex.X + ux2 * drawRadius, vertex.Y + uy2 * drawRadius);

            return true;
        }

        /// <summary>
        /// The vertex is fixed at a1 with no intersection search. The arms start along a1→a0 and
        /// b0→b1, are turned to point down the screen, and are then made acute.
        /// </summary>
        private static bool TryGetHAngleProtractorGeometry(Point2D a0, Point2D a1, Point2D b0, Point2D b1, out Point2D vertex, out Point2D arm1, out Point2D arm2)
        {
            vertex = a1;
            arm1 = default;
            arm2 = default;

            double dx1 = a0.X - a1.X;
            double dy1 = a0.Y - a1.Y;
            double dx2 = b1.X - b0.X;
            double dy2 = b1.Y - b0.Y;

            double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);

            if (len1 < 1e-10 || len2 < 1e-10) return false;

            double ux1 = dx1 / len1;
            double uy1 = dy1 / len1;
            double ux2 = dx2 / len2;
            double uy2 = dy2 / len2;

            // This turns both directions downward (uy ≥ 0), the opposite of
            // TryGetAcuteProtractorGeometry.
            if (uy1 < 0) { ux1 = -ux1; uy1 = -uy1; }
            if (uy2 < 0) { ux2 = -ux2; uy2 = -uy2; }
            if ((ux1 * ux2 + uy1 * uy2) < 0)
            {
                ux2 = -ux2;
                uy2 = -uy2;
            }

            // The arm length is fixed, so DrawNormalLine's ray here is always its 150-unit
            // minimum.
            double drawRadius = 50.0;

            arm1 = new Point2D(vertex.X + ux1 * drawRadius, vertex.Y + uy1 * drawRadius);
            arm2 = new Point2D(vertex.X + ux2 * drawRadius, vertex.Y + uy2 * drawRadius);

            return true;
        }

        /// <summary>
        /// The vertex is the crossing of the incisor line with S–N, or u1 when they are parallel.
        /// One arm points toward u1a and the other toward s.
        /// </summary>
        private static bool TryGetU1SnProtractorGeometry(Point2D u1, Point2D u1a, Point2D s, Point2D n, out Point2D vertex, out Point2D arm1, out Point2D arm2)
        {
            vertex = u1;
            arm1 = default;
            arm2 = default;

            var intersection = LineIntersection(u1, u1a, s, n);
            if (intersection != null) vertex = intersection.Value;

            double dx1 = u1a.X - u1.X;
            double dy1 = u1a.Y - u1.Y;
            double dx2 = n.X - s.X;
            double dy2 = n.Y - s.Y;

            double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);

            if (len1 < 1e-10 || len2 < 1e-10) return false;

            double ux1 = dx1 / len1;
            double uy1 = dy1 / len1;
            double ux2 = dx2 / len2;
            double uy2 = dy2 / len2;

            // A negative projection means u1a lies behind the vertex along this direction, so the
            // arm is reversed to point at it. The same test below aims the S–N arm at s.
            if ((u1a.X - vertex.X) * ux1 + (u1a.Y - vertex.Y) * uy1 < 0)
            {
                ux1 = -ux1;
                uy1 = -uy1;
            }

            if ((s.X - vertex.X) * ux2 + (s.Y - vertex.Y) * uy2 < 0)
            {
                ux2 = -ux2;
                uy2 = -uy2;
            }

            double drawRadius = Math.Clamp(Math.Min(len1, len2) * 0.35, 35, 80);

            // The S–N direction becomes arm1 and the incisor direction arm2, so DrawNormalLine
            // lays off the normal from the S–N line toward the incisor.
            arm1 = new Point2D(vertex.X + ux2 * drawRadius, vertex.Y + uy2 * drawRadius);
            arm2 = new Point2D(vertex.X + ux1 * drawRadius, vertex.Y + uy1 * drawRadius);

            return true;
        }

        /// <summary>
        /// The vertex is where the two incisor axes cross. Each arm is aimed at its own apex (u1a
        /// and l1a), and the arm length is 42% of the shorter axis, clamped to 40–85.
        /// </summary>
        private static bool TryGetInterincisalProtractorGeometry(Point2D u1, Point2D u1a, Point2D l1, Point2D l1a, out Point2D vertex, out Point2D arm1, out Point2D arm2)
        {
            vertex = u1;
            arm1 = default;
            arm2 = default;

            var intersection = LineIntersection(u1, u1a, l1, l1a);
            if (intersection != null)
            {
                vertex = intersection.Value;
            }
            else
            {
                // Parallel, use midpoint of tips as vertex
                vertex = new Point2D((u1.X + l1.X) / 2.0, (u1.Y + l1.Y) / 2.0);
            }

            double dx1 = u1a.X - u1.X;
            double dy1 = u1a.Y - u1.Y;
            double dx2 = l1a.X - l1.X;
            double dy2 = l1a.Y - l1.Y;

            double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);

            if (len1 < 1e-10 || len2 < 1e-10) return false;

            double ux1 = dx1 / len1;
            double uy1 = dy1 / len1;
            double ux2 = dx2 / len2;
            double uy2 = dy2 / len2;

            // Reversal is needed when the vertex lies beyond the apex; an arm pointing away from
            // the apex would measure the supplementary angle.
            if ((u1a.X - vertex.X) * ux1 + (u1a.Y - vertex.Y) * uy1 < 0)
            {
                ux1 = -ux1;
                uy1 = -uy1;
            }

            if ((l1a.X - vertex.X) * ux2 + (l1a.Y - vertex.Y) * uy2 < 0)
            {
                ux2 = -ux2;
                uy2 = -uy2;
            }

            double drawRadius = Math.Clamp(Math.Min(len1, len2) * 0.42, 40, 85);

            arm1 = new Point2D(vertex.X + ux1 * drawRadius, vertex.Y + uy1 * drawRadius);
            arm2 = new Point2D(vertex.X + ux2 * drawRadius, vertex.Y + uy2 * drawRadius);

            return true;
        }

        /// <summary>
        /// Shared by FMA, SN-MP, PP-MP, Y-Axis and Facial Axis. The parameters are the four points
        /// in result order: the first line runs from po to or, and the second from go to me. The
        /// vertex falls back to go when the lines are parallel.
        /// </summary>
        private static bool TryGetFmaProtractorGeometry(Point2D po, Point2D or, Point2D go, Point2D me, out Point2D vertex, out Point2D arm1, out Point2D arm2)
        {
            vertex = go;
            arm1 = default;
            arm2 = default;

            var intersection = LineIntersection(po, or, go, me);
            if (intersection != null) vertex = intersection.Value;

            double dx1 = or.X - po.X;
            double dy1 = or.Y - po.Y;
            double dx2 = me.X - go.X;
            double dy2 = me.Y - go.Y;

            double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);

            if (len1 < 1e-10 || len2 < 1e-10) return false;

            double ux1 = dx1 / len1;
            double uy1 = dy1 / len1;
            double ux2 = dx2 / len2;
            double uy2 = dy2 / len2;

            // The first arm is aimed at or and the second at me, so the protractor opens toward
            // those endpoints from the vertex.
            if ((or.X - vertex.X) * ux1 + (or.Y - vertex.Y) * uy1 < 0)
            {
                ux1 = -ux1;
                uy1 = -uy1;
            }

            if ((me.X - vertex.X) * ux2 + (me.Y - vertex.Y) * uy2 < 0)
            {
                ux2 = -ux2;
                uy2 = -uy2;
            }

            // Arm length is 38% of the shorter line, clamped to 42–88.
            double drawRadius = Math.Clamp(Math.Min(len1, len2) * 0.38, 42, 88);

            arm1 = new Point2D(vertex.X + ux1 * drawRadius, vertex.Y + uy1 * drawRadius);
            arm2 = new Point2D(vertex.X + ux2 * drawRadius, vertex.Y + uy2 * drawRadius);

            return true;
        }

        /// <summary>
        /// Intersects the infinite lines through p1–p2 and p3–p4, not the segments, using the
        /// determinant form. Example: (0,0)–(2,0) with (1,−1)–(1,1) gives den = 4 and t = 0.5, so
        /// the point is (1, 0).
        /// </summary>
        private static Point2D? LineIntersection(Point2D p1, Point2D p2, Point2D p3, Point2D p4)
        {
            double den = (p1.X - p2.X) * (p3.Y - p4.Y) - (p1.Y - p2.Y) * (p3.X - p4.X);
            // A near-zero determinant means the lines are parallel or a pair of points coincides,
            // and null is returned.
            if (Math.Abs(den) < 1e-10) return null;

            double t = ((p1.X - p3.X) * (p3.Y - p4.Y) - (p1.Y - p3.Y) * (p3.X - p4.X)) / den;
            return new Point2D(p1.X + t * (p2.X - p1.X), p1.Y + t * (p2.Y - p1.Y));
        }

        /// <summary>
        /// Draws a filled wedge, a glowing 90-unit arc, ticks, centre dots and a value label. Only
        /// the arms' directions matter, not their lengths. None of these shapes is tagged, so they
        /// scale with zoom.
        /// </summary>
        private void DrawProtractor(Point2D vertex, Point2D p1, Point2D p2, double labelValue = double.NaN)
        {
            Color protractorColor = Color.FromArgb(220, 255, 255, 0);
            Color protractorFill = Color.FromArgb(40, 255, 255, 0);

            double dx1 = p1.X - vertex.X;
            double dy1 = p1.Y - vertex.Y;
            double dx2 = p2.X - vertex.X;
            double dy2 = p2.Y - vertex.Y;

            double angle1 = Math.Atan2(dy1, dx1);
            double angle2 = Math.Atan2(dy2, dx2);

            double angularDiff = angle2 - angle1;
            while (angularDiff < 0) angularDiff += 2 * Math.PI;
            // After this swap, angle1 to angle2 is always the smaller turn, going clockwise on
            // screen. Example: 170° and −170° give 20°, with no swap, and the arc passes through
            // 180°.
            if (angularDiff > Math.PI)
            {
                double temp = angle1;
                angle1 = angle2;
                angle2 = temp;
                angularDiff = 2 * Math.PI - angularDiff;
            }

            double sweepAngle = angle1;
            double endAngle = angle2;
            bool isLargeArc = angularDiff > Math.PI;
            double angleDeg = angularDiff * 180.0 / Math.PI;

            // The wedge starts at the vertex, runs out 15 units along the first arm, arcs to the
            // second arm and closes back at the vertex.
            var figure = new PathFigure { StartPoint = new Point(vertex.X, vertex.Y) };
            figure.Segments.Add(new LineSegment { Point = Pt(vertex, 15, sweepAngle) });
            figure.Segments.Add(new ArcSegment
            {
                Point = Pt(vertex, 15, endAngle),
                Size = new Size(15, 15),
                IsLargeArc = isLargeArc,
                SweepDirection = SweepDirection.Clockwise
            });
            figure.Segments.Add(new LineSegment { Point = new Point(vertex.X, vertex.Y) });

            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            OverlayCanvas.Children.Add(new System.Windows.Shapes.Path { Fill = new SolidColorBrush(protractorFill), Data = geometry });

            // The arc alone is a separate open path so it can have a stroke and glow without a
            // fill.
            var figure2 = new PathFigure { StartPoint = Pt(vertex, 90, sweepAngle) };
            figure2.Segments.Add(new ArcSegment
            {
                Point = Pt(vertex, 90, endAngle),
                Size = new Size(90, 90),
                IsLargeArc = isLargeArc,
                SweepDirection = SweepDirection.Clockwise
            });

            var geometry2 = new PathGeometry();
            geometry2.Figures.Add(figure2);
            OverlayCanvas.Children.Add(new System.Windows.Shapes.Path
            {
                Stroke = new SolidColorBrush(protractorColor),
                StrokeThickness = 3,
                Data = geometry2,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = protractorColor, BlurRadius = 6, ShadowDepth = 0, Opacity = 0.6 }
            });

            // Ticks are spaced about 10° apart, with at least one interval. Example: 47° rounds to
            // 5 intervals, giving 6 ticks 9.4° apart; ticks 0 and 5 are longer because they start
            // at 74 instead of 80.
            int count = Math.Max(1, (int)Math.Round(angleDeg / 10));
            for (int i = 0; i <= count; i++)
            {
                double angle = sweepAngle + angularDiff * i / count;
                double inner = (i % 5 == 0) ? 74 : 80;
                double outer = 88;

                OverlayCanvas.Children.Add(new Line
                {
                    X1 = vertex.X + inner * Math.Cos(angle),
                    Y1 = vertex.Y + inner * Math.Sin(angle),
                    X2 = vertex.X + outer * Math.Cos(angle),
                    Y2 = vertex.Y + outer * Math.Sin(angle),
                    Stroke = new SolidColorBrush(protractorColor),
                    StrokeThickness = 1.5,
                    Opacity = 0.8
                });
            }

            var centerDot = new Ellipse
            {
                Width = 14,
                Height = 14,
                Fill = new SolidColorBrush(Color.FromArgb(100, 255, 255, 0)),
                Stroke = new SolidColorBrush(protractorColor),
                StrokeThickness = 2
            };
            OverlayCanvas.Children.Add(centerDot);
            Canvas.SetLeft(centerDot, vertex.X - 7);
            Canvas.SetTop(centerDot, vertex.Y - 7);

            var innerDot = new Ellipse
            {
                Width = 5,
                Height = 5,
                Fill = new SolidColorBrush(Colors.White)
            };
            OverlayCanvas.Children.Add(innerDot);
            Canvas.SetLeft(innerDot, vertex.X - 2.5);
            Canvas.SetTop(innerDot, vertex.Y - 2.5);

            // The label sits on the angle's bisector at 55% of the arc radius (49.5 units),
            // shifted by −18 and −10 to centre the text roughly.
            double labelAngle = sweepAngle + angularDiff / 2.0;
            double labelRadius = 90 * 0.55;
            double labelX = vertex.X + labelRadius * Math.Cos(labelAngle);
            double labelY = vertex.Y + labelRadius * Math.Sin(labelAngle);

            // The label shows the computed measurement when one is given; otherwise it shows the
            // drawn geometric angle, and the two can differ.
            var valueText = new TextBlock
            {
                Text = double.IsNaN(labelValue) ? $"{angleDeg:F1}°" : $"{labelValue:F1}°",
                Foreground = new SolidColorBrush(Colors.White),
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, BlurRadius = 4, ShadowDepth = 1, Opacity = 0.8 }
            };
            OverlayCanvas.Children.Add(valueText);
            Canvas.SetLeft(valueText, labelX - 18);
            Canvas.SetTop(valueText, labelY - 10);
        }

        /// <summary>
        /// Converts a polar offset (radius, angle in radians) around origin into a WPF Point.
        /// </summary>
        private static Point Pt(Point2D origin, double r, double angle) =>
            new Point(origin.X + r * Math.Cos(angle), origin.Y + r * Math.Sin(angle));

        /// <summary>
        /// Adds one dashed line (4 on, 2 off) with a glow in the same colour; coordinates are
        /// canvas units, the same as bitmap pixels.
        /// </summary>
        private void DrawLine(Point2D p1, Point2D p2, Color color)
        {
            var line = new Line
            {
                X1 = p1.X,
                Y1 = p1.Y,
                X2 = p2.X,
                Y2 = p2.Y,
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 2.5,
                StrokeDashArray = new DoubleCollection { 4, 2 },
                Opacity = 0.9,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = color,
                    BlurRadius = 5,
                    ShadowDepth = 0,
                }
            };
            OverlayCanvas.Children.Add(line);
        }

        /// <summary>
        /// Draws line a–b stretched just enough to reach the intersection point, never shorter than
        /// the original segment. A zero-length segment is drawn as it is.
        /// </summary>
        private void DrawExtendedLine(Point2D a, Point2D b, Point2D intersection, Color color)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            double lenSq = dx * dx + dy * dy;

            if (lenSq < 1e-10)
            {
                DrawLine(a, b, color);
                return;
            }

            // t1 is the intersection's projection parameter along a→b: 0 at a and 1 at b.
            double t1 = ((intersection.X - a.X) * dx + (intersection.Y - a.Y) * dy) / lenSq;

            // The range always covers 0 to 1 and widens to include t1. Example: t1 = 1.5 runs from
            // a to a + 1.5(b − a); t1 = −0.3 runs from a − 0.3(b − a) to b.
            double min = Math.Min(0, Math.Min(1, t1));
            double max = Math.Max(0, Math.Max(1, t1));

            var p1 = new Point2D(a.X + min * dx, a.Y + min * dy);
            var p2 = new Point2D(a.X + max * dx, a.Y + max * dy);

            DrawLine(p1, p2, color);
        }

        /// <summary>
        /// Draws a measurement point as a yellow dot tagged "measure", so UpdateTransform keeps it
        /// one screen size, plus a name badge offset to the right that scales with zoom.
        /// </summary>
        private void DrawPoint(Point2D pt, Color color, string label)
        {
            var dot = new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = new SolidColorBrush(color),
                Stroke = Brushes.Black,
                StrokeThickness = 1,
                Tag = "measure",
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new ScaleTransform(1.0 / (_fitScale * _scale), 1.0 / (_fitScale * _scale))
            };
            OverlayCanvas.Children.Add(dot);
            Canvas.SetLeft(dot, pt.X - 3.5);
            Canvas.SetTop(dot, pt.Y - 3.5);

            var labelBg = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(180, 15, 23, 42)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 4, 6, 4),
                Child = new TextBlock
                {
                    Text = label,
                    Foreground = Brushes.White,
                    FontSize = 14,
                    FontWeight = FontWeights.Bold
                }
            };
            OverlayCanvas.Children.Add(labelBg);
            Canvas.SetLeft(labelBg, pt.X + 10);
            Canvas.SetTop(labelBg, pt.Y - 14);
        }
        #endregion

        #region Math Helpers

        /// <summary>
        /// Euclidean distance between two points.
        /// </summary>
        private static double Dist(Point2D a, Point2D b)
        {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static Point2D UnitFromVertex(Point2D vertex, Point2D a, Point2D b)
        {
            Point2D farPt = Dist(vertex, a) >= Dist(vertex, b) ? a : b;
            double dx = farPt.X - vertex.X;
            double dy = farPt.Y - vertex.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);

            if (len < 1e-10)
            {
                dx = b.X - a.X;
                dy = b.Y - a.Y;
                len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 1e-10) return new Point2D(1, 0);
            }

            return new Point2D(dx / len, dy / len);
        }

        /// <summary>
        /// Takes 42% of the distance to the nearest point and clamps it to 40–100. The sequence
        /// must not be empty, or Min throws.
        /// </summary>
        private static double ProtractorArmLength(Point2D vertex, IEnumerable<Point2D> nearby)
        {
            return Math.Clamp(nearby.Min(p => Dist(vertex, p)) * 0.42, 40, 100);
        }

        #endregion

        #region Events And Zoom

        /// <summary>
        /// The clicked button's Tag string is the category passed to ApplyFilter; buttons without a
        /// string Tag do nothing.
        /// </summary>
        private void Filter_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string category)
            {
                ApplyFilter(category);
            }
        }

        /// <summary>
        /// Reads a ± tolerance from a normal-range string. It tries a number in parentheses first,
        /// then a "low°-high" range, and falls back to 2.0 for empty or unmatched text.
        /// </summary>
        private static double ParseTolerance(string normal)
        {
            if (string.IsNullOrWhiteSpace(normal)) return 2.0;

            // Matches a parenthesised number with an optional ±, + or − sign. Example: "82 (±2.5)"
            // returns 2.5.
            var match = Regex.Match(normal, @"\(([±\+\-]?)(\d+(?:\.\d+)?)\)");
            if (match.Success && double.TryParse(match.Groups[2].Value, out double val))
            {
                return val;
            }

            // A range with a degree sign after the first number gives half its width. Example:
            // "7°-15°" returns 4.
            var rangeMatch = Regex.Match(normal, @"(\d+(?:\.\d+)?)\s*[°]\s*-\s*(\d+(?:\.\d+)?)");
            if (rangeMatch.Success && double.TryParse(rangeMatch.Groups[1].Value, out double lower) && double.TryParse(rangeMatch.Groups[2].Value, out double upper))
            {
                return (upper - lower) / 2.0;
            }

            return 2.0;
        }

        /// <summary>
        /// Returns to the analysis editor for the same patient.
        /// </summary>
        private void Back_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToCephAnalysis(_patient);
        }

        private void btnGoHome_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToDashboard();
        }

        /// <summary>
        /// Builds the report: it checks for results, refreshes the patient record, snapshots the
        /// image grid, gets 3D metrics and navigates to the report page.
        /// </summary>
        private void BtnFinalReport_Click(object sender, RoutedEventArgs e)
        {
            // The async work runs inside an AsyncRelayCommand executed once, so the click handler
            // returns at the first await.
            new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(async () =>
            {
                if (_allResults.Count == 0)
                {
                    CustomMessageBox.Show("لا توجد نتائج تحليل لعرضها في التقرير.\nيرجى إكمال وضع النقاط وحفظ التحليل أولاً.",
                        "Final Report",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                Patient patientToNavigate = _patient;

                try
                {
                    if (AppSession.CurrentUser != null)
                    {
                        // A fresh record is used when it can be fetched; on no user, null or any
                        // error, the patient held by this view is used instead.
                        var freshPatient = await _patientService.GetPatientByIdAsync(_patient.Id, AppSession.CurrentUser);
                        if (freshPatient != null)
                        {
                            patientToNavigate = freshPatient;
                        }
                    }
                }
                catch { }

                // The snapshot shows whatever the overlay currently holds, so the report image
                // matches the chosen category or measurement. It is null when capture fails.
                var imageSnapshot = CaptureImageGridSnapshot();

                var model3DMetrics = Services.Model3DReportIntegrator.Instance.Analyze(patientToNavigate.Model3DPath);

                _mainWindow.NavigateToReportPage(patientToNavigate, _allResults, model3DMetrics, imageSnapshot);
            }).Execute(null);
        }

        /// <summary>
        /// Renders ImageGrid, with the image, transforms and overlay, into a frozen bitmap at twice
        /// its size. It returns null when the grid is under 10 units on a side or rendering throws.
        /// </summary>
        private BitmapSource? CaptureImageGridSnapshot()
        {
            try
            {
                // Forcing layout first makes ActualWidth, ActualHeight and the latest transforms
                // current before rendering.
                ImageGrid.UpdateLayout();
                TransformContainer.UpdateLayout();
                OverlayCanvas.UpdateLayout();

                double width = ImageGrid.ActualWidth;
                double height = ImageGrid.ActualHeight;

                if (width < 10 || height < 10)
                    return null;

                // The pixel size is double the grid's, matched by 192 DPI, so one unit maps to two
                // pixels. Example: a 700×500 grid gives a 1400×1000 bitmap.
                int renderWidth = Math.Max(1, (int)(width * 2));
                int renderHeight = Math.Max(1, (int)(height * 2));

                var rtb = new RenderTargetBitmap(
                    renderWidth,
                    renderHeight,
                    192,
                    192,
                    PixelFormats.Pbgra32);

                var drawingVisual = new DrawingVisual();
                using (DrawingContext dc = drawingVisual.RenderOpen())
                {
                    // Drawing through a VisualBrush at (0, 0) captures the grid's content from its
                    // own top-left corner, whatever its position in the window.
                    var visualBrush = new VisualBrush(ImageGrid)
                    {
                        Stretch = Stretch.None,
                        AlignmentX = AlignmentX.Left,
                        AlignmentY = AlignmentY.Top
                    };
                    dc.DrawRectangle(visualBrush, null, new Rect(0, 0, width, height));
                }

                rtb.Render(drawingVisual);
                rtb.Freeze();
                return rtb;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds the container's transform from the tilt, fit scale, zoom and pan, then
        /// counter-scales tagged dots. Every resize, wheel step and pan move goes through here.
        /// </summary>
        private void UpdateTransform()
        {
            var group = new TransformGroup();

            // The group is rebuilt on every call, with the rotation first. Here the rotation is
            // about the origin; ApplyTiltTransform below finds it and sets its centre.
            if (_tiltAngle != 0)
            {
                group.Children.Add(new RotateTransform(_tiltAngle));
            }

            // Example: a fit of 0.5 at zoom 2 gives a final scale of 1, so the image shows at its
            // pixel size.
            double finalScale = _fitScale * _scale;
            group.Children.Add(new ScaleTransform(finalScale, finalScale));
            group.Children.Add(new TranslateTransform(_offset.X, _offset.Y));

            TransformContainer.RenderTransform = group;
            ApplyTiltTransform();

            // Only ellipses tagged "landmark" or "measure" get the inverse scale. Labels, lines
            // and protractor parts scale with the image.
            double dotScale = 1.0 / finalScale;
            foreach (UIElement child in OverlayCanvas.Children)
            {
                if (child is Ellipse ellipse)
                {
                    if (ellipse.Tag as string == "landmark" || ellipse.Tag as string == "measure")
                    {
                        ellipse.RenderTransform = new ScaleTransform(dotScale, dotScale);
                    }
                }
            }
        }

        /// <summary>
        /// Recomputes the fit whenever the viewport changes size, keeping the current zoom and pan.
        /// </summary>
        private void ImageGrid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (CephImage.Source == null) return;
            double vw = ImageGrid.ActualWidth;
            double vh = ImageGrid.ActualHeight;
            if (vw <= 0 || vh <= 0) return;
            _fitScale = Math.Min(vw / TransformContainer.Width, vh / TransformContainer.Height);
            UpdateTransform();
        }

        /// <summary>
        /// Only the sign of Delta matters: each notch multiplies or divides the zoom by 1.1.
        /// Example: from 9.85, one more step gives 10.8, which is clamped to 10.
        /// </summary>
        private void ImageGrid_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0) _scale *= 1.1;
            else _scale /= 1.1;
            if (_scale < 0.1) _scale = 0.1;
            if (_scale > 10) _scale = 10;
            UpdateTransform();
        }

        /// <summary>
        /// The position is recorded for any button, but only the right button starts panning.
        /// Capturing the mouse keeps move and up events coming even when the pointer leaves the
        /// grid.
        /// </summary>
        private void ImageGrid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _lastMousePos = e.GetPosition(ImageGrid);
            if (e.RightButton == MouseButtonState.Pressed)
            {
                _isPanning = true;
                ImageGrid.CaptureMouse();
            }
        }

        /// <summary>
        /// Panning stops only when the right button is released.
        /// </summary>
        private void ImageGrid_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_isPanning && e.RightButton == MouseButtonState.Released)
            {
                _isPanning = false;
                ImageGrid.ReleaseMouseCapture();
            }
        }

        private void ImageGrid_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isPanning)
            {
                Point pos = e.GetPosition(ImageGrid);
                // The delta is in grid units and goes straight into the last transform in the
                // group. Example: dragging 30 units right adds 30 to _offset.X at any zoom.
                Vector delta = pos - _lastMousePos;
                _offset.X += delta.X;
                _offset.Y += delta.Y;
                _lastMousePos = pos;
                UpdateTransform();
            }
        }

        #endregion
    }
}
