/*
 * Handles the toolbar of the 3D dental model view: undoing picks and measurements, leaving the
 * view after saving measurement data, resetting and zooming the camera, switching measurement
 * tools, tooth-labeling mode and saving screenshots. The handlers share the view's mode flags,
 * point lists and visual lists, which the undo logic and the save step both read. Switching tools
 * always goes through DeactivateAllModes before a single mode flag is set, so at most one tool is
 * on after each click. The measurement tools and the analysis lab need at least one manual tooth
 * label, and otherwise send the user into labeling mode instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.Concurrent;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using TorriBex.Data;
using TorriBex.Models;
using TorriBex.Helpers;

namespace TorriBex.Views;

public partial class Model3DView : UserControl
{
#region Undo

    /// <summary>
    /// Undoes one step, trying in order: the arch-width tool, the arch-length tool, a pending first
    /// mesiodistal pick, then the last saved measurement. The first case that applies undoes and
    /// returns. If the arch-width tool is on but has nothing to undo, control falls through to the
    /// later cases.
    /// </summary>
    private void btnUndoPoint_Click(object sender, RoutedEventArgs e)
    {
        if (_isArchWidthActive)
        {
            // A single temporary point is the first pick of an unfinished pair, and its marker is
            // taken to be the last arch-width visual.
            if (_archWidthTempPoints.Count == 1)
            {
                _archWidthTempPoints.Clear();
                if (_archWidthVisuals.Count > 0)
                {
                    var lastVis = _archWidthVisuals[_archWidthVisuals.Count - 1];
                    _rootVisual.Children.Remove(lastVis);
                    _archWidthVisuals.RemoveAt(_archWidthVisuals.Count - 1);
                }
                txtStatus.Text = "تم التراجع عن النقطة";
                return;
            }
            else if (_archWidthMolarP1.HasValue)
            {
                // The molar pair is checked before the premolar pair because it is measured
                // second. Undoing it sends the tool back to step 1 (molar picking) and keeps the
                // premolar result.
                RemoveLastArchWidthPair();
                _archWidthMolarP1 = _archWidthMolarP2 = null;
                MolarWidth = 0;
                _archWidthStep = 1;
                UpdateArchWidthUI();
                txtStatus.Text = "تم التراجع عن آخر قياس عرض";
                return;
            }
            else if (_archWidthPremolarP1.HasValue)
            {
                // With no molar points left, undoing the premolar pair returns the tool to step 0,
                // its first step.
                RemoveLastArchWidthPair();
                _archWidthPremolarP1 = _archWidthPremolarP2 = null;
                PremolarWidth = 0;
                _archWidthStep = 0;
                UpdateArchWidthUI();
                txtStatus.Text = "تم التراجع عن آخر قياس عرض";
                return;
            }
        }

        // Arch length undo
        if (_isArchLengthActive)
        {
            // Jaw visibility picks the arch to undo from. If only one jaw is shown and it has
            // points, that arch loses its last point. Otherwise upper is tried before lower, so
            // with only the upper jaw shown but no upper points, a lower point is removed.
            bool uVis = _jawVisible[JawType.Upper], lVis = _jawVisible[JawType.Lower];
            if (uVis && !lVis && _upperArchPoints.Count > 0)
            {
                _upperArchPoints.RemoveAt(_upperArchPoints.Count - 1);
                // The arch visuals are redrawn from the remaining points instead of removing
                // single visuals.
                RebuildArchVisuals();
                UpdateArchLengthUI();
                txtStatus.Text = "تم التراجع عن نقطة القوس العلوي";
                return;
            }
            if (lVis && !uVis && _lowerArchPoints.Count > 0)
            {
                _lowerArchPoints.RemoveAt(_lowerArchPoints.Count - 1);
                RebuildArchVisuals();
                UpdateArchLengthUI();
                txtStatus.Text = "تم التراجع عن نقطة القوس السفلي";
                return;
            }
            if (_upperArchPoints.Count > 0)
            {
                _upperArchPoints.RemoveAt(_upperArchPoints.Count - 1);
                RebuildArchVisuals();
                UpdateArchLengthUI();
                txtStatus.Text = "تم التراجع عن نقطة القوس العلوي";
                return;
            }
            if (_lowerArchPoints.Count > 0)
            {
                _lowerArchPoints.RemoveAt(_lowerArchPoints.Count - 1);
                RebuildArchVisuals();
                UpdateArchLengthUI();
                txtStatus.Text = "تم التراجع عن نقطة القوس السفلي";
                return;
            }
        }

        // Undo first pick
        if (_isMesiodistalActive && _tempMeasurePoints.Count == 1)
        {
            // The marker of the first pick is taken as the last measurement visual, the same as
            // for a first arch-width pick.
            _tempMeasurePoints.Clear();
            if (_measurementVisuals.Count > 0)
            {
                var lastVis = _measurementVisuals[_measurementVisuals.Count - 1];
                _rootVisual.Children.Remove(lastVis);
                _measurementVisuals.RemoveAt(_measurementVisuals.Count - 1);
            }
            txtStatus.Text = "تم التراجع";
            return;
        }

        // Undo last saved measurement
        if (_savedMeasurements.Count > 0)
        {
            // A saved measurement is treated as owning the last four visuals. Math.Min stops the
            // loop from indexing past the list: with 3 visuals left, only 3 are removed.
            int toRemove = Math.Min(4, _measurementVisuals.Count);
            for (int i = 0; i < toRemove; i++)
            {
                var lastVis = _measurementVisuals[_measurementVisuals.Count - 1];
                _rootVisual.Children.Remove(lastVis);
                _measurementVisuals.RemoveAt(_measurementVisuals.Count - 1);
            }
            _savedMeasurements.RemoveAt(_savedMeasurements.Count - 1);
            // The group tooth-id list is trimmed together with the measurement list, with a guard
            // for when it is already empty.
            if (_measurementGroupToothIds.Count > 0)
                _measurementGroupToothIds.RemoveAt(_measurementGroupToothIds.Count - 1);
            UpdateMeasurementListUI();
            txtStatus.Text = "تم التراجع عن آخر قياس";
            return;
        }

        txtStatus.Text = "لا يوجد شيء للتراجع عنه";
    }

    /// <summary>
    /// Removes the last four arch-width visuals, or fewer if the list is shorter, as one measured
    /// pair.
    /// </summary>
    private void RemoveLastArchWidthPair()
    {
        int toRemove = Math.Min(4, _archWidthVisuals.Count);
        for (int i = 0; i < toRemove; i++)
        {
            var lastVis = _archWidthVisuals[_archWidthVisuals.Count - 1];
            _rootVisual.Children.Remove(lastVis);
            _archWidthVisuals.RemoveAt(_archWidthVisuals.Count - 1);
        }
    }


    #endregion

    #region Navigation

    private void btnBack_Click(object sender, RoutedEventArgs e) => _mainWindow.NavigateToPatientDetails(_patient);

    private void btnGoHome_Click(object sender, RoutedEventArgs e) => _mainWindow.NavigateToDashboard();

    /// <summary>
    /// The command is built and executed at once so the click handler can run async saving; the
    /// handler itself returns at the first await. Navigation to the analysis lab happens after the
    /// save block even when saving failed.
    /// </summary>
    private void btnAnalysisLab_Click(object sender, RoutedEventArgs e)
    {
        new AsyncRelayCommand(async () =>
        {
            // Without tooth labels nothing is saved and no navigation happens; the user is
            // switched into labeling mode instead.
            if (_manualToothLabels.Count == 0)
            {
                EnforceToothLabeling();
                return;
            }

            try
            {
                // Each data set is written when it holds data and its file is deleted when it is
                // empty, so a file on disk never outlives a measurement that was undone. A failed
                // write or delete is shown to the user before the analysis screen opens.
                if (!await SaveClassificationPointsAsync())
                    CustomMessageBox.Show(txtStatus.Text, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);

                var json = SecurityHelper.SecurePathCombine(_modelFolder, MeasurementsFile);
                if (_savedMeasurements.Count > 0)
                {
                    // The saved measurement list is serialized as it stands, indented.
                    var jsonStr = JsonSerializer.Serialize(_savedMeasurements, new JsonSerializerOptions { WriteIndented = true });
                    await File.WriteAllTextAsync(json, jsonStr);
                }
                else if (File.Exists(json)) File.Delete(json);

                var archJson = SecurityHelper.SecurePathCombine(_modelFolder, ArchMeasurementsFile);
                if (_upperArchPoints.Count > 0 || _lowerArchPoints.Count > 0)
                {
                    // Each Point3D is stored as an [X, Y, Z] array. Both arches go into one file,
                    // and one of them may be an empty list.
                    var archData = new ArchData
                    {
                        UpperArch = _upperArchPoints.Select(p => new[] { p.X, p.Y, p.Z }).ToList(),
                        LowerArch = _lowerArchPoints.Select(p => new[] { p.X, p.Y, p.Z }).ToList()
                    };
                    var str = JsonSerializer.Serialize(archData, new JsonSerializerOptions { WriteIndented = true });
                    await File.WriteAllTextAsync(archJson, str);
                }
                else if (File.Exists(archJson)) File.Delete(archJson);

                var awPath = SecurityHelper.SecurePathCombine(_modelFolder, ArchWidthFile);
                // The existing store is loaded first so the other jaw's record survives; only the
                // jaw in _archWidthJaw is replaced or cleared. For example, with the lower jaw
                // active, Mandibular is rewritten and Maxillary is left as it was read.
                var store = await LoadArchWidthStoreAsync(awPath);
                var targetJaw = _archWidthJaw;
                bool hadPremolar = _archWidthPremolarP1.HasValue;
                bool hadMolar = _archWidthMolarP1.HasValue;

                if (hadPremolar || hadMolar)
                {
                    // A record can be partial: any second point may be null, and a width may still
                    // be 0 if its pair is unfinished.
                    var measurement = new JawArchWidthData
                    {
                        PremolarP1 = _archWidthPremolarP1.HasValue ? new[] { _archWidthPremolarP1.Value.X, _archWidthPremolarP1.Value.Y, _archWidthPremolarP1.Value.Z } : null,
                        PremolarP2 = _archWidthPremolarP2.HasValue ? new[] { _archWidthPremolarP2.Value.X, _archWidthPremolarP2.Value.Y, _archWidthPremolarP2.Value.Z } : null,
                        MolarP1 = _archWidthMolarP1.HasValue ? new[] { _archWidthMolarP1.Value.X, _archWidthMolarP1.Value.Y, _archWidthMolarP1.Value.Z } : null,
                        MolarP2 = _archWidthMolarP2.HasValue ? new[] { _archWidthMolarP2.Value.X, _archWidthMolarP2.Value.Y, _archWidthMolarP2.Value.Z } : null,
                        PremolarWidth = PremolarWidth,
                        MolarWidth = MolarWidth
                    };
                    if (targetJaw == JawType.Lower) store.Mandibular = measurement;
                    else store.Maxillary = measurement;
                }
                else
                {
                    if (targetJaw == JawType.Lower) store.Mandibular = null;
                    else store.Maxillary = null;
                }

                // The file is kept only if some jaw has a positive premolar or molar width.
                // Records holding only points with zero widths count as empty, so the file is
                // deleted when neither jaw has a width.
                bool hasData = (store.Maxillary != null && (store.Maxillary.PremolarWidth > 0 || store.Maxillary.MolarWidth > 0)) ||
                               (store.Mandibular != null && (store.Mandibular.PremolarWidth > 0 || store.Mandibular.MolarWidth > 0));

                if (hasData)
                {
                    var jsonStr = JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true });
                    await File.WriteAllTextAsync(awPath, jsonStr);
                }
                else if (File.Exists(awPath))
                {
                    File.Delete(awPath);
                }

                var toothLabelsJson = SecurityHelper.SecurePathCombine(_modelFolder, ToothLabelsFile);
                if (_manualToothLabels.Count > 0)
                {
                    // Labels are written as a dictionary keyed by tooth label, each value holding
                    // the label's X, Y and Z.
                    var jsonStr = JsonSerializer.Serialize(
                        _manualToothLabels.ToDictionary(kvp => kvp.Key, kvp => new ToothLabelData { X = kvp.Value.X, Y = kvp.Value.Y, Z = kvp.Value.Z }),
                        new JsonSerializerOptions { WriteIndented = true });
                    await File.WriteAllTextAsync(toothLabelsJson, jsonStr);
                }
                else if (File.Exists(toothLabelsJson)) File.Delete(toothLabelsJson);
            }
            catch (Exception ex)
            {
                // Any exception skips the remaining writes and deletes in this block, but the code
                // below still runs and navigates.
                CustomMessageBox.Show("خطأ في الحفظ: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // A new dictionary is built from the points so the analysis view gets its own copy of
            // the current classification points. A failure here is ignored so navigation still
            // happens.
            try { AnalysisLabView.SharedClassificationPoints = new Dictionary<string, Point3D>(_classificationPoints); } catch (Exception) { /* non-fatal */ }
            _mainWindow.NavigateToAnalysisLab(_patient);
        }).Execute(null);
    }


#endregion

#region View Actions

    private void btnUpper_Click(object sender, RoutedEventArgs e) => ToggleView(JawType.Upper);

    private void btnLower_Click(object sender, RoutedEventArgs e) => ToggleView(JawType.Lower);

    private void btnOcclusion_Click(object sender, RoutedEventArgs e) => ToggleView(JawType.Total);

    /// <summary>
    /// Shows every jaw and resets the camera. It has the same effect as the reset-position handler
    /// but resets the camera first and shows a different status message.
    /// </summary>
    private void btnResetView_Click(object sender, RoutedEventArgs e)
    {
        viewPort.ResetCamera();
        // Enum.GetValues covers every JawType member, Total included, so no visibility flag is
        // left off.
        foreach (JawType j in Enum.GetValues<JawType>())
            _jawVisible[j] = true;
        RebuildVisible();
        SyncButtons();
        txtStatus.Text = "عرض الكل";
    }

    private void btnResetPosition_Click(object sender, RoutedEventArgs e)
    {
        foreach (JawType j in Enum.GetValues<JawType>())
            _jawVisible[j] = true;
        RebuildVisible();
        SyncButtons();
        viewPort.ResetCamera();
        txtStatus.Text = "تم تصفير الموضع وإظهار كل الأجزاء";
    }

    private void btnZoomIn_Click(object sender, RoutedEventArgs e)
    {
        // Only a perspective camera is moved; with any other camera type the click does nothing.
        if (viewPort.Camera is PerspectiveCamera pc)
        {
            var dir = pc.LookDirection;
            var len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z);
            // The direction is normalized only when it is longer than 1, so a shorter look vector
            // gives a shorter step. Example: LookDirection (0, 0, -20) has length 20 and becomes
            // (0, 0, -1), so Position.Z drops by 10.
            if (len > 1) { dir.X /= len; dir.Y /= len; dir.Z /= len; }
            pc.Position = new Point3D(
                pc.Position.X + dir.X * 10,
                pc.Position.Y + dir.Y * 10,
                pc.Position.Z + dir.Z * 10);
        }
    }

    private void btnZoomOut_Click(object sender, RoutedEventArgs e)
    {
        if (viewPort.Camera is PerspectiveCamera pc)
        {
            var dir = pc.LookDirection;
            var len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y + dir.Z * dir.Z);
            // Mirrors zoom-in: the camera moves back 10 units against the normalized look
            // direction, or less if the direction is shorter than 1.
            if (len > 1) { dir.X /= len; dir.Y /= len; dir.Z /= len; }
            pc.Position = new Point3D(
                pc.Position.X - dir.X * 10,
                pc.Position.Y - dir.Y * 10,
                pc.Position.Z - dir.Z * 10);
        }
    }

#endregion

#region Tool Buttons

    /// <summary>
    /// The labels check is skipped while the tool is on, so an active tool can always be turned off
    /// even if the labels were cleared.
    /// </summary>
    private void btnMesiodistal_Click(object sender, RoutedEventArgs e)
    {
        if (_manualToothLabels.Count == 0 && !_isMesiodistalActive)
        {
            EnforceToothLabeling();
            return;
        }

        // turnOn is true when the tool was off. DeactivateAllModes clears the flag, so its earlier
        // value must be captured before that call for the button to act as a toggle.
        bool turnOn = !_isMesiodistalActive;
        DeactivateAllModes();

        if (turnOn)
        {
            _isMesiodistalActive = true;
            MeasurementHint.Opacity = 1;
            UpdateToolButtonStyle(btnMesiodistal, true);
            txtStatus.Text = "أداة قياس عرض السن (Mesiodistal Width) — انقر على نقطتين لتحديد العرض";
        }
        else
        {
            txtStatus.Text = "تم إيقاف أداة قياس عرض السن";
        }
    }

    private void btnArchLength_Click(object sender, RoutedEventArgs e)
    {
        if (_manualToothLabels.Count == 0 && !_isArchLengthActive)
        {
            EnforceToothLabeling();
            return;
        }

        // Same toggle pattern as the mesiodistal tool: the old state is captured before
        // DeactivateAllModes.
        bool turnOn = !_isArchLengthActive;
        DeactivateAllModes();

        if (turnOn)
        {
            _isArchLengthActive = true;
            MeasurementHint.Opacity = 1;
            UpdateToolButtonStyle(btnArchLength, true);
            txtStatus.Text = "أداة قياس طول القوس السني (Arch Length) — انقر على نقاط متعددة لتحديد القوس";
        }
        else
        {
            txtStatus.Text = "تم إيقاف أداة قياس طول القوس السني";
        }
    }

    private void btnArchWidth_Click(object sender, RoutedEventArgs e)
    {
        if (_manualToothLabels.Count == 0 && !_isArchWidthActive)
        {
            EnforceToothLabeling();
            return;
        }

        bool turnOn = !_isArchWidthActive;
        DeactivateAllModes();

        if (turnOn)
        {
            _isArchWidthActive = true;
            // Step 0 makes the next two picks measure the premolar width before the molar width.
            _archWidthStep = 0;
            MeasurementHint.Opacity = 1;
            UpdateToolButtonStyle(btnArchWidth, true);
            txtStatus.Text = "أداة قياس العرض العرضي (Arch Width) — انقر على نقطتين لتحديد عرض الضواحك (Premolar)";
        }
        else
        {
            txtStatus.Text = "تم إيقاف أداة قياس العرض العرضي";
        }
    }


    #endregion

    #region Tooth Labeling

    /// <summary>
    /// Sets the active or inactive colors of a tool button. New brushes are created on every call.
    /// </summary>
    private void UpdateToolButtonStyle(System.Windows.Controls.Button btn, bool active)
    {
        btn.Background = active
            ? new SolidColorBrush(Color.FromRgb(30, 58, 95))
            : new SolidColorBrush(Color.FromRgb(30, 41, 59));
        btn.Foreground = active
            ? new SolidColorBrush(Color.FromRgb(34, 211, 238))
            : new SolidColorBrush(Color.FromRgb(148, 163, 184));
    }

    /// <summary>
    /// Forces labeling mode with the same settings as checking the labels button, plus a visible
    /// warning. The overlay background has alpha 1, nearly invisible but non-null, so the overlay
    /// takes mouse clicks for placing labels.
    /// </summary>
    private void EnforceToothLabeling()
    {
        DeactivateAllModes();
        _isToothLabelMode = true;
        btnToothLabels.IsChecked = true;
        ToothLabelPanel.Visibility = Visibility.Visible;
        ToothLabelOverlay.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
        ToothLabelHint.Opacity = 1;
        lblToothLabelsWarning.Visibility = Visibility.Visible;
        btnToothLabels.Background = new SolidColorBrush(Color.FromRgb(36, 143, 137));
        
        txtStatus.Text = "تنبيه: يجب ترقيم الأسنان أولاً قبل استخدام أدوات القياس أو التحليل!";
    }

    private void btnSave_Click(object sender, RoutedEventArgs e)
    {
        new AsyncRelayCommand(async () =>
        {
            try
            {
                txtStatus.Text = "جاري حفظ الصورة...";
                // The sizes are truncated to whole pixels and are 0 before layout, which the next
                // check rejects.
                int w = (int)viewPort.ActualWidth;
                int h = (int)viewPort.ActualHeight;
                if (w <= 0 || h <= 0) { txtStatus.Text = "خطأ: أبعاد المشهد غير صالحة"; return; }

                // At 96 DPI one bitmap pixel equals one device-independent unit, so the image
                // matches the viewport's on-screen size.
                var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(viewPort);
                // Freezing lets the bitmap be read by the encoder on the thread-pool thread in
                // Task.Run.
                rtb.Freeze();

                // Screenshots are saved to the desktop. The UTC timestamp to the second means two
                // saves within the same second overwrite each other.
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                var fileName = $"Model3D_{DateTime.UtcNow:yyyyMMdd_HHmmss}.png";
                var path = SecurityHelper.SecurePathCombine(desktop, fileName);

                await Task.Run(() =>
                    {
                    // FileMode.Create overwrites any file already at the path.
                    using var fs = new FileStream(path, FileMode.Create);
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(rtb));
                    enc.Save(fs);
                });

                txtStatus.Text = $"تم حفظ الصورة: {fileName}";
            }
            catch (Exception ex)
            {
                txtStatus.Text = $"خطأ في الحفظ: {ex.Message}";
            }
        }).Execute(null);
    }


    private void btnToothLabels_Click(object sender, RoutedEventArgs e)
    {
        // The button's checked state is read before DeactivateAllModes and set again afterwards
        // when entering labeling mode.
        var isCheck = btnToothLabels.IsChecked == true;
        DeactivateAllModes();
        if (isCheck)
        {
            _isToothLabelMode = true;
            btnToothLabels.IsChecked = true;
            ToothLabelPanel.Visibility = Visibility.Visible;
            ToothLabelOverlay.Background = new SolidColorBrush(Color.FromArgb(1, 0, 0, 0));
            ToothLabelHint.Opacity = 1;
            btnToothLabels.Background = new SolidColorBrush(Color.FromRgb(36, 143, 137));
            txtStatus.Text = "اختر رقم السن من اللوحة، ثم انقر على النموذج لتثبيت الموقع";
        }
        else
        {
            txtStatus.Text = "تم الخروج من وضع ترقيم الأسنان";
        }
    }

    private void btnTooth_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Content is string label)
        {
            // A label starting with "1" sets the auto-advance direction to +1, one starting with
            // "6" sets it to -1, and any other label leaves it unchanged.
            if (label.StartsWith("1")) _autoAdvanceDirection = 1;
            else if (label.StartsWith("6")) _autoAdvanceDirection = -1;
            
            _activeToothLabel = label;
            txtStatus.Text = $"تم اختيار {label} — انقر على موقعه على النموذج";
            
            // Every tooth button is repainted so only the chosen label keeps the highlighted
            // background.
            foreach (var kvp in GetAllToothButtons())
            {
                if (kvp.Key == label)
                    kvp.Value.Background = new SolidColorBrush(Color.FromRgb(30, 58, 95));
                else
                    kvp.Value.Background = new SolidColorBrush(Color.FromRgb(30, 41, 59));
            }
        }
    }

    #endregion
}
