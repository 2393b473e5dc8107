/*
 * Shows a blocking screen when license validation reports a clock or licensing-security problem,
 * and offers only Retry or exit. The constructor stamps the current local time and, for
 * LicensingSecurity, replaces the title and explanation text; any other reason keeps the text
 * defined in XAML. Retry refreshes the time and re-runs ActivationManager.ValidateCurrentLicense.
 * The two problem states keep the user on this screen with a warning dialog, and every other
 * status hands navigation to the owning MainWindow.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using TorriBex.Services;

namespace TorriBex.Views
{
    /// <summary>
    /// Shown when the clock-tamper detector fires on startup (or on Retry).
    /// Blocks the user from proceeding until they confirm the system clock is correct.
    /// </summary>
    public partial class ClockTamperedView : UserControl
    {
        /// <summary>
        /// Owning window, used only to navigate once a retry succeeds; it is not null-checked, so
        /// callers must pass a live window.
        /// </summary>
        private readonly MainWindow _mainWindow;

        /// <summary>
        /// The reason defaults to ClockTampered, and only LicensingSecurity changes the displayed
        /// wording.
        /// </summary>
        public ClockTamperedView(MainWindow mainWindow, TorriBex.Services.LicenseStatus reason = TorriBex.Services.LicenseStatus.ClockTampered)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            // Shows the local time so the user can compare it with the real time; the format has
            // two spaces between date and time.
            txtCurrentTime.Text = DateTime.Now.ToString("yyyy/MM/dd  HH:mm:ss");

            if (reason == TorriBex.Services.LicenseStatus.LicensingSecurity)
            {
                txtClockTitle.Text = "تحذير: تم اكتشاف تلاعب في ملفات الحماية";
                txtClockExplanation.Text = "تم حذف أو إتلاف ملفات حماية الترخيص المحلية بشكل مشبوه.\n" +
                                           "لا يمكن التحقق من صحة حالة الترخيص بشكل آمن.\n\n" +
                                           "يرجى التواصل مع مؤسسة الأفق للبرمجيات لإعادة التفعيل أو استعادة الرخصة.";
            }
        }

        private void btnRetry_Click(object sender, RoutedEventArgs e)
        {
            // Refresh the displayed time before re-checking.
            txtCurrentTime.Text = DateTime.Now.ToString("yyyy/MM/dd  HH:mm:ss");

            // Runs the full license check again, and its Status alone decides whether the view
            // stays open or navigates away.
            var revalidated = ActivationManager.ValidateCurrentLicense();
            switch (revalidated.Status)
            {
                case LicenseStatus.ClockTampered:
                    CustomMessageBox.Show(
                        "لا يزال التاريخ يبدو غير صحيح مقارنةً بآخر تشغيل موثوق.\n" +
                        "يرجى ضبط التاريخ والوقت الصحيحَيْن ثم المحاولة مجدداً.",
                        "تحقق من التاريخ",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    break;
                case LicenseStatus.LicensingSecurity:
                    CustomMessageBox.Show(
                        "لا تزال ملفات حماية الترخيص تبدو مفقودة أو متلاعباً بها.\n" +
                        "يرجى التواصل مع مؤسسة الأفق للبرمجيات للحصول على مفتاح تفعيل جديد.",
                        "تحذير أمني",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    break;
                case LicenseStatus.Expired:
                    _mainWindow.NavigateToExpiredLicense();
                    break;
                case LicenseStatus.Valid:
                    // Exact, case-sensitive string match, so any other spelling of the type counts
                    // as non-trial.
                    bool isFirstTrial = revalidated.LicenseType == "Trial";
                    // Starts false, so if the database query below throws, the user is sent to
                    // first-run setup rather than login.
                    bool hasUsers = false;
                    try
                    {
                        using (var context = new Data.AppDbContext())
                        {
                            hasUsers = context.Users.Any();
                        }
                    }
                    catch (Exception ex)
                    {
                        App.Logger?.LogError(ex, "Handled exception");
                    }

                    // Order matters: no users means first-run setup for any license type; a trial
                    // with users goes to Welcome; anything else goes to Login.
                    if (!hasUsers)
                    {
                        _mainWindow.NavigateToFirstRunSetup();
                    }
                    else if (isFirstTrial)
                    {
                        _mainWindow.NavigateToWelcome();
                    }
                    else
                    {
                        _mainWindow.NavigateToLogin();
                    }
                    break;
                // Any status not handled above falls back to the welcome screen.
                default:
                    _mainWindow.NavigateToWelcome();
                    break;
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole application, not just this view.
            Application.Current.Shutdown();
        }
    }
}
