/*
 * Turns a patient's 3D model folder into per-jaw arch measurements and a treatment plan, and
 * formats them after a cephalometric summary. Analyze reads two JSON files from the folder: arch
 * polylines and per-tooth widths. For each jaw it measures the arch polyline length and sums the
 * widths of ten FDI teeth, and the discrepancy is arch length minus that sum. Both jaw rows then
 * pass through BuildCombinedTreatmentPlan, which maps each discrepancy to a band plan and merges
 * modality and duration. BuildCombinedReportSection takes the Model3DMetrics that Analyze returns.
 * The class has no instance fields, so calls share no state.
 */
using Microsoft.EntityFrameworkCore;
using TorriBex.Data;
using TorriBex.Helpers;
using TorriBex.Models;
using System.IO;
using System.Text.Json;

namespace TorriBex.Services;

/// <summary>
/// Combines cephalometric metrics with patient 3D cast measurements (arch discrepancy)
/// for automated clinical reports and treatment suggestions.
/// </summary>
public sealed class Model3DReportIntegrator
{
    /// <summary>
    /// The private constructor leaves this single instance as the only way to reach the instance
    /// methods.
    /// </summary>
    public static Model3DReportIntegrator Instance { get; } = new();
    private Model3DReportIntegrator() { }

    public Model3DMetrics Analyze(string? modelFolderPath)
    {
        // A blank path and a folder that does not exist both give a no-data result instead of
        // throwing.
        if (string.IsNullOrWhiteSpace(modelFolderPath) || !Directory.Exists(modelFolderPath))
        {
            return new Model3DMetrics
            {
                HasData = false,
                ErrorMessage = "No 3D model folder is linked to this patient."
            };
        }

        // File and JSON failures, such as malformed JSON, are caught below and become a no-data
        // result carrying the exception message, so callers get no exception from this method.
        try
        {
            // This is null when arch_measurements.json is absent. The null-conditional accesses
            // below then pass null, and both arch lengths become 0.
            var archJson = LoadArchMeasurements(modelFolderPath);
            // Each call reads measurements.json separately and keeps only the teeth in its own
            // jaw's FDI array.
            var upperWidths = ReadTeethWidthForFdi(modelFolderPath, UpperPremolarToPremolarFdi, out var upperTotalWidth, out var upperFound);
            var lowerWidths = ReadTeethWidthForFdi(modelFolderPath, LowerPremolarToPremolarFdi, out var lowerTotalWidth, out var lowerFound);

            var upperArchLength = CalculatePolylineLength(archJson?.UpperArch);
            var lowerArchLength = CalculatePolylineLength(archJson?.LowerArch);

            // Discrepancy is taken only when an arch length exists. For example, arch 72.4 mm and
            // widths 75.0 mm give −2.6 (teeth need more room). With arch length 0, it stays 0 even
            // if widths were found.
            var upperRow = new ArchCastRow
            {
                ArchName = "Upper Arch",
                ArchLength = upperArchLength,
                TotalTeethWidth = upperTotalWidth,
                Discrepancy = upperArchLength > 0 ? upperArchLength - upperTotalWidth : 0,
                TeethWidthsFound = upperFound,
                TeethWidthsExpected = UpperPremolarToPremolarFdi.Length,
            };

            var lowerRow = new ArchCastRow
            {
                ArchName = "Lower Arch",
                ArchLength = lowerArchLength,
                TotalTeethWidth = lowerTotalWidth,
                Discrepancy = lowerArchLength > 0 ? lowerArchLength - lowerTotalWidth : 0,
                TeethWidthsFound = lowerFound,
                TeethWidthsExpected = LowerPremolarToPremolarFdi.Length,
            };

            var (modality, duration, narrative) = BuildCombinedTreatmentPlan(upperRow, lowerRow);
            // A folder where neither file exists gives HasData false with a null ErrorMessage, and
            // the report then prints its fallback text.
            var hasAnyData = upperRow.HasMeasurements || lowerRow.HasMeasurements;

            // TableRows holds the same two objects as Upper and Lower, upper first.
            return new Model3DMetrics
            {
                HasData = hasAnyData,
                Upper = upperRow,
                Lower = lowerRow,
                TableRows = new[] { upperRow, lowerRow },
                TreatmentModality = modality,
                ExpectedDuration = duration,
                TreatmentNarrative = narrative,
            };
        }
        catch (Exception ex)
        {
            // Upper, Lower and TableRows keep their defaults here, so readers of the result still
            // get named empty rows.
            return new Model3DMetrics
            {
                HasData = false,
                ErrorMessage = ex.Message,
            };
        }
    }

    /// <summary>
    /// Report text: cephalometric summary + 3D arch-cast integration.
    /// </summary>
    public string BuildCombinedReportSection(
        Model3DMetrics metrics,
        IEnumerable<AnalysisResult> cephResults,
        string patientAge,
        string gender)
    {
        var sb = new System.Text.StringBuilder();
        // The cephalometric summary always comes first, even when the 3D data is missing.
        var ceph = ClinicalDiagnosticEngine.Instance.BuildAutomatedSummary(cephResults, gender);
        sb.AppendLine(ceph);

        sb.AppendLine();
        sb.AppendLine("────────────────────────────────────────");
        sb.AppendLine("3D Cast Analysis Integration");
        sb.AppendLine("────────────────────────────────────────");

        // Without 3D data the section ends here with no arch lines, age, ANB or plan.
        if (!metrics.HasData)
        {
            sb.AppendLine(metrics.ErrorMessage ?? "3D measurement files were not available.");
            return sb.ToString().Trim();
        }

        // The range labels are FDI teeth matching the two FDI arrays.
        AppendArchLine(sb, metrics.Upper, "15–25");
        AppendArchLine(sb, metrics.Lower, "35–45");
        sb.AppendLine();

        if (!string.IsNullOrWhiteSpace(patientAge))
            sb.AppendLine($"Patient age: {patientAge}.");

        // Grouping before ToDictionary keeps the first result per name, so duplicate names do not
        // throw a duplicate-key error.
        var cephByName = cephResults.GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.First());
        // The line appears only for a result named exactly "ANB", because the dictionary uses the
        // default case-sensitive comparer.
        if (cephByName.TryGetValue("ANB", out var anb))
            sb.AppendLine($"Cephalometric ANB: {anb.Value:F1}°.");

        sb.AppendLine();
        sb.AppendLine("Treatment Modality (3D discrepancy + cephalometrics):");
        sb.AppendLine(metrics.TreatmentNarrative);
        sb.AppendLine($"Expected Duration: {metrics.ExpectedDuration}");

        return sb.ToString().Trim();
    }

    /// <summary>
    /// This prints raw ArchLength, so a row with widths but no arch length shows "arch 0.00 mm"
    /// with discrepancy "—".
    /// </summary>
    private static void AppendArchLine(System.Text.StringBuilder sb, ArchCastRow row, string toothRange)
    {
        if (!row.HasMeasurements)
        {
            sb.AppendLine($"• {row.ArchName}: no saved measurements.");
            return;
        }

        sb.AppendLine(
            $"• {row.ArchName} (teeth {toothRange}): arch {row.ArchLength:F2} mm, " +
            $"teeth width {row.TotalTeethWidth:F2} mm ({row.TeethCountDisplay}), " +
            $"discrepancy {row.DiscrepancyDisplay} mm");
    }

    /// <summary>
    /// Table row for one arch (upper / lower).
    /// </summary>
    public sealed class ArchCastRow
    {
        public string ArchName { get; init; } = "";
        public double ArchLength { get; init; }
        public double TotalTeethWidth { get; init; }
        public double Discrepancy { get; init; }
        public int TeethWidthsFound { get; init; }
        /// <summary>
        /// The default matches the size of each FDI array; Analyze sets it from the array length
        /// anyway.
        /// </summary>
        public int TeethWidthsExpected { get; init; } = 10;

        /// <summary>
        /// Either measurement above zero counts. A row with neither is left out of plans and report
        /// lines. A row without an arch length has Discrepancy 0, shown as "—", and no plan.
        /// </summary>
        public bool HasMeasurements => ArchLength > 0 || TotalTeethWidth > 0;
        public bool IsDiscrepancyNegative => Discrepancy < 0;

        public string ArchLengthDisplay => ArchLength > 0 ? $"{ArchLength:F2}" : "—";
        public string TotalTeethWidthDisplay => TotalTeethWidth > 0 ? $"{TotalTeethWidth:F2}" : "—";
        /// <summary>
        /// This depends on ArchLength, not Discrepancy, so a real zero discrepancy prints "0.0" and
        /// a row without an arch length prints "—".
        /// </summary>
        public string DiscrepancyDisplay => ArchLength > 0 ? $"{Discrepancy:F1}" : "—";
        /// <summary>
        /// For example, "8/10" when two of the ten teeth had no usable width entry.
        /// </summary>
        public string TeethCountDisplay => $"{TeethWidthsFound}/{TeethWidthsExpected}";
    }

    public sealed class Model3DMetrics
    {
        public bool HasData { get; init; }
        public string? ErrorMessage { get; init; }
        public ArchCastRow Upper { get; init; } = new() { ArchName = "Upper Arch" };
        public ArchCastRow Lower { get; init; } = new() { ArchName = "Lower Arch" };
        public IReadOnlyList<ArchCastRow> TableRows { get; init; } = Array.Empty<ArchCastRow>();
        public string TreatmentModality { get; init; } = "";
        public string ExpectedDuration { get; init; } = "";
        public string TreatmentNarrative { get; init; } = "";
    }

    // FDI premolar→premolar teeth per jaw
    private static readonly int[] UpperPremolarToPremolarFdi = { 15, 14, 13, 12, 11, 21, 22, 23, 24, 25 };
    /// <summary>
    /// The order runs across the jaw but only membership matters, because ReadTeethWidthForFdi puts
    /// these values into a HashSet.
    /// </summary>
    private static readonly int[] LowerPremolarToPremolarFdi = { 45, 44, 43, 42, 41, 31, 32, 33, 34, 35 };

    /// <summary>
    /// One entry of measurements.json: a tooth identifier and the width read from Distance.
    /// </summary>
    private sealed class MeasurementJson
    {
        [System.Text.Json.Serialization.JsonPropertyName("ToothId")]
        public string ToothId { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("Distance")]
        public double Distance { get; set; }
    }

    /// <summary>
    /// Each point is an array whose first three values CalculatePolylineLength uses as x, y and z.
    /// </summary>
    private sealed class ArchMeasurementsJson
    {
        [System.Text.Json.Serialization.JsonPropertyName("UpperArch")]
        public List<double[]> UpperArch { get; set; } = new();

        [System.Text.Json.Serialization.JsonPropertyName("LowerArch")]
        public List<double[]> LowerArch { get; set; } = new();
    }

    private static ArchMeasurementsJson? LoadArchMeasurements(string folder)
    {
        var path = SecurityHelper.SecurePathCombine(folder, "arch_measurements.json");
        if (!File.Exists(path)) return null;
        var json = File.ReadAllText(path);
        // A file holding the JSON literal null yields null here, and Analyze's null-conditionals
        // handle it; malformed JSON throws and is caught in Analyze.
        return JsonSerializer.Deserialize<ArchMeasurementsJson>(json);
    }

    /// <summary>
    /// The first entry for each tooth wins; later entries for the same tooth neither replace nor
    /// add to it. For example, "14" and "4UR" both map to 14, so only the first counts. Entries
    /// with unparseable IDs or from the other jaw are ignored.
    /// </summary>
    private static Dictionary<int, double> ReadTeethWidthForFdi(
        string folder,
        int[] targetFdi,
        out double total,
        out int found)
    {
        total = 0;
        found = 0;
        var widths = new Dictionary<int, double>();

        var measPath = SecurityHelper.SecurePathCombine(folder, "measurements.json");
        if (!File.Exists(measPath)) return widths;

        var json = File.ReadAllText(measPath);
        // A JSON null list returns an empty dictionary, with total and found both 0.
        var items = JsonSerializer.Deserialize<List<MeasurementJson>>(json);
        if (items == null) return widths;

        var targetSet = new HashSet<int>(targetFdi);

        foreach (var m in items)
        {
            // The ?? covers a ToothId set to null by the JSON, which the property initializer does
            // not prevent.
            if (!TryToothIdToFdi(m.ToothId ?? "", out var fdi)) continue;
            if (!targetSet.Contains(fdi)) continue;
            if (widths.ContainsKey(fdi)) continue;

            widths[fdi] = m.Distance;
            total += m.Distance;
            found++;
        }

        return widths;
    }

    /// <summary>
    /// Sums straight 3D segment lengths between consecutive points. For example,
    /// (0,0,0)→(3,4,0)→(3,4,12) gives 5 + 12 = 17. A null or short point skips both segments
    /// touching it without bridging the gap, so [p0, bad, p2] gives 0.
    /// </summary>
    private static double CalculatePolylineLength(List<double[]>? points)
    {
        if (points == null || points.Count < 2) return 0;

        double len = 0;
        for (int i = 0; i < points.Count - 1; i++)
        {
            var a = points[i];
            var b = points[i + 1];
            if (a == null || b == null || a.Length < 3 || b.Length < 3) continue;
            double dx = a[0] - b[0];
            double dy = a[1] - b[1];
            double dz = a[2] - b[2];
            len += Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        return len;
    }

    /// <summary>
    /// Accepts a plain number from 11 to 48, or a digit prefix plus a quadrant code. For example,
    /// "3ul" gives 20 + 3 = 23, "7LR" gives 47 and "48" stays 48.
    /// </summary>
    public static bool TryToothIdToFdi(string? toothId, out int fdi)
    {
        fdi = 0;
        if (string.IsNullOrWhiteSpace(toothId))
            return false;

        toothId = toothId.Trim();

        if (int.TryParse(toothId, out var numOnly) && numOnly >= 11 && numOnly <= 48)
        {
            fdi = numOnly;
            return true;
        }

        int i = 0;
        while (i < toothId.Length && char.IsDigit(toothId[i])) i++;
        // This rejects IDs with no leading digits or with no suffix, such as a plain "49" that
        // failed the range check above.
        if (i == 0 || i >= toothId.Length)
            return false;

        if (!int.TryParse(toothId[..i], out int num))
            return false;

        string quad = toothId[i..].ToUpperInvariant();
        // An unknown suffix yields 0, which then fails the final range check.
        fdi = quad switch
        {
            "UR" => 10 + num,
            "UL" => 20 + num,
            "LR" => 40 + num,
            "LL" => 30 + num,
            _ => 0
        };

        // The range check also rejects large prefixes; for example, "40UL" gives 60.
        return fdi >= 11 && fdi <= 48;
    }

    // ── Combined 3D + cephalometric treatment plan ─────────────────────────────

    private static (string Modality, string Duration, string Narrative) BuildCombinedTreatmentPlan(
        ArchCastRow upper,
        ArchCastRow lower)
    {
        var sb = new System.Text.StringBuilder();
        var modalities = new List<string>();
        // The lower and upper month bounds are each maximised separately across jaws. For example,
        // 24–28 and 18–22 give 24–28, while 12–16 and 14–16 give 14–16.
        var maxMonthsMin = 0;
        var maxMonthsMax = 0;

        // This local function updates the builder, modality list and month maxima of the enclosing
        // method.
        void AddJawPlan(ArchCastRow row)
        {
            // Jaws without an arch length to set the widths against (with or without widths)
            // contribute no modality, narrative or duration.
            if (row.ArchLength <= 0) return;

            var plan = BuildSingleArchTreatmentPlan(row.Discrepancy);
            modalities.Add(plan.Modality);
            sb.AppendLine($"• {row.ArchName}: {plan.Narrative}");

            ParseDurationRange(plan.Duration, ref maxMonthsMin, ref maxMonthsMax);
        }

        AddJawPlan(upper);
        AddJawPlan(lower);

        // The builder is empty exactly when neither jaw had an arch length.
        if (sb.Length == 0)
        {
            return (
                "Case Review",
                "To be determined",
                "Treatment Modality: Insufficient 3D cast data for both arches. Complete arch tracing and mesiodistal measurements, then regenerate the report.");
        }

        // One jaw planned, or both jaws with the same modality, gives that modality; for example,
        // extraction above and IPR below give "Mixed".
        var modality = modalities.Distinct().Count() == 1 ? modalities[0] : "Mixed (arch-specific modalities)";
        // This stays "To be determined" when no plan duration had parseable digits.
        var duration = maxMonthsMin > 0
            ? (maxMonthsMin == maxMonthsMax ? $"{maxMonthsMin} Months" : $"{maxMonthsMin}–{maxMonthsMax} Months")
            : "To be determined";

        return (modality, duration, sb.ToString().Trim());
    }

    /// <summary>
    /// Raises both bounds to the larger of current and parsed values. It needs at least two digits
    /// in total, so "To be determined" leaves them unchanged. An en dash or hyphen marks a range,
    /// and Min/Max also order a reversed range.
    /// </summary>
    private static void ParseDurationRange(string duration, ref int minMonths, ref int maxMonths)
    {
        var digits = new string(duration.Where(char.IsDigit).ToArray());
        if (digits.Length < 2) return;

        if (duration.Contains('–') || duration.Contains('-'))
        {
            var parts = duration.Split(new[] { '–', '-' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 &&
                int.TryParse(new string(parts[0].Where(char.IsDigit).ToArray()), out var lo) &&
                int.TryParse(new string(parts[1].Where(char.IsDigit).ToArray()), out var hi))
            {
                minMonths = Math.Max(minMonths, Math.Min(lo, hi));
                maxMonths = Math.Max(maxMonths, Math.Max(lo, hi));
                return;
            }
        }

        // For a single value such as "18 Months", both bounds become at least 18; if range parsing
        // failed, all digits are joined and used.
        if (int.TryParse(digits, out var single))
        {
            minMonths = Math.Max(minMonths, single);
            maxMonths = Math.Max(maxMonths, single);
        }
    }

    /// <summary>
    /// A negative discrepancy means the teeth need more room than the arch provides. Bands: below
    /// −5.0 and from −5.0 up to −4.5 give extraction, −4.5 to −1.0 gives IPR, above −1.0 up to 0 gives
    /// minimal IPR, and above 0 gives space closure. The bands do not overlap, so the order of
    /// checks does not change the result.
    /// </summary>
    private static (string Modality, string Duration, string Narrative) BuildSingleArchTreatmentPlan(double archDiscrepancy)
    {
        // Worked bands: −5.3 gives severe extraction, −4.7 significant extraction, −2.6 IPR, −0.4
        // minimal IPR, and 1.2 gives space closure shown as "+1.2".
        var discStr = $"{archDiscrepancy:F1}";

        if (archDiscrepancy < -5.0)
        {
            return (
                "Therapeutic Extraction",
                "24–28 Months",
                $"Therapeutic Extraction Required. Severe crowding (discrepancy: {discStr} mm). " +
                "Consider first-premolar extraction and maximum anchorage retraction.");
        }

        if (archDiscrepancy >= -4.5 && archDiscrepancy <= -1.0)
        {
            return (
                "Interproximal Reduction (IPR)",
                "18–22 Months",
                $"Interproximal Reduction (IPR). Moderate crowding (discrepancy: {discStr} mm). " +
                "Resolve via interproximal stripping without altering facial profile.");
        }

        if (archDiscrepancy >= -5.0 && archDiscrepancy < -4.5)
        {
            return (
                "Therapeutic Extraction",
                "24–28 Months",
                $"Therapeutic Extraction Required. Significant crowding (discrepancy: {discStr} mm). " +
                "Consider first-premolar extraction on this arch.");
        }

        if (archDiscrepancy > -1.0 && archDiscrepancy <= 0.0)
        {
            return (
                "Case Review / Minimal IPR",
                "12–16 Months",
                $"Mild crowding or near ideal (discrepancy: {discStr} mm). " +
                "Consider minimal IPR or simple alignment.");
        }

        if (archDiscrepancy > 0.0)
        {
            return (
                "Space Closure",
                "14–16 Months",
                $"Space Closure. Arch length exceeds summed tooth widths (discrepancy: +{discStr} mm). " +
                "Close residual spaces and consolidate occlusion.");
        }

        // Reached only for NaN, since every other double falls into one of the bands above and
        // every comparison with NaN is false.
        return (
            "Case Review",
            "To be determined",
            $"Further review recommended (discrepancy: {discStr} mm).");
    }
}
