/*
 * A process-wide singleton holding loaded language dictionaries keyed by code, with the chosen
 * language saved in a settings file next to the executable. The constructor reads only the saved
 * code; no dictionary is loaded until LoadLanguage or SwitchTo runs, and until then Get returns
 * "[key]". LanguageChanged fires whenever a dictionary is loaded or a switch succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TorriBex.Services
{
    public sealed class TranslationManager
    {
        private const string SettingsFile = "app_settings.json";

        private class AppSettings
        {
            public string Language { get; set; } = "en";
        }

        /// <summary>
        /// Created when the type is first used, so the settings file is read once per process.
        /// </summary>
        private static readonly TranslationManager _instance = new TranslationManager();

        public static TranslationManager Instance => _instance;

        private readonly Dictionary<string, Dictionary<string, string>> _langs
            = new Dictionary<string, Dictionary<string, string>>();
        private string _currentLang = "en";

        public event Action? LanguageChanged;
        public string CurrentLang => _currentLang;

        private TranslationManager()
        {
            LoadSettings();
        }

        private void LoadSettings()
        {
            string settingsPath = Helpers.SecurityHelper.SecurePathCombine(AppDomain.CurrentDomain.BaseDirectory, SettingsFile);
            // A missing, unreadable or blank saved language falls back to "en" and then writes the
            // settings file, creating it if needed.
            if (File.Exists(settingsPath))
            {
                try
                {
                    var json = File.ReadAllText(settingsPath);
                    var settings = JsonSerializer.Deserialize<AppSettings>(json);
                    if (settings != null && !string.IsNullOrEmpty(settings.Language))
                    {
                        _currentLang = settings.Language;
                        return;
                    }
                }
                catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
            }

            // Default to English
            _currentLang = "en";
            SaveSettings();
        }

        private void SaveSettings()
        {
            try
            {
                string settingsPath = Helpers.SecurityHelper.SecurePathCombine(AppDomain.CurrentDomain.BaseDirectory, SettingsFile);
                var settings = new AppSettings { Language = _currentLang };
                var json = JsonSerializer.Serialize(settings);
                // A failed write is logged, not thrown, so startup continues with the in-memory
                // language.
                File.WriteAllText(settingsPath, json);
            }
            catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
        }

        public void LoadLanguage(string langCode)
        {
            try
            {
                // Looks for Lang\{code}.json beside the executable, then three folders above it,
                // then under the current directory; the first that exists wins.
                string path = Helpers.SecurityHelper.SecurePathCombine(AppDomain.CurrentDomain.BaseDirectory, "Lang", langCode + ".json");
                if (!File.Exists(path))
                {
                    path = Helpers.SecurityHelper.SecurePathCombine(AppDomain.CurrentDomain.BaseDirectory, "..\\..\\..\\Lang", langCode + ".json");
                }
                if (!File.Exists(path))
                {
                    path = Helpers.SecurityHelper.SecurePathCombine(Environment.CurrentDirectory, "Lang", langCode + ".json");
                }

                // If no file is found, it returns silently and the current language and
                // dictionaries stay as they were.
                if (!File.Exists(path)) return;

                var json = File.ReadAllText(path);
                var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                if (dict != null)
                {
                    // Replaces any earlier dictionary for this code and makes it current, but does
                    // not save the choice; only SwitchTo saves.
                    _langs[langCode] = dict;
                    _currentLang = langCode;
                    LanguageChanged?.Invoke();
                }
            }
            catch (Exception ex) { App.Logger?.LogError(ex, "Handled exception"); }
        }

        /// <summary>
        /// Returns the translated value for the given key. Supports optional format arguments:
        ///   Get("Err_TooFewPoints", count, expected)
        /// </summary>
        public string Get(string key, params object[] args)
        {
            // Lookup order is the current language, then English, then "[key]": with "ar" current
            // and a key found only in English, the English text is returned. Format runs only when
            // arguments are given, so braces in unformatted text stay literal.
            if (_langs.TryGetValue(_currentLang, out var dict) && dict.TryGetValue(key, out var text))
            {
                return args.Length > 0 ? string.Format(text, args) : text;
            }

            if (_currentLang != "en"
                && _langs.TryGetValue("en", out var enDict)
                && enDict.TryGetValue(key, out var enText))
            {
                return args.Length > 0 ? string.Format(enText, args) : enText;
            }

            return $"[{key}]";
        }

        public void SwitchTo(string langCode)
        {
            if (!_langs.ContainsKey(langCode))
            {
                // When this load succeeds, LoadLanguage already raises LanguageChanged, so
                // switching to a newly loaded language raises the event twice.
                LoadLanguage(langCode);
            }
            // A code whose file could not be found or read leaves everything unchanged and saves
            // nothing.
            if (_langs.ContainsKey(langCode))
            {
                _currentLang = langCode;
                SaveSettings();
                LanguageChanged?.Invoke();
            }
        }
    }
}
