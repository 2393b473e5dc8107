/*
 * Runs the analysis lab screen for one patient. It hosts separate analysis views in a content
 * area, and it classifies molar, canine and incisor relationships itself from named 3D landmark
 * points. Each classification handler first loads points into _cp, either copied from
 * SharedClassificationPoints or read from a classification_points.json file. It then checks the
 * keys it needs and shows either a no-data state, or two side cards with schematic canvases and a
 * summary. The content area and the results panel are shown one at a time, and whichever is
 * showing decides the report that Export PDF builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using CommunityToolkit.Mvvm.Input;
using TorriBex.Helpers;
using TorriBex.Models;
using TorriBex.Services;

namespace TorriBex.Views
{
    public partial class AnalysisLabView : UserControl
    {
        /// <summary>
        /// Owner window, used only by the two navigation handlers to switch screens.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Patient whose model path, storage directory and report data drive every analysis on this
        /// screen.
        /// </summary>
        private readonly Patient _patient;
        /// <summary>
        /// Model folder captured at construction. LoadClassificationPointsData uses it only as the
        /// second place to look for classification_points.json. An empty string stands for a
        /// patient with no model path.
        /// </summary>
        private readonly string _modelFolder;

        // Classification points stored as Dictionary parsed from classification_points.json
        private Dictionary<string, Point3D> _cp = new();
        /// <summary>
        /// Static and internal, so it outlives any one instance of this view.
        /// LoadClassificationPointsData copies from it instead of reading a file whenever it holds
        /// at least four entries. Both navigation handlers reset it to null on leaving, so a later
        /// visit reads from disk unless it is filled again.
        /// </summary>
        internal static Dictionary<string, Point3D>? SharedClassificationPoints;

        /// <summary>
        /// InitializeComponent must run first because OnLanguageChanged writes to named controls.
        /// The direct call at the end applies the current language once, since the event only fires
        /// on later switches.
        /// </summary>
        public AnalysisLabView(MainWindow mainWindow, Patient patient)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            _patient = patient;
            _modelFolder = patient.Model3DPath ?? "";
            // Subscribes to a static instance. btnCloseAnalysis_Click and btnGoHome_Click remove
            // this handler, so the manager stops holding a reference to a view that has been left.
            TranslationManager.Instance.LanguageChanged += OnLanguageChanged;
            OnLanguageChanged();
        }

        /// <summary>
        /// Refreshes the language badge, the welcome text and the layout direction. Any language
        /// code other than "en" or "ar" shows "FR" on the badge. Switching to "ar" mirrors the
        /// whole control right-to-left; every other language sets left-to-right, so switching back
        /// undoes the mirror.
        /// </summary>
        private void OnLanguageChanged()
        {
            var t = TranslationManager.Instance;
            txtLangLabel.Text = t.CurrentLang == "en" ? "EN" : t.CurrentLang == "ar" ? "AR" : "FR";
            txtWelcome.Text = t.Get("app.welcome");
            this.FlowDirection = t.CurrentLang == "ar" ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight;
        }

        /// <summary>
        /// Opens the button's attached language menu on a normal click, not only on right click.
        /// The null-forgiving operator assumes the XAML gives the button a ContextMenu.
        /// </summary>
        private void btnLangSwitch_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn) btn.ContextMenu!.IsOpen = true;
        }

        private void LangMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem mi)
            {
                // Maps the clicked item's header text to a language code; any header other than
                // the three listed falls back to "en". SwitchTo then leads to LanguageChanged,
                // which reaches OnLanguageChanged here.
                string lang = mi.Header.ToString() switch { "English" => "en", "العربية" => "ar", "Français" => "fr", _ => "en" };
                if (!string.IsNullOrEmpty(lang))
                    TranslationManager.Instance.SwitchTo(lang);
            }
        }

        // ============================
        // Analysis Button Handlers
        // ============================
        private void btnAnalysis_Click(object sender, RoutedEventArgs e)
        {
            // Shared handler for the buttons that host a separate analysis view. The button's
            // x:Name, not its caption, picks the view. A button renamed in XAML without a matching
            // case lands in the default branch and empties the content area.
            if (sender is not Button btn) return;
            
            // Hide Welcome, Results panel; show Content container
            txtWelcome.Visibility = Visibility.Collapsed;
            analysisResultsPanel.Visibility = Visibility.Collapsed;
            analysisContent.Visibility = Visibility.Visible;

            // Read from the patient at click time rather than from _modelFolder, so it reflects
            // the current Model3DPath.
            string modelFolder = _patient.Model3DPath ?? "";
            // A patient booked without a 3D model has no folder for the analysis views to read.
            if (string.IsNullOrEmpty(modelFolder))
            {
                // The button caption becomes the no-data title, and a button without content gives
                // an empty title. ShowNoData also swaps the panels back, collapsing the content
                // area that was just made visible.
                ShowNoData(btn.Content?.ToString() ?? "");
                return;
            }
            switch (btn.Name)
            {
                case "btnBolton":
                    // Each click builds a fresh view on the model folder, so a view's state does
                    // not survive switching to another analysis and back.
                    analysisContent.Content = new BoltonAnalysisView(modelFolder);
                    break;
                case "btnPonts":
                    analysisContent.Content = new PontsAnalysisView(modelFolder);
                    break;
                case "btnSpaceAnalysis":
                    analysisContent.Content = new SpaceAnalysisView(modelFolder);
                    break;
                case "btnMoyers":
                    analysisContent.Content = new MoyersAnalysisView(modelFolder);
                    break;
                default:
                    // An unknown button name leaves the content area visible but empty. Export PDF
                    // then falls back to the general 3D report.
                    analysisContent.Content = null;
                    break;
            }
        }

        // ============================
        // Load classification points
        // ============================
        private async Task<bool> LoadClassificationPointsData()
        {
            // Fills _cp and reports whether enough data was found. It returns true when shared
            // points with at least four entries are copied, or when the JSON file deserializes to
            // at least four entries. It returns false when there is no file, when the result is
            // null or empty, when there are fewer than four entries, or on any exception. Clearing
            // first keeps points from an earlier load out of the new set. The count check ignores
            // key names, so callers must still run MissingKeys.
            _cp.Clear();
            
            // Use shared points if available — avoids redundant loading
            if (AnalysisLabView.SharedClassificationPoints != null && AnalysisLabView.SharedClassificationPoints.Count >= 4)
            {
                // Shared points win whenever they are present, even if a file exists on disk.
                // Entries are copied one by one, so _cp stays a separate dictionary from the
                // shared one.
                foreach (var kvp in AnalysisLabView.SharedClassificationPoints)
                    _cp[kvp.Key] = kvp.Value;
                return true;
            }

            try
            {
                // Load classification points from patient storage first, then fallback to legacy model folder.
                string patientDir = StorageManager.GetPatientDirectory(_patient.PatientGuid);
                // The copy in patient storage is preferred. When it is absent, the model folder is
                // tried only if it is set and exists. Otherwise path still names the absent
                // patient file, the second File.Exists fails, and the method returns false.
                string path = SecurityHelper.SecurePathCombine(patientDir, "classification_points.json");
                if (!File.Exists(path))
                {
                    if (!string.IsNullOrEmpty(_modelFolder) && Directory.Exists(_modelFolder))
                    {
                        path = SecurityHelper.SecurePathCombine(_modelFolder, "classification_points.json");
                    }
                    if (!File.Exists(path))
                        return false;
                }

                // The read runs on a worker thread. The await resumes on the captured UI context,
                // so the later writes to _cp and the handlers' control updates stay on the UI
                // thread.
                string json = await Task.Run(() => File.ReadAllText(path));
                // Model3DView writes each point as {"X":..,"Y":..,"Z":..}.
                var pointsDict = JsonSerializer.Deserialize<Dictionary<string, Point3D>>(json);
                // A file holding null or an empty object ends here as false, which the handlers
                // show as no data.
                if (pointsDict == null || pointsDict.Count == 0)
                    return false;

                foreach (var kvp in pointsDict)
                    _cp[kvp.Key] = kvp.Value;
                // Three or fewer entries count as failure even though they were already copied
                // into _cp.
                return _cp.Count >= 4;
            }
            catch (Exception)
            {
                // Any exception inside the try, including read and JSON errors, collapses to
                // false. The caller then shows the no-data state without any message.
                return false;
            }
        }

        // ============================
        // 3D Geometry Helpers
        // ============================
        private static Point3D Mid(Point3D a, Point3D b)
            => new((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0, (a.Z + b.Z) / 2.0);

        private static double Dist(Point3D a, Point3D b)
            => Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

        /// <summary>
        /// Projects both points onto apDir and subtracts, giving how far maxPt lies ahead of mandPt
        /// along that axis. Example: with apDir (1, 0, 0), maxPt (3, 0, 0) and mandPt (1, 0, 0),
        /// the result is 3 − 1 = 2.0, which Classify turns into Class II. The value is a true
        /// distance only if apDir has unit length, as APDirection returns.
        /// </summary>
        private static double SignedAPDistance(Point3D maxPt, Point3D mandPt, Vector3D apDir)
        {
            double maxProj = maxPt.X * apDir.X + maxPt.Y * apDir.Y + maxPt.Z * apDir.Z;
            double mandProj = mandPt.X * apDir.X + mandPt.Y * apDir.Y + mandPt.Z * apDir.Z;
            return maxProj - mandProj;
        }

        /// <summary>
        /// Returns the unit vector from postMid toward antMid; callers pass the rear midpoint
        /// first, so positive projections point forward. Example: (0, 0, 0) to (3, 4, 0) has length
        /// 5 and gives (0.6, 0.8, 0). When the midpoints are closer than 1e-6 there is no usable
        /// direction, so the fixed (0, 0, 1) is returned rather than dividing by almost zero.
        /// </summary>
        private static Vector3D APDirection(Point3D postMid, Point3D antMid)
        {
            Vector3D ap = antMid - postMid;
            double len = ap.Length;
            if (len < 1e-6)
                return new Vector3D(0, 0, 1);
            return new Vector3D(ap.X / len, ap.Y / len, ap.Z / len);
        }

        // ============================
        // Result Panel Helpers
        // ============================
        private void ShowResultPanel()
        {
            // The hosted view is cleared too, since Export PDF picks its report from it.
            analysisContent.Content = null;
            // After this the two panels are never both visible. ShowNoData and each classification
            // handler start here before writing into the cards.
            analysisContent.Visibility = Visibility.Collapsed;
            analysisResultsPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Puts the results panel into its empty state: both canvases cleared, dashes as diagnoses,
        /// prompts to place points, the incisor grid hidden, and both borders set to one neutral
        /// colour. Every classification handler calls it on a failed load or a missing key, so the
        /// screen never keeps numbers from an earlier analysis.
        /// </summary>
        private void ShowNoData(string analysisName)
        {
            var t = TranslationManager.Instance;
            ShowResultPanel();
            ClearCanvas(cardRightCanvas);
            ClearCanvas(cardLeftCanvas);
            txtAnalysisTitle.Text = analysisName;
            txtAnalysisSubtitle.Text = t.Get("analysis.no_data");
            txtRightDiagnosis.Text = "—";
            txtRightDetail.Text = t.Get("analysis.place_points");
            txtRightMeasurement.Text = "";
            txtLeftDiagnosis.Text = "—";
            txtLeftDetail.Text = t.Get("analysis.place_points");
            txtLeftMeasurement.Text = "";
            gridIncisorData.Visibility = Visibility.Collapsed;
            SetCardBorder(cardRight, "#64748B");
            SetCardBorder(cardLeft, "#64748B");
            txtSummaryNotes.Text = t.Get("analysis.summary_no_data");
        }

        /// <summary>
        /// Parses a hex colour string and replaces the border brush only when the result is a
        /// Color.
        /// </summary>
        private static void SetCardBorder(Border card, string hex)
        {
            if (ColorConverter.ConvertFromString(hex) is Color c)
                card.BorderBrush = new SolidColorBrush(c);
        }

        /// <summary>
        /// Removes all drawn shapes and resets Width and Height to NaN, WPF's marker for automatic
        /// size. A canvas sized by an earlier drawing therefore does not keep that size.
        /// </summary>
        private static void ClearCanvas(Canvas c)
        {
            c.Children.Clear();
            c.Width = double.NaN;
            c.Height = double.NaN;
        }

        /// <summary>
        /// Chooses a card colour from English class text. "Class III" contains "Class II", so it is
        /// tested first. Anything matching neither, including an empty string, gets the third
        /// colour. The text colour is white in every branch.
        /// </summary>
        private static (Color fill, Color textColor) GetClassColor(string cls)
        {
            if (cls.Contains("Class III"))
                return (Color.FromRgb(0xEF, 0x44, 0x44), Colors.White); // Class III – red
            if (cls.Contains("Class II"))
                return (Color.FromRgb(0xF5, 0x9E, 0x0B), Colors.White);
            return (Color.FromRgb(0x10, 0xB9, 0x81), Colors.White);
        }

        // ============================
        // Shared Canvas Drawing Helpers
        // ============================
        private static void DrawLabel(Canvas c, string text, double x, double y, Color fill, double fontSize = 10)
        {
            // Bold text in the given colour, placed by its top-left corner at (x, y). Callers
            // subtract offsets from their anchor points to place it beside markers.
            var tb = new TextBlock
            {
                Text = text,
                FontSize = fontSize,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(fill)
            };
            Canvas.SetLeft(tb, x);
            Canvas.SetTop(tb, y);
            c.Children.Add(tb);
        }

        /// <summary>
        /// Centres a circle of radius r on (cx, cy) by shifting its top-left corner by r. The child
        /// just added is the last in Children, which is why index Count − 1 finds it.
        /// </summary>
        private static void DrawCircle(Canvas c, double cx, double cy, double r, Color fill)
        {
            var ellipse = new Ellipse { Width = r * 2, Height = r * 2 };
            ellipse.Fill = new SolidColorBrush(fill);
            c.Children.Add(ellipse);
            Canvas.SetLeft(c.Children[c.Children.Count - 1], cx - r);
            Canvas.SetTop(c.Children[c.Children.Count - 1], cy - r);
        }

        /// <summary>
        /// Solid segment in canvas coordinates with round caps at both ends. The default thickness
        /// is 1.5, and DrawArrowLine passes 2.
        /// </summary>
        private static void DrawLine(Canvas c, double x1, double y1, double x2, double y2, Color stroke, double thickness = 1.5)
        {
            var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2 };
            line.Stroke = new SolidColorBrush(stroke);
            line.StrokeThickness = thickness;
            line.StrokeEndLineCap = PenLineCap.Round;
            line.StrokeStartLineCap = PenLineCap.Round;
            c.Children.Add(line);
        }

        /// <summary>
        /// One-pixel line with dashes and gaps of 3 units each, used for reference and guide lines
        /// in the schemas.
        /// </summary>
        private static void DrawDashedLine(Canvas c, double x1, double y1, double x2, double y2, Color stroke)
        {
            var line = new Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = new SolidColorBrush(stroke), StrokeThickness = 1 };
            line.StrokeDashArray = new DoubleCollection { 3, 3 };
            c.Children.Add(line);
        }

        /// <summary>
        /// Draws a shaft, a filled triangular head at (x2, y2) and a label near the midpoint. The
        /// head's base sits 8 pixels back along the line and spreads 4 pixels to each side.
        /// Example: for (0, 0) to (20, 0) the corners are (20, 0), (12, 4) and (12, −4). Lines of
        /// length 4 or less get no head, which also avoids dividing by zero for a zero-length line.
        /// </summary>
        private static void DrawArrowLine(Canvas c, double x1, double y1, double x2, double y2, Color stroke, string label, Color labelColor)
        {
            DrawLine(c, x1, y1, x2, y2, stroke, 2);

            // Arrowhead at endpoint
            double dx = x2 - x1, dy = y2 - y1;
            double len = Math.Sqrt(dx * dx + dy * dy);
            if (len > 4)
            {
                double nx = dx / len, ny = dy / len;
                double x3 = x2 - nx * 8 - ny * 4, y3 = y2 - ny * 8 + nx * 4;
                double x4 = x2 - nx * 8 + ny * 4, y4 = y2 - ny * 8 - nx * 4;
                var arrow = new Polygon();
                arrow.Points = new PointCollection { new Point(x2, y2), new Point(x3, y3), new Point(x4, y4) };
                arrow.Fill = new SolidColorBrush(stroke);
                c.Children.Add(arrow);
            }

            // Label at midpoint
            double mx = (x1 + x2) / 2;
            double my = (y1 + y2) / 2;
            // The label starts 12 left of and 16 above the midpoint, whatever the line's
            // direction.
            DrawLabel(c, label, mx - 12, my - 16, labelColor, 9);
        }

        // ============================
        // Molar Visual Schema
        // ============================
        private static void DrawMolarGraphics(Canvas c, Point3D maxCusp, Point3D mandGroove, Point3D molarMid,
                                              Point3D incisorMid, Color classColor)
        {
            // Draws a fixed 200 × 100 schema: labelled markers for the two landmarks in one
            // column, an arrow between them carrying the signed AP offset, a dashed midline, a
            // side label, and a 3-pixel bar in the class colour along the bottom. Marker positions
            // and arrow length are the same for every patient; only the text and colour depend on
            // the data. The offset is recomputed with the same APDirection and SignedAPDistance
            // calls as the handler, so card and drawing agree.
            double canvasW = 200, canvasH = 100;
            double leftX = 20;       // Left boundary
            double topY = 12;        // Max molar cusps line
            double botY = 88;        // Mand molar grooves line

            // Point positions along the lines
            double maxX = leftX + 40; // Marker column
            // 200 − 20 = 180. The AP offset label starts 70 to the left of it, at x = 110.
            double rightX = canvasW - leftX; // Right boundary

            // Labels
            DrawLabel(c, "Max Molar Cusp", maxX - 10, topY - 10, Colors.Gold, 9);
            DrawLabel(c, "Mand Molar Groove", maxX - 10, botY - 4, Colors.Cyan, 9);

            // Point markers
            DrawCircle(c, maxX, topY + 8, 5, Colors.Gold);
            DrawCircle(c, maxX, botY - 8, 5, Colors.Cyan);

            // Indicator line between points (vertical)
            Vector3D apDir = APDirection(molarMid, incisorMid);
            // Positive means maxCusp lies further toward incisorMid than mandGroove does.
            double apOffset = SignedAPDistance(maxCusp, mandGroove, apDir);
            // The arrow shows one decimal and the side label two, so the same value can appear as
            // "2.0 mm" and "2.03 mm".
            string label = $"{apOffset:F1} mm";

            double lineTop = topY + 16;
            double lineBot = botY - 16;
            
            // The arrow always points downward, from y 28 to y 72, whatever the sign of the
            // offset. The sign is carried only by the text and the colour.
            DrawArrowLine(c, maxX, lineTop, maxX, lineBot, classColor, label, classColor);

            // Midline reference
            double midY = (lineTop + lineBot) / 2;
            DrawDashedLine(c, maxX - 30, midY, maxX + 30, midY, Color.FromRgb(0x64, 0x74, 0x8B));

            // AP offset label
            DrawLabel(c, $"AP offset: {apOffset:F2} mm", rightX - 70, canvasH / 2 - 8, classColor, 9);

            // Bottom class indicator line
            var bLine = new Rectangle { Width = canvasW, Height = 3 };
            bLine.Fill = new SolidColorBrush(classColor);
            bLine.RadiusX = 1.5;
            bLine.RadiusY = 1.5;
            c.Children.Add(bLine);
            // A top of 97 puts the 3-pixel bar on the last rows of the 100-pixel canvas.
            Canvas.SetTop(c.Children[c.Children.Count - 1], canvasH - 3);
        }

        // ============================
        // Canine Visual Schema
        // Shows the maxillary canine tip and the mandibular canine–premolar contact.
        // ============================
        private static void DrawCanineGraphics(Canvas c, Point3D maxTip, Point3D mandContact, Point3D canineMid,
                                               Point3D incisorMid, Color classColor)
        {
            // Same layout as DrawMolarGraphics with the canine landmarks. It differs only in label
            // text, a marker column at x = 60, and the AP offset label fixed at x = 90. botY works
            // out to 88, as in the molar schema.
            double canvasW = 200, canvasH = 100;
            double topY = 12;        // Max canine tip line
            double botY = canvasH - 12; // Mand C-PM contact line
            double tipX = 60;               // Max canine tip position

            // Labels
            DrawLabel(c, "Max Canine Tip", tipX - 10, topY - 10, Colors.Gold, 9);
            DrawLabel(c, "Mand Contact (C-PM)", tipX - 10, botY - 4, Colors.Cyan, 9);

            // Point markers
            DrawCircle(c, tipX, topY + 8, 5, Colors.Gold);
            DrawCircle(c, tipX, botY - 8, 5, Colors.Cyan);

            // Indicator line between points (vertical)
            Vector3D apDir = APDirection(canineMid, incisorMid);
            // Recomputed from canineMid and incisorMid exactly as btnCanineClass_Click does, so
            // the drawing shows the same number as the card.
            double apOffset = SignedAPDistance(maxTip, mandContact, apDir);

            double lineTop = topY + 16;
            double lineBot = botY - 16;
            
            DrawArrowLine(c, tipX, lineTop, tipX, lineBot, classColor, $"{apOffset:F1} mm", classColor);

            // Midline reference
            double midY = (lineTop + lineBot) / 2;
            DrawDashedLine(c, tipX - 30, midY, tipX + 30, midY, Color.FromRgb(0x64, 0x74, 0x8B));

            // AP offset label
            DrawLabel(c, $"AP offset: {apOffset:F2} mm", 90, canvasH / 2 - 8, classColor, 9);

            // Bottom class indicator
            var bLine = new Rectangle { Width = canvasW, Height = 3 };
            bLine.Fill = new SolidColorBrush(classColor);
            bLine.RadiusX = 1.5;
            bLine.RadiusY = 1.5;
            c.Children.Add(bLine);
            Canvas.SetTop(c.Children[c.Children.Count - 1], canvasH - 3);
        }

        // ============================
        // Incisor Visual Schema (Overjet / Overbite)
        // Uses the maxillary incisal edge, the mandibular incisal edge and the maxillary cingulum.
        // ============================
        private static void DrawIncisorGraphics(Canvas c, Point3D maxEdge, Point3D mandEdge, Point3D cingulum, double overjet, double overbite)
        {
            // Places two incisal-edge markers, pushed apart horizontally by the overjet and
            // vertically by the overbite, with a labelled arrow for each. It adds a dashed "Norm
            // OJ" band near the bottom and a cingulum marker at a fixed offset from the maxillary
            // marker. Both scales are clamped, so small values stay visible and large ones stay on
            // the canvas.
            double canvasH = 120;
            double midX = 100;
            double maxY = 30;

            // Vertical reference line
            DrawDashedLine(c, midX, 8, midX, canvasH - 8, Color.FromRgb(0x64, 0x74, 0x8B));

            // Scale factors for overbite and overjet
            double yDiff = Math.Abs(maxEdge.Z - mandEdge.Z);
            // Pixels per unit of overbite: 15 when the gap is under 0.5, otherwise 30 / gap capped
            // at 20. Examples: a gap of 2 gives 15; a gap of 1 gives 30, capped to 20; a gap of 6
            // gives 5.
            double overbitePxPerMm = yDiff < 0.5 ? 15 : Math.Min(30 / yDiff, 20);
            // Pixels per unit of overjet, which shrinks as overjet grows. The + 0.1 keeps the
            // division finite at zero overjet, where the cap of 15 applies. Example: an overjet of
            // 3 gives 20 / 3.1 ≈ 6.45.
            double overjetScale = Math.Min(20 / (Math.Abs(overjet) + 0.1), 15);

            // Overbite visualization
            double sideOverbite = Math.Min(Math.Abs(overbite) * overbitePxPerMm, 40);

            // Max incisal edge marker (gold)
            double maxEdgeX = midX - (overjet * overjetScale) / 2;
            double maxEdgeY2 = maxY;
            DrawCircle(c, maxEdgeX, maxEdgeY2, 5, Colors.Gold);
            DrawLabel(c, "Max", maxEdgeX - 14, maxEdgeY2 - 14, Colors.Gold, 9);

            // Mand incisal edge marker (cyan)
            double mandEdgeX = midX + (overjet * overjetScale) / 2;
            // At least 20 pixels below the maxillary marker, so even a zero overbite keeps the
            // markers apart. Example: a drop of 30 gives y = 60.
            double mandEdgeY2 = maxY + Math.Max(sideOverbite, 20);
            DrawCircle(c, mandEdgeX, mandEdgeY2, 5, Colors.Cyan);
            DrawLabel(c, "Mand", mandEdgeX - 14, mandEdgeY2 + 4, Colors.Cyan, 9);

            // Overjet line (horizontal)
            double ojY = (maxY + mandEdgeY2) / 2 - 15;
            DrawArrowLine(c, maxEdgeX, ojY, mandEdgeX, ojY, Color.FromRgb(0xFB, 0xBF, 0x24), $"OJ {overjet:F1}", Color.FromRgb(0xFB, 0xBF, 0x24));

            // Overbite line (vertical, right side)
            double obX = Math.Max(maxEdgeX, mandEdgeX) + 20;
            DrawArrowLine(c, obX, maxY, obX, mandEdgeY2, Color.FromRgb(0x38, 0xBD, 0xF8), $"OB {overbite:F1}", Color.FromRgb(0x38, 0xBD, 0xF8));

            // Reference zone line
            double refOjY = 2 * overjetScale;
            double refObY = 3 * overjetScale;
            DrawDashedLine(c, midX - refObY, canvasH - 14, midX - refOjY, canvasH - 14, Color.FromRgb(0x10, 0xB9, 0x81));
            DrawDashedLine(c, midX + refOjY, canvasH - 14, midX + refObY, canvasH - 14, Color.FromRgb(0x10, 0xB9, 0x81));
            DrawLabel(c, "Norm OJ", midX - 14, canvasH - 24, Color.FromRgb(0x10, 0xB9, 0x81), 8);

            // Cingulum indicator
            double cingX = midX - 60;
            double cingY = maxEdgeY2 - 5;
            var cingMarker = new Ellipse { Width = 4, Height = 4 };
            cingMarker.Fill = new SolidColorBrush(Color.FromRgb(0xA8, 0x55, 0xF7));
            c.Children.Add(cingMarker);
            Canvas.SetLeft(c.Children[c.Children.Count - 1], cingX - 2);
            Canvas.SetTop(c.Children[c.Children.Count - 1], cingY - 2);
            DrawLabel(c, "Cing", cingX - 16, cingY - 14, Color.FromRgb(0xA8, 0x55, 0xF7), 8);

            // Line from cingulum to incisal edge
            DrawDashedLine(c, cingX, cingY, maxEdgeX, maxEdgeY2, Color.FromRgb(0xA8, 0x55, 0xF7));
        }

        // ============================
        // Check for missing points
        // ============================
        private string[] MissingKeys(params string[] keys)
        {
            // Returns the requested keys that are absent from _cp, in request order; an empty
            // array means every key is present. Callers only test the length, so the user is not
            // told which key is missing.
            return keys.Where(k => !_cp.ContainsKey(k)).ToArray();
        }

        // ============================
        // Molar Class Analysis
        // ============================
        private void btnMolarClass_Click(object sender, RoutedEventArgs e)
        {
            // The work runs inside a new AsyncRelayCommand that starts at once, so the click
            // handler itself stays synchronous. It runs on the UI thread up to the first await and
            // resumes there afterwards, so the control updates below happen on the UI thread.
            new AsyncRelayCommand(async () =>
            {
                var t = TranslationManager.Instance;
                // A failed load and a missing key end the same way: the no-data state under the
                // molar title.
                if (!await LoadClassificationPointsData())
                {
                    ShowNoData(t.Get("analysis.molar_title"));
                    return;
                }

                // Both molar landmarks on each side plus both incisal edges on each side. The
                // incisal edges only set the direction of the AP axis.
                var required = new[] { "Max_Molar_Cusp_R", "Mand_Molar_Groove_R", "Max_Molar_Cusp_L", "Mand_Molar_Groove_L", "Max_Incisal_Edge_R", "Mand_Incisal_Edge_R", "Max_Incisal_Edge_L", "Mand_Incisal_Edge_L" };
                var missing = MissingKeys(required);
                if (missing.Length > 0)
                {
                    ShowNoData(t.Get("analysis.molar_title"));
                    return;
                }

                ShowResultPanel();
                txtAnalysisTitle.Text = t.Get("analysis.molar_title");
                txtAnalysisSubtitle.Text = t.Get("analysis.molar_subtitle");

                // Right side: UR6 / LR6
                var molarMidR = Mid(_cp["Max_Molar_Cusp_R"], _cp["Mand_Molar_Groove_R"]);
                var incisorMidR = Mid(_cp["Max_Incisal_Edge_R"], _cp["Mand_Incisal_Edge_R"]);
                Vector3D apR = APDirection(molarMidR, incisorMidR);
                // Positive when Max_Molar_Cusp_R lies further toward the incisor midpoint than
                // Mand_Molar_Groove_R.
                double apR_r = SignedAPDistance(_cp["Max_Molar_Cusp_R"], _cp["Mand_Molar_Groove_R"], apR);

                // Left side: UL6 / LL6
                var molarMidL = Mid(_cp["Max_Molar_Cusp_L"], _cp["Mand_Molar_Groove_L"]);
                var incisorMidL = Mid(_cp["Max_Incisal_Edge_L"], _cp["Mand_Incisal_Edge_L"]);
                Vector3D apL = APDirection(molarMidL, incisorMidL);
                double apL_l = SignedAPDistance(_cp["Max_Molar_Cusp_L"], _cp["Mand_Molar_Groove_L"], apL);

                // Both sides share the same ±1.5 cut-offs in Classify.
                string classR = Classify(apR_r, t);
                string classL = Classify(apL_l, t);

                var (fillR, textColorR) = GetClassColor(classR.Contains("Class III") || classR.Contains("الثالث") ? "Class III" : classR.Contains("Class II") || classR.Contains("الثاني") ? "Class II" : "Class I");
                var (fillL, textColorL) = GetClassColor(classL.Contains("Class III") || classL.Contains("الثالث") ? "Class III" : classL.Contains("Class II") || classL.Contains("الثاني") ? "Class II" : "Class I");

                // --- RIGHT CARD ---
                txtRightTitle.Text = t.Get("analysis.right_side") + " (UR6–LR6)";
                txtRightDiagnosis.Text = classR;
                txtRightDiagnosis.Foreground = new SolidColorBrush(textColorR);
                // The offset is passed as a format argument, so its rounding depends on the
                // translation string.
                txtRightDetail.Text = t.Get("analysis.ap_offset", apR_r);
                // Full 3D gap between the two landmarks, always at least as large as the absolute
                // AP offset shown above it.
                txtRightMeasurement.Text = t.Get("analysis.3d_distance", Dist(_cp["Max_Molar_Cusp_R"], _cp["Mand_Molar_Groove_R"]));
                txtRightMeasurement.Foreground = new SolidColorBrush(textColorR);
                cardRight.BorderBrush = new SolidColorBrush(fillR);

                // --- LEFT CARD ---
                txtLeftTitle.Text = t.Get("analysis.left_side") + " (UL6–LL6)";
                txtLeftDiagnosis.Text = classL;
                txtLeftDiagnosis.Foreground = new SolidColorBrush(textColorL);
                txtLeftDetail.Text = t.Get("analysis.ap_offset", apL_l);
                txtLeftMeasurement.Text = t.Get("analysis.3d_distance", Dist(_cp["Max_Molar_Cusp_L"], _cp["Mand_Molar_Groove_L"]));
                txtLeftMeasurement.Foreground = new SolidColorBrush(textColorL);
                cardLeft.BorderBrush = new SolidColorBrush(fillL);

                // The incisor grid belongs only to the overjet/overbite analysis and is hidden
                // here in case it was left visible.
                gridIncisorData.Visibility = Visibility.Collapsed;

                // Draw visual schemas
                ClearCanvas(cardRightCanvas);
                DrawMolarGraphics(cardRightCanvas, _cp["Max_Molar_Cusp_R"], _cp["Mand_Molar_Groove_R"], molarMidR, incisorMidR, fillR);

                ClearCanvas(cardLeftCanvas);
                DrawMolarGraphics(cardLeftCanvas, _cp["Max_Molar_Cusp_L"], _cp["Mand_Molar_Groove_L"], molarMidL, incisorMidL, fillL);

                string summary;
                // Both labels come from Classify, so they are equal exactly when both sides fall
                // in the same range. Only the text before the first "(" is kept: a label "X (y)"
                // is reported as "X", and a label without "(" is kept whole.
                if (classR == classL)
                    summary = t.Get("analysis.molar_bilateral", classR.Split('(')[0].Trim());
                else
                    summary = t.Get("analysis.molar_asymmetric", classR.Split('(')[0].Trim(), classL.Split('(')[0].Trim());

                // "Class III" is tested first because every "Class III" string also contains
                // "Class II"; a II/III asymmetry gets only the Class III summary.
                if (classR.Contains("Class III") || classL.Contains("Class III") || classR.Contains("الثالث") || classL.Contains("الثالث"))
                    summary += t.Get("analysis.molar_summary_iii");
                else if (classR.Contains("Class II") || classL.Contains("Class II") || classR.Contains("الثاني") || classL.Contains("الثاني"))
                    summary += t.Get("analysis.molar_summary_ii");

                txtSummaryNotes.Text = summary;
            }).Execute(null);
        }

        /// <summary>
        /// Maps a signed AP offset to one of three translated labels. The bounds are exclusive:
        /// −1.5 and 1.5 both give Class I, 1.6 gives Class II and −1.6 gives Class III.
        /// </summary>
        private static string Classify(double d, TranslationManager t)
        {
            if (d < -1.5) return t.Get("analysis.class_iii");
            if (d > 1.5) return t.Get("analysis.class_ii");
            return t.Get("analysis.class_i");
        }

        // ============================
        // Canine Class Analysis
        // ============================
        private void btnCanineClass_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as btnMolarClass_Click, but with the canine tip and the mandibular
            // canine–premolar contact in place of the molar landmarks. It uses ClassifyCanine for
            // labels and adds no class-specific sentence to the summary.
            new AsyncRelayCommand(async () =>
            {
                var t = TranslationManager.Instance;
                if (!await LoadClassificationPointsData())
                {
                    ShowNoData(t.Get("analysis.canine_title"));
                    return;
                }

                var required = new[] { "Max_Canine_Tip_R", "Mand_Canine_PM_Contact_R", "Max_Canine_Tip_L", "Mand_Canine_PM_Contact_L", "Max_Incisal_Edge_R", "Mand_Incisal_Edge_R", "Max_Incisal_Edge_L", "Mand_Incisal_Edge_L" };
                var missing = MissingKeys(required);
                if (missing.Length > 0)
                {
                    ShowNoData(t.Get("analysis.canine_title"));
                    return;
                }

                ShowResultPanel();
                txtAnalysisTitle.Text = t.Get("analysis.canine_title");
                txtAnalysisSubtitle.Text = t.Get("analysis.canine_subtitle");

                // Right side: UR3 / LR3
                var canineMidR = Mid(_cp["Max_Canine_Tip_R"], _cp["Mand_Canine_PM_Contact_R"]);
                var incisorMidR = Mid(_cp["Max_Incisal_Edge_R"], _cp["Mand_Incisal_Edge_R"]);
                Vector3D apR = APDirection(canineMidR, incisorMidR);
                // Positive when Max_Canine_Tip_R lies further toward the incisor midpoint than
                // Mand_Canine_PM_Contact_R.
                double apR_r = SignedAPDistance(_cp["Max_Canine_Tip_R"], _cp["Mand_Canine_PM_Contact_R"], apR);

                // Left side: UL3 / LL3
                var canineMidL = Mid(_cp["Max_Canine_Tip_L"], _cp["Mand_Canine_PM_Contact_L"]);
                var incisorMidL = Mid(_cp["Max_Incisal_Edge_L"], _cp["Mand_Incisal_Edge_L"]);
                Vector3D apL = APDirection(canineMidL, incisorMidL);
                double apL_l = SignedAPDistance(_cp["Max_Canine_Tip_L"], _cp["Mand_Canine_PM_Contact_L"], apL);

                string classR = ClassifyCanine(apR_r, t);
                string classL = ClassifyCanine(apL_l, t);

                var (fillR, textColorR) = GetClassColor(classR.Contains("Class III") || classR.Contains("الثالث") ? "Class III" : classR.Contains("Class II") || classR.Contains("الثاني") ? "Class II" : "Class I");
                var (fillL, textColorL) = GetClassColor(classL.Contains("Class III") || classL.Contains("الثالث") ? "Class III" : classL.Contains("Class II") || classL.Contains("الثاني") ? "Class II" : "Class I");

                // --- RIGHT CARD ---
                txtRightTitle.Text = t.Get("analysis.right_side") + " (UR3→LR3)";
                txtRightDiagnosis.Text = classR;
                txtRightDiagnosis.Foreground = new SolidColorBrush(textColorR);
                // Uses ap_offset_simple rather than the molar key ap_offset, so the wording can
                // differ between the two analyses.
                txtRightDetail.Text = t.Get("analysis.ap_offset_simple", apR_r);
                txtRightMeasurement.Text = t.Get("analysis.3d_distance", Dist(_cp["Max_Canine_Tip_R"], _cp["Mand_Canine_PM_Contact_R"]));
                txtRightMeasurement.Foreground = new SolidColorBrush(textColorR);
                cardRight.BorderBrush = new SolidColorBrush(fillR);

                // --- LEFT CARD ---
                txtLeftTitle.Text = t.Get("analysis.left_side") + " (UL3→LL3)";
                txtLeftDiagnosis.Text = classL;
                txtLeftDiagnosis.Foreground = new SolidColorBrush(textColorL);
                txtLeftDetail.Text = t.Get("analysis.ap_offset_simple", apL_l);
                txtLeftMeasurement.Text = t.Get("analysis.3d_distance", Dist(_cp["Max_Canine_Tip_L"], _cp["Mand_Canine_PM_Contact_L"]));
                txtLeftMeasurement.Foreground = new SolidColorBrush(textColorL);
                cardLeft.BorderBrush = new SolidColorBrush(fillL);

                gridIncisorData.Visibility = Visibility.Collapsed;

                // Draw visual schemas
                ClearCanvas(cardRightCanvas);
                DrawCanineGraphics(cardRightCanvas, _cp["Max_Canine_Tip_R"], _cp["Mand_Canine_PM_Contact_R"], canineMidR, incisorMidR, fillR);

                ClearCanvas(cardLeftCanvas);
                DrawCanineGraphics(cardLeftCanvas, _cp["Max_Canine_Tip_L"], _cp["Mand_Canine_PM_Contact_L"], canineMidL, incisorMidL, fillL);

                // When the sides differ, the asymmetric text gets no arguments, so no class names
                // are inserted into it.
                txtSummaryNotes.Text = classR == classL
                    ? t.Get("analysis.canine_bilateral", classR.Split('(')[0].Trim())
                    : t.Get("analysis.canine_asymmetric");
            }).Execute(null);
        }

        /// <summary>
        /// Same thresholds and boundaries as Classify, with ±1.5 bounds both giving Class I, but
        /// with canine-specific translation keys.
        /// </summary>
        private static string ClassifyCanine(double d, TranslationManager t)
        {
            if (d < -1.5) return t.Get("analysis.canine_class_iii");
            if (d > 1.5) return t.Get("analysis.canine_class_ii");
            return t.Get("analysis.canine_class_i");
        }

        // ============================
        // Overjet / Overbite Analysis
        // Overjet = AP distance between the maxillary and mandibular incisal edges,
        // measured along the cingulum → incisal edge direction.
        // Overbite = vertical (Z) difference between the two incisal edges.
        // ============================
        private void btnIncisorClass_Click(object sender, RoutedEventArgs e)
        {
            // Needs the incisal edges and cingulum points on both sides. From them it computes
            // overjet and overbite per side, averages each, and picks one overall class from the
            // average overjet. The per-side cards, both schemas, the summary grid and the summary
            // note are all filled from those six numbers.
            new AsyncRelayCommand(async () =>
            {
                var t = TranslationManager.Instance;
                if (!await LoadClassificationPointsData())
                {
                    ShowNoData(t.Get("analysis.incisor_title"));
                    return;
                }

                var required = new[] { "Max_Incisal_Edge_R", "Mand_Incisal_Edge_R", "Max_Incisal_Edge_L", "Mand_Incisal_Edge_L", "Max_Cingulum_R", "Max_Cingulum_L" };
                var missing = MissingKeys(required);
                if (missing.Length > 0)
                {
                    ShowNoData(t.Get("analysis.incisor_title"));
                    return;
                }

                ShowResultPanel();
                txtAnalysisTitle.Text = t.Get("analysis.incisor_title");
                txtAnalysisSubtitle.Text = t.Get("analysis.incisor_subtitle");

                // Right side data
                Point3D incR = _cp["Max_Incisal_Edge_R"];
                Point3D mandR = _cp["Mand_Incisal_Edge_R"];
                Point3D cingR = _cp["Max_Cingulum_R"];
                // Overjet is measured along the direction from Max_Cingulum_R to
                // Max_Incisal_Edge_R, not along a global axis.
                Vector3D apR = APDirection(cingR, incR);
                // Positive when the maxillary edge lies further along that direction than the
                // mandibular edge. Example: with an axis of (0, 1, 0) and edges at y 5 and 2, the
                // overjet is 3.
                double ojR = SignedAPDistance(incR, mandR, apR);
                // Overbite uses only the model's Z axis, unlike overjet. Example: Z values of 10
                // and 7.5 give 2.5. A mandibular edge higher than the maxillary one gives a
                // negative value.
                double obR = incR.Z - mandR.Z;

                // Left side data
                Point3D incL = _cp["Max_Incisal_Edge_L"];
                Point3D mandL = _cp["Mand_Incisal_Edge_L"];
                Point3D cingL = _cp["Max_Cingulum_L"];
                Vector3D apL = APDirection(cingL, incL);
                double ojL = SignedAPDistance(incL, mandL, apL);
                double obL = incL.Z - mandL.Z;

                // Average overjet
                double avgOJ = (ojR + ojL) / 2;
                double avgOB = (obR + obL) / 2;

                // Angle classification
                string angleClass;
                string angleDesc;
                // Tested in this order: below −1.0 is Class III, above 5.0 is Class II division 1,
                // above 3.5 is a Class II tendency, and anything else is Class I. Bounds are
                // exclusive, so exactly 5.0 is a tendency and exactly −1.0 is Class I.
                if (avgOJ < -1.0)
                {
                    angleClass = t.Get("analysis.incisor_class_iii");
                    angleDesc = t.Get("analysis.desc_class_iii");
                }
                else if (avgOJ > 5.0)
                {
                    angleClass = t.Get("analysis.incisor_class_ii_div1");
                    angleDesc = t.Get("analysis.desc_class_ii_div1");
                }
                else if (avgOJ > 3.5)
                {
                    angleClass = t.Get("analysis.incisor_class_ii_tendency");
                    angleDesc = t.Get("analysis.desc_class_ii_tendency", avgOJ);
                }
                else
                {
                    angleClass = t.Get("analysis.incisor_class_i");
                    angleDesc = t.Get("analysis.desc_class_i", avgOJ);
                }

                // Vertical overlap
                if (avgOB < -1.0) angleDesc += " " + t.Get("analysis.open_bite");
                else if (avgOB > 4.0) angleDesc += " " + t.Get("analysis.deep_bite");

                // Card(R) - Right
                txtRightTitle.Text = t.Get("analysis.incisor_right");
                // The overjet label uses the first word of the translated status: above 3.5 is
                // increased, below 1.0 is reduced, and anything else is normal. An overjet of 0.5
                // therefore reads "reduced" on the card even though the overall class is Class I.
                txtRightDiagnosis.Text = t.Get("analysis.oj_format", ojR, ojR > 3.5 ? t.Get("analysis.increased").Split(' ')[0] : (ojR < 1.0 ? t.Get("analysis.reduced").Split(' ')[0] : t.Get("analysis.normal").Split(' ')[0]));
                txtRightDiagnosis.Foreground = Brushes.White;
                // Per-side overbite: above 4.0 is deep bite, below 0 is open bite, and anything
                // else is normal. Exactly 0 and exactly 4.0 both read as normal.
                txtRightDetail.Text = t.Get("analysis.ob_format", obR, obR > 4.0 ? t.Get("analysis.deep_bite") : (obR < 0 ? t.Get("analysis.open_bite") : t.Get("analysis.normal")));
                txtRightMeasurement.Text = t.Get("analysis.3d_edge_to_edge", Dist(incR, mandR));
                txtRightMeasurement.Foreground = new SolidColorBrush(Color.FromRgb(0x60, 0xA5, 0xFA));
                // The incisor cards use one fixed border colour on both sides instead of a class
                // colour.
                cardRight.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x35, 0x46));

                // Card(L) - Left
                txtLeftTitle.Text = t.Get("analysis.incisor_left");
                txtLeftDiagnosis.Text = t.Get("analysis.oj_format", ojL, ojL > 3.5 ? t.Get("analysis.increased").Split(' ')[0] : (ojL < 1.0 ? t.Get("analysis.reduced").Split(' ')[0] : t.Get("analysis.normal").Split(' ')[0]));
                txtLeftDiagnosis.Foreground = Brushes.White;
                txtLeftDetail.Text = t.Get("analysis.ob_format", obL, obL > 4.0 ? t.Get("analysis.deep_bite") : (obL < 0 ? t.Get("analysis.open_bite") : t.Get("analysis.normal")));
                txtLeftMeasurement.Text = t.Get("analysis.3d_edge_to_edge", Dist(incL, mandL));
                txtLeftMeasurement.Foreground = new SolidColorBrush(Color.FromRgb(0x38, 0xBD, 0xF8));
                cardLeft.BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x35, 0x46));

                // Build incisor visualization
                ClearCanvas(cardRightCanvas);
                DrawIncisorGraphics(cardRightCanvas, incR, mandR, cingR, ojR, obR);

                ClearCanvas(cardLeftCanvas);
                DrawIncisorGraphics(cardLeftCanvas, incL, mandL, cingL, ojL, obL);

                // Summary cards
                gridIncisorData.Visibility = Visibility.Visible;
                txtOverjetValue.Text = $"{avgOJ:F1} mm";
                // Applies the same 3.5 and 1.0 cut-offs as the per-side labels to the average,
                // with one colour for each of the three bands.
                txtOverjetValue.Foreground = avgOJ > 3.5 ? new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B))
                                           : avgOJ < 1.0 ? new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44))
                                           : new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81));
                txtOverjetStatus.Text = avgOJ > 3.5 ? t.Get("analysis.increased") : (avgOJ < 1.0 ? t.Get("analysis.reduced") : t.Get("analysis.normal"));

                txtOverbiteValue.Text = $"{avgOB:F1} mm";
                // One brush is shared by the value and its status text so the two always match.
                var obColor = avgOB > 4.0 ? new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B))
                           : avgOB < 0 ? new SolidColorBrush(Color.FromRgb(0xEF, 0x44, 0x44))
                           : new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81));
                txtOverbiteValue.Foreground = obColor;
                txtOverbiteStatus.Text = avgOB > 4.0 ? t.Get("analysis.deep_bite") : (avgOB < 0 ? t.Get("analysis.open_bite") : t.Get("analysis.normal"));
                txtOverbiteStatus.Foreground = obColor;

                txtAngleClass.Text = angleClass;
                // Gets the first colour only when the label contains "Class I" but not "Class II",
                // which also rules out "Class III", or when it contains the listed Arabic phrase.
                // Every other label, Class III included, gets the second colour.
                txtAngleClass.Foreground = (!angleClass.Contains("Class II") && angleClass.Contains("Class I")) || angleClass.Contains("الصنف الأول")
                    ? new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81))
                    : new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B));
                txtAngleDesc.Text = angleDesc;

                // The last argument picks the closing note from the average overjet: above 3.5 the
                // Class II note, below −1.0 the Class III note, otherwise the normal note. An
                // average of 4.0 gets the Class II note while its class reads as a tendency.
                txtSummaryNotes.Text = t.Get("analysis.incisor_summary_format",
                    angleClass,
                    avgOJ,
                    avgOB,
                    avgOJ > 3.5 ? t.Get("analysis.incisor_summary_ii") : (avgOJ < -1.0 ? t.Get("analysis.incisor_summary_iii") : t.Get("analysis.incisor_summary_normal")));
            }).Execute(null);
        }

        // ============================
        // Export to Professional PDF
        // ============================
        private void btnExportPdf_Click(object sender, RoutedEventArgs e)
        {
            // Builds a PDF for whatever is on screen. The hosted view's type picks the title,
            // default file name, builder and generator. Anything else, including the results panel
            // (which empties the content area), falls back to the general 3D report. The file is
            // written and then opened; any exception from building, writing or opening is shown in
            // a message box.
            try
            {
                var t = TranslationManager.Instance;
                var settings = ClinicSettings.Load();
                // Checked here and again below for the other view types. All checks read
                // analysisContent.Content, which the dialog does not change, so they agree.
                bool isBoltonMode = analysisContent.Content is BoltonAnalysisView;

                var config = new CephPrintConfig
                {
                    Language = t.CurrentLang == "ar" ? Services.ReportLanguage.ArabicRtl : Services.ReportLanguage.EnglishLtr,
                    ClinicName = settings.ClinicName,
                    ClinicLogoPath = settings.ClinicLogoPath,
                    ReportTitle = isBoltonMode 
                        ? (t.CurrentLang == "ar" ? "تقرير تحليل بولتون (Bolton Analysis)" : "Bolton Analysis Report")
                        : (analysisContent.Content is PontsAnalysisView
                            ? (t.CurrentLang == "ar" ? "تقرير تحليل بونت (Ponts Index)" : "Ponts Index Report")
                            : (analysisContent.Content is SpaceAnalysisView
                                ? (t.CurrentLang == "ar" ? "تقرير تحليل المساحات (Space Analysis)" : "Space Analysis Report")
                                : (t.CurrentLang == "ar" ? "تقرير تحليل المساحات والقياسات (3D Analysis)" : "3D Space & Odontometric Analysis Report")))
                };

                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PDF Document (*.pdf)|*.pdf",
                    FileName = isBoltonMode ? "BoltonAnalysisReport.pdf" :
                              (analysisContent.Content is PontsAnalysisView ? "PontsAnalysisReport.pdf" :
                              (analysisContent.Content is SpaceAnalysisView ? "SpaceAnalysisReport.pdf" : "ElvavoAnalysisReport.pdf")),
                    Title = t.Get("analysis.save_report") ?? "Save Report"
                };

                // ShowDialog returns a nullable bool, and only an explicit true continues.
                // Cancelling or closing the dialog writes nothing.
                if (sfd.ShowDialog() == true)
                {
                    var printManager = new CephPrintManager();
                    byte[] pdfBytes;
                    bool isPontsMode = analysisContent.Content is PontsAnalysisView;
                    bool isSpaceMode = analysisContent.Content is SpaceAnalysisView;
                    
                    if (isBoltonMode)
                    {
                        var boltonData = LabReportBuilder.BuildBoltonReport(_patient, settings);
                        pdfBytes = printManager.GenerateBoltonPdf(boltonData, config);
                    }
                    else if (isPontsMode)
                    {
                        var pontsData = LabReportBuilder.BuildPontsReport(_patient, settings);
                        pdfBytes = printManager.GeneratePontsPdf(pontsData, config);
                    }
                    else if (isSpaceMode)
                    {
                        var spaceData = LabReportBuilder.BuildSpaceReport(_patient, settings);
                        pdfBytes = printManager.GenerateSpacePdf(spaceData, config);
                    }
                    else
                    {
                        var cephData = LabReportBuilder.BuildReport(_patient, settings);
                        pdfBytes = printManager.GeneratePdf(cephData, config);
                    }

                    // WriteAllBytes replaces any existing file at the chosen path.
                    System.IO.File.WriteAllBytes(sfd.FileName, pdfBytes);
                    
                    // UseShellExecute is needed to open a document path, so the system uses
                    // whatever application is registered for PDF files.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = sfd.FileName,
                        UseShellExecute = true
                    });
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error generating PDF: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ============================
        // Save to Patient File
        // ============================
        private void btnSaveToPatient_Click(object sender, RoutedEventArgs e)
        {
            // Always builds the general 3D report, whatever analysis is showing, with the report
            // language following the current interface language. It writes the file to the chosen
            // path and confirms with a fixed-text message instead of opening it.
            try
            {
                var t = TranslationManager.Instance;
                var settings = ClinicSettings.Load();
                var cephData = LabReportBuilder.BuildReport(_patient, settings);
                var config = new CephPrintConfig
                {
                    Language = t.CurrentLang == "ar" ? Services.ReportLanguage.ArabicRtl : Services.ReportLanguage.EnglishLtr,
                    ClinicName = settings.ClinicName,
                    ClinicLogoPath = settings.ClinicLogoPath,
                    ReportTitle = t.CurrentLang == "ar" ? "تقرير تحليل المساحات والقياسات (3D Analysis)" : "3D Space & Odontometric Analysis Report"
                };

                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "PDF Document (*.pdf)|*.pdf",
                    FileName = "ElvavoAnalysisReport.pdf",
                    Title = t.Get("analysis.save_report") ?? "Save Report"
                };

                // As in the export handler, only an explicit true from the dialog continues.
                if (sfd.ShowDialog() == true)
                {
                    var printManager = new CephPrintManager();
                    byte[] pdfBytes = printManager.GeneratePdf(cephData, config);
                    System.IO.File.WriteAllBytes(sfd.FileName, pdfBytes);
                    CustomMessageBox.Show("تم حفظ التقرير بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error generating PDF: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // ============================
        // Navigation
        // ============================
        private void btnCloseAnalysis_Click(object sender, RoutedEventArgs e)
        {
            // Unsubscribes and clears the shared points before navigating. The static manager then
            // no longer references this view, and a later lab session does not reuse these points.
            TranslationManager.Instance.LanguageChanged -= OnLanguageChanged;
            SharedClassificationPoints = null;
            _mainWindow.NavigateToModel3D(_patient);
        }

        /// <summary>
        /// Same teardown as btnCloseAnalysis_Click, then returns to the dashboard instead of the 3D
        /// model.
        /// </summary>
        private void btnGoHome_Click(object sender, RoutedEventArgs e)
        {
            TranslationManager.Instance.LanguageChanged -= OnLanguageChanged;
            SharedClassificationPoints = null;
            _mainWindow.NavigateToDashboard();
        }

        /// <summary>
        /// Scrolls by the raw wheel delta, typically 120 per notch, moving up for positive deltas.
        /// Marking the event handled stops nested controls from also scrolling, so this viewer
        /// moves wherever the pointer sits inside it.
        /// </summary>
        private void ScrollViewer_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (sender is System.Windows.Controls.ScrollViewer sv)
            {
                sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta);
                e.Handled = true;
            }
        }
    }
}
