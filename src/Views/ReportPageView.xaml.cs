/*
 * Builds a patient's report page: it fills the header from the patient, binds measurement results
 * and 3D cast metrics, adds an automated summary, then puts the named report sections into a fixed
 * order. Clinic settings are loaded once in the constructor and used for both the on-screen header
 * and the PDF configuration. The edit button switches the physician notes box between read-only
 * and editable. Printing reads back the texts the controls show at that moment, including edited
 * notes and the displayed date, and writes them to a uniquely named temporary PDF that the shell
 * then opens.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorriBex.Helpers;
using TorriBex.Models;
using TorriBex.Services;
using SecurityHelper = TorriBex.Helpers.SecurityHelper;

namespace TorriBex.Views
{
    public partial class ReportPageView : UserControl
    {
        private readonly MainWindow _mainWindow;
        private readonly Patient _patient;
        private readonly IReadOnlyList<AnalysisResult> _results;
        private readonly ClinicSettings _clinicSettings;
        /// <summary>
        /// Starts false. Only the edit button flips it, and it drives the notes box state and the
        /// button label.
        /// </summary>
        private bool _isEditing;

        public ReportPageView(
            MainWindow mainWindow,
            Patient patient,
            IReadOnlyList<AnalysisResult> results,
            Model3DReportIntegrator.Model3DMetrics model3DMetrics,
            BitmapSource? cephSnapshot)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            _patient = patient;
            _results = results;
            // Loaded only here, so later changes to the clinic settings are not seen by this page
            // or by its PDF output.
            _clinicSettings = ClinicSettings.Load();

            // Blank or whitespace values show a dash. Printing never reads these runs back; it
            // passes _patient itself.
            RunPatientName.Text = string.IsNullOrWhiteSpace(patient.PatientName) ? "—" : patient.PatientName;
            RunPatientId.Text = string.IsNullOrWhiteSpace(patient.PatientIdNumber) ? "—" : patient.PatientIdNumber;
            RunAge.Text = string.IsNullOrWhiteSpace(patient.Age) ? "—" : patient.Age;
            RunGender.Text = string.IsNullOrWhiteSpace(patient.Gender) ? "—" : patient.Gender;
            RunPhone.Text = string.IsNullOrWhiteSpace(patient.PhoneNumber) ? "—" : patient.PhoneNumber;
            // The time is taken in the clinic's local time, and this exact text is the date passed
            // to the PDF.
            RunReportDate.Text = System.DateTime.Now.ToString("yyyy/MM/dd HH:mm");

            MeasurementsGrid.ItemsSource = results;
            Bind3DMetrics(model3DMetrics);
            // The summary uses the results and the patient's gender. Printing later reads this
            // text back as the clinic summary.
            AutomatedSummaryText.Text = ClinicalDiagnosticEngine.Instance.BuildAutomatedSummary(results, patient.Gender);

            if (cephSnapshot != null)
                CephSnapshotImage.Source = cephSnapshot;

            BindClinicInfo();
            // Must run after InitializeComponent, because it moves the named children that the
            // XAML creates.
            EnforceReportSectionOrder();
        }

        private void BindClinicInfo()
        {
            // This fallback is only for display. The PDF config receives the raw ClinicName, which
            // may be empty.
            var name = string.IsNullOrWhiteSpace(_clinicSettings.ClinicName)
                ? "Elvavo Cephalometric and Models Analysis"
                : _clinicSettings.ClinicName;
            ClinicNameBlock.Text = name;

            // The logo is loaded only when the path is non-empty and the file exists. If loading
            // throws, the placeholder stays visible.
            if (!string.IsNullOrWhiteSpace(_clinicSettings.ClinicLogoPath) && File.Exists(_clinicSettings.ClinicLogoPath))
            {
                try
                {
                    var bmp = new BitmapImage(new System.Uri(_clinicSettings.ClinicLogoPath, System.UriKind.Absolute));
                    ClinicLogoImage.Source = bmp;
                    ClinicLogoPlaceholder.Visibility = Visibility.Collapsed;
                    ClinicLogoImage.Visibility = Visibility.Visible;
                    // The same bitmap is reused as the stamp, which is shown only when that
                    // control exists.
                    if (ClinicStampImage != null)
                    {
                        ClinicStampImage.Source = bmp;
                        ClinicStampImage.Visibility = Visibility.Visible;
                    }
                }
                catch
                {
                    // Keep placeholder.
                }
            }
        }

        /// <summary>Fixed document order: Snapshot → Measurements → 3D → Summary → Treatment → Notes → Signature.</summary>
        private void EnforceReportSectionOrder()
        {
            if (ReportSectionsHost == null)
                return;

            // Only children that are FrameworkElements with a non-empty Name can be placed below.
            var byName = ReportSectionsHost.Children
                .OfType<FrameworkElement>()
                .Where(fe => !string.IsNullOrEmpty(fe.Name))
                .ToDictionary(fe => fe.Name, fe => (UIElement)fe);

            // Clearing detaches every child, so any child not named in the list below is removed
            // from the host rather than reordered.
            ReportSectionsHost.Children.Clear();
            foreach (var sectionName in new[]
                     {
                         "SectionCephSnapshot",
                         "SectionCephMeasurements",
                         "SectionCast3D",
                         "SectionClinicalSummary",
                         "SectionTreatmentPlan",
                         "SectionPhysicianNotes",
                         "SectionSignature"
                     })
            {
                // Names that are absent are skipped, and the sections that are present keep the
                // fixed order.
                if (byName.TryGetValue(sectionName, out var el) && el != null)
                    ReportSectionsHost.Children.Add(el);
            }
        }

        private void Bind3DMetrics(Model3DReportIntegrator.Model3DMetrics metrics)
        {
            // With no data, two placeholder rows keep the upper and lower rows in the table. If an
            // error message exists, it replaces both the default footnote and the default
            // narrative.
            if (!metrics.HasData)
            {
                CastAnalysisGrid.ItemsSource = new[]
                {
                    new Model3DReportIntegrator.ArchCastRow { ArchName = "Upper Arch" },
                    new Model3DReportIntegrator.ArchCastRow { ArchName = "Lower Arch" }
                };
                CastAnalysisFootnote.Text = metrics.ErrorMessage ?? "No 3D measurements found.";
                TreatmentModalityText.Text = "3D data unavailable";
                TreatmentNarrativeText.Text = metrics.ErrorMessage ?? "Complete 3D measurements in Model3D view.";
                RunExpectedDuration.Text = "—";
                return;
            }

            CastAnalysisGrid.ItemsSource = metrics.TableRows;
            // For example, an arch length of 70 with a total teeth width of 73 gives −3, which
            // means crowding.
            CastAnalysisFootnote.Text = "Discrepancy = Arch Length − Total Teeth Width. Upper: teeth 15–25 | Lower: teeth 35–45. Negative (red) = crowding.";
            TreatmentModalityText.Text = metrics.TreatmentModality;
            TreatmentNarrativeText.Text = metrics.TreatmentNarrative;
            RunExpectedDuration.Text = metrics.ExpectedDuration;
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToResults(_patient);
        }

        private void BtnHome_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToDashboard();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Close goes to the same place as Back.
            _mainWindow.NavigateToResults(_patient);
        }

        private void BtnEdit_Click(object sender, RoutedEventArgs e)
        {
            // The first click makes the notes editable on a yellow background, and the next click
            // makes them read-only again. Nothing is saved here; the text is kept only in the box
            // until it is printed.
            _isEditing = !_isEditing;
            PhysicianNotesBox.IsReadOnly = !_isEditing;
            PhysicianNotesBox.Background = _isEditing ? System.Windows.Media.Brushes.LightYellow : System.Windows.Media.Brushes.White;
            BtnEdit.Content = _isEditing ? "حفظ" : "تعديل";
        }

        private void BtnPrintPdf_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var clinicSummary = AutomatedSummaryText?.Text ?? "";
                // The modality and the narrative are joined by a newline. Trim('\n') below drops a
                // newline left at either end, so an empty modality with narrative "X" gives "X".
                var treatment = (TreatmentModalityText?.Text ?? "") + "\n" + (TreatmentNarrativeText?.Text ?? "");
                var expectedDur = RunExpectedDuration?.Text ?? "";
                var doctor = PhysicianNotesBox?.Text ?? "";
                var reportDate = RunReportDate?.Text ?? "";

                var data = CephPrintManager.BuildReportData(
                    _patient,
                    _clinicSettings,
                    _results.ToList(),
                    clinicSummary,
                    treatment.Trim('\n'),
                    expectedDur,
                    doctor,
                    reportDate);

                var config = new CephPrintConfig
                {
                    Language = ReportLanguage.Arabic,
                    ClinicName = _clinicSettings.ClinicName,
                    ClinicLogoPath = _clinicSettings.ClinicLogoPath
                };

                // The "N" format gives 32 hex digits with no hyphens, so each print writes a new
                // temp file and never overwrites an earlier one.
                var pdfPath = SecurityHelper.SecurePathCombine(Path.GetTempPath(), $"ElvavoReport_{System.Guid.NewGuid():N}.pdf");
                var manager = new CephPrintManager();
                manager.SaveToPdf(pdfPath, data, config);

                // UseShellExecute lets the operating system open the PDF path with its associated
                // application.
                Process.Start(new ProcessStartInfo(pdfPath) { UseShellExecute = true, Verb = "open" });
            }
            catch (System.Exception ex)
            {
                // Any failure while building, saving or opening the report is shown as a warning
                // with the exception message, and it is not rethrown.
                CustomMessageBox.Show($"تعذر إنشاء التقرير: {ex.Message}", "PDF",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
