/*
 * Builds the application's dependency-injection container when WPF starts, registering one shared
 * current-user service and transient database context, patient service and views. It exposes the
 * built provider and a logger that writes to debug output through static properties, so code
 * outside the container can resolve from it. It then creates the database schema if it is missing.
 * Any failure in that step shows an error box and shuts the application down.
 */
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorriBex.Services;
using TorriBex.Data;
using TorriBex.Views;

namespace TorriBex;

public partial class App : Application
{
    /// <summary>
    /// Static so that objects created outside the container, such as MainWindow, can reach it; it
    /// stays null until OnStartup has run.
    /// </summary>
    public static IServiceProvider? ServiceProvider { get; private set; }
    public static ILogger<App>? Logger { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var services = new ServiceCollection();
        services.AddLogging(configure => configure.AddDebug());
        // Singleton gives every consumer the same instance for the whole run, while each transient
        // registration below yields a new instance on every resolve.
        services.AddSingleton<ICurrentUserService, CurrentUserService>();
        services.AddTransient<AppDbContext>();
        services.AddTransient<Services.PatientService>();
        services.AddTransient<FirstRunSetupView>();
        services.AddTransient<WelcomeView>();
        services.AddTransient<ActivationView>();
        services.AddTransient<LoginView>();
        services.AddTransient<DashboardView>();
        services.AddTransient<SettingsView>();
        services.AddTransient<AddPatientView>();
        services.AddTransient<ActiveAppointmentsView>();
        services.AddTransient<SearchPatientView>();
        services.AddTransient<EditPatientView>();
        services.AddTransient<PatientDetailsView>();
        services.AddTransient<CephAnalysisView>();
        services.AddTransient<AnalysisLabView>();
        services.AddTransient<Model3DView>();
        services.AddTransient<CephDiagramView>();
        services.AddTransient<DrawingLabView>();
        services.AddTransient<BoltonAnalysisView>();
        services.AddTransient<PontsAnalysisView>();
        services.AddTransient<SpaceAnalysisView>();
        services.AddTransient<MoyersAnalysisView>();
        ServiceProvider = services.BuildServiceProvider();
        Logger = ServiceProvider.GetRequiredService<ILogger<App>>();

        // Ensure the database exists on startup
        try 
        {
            // The scope tracks the transient context it resolves, so disposing the scope at the
            // end of the block also disposes the context.
            using (var scope = ServiceProvider.CreateScope())
            {
                var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                db.Database.EnsureCreated();
            }
        }
        catch (Exception ex)
        {
            CustomMessageBox.Show($"Startup Database Error: {ex.Message}", "Critical Error", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }
}
