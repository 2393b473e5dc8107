/*
 * Holds one measured value with its expected norm, and derives display text and a Low/Normal/High
 * flag from it. Diff and Status judge the value differently: Diff prefers a range parsed from the
 * Normal text, while Status always uses NormalValue ± Tolerance. A non-finite Value shows as a
 * dash and counts as Normal.
 */
using System;
using System.Collections.Generic;

namespace TorriBex.Models
{
    public class AnalysisResult
    {
        public string Name { get; set; } = "";
        public string Normal { get; set; } = "";
        public double NormalValue { get; set; }
        public double Tolerance { get; set; }
        public string Category { get; set; } = "";
        public string Unit { get; set; } = "°";
        public double Value { get; set; }
        public string ValueDisplay => double.IsFinite(Value) ? Value.ToString("0.0") : "—";
        public string Reference { get; set; } = "";
        public List<string> PointIds { get; set; } = new();

        public string Diff
        {
            get
            {
                if (!double.IsFinite(Value))
                    return "—";

                // A Normal text such as "80 - 84" splits into two bounds, and Diff is then the
                // distance outside that range: Value 86.3 gives "+2.3", 78 gives "-2.0", and 82
                // gives "0.0".
                var normalParts = Normal.Split(new[] { " - " }, StringSplitOptions.TrimEntries);
                if (normalParts.Length == 2 && 
                    double.TryParse(normalParts[0], out var minN) && 
                    double.TryParse(normalParts[1], out var maxN))
                {
                    var d = Value > maxN ? Value - maxN : Value < minN ? Value - minN : 0;
                    return d.ToString("+0.0;-0.0;0.0");
                }

                // When Normal does not parse as a two-number range, Diff falls back to the plain
                // difference from NormalValue.
                var delta = Value - NormalValue;
                if (!double.IsFinite(delta))
                    return "—";
                return delta.ToString("+0.0;-0.0;0.0");
            }
        }

        public ResultStatus Status
        {
            get
            {
                if (!double.IsFinite(Value))
                    return ResultStatus.Normal;

                // For example, NormalValue 82 and Tolerance 2 give 80 to 84, so 84.5 is High;
                // values exactly on either bound count as Normal.
                double min = NormalValue - Tolerance;
                double max = NormalValue + Tolerance;

                if (Value < min)
                    return ResultStatus.Low;

                if (Value > max)
                    return ResultStatus.High;

                return ResultStatus.Normal;
            }
        }
    }
}
