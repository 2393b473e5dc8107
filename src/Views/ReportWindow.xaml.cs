/*
 * A WPF window that lays out one patient's cephalometric report on screen and turns it into a PDF.
 * The constructor copies the patient, results, 3D metrics and clinic settings into read-only
 * fields, fills the text runs and grids, and puts the named sections into a fixed order. The
 * Loaded handler applies that order again and, when asked, queues the print step at idle priority.
 * Printing reads the values back from the controls, including the editable physician notes, builds
 * the report data, saves a PDF to a new temp file and opens it with the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.Logging;
using TorriBex.Helpers;
using TorriBex.Models;
using TorriBex.Services;
using static TorriBex.Services.Model3DReportIntegrator;

namespace TorriBex.Views;

/// <summary>
/// Cephalometric clinical report window; the PDF is built with QuestPDF.
/// </summary>
public partial class ReportWindow : Window
{
    /// <summary>
    /// Read only by ReportWindow_Loaded to decide whether the PDF is produced as soon as the window
    /// is idle.
    /// </summary>
    private readonly bool _openPrintDialogOnLoad;
    private readonly Patient _patient;
    private readonly IReadOnlyList<AnalysisResult> _results;
    private readonly Model3DMetrics _model3DMetrics;
    private readonly ClinicSettings _clinicSettings;

    /// <summary>Output order for clinical printing (immune to shuffled nodes in the visual tree).</summary>
    private static readonly string[] ReportSectionOrder =
    [
        nameof(SectionCephSnapshot),
        nameof(SectionCephMeasurements),
        nameof(SectionCast3D),
        nameof(SectionClinicalSummary),
        nameof(SectionTreatmentPlan),
        nameof(SectionPhysicianNotes),
        nameof(SectionSignature),
    ];

    public ReportWindow(
        Patient patient,
        IReadOnlyList<AnalysisResult> results,
        Model3DMetrics model3DMetrics,
        BitmapSource? cephSnapshot,
        bool openPrintDialogOnLoad = true,
        ClinicSettings? clinicSettings = null)
    {
        InitializeComponent();
        _openPrintDialogOnLoad = openPrintDialogOnLoad;
        _patient = patient;
        _results = results;
        _model3DMetrics = model3DMetrics;
        // With no settings passed in, they are loaded here, and this one instance drives both the
        // header binding and the PDF config.
        _clinicSettings = clinicSettings ?? ClinicSettings.Load();

        EnforceReportSectionOrder();

        // Blank or whitespace-only patient fields show an em dash instead of an empty run.
        RunPatientName.Text = string.IsNullOrWhiteSpace(patient.PatientName) ? "—" : patient.PatientName;
        RunPatientId.Text = string.IsNullOrWhiteSpace(patient.PatientIdNumber) ? "—" : patient.PatientIdNumber;
        RunAge.Text = string.IsNullOrWhiteSpace(patient.Age) ? "—" : patient.Age;
        RunGender.Text = string.IsNullOrWhiteSpace(patient.Gender) ? "—" : patient.Gender;
        RunPhone.Text = string.IsNullOrWhiteSpace(patient.PhoneNumber) ? "—" : patient.PhoneNumber;
        // The report date is taken in the clinic's local time at construction, and later goes into
        // the PDF as this same text.
        RunReportDate.Text = DateTime.Now.ToString("yyyy/MM/dd HH:mm");

        MeasurementsGrid.ItemsSource = results;
        Bind3DMetrics(model3DMetrics);
        // The summary is read back from this text block when printing, so the PDF carries exactly
        // what the screen shows.
        AutomatedSummaryText.Text = ClinicalDiagnosticEngine.Instance.BuildAutomatedSummary(results, patient.Gender);

        // A null snapshot leaves the image source as the XAML sets it.
        if (cephSnapshot is not null)
            CephSnapshotImage.Source = cephSnapshot;

        BindClinicInfo(_clinicSettings);
    }

    /// <summary>
    /// Applies clinic name and logo to header, footer, and signature stamp.
    /// </summary>
    private void BindClinicInfo(ClinicSettings clinic)
    {
        // A blank clinic name falls back to a fixed title, but only on screen; the PDF config gets
        // the raw setting.
        var name = string.IsNullOrWhiteSpace(clinic.ClinicName)
            ? "Elvavo Cephalometric and Models Analysis"
            : clinic.ClinicName;

        if (ClinicNameBlock is not null)
            ClinicNameBlock.Text = name;

        // With no path or no file on disk, the method returns early and the logo placeholder stays
        // visible.
        if (string.IsNullOrWhiteSpace(clinic.ClinicLogoPath) || !File.Exists(clinic.ClinicLogoPath))
            return;

        try
        {
            // A relative path makes the Uri constructor throw, and the catch below logs it,
            // leaving the placeholder in place.
            var logo = new BitmapImage(new Uri(clinic.ClinicLogoPath!, UriKind.Absolute));

            if (ClinicLogoImage is not null)
            {
                ClinicLogoImage.Source = logo;
                ClinicLogoPlaceholder.Visibility = Visibility.Collapsed;
                ClinicLogoImage.Visibility = Visibility.Visible;
            }

            if (ClinicStampImage is not null)
            {
                // The same BitmapImage instance serves as both the header logo and the signature
                // stamp.
                ClinicStampImage.Source = logo;
                ClinicStampImage.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            // The error is only logged, so the window still opens without a logo.
            App.Logger?.LogError(ex, "Handled exception");
        }
    }

    /// <summary>
    /// Rebuilds the on-screen / printed stack in canonical medical section order.
    /// </summary>
    private void EnforceReportSectionOrder()
    {
        if (ReportSectionsHost is null)
            return;

        // Children need distinct names, because ToDictionary throws on a duplicate key. Unnamed
        // children, and those not listed in ReportSectionOrder, are not added back and so leave
        // the stack.
        var byName = ReportSectionsHost.Children
            .OfType<FrameworkElement>()
            .Where(fe => !string.IsNullOrEmpty(fe.Name))
            .ToDictionary(fe => fe.Name!, fe => (UIElement)fe);

        // The host is cleared before re-adding because a WPF element can have only one parent, and
        // adding it again while it is still a child throws.
        ReportSectionsHost.Children.Clear();

        foreach (var name in ReportSectionOrder)
        {
            if (byName.TryGetValue(name, out var element) && element is not null)
                ReportSectionsHost.Children.Add(element);
        }
    }

    private void Bind3DMetrics(Model3DMetrics metrics)
    {
        // Without data, two empty arch rows keep the table's shape, and the metrics' error message
        // is shown where one exists.
        if (!metrics.HasData)
        {
            CastAnalysisGrid.ItemsSource = new[]
            {
                new ArchCastRow { ArchName = "Upper Arch" },
                new ArchCastRow { ArchName = "Lower Arch" },
            };
            CastAnalysisFootnote.Text = metrics.ErrorMessage ?? "No 3D measurements found.";
            TreatmentModalityText.Text = "3D data unavailable";
            TreatmentNarrativeText.Text = metrics.ErrorMessage ?? "Complete 3D measurements in Model3D view.";
            RunExpectedDuration.Text = "—";
            return;
        }

        CastAnalysisGrid.ItemsSource = metrics.TableRows;
        // For example, an arch length of 70 with a total teeth width of 73 gives −3, which is
        // shown as crowding.
        CastAnalysisFootnote.Text =
            "Discrepancy = Arch Length − Total Teeth Width. Upper: teeth 15–25 | Lower: teeth 35–45. Negative (red) = crowding.";

        TreatmentModalityText.Text = metrics.TreatmentModality;
        TreatmentNarrativeText.Text = metrics.TreatmentNarrative;
        RunExpectedDuration.Text = metrics.ExpectedDuration;
    }

    private void ReportWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The order is applied again after load and layout is forced so that a print started right
        // away sees settled sections.
        EnforceReportSectionOrder();
        MainReportStack?.UpdateLayout();
        ReportSectionsHost?.UpdateLayout();

        if (!_openPrintDialogOnLoad)
            return;

        // ApplicationIdle runs the print only after pending layout, rendering and input work is
        // done.
        Dispatcher.BeginInvoke(
            new Action(ShowPrintDialogWhenLayoutReady),
            System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void ShowPrintDialogWhenLayoutReady()
    {
        BtnPrintPdf_Click(this, new RoutedEventArgs());
    }

    private void BtnPrintPdf_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            MainReportStack?.UpdateLayout();
            ReportSectionsHost?.UpdateLayout();

            // Values come from the controls rather than the fields, so edits made to the notes box
            // are included; a missing control gives an empty string.
            var findings = AutomatedSummaryText?.Text ?? "";
            var duration = RunExpectedDuration?.Text ?? "";
            var notes = PhysicianNotesBox?.Text ?? "";
            var date = RunReportDate?.Text ?? "";

            var narrative = (TreatmentModalityText?.Text ?? "") + "\n" + (TreatmentNarrativeText?.Text ?? "");
            // Trimming drops the joining newline when one part is empty, e.g. "" + "\n" +
            // "Extraction" becomes "Extraction".
            narrative = narrative.Trim('\n');

            var report = CephPrintManager.BuildReportData(
                _patient,
                _clinicSettings,
                _results.ToList(),
                findings,
                narrative,
                duration,
                notes,
                date);

            var config = new CephPrintConfig
            {
                Language = ReportLanguage.Arabic,
                ClinicName = _clinicSettings.ClinicName,
                ClinicLogoPath = _clinicSettings.ClinicLogoPath,
            };

            // The "N" GUID format gives 32 hex digits, so each report goes to its own temp file,
            // which is left there for the viewer to open.
            var temp = SecurityHelper.SecurePathCombine(
                Path.GetTempPath(),
                $"ElvavoReport_{Guid.NewGuid():N}.pdf");

            var printer = new CephPrintManager();
            printer.SaveToPdf(temp, report, config);
            // UseShellExecute hands the file to the PDF handler that Windows has registered.
            Process.Start(new ProcessStartInfo(temp) { UseShellExecute = true, Verb = "open" });
        }
        catch (Exception ex)
        {
            // Any failure in building, saving or opening shows a warning with the exception
            // message, and the window stays open.
            CustomMessageBox.Show("تعذر إنشاء التقرير: " + ex.Message, "Print", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
