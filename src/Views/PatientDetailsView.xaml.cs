/*
 * Shows one patient's record: text fields, a cephalometric X-ray, a photo gallery with a
 * click-to-enlarge lightbox, a spinning 3D jaw preview, and a form for booking an appointment. The
 * constructor fills the text and the gallery synchronously and loads the booking user list from
 * the database. It then starts the 3D load without awaiting it. That load parses OBJ files on a
 * worker thread, builds WPF meshes back on the UI thread, centers and tilts them, and hands off to
 * a DispatcherTimer that turns the yaw angle until the view unloads. Photo cards, the X-ray image,
 * Escape and the close button all drive one overlay grid through shared fade animations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Xml.Linq;
using HelixToolkit.Wpf;
using TorriBex.Helpers;
using TorriBex.Models;
using TorriBex.Services;

namespace TorriBex.Views
{
    public partial class PatientDetailsView : UserControl
    {
        private readonly MainWindow _mainWindow;
        private readonly Patient? _patient;
        private readonly PatientService _patientService;
        /// <summary>
        /// Yaw rotation driven by the timer; null until the 3D model has loaded, so ticks before
        /// then change nothing.
        /// </summary>
        private AxisAngleRotation3D? _axisAngleRotation;
        private DispatcherTimer? _rotationTimer;
        /// <summary>
        /// Yaw angle in degrees, kept in [0, 360) by the tick handler.
        /// </summary>
        private double _currentAngle = 0;
        
        // Helpers fields
        private const double CorrectionPitchDegrees = -90.0;
        /// <summary>
        /// Visual holding the in-scene lights and both jaw groups; its Transform receives the
        /// pitch-then-yaw group once the model is centered.
        /// </summary>
        private ModelVisual3D? _modelVisual;
        /// <summary>
        /// Scanner transform read from the folder's .matrix4 file, or null when there is none or it
        /// fails to parse; when set, it is applied to every sub-mesh.
        /// </summary>
        private Matrix3D? _scannerMatrix;
        /// <summary>
        /// Rotation pivot, measured on the scanner-transformed vertices so both rotations turn the
        /// model about its own middle.
        /// </summary>
        private Point3D _modelCenter = new(0, 0, 0);
        private enum JawType { Upper = 0, Lower = 1 }
        /// <summary>
        /// One group per jaw, created in the constructor so BuildPreviewScene can add to either key
        /// without checking for it first.
        /// </summary>
        private readonly Dictionary<JawType, System.Windows.Media.Media3D.Model3DGroup> _jawGroups = new();

        public PatientDetailsView(MainWindow mainWindow, Patient patient, PatientService patientService)
        {
            InitializeComponent();

            _mainWindow = mainWindow;
            _patient = patient;
            _patientService = patientService;

            // Initialize groups
            _jawGroups[JawType.Upper] = new Model3DGroup();
            _jawGroups[JawType.Lower] = new Model3DGroup();

            // Text and gallery are filled first and synchronously; the 3D load is started last and
            // not awaited, so the view appears before parsing finishes and any load error is
            // reported from inside Load3DModelAsync.
            LoadPatientData();
            LoadBookingUsers();
            _ = Load3DModelAsync();
        }

        /// <summary>
        /// Runs on the UI thread up to each await and resumes there afterward, so only the matrix
        /// read and OBJ parsing run on worker threads while all WPF scene objects are created on
        /// the UI thread. Each early return leaves the preview empty with no message; only an
        /// exception produces a message box.
        /// </summary>
        private async Task Load3DModelAsync()
        {
            try
            {
                // A missing or nonexistent folder means there is no scan, which is handled as a
                // normal case rather than an error.
                string modelFolder = _patient.Model3DPath ?? "";
                if (string.IsNullOrEmpty(modelFolder) || !System.IO.Directory.Exists(modelFolder))
                    return;

                // Setup lighting
                var ambient = new AmbientLight(System.Windows.Media.Colors.White);
                var light1 = new DirectionalLight(System.Windows.Media.Colors.White, new Vector3D(1, -1, -1));
                var light2 = new DirectionalLight(System.Windows.Media.Colors.White, new Vector3D(-1, -1, 1));

                // These viewport lights are added before any await, so they are in place even when
                // the load later stops early.
                viewPort3D.Children.Add(new ModelVisual3D { Content = ambient });
                viewPort3D.Children.Add(new ModelVisual3D { Content = light1 });
                viewPort3D.Children.Add(new ModelVisual3D { Content = light2 });

                // Load matrix4 file for scanner transformation
                _scannerMatrix = await Task.Run(() => LoadMatrix4(modelFolder));

                // Only the folder's top level is searched; OBJ files in subfolders are ignored.
                var objFiles = System.IO.Directory.GetFiles(modelFolder, "*.obj", System.IO.SearchOption.TopDirectoryOnly).ToList();
                if (objFiles.Count == 0)
                    return;

                // Keys exist only for jaws that matched at least one file, so the loop below may
                // process one jaw or both.
                var assembly = SmartAssembly(objFiles);
                if (assembly.Count == 0)
                    return;

                // Parse OBJ files in background thread
                var parsedGroups = await Task.Run(() =>
                {
                    var result = new List<(JawType, List<ParsedSubModel> submodels)>();
                    foreach (var (jaw, files) in assembly)
                    {
                        // Prefers a file that has a .mtl material file and a .jpg or .png texture
                        // beside it under the same base name, so a textured scan wins over a bare
                        // mesh; when none qualifies, that jaw's first file is used. Only one file
                        // per jaw is parsed. Example: Upper.obj qualifies when Upper.mtl and
                        // Upper.png are both present.
                        var bestFile = files.FirstOrDefault(f =>
                        {
                            string mtl = System.IO.Path.ChangeExtension(f, ".mtl");
                            string jpg = System.IO.Path.ChangeExtension(f, ".jpg");
                            string png = System.IO.Path.ChangeExtension(f, ".png");
                            return System.IO.File.Exists(mtl) && (System.IO.File.Exists(jpg) || System.IO.File.Exists(png));
                        }) ?? files[0];

                        // A null or empty parse drops that jaw instead of failing the whole load.
                        var subModels = ObjParser.ParseObjFile(bestFile);
                        if (subModels != null && subModels.Count > 0)
                            result.Add((jaw, subModels));
                    }
                    return result;
                });

                if (parsedGroups.Count == 0)
                    return;

                // Build the 3D scene on UI thread
                BuildPreviewScene(parsedGroups);

                // Compute model center
                _modelCenter = ComputeModelCenter();

                // Apply rotation transforms
                var rotPitch = new RotateTransform3D(
                    new AxisAngleRotation3D(new Vector3D(1, 0, 0), CorrectionPitchDegrees),
                    _modelCenter.X, _modelCenter.Y, _modelCenter.Z);

                // Kept in a field so RotationTimer_Tick can change its Angle in place; it starts
                // at 0, so the first frame shows the pitch correction alone.
                _axisAngleRotation = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 0);
                var rotYaw = new RotateTransform3D(_axisAngleRotation,
                    _modelCenter.X, _modelCenter.Y, _modelCenter.Z);

                // Transform3DGroup applies its children in order: first the fixed -90 degree pitch
                // about X, then the spinning yaw about Y, both pivoting on _modelCenter, so the
                // yaw spins the already tilted model about the vertical axis.
                var combinedGroup = new Transform3DGroup();
                combinedGroup.Children.Add(rotPitch);
                combinedGroup.Children.Add(rotYaw);

                // Apply transform to the ModelVisual3D
                if (_modelVisual != null)
                {
                    _modelVisual.Transform = combinedGroup;
                }

                // Set initial camera looking directly at the center with a slightly elevated frontal view
                viewPort3D.Camera = new PerspectiveCamera(
                    new Point3D(0, 30, 250),
                    new Vector3D(0, -30, -250),
                    new Vector3D(0, 1, 0),
                    35.0);

                // The camera set just above sits at (0, 30, 250) and looks along (0, -30, -250),
                // which points straight at the world origin. Rotation starts last, after the
                // transform exists, so the first tick already has an angle to drive.
                StartRotation();
            }
            catch (Exception ex)
            {
                // Any exception from folder access, parsing or scene building lands here and is
                // shown with its message.
                CustomMessageBox.Show($"خطأ في تحميل المجسم: {ex.Message}",
                              "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sorts OBJ paths into jaws by lowercase keywords in the file name, keeping the input
        /// order within each jaw. Upper keywords are tested first, so a name holding both an upper
        /// and a lower keyword counts as Upper, and a name with neither is skipped. Example:
        /// Scan_LowerJaw.obj lowers to scan_lowerjaw, misses every upper keyword, matches lower and
        /// goes to Lower.
        /// </summary>
        private Dictionary<JawType, List<string>> SmartAssembly(List<string> objFiles)
        {
            var result = new Dictionary<JawType, List<string>>();

            foreach (var filePath in objFiles)
            {
                string name = System.IO.Path.GetFileNameWithoutExtension(filePath).ToLower();

                JawType jaw;
                if (name.Contains("upperjaw") || name.Contains("upper") || name.Contains("maxilla"))
                    jaw = JawType.Upper;
                else if (name.Contains("lowerjaw") || name.Contains("lower") || name.Contains("mandible"))
                    jaw = JawType.Lower;
                else
                    continue;

                // Creates a jaw's list on its first match, so a jaw with no files gets no key at
                // all.
                if (!result.ContainsKey(jaw))
                    result[jaw] = new List<string>();

                result[jaw].Add(filePath);
            }

            return result;
        }

        /// <summary>
        /// Reads the first .matrix4 file in the folder as XML whose root holds elements _00 through
        /// _33, row then column, and builds a WPF Matrix3D from them. It runs on a worker thread
        /// through Task.Run. It returns null when there is no file or no root, and also when
        /// loading or parsing throws, so a bad file only costs the scanner alignment.
        /// </summary>
        private Matrix3D? LoadMatrix4(string folder)
        {
            try
            {
                var matrixFile = System.IO.Directory.GetFiles(folder, "*.matrix4").FirstOrDefault();
                if (matrixFile == null) return null;

                var docMatrix = System.Xml.Linq.XDocument.Load(matrixFile);
                var rootMat = docMatrix.Root;
                if (rootMat == null) return null;

                // Invariant culture makes a dot decimal separator parse the same under every
                // system locale; an absent element reads as 0, and a malformed value throws into
                // the catch below.
                float ParseF(System.Xml.Linq.XElement? el) => el != null ? float.Parse(el.Value, System.Globalization.CultureInfo.InvariantCulture) : 0f;

                float m00 = ParseF(rootMat.Element("_00")); float m01 = ParseF(rootMat.Element("_01")); float m02 = ParseF(rootMat.Element("_02")); float m03 = ParseF(rootMat.Element("_03"));
                float m10 = ParseF(rootMat.Element("_10")); float m11 = ParseF(rootMat.Element("_11")); float m12 = ParseF(rootMat.Element("_12")); float m13 = ParseF(rootMat.Element("_13"));
                float m20 = ParseF(rootMat.Element("_20")); float m21 = ParseF(rootMat.Element("_21")); float m22 = ParseF(rootMat.Element("_22")); float m23 = ParseF(rootMat.Element("_23"));
                float m30 = ParseF(rootMat.Element("_30")); float m31 = ParseF(rootMat.Element("_31")); float m32 = ParseF(rootMat.Element("_32")); float m33 = ParseF(rootMat.Element("_33"));

                // WPF matrices multiply row vectors, so the 16 values map in order onto M11
                // through M44, and _30, _31 and _32 become OffsetX, OffsetY and OffsetZ, the
                // translation. A missing _33 therefore gives M44 = 0.
                return new Matrix3D(
                    m00, m01, m02, m03,
                    m10, m11, m12, m13,
                    m20, m21, m22, m23,
                    m30, m31, m32, m33);
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Turns the parsed sub-models into frozen WPF meshes, gives each a texture or a per-jaw
        /// tint, applies the scanner matrix, and places everything under a new _modelVisual added
        /// to the viewport. Must run on the UI thread, and before ComputeModelCenter, which reads
        /// the meshes filled here.
        /// </summary>
        private void BuildPreviewScene(List<(JawType jaw, List<ParsedSubModel> submodels)> parsedGroups)
        {
            _modelVisual = new ModelVisual3D();
            var sceneGroup = new Model3DGroup();

            // These lights sit inside the model's content, so the pitch and yaw transforms turn
            // them with the model, unlike the fixed viewport lights added earlier.
            sceneGroup.Children.Add(new AmbientLight(System.Windows.Media.Color.FromRgb(60, 60, 80)));
            sceneGroup.Children.Add(new DirectionalLight(System.Windows.Media.Color.FromRgb(200, 200, 220), new Vector3D(-1, -1, -1)));
            sceneGroup.Children.Add(new DirectionalLight(System.Windows.Media.Color.FromRgb(160, 160, 180), new Vector3D(1, 1, 1)));

            foreach (var (jaw, submodels) in parsedGroups)
            {
                foreach (var sub in submodels)
                {
                    var mesh = new MeshGeometry3D();
                    // Vertices, texture coordinates and indices are copied as given, so the
                    // indices must refer to this sub-model's own vertex list.
                    foreach (var v in sub.Verts) mesh.Positions.Add(new Point3D(v.X, v.Y, v.Z));
                    foreach (var tt in sub.TexCoords) mesh.TextureCoordinates.Add(new System.Windows.Point(tt.X, tt.Y));
                    foreach (var idx in sub.Indices) mesh.TriangleIndices.Add(idx);
                    // Freezing makes the mesh read-only, which lets WPF skip change tracking on
                    // it.
                    mesh.Freeze();

                    Material mat;
                    if (sub.TexturePath != null && System.IO.File.Exists(sub.TexturePath))
                    {
                        var bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(sub.TexturePath);
                        // OnLoad reads the whole image during EndInit, so the texture file is not
                        // kept open afterward; Freeze then makes the bitmap immutable.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                        mat = new DiffuseMaterial(new ImageBrush(bmp));
                    }
                    else
                    {
                        // Without a usable texture, each jaw gets its own partly transparent tint
                        // (alpha 210 of 255), so the two jaws can be told apart.
                        var brush = new SolidColorBrush(jaw == JawType.Upper
                            ? System.Windows.Media.Color.FromArgb(210, 180, 200, 230)
                            : System.Windows.Media.Color.FromArgb(210, 200, 220, 190));
                        brush.Freeze();
                        mat = new DiffuseMaterial(brush);
                    }

                    var geom = new GeometryModel3D(mesh, mat);
                    // Using the same material on back faces keeps inner surfaces visible when the
                    // camera looks into open parts of a scan.
                    geom.BackMaterial = mat;

                    // Apply scanner matrix transform to this sub-mesh so it lands
                    // in the correct position in the scanner's coordinate system
                    if (_scannerMatrix != null)
                        geom.Transform = new MatrixTransform3D(_scannerMatrix.Value);

                    // Sub-meshes collect in their jaw's group; the two groups are added to the
                    // scene only after the loop.
                    _jawGroups[jaw].Children.Add(geom);
                }
            }

            sceneGroup.Children.Add(_jawGroups[JawType.Upper]);
            sceneGroup.Children.Add(_jawGroups[JawType.Lower]);
            _modelVisual.Content = sceneGroup;
            viewPort3D.Children.Add(_modelVisual);
        }

        /// <summary>
        /// Returns the midpoint of the axis-aligned bounds of every mesh position in both jaw
        /// groups. Each position goes through its geometry's transform (the scanner matrix), so
        /// the bounds match the model as drawn. If no mesh has any vertices, the result is (0, 0, 0).
        /// </summary>
        private Point3D ComputeModelCenter()
        {
            // Tracks whether any vertex has been seen yet; the first one seeds all six bounds, so
            // the zero initial values never enter a Min or Max.
            bool first = true;
            double xMin = 0, xMax = 0, yMin = 0, yMax = 0, zMin = 0, zMax = 0;

            foreach (var group in _jawGroups.Values)
            {
                foreach (var child in group.Children)
                {
                    if (child is GeometryModel3D geom && geom.Geometry is MeshGeometry3D mesh)
                    {
                        foreach (var raw in mesh.Positions)
                        {
                            var pos = geom.Transform.Transform(raw);
                            if (first) { xMin = xMax = pos.X; yMin = yMax = pos.Y; zMin = zMax = pos.Z; first = false; continue; }
                            xMin = Math.Min(xMin, pos.X); xMax = Math.Max(xMax, pos.X);
                            yMin = Math.Min(yMin, pos.Y); yMax = Math.Max(yMax, pos.Y);
                            zMin = Math.Min(zMin, pos.Z); zMax = Math.Max(zMax, pos.Z);
                        }
                    }
                }
            }

            // Example: x spanning -20 to 40 gives a center x of 10.
            return new Point3D((xMin + xMax) / 2.0, (yMin + yMax) / 2.0, (zMin + zMax) / 2.0);
        }

        /// <summary>
        /// Starts the yaw timer at 30 ms intervals. Each tick adds 0.5 degrees, which is about 15
        /// degrees per second, or a full turn in 720 ticks (roughly 21.6 seconds).
        /// </summary>
        private void StartRotation()
        {
            // The model may finish loading before the view is loaded or after Unloaded has
            // already fired; the timer then starts only once the view is loaded, so it is never
            // left running with no Unloaded to stop it.
            if (!IsLoaded)
            {
                // The handler detaches itself and calls back here once the view is loaded.
                Loaded += PatientDetailsView_Loaded;
                return;
            }

            // A DispatcherTimer ticks on the UI thread, so the handler can change the rotation
            // object directly.
            _rotationTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(30)
            };
            _rotationTimer.Tick += RotationTimer_Tick;
            _rotationTimer.Start();

            // Subscribed right after the start, so the Unloaded handler can stop this timer.
            Unloaded += PatientDetailsView_Unloaded;
        }

        /// <summary>
        /// Runs once: it detaches itself before calling StartRotation again, which now sees
        /// IsLoaded as true.
        /// </summary>
        private void PatientDetailsView_Loaded(object? sender, RoutedEventArgs e)
        {
            Loaded -= PatientDetailsView_Loaded;
            StartRotation();
        }

        private void RotationTimer_Tick(object? sender, EventArgs e)
        {
            // The modulo wraps the angle, so 359.5 + 0.5 = 360 becomes 0 and the value never grows
            // without bound.
            _currentAngle = (_currentAngle + 0.5) % 360;

            if (_axisAngleRotation != null)
            {
                _axisAngleRotation.Angle = _currentAngle;
            }
        }

        /// <summary>
        /// Stops and drops the timer, then detaches itself, so nothing restarts the rotation if the
        /// view is loaded again.
        /// </summary>
        private void PatientDetailsView_Unloaded(object? sender, RoutedEventArgs e)
        {
            if (_rotationTimer != null)
            {
                _rotationTimer.Tick -= RotationTimer_Tick;
                _rotationTimer.Stop();
                _rotationTimer = null;
            }

            Unloaded -= PatientDetailsView_Unloaded;
        }

        /// <summary>
        /// Fills the text fields, the X-ray and the photo gallery from _patient, and does nothing
        /// when there is no patient. Empty optional fields show the translated not-available text.
        /// </summary>
        private void LoadPatientData()
        {
            if (_patient == null) return;

            txtPatientName.Text = _patient.PatientName;
            txtPatientId.Text = _patient.PatientIdNumber;

            string naText = TranslationManager.Instance.Get("patient.not_available");
            txtPhone.Text = string.IsNullOrEmpty(_patient.PhoneNumber) ? naText : _patient.PhoneNumber;
            txtAge.Text = string.IsNullOrEmpty(_patient.Age) ? naText : _patient.Age;
            txtAddress.Text = string.IsNullOrEmpty(_patient.Notes) ? naText : _patient.Notes;
            // Custom format: four-digit year, then month and day without leading zeros, joined by
            // '/', which .NET replaces with the current culture's date separator.
            txtDate.Text = _patient.CreatedAt.ToString("yyyy/M/d");

            // Ceph X-ray image
            if (!string.IsNullOrEmpty(_patient.CephImagePath) && File.Exists(_patient.CephImagePath))
            {
                // Only an existing file is loaded; the image becomes the Source that the X-ray
                // click handler reuses.
                imgCeph.Source = new BitmapImage(new Uri(_patient.CephImagePath, UriKind.Absolute));
            }

            // Profile images gallery
            if (!string.IsNullOrEmpty(_patient.ProfileImagesPaths))
            {
                // ProfileImagesPaths is a semicolon-separated list in which each position fixes
                // the photo's meaning, so an empty entry keeps the slots after it in place.
                var paths = _patient.ProfileImagesPaths.Split(';');

                // Entry i of paths takes title i: entries 0 to 2 are extra-oral and 3 to 7
                // intra-oral, and anything past the eighth entry is never read. Example:
                // "a.jpg;;c.jpg" yields cards titled Frontal Repose and Profile, with slot 1
                // skipped as empty.
                var photoTitles = new[] { "Frontal Repose", "Frontal Smiling", "Profile", "Frontal View", "Right Lateral", "Left Lateral", "Maxillary", "Mandibular" };

                bool hasExtraOral = false;
                // A section label is added only when at least one of its slots points to an
                // existing file, so no heading appears over an empty section.
                for (int i = 0; i < 3 && i < paths.Length; i++)
                    if (!string.IsNullOrEmpty(paths[i]) && File.Exists(paths[i])) hasExtraOral = true;

                if (hasExtraOral)
                {
                    var lblEx = new TextBlock
                    {
                        Text = "Extra-oral:",
                        Foreground = new SolidColorBrush(Colors.White),
                        FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 10, 0)
                    };
                    panelProfileImages.Children.Add(lblEx);

                    for (int i = 0; i < 3 && i < paths.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(paths[i]) && File.Exists(paths[i]))
                            panelProfileImages.Children.Add(CreatePhotoCard(paths[i], photoTitles[i]));
                    }
                }

                bool hasIntraOral = false;
                // Same check for slots 3 to 7; both loop bounds guard against a list shorter than
                // eight entries.
                for (int i = 3; i < 8 && i < paths.Length; i++)
                    if (!string.IsNullOrEmpty(paths[i]) && File.Exists(paths[i])) hasIntraOral = true;

                if (hasIntraOral)
                {
                    var lblIn = new TextBlock
                    {
                        Text = "Intra-oral:",
                        Foreground = new SolidColorBrush(Colors.White),
                        FontWeight = FontWeights.Bold,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(20, 0, 10, 0)
                    };
                    panelProfileImages.Children.Add(lblIn);

                    for (int i = 3; i < 8 && i < paths.Length; i++)
                    {
                        if (!string.IsNullOrEmpty(paths[i]) && File.Exists(paths[i]))
                            panelProfileImages.Children.Add(CreatePhotoCard(paths[i], photoTitles[i]));
                    }
                }
            }

            // Nothing was added when both sections were empty or the list was absent, so the
            // placeholder text is shown instead.
            if (panelProfileImages.Children.Count == 0)
                txtNoProfilePhotos.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds a 110-pixel square, rounded, clipped thumbnail with its title underneath. The
        /// path is kept in the Border's Tag so a click opens the full file, not this preview image.
        /// </summary>
        private UIElement CreatePhotoCard(string path, string title)
        {
            var stack = new StackPanel
            {
                Margin = new Thickness(0, 0, 15, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                Width = 110,
                Height = 110,
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(29, 36, 48)),
                ClipToBounds = true,
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // UniformToFill fills the square and overflows it, and ClipToBounds on the border
            // hides the overflow.
            var img = new Image
            {
                Source = ImageManager.SafeLoadForPreview(path),
                Stretch = System.Windows.Media.Stretch.UniformToFill
            };

            border.Child = img;
            border.Tag = path;
            border.MouseLeftButtonDown += PhotoCard_MouseLeftButtonDown;

            stack.Children.Add(border);

            var lbl = new TextBlock
            {
                Text = title,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(139, 155, 180)),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 0)
            };

            stack.Children.Add(lbl);

            return stack;
        }

        /// <summary>
        /// Marks the event handled only when a path was found, so the click does not also bubble to
        /// elements behind the card.
        /// </summary>
        private void PhotoCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.Tag is string path)
            {
                OpenLightbox(path);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Reuses the image already shown when there is one; otherwise it tries to load the file
        /// from the patient's path.
        /// </summary>
        private void imgCeph_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (imgCeph.Source != null)
            {
                OpenLightbox(imgCeph.Source);
            }
            else if (_patient != null && !string.IsNullOrEmpty(_patient.CephImagePath) && File.Exists(_patient.CephImagePath))
            {
                OpenLightbox(_patient.CephImagePath);
            }
        }

        /// <summary>
        /// Shows the overlay, then fades it in from opacity 0 to 1 over 0.2 seconds on an ease-out
        /// curve. Every way of opening the lightbox ends here, and a null source shows nothing.
        /// </summary>
        public void OpenLightbox(ImageSource imageSource)
        {
            if (imageSource == null) return;
            
            imgLightbox.Source = imageSource;
            gridLightboxOverlay.Visibility = Visibility.Visible;
            this.Focus(); // Ensure keyboard events are captured
            
            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromSeconds(0.2),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            // BeginAnimation replaces any animation already on Opacity, including a finished
            // fade-out that still holds it at 0.
            gridLightboxOverlay.BeginAnimation(OpacityProperty, fadeIn);
        }

        /// <summary>
        /// Loads the file fully into a frozen bitmap and passes it to the ImageSource overload; an
        /// empty or missing path is ignored. If decoding throws, it retries through
        /// ImageManager.SafeLoadForPreview, and if that yields null the overlay stays hidden.
        /// </summary>
        public void OpenLightbox(string imagePath)
        {
            if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath)) return;
            
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(imagePath, UriKind.Absolute);
                bmp.CacheOption = BitmapCacheOption.OnLoad; // Load fully to allow file unlock
                bmp.EndInit();
                bmp.Freeze();
                OpenLightbox(bmp);
            }
            catch
            {
                // Fallback
                OpenLightbox(ImageManager.SafeLoadForPreview(imagePath));
            }
        }

        /// <summary>
        /// True while a fade-out runs, so repeated clicks or key presses cannot start a second
        /// close; FadeOut_Completed clears it.
        /// </summary>
        private bool _isLightboxAnimating = false;

        private void CloseLightbox()
        {
            // Returns when the overlay is already hidden or already closing.
            if (gridLightboxOverlay.Visibility != Visibility.Visible || _isLightboxAnimating) return;
            
            _isLightboxAnimating = true;
            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromSeconds(0.2),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += FadeOut_Completed;
            gridLightboxOverlay.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Hides the overlay only after the fade finishes, then clears the image so the view no
        /// longer references the bitmap.
        /// </summary>
        private void FadeOut_Completed(object? sender, EventArgs e)
        {
            gridLightboxOverlay.Visibility = Visibility.Collapsed;
            imgLightbox.Source = null;
            _isLightboxAnimating = false;
        }

        private void LightboxOverlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CloseLightbox();
        }

        private void btnCloseLightbox_Click(object sender, RoutedEventArgs e)
        {
            CloseLightbox();
        }

        /// <summary>
        /// PreviewKeyDown tunnels from the root, so the control sees Escape before a focused child
        /// does; keys are left alone while the lightbox is closed.
        /// </summary>
        private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && gridLightboxOverlay.Visibility == Visibility.Visible)
            {
                CloseLightbox();
                e.Handled = true;
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToSearchPatient();
        }

        private void btnGoHome_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToDashboard();
        }

        private void btnEnterAnalysis_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToCephAnalysis(_patient!);
        }

        /// <summary>
        /// Checks that the model folder still exists on disk before navigating, and shows a
        /// translated warning otherwise.
        /// </summary>
        private void btnView3DModel_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_patient?.Model3DPath) || !Directory.Exists(_patient.Model3DPath))
            {
                CustomMessageBox.Show(TranslationManager.Instance.Get("patient.no_3d_msg"),
                              TranslationManager.Instance.Get("patient.no_3d_title"),
                              MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            _mainWindow.NavigateToModel3D(_patient);
        }

        private void LoadBookingUsers()
        {
            // Today is preselected, and the signed-in user is the one the visit is assigned to.
            dpAppointmentDate.SelectedDate = DateTime.Today;
            // The user list is materialized with ToList inside the using block, so the combo box
            // holds plain objects after the context is disposed.
            using (var db = new TorriBex.Data.AppDbContext())
            {
                cmbAppointmentUser.ItemsSource = db.Users.OrderBy(u => u.Username).ToList();
            }
            cmbAppointmentUser.SelectedValue = AppSession.CurrentUser?.Id;
        }

        /// <summary>
        /// An async void event handler: failures from the service call are caught below and shown
        /// rather than escaping.
        /// </summary>
        private async void btnBookAppointment_Click(object sender, RoutedEventArgs e)
        {
            if (_patient == null) return;

            // Both a visit type and a user must be chosen, otherwise a warning is shown and
            // nothing is saved; the patterns bind visitType and user for use below.
            if (cmbVisitType.SelectedItem is not ComboBoxItem visitType || cmbAppointmentUser.SelectedItem is not User user)
            {
                CustomMessageBox.Show("الرجاء اختيار نوع الزيارة والمستخدم المسؤول عن الموعد.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The date falls back to today if the picker was cleared, and the stored visit
                // type is the text of the chosen ComboBoxItem's Content.
                await _patientService.AddAppointmentAsync(new Appointment
                {
                    PatientId = _patient.PatientGuid,
                    PatientName = _patient.PatientName,
                    AppointmentDate = dpAppointmentDate.SelectedDate ?? DateTime.Today,
                    VisitType = visitType.Content?.ToString() ?? "",
                    AssignedToUserId = user.Id
                });
                // Reached only when the await completes without throwing.
                CustomMessageBox.Show("تم حجز الموعد بنجاح!", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("حدث خطأ أثناء حجز الموعد: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
