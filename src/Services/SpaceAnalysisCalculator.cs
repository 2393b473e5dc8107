/*
 * Reads two JSON files from a model folder: per-tooth mesial-distal widths, and an arch polyline
 * for each jaw. For each arch, it sums the widths of positions 1 to 5 in that arch's two quadrants
 * as the required space, and takes the polyline length as the available space. Width keys are a
 * position digit followed by a quadrant code, such as "3UR", and they match case-insensitively. A
 * missing or unreadable file gives empty data and zero results rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorriBex.Services
{
    /// <summary>
    /// Space-vs-space analysis 
    /// Pure data computation: no WPF dependencies.
    /// </summary>
    public static class SpaceAnalysisCalculator
    {
        // ── Result container ──────────────────────────────────────────────
        public sealed class ArchSpaceResult
        {
            /// <summary>Sum of the distances between adjacent arch points, in mm
            /// (the "سعة القوس"). Zero when arch reference data is unavailable.</summary>
            public double AvailableMm { get; init; }

            /// <summary>Sum of the 5 mesial-distal widths per side (the "عرض الأسنان"),
            /// in mm. Zero when no per-tooth measurements are recorded.</summary>
            public double RequiredMm { get; init; }

            /// <summary>Available − required, in mm. Zero when not applicable, that is when
            /// no arch length is available.</summary>
            public double DiscrepancyMm
            {
                get
                {
                    // Without an arch length, this returns 0 rather than −RequiredMm; otherwise,
                    // for example, Available 70.0 and Required 72.5 give −2.5.
                    if (AvailableMm <= 0) return 0;
                    return AvailableMm - RequiredMm;
                }
            }

            /// <summary>How many teeth contributed a measurement (out of 10 expected).</summary>
            public int TeethMeasured { get; init; }

            /// <summary>The fixed total expected: 5 per side × 2 sides.</summary>
            public int TeethExpected { get; } = 10;

            /// <summary>Per-position mean width across the 2 sides.</summary>
            public double[] MeanWidthByTooth { get; init; } = new double[6];   // index 1..5

            /// <summary>Per-side widths by position, indexed 1..5.</summary>
            public double[] RightWidthsByTooth { get; init; } = new double[6];   // index 1..5
            public double[] LeftWidthsByTooth { get; init; } = new double[6];   // index 1..5

            /// <summary>Flat list of every valid width measurement.</summary>
            public IReadOnlyList<double> MeasuredWidths { get; init; } = Array.Empty<double>();
        }

        public sealed class SpaceAnalysisResult
        {
            public ArchSpaceResult Maxillary { get; init; } = new ArchSpaceResult();
            public ArchSpaceResult Mandibular { get; init; } = new ArchSpaceResult();
        }

        // ── Public entry point ────────────────────────────────────────────
        public static SpaceAnalysisResult Analyze(string modelFolder)
        {
            // Both files are read once, and the same data serves both arches.
            var mdLookup = LoadMdLookup(modelFolder);
            var (upperPoints, lowerPoints) = LoadArchPolylines(modelFolder);

            return new SpaceAnalysisResult
            {
                Maxillary = BuildArchResult(mdLookup, MaxillaryQuadrants, upperPoints),
                Mandibular = BuildArchResult(mdLookup, MandibularQuadrants, lowerPoints),
            };
        }

        // ── per-arch composition ────────────────────────────────────────────
        private static readonly string[] MaxillaryQuadrants = new[] { "UR", "UL" };
        /// <summary>
        /// Each array lists the right quadrant first and the left second; BuildArchResult relies on
        /// that order for RightWidthsByTooth and LeftWidthsByTooth.
        /// </summary>
        private static readonly string[] MandibularQuadrants = new[] { "LR", "LL" };

        private static ArchSpaceResult BuildArchResult(
            Dictionary<string, double> mdLookup,
            string[] quadrants,
            List<double[]>? archPoints)
        {
            // RequiredMm and TeethMeasured both come from this one list, so the sum always covers
            // exactly the counted teeth.
            var measuredWidths = CollectWidths(mdLookup, quadrants);

            return new ArchSpaceResult
            {
                AvailableMm = PolylineLengthMm(archPoints),
                RequiredMm = measuredWidths.Sum(),
                TeethMeasured = measuredWidths.Count,
                MeanWidthByTooth = MeanWidthByTooth(mdLookup, quadrants),
                RightWidthsByTooth = WidthsForQuadrant(mdLookup, quadrants[0]),
                LeftWidthsByTooth = WidthsForQuadrant(mdLookup, quadrants[1]),
                MeasuredWidths = measuredWidths,
            };
        }

        /// <summary>
        /// Averages only the sides that have a value: 3UR = 7.0 and 3UL = 7.4 give 7.2, one side
        /// alone gives that side's width, and neither side gives 0.
        /// </summary>
        private static double[] MeanWidthByTooth(Dictionary<string, double> mdLookup, string[] quadrants)
        {
            var mean = new double[6];
            for (int pos = 1; pos <= 5; pos++)
            {
                double sum = 0; int count = 0;
                foreach (var q in quadrants)
                {
                    // The key joins the position and the quadrant, so position 1 in "UR" looks up
                    // "1UR".
                    if (mdLookup.TryGetValue(pos + q, out double w))
                    {
                        sum += w;
                        count++;
                    }
                }
                mean[pos] = count > 0 ? sum / count : 0;
            }
            return mean;
        }

        private static double[] WidthsForQuadrant(Dictionary<string, double> mdLookup, string quadrant)
        {
            var result = new double[6];   // index 1..5, 0 when the tooth wasn't measured on this side
            for (int pos = 1; pos <= 5; pos++)
            {
                if (mdLookup.TryGetValue(pos + quadrant, out double w))
                    result[pos] = w;
                else
                    result[pos] = 0;
            }
            return result;
        }

        private static List<double> CollectWidths(Dictionary<string, double> mdLookup, string[] quadrants)
        {
            // Widths are added position by position, right then left (1UR, 1UL, 2UR, …), so the
            // list holds at most 10 entries.
            var list = new List<double>(10);
            for (int pos = 1; pos <= 5; pos++)
            {
                foreach (var q in quadrants)
                {
                    if (mdLookup.TryGetValue(pos + q, out double w))
                        list.Add(w);
                }
            }
            return list;
        }

        // ── Geometry ──────────────────────────────────────────────────────────
        private static double PolylineLengthMm(List<double[]>? points)
        {
            // Fewer than two points form no segment, so the available length is 0.
            if (points == null || points.Count < 2) return 0;
            double total = 0;
            for (int i = 0; i < points.Count - 1; i++)
            {
                double[]? a = points[i];
                double[]? b = points[i + 1];
                // A missing or short point is not bridged over: with points p0, bad p1 and p2,
                // both segments touching p1 are dropped, and the p0-to-p2 distance is never
                // counted.
                if (a == null || b == null || a.Length < 3 || b.Length < 3) continue;

                double dx = a[0] - b[0];
                double dy = a[1] - b[1];
                double dz = a[2] - b[2];
                // Straight 3D distance in the points' own units; for example, (0,0,0) to (3,4,0)
                // adds 5.
                total += Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            return total;
        }

        // ── JSON discovery ────────────────────────────────────────────────────
        private sealed class MdMeasurement
        {
            public string ToothId { get; set; } = "";
            public double Distance { get; set; }
        }

        private static Dictionary<string, double> LoadMdLookup(string modelFolder)
        {
            // Ignoring case lets a stored "1ur" satisfy a lookup for "1UR".
            var lookup = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            string path = Helpers.SecurityHelper.SecurePathCombine(modelFolder, "measurements.json");
            // A missing file leaves every width at zero, so RequiredMm and TeethMeasured become 0.
            if (!File.Exists(path)) return lookup;

            try
            {
                // Deserialization uses the default options, so the JSON property names must match
                // ToothId and Distance exactly.
                var measurements = JsonSerializer.Deserialize<List<MdMeasurement>>(File.ReadAllText(path));
                if (measurements == null) return lookup;
                foreach (var m in measurements)
                {
                    // An entry without a tooth id is skipped, so the entries after it still load.
                    if (m?.ToothId == null) continue;
                    string tid = m.ToothId.Trim();
                    // Ids are trimmed before matching, and if an id repeats, its first entry wins.
                    if (!lookup.ContainsKey(tid)) lookup[tid] = m.Distance;
                }
            }
            catch (Exception)
            {
            }
            // When the JSON fails to parse, the exception is swallowed and the empty lookup is
            // returned.
            return lookup;
        }

        private sealed class ArchData
        {
            public List<double[]>? UpperArch { get; set; }
            public List<double[]>? LowerArch { get; set; }
        }

        private static (List<double[]>? upper, List<double[]>? lower) LoadArchPolylines(string modelFolder)
        {
            string path = Helpers.SecurityHelper.SecurePathCombine(modelFolder, "arch_measurements.json");
            // With no arch file, both arches get a null polyline, so AvailableMm and DiscrepancyMm
            // are 0.
            if (!File.Exists(path)) return (null, null);

            try
            {
                // The JSON is expected to hold UpperArch and LowerArch as lists of [x, y, z]
                // arrays; either one may be absent and then stays null.
                var arches = JsonSerializer.Deserialize<ArchData>(File.ReadAllText(path));
                return (arches?.UpperArch, arches?.LowerArch);
            }
            catch
            {
            }

            return (null, null);
        }
    }
}
