/*
 * Checks text served by the TranslationManager singleton: switching language, filling
 * placeholders, falling back to English and then to the bracketed key. It also scans the sources
 * and checks that every key found has a text in each language file, with matching placeholders.
 * Tests change the singleton's current language, so each one calls SwitchTo before reading.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TorriBex.Services;
using Xunit;

namespace TorriBex.Tests;

/// <summary>
/// The Lang files the build puts beside the program, read through TranslationManager.
/// </summary>
public class TranslationTests
{
    private static readonly string LangDir = Path.Combine(AppContext.BaseDirectory, "Lang");

    /// <summary>
    /// Reads a language file as a flat map of key to text.
    /// </summary>
    private static Dictionary<string, string> Load(string lang) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(LangDir, lang + ".json")))!;

    [Theory]
    [InlineData("en", "Update available: 2.1")]
    [InlineData("ar", "يتوفر تحديث: 2.1")]
    [InlineData("fr", "Mise à jour disponible : 2.1")]
    public void SwitchingLanguageGivesThatLanguagesText(string lang, string expected)
    {
        TranslationManager.Instance.SwitchTo(lang);

        Assert.Equal(lang, TranslationManager.Instance.CurrentLang);
        // The "2.1" argument fills the text's placeholder in each language.
        Assert.Equal(expected, TranslationManager.Instance.Get("settings.update_available", "2.1"));
    }

    [Fact]
    public void KeyMissingFromALanguageFallsBackToEnglish()
    {
        string partial = Path.Combine(LangDir, "zz.json");
        // A temporary one-key language is written into the output Lang folder and removed in
        // finally, even when an assertion fails.
        File.WriteAllText(partial, "{\"bolton.title\":\"Bolton ZZ\"}");
        try
        {
            TranslationManager.Instance.SwitchTo("en");
            TranslationManager.Instance.SwitchTo("zz");

            Assert.Equal("Bolton ZZ", TranslationManager.Instance.Get("bolton.title"));
            Assert.Equal("Space Analysis", TranslationManager.Instance.Get("space.title"));
            // A key missing from both files comes back as the key in square brackets.
            Assert.Equal("[no.such_key]", TranslationManager.Instance.Get("no.such_key"));
        }
        finally
        {
            File.Delete(partial);
        }
    }

    /// <summary>
    /// Every key src/ asks for (Get("k"), Instance["k"], key = "k", BuildRow("k", XAML [k]) has a
    /// text in each file, with the same {n} placeholders as the English text.
    /// </summary>
    [Theory]
    [InlineData("en")]
    [InlineData("ar")]
    [InlineData("fr")]
    public void EveryKeyUsedInTheSourcesHasATextWithTheCallersPlaceholders(string lang)
    {
        string src = AppContext.BaseDirectory;
        // Climbs from the output folder until it reaches the folder that holds
        // src/TorriBex.csproj.
        while (!File.Exists(Path.Combine(src, "src", "TorriBex.csproj")))
            src = Path.GetDirectoryName(src.TrimEnd(Path.DirectorySeparatorChar))!;
        // Keys are lowercase section.name pairs. For example, Get("space.title") and a XAML
        // Binding [space.title] both yield space.title.
        var keyRx = new Regex(@"(?:(?:Get\(|Instance\[|[kK]ey\s*=|BuildRow\()\s*""|(?:Binding\s+|Path=)\[)(?<k>[a-z0-9]+\.[a-z0-9_]+)[""\]]");
        var used = Directory.EnumerateFiles(Path.Combine(src, "src"), "*.*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs") || f.EndsWith(".xaml"))
            .SelectMany(f => keyRx.Matches(File.ReadAllText(f)).Select(m => m.Groups["k"].Value))
            .ToHashSet();
        var en = Load("en");
        var texts = Load(lang);
        // Collects the distinct placeholder numbers in order, so "{1} of {0} {0}" gives "0,1"; a
        // formatted {0:F2} still counts as 0.
        string Placeholders(string s) => string.Join(",", Regex.Matches(s, @"\{(\d+)").Select(m => m.Groups[1].Value).Distinct().Order());

        // A floor on the count stops an empty scan from passing.
        Assert.True(used.Count > 100);
        Assert.Empty(used.Except(texts.Keys));
        // Each text is compared with the English text for the same key; a key absent from English
        // throws KeyNotFoundException.
        Assert.Empty(texts.Where(kv => Placeholders(kv.Value) != Placeholders(en[kv.Key])).Select(kv => kv.Key));
    }

    /// <summary>
    /// The analysis lab colours a class by finding "Class II"/"الثاني" or "Class III"/"الثالث"
    /// (molar, canine) and "Class I"/"الصنف الأول" (incisors) in the label.
    /// </summary>
    [Theory]
    [InlineData("en")]
    [InlineData("ar")]
    [InlineData("fr")]
    public void ClassLabelsHoldTheWordsTheLabColoursBy(string lang)
    {
        var t = Load(lang);
        // Has accepts either the English or the Arabic word, whatever the file's language.
        bool Has(string key, string en, string ar) => t[key].Contains(en) || t[key].Contains(ar);

        foreach (var p in new[] { "analysis.class_", "analysis.canine_class_" })
        {
            Assert.True(Has(p + "iii", "Class III", "الثالث"), p + "iii");
            Assert.True(Has(p + "ii", "Class II", "الثاني"), p + "ii");
            // The class i label must hold neither word, or the lab would colour it as II or III.
            // "Class III" also contains "Class II", so the ii check cannot tell those two apart.
            Assert.False(Has(p + "i", "Class II", "الثاني") || Has(p + "i", "Class III", "الثالث"), p + "i");
        }
        Assert.True(Has("analysis.incisor_class_i", "Class I", "الصنف الأول"));
    }
}
