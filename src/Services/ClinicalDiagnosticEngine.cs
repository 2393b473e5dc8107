/*
 * Turns named cephalometric measurements into text diagnoses and a plain-text clinical summary.
 * Evaluate indexes the results by name, then checks thirteen measurement names in a fixed order.
 * Each one present goes through a pair of static classifiers, one giving the label and one the
 * abnormal flag, and becomes a DiagnosticFinding. BuildAutomatedSummary runs Evaluate and formats
 * the findings into bullet lines followed by an impression section. The engine keeps no state
 * between calls, and only the Wits check also depends on the gender string.
 */
using System.Text;
using TorriBex.Models;

namespace TorriBex.Services;

public sealed class ClinicalDiagnosticEngine
{
    /// <summary>
    /// The private constructor and the static Instance mean every caller shares one object. Since
    /// all classifiers are static, sharing it carries nothing from one call to the next.
    /// </summary>
    private ClinicalDiagnosticEngine() { }
    public static ClinicalDiagnosticEngine Instance { get; } = new();

    /// <summary>
    /// Returns findings only for results whose Name matches one of the literal keys below exactly,
    /// using the dictionary's default case-sensitive ordinal comparison. Other names are ignored,
    /// and an empty input gives an empty list. The output follows the order of the checks below,
    /// not the input order.
    /// </summary>
    public IReadOnlyList<DiagnosticFinding> Evaluate(
        IEnumerable<AnalysisResult> results, string gender)
    {
        // When several results share a name, only the first in input order is kept, so a later
        // duplicate never overrides it.
        var lookup = results
            .GroupBy(r => r.Name)
            .ToDictionary(g => g.Key, g => g.First());

        var findings = new List<DiagnosticFinding>();

        // Each block uses the same literal as lookup key and as the finding's Measurement.
        // Changing the key alone stops that measurement from matching, and changing only the label
        // alters the displayed text.
        if (lookup.TryGetValue("ANB", out var anb))
            findings.Add(new("ANB", anb.Value, "°", DiagnoseAnb(anb.Value), IsAnbAbnormal(anb.Value)));

        if (lookup.TryGetValue("SNA", out var sna))
            findings.Add(new("SNA", sna.Value, "°", DiagnoseSna(sna.Value), IsSnaAbnormal(sna.Value)));

        if (lookup.TryGetValue("SNB", out var snb))
            findings.Add(new("SNB", snb.Value, "°", DiagnoseSnb(snb.Value), IsSnbAbnormal(snb.Value)));

        if (lookup.TryGetValue("FMA (FH-MP)", out var fma))
            findings.Add(new("FMA (FH-MP)", fma.Value, "°", DiagnoseFma(fma.Value), IsFmaAbnormal(fma.Value)));

        if (lookup.TryGetValue("SN-MP", out var snMp))
            findings.Add(new("SN-MP", snMp.Value, "°", DiagnoseSnMp(snMp.Value), IsSnMpAbnormal(snMp.Value)));

        if (lookup.TryGetValue("PP-MP", out var ppMp))
            findings.Add(new("PP-MP", ppMp.Value, "°", DiagnosePpMp(ppMp.Value), IsPpMpAbnormal(ppMp.Value)));

        if (lookup.TryGetValue("Y-Axis (SGn-FH)", out var yAxis))
            findings.Add(new("Y-Axis (SGn-FH)", yAxis.Value, "°", DiagnoseYAxis(yAxis.Value), IsYAxisAbnormal(yAxis.Value)));

        if (lookup.TryGetValue("Facial Axis", out var facialAxis))
            findings.Add(new("Facial Axis", facialAxis.Value, "°", DiagnoseFacialAxis(facialAxis.Value), IsFacialAxisAbnormal(facialAxis.Value)));

        if (lookup.TryGetValue("Gonial Angle", out var gonial))
            findings.Add(new("Gonial Angle", gonial.Value, "°", DiagnoseGonialAngle(gonial.Value), IsGonialAngleAbnormal(gonial.Value)));

        if (lookup.TryGetValue("Sum of Angles (Bjork)", out var bjork))
            findings.Add(new("Sum of Angles (Bjork)", bjork.Value, "°", DiagnoseBjorkSum(bjork.Value), IsBjorkSumAbnormal(bjork.Value)));

        if (lookup.TryGetValue("L1-MP (IMPA)", out var impa))
            findings.Add(new("L1-MP (IMPA)", impa.Value, "°", DiagnoseImpa(impa.Value), IsImpaAbnormal(impa.Value)));

        if (lookup.TryGetValue("U1-SN", out var u1sn))
            findings.Add(new("U1-SN", u1sn.Value, "°", DiagnoseU1Sn(u1sn.Value), IsU1SnAbnormal(u1sn.Value)));

        // Wits is the only measurement here in millimetres and the only one whose thresholds
        // depend on gender.
        if (lookup.TryGetValue("Wits Appraisal", out var wits))
            findings.Add(new("Wits Appraisal", wits.Value, "mm",
                DiagnoseWits(wits.Value, gender), IsWitsAbnormal(wits.Value, gender)));

        return findings;
    }

    /// <summary>
    /// Recomputes the findings through Evaluate on every call instead of taking them as input, so
    /// the summary always matches the current results.
    /// </summary>
    public string BuildAutomatedSummary(
        IEnumerable<AnalysisResult> results, string gender)
    {
        var findings = Evaluate(results, gender);

        // This happens when no result name matches a known measurement, including when results is
        // empty.
        if (findings.Count == 0)
            return "Insufficient cephalometric data to generate an automated clinical summary. Please complete landmark placement and save the analysis.";

        var sb = new StringBuilder();
        sb.AppendLine("The following interpretations are generated automatically from current angle and linear measurements:");
        sb.AppendLine();

        foreach (var f in findings)
        {
            string flag = f.IsAbnormal ? "[ABNORMAL]" : "[Within normal range]";
            // F1 rounds for display in the current culture, while the flag uses the unrounded
            // value. For example, an ANB of 4.04 prints as 4.0° yet is marked [ABNORMAL], because
            // 4.04 > 4.0.
            sb.AppendLine($"• {f.Measurement}: {f.Value:F1}{f.Unit} — {f.Diagnosis}");
            sb.AppendLine($"  {flag}");
        }

        // Abnormal diagnoses are listed again in the impression, so each one appears twice in the
        // summary.
        var abnormal = findings.Where(f => f.IsAbnormal).ToList();
        sb.AppendLine();
        if (abnormal.Count > 0)
        {
            sb.AppendLine("Clinical impression (abnormal findings):");
            foreach (var f in abnormal)
                sb.AppendLine($"  – {f.Diagnosis}");
        }
        else
        {
            sb.AppendLine("Clinical impression: No significant deviation detected in the primary skeletal, vertical, incisor, or Wits parameters evaluated.");
        }

        // Trim removes the trailing line break left by the last AppendLine.
        return sb.ToString().Trim();
    }

    // ── Individual classifiers ─────────────────────────────────────────────

    private static string DiagnoseAnb(double v)
    {
        // Bands include both ends: ANB 0.0 and 4.0 are Class I, 4.1 is Class II and -0.1 is Class
        // III. Each Diagnose method and its Is…Abnormal partner use the same limits, so the
        // in-range label always comes with a false flag.
        if (v >= 0.0 && v <= 4.0) return "Skeletal Class I Relation (Normal jaw relationship)";
        if (v > 4.0) return "Skeletal Class II Relation (Maxillary prognathism or Mandibular retrognathism)";
        return "Skeletal Class III Relation (Mandibular prognathism or Maxillary retrognathism)";
    }
    private static bool IsAnbAbnormal(double v) => v < 0.0 || v > 4.0;

    private static string DiagnoseSna(double v)
    {
        // The normal band runs from 80 to 84 inclusive, so 84.0 is normal and 84.1 is prognathism.
        if (v >= 80.0 && v <= 84.0) return "Normal Maxillary position";
        if (v > 84.0) return "Maxillary Prognathism (Forward maxillary position)";
        return "Maxillary Retrognathism (Backward maxillary position)";
    }
    private static bool IsSnaAbnormal(double v) => v < 80.0 || v > 84.0;

    private static string DiagnoseSnb(double v)
    {
        if (v >= 78.0 && v <= 82.0) return "Normal Mandibular position";
        if (v > 82.0) return "Mandibular Prognathism (Forward mandibular position)";
        return "Mandibular Retrognathism (Backward mandibular position)";
    }
    private static bool IsSnbAbnormal(double v) => v < 78.0 || v > 82.0;

    private static string DiagnoseFma(double v)
    {
        // The normal band runs from 22 to 28 inclusive. For example, 30 is above 28, so it is
        // labelled hyperdivergent and flagged.
        if (v >= 22.0 && v <= 28.0) return "Normodivergent Facial Pattern (Normal vertical growth)";
        if (v > 28.0) return "Hyperdivergent Facial Pattern (Long Face Syndrome / Open Bite Tendency)";
        return "Hypodivergent Facial Pattern (Short Face Syndrome / Deep Bite Tendency)";
    }
    private static bool IsFmaAbnormal(double v) => v < 22.0 || v > 28.0;

    private static string DiagnoseSnMp(double v)
    {
        if (v >= 29.0 && v <= 35.0) return "Normal mandibular plane inclination to cranial base (SN-MP)";
        if (v > 35.0) return "Steep mandibular plane / Hyperdivergent growth pattern (High SN-MP)";
        return "Flat mandibular plane / Hypodivergent growth pattern (Low SN-MP)";
    }
    private static bool IsSnMpAbnormal(double v) => v < 29.0 || v > 35.0;

    private static string DiagnosePpMp(double v)
    {
        if (v >= 23.0 && v <= 31.0) return "Normal Palatal to Mandibular plane angle (PP-MP)";
        if (v > 31.0) return "Increased maxillomandibular angle / Hyperdivergent pattern";
        return "Decreased maxillomandibular angle / Hypodivergent pattern";
    }
    private static bool IsPpMpAbnormal(double v) => v < 23.0 || v > 31.0;

    /// <summary>
    /// A high Y-Axis is reported as vertical, downward growth, the opposite sense to Facial Axis
    /// below.
    /// </summary>
    private static string DiagnoseYAxis(double v)
    {
        if (v >= 56.0 && v <= 62.0) return "Normal Y-Axis growth direction";
        if (v > 62.0) return "Downward & backward mandibular growth direction (High Y-Axis)";
        return "Forward & horizontal mandibular growth direction (Low Y-Axis)";
    }
    private static bool IsYAxisAbnormal(double v) => v < 56.0 || v > 62.0;

    private static string DiagnoseFacialAxis(double v)
    {
        // Here a value above the band means horizontal, brachyfacial growth and a value below
        // means vertical growth.
        if (v >= 87.0 && v <= 93.0) return "Normal Facial Axis growth vector (Mesiofacial)";
        if (v > 93.0) return "Horizontal/Forward facial growth vector (Brachyfacial)";
        return "Vertical/Downward facial growth vector (Dolichofacial)";
    }
    private static bool IsFacialAxisAbnormal(double v) => v < 87.0 || v > 93.0;

    private static string DiagnoseGonialAngle(double v)
    {
        if (v >= 125.0 && v <= 135.0) return "Normal Gonial Angle";
        if (v > 135.0) return "High Gonial Angle (Obtuse jaw angle / Hyperdivergent)";
        return "Low Gonial Angle (Acute jaw angle / Hypodivergent)";
    }
    private static bool IsGonialAngleAbnormal(double v) => v < 125.0 || v > 135.0;

    private static string DiagnoseBjorkSum(double v)
    {
        // The band spans 12 degrees, 396 ± 6. For example, 403 is labelled increased and flagged,
        // while 402 is normal.
        if (v >= 390.0 && v <= 402.0) return "Normal Bjork Sum of Angles (Normodivergent pattern)";
        if (v > 402.0) return "Increased Bjork Sum — Vertical growth tendency (Clockwise rotation)";
        return "Decreased Bjork Sum — Horizontal growth tendency (Counterclockwise rotation)";
    }
    private static bool IsBjorkSumAbnormal(double v) => v < 390.0 || v > 402.0;

    private static string DiagnoseImpa(double v)
    {
        if (v >= 87.0 && v <= 93.0) return "Normal Mandibular Incisor inclination";
        if (v > 93.0) return "Mandibular Incisor Proclination (Flared lower teeth)";
        return "Mandibular Incisor Retroclination (Upright/Lingually tipped lower teeth)";
    }
    private static bool IsImpaAbnormal(double v) => v < 87.0 || v > 93.0;

    private static string DiagnoseU1Sn(double v)
    {
        // This band is only 4 degrees wide, so 101.9 and 106.1 are both flagged.
        if (v >= 102.0 && v <= 106.0) return "Normal Maxillary Incisor inclination";
        if (v > 106.0) return "Maxillary Incisor Proclination (Flared upper teeth)";
        return "Maxillary Incisor Retroclination";
    }
    private static bool IsU1SnAbnormal(double v) => v < 102.0 || v > 106.0;

    /// <summary>
    /// Null, empty or whitespace-only gender counts as male. The text is trimmed and lower-cased
    /// with the invariant culture, so " F " and "Female" match. Any text not in the list falls
    /// through to the male thresholds.
    /// </summary>
    private static bool IsFemale(string? gender)
    {
        if (string.IsNullOrWhiteSpace(gender)) return false;
        var g = gender.Trim().ToLowerInvariant();
        return g is "f" or "female" or "أنثى" or "انثى" or "انثي" or "female ";
    }

    /// <summary>
    /// Unlike the angle classifiers, this separates excessive, normal and mild bands. Only the
    /// excessive bands agree with IsWitsAbnormal.
    /// </summary>
    private static string DiagnoseWits(double mm, string gender)
    {
        bool female = IsFemale(gender);
        // The reference point is 0 mm for female and -1 mm for male, as in CephCalculator. A value
        // within ±1 mm of it is reported as normal.
        double cutNormal = female ? 0.0 : -1.0;

        if (female)
        {
            // The outer limits are checked before the normal band. For female, values from -2 to 2
            // mm inclusive are never flagged abnormal. Only -1 to 1 is labelled normal, and the
            // rest of that range is labelled mild.
            if (mm > 2.0) return "Excessive positive Wits — Class II skeletal discrepancy";
            if (mm < -2.0) return "Excessive negative Wits — Class III skeletal discrepancy";
            // This test runs only after both outer limits fail, so a value within 1 mm of the
            // reference is normal only if it is also inside those limits.
            if (Math.Abs(mm - cutNormal) <= 1.0)
                return $"Normal Wits appraisal for female (reference ≈ {cutNormal:F0} mm)";
            // For example, a female value of 1.5 mm is 1.5 mm from 0, so it is mild positive but
            // not flagged abnormal.
            return mm > cutNormal
                ? "Mild positive Wits — tendency toward Class II skeletal discrepancy"
                : "Mild negative Wits — tendency toward Class III skeletal discrepancy";
        }

        // For male, values from -3 to 1 mm inclusive are not flagged. -2 to 0 is labelled normal,
        // and 0.5 is labelled mild positive.
        if (mm > 1.0) return "Excessive positive Wits — Class II skeletal discrepancy";
        if (mm < -3.0) return "Excessive negative Wits — Class III skeletal discrepancy";
        if (Math.Abs(mm - cutNormal) <= 1.0)
            return $"Normal Wits appraisal for male (reference ≈ {cutNormal:F0} mm)";
        // For example, a male value of -2.5 mm passes both outer limits and lies 1.5 mm from -1,
        // so it is labelled mild negative and is not flagged.
        return mm > cutNormal
            ? "Mild positive Wits — tendency toward Class II skeletal discrepancy"
            : "Mild negative Wits — tendency toward Class III skeletal discrepancy";
    }

    /// <summary>
    /// These limits must stay equal to the excessive checks in DiagnoseWits so that only
    /// "Excessive" labels are flagged. For example, a female value of 2.0 mm is not flagged, while
    /// 2.1 mm is.
    /// </summary>
    private static bool IsWitsAbnormal(double mm, string gender) =>
        IsFemale(gender) ? (mm > 2.0 || mm < -2.0) : (mm > 1.0 || mm < -3.0);

    // ── Inner record ───────────────────────────────────────────────────────
    public record DiagnosticFinding(
        string Measurement,
        double Value,
        string Unit,
        string Diagnosis,
        bool IsAbnormal);
}
