/*
 * Runs the Ponts, space and cephalometric calculators, the clinical diagnostic engine and
 * Model3DReportIntegrator on inputs that are either built in memory or written to a temporary
 * model folder by WriteModel. Tooth widths are given as distances between two points, and arches
 * as polylines whose summed segment lengths give the available length. The tests pin exact
 * numbers, the order of the results screen, the edges of each status band, and the rule that each
 * engine finding matches the calculator's status for the same measurement.
 */
using System.Text.Json;
using TorriBex.Helpers;
using TorriBex.Models;
using TorriBex.Services;
using Xunit;

namespace TorriBex.Tests;

/// <summary>
/// The calculators, the diagnostic engine and the 3D integrator on data in the program's own file shapes.
/// </summary>
public class CalculatorTests
{
    /// <summary>Widths "1UR"..."5LL" that tell each tooth apart: 8.51 is 1UR, 6.85 is 5UR, 8.61 is 1UL.</summary>
    internal static Dictionary<string, double> DistinctWidths() =>
        new[] { "UR", "UL", "LR", "LL" }.SelectMany((q, qi) => Enumerable.Range(1, 5)
            .Select(n => (Id: $"{n}{q}", W: new[] { 8.5, 6.5, 7.5, 7.0, 6.8 }[n - 1] + 0.01 * n + 0.1 * qi)))
            .ToDictionary(t => t.Id, t => Math.Round(t.W, 2));

    /// <summary>A model folder as Model3DView writes it: measurements.json, arch_measurements.json, arch_width.json.</summary>
    internal static string WriteModel(Dictionary<string, double> widths, double[][]? upper, double[][]? lower, string? archWidthJson = null)
    {
        // Each call gets a fresh temporary folder, so tests never read one another's files.
        string dir = Directory.CreateTempSubdirectory("model3d-").FullName;
        // Each width becomes a record with P1 at the origin and P2 at (width, 0, 0), so the two
        // points lie exactly Distance apart.
        File.WriteAllText(Path.Combine(dir, "measurements.json"), JsonSerializer.Serialize(widths.Select(kv =>
            new { ToothId = kv.Key, Distance = kv.Value, P1 = new[] { 0.0, 0, 0 }, P2 = new[] { kv.Value, 0, 0 } })));
        // An arch passed as null is written as an empty array, so this file always exists unless a
        // test deletes it.
        File.WriteAllText(Path.Combine(dir, "arch_measurements.json"),
            JsonSerializer.Serialize(new { UpperArch = upper ?? [], LowerArch = lower ?? [] }));
        // The arch width file is written only when a test supplies it, as the Ponts test does.
        if (archWidthJson != null) File.WriteAllText(Path.Combine(dir, "arch_width.json"), archWidthJson);
        return dir;
    }

    /// <summary>
    /// Expansion is flagged when a measured width falls below its ideal. In the first row, 36.9 is
    /// under 37.5, so the maxillary arch is flagged. In the second row, 37.5 equals the ideal and
    /// does not flag, and a null mandibular arch reads as needing none.
    /// </summary>
    [Theory]
    // Incisors 8.5 + 6.5 + 8.5 + 6.5 = 30: ideal premolar 30 * 100 / 80 = 37.5, ideal molar 30 * 100 / 64 = 46.875.
    [InlineData("{\"Maxillary\":{\"PremolarWidth\":36.9,\"MolarWidth\":47.0},\"Mandibular\":{\"PremolarWidth\":37.3,\"MolarWidth\":46.0},\"PremolarWidth\":0,\"MolarWidth\":0}", true, true)]
    [InlineData("{\"Maxillary\":{\"PremolarWidth\":37.5,\"MolarWidth\":47.5},\"Mandibular\":null,\"PremolarWidth\":0,\"MolarWidth\":0}", false, false)]
    // The flat layout fills the maxillary arch only.
    [InlineData("{\"Maxillary\":null,\"Mandibular\":null,\"PremolarWidth\":37.0,\"MolarWidth\":44.0}", true, false)]
    public void PontsIdealWidthsAndExpansionFlags(string archWidth, bool maxillaryExpansion, bool mandibularExpansion)
    {
        // 3UR is present but left out of SumIncisors, which counts only teeth 1 and 2 of UR and
        // UL: 8.5 + 6.5 + 8.5 + 6.5 = 30.
        var widths = new Dictionary<string, double> { ["1UR"] = 8.5, ["2UR"] = 6.5, ["1UL"] = 8.5, ["2UL"] = 6.5, ["3UR"] = 7.5 };

        var r = PontsIndexCalculator.Analyze(WriteModel(widths, null, null, archWidth));

        Assert.Equal(30.0, r.SumIncisors, 6);
        Assert.Equal(37.5, r.IdealPremolarMm, 6);
        Assert.Equal(46.875, r.IdealMolarMm, 6);
        Assert.Equal(maxillaryExpansion, r.RequiresMaxillaryExpansion);
        Assert.Equal(mandibularExpansion, r.RequiresMandibularExpansion);
    }

    [Fact]
    public void SpaceAnalysisGivesRequiredAvailableAndDiscrepancyPerArch()
    {
        // The upper widths sum to 36.45 for UR plus 36.95 for UL, which is 73.4 mm, so the
        // maxillary discrepancy is 100 − 73.4 = 26.6 mm.
        var widths = DistinctWidths().Where(kv => kv.Key.Contains('U')).ToDictionary();
        // Upper arch 0 -> (30,40,0) -> (60,80,0): 50 + 50 = 100 mm; lower arch 0 -> (0,0,12): 12 mm, no widths.
        string dir = WriteModel(widths, [[0, 0, 0], [30, 40, 0], [60, 80, 0]], [[0, 0, 0], [0, 0, 12]]);

        var r = SpaceAnalysisCalculator.Analyze(dir);

        Assert.Equal(widths.Values.Sum(), r.Maxillary.RequiredMm, 6);
        Assert.Equal(100.0, r.Maxillary.AvailableMm, 6);
        Assert.Equal(100.0 - widths.Values.Sum(), r.Maxillary.DiscrepancyMm, 6);
        // All five UR and five UL widths count, giving 10 teeth.
        Assert.Equal(10, r.Maxillary.TeethMeasured);
        // The widths are indexed by tooth number on each side. Right side 1 is 1UR at 8.51, and
        // left side 5 is 5UL at 6.95.
        Assert.Equal(8.51, r.Maxillary.RightWidthsByTooth[1]);
        Assert.Equal(6.95, r.Maxillary.LeftWidthsByTooth[5]);
        // The discrepancy is available length minus required width. The lower arch has no widths,
        // so it is 12 − 0 = 12.
        Assert.Equal((0.0, 12.0, 12.0), (r.Mandibular.RequiredMm, r.Mandibular.AvailableMm, r.Mandibular.DiscrepancyMm));

        // Without the arch file there is no available length, so no discrepancy either.
        File.Delete(Path.Combine(dir, "arch_measurements.json"));
        // The same folder is analysed again after its arch file is removed.
        r = SpaceAnalysisCalculator.Analyze(dir);
        Assert.Equal(widths.Values.Sum(), r.Maxillary.RequiredMm, 6);
        Assert.Equal((0.0, 0.0), (r.Maxillary.AvailableMm, r.Maxillary.DiscrepancyMm));
    }

    [Fact]
    public void CephCalculatorListsTheMeasurementsOfTheResultsScreen()
    {
        // S at the origin and N at (100, 0) put the SN line along x. NA points straight down the y
        // axis and NB at 45° from NS, which gives the angle values asserted below.
        var p = new Dictionary<string, Point2D>
        {
            ["S"] = new(0, 0), ["N"] = new(100, 0), ["A"] = new(100, 50), ["B"] = new(50, 50),
            ["Po"] = new(-20, 20), ["Or"] = new(60, 20), ["Go"] = new(0, 120), ["Me"] = new(80, 160), ["Gn"] = new(90, 150),
            ["ANS"] = new(110, 40), ["PNS"] = new(20, 40), ["Pt"] = new(0, 30), ["Ba"] = new(-30, 50), ["Ar"] = new(-10, 60),
            ["U1"] = new(105, 80), ["U1A"] = new(90, 50), ["L1"] = new(100, 82), ["L1A"] = new(80, 120),
            ["Cm"] = new(125, 55), ["Sn"] = new(120, 60), ["Ls"] = new(125, 80), ["G"] = new(110, -10),
            ["Pog'"] = new(110, 150), ["Li"] = new(122, 100), ["SL"] = new(108, 120), ["Prn"] = new(140, 50),
            ["U6"] = new(40, 80),
        };

        // At 2 pixels per mm, pixel distances are halved. With this gender string, Wits gets the 0
        // mm ± 1 norm asserted at the end.
        var results = CephCalculator.CalculateAll(p, pixelsPerMm: 2.0, gender: "أنثى");

        // The full list is compared in order, so adding, renaming or reordering any measurement
        // breaks this assertion.
        Assert.Equal(new[]
        {
            "SNA", "SNB", "ANB", "FMA (FH-MP)", "SN-MP", "PP-MP", "Y-Axis (SGn-FH)", "Facial Axis", "Gonial Angle",
            "Sum of Angles (Bjork)", "U1-SN", "U1-NA", "L1-MP (IMPA)", "L1-NB", "Interincisal", "Nasolabial Angle",
            "Soft Tissue Convexity", "Labiomental Angle", "Upper Lip to E-Line", "Lower Lip to E-Line", "Wits Appraisal", "H-Angle",
        }, results.Select(r => r.Name));
        var v = results.ToDictionary(r => r.Name);
        Assert.Equal(90.0, v["SNA"].Value, 6);
        Assert.Equal(45.0, v["SNB"].Value, 6);
        Assert.Equal(45.0, v["ANB"].Value, 6);
        // ANB 45° lies far above its norm of 2° ± 2, so it reads High.
        Assert.Equal(ResultStatus.High, v["ANB"].Status);
        // A and B on the U6 -> U1 line (direction (65, 0)): 50 px apart, at 2 px per mm.
        Assert.Equal(25.0, v["Wits Appraisal"].Value, 6);
        Assert.Equal((0.0, "0mm (±1)"), (v["Wits Appraisal"].NormalValue, v["Wits Appraisal"].Normal));
    }

    [Theory]
    // ANB norm 2° ± 2; Wits norm 0 mm ± 1 for female, -1 mm ± 1 for male.
    [InlineData("F", 2.0, 0.5)]
    [InlineData("F", 0.5, 0.5)]
    [InlineData("female", 5.5, 1.5)]
    [InlineData("أنثى", -1.0, -1.5)]
    [InlineData("F", 3.0, 3.0)]
    [InlineData("M", 2.0, -1.5)]
    [InlineData("M", 2.0, 0.5)]
    [InlineData("", 2.0, -2.5)]
    [InlineData("M", 2.0, -3.5)]
    public void EngineWitsAndAnbFindingsAgreeWithCalculatorStatus(string gender, double anb, double wits)
    {
        // A and B at 82° and 82 - anb from S about N; A and B at wits apart along the U6 -> U1 line.
        Point2D FromN(double deg) => new(-50 * Math.Cos(deg * Math.PI / 180), 50 * Math.Sin(deg * Math.PI / 180));
        // FromN places A and B so that SNA is 82 and SNB is 82 − anb, which makes ANB equal anb.
        // The second call puts A exactly wits units ahead of B along +x at 1 px per mm. The lists
        // are concatenated, and Single below needs each name to appear once.
        var results = CephCalculator.CalculateAll(new() { ["S"] = new(-100, 0), ["N"] = new(0, 0), ["A"] = FromN(82), ["B"] = FromN(82 - anb) })
            .Concat(CephCalculator.CalculateAll(new() { ["U6"] = new(0, 0), ["U1"] = new(10, 0), ["A"] = new(wits, -20), ["B"] = new(0, 20) }, 1.0, gender))
            .ToList();

        // Rows run through the norms: ANB 5.5 is High and −1 is Low. For female, Wits 1.5 and 3
        // are High and −1.5 is Low. For male, −1.5 is Normal, 0.5 is High and −3.5 is Low.
        var findings = ClinicalDiagnosticEngine.Instance.Evaluate(results, gender);

        foreach (var (name, normal, high, low) in new[] { ("ANB", "Class I ", "Class II ", "Class III "), ("Wits Appraisal", "Normal", "positive", "negative") })
        {
            var status = results.Single(r => r.Name == name).Status;
            var finding = findings.Single(f => f.Measurement == name);
            // The trailing spaces keep "Class I " from matching inside "Class II " or "Class III
            // ".
            Assert.Contains(status switch { ResultStatus.High => high, ResultStatus.Low => low, _ => normal }, finding.Diagnosis);
            // A finding may be marked abnormal only when the calculator's status is not Normal.
            Assert.True(!finding.IsAbnormal || status != ResultStatus.Normal, $"{name} {finding.Diagnosis} vs {status}");
        }
    }

    [Fact]
    public void FacialAxisOpensAsTheChinMovesForwardAndReadsBrachyfacialAbove93()
    {
        // Ba -> N runs forward along x; with Gn straight below Pt the axis meets N -> Ba at 90°.
        var results = new[] { 30.0, 60.0 }.Select(gnX => CephCalculator.CalculateAll(new()
            { ["Ba"] = new(0, 0), ["N"] = new(100, 0), ["Pt"] = new(30, 0), ["Gn"] = new(gnX, 100) })
            .Single(r => r.Name == "Facial Axis")).ToList();

        // With Gn at x = 30, the line Pt → Gn is (0, 100), perpendicular to Ba → N, which gives
        // 90°.
        Assert.Equal(90.0, results[0].Value, 6);
        // With Gn at x = 60, the line Pt → Gn is (30, 100). That leans atan(30/100) ≈ 16.7°
        // forward, about 106.7°, which is above 93.
        Assert.Equal(90.0 + Math.Atan2(30, 100) * 180 / Math.PI, results[1].Value, 6);
        // Only the second, more open result is evaluated.
        var finding = ClinicalDiagnosticEngine.Instance.Evaluate(results.Skip(1), "F").Single();
        Assert.Contains("Brachyfacial", finding.Diagnosis);
    }

    [Theory]
    [InlineData(64.5, "Therapeutic Extraction")]
    [InlineData(65.0, "Therapeutic Extraction")]
    [InlineData(65.2, "Therapeutic Extraction")]
    [InlineData(65.5, "Interproximal Reduction (IPR)")]
    [InlineData(69.0, "Interproximal Reduction (IPR)")]
    [InlineData(69.5, "Case Review / Minimal IPR")]
    [InlineData(70.0, "Case Review / Minimal IPR")]
    [InlineData(70.5, "Space Closure")]
    // No arch traced: no discrepancy and no plan for the widths alone.
    [InlineData(0.0, "Case Review")]
    public void IntegratorBandsCoverEveryDiscrepancy(double upperArchLength, string modality)
    {
        // Ten upper teeth of 7 mm (15 to 25) need 70 mm: the discrepancy is the arch length less 70.
        var widths = new[] { "UR", "UL" }.SelectMany(q => Enumerable.Range(1, 5).Select(n => $"{n}{q}")).ToDictionary(id => id, _ => 7.0);
        // The two-point upper arch lies along x, so its length is exactly upperArchLength; the
        // lower arch is written as empty.
        string dir = WriteModel(widths, [[0, 0, 0], [upperArchLength, 0, 0]], null);

        var metrics = Model3DReportIntegrator.Instance.Analyze(dir);

        // Discrepancies of −4.8 and below give extraction while −4.5 gives IPR, −1 is still IPR
        // while −0.5 is minimal, 0 is minimal and +0.5 is closure. A zero-length arch counts as
        // untraced and gives 0, not −70.
        Assert.Equal(upperArchLength > 0 ? upperArchLength - 70.0 : 0.0, metrics.Upper.Discrepancy, 9);
        Assert.Equal(modality, metrics.TreatmentModality);
    }
}
