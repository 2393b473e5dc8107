/*
 * Maps each patient to files on disk in three layouts: a folder per patient GUID under local app
 * data, files named by patient ID number under the Documents folder, and an analysis file next to
 * the ceph image. The Resolve methods return the first of these that exists, the Migrate method
 * copies old-layout files into the GUID folder without overwriting, and the cleanup methods delete
 * a patient's files in every layout. GetPatientDirectory creates the folder as a side effect, so
 * merely resolving a new-layout path creates the patient's folder.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace TorriBex.Services
{
    public static class StorageManager
    {
        // ── وجهات الـ paths الثابتة ──────────────────────────────────────────────
        private static readonly string AppRoot = Helpers.SecurityHelper.SecurePathCombine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriBex");

        /// <summary>
        /// These initializers run in declaration order, so AppRoot must stay above every field
        /// built from it.
        /// </summary>
        private static readonly string PatientsRoot = Helpers.SecurityHelper.SecurePathCombine(AppRoot, "PatientsData");
        /// <summary>
        /// Unlike the other roots, this one sits under the user's Documents folder, not under
        /// AppRoot.
        /// </summary>
        private static readonly string OldAnalysesRoot = Helpers.SecurityHelper.SecurePathCombine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ElvavoCeph", "Analyses");
        private static readonly string ProcessedImagesRoot = Helpers.SecurityHelper.SecurePathCombine(AppRoot, "ProcessedImages");

        public static string GetDatabasePath()
            => Helpers.SecurityHelper.SecurePathCombine(AppRoot, "ceph_database.db");

        public static string GetProcessedImagesPath()
        {
            // The folder is created on first use, so callers can write into it right away.
            if (!Directory.Exists(ProcessedImagesRoot))
                Directory.CreateDirectory(ProcessedImagesRoot);
            return ProcessedImagesRoot;
        }

        public static string GetPatientDirectory(Guid patientGuid)
        {
            // An empty GUID would send every such patient to one shared folder, so the call fails
            // instead.
            if (patientGuid == Guid.Empty)
                throw new InvalidOperationException(
                    "PatientGuid is empty — cannot resolve a unique storage folder. " +
                    "Ensure the patient record has a valid GUID before calling this method.");
            string dir = Helpers.SecurityHelper.SecurePathCombine(PatientsRoot, patientGuid.ToString());
            // CreateDirectory does nothing when the folder exists, so calling this on every lookup
            // is harmless.
            Directory.CreateDirectory(dir);
            return dir;
        }

        // ── المسارات الجديدة (تعتمد على GUID المريض) ─────────────────────────────
        public static string GetAnalysisPath(Guid patientGuid)
            => Helpers.SecurityHelper.SecurePathCombine(GetPatientDirectory(patientGuid), "analysis.json");

        public static string GetToothLabelsPath(Guid patientGuid)
            => Helpers.SecurityHelper.SecurePathCombine(GetPatientDirectory(patientGuid), "toothlabels.json");

        // ── المسارات القديمة (للبيانات الموجودة قبل الترحيل) ─────────────────────
        public static string GetOldAnalysisPath(string patientIdNumber)
            => Helpers.SecurityHelper.SecurePathCombine(OldAnalysesRoot, patientIdNumber + "_analysis.json");

        public static string GetOldToothLabelsPath(string patientIdNumber)
            => Helpers.SecurityHelper.SecurePathCombine(OldAnalysesRoot, patientIdNumber + "_toothlabels.json");

        /// <summary>
        /// For an image "D:\Images\p1.jpg", this gives "D:\Images\p1_analysis.json"; an image path
        /// with no directory part yields a bare relative file name.
        /// </summary>
        public static string GetOldFallbackPath(string cephImagePath)
        {
            string imgDir = Path.GetDirectoryName(cephImagePath) ?? "";
            string imgName = Path.GetFileNameWithoutExtension(cephImagePath);
            return Helpers.SecurityHelper.SecurePathCombine(imgDir, imgName + "_analysis.json");
        }

        // ── دالة البحث الذكية (ترجع المسار الحقيقي الموجود فعلاً) ────────────────
        /// <summary>
        /// يبحث عن ملف التحليل في الترتيب:
        /// 1 — المسار الجديد  PatientsData\{guid}\analysis.json
        /// 2 — مسار MyDocuments  (بعد الترحيل)
        /// 3 — المسار القديم بجانب الأشعة  (للتوافق القديم)
        /// يرجع المسار الأول الموجود، أو المسار الجديد إذا لم يوجد أي واحد.
        /// </summary>
        public static string ResolveAnalysisPath(Guid patientGuid, string patientIdNumber, string cephImagePath)
        {
            // The new layout is checked first, so once a file has been migrated, the copy wins
            // over any old file left behind.
            string primary = GetAnalysisPath(patientGuid);
            if (File.Exists(primary)) return primary;

            string oldDocumentsPath = GetOldAnalysisPath(patientIdNumber);
            if (File.Exists(oldDocumentsPath)) return oldDocumentsPath;

            if (!string.IsNullOrWhiteSpace(cephImagePath))
            {
                string oldFallbackPath = GetOldFallbackPath(cephImagePath);
                if (File.Exists(oldFallbackPath)) return oldFallbackPath;
            }

            return primary;   // "وهمي" دائماً — سيُنشأ جديد إذا لم يوجد ملف
        }

        /// <summary>
        /// Same order as ResolveAnalysisPath, but without the image-side fallback, since tooth
        /// labels were never stored next to the image.
        /// </summary>
        public static string ResolveToothLabelsPath(Guid patientGuid, string patientIdNumber)
        {
            string primary = GetToothLabelsPath(patientGuid);
            if (File.Exists(primary)) return primary;

            string old = GetOldToothLabelsPath(patientIdNumber);
            if (File.Exists(old)) return old;

            return primary;
        }

        // ── حذف ملفات المريض ─────────────────────────────────────────────────────
        public static void CleanupPatientFiles(Guid patientGuid, string patientIdNumber, string cephImagePath,
            string profileImagesPaths = "", string model3DPath = "")
        {
            // 1. PatientsData\{guid}\  (كل ما يخص المريض الجديد)
            if (patientGuid != Guid.Empty)
            {
                // Removing the GUID folder takes that patient's analysis and tooth-label files
                // with it.
                string dir = Helpers.SecurityHelper.SecurePathCombine(PatientsRoot, patientGuid.ToString());
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }

            // 2. المسارات القديمة في MyDocuments
            TryDeleteFile(GetOldAnalysisPath(patientIdNumber));   // {PatientID}_analysis.json
            TryDeleteFile(GetOldToothLabelsPath(patientIdNumber)); // {PatientID}_toothlabels.json

            // 3. المسار الأقدم بجانب الأشعة
            if (!string.IsNullOrEmpty(cephImagePath))
                TryDeleteFile(GetOldFallbackPath(cephImagePath));

            // 4. صورة الأشعة
            if (!string.IsNullOrEmpty(cephImagePath))
                TryDeleteFile(cephImagePath);

            // 5. صور البروفايل
            if (!string.IsNullOrEmpty(profileImagesPaths))
                foreach (var path in profileImagesPaths.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    TryDeleteFile(path.Trim());

            // 6. مجلد 3D
            if (!string.IsNullOrEmpty(model3DPath) && Directory.Exists(model3DPath))
            {
                try { Directory.Delete(model3DPath, recursive: true); }
                catch (Exception) { /* تجاهل إذا كان الملف مقفولاً */ }
            }
        }

        // ── حذف جميع ملفات المرضى ────────────────────────────────────────────────
        /// <summary>يُستخدم عند مسح قاعدة البيات بالكامل</summary>
        public static void CleanupAllPatientFiles()
        {
            // Runs pending finalizers, which can release file handles held by unreachable objects,
            // then pauses briefly before deleting.
            GC.Collect(); GC.WaitForPendingFinalizers();
            Thread.Sleep(200);

            TryDeleteDirectory(PatientsRoot);
            TryDeleteDirectory(OldAnalysesRoot);
            TryDeleteDirectory(ProcessedImagesRoot);
            // The preview cache under AppRoot is removed as well.
            TryDeleteDirectory(Helpers.SecurityHelper.SecurePathCombine(AppRoot, "PreviewCache"));
        }

        private static void TryDeleteDirectory(string path)
        {
            if (!Directory.Exists(path)) return;
            // On an IOException, it deletes the files one by one (ignoring each failure) and
            // retries the folder once, logging only if that retry fails; any other exception is
            // ignored silently.
            try { Directory.Delete(path, recursive: true); }
            catch (IOException)
            {
                foreach (var file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                    TryDeleteFile(file);
                try { Directory.Delete(path, recursive: true); }
                catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
            }
            catch (Exception) { }
        }


        private static void TryDeleteFile(string path)
        {
            // A null or empty path, or a missing file, is a no-op, and any error during deletion
            // is ignored.
            try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }

        // ── ترحيل من المسارات القديمة ────────────────────────────────────────────
        /// <summary>
        /// يُستدعى مرة واحدة عند فتح مريض لنقل بياناته القديمة إلى المسار الجديد.
        /// يرجع true إذا تم الترحيل بنجاح.
        /// </summary>
        public static bool MigrateFromOldPath(Guid patientGuid, string patientIdNumber, string cephImagePath)
        {
            // An empty GUID returns false before any disk access.
            if (patientGuid == Guid.Empty) return false;

            string oldAnalysis = GetOldAnalysisPath(patientIdNumber);
            // The Documents-folder file is preferred, and the image-side file is used only when it
            // is absent.
            if (!File.Exists(oldAnalysis))
            {
                if (string.IsNullOrWhiteSpace(cephImagePath)) return false;
                oldAnalysis = GetOldFallbackPath(cephImagePath);
                if (!File.Exists(oldAnalysis)) return false;
            }

            string newAnalysis = GetAnalysisPath(patientGuid);
            // An existing new-layout file is kept as it is; nothing is overwritten.
            if (!File.Exists(newAnalysis))
            {
                var dir = Path.GetDirectoryName(newAnalysis);
                if (dir != null) Directory.CreateDirectory(dir);
                File.Copy(oldAnalysis, newAnalysis, overwrite: false);
            }

            // نقل مسميات الأسنان إن وجدت
            string oldLabels = GetOldToothLabelsPath(patientIdNumber);
            // Tooth labels are reached only after an old analysis file was found, since the method
            // returns false before this point otherwise.
            if (File.Exists(oldLabels))
            {
                string newLabels = GetToothLabelsPath(patientGuid);
                if (!File.Exists(newLabels))
                {
                    var dir = Path.GetDirectoryName(newLabels);
                    if (dir != null) Directory.CreateDirectory(dir);
                    File.Copy(oldLabels, newLabels, overwrite: false);
                }
            }

            // True means an old analysis existed, even if nothing was copied; the old files are
            // copied, not moved, so they stay in place.
            return true;
        }
    }
}
