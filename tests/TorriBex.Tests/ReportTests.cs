/*
 * Builds every PDF report the screens offer, in Arabic and in left-to-right English, and checks
 * that each output starts with the PDF signature. A second test turns the space report into text
 * with pdftotext and checks the table layout row by row. The static constructor registers a font
 * before any report is drawn, and the model JSON and tooth widths come from CalculatorTests
 * helpers.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using QuestPDF.Drawing;
using TorriBex.Helpers;
using TorriBex.Models;
using TorriBex.Services;
using Xunit;

namespace TorriBex.Tests;

/// <summary>
/// The PDF reports as the screens build them, in Arabic and English.
/// </summary>
public class ReportTests
{
    // Linux has no Arial: Debian's DejaVu Sans (fonts-dejavu-core) stands in under the family name the reports ask for.
    static ReportTests()
    {
        // OpenRead throws if the font file is absent, and then every test in the class fails.
        using var font = File.OpenRead("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
#pragma warning disable CS0618 // obsolete since 2026.9, yet it still registers the face under the given name
        FontManager.RegisterFontWithCustomName("Arial", font);
#pragma warning restore CS0618
    }

    private static readonly Patient Patient = new() { PatientIdNumber = "P-700", PatientName = "سارة أحمد", Age = "14", Gender = "أنثى" };
    private static readonly ClinicSettings Clinic = new() { ClinicName = "عيادة التقويم" };

    /// <summary>
    /// A PDF file always begins with the ASCII header "%PDF".
    /// </summary>
    private static void AssertPdf(byte[] bytes) => Assert.Equal("%PDF", Encoding.ASCII.GetString(bytes, 0, 4));

    [Theory]
    [InlineData(ReportLanguage.Arabic)]
    [InlineData(ReportLanguage.EnglishLtr)]
    public void EveryReportIsProducedAsPdf(ReportLanguage language)
    {
        var widths = CalculatorTests.DistinctWidths();
        string model = CalculatorTests.WriteModel(widths, [[0, 0, 0], [40, 30, 0], [80, 0, 0]], [[0, 0, 0], [35, 25, 0], [70, 0, 0]],
            "{\"Maxillary\":{\"PremolarWidth\":36.0,\"MolarWidth\":45.0},\"Mandibular\":{\"PremolarWidth\":35.0,\"MolarWidth\":44.0},\"PremolarWidth\":0,\"MolarWidth\":0}");
        var config = new CephPrintConfig { Language = language, ClinicName = Clinic.ClinicName };
        var manager = new CephPrintManager();

        // As ReportPageView: the results screen's measurements, the engine's summary, the integrator's plan.
        var results = CephCalculator.CalculateAll(new()
        {
            ["S"] = new(0, 0), ["N"] = new(100, 0), ["A"] = new(100, 50), ["B"] = new(95, 55), ["U6"] = new(40, 80), ["U1"] = new(105, 80),
        }, 2.0, Patient.Gender);
        var metrics = Model3DReportIntegrator.Instance.Analyze(model);
        // The plan text joins treatment modality and narrative with a line break, and the same
        // metrics supply the expected duration.
        var data = CephPrintManager.BuildReportData(Patient, Clinic, results,
            ClinicalDiagnosticEngine.Instance.BuildAutomatedSummary(results, Patient.Gender),
            metrics.TreatmentModality + "\n" + metrics.TreatmentNarrative, metrics.ExpectedDuration, "ملاحظات الطبيب", "2026/01/15");
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "report.pdf");
        // SaveToPdf writes the main report to a file, while the other generators return bytes that
        // are checked directly.
        manager.SaveToPdf(path, data, config);

        AssertPdf(File.ReadAllBytes(path));
        AssertPdf(manager.GeneratePontsPdf(new PontsReportData { Patient = Patient, Clinic = Clinic, Result = PontsIndexCalculator.Analyze(model) }, config));
        AssertPdf(manager.GenerateSpacePdf(new SpaceReportData { Patient = Patient, Clinic = Clinic, Result = SpaceAnalysisCalculator.Analyze(model) }, config));
        // The ratios agree with the sums given: 36.2 / 46.8 × 100 ≈ 77.35 and 86.0 / 94.0 × 100 ≈
        // 91.49.
        AssertPdf(manager.GenerateBoltonPdf(new BoltonReportData
        {
            Patient = Patient, Clinic = Clinic, Widths = widths, Max33 = 46.8, Mand33 = 36.2, Max66 = 94.0, Mand66 = 86.0,
            AnteriorRatio = 77.35, OverallRatio = 91.49, ClinicalInterpretationText1 = "نسبة أمامية طبيعية", EducationalNote = "Bolton 1958",
        }, config));
    }

    [Fact]
    public void SpacePdfShowsEachToothWidthOnItsOwnRow()
    {
        string model = CalculatorTests.WriteModel(CalculatorTests.DistinctWidths(), null, null);
        var data = new SpaceReportData { Patient = Patient, Clinic = Clinic, Result = SpaceAnalysisCalculator.Analyze(model) };
        string pdf = Path.Combine(Directory.CreateTempSubdirectory().FullName, "space.pdf");
        // English is chosen so the row labels in the extracted text read as written in the names
        // array below.
        File.WriteAllBytes(pdf, new CephPrintManager().GenerateSpacePdf(data, new CephPrintConfig { Language = ReportLanguage.EnglishLtr }));

        // pdftotext must be on the PATH. The -layout option keeps each table row on one line, and
        // "-" sends the text to standard output.
        var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", ["-layout", pdf, "-"]) { RedirectStandardOutput = true })!;
        string text = pdftotext.StandardOutput.ReadToEnd();
        // The output is read to the end before waiting, so a full pipe cannot leave the child
        // process blocked.
        pdftotext.WaitForExit();

        // Per row: the maxillary right and left widths, then the mandibular ones (UR, UL, LR, LL add 0, 0.1, 0.2, 0.3).
        var names = new[] { "Central (1)", "Lateral (2)", "Canine (3)", "1st Pre (4)", "2nd Pre (5)" };
        var baseWidths = new[] { 8.51, 6.52, 7.53, 7.04, 6.85 };
        for (int i = 0; i < 5; i++)
        {
            // For i = 0 the pattern needs Central (1), 8.51, 8.61, Central (1) again, 8.71 and
            // 8.81, separated by whitespace.
            string w(double add) => (baseWidths[i] + add).ToString("F2");
            // Escaping is needed because the names contain parentheses.
            string name = Regex.Escape(names[i]);
            Assert.Matches($@"{name}\s+{w(0)}\s+{w(0.1)}\s+{name}\s+{w(0.2)}\s+{w(0.3)}", text);
        }
    }
}
