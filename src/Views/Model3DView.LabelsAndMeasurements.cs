/*
 * Places, saves and removes tooth-number labels on the 3D model, and takes three kinds of
 * click-based measurements: two-point tooth distances, arch-length polylines and premolar/molar
 * arch widths. Viewport clicks reach ProcessToothLabelClick or ProcessMeasurementClick, which
 * hit-test the mesh and pass the 3D point to the handler for the active mode. Tooth labels live in
 * two dictionaries keyed by tooth id, _manualToothLabels for positions and _toothBillboardLabels
 * for visuals, and each method that changes one also updates the other. Measurement and arch
 * visuals are tracked in lists so the clear handlers can take them back out of _rootVisual. Labels
 * and measurements are stored as indented JSON in _modelFolder; saving an empty set deletes the
 * file instead of writing one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CommunityToolkit.Mvvm.Input;
using HelixToolkit.Wpf;
using Microsoft.Win32;
using TorriBex.Helpers;
using TorriBex.Models;
using TorriBex.Services;

namespace TorriBex.Views;

public partial class Model3DView : System.Windows.Controls.UserControl
{
	/// <summary>
	/// Keys are a digit 1–6 followed by a quadrant code (UR, UL, LR or LL), the format
	/// AutoAdvanceToothLabel builds its next key from. A new dictionary is built on every call, so
	/// it always holds the current button fields.
	/// </summary>
	private Dictionary<string, Button> GetAllToothButtons()
	{
		return new Dictionary<string, Button>
		{
			{ "1UR", btnUR1 },
			{ "2UR", btnUR2 },
			{ "3UR", btnUR3 },
			{ "4UR", btnUR4 },
			{ "5UR", btnUR5 },
			{ "6UR", btnUR6 },
			{ "1UL", btnUL1 },
			{ "2UL", btnUL2 },
			{ "3UL", btnUL3 },
			{ "4UL", btnUL4 },
			{ "5UL", btnUL5 },
			{ "6UL", btnUL6 },
			{ "1LR", btnLR1 },
			{ "2LR", btnLR2 },
			{ "3LR", btnLR3 },
			{ "4LR", btnLR4 },
			{ "5LR", btnLR5 },
			{ "6LR", btnLR6 },
			{ "1LL", btnLL1 },
			{ "2LL", btnLL2 },
			{ "3LL", btnLL3 },
			{ "4LL", btnLL4 },
			{ "5LL", btnLL5 },
			{ "6LL", btnLL6 }
		};
	}

	/// <summary>
	/// Does nothing unless tooth-label mode is on and a label is active. The hit test stops at the
	/// first mesh hit, and that point becomes the label's surface position.
	/// </summary>
	private void ProcessToothLabelClick(Point screenPos)
	{
		if (!_isToothLabelMode || string.IsNullOrEmpty(_activeToothLabel))
		{
			return;
		}
		Point3D? hitPoint = null;
		HitTestResultCallback resultCallback = delegate(HitTestResult result)
		{
			if (result is RayMeshGeometry3DHitTestResult rayMeshGeometry3DHitTestResult)
			{
				hitPoint = rayMeshGeometry3DHitTestResult.PointHit;
				return HitTestResultBehavior.Stop;
			}
			return HitTestResultBehavior.Continue;
		};
		VisualTreeHelper.HitTest(viewPort, null, resultCallback, new PointHitTestParameters(screenPos));
		// When the click misses every mesh, the label is placed at the click's offset from the
		// viewport centre, with Y flipped and Z set to 0. For example, a click at (500, 200) in an
		// 800×600 viewport gives (100, 100, 0).
		if (!hitPoint.HasValue)
		{
			hitPoint = new Point3D(screenPos.X - viewPort.ActualWidth / 2.0, -(screenPos.Y - viewPort.ActualHeight / 2.0), 0.0);
		}
		PlaceToothLabel(_activeToothLabel, hitPoint.Value);
		SyncToothLabelsVisibility();
		txtStatus.Text = "تم وضع تسمية " + _activeToothLabel + " بنجاح";
		// Runs last, after the status line is set, because it may select the next tooth or append
		// a completion note to that status.
		AutoAdvanceToothLabel();
	}

	/// <summary>
	/// Advances by _autoAdvanceDirection within the same quadrant. For example, "3UR" with a
	/// direction of 1 becomes "4UR", and btnUR4 is clicked through btnTooth_Click. Ids shorter than
	/// 3 characters, or with a first character that is not a digit, are ignored.
	/// </summary>
	private void AutoAdvanceToothLabel()
	{
		if (string.IsNullOrEmpty(_activeToothLabel) || _activeToothLabel.Length < 3)
		{
			return;
		}
		string digit = _activeToothLabel.Substring(0, 1);
		string quadrant = _activeToothLabel.Substring(1);
		if (int.TryParse(digit, out var toothNumber))
		{
			int nextNumber = toothNumber + _autoAdvanceDirection;
			if (nextNumber >= 1 && nextNumber <= 6)
			{
				string key = $"{nextNumber}{quadrant}";
				if (GetAllToothButtons().TryGetValue(key, out var nextButton))
				{
					btnTooth_Click(nextButton, new RoutedEventArgs());
					return;
				}
			}
			else
			{
				_activeToothLabel = null;
				foreach (KeyValuePair<string, Button> item in GetAllToothButtons())
				{
					item.Value.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));
				}
				txtStatus.Text += " — اكتمل الترقيم للربع الحالي.";
			}
		}
	}

	/// <summary>
	/// Reads the saved id-to-coordinates map and places each label through PlaceToothLabel. Labels
	/// already in the scene but absent from the file are kept. Read or parse errors are appended to
	/// the status line, not thrown.
	/// </summary>
	private async Task LoadToothLabelsAsync()
	{
		try
		{
			string path = SecurityHelper.SecurePathCombine(_modelFolder, ToothLabelsFile);
			if (File.Exists(path))
			{
				Dictionary<string, ToothLabelData> dictionary = JsonSerializer.Deserialize<Dictionary<string, ToothLabelData>>(await File.ReadAllTextAsync(path));
				if (dictionary != null)
				{
					foreach (KeyValuePair<string, ToothLabelData> item in dictionary)
					{
						ToothLabelData value = item.Value;
						PlaceToothLabel(item.Key, new Point3D(value.X, value.Y, value.Z));
					}
					SyncToothLabelsVisibility();
					txtStatus.Text += $" | تم تحميل {dictionary.Count} تسمية محفوظات";
				}
			}
		}
		catch (Exception ex)
		{
			txtStatus.Text += " | خطأ في تحميل تسميات الأسنان: " + ex.Message;
		}
		// Runs whether or not loading succeeded, so the warning shows whenever no labels exist
		// afterwards.
		lblToothLabelsWarning.Visibility = _manualToothLabels.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
	}

	private static void FixBillboardTextMirror(BillboardTextVisual3D billboard)
	{
	}

	/// <summary>
	/// Moves a surface point toward the camera along the camera-to-point ray by
	/// ToothLabelSurfaceNudge, so the label sits in front of the mesh. For example, with the camera
	/// at (0,0,100), a hit at (0,0,0) and a nudge of n, the result is (0,0,n).
	/// </summary>
	private Point3D NudgeToothLabelOffSurface(Point3D hitOnSurface)
	{
		ProjectionCamera camera = viewPort?.Camera;
		if (camera == null)
		{
			return hitOnSurface;
		}
		Vector3D vector = hitOnSurface - camera.Position;
		double length = vector.Length;
		// Normalizing a near-zero vector would divide by its length, so a point at the camera
		// position is returned unchanged.
		if (length < 1E-09)
		{
			return hitOnSurface;
		}
		vector.Normalize();
		return hitOnSurface - vector * ToothLabelSurfaceNudge;
	}

	/// <summary>
	/// The raw surface point is stored in _manualToothLabels, and that is what gets saved; only the
	/// billboard gets the nudged point. Reloaded labels are therefore nudged again from whatever
	/// camera position exists at load time.
	/// </summary>
	private void PlaceToothLabel(string toothId, Point3D worldPosition)
	{
		if (string.IsNullOrEmpty(toothId))
		{
			return;
		}
		_manualToothLabels[toothId] = worldPosition;
		Point3D point = NudgeToothLabelOffSurface(worldPosition);
		// An existing label for the id is only moved, so placing the same tooth twice never
		// creates a duplicate visual.
		if (_toothBillboardLabels.TryGetValue(toothId, out var value))
		{
			value.Position = point;
			return;
		}
		// Ids ending in UR or UL are drawn in pink, all other ids in blue.
		System.Windows.Media.Color color = (toothId.EndsWith("UR") || toothId.EndsWith("UL")) ? System.Windows.Media.Color.FromRgb(244, 114, 182) : System.Windows.Media.Color.FromRgb(56, 189, 248);
		BillboardTextVisual3D billboardTextVisual3D = new BillboardTextVisual3D
		{
			DepthOffset = ToothLabelBillboardDepthOffset,
			Text = toothId,
			Position = point,
			Foreground = new SolidColorBrush(color),
			Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(200, 15, 25, 35)),
			FontSize = 18.0,
			FontWeight = FontWeights.Bold,
			Padding = new Thickness(4.0, 2.0, 4.0, 2.0),
			HeightFactor = 1.0
		};
		_rootVisual.Children.Add(billboardTextVisual3D);
		FixBillboardTextMirror(billboardTextVisual3D);
		_toothBillboardLabels[toothId] = billboardTextVisual3D;
	}

	/// <summary>
	/// Removes only the billboards still in the scene, then empties both dictionaries. The saved
	/// file is left untouched.
	/// </summary>
	private void ClearAllToothLabels()
	{
		foreach (BillboardTextVisual3D value in _toothBillboardLabels.Values)
		{
			if (_rootVisual.Children.Contains(value))
			{
				_rootVisual.Children.Remove(value);
			}
		}
		_toothBillboardLabels.Clear();
		_manualToothLabels.Clear();
		txtStatus.Text = "تم مسح جميع تسميات الأسنان";
	}

	/// <summary>
	/// The stored position is removed only when a billboard exists for the id.
	/// </summary>
	private void RemoveToothLabel(string toothId)
	{
		if (_toothBillboardLabels.TryGetValue(toothId, out var value))
		{
			_rootVisual.Children.Remove(value);
			_toothBillboardLabels.Remove(toothId);
			_manualToothLabels.Remove(toothId);
		}
	}

	/// <summary>
	/// After clearing the scene, this also deletes the saved file. The status message mentions the
	/// file only when one existed, and the warning is shown in every case that gets this far.
	/// </summary>
	private void btnClearToothLabels_Click(object sender, RoutedEventArgs e)
	{
		if (_toothBillboardLabels.Count == 0)
		{
			txtStatus.Text = "لا توجد تسميات لمسحها";
			return;
		}
		ClearAllToothLabels();
		try
		{
			string path = SecurityHelper.SecurePathCombine(_modelFolder, ToothLabelsFile);
			if (File.Exists(path))
			{
				File.Delete(path);
				txtStatus.Text = "تم مسح جميع التسميات وحذف الملف المحفوظ";
			}
		}
		catch (Exception ex)
		{
			txtStatus.Text = "خطأ في حذف الملف: " + ex.Message;
		}
		lblToothLabelsWarning.Visibility = System.Windows.Visibility.Visible;
	}

	private void btnSaveToothLabels_Click(object sender, RoutedEventArgs e)
	{
		// The save work is wrapped in an AsyncRelayCommand and executed at once, so the click
		// handler returns before the file write finishes.
		new AsyncRelayCommand(async () =>
		{
			try
			{
				string path = SecurityHelper.SecurePathCombine(_modelFolder, ToothLabelsFile);
				if (_manualToothLabels.Count == 0)
				{
					if (File.Exists(path))
					{
						File.Delete(path);
					}
					txtStatus.Text = "تم مسح ملف تسميات الأسنان بنجاح";
					lblToothLabelsWarning.Visibility = System.Windows.Visibility.Visible;
				}
				else
				{
					// Point3D values are copied into ToothLabelData X/Y/Z objects, the same shape
					// LoadToothLabelsAsync reads back.
					string json = JsonSerializer.Serialize(_manualToothLabels.ToDictionary(kvp => kvp.Key, kvp => new ToothLabelData
					{
						X = kvp.Value.X,
						Y = kvp.Value.Y,
						Z = kvp.Value.Z
					}), new JsonSerializerOptions
					{
						WriteIndented = true
					});
					await File.WriteAllTextAsync(path, json);
					txtStatus.Text = $"تم حفظ {_manualToothLabels.Count} تسمية بنجاح في مجلد المريض";
					lblToothLabelsWarning.Visibility = System.Windows.Visibility.Collapsed;
				}
			}
			catch (Exception ex)
			{
				txtStatus.Text = "خطأ في الحفظ: " + ex.Message;
			}
		}).Execute(null);
	}

	/// <summary>
	/// Unlike tooth-label clicks, a click that misses the mesh is ignored here. If more than one
	/// mode flag is set, the checks run in order: mesiodistal first, then arch length, then arch
	/// width.
	/// </summary>
	private void ProcessMeasurementClick(Point screenPos)
	{
		if (!_isMesiodistalActive && !_isArchLengthActive && !_isArchWidthActive)
		{
			return;
		}
		Point3D? hitPoint = null;
		HitTestResultCallback resultCallback = delegate(HitTestResult result)
		{
			if (result is RayMeshGeometry3DHitTestResult rayMeshGeometry3DHitTestResult)
			{
				hitPoint = rayMeshGeometry3DHitTestResult.PointHit;
				return HitTestResultBehavior.Stop;
			}
			return HitTestResultBehavior.Continue;
		};
		VisualTreeHelper.HitTest(viewPort, null, resultCallback, new PointHitTestParameters(screenPos));
		if (hitPoint.HasValue)
		{
			if (_isMesiodistalActive)
			{
				AddMeasurementPoint(hitPoint.Value);
			}
			else if (_isArchLengthActive)
			{
				AddArchLengthPoint(hitPoint.Value);
			}
			else if (_isArchWidthActive)
			{
				AddArchWidthPoint(hitPoint.Value);
			}
		}
	}

	/// <summary>
	/// Each click adds a yellow sphere. The second click completes the measurement with a line and
	/// a distance label at the midpoint. For example, p1 (0,0,0) and p2 (3,4,0) give "5.00 mm" at
	/// (1.5,2,0).
	/// </summary>
	private void AddMeasurementPoint(Point3D point)
	{
		_tempMeasurePoints.Add(point);
		SphereVisual3D sphereVisual3D = new SphereVisual3D
		{
			Center = point,
			Radius = 0.5,
			Fill = System.Windows.Media.Brushes.Yellow
		};
		_rootVisual.Children.Add(sphereVisual3D);
		_measurementVisuals.Add(sphereVisual3D);
		if (_tempMeasurePoints.Count == 2)
		{
			Point3D p1 = _tempMeasurePoints[0];
			Point3D p2 = _tempMeasurePoints[1];
			double distance = p1.DistanceTo(p2);
			Point3D mid = new Point3D((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0, (p1.Z + p2.Z) / 2.0);
			string toothId = _activeToothLabel;
			// The tooth id comes from the active label if there is one, otherwise from the tooth
			// nearest the midpoint, otherwise from a running number (two saved measurements give
			// "3").
			if (string.IsNullOrEmpty(toothId))
			{
				toothId = FindNearestToothId(mid);
			}
			if (string.IsNullOrEmpty(toothId))
			{
				toothId = (_savedMeasurements.Count + 1).ToString();
			}
			LinesVisual3D linesVisual3D = new LinesVisual3D
			{
				Color = System.Windows.Media.Colors.Cyan,
				Thickness = 2.0,
				Points = { p1, p2 }
			};
			_rootVisual.Children.Add(linesVisual3D);
			_measurementVisuals.Add(linesVisual3D);
			BillboardTextVisual3D billboardTextVisual3D = new BillboardTextVisual3D
			{
				Text = $"{distance:F2} mm",
				Position = mid,
				Foreground = System.Windows.Media.Brushes.White,
				Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 20, 20, 30)),
				FontSize = 14.0,
				FontWeight = FontWeights.Bold,
				Padding = new Thickness(3.0)
			};
			_rootVisual.Children.Add(billboardTextVisual3D);
			FixBillboardTextMirror(billboardTextVisual3D);
			_measurementVisuals.Add(billboardTextVisual3D);
			// _measurementGroupToothIds gets exactly one entry per saved measurement, keeping it
			// in step with _savedMeasurements.
			_measurementGroupToothIds.Add(toothId);
			_savedMeasurements.Add(new MeasurementData
			{
				ToothId = toothId,
				P1 = new double[3] { p1.X, p1.Y, p1.Z },
				P2 = new double[3] { p2.X, p2.Y, p2.Z },
				Distance = distance
			});
			UpdateMeasurementListUI();
			txtStatus.Text = $"القياس ({GetExpandedToothName(toothId)}): {distance:F2} mm. تم الإضافة للقائمة.";
			// Clearing the pending points starts a new pair with the next click.
			_tempMeasurePoints.Clear();
		}
		else
		{
			txtStatus.Text = "تم تحديد النقطة الأولى. انقر لتحديد النقطة الثانية.";
		}
	}

	private void btnShowMeasurements_Click(object sender, RoutedEventArgs e)
	{
		borderMeasurementResults.Visibility = System.Windows.Visibility.Visible;
		btnShowMeasurements.Visibility = System.Windows.Visibility.Collapsed;
	}

	/// <summary>
	/// Works like the tooth-label save. An empty list deletes the file and hides both the panel and
	/// the show button. A non-empty save collapses the panel but leaves the show button visible.
	/// </summary>
	private void btnSaveMeasurements_Click(object sender, RoutedEventArgs e)
	{
		new AsyncRelayCommand(async () =>
		{
			try
			{
				string path = SecurityHelper.SecurePathCombine(_modelFolder, MeasurementsFile);
				if (_savedMeasurements.Count == 0)
				{
					if (File.Exists(path))
					{
						File.Delete(path);
					}
					txtStatus.Text = "تم مسح ملف القياسات بنجاح";
					borderMeasurementResults.Visibility = System.Windows.Visibility.Collapsed;
					btnShowMeasurements.Visibility = System.Windows.Visibility.Collapsed;
				}
				else
				{
					string json = JsonSerializer.Serialize(_savedMeasurements, new JsonSerializerOptions
					{
						WriteIndented = true
					});
					await File.WriteAllTextAsync(path, json);
					txtStatus.Text = $"تم حفظ {_savedMeasurements.Count} قياس بنجاح في مجلد المريض";
					borderMeasurementResults.Visibility = System.Windows.Visibility.Collapsed;
					btnShowMeasurements.Visibility = System.Windows.Visibility.Visible;
				}
			}
			catch (Exception ex)
			{
				txtStatus.Text = "خطأ في الحفظ: " + ex.Message;
			}
		}).Execute(null);
	}

	/// <summary>
	/// Also drops a half-finished pair in _tempMeasurePoints, then deletes the saved file.
	/// Arch-length and arch-width visuals are not touched.
	/// </summary>
	private void btnClearMeasurements_Click(object sender, RoutedEventArgs e)
	{
		foreach (Visual3D measurementVisual in _measurementVisuals)
		{
			_rootVisual.Children.Remove(measurementVisual);
		}
		_measurementVisuals.Clear();
		_savedMeasurements.Clear();
		_measurementGroupToothIds.Clear();
		_tempMeasurePoints.Clear();
		UpdateMeasurementListUI();
		try
		{
			string path = SecurityHelper.SecurePathCombine(_modelFolder, MeasurementsFile);
			if (File.Exists(path))
			{
				File.Delete(path);
			}
			txtStatus.Text = "تم مسح القياسات وحذف ملف الحفظ";
		}
		catch (Exception ex)
		{
			txtStatus.Text = "خطأ في حذف ملف القياسات: " + ex.Message;
		}
	}

	/// <summary>
	/// Exactly one jaw must be visible, and it decides which arch receives the point. When both or
	/// neither jaw is visible, the point is rejected.
	/// </summary>
	private void AddArchLengthPoint(Point3D point)
	{
		bool upperVisible = _jawVisible[JawType.Upper];
		bool lowerVisible = _jawVisible[JawType.Lower];
		if (upperVisible && !lowerVisible)
		{
			_upperArchPoints.Add(point);
		}
		else if (lowerVisible && !upperVisible)
		{
			_lowerArchPoints.Add(point);
		}
		else
		{
			txtStatus.Text = "يرجى اختيار فك واحد فقط (Upper أو Lower) لرسم القوس";
			return;
		}
		RebuildArchVisuals();
		UpdateArchLengthUI();
		txtStatus.Text = "تم إضافة نقطة للقوس " + (upperVisible ? "العلوي" : "السفلي");
	}

	/// <summary>
	/// Removes every arch visual and redraws both arches from their point lists, so the scene
	/// always matches _upperArchPoints and _lowerArchPoints.
	/// </summary>
	private void RebuildArchVisuals()
	{
		foreach (Visual3D archVisual in _archVisuals)
		{
			if (_rootVisual.Children.Contains(archVisual))
			{
				_rootVisual.Children.Remove(archVisual);
			}
		}
		_archVisuals.Clear();
		_upperArchVisuals.Clear();
		_lowerArchVisuals.Clear();
		DrawArch(_upperArchPoints, System.Windows.Media.Colors.LightGreen, _upperArchVisuals);
		DrawArch(_lowerArchPoints, System.Windows.Media.Colors.Orange, _lowerArchVisuals);
	}

	/// <summary>
	/// Every sphere and line is tracked in _archVisuals and the per-jaw list. They are only added
	/// to the scene while btnToggleArchVisibility is checked.
	/// </summary>
	private void DrawArch(List<Point3D> pts, System.Windows.Media.Color color, List<Visual3D> targetList)
	{
		foreach (Point3D pt in pts)
		{
			SphereVisual3D sphereVisual3D = new SphereVisual3D
			{
				Center = pt,
				Radius = 0.6,
				Fill = new SolidColorBrush(color)
			};
			_archVisuals.Add(sphereVisual3D);
			targetList.Add(sphereVisual3D);
			if (btnToggleArchVisibility.IsChecked == true)
			{
				_rootVisual.Children.Add(sphereVisual3D);
			}
		}
		// With one point or none, only spheres are drawn.
		if (pts.Count <= 1)
		{
			return;
		}
		LinesVisual3D linesVisual3D = new LinesVisual3D
		{
			Color = color,
			Thickness = 3.0
		};
		// LinesVisual3D draws separate segments from consecutive pairs of points, so each inner
		// point is added twice: a,b then b,c.
		for (int i = 0; i < pts.Count - 1; i++)
		{
			linesVisual3D.Points.Add(pts[i]);
			linesVisual3D.Points.Add(pts[i + 1]);
		}
		_archVisuals.Add(linesVisual3D);
		targetList.Add(linesVisual3D);
		if (btnToggleArchVisibility.IsChecked == true)
		{
			_rootVisual.Children.Add(linesVisual3D);
		}
	}

	/// <summary>
	/// Each arch is an open polyline whose length is the sum of consecutive distances. For example,
	/// (0,0,0), (3,4,0), (3,10,0) gives 5 + 6 = 11.00 mm; fewer than two points gives 0.
	/// </summary>
	private void UpdateArchLengthUI()
	{
		double upperLength = 0.0;
		for (int i = 0; i < _upperArchPoints.Count - 1; i++)
		{
			upperLength += _upperArchPoints[i].DistanceTo(_upperArchPoints[i + 1]);
		}
		double lowerLength = 0.0;
		for (int j = 0; j < _lowerArchPoints.Count - 1; j++)
		{
			lowerLength += _lowerArchPoints[j].DistanceTo(_lowerArchPoints[j + 1]);
		}
		if (txtUpperArchLength != null)
		{
			txtUpperArchLength.Text = $"Upper Arch: {upperLength:F2} mm";
		}
		if (txtLowerArchLength != null)
		{
			txtLowerArchLength.Text = $"Lower Arch: {lowerLength:F2} mm";
		}
	}

	/// <summary>
	/// Unlike arch length, this is blocked only when both jaws are visible. Two point pairs are
	/// taken, and _archWidthStep tells whether the current pair is the first or the second.
	/// </summary>
	private void AddArchWidthPoint(Point3D point)
	{
		bool upperVisible = _jawVisible[JawType.Upper];
		bool lowerVisible = _jawVisible[JawType.Lower];
		if (upperVisible && lowerVisible)
		{
			txtStatus.Text = "يرجى اختيار فك واحد فقط (Upper أو Lower) لقياس عرض القوس";
			return;
		}
		_archWidthJaw = GetArchWidthTargetJaw();
		_archWidthTempPoints.Add(point);
		SphereVisual3D sphereVisual3D = new SphereVisual3D
		{
			Center = point,
			Radius = 0.6,
			Fill = System.Windows.Media.Brushes.Orange
		};
		_rootVisual.Children.Add(sphereVisual3D);
		_archWidthVisuals.Add(sphereVisual3D);
		if (_archWidthTempPoints.Count == 2)
		{
			Point3D p1 = _archWidthTempPoints[0];
			Point3D p2 = _archWidthTempPoints[1];
			double distance = p1.DistanceTo(p2);
			Point3D mid = new Point3D((p1.X + p2.X) / 2.0, (p1.Y + p2.Y) / 2.0, (p1.Z + p2.Z) / 2.0);
			LinesVisual3D linesVisual3D = new LinesVisual3D
			{
				Color = System.Windows.Media.Colors.Orange,
				Thickness = 2.0,
				Points = { p1, p2 }
			};
			_rootVisual.Children.Add(linesVisual3D);
			_archWidthVisuals.Add(linesVisual3D);
			BillboardTextVisual3D billboardTextVisual3D = new BillboardTextVisual3D
			{
				Text = $"{distance:F2} mm",
				Position = mid,
				Foreground = System.Windows.Media.Brushes.White,
				Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 20, 20, 30)),
				FontSize = 14.0,
				FontWeight = FontWeights.Bold,
				Padding = new Thickness(3.0)
			};
			_rootVisual.Children.Add(billboardTextVisual3D);
			FixBillboardTextMirror(billboardTextVisual3D);
			_archWidthVisuals.Add(billboardTextVisual3D);
			// The first pair is stored provisionally in the premolar fields. Its distance is kept
			// so the second pair can be compared with it.
			if (_archWidthStep == 0)
			{
				_archWidthPremolarP1 = p1;
				_archWidthPremolarP2 = p2;
				_archWidthFirstDistance = distance;
				_archWidthStep = 1;
				_archWidthTempPoints.Clear();
				txtStatus.Text = $"المسافة الأولى: {distance:F2} mm. الآن انقر على نقطتين للمسافة الثانية.";
				return;
			}
			_archWidthMolarP1 = p1;
			_archWidthMolarP2 = p2;
			_archWidthTempPoints.Clear();
			// Each pair is classified by the tooth nearest its first point. If the first pair has
			// a tooth number, it is the premolar pair when that number is 5 or less. Failing that,
			// the second pair's number decides the reverse way. Without either number, the shorter
			// distance is taken as premolar: for example, 35 mm then 45 mm makes the first pair
			// premolar.
			int firstPairTooth = GetToothNumberNearPoint(_archWidthPremolarP1.GetValueOrDefault());
			int secondPairTooth = GetToothNumberNearPoint(_archWidthMolarP1.GetValueOrDefault());
			bool firstIsPremolar;
			if (firstPairTooth > 0 && secondPairTooth > 0)
			{
				firstIsPremolar = firstPairTooth <= 5;
			}
			else if (firstPairTooth > 0)
			{
				firstIsPremolar = firstPairTooth <= 5;
			}
			else if (secondPairTooth > 0)
			{
				firstIsPremolar = secondPairTooth > 5;
			}
			else
			{
				firstIsPremolar = _archWidthFirstDistance <= distance;
			}
			if (firstIsPremolar)
			{
				PremolarWidth = _archWidthFirstDistance;
				MolarWidth = distance;
			}
			else
			{
				PremolarWidth = distance;
				MolarWidth = _archWidthFirstDistance;
				// When the second pair turns out to be the premolar one, the stored endpoints are
				// swapped as well, so the point fields match PremolarWidth and MolarWidth.
				Point3D? oldPremolarP1 = _archWidthPremolarP1;
				Point3D? oldPremolarP2 = _archWidthPremolarP2;
				_archWidthPremolarP1 = _archWidthMolarP1;
				_archWidthPremolarP2 = _archWidthMolarP2;
				_archWidthMolarP1 = oldPremolarP1;
				_archWidthMolarP2 = oldPremolarP2;
			}
			UpdateArchWidthUI();
			txtStatus.Text = $"Premolar: {PremolarWidth:F2} mm | Molar: {MolarWidth:F2} mm. تم تسجيل كلا القياسين.";
		}
		else
		{
			string distanceName = ((_archWidthStep == 0) ? "المسافة الأولى" : "المسافة الثانية");
			txtStatus.Text = "النقطة الأولى لـ " + distanceName + ". انقر لتحديد النقطة الثانية.";
		}
	}

	/// <summary>
	/// Returns the leading digits of the nearest tooth id, so "4UR" gives 4. It returns 0 when no
	/// tooth is found or the id has no leading digits.
	/// </summary>
	private int GetToothNumberNearPoint(Point3D point)
	{
		string toothId = FindNearestToothId(point);
		if (string.IsNullOrEmpty(toothId))
		{
			return 0;
		}
		if (int.TryParse(new string(toothId.TakeWhile(char.IsDigit).ToArray()), out var number))
		{
			return number;
		}
		return 0;
	}

	/// <summary>
	/// With a store, both jaws are shown. The maxillary values fall back to the store's top-level
	/// widths when no Maxillary value is available, and missing mandibular values show as 0.
	/// Without a store, the widths just measured are shown.
	/// </summary>
	private void UpdateArchWidthUI(ArchWidthStore store = null)
	{
		if (txtPremolarWidth == null || txtMolarWidth == null)
		{
			return;
		}
		if (store != null)
		{
			double maxPremolar = (store.Maxillary?.PremolarWidth).GetValueOrDefault(store.PremolarWidth);
			double maxMolar = (store.Maxillary?.MolarWidth).GetValueOrDefault(store.MolarWidth);
			double mandPremolar = (store.Mandibular?.PremolarWidth).GetValueOrDefault();
			double mandMolar = (store.Mandibular?.MolarWidth).GetValueOrDefault();
			txtPremolarWidth.Text = $"PM: Max {maxPremolar:F2} | Mand {mandPremolar:F2} mm";
			txtMolarWidth.Text = $"Molar: Max {maxMolar:F2} | Mand {mandMolar:F2} mm";
		}
		else
		{
			txtPremolarWidth.Text = $"Premolar Width: {PremolarWidth:F2} mm";
			txtMolarWidth.Text = $"Molar Width: {MolarWidth:F2} mm";
		}
	}
}
