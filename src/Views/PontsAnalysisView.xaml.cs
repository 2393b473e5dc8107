/*
 * Runs the Ponts analysis for a model folder and shows it. LoadAnalysis asks
 * PontsIndexCalculator.Analyze for a result and keeps it in _result. ApplyTranslations then fills
 * the static labels, BindResults fills the numbers, comparison rows, summary, alert and note, and
 * UpdateBars scales two pairs of bars. A language change redoes the labels and the binding from
 * the stored result without recomputing it. The bars depend on the laid-out width of their
 * container, so they are drawn again on Loaded, and the language subscription follows Loaded and
 * Unloaded so a detached view stops reacting.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TorriBex.Services;

namespace TorriBex.Views
{
    /// <summary>
    /// عرض نتائج التحليل الباهتسي (Ponts Index) في تبويب مدمج
    /// مع رسم مرئي كامل (PontsAnalysisView.xaml) وإشعار التمدد/التضييق.
    /// </summary>
    public partial class PontsAnalysisView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Last computed analysis, null until LoadAnalysis runs; OnLangChanged and UpdateBars both
        /// check it before use.
        /// </summary>
        private PontsIndexCalculator.PontsAnalysisResult? _result;
        /// <summary>
        /// Folder passed to the last LoadAnalysis, with null stored as an empty string.
        /// </summary>
        private string _modelFolder = "";

        /// <summary>
        /// Subscribes to language changes before loading, so a view built with a folder is bound at
        /// once; if the bar container has no width yet, the bar update returns early and Loaded
        /// draws the bars once layout has run.
        /// </summary>
        public PontsAnalysisView(string modelFolder)
        {
            InitializeComponent();
            TranslationManager.Instance.LanguageChanged += OnLangChanged;
            LoadAnalysis(modelFolder);
            // Arabic is laid out right to left and every other language left to right;
            // OnLangChanged repeats this same test.
            FlowDirection = TranslationManager.Instance.CurrentLang == "ar"
                            ? FlowDirection.RightToLeft
                            : FlowDirection.LeftToRight;
            Loaded += PontsAnalysisView_Loaded;
            Unloaded += PontsAnalysisView_Unloaded;
        }

        private void PontsAnalysisView_Loaded(object? sender, RoutedEventArgs e)
        {
            // تحديث الأعمدة بعد أن تأخذ حجمها الطبيعي من الواجهة
            UpdateBars();
            // A view shown again after Unloaded follows language changes again; removing first
            // keeps the handlers from being attached twice.
            TranslationManager.Instance.LanguageChanged -= OnLangChanged;
            TranslationManager.Instance.LanguageChanged += OnLangChanged;
            Unloaded -= PontsAnalysisView_Unloaded;
            Unloaded += PontsAnalysisView_Unloaded;
        }

        private void PontsAnalysisView_Unloaded(object? sender, RoutedEventArgs e)
        {
            TranslationManager.Instance.LanguageChanged -= OnLangChanged;
            // Loaded stays attached, so a view that is unloaded and then shown again redraws its
            // bars and subscribes again.
            Unloaded -= PontsAnalysisView_Unloaded;
        }

        /// <summary>
        /// Builds an empty view with the same subscriptions as the other constructor; nothing is
        /// shown until LoadAnalysis is called.
        /// </summary>
        public PontsAnalysisView()
        {
            InitializeComponent();
            TranslationManager.Instance.LanguageChanged += OnLangChanged;
            FlowDirection = TranslationManager.Instance.CurrentLang == "ar"
                            ? FlowDirection.RightToLeft
                            : FlowDirection.LeftToRight;
            Loaded += PontsAnalysisView_Loaded;
            Unloaded += PontsAnalysisView_Unloaded;
        }

        // ── تحميل البيانات ────────────────────────────────────────────────────

        public void LoadAnalysis(string modelFolder)
        {
            // Null becomes an empty string, so Analyze always receives a string.
            _modelFolder = modelFolder ?? "";
            _result = PontsIndexCalculator.Analyze(_modelFolder);
            // Labels are translated before binding and binding comes before the bars; UpdateBars
            // reads the freshly stored _result.
            ApplyTranslations();
            BindResults(_result);
            UpdateBars();
        }

        // ── الترجمة الديناميكية ───────────────────────────────────────────────

        private void OnLangChanged()
        {
            FlowDirection = TranslationManager.Instance.CurrentLang == "ar"
                            ? FlowDirection.RightToLeft
                            : FlowDirection.LeftToRight;
            ApplyTranslations();
            // Only the labels and bound text are redone and the result is not recomputed; bar
            // widths do not depend on language, so UpdateBars is not called here.
            if (_result != null) BindResults(_result);
        }

        /// <summary>
        /// Fills the fixed headings and column titles from translation keys; all text that depends
        /// on the data is set in BindResults.
        /// </summary>
        private void ApplyTranslations()
        {
            var T = TranslationManager.Instance;
            txtPontsTitle.Text           = T.Get("ponts.title");
            txtPontsSubtitle.Text        = T.Get("ponts.subtitle");
            txtInputSectionTitle.Text    = T.Get("ponts.input_title");
            txtIncisorTitle.Text         = T.Get("ponts.incisor_title");
            txtActualTitle.Text          = T.Get("ponts.actual_title");
            txtFormulasTitle.Text        = T.Get("ponts.formulas_title");
            txtComparisonTitle.Text      = T.Get("ponts.comparison_title");
            txtChartTitle.Text           = T.Get("ponts.chart_title");
            txtEduTitle.Text             = T.Get("ponts.edu_title");
            txtColRegion.Text            = T.Get("ponts.col_region");
            txtColActual.Text            = T.Get("ponts.col_actual");
            txtColIdeal.Text             = T.Get("ponts.col_ideal");
            txtColDiff.Text              = T.Get("ponts.col_diff");
            txtColDiagnosis.Text         = T.Get("ponts.col_diagnosis");
            txtExpansionAlertTitle.Text  = T.Get("ponts.expansion_title");
        }

        // ── ربط النتائج بالواجهة ──────────────────────────────────────────────

        private void BindResults(PontsIndexCalculator.PontsAnalysisResult r)
        {
            var T = TranslationManager.Instance;

            // ===== القواطع (SI) =====
            var inc = r.Incisors;
            // A width of zero or less counts as missing and shows a dash instead of a number.
            txtSiUR1.Text = inc.Tooth11 > 0 ? $"{inc.Tooth11:F2}" : "—";
            txtSiUL1.Text = inc.Tooth21 > 0 ? $"{inc.Tooth21:F2}" : "—";
            txtSiUR2.Text = inc.Tooth12 > 0 ? $"{inc.Tooth12:F2}" : "—";
            txtSiUL2.Text = inc.Tooth22 > 0 ? $"{inc.Tooth22:F2}" : "—";

            // The formula lists the teeth in the order 12, 11, 21, 22, so widths 7.00, 8.50, 8.60
            // and 7.10 render as "7.00 + 8.50 + 8.60 + 7.10". When the sum is not positive, the
            // result label shows the missing-data message instead.
            if (r.SumIncisors > 0)
            {
                txtSiFormula.Text = $"{inc.Tooth12:F2} + {inc.Tooth11:F2} + {inc.Tooth21:F2} + {inc.Tooth22:F2}";
                txtSiResult.Text  = $"{r.SumIncisors:F2} mm";
            }
            else
            {
                txtSiFormula.Text = "—";
                txtSiResult.Text  = T.Get("ponts.no_md_data");
            }

            // ===== خطوات الحساب =====
            txtExpectedPremolar.Text = r.SumIncisors > 0 ? $"{r.IdealPremolarMm:F2} mm" : "—";
            // Ideal widths are hidden under the same test as the incisor sum, matching the
            // calculation steps below.
            txtExpectedMolar.Text    = r.SumIncisors > 0 ? $"{r.IdealMolarMm:F2} mm"    : "—";

            if (r.SumIncisors > 0)
            {
                // Each step is a translation template filled with the incisor sum and the matching
                // ideal width. Without incisor data both steps are collapsed, so no stale text
                // from an earlier bind stays visible.
                txtPremolarCalcStep.Text = T.Get("ponts.premolar_step",
                    r.SumIncisors, r.IdealPremolarMm);
                txtMolarCalcStep.Text    = T.Get("ponts.molar_step",
                    r.SumIncisors, r.IdealMolarMm);
                txtPremolarCalcStep.Visibility = Visibility.Visible;
                txtMolarCalcStep.Visibility    = Visibility.Visible;
            }
            else
            {
                txtPremolarCalcStep.Visibility = Visibility.Collapsed;
                txtMolarCalcStep.Visibility    = Visibility.Collapsed;
            }

            // ===== القياسات الفعلية =====
            txtActPremolar.Text = r.Maxillary.HasPremolar ? $"{r.Maxillary.PremolarActual:F2} mm" : "—";
            // Actual widths come from the upper arch only; HasPremolar and HasMolar decide between
            // a value and a dash.
            txtActMolar.Text    = r.Maxillary.HasMolar    ? $"{r.Maxillary.MolarActual:F2} mm"    : "—";

            // ===== جدول المقارنة =====
            BuildComparisonTable(r);

            // ===== ملخص =====
            if (!r.Rows.Any(x => x.HasActual))
            {
                // The summary branches are tested in order: having no row with an actual width
                // wins over everything, then both jaws, then either jaw alone, then any row wider
                // than ideal, and finally normal. For example, a result needing maxillary
                // expansion that also has a wide row still reads as maxillary contraction.
                txtComparisonSummary.Text = T.Get("ponts.no_aw_data");
            }
            else if (r.RequiresMaxillaryExpansion && r.RequiresMandibularExpansion)
            {
                txtComparisonSummary.Text = T.Get("ponts.summary_both_contraction");
            }
            else if (r.RequiresMaxillaryExpansion)
            {
                txtComparisonSummary.Text = T.Get("ponts.summary_max_contraction");
            }
            else if (r.RequiresMandibularExpansion)
            {
                txtComparisonSummary.Text = T.Get("ponts.summary_mand_contraction");
            }
            else if (r.Rows.Any(x => x.IsExpansion))
            {
                txtComparisonSummary.Text = T.Get("ponts.summary_expansion");
            }
            else
            {
                txtComparisonSummary.Text = T.Get("ponts.summary_normal");
            }

            // ===== إشعار التمدد =====
            ShowExpansionAlert(r);

            // ===== الملاحظة التعليمية =====
            SetEduNote(r);
        }

        // ── بناء جدول المقارنة ────────────────────────────────────────────────

        private void BuildComparisonTable(PontsIndexCalculator.PontsAnalysisResult r)
        {
            // Rows are rebuilt from scratch on every bind, so a language change or a new analysis
            // never leaves old rows behind.
            pnlComparisonRows.Children.Clear();
            var T = TranslationManager.Instance;

            foreach (var row in r.Rows)
            {
                // The row's region is itself a translation key, so it follows the current
                // language.
                var region  = T.Get(row.JawRegionKey);
                var actual  = row.HasActual ? $"{row.ActualMm:F2}" : "—";
                var ideal   = row.HasIdeal  ? $"{row.IdealMm:F2}"  : "—";
                // A plus sign is added for zero and positive discrepancies, while negatives get
                // their minus from formatting; for example, 1.5 shows as +1.50 and -2 as -2.00.
                var diff    = row.HasActual && row.HasIdeal
                              ? $"{(row.DiscrepancyMm >= 0 ? "+" : "")}{row.DiscrepancyMm:F2}"
                              : "—";
                var verdict = GetVerdictText(row, T);

                var rowGrid = CreateComparisonRowGrid(region, actual, ideal, diff, verdict, row);
                pnlComparisonRows.Children.Add(rowGrid);
            }
        }

        /// <summary>
        /// A row missing either width gets a dash. Constriction is checked before expansion, so a
        /// row flagged as both gets the expansion-decision text.
        /// </summary>
        private static string GetVerdictText(PontsIndexCalculator.ComparisonRow row, TranslationManager T)
        {
            if (!row.HasActual || !row.HasIdeal) return "—";
            if (row.IsConstriction) return T.Get("ponts.decision_expansion");
            if (row.IsExpansion)    return T.Get("ponts.decision_wide");
            return T.Get("ponts.verdict_normal");
        }

        private static System.Windows.Controls.Grid CreateComparisonRowGrid(
            string region, string actual, string ideal, string diff, string verdict,
            PontsIndexCalculator.ComparisonRow row)
        {
            // Five star-sized columns share the width in the ratio 1.4 : 1 : 1 : 1 : 1.3, so the
            // region column gets 1.4/5.7, roughly a quarter. Every row is a fixed 44 units high.
            var grid = new System.Windows.Controls.Grid { Height = 44 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });

            // One brush is chosen for each state (missing data, constriction, expansion, normal),
            // using the same precedence as GetVerdictText, and it colors both the difference cell
            // and the verdict cell.
            var verdictBrush = !row.HasActual || !row.HasIdeal
                ? new SolidColorBrush(Color.FromRgb(148, 163, 184))
                : row.IsConstriction
                    ? new SolidColorBrush(Color.FromRgb(248, 113, 113))
                    : row.IsExpansion
                        ? new SolidColorBrush(Color.FromRgb(251, 191, 36))
                        : new SolidColorBrush(Color.FromRgb(74, 222, 128));

            AddCell(grid, 0, region, Color.FromRgb(148, 163, 184), false);
            AddCell(grid, 1, actual,  Color.FromRgb(251, 146, 60),  true);
            AddCell(grid, 2, ideal,   Color.FromRgb(96, 165, 250),  true);
            // Every branch above builds a SolidColorBrush, so the cast that reads its color holds;
            // the brush itself is also passed, and these cells use it directly.
            AddCell(grid, 3, diff,    ((SolidColorBrush)verdictBrush).Color, true, verdictBrush);
            AddCell(grid, 4, verdict, ((SolidColorBrush)verdictBrush).Color, false, verdictBrush);

            return grid;
        }

        private static void AddCell(System.Windows.Controls.Grid grid, int col,
            string text, Color color, bool bold, System.Windows.Media.Brush? brush = null)
        {
            // A given brush takes priority over the color; otherwise a new brush is made from the
            // color.
            var tb = new TextBlock
            {
                Text        = text,
                Foreground  = brush ?? new SolidColorBrush(color),
                FontSize    = 12,
                FontWeight  = bold ? FontWeights.Bold : FontWeights.Normal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                TextWrapping  = TextWrapping.Wrap,
                TextAlignment = System.Windows.TextAlignment.Center
            };
            // Each cell draws a bottom rule, and only columns 0 to 3 draw a right rule, so the
            // last column has no outer edge.
            var border = new System.Windows.Controls.Border
            {
                BorderBrush = new SolidColorBrush(Color.FromRgb(42, 53, 70)),
                BorderThickness = new Thickness(0, 0, col < 4 ? 1 : 0, 1),
                Padding = new Thickness(8, 6, 8, 6),
                Child = tb
            };
            System.Windows.Controls.Grid.SetColumn(border, col);
            grid.Children.Add(border);
        }

        // ── إشعار التمدد/التضييق ──────────────────────────────────────────────

        private void ShowExpansionAlert(PontsIndexCalculator.PontsAnalysisResult r)
        {
            var T = TranslationManager.Instance;
            // The alert appears when either jaw needs expansion and picks the text for both jaws,
            // maxillary only or mandibular only. Otherwise it is collapsed, so an alert from an
            // earlier bind does not linger.
            if (r.RequiresMaxillaryExpansion || r.RequiresMandibularExpansion)
            {
                expansionAlertBox.Visibility = Visibility.Visible;
                if (r.RequiresMaxillaryExpansion && r.RequiresMandibularExpansion)
                    txtExpansionAlert.Text = T.Get("ponts.expansion_both");
                else if (r.RequiresMaxillaryExpansion)
                    txtExpansionAlert.Text = T.Get("ponts.expansion_maxillary");
                else
                    txtExpansionAlert.Text = T.Get("ponts.expansion_mandibular");
            }
            else
            {
                expansionAlertBox.Visibility = Visibility.Collapsed;
            }
        }

        // ── ملاحظة تعليمية ────────────────────────────────────────────────────

        private void SetEduNote(PontsIndexCalculator.PontsAnalysisResult r)
        {
            string key;
            // Uses the same precedence as the summary, but merges all contraction cases into one
            // note; each branch also recolors the note box and its title.
            if (!r.Rows.Any(x => x.HasActual))
            {
                key = "ponts.edu_no_data";
                educationalNoteBox.Background  = new System.Windows.Media.SolidColorBrush(Color.FromRgb(30, 26, 42));
                educationalNoteBox.BorderBrush = new SolidColorBrush(Color.FromRgb(124, 58, 237));
                txtEduTitle.Foreground         = new SolidColorBrush(Color.FromRgb(167, 139, 250));
            }
            else if (r.RequiresMaxillaryExpansion || r.RequiresMandibularExpansion)
            {
                key = "ponts.edu_contraction";
                educationalNoteBox.Background  = new SolidColorBrush(Color.FromRgb(15, 25, 45));
                educationalNoteBox.BorderBrush = new SolidColorBrush(Color.FromRgb(56, 152, 236));
                txtEduTitle.Foreground         = new SolidColorBrush(Color.FromRgb(147, 197, 253));
            }
            else if (r.Rows.Any(x => x.IsExpansion))
            {
                key = "ponts.edu_expansion";
                educationalNoteBox.Background  = new System.Windows.Media.SolidColorBrush(Color.FromRgb(40, 15, 45));
                educationalNoteBox.BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(168, 85, 247));
                txtEduTitle.Foreground         = new System.Windows.Media.SolidColorBrush(Color.FromRgb(196, 181, 253));
            }
            else
            {
                key = "ponts.edu_normal";
                educationalNoteBox.Background  = new System.Windows.Media.SolidColorBrush(Color.FromRgb(15, 40, 25));
                educationalNoteBox.BorderBrush = new System.Windows.Media.SolidColorBrush(Color.FromRgb(74, 222, 128));
                txtEduTitle.Foreground         = new System.Windows.Media.SolidColorBrush(Color.FromRgb(167, 243, 208));
            }
            var T = TranslationManager.Instance;
            txtEduNote.Text = T.Get(key);
        }

        // ── تحديث الأعمدة ────────────────────────────────────────────────────

        private void UpdateBars()
        {
            // Nothing is drawn before an analysis has been loaded.
            if (_result == null) return;

            // The scale is the largest of both ideal widths, the four actual widths of both jaws,
            // and 1; the floor of 1 keeps the division in SetBar away from zero. For example,
            // ideals of 35 and 46 with actuals up to 44 give a maxVal of 46. Lower-jaw values only
            // widen the scale, because the bars show upper-jaw widths.
            double maxVal = System.Math.Max(_result.IdealPremolarMm,
                            System.Math.Max(_result.IdealMolarMm, 1));
            maxVal = System.Math.Max(maxVal, System.Math.Max(_result.Maxillary.PremolarActual,
                                                             _result.Maxillary.MolarActual));
            maxVal = System.Math.Max(maxVal, System.Math.Max(_result.Mandibular.PremolarActual,
                                                             _result.Mandibular.MolarActual));

            // The width comes from the bar's container. A missing parent or one that is not a
            // FrameworkElement falls back to 300. A zero width means layout has not run yet, and
            // Loaded redraws later.
            var scaleW = (barPremolarExpected.Parent as System.Windows.FrameworkElement)?.ActualWidth ?? 300;
            if (scaleW <= 0) return; // لم يُرسم بعد

            SetBar(barPremolarExpected, barPremolarActual,
                   _result.IdealPremolarMm, _result.Maxillary.PremolarActual, maxVal, scaleW);
            SetBar(barMolarExpected,    barMolarActual,
                   _result.IdealMolarMm,    _result.Maxillary.MolarActual,    maxVal, scaleW);
        }

        /// <summary>
        /// Draws the ideal bar and, starting where it ends, only the excess of the actual width
        /// over the ideal, with the largest value taking 88% of the parent width. For example, with
        /// ideal 40, actual 44, maxVal 50 and width 300, the ideal bar is 211.2 wide and the actual
        /// bar starts at 211.2 and is 21.12 wide. An actual width at or below the ideal gives an
        /// actual bar of width 0.
        /// </summary>
        private static void SetBar(Border expectedBar, Border actualBar,
            double ideal, double actual, double maxVal, double parentWidth)
        {
            var idealWidth  = ideal   / maxVal * parentWidth * 0.88;
            var actualWidth = actual  / maxVal * parentWidth * 0.88;

            expectedBar.Width = System.Math.Max(idealWidth, 0);
            // The offset is at least 4, so the actual bar keeps a small indent even when the ideal
            // width is zero.
            actualBar.Margin  = new Thickness(System.Math.Max(idealWidth, 4), 0, 0, 0);
            actualBar.Width   = System.Math.Max(actualWidth - idealWidth, 0);
        }
    }
}
