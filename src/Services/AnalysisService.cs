/*
 * Runs the cephalometric calculation and stores each patient's work as JSON files. One file holds
 * the landmark positions together with the view and calibration settings; a separate file holds 3D
 * tooth-label coordinates. Saving writes every value as a number array under its key: single
 * settings as [value, 0] under names wrapped in double underscores, points as [X, Y], and 3D
 * labels as [X, Y, Z]. Loading turns that layout back into an AnalysisData object or a dictionary.
 * Save methods pass failures to the caller, while load methods return null, or an empty or partial
 * dictionary, instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using TorriBex.Helpers;
using TorriBex.Models;

namespace TorriBex.Services
{
    /// <summary>
    /// خدمة تحليل الصورة - إدارة الحسابات وحفظ وتحميل نتائج التحليل الخاصة بكل مريض.
    /// </summary>
    public class AnalysisService
    {
        /// <summary>تشغيل التحليل باستخدام جميع نقاط الصورة والمعايير السيفالومترية.</summary>
        public List<AnalysisResult> RunAnalysis(Dictionary<string, Point2D> landmarks, double pixelsPerMm)
        {
            // The whole computation is handed to CephCalculator, with pixelsPerMm passed through
            // unchanged and null as the third argument.
            return CephCalculator.CalculateAll(landmarks, pixelsPerMm, null);
        }

        /// <summary>حفظ نقاط تحديد الملف (بما في ذلك إعدادات العرض والميل والقياس) في ملف JSON مخصص للمريض.</summary>
        public async System.Threading.Tasks.Task SaveAnalysisAsync(Patient patient, Dictionary<string, Point> landmarks,
            double pixelsPerMm, double tiltAngle, double scale, Point offset, Point? cp1, Point? cp2, double calibrationMm)
        {
            // A null patient makes the save a silent no-op: no file is written and no exception is
            // raised.
            if (patient == null) return;

            try
            {
                string analysisPath = StorageManager.GetAnalysisPath(patient.PatientGuid);

                // Single settings are padded to two-element arrays so every entry has the same
                // numeric-array shape, and loading reads only index 0 of them. For example, a tilt
                // of 3.5 is written as [3.5, 0].
                var data = new Dictionary<string, object>
                {
                    ["__TiltAngle__"] = new[] { tiltAngle, 0 },
                    ["__PixelsPerMm__"] = new[] { pixelsPerMm, 0 },
                    ["__ZoomScale__"] = new[] { scale, 0 },
                    ["__OffsetX__"] = new[] { offset.X, 0 },
                    ["__OffsetY__"] = new[] { offset.Y, 0 },
                };

                if (cp1.HasValue) data["__CalibrationP1__"] = new[] { cp1.Value.X, cp1.Value.Y };
                if (cp2.HasValue) data["__CalibrationP2__"] = new[] { cp2.Value.X, cp2.Value.Y };
                // Calibration entries are optional. The points are written only when present and
                // the length only when above 0, so an unsaved length later loads as 0, the
                // AnalysisData default.
                if (calibrationMm > 0) data["__CalibrationMm__"] = new[] { calibrationMm, 0 };

                // Landmarks are added after the settings under their own names, so a landmark
                // whose name starts with "__" is written but skipped on load.
                foreach (var kvp in landmarks)
                {
                    data[kvp.Key] = new[] { kvp.Value.X, kvp.Value.Y };
                }

                string json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
                // Any failure in building or writing the file reaches the caller, so it can tell
                // the user that nothing was saved.
                await File.WriteAllTextAsync(analysisPath, json);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>تحميل بيانات التحليل المخزنة وإرجاع كائن يحتوي على إعدادات الرسم ونقاط التحديد.</summary>
        public async System.Threading.Tasks.Task<AnalysisData?> LoadAnalysisAsync(Patient patient)
        {
            if (patient == null) return null;

            try
            {
                // Saving uses the GUID alone, but here the file is located from the GUID, the ID
                // number and the image path, with an empty string standing in when there is no
                // image path.
                string analysisPath = StorageManager.ResolveAnalysisPath(patient.PatientGuid, patient.PatientIdNumber, patient.CephImagePath ?? "");
                // A missing file yields null, the same result as a null patient or a read or parse
                // error, so callers cannot tell these cases apart.
                if (!File.Exists(analysisPath)) return null;

                string json = await File.ReadAllTextAsync(analysisPath);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                var analysisData = new AnalysisData();

                // Settings absent from the file keep the AnalysisData defaults: tilt 0, pixels per
                // mm 1.0 and scale 1.0.
                if (root.TryGetProperty("__TiltAngle__", out var tiltEl)) analysisData.TiltAngle = tiltEl[0].GetDouble();
                if (root.TryGetProperty("__PixelsPerMm__", out var ppmEl)) analysisData.PixelsPerMm = ppmEl[0].GetDouble();
                if (root.TryGetProperty("__ZoomScale__", out var scaleEl)) analysisData.Scale = scaleEl[0].GetDouble();

                // __OffsetY__ is read only when __OffsetX__ exists, and it is then required. If it
                // is missing, GetProperty throws and the catch turns the whole load into null.
                if (root.TryGetProperty("__OffsetX__", out var offXEl))
                {
                    analysisData.Offset = new Point(offXEl[0].GetDouble(), root.GetProperty("__OffsetY__")[0].GetDouble());
                }

                if (root.TryGetProperty("__CalibrationP1__", out var cp1El))
                {
                    analysisData.CalibrationP1 = new Point(cp1El[0].GetDouble(), cp1El[1].GetDouble());
                }
                if (root.TryGetProperty("__CalibrationP2__", out var cp2El))
                {
                    analysisData.CalibrationP2 = new Point(cp2El[0].GetDouble(), cp2El[1].GetDouble());
                }
                if (root.TryGetProperty("__CalibrationMm__", out var calEl))
                {
                    analysisData.CalibrationMm = calEl[0].GetDouble();
                }

                foreach (var prop in root.EnumerateObject())
                {
                    // Settings entries are also two-element arrays, so this "__" prefix check is
                    // what keeps them out of the landmark set.
                    if (prop.Name.StartsWith("__")) continue;

                    // Entries of any other shape are skipped instead of failing the load.
                    if (prop.Value.ValueKind == JsonValueKind.Array && prop.Value.GetArrayLength() == 2)
                    {
                        analysisData.Landmarks[prop.Name] = new Point(prop.Value[0].GetDouble(), prop.Value[1].GetDouble());
                    }
                }

                return analysisData;
            }
            catch (Exception) { return null; }
        }

        /// <summary>حفظ إحداثيات علامات الأسنان ثلاثية الأبعاد.</summary>
        public async System.Threading.Tasks.Task SaveToothLabelsAsync(Patient patient, Dictionary<string, System.Windows.Media.Media3D.Point3D> labels)
        {
            // Nothing is written for a null patient.
            if (patient == null) return;
            try
            {
                string path = StorageManager.GetToothLabelsPath(patient.PatientGuid);
                var dict = new Dictionary<string, double[]>();
                foreach (var kvp in labels)
                {
                    // Each label becomes an [X, Y, Z] array, which is the shape
                    // LoadToothLabelsAsync accepts.
                    dict[kvp.Key] = new double[] { kvp.Value.X, kvp.Value.Y, kvp.Value.Z };
                }
                string json = JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(path, json);
            }
            catch (Exception)
            {
                // A failed write reaches the caller rather than passing as saved.
                throw;
            }
        }

        /// <summary>تحميل إحداثيات علامات الأسنان ثلاثية الأبعاد.</summary>
        public async System.Threading.Tasks.Task<Dictionary<string, System.Windows.Media.Media3D.Point3D>> LoadToothLabelsAsync(Patient patient)
        {
            var result = new Dictionary<string, System.Windows.Media.Media3D.Point3D>();
            // An empty dictionary, never null, is returned when there is no patient or no file.
            if (patient == null) return result;
            string path = StorageManager.ResolveToothLabelsPath(patient.PatientGuid, patient.PatientIdNumber);
            if (!File.Exists(path)) return result;
            try
            {
                string json = await File.ReadAllTextAsync(path);
                var dict = JsonSerializer.Deserialize<Dictionary<string, double[]>>(json);
                if (dict != null)
                {
                    foreach (var kvp in dict)
                    {
                        // Entries without exactly three numbers are dropped.
                        if (kvp.Value.Length == 3)
                        {
                            result[kvp.Key] = new System.Windows.Media.Media3D.Point3D(kvp.Value[0], kvp.Value[1], kvp.Value[2]);
                        }
                    }
                }
            }
            catch (Exception) { }
            // Any exception inside the try is swallowed. Labels added before it stay in the
            // result, so the returned dictionary may hold only part of the file.
            return result;
        }
    }

    /// <summary>كائن بيانات التحليل المستخرج من الملف المحفوظ.</summary>
    public class AnalysisData
    {
        public double TiltAngle { get; set; }
        /// <summary>
        /// The 1.0 defaults let a file without these settings load as unscaled, and CalibrationMm
        /// stays 0 when no length was saved.
        /// </summary>
        public double PixelsPerMm { get; set; } = 1.0;
        public double Scale { get; set; } = 1.0;
        public Point Offset { get; set; }
        public Point? CalibrationP1 { get; set; }
        public Point? CalibrationP2 { get; set; }
        public double CalibrationMm { get; set; }
        public Dictionary<string, Point> Landmarks { get; set; } = new();
    }

}
