/*
 * Runs the classification-point workflow of the 3D view. The user turns the mode on, picks a point
 * type from the list, and clicks the model. The click is hit-tested, checked against the tooth
 * nearest the hit, and marked with a sphere and a floating label. Placed points are kept in a
 * position dictionary, two visual dictionaries and an order list used by undo, all keyed by
 * classification key; place, undo, clear and load keep them in step with the list items' IsPlaced
 * flags. Points are stored as JSON in the model folder. The file is rewritten after each place and
 * undo, deleted on clear, and reloaded by replaying placement. Mouse-up handling turns a short
 * press into a click for the active mode, and auto-rotation spins the model until the first user
 * interaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using HelixToolkit.Wpf;
using System.Windows.Media.Media3D;
using CommunityToolkit.Mvvm.Input;

namespace TorriBex.Views
{
    public partial class Model3DView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Toggle handler. If no manual tooth labels exist and the button has just been checked, it
        /// hands off to EnforceToothLabeling and returns before any mode is reset. Unchecking with
        /// no labels still falls through to the normal exit path.
        /// </summary>
        private void btnClassification_Click(object sender, RoutedEventArgs e)
        {
            // Enforce mandatory tooth labeling before classification work begins
            // If no teeth IDs have been placed yet, force the user to label teeth first
            if (_manualToothLabels.Count == 0)
            {
                if (btnClassification.IsChecked == true)
                {
                    EnforceToothLabeling();
                    return;
                }
            }

            // The checked state is read before DeactivateAllModes and set again on the next lines,
            // so the toggle stays checked even if that reset clears it.
            bool isActive = btnClassification.IsChecked == true;
            DeactivateAllModes();

            if (isActive)
            {
                _isClassificationMode = true;
                btnClassification.IsChecked = true;
                ClassificationPanel.Visibility = Visibility.Visible;
                // An alpha of 1 out of 255 is practically invisible, but being a non-null brush it
                // lets the overlay take part in WPF hit testing.
                ClassificationOverlay.Background = new SolidColorBrush(Color.FromArgb(0x01, 0, 0, 0));
                ClassificationHint.Opacity = 1.0;
                btnClassification.Background = new SolidColorBrush(Color.FromRgb(0x24, 0x8F, 0x89));
                txtStatus.Text = "اختر نقطة تصنيف من القائمة، ثم انقر على السن المناسب في النموذج ثلاثي الأبعاد";
            }
            else
            {
                txtStatus.Text = "تم الخروج من وضع نقاط التصنيف";
            }
        }

        /// <summary>
        /// Only the button color and status change here. Actual showing or hiding of markers and
        /// labels is left to UpdateClassificationVisualsVisibility.
        /// </summary>
        private void btnShowClassificationPoints_Click(object sender, RoutedEventArgs e)
        {
            if (btnShowClassificationPoints.IsChecked == true)
            {
                btnShowClassificationPoints.Background = new SolidColorBrush(Color.FromRgb(0xFC, 0xD3, 0x4D));
                txtStatus.Text = "تم إظهار نقاط التصنيف";
            }
            else
            {
                btnShowClassificationPoints.Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x35, 0x46));
                txtStatus.Text = "تم إخفاء نقاط التصنيف";   
            }
            UpdateClassificationVisualsVisibility();
        }

        /// <summary>
        /// Sets the key that ProcessClassificationClick requires. Clearing the selection leaves the
        /// previous key active, because a null SelectedItem skips the assignment.
        /// </summary>
        private void classificationListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (classificationListBox.SelectedItem is ClassificationItem selected)
            {
                _activeClassificationKey = selected.Key;
                txtStatus.Text = $"تم اختيار {selected.DisplayName} — انقر على {selected.TargetHint} في النموذج";
                ClassificationHint.Opacity = 1.0;
            }
        }

        private void ProcessClassificationClick(Point screenPos)
        {
            // Clicks are ignored outside classification mode or before a list item has been
            // chosen.
            if (!_isClassificationMode || string.IsNullOrEmpty(_activeClassificationKey)) return;

            Point3D? hitPoint = null;
            // The callback stops at the first mesh hit and skips other result types. If no mesh is
            // hit, hitPoint stays null.
            VisualTreeHelper.HitTest(viewPort, null, result =>
            {
                if (result is RayMeshGeometry3DHitTestResult rayResult)
                {
                    hitPoint = rayResult.PointHit;
                    return HitTestResultBehavior.Stop;
                }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(screenPos));

            if (hitPoint == null)
            {
                txtStatus.Text = "لم يتم النقر على سطح النموذج. حاول مرة أخرى.";
                return;
            }

            // A key that no longer matches any list item ends the click silently, with no point
            // placed.
            var item = _classificationItems.FirstOrDefault(ci => ci.Key == _activeClassificationKey);
            if (item == null) return;

            // البحث عن أقرب سن بشكل حسابي دقيق
            string nearestTooth = FindNearestToothId(hitPoint.Value);
            
            // Validation uses the tooth nearest the hit rather than the surface that was hit. For
            // example, with key Max_Canine_Tip_R a click whose nearest tooth is 3UR passes, while
            // 4UR is rejected with the error message below.
            if (IsValidToothForClassification(_activeClassificationKey, nearestTooth))
            {
                // السماح بالتعريف في أي مكان من الفراغ بالقرب من السن المستهدف
                PlaceClassificationPoint(_activeClassificationKey, hitPoint.Value);
                item.IsPlaced = true;
                classificationListBox.Items.Refresh();
                
                txtStatus.Text = $"✅ تم وضع {item.DisplayName} بنجاح على {nearestTooth}";

                // حفظ تلقائي
                // It runs after the status is set, so a failed save replaces it with its error.
                _ = SaveClassificationPointsAsync();
            }
            else
            {
                // إضافة خطأ واضح
                string expectedHint = item.TargetHint;
                txtStatus.Text = $"❌ خطأ: يرجى وضع النقطة على السن المحدد ({expectedHint}) فقط. النقر وقع على {(string.IsNullOrEmpty(nearestTooth) ? "منطقة غير معروفة" : nearestTooth)}";
            }
        }

        /// <summary>
        /// Splits the tooth ID into its leading digits and the rest. For example, "6UR" gives num 6
        /// and arch "UR". An ID without leading digits, such as "UR6", gives an empty number
        /// string, TryParse fails, and the result is false. The arch comparison is exact and
        /// case-sensitive, and any key not listed is rejected.
        /// </summary>
        private bool IsValidToothForClassification(string classificationKey, string nearestToothId)
        {
            if (string.IsNullOrEmpty(nearestToothId)) return false;
            
            // Parse tooth number and arch from nearestToothId (e.g., "6UR", "1LL")
            string numStr = new string(nearestToothId.TakeWhile(char.IsDigit).ToArray());
            string arch = new string(nearestToothId.SkipWhile(char.IsDigit).ToArray());
            
            if (!int.TryParse(numStr, out int num)) return false;

            switch (classificationKey)
            {
                // === Molars (الأضراس) ===
                case "Max_Molar_Cusp_R":  return num == 6 && arch == "UR";
                case "Mand_Molar_Groove_R": return num == 6 && arch == "LR";
                case "Max_Molar_Cusp_L":  return num == 6 && arch == "UL";
                case "Mand_Molar_Groove_L": return num == 6 && arch == "LL";

                // === Canines & Premolars (الأنياب والضواحك) ===
                case "Max_Canine_Tip_R":        return num == 3 && arch == "UR";
                // Contact points accept either tooth 3 or tooth 4 of the lower arch on that side.
                case "Mand_Canine_PM_Contact_R": return (num == 3 || num == 4) && arch == "LR";
                case "Max_Canine_Tip_L":        return num == 3 && arch == "UL";
                case "Mand_Canine_PM_Contact_L": return (num == 3 || num == 4) && arch == "LL";

                // === Incisors (القواطع) ===
                case "Max_Incisal_Edge_R":  return num == 1 && arch == "UR";
                case "Mand_Incisal_Edge_R": return num == 1 && arch == "LR";
                case "Max_Incisal_Edge_L":  return num == 1 && arch == "UL";
                case "Mand_Incisal_Edge_L": return num == 1 && arch == "LL";
                // Cingulum keys target the same tooth as the upper incisal-edge keys but are
                // separate keys, so both points can exist on one tooth at once.
                case "Max_Cingulum_R":      return num == 1 && arch == "UR";
                case "Max_Cingulum_L":      return num == 1 && arch == "UL";

                default: return false;
            }
        }

        /// <summary>
        /// Places or replaces the point for a key. The sphere goes at the exact hit position and
        /// the label at a position nudged off the surface. Re-placing a key removes its old sphere
        /// and label first, so each key has at most one marker and one label in the scene.
        /// </summary>
        private void PlaceClassificationPoint(string key, Point3D worldPosition)
        {
            if (string.IsNullOrEmpty(key)) return;

            // حذف النقطة السابقة لنفس المفتاح
            if (_classificationPoints.ContainsKey(key))
            {
                RemoveClassificationVisual(key);
                // Removing the key before adding it again keeps it once in the order list and
                // moves it to the end. For example, placing A, then B, then A again gives the
                // order [B, A], so undo removes A first.
                _classificationOrder.Remove(key);
            }

            _classificationPoints[key] = worldPosition;
            _classificationOrder.Add(key);

            // دفع الموقع خارج سطح السن
            var labelPos = NudgeToothLabelOffSurface(worldPosition);

            // نقطة خفيفة (كرة صغيرة)
            var marker = new SphereVisual3D
            {
                Center = worldPosition,
                Radius = 1.0,
                Fill = new SolidColorBrush(Color.FromRgb(0xFC, 0xD3, 0x4D))
            };
            _rootVisual.Children.Add(marker);
            // Visuals are stored by key so RemoveClassificationVisual can later take them out of
            // the scene.
            _classificationVisuals[key] = marker;

            // النص العائم (Billboard Text)
            var displayName = _classificationItems.FirstOrDefault(ci => ci.Key == key)?.DisplayName ?? key;
            var textVisual = new BillboardTextVisual3D
            {
                Text = displayName,
                Position = labelPos,
                Foreground = new SolidColorBrush(Color.FromRgb(0xFC, 0xD3, 0x4D)),
                Background = new SolidColorBrush(Color.FromArgb(200, 15, 25, 35)),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(4, 2, 4, 2),
                DepthOffset = 0.003
            };
            _rootVisual.Children.Add(textVisual);
            // The label is registered only after FixBillboardTextMirror has been applied to it.
            FixBillboardTextMirror(textVisual);
            _classificationBillboards[key] = textVisual;

            // Applies the current show/hide state so that a new point follows the visibility
            // toggle.
            UpdateClassificationVisualsVisibility();
        }

        /// <summary>
        /// Removes the sphere and label for a key from both the scene and their dictionaries. It
        /// does nothing for a key that has no visuals. It leaves the position dictionary and order
        /// list to the caller.
        /// </summary>
        private void RemoveClassificationVisual(string key)
        {
            if (_classificationVisuals.TryGetValue(key, out var visual))
            {
                if (_rootVisual.Children.Contains(visual))
                    _rootVisual.Children.Remove(visual);
                _classificationVisuals.Remove(key);
            }

            if (_classificationBillboards.TryGetValue(key, out var textVisual))
            {
                if (_rootVisual.Children.Contains(textVisual))
                    _rootVisual.Children.Remove(textVisual);
                _classificationBillboards.Remove(key);
            }
        }

        /// <summary>
        /// With no points, the save file is deleted instead of written, which matches what clear
        /// does. The success message is shown only when SaveClassificationPointsAsync returns true;
        /// on false, that method has already put its error in the status bar. The catch covers path
        /// building and deletion errors.
        /// </summary>
        private void btnSaveClassification_Click(object sender, RoutedEventArgs e)
        {
            var cmd = new AsyncRelayCommand(async () =>
            {
                try
                {
                    var filePath = TorriBex.Helpers.SecurityHelper.SecurePathCombine(_modelFolder, ClassificationFile);
                    
                    // If there are no points, delete the save file
                    if (_classificationPoints.Count == 0)
                    {
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                        txtStatus.Text = "تم مسح نقاط التصنيف وحذف ملف الحفظ";
                        return;
                    }
                    else
                    {
                        if (await SaveClassificationPointsAsync())
                            txtStatus.Text = $"✅ تم حفظ {_classificationPoints.Count} نقطة تصنيف بنجاح";
                    }
                }
                catch (Exception ex)
                {
                    txtStatus.Text = $"خطأ في الحفظ: {ex.Message}";
                }
            });
            cmd.Execute(null);
        }

        /// <summary>
        /// Undo takes the last key in the order list and removes its position, IsPlaced flag and
        /// visuals, then rewrites the file without waiting for it. After a load, undo follows the
        /// order in which entries were read from the file.
        /// </summary>
        private void btnUndoClassification_Click(object sender, RoutedEventArgs e)
        {
            if (_classificationOrder.Count == 0)
            {
                txtStatus.Text = "لا توجد نقاط تصنيف للتراجع عنها";
                return;
            }

            var lastKey = _classificationOrder[_classificationOrder.Count - 1];
            _classificationOrder.RemoveAt(_classificationOrder.Count - 1);
            _classificationPoints.Remove(lastKey);

            var item = _classificationItems.FirstOrDefault(ci => ci.Key == lastKey);
            if (item != null) item.IsPlaced = false;

            RemoveClassificationVisual(lastKey);
            classificationListBox.Items.Refresh();
            // The raw key is shown when no list item matches, for example a key loaded from a file
            // that the list does not contain.
            txtStatus.Text = $"تم التراجع عن: {item?.DisplayName ?? lastKey}";
            _ = SaveClassificationPointsAsync();
        }

        private void btnClearClassification_Click(object sender, RoutedEventArgs e)
        {
            var cmd = new AsyncRelayCommand(async () =>
            {
                // In-memory state and the list flags are cleared before the file is touched, so
                // they are reset even if deletion fails.
                foreach (var key in _classificationPoints.Keys.ToList())
                {
                    RemoveClassificationVisual(key);
                }
                _classificationPoints.Clear();
                _classificationOrder.Clear();
                foreach (var item in _classificationItems) item.IsPlaced = false;
                classificationListBox.Items.Refresh();

                try
                {
                    var filePath = TorriBex.Helpers.SecurityHelper.SecurePathCombine(_modelFolder, ClassificationFile);
                    if (File.Exists(filePath)) File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    // On a failed delete the error replaces the status, and the success message
                    // below is skipped.
                    txtStatus.Text = "خطأ في حذف ملف نقاط التصنيف: " + ex.Message;
                    return;
                }

                txtStatus.Text = "تم مسح جميع نقاط التصنيف";
            });
            cmd.Execute(null);
        }

        /// <summary>
        /// A save error is shown in the status bar and the result is false, so callers do not
        /// report success. Points are stored by key only, so the undo order is not kept.
        /// </summary>
        private async Task<bool> SaveClassificationPointsAsync()
        {
            try
            {
                var filePath = TorriBex.Helpers.SecurityHelper.SecurePathCombine(_modelFolder, ClassificationFile);
                // Each Point3D is copied into plain X/Y/Z fields, giving a JSON object whose
                // property names are the classification keys.
                var data = _classificationPoints.ToDictionary(kvp => kvp.Key,
                    kvp => new ClassificationPointData { X = kvp.Value.X, Y = kvp.Value.Y, Z = kvp.Value.Z });
                var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(filePath, json);
                return true;
            }
            catch (Exception ex)
            {
                txtStatus.Text = "خطأ في حفظ نقاط التصنيف: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Reloads saved points by replaying PlaceClassificationPoint for each entry, so any
        /// existing visuals for those keys are replaced. A missing file, or JSON that deserializes
        /// to null, leaves the current state untouched. Its messages are appended to the existing
        /// status text with a separator instead of replacing it.
        /// </summary>
        private async Task LoadClassificationPointsAsync()
        {
            try
            {
                var filePath = TorriBex.Helpers.SecurityHelper.SecurePathCombine(_modelFolder, ClassificationFile);
                if (!File.Exists(filePath)) return;

                var json = await File.ReadAllTextAsync(filePath);
                var data = JsonSerializer.Deserialize<Dictionary<string, ClassificationPointData>>(json);
                if (data == null) return;

                // The order list is emptied so the replay rebuilds it in the order entries are
                // read from the file.
                _classificationOrder.Clear();
                foreach (var kvp in data)
                {
                    var point = new Point3D(kvp.Value.X, kvp.Value.Y, kvp.Value.Z);
                    PlaceClassificationPoint(kvp.Key, point);

                    var item = _classificationItems.FirstOrDefault(ci => ci.Key == kvp.Key);
                    // Keys with no matching list item are still placed in the scene; they just
                    // have no IsPlaced flag to set.
                    if (item != null) item.IsPlaced = true;
                }

                classificationListBox.Items.Refresh();
                UpdateClassificationVisualsVisibility();
                // The count is the number of entries in the file, including any whose key has no
                // list item.
                txtStatus.Text += $" | تم تحميل {data.Count} نقطة تصنيف";
            }
            catch (Exception ex)
            {
                txtStatus.Text += " | خطأ في تحميل نقاط التصنيف: " + ex.Message;
            }
        }

        private void viewPort_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Middle-button presses are ignored here and on mouse-up, so they never count as a
            // click.
            if (e.ChangedButton == MouseButton.Middle) return;
            _mouseDownPos = e.GetPosition(viewPort);
        }

        private void viewPort_PreviewMouseMove(object sender, MouseEventArgs e) { }

        private void viewPort_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle) return;

            var screenUpPos = e.GetPosition(viewPort);
            var distance = (screenUpPos - _mouseDownPos).Length;

            // A press and release less than 5 units apart counts as a click; anything longer is
            // treated as a drag and ignored. For example, down at (100,100) and up at (103,104)
            // gives a distance of exactly 5, which counts as a drag.
            if (distance < 5)
            {
                // Tooth labeling takes priority over measurement, and any active measurement takes
                // priority over classification.
                if (_isToothLabelMode) { ProcessToothLabelClick(screenUpPos); return; }

                if (_isMesiodistalActive || _isArchLengthActive || _isArchWidthActive)
                    ProcessMeasurementClick(screenUpPos);
                else if (_isClassificationMode)
                    ProcessClassificationClick(screenUpPos);
            }
        }

        // ============================================================
        // Auto-Rotation — Starts on open, Stops on first user interaction
        // ============================================================
        private void StartAutoRotation()
        {
            // Does nothing after the first interaction or when no rotation target exists. The
            // animation turns 360 degrees every 24 seconds, or 15 degrees per second, and repeats
            // forever.
            if (_hasUserInteracted) return;
            if (_autoRotateRotation == null) return;

            var anim = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(24),
                RepeatBehavior = RepeatBehavior.Forever
            };

            _autoRotateStoryboard = new Storyboard();
            _autoRotateStoryboard.Children.Add(anim);
            Storyboard.SetTarget(anim, _autoRotateRotation);
            Storyboard.SetTargetProperty(anim, new PropertyPath(AxisAngleRotation3D.AngleProperty));
            _autoRotateStoryboard.Begin();
        }

        private void StopAutoRotation()
        {
            // Runs only once. Setting the flag also makes any later StartAutoRotation call return
            // without starting.
            if (_hasUserInteracted) return;
            _hasUserInteracted = true;
            if (_autoRotateStoryboard != null)
            {
                _autoRotateStoryboard.Stop();
                _autoRotateStoryboard = null;
            }
        }
    }
}
