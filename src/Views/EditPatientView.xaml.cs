/*
 * Lets the user edit one existing patient record, including its ceph image, eight profile photos
 * and 3D model folder. The constructor copies the passed Patient into the form and locks the
 * identity fields when the activation licence type is "Trial". Upload handlers run a file dialog
 * and hand the chosen file to ImageProcessor on a background task. The returned path is held in
 * _cephImagePath, _profileImages or _model3dPath, and nothing is stored until Save. Save checks
 * the form, reloads the row through a fresh AppDbContext and writes the edits. It clears stored
 * analysis data and files when the ceph image or model folder has changed, then saves and calls
 * StorageManager.MigrateFromOldPath.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using TorriBex.Views;
using TorriBex.Models;
using TorriBex.Services;
using TorriBex.Helpers;
using TorriBex.Data;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;

namespace TorriBex.Views
{
    public partial class EditPatientView : UserControl
    {
        /// <summary>
        /// Used only for navigation: back to patient search after save, delete or Back, or to the
        /// dashboard.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Snapshot passed in by the caller, and this view never writes its properties. Save uses
        /// its Id to find the database row. On trial licences its identity values are written back
        /// in place of the typed ones. Its PatientIdNumber, the ID as loaded, keys the
        /// fallback-file deletions.
        /// </summary>
        private readonly Patient _patient;
        private readonly PatientService _patientService;
        
        /// <summary>
        /// Working ceph image path, where an empty string means no image. It starts from the stored
        /// value, upload replaces it, and Save writes it over the stored one.
        /// </summary>
        private string _cephImagePath = "";
        /// <summary>
        /// Eight slots: indexes 0–2 feed txtEx1–3 and indexes 3–7 feed txtIn1–5. Null slots are
        /// saved as empty segments, so with only slot 1 set the stored string is ";p;;;;;;", and
        /// splitting it again returns p at index 1.
        /// </summary>
        private string[] _profileImages = new string[8];
        /// <summary>
        /// Holds a folder path, not a file, because btnUploadModel_Click fills it from a folder
        /// picker.
        /// </summary>
        private string _model3dPath = "";

        /// <summary>
        /// OpenFileDialog filter written as label|pattern pairs, with patterns inside a pair
        /// separated by ';'. The first pair, covering every listed format, is the one selected when
        /// the dialog opens.
        /// </summary>
        private const string CephImageFilter = "All Supported Formats|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tiff;*.tif;*.heic;*.heif;*.dcm;*.dicom;*.nii;*.nii.gz;*.nrrd;*.mha;*.mhd;*.raw;*.cr2;*.nef;*.arw|Standard Images|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tiff;*.tif|High-Efficiency|*.heic;*.heif|DICOM Medical|*.dcm;*.dicom|NIfTI Neuroimaging|*.nii;*.nii.gz|NRRD/MetaImage|*.nrrd;*.mha;*.mhd|Raw/Photo|*.raw;*.cr2;*.nef;*.arw|All Files|*.*";
        /// <summary>
        /// Narrower filter for the profile photo slots, limited to common raster and HEIC/HEIF
        /// formats plus All Files.
        /// </summary>
        private const string PhotoFilter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp;*.webp;*.tiff;*.tif;*.heic;*.heif|All Files|*.*";

        /// <summary>
        /// Fills the form from the patient, then applies the trial lock. When patient is null the
        /// inputs stay empty, but the lock still runs.
        /// </summary>
        public EditPatientView(MainWindow mainWindow, Patient patient, PatientService patientService)
        {
            _patientService = patientService;
            InitializeComponent();
            _mainWindow = mainWindow;
            _patient = patient;

            if (_patient != null)
            {
                txtPatientName.Text = _patient.PatientName ?? "";
                txtPatientId.Text = _patient.PatientIdNumber ?? "";
                txtPhone.Text = _patient.PhoneNumber ?? "";
                txtAge.Text = _patient.Age ?? "";
                txtNotes.Text = _patient.Notes ?? "";

                // Index 0 stays selected when Gender is empty or no item matches it.
                cmbGender.SelectedIndex = 0; // Default
                if (!string.IsNullOrEmpty(_patient.Gender))
                {
                    for (int i = 0; i < cmbGender.Items.Count; i++)
                    {
                        // Only plain string items can match. If the combo holds ComboBoxItem
                        // objects, the `is string` test fails and index 0 stays selected.
                        if (cmbGender.Items[i] is string item && item == _patient.Gender)
                        {
                            cmbGender.SelectedIndex = i;
                            break;
                        }
                    }
                }

                // Load Ceph Image
                _cephImagePath = _patient.CephImagePath ?? "";
                if (!string.IsNullOrEmpty(_cephImagePath))
                {
                    // The file name is shown even if the file no longer exists on disk. Only the
                    // preview depends on File.Exists below.
                    txtCephFile.Text = Path.GetFileName(_cephImagePath);
                    if (File.Exists(_cephImagePath))
                    {
                        imgCephPreview.Source = ImageManager.SafeLoadForPreview(_cephImagePath);
                    }
                }

                // Load 3D Model path
                _model3dPath = _patient.Model3DPath ?? "";
                if (!string.IsNullOrEmpty(_model3dPath))
                {
                    // Path.GetFileName on a folder path gives the last folder name, for example
                    // "Scan01" from "C:\Models\Scan01".
                    txtModelFile.Text = Path.GetFileName(_model3dPath);
                }

                // Load Profile Images
                if (!string.IsNullOrEmpty(_patient.ProfileImagesPaths))
                {
                    // Split on ';' to match the string.Join in Save. At most eight segments are
                    // read, and empty segments are skipped so their slot stays null.
                    string[] paths = _patient.ProfileImagesPaths.Split(';');
                    for (int i = 0; i < paths.Length && i < 8; i++)
                    {
                        if (!string.IsNullOrEmpty(paths[i]))
                        {
                            _profileImages[i] = paths[i];
                            // This index-to-TextBlock mapping must match the one used by the
                            // btnUpload*_Click handlers, or names would show against the wrong
                            // slot.
                            TextBlock? targetBlock = i switch
                            {
                                0 => txtEx1,
                                1 => txtEx2,
                                2 => txtEx3,
                                3 => txtIn1,
                                4 => txtIn2,
                                5 => txtIn3,
                                6 => txtIn4,
                                7 => txtIn5,
                                _ => null
                            };
                            if (targetBlock != null)
                            {
                                targetBlock.Text = Path.GetFileName(paths[i]);
                            }
                        }
                    }
                }
            }

            // Enforcement: Lock identity fields for Trial users to prevent recycling
            var activation = ActivationManager.GetActivationData();
            // On trial licences the four identity boxes become read-only and are restyled with a
            // tooltip. Save separately ignores their text on trial, so the lock does not rely on
            // the UI alone.
            if (activation.LicenseType == "Trial")
            {
                txtPatientName.IsReadOnly = true;
                txtPatientId.IsReadOnly = true;
                txtPhone.IsReadOnly = true;
                txtAge.IsReadOnly = true;

                // Builds a brush from the hex colour string. The cast is needed because
                // ConvertFromString returns object.
                var lockedBg = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#1E293B"));
                var lockedFg = System.Windows.Media.Brushes.Gray;
                var tooltip = "الحقول الأساسية للمريض مقفلة في النسخة التجريبية لمنع إعادة التدوير.";

                txtPatientName.Background = lockedBg;
                txtPatientName.Foreground = lockedFg;
                txtPatientName.ToolTip = tooltip;

                txtPatientId.Background = lockedBg;
                txtPatientId.Foreground = lockedFg;
                txtPatientId.ToolTip = tooltip;

                txtPhone.Background = lockedBg;
                txtPhone.Foreground = lockedFg;
                txtPhone.ToolTip = tooltip;

                txtAge.Background = lockedBg;
                txtAge.Foreground = lockedFg;
                txtAge.ToolTip = tooltip;
            }
        }

        private string GetOutputFolder()
        {
            // Processed images go under LocalApplicationData\TorriBex\ProcessedImages, which keeps
            // them separate from the user's originals.
            return SecurityHelper.SecurePathCombine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriBex", "ProcessedImages");
        }

        /// <summary>
        /// Takes a dynamic dialog so that both OpenFileDialog and OpenFolderDialog can be passed,
        /// with InitialDirectory resolved at run time. It prefers a Demo_Kit folder next to the
        /// executable, then ElvavoCeph_Demo_Kit. If neither exists, the dialog keeps its default
        /// folder. Any exception is logged, and the dialog still opens.
        /// </summary>
        private static void SetInitialDirectory(dynamic dialog)
        {
            try
            {
                var demoKitPath = SecurityHelper.SecurePathCombine(AppDomain.CurrentDomain.BaseDirectory, "Demo_Kit");
                if (!Directory.Exists(demoKitPath))
                {
                    demoKitPath = SecurityHelper.SecurePathCombine(AppDomain.CurrentDomain.BaseDirectory, "ElvavoCeph_Demo_Kit");
                }

                if (Directory.Exists(demoKitPath))
                {
                    dialog.InitialDirectory = demoKitPath;
                }
            }
            catch (Exception ex)
            {
                App.Logger?.LogError(ex, "Handled exception");
            }
        }

        /// <summary>
        /// Shows the dialog on the UI thread, then runs ImageProcessor.ProcessAndSave on the thread
        /// pool so the window stays responsive. It returns the processed file's path, or null when
        /// the dialog is cancelled. An exception from processing surfaces at the await in the
        /// caller.
        /// </summary>
        private async Task<string?> SelectCephFileAsync(string filter)
        {
             var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter };
             SetInitialDirectory(dialog);
             if (dialog.ShowDialog() == true)
             {
                 var originalPath = dialog.FileName;
                 var outputFolder = GetOutputFolder();
                 return await Task.Run(() =>
                 {
                     return ImageProcessor.ProcessAndSave(originalPath, outputFolder);
                 });
             }
             return null;
        }

        /// <summary>
        /// Same flow as SelectCephFileAsync, but it calls ProcessPhotoAndSave for the profile photo
        /// slots.
        /// </summary>
        private async Task<string?> SelectPhotoFileAsync(string filter)
        {
             var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter };
             SetInitialDirectory(dialog);
             if (dialog.ShowDialog() == true)
             {
                 var originalPath = dialog.FileName;
                 var outputFolder = GetOutputFolder();
                 return await Task.Run(() =>
                 {
                     return ImageProcessor.ProcessPhotoAndSave(originalPath, outputFolder);
                 });
             }
             return null;
        }

        private void btnUploadCeph_Click(object sender, RoutedEventArgs e)
        {
            // Execute(null) starts the async lambda without awaiting it, so the click handler
            // returns at once. The code after the await runs in the captured WPF context, which is
            // why it can set control properties directly.
            new AsyncRelayCommand(async () =>
            {
                var path = await SelectCephFileAsync(CephImageFilter);
                if (path != null)
                {
                    // Only the in-memory path and the preview change here. The database keeps the
                    // old path until Save.
                    _cephImagePath = path;
                    txtCephFile.Text = Path.GetFileName(path);
                    imgCephPreview.Source = ImageManager.SafeLoadForPreview(path);
                }
            }).Execute(null);
        }

        /// <summary>
        /// Each of the eight photo handlers fills one slot of _profileImages and its TextBlock,
        /// using the same index mapping as the constructor.
        /// </summary>
        private void btnUploadEx1_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                var path = await SelectPhotoFileAsync(PhotoFilter);
                if (path != null) { _profileImages[0] = path; txtEx1.Text = Path.GetFileName(path); }
            }).Execute(null);
        }
        private void btnUploadEx2_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                var path = await SelectPhotoFileAsync(PhotoFilter);
                if (path != null) { _profileImages[1] = path; txtEx2.Text = Path.GetFileName(path); }
            }).Execute(null);
        }
        private void btnUploadEx3_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                var path = await SelectPhotoFileAsync(PhotoFilter);
                if (path != null) { _profileImages[2] = path; txtEx3.Text = Path.GetFileName(path); }
            }).Execute(null);
        }
        private void btnUploadIn1_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                var path = await SelectPhotoFileAsync(PhotoFilter);
                if (path != null) { _profileImages[3] = path; txtIn1.Text = Path.GetFileName(path); }
            }).Execute(null);
        }
        private void btnUploadIn2_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                var path = await SelectPhotoFileAsync(PhotoFilter);
                if (path != null) { _profileImages[4] = path; txtIn2.Text = Path.GetFileName(path); }
            }).Execute(null);
        }
        private void btnUploadIn3_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                var path = await SelectPhotoFileAsync(PhotoFilter);
                if (path != null) { _profileImages[5] = path; txtIn3.Text = Path.GetFileName(path); }
            }).Execute(null);
        }
        private void btnUploadIn4_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                var path = await SelectPhotoFileAsync(PhotoFilter);
                if (path != null) { _profileImages[6] = path; txtIn4.Text = Path.GetFileName(path); }
            }).Execute(null);
        }
        private void btnUploadIn5_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                var path = await SelectPhotoFileAsync(PhotoFilter);
                if (path != null) { _profileImages[7] = path; txtIn5.Text = Path.GetFileName(path); }
            }).Execute(null);
        }

        /// <summary>
        /// Folder picker for the 3D model. No processing is done, so the chosen folder path is kept
        /// exactly as returned.
        /// </summary>
        private void btnUploadModel_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "اختر مجلد النموذج ثلاثي الأبعاد" };
            SetInitialDirectory(dialog);
            if (dialog.ShowDialog() == true)
            {
                _model3dPath = dialog.FolderName;
                txtModelFile.Text = Path.GetFileName(dialog.FolderName);
            }
        }

        /// <summary>
        /// Leaves without saving, so uploaded paths and typed edits held by this view are dropped.
        /// Files already produced by ImageProcessor are left as they are.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToSearchPatient();
        }

        private void btnGoHome_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToDashboard();
        }

        /// <summary>
        /// Save flow: validate the form, check the ID number, reload the row, check the name, apply
        /// the edits, clean up stale analysis, then save, migrate files and navigate away.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                // Name and ID are the minimum required, and text that is only whitespace counts as
                // empty.
                if (string.IsNullOrWhiteSpace(txtPatientName.Text) || string.IsNullOrWhiteSpace(txtPatientId.Text))
                {
                    CustomMessageBox.Show("الرجاء إدخال اسم المريض والرقم التعريفي كحد أدنى", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The ID check passes the trimmed ID and this patient's own Id, so the record's
                // unchanged number is not reported as taken. Any exception in this block is shown
                // to the user with its message.
                try
                {
                    // Check for duplicate ID number across all patients (excluding self)
                    if (await _patientService.IsPatientIdNumberTakenAsync(txtPatientId.Text.Trim(), _patient.Id))
                    {
                        CustomMessageBox.Show("رقم المريض التعريفي موجود مسبقاً. الرجاء استخدام رقم فريد.", "رقم مكرر", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // A fresh context per save. The row is reloaded by Id so that the changes made
                    // to p are tracked and written by SaveChangesAsync.
                    using (var db = new TorriBex.Data.AppDbContext())
                    {
                        var p = db.Patients.FirstOrDefault(x => x.Id == _patient.Id);
                        // When the row is gone, the else branch reports it and the view stays
                        // open.
                        if (p != null)
                        {
                            // Warn if another patient (under same doctor) has the same name (excluding self)
                            var duplicateNameExists = db.Patients
                                .Any(pat => pat.PatientName.ToLower() == txtPatientName.Text.ToLower()
                                                        && pat.CreatedByUserId == p.CreatedByUserId
                                                        && pat.Id != _patient.Id);
                            // The name is compared case-insensitively through ToLower, only among
                            // patients with the same CreatedByUserId, excluding this row. For
                            // example, "Sara" blocks a save when "sara" exists for the same user.
                            // A match stops the save rather than only warning.
                            if (duplicateNameExists)
                            {
                                CustomMessageBox.Show("⚠️ تنبيه: يوجد مريض مسجل لديك بنفس هذا الاسم مسبقاً! يرجى مراجعة الاسم أو إضافة تفريق لضمان سلامة السجلات.", "تكرار اسم المريض", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }

                            var activation = ActivationManager.GetActivationData();
                            // On trial licences the four identity values are rewritten from the
                            // snapshot, so typed changes to them are never stored.
                            if (activation.LicenseType == "Trial")
                            {
                                p.PatientName = _patient.PatientName;
                                p.PatientIdNumber = _patient.PatientIdNumber;
                                p.PhoneNumber = _patient.PhoneNumber;
                                p.Age = _patient.Age;
                            }
                            else
                            {
                                p.PatientName = txtPatientName.Text.Trim();
                                p.PatientIdNumber = txtPatientId.Text.Trim();
                                p.PhoneNumber = txtPhone.Text.Trim();
                                p.Age = txtAge.Text.Trim();
                            }
                            // Falls back to an empty string when nothing is selected.
                            p.Gender = cmbGender.SelectedItem?.ToString() ?? "";
                            p.Notes = txtNotes.Text;
                            
                            var newPath = _cephImagePath ?? "";
                            // A different ceph path invalidates the earlier analysis, so the
                            // stored data is cleared and the related files are removed. Each
                            // delete is wrapped on its own, so a failed delete is logged and the
                            // save goes on.
                            if (p.CephImagePath != newPath)
                            {
                                p.CephAnalysisData = string.Empty;
                                // Delete the analysis file stored under the patient Guid
                                try { File.Delete(StorageManager.GetAnalysisPath(p.PatientGuid)); } catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                                
                                // Delete the OLD Fallback file (Only the file, keep the Guid folder intact)
                                if (!string.IsNullOrEmpty(_patient.PatientIdNumber))
                                {
                                    // This is the fallback file keyed by ID number. It uses the
                                    // stored ID from the snapshot, since p.PatientIdNumber may
                                    // already hold a newly typed ID on a full licence.
                                    try { File.Delete(StorageManager.GetOldAnalysisPath(_patient.PatientIdNumber)); } catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                                }
                                
                                // This still reads the old CephImagePath, because the new one is
                                // assigned only after this block. Swapping that order would target
                                // the new image's fallback file instead.
                                if (!string.IsNullOrEmpty(p.CephImagePath))
                                {
                                    try { File.Delete(StorageManager.GetOldFallbackPath(p.CephImagePath)); } catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                                }
                            }
                            p.CephImagePath = newPath;
                            // Slots are joined in index order with ';', turning null into an empty
                            // segment, so the stored string always has eight segments.
                            p.ProfileImagesPaths = string.Join(";", _profileImages.Select(img => img ?? ""));

                            var newModel3dPath = _model3dPath ?? "";
                            // A different model folder invalidates the model analysis, so the
                            // stored data is cleared and the Model3D analysis files are removed.
                            if (p.Model3DPath != newModel3dPath)
                            {
                                p.ModelAnalysisData = string.Empty;
                                // Delete model3d analysis files from the patient's Model3D folder
                                var model3dSubDir = SecurityHelper.SecurePathCombine(StorageManager.GetPatientDirectory(p.PatientGuid), "Model3D");
                                // The named files are deleted first, then the Model3D folder is
                                // removed recursively, taking anything else left inside it.
                                if (Directory.Exists(model3dSubDir))
                                {
                                    string[] model3dAnalysisFiles = {
                                        "measurements.json", "arch_measurements.json", "arch_width.json",
                                        "classification_points.json", "tooth_labels.json"
                                    };
                                    foreach (var fname in model3dAnalysisFiles)
                                    {
                                        try { File.Delete(SecurityHelper.SecurePathCombine(model3dSubDir, fname)); } catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                                    }
                                    try { Directory.Delete(model3dSubDir, true); } catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                                }
                                // Delete tooth_labels from main Analysis/ folder
                                try { File.Delete(StorageManager.GetToothLabelsPath(p.PatientGuid)); } catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                                
                                // Delete old tooth_labels from fallback folders only (keep Guid folder intact)
                                if (!string.IsNullOrEmpty(_patient.PatientIdNumber))
                                {
                                    // Only the old tooth_labels file is removed from the ID-keyed
                                    // fallback location, under the stored ID as above. The folder
                                    // itself is left in place.
                                    try { File.Delete(StorageManager.GetOldToothLabelsPath(_patient.PatientIdNumber)); } catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                                }
                            }
                            p.Model3DPath = newModel3dPath;

                            // Saved before migration, so MigrateFromOldPath receives the values
                            // just stored. On a full licence that includes a newly typed ID
                            // number.
                            await db.SaveChangesAsync();

                            // Migrate files from ID fallback folder to new Guid folder
                            StorageManager.MigrateFromOldPath(p.PatientGuid, p.PatientIdNumber, p.CephImagePath);

                            // The success message is modal, so navigation back to search happens
                            // only after the user closes it.
                            CustomMessageBox.Show("تم تحديث بيانات المريض والصور بنجاح!", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                            _mainWindow.NavigateToSearchPatient();
                        }
                        else
                        {
                            CustomMessageBox.Show("لم يتم العثور على المريض في قاعدة البيانات.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches failures from the ID check, the database and migration, and shows
                    // the exception message after a fixed prefix.
                    CustomMessageBox.Show("حدث خطأ أثناء حفظ بيانات المريض: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }).Execute(null);
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                // Trial licences cannot delete cases, and the check happens before the
                // confirmation prompt is shown.
                var activation = ActivationManager.GetActivationData();
                if (activation.LicenseType == "Trial")
                {
                    CustomMessageBox.Show("عذراً، حذف الحالات غير مسموح به في النسخة التجريبية (3 حالات كحد أقصى).", "تنبيه النسخة التجريبية", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Only an explicit Yes continues; No or closing the box leaves the patient
                // untouched and the view open.
                var result = CustomMessageBox.Show("هل أنت متأكد من رغبتك في حذف هذا المريض نهائياً؟", "تأكيد الحذف", MessageBoxButton.YesNo, MessageBoxImage.Error);
                if (result == MessageBoxResult.Yes)
                {
                    // The delete goes through PatientService by Id, not through the context used
                    // in Save.
                    await _patientService.DeletePatientAsync(_patient.Id);
                    CustomMessageBox.Show("تم الحذف بنجاح.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                    _mainWindow.NavigateToSearchPatient();
                }
            }).Execute(null);
        }
    }
}
