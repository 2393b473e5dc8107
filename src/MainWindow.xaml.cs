/*
 * Picks the window's first screen and then serves as the navigation hub for the whole app. Each
 * NavigateTo method replaces MainContent with a newly built view, passing this window and, where
 * given, a patient as extra constructor arguments. The constructor first checks the database for
 * any user, then validates the license and maps its status to a starting screen.
 * App.ServiceProvider must already be set when the window is constructed.
 */
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using TorriBex.Data;
using TorriBex.Services;
using TorriBex.Views;

namespace TorriBex;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        
        bool hasUsers = false;
        try
        {
            using (var scope = App.ServiceProvider!.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                // EnsureCreated does nothing when the database already exists, so repeating it
                // here only costs a check.
                db.Database.EnsureCreated();
                // Any() runs an existence query and loads no rows; the result is true once a
                // single user exists.
                hasUsers = db.Users.Any();
            }
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show($"Startup Database Error: {ex.Message}", "Critical Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Application.Current.Shutdown();
            // Shutdown only queues the exit, so without this return the license check and
            // navigation below would still run.
            return;
        }

        var licenseStatus = ActivationManager.ValidateCurrentLicense();

        // If this is a fresh install with no users, show the welcome screen
        if (!hasUsers)
        {
            NavigateToWelcome();
            return;
        }

        // With at least one user: a tamper or security status opens the clock-tamper view with
        // that status. Expired opens the expired view. Valid opens welcome for Trial and login for
        // any other type. Every other status opens welcome.
        switch (licenseStatus.Status)
        {
            case LicenseStatus.ClockTampered:
            case LicenseStatus.LicensingSecurity:
                NavigateToClockTampered(licenseStatus.Status);
                break;
            
            case LicenseStatus.Expired:
                NavigateToExpiredLicense();
                break;

            case LicenseStatus.Valid:
                // Exact, case-sensitive comparison, so a type of "trial" would go to login.
                if (licenseStatus.LicenseType == "Trial")
                {
                    // Trial installations get the welcome screen
                    NavigateToWelcome();
                }
                else
                {
                    NavigateToLogin();
                }
                break;

            case LicenseStatus.MissingLicense:
            case LicenseStatus.InvalidSignature:
            case LicenseStatus.MachineMismatch:
            default: // InvalidLicense, default fallback
                NavigateToWelcome();
                break;
        }
    }

    /// <summary>
    /// ActivatorUtilities fills constructor parameters from the provider and matches the extra
    /// arguments to the rest. Each call builds a new view, so a screen's state is lost when
    /// navigating away and back.
    /// </summary>
    public void NavigateToFirstRunSetup() => MainContent.Content = ActivatorUtilities.CreateInstance<FirstRunSetupView>(App.ServiceProvider!, this);
    public void NavigateToWelcome() => MainContent.Content = ActivatorUtilities.CreateInstance<WelcomeView>(App.ServiceProvider!, this);
    public void NavigateToActivation() => MainContent.Content = ActivatorUtilities.CreateInstance<ActivationView>(App.ServiceProvider!, this);
    public void NavigateToLogin() => MainContent.Content = ActivatorUtilities.CreateInstance<LoginView>(App.ServiceProvider!, this);
    public void NavigateToDashboard() => MainContent.Content = ActivatorUtilities.CreateInstance<DashboardView>(App.ServiceProvider!, this);
    public void NavigateToSettings() => MainContent.Content = ActivatorUtilities.CreateInstance<SettingsView>(App.ServiceProvider!, this);
    public void NavigateToAddPatient() => MainContent.Content = ActivatorUtilities.CreateInstance<AddPatientView>(App.ServiceProvider!, this);
    public void NavigateToActiveAppointments() => MainContent.Content = ActivatorUtilities.CreateInstance<ActiveAppointmentsView>(App.ServiceProvider!, this);
    public void NavigateToSearchPatient() => MainContent.Content = ActivatorUtilities.CreateInstance<SearchPatientView>(App.ServiceProvider!, this);
    public void NavigateToEditPatient(Models.Patient patient) => MainContent.Content = ActivatorUtilities.CreateInstance<EditPatientView>(App.ServiceProvider!, this, patient);
    public void NavigateToPatientDetails(Models.Patient patient) => MainContent.Content = ActivatorUtilities.CreateInstance<PatientDetailsView>(App.ServiceProvider!, this, patient);
    public void NavigateToCephDiagram(Models.Patient patient) => MainContent.Content = ActivatorUtilities.CreateInstance<CephDiagramView>(App.ServiceProvider!, this, patient);
    public void NavigateToCephAnalysis(Models.Patient patient) => MainContent.Content = ActivatorUtilities.CreateInstance<CephAnalysisView>(App.ServiceProvider!, this, patient);
    public void NavigateToResults(Models.Patient patient) => MainContent.Content = ActivatorUtilities.CreateInstance<ResultsView>(App.ServiceProvider!, this, patient);
    public void NavigateToModel3D(Models.Patient patient) => MainContent.Content = ActivatorUtilities.CreateInstance<Model3DView>(App.ServiceProvider!, this, patient);
    public void NavigateToAnalysisLab(Models.Patient patient) => MainContent.Content = ActivatorUtilities.CreateInstance<AnalysisLabView>(App.ServiceProvider!, this, patient);
    
    public void NavigateToReportPage(Models.Patient patient, 
                             System.Collections.Generic.IReadOnlyList<Models.AnalysisResult> results, 
                             TorriBex.Services.Model3DReportIntegrator.Model3DMetrics? model3DMetrics, 
                             System.Windows.Media.Imaging.BitmapSource? cephSnapshot) 
    { 
        // Built directly: the view takes no services, and ActivatorUtilities rejects a null
        // argument, such as the snapshot of an image area that could not be rendered.
        MainContent.Content = new ReportPageView(this, patient, results, model3DMetrics!, cephSnapshot); 
    }
    public void NavigateToExpiredLicense() => MainContent.Content = ActivatorUtilities.CreateInstance<ExpiredLicenseView>(App.ServiceProvider!, this);
    
    /// <summary>
    /// Without an argument the view opens as a clock-tamper case; the constructor passes the actual
    /// status for both tamper cases.
    /// </summary>
    public void NavigateToClockTampered(LicenseStatus reason = LicenseStatus.ClockTampered) => MainContent.Content = ActivatorUtilities.CreateInstance<ClockTamperedView>(App.ServiceProvider!, this, reason);
}
