/*
 * Reads a JSON list of per-tooth mesiodistal widths from the model folder and averages the right
 * and left tooth at positions 1 to 6 in each arch. From these it fills a table, the 3–3 and 6–6
 * sums, the anterior and overall ratios, colored status labels, an interpretation text, a colored
 * note box and a gauge. OnLangChanged drives every load: it runs from the constructor and on each
 * language change, so translated texts and results are rebuilt together. The ratios are kept in
 * fields, so BuildInterpretation, SetEducationalNote and the Loaded handler's gauge update read
 * them after LoadAndCalculate has stored them. A failure while reading or parsing shows the
 * no-data message plus the exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorriBex.Helpers;
using TorriBex.Services;

namespace TorriBex.Views
{
    /// <summary>
    /// Bolton Analysis view.
    /// Reads measurements.json from the model folder, calculates and displays
    /// every value dynamically — nothing is hardcoded except reference standards.
    /// </summary>
    public partial class BoltonAnalysisView : UserControl
    {
        // ── normal Bolton reference ranges ──────────────────────────────────
        // Anterior ratio: 75.55% – 78.85%  (midpoint 77.2%)
        // Overall ratio:  89.39% – 93.21%  (midpoint 91.3%)
        private double _anteriorRatio;
        /// <summary>
        /// Both ratios are the mandibular sum divided by the maxillary sum, times 100. They start
        /// at 0 and keep their last values when a later load ends early.
        /// </summary>
        private double _overallRatio;
        /// <summary>
        /// Every comparison in this class treats these bounds as inclusive, so a ratio exactly
        /// equal to a bound counts as normal.
        /// </summary>
        private double _antNormalLow  = 75.55;
        private double _antNormalHigh = 78.85;
        private double _ovrNormalLow  = 89.39;
        private double _ovrNormalHigh = 93.21;

        /// <summary>
        /// The caller passes this folder, and measurements.json is looked up inside it on every
        /// load.
        /// </summary>
        private string _modelFolder;

        // MD measurement from JSON — we only need distance, not the P1/P2 points
        private class MdMeasurement
        {
            /// <summary>
            /// Property names must match the JSON keys exactly, because System.Text.Json matches
            /// names case-sensitively by default. A key spelled differently leaves the default
            /// value.
            /// </summary>
            public string   ToothId  { get; set; } = "";
            public double   Distance { get; set; }
            public double[] P1       { get; set; } = new double[3];
            public double[] P2       { get; set; } = new double[3];
        }

        public BoltonAnalysisView(string modelFolder)
        {
            InitializeComponent();
            _modelFolder = modelFolder;
            // The handler is detached on Unloaded and attached again on Loaded, so only a shown
            // view recalculates and re-reads the file on a language switch.
            TranslationManager.Instance.LanguageChanged += OnLangChanged;
            // This first call already fills texts, table and ratios. Only the gauge placement has
            // to wait for layout.
            OnLangChanged();
            // The gauge's parent has no width before layout, so the gauge is positioned again
            // once the view is loaded.
            Loaded += BoltonAnalysisView_Loaded;
            Unloaded += BoltonAnalysisView_Unloaded;
        }

        private void BoltonAnalysisView_Loaded(object sender, RoutedEventArgs e)
        {
            // This uses the anterior ratio kept from the last load. By now the overlay Grid
            // normally has a width, so UpdateGauge gets past its early return.
            UpdateGauge(_anteriorRatio, _antNormalLow, _antNormalHigh);
            // Removing first keeps the handler from being attached twice.
            TranslationManager.Instance.LanguageChanged -= OnLangChanged;
            TranslationManager.Instance.LanguageChanged += OnLangChanged;
        }

        /// <summary>
        /// The singleton would otherwise keep every closed view alive and updating.
        /// </summary>
        private void BoltonAnalysisView_Unloaded(object sender, RoutedEventArgs e)
        {
            TranslationManager.Instance.LanguageChanged -= OnLangChanged;
        }

        private void OnLangChanged()
        {
            // Arabic switches the whole control to right-to-left, and any other language code
            // gives left-to-right.
            FlowDirection = TranslationManager.Instance.CurrentLang == "ar" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            // Reloading on each change rebuilds every translated string, including the
            // interpretation, whose text is built from the ratios.
            LoadAndCalculate();
        }

        private void LoadAndCalculate()
        {
            // The path is rebuilt on every call, so a file written after the view opened is read
            // on the next language change.
            string jsonPath = SecurityHelper.SecurePathCombine(_modelFolder, "measurements.json");

            // Titles are set before the file check, so they are translated even when only the
            // no-data message can be shown.
            var T = TranslationManager.Instance;

            // Update static texts
            txtBoltonTitle.Text = T.Get("bolton.title");
            txtBoltonSubtitle.Text = T.Get("bolton.subtitle");
            txtRawDataTitle.Text = T.Get("bolton.raw_data");
            txtCalcTitle.Text = T.Get("bolton.calculations");
            txtClinicalTitle.Text = T.Get("bolton.clinical_title");
            txtEduTitle.Text = T.Get("bolton.edu_title");
            txtGaugeTitle.Text = T.Get("bolton.gauge_title");
            txtGaugeMid.Text = T.Get("bolton.status_normal");
            txtMandSub.Text = T.Get("bolton.mandibular");

            // When the file is missing, only the interpretation text changes. Table cells, sums,
            // ratios and gauge keep whatever an earlier load left in them.
            if (!File.Exists(jsonPath))
            {
                txtClinicalInterpretation.Text = T.Get("bolton.no_data");
                return;
            }

            try
            {
                // Malformed JSON, a JSON null ToothId (Trim then throws) or any other exception
                // below ends in the catch at the bottom.
                string json = File.ReadAllText(jsonPath);
                // A JSON literal null yields a null list and an empty array gives Count 0; both
                // lead to the no-data message.
                var measurements = JsonSerializer.Deserialize<List<MdMeasurement>>(json);

                if (measurements == null || measurements.Count == 0)
                {
                    txtClinicalInterpretation.Text = T.Get("bolton.no_data");
                    return;
                }

                // ── Parse: build dictionary keyed by ToothId ─────────────
                // Keep only the first entry if duplicates exist
                var mdByTooth = new Dictionary<string, double>();
                foreach (var m in measurements)
                {
                    // Trimming makes " 1UR" and "1UR" the same key. The dictionary still compares
                    // case-sensitively, so "1ur" is never found by the lookups below.
                    string key = m.ToothId.Trim();
                    if (!mdByTooth.ContainsKey(key))
                        mdByTooth[key] = m.Distance;
                }

                // ── Identify teeth per arch ──────────────────────────────
                // Keys use number+jaw notation: 16UR, 16UL, 16LR, 16LL
                // Each arch value is the average of its right and left tooth
                string[] upperSuffixes = new[] { "UR", "UL" };
                // Lookups build keys as the position number followed by a suffix, such as 1UR or
                // 6LL, so an entry in any other form is never read.
                string[] lowerSuffixes = new[] { "LR", "LL" };

                // Anterior teeth indices: 1 (central), 2 (lateral), 3 (canine)
                double[] mandWidths = new double[7];   // index 1..6
                // Index 0 is never written or read, so array positions line up with tooth numbers.
                // A width of 0 marks a position with no measurement on either side.
                double[] maxWidths  = new double[7];

                // Example: 1UR = 8.5 and 1UL = 8.75 give 17.25 / 2 = 8.625, rounded away from zero
                // to 8.63. If only 1UR exists, 8.5 is used alone.
                for (int num = 1; num <= 6; num++)
                {
                    // Maxillary tooth
                    double upperMD = 0;
                    int foundU = 0;
                    foreach (var up in upperSuffixes)
                    {
                        if (mdByTooth.TryGetValue($"{num}{up}", out double u))
                        {
                            upperMD += u;
                            foundU++;
                        }
                    }
                    // Dividing by the count found, not by 2, keeps a missing side from halving the
                    // width.
                    maxWidths[num] = foundU > 0
                        ? Math.Round(upperMD / foundU, 2, MidpointRounding.AwayFromZero)
                        : 0;

                    // Mandibular tooth
                    double lowerMD = 0;
                    int foundL = 0;
                    foreach (var lp in lowerSuffixes)
                    {
                        if (mdByTooth.TryGetValue($"{num}{lp}", out double l))
                        {
                            lowerMD += l;
                            foundL++;
                        }
                    }
                    // The lower arch follows the same rule, with its own count, so one arch can be
                    // complete while the other has gaps.
                    mandWidths[num] = foundL > 0
                        ? Math.Round(lowerMD / foundL, 2, MidpointRounding.AwayFromZero)
                        : 0;
                }

                // ── Populate UI table rows ────────────────────────────────
                string[] toothNumStr = { "", "1", "2", "3", "4", "5", "6" };
                // The cell arrays are in tooth order, so cell i - 1 shows position i.
                TextBlock[] mandCells = { txtMand1, txtMand2, txtMand3, txtMand4, txtMand5, txtMand6 };
                TextBlock[] maxCells  = { txtMax1,  txtMax2,  txtMax3,  txtMax4,  txtMax5,  txtMax6  };
                TextBlock[] numCells  = { txtTooth1, txtTooth2, txtTooth3, txtTooth4, txtTooth5, txtTooth6 };

                for (int i = 1; i <= 6; i++)
                {
                    numCells[i - 1].Text  = toothNumStr[i];
                    // An unmeasured tooth shows a dash instead of 0.00, but it still enters the
                    // sums below as 0 and lowers them.
                    mandCells[i - 1].Text = mandWidths[i] > 0 ? $"{mandWidths[i]:F2}" : "—";
                    maxCells[i - 1].Text  = maxWidths[i]  > 0 ? $"{maxWidths[i]:F2}"  : "—";
                }

                // ── Anterior (3–3) sums ───────────────────────────────────
                double mand33 = Math.Round(mandWidths[1] + mandWidths[2] + mandWidths[3], 2, MidpointRounding.AwayFromZero);
                // Positions 1 to 3 (central, lateral, canine) form the anterior sum. Each sum is
                // rounded again, so the displayed sum is the same number the ratio uses.
                double max33  = Math.Round(maxWidths[1]  + maxWidths[2]  + maxWidths[3],  2, MidpointRounding.AwayFromZero);

                // ── Overall (6–6) sums ────────────────────────────────────
                double mand66 = Math.Round(mandWidths[1] + mandWidths[2] + mandWidths[3] + mandWidths[4] + mandWidths[5] + mandWidths[6], 2, MidpointRounding.AwayFromZero);
                // The overall sum adds positions 1 to 6, each already averaged across right and
                // left.
                double max66  = Math.Round(maxWidths[1]  + maxWidths[2]  + maxWidths[3]  + maxWidths[4]  + maxWidths[5]  + maxWidths[6],  2, MidpointRounding.AwayFromZero);

                txtMandSum33.Text = $"{mand33:F2}";
                txtMaxSum33.Text  = $"{max33:F2}";
                txtMandSum66.Text = $"{mand66:F2}";
                txtMaxSum66.Text  = $"{max66:F2}";

                // ── Bolton ratios ─────────────────────────────────────────
                _anteriorRatio = max33 > 0
                    ? Math.Round((mand33 / max33) * 100.0, 2, MidpointRounding.AwayFromZero)
                    : 0;
                // Example: mand33 = 17.00 and max33 = 22.00 give 77.27%, which is inside the
                // anterior range. A maxillary sum of 0 gives a ratio of 0, which is below every
                // low bound and reads as low.
                _overallRatio = max66 > 0
                    ? Math.Round((mand66 / max66) * 100.0, 2, MidpointRounding.AwayFromZero)
                    : 0;

                txtAnteriorRatio.Text = $"{_anteriorRatio:F2}%";
                txtOverallRatio.Text  = $"{_overallRatio:F2}%";

                // Color ratio values + status labels
                SetRatioStatus(txtAnteriorRatio, txtAnteriorStatus, _anteriorRatio, _antNormalLow, _antNormalHigh);
                // Each ratio is judged against its own range, so one can be normal while the other
                // is flagged.
                SetRatioStatus(txtOverallRatio,  txtOverallStatus,  _overallRatio,  _ovrNormalLow,  _ovrNormalHigh);

                // ── Clinical interpretation ───────────────────────────────
                string interpretation = BuildInterpretation();
                // The interpretation and the note read the ratio fields just stored above, so they
                // must run after those assignments.
                txtClinicalInterpretation.Text = interpretation;
                SetEducationalNote(T);

                // ── Rainbow gauge bar ─────────────────────────────────────
                UpdateGauge(_anteriorRatio, _antNormalLow, _antNormalHigh);
            }
            catch (Exception ex)
            {
                // Cells filled before the failure stay as they are. Only the interpretation shows
                // the no-data text followed by the exception message.
                txtClinicalInterpretation.Text = T.Get("bolton.no_data") + " " + ex.Message;
            }
        }

        /// <summary>
        /// Classifies a ratio three ways. Inside the inclusive range is normal and green, above is
        /// high and amber, anything else is low and red. The value and its status label always
        /// share the color.
        /// </summary>
        private void SetRatioStatus(TextBlock valueText, TextBlock statusText,
                                    double ratio, double normalLow, double normalHigh)
        {
            var T = TranslationManager.Instance;
            if (ratio >= normalLow && ratio <= normalHigh)
            {
                valueText.Foreground  = new SolidColorBrush(Color.FromRgb(74,  222, 128)); // green-400
                statusText.Text       = T.Get("bolton.status_normal");
                statusText.Foreground = new SolidColorBrush(Color.FromRgb(74,  222, 128));
            }
            else if (ratio > normalHigh)
            {
                valueText.Foreground  = new SolidColorBrush(Color.FromRgb(251, 191, 36));  // amber-400
                statusText.Text       = T.Get("bolton.status_high");
                statusText.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
            }
            else
            {
                valueText.Foreground  = new SolidColorBrush(Color.FromRgb(248, 113, 113)); // red-400
                statusText.Text       = T.Get("bolton.status_low");
                statusText.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
            }
        }

        /// <summary>
        /// Low takes precedence: if either ratio is below its range, the low text is chosen even
        /// when the other is above. For example, anterior 74.00 with overall 94.00 gives
        /// clinical_low. High is chosen only when neither is low.
        /// </summary>
        private string BuildInterpretation()
        {
            var T = TranslationManager.Instance;
            bool ovrNormal = _overallRatio  >= _ovrNormalLow  && _overallRatio  <= _ovrNormalHigh;

            // The template receives four arguments in this order: the anterior ratio, this
            // untranslated status word, the overall ratio and the translated status of the overall
            // ratio.
            string ovrStatusArg = ovrNormal
                ? "within normal range"
                : (_overallRatio > _ovrNormalHigh ? "HIGH" : "LOW");

            string key;
            if (_anteriorRatio < _antNormalLow || _overallRatio < _ovrNormalLow)
                key = "bolton.clinical_low";
            else if (_anteriorRatio > _antNormalHigh || _overallRatio > _ovrNormalHigh)
                key = "bolton.clinical_high";
            else
                key = "bolton.clinical_normal";

            return T.Get(key, _anteriorRatio.ToString("F2"), ovrStatusArg, _overallRatio.ToString("F2"), 
                        ovrNormal ? T.Get("bolton.status_normal") : (_overallRatio > _ovrNormalHigh ? T.Get("bolton.status_high") : T.Get("bolton.status_low")));
        }

        /// <summary>
        /// Only the anterior ratio picks the note and its color scheme, using the same inclusive
        /// bounds. The overall ratio plays no part here.
        /// </summary>
        private void SetEducationalNote(TranslationManager T)
        {
            string key;
            Color boxBg, borderColor, textColor;

            if (_anteriorRatio < _antNormalLow)
            {
                key         = "bolton.edu_low";
                boxBg       = Color.FromRgb(15,  25,  45);
                borderColor = Color.FromRgb(56,  152, 236);
                textColor   = Color.FromRgb(147, 197, 253);
            }
            else if (_anteriorRatio > _antNormalHigh)
            {
                key         = "bolton.edu_high";
                boxBg       = Color.FromRgb(40,  15,  45);
                borderColor = Color.FromRgb(168, 85,  247);
                textColor   = Color.FromRgb(196, 181, 253);
            }
            else
            {
                key         = "bolton.edu_normal";
                boxBg       = Color.FromRgb(15,  40,  25);
                borderColor = Color.FromRgb(74,  222, 128);
                textColor   = Color.FromRgb(167, 243, 208);
            }

            txtEducationalNote.Text = T.Get(key);
            educationalNoteBox.Background    = new SolidColorBrush(boxBg);
            // Background and border follow the scheme chosen above, so the box color always
            // matches the note text.
            educationalNoteBox.BorderBrush   = new SolidColorBrush(borderColor);

            // Update all text blocks inside the note box
            foreach (var child in (educationalNoteBox.Child as System.Windows.Controls.StackPanel).Children)
            {
                // The note text keeps its XAML color, and every other TextBlock directly inside
                // the box's StackPanel gets the scheme's text color. Elements nested deeper are
                // not reached.
                if (child is TextBlock tb && tb.Name != "txtEducationalNote")
                    tb.Foreground = new SolidColorBrush(textColor);
            }
        }

        private void UpdateGauge(double ratio, double normalLow, double normalHigh)
        {
            // Gauge maps 65.0% → 100.0% onto the bar width
            double gaugeMin  = 65.0;
            double gaugeMax  = 100.0;
            double clamped   = Math.Max(gaugeMin, Math.Min(gaugeMax, ratio));
            // Example: a ratio of 77.20 gives (77.20 − 65) / 35 ≈ 0.349, so on a 400-wide bar the
            // marker sits near 139. Ratios under 65 or over 100 are pinned to the ends.
            double markerPos = (clamped - gaugeMin) / (gaugeMax - gaugeMin); // 0..1

            // Fall back to a default width when the marker has no parent element
            double barWidth = 400.0;
            // The parent is the inner overlay Grid. Before layout its ActualWidth is 0, so the
            // method returns early and the Loaded handler positions the gauge.
            if (gaugeMarker.Parent is System.Windows.FrameworkElement parent)
                barWidth = parent.ActualWidth;

            if (barWidth <= 0) return;

            // Normal zone rectangle (sized & positioned)
            double normalLeft  = ((normalLow  - gaugeMin) / (gaugeMax - gaugeMin)) * barWidth;
            // Example with the anterior range on a 400-wide bar: left = (75.55 − 65) / 35 × 400 ≈
            // 120.6, right edge ≈ 158.3, width ≈ 37.7.
            double normalWidth = ((normalHigh - gaugeMin) / (gaugeMax - gaugeMin)) * barWidth
                                 - normalLeft;

            gaugeNormalRange.Margin = new Thickness(normalLeft, 0, 0, 0);
            gaugeNormalRange.Width  = normalWidth;

            // Active marker
            double markerLeft = markerPos * barWidth;
            // The marker color below uses the unclamped ratio with the same inclusive rule as
            // SetRatioStatus, so a marker pinned to an end still shows low or high.
            gaugeMarker.Margin = new Thickness(markerLeft - 3, 0, 0, 0);

            // Marker color
            if (ratio >= normalLow && ratio <= normalHigh)
                gaugeMarker.Background = new SolidColorBrush(Color.FromRgb(74,  222, 128));  // green
            else if (ratio > normalHigh)
                gaugeMarker.Background = new SolidColorBrush(Color.FromRgb(251, 191, 36));   // amber
            else
                gaugeMarker.Background = new SolidColorBrush(Color.FromRgb(248, 113, 113));  // red
        }
    }
}
