using System;
using System.IO;

namespace TorriBex.Helpers
{
    /// <summary>
    /// 🔐 أدوات الأمان (Security Helpers)
    /// </summary>
    public static class SecurityHelper
    {
        /// <summary>
        /// 🛡️ دمج المسارات بشكل آمن لمنع هجمات (Path Traversal)
        /// التحقق من أن المسار النهائي لا يزال داخل المجلد الأساسي (BaseDir)
        /// </summary>
        public static string SecurePathCombine(string baseDir, params string[] paths)
        {            if (string.IsNullOrWhiteSpace(baseDir))
                throw new ArgumentNullException(nameof(baseDir));
            // Normalising the base and forcing exactly one trailing separator makes the prefix
            // check match whole folder names only, so a sibling folder whose name merely starts
            // with the base name fails the check.
            string fullBase = Path.GetFullPath(baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string combined = Path.Combine(paths);
            string fullCombined = Path.GetFullPath(Path.Combine(fullBase, combined));
            // Comparison ignores case to match case-insensitive Windows paths; any ".." or rooted
            // segment that resolves outside the base throws instead of returning.
            if (!fullCombined.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException($"تحذير أمني: محاولة الوصول لمسار خارج المجلد المسموح به: {combined}");
            }
            return fullCombined;
        }
    }
}
