/*
 * Builds the main dashboard: a badge naming the license kind, an alert banner for trial exhaustion
 * or an approaching expiry, and buttons that hand navigation to the owning MainWindow. The
 * constructor runs CheckLicenseStatus once, so the badge and banner reflect license and database
 * state only as of the moment the view is created. Trial usage is taken as the larger of the
 * stored trial counter and the number of patient rows, so either source can push the count up but
 * neither can lower it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.Logging;
using TorriBex.Services;

namespace TorriBex.Views
{
    public partial class DashboardView : UserControl
    {
        private readonly MainWindow _mainWindow;

        public DashboardView(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            LoadLogo();
            CheckLicenseStatus();
        }

        private void LoadLogo()
        {
        }

        private void CheckLicenseStatus()
        {
            // Activation data is read once here, and its LicenseType string selects both the badge
            // branch and the banner branch below.
            var act = ActivationManager.GetActivationData();
            var converter = new System.Windows.Media.BrushConverter();
            bool isArabic = TranslationManager.Instance.CurrentLang == "ar";

            // Exact string comparison; any type other than Trial or Lifetime, including null, is
            // shown as an activated license.
            if (act.LicenseType == "Trial")
            {
                // Stays 0 if the database query fails, so the count falls back to the stored
                // counter alone.
                int realCount = 0;
                try
                {
                    using (var context = new Data.AppDbContext())
                    {
                        realCount = context.Patients.Count();
                    }
                }
                catch (Exception ex)
                {
                    App.Logger?.LogError(ex, "Handled exception");
                }
                
                // Example: a stored counter of 1 and 2 patient rows gives Max(1, 2) = 2, shown as
                // "(2/3)".
                int used = Math.Max(act.TrialCasesCount, realCount);
                txtLicenseStatus.Text = isArabic ? $"نسخة تجريبية ({used}/3)" : $"Trial Version ({used}/3)";
                
                LicenseStatusBadge.Background = (System.Windows.Media.Brush)converter.ConvertFromString("#0EA5E9")!;
            }
            else if (act.LicenseType == "Lifetime")
            {
                txtLicenseStatus.Text = isArabic ? "نسخة مدى الحياة" : "Lifetime License";
                LicenseStatusBadge.Background = (System.Windows.Media.Brush)converter.ConvertFromString("#22C55E")!;
            }
            else
            {
                txtLicenseStatus.Text = isArabic ? "نسخة مفعلة" : "Activated License";
                LicenseStatusBadge.Background = (System.Windows.Media.Brush)converter.ConvertFromString("#22C55E")!;
            }

            // Expiry countdown banner
            AlertBanner.Visibility = Visibility.Collapsed;

            // A trial never reaches the expiry check below, even if it has an ExpirationDate.
            if (act.LicenseType == "Trial")
            {
                // Count trial cases dynamically
                int realCount = 0;
                try
                {
                    using (var context = new Data.AppDbContext())
                    {
                        realCount = context.Patients.Count();
                    }
                }
                catch (Exception ex)
                {
                    App.Logger?.LogError(ex, "Handled exception");
                }

                // Recomputed in the same way as for the badge, so both places show the same count.
                int used = Math.Max(act.TrialCasesCount, realCount);

                // The >= test also covers counts above the limit; 4 shows "4 of 3". Counts of 0 or
                // 1 leave the banner hidden.
                if (used >= 3)
                {
                    txtAlertMessage.Text = isArabic
                        ? $"تنبيه: لقد استنفذت جميع الحالات التجريبية (تم استهلاك {used} من 3). يرجى تفعيل الرخصة لإضافة المزيد."
                        : $"Warning: You have exhausted all trial cases ({used} of 3 used). Please activate the license to add more.";
                    AlertBanner.Visibility = Visibility.Visible;
                }
                else if (used == 2)
                {
                    txtAlertMessage.Text = isArabic
                        ? $"تنبيه: تبقى لك حالة تجريبية واحدة فقط (تم استهلاك {used} من 3). يرجى تفعيل النسخة قريباً."
                        : $"Warning: Only one trial case remaining ({used} of 3 used). Please activate the version soon.";
                    AlertBanner.Visibility = Visibility.Visible;
                }
            }
            else if (act.ExpirationDate.HasValue)
            {
                // The difference is taken against UtcNow, so ExpirationDate is compared as a UTC
                // value, and fractional days are kept.
                var daysLeft = (act.ExpirationDate.Value - DateTime.UtcNow).TotalDays;
                // The banner shows only from 5 days before expiry up to the moment of expiry; past
                // dates give a negative value and stay hidden.
                if (daysLeft >= 0 && daysLeft <= 5)
                {
                    // Rounds up, so 4.2 days shows as 5 and 0.3 days shows as one day.
                    int days = (int)Math.Ceiling(daysLeft);

                    // Arabic uses separate singular and dual forms for 1 and 2 days, with the
                    // numeric plural form otherwise.
                    string arDaysText = days == 1 ? "يوم واحد" : (days == 2 ? "يومين" : $"{days} أيام");
                    string dayText = days == 1 ? "one day" : $"{days} days";

                    txtAlertMessage.Text = (isArabic
                        ? "تنبيه هام: اشتراكك سينتهي خلال " + arDaysText + ". يرجى التجديد لضمان استمرارية الخدمة وعدم توقفها."
                        : "Important Alert: Your subscription will expire in " + dayText + ". Please renew to ensure continuity of service.");
                    AlertBanner.Visibility = Visibility.Visible;
                }
            }
        }

        private void btnLogout_Click(object sender, RoutedEventArgs e)
        {
            // Clears the session user before navigating, so the login screen starts with no one
            // signed in.
            Models.AppSession.CurrentUser = null;
            _mainWindow.NavigateToLogin();
        }

        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToSettings();
        }

        private void btnAddPatient_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToAddPatient();
        }

        private void btnSearchPatient_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToSearchPatient();
        }

        private void btnActiveAppointments_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToActiveAppointments();
        }
    }
}
