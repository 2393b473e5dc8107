/*
 * Predicts the total width of teeth 3, 4 and 5 in each jaw from the sum of the lower incisors,
 * then compares it with the measured arch length to show crowding or spacing. The constructor runs
 * LoadData, which reads the model folder's tooth widths to fill the incisor sums and its arch
 * point lists to total the available perimeter per jaw. Calculate then runs once, and again on
 * every edit of the sum box or change of the method combo. It takes a per-side value from one of
 * three lookup tables or from a linear formula, doubles it, and subtracts predicted width plus
 * incisors from the available length. SetResult colours each jaw's box by the sign of that
 * difference, and ClearResults resets the display when the sum is not a positive number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorriBex.Helpers;

namespace TorriBex.Views
{
    public partial class MoyersAnalysisView : UserControl
    {
        // ─── Moyers table data (%) ───────────────────────────────────────────
        // SI (sum of lower incisors) → per-side values (maxilla, mandible)
        private static readonly Dictionary<int, (double max, double mand)> Table75 =
            new() {
                { 19, (21.1, 20.5) },
                { 20, (21.5, 20.9) },
                { 21, (21.9, 21.3) },
                { 22, (22.3, 21.7) },
                { 23, (22.7, 22.1) },
                { 24, (23.1, 22.5) },
                { 25, (23.5, 22.9) },
                { 26, (23.9, 23.3) },
                { 27, (24.3, 23.7) },
                { 28, (24.7, 24.1) },
                { 29, (25.1, 24.5) },
                { 30, (25.5, 24.9) },
            };

        /// <summary>
        /// Keys 19 through 30 with the same (maxilla, mandible) shape as Table75; Calculate picks
        /// this table when the combo's SelectedIndex is 1.
        /// </summary>
        private static readonly Dictionary<int, (double max, double mand)> Table85 =
            new() {
                { 19, (21.8, 21.2) },
                { 20, (22.2, 21.6) },
                { 21, (22.6, 22.0) },
                { 22, (23.0, 22.4) },
                { 23, (23.4, 22.8) },
                { 24, (23.8, 23.2) },
                { 25, (24.2, 23.6) },
                { 26, (24.6, 24.0) },
                { 27, (25.0, 24.4) },
                { 28, (25.4, 24.8) },
                { 29, (25.8, 25.2) },
                { 30, (26.2, 25.6) },
            };

        /// <summary>
        /// Same key range and shape as the other tables; Calculate picks it for SelectedIndex 2.
        /// </summary>
        private static readonly Dictionary<int, (double max, double mand)> Table95 =
            new() {
                { 19, (22.5, 21.9) },
                { 20, (22.9, 22.3) },
                { 21, (23.3, 22.7) },
                { 22, (23.7, 23.1) },
                { 23, (24.1, 23.5) },
                { 24, (24.5, 23.9) },
                { 25, (24.9, 24.3) },
                { 26, (25.3, 24.7) },
                { 27, (25.7, 25.1) },
                { 28, (26.1, 25.5) },
                { 29, (26.5, 25.9) },
                { 30, (26.9, 26.3) },
            };

        /// <summary>
        /// Lower incisor sum parsed from txtSiInput on each Calculate; on a parse failure it is
        /// left at 0, which also sends Calculate to ClearResults.
        /// </summary>
        private double _si;
        /// <summary>
        /// Sum of the four upper incisor widths, set only by LoadData; it stays 0 when the file,
        /// the entries or the parse are missing.
        /// </summary>
        private double _upperSi;
        /// <summary>
        /// Total upper arch length in mm, accumulated with += in LoadData, so it relies on starting
        /// at 0 and LoadData running once.
        /// </summary>
        private double _maxAvail;
        private double _mandAvail;
        /// <summary>
        /// Predicted totals for teeth 3, 4 and 5 for both sides of each jaw, that is the per-side
        /// value times two.
        /// </summary>
        private double _maxPredicted;
        private double _mandPredicted;
            
        /// <summary>
        /// One entry of measurements.json: a tooth code and its width.
        /// </summary>
        private class MdMeasurement
        {
            /// <summary>
            /// Defaults to empty so a JSON entry without this property still trims without failing.
            /// </summary>
            public string ToothId { get; set; } = "";
            public double Distance { get; set; }
        }

        /// <summary>
        /// Shape of arch_measurements.json: ordered point lists for each arch, each point read as
        /// x, y, z.
        /// </summary>
        private class ArchData
        {
            public List<double[]>? UpperArch { get; set; }
            public List<double[]>? LowerArch { get; set; }
        }

        /// <summary>
        /// The modelFolder must hold the JSON files; any that are missing or unreadable leave the
        /// related fields at 0 and show a dash.
        /// </summary>
        public MoyersAnalysisView(string modelFolder)
        {
            InitializeComponent();
            LoadData(modelFolder);
            // Handlers are attached after LoadData, so setting txtSiInput.Text there does not
            // trigger Calculate; it runs once here for the loaded incisor sum.
            Calculate();
            this.txtSiInput.TextChanged += OnInputsChanged;
            this.cmbProbability.SelectionChanged += OnInputsChanged;
            this.Unloaded += MoyersAnalysisView_Unloaded;
            this.Loaded += MoyersAnalysisView_Loaded;
        }
        
        /// <summary>
        /// Shared by both controls' events; the args are ignored and every change recomputes the
        /// whole view.
        /// </summary>
        private void OnInputsChanged(object sender, RoutedEventArgs e) => Calculate();

        /// <summary>
        /// A view that is unloaded and shown again (e.g. a tab switch) attaches the handlers that
        /// Unloaded removed; removing first keeps them from being attached twice.
        /// </summary>
        private void MoyersAnalysisView_Loaded(object sender, RoutedEventArgs e)
        {
            this.txtSiInput.TextChanged -= OnInputsChanged;
            this.txtSiInput.TextChanged += OnInputsChanged;
            this.cmbProbability.SelectionChanged -= OnInputsChanged;
            this.cmbProbability.SelectionChanged += OnInputsChanged;
            this.Unloaded -= MoyersAnalysisView_Unloaded;
            this.Unloaded += MoyersAnalysisView_Unloaded;
        }
        
        /// <summary>
        /// Unsubscribing on unload releases the control's own handlers; Loaded attaches them again
        /// if the view is shown again.
        /// </summary>
        private void MoyersAnalysisView_Unloaded(object sender, RoutedEventArgs e)
        {
            this.txtSiInput.TextChanged -= OnInputsChanged;
            this.cmbProbability.SelectionChanged -= OnInputsChanged;
            this.Unloaded -= MoyersAnalysisView_Unloaded;
        }

        /// <summary>
        /// Failures inside either try block are swallowed, so a bad file only leaves its fields at
        /// their defaults and the view still opens.
        /// </summary>
        private void LoadData(string modelFolder)
        {
            // Load lower incisors (SI) and upper incisors
            var measPath = SecurityHelper.SecurePathCombine(modelFolder, "measurements.json");
            if (File.Exists(measPath))
            {
                try
                {
                    var json = File.ReadAllText(measPath);
                    var list = JsonSerializer.Deserialize<List<MdMeasurement>>(json);
                    if (list != null)
                    {
                        // Trimmed tooth codes, keeping the first width seen for a duplicated code.
                        var dict = new Dictionary<string, double>();
                        foreach (var m in list)
                            if (!dict.ContainsKey(m.ToothId.Trim()))
                                dict[m.ToothId.Trim()] = m.Distance;

                        // Missing codes count as 0, so a partial file gives a smaller sum rather
                        // than an error.
                        double r1 = dict.GetValueOrDefault("1LR", 0);
                        double l1 = dict.GetValueOrDefault("1LL", 0);
                        double r2 = dict.GetValueOrDefault("2LR", 0);
                        double l2 = dict.GetValueOrDefault("2LL", 0);
                        
                        double r1u = dict.GetValueOrDefault("1UR", 0);
                        double l1u = dict.GetValueOrDefault("1UL", 0);
                        double r2u = dict.GetValueOrDefault("2UR", 0);
                        double l2u = dict.GetValueOrDefault("2UL", 0);

                        double sumSi = r1 + l1 + r2 + l2;
                        // Only stored, never shown in the box; Calculate needs it for the
                        // maxillary discrepancy.
                        _upperSi = r1u + l1u + r2u + l2u;
                        
                        // Only a positive sum is written to the box; otherwise the box keeps its
                        // XAML text and Calculate clears the results.
                        if (sumSi > 0)
                            txtSiInput.Text = sumSi.ToString("F2");
                    }
                }
                catch { }
            }

            // Load Arch Perimeter
            var archPath = SecurityHelper.SecurePathCombine(modelFolder, "arch_measurements.json");
            if (File.Exists(archPath))
            {
                try
                {
                    var json = File.ReadAllText(archPath);
                    var data = JsonSerializer.Deserialize<ArchData>(json);
                    if (data != null)
                    {
                        // Sums the straight segments between consecutive points, so a list of 0 or
                        // 1 points adds nothing and n points add n-1 segments.
                        if (data.UpperArch != null)
                            for (int i = 0; i < data.UpperArch.Count - 1; i++)
                                _maxAvail += Dist(data.UpperArch[i], data.UpperArch[i + 1]);
                        
                        if (data.LowerArch != null)
                            for (int i = 0; i < data.LowerArch.Count - 1; i++)
                                _mandAvail += Dist(data.LowerArch[i], data.LowerArch[i + 1]);
                    }
                }
                catch { }
            }

            // Display available
            txtMaxAvailable.Text = _maxAvail > 0 ? $"{_maxAvail:F2} mm" : "—";
            // A dash marks a jaw with no length; the same > 0 test later decides whether a
            // discrepancy is computed.
            txtMandAvailable.Text = _mandAvail > 0 ? $"{_mandAvail:F2} mm" : "—";
        }

        /// <summary>
        /// Euclidean distance in 3D; each array needs at least three entries or indexing throws,
        /// which LoadData's catch absorbs.
        /// </summary>
        private double Dist(double[] a, double[] b)
            => Math.Sqrt((a[0]-b[0])*(a[0]-b[0]) + (a[1]-b[1])*(a[1]-b[1]) + (a[2]-b[2])*(a[2]-b[2]));

        /// <summary>
        /// Empty; recalculation runs through OnInputsChanged, which the code attaches itself.
        /// </summary>
        private void txtSiInput_TextChanged(object sender, TextChangedEventArgs e) { }
        private void cmbProbability_SelectionChanged(object sender, SelectionChangedEventArgs e) { }

        private void Calculate()
        {
            // Text that is not a number, or is zero or negative, clears every output and skips all
            // further work.
            if (!double.TryParse(txtSiInput.Text, out _si) || _si <= 0)
            {
                ClearResults();
                return;
            }

            // Index 1 picks the 85 table, 2 the 95 table, 3 the formula, and any other index the
            // 75 table.
            int probIdx = cmbProbability.SelectedIndex;
            bool isTJ = probIdx == 3; // Tanaka-Johnston selected

            double predSide, predSideMand;
            string rangeNote = "";

            if (isTJ)
            {
                // Tanaka-Johnston: Y = (X/2) + K
                // X = sum of lower incisors (mm), K = 11.0 (maxilla) or 10.5 (mandible)
                predSide     = (_si / 2.0) + 11.0;    // per-side max
                // Example: SI = 22 gives 22/2 + 11.0 = 22.0 per side for the maxilla and 22/2 +
                // 10.5 = 21.5 for the mandible, doubled later to 44.0 and 43.0.
                predSideMand = (_si / 2.0) + 10.5;    // per-side mand
                txtFormulaDesc.Text = "Tanaka-Johnston: Y = SI/2 + K";
            }
            else
            {
                // Moyers Table — Maxilla and Mand differ at certain SI values
                double pct = probIdx == 1 ? 85 : probIdx == 2 ? 95 : 75;
                // Math.Round uses banker's rounding, so 22.5 becomes 22 and 23.5 becomes 24;
                // clamping then maps, say, 17 to 19 and 33 to 30.
                int siInt = (int)Math.Round(_si);
                siInt = Math.Max(19, Math.Min(30, siInt));

                var table = probIdx == 1 ? Table85 : probIdx == 2 ? Table95 : Table75;
                // With the clamp to 19..30 and every table holding those keys, the lookup finds a
                // row for each sum.
                if (table.TryGetValue(siInt, out var row))
                {
                    // Example: 75 table, SI = 22.4 rounds to 22, giving 22.3 and 21.7 per side,
                    // then totals 44.6 and 43.4.
                    predSide     = row.max;
                    predSideMand = row.mand;
                }
                else
                {
                    // Extrapolation
                    predSide     = _si / 2.0 + 11.0;
                    predSideMand = _si / 2.0 + 10.5;
                }
                txtFormulaDesc.Text = $"Moyers Table ({pct}%): lookup SI={siInt}";

                // The note uses the raw sum, not the rounded one, so 29.4 adds it even though it
                // rounds to the key 29.
                if (_si < 19 || _si > 29)
                    rangeNote = "Note: SI is outside the standard Moyers table range (19–29 mm). Tanaka-Johnston formula used as approximation.";
            }

            // The table and formula values are per side; doubling gives the whole arch figure used
            // in the discrepancy.
            _maxPredicted  = predSide * 2.0;     // total 3,4,5 max in mm
            _mandPredicted = predSideMand * 2.0;  // total 3,4,5 mand in mm

            // Display
            txtMaxPredicted.Text  = $"{_maxPredicted:F2} mm";
            txtMandPredicted.Text = $"{_mandPredicted:F2} mm";

            // The detail lines show the arithmetic for the formula and only the looked-up value
            // for a table.
            string maxCalc = isTJ
                ? $"Y = SI/2 + 11.0  →  ({_si:F2}/2) + 11.0 = {predSide:F2}  (×2 = {_maxPredicted:F2} mm Total)"
                : $"Moyers: SI={_si:F2} → table → {predSide:F2} per side  (×2 = {_maxPredicted:F2} mm Total)";
            string mandCalc = isTJ
                ? $"Y = SI/2 + 10.5  →  ({_si:F2}/2) + 10.5 = {predSideMand:F2}  (×2 = {_mandPredicted:F2} mm Total)"
                : $"Moyers: SI={_si:F2} → table → {predSideMand:F2} per side  (×2 = {_mandPredicted:F2} mm Total)";

            txtMaxPredDetail.Text  = maxCalc;
            txtMandPredDetail.Text = mandCalc;

            // Discrepancy = available - (predicted 3,4,5 + incisors)
            bool hasMax  = _maxAvail > 0;
            bool hasMand = _mandAvail > 0;
            
            // Upper incisors are needed because the maxillary space must hold them too, and the
            // lower sum cannot stand in for them.
            bool hasUpperSi = _upperSi > 0;
            double maxTotalNeeded = _maxPredicted + _upperSi;
            // Example: 78.0 available, 44.6 predicted and 30.0 upper incisors give 78.0 - 74.6 =
            // +3.4 mm, spacing.
            double discMax  = (hasMax && hasUpperSi) ? (_maxAvail - maxTotalNeeded) : 0;

            double mandTotalNeeded = _mandPredicted + _si;
            // The lower sum doubles as the mandibular incisor width; e.g. 70.0 - (43.4 + 22.4) =
            // +4.2 mm.
            double discMand = hasMand ? (_mandAvail - mandTotalNeeded) : 0;

            // A zero discrepancy is also passed when data is missing, but hasData false makes
            // SetResult show dashes instead of Normal.
            SetResult(txtMaxDiscrepancy,  txtMaxDiagnosis,  txtMaxDiagDetail,  maxDiagBox,  discMax,  hasMax && hasUpperSi, "Maxillary");
            SetResult(txtMandDiscrepancy, txtMandDiagnosis, txtMandDiagDetail, mandDiagBox, discMand, hasMand, "Mandibular");

            // Clinical Note updates
            double[] pctValues = { 75, 85, 95 };
            // Indexed only on the table path, where probIdx selects 75, 85 or 95.
            string methodDesc = isTJ ? "Tanaka-Johnston Formula" : $"Moyers Table ({pctValues[probIdx]}%)";
            string note = $"Based on the sum of lower incisors (SI = {_si:F2} mm) using {methodDesc}:\n\n";
            note += $"• Maxillary predicted 3+4+5 (total): {_maxPredicted:F2} mm\n";
            note += $"• Mandibular predicted 3+4+5 (total): {_mandPredicted:F2} mm\n\n";

            // The note falls back to guidance only when neither arch has a length; a single
            // measured arch still gets its own line.
            if (!hasMax && !hasMand)
            {
                note += "No arch perimeter data found. Use the Arch Length (AL) tool in the 3D view to record available space for full discrepancy analysis.";
            }
            else
            {
                note += "Discrepancy analysis (Available - (Predicted 3,4,5 + Incisors)):\n";
                if (hasMax)
                {
                    // Without upper incisor widths, the maxillary line explains why no figure is
                    // given instead of printing one.
                    if (hasUpperSi)
                        note += $"• Maxillary: {_maxAvail:F2} - ({_maxPredicted:F2} + {_upperSi:F2}) = {(discMax >= 0 ? "+" : "")}{discMax:F2} mm {(discMax >= 0 ? "(Spacing)" : "(Crowding)")}\n";
                    else
                        note += $"• Maxillary: Cannot calculate total discrepancy because Upper Incisor widths are missing.\n";
                }
                // The sign prefix and label follow the same rule as SetResult: zero and above
                // reads as spacing in the note.
                if (hasMand)
                    note += $"• Mandibular: {_mandAvail:F2} - ({_mandPredicted:F2} + {_si:F2}) = {(discMand >= 0 ? "+" : "")}{discMand:F2} mm {(discMand >= 0 ? "(Spacing)" : "(Crowding)")}\n";
            }

            // Appended last so it follows the discrepancy lines.
            if (!string.IsNullOrEmpty(rangeNote))
                note += $"\n{rangeNote}";

            txtClinicalNote.Text = note;
        }

        /// <summary>
        /// Puts every output back to its empty state, including the formula hints, so a cleared sum
        /// does not leave stale figures.
        /// </summary>
        private void ClearResults()
        {
            txtMaxPredicted.Text  = "—";
            txtMandPredicted.Text = "—";
            txtMaxDiscrepancy.Text  = "—";
            txtMandDiscrepancy.Text = "—";
            txtMaxDiagnosis.Text  = "—";
            txtMandDiagnosis.Text = "—";
            txtMaxDiagDetail.Text  = "Awaiting input...";
            txtMandDiagDetail.Text = "Awaiting input...";
            txtMaxPredDetail.Text  = "Y = SI/2 + 11.0";
            txtMandPredDetail.Text = "Y = SI/2 + 10.5";
            txtClinicalNote.Text   = "Enter the sum of lower incisors to begin the analysis.";
            SetDefaultBox(maxDiagBox);
            SetDefaultBox(mandDiagBox);
        }

        /// <summary>
        /// Restores the neutral colours that SetResult also uses for a jaw without data.
        /// </summary>
        private void SetDefaultBox(Border b)
        {
            b.Background     = new SolidColorBrush(Color.FromRgb(30, 26, 42));
            b.BorderBrush    = new SolidColorBrush(Color.FromRgb(124, 58, 237));
        }

        /// <summary>
        /// Writes one jaw's value, label, detail text and colours, choosing Crowding, Spacing or
        /// Normal by the sign of disc.
        /// </summary>
        private void SetResult(TextBlock valTb, TextBlock diagTb, TextBlock detailTb,
                               Border box, double disc, bool hasData, string jaw)
        {
            // Without data the value and label get dashes; the detail says which input is missing,
            // and only the maxilla can lack incisor widths while having arch length.
            if (!hasData)
            {
                valTb.Text   = "—";
                diagTb.Text  = "—";
                detailTb.Text = jaw == "Maxillary" && _maxAvail > 0 && _upperSi <= 0
                    ? "Upper incisor widths missing. Required for full arch discrepancy."
                    : "No arch length data. Use AL tool in 3D view.";
                box.Background  = new SolidColorBrush(Color.FromRgb(30, 26, 42));
                box.BorderBrush = new SolidColorBrush(Color.FromRgb(124, 58, 237));
                return;
            }

            // Non-negative values get an explicit plus sign, so 3.4 reads "+3.40 mm" and -2 reads
            // "-2.00 mm".
            valTb.Text = $"{(disc >= 0 ? "+" : "")}{disc:F2} mm";

            // A negative value means predicted teeth plus incisors exceed the arch length, so the
            // deficit is shown as a positive number.
            if (disc < 0)
            {
                valTb.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)); // red-400
                diagTb.Text  = "Crowding";
                diagTb.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                box.Background   = new SolidColorBrush(Color.FromRgb(45, 15, 15));
                box.BorderBrush  = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                detailTb.Text    = $"{jaw} arch: deficit of {Math.Abs(disc):F2} mm. Consider expansion, IPR, or extraction.";
                detailTb.Foreground = new SolidColorBrush(Color.FromRgb(254, 202, 202));
            }
            else if (disc > 0)
            {
                // A positive value means the arch length is larger than needed.
                valTb.Foreground = new SolidColorBrush(Color.FromRgb(96, 165, 250)); // blue-400
                diagTb.Text  = "Spacing";
                diagTb.Foreground = new SolidColorBrush(Color.FromRgb(96, 165, 250));
                box.Background   = new SolidColorBrush(Color.FromRgb(15, 25, 45));
                box.BorderBrush  = new SolidColorBrush(Color.FromRgb(96, 165, 250));
                detailTb.Text    = $"{jaw} arch: surplus of {disc:F2} mm. Excess space relative to predicted tooth size.";
                detailTb.Foreground = new SolidColorBrush(Color.FromRgb(191, 219, 254));
            }
            else
            {
                // Reached only when the difference is exactly zero.
                valTb.Foreground = new SolidColorBrush(Color.FromRgb(74, 222, 128)); // green-400
                diagTb.Text  = "Normal";
                diagTb.Foreground = new SolidColorBrush(Color.FromRgb(74, 222, 128));
                box.Background   = new SolidColorBrush(Color.FromRgb(15, 40, 25));
                box.BorderBrush  = new SolidColorBrush(Color.FromRgb(74, 222, 128));
                detailTb.Text    = $"{jaw} arch: ideal balance between available space and predicted tooth width.";
                detailTb.Foreground = new SolidColorBrush(Color.FromRgb(167, 243, 208));
            }
        }

    }
}
