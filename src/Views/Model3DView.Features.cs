/*
 * Saves, loads and clears three kinds of per-model measurements kept as JSON files in the model
 * folder: arch width pairs (premolar and molar) per jaw, arch line points for each jaw, and a list
 * of two-point distance measurements. Every file path goes through
 * SecurityHelper.SecurePathCombine with _modelFolder, so a path resolving outside that folder
 * throws and ends up in a caught status message. Load methods append to txtStatus with " | "
 * separators, while save and clear methods overwrite it. Drawn items are added both to _rootVisual
 * and to a tracking list, so clear and delete can take them out again. Saved measurements, their
 * visuals (four per entry) and their tooth ids are parallel lists that must stay aligned.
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
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using CommunityToolkit.Mvvm.Input;
using TorriBex.Helpers;

namespace TorriBex.Views
{
    public partial class Model3DView
    {
        // --- العرض العرضي: الفك المستهدف ---
        private JawType GetArchWidthTargetJaw()
        {
            // When exactly one jaw is on show, that jaw is the target; with both or neither on
            // show the method falls through to Upper.
            if (_jawVisible[JawType.Upper] && !_jawVisible[JawType.Lower]) return JawType.Upper;
            if (_jawVisible[JawType.Lower] && !_jawVisible[JawType.Upper]) return JawType.Lower;
            return JawType.Upper;
        }

        /// <summary>
        /// The async work is wrapped in an AsyncRelayCommand and run at once, so the click handler
        /// stays synchronous; every failure is caught inside and shown in txtStatus rather than
        /// thrown.
        /// </summary>
        private void btnSaveArchWidth_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                try
                {
                    string path = SecurityHelper.SecurePathCombine(_modelFolder!, ArchWidthFile);
                    // The existing store is read first so that saving one jaw keeps the other
                    // jaw's entry; only the slot for _archWidthJaw is replaced below.
                    var store = await LoadArchWidthStoreAsync(path);
                    var currentJaw = _archWidthJaw;

                    // Presence is judged from the first point of each pair only, so a pair whose
                    // second point is still null is written with a null second point.
                    bool hasCurrentData =
                        _archWidthPremolarP1.HasValue || _archWidthMolarP1.HasValue;

                    if (hasCurrentData)
                    {
                        // Each held point becomes a three-element [X, Y, Z] array, the form
                        // LoadArchWidthMeasurementsAsync reads back by index 0 to 2.
                        var currentData = new JawArchWidthData
                        {
                            PremolarP1 = _archWidthPremolarP1.HasValue
                                ? new[] { _archWidthPremolarP1.Value.X, _archWidthPremolarP1.Value.Y, _archWidthPremolarP1.Value.Z }
                                : null,
                            PremolarP2 = _archWidthPremolarP2.HasValue
                                ? new[] { _archWidthPremolarP2.Value.X, _archWidthPremolarP2.Value.Y, _archWidthPremolarP2.Value.Z }
                                : null,
                            MolarP1 = _archWidthMolarP1.HasValue
                                ? new[] { _archWidthMolarP1.Value.X, _archWidthMolarP1.Value.Y, _archWidthMolarP1.Value.Z }
                                : null,
                            MolarP2 = _archWidthMolarP2.HasValue
                                ? new[] { _archWidthMolarP2.Value.X, _archWidthMolarP2.Value.Y, _archWidthMolarP2.Value.Z }
                                : null,
                            PremolarWidth = PremolarWidth,
                            MolarWidth = MolarWidth
                        };

                        // Lower goes to Mandibular and any other jaw to Maxillary, the same
                        // mapping the loader uses when it picks data for _archWidthJaw.
                        if (currentJaw == JawType.Lower)
                            store.Mandibular = currentData;
                        else
                            store.Maxillary = currentData;
                    }
                    else
                    {
                        // With no points held, only the current jaw's entry is dropped; the other
                        // jaw's saved data stays in the store.
                        if (currentJaw == JawType.Lower)
                            store.Mandibular = null;
                        else
                            store.Maxillary = null;
                    }

                    // A jaw counts as stored only if at least one of its widths is positive, so an
                    // entry with points but both widths at 0 is treated as absent.
                    bool hasUpper = store.Maxillary != null &&
                                    (store.Maxillary.PremolarWidth > 0 || store.Maxillary.MolarWidth > 0);
                    bool hasLower = store.Mandibular != null &&
                                    (store.Mandibular.PremolarWidth > 0 || store.Mandibular.MolarWidth > 0);

                    // When neither jaw has a positive width the file is deleted instead of
                    // written, e.g. clearing the only saved jaw leaves no file at all.
                    if (!hasUpper && !hasLower)
                    {
                        if (File.Exists(path)) File.Delete(path);
                        txtStatus.Text = "تم مسح ملف قياسات العرض العرضي بنجاح";
                    }
                    else
                    {
                        // Both jaws are written back together, indented; the status text below
                        // tells a save of the current jaw from a clear of it.
                        var json = JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true });
                        await File.WriteAllTextAsync(path, json);
                        string jawLabel = currentJaw == JawType.Lower ? "السفلي" : "العلوي";
                        txtStatus.Text = hasCurrentData
                            ? $"تم حفظ قياسات العرض العرضي للفك {jawLabel} بنجاح"
                            : $"تم مسح قياسات العرض العرضي للفك {jawLabel} بنجاح";
                    }
                }
                catch (Exception ex)
                {
                    // Path check, read, JSON parse and write failures all land here.
                    txtStatus.Text = "خطأ في الحفظ: " + ex.Message;
                }
            }).Execute(null);
        }

        /// <summary>
        /// A missing file or a null parse result gives an empty store; invalid JSON throws to the
        /// caller. Files with no per-jaw entries but a positive top-level width are mapped onto
        /// Maxillary, widths only, e.g. top-level PremolarWidth 35.2 and MolarWidth 0 become
        /// Maxillary { PremolarWidth 35.2, MolarWidth 0 } with no points.
        /// </summary>
        private static async Task<ArchWidthStore> LoadArchWidthStoreAsync(string path)
        {
            if (!File.Exists(path))
                return new ArchWidthStore();

            string json = await File.ReadAllTextAsync(path);
            var store = JsonSerializer.Deserialize<ArchWidthStore>(json) ?? new ArchWidthStore();

            if (store.Maxillary == null && store.Mandibular == null)
            {
                if (store.PremolarWidth > 0 || store.MolarWidth > 0)
                {
                    store.Maxillary = new JawArchWidthData
                    {
                        PremolarWidth = store.PremolarWidth,
                        MolarWidth = store.MolarWidth
                    };
                }
            }
            return store;
        }

        /// <summary>
        /// Unlike saving with no points, which removes only the current jaw's entry, this deletes
        /// the whole file, so saved widths for both jaws are gone.
        /// </summary>
        private void btnClearArchWidth_Click(object sender, RoutedEventArgs e)
        {
            // Each tracked visual is removed from the scene only if it is still attached, then the
            // tracking list is emptied.
            foreach (var v in _archWidthVisuals)
                if (_rootVisual.Children.Contains(v)) _rootVisual.Children.Remove(v);
            _archWidthVisuals.Clear();
            _archWidthTempPoints.Clear();
            // Points, widths, picking step and first distance all return to their empty state
            // before the UI is refreshed with no store.
            _archWidthPremolarP1 = _archWidthPremolarP2 = _archWidthMolarP1 = _archWidthMolarP2 = null;
            PremolarWidth = 0; MolarWidth = 0;
            _archWidthStep = 0; _archWidthFirstDistance = 0;
            UpdateArchWidthUI(null);

            // Delete the saved measurement file
            try
            {
                string path = SecurityHelper.SecurePathCombine(_modelFolder!, ArchWidthFile);
                if (File.Exists(path))
                    File.Delete(path);
                txtStatus.Text = "تم مسح قياسات العرض العرضي وحذف ملف الحفظ";
            }
            catch (Exception ex)
            {
                txtStatus.Text = "خطأ في حذف ملف العرض العرضي: " + ex.Message;
            }
        }

        // --- تحميل قياسات العرض العرضي التلقائي ---
        private async Task LoadArchWidthMeasurementsAsync()
        {
            try
            {
                // A missing file means nothing to restore; the method returns without touching the
                // status text.
                string path = SecurityHelper.SecurePathCombine(_modelFolder!, ArchWidthFile);
                if (!File.Exists(path)) return;

                var store = await LoadArchWidthStoreAsync(path);
                // One jaw is restored: the jaw on show (the upper one when both are shown), or the
                // other jaw when the one on show has no entry. The held points then belong to that
                // jaw, so a later save writes them back under it.
                var upperData = store.Maxillary ?? (store.PremolarWidth > 0 || store.MolarWidth > 0
                    ? new JawArchWidthData { PremolarWidth = store.PremolarWidth, MolarWidth = store.MolarWidth }
                    : null);
                // Example: only the upper jaw on show and a file holding just Mandibular gives
                // upperData null, so Lower is chosen and its points are restored. A file with only
                // top-level widths yields Upper data without points, so nothing is drawn below.
                _archWidthJaw = upperData != null && (GetArchWidthTargetJaw() == JawType.Upper || store.Mandibular == null)
                    ? JawType.Upper : JawType.Lower;
                var jawData = _archWidthJaw == JawType.Upper ? upperData : store.Mandibular;
                if (jawData == null) return;

                // A pair is restored only when both its points exist; the width is taken from the
                // file inside this branch, so a widths-only entry leaves PremolarWidth unchanged.
                if (jawData.PremolarP1 != null && jawData.PremolarP2 != null)
                {
                    _archWidthPremolarP1 = new Point3D(jawData.PremolarP1[0], jawData.PremolarP1[1], jawData.PremolarP1[2]);
                    _archWidthPremolarP2 = new Point3D(jawData.PremolarP2[0], jawData.PremolarP2[1], jawData.PremolarP2[2]);
                    PremolarWidth = jawData.PremolarWidth;
                    // The restored line goes into _archWidthVisuals, so the clear button can
                    // remove it like a freshly picked one.
                    DrawArchWidthSavedLine(_archWidthPremolarP1.Value, _archWidthPremolarP2.Value, PremolarWidth, "Premolar");
                }

                if (jawData.MolarP1 != null && jawData.MolarP2 != null)
                {
                    _archWidthMolarP1 = new Point3D(jawData.MolarP1[0], jawData.MolarP1[1], jawData.MolarP1[2]);
                    _archWidthMolarP2 = new Point3D(jawData.MolarP2[0], jawData.MolarP2[1], jawData.MolarP2[2]);
                    MolarWidth = jawData.MolarWidth;
                    DrawArchWidthSavedLine(_archWidthMolarP1.Value, _archWidthMolarP2.Value, MolarWidth, "Molar");
                }

                // The whole store is passed, not just the restored jaw's entry.
                UpdateArchWidthUI(store);
                txtStatus.Text += " | تم إسترجاع بيانات العرض العرضي";
            }
            catch (Exception ex)
            {
                txtStatus.Text += " | خطأ في تحميل بيانات العرض العرضي: " + ex.Message;
            }
        }

        /// <summary>
        /// Draws two orange spheres of radius 0.6, an orange line between them and a billboard
        /// label at the midpoint showing the distance to two decimals, e.g. 35.456 shows as "35.46
        /// mm". Each item is added to the scene and to _archWidthVisuals so btnClearArchWidth_Click
        /// can remove it later.
        /// </summary>
        private void DrawArchWidthSavedLine(
            Point3D p1, Point3D p2,
            double dist,
            string label)
        {
            // Midpoint example: p1 (0, 0, 0) and p2 (10, 2, 4) put the label at (5, 1, 2).
            var mid = new Point3D((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, (p1.Z + p2.Z) / 2);
            var sphere1 = new SphereVisual3D { Center = p1, Radius = 0.6, Fill = Brushes.Orange };
            var sphere2 = new SphereVisual3D { Center = p2, Radius = 0.6, Fill = Brushes.Orange };
            var line = new LinesVisual3D { Color = Colors.Orange, Thickness = 2 };
            line.Points.Add(p1); line.Points.Add(p2);
            var label3D = new BillboardTextVisual3D
            {
                Text = $"{dist:F2} mm",
                Position = mid,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromArgb(180, 20, 20, 30)),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Padding = new Thickness(3)
            };
            _rootVisual.Children.Add(sphere1);
            _rootVisual.Children.Add(sphere2);
            _rootVisual.Children.Add(line);
            _rootVisual.Children.Add(label3D);
            FixBillboardTextMirror(label3D);
            _archWidthVisuals.Add(sphere1);
            _archWidthVisuals.Add(sphere2);
            _archWidthVisuals.Add(line);
            _archWidthVisuals.Add(label3D);
        }

        // --- حفظ / تحميل / مسح طول القوس (arch line) ---
        private void btnSaveArch_Click(object sender, RoutedEventArgs e)
        {
            // Runs through an immediately executed AsyncRelayCommand like the arch-width save;
            // errors are caught and shown in txtStatus.
            new AsyncRelayCommand(async () =>
            {
                try
                {
                    // With no points in either jaw the file is deleted rather than written with
                    // two empty lists, and the method returns early.
                    string path = SecurityHelper.SecurePathCombine(_modelFolder!, ArchMeasurementsFile);

                    // إذا لم توجد أي نقاط لطول القوس، قم بحذف الملف المحفوظ مسبقاً
                    if (_upperArchPoints.Count == 0 && _lowerArchPoints.Count == 0)
                    {
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }

                        txtStatus.Text = "تم مسح ملف القوس السني بنجاح";
                        return;
                    }

                    // Each point is stored as an [X, Y, Z] array; both jaws are written even when
                    // one list is empty.
                    var data = new ArchData
                    {
                        UpperArch = _upperArchPoints.Select(p => new[] { p.X, p.Y, p.Z }).ToList(),
                        LowerArch = _lowerArchPoints.Select(p => new[] { p.X, p.Y, p.Z }).ToList()
                    };

                    string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                    await File.WriteAllTextAsync(path, json);
                    txtStatus.Text = "تم حفظ خطوط القوس السني بنجاح في مجلد المريض";
                }
                catch (Exception ex)
                {
                    txtStatus.Text = "خطأ في حفظ القوس السني: " + ex.Message;
                }
            }).Execute(null);
        }

        /// <summary>
        /// Point and visual lists are emptied before RebuildArchVisuals runs from the now-empty
        /// points; the file is then deleted at once, without waiting for a save.
        /// </summary>
        private void btnClearArch_Click(object sender, RoutedEventArgs e)
        {
            _upperArchPoints.Clear();
            _lowerArchPoints.Clear();
            _upperArchVisuals.Clear();
            _lowerArchVisuals.Clear();
            RebuildArchVisuals();
            UpdateArchLengthUI();

            // Immediately delete arch measurement from file
            try
            {
                string path = SecurityHelper.SecurePathCombine(_modelFolder!, ArchMeasurementsFile);
                if (File.Exists(path))
                    File.Delete(path);
                txtStatus.Text = "تم مسح خطوط القوس السني بحذف الملف المحفوظ بالكامل";
            }
            catch (Exception ex)
            {
                txtStatus.Text = "خطأ في حذف ملف القوس السني: " + ex.Message;
            }
        }

        /// <summary>
        /// Replaces the held arch points with the file's contents and redraws them; each entry is
        /// read by index 0 to 2 as X, Y, Z.
        /// </summary>
        private async Task LoadArchMeasurementsAsync()
        {
            try
            {
                string path = SecurityHelper.SecurePathCombine(_modelFolder!, ArchMeasurementsFile);
                if (!File.Exists(path)) return;

                string json = await File.ReadAllTextAsync(path);
                var data = JsonSerializer.Deserialize<ArchData>(json);
                if (data == null) return;

                // The lists are cleared only after a file was found and parsed to a non-null
                // object, so a missing file leaves the current points as they are.
                _upperArchPoints.Clear();
                _lowerArchPoints.Clear();
                _upperArchVisuals.Clear();
                _lowerArchVisuals.Clear();

                // A null list in the file leaves that jaw with no points.
                if (data.UpperArch != null)
                    foreach (var p in data.UpperArch)
                        _upperArchPoints.Add(new Point3D(p[0], p[1], p[2]));

                if (data.LowerArch != null)
                    foreach (var p in data.LowerArch)
                        _lowerArchPoints.Add(new Point3D(p[0], p[1], p[2]));

                RebuildArchVisuals();
                UpdateArchLengthUI();

                txtStatus.Text += $" | تم إسترجاع بيانات طول القوس";
            }
            catch (Exception ex)
            {
                txtStatus.Text += " | خطأ في تحميل بيانات طول القوس: " + ex.Message;
            }
        }

        // --- تحميل جميع القياسات المحفوظة من الملف ---
        private async Task LoadMeasurementsAsync()
        {
            // Entries are appended to _savedMeasurements and the visual lists rather than
            // replacing what is already held.
            try
            {
                string path = SecurityHelper.SecurePathCombine(_modelFolder!, MeasurementsFile);
                if (!File.Exists(path)) return;

                string json = await File.ReadAllTextAsync(path);
                var list = JsonSerializer.Deserialize<List<MeasurementData>>(json);
                if (list == null) return;

                foreach (var m in list)
                {
                    var p1 = new Point3D(m.P1[0], m.P1[1], m.P1[2]);
                    var p2 = new Point3D(m.P2[0], m.P2[1], m.P2[2]);
                    double dist = m.Distance;
                    var mid = new Point3D((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, (p1.Z + p2.Z) / 2);

                    // Find the nearest tooth only if it is missing in the saved JSON
                    if (string.IsNullOrEmpty(m.ToothId))
                    {
                        // The tooth id found here is set on the in-memory entry, so a later save
                        // of _savedMeasurements would carry it; it may be "" when no visible label
                        // is close enough.
                        m.ToothId = FindNearestToothId(mid);
                    }

                    // Yellow spheres of radius 0.5 and a cyan line set these apart from the orange
                    // arch-width visuals.
                    var sphere1 = new SphereVisual3D { Center = p1, Radius = 0.5, Fill = Brushes.Yellow };
                    var sphere2 = new SphereVisual3D { Center = p2, Radius = 0.5, Fill = Brushes.Yellow };
                    var line = new LinesVisual3D { Color = Colors.Cyan, Thickness = 2 };
                    line.Points.Add(p1);
                    line.Points.Add(p2);

                    var label3D = new BillboardTextVisual3D
                    {
                        Text = $"{dist:F2} mm",
                        Position = mid,
                        Foreground = Brushes.White,
                        Background = new SolidColorBrush(Color.FromArgb(180, 20, 20, 30)),
                        FontSize = 14,
                        FontWeight = FontWeights.Bold,
                        Padding = new Thickness(3)
                    };

                    // The four visuals are added in the order sphere, sphere, line, label, so
                    // entry i owns indices i*4 to i*4+3 in _measurementVisuals; the delete button
                    // depends on this layout, and one tooth id is added per entry to keep
                    // _measurementGroupToothIds aligned.
                    _rootVisual.Children.Add(sphere1);
                    _rootVisual.Children.Add(sphere2);
                    _rootVisual.Children.Add(line);
                    _rootVisual.Children.Add(label3D);
                    FixBillboardTextMirror(label3D);
                    _measurementVisuals.Add(sphere1);
                    _measurementVisuals.Add(sphere2);
                    _measurementVisuals.Add(line);
                    _measurementVisuals.Add(label3D);
                    _measurementGroupToothIds.Add(m.ToothId);

                    _savedMeasurements.Add(m);
                }

                UpdateMeasurementListUI();
                txtStatus.Text += $" | تم تحميل {list.Count} قياس محفوظ";
            }
            catch (Exception ex)
            {
                txtStatus.Text += " | خطأ في تحميل القياسات المحفوظة: " + ex.Message;
            }
        }

        /// <summary>
        /// Rebuilds the whole list panel from _savedMeasurements on each call, and shows the
        /// results overlay while hiding the button that opens it.
        /// </summary>
        private void UpdateMeasurementListUI()
        {
            if (pnlMeasurementsList == null) return;

            // Show the measurement results overlay
            if (borderMeasurementResults != null && btnShowMeasurements != null)
            {
                borderMeasurementResults.Visibility = Visibility.Visible;
                btnShowMeasurements.Visibility = Visibility.Collapsed;
            }

            pnlMeasurementsList.Children.Clear();

            // Group measurements based on dental arch side & jaw direction
            var upperMeasurements = _savedMeasurements.Where(m => !string.IsNullOrEmpty(m.ToothId) && m.ToothId.Contains("U")).ToList();
            // An id containing "U" is upper even if it also has "L"; one with "L" and no "U" is
            // lower; empty or null ids fall into neither group.
            var lowerMeasurements = _savedMeasurements.Where(m => !string.IsNullOrEmpty(m.ToothId) && !m.ToothId.Contains("U") && m.ToothId.Contains("L")).ToList();
            // Everything left over, including entries with empty tooth ids, goes to the third
            // group.
            var otherMeasurements = _savedMeasurements.Except(upperMeasurements).Except(lowerMeasurements).ToList();

            void AddHeader(string text)
            {
                pnlMeasurementsList.Children.Add(new TextBlock
                {
                    Text = text,
                    Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 5, 0, 5)
                });
            }

            // Adds a single-column row with a grey top rule and the group sum to two decimals,
            // e.g. 7.1 + 6.85 shows "Total: 13.95 mm".
            void AddTotal(double sum)
            {
                var totalGrid = new Grid { Margin = new Thickness(0, 0, 0, 10) };
                totalGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var totalText = new TextBlock
                {
                    Text = $"Total: {sum:F2} mm",
                    Foreground = Brushes.LightGreen,
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 2, 0, 0)
                };

                var border = new Border
                {
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(0, 2, 0, 0),
                    Child = totalText
                };

                Grid.SetColumn(border, 0);
                totalGrid.Children.Add(border);

                pnlMeasurementsList.Children.Add(totalGrid);
            }

            void AddRow(MeasurementData m)
            {
                var gridRow = new Grid { Margin = new Thickness(0, 0, 0, 5) };
                gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                gridRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                // An entry with no tooth id is listed as "?".
                string expanded = string.IsNullOrEmpty(m.ToothId) ? "?" : GetExpandedToothName(m.ToothId);
                var lbl = new TextBlock
                {
                    Text = $"{expanded}: {m.Distance:F2} mm",
                    Foreground = Brushes.White,
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 6, 0)
                };

                var btnDel = new Button
                {
                    Content = "✕",
                    Width = 20, Height = 20,
                    Padding = new Thickness(0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = Brushes.Gray,
                    Cursor = Cursors.Hand,
                    ToolTip = "حذف القياس"
                };
                // The delete button removes the list entry together with its four visuals (two
                // spheres, line, label at i*4, as undo assumes) and its tooth id, so the
                // parallel lists stay in step.
                btnDel.Click += (s, _) =>
                {
                    // Example: deleting entry 2 removes visuals 11, 10, 9 and 8 in that order;
                    // counting down keeps lower indices valid while removing, and Math.Min caps
                    // the start if fewer visuals remain.
                    int i = _savedMeasurements.IndexOf(m);
                    for (int j = Math.Min(i * 4 + 3, _measurementVisuals.Count - 1); j >= i * 4; j--)
                    {
                        _rootVisual.Children.Remove(_measurementVisuals[j]);
                        _measurementVisuals.RemoveAt(j);
                    }
                    if (i < _measurementGroupToothIds.Count) _measurementGroupToothIds.RemoveAt(i);
                    _savedMeasurements.RemoveAt(i);
                    // The panel is rebuilt so group membership and totals reflect the removal.
                    UpdateMeasurementListUI();
                };

                Grid.SetColumn(lbl, 0);
                Grid.SetColumn(btnDel, 1);
                gridRow.Children.Add(lbl);
                gridRow.Children.Add(btnDel);

                pnlMeasurementsList.Children.Add(gridRow);
            }

            // 1. Upper teeth group
            if (upperMeasurements.Count > 0)
            {
                AddHeader("upper teeth width");
                foreach (var m in upperMeasurements) AddRow(m);
                // Only the upper and lower groups get a total; the third group below has none.
                AddTotal(upperMeasurements.Sum(m => m.Distance));
            }

            // 2. Lower teeth group
            if (lowerMeasurements.Count > 0)
            {
                AddHeader("lower teeth width");
                foreach (var m in lowerMeasurements) AddRow(m);
                AddTotal(lowerMeasurements.Sum(m => m.Distance));
            }

            // 3. Other uncategorized measurements (e.g. legacy data or points outside arches)
            if (otherMeasurements.Count > 0)
            {
                AddHeader("other teeth width");
                foreach (var m in otherMeasurements) AddRow(m);
            }
        }

        // Finds the nearest visible tooth label to the given point
        private string FindNearestToothId(Point3D point)
        {
            // Scans every entry in _manualToothLabels, skipping labels of hidden jaws: keys
            // containing "U" count as upper, all others as lower. Squared distances are compared,
            // so no square root is taken.
            string bestToothId = "";
            double minDist = double.MaxValue;

            bool isUpperVisible = _jawVisible[JawType.Upper];
            bool isLowerVisible = _jawVisible[JawType.Lower];

            foreach (var kvp in _manualToothLabels)
            {
                bool isUpper = kvp.Key.Contains("U");

                if (!isUpperVisible && isUpper) continue;
                if (!isLowerVisible && !isUpper) continue;

                double dx = kvp.Value.X - point.X;
                double dy = kvp.Value.Y - point.Y;
                double dz = kvp.Value.Z - point.Z;
                // Squared Euclidean distance to the label anchor point
                double distanceSq = dx * dx + dy * dy + dz * dz;

                // Strict less-than keeps the first of equally near labels in dictionary
                // enumeration order.
                if (distanceSq < minDist)
                {
                    minDist = distanceSq;
                    bestToothId = kvp.Key;
                }
            }

            // Ignore labels that are too far away
            if (minDist > 100.0 * 100.0)
            {
                return "";
            }

            return bestToothId;
        }

        // Helper to parse and expand teeth into human-meaningful anatomical names
        private string GetExpandedToothName(string toothId)
        {
            // Splits the id into leading digits and the rest, e.g. "6UR" gives "6" and "UR" and
            // returns "1st molar UR". Ids shorter than two characters, without leading digits, or
            // with nothing after the digits come back unchanged.
            if (string.IsNullOrEmpty(toothId) || toothId.Length < 2) return toothId;
            string numStr = new string(toothId.TakeWhile(char.IsDigit).ToArray());
            string suffix = new string(toothId.SkipWhile(char.IsDigit).ToArray());

            if (string.IsNullOrEmpty(numStr) || string.IsNullOrEmpty(suffix)) return toothId;

            string typeName = "tooth";
            // A number outside 1 to 8 keeps the generic name, e.g. "12UL" gives "tooth UL".
            if (int.TryParse(numStr, out int toothNumber))
            {
                switch (toothNumber)
                {
                    case 1: typeName = "central incisor"; break;
                    case 2: typeName = "lateral incisor"; break;
                    case 3: typeName = "canine"; break;
                    case 4: typeName = "1st premolar"; break;
                    case 5: typeName = "2nd premolar"; break;
                    case 6: typeName = "1st molar"; break;
                    case 7: typeName = "2nd molar"; break;
                    case 8: typeName = "3rd molar"; break;
                }
            }
            return $"{typeName} {suffix}";
        }
    }
}
