/*
 * Plain data holders used for report output: print settings for the cephalometric report, plus the
 * values filled into a Bolton tooth-width report and a cephalometric report. No behaviour lives
 * here. Strings start empty, and nested objects and collections start as new instances, so readers
 * need no null checks unless a caller assigns null.
 */
using System.Collections.Generic;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using TorriBex.Models;

namespace TorriBex.Services
{
    /// <summary>
    /// إعدادات طباعة تقرير القياسات السيفالومترية.
    /// </summary>
    public class CephPrintConfig
    {
        public string ClinicName { get; set; } = "";
        public string ClinicLogoPath { get; set; } = "";
        public ReportLanguage Language { get; set; }
        public string ReportTitle { get; set; } = "";
        /// <summary>
        /// Unless changed, reports show the confidential footer, use a margin value of 15 and the
        /// Arial font family.
        /// </summary>
        public bool ShowConfidentialFooter { get; set; } = true;
        public float MarginMm { get; set; } = 15f;
        public string FontFamily { get; set; } = "Arial";
    }

    /// <summary>
    /// بيانات تقرير قياسات بولتن السنية.
    /// </summary>
    public class BoltonReportData
    {
        public Patient Patient { get; set; } = new();
        public ClinicSettings Clinic { get; set; } = new();
        public string ReportDate { get; set; } = "";
        
        /// <summary>
        /// Widths are looked up by string key. Max33, Mand33, Max66, Mand66 and both ratios are
        /// stored as given by the caller, not computed here.
        /// </summary>
        public Dictionary<string, double> Widths { get; set; } = new();
        
        public double Max33 { get; set; }
        public double Mand33 { get; set; }
        public double Max66 { get; set; }
        public double Mand66 { get; set; }
        public double AnteriorRatio { get; set; }
        public double OverallRatio { get; set; }
        public string ClinicalInterpretationText1 { get; set; } = "";
        public string ClinicalInterpretationText2 { get; set; } = "";
        public string ClinicalSignificance { get; set; } = "";
        public string EducationalNote { get; set; } = "";
    }

    /// <summary>
    /// بيانات تقرير القياسات السيفالومترية.
    /// </summary>
    public class CephReportData
    {
        public Patient Patient { get; set; } = new();
        public ClinicSettings Clinic { get; set; } = new();
        public List<AnalysisResult> Measurements { get; set; } = new();
        public string ClinicalSummary { get; set; } = "";
        public string TreatmentPlan { get; set; } = "";
        public string ExpectedDuration { get; set; } = "";
        public string PhysicianNotes { get; set; } = "";
        public string ReportDate { get; set; } = "";
    }
}
