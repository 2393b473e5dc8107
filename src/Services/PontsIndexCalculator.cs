/*
 * Computes a Ponts index analysis for one model folder. Incisor MD widths come from
 * measurements.json and actual arch widths come from arch_width.json; ideal premolar and molar
 * arch widths are derived from the incisor sum, and each jaw region is compared against them.
 * Analyze is the only public entry. The loaders turn a missing or unreadable file into zero
 * values, and zero means "not measured" throughout. The result holds the inputs, the ideals, four
 * comparison rows and per-jaw expansion flags taken from those rows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TorriBex.Helpers;

namespace TorriBex.Services;

/// <summary>
/// Ponts Index (Korkhaus): trial-model incisor MD widths vs arch width.
/// </summary>
public static class PontsIndexCalculator
{
    /// <summary>
    /// Each ideal width is sum × 100 / divisor. For an incisor sum of 32 mm the premolar ideal is
    /// 32 × 100 / 80 = 40 mm and the molar ideal is 32 × 100 / 64 = 50 mm.
    /// </summary>
    public const double PremolarDivisor = 80.0;
    public const double MolarDivisor = 64.0;

    /// <summary>
    /// Holds widths in mm for the four upper incisors, keyed by FDI number. A tooth with no
    /// measurement holds 0, so Sum adds only the measured teeth.
    /// </summary>
    public sealed class IncisorWidths
    {
        public double Tooth11 { get; init; }
        public double Tooth12 { get; init; }
        public double Tooth21 { get; init; }
        public double Tooth22 { get; init; }

        public bool HasAny =>
            Tooth11 > 0 || Tooth12 > 0 || Tooth21 > 0 || Tooth22 > 0;

        /// <summary>
        /// Requires all four widths to be positive, whereas Analyze only checks that Sum is
        /// positive.
        /// </summary>
        public bool IsComplete =>
            Tooth11 > 0 && Tooth12 > 0 && Tooth21 > 0 && Tooth22 > 0;

        public double Sum => Tooth11 + Tooth12 + Tooth21 + Tooth22;
    }

    public sealed class JawWidths
    {
        public double PremolarActual { get; init; }
        public double MolarActual { get; init; }

        public bool HasPremolar => PremolarActual > 0;
        public bool HasMolar => MolarActual > 0;
    }

    /// <summary>
    /// Compares one jaw region with its ideal. Discrepancy is actual minus ideal, and it is 0 when
    /// either side is missing. A discrepancy beyond ±0.5 mm counts as constriction or expansion:
    /// with ideal 40, an actual of 39.2 gives −0.8, a constriction, while 40.3 gives neither.
    /// </summary>
    public sealed class ComparisonRow
    {
        public string JawRegionKey { get; init; } = "";
        public string JawRegionDisplay { get; init; } = "";
        public double IdealMm { get; init; }
        public double ActualMm { get; init; }
        public bool HasActual => ActualMm > 0;
        public bool HasIdeal { get; init; }
        public double DiscrepancyMm => HasActual && HasIdeal ? ActualMm - IdealMm : 0;
        public bool IsConstriction => HasActual && HasIdeal && DiscrepancyMm < -0.5;
        public bool IsExpansion => HasActual && HasIdeal && DiscrepancyMm > 0.5;
    }

    public sealed class PontsAnalysisResult
    {
        public IncisorWidths Incisors { get; init; } = new();
        public double SumIncisors { get; init; }
        public double IdealPremolarMm { get; init; }
        public double IdealMolarMm { get; init; }
        public JawWidths Maxillary { get; init; } = new();
        public JawWidths Mandibular { get; init; } = new();
        public IReadOnlyList<ComparisonRow> Rows { get; init; } = Array.Empty<ComparisonRow>();
        public bool RequiresMaxillaryExpansion { get; init; }
        public bool RequiresMandibularExpansion { get; init; }
    }

    /// <summary>
    /// Loads both files from modelFolder, derives the ideals and builds the rows in a fixed order:
    /// maxillary premolar, maxillary molar, mandibular premolar, mandibular molar.
    /// </summary>
    public static PontsAnalysisResult Analyze(string modelFolder)
    {
        var incisors = LoadIncisorWidths(modelFolder);
        var (maxillary, mandibular) = LoadArchWidths(modelFolder);

        double sumIncisors = incisors.Sum;
        // With no incisor data the ideals stay 0 and hasIdeal is false, so no row reports a
        // discrepancy. With one incisor missing, the ideals rest on the other three widths.
        double idealPremolar = sumIncisors > 0 ? sumIncisors * 100.0 / PremolarDivisor : 0;
        double idealMolar = sumIncisors > 0 ? sumIncisors * 100.0 / MolarDivisor : 0;
        bool hasIdeal = sumIncisors > 0;

        // Both jaws are compared against the same premolar and molar ideals.
        var rows = new List<ComparisonRow>
        {
            BuildRow("ponts.row_max_premolar", "Maxillary — Premolar (4–4)", idealPremolar, maxillary.PremolarActual, hasIdeal),
            BuildRow("ponts.row_max_molar", "Maxillary — Molar (6–6)", idealMolar, maxillary.MolarActual, hasIdeal),
            BuildRow("ponts.row_mand_premolar", "Mandibular — Premolar (4–4)", idealPremolar, mandibular.PremolarActual, hasIdeal),
            BuildRow("ponts.row_mand_molar", "Mandibular — Molar (6–6)", idealMolar, mandibular.MolarActual, hasIdeal),
        };

        return new PontsAnalysisResult
        {
            Incisors = incisors,
            SumIncisors = sumIncisors,
            IdealPremolarMm = idealPremolar,
            IdealMolarMm = idealMolar,
            Maxillary = maxillary,
            Mandibular = mandibular,
            Rows = rows,
            RequiresMaxillaryExpansion = rows.Any(r =>
                r.JawRegionKey.StartsWith("ponts.row_max", StringComparison.Ordinal) &&
                r.IsConstriction),
            RequiresMandibularExpansion = rows.Any(r =>
                r.JawRegionKey.StartsWith("ponts.row_mand", StringComparison.Ordinal) &&
                r.IsConstriction),
        };
    }

    private static ComparisonRow BuildRow(
        string key, string display, double ideal, double actual, bool hasIdeal) =>
        new()
        {
            JawRegionKey = key,
            JawRegionDisplay = display,
            IdealMm = ideal,
            ActualMm = actual,
            HasIdeal = hasIdeal,
        };

    private static IncisorWidths LoadIncisorWidths(string modelFolder)
    {
        var lookup = LoadMdLookup(modelFolder);
        double t11 = GetMd(lookup, 11);
        double t12 = GetMd(lookup, 12);
        double t21 = GetMd(lookup, 21);
        double t22 = GetMd(lookup, 22);
        return new IncisorWidths { Tooth11 = t11, Tooth12 = t12, Tooth21 = t21, Tooth22 = t22 };
    }

    /// <summary>
    /// Maps an FDI number to a width. Quadrants 1–4 give the side tag; 12, for example, becomes
    /// quadrant 1 and number 2 and is tried as "2UR", then "12", then "12UR". The first key found
    /// wins. Any other quadrant, or no match, returns 0.
    /// </summary>
    private static double GetMd(Dictionary<string, double> lookup, int fdi)
    {
        int quadrant = fdi / 10;
        int number = fdi % 10;
        string groupTag = quadrant switch
        {
            1 => "UR",
            2 => "UL",
            3 => "LL",
            4 => "LR",
            _ => "",
        };
        if (string.IsNullOrEmpty(groupTag))
            return 0;

        string[] tryKeys =
        {
            $"{number}{groupTag}",
            fdi.ToString(),
            $"{fdi}{groupTag}",
        };
        foreach (var key in tryKeys)
        {
            if (lookup.TryGetValue(key, out double d))
                return d;
        }
        return 0;
    }

    /// <summary>
    /// Accepts two layouts: per-jaw Maxillary and Mandibular objects, or flat top-level widths that
    /// are read as maxillary only. Any exception while reading or parsing yields two empty
    /// JawWidths with all zeros.
    /// </summary>
    private static (JawWidths Maxillary, JawWidths Mandibular) LoadArchWidths(string modelFolder)
    {
        var empty = (new JawWidths(), new JawWidths());
        string path = SecurityHelper.SecurePathCombine(modelFolder, new[] { "arch_width.json" });
        if (!File.Exists(path))
            return empty;

        try
        {
            string json = File.ReadAllText(path);
            var store = JsonSerializer.Deserialize<ArchWidthStore>(json);
            if (store == null)
                return empty;

            // If at least one jaw object is present, the flat fields are ignored, and a missing
            // jaw object becomes zeros.
            if (store.Maxillary != null || store.Mandibular != null)
            {
                return (
                    new JawWidths
                    {
                        PremolarActual = store.Maxillary?.PremolarWidth ?? 0,
                        MolarActual = store.Maxillary?.MolarWidth ?? 0,
                    },
                    new JawWidths
                    {
                        PremolarActual = store.Mandibular?.PremolarWidth ?? 0,
                        MolarActual = store.Mandibular?.MolarWidth ?? 0,
                    });
            }

            return (
                new JawWidths
                {
                    PremolarActual = store.PremolarWidth,
                    MolarActual = store.MolarWidth,
                },
                new JawWidths());
        }
        catch
        {
            return empty;
        }
    }

    /// <summary>
    /// Mirrors the shape of arch_width.json. With default System.Text.Json options, property names
    /// match case-sensitively, so differently cased keys leave these members at null or 0.
    /// </summary>
    public sealed class ArchWidthStore
    {
        public JawArchWidthStore? Maxillary { get; set; }
        public JawArchWidthStore? Mandibular { get; set; }
        public double PremolarWidth { get; set; }
        public double MolarWidth { get; set; }
    }

    public sealed class JawArchWidthStore
    {
        public double PremolarWidth { get; set; }
        public double MolarWidth { get; set; }
    }

    /// <summary>
    /// Builds a case-insensitive map from trimmed ToothId to distance. The first entry for an ID is
    /// kept and later duplicates are ignored. A missing file gives an empty map. An exception part
    /// way, such as a null ToothId, keeps the entries already added.
    /// </summary>
    private static Dictionary<string, double> LoadMdLookup(string modelFolder)
    {
        var lookup = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        string path = SecurityHelper.SecurePathCombine(modelFolder, new[] { "measurements.json" });
        if (!File.Exists(path))
            return lookup;

        try
        {
            string json = File.ReadAllText(path);
            var list = JsonSerializer.Deserialize<List<MdMeasurement>>(json);
            if (list == null)
                return lookup;

            foreach (var m in list)
            {
                string key = m.ToothId.Trim();
                if (!lookup.ContainsKey(key))
                    lookup[key] = m.Distance;
            }
        }
        catch (Exception)
        {
            // Ignore malformed measurement cache.
        }

        return lookup;
    }

    private sealed class MdMeasurement
    {
        public double Distance { get; set; }
        public string ToothId { get; set; } = "";
    }
}
