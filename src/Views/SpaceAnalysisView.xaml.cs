/*
 * Shows a space analysis for the upper and lower arch of one model folder. The constructor runs
 * Analyze once and keeps the result, then fills in per-tooth widths, required and available
 * lengths, the signed discrepancy with its diagnosis, an educational note and two gauge markers.
 * ApplyResults calls DisplayArch once per arch, and DisplayArch hands each cell to SetToothCell
 * and the verdict to SetDiscrepancy. The discrepancies that ApplyResults stores feed SetEduNote
 * and UpdateGauges. A language change re-reads the labels and re-applies the stored result without
 * analysing again, and Loaded places the gauges once layout has given their parents a width.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorriBex.Services;
using static TorriBex.Services.SpaceAnalysisCalculator;

namespace TorriBex.Views
{
    public partial class SpaceAnalysisView : UserControl
    {
        /// <summary>
        /// Builds the view, runs the analysis synchronously and wires the language and lifetime
        /// events; modelFolder goes straight to Analyze.
        /// </summary>
        public SpaceAnalysisView(string modelFolder)
        {
            InitializeComponent();
            // Subscribing before LoadAndCalculate means an event can arrive while _result is still
            // null, which OnLangChanged guards against.
            TranslationManager.Instance.LanguageChanged += OnLangChanged;
            // Only the code "ar" switches to right-to-left; every other language code gives
            // left-to-right.
            FlowDirection = TranslationManager.Instance.CurrentLang == "ar"
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
            // This runs before any layout pass, so the gauge call inside it may find a zero-width
            // parent and leave the bars where they are until Loaded.
            LoadAndCalculate(modelFolder);

            // Loaded re-runs the gauge placement once the parent has a real width and subscribes
            // again what Unloaded removed, so a view that is unloaded and then shown again still
            // follows language changes and repositions its gauges.
            this.Loaded += SpaceAnalysisView_Loaded;
            this.Unloaded += SpaceAnalysisView_Unloaded;
        }

        /// <summary>
        /// ActualWidth is known by the time Loaded fires, so this is where the gauge markers get
        /// their first real position.
        /// </summary>
        private void SpaceAnalysisView_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateGauges();
            // Removing first keeps the handlers from being attached twice.
            TranslationManager.Instance.LanguageChanged -= OnLangChanged;
            TranslationManager.Instance.LanguageChanged += OnLangChanged;
            this.Unloaded -= SpaceAnalysisView_Unloaded;
            this.Unloaded += SpaceAnalysisView_Unloaded;
        }

        /// <summary>
        /// Detaches from the shared TranslationManager so it no longer calls into this view while
        /// it is off screen, and drops this handler too; Loaded attaches both again.
        /// </summary>
        private void SpaceAnalysisView_Unloaded(object sender, RoutedEventArgs e)
        {
            TranslationManager.Instance.LanguageChanged -= OnLangChanged;
            this.Unloaded -= SpaceAnalysisView_Unloaded;
        }

        /// <summary>
        /// Labels alone are not enough on a language change: diagnosis, detail and note texts come
        /// from translated keys inside ApplyResults, so the stored result is re-applied. _result
        /// stays null until Analyze returns.
        /// </summary>
        private void OnLangChanged()
        {
            FlowDirection = TranslationManager.Instance.CurrentLang == "ar"
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
            ApplyTranslations();
            if (_result != null) ApplyResults(_result);
        }

        /// <summary>
        /// Sets only the fixed labels; the available, required, total and discrepancy labels share
        /// one key across both arches.
        /// </summary>
        private void ApplyTranslations()
        {
            var t = TranslationManager.Instance;
            txtTitle.Text = t.Get("space.title");
            txtSubtitle.Text = t.Get("space.subtitle");
            txtMaxTitle.Text = t.Get("space.max_title");
            txtMandTitle.Text = t.Get("space.mand_title");
            txtMaxAvailLabel.Text = t.Get("space.avail_label");
            txtMandAvailLabel.Text = t.Get("space.avail_label");
            txtMaxReqLabel.Text = t.Get("space.req_label");
            txtMandReqLabel.Text = t.Get("space.req_label");
            txtMaxTotalReqLabel.Text = t.Get("space.total_req_label");
            txtMandTotalReqLabel.Text = t.Get("space.total_req_label");
            txtMaxDiscLabel.Text = t.Get("space.disc_label");
            txtMandDiscLabel.Text = t.Get("space.disc_label");
            txtGaugeTitle.Text = t.Get("space.gauge_title");
            txtEduTitle.Text = t.Get("space.edu_title");
        }
        /// <summary>
        /// Last values taken from the result; UpdateGauges reads the two discrepancies later, when
        /// Loaded fires, without needing the result object.
        /// </summary>
        private double _maxAvail, _mandAvail;
        private double _maxReq, _mandReq;
        private double _maxDisc, _mandDisc;
        private SpaceAnalysisResult _result;
        /// <summary>
        /// Order matters: labels first, then the result texts, then the gauges, which read fields
        /// that ApplyResults has just set.
        /// </summary>
        private void LoadAndCalculate(string modelFolder)
        {
            ApplyTranslations();

            _result = Analyze(modelFolder);
            ApplyResults(_result);

            UpdateGauges();
        }

        /// <summary>
        /// Copies the arch values into fields, then fills each arch panel. Tooth text blocks are
        /// passed in order 1 to 5 per side, and the quadrant prefixes (UR/UL, LR/LL) label missing
        /// teeth in the adaptive note.
        /// </summary>
        private void ApplyResults(SpaceAnalysisResult result)
        {
            var max = result.Maxillary;
            var mand = result.Mandibular;
            _maxAvail = max.AvailableMm;
            _mandAvail = mand.AvailableMm;
            _maxReq = max.RequiredMm;
            _mandReq = mand.RequiredMm;
            _maxDisc = max.DiscrepancyMm;
            _mandDisc = mand.DiscrepancyMm;

            DisplayArch(max,
                new[] { txtMaxTooth1R, txtMaxTooth2R, txtMaxTooth3R, txtMaxTooth4R, txtMaxTooth5R },
                new[] { txtMaxTooth1RNote, txtMaxTooth2RNote, txtMaxTooth3RNote, txtMaxTooth4RNote, txtMaxTooth5RNote },
                new[] { txtMaxTooth1L, txtMaxTooth2L, txtMaxTooth3L, txtMaxTooth4L, txtMaxTooth5L },
                new[] { txtMaxTooth1LNote, txtMaxTooth2LNote, txtMaxTooth3LNote, txtMaxTooth4LNote, txtMaxTooth5LNote },
                txtMaxFormula, txtMaxRequired, txtMaxAvailable,
                txtMaxDiscrepancy, txtMaxDiagnosis, txtMaxDiagDetail,
                maxDiagBox, txtMaxDiscFormula,
                jawKey: "Maxillary", "UR", "UL");

            DisplayArch(mand,
                new[] { txtMandTooth1R, txtMandTooth2R, txtMandTooth3R, txtMandTooth4R, txtMandTooth5R },
                new[] { txtMandTooth1RNote, txtMandTooth2RNote, txtMandTooth3RNote, txtMandTooth4RNote, txtMandTooth5RNote },
                new[] { txtMandTooth1L, txtMandTooth2L, txtMandTooth3L, txtMandTooth4L, txtMandTooth5L },
                new[] { txtMandTooth1LNote, txtMandTooth2LNote, txtMandTooth3LNote, txtMandTooth4LNote, txtMandTooth5LNote },
                txtMandFormula, txtMandRequired, txtMandAvailable,
                txtMandDiscrepancy, txtMandDiagnosis, txtMandDiagDetail,
                mandDiagBox, txtMandDiscFormula,
                jawKey: "Mandibular", "LR", "LL");

            // Runs after both arches because the note depends on both discrepancies together.
            SetEduNote(_maxDisc, _mandDisc);

        }

        // ── Per-tooth cell colouring ───────────────────────────────────────
        // val > 0  = measured normally, show value, hide "missing" note
        // val <= 0 = tooth absent/unreadable, show "0.00" in red + "missing" note
        private void SetToothCell(TextBlock valTb, TextBlock noteTb, double val)
        {
            if (val > 0)
            {
                // F2 rounds to two decimals, so 7.456 shows as "7.46".
                valTb.Text = $"{val:F2}";
                valTb.Foreground = new SolidColorBrush(Color.FromRgb(224, 229, 236)); // TextSecondary
                noteTb.Visibility = Visibility.Collapsed;
            }
            else
            {
                valTb.Text = "0.00";
                valTb.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68)); // Red
                noteTb.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Fills one arch panel. RightWidthsByTooth and LeftWidthsByTooth are read at indices 1 to
        /// 5, and each text-block array needs five entries, tooth i going to slot i−1. It then
        /// picks one of four outcomes: nothing measured, no ruler, no teeth, or a full discrepancy.
        /// </summary>
        private void DisplayArch(
          ArchSpaceResult arch,
          TextBlock[] rightTbs,
          TextBlock[] rightNotes,
          TextBlock[] leftTbs,
          TextBlock[] leftNotes,
          TextBlock formulaTb,
          TextBlock requiredTb,
          TextBlock availableTb,
          TextBlock discrepancyTb,
          TextBlock diagnosisTb,
          TextBlock detailTb,
          Border diagBox,
          TextBlock discFormulaTb,
          string jawKey,        // "Maxillary" or "Mandibular"
  string quadRight,
  string quadLeft)
        {
            // ── Tooth individual-tooth cells — colour each one ────────────
            // Show "0.00" in red when that tooth value is 0 (missing/unreadable)
            // Show "missing" note below it as well
            for (int i = 1; i <= 5; i++)
            {
                SetToothCell(rightTbs[i - 1], rightNotes[i - 1], arch.RightWidthsByTooth[i]);
                SetToothCell(leftTbs[i - 1], leftNotes[i - 1], arch.LeftWidthsByTooth[i]);
            }

            // Formula line
            if (arch.MeasuredWidths.Count > 0)
            {
                // Lists every measured width and then prints arch.RequiredMm as the total; the
                // total is not recomputed from the parts here. Widths 7.10 and 6.90 give "= 7.10 +
                // 6.90 = 14.00 mm" if RequiredMm is 14.00.
                var sumParts = string.Join(" + ", arch.MeasuredWidths.Select(w => $"{w:F2}"));
                formulaTb.Text = $"= {sumParts} = {arch.RequiredMm:F2} mm";
                // Only this branch forces left-to-right; the dash branch keeps whatever direction
                // the block already had.
                formulaTb.FlowDirection = FlowDirection.LeftToRight; // math stays LTR
            }
            else
            {
                formulaTb.Text = "—";
            }

            // Required
            requiredTb.Text = arch.RequiredMm > 0
                  ? $"{arch.RequiredMm:F2} mm"
                  : "—";

            // Available
            availableTb.Text = arch.AvailableMm > 0
                ? $"{arch.AvailableMm:F2} mm"
                : "—";
            // Zero or negative lengths count as not measured, the same test the Required and
            // Available texts above use.
            var hasAvailableData = arch.AvailableMm > 0;
            var hasRequiredData = arch.RequiredMm > 0;

            // SetDiscrepancy with hasData false draws the neutral no-data state, so the zeros
            // passed for the lengths are never shown.
            if (!hasAvailableData && !hasRequiredData)
            {
                // Neither arch ruler NOR teeth measured
                SetDiscrepancy(
                    0, discrepancyTb, diagnosisTb, detailTb, diagBox, discFormulaTb, false, 0, 0, jawKey);
                return;
            }

            // Teeth were measured but no available length exists; without it no discrepancy can be
            // formed, so the panel shows dashes in the neutral purple style.
            if (!hasAvailableData)
            {
                discrepancyTb.Text = "—";
                diagnosisTb.Text = "—";
                detailTb.Text = TranslationManager.Instance.Get("space.no_data");
                detailTb.Foreground = new SolidColorBrush(
                    Color.FromRgb(148, 163, 184));
                diagBox.Background = new SolidColorBrush(
                    Color.FromRgb(30, 26, 42));
                diagBox.BorderBrush = new SolidColorBrush(
                    Color.FromRgb(124, 58, 237));
                discFormulaTb.Text = "—";
                return;
            }

            // Same neutral style as above, but with a message saying teeth, not the ruler, are
            // what is absent.
            if (!hasRequiredData)
            {
                discrepancyTb.Text = "—";
                diagnosisTb.Text = "—";
                // ── Ruler exists but no teeth were detected ──────────
                detailTb.Text =
                    TranslationManager.Instance.Get("space.no_teeth_data");
                detailTb.Foreground = new SolidColorBrush(
                    Color.FromRgb(148, 163, 184));
                diagBox.Background = new SolidColorBrush(
                    Color.FromRgb(30, 26, 42));
                diagBox.BorderBrush = new SolidColorBrush(
                    Color.FromRgb(124, 58, 237));
                discFormulaTb.Text = "—";
                return;
            }
            detailTb.Text = "";
            // Full analysis path — pass Required and Available
            // so SetDiscrepancy can build the formula string
            SetDiscrepancy(
                arch.DiscrepancyMm,
                discrepancyTb,
                diagnosisTb,
                detailTb,
                diagBox,
                discFormulaTb,
                hasData: true,
                arch.AvailableMm,
                arch.RequiredMm,
                jawKey);
            // ── Adaptive Note for Missing/Extracted Teeth ──────────
            if (arch.TeethMeasured > 0 && arch.TeethMeasured < arch.TeethExpected)
            {
                // Only when some but not all expected teeth were measured. This overwrites the
                // detail text and box colours that SetDiscrepancy just set, while the value and
                // diagnosis keep their crowding or spacing colour. Entries alternate right then
                // left per tooth, so missing UR4 and UL5 give "UR4, UL5".
                var missingList = new List<string>();
                for (int i = 1; i <= 5; i++)
                {
                    if (arch.RightWidthsByTooth[i] <= 0) missingList.Add($"{quadRight}{i}");
                    if (arch.LeftWidthsByTooth[i] <= 0) missingList.Add($"{quadLeft}{i}");
                }
                string missingStr = string.Join(", ", missingList);

                detailTb.Text = $"Missing/Extracted tooth detected ({missingStr}). Space Analysis adaptively calculated for the {arch.TeethMeasured} remaining teeth.";
                diagBox.Background = new SolidColorBrush(Color.FromRgb(30, 26, 42));
                diagBox.BorderBrush = new SolidColorBrush(Color.FromRgb(124, 58, 237));
                detailTb.Foreground = new SolidColorBrush(Color.FromRgb(196, 181, 253));
            }
        }
        // ── SetDiscrepancy — shows formula ────────────────────────
        private void SetDiscrepancy(
         double disc,
         TextBlock valTb,
         TextBlock diagTb,
         TextBlock detailTb,
         Border box,
         TextBlock formulaTb,
         bool hasData,
         double avail,
         double req,
         string jaw)
        {
            var t = TranslationManager.Instance;

            if (!hasData)
            {
                valTb.Text = "—";
                diagTb.Text = "—";
                detailTb.Text = t.Get("space.no_data");
                detailTb.Foreground = new SolidColorBrush(
                    Color.FromRgb(148, 163, 184));
                box.Background = new SolidColorBrush(Color.FromRgb(30, 26, 42));
                box.BorderBrush = new SolidColorBrush(
                    Color.FromRgb(124, 58, 237));
                formulaTb.Text = "—";
                return;
            }

            // Keep formula math always LTR
            formulaTb.FlowDirection = FlowDirection.LeftToRight;

            // Formula — translated term names, then the numbers
            formulaTb.Text =
                $"= {t.Get("space.formula_avail")} − {t.Get("space.formula_req")} " +
                $"= {avail:F2} − {req:F2} " +
                $"= {(disc >= 0 ? "+" : "")}{disc:F2} mm";

            // Signed value — same in both
            valTb.Text = $"{(disc >= 0 ? "+" : "")}{disc:F2} mm";

            // Crowding is graded on the absolute value: up to 4 mm is mild, over 4 up to 8 is
            // moderate, and over 8 is severe. For example −5.30 gives abs 5.30, which is moderate.
            if (disc < 0)
            {
                double abs = Math.Abs(disc);
                string diagKey;

                if (abs <= 4.0)
                {
                    diagKey = "space.mild_crowd";
                    diagTb.Text = t.Get("space.mild_crowd_diag");
                }
                else if (abs <= 8.0)
                {
                    diagKey = "space.moderate_crowd";
                    diagTb.Text = t.Get("space.moderate_crowd_diag");
                }
                else
                {
                    diagKey = "space.severe_crowd";
                    diagTb.Text = t.Get("space.severe_crowd_diag");
                }

                var red = Color.FromRgb(248, 113, 113);
                valTb.Foreground = new SolidColorBrush(red);
                diagTb.Foreground = new SolidColorBrush(red);
                box.Background = new SolidColorBrush(Color.FromRgb(45, 15, 15));
                box.BorderBrush = new SolidColorBrush(red);
                // The detail key is the diagnosis key without its "_diag" suffix, and the jaw name
                // is passed along to the translation lookup.
                detailTb.Text = t.Get(diagKey, jaw);
                detailTb.Foreground = new SolidColorBrush(
                    Color.FromRgb(254, 202, 202));
            }
            else if (disc > 0)
            {
                var blue = Color.FromRgb(96, 165, 250);
                valTb.Foreground = new SolidColorBrush(blue);
                diagTb.Text = t.Get("space.spacing_diag");
                diagTb.Foreground = new SolidColorBrush(blue);
                box.Background = new SolidColorBrush(Color.FromRgb(15, 25, 45));
                box.BorderBrush = new SolidColorBrush(blue);
                detailTb.Text = t.Get("space.spacing", jaw);
                detailTb.Foreground = new SolidColorBrush(
                    Color.FromRgb(191, 219, 254));
            }
            else
            {
                // Only a discrepancy of exactly zero reaches this branch, since any nonzero value
                // falls into crowding or spacing.
                var green = Color.FromRgb(74, 222, 128);
                valTb.Foreground = new SolidColorBrush(green);
                diagTb.Text = t.Get("space.ideal_diag");
                diagTb.Foreground = new SolidColorBrush(green);
                box.Background = new SolidColorBrush(Color.FromRgb(15, 40, 25));
                box.BorderBrush = new SolidColorBrush(green);
                detailTb.Text = t.Get("space.ideal", jaw);
                detailTb.Foreground = new SolidColorBrush(
                    Color.FromRgb(167, 243, 208));
            }
        }

        // ── Educational note ───────────────────────────────────────
        private void SetEduNote(double maxDisc, double mandDisc)
        {
            var t = TranslationManager.Instance;

            // Checks run in priority order: severe crowding in either arch (below −8) wins, then
            // any crowding, then any spacing, and ideal only when both are exactly zero. Max −9
            // with mand +3 gives the severe note; exactly −8 counts as plain crowding, matching
            // the moderate band above.
            if (maxDisc < -8 || mandDisc < -8)
            {
                txtEduNote.Text = t.Get("space.edu_severe");
                return;
            }
            if (maxDisc < 0 || mandDisc < 0)
            {
                txtEduNote.Text = t.Get("space.edu_crowding");
                return;
            }
            if (maxDisc > 0 || mandDisc > 0)
            {
                txtEduNote.Text = t.Get("space.edu_spacing");
                return;
            }
            txtEduNote.Text = t.Get("space.edu_ideal");
        }

        // ── Gauge position ────────────────────────────────────────
        // Places the gauge marker bar based on discrepancy value.
        // Scale: -12mm (far left) to +12mm (far right)
        // 0mm = centre, negative = left (crowding), positive = right (spacing)
        private void UpdateGauges()
        {
            PositionGaugeBar(barMaxGauge, _maxDisc);
            PositionGaugeBar(barMandGauge, _mandDisc);
        }

        /// <summary>
        /// Places a 6 px marker centred on the discrepancy's position across the parent. A missing
        /// parent falls back to 300 px, and a parent not yet laid out (width 0) leaves the bar
        /// untouched.
        /// </summary>
        internal static void PositionGaugeBar(Border bar, double disc)
        {
            var parent = bar.Parent as FrameworkElement;
            double containerWidth = parent?.ActualWidth ?? 300;
            if (containerWidth <= 0) return;

            // Clamp to -12..+12 mm range
            double clampedDisc = Math.Max(-12.0, Math.Min(12.0, disc));

            // Map: -12mm → left edge, 0mm → centre, +12mm → right edge
            // Usable width = container - bar width (6px)
            double usable = containerWidth - 6;
            // Worked case: parent 306 px gives usable 300, and disc −3 gives (9/24)·300 = 112.5,
            // so the left margin is 109.5. At −12 the margin clamps to 0, and at +12 it is 297,
            // keeping the bar inside.
            double leftPx = ((clampedDisc + 12.0) / 24.0) * usable;

            bar.Margin = new Thickness(Math.Max(0, leftPx - 3), 0, 0, 0);
            bar.Width = 6;
            bar.CornerRadius = new CornerRadius(3);

            // Colour matches discrepancy direction
            if (disc < -2)
                bar.Background = new SolidColorBrush(Color.FromRgb(248, 113, 113)); // red
            else if (disc > 2)
                bar.Background = new SolidColorBrush(Color.FromRgb(96, 165, 250)); // blue
            else
                bar.Background = new SolidColorBrush(Color.FromRgb(74, 222, 128)); // green
        }
    }
}
