/*
 * Runs the settings screen. It shows system, version and license details, saves the clinic's name,
 * phone and logo path, and switches the interface language. It also changes the signed-in user's
 * password, deletes all patients, checks for updates, and makes or restores backups. A backup
 * copies the local app folder into a temp folder, rewrites patient file paths in the copied SQLite
 * database to a |APPROOT| placeholder, and zips the result. A restore extracts such a zip, turns
 * the placeholder back into the current app folder, and replaces that folder's contents. Backup
 * and restore do their file work through Task.Run, with the button disabled and a wait cursor
 * shown; the update check reports progress back through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using TorriBex.Data;
using TorriBex.Helpers;
using TorriBex.Models;
using TorriBex.Services;

namespace TorriBex.Views
{
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Host window, used only to navigate away from this screen (dashboard or first-run setup).
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Logo path loaded from the clinic settings or picked in this session; it is written to
        /// disk only when the clinic data is saved.
        /// </summary>
        private string? _clinicLogoPath;

        /// <summary>
        /// Fills every read-only panel first, then the clinic fields, then selects the combo item
        /// whose Tag equals the current language code.
        /// </summary>
        public SettingsView(MainWindow mainWindow)
        {
            InitializeComponent();
            _mainWindow = mainWindow;
            LoadSystemInfo();
            LoadLicenseInfo();

            var clinic = ClinicSettings.Load();
            txtClinicName.Text = clinic.ClinicName;
            txtClinicPhone.Text = clinic.ClinicPhone;
            _clinicLogoPath = clinic.ClinicLogoPath;
            txtClinicLogo.Text = Path.GetFileName(_clinicLogoPath);

            var currentLang = TranslationManager.Instance.CurrentLang;
            foreach (ComboBoxItem item in cmbLanguage.Items)
            {
                // Setting SelectedItem here raises SelectionChanged, but the handler sees that the
                // language already matches and does nothing.
                if (item.Tag?.ToString() == currentLang)
                {
                    cmbLanguage.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Switches only when the chosen Tag differs from the active language, so picking the
        /// current one again costs nothing.
        /// </summary>
        private void cmbLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbLanguage.SelectedItem is ComboBoxItem item && item.Tag is string lang)
            {
                if (TranslationManager.Instance.CurrentLang != lang)
                {
                    TranslationManager.Instance.SwitchTo(lang);
                    // The license texts are plain strings looked up from the translation table at
                    // load time, so they are rebuilt here to show them in the new language.
                    LoadLicenseInfo();
                }
            }
        }

        private void LoadSystemInfo()
        {
            txtOsInfo.Text = Environment.OSVersion.VersionString;
            txtSysInfo.Text = Environment.Is64BitOperatingSystem ? "64-bit System" : "32-bit System";

            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // The version label is only written when the control and the assembly version both
            // exist.
            if (txtAppVersion != null && version != null)
            {
                txtAppVersion.Text = $"v{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        /// <summary>
        /// Reads the current license once and fills status, type, expiry, days left, machine id and
        /// admin-only controls from it; it runs again after a language switch.
        /// </summary>
        private void LoadLicenseInfo()
        {
            var license = ActivationManager.ValidateCurrentLicense();

            // عرض الحالة
            string statusText = TranslationProxy.Instance["settings.license_invalid"];
            // The status text starts as the invalid-license message, so any status other than
            // Valid, Expired or ClockTampered keeps that text with red colouring.
            if (license.Status == LicenseStatus.Valid)
            {
                statusText = TranslationProxy.Instance["settings.license_active"];
                txtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGreen);
            }
            else if (license.Status == LicenseStatus.Expired)
            {
                statusText = TranslationProxy.Instance["settings.license_expired"];
                txtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            else if (license.Status == LicenseStatus.ClockTampered)
            {
                statusText = TranslationProxy.Instance["settings.license_clock_tampered"];
                txtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Orange);
            }
            else
            {
                txtLicenseStatus.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            txtLicenseStatus.Text = statusText;

            // عرض النوع
            string typeText = license.LicenseType switch
            {
                "Monthly" => TranslationProxy.Instance["settings.license_monthly"],
                "6Months" => TranslationProxy.Instance["settings.license_6months"],
                "Yearly" => TranslationProxy.Instance["settings.license_yearly"],
                "3Years" => TranslationProxy.Instance["settings.license_3years"],
                "Trial" => TranslationProxy.Instance["settings.license_trial"],
                "Lifetime" => TranslationProxy.Instance["settings.license_lifetime"],
                _ => license.LicenseType
            };
            // Known license type codes map to translated names; any other code is shown as it is
            // stored.
            txtLicenseType.Text = typeText;

            // تاريخ الانتهاء
            txtLicenseExp.Text = license.ExpirationDate?.ToLocalTime().ToString("yyyy-MM-dd") ?? TranslationProxy.Instance["settings.license_undefined"];

            // الوقت المتبقي
            if (license.ExpirationDate.HasValue)
            {
                // Days left are rounded up: 2.3 days gives 3 and 0.1 gives 1, while -0.5 rounds to
                // 0 and so shows the expired text.
                var remaining = license.ExpirationDate.Value - TestClock.UtcNow;
                int daysRemaining = (int)Math.Ceiling(remaining.TotalDays);
                if (daysRemaining > 0)
                {
                    // If the translation lookup returns null, the built-in Arabic "{0} days"
                    // pattern is used instead.
                    var format = TranslationProxy.Instance["settings.license_days_format"] ?? "{0} يوم";
                    txtLicenseRemain.Text = string.Format(format, daysRemaining);
                }
                else
                {
                    txtLicenseRemain.Text = TranslationProxy.Instance["settings.license_expired"];
                }
            }
            else
            {
                txtLicenseRemain.Text = TranslationProxy.Instance["settings.license_undefined"];
            }

            // الهوية
            string macId = ActivationManager.GetMachineId();
            // Shows the machine id reported by ActivationManager beside the license details.
            txtLicenseMachineId.Text = macId;

            // صلاحيات الأدمن
            if (AppSession.CurrentUser != null && AppSession.CurrentUser.IsAdmin)
            {
                // The user-management area is shown only to a signed-in admin; with no session
                // user it stays collapsed.
                borderManageUsers.Visibility = Visibility.Visible;
            }
            else
            {
                borderManageUsers.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only records the chosen file and marks its name green; nothing is copied or saved until
        /// the save button is pressed.
        /// </summary>
        private void btnSelectLogo_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Image Files|*.jpg;*.jpeg;*.png;*.bmp"
            };
            if (openFileDialog.ShowDialog() == true)
            {
                _clinicLogoPath = openFileDialog.FileName;
                txtClinicLogo.Text = Path.GetFileName(_clinicLogoPath);
                txtClinicLogo.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGreen);
            }
        }

        /// <summary>
        /// Writes name, phone and logo path as a flat JSON object to clinic.json in the app folder
        /// under LocalApplicationData, creating the folder if needed; any failure is shown in a
        /// message box.
        /// </summary>
        private void btnSaveClinic_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string baseAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string appFolder = SecurityHelper.SecurePathCombine(baseAppData, "TorriBex");
                if (!Directory.Exists(appFolder)) Directory.CreateDirectory(appFolder);

                string filePath = SecurityHelper.SecurePathCombine(appFolder, "clinic.json");
                // The logo is saved as the picked file's absolute path, not a copy. If no logo was
                // picked in this session, the stored path loaded when the screen opened is kept.
                var data = new Dictionary<string, string>
                {
                    ["ClinicName"] = txtClinicName.Text ?? "",
                    ["ClinicPhone"] = txtClinicPhone.Text ?? "",
                    ["ClinicLogoPath"] = _clinicLogoPath ?? ""
                };

                string jsonString = JsonSerializer.Serialize(data);
                File.WriteAllText(filePath, jsonString);
                CustomMessageBox.Show("تم حفظ بيانات العيادة بنجاح!", "إعدادات", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("حدث خطأ أثناء حفظ بيانات العيادة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnBackup_Click(object sender, RoutedEventArgs e)
        {
            // AsyncRelayCommand lets this void event handler run async code, and Execute(null)
            // starts it; after each await the code continues on the UI thread, so message boxes
            // and button state can be touched.
            new AsyncRelayCommand(async () =>
            {
                string dbPath = SecurityHelper.SecurePathCombine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriBex", "ceph_database.db");
                // The app folder's ceph_database.db must exist, or no backup is offered.
                if (!File.Exists(dbPath))
                {
                    CustomMessageBox.Show("قاعدة البيانات غير موجودة حالياً للنسخ.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Backup File (*.zip)|*.zip",
                    FileName = "ElvavoCeph_Backup.zip"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    // The button and cursor are restored in finally, so a failed export leaves the
                    // screen usable.
                    if (sender is Button btn) btn.IsEnabled = false;
                    Mouse.OverrideCursor = Cursors.Wait;

                    try
                    {
                        // The copy and zip run on a worker thread so the window keeps responding;
                        // any exception comes back through the await into the catch below.
                        await Task.Run(() => PerformBackup(saveFileDialog.FileName));
                        CustomMessageBox.Show("تم التصدير بالكامل بنجاح!", "نسخ احتياطي", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        CustomMessageBox.Show("حدث خطأ أثناء التصدير: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    finally
                    {
                        Mouse.OverrideCursor = null;
                        if (sender is Button b) b.IsEnabled = true;
                    }
                }
            }).Execute(null);
        }

        /// <summary>
        /// Builds the archive in three steps: copy the app folder into a fresh temp folder, rewrite
        /// patient paths in the copied database, then zip that folder to the chosen file and delete
        /// it.
        /// </summary>
        private void PerformBackup(string zipFilePath)
        {
            string appRoot = SecurityHelper.SecurePathCombine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriBex");
            // A new GUID in the folder name keeps each backup's temp folder separate from the
            // others.
            string tempBackupFolder = SecurityHelper.SecurePathCombine(Path.GetTempPath(), "ElvavoCephBackup_" + Guid.NewGuid().ToString());
            string tempAppFolder = SecurityHelper.SecurePathCombine(tempBackupFolder, "TorriBex");
            // The copy below creates the TorriBex folder whether or not the app folder exists, so
            // the database opened later sits under it.
            Directory.CreateDirectory(tempAppFolder);

            // نسخ الملفات الأساسية بمرونة على استثناء مجلد الكاش
            CopyDirectory(appRoot, tempAppFolder, "PreviewCache");

            // Patient files kept outside the app folder are gathered into these two folders inside
            // the copy; they are only created when something is copied into them.
            string tempExternalImages = SecurityHelper.SecurePathCombine(tempAppFolder, "ExternalImages");
            string tempExternalModels = SecurityHelper.SecurePathCombine(tempAppFolder, "ExternalModels");

            // جلب المرضى وتعديل المسارات في قاعدة البيانات المؤقتة داخل النسخة لتكون نسبية شاملة
            using (var context = new AppDbContext())
            {
                // Patients are read from the live database, but every UPDATE below goes to the
                // copied database file, so the live paths stay unchanged.
                var patients = context.Patients.ToList();
                // Pooling is off so that disposing this connection closes the copied file, which
                // must be zipped and then deleted.
                using (var conn = new SqliteConnection($"Data Source={SecurityHelper.SecurePathCombine(tempAppFolder, "ceph_database.db")};Pooling=False"))
                {
                    conn.Open();
                    using (var transaction = conn.BeginTransaction())
                    {
                        var cmd = conn.CreateCommand();
                        // One prepared command is reused for every patient, with only the
                        // parameter values changed on each pass.
                        cmd.CommandText = "UPDATE Patients SET CephImagePath = @ceph, ProfileImagesPaths = @profile, Model3DPath = @model WHERE Id = @id";
                        var pCeph = cmd.Parameters.Add("@ceph", SqliteType.Text);
                        var pProfile = cmd.Parameters.Add("@profile", SqliteType.Text);
                        var pModel = cmd.Parameters.Add("@model", SqliteType.Text);
                        var pId = cmd.Parameters.Add("@id", SqliteType.Integer);

                        foreach (var p in patients)
                        {
                            pId.Value = p.Id;
                            // A ceph image path outside the app folder is replaced by a
                            // placeholder path to its copy; paths inside the app folder pass
                            // through here unchanged.
                            pCeph.Value = ProcessBackupPath(p.CephImagePath, appRoot, tempExternalImages, "|APPROOT|\\ExternalImages");

                            // ProfileImagesPaths holds several paths joined by ';'. Each one is
                            // handled like the ceph image, and empty entries are dropped, so
                            // "a.png;;b.png" yields two entries.
                            if (!string.IsNullOrEmpty(p.ProfileImagesPaths))
                            {
                                var parts = p.ProfileImagesPaths.Split(';', StringSplitOptions.RemoveEmptyEntries);
                                var processedParts = parts.Select(path => ProcessBackupPath(path, appRoot, tempExternalImages, "|APPROOT|\\ExternalImages"));
                                pProfile.Value = string.Join(";", processedParts);
                            }
                            else
                            {
                                pProfile.Value = "";
                            }

                            // The 3D model is a whole folder, copied under the patient's GUID
                            // rather than a random name.
                            pModel.Value = ProcessBackupFolder(p.Model3DPath, appRoot, tempExternalModels, "|APPROOT|\\ExternalModels", p.PatientGuid);
                            cmd.ExecuteNonQuery();
                        }

                        // جمعية RelativePath للمسارات المخزنة مسبقاً
                        var cmdRel = conn.CreateCommand();
                        // Runs after the per-patient loop and replaces the app-folder prefix in
                        // every row with |APPROOT|. This makes the paths left unchanged above
                        // relative too. Example: appRoot\Scans\x.png becomes
                        // |APPROOT|\Scans\x.png.
                        cmdRel.CommandText = "UPDATE Patients SET CephImagePath = REPLACE(CephImagePath, @root, '|APPROOT|'), " +
                                             "ProfileImagesPaths = REPLACE(ProfileImagesPaths, @root, '|APPROOT|'), " +
                                             "Model3DPath = REPLACE(Model3DPath, @root, '|APPROOT|')";
                        cmdRel.Parameters.AddWithValue("@root", appRoot);
                        cmdRel.ExecuteNonQuery();
                        // Both UPDATE steps commit together, so the copy either gets every
                        // rewritten path or none.
                        transaction.Commit();
                    }
                }
            }

            // Releases any pooled SQLite handles and waits half a second before the temp folder is
            // zipped and deleted.
            SqliteConnection.ClearAllPools();
            System.Threading.Thread.Sleep(500);

            // ZipFile.CreateFromDirectory throws if the target file already exists, so an older
            // file at that path is removed first.
            if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
            // The false argument keeps the temp folder's name out of the archive, so entries start
            // at TorriBex\. Restore relies on finding ceph_database.db somewhere inside.
            ZipFile.CreateFromDirectory(tempBackupFolder, zipFilePath, CompressionLevel.Fastest, false);
            // Removes the temp copy once the zip exists; if anything above throws, this line is
            // not reached.
            Directory.Delete(tempBackupFolder, true);
        }

        /// <summary>
        /// Returns the path to store in the backup copy for one file. Empty input gives "". A path
        /// under appRoot (case-insensitive) or a missing file comes back unchanged. Any other file
        /// is copied into tempExternalDir and a placeholder path is returned.
        /// </summary>
        private string ProcessBackupPath(string? sourcePath, string appRoot, string tempExternalDir, string placeholderPrefix)
        {
            if (string.IsNullOrEmpty(sourcePath)) return "";
            if (sourcePath.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase)) return sourcePath;
            if (!File.Exists(sourcePath)) return sourcePath;

            Directory.CreateDirectory(tempExternalDir);
            string fileName = Path.GetFileName(sourcePath);
            // An 8-character GUID prefix keeps two files with the same name apart; for example
            // C:\scans\a.png becomes 1a2b3c4d_a.png and is returned as
            // |APPROOT|\ExternalImages\1a2b3c4d_a.png.
            string uniqueName = Guid.NewGuid().ToString().Substring(0, 8) + "_" + fileName;
            string dest = SecurityHelper.SecurePathCombine(tempExternalDir, uniqueName);
            File.Copy(sourcePath, dest, true);
            return placeholderPrefix + "\\" + uniqueName;
        }

        /// <summary>
        /// Works like ProcessBackupPath but for a folder: an existing folder outside appRoot is
        /// copied whole under the patient's GUID, and the placeholder path to that copy is
        /// returned.
        /// </summary>
        private string ProcessBackupFolder(string? sourcePath, string appRoot, string tempExternalDir, string placeholderPrefix, Guid patientGuid)
        {
            if (string.IsNullOrEmpty(sourcePath)) return "";
            if (sourcePath.StartsWith(appRoot, StringComparison.OrdinalIgnoreCase)) return sourcePath;
            if (!Directory.Exists(sourcePath)) return sourcePath;

            string dest = SecurityHelper.SecurePathCombine(tempExternalDir, patientGuid.ToString());
            CopyDirectory(sourcePath, dest);

            return placeholderPrefix + "\\" + patientGuid.ToString();
        }

        /// <summary>
        /// Copies files and subfolders recursively, overwriting existing files; a missing source is
        /// skipped silently.
        /// </summary>
        private static void CopyDirectory(string sourceDir, string destinationDir, string? excludeFolder = null)
        {
            if (!Directory.Exists(sourceDir)) return;
            Directory.CreateDirectory(destinationDir);

            foreach (var file in Directory.GetFiles(sourceDir))
                File.Copy(file, SecurityHelper.SecurePathCombine(destinationDir, Path.GetFileName(file)), true);

            foreach (var dir in Directory.GetDirectories(sourceDir))
            {
                string dirName = Path.GetFileName(dir);
                // The excluded name is checked case-insensitively and only among sourceDir's own
                // subfolders; the recursive calls pass no exclusion.
                if (excludeFolder != null && dirName.Equals(excludeFolder, StringComparison.OrdinalIgnoreCase))
                    continue;
                CopyDirectory(dir, SecurityHelper.SecurePathCombine(destinationDir, dirName));
            }
        }


        /// <summary>
        /// Restore flow: pick a .zip or .db, confirm the overwrite, then run PerformRestore off the
        /// UI thread.
        /// </summary>
        private void btnRestore_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "Backup File (*.zip, *.db)|*.zip;*.db"
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    // Nothing is touched unless the user answers Yes to the replace-everything
                    // warning.
                    if (CustomMessageBox.Show("هل أنت متأكد من استعادة هذه النسخة؟ سيتم استبدال البيانات الحالية بشكل كامل.", "تحذير استعادة", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        if (sender is Button btn) btn.IsEnabled = false;
                        Mouse.OverrideCursor = Cursors.Wait;

                        try
                        {
                            // The restore runs on a worker thread; a thrown exception is shown as
                            // a failure and the app keeps running.
                            await Task.Run(() => PerformRestore(openFileDialog.FileName));
                            CustomMessageBox.Show("تم استعادة البيانات بنجاح! سيتم إغلاق المنظومة الآن، يرجى إعادة تشغيلها.", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                            // On success the application is shut down, so the restored database is
                            // only opened on the next start.
                            Application.Current.Shutdown();
                        }
                        catch (Exception ex)
                        {
                            CustomMessageBox.Show("فشل الاستعادة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        finally
                        {
                            Mouse.OverrideCursor = null;
                            if (sender is Button b) b.IsEnabled = true;
                        }
                    }
                }
            }).Execute(null);
        }

        /// <summary>
        /// Replaces the app folder's contents from a backup: a bare .db file replaces only the
        /// database, while a zip replaces the whole folder after its paths are rewritten.
        /// </summary>
        private void PerformRestore(string backupFilePath)
        {
            string appRoot = SecurityHelper.SecurePathCombine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriBex");

            // The extension check is case-insensitive, so .DB takes this branch too; every other
            // extension is treated as a zip.
            if (Path.GetExtension(backupFilePath).Equals(".db", StringComparison.OrdinalIgnoreCase))
            {
                string dbPath = SecurityHelper.SecurePathCombine(appRoot, "ceph_database.db");
                // As in the zip branch: the pooled connections release the live file first, and
                // the old database's -shm/-wal side files do not stay beside the restored one.
                SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                foreach (var f in new[] { dbPath + "-shm", dbPath + "-wal" })
                {
                    if (File.Exists(f)) File.Delete(f);
                }
                // The .db file is copied as it is, with no path rewriting.
                File.Copy(backupFilePath, dbPath, true);
                return;
            }

            // Extraction uses its own GUID-named temp folder, which the finally block below
            // removes whether the restore works or fails.
            string tempRestoreFolder = SecurityHelper.SecurePathCombine(Path.GetTempPath(), "ElvavoCephRestore_" + Guid.NewGuid().ToString());
            try
            {
                // The true argument overwrites entries with the same name while extracting.
                ZipFile.ExtractToDirectory(backupFilePath, tempRestoreFolder, true);

                // The database is searched for at any depth; if there are several, the first one
                // returned is used. Its folder is treated as the app folder of the backup.
                var allDbs = Directory.GetFiles(tempRestoreFolder, "ceph_database.db", SearchOption.AllDirectories);
                if (allDbs.Length == 0) throw new Exception("لم يتم العثور على قاعدة البيانات داخل النسخة الاحتياطية.");

                string backupDbPath = allDbs[0];
                string extractedAppRoot = Path.GetDirectoryName(backupDbPath) ?? tempRestoreFolder;

                // التحقق من سلامة قاعدة البيانات
                var dbInfo = new FileInfo(backupDbPath);
                // A zero-length database file is refused before the live data is touched.
                if (dbInfo.Length == 0) throw new Exception("ملف قاعدة البيانات في النسخة الاحتياطية فارغ أو تالف.");

                // Placeholders are rewritten in the extracted copy, not in the live database; for
                // example |APPROOT|\ExternalImages\x.png becomes appRoot\ExternalImages\x.png.
                using (var conn = new SqliteConnection($"Data Source={backupDbPath};Mode=ReadWrite;Pooling=False"))
                {
                    conn.Open();
                    var cmdRel = conn.CreateCommand();
                    cmdRel.CommandText = "UPDATE Patients SET CephImagePath = REPLACE(CephImagePath, '|APPROOT|', @root), " +
                                         "ProfileImagesPaths = REPLACE(ProfileImagesPaths, '|APPROOT|', @root), " +
                                         "Model3DPath = REPLACE(Model3DPath, '|APPROOT|', @root)";
                    cmdRel.Parameters.AddWithValue("@root", appRoot);
                    cmdRel.ExecuteNonQuery();
                }

                // Pools are cleared and finalizers run so that handles on the live database are
                // released before it is deleted.
                SqliteConnection.ClearAllPools();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // انتظار حتى يفرر النظام الملفات بعد Pool drain
                System.Threading.Thread.Sleep(500);

                // حذف قاعدة البيانات القديمة وملفات SQLite المصاحبة
                foreach (var f in new[] {
                    SecurityHelper.SecurePathCombine(appRoot, "ceph_database.db"),
                    SecurityHelper.SecurePathCombine(appRoot, "ceph_database.db-shm"),
                    SecurityHelper.SecurePathCombine(appRoot, "ceph_database.db-wal")})
                {
                    // The database and its -shm and -wal files are removed first. If a delete
                    // fails, the file is renamed with a .old suffix, and that failure is logged
                    // and skipped.
                    if (File.Exists(f))
                    {
                        try { File.Delete(f); }
                        catch
                        {
                            // إذا لم نتمكن من الحذف، نعيد المحاولة عبر تسمية الملف القديم ونسخ الجديد
                            try { File.Move(f, f + ".old", true); } catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                        }
                    }
                }

                // حذف المجلدات والملفات القديمة في الجذر
                foreach (var dir in Directory.GetDirectories(appRoot))
                {
                    // Every subfolder and remaining file in the app folder is removed; each
                    // failure is logged and the loop goes on, so leftovers may remain for the copy
                    // to overwrite.
                    try { Directory.Delete(dir, true); } catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                }
                foreach (var file in Directory.GetFiles(appRoot))
                {
                    try { File.Delete(file); } catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
                }

                // Copies the backup's app folder, including the rewritten database, into the now
                // emptied app folder.
                CopyDirectory(extractedAppRoot, appRoot);
            }
            finally
            {
                if (Directory.Exists(tempRestoreFolder)) Directory.Delete(tempRestoreFolder, true);
            }
        }

        /// <summary>
        /// Changes the password of the session user, or of the user named "admin" when there is no
        /// session. The old password must verify, and the new one must match its confirmation.
        /// </summary>
        private void btnUpdatePassword_Click(object sender, RoutedEventArgs e)
        {
            // All three fields must contain something other than whitespace; passwords that
            // contain spaces are still allowed.
            if (string.IsNullOrWhiteSpace(txtOldPassword.Password) ||
                string.IsNullOrWhiteSpace(txtNewPassword.Password) ||
                string.IsNullOrWhiteSpace(txtConfirmNewPassword.Password))
            {
                CustomMessageBox.Show("الرجاء تعبئة كافة الخانات المطلوبة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Compared with ordinal string equality, so letter case and spaces count.
            if (txtNewPassword.Password != txtConfirmNewPassword.Password)
            {
                CustomMessageBox.Show("كلمة المرور الجديدة وتأكيدها غير متطابقين، يرجى التأكد.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                using (var context = new AppDbContext())
                {
                    // جلب المستخدم الحالي المسجل في الجلسة
                    var currentUser = AppSession.CurrentUser;
                    User? user;

                    if (currentUser != null)
                    {
                        // The user is looked up again by Id in a new context so that the change
                        // can be saved through it.
                        user = context.Users.FirstOrDefault(u => u.Id == currentUser.Id);
                    }
                    else
                    {
                        // احتياطي في حال عدم وجود جلسة تاريخية مسجلة
                        user = context.Users.FirstOrDefault(u => u.Username == "admin");
                    }

                    // No matching user ends the handler with an error message and nothing changed.
                    if (user == null)
                    {
                        CustomMessageBox.Show("لا يوجد مستخدم مسجل لتغيير كلمة مروره.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // التحقق مما إذا كانت كلمة المرور القديمة صحيحة
                    if (!PasswordHelper.VerifyPassword(txtOldPassword.Password, user.PasswordHash))
                    {
                        CustomMessageBox.Show("كلمة المرور الحالية غير صحيحة.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // تشفير كلمة المرور الجديدة 
                    user.PasswordHash = PasswordHelper.HashPassword(txtNewPassword.Password);
                    // Only the new hash is stored; the plain password never leaves the password
                    // helper calls.
                    context.SaveChanges();

                    // تحديث جلسة التطبيق أيضاً
                    if (AppSession.CurrentUser != null)
                    {
                        // The session copy of the user gets the new hash too, so later checks
                        // against it see the new password.
                        AppSession.CurrentUser.PasswordHash = user.PasswordHash;
                    }

                    CustomMessageBox.Show("تم تحديث كلمة المرور بنجاح!", "تحديث البيانات", MessageBoxButton.OK, MessageBoxImage.Information);

                    // مسح الحقول
                    txtOldPassword.Clear();
                    txtNewPassword.Clear();
                    txtConfirmNewPassword.Clear();
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("حدث خطأ أثناء تحديث كلمة المرور: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns to the dashboard through the host window.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToDashboard();
        }

        /// <summary>
        /// Does the same as the back button: returns to the dashboard.
        /// </summary>
        private void btnGoHome_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToDashboard();
        }

        /// <summary>
        /// Two separate Yes answers are required before every patient is deleted.
        /// </summary>
        private void btnDeleteAllPatients_Click(object sender, RoutedEventArgs e)
        {
            var confirm = CustomMessageBox.Show(
                "هل أنت متأكد من حذف جميع بيانات المرضى؟\nسيتم حذف كل ما يلي من قاعدة البيانات والملفات:\n• سجلات المرضى\n• التحاليل السيفالومترية ونقاط التشريح\n• التحاليل والدراسات على الموديل ثلاثي الأبعاد\n• ملفات التحليل (analysis.json, toothlabels.json)\n\nهذا الإجراء لا يمكن التراجع عنه.",
                "تأكيد الحذف",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm != MessageBoxResult.Yes) return;

            var finalConfirm = CustomMessageBox.Show(
                "تأكيد نهائي: سيتم مسح قاعدة البيانات بالكامل من جميع بيانات المرضى\nبما في ذلك التحاليل والحسابات ونقاط التشريح السيفالومترية ودراسات الموديل.\nملفات النظام والإعدادات لن تتأثر.",
                "التأكيد النهائي",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (finalConfirm != MessageBoxResult.Yes) return;

            try
            {
                using (var context = new AppDbContext())
                {
                    // ExecuteDelete sends one bulk DELETE to the database without loading the
                    // rows; patient files are removed only after it succeeds.
                    context.Patients.ExecuteDelete();
                    StorageManager.CleanupAllPatientFiles();
                    CustomMessageBox.Show("تم حذف جميع بيانات المرضى بما في ذلك التحاليل والدراسات بنجاح.", "تم", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("حدث خطأ أثناء الحذف: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for two confirmations, then runs the same database delete and file cleanup as
        /// deleting all patients.
        /// </summary>
        private void btnSystemReset_Click(object sender, RoutedEventArgs e)
        {
            var confirm1 = CustomMessageBox.Show(
                "⚠ SYSTEM RESET — إعادة ضبط المنظومة\n\nسيتم مسح جميع البيانات التالية بشكل نهائي:\n• جميع سجلات المرضى\n• التحاليل السيفالومترية (Ceph Analysis) وحساباتها\n• دراسات الموديل (Model Studies) وقياسات المحفوظة في عارض النموذج ثلاثي الأبعاد\n• الصور الإشعاعية والصور الشخصية والملفات المعالجة\n• مجلدات النماذج ثلاثية الأبعاد المرتبطة\n\nسيتم إرجاع المنظومة إلى حالتها الأولية بالكامل.\nهذا الإجراء لا يمكن التراجع عنه!",
                "تأكيد System Reset",
                MessageBoxButton.YesNo,
                MessageBoxImage.Error);

            if (confirm1 != MessageBoxResult.Yes) return;

            var confirm2 = CustomMessageBox.Show(
                "التأكيد النهائي: أنت على وشك مسح المنظومة بالكامل.\nسيتم حذف جميع بيانات المرضى والتحاليل والقياسات والصور.\nبيانات الإعدادات (اسم العيادة، رقم الهاتف، الشعار، كلمة المرور) ستبقى.\n\nهل أنت متأكد تماماً من رغبتك في إعادة ضبط المنظومة؟",
                "التأكيد النهائي — System Reset",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (confirm2 != MessageBoxResult.Yes) return;

            try
            {
                using (var context = new AppDbContext())
                {
                    // The clinic settings and user accounts are not touched here; only the
                    // Patients table and patient files are.
                    context.Patients.ExecuteDelete();
                    StorageManager.CleanupAllPatientFiles();
                    CustomMessageBox.Show("✅ تم إعادة ضبط المنظومة بنجاح.\nتم مسح جميع المرضى والتحاليل والقياسات والصور بشكل نهائي.", "System Reset Complete", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("حدث خطأ أثناء إعادة ضبط المنظومة: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Checks for an update, offers it, and then downloads and installs it while showing
        /// progress in the bar and the status text.
        /// </summary>
        private void btnCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            new AsyncRelayCommand(async () =>
            {
                try
                {
                    // The button stays disabled while a check or download runs; it is turned back
                    // on on every path except a started install.
                    btnCheckUpdates.IsEnabled = false;
                    txtUpdateStatus.Visibility = Visibility.Visible;
                    txtUpdateStatus.Text = TranslationProxy.Instance["settings.checking_updates"] ?? "Checking...";

                    UpdateService updateService = new UpdateService();
                    // A null result means no newer version is available.
                    UpdateInfo? info = await updateService.CheckForUpdatesAsync();
                    if (info != null)
                    {
                        string availableMsg = string.Format(TranslationProxy.Instance["settings.update_available"] ?? "Update Available: {0}", info.Version);
                        txtUpdateStatus.Text = availableMsg;

                        var result = CustomMessageBox.Show(availableMsg + "\n\n" + info.Notes + "\n\nهل تريد تنزيل وتثبيت التحديث الآن؟", "تحديث جديد", MessageBoxButton.YesNo, MessageBoxImage.Information);
                        if (result == MessageBoxResult.Yes)
                        {
                            pbUpdateProgress.Visibility = Visibility.Visible;
                            pbUpdateProgress.Value = 0;
                            btnCheckUpdates.Visibility = Visibility.Collapsed;
                            txtUpdateStatus.Text = "جاري التنزيل...";

                            // Once the install has begun, the check button stays hidden and the
                            // bar visible, because only the catch block restores them.
                            await updateService.DownloadAndInstallUpdateAsync(info, progress =>
                            {
                                // Each progress report is marshalled onto the UI thread with
                                // Dispatcher.Invoke, so the controls can be updated whatever
                                // thread reports it.
                                this.Dispatcher.Invoke(() =>
                                {
                                    pbUpdateProgress.Value = progress;
                                    // The fallback pattern shows whole percents; for example a
                                    // progress of 42.7 is shown as 43%.
                                    txtUpdateStatus.Text = string.Format(TranslationProxy.Instance["settings.downloading"] ?? "Downloading: {0:F0}%", progress);
                                });
                            });
                        }
                        else
                        {
                            btnCheckUpdates.IsEnabled = true;
                        }
                    }
                    else
                    {
                        txtUpdateStatus.Text = TranslationProxy.Instance["settings.up_to_date"] ?? "Your system is up to date.";
                        btnCheckUpdates.IsEnabled = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the check or the download resets the status text, button and
                    // progress bar so that the check can be tried again.
                    txtUpdateStatus.Text = TranslationProxy.Instance["settings.update_error"] ?? "Failed to check for updates.";
                    CustomMessageBox.Show("خطأ أثناء التحديث: " + ex.Message, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                    btnCheckUpdates.IsEnabled = true;
                    pbUpdateProgress.Visibility = Visibility.Collapsed;
                    btnCheckUpdates.Visibility = Visibility.Visible;
                }
            }).Execute(null);
        }

        /// <summary>
        /// Opens the guide's channel page in the default browser through shell execute.
        /// </summary>
        private void btnOpenYouTubeGuide_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo("https://www.youtube.com/@SampleGuideChannel") { UseShellExecute = true });
        }



        /// <summary>
        /// Opens only http and https links in the default browser; other schemes are ignored.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            if (e.Uri.Scheme == Uri.UriSchemeHttp || e.Uri.Scheme == Uri.UriSchemeHttps)
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            // Marking the event handled stops the hyperlink from navigating inside the app,
            // whether or not a browser was opened.
            e.Handled = true;
        }

        /// <summary>
        /// The user-management button is only visible to admins and opens the first-run setup
        /// screen.
        /// </summary>
        private void btnManageUsers_Click(object sender, RoutedEventArgs e)
        {
            _mainWindow.NavigateToFirstRunSetup();
        }
    }
}
