/*
 * Carries what a Ponts or space-analysis report needs: the patient, the clinic settings, a
 * preformatted date string and the calculator result. Every property starts initialised, so none
 * is null by default.
 */
using TorriBex.Models;

namespace TorriBex.Services;

public class PontsReportData
{
    public Patient Patient { get; set; } = new();
    public ClinicSettings Clinic { get; set; } = new();
    public string ReportDate { get; set; } = "";
    public PontsIndexCalculator.PontsAnalysisResult Result { get; set; } = new();
}

public class SpaceReportData
{
    public Patient Patient { get; set; } = new();
    public ClinicSettings Clinic { get; set; } = new();
    public string ReportDate { get; set; } = "";
    public SpaceAnalysisCalculator.SpaceAnalysisResult Result { get; set; } = new();
}
