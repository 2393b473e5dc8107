/*
 * Shows the signed-in user's active appointments for today in a grid and lets the user open one
 * for analysis. The constructor sets a date header and starts LoadAppointments, which fetches the
 * list from PatientService and rebinds the grid. Opening an appointment loads the patient, marks
 * the appointment complete, then asks MainWindow to navigate to a screen chosen from the visit
 * type. Service errors are shown in a message box instead of being rethrown.
 */
using TorriBex.Models;
using TorriBex.Services;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.Input;

namespace TorriBex.Views
{
    public partial class ActiveAppointmentsView : UserControl
    {
        private readonly MainWindow _mainWindow;
        private readonly PatientService _patientService;
        /// <summary>
        /// Replaced rather than mutated on each load, so the grid's ItemsSource is reassigned after
        /// every fetch.
        /// </summary>
        private ObservableCollection<Appointment> _appointments = new ObservableCollection<Appointment>();

        public ActiveAppointmentsView(MainWindow mainWindow, PatientService patientService)
        {
            _patientService = patientService;
            InitializeComponent();
            _mainWindow = mainWindow;

            txtDateHeader.Text = $"ليوم: {DateTime.Now:dddd, dd/MM/yyyy}";
            // The returned task is not awaited, so the constructor finishes before the
            // appointments arrive.
            LoadAppointments();
        }

        private async System.Threading.Tasks.Task LoadAppointments()
        {
            try
            {
                // With no signed-in user the grid stays unbound and the empty-state text keeps its
                // XAML default.
                if (AppSession.CurrentUser == null) return;

                var list = await _patientService.GetTodayActiveAppointments(AppSession.CurrentUser.Id);

                _appointments = new ObservableCollection<Appointment>(list);
                dgAppointments.ItemsSource = _appointments;

                // Zero appointments shows the empty-state message; any other count collapses it.
                txtEmptyState.Visibility = _appointments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("حدث خطأ أثناء تحميل مواعيد اليوم: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnOpenAnalyze_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                // The appointment comes from the clicked button's CommandParameter; any other
                // sender does nothing.
                if (sender is not Button b || b.CommandParameter is not Appointment appointment) return;

                try
                {
                    if (AppSession.CurrentUser == null) return;

                    var patient = await _patientService.GetPatientWithAnalysisAsync(appointment.PatientId, AppSession.CurrentUser);

                    // A missing patient stops here, so the appointment is not marked complete.
                    if (patient == null)
                    {
                        CustomMessageBox.Show("لم يتم العثور على ملف المريض في قاعدة البيانات.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // A null visit type becomes empty and so falls through to the analysis lab.
                    string visitType = appointment.VisitType ?? "";

                    await _patientService.CompleteAppointment(appointment.Id);

                    // Matches are case-insensitive substrings tested in order, so a type like
                    // "Ceph + 3D Scan" opens the 3D model view.
                    if (visitType.Contains("3D Scan", StringComparison.OrdinalIgnoreCase))
                    {
                        _mainWindow.NavigateToModel3D(patient);
                    }
                    else if (visitType.Contains("Ceph", StringComparison.OrdinalIgnoreCase))
                    {
                        _mainWindow.NavigateToCephAnalysis(patient);
                    }
                    else
                    {
                        _mainWindow.NavigateToAnalysisLab(patient);
                    }
                }
                catch (Exception ex)
                {
                    CustomMessageBox.Show("حدث خطأ أثناء فتح الموعد: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }).Execute(null);
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToDashboard();
        }

        private void btnGoHome_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToDashboard();
        }
    }
}
