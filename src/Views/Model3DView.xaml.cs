/*
 * Shows a patient's dental scan in a Helix viewport and holds the state used for classification
 * points, tooth labels and measurements. On load, it first copies the model folder's non-JSON
 * files into the patient's "Model3D" directory and points the patient record there. It then lists
 * the OBJ files, sorts them into upper, lower and total jaws by file name, and parses one file per
 * jaw off the UI thread. After choosing which jaws start visible, it builds the scene and restores
 * saved annotations in a fixed order. An optional .matrix4 XML file supplies the scanner matrix
 * kept in _scannerMatrix, any mouse press stops auto-rotation, and language changes refresh three
 * measurement captions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using System.Xml.Linq;
using CommunityToolkit.Mvvm.Input;
using HelixToolkit.Wpf;
using Microsoft.Extensions.Logging;
using TorriBex.Helpers;
using TorriBex.Models;
using TorriBex.Services;
using Point = System.Windows.Point;

namespace TorriBex.Views
{
    public partial class Model3DView : UserControl
    {
        private readonly PatientService _patientService;
        private readonly MainWindow _mainWindow;
        private readonly Patient _patient;
        /// <summary>
        /// Starts as the patient's Model3DPath and is replaced by the patient-directory copy once
        /// ingestion finishes; every later read of model files goes through this field.
        /// </summary>
        private string _modelFolder;

        /// <summary>
        /// The constructor creates one empty Model3DGroup and one visibility flag for every JawType
        /// value, so lookups by any JawType find an entry.
        /// </summary>
        Dictionary<JawType, Model3DGroup> _jawGroups = new Dictionary<JawType, Model3DGroup>();
        Dictionary<JawType, bool> _jawVisible = new Dictionary<JawType, bool>();
        /// <summary>
        /// Filled in the constructor for Upper, Lower and Total, mapping each jaw to its toggle
        /// button.
        /// </summary>
        Dictionary<JawType, Button> _jawButtons = new Dictionary<JawType, Button>();

        ModelVisual3D _rootVisual = new ModelVisual3D();
        AxisAngleRotation3D _autoRotateRotation = new AxisAngleRotation3D();
        Storyboard _autoRotateStoryboard = new Storyboard();

        #region Classification points

        private const string ClassificationFile = "classification_points.json";
        /// <summary>
        /// Classification state: picked positions, visuals and billboard texts are kept in maps
        /// keyed by string, with a separate list holding the keys in sequence.
        /// </summary>
        private readonly Dictionary<string, Point3D> _classificationPoints = new Dictionary<string, Point3D>();
        private readonly List<string> _classificationOrder = new List<string>();
        private readonly Dictionary<string, Visual3D> _classificationVisuals = new Dictionary<string, Visual3D>();
        private readonly Dictionary<string, BillboardTextVisual3D> _classificationBillboards = new Dictionary<string, BillboardTextVisual3D>();
        private bool _isClassificationMode = false;
        private string _activeClassificationKey = null;

        /// <summary>
        /// 14 points for skeletal/dental classification.
        /// FDI tooth numbering; (R)/(L) = right/left patient side.
        /// </summary>
        private readonly List<ClassificationItem> _classificationItems = new List<ClassificationItem>
        {
            new ClassificationItem("Max_Molar_Cusp_R",       "Max. Molar Cusp (R)",       "16",   "UR6"),
            new ClassificationItem("Mand_Molar_Groove_R",    "Mand. Molar Groove (R)",    "46",   "LR6"),
            new ClassificationItem("Max_Molar_Cusp_L",       "Max. Molar Cusp (L)",       "26",   "UL6"),
            new ClassificationItem("Mand_Molar_Groove_L",    "Mand. Molar Groove (L)",    "36",   "LL6"),
            new ClassificationItem("Max_Canine_Tip_R",       "Max. Canine Tip (R)",       "13",   "UR3"),
            new ClassificationItem("Mand_Canine_PM_Contact_R","Mand. Canine/PM Contact (R)","43-44","LR3–LR4"),
            new ClassificationItem("Max_Canine_Tip_L",       "Max. Canine Tip (L)",       "23",   "UL3"),
            new ClassificationItem("Mand_Canine_PM_Contact_L","Mand. Canine/PM Contact (L)","33-34","LL3–LL4"),
            new ClassificationItem("Max_Incisal_Edge_R",     "Max. Incisal Edge (R)",     "11",   "UR1"),
            new ClassificationItem("Mand_Incisal_Edge_R",    "Mand. Incisal Edge (R)",    "41",   "LR1"),
            new ClassificationItem("Max_Incisal_Edge_L",     "Max. Incisal Edge (L)",     "21",   "UL1"),
            new ClassificationItem("Mand_Incisal_Edge_L",    "Mand. Incisal Edge (L)",    "31",   "LL1"),
            new ClassificationItem("Max_Cingulum_R",         "Max. Cingulum Plateau (R)", "11 (حنكي)", "UR1"),
            new ClassificationItem("Max_Cingulum_L",         "Max. Cingulum Plateau (L)", "21 (حنكي)", "UL1")
        };

        #endregion

        #region Tooth labels
        /// <summary>
        /// Like the other JSON file names below, this is combined with the model folder; ingestion
        /// deletes all five from an existing target folder before copying.
        /// </summary>
        private const string ToothLabelsFile = "tooth_labels.json";

        private readonly Dictionary<string, Point3D> _manualToothLabels = new Dictionary<string, Point3D>();
        private readonly Dictionary<string, ModelVisual3D> _toothLabelVisuals = new Dictionary<string, ModelVisual3D>();
        private readonly Dictionary<string, BillboardTextVisual3D> _toothBillboardLabels = new Dictionary<string, BillboardTextVisual3D>();
        private bool _isToothLabelMode = false;
        private string _activeToothLabel = null;

        private const double ToothLabelSurfaceNudge = 1.0;

        private const double ToothLabelBillboardDepthOffset = 0.002;
        #endregion

        #region Measurements State
        private const string MeasurementsFile = "measurements.json";
        private const string ArchMeasurementsFile = "arch_measurements.json";
        private const string ArchWidthFile = "arch_width.json";
        private bool _isMesiodistalActive = false;
        private bool _isArchLengthActive = false;
        private bool _isArchWidthActive = false;
        private int _archWidthStep = 0;
        private double _archWidthFirstDistance = 0;
        private readonly List<Point3D> _tempMeasurePoints = new List<Point3D>();
        private readonly List<Visual3D> _measurementVisuals = new List<Visual3D>();
        private readonly List<MeasurementData> _savedMeasurements = new List<MeasurementData>();
        private readonly List<string> _measurementGroupToothIds = new List<string>();
        private readonly List<Point3D> _upperArchPoints = new List<Point3D>();
        private readonly List<Point3D> _lowerArchPoints = new List<Point3D>();
        private readonly List<Visual3D> _upperArchVisuals = new List<Visual3D>();
        private readonly List<Visual3D> _lowerArchVisuals = new List<Visual3D>();
        private readonly List<Visual3D> _archVisuals = new List<Visual3D>();
        private readonly List<Point3D> _archWidthTempPoints = new List<Point3D>();
        private readonly List<Visual3D> _archWidthVisuals = new List<Visual3D>();
        /// <summary>
        /// The two endpoints for the premolar width and the two for the molar width; each stays
        /// null until it is set.
        /// </summary>
        private Point3D? _archWidthPremolarP1 = null;
        private Point3D? _archWidthPremolarP2 = null;
        private Point3D? _archWidthMolarP1 = null;
        private Point3D? _archWidthMolarP2 = null;
        // The jaw the held arch-width points were measured on, or the jaw whose saved values were
        // loaded on open.
        private JawType _archWidthJaw = JawType.Upper;
        /// <summary>
        /// Readable from outside the control but written only inside it.
        /// </summary>
        public double PremolarWidth { get; private set; }
        public double MolarWidth { get; private set; }
        #endregion

        #region Interaction
        private Point _mouseDownPos;
        /// <summary>
        /// Null when no .matrix4 file exists or reading it fails; set by LoadAllModelsAsync before
        /// any OBJ is parsed.
        /// </summary>
        private Matrix3D? _scannerMatrix = null;
        private int _autoAdvanceDirection = 1;
        /// <summary>
        /// Stops a second LoadAllModelsAsync from starting while one is running; each early return
        /// in that method clears it again.
        /// </summary>
        private bool _isLoading;

        private bool _hasUserInteracted = false;
        #endregion

        /// <summary>
        /// Wires up gestures, per-jaw state and event handlers only; loading the model waits for
        /// the Loaded event.
        /// </summary>
        public Model3DView(MainWindow mainWindow, Patient patient, PatientService patientService)
        {
            _patientService = patientService;
            InitializeComponent();

            // Left drag rotates, right drag pans and middle drag zooms.
            this.viewPort.RotateGesture = new MouseGesture(MouseAction.LeftClick);
            this.viewPort.PanGesture = new MouseGesture(MouseAction.RightClick);
            this.viewPort.ZoomGesture = new MouseGesture(MouseAction.MiddleClick);

            _mainWindow = mainWindow;
            _patient = patient;
            _modelFolder = patient.Model3DPath;
            _jawButtons[JawType.Upper] = btnUpper;
            _jawButtons[JawType.Lower] = btnLower;
            _jawButtons[JawType.Total] = btnOcclusion;

            // Every jaw starts visible with an empty group; SetDefaultJawVisibility later narrows
            // this to the jaws that were actually found.
            foreach (JawType j in Enum.GetValues(typeof(JawType)))
            {
                _jawGroups[j] = new Model3DGroup();
                _jawVisible[j] = true;
            }

            // Shows one status text when the folder is unset or missing, and otherwise another
            // that names the folder's last path segment.
            txtStatus.Text = string.IsNullOrEmpty(_modelFolder) || !Directory.Exists(_modelFolder)
                ? "لم يتم العثور على مجلد النموذج"
                : "مجلد النموذج: " + Path.GetFileName(_modelFolder);

            classificationListBox.ItemsSource = _classificationItems;

            // Because this is a tunnelling preview event, it fires before child controls such as
            // the viewport handle the press, so any click inside the control stops auto-rotation.
            this.PreviewMouseDown += Model3DView_PreviewMouseDown;

            // Sync internal labels with selected language
            TranslationManager.Instance.LanguageChanged += UpdateLanguageSpecificLabels;
            // Called once here so the captions are correct before any language change arrives.
            UpdateLanguageSpecificLabels();

            this.Unloaded += Model3DView_Unloaded;
            this.Loaded += Model3DView_Loaded;
        }

        private void Model3DView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            StopAutoRotation();
        }

        private void Model3DView_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes the LanguageChanged subscription so the TranslationManager singleton stops
            // calling into this control, then detaches the control's own PreviewMouseDown, Loaded
            // and Unloaded handlers.
            TranslationManager.Instance.LanguageChanged -= UpdateLanguageSpecificLabels;
            this.PreviewMouseDown -= Model3DView_PreviewMouseDown;
            this.Loaded -= Model3DView_Loaded;
            this.Unloaded -= Model3DView_Unloaded;
        }

        /// <summary>
        /// Runs ingestion before loading because loading reads _modelFolder, which ingestion may
        /// repoint; an exception from either step is shown in txtStatus, and loading does not run
        /// if ingestion fails.
        /// </summary>
        private void Model3DView_Loaded(object sender, RoutedEventArgs e)
        {
            // Fire-and-forget the async load method using AsyncRelayCommand
            var command = new AsyncRelayCommand(async () =>
            {
                try
                {
                    await IngestModelToSecureStorageAsync();
                    await LoadAllModelsAsync();
                }
                catch (Exception ex)
                {
                    txtStatus.Text = "خطأ في تحميل النموذج: " + ex.Message;
                }
            });
            // Execute starts the work without waiting for it, so the handler returns at once. The
            // awaits inside resume on the UI thread, which is why the lambda can set txtStatus
            // directly.
            command.Execute(null);
        }

        private void UpdateLanguageSpecificLabels()
        {
            // Only "de" gets the German captions; any other value, including null, falls back to
            // English.
            if (TranslationManager.Instance.CurrentLang == "de")
            {
                txtMesiodistalLabel.Text = "Mesiodistale Breite";
                txtArchLengthLabel.Text = "Zahnbogenlänge";
                txtArchWidthLabel.Text = "Zahnbogenbreite";
            }
            else
            {
                txtMesiodistalLabel.Text = "Mesiodistal Width";
                txtArchLengthLabel.Text = "Arch Length";
                txtArchWidthLabel.Text = "Arch Width";
            }
        }

        #region Model Loading & Scene Building
        /// <summary>
        /// Returns without doing anything when the source folder is missing or is already the
        /// patient's Model3D folder. The paths are compared as full paths, ignoring case.
        /// </summary>
        async Task IngestModelToSecureStorageAsync()
        {
            if (string.IsNullOrEmpty(_modelFolder) || !Directory.Exists(_modelFolder)) return;

            var patientDir = StorageManager.GetPatientDirectory(_patient.PatientGuid);
            var targetDir = SecurityHelper.SecurePathCombine(patientDir, "Model3D");

            if (Path.GetFullPath(_modelFolder).Equals(Path.GetFullPath(targetDir), StringComparison.OrdinalIgnoreCase))
                return;

            await Task.Run(() =>
            {
                // When the target already exists, the five saved JSON files are deleted one at a
                // time. Any failure is logged and skipped, so the loads that follow start without
                // earlier saved annotations.
                if (Directory.Exists(targetDir))
                {
                    var filesToErase = new[] { ToothLabelsFile, ClassificationFile, MeasurementsFile, ArchMeasurementsFile, ArchWidthFile };
                    foreach (var file in filesToErase)
                    {
                        try { File.Delete(SecurityHelper.SecurePathCombine(targetDir, file)); }
                        catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                    }
                }

                Directory.CreateDirectory(targetDir);
                foreach (var file in Directory.GetFiles(_modelFolder))
                {
                    // Source JSON files are skipped, so saved annotations are not carried over.
                    // Every other file, such as .mtl files and textures, is copied over any
                    // existing file of the same name.
                    if (Path.GetExtension(file).ToLowerInvariant() == ".json") continue;
                    var destFile = SecurityHelper.SecurePathCombine(targetDir, Path.GetFileName(file));
                    File.Copy(file, destFile, true);
                }
            });

            // These lines run only after the copy completes; if the copy throws, the folder and
            // patient record stay unchanged.
            _modelFolder = targetDir;
            _patient.Model3DPath = targetDir;
            await _patientService.UpdatePatientAsync(_patient);

            txtStatus.Text = "تم نقل النموذج إلى المخزن الآمن: " + Path.GetFileName(targetDir);
        }

        /// <summary>
        /// Resets the scene and rebuilds it from _modelFolder. Each failure stage (no folder, no
        /// OBJ files, no jaw match, nothing parsed) sets its own status text and clears _isLoading
        /// before returning.
        /// </summary>
        async Task LoadAllModelsAsync()
        {
            if (_isLoading) return;
            _isLoading = true;
            txtStatus.Text = "جاري تجميع النموذج...";

            if (string.IsNullOrEmpty(_modelFolder) || !Directory.Exists(_modelFolder))
            {
                txtStatus.Text = "لم يتم العثور على مجلد النموذج";
                _isLoading = false;
                return;
            }

            // Clear any leftover visual children from a prior load
            ClearAll3DState();

            // The matrix read and the OBJ listing run in parallel on the thread pool; only files
            // directly inside the folder are considered, not subfolders.
            var matrixTask = Task.Run(() => LoadMatrix4(_modelFolder));
            var filesTask = Task.Run(() => Directory.GetFiles(_modelFolder, "*.obj", SearchOption.TopDirectoryOnly).ToList());
            await Task.WhenAll(matrixTask, filesTask);

            // Both tasks are already finished here, so these awaits only unwrap their results.
            _scannerMatrix = await matrixTask;
            var objFiles = await filesTask;

            if (objFiles.Count == 0)
            {
                txtStatus.Text = "لم يتم العثور على ملفات OBJ";
                _isLoading = false;
                return;
            }

            // Returns only jaws that have at least one file, so files[0] below always exists.
            var groups = SmartAssembly(objFiles);
            if (groups.Count == 0)
            {
                txtStatus.Text = "فشل تجميع النموذج";
                _isLoading = false;
                return;
            }

            var parsedGroups = await Task.Run(() =>
            {
                var list = new List<(JawType type, List<ParsedSubModel> parts)>();
                foreach (var (jawType, files) in groups)
                {
                    // Prefers the first file in the jaw that has a same-named .mtl plus a .jpg or
                    // .png, otherwise takes the first file. For example, with upper_a.obj alone
                    // and upper_b.obj with upper_b.mtl and upper_b.png, upper_b.obj is parsed.
                    var bestFile = files.FirstOrDefault(f =>
                        File.Exists(Path.ChangeExtension(f, ".mtl")) &&
                        (File.Exists(Path.ChangeExtension(f, ".jpg")) || File.Exists(Path.ChangeExtension(f, ".png")))) ?? files[0];

                    var parts = ObjParser.ParseObjFile(bestFile);
                    // A null parse drops that jaw. An empty part list is kept but counts as absent
                    // in SetDefaultJawVisibility.
                    if (parts != null) list.Add((jawType, parts));
                }
                return list;
            });

            if (parsedGroups.Count == 0)
            {
                txtStatus.Text = "فشل تحميل جميع ملفات النموذج";
                _isLoading = false;
                return;
            }

            // Visibility is decided before BuildScene, which receives the same parsed groups.
            SetDefaultJawVisibility(parsedGroups);
            BuildScene(parsedGroups);

            // Restore saved labels, measurements and points from storage
            await LoadToothLabelsAsync();
            // The remaining restores run one after another on the UI thread, after the scene
            // exists.
            await LoadMeasurementsAsync();
            await LoadArchMeasurementsAsync();
            await LoadArchWidthMeasurementsAsync();
            await LoadClassificationPointsAsync();

            _isLoading = false;
        }

        /// <summary>
        /// Upper and lower together take precedence over a total model. For example, with upper and
        /// total present but no lower, only the upper jaw is visible. If no group has parts, the
        /// flags keep their earlier values, which start as all true.
        /// </summary>
        void SetDefaultJawVisibility(List<(JawType type, List<ParsedSubModel> parts)> parsedGroups)
        {
            bool hasUpper = parsedGroups.Any(g => g.type == JawType.Upper && g.parts.Count > 0);
            bool hasLower = parsedGroups.Any(g => g.type == JawType.Lower && g.parts.Count > 0);
            bool hasTotal = parsedGroups.Any(g => g.type == JawType.Total && g.parts.Count > 0);

            if (hasUpper && hasLower)
            {
                _jawVisible[JawType.Upper] = true;
                _jawVisible[JawType.Lower] = true;
                _jawVisible[JawType.Total] = false;
            }
            else if (hasUpper)
            {
                _jawVisible[JawType.Upper] = true;
                _jawVisible[JawType.Lower] = false;
                _jawVisible[JawType.Total] = false;
            }
            else if (hasLower)
            {
                _jawVisible[JawType.Upper] = false;
                _jawVisible[JawType.Lower] = true;
                _jawVisible[JawType.Total] = false;
            }
            else if (hasTotal)
            {
                _jawVisible[JawType.Upper] = false;
                _jawVisible[JawType.Lower] = false;
                _jawVisible[JawType.Total] = true;
            }
        }

        /// <summary>
        /// Classifies each file by a lowercase substring of its name, tested in the order upper,
        /// lower, total, and the first match wins. So "lowerjaw.obj" becomes Lower even though it
        /// contains "jaw", and "upper_lower.obj" becomes Upper. Names matching none are skipped,
        /// and a list is created only when its jaw gets a file.
        /// </summary>
        Dictionary<JawType, List<string>> SmartAssembly(List<string> objFiles)
        {
            var result = new Dictionary<JawType, List<string>>();
            foreach (var filePath in objFiles)
            {
                string fileName = Path.GetFileNameWithoutExtension(filePath).ToLower();
                JawType type;

                if (fileName.Contains("upperjaw") || fileName.Contains("upper") || fileName.Contains("maxilla")) type = JawType.Upper;
                else if (fileName.Contains("lowerjaw") || fileName.Contains("lower") || fileName.Contains("mandible")) type = JawType.Lower;
                else if (fileName.Contains("totaljaw") || fileName.Contains("total") || fileName.Contains("jaw")) type = JawType.Total;
                else continue;

                if (!result.ContainsKey(type)) result[type] = new List<string>();
                result[type].Add(filePath);
            }
            return result;
        }

        /// <summary>
        /// Reads the first .matrix4 file as XML and passes root elements _00 to _33 in row order to
        /// the Matrix3D constructor, so _30, _31 and _32 land in OffsetX, OffsetY and OffsetZ. A
        /// missing file, a missing root or any exception while reading yields null.
        /// </summary>
        Matrix3D? LoadMatrix4(string folder)
        {
            try
            {
                var f = Directory.GetFiles(folder, "*.matrix4").FirstOrDefault();
                if (f == null) return null;
                var doc = XDocument.Load(f);
                var root = doc.Root;
                if (root == null) return null;

                float m00 = ParseFloat(root.Element("_00")), m01 = ParseFloat(root.Element("_01")), m02 = ParseFloat(root.Element("_02")), m03 = ParseFloat(root.Element("_03"));
                float m10 = ParseFloat(root.Element("_10")), m11 = ParseFloat(root.Element("_11")), m12 = ParseFloat(root.Element("_12")), m13 = ParseFloat(root.Element("_13"));
                float m20 = ParseFloat(root.Element("_20")), m21 = ParseFloat(root.Element("_21")), m22 = ParseFloat(root.Element("_22")), m23 = ParseFloat(root.Element("_23"));
                float m30 = ParseFloat(root.Element("_30")), m31 = ParseFloat(root.Element("_31")), m32 = ParseFloat(root.Element("_32")), m33 = ParseFloat(root.Element("_33"));

                return new Matrix3D(m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
            }
            catch (Exception) { return null; }
        }
        #endregion
    }
}
