/*
 * Builds the 3D jaw scene from parsed sub-models and decides which overlay visuals (measurements,
 * arch curves, arch-width lines, tooth labels, classification markers) are children of the root
 * visual. BuildScene turns each sub-model into a frozen mesh with a textured or jaw-tinted
 * material, files it into the reusable per-jaw groups in _jawGroups, and puts the visible groups
 * plus four lights under _rootVisual. ToggleView writes the _jawVisible flags; RebuildVisible then
 * swaps _rootVisual.Content and runs the three overlay sync methods, which add or remove each
 * visual after a Contains check so none is added twice. ClearAll3DState wipes scene data and mode
 * state for a new load, while DeactivateAllModes only switches off interactive modes and their
 * in-progress points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using HelixToolkit.Wpf;
using TorriBex.Helpers;
using Microsoft.Win32;
using System.Text.Json;
using System.Linq;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace TorriBex.Views
{
    public partial class Model3DView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Expects _jawGroups to hold a group for every JawType value and _jawVisible to be set,
        /// since both are indexed without checks; a jaw type absent from parsedGroups simply ends
        /// up with an empty group.
        /// </summary>
        private void BuildScene(List<(JawType type, List<ParsedSubModel> subModels)> parsedGroups)
        {
            // Removes the previous root and any overlay children attached to it; the fresh
            // _rootVisual below starts with no overlay children.
            viewPort.Items.Clear();

            _rootVisual = new ModelVisual3D();

            foreach (JawType jawType in Enum.GetValues<JawType>())
            {
                // The per-jaw groups are reused across loads, so they are emptied here or meshes
                // from an earlier load would pile up alongside the new ones.
                _jawGroups[jawType].Children.Clear();
            }

            // Lights sit in the same content group as the geometry, so the root rotation turns
            // them with the model and shading stays fixed relative to the teeth; RebuildVisible
            // repeats this exact light setup and the two must stay in step.
            var allGeoGroup = new Model3DGroup();
            allGeoGroup.Children.Add(new AmbientLight(Color.FromRgb(90, 90, 90)));
            allGeoGroup.Children.Add(new DirectionalLight(Color.FromRgb(255, 250, 245), new Vector3D(1, -1.5, -2)));
            allGeoGroup.Children.Add(new DirectionalLight(Color.FromRgb(160, 180, 200), new Vector3D(-1.5, 0.5, -1)));
            allGeoGroup.Children.Add(new DirectionalLight(Color.FromRgb(200, 220, 255), new Vector3D(0, 2.0, 1.5)));

            int totalMeshes = 0;

            foreach (var (jawType, subModels) in parsedGroups)
            {
                foreach (var sub in subModels)
                {
                    var mesh = new MeshGeometry3D();

                    // Positions, texture coordinates and indices are copied one to one, so each
                    // index refers to a position in sub.Verts in the order given.
                    foreach (var v in sub.Verts)
                        mesh.Positions.Add(new Point3D(v.X, v.Y, v.Z));

                    foreach (var t in sub.TexCoords)
                        mesh.TextureCoordinates.Add(new System.Windows.Point(t.X, t.Y));

                    foreach (int idx in sub.Indices)
                        mesh.TriangleIndices.Add(idx);

                    mesh.Freeze();

                    Material material;
                    // A texture is used only when the path is set and the file exists on disk;
                    // otherwise the mesh falls back to a flat colour chosen by jaw type.
                    if (sub.TexturePath != null && File.Exists(sub.TexturePath))
                    {
                        var img = new BitmapImage();
                        img.BeginInit();
                        img.UriSource = new Uri(sub.TexturePath);
                        // OnLoad reads the whole image during EndInit, so the file is not held
                        // open after loading and the frozen bitmap can be shared.
                        img.CacheOption = BitmapCacheOption.OnLoad;
                        img.EndInit();
                        img.Freeze();

                        var specBrush = new SolidColorBrush(Color.FromRgb(180, 180, 180));
                        specBrush.Freeze();

                        var mg = new MaterialGroup();
                        mg.Children.Add(new DiffuseMaterial(new ImageBrush(img)));
                        mg.Children.Add(new SpecularMaterial { Brush = specBrush, SpecularPower = 40 });
                        mg.Freeze();
                        material = mg;
                    }
                    else
                    {
                        // Lower, Upper and any other jaw type get slightly different off-white
                        // tints so the jaws can be told apart when no texture is present.
                        Color baseColor = jawType switch
                        {
                            JawType.Lower => Color.FromRgb(234, 227, 210),
                            JawType.Upper => Color.FromRgb(244, 239, 235),
                            _ => Color.FromRgb(210, 205, 195)
                        };
                        var diffuseBrush = new SolidColorBrush(baseColor);
                        diffuseBrush.Freeze();
                        var specBrush2 = new SolidColorBrush(Color.FromRgb(160, 160, 160));
                        specBrush2.Freeze();

                        var mg = new MaterialGroup();
                        mg.Children.Add(new DiffuseMaterial(diffuseBrush));
                        mg.Children.Add(new SpecularMaterial { Brush = specBrush2, SpecularPower = 40 });
                        mg.Freeze();
                        material = mg;
                    }

                    var geoModel = new GeometryModel3D(mesh, material);
                    // The same scanner matrix, when present, is applied to every mesh of every
                    // jaw, so all parts stay aligned with one another.
                    if (_scannerMatrix.HasValue) geoModel.Transform = new MatrixTransform3D(_scannerMatrix.Value);

                    // Each mesh is added to its jaw group whether or not that jaw is visible;
                    // visibility only decides below which groups join the rendered content.
                    _jawGroups[jawType].Children.Add(geoModel);
                    totalMeshes++;
                }
            }

            foreach (JawType jawType in Enum.GetValues<JawType>())
            {
                if (_jawVisible[jawType])
                    allGeoGroup.Children.Add(_jawGroups[jawType]);
            }

            // Lights add no extent, so the bounds cover only the visible geometry; with X = -10
            // and SizeX = 40 the centre X is -10 + 20 = 10.
            var modelBounds = allGeoGroup.Bounds;
            if (!modelBounds.IsEmpty)
            {
                var center = new Point3D(
                    modelBounds.X + modelBounds.SizeX / 2,
                    modelBounds.Y + modelBounds.SizeY / 2,
                    modelBounds.Z + modelBounds.SizeZ / 2);
                // Rotating with the mouse pivots around the centre of the visible jaws rather than
                // the world origin.
                viewPort.FixedRotationPoint = center;
            }

            // A rotation about the Z axis starting at 0 degrees, kept in a field so its angle can
            // change later without rebuilding the transform group.
            _autoRotateRotation = new AxisAngleRotation3D(new Vector3D(0, 0, 1), 0);

            var rootTransformGroup = new Transform3DGroup();
            rootTransformGroup.Children.Add(new RotateTransform3D(_autoRotateRotation));

            _rootVisual.Transform = rootTransformGroup;
            _rootVisual.Content = allGeoGroup;
            viewPort.Items.Add(_rootVisual);

            // A zero argument fits the camera to the whole scene immediately, with no animated
            // transition.
            viewPort.ZoomExtents(0);
            StartAutoRotation();

            // One entry per parsed group, labelled Upper, Lower or Total with one of two tags for
            // textured or plain; a group counts as textured when any sub-model has a non-empty
            // path, without the File.Exists check used for materials.
            string texInfo = string.Join(" | ",
                parsedGroups.Select(g =>
                {
                    string jaw = g.type == JawType.Upper ? "Upper" : g.type == JawType.Lower ? "Lower" : "Total";
                    bool hasTex = g.subModels.Any(s => !string.IsNullOrEmpty(s.TexturePath));
                    return $"{jaw}({(hasTex ? "ملون" : "رمادي")})";
                }));

            txtStatus.Text = $"تم تحميل {totalMeshes} مجموعة | {texInfo}";
            SyncButtons();
        }

        /// <summary>
        /// A null argument shows every jaw type including Total; Upper or Lower shows only that
        /// jaw; Total means occlusion, i.e. upper and lower together with the Total group hidden.
        /// </summary>
        private void ToggleView(JawType? showOnly)
        {
            // For showOnly = Lower this leaves Lower true and Upper and Total false; for null
            // every flag becomes true.
            foreach (JawType jawType in Enum.GetValues<JawType>())
                _jawVisible[jawType] = !showOnly.HasValue || jawType == showOnly;

            // Overrides the loop result for Total so occlusion is drawn from the separate upper
            // and lower meshes.
            if (showOnly == JawType.Total)
            {
                _jawVisible[JawType.Upper] = true;
                _jawVisible[JawType.Lower] = true;
                _jawVisible[JawType.Total] = false;
            }

            // The flags must be written before RebuildVisible, SyncButtons and the list filter
            // run, because all three read them.
            RebuildVisible();
            SyncButtons();
            UpdateClassificationListFilter();
            txtStatus.Text = showOnly switch
            {
                JawType.Upper => "عرض الفك العلوي (Upper)",
                JawType.Lower => "عرض الفك السفلي (Lower)",
                JawType.Total => "عرض الإطباق (Occlusion)",
                _ => "عرض الكل (All)"
            };
        }

        /// <summary>
        /// Does nothing before BuildScene has created the root visual; afterwards it rebuilds only
        /// the content group and leaves the root transform, and with it the current auto-rotation
        /// angle, untouched.
        /// </summary>
        private void RebuildVisible()
        {
            if (_rootVisual == null) return;

            // A new group is built each time instead of editing the old one, so adding or dropping
            // a jaw group is a single content swap.
            var allGeoGroup = new Model3DGroup();
            allGeoGroup.Children.Add(new AmbientLight(Color.FromRgb(90, 90, 90)));
            allGeoGroup.Children.Add(new DirectionalLight(Color.FromRgb(255, 250, 245), new Vector3D(1, -1.5, -2)));
            allGeoGroup.Children.Add(new DirectionalLight(Color.FromRgb(160, 180, 200), new Vector3D(-1.5, 0.5, -1)));
            allGeoGroup.Children.Add(new DirectionalLight(Color.FromRgb(200, 220, 255), new Vector3D(0, 2.0, 1.5)));

            foreach (JawType jawType in Enum.GetValues<JawType>())
            {
                if (_jawVisible[jawType])
                    allGeoGroup.Children.Add(_jawGroups[jawType]);
            }

            _rootVisual.Content = allGeoGroup;

            // Recentres the rotation pivot on the jaws now visible, so showing only one jaw pivots
            // around that jaw; an empty selection keeps the previous pivot.
            if (viewPort != null)
            {
                var modelBounds = allGeoGroup.Bounds;
                if (!modelBounds.IsEmpty)
                {
                    var center = new Point3D(
                        modelBounds.X + modelBounds.SizeX / 2,
                        modelBounds.Y + modelBounds.SizeY / 2,
                        modelBounds.Z + modelBounds.SizeZ / 2);
                    viewPort.FixedRotationPoint = center;
                }
            }

            // The overlays live as separate children of the root visual, not inside the content,
            // so each set must be re-synced after the jaw flags change.
            SyncToothLabelsVisibility();
            SyncMeasurementsVisibility();
            UpdateClassificationVisualsVisibility();
        }

        /// <summary>
        /// Measurement and arch-width visuals are gated by the measurements toggle, arch curves by
        /// the arch toggle; with both jaws visible everything allowed by its toggle is shown,
        /// otherwise only items of the visible jaw.
        /// </summary>
        private void SyncMeasurementsVisibility()
        {
            if (viewPort == null) return;

            bool showUpper = _jawVisible[JawType.Upper];
            bool showLower = _jawVisible[JawType.Lower];
            bool allVisible = showUpper && showLower;
            bool masterM = btnToggleMeasurementsVisibility.IsChecked ?? false;
            bool masterAL = btnToggleArchVisibility.IsChecked ?? false;

            // Shared by the upper and lower arch lists; jawVisible is the flag of the jaw that
            // list belongs to.
            void SyncArchList(List<Visual3D> list, bool jawVisible)
            {
                foreach (var visual in list)
                {
                    // For example with the arch toggle on and only Lower visible, lower arch
                    // visuals show and upper ones are removed.
                    bool shouldShow = masterAL && (allVisible || jawVisible);
                    if (shouldShow && !_rootVisual.Children.Contains(visual)) _rootVisual.Children.Add(visual);
                    else if (!shouldShow && _rootVisual.Children.Contains(visual)) _rootVisual.Children.Remove(visual);
                }
            }

            // Measurement visuals are stored in blocks of four per measured group, parallel to
            // _measurementGroupToothIds: group i owns entries 4i to 4i+3.
            for (int i = 0; i < _measurementGroupToothIds.Count; i++)
            {
                int startIdx = i * 4;
                // Stops at the first group whose block is incomplete; for i = 2 the entries 8 to
                // 11 are needed, so the list must hold at least 12.
                if (startIdx + 3 >= _measurementVisuals.Count) break;

                // Any tooth id containing "U" counts as upper; every other id is treated as lower.
                bool isUpper = _measurementGroupToothIds[i].Contains("U");
                bool groupVisible = masterM && (allVisible || (isUpper ? showUpper : showLower));

                for (int j = 0; j < 4; j++)
                {
                    var element = _measurementVisuals[startIdx + j];
                    if (groupVisible && !_rootVisual.Children.Contains(element)) _rootVisual.Children.Add(element);
                    else if (!groupVisible && _rootVisual.Children.Contains(element)) _rootVisual.Children.Remove(element);
                }
            }

            SyncArchList(_upperArchVisuals, showUpper);
            SyncArchList(_lowerArchVisuals, showLower);

            // The arch-width decision is made once for the whole set, since its visuals are not
            // split per jaw.
            if (masterM && _archWidthVisuals.Count > 0)
            {
                // Either arch-width point can set either flag. A missing or unmatched nearest tooth
                // counts as lower.
                bool anyPointUpper = false;
                bool anyPointLower = false;

                if (_archWidthPremolarP1.HasValue)
                {
                    string premolarToothId = FindNearestToothId(_archWidthPremolarP1.Value);
                    if (!string.IsNullOrEmpty(premolarToothId) && premolarToothId.Contains("U")) anyPointUpper = true;
                    else anyPointLower = true;
                }

                if (_archWidthMolarP1.HasValue)
                {
                    string molarToothId = FindNearestToothId(_archWidthMolarP1.Value);
                    if (!string.IsNullOrEmpty(molarToothId) && molarToothId.Contains("U")) anyPointUpper = true;
                    else anyPointLower = true;
                }

                // When neither first point is set both flags stay false, so the arch-width visuals
                // show only while both jaws are visible.
                bool shouldShow = allVisible || (anyPointUpper && showUpper) || (anyPointLower && showLower);
                foreach (var visual in _archWidthVisuals)
                {
                    if (shouldShow && !_rootVisual.Children.Contains(visual)) _rootVisual.Children.Add(visual);
                    else if (!shouldShow && _rootVisual.Children.Contains(visual)) _rootVisual.Children.Remove(visual);
                }
            }
            else if (!masterM)
            {
                foreach (var visual in _archWidthVisuals)
                    if (_rootVisual.Children.Contains(visual)) _rootVisual.Children.Remove(visual);
            }
        }

        /// <summary>
        /// A label is shown only when the labels toggle is checked and its jaw is visible; unlike
        /// the other overlays there is no both-jaws shortcut, which gives the same result here
        /// because each label belongs to exactly one jaw.
        /// </summary>
        private void SyncToothLabelsVisibility()
        {
            if (viewPort == null) return;

            bool showUpper = _jawVisible[JawType.Upper];
            bool showLower = _jawVisible[JawType.Lower];

            foreach (var kvp in _toothBillboardLabels)
            {
                string toothId = kvp.Key;
                var billboard = kvp.Value;

                // Ids ending in "UR" or "UL" are upper; every other id, including any unexpected
                // form, is handled as lower.
                bool isUpper = toothId.EndsWith("UR") || toothId.EndsWith("UL");
                bool shouldShow = (btnToggleLabelsVisibility.IsChecked ?? false) && (isUpper ? showUpper : showLower);

                if (shouldShow)
                {
                    if (!_rootVisual.Children.Contains(billboard)) _rootVisual.Children.Add(billboard);
                }
                else
                {
                    if (_rootVisual.Children.Contains(billboard)) _rootVisual.Children.Remove(billboard);
                }
            }
        }

        /// <summary>
        /// Applies the same rule to the marker visuals and to their text billboards, keyed
        /// identically, so a point and its caption appear and disappear together.
        /// </summary>
        private void UpdateClassificationVisualsVisibility()
        {
            if (_rootVisual == null || viewPort == null) return;

            // The null-conditional lets this run before the toggle button exists, in which case
            // classification visuals are hidden.
            bool shouldShowClassification = btnShowClassificationPoints?.IsChecked ?? false;
            bool showUpper = _jawVisible[JawType.Upper];
            bool showLower = _jawVisible[JawType.Lower];
            bool allVisible = showUpper && showLower;

            foreach (var kvp in _classificationVisuals)
            {
                string key = kvp.Key;
                Visual3D visual = kvp.Value;
                // Keys without the upper prefix, whatever they start with, are treated as lower
                // items.
                bool isUpperItem = IsUpperClassificationKey(key);
                bool shouldShow = shouldShowClassification && (allVisible || (isUpperItem && showUpper) || (!isUpperItem && showLower));

                if (shouldShow)
                {
                    if (!_rootVisual.Children.Contains(visual)) _rootVisual.Children.Add(visual);
                }
                else
                {
                    if (_rootVisual.Children.Contains(visual)) _rootVisual.Children.Remove(visual);
                }
            }

            foreach (var kvp in _classificationBillboards)
            {
                string key = kvp.Key;
                BillboardTextVisual3D billboard = kvp.Value;
                bool isUpperItem = IsUpperClassificationKey(key);
                bool shouldShow = shouldShowClassification && (allVisible || (isUpperItem && showUpper) || (!isUpperItem && showLower));

                if (shouldShow)
                {
                    if (!_rootVisual.Children.Contains(billboard)) _rootVisual.Children.Add(billboard);
                }
                else
                {
                    if (_rootVisual.Children.Contains(billboard)) _rootVisual.Children.Remove(billboard);
                }
            }
        }

        /// <summary>
        /// Ordinal comparison keeps the prefix match exact and independent of the current culture.
        /// </summary>
        private static bool IsUpperClassificationKey(string key)
        {
            return key.StartsWith("Max_", StringComparison.Ordinal);
        }

        /// <summary>
        /// Resets everything tied to a loaded model; _jawVisible, the jaw group objects themselves
        /// and the classification item list are kept, with each item only marked as not placed.
        /// </summary>
        private void ClearAll3DState()
        {
            // Clearing the viewport items also detaches the root visual, so overlays removed from
            // the lists below can no longer be displayed.
            viewPort.Items.Clear();

            _measurementVisuals.Clear();
            _savedMeasurements.Clear();
            _measurementGroupToothIds.Clear();
            _tempMeasurePoints.Clear();
            _isMesiodistalActive = false;
            _isArchLengthActive = false;

            _archVisuals.Clear();
            _upperArchVisuals.Clear();
            _lowerArchVisuals.Clear();
            _upperArchPoints.Clear();
            _lowerArchPoints.Clear();

            _archWidthVisuals.Clear();
            _archWidthTempPoints.Clear();
            _archWidthPremolarP1 = _archWidthPremolarP2 = null;
            _archWidthMolarP1 = _archWidthMolarP2 = null;
            // Both computed widths return to 0 so no stale value survives into the next model.
            PremolarWidth = MolarWidth = 0;
            _archWidthStep = 0;
            _isArchWidthActive = false;

            _toothLabelVisuals.Clear();
            _toothBillboardLabels.Clear();
            _manualToothLabels.Clear();
            _isToothLabelMode = false;

            _classificationPoints.Clear();
            _classificationOrder.Clear();
            _classificationVisuals.Clear();
            _classificationBillboards.Clear();
            _isClassificationMode = false;
            _activeClassificationKey = null;
            ClassificationPanel.Visibility = Visibility.Collapsed;
            btnClassification.IsChecked = false;
            foreach (var item in _classificationItems) item.IsPlaced = false;

            foreach (JawType jawType in Enum.GetValues<JawType>())
                _jawGroups[jawType].Children.Clear();
        }

        /// <summary>
        /// Turns off tooth labelling, classification and the three measurement tools without
        /// deleting placed labels, points or saved measurements; only unfinished clicks and step
        /// counters are discarded.
        /// </summary>
        private void DeactivateAllModes()
        {
            _isToothLabelMode = false;
            // Each named element is null-checked, so the method tolerates being called when those
            // elements are not yet assigned.
            if (btnToothLabels != null) btnToothLabels.IsChecked = false;
            if (ToothLabelPanel != null) ToothLabelPanel.Visibility = Visibility.Collapsed;
            // A transparent, non-hit-testable overlay lets mouse input pass through to the
            // viewport again.
            if (ToothLabelOverlay != null) { ToothLabelOverlay.IsHitTestVisible = false; ToothLabelOverlay.Background = System.Windows.Media.Brushes.Transparent; }
            if (ToothLabelHint != null) ToothLabelHint.Opacity = 0;
            if (btnToothLabels != null) btnToothLabels.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 53, 70));
            _activeToothLabel = null;
            ResetToothButtonBackgrounds();

            _isClassificationMode = false;
            if (btnClassification != null) btnClassification.IsChecked = false;
            if (ClassificationPanel != null) ClassificationPanel.Visibility = Visibility.Collapsed;
            if (ClassificationOverlay != null) { ClassificationOverlay.IsHitTestVisible = false; ClassificationOverlay.Background = System.Windows.Media.Brushes.Transparent; }
            if (ClassificationHint != null) ClassificationHint.Opacity = 0;
            if (btnClassification != null) btnClassification.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 53, 70));
            _activeClassificationKey = null;
            // Clearing the list selection keeps it consistent with the null active key set just
            // above.
            if (classificationListBox != null) classificationListBox.SelectedIndex = -1;

            _isMesiodistalActive = false;
            _isArchLengthActive = false;
            _isArchWidthActive = false;

            if (MeasurementOverlay != null) { MeasurementOverlay.IsHitTestVisible = false; MeasurementOverlay.Background = System.Windows.Media.Brushes.Transparent; }
            if (MeasurementHint != null) MeasurementHint.Opacity = 0;

            // Partial measurements are dropped so the next activated tool starts from its first
            // click.
            _tempMeasurePoints.Clear();
            _archWidthTempPoints.Clear();
            _archWidthStep = 0;
            _archWidthFirstDistance = 0;

            if (btnMesiodistal != null) UpdateToolButtonStyle(btnMesiodistal, false);
            if (btnArchLength != null) UpdateToolButtonStyle(btnArchLength, false);
            if (btnArchWidth != null) UpdateToolButtonStyle(btnArchWidth, false);
        }

        /// <summary>
        /// Returns every tooth button to the idle colour, clearing the highlight of any previously
        /// chosen tooth; null entries from GetAllToothButtons are skipped.
        /// </summary>
        private void ResetToothButtonBackgrounds()
        {
            foreach (var kvp in GetAllToothButtons())
            {
                if (kvp.Value != null) kvp.Value.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));
            }
        }

        /// <summary>
        /// When exactly one jaw is visible the list shows only that jaw's items by key prefix; with
        /// both or neither visible it shows the full list.
        /// </summary>
        private void UpdateClassificationListFilter()
        {
            bool showOnlyUpper = _jawVisible[JawType.Upper] && !_jawVisible[JawType.Lower];
            bool showOnlyLower = _jawVisible[JawType.Lower] && !_jawVisible[JawType.Upper];

            if (showOnlyUpper)
                classificationListBox.ItemsSource = _classificationItems.Where(i => i.Key.StartsWith("Max_", StringComparison.Ordinal)).ToList();
            else if (showOnlyLower)
                classificationListBox.ItemsSource = _classificationItems.Where(i => i.Key.StartsWith("Mand_", StringComparison.Ordinal)).ToList();
            else
                classificationListBox.ItemsSource = _classificationItems;

            // The previous selection may not exist in the new list, so both the selection and the
            // active key are cleared to keep them matched.
            classificationListBox.SelectedIndex = -1;
            _activeClassificationKey = null;
        }

        /// <summary>
        /// By the time Click runs the toggle has already changed IsChecked, so the branch reflects
        /// the new state; a null state counts as off.
        /// </summary>
        private void btnToggleLabelsVisibility_Click(object sender, RoutedEventArgs e)
        {
            if (btnToggleLabelsVisibility.IsChecked ?? false)
            {
                btnToggleLabelsVisibility.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(34, 211, 238));
                txtStatus.Text = "تم إظهار الملصقات";
            }
            else
            {
                btnToggleLabelsVisibility.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 53, 70));
                txtStatus.Text = "تم إخفاء الملصقات";
            }
            SyncToothLabelsVisibility();
        }

        /// <summary>
        /// Same pattern for measurements; the new state is read inside SyncMeasurementsVisibility
        /// as the master measurement flag.
        /// </summary>
        private void btnToggleMeasurementsVisibility_Click(object sender, RoutedEventArgs e)
        {
            if (btnToggleMeasurementsVisibility.IsChecked ?? false)
            {
                btnToggleMeasurementsVisibility.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(251, 191, 36));
                txtStatus.Text = "تم إظهار القياسات";
            }
            else
            {
                btnToggleMeasurementsVisibility.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 53, 70));
                txtStatus.Text = "تم إخفاء القياسات";
            }
            SyncMeasurementsVisibility();
        }

        /// <summary>
        /// Arch curves are handled inside SyncMeasurementsVisibility, so this toggle re-syncs that
        /// method rather than a separate one.
        /// </summary>
        private void btnToggleArchVisibility_Click(object sender, RoutedEventArgs e)
        {
            if (btnToggleArchVisibility.IsChecked ?? false)
            {
                btnToggleArchVisibility.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                txtStatus.Text = "تم إظهار القوس السني";
            }
            else
            {
                btnToggleArchVisibility.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 53, 70));
                txtStatus.Text = "تم إخفاء القوس السني";
            }
            SyncMeasurementsVisibility();
        }

        /// <summary>
        /// Highlights at most one view button: upper-only, lower-only, or occlusion when both jaws
        /// show without the Total group; the show-all state from ToggleView(null) highlights none.
        /// </summary>
        private void SyncButtons()
        {
            var active = new SolidColorBrush(System.Windows.Media.Color.FromRgb(36, 143, 137));
            var inactive = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 53, 70));
            bool upperOnly = _jawVisible[JawType.Upper] && !_jawVisible[JawType.Lower];
            bool lowerOnly = _jawVisible[JawType.Lower] && !_jawVisible[JawType.Upper];
            bool occlusion = _jawVisible[JawType.Upper] && _jawVisible[JawType.Lower] && !_jawVisible[JawType.Total];

            btnUpper.Background = upperOnly ? active : inactive;
            btnLower.Background = lowerOnly ? active : inactive;
            btnOcclusion.Background = occlusion ? active : inactive;
        }
    }
}
