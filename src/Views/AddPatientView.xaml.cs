/*
 * Collects a new patient's details, one ceph image, eight profile photos and a 3D model folder,
 * then stores them as a Patient record. Each upload handler opens a dialog, runs the chosen file
 * through ImageProcessor on a worker thread, and keeps the resulting path in a field. The save
 * handler reads those fields together with the text boxes. It applies trial-license gates, calls
 * PatientService.AddPatientAsync, moves files through StorageManager, and updates the trial
 * counter before navigating through MainWindow. ClearForm resets both the fields and their labels.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorriBex.Helpers;
using Microsoft.Win32;
using System.IO;
using TorriBex.Models;
using TorriBex.Services;

namespace TorriBex.Views;

public partial class AddPatientView : UserControl
{
    /// <summary>
    /// Host window that handles every navigation away from this view.
    /// </summary>
    private readonly MainWindow _mainWindow;
    private readonly PatientService _patientService;
    /// <summary>
    /// Holds the path returned by processing, which may differ from the file the user picked; it
    /// becomes "" after a failed validation or a clear.
    /// </summary>
    private string? _cephImagePath;
    private string? _model3dPath;
    /// <summary>
    /// Eight fixed slots: indices 0-2 are filled by the Ex buttons and 3-7 by the In buttons;
    /// untouched slots stay null until ClearForm sets them to "".
    /// </summary>
    private string[] _profileImages = new string[8];

    public AddPatientView(MainWindow mainWindow, PatientService patientService)
    {
        _patientService = patientService;
        InitializeComponent();
        _mainWindow = mainWindow;
    }

    /// <summary>
    /// OpenFileDialog filter format: label|patterns pairs joined by '|', with ';' between patterns
    /// in one entry; the first pair is the one selected by default.
    /// </summary>
    private const string ImageFilter =
        "All Supported Formats|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tiff;*.tif;*.heic;*.heif;*.dcm;*.dicom;*.nii;*.nii.gz;*.nrrd;*.mha;*.mhd;*.raw;*.cr2;*.nef;*.arw|" +
        "Standard Images|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tiff;*.tif|" +
        "High-Efficiency|*.heic;*.heif|" +
        "DICOM Medical|*.dcm;*.dicom|" +
        "NIfTI Neuroimaging|*.nii;*.nii.gz|" +
        "NRRD/MetaImage|*.nrrd;*.mha;*.mhd|" +
        "Raw/Photo|*.raw;*.cr2;*.nef;*.arw|" +
        "All Files|*.*";

    /// <summary>
    /// Builds LocalApplicationData\TorriBex\ProcessedImages through SecurityHelper on each call;
    /// the result is passed to ImageProcessor as the place for processed copies.
    /// </summary>
    private string GetOutputFolder()
    {
        // Save processed images to user data folder
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return SecurityHelper.SecurePathCombine(appData, "TorriBex", "ProcessedImages");
    }

    /// <summary>Set initial dir to Last Ceph Demo_Kit folder for file dialogs.</summary>
    private static void SetInitialDirectory(dynamic dialog)
    {
        // The dialog is typed dynamic so the same code can set InitialDirectory on both
        // OpenFileDialog and OpenFolderDialog; any exception is logged and the dialog keeps its
        // default folder.
        try
        {
            // Look for Demo_Kit in multiple possible locations
            string[] candidates = {
                SecurityHelper.SecurePathCombine(AppDomain.CurrentDomain.BaseDirectory, "Demo_Kit"),
                SecurityHelper.SecurePathCombine(AppDomain.CurrentDomain.BaseDirectory, "ElvavoCeph_Demo_Kit"),
                SecurityHelper.SecurePathCombine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Last Ceph", "Demo_Kit"),
                SecurityHelper.SecurePathCombine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Last Ceph", "Source", "ElvavoCeph", "Assets", "ElvavoCeph_Demo_Kit")
            };

            // Candidates are tried in array order and the first existing folder wins; if none
            // exists, InitialDirectory is left unset.
            foreach (var folder in candidates)
            {
                if (Directory.Exists(folder))
                {
                    dialog.InitialDirectory = folder;
                    return;
                }
            }
        }
        catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
    }

    /// <summary>
    /// Returns null when the dialog is cancelled, otherwise the processed path; the progress bar,
    /// if given, is visible only while processing runs.
    /// </summary>
    private async Task<string?> SelectFileAsync(TextBlock txtBlock, string filter, ProgressBar? progress = null)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        SetInitialDirectory(dialog);
        
        // ShowDialog returns bool?, so both false and null count as no selection.
        if (dialog.ShowDialog() != true) return null;
        
        var originalPath = dialog.FileName;
        txtBlock.Text = Path.GetFileName(originalPath);

        // Show processing indicator
        if (progress != null) progress.Visibility = Visibility.Visible;

        // Process and optimize the image off-thread
        string processedPath = await Task.Run(() => ImageProcessor.ProcessAndSave(originalPath, GetOutputFolder()));

        // An equal path means ImageProcessor handed back the original file, so the label keeps the
        // plain file name.
        if (processedPath != originalPath)
        {
            txtBlock.Text = Path.GetFileName(originalPath) + " (optimized)";
        }

        if (progress != null) progress.Visibility = Visibility.Collapsed;
        return processedPath;
    }

    /// <summary>
    /// Photo variant with no progress bar; unlike SelectFileAsync, the label shows the processed
    /// file's name, not the original's.
    /// </summary>
    private async Task<string?> SelectPhotoFileAsync(TextBlock txtBlock, string filter)
    {
        var dialog = new OpenFileDialog { Filter = filter };
        SetInitialDirectory(dialog);
        
        if (dialog.ShowDialog() != true) return null;
        
        var originalPath = dialog.FileName;

        // After the await, execution returns to the UI thread through the WPF dispatcher context,
        // so the TextBlock can be set directly.
        string processedPath = await Task.Run(() => ImageProcessor.ProcessPhotoAndSave(originalPath, GetOutputFolder()));
        txtBlock.Text = Path.GetFileName(processedPath);
        return processedPath;
    }

    // ---- Ceph Image ----
    private async void btnUploadCeph_Click(object sender, RoutedEventArgs e)
    {
        // The checks below run on the path returned by processing, not on the file the user
        // picked.
        var path = await SelectFileAsync(txtCephFile, ImageFilter, progressCeph);
        if (path != null)
        {
            _cephImagePath = path;
            // A missing file only changes the label; _cephImagePath keeps the path that was set
            // just above.
            if (!File.Exists(_cephImagePath))
            {
                txtCephFile.Text = "الملف المحدد غير موجود";
            }
            else if (ImageProcessor.IsValidImage(_cephImagePath))
            {
                // A preview is loaded only for files that IsValidImage accepts.
                imgCephPreview.Source = ImageManager.SafeLoadForPreview(_cephImagePath!);
            }
            else
            {
                CustomMessageBox.Show("الملف المختار ليس صورة طبية صالحة. الصيغ المدعومة: JPG, PNG, BMP, TIFF, WebP, HEIC, DICOM, NIfTI, NRRD, MHA, Raw, CR2, NEF, ARW.", "ملف غير صالح", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Set to "" so the save handler's IsNullOrWhiteSpace check treats the ceph image
                // as missing.
                _cephImagePath = "";
                txtCephFile.Text = "لم يتم اختيار ملف";
                imgCephPreview.Source = null;
            }
        }
    }

    // ---- Profile Images ----
    private async void btnUploadEx1_Click(object sender, RoutedEventArgs e) { var p = await SelectPhotoFileAsync(txtEx1, ImageFilter); if (p != null) _profileImages[0] = p!; }
    /// <summary>
    /// Each handler writes only its own slot, and only when a file was chosen, so cancelling a
    /// dialog keeps the earlier selection.
    /// </summary>
    private async void btnUploadEx2_Click(object sender, RoutedEventArgs e) { var p = await SelectPhotoFileAsync(txtEx2, ImageFilter); if (p != null) _profileImages[1] = p!; }
    private async void btnUploadEx3_Click(object sender, RoutedEventArgs e) { var p = await SelectPhotoFileAsync(txtEx3, ImageFilter); if (p != null) _profileImages[2] = p!; }
    /// <summary>
    /// The In buttons fill slots 3 through 7.
    /// </summary>
    private async void btnUploadIn1_Click(object sender, RoutedEventArgs e) { var p = await SelectPhotoFileAsync(txtIn1, ImageFilter); if (p != null) _profileImages[3] = p!; }
    private async void btnUploadIn2_Click(object sender, RoutedEventArgs e) { var p = await SelectPhotoFileAsync(txtIn2, ImageFilter); if (p != null) _profileImages[4] = p!; }
    private async void btnUploadIn3_Click(object sender, RoutedEventArgs e) { var p = await SelectPhotoFileAsync(txtIn3, ImageFilter); if (p != null) _profileImages[5] = p!; }
    private async void btnUploadIn4_Click(object sender, RoutedEventArgs e) { var p = await SelectPhotoFileAsync(txtIn4, ImageFilter); if (p != null) _profileImages[6] = p!; }
    private async void btnUploadIn5_Click(object sender, RoutedEventArgs e) { var p = await SelectPhotoFileAsync(txtIn5, ImageFilter); if (p != null) _profileImages[7] = p!; }

    // ---- 3D Model ----
    private void btnUploadModel_Click(object sender, RoutedEventArgs e)
    {
        // A folder is chosen here instead of a file, and no processing is applied to it.
        var dialog = new OpenFolderDialog { Title = "اختر مجلد النموذج ثلاثي الأبعاد" };
        SetInitialDirectory(dialog);
        
        if (dialog.ShowDialog() == true)
        {
            // The full folder path is stored, while the label shows only its last segment.
            _model3dPath = dialog.FolderName;
            txtModelFile.Text = Path.GetFileName(dialog.FolderName);
        }
    }

    /// <summary>
    /// Back and Home both go to the dashboard; nothing entered on the form is kept.
    /// </summary>
    private void btnBack_Click(object sender, RoutedEventArgs e) => _mainWindow.NavigateToDashboard();
    private void btnGoHome_Click(object sender, RoutedEventArgs e) => _mainWindow.NavigateToDashboard();

    // ---- Save ----
    private async void btnSave_Click(object sender, RoutedEventArgs e)
    {
        // Trial gate before validation: the limit is checked against both the live database count
        // and the stored counter.
        var activationData = ActivationManager.GetActivationData();
        if (activationData.LicenseType == "Trial")
        {
            int currentPatients = 0;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var dbCtx = scope.ServiceProvider.GetRequiredService<TorriBex.Data.AppDbContext>();
                // If counting fails, currentPatients stays 0 and the stored counter alone decides.
                currentPatients = await dbCtx.Patients.CountAsync();
            }
            catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
            
            // Either source reaching 3 blocks the save; for example, a database count of 2 with a
            // stored counter of 3 is still blocked.
            if (currentPatients >= 3 || activationData.TrialCasesCount >= 3)
            {
                bool isArabic = TorriBex.Services.TranslationManager.Instance.CurrentLang == "ar";
                string title = isArabic ? "انتهاء النسخة التجريبية" : "Trial Version Ended";
                string message = isArabic 
                    ? "لقد وصلت للحد الأقصى للنسخة التجريبية (3 حالات فقط).\nيرجى التواصل مع شركة نورثويند للأنظمة وتفعيل الرخصة للبدء في إضافة حالات جديدة."
                    : "You have reached the maximum limit for the trial version (3 cases only).\nPlease contact Northwind Systems and activate the license to start adding new cases.";
                CustomMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                // Returns before any field is read, so nothing is saved.
                _mainWindow.NavigateToActivation();
                return;
            }
        }

        var name = txtPatientName.Text.Trim();
        var id = txtPatientId.Text.Trim();
        var phone = txtPhone.Text.Trim();
        var age = txtAge.Text.Trim();

        // Splitting on spaces with empty entries removed means "a  b c" yields three parts; fewer
        // than three parts fails the name check.
        var names = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        // Required Validations: Name (3 minimum), ID, Phone, Age
        if (string.IsNullOrWhiteSpace(id) || 
            string.IsNullOrWhiteSpace(age) || 
            string.IsNullOrWhiteSpace(phone) || 
            names.Length < 3)
        {
            CustomMessageBox.Show(
                "يرجى تعبئة جميع الحقول الإلزامية (الرقم، العمر، الهاتف) وكتابة اسم المريض ثلاثياً على الأقل.",
                "تنبيه الحقول الإلزامية",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (activationData.LicenseType == "Trial")
        {
            bool missingData1 = string.IsNullOrWhiteSpace(_cephImagePath);
            bool missingData2 = string.IsNullOrWhiteSpace(_model3dPath);
            // Any of the eight slots that is null or blank counts as missing, including slots that
            // were never touched.
            bool missingData3 = _profileImages.Any(string.IsNullOrWhiteSpace);

            if (missingData1 || missingData2 || missingData3)
            {
                bool isArabic = TorriBex.Services.TranslationManager.Instance.CurrentLang == "ar";
                string title = isArabic ? "بيانات غير مكتملة" : "Incomplete Data";
                string message = isArabic
                    ? "في النسخة التجريبية، يجب إدخال كافة البيانات والصور المطلوبة (صورة السيفالو، 8 صور فوتوغرافية، ومجلد النماذج 3D) قبل الحفظ."
                    : "In the trial version, you must enter all required data and images (Ceph image, 8 photos, and 3D models folder) before saving.";
                CustomMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            else
            {
                bool isArabic = TorriBex.Services.TranslationManager.Instance.CurrentLang == "ar";
                string title = isArabic ? "تأكيد الحفظ (نسخة تجريبية)" : "Confirm Save (Trial Version)";
                string message = isArabic
                    ? "تنبيه هام: النسخة التجريبية لا تقبل التعديل على بيانات المريض أو ملفاته بعد تأكيد الحفظ.\nهل أنت متأكد من رغبتك في الحفظ الآن؟"
                    : "Important Alert: The trial version does not accept modifications to patient data or files after saving is confirmed.\nAre you sure you want to save now?";
                var warningResult = CustomMessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question);
                
                // Only an explicit Yes continues; No or closing the box cancels the save.
                if (warningResult != MessageBoxResult.Yes)
                {
                    return;
                }
            }
        }

        // Disabled to block repeat clicks while the awaits below run; finally re-enables it on
        // every exit from the try, including the early return.
        btnSave.IsEnabled = false;

        try
        {
            // ProfileImagesPaths keeps slot positions: null entries become "", so with only slot 0
            // filled the value is "path;;;;;;;".
            var patient = new Patient
            {
                PatientIdNumber = id,
                PatientName = name,
                PhoneNumber = phone,
                Age = age,
                Gender = cmbGender.SelectedItem?.ToString() ?? "",
                Notes = txtNotes.Text,
                PatientGuid = Guid.NewGuid(),
                CreatedAt = DateTime.UtcNow,
                CephImagePath = _cephImagePath ?? "",
                ProfileImagesPaths = string.Join(";", _profileImages.Select(p => p ?? "")),
                Model3DPath = _model3dPath ?? ""
            };

            // The record is written before files are migrated; if this call throws, none of the
            // following steps run.
            await _patientService.AddPatientAsync(patient);

            // Migrate files from old shuffled path to the new controlled PatientGuid-based path
            StorageManager.MigrateFromOldPath(
                patient.PatientGuid, 
                patient.PatientIdNumber, 
                patient.CephImagePath
            );

            // Trial cases counter increment
            var updatedActivationData = ActivationManager.GetActivationData();
            // Activation data is read again so the counter update starts from the stored values at
            // save time.
            if (updatedActivationData.LicenseType == "Trial")
            {
                int currentActualCount = 0;
                try
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    var dbCtx = scope.ServiceProvider.GetRequiredService<TorriBex.Data.AppDbContext>();
                    currentActualCount = await dbCtx.Patients.CountAsync();
                }
                catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }

                // Takes the larger of previous+1 and the actual row count, so the counter never
                // falls below the database: stored 1 with 3 rows gives 3, and stored 2 with 2 rows
                // gives 3.
                updatedActivationData.TrialCasesCount = Math.Max(updatedActivationData.TrialCasesCount + 1, currentActualCount);
                ActivationManager.SaveActivationData(updatedActivationData);
                
                // The patient is already saved at this point; the branch only replaces the success
                // message and the details page with a notice and the activation page.
                if (updatedActivationData.TrialCasesCount > 3)
                {
                    CustomMessageBox.Show("لقد استنفذت الحد الأقصى المسموح به في النسخة التجريبية (3 حالات كاملة).\nيرجى تفعيل المنظومة لإضافة حالة جديدة.", "انتهاء الفترة التجريبية", MessageBoxButton.OK, MessageBoxImage.Information);
                    _mainWindow.NavigateToActivation();
                    return;
                }
            }

            CustomMessageBox.Show("تم حفظ بيانات المريض بنجاح", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            // The details page receives the in-memory Patient object that was passed to
            // AddPatientAsync.
            _mainWindow.NavigateToPatientDetails(patient);
        }
        catch (InvalidOperationException ex) when (ex.Message == "DUPLICATE_ID")
        {
            // Matches only an InvalidOperationException whose message is exactly "DUPLICATE_ID";
            // other InvalidOperationExceptions fall through to the general handler.
            CustomMessageBox.Show(
                "⚠️ خطأ: رقم تعريف المريض هذا موجود بالفعل في قاعدة البيانات المركزية ومسجل لحالة أخرى (سواء في سجلاتك أو سجلات طبيب آخر). يرجى إدخال رقم تعريفي جديد لمنع تداخل البيانات.",
                "تنبيه تكرار البيانات",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Microsoft.Data.Sqlite.SqliteException sqliteEx)
        {
            // SQLite errors are shown with the provider's own message text.
            CustomMessageBox.Show(
                $"Database error: {sqliteEx.Message}",
                "Database Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            // Prefers the inner exception's message when one exists, since wrapped exceptions
            // often carry the more specific cause there.
            var msg = ex.InnerException?.Message ?? ex.Message;
            CustomMessageBox.Show(
                $"حدث خطأ تقني أثناء الحفظ: {msg}",
                "خطأ في النظام", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            btnSave.IsEnabled = true;
        }
    }

    private void btnClear_Click(object sender, RoutedEventArgs e)
    {
        ClearForm();
    }

    private void ClearForm()
    {
        txtPatientName.Clear();
        txtPatientId.Clear();
        txtPhone.Clear();
        txtAge.Clear();
        txtNotes.Clear();
        // Index 0 selects the first gender entry in the combo box.
        cmbGender.SelectedIndex = 0;
        
        _cephImagePath = "";
        _model3dPath = "";
        // Slots are reset to "" rather than null; the save checks treat both as missing.
        for (int i = 0; i < _profileImages.Length; i++) _profileImages[i] = ""; // Clear array explicitly (initialized length 8)

        txtCephFile.Text = "لم يتم اختيار ملف";
        imgCephPreview.Source = null;
        txtModelFile.Text = "لم يتم اختيار مجلد";

        txtEx1.Text = txtEx2.Text = txtEx3.Text =
        txtIn1.Text = txtIn2.Text = txtIn3.Text = txtIn4.Text = txtIn5.Text = "لم يتم اختيار ملف";
        
        // Hides the ceph progress bar in case it was left visible.
        progressCeph.Visibility = Visibility.Collapsed;
    }
}
