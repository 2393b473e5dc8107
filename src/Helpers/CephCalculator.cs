/*
 * Computes cephalometric angles and distances from a dictionary of named 2D points, returning one
 * AnalysisResult per measurement whose points are all present. CalculateAll runs a fixed series of
 * checks. Each check uses HasAll to require its point names, then computes a value with the
 * vertex-angle, line-angle or signed-distance helper, and attaches its normal value, tolerance,
 * category, reference and the point names used. Angles do not depend on image scale, so only the
 * distance results are divided by the pixels-per-millimetre factor. Gender only changes the Wits
 * norm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TorriBex.Models;

namespace TorriBex.Helpers;

/// <summary>
/// Cephalometric analysis calculator with standard measurements.
/// </summary>
public static class CephCalculator
{
    // =================================================================
    // Internal geometry helpers
    // =================================================================

    private static double Deg(double rad) => rad * 180.0 / Math.PI;

    /// <summary>Unsigned angle at vertex B between rays B→A and B→C.</summary>
    private static double GetAngle(Point2D a, Point2D b, Point2D c)
    {
        // Builds vectors from the vertex b out to a and to c. The angle comes from their
        // normalized dot product, so the lengths of the rays do not matter.
        double bax = a.X - b.X, bay = a.Y - b.Y;
        double bcx = c.X - b.X, bcy = c.Y - b.Y;
        double dot = bax * bcx + bay * bcy;
        double lenBA = Math.Sqrt(bax * bax + bay * bay);
        double lenBC = Math.Sqrt(bcx * bcx + bcy * bcy);
        // If either ray has almost zero length (a or c lies on b), the angle is undefined and 0 is
        // returned. The cosine is clamped to [-1, 1] because rounding can push it just outside
        // that range, where Acos gives NaN. Example: a=(1,0), b=(0,0), c=(0,1) gives dot 0 and
        // lengths 1, and Acos(0) is 90°.
        return (lenBA < 1e-10 || lenBC < 1e-10)
            ? 0f
            : Deg(Math.Acos(Math.Clamp(dot / (lenBA * lenBC), -1.0, 1.0)));
    }

    /// <summary>Angle between two unoriented lines (always 0–180°).</summary>
    private static double GetAngleLines(Point2D a, Point2D b, Point2D c, Point2D d)
    {
        // Each line becomes a direction vector, a→b and c→d, so the result depends on point order:
        // swapping c and d turns θ into 180 − θ. Callers that need an acute angle fold results
        // above 90° themselves.
        double abx = b.X - a.X, aby = b.Y - a.Y;
        double cdx = d.X - c.X, cdy = d.Y - c.Y;
        double dot = abx * cdx + aby * cdy;
        double lenA = Math.Sqrt(abx * abx + aby * aby);
        double lenB = Math.Sqrt(cdx * cdx + cdy * cdy);
        // Uses the same zero-length guard and clamping as GetAngle. Example: a=(0,0), b=(1,0),
        // c=(0,0), d=(1,1) gives dot 1, lengths 1 and √2, and cosine 0.707, which is 45°.
        return (lenA < 1e-10 || lenB < 1e-10)
            ? 0f
            : Deg(Math.Acos(Math.Clamp(dot / (lenA * lenB), -1.0, 1.0)));
    }

    /// <summary>Signed perpendicular distance from point p to line l1→l2.</summary>
    private static double SignedDistToLine(Point2D p, Point2D l1, Point2D l2)
    {
        // The cross product of (p − l1) with the line direction, divided by the line length, gives
        // the perpendicular distance in pixels, with a sign that marks the side of the line.
        double dx = l2.X - l1.X, dy = l2.Y - l1.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // The sign depends on the order of l1 and l2. Example: l1=(0,0), l2=(1,0), p=(0,2) gives
        // (0·0 − 2·1)/1 = −2, and swapping l1 and l2 gives +2. A line whose two points coincide
        // returns 0.
        return len < 1e-10 ? 0f
            : ((p.X - l1.X) * dy - (p.Y - l1.Y) * dx) / len;
    }

    /// <summary>Returns true if the text indicates Female gender.</summary>
    private static bool IsFemale(string gender)
    {
        // Null, empty or whitespace-only gender counts as not female, so Wits then uses the other
        // norm.
        if (string.IsNullOrWhiteSpace(gender)) return false;
        // Trimming and lower-casing make the match ignore surrounding spaces and letter case, so "
        // Female " matches.
        string g = gender.Trim().ToLowerInvariant();
        // Only these exact spellings match; any other text is treated as not female.
        return g == "f" || g == "female" || g == "أنثى" || g == "انثى" || g == "انثي" || g == "female ";
    }

    // =================================================================
    // Main calculation
    // =================================================================

    /// <summary>
    /// Computes all available cephalometric measurements.
    /// Only measurements whose required points are present are returned.
    /// </summary>
    /// <param name="p">Named 2D points (keys: "S","N","A","B","Me", etc.)</param>
    /// <param name="pixelsPerMm">Pixel-to-mm conversion factor (default 1.0 → no conversion).</param>
    public static List<AnalysisResult> CalculateAll(Dictionary<string, Point2D> p, double pixelsPerMm = 1.0, string? gender = null)
    {
        var res = new List<AnalysisResult>();
        // A zero or negative factor falls back to 1, so distances stay in pixels instead of
        // dividing by zero or flipping sign. Example: at 10 px/mm, 40 px becomes 4 mm.
        double ppMm = pixelsPerMm > 0 ? pixelsPerMm : 1.0;

        // ---- Skeletal (SNA, SNB, ANB) ----
        if (HasAll(p, "S", "N", "A"))
            res.Add(new AnalysisResult
            {
                Name = "SNA",
                Value = GetAngle(p["S"], p["N"], p["A"]),
                Normal = "82° (±2)", NormalValue = 82, Tolerance = 2,
                Category = "Skeletal", Reference = "Steiner",
                PointIds = new List<string> { "S", "N", "A" }
            });

        // Uses the same vertex at N as SNA, with B in place of A.
        if (HasAll(p, "S", "N", "B"))
            res.Add(new AnalysisResult
            {
                Name = "SNB",
                Value = GetAngle(p["S"], p["N"], p["B"]),
                Normal = "80° (±2)", NormalValue = 80, Tolerance = 2,
                Category = "Skeletal", Reference = "Steiner",
                PointIds = new List<string> { "S", "N", "B" }
            });

        // ANB is the difference of two unsigned angles, so it is negative when SNB exceeds SNA.
        // Example: SNA 84° and SNB 80° give 4°.
        if (HasAll(p, "S", "N", "A") && HasAll(p, "S", "N", "B"))
            res.Add(new AnalysisResult
            {
                Name = "ANB",
                Value = GetAngle(p["S"], p["N"], p["A"]) - GetAngle(p["S"], p["N"], p["B"]),
                Normal = "2° (±2)", NormalValue = 2, Tolerance = 2,
                Category = "Skeletal", Reference = "Steiner",
                PointIds = new List<string> { "A", "N", "B" }
            });

        // ---- Vertical (FMA, SN-MP, PP-MP, Y-Axis, Facial Axis, Gonial) ----
        if (HasAll(p, "Po", "Or", "Go", "Me"))
        {
            // Angle between the Po→Or and Go→Me direction vectors. As with every GetAngleLines
            // result, reversing either pair would give the supplement.
            res.Add(new AnalysisResult
            {
                Name = "FMA (FH-MP)",
                Value = GetAngleLines(p["Po"], p["Or"], p["Go"], p["Me"]),
                Normal = "25° (±3)", NormalValue = 25, Tolerance = 3,
                Category = "Vertical", Reference = "Tweed",
                PointIds = new List<string> { "Po", "Or", "Go", "Me" }
            });
        }

        // Same line-angle method, with S→N as the reference line.
        if (HasAll(p, "S", "N", "Go", "Me"))
            res.Add(new AnalysisResult
            {
                Name = "SN-MP",
                Value = GetAngleLines(p["S"], p["N"], p["Go"], p["Me"]),
                Normal = "32° (±3)", NormalValue = 32, Tolerance = 3,
                Category = "Vertical", Reference = "Steiner",
                PointIds = new List<string> { "S", "N", "Go", "Me" }
            });

        // The palatal line is built PNS→ANS, the reverse of the order in the condition. The
        // argument order, not the check order, sets the result.
        if (HasAll(p, "ANS", "PNS", "Go", "Me"))
            res.Add(new AnalysisResult
            {
                Name = "PP-MP",
                Value = GetAngleLines(p["PNS"], p["ANS"], p["Go"], p["Me"]),
                Normal = "27° (±4)", NormalValue = 27, Tolerance = 4,
                Category = "Vertical", Reference = "McNamara",
                PointIds = new List<string> { "ANS", "PNS", "Go", "Me" }
            });

        // Y-Axis and Facial Axis — use Gn, or Me, as mandibular end
        string? mandibEnd = p.ContainsKey("Gn") ? "Gn" : (p.ContainsKey("Me") ? "Me" : null);

        // Gn is preferred over Me as the line end, and PointIds records whichever one was used.
        // With neither point present, both Y-Axis and Facial Axis are skipped.
        if (mandibEnd != null && HasAll(p, "S", "Po", "Or"))
            res.Add(new AnalysisResult
            {
                Name = "Y-Axis (SGn-FH)",
                Value = GetAngleLines(p["S"], p[mandibEnd], p["Po"], p["Or"]),
                Normal = "59° (±3)", NormalValue = 59, Tolerance = 3,
                Category = "Vertical", Reference = "Downs",
                PointIds = new List<string> { "S", mandibEnd, "Po", "Or" }
            });

        // Compares the Pt→end line with the N→Ba line, with N first.
        if (mandibEnd != null && HasAll(p, "Pt", "Ba", "N"))
            res.Add(new AnalysisResult
            {
                Name = "Facial Axis",
                Value = GetAngleLines(p["Pt"], p[mandibEnd], p["N"], p["Ba"]),
                Normal = "90° (±3)", NormalValue = 90, Tolerance = 3,
                Category = "Vertical", Reference = "Ricketts",
                PointIds = new List<string> { "Pt", mandibEnd, "N", "Ba" }
            });

        // Vertex angle at Go between the rays to Ar and Me, so it never exceeds 180°.
        if (HasAll(p, "Ar", "Go", "Me"))
            res.Add(new AnalysisResult
            {
                Name = "Gonial Angle",
                Value = GetAngle(p["Ar"], p["Go"], p["Me"]),
                Normal = "130° (±5)", NormalValue = 130, Tolerance = 5,
                Category = "Vertical", Reference = "Bjork-Jarabak",
                PointIds = new List<string> { "Ar", "Go", "Me" }
            });

        // Sum of Angles (Bjork)
        if (HasAll(p, "N", "S", "Ar", "Go", "Me"))
        {
            // Three vertex angles, at S, Ar and Go, along the chain N–S–Ar–Go–Me.
            double snar = GetAngle(p["N"], p["S"], p["Ar"]);
            double sarg = GetAngle(p["S"], p["Ar"], p["Go"]);
            double argme = GetAngle(p["Ar"], p["Go"], p["Me"]);
            // The sum of three unsigned angles lies between 0 and 540°. Example: 123 + 143 + 130 =
            // 396°, exactly the norm.
            res.Add(new AnalysisResult
            {
                Name = "Sum of Angles (Bjork)",
                Value = snar + sarg + argme,
                Normal = "396° (±6)", NormalValue = 396, Tolerance = 6,
                Category = "Vertical", Reference = "Bjork-Jarabak",
                PointIds = new List<string> { "N", "S", "Ar", "Go", "Me" }
            });
        }

        // ---- Dental (U1-SN, U1-NA, L1-MP, L1-NB, Interincisal) ----
        if (HasAll(p, "U1", "U1A", "S", "N"))
            res.Add(new AnalysisResult
            {
                Name = "U1-SN",
                Value = GetAngleLines(p["U1"], p["U1A"], p["S"], p["N"]),
                Normal = "104° (±2)", NormalValue = 104, Tolerance = 2,
                Category = "Dental", Reference = "Steiner",
                PointIds = new List<string> { "U1", "U1A", "S", "N" }
            });

        if (HasAll(p, "U1", "U1A", "N", "A"))
        {
            // Line angle between the U1→U1A axis and the N→A line.
            double u1Na = GetAngleLines(p["U1"], p["U1A"], p["N"], p["A"]);
            // Fold obtuse result to acute incisor-protrusion angle
            if (u1Na > 90.0) u1Na = 180.0 - u1Na;

            // Example of the fold above: 158° becomes 22°, the norm.
            res.Add(new AnalysisResult
            {
                Name = "U1-NA",
                Value = u1Na,
                Normal = "22°", NormalValue = 22, Tolerance = 2,
                Category = "Dental", Reference = "Steiner",
                PointIds = new List<string> { "U1", "U1A", "N", "A" }
            });
        }

        // Uses the same Go→Me line as the vertical measures.
        if (HasAll(p, "L1", "L1A", "Go", "Me"))
            res.Add(new AnalysisResult
            {
                Name = "L1-MP (IMPA)",
                Value = GetAngleLines(p["L1"], p["L1A"], p["Go"], p["Me"]),
                Normal = "90° (±3)", NormalValue = 90, Tolerance = 3,
                Category = "Dental", Reference = "Tweed",
                PointIds = new List<string> { "L1", "L1A", "Go", "Me" }
            });

        // Unlike U1-NA, this result is not folded, so it can exceed 90°.
        if (HasAll(p, "L1", "L1A", "N", "B"))
            res.Add(new AnalysisResult
            {
                Name = "L1-NB",
                Value = GetAngleLines(p["L1"], p["L1A"], p["N"], p["B"]),
                Normal = "25°", NormalValue = 25, Tolerance = 2,
                Category = "Dental", Reference = "Steiner",
                PointIds = new List<string> { "L1", "L1A", "N", "B" }
            });

        // Angle between the U1→U1A and L1→L1A axes. It is not folded, so values near the 131° norm
        // stay obtuse.
        if (HasAll(p, "U1", "U1A", "L1", "L1A"))
            res.Add(new AnalysisResult
            {
                Name = "Interincisal",
                Value = GetAngleLines(p["U1"], p["U1A"], p["L1"], p["L1A"]),
                Normal = "131°", NormalValue = 131, Tolerance = 3,
                Category = "Dental", Reference = "Downs",
                PointIds = new List<string> { "U1", "U1A", "L1", "L1A" }
            });

        // ---- Soft Tissue ----
        if (HasAll(p, "Cm", "Sn", "Ls"))
            res.Add(new AnalysisResult
            {
                Name = "Nasolabial Angle",
                Value = GetAngle(p["Cm"], p["Sn"], p["Ls"]),
                Normal = "102° (±8)", NormalValue = 102, Tolerance = 8,
                Category = "Soft Tissue", Reference = "Legan-Burstone",
                PointIds = new List<string> { "Cm", "Sn", "Ls" }
            });

        // Vertex angle at Sn. This entry sets Unit to degrees explicitly.
        if (HasAll(p, "G", "Sn", "Pog'"))
            res.Add(new AnalysisResult
            {
                Name = "Soft Tissue Convexity",
                Value = GetAngle(p["G"], p["Sn"], p["Pog'"]),
                Normal = "168° (±4)", NormalValue = 168, Tolerance = 4,
                Unit = "°",
                Category = "Soft Tissue", Reference = "Steiner",
                PointIds = new List<string> { "G", "Sn", "Pog'" }
            });

        // Vertex angle at SL between the rays to Li and Pog'.
        if (HasAll(p, "Li", "SL", "Pog'"))
            res.Add(new AnalysisResult
            {
                Name = "Labiomental Angle",
                Value = GetAngle(p["Li"], p["SL"], p["Pog'"]),
                Normal = "130°", NormalValue = 130, Tolerance = 5,
                Category = "Soft Tissue", Reference = "Holdaway",
                PointIds = new List<string> { "Li", "SL", "Pog'" }
            });

        // Lip-to-E-line distances (Prn→Pog' line)
        if (HasAll(p, "Prn", "Pog'", "Ls"))
            res.Add(new AnalysisResult
            {
                Name = "Upper Lip to E-Line",
                Value = SignedDistToLine(p["Ls"], p["Prn"], p["Pog'"]) / ppMm,
                Normal = "-4mm", NormalValue = -4, Unit = "mm", Tolerance = 2,
                Category = "Soft Tissue", Reference = "Ricketts",
                PointIds = new List<string> { "Prn", "Pog'", "Ls" }
            });

        // Signed distance of Li from the Prn→Pog' line, converted to millimetres. The sign follows
        // SignedDistToLine, so keeping Prn before Pog' keeps the negative norm on the same side as
        // the computed value.
        if (HasAll(p, "Prn", "Pog'", "Li"))
            res.Add(new AnalysisResult
            {
                Name = "Lower Lip to E-Line",
                Value = SignedDistToLine(p["Li"], p["Prn"], p["Pog'"]) / ppMm,
                Normal = "-2mm", NormalValue = -2, Unit = "mm", Tolerance = 2,
                Category = "Soft Tissue", Reference = "Ricketts",
                PointIds = new List<string> { "Prn", "Pog'", "Li" }
            });

        // ---- Wits (requires U6) ----
        if (HasAll(p, "U6", "U1", "A", "B"))
        {
            // Direction of the U6→U1 line, used as the reference axis for the projections below.
            double dx = p["U1"].X - p["U6"].X;
            double dy = p["U1"].Y - p["U6"].Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // If U6 and U1 coincide, the axis is undefined and no Wits result is added.
            if (len > 1e-10)
            {
                // A dot product with the unnormalized direction, divided by its length, gives the
                // scalar position of A's foot point along the axis, measured from U6.
                double aProj = ((p["A"].X - p["U6"].X) * dx + (p["A"].Y - p["U6"].Y) * dy) / len;
                double bProj = ((p["B"].X - p["U6"].X) * dx + (p["B"].Y - p["U6"].Y) * dy) / len;
                // A null or unrecognized gender gets the −1 mm norm.
                bool isFemale = IsFemale(gender);
                double normVal = isFemale ? 0.0 : -1.0;
                string normStr = isFemale ? "0mm (±1)" : "-1mm (±1)";
                // Value is the gap between the two projected positions. Example: with the axis
                // along +X, A projecting to 12 px and B to 10 px at 2 px/mm gives (12 − 10)/2 = 1
                // mm.
                res.Add(new AnalysisResult
                {
                    Name = "Wits Appraisal",
                    Value = (aProj - bProj) / ppMm,
                    Normal = normStr,
                    NormalValue = normVal,
                    Unit = "mm",
                    Tolerance = 1,
                    Category = "Wits",
                    Reference = "Jacobson",
                    PointIds = new List<string> { "U6", "U1", "A", "B" }
                });
            }
        }

        // ---- H-Angle (requires Pog') ----
        if (HasAll(p, "Pog'", "Ls", "N", "B"))
        {
            // Angle between the Pog'→Ls line and the N→B line.
            double hVal = GetAngleLines(p["Pog'"], p["Ls"], p["N"], p["B"]);
            // Folded to at most 90° like U1-NA, so 170° becomes 10°. NormalValue 11 with Tolerance
            // 4 is the midpoint and half-width of the 7–15 range in the Normal text.
            if (hVal > 90.0) hVal = 180.0 - hVal;
            res.Add(new AnalysisResult
            {
                Name = "H-Angle",
                Value = hVal,
                Normal = "7 - 15", NormalValue = 11, Tolerance = 4,
                Category = "H-Angle", Reference = "Holdaway",
                PointIds = new List<string> { "Pog'", "Ls", "N", "B" }
            });
        }

        // Holds only measurements whose points were all present, in the order checked above; the
        // list is empty when none were.
        return res;
    }

    /// <summary>Returns true when all required keys are present in the dictionary.</summary>
    private static bool HasAll(Dictionary<string, Point2D> pts, params string[] keys)
        => keys.All(pts.ContainsKey);
}
