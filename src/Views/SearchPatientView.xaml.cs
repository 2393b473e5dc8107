/*
 * Shows the user's patients in a grid and filters them by the search box, waiting 300 ms after the
 * last keystroke before querying. The timer, the `_isSearching` flag and `LoadPatientsAsync` work
 * together so that only one query runs at a time and the latest text is searched last. Row buttons
 * pass the row's `Patient` to `MainWindow` navigation or delete it through `PatientService`.
 * Editing and deleting are refused when the activation data reports a Trial license.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TorriBex.Models;
using TorriBex.Services;

namespace TorriBex.Views
{
    public partial class SearchPatientView : UserControl
    {
        /// <summary>
        /// Used by every navigation handler; it is set only after `InitializeComponent` succeeds.
        /// </summary>
        private readonly MainWindow _mainWindow;
        private readonly PatientService _patientService;
        /// <summary>
        /// `DispatcherTimer` raises `Tick` on the UI thread, so `_isSearching` is only read and
        /// written there and needs no lock.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _searchTimer;
        /// <summary>
        /// True only while a tick's `LoadPatientsAsync` is being awaited.
        /// </summary>
        private bool _isSearching;

        public SearchPatientView(MainWindow mainWindow, PatientService patientService)
        {
            _patientService = patientService;
            try
            {
                InitializeComponent();
                _mainWindow = mainWindow;
                
                // Initialize search delay timer to prevent UI freeze on fast typing
                _searchTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(300)
                };
                _searchTimer.Tick += SearchTimer_Tick;

                // The first load passes an empty query, so the grid starts with all patients.
                Loaded += SearchPatientView_Loaded;
                Unloaded += SearchPatientView_Unloaded;
            }
            catch (System.Exception ex)
            {
                CustomMessageBox.Show($"حدث خطأ أثناء تحميل بيانات المرضى: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Example: the user types "ab" and pauses, so the tick stops the timer and searches "ab".
        /// If "c" is typed meanwhile, `TextChanged` restarts the timer. Each tick then returns
        /// early while "ab" is still running, and once it ends the next tick searches "abc".
        /// </summary>
        private async void SearchTimer_Tick(object? sender, EventArgs e)
        {
            // While an earlier search is still running the timer is left running, so the newer
            // text is searched on a later tick, after it; an older search finishing last can
            // then no longer leave its results in the grid.
            if (_isSearching) return;
            // The timer is stopped before awaiting, so one pause produces one query; only a new
            // keystroke restarts it.
            _searchTimer.Stop();
            _isSearching = true;
            await LoadPatientsAsync(txtSearch.Text);
            // `LoadPatientsAsync` catches its own exceptions, so the flag is cleared even when the
            // query fails.
            _isSearching = false;
        }

        private async void SearchPatientView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadPatientsAsync("");
        }

        private void SearchPatientView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_searchTimer != null)
            {
                // The timer is stopped too, so it does not keep ticking, held by the dispatcher,
                // after unload.
                _searchTimer.Stop();
                _searchTimer.Tick -= SearchTimer_Tick;
            }
            Loaded -= SearchPatientView_Loaded;
            Unloaded -= SearchPatientView_Unloaded;
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // Both the back and home buttons lead to the dashboard.
            _mainWindow.NavigateToDashboard();
        }

        private void btnGoHome_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToDashboard();
        }

        /// <summary>
        /// If there is no current user, this returns and the grid keeps its old contents. A null,
        /// empty or whitespace-only query lists all patients; any other query is searched. Both
        /// calls are scoped to the current user, and the result replaces `ItemsSource`. Errors are
        /// shown in a message box and not rethrown, so callers never see them.
        /// </summary>
        private async Task LoadPatientsAsync(string query = "")
        {
            try
            {
                if (AppSession.CurrentUser == null)
                {
                    return;
                }

                if (string.IsNullOrWhiteSpace(query))
                {
                    dgPatients.ItemsSource = await _patientService.GetAllPatientsAsync(AppSession.CurrentUser);
                }
                else
                {
                    dgPatients.ItemsSource = await _patientService.SearchPatientsAsync(query, AppSession.CurrentUser);
                }
            }
            catch (System.Exception ex)
            {
                CustomMessageBox.Show($"حدث خطأ أثناء تحميل بيانات المرضى: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Reset timer on every key press to prevent querying on every single letter typed
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void btnEnterUser_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's `DataContext` is its row's item; if it is not a `Patient`,
            // nothing happens.
            if (sender is Button btn && btn.DataContext is Patient patient)
            {
                _mainWindow.NavigateToPatientDetails(patient);
            }
        }

        private void btnEditUser_Click(object sender, RoutedEventArgs e)
        {
            var activationData = ActivationManager.GetActivationData();
            // The license is checked before the sender. In Trial mode the warning is shown
            // whichever row was clicked, with Arabic text when the language is "ar" and English
            // otherwise.
            if (activationData.LicenseType == "Trial")
            {
                bool isAr = TranslationManager.Instance.CurrentLang == "ar";
                string title = isAr ? "تنبيه النسخة التجريبية" : "Trial Version Alert";
                string message = isAr ? "عذراً، تعديل بيانات المريض وملفاته غير مسموح به في النسخة التجريبية." : "Sorry, modifying patient data and files is not allowed in the trial version.";
                CustomMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (sender is Button btn && btn.DataContext is Patient patient)
            {
                _mainWindow.NavigateToEditPatient(patient);
            }
        }

        private async void btnDeleteUser_Click(object sender, RoutedEventArgs e)
        {
            bool isAr = TranslationManager.Instance.CurrentLang == "ar";
            string trialTitle = isAr ? "تنبيه النسخة التجريبية" : "Trial Version Alert";
            // The texts are built before the license check because only the Trial branch uses
            // them.
            string trialMessage = isAr ? "عذراً، حذف الحالات غير مسموح به في النسخة التجريبية (3 حالات كحد أقصى)." : "Sorry, deleting cases is not allowed in the trial version (max 3 cases).";
            
            var activationData = ActivationManager.GetActivationData();
            if (activationData.LicenseType == "Trial")
            {
                CustomMessageBox.Show(trialMessage, trialTitle, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                string title = isAr ? "تأكيد الحذف" : "Confirm Delete";
                if (sender is Button btn && btn.DataContext is Patient patient)
                {
                    // Only a Yes answer deletes; any other result leaves the patient untouched.
                    if (CustomMessageBox.Show(
                        isAr ? $"هل أنت متأكد من مسح بيانات المريض: {patient.PatientName}؟\nسيتم حذف التحاليل السيفالومترية ودراسات الموديل وملفات التحليل نهائياً." : $"Are you sure you want to delete patient data: {patient.PatientName}?\nCephalometric analyses, 3D model studies, and analysis files will be permanently deleted.",
                        title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        await _patientService.DeletePatientAsync(patient.Id);
                        // The list is reloaded with the current search text, so the filter stays
                        // applied and the deleted row disappears.
                        await LoadPatientsAsync(txtSearch.Text);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // This catches failures from the delete itself, because the reload reports its own
                // errors.
                CustomMessageBox.Show($"حدث خطأ أثناء حذف المريض: {ex.Message}", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void dgPatients_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var activationData = ActivationManager.GetActivationData();
            // In Trial mode a double-click does nothing and shows no warning, unlike the edit
            // button.
            if (activationData.LicenseType == "Trial") return;

            // Double-clicking a row opens the patient for editing
            if (dgPatients.SelectedItem is Patient patient)
            {
                // Nothing happens when no `Patient` is selected.
                _mainWindow.NavigateToEditPatient(patient);
            }
        }
    }
}
