/*
 * Assembles report data for dental model analyses: Ponts, space, Bolton and one combined
 * measurement list. Each builder takes the patient and clinic settings, stamps the current local
 * time and reads its inputs from files combined with the patient's Model3DPath, with null treated
 * as an empty string. Ponts and space figures come from their calculators, while the Bolton ratios
 * are computed here from measurements.json by mapping trimmed tooth IDs to widths and adding fixed
 * key sets through Sum. BuildReport repeats the Bolton math, adds Ponts and space figures when
 * present, and derives molar AP offsets from classification_points.json through GetApDist.
 */
using System.IO;
using System.Text.Json;
using TorriBex.Models;
using TorriBex.Helpers;

namespace TorriBex.Services;

public static class LabReportBuilder
{
    public static PontsReportData BuildPontsReport(Patient patient, ClinicSettings clinic)
    {
        // A null model path becomes an empty string, so the calculator always receives a string.
        var result = PontsIndexCalculator.Analyze(patient.Model3DPath ?? "");
        return new PontsReportData
        {
            Patient = patient,
            Clinic = clinic,
            ReportDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm"),
            Result = result
        };
    }

    public static SpaceReportData BuildSpaceReport(Patient patient, ClinicSettings clinic)
    {
        var result = SpaceAnalysisCalculator.Analyze(patient.Model3DPath ?? "");
        return new SpaceReportData
        {
            Patient = patient,
            Clinic = clinic,
            ReportDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm"),
            Result = result
        };
    }

    public static BoltonReportData BuildBoltonReport(Patient patient, ClinicSettings clinic)
    {
        var report = new BoltonReportData
        {
            Patient = patient,
            Clinic = clinic,
            ReportDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm")
        };

        // If this file is absent, the report returns with only patient, clinic and date set, and
        // every Bolton field keeps its initial value.
        var measPath = SecurityHelper.SecurePathCombine(patient.Model3DPath ?? "", "measurements.json");
        if (File.Exists(measPath))
        {
            var mdMeasures = JsonSerializer.Deserialize<List<MdMeasurement>>(File.ReadAllText(measPath));
            if (mdMeasures != null && mdMeasures.Count > 0)
            {
                foreach (var m in mdMeasures)
                {
                    // Trimming lets " 1UR" match the "1UR" key used below; if a tooth ID appears
                    // twice, the later entry overwrites the earlier one.
                    report.Widths[m.ToothId.Trim()] = m.Distance;
                }

                // Bolton anterior sums (3 to 3)
                report.Max33 = Sum(report.Widths, "1UR", "2UR", "3UR", "1UL", "2UL", "3UL");
                // Teeth missing from the file add nothing, so a partial set gives a smaller sum
                // instead of an error.
                report.Mand33 = Sum(report.Widths, "1LR", "2LR", "3LR", "1LL", "2LL", "3LL");

                // Bolton overall sums (6 to 6)
                report.Max66 = report.Max33 + Sum(report.Widths, "4UR", "5UR", "6UR", "4UL", "5UL", "6UL");
                // The 6-to-6 sums reuse the anterior sums and add only premolars and first molars,
                // e.g. Max33 48 plus 46 gives Max66 94.
                report.Mand66 = report.Mand33 + Sum(report.Widths, "4LR", "5LR", "6LR", "4LL", "5LL", "6LL");

                // The positive checks prevent division by zero; when a sum is zero, that ratio is
                // left unchanged. Example: Mand33 37 over Max33 48 gives 77.08%.
                if (report.Max33 > 0) report.AnteriorRatio = (report.Mand33 / report.Max33) * 100;
                if (report.Max66 > 0) report.OverallRatio = (report.Mand66 / report.Max66) * 100;

                bool isAr = TranslationManager.Instance.CurrentLang == "ar";
                // The comparisons are strict, so a ratio exactly on a band edge, such as 75.55,
                // counts as Normal; 77.08 falls inside the band and is Normal.
                bool antLow = report.AnteriorRatio < 75.55, antHigh = report.AnteriorRatio > 78.85;
                string antStatus = antLow ? (isAr ? "نقص" : "Deficient") : (antHigh ? (isAr ? "زيادة" : "Excess") : (isAr ? "طبيعي" : "Normal"));
                bool ovLow = report.OverallRatio < 89.39, ovHigh = report.OverallRatio > 93.21;
                string ovStatus = ovLow ? (isAr ? "نقص" : "Deficient") : (ovHigh ? (isAr ? "زيادة" : "Excess") : (isAr ? "طبيعي" : "Normal"));

                // The harmonious or disharmonious word is chosen by comparing antStatus with the
                // Normal label of the same language, so both strings must stay in step with the
                // ones in antStatus.
                report.ClinicalInterpretationText1 = isAr 
                    ? $"• نسبة بولتون الأمامية {antStatus} ({report.AnteriorRatio:F2}%). علاقة حجم الأسنان الأمامية {(antStatus == "طبيعي" ? "متناغمة" : "غير متناغمة")}." 
                    : $"• Bolton Anterior Ratio is {antStatus} ({report.AnteriorRatio:F2}%). Anterior tooth size relationship is {(antStatus == "Normal" ? "harmonious" : "disharmonious")}.";

                report.ClinicalInterpretationText2 = isAr
                    ? $"• النسبة الكلية ({report.OverallRatio:F2}%) {ovStatus}."
                    : $"• Overall Ratio is {ovStatus} ({report.OverallRatio:F2}%).";

                // These two sentences are for two normal ratios. A ratio outside its band gives the
                // Bolton screen's own texts instead (BuildInterpretation, SetEducationalNote).
                report.ClinicalSignificance = isAr 
                    ? "الدلالة السريرية: لا يوجد تناقض كبير في حجم الأسنان. يمكن تطبيق ميكانيكا علاج قياسية دون تعديلات متعلقة بولتون."
                    : "Clinical Significance: No major tooth size discrepancy. Standard treatment mechanics can be applied.";

                // These texts are written first as defaults, and the block below overwrites both
                // when any ratio leaves its band.
                report.EducationalNote = isAr
                    ? "النسبة ضمن النطاق المثالي. مما يشير إلى تناسق ممتاز (Harmony) بين حجم الأسنان العلوية والسفلية، مما يسهل تحقيق إطباق مثالي وبروز طبيعي."
                    : "The ratio is within the ideal range, indicating excellent harmony between upper and lower tooth sizes, facilitating ideal occlusion and normal overjet.";

                // The clinical key is low when either ratio is low, so a high anterior ratio with
                // a low overall ratio still uses bolton.clinical_low. The educational note follows
                // only the anterior status, so a normal anterior ratio with an abnormal overall
                // ratio gives bolton.edu_normal.
                if (antLow || antHigh || ovLow || ovHigh)
                {
                    var T = TranslationManager.Instance;
                    report.ClinicalSignificance = T.Get(antLow || ovLow ? "bolton.clinical_low" : "bolton.clinical_high",
                        report.AnteriorRatio.ToString("F2"), ovLow ? "LOW" : ovHigh ? "HIGH" : "within normal range", report.OverallRatio.ToString("F2"),
                        ovLow ? T.Get("bolton.status_low") : ovHigh ? T.Get("bolton.status_high") : T.Get("bolton.status_normal"));
                    report.EducationalNote = T.Get(antLow ? "bolton.edu_low" : antHigh ? "bolton.edu_high" : "bolton.edu_normal");
                }
            }
        }

        return report;
    }

    public static CephReportData BuildReport(Patient patient, ClinicSettings clinic)
    {
        // Run the calculations
        var modelPath = patient.Model3DPath ?? "";
        // Each section below appends to this list only when its input data is found, so the list
        // can end up empty.
        var measurements = new List<AnalysisResult>();

        // Bolton Ratio
        var measPath = SecurityHelper.SecurePathCombine(modelPath, "measurements.json");
        if (File.Exists(measPath))
        {
            var mdMeasures = JsonSerializer.Deserialize<List<MdMeasurement>>(File.ReadAllText(measPath));
            if (mdMeasures != null && mdMeasures.Count > 0)
            {
                var dict = new Dictionary<string, double>();
                foreach (var m in mdMeasures)
                {
                    dict[m.ToothId.Trim()] = m.Distance;
                }

                double sum33max = Sum(dict, "1UR", "2UR", "3UR", "1UL", "2UL", "3UL");
                double sum33mand = Sum(dict, "1LR", "2LR", "3LR", "1LL", "2LL", "3LL");
                double sum66max = sum33max + Sum(dict, "4UR", "5UR", "6UR", "4UL", "5UL", "6UL");
                double sum66mand = sum33mand + Sum(dict, "4LR", "5LR", "6LR", "4LL", "5LL", "6LL");

                // Both maxillary sums must be positive, or neither Bolton row is added.
                if (sum33max > 0 && sum66max > 0)
                {
                    double ratio33 = (sum33mand / sum33max) * 100;
                    double ratio66 = (sum66mand / sum66max) * 100;

                    // NormalValue is the midpoint of the band, (75.55 + 78.85) / 2 = 77.2, and
                    // likewise (89.39 + 93.21) / 2 = 91.3 for the overall row.
                    measurements.Add(new AnalysisResult { Name = "Bolton Anterior Ratio", Value = ratio33, Normal = "75.55 - 78.85", NormalValue = 77.2, Tolerance = 1.6, Unit = "%", Category = "Odontometric" });
                    measurements.Add(new AnalysisResult { Name = "Bolton Overall Ratio", Value = ratio66, Normal = "89.39 - 93.21", NormalValue = 91.3, Tolerance = 1.9, Unit = "%", Category = "Odontometric" });
                }
            }
        }

        // Ponts Index
        var pontsResult = PontsIndexCalculator.Analyze(modelPath);
        // Ponts rows are added only when the incisor sum is positive. They report maxillary widths
        // against the ideal widths, which are shown to one decimal.
        if (pontsResult.SumIncisors > 0)
        {
            measurements.Add(new AnalysisResult { Name = "Ponts Premolar Index (Measured)", Value = pontsResult.Maxillary.PremolarActual, Normal = pontsResult.IdealPremolarMm.ToString("0.0"), NormalValue = pontsResult.IdealPremolarMm, Tolerance = 1.0, Unit = "mm", Category = "Odontometric" });
            measurements.Add(new AnalysisResult { Name = "Ponts Molar Index (Measured)", Value = pontsResult.Maxillary.MolarActual, Normal = pontsResult.IdealMolarMm.ToString("0.0"), NormalValue = pontsResult.IdealMolarMm, Tolerance = 1.0, Unit = "mm", Category = "Odontometric" });
        }

        // Space Analysis
        var spaceResult = SpaceAnalysisCalculator.Analyze(modelPath);
        // Both arches are added when either one has available space, so an arch with zero
        // available space can still appear.
        if (spaceResult.Maxillary.AvailableMm > 0 || spaceResult.Mandibular.AvailableMm > 0)
        {
            measurements.Add(new AnalysisResult { Name = "Maxillary Space Discrepancy", Value = spaceResult.Maxillary.DiscrepancyMm, Normal = "0.0", NormalValue = 0, Tolerance = 1.0, Unit = "mm", Category = "Space Analysis" });
            measurements.Add(new AnalysisResult { Name = "Mandibular Space Discrepancy", Value = spaceResult.Mandibular.DiscrepancyMm, Normal = "0.0", NormalValue = 0, Tolerance = 1.0, Unit = "mm", Category = "Space Analysis" });
        }

        // 3D Molar Classification
        var cpPath = SecurityHelper.SecurePathCombine(modelPath, "classification_points.json");
        if (File.Exists(cpPath))
        {
            // Keys are landmark names and values are 3D points; the four names per side used below
            // must all be present for that side.
            var cp = JsonSerializer.Deserialize<Dictionary<string, System.Windows.Media.Media3D.Point3D>>(File.ReadAllText(cpPath));
            if (cp != null && cp.Count > 0)
            {
                // GetApDist returns NaN when a landmark is missing, and that side's row is
                // skipped.
                var rightAp = GetApDist(cp, "Max_Molar_Cusp_R", "Mand_Molar_Groove_R", "Max_Incisal_Edge_R", "Mand_Incisal_Edge_R");
                if (!double.IsNaN(rightAp))
                    measurements.Add(new AnalysisResult { Name = "Molar AP Offset (Right)", Value = rightAp, Normal = "-1.5 - 1.5", NormalValue = 0, Tolerance = 1.5, Unit = "mm", Category = "3D Analysis" });

                var leftAp = GetApDist(cp, "Max_Molar_Cusp_L", "Mand_Molar_Groove_L", "Max_Incisal_Edge_L", "Mand_Incisal_Edge_L");
                if (!double.IsNaN(leftAp))
                    measurements.Add(new AnalysisResult { Name = "Molar AP Offset (Left)", Value = leftAp, Normal = "-1.5 - 1.5", NormalValue = 0, Tolerance = 1.5, Unit = "mm", Category = "3D Analysis" });
            }
        }

        // The summary, plan and duration texts are fixed English strings, whatever the current
        // language.
        return new CephReportData
        {
            Patient = patient,
            Clinic = clinic,
            Measurements = measurements,
            ReportDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm"),
            ClinicalSummary = "The following measurements have been automatically calculated based on the 3D model digitization.",
            TreatmentPlan = "To be decided by the treating physician.",
            ExpectedDuration = "N/A",
            PhysicianNotes = ""
        };
    }

    /// <summary>
    /// Keys absent from the dictionary are skipped, so an empty dictionary or no matching keys
    /// yields 0.
    /// </summary>
    private static double Sum(Dictionary<string, double> dict, params string[] keys)
    {
        double sum = 0;
        foreach (var key in keys)
        {
            if (dict.TryGetValue(key, out double val)) sum += val;
        }
        return sum;
    }

    /// <summary>
    /// Projects the step from the upper molar cusp to the lower molar groove onto the unit
    /// direction running from the molar midpoint to the incisal midpoint. Example: molar midpoint
    /// (0,0,0), incisal midpoint (0,30,0), cusp (0,1,0), groove (0,3,0) give direction (0,1,0),
    /// diff (0,2,0) and result 2. A positive value means the groove lies farther toward the
    /// incisors than the cusp.
    /// </summary>
    private static double GetApDist(Dictionary<string, System.Windows.Media.Media3D.Point3D> cp, string maxId, string mandId, string maxIncId, string mandIncId)
    {
        if (!cp.ContainsKey(maxId) || !cp.ContainsKey(mandId) || !cp.ContainsKey(maxIncId) || !cp.ContainsKey(mandIncId))
            return double.NaN;

        var maxCusp = cp[maxId];
        var mandGroove = cp[mandId];
        var p1 = new System.Windows.Media.Media3D.Point3D((maxCusp.X + mandGroove.X) / 2.0, (maxCusp.Y + mandGroove.Y) / 2.0, (maxCusp.Z + mandGroove.Z) / 2.0);

        var maxInc = cp[maxIncId];
        var mandInc = cp[mandIncId];
        var p2 = new System.Windows.Media.Media3D.Point3D((maxInc.X + mandInc.X) / 2.0, (maxInc.Y + mandInc.Y) / 2.0, (maxInc.Z + mandInc.Z) / 2.0);

        var defVec = new System.Windows.Media.Media3D.Vector3D(p2.X - p1.X, p2.Y - p1.Y, p2.Z - p1.Z);
        // Normalizing makes the dot product a length in model units, not one scaled by the
        // molar-to-incisor distance.
        defVec.Normalize();

        var diff = new System.Windows.Media.Media3D.Vector3D(mandGroove.X - maxCusp.X, mandGroove.Y - maxCusp.Y, mandGroove.Z - maxCusp.Z);
        return System.Windows.Media.Media3D.Vector3D.DotProduct(diff, defVec);
    }

    /// <summary>
    /// Shape of each entry in measurements.json; JsonSerializer with default options matches the
    /// property names ToothId and Distance case-sensitively.
    /// </summary>
    private class MdMeasurement
    {
        public string ToothId { get; set; } = "";
        public double Distance { get; set; }
    }
}
