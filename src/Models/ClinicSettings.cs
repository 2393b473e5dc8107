/*
 * Holds the clinic name, phone and logo path, read from a JSON object of string keys and values
 * kept in the per-user local application data folder. Load falls back to blank defaults when the
 * file is missing, holds null or cannot be read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TorriBex.Models;

/// <summary>Global clinic settings loaded from clinic.json.</summary>
public class ClinicSettings
{
    public string ClinicName { get; set; } = "";
    public string ClinicPhone { get; set; } = "";
    public string ClinicLogoPath { get; set; } = "";

    /// <summary>
    /// The settings file lives in the per-user local application data folder, under a TorriBex
    /// subfolder.
    /// </summary>
    public static string GetFilePath()
    {
        return TorriBex.Helpers.SecurityHelper.SecurePathCombine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TorriBex", "clinic.json");
    }

    public static ClinicSettings Load()
    {
        try
        {
            string path = GetFilePath();
            // A missing file yields blank settings, and no file is created.
            if (!File.Exists(path)) return new ClinicSettings();

            string json = File.ReadAllText(path);
            // Every value must be a JSON string; a number or nested object makes deserialization
            // throw, and the catch below then returns blank settings.
            Dictionary<string, string>? kv = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (kv == null) return new ClinicSettings();

            // Missing keys and null values both become empty strings, so no property is null.
            return new ClinicSettings
            {
                ClinicName = kv.TryGetValue("ClinicName", out string? n) ? n ?? "" : "",
                ClinicPhone = kv.TryGetValue("ClinicPhone", out string? p) ? p ?? "" : "",
                ClinicLogoPath = kv.TryGetValue("ClinicLogoPath", out string? l) ? l ?? "" : ""
            };
        }
        catch { return new ClinicSettings(); }
    }
}
