using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TorriBex.Services;

namespace TorriBex.Views
{
    /// <summary>
    /// Full-screen UserControl shown when the current license fails validation.
    /// Allows the user to enter a new activation key (renewal) without restarting.
    /// </summary>
    public partial class ExpiredLicenseView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Used only for navigation after a successful renewal; the view never owns the window.
        /// </summary>
        private readonly MainWindow _mainWindow;

        public ExpiredLicenseView(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            PopulateInfo();
        }

        /// <summary>Fills in the license info panel with current (stale) data.</summary>
        private void PopulateInfo()
        {
            // Stored activation data and machine ID
            var activation = ActivationManager.GetActivationData();
            // The machine ID is shown whatever state the stored key is in, so the user can always
            // copy it for a renewal request.
            txtMachineId.Text = ActivationManager.GetMachineId();

            // License type and expiry
            if (ActivationManager.LicenseKeyHelper.ValidateKey(activation.LicenseKey, out var payload) && payload != null)
            {
                // When the stored key still decodes, its payload is preferred over the stored
                // plain fields for type and expiry.
                txtLicenseType.Text = LocalizeLicenseType(payload.LicenseType);
                // A null expiry shows a dash. Dates are stored as UTC and shown in local time in
                // year/month/day form.
                txtExpirationDate.Text = payload.ExpirationDate.HasValue
                    ? payload.ExpirationDate.Value.ToLocalTime().ToString("yyyy/MM/dd")
                    : "—";
            }
            else
            {
                // Fallback: use stored plaintext fields
                txtLicenseType.Text = LocalizeLicenseType(activation.LicenseType);
                // Same format as the decoded branch, so both sources look identical on screen.
                txtExpirationDate.Text = activation.ExpirationDate.HasValue
                    ? activation.ExpirationDate.Value.ToLocalTime().ToString("yyyy/MM/dd")
                    : "—";
            }
        }

        /// <summary>
        /// Unknown or custom type names pass through unchanged rather than failing.
        /// </summary>
        private static string LocalizeLicenseType(string raw) => raw switch
        {
            "Monthly"    => "شهري (30 يوم)",
            "SemiAnnual" => "نصف سنوي (6 أشهر)",
            "Annual"     => "سنوي (12 شهراً)",
            "3Years"     => "3 سنوات (عرض حصري)",
            "Lifetime"   => "مدى الحياة",
            "Trial"      => "تجريبي",
            _            => raw
        };

        /// <summary>Attempts to activate with the renewal key the user typed.</summary>
        private void btnRenew_Click(object sender, RoutedEventArgs e)
        {
            AttemptRenewal();
        }

        /// <summary>Allow pressing Enter inside the password box to trigger renewal.</summary>
        private void txtRenewalKey_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return triggers renewal; other keys go to the password box as usual.
            if (e.Key == Key.Return) AttemptRenewal();
        }

        private void AttemptRenewal()
        {
            // Any earlier error is hidden first, so a stale message never survives a new attempt.
            txtRenewalError.Visibility = Visibility.Collapsed;
            // Whitespace pasted around a key is trimmed; a key of only spaces counts as empty.
            var key = txtRenewalKey.Password.Trim();

            if (string.IsNullOrEmpty(key))
            {
                txtRenewalError.Text = "الرجاء إدخال مفتاح التجديد";
                txtRenewalError.Visibility = Visibility.Visible;
                return;
            }

            // A false result covers both a malformed key and a key issued for another machine; one
            // message serves both.
            bool ok = ActivationManager.Activate(key);
            if (!ok)
            {
                txtRenewalError.Text = "مفتاح التجديد غير صحيح أو لا يتطابق مع هذا الجهاز";
                txtRenewalError.Visibility = Visibility.Visible;
                return;
            }

            // Re-check state after activation
            var state = ActivationManager.ValidateCurrentLicense();
            // Activate can accept and store a key that still fails validation, for example an
            // already past expiry or a clock check. This second check keeps the user on this
            // screen in that case.
            if (!state.IsValid)
            {
                txtRenewalError.Text = "المفتاح تم قبوله لكن لا يزال غير صالح — تحقق من التاريخ ورقم الجهاز.";
                txtRenewalError.Visibility = Visibility.Visible;
                return;
            }

            CustomMessageBox.Show("تم تجديد الترخيص بنجاح! يمكنك الآن الاستمرار في استخدام المنظومة.",
                "تجديد ناجح", MessageBoxButton.OK, MessageBoxImage.Information);

            // Navigate to FirstRunSetup if no user exists (edge-case), otherwise go back to Login
            using var db = new Data.AppDbContext();
            // Navigation is chosen by whether any user row exists: with no account yet, setup must
            // run before login is possible.
            if (db.Users.Any())
                _mainWindow.NavigateToLogin();
            else
                _mainWindow.NavigateToFirstRunSetup();
        }

        /// <summary>Copies the machine ID to clipboard.</summary>
        private void btnCopyMachineId_Click(object sender, RoutedEventArgs e)
        {
            // Copies the text as displayed, so it is the same value shown in the panel above.
            Clipboard.SetText(txtMachineId.Text);
            CustomMessageBox.Show("تم نسخ رقم الجهاز. أرسله لشركة النجم المثالي للحصول على مفتاح التجديد.",
                "تم النسخ", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>Closes the application.</summary>
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole process instead of navigating, since the app cannot be used without a
            // valid license.
            System.Windows.Application.Current.Shutdown();
        }
    }
}
