/*
 * Builds A4 PDF reports with QuestPDF for four analyses: Pont's index, space analysis, Bolton
 * analysis and a general cephalometric report, and can save or silently print the general one.
 * Each public generator sets the same page size, margin and default font, and the same header and
 * footer, and passes its own content composer; only the body differs. The specialized reports copy
 * their clinic, patient and date into a temporary CephReportData because the shared header and
 * demographics blocks take that type. Headings switch to Arabic when the configured language is
 * Arabic, and to English for any other value. A static flag applies QuestPDF settings once, in the
 * first constructor call.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using PdfImage = QuestPDF.Infrastructure.Image;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using TorriBex.Models;

namespace TorriBex.Services
{
    /// <summary>
    /// Generates professional A4 PDF reports for cephalometric analysis using QuestPDF.
    /// Supports clinic branding, Arabic/English, silent printing.
    /// </summary>
    public class CephPrintManager
    {
        /// <summary>
        /// Converts millimetres from the configuration into QuestPDF points, since 72 / 25.4 ≈
        /// 2.83465; for example, a 15 mm margin becomes about 42.5 pt.
        /// </summary>
        private static readonly float Mm = 2.83465f; // mm ↔ point conversion (72 pt per inch, 25.4 mm per inch)

        /// <summary>
        /// Shared by every instance; once the first constructor sets it, later constructors skip
        /// the QuestPDF settings.
        /// </summary>
        private static bool _licenseSet;

        /// <summary>
        /// Every generator is an instance method, so the QuestPDF settings below are in place
        /// before any document is built.
        /// </summary>
        public CephPrintManager()
        {
            // Set once for the entire app domain
            if (!_licenseSet)
            {
                // QuestPDF needs a license type configured before it generates a document, so this
                // is set before any Generate call can run.
                QuestPDF.Settings.License = LicenseType.Community;
                // With system fonts enabled, the family named in CephPrintConfig.FontFamily is
                // resolved from the fonts installed on the machine.
                QuestPDF.Settings.UseSystemFonts = true; // the reports ask for installed fonts (Arial)
                _licenseSet = true;
            }
        }

        // ================================================================
        //  PONT'S INDEX REPORT
        // ================================================================
        public byte[] GeneratePontsPdf(PontsReportData data, CephPrintConfig config)
        {
            // Builds the whole document in memory and returns the PDF bytes, with nothing written
            // to disk; the single page definition flows onto further pages when the content is
            // longer than one page.
            return Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    // MarginMm is converted to points; the same margin applies to all four sides.
                    page.Margin(config.MarginMm * Mm);
                    page.DefaultTextStyle(x => x.FontFamily(config.FontFamily).FontSize(10));

                    // ComposeHeader reads only Clinic, Patient and ReportDate, so only those are
                    // copied; Clinic must not be null, because the header reads its logo path and
                    // name directly.
                    page.Header().Element(h => ComposeHeader(h, new CephReportData
                    {
                        Clinic = data.Clinic,
                        Patient = data.Patient,
                        ReportDate = data.ReportDate
                    }, config));

                    // The body comes from ComposePontsContent, which reads data.Result and
                    // data.Patient.
                    page.Content().Element(c => ComposePontsContent(c, data, config));

                    // The footer depends only on the configuration: page numbers and the optional
                    // confidentiality note.
                    page.Footer().Element(f => ComposeFooter(f, config));
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Composes the main body content of the Pont's Index A4 report.
        /// </summary>
        private void ComposePontsContent(IContainer container, PontsReportData data, CephPrintConfig cfg)
        {
            // Only ReportLanguage.Arabic selects Arabic; any other value falls through to the
            // English strings.
            bool isAr = cfg.Language == ReportLanguage.Arabic;
            // Every figure in this report, including incisor widths, SI, the comparison rows and
            // the expansion flags, is read from this precomputed result, and none is calculated
            // here.
            var r = data.Result;

            container.Column(col =>
            {
                // ── Title block ───────────────────────────────────────────────
                col.Item().PaddingBottom(10).Column(tcol =>
                {
                    // The title and subtitle follow the language setting, but the tooth labels and
                    // the SI line further down are always English.
                    tcol.Item().Text(isAr ? "تحليل بونت" : "Pont's Index")
                        .FontSize(20).Bold();
                    tcol.Item().Text(isAr
                        ? "توقع عرض القوس السني بناءً على القواطع العلوية"
                        : "Arch width prediction from maxillary incisor sum")
                        .FontSize(11).FontColor(Colors.Grey.Darken2);
                });

                // ── Patient demographics ──────────────────────────────────────
                col.Item().Element(e =>
                    PatientDemographics(e, new CephReportData
                    {
                        Patient = data.Patient
                    }, cfg));

                // ── Measurements table ────────────────────────────────────────
                col.Item().PaddingTop(15).Border(1).BorderColor(Colors.Grey.Lighten2)
                    .Padding(10).Column(c =>
                    {
                        // This section is framed by a bordered, padded box that also holds the
                        // results, comparison table and diagnosis.
                        c.Item().Text(isAr ? "قياسات القواطع العلوية" : "Maxillary Incisors").FontSize(12).Bold();

                        // Four equal columns hold two tooth and width pairs per row, so each row
                        // shows one right-side and one left-side incisor.
                        c.Item().PaddingTop(10).Table(t =>
                        {
                            t.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn(1);
                                cd.RelativeColumn(1);
                                cd.RelativeColumn(1);
                                cd.RelativeColumn(1);
                            });

                            // The header labels repeat because the table lays out two identical
                            // pairs of columns.
                            t.Header(h =>
                            {
                                h.Cell().Text(isAr ? "السن" : "Tooth").Bold();
                                h.Cell().Text(isAr ? "القياس" : "Width").Bold();
                                h.Cell().Text(isAr ? "السن" : "Tooth").Bold();
                                h.Cell().Text(isAr ? "القياس" : "Width").Bold();
                            });

                            // Left pair: right-side teeth (12, 11); right pair: left-side teeth (21, 22)
                            t.Cell().Text("Right Lateral (UR2)");
                            // Cells fill left to right, four per row, so row one is UR2 then UL1
                            // and row two is UR1 then UL2; a width of 8.5 prints as "8.50 mm".
                            t.Cell().Text($"{r.Incisors.Tooth12:F2} mm");

                            t.Cell().Text("Left Central (UL1)");
                            t.Cell().Text($"{r.Incisors.Tooth21:F2} mm");

                            t.Cell().Text("Right Central (UR1)");
                            t.Cell().Text($"{r.Incisors.Tooth11:F2} mm");

                            t.Cell().Text("Left Lateral (UL2)");
                            t.Cell().Text($"{r.Incisors.Tooth22:F2} mm");
                        });

                        c.Item().PaddingTop(15).Text(isAr ? "النتائج والمعادلات" : "Results & Formulas").FontSize(12).Bold();
                        // SI is printed from the result as given; the two formula lines that
                        // follow are only labels and compute nothing here.
                        c.Item().PaddingTop(5).Text($"Sum of Incisors (SI): {r.SumIncisors:F2} mm");
                        // As a worked figure for the printed formulas, SI = 32.00 mm gives an
                        // ideal premolar width of 40.00 mm and an ideal molar width of 50.00 mm.
                        c.Item().Text("Ideal Premolar Width = (SI × 100) / 80").FontSize(9).FontColor(Colors.Grey.Darken2);
                        c.Item().Text("Ideal Molar Width = (SI × 100) / 64").FontSize(9).FontColor(Colors.Grey.Darken2);

                        // ── Comparison Table ──────────────────────────────────────────
                        c.Item().PaddingTop(10).Table(t =>
                        {
                            // These four equal columns hold region, actual, ideal and difference
                            // for each comparison row.
                            t.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn(1);
                                cd.RelativeColumn(1);
                                cd.RelativeColumn(1);
                                cd.RelativeColumn(1);
                            });

                            // The column headings are localized, but the region text in each row
                            // comes straight from JawRegionDisplay.
                            t.Header(h =>
                            {
                                h.Cell().Text(isAr ? "المنطقة" : "Region").Bold();
                                h.Cell().Text(isAr ? "الفعلي" : "Actual").Bold();
                                h.Cell().Text(isAr ? "المثالي" : "Ideal").Bold();
                                h.Cell().Text(isAr ? "الفرق" : "Diff").Bold();
                            });

                            // Each row adds exactly four cells, which completes one table row; an
                            // empty Rows list leaves only the header.
                            foreach (var row in r.Rows)
                            {
                                t.Cell().Text(row.JawRegionDisplay);
                                t.Cell().Text($"{row.ActualMm:F2} mm");
                                // When a row has no ideal value, both the ideal and the difference
                                // cells show "-" instead of a number.
                                t.Cell().Text(row.HasIdeal ? $"{row.IdealMm:F2} mm" : "-");
                                // The colour follows the sign of DiscrepancyMm even when "-" is
                                // shown: negative values are red, and zero or positive values are
                                // blue.
                                t.Cell().Text(row.HasIdeal ? $"{row.DiscrepancyMm:F2} mm" : "-")
                                    .FontColor(row.DiscrepancyMm < 0 ? Colors.Red.Darken1 : Colors.Blue.Darken1);
                            }
                        });

                        // ── Diagnosis block ───────────────────────────────────────────
                        c.Item().PaddingTop(10).Column(diag =>
                        {
                            // The two expansion flags are checked independently, so zero, one or
                            // both notes can appear; with neither flag set, this column is empty.
                            if (r.RequiresMaxillaryExpansion)
                            {
                                diag.Item().Text(isAr ? "★ يحتاج الفك العلوي إلى توسعة" : "★ Maxillary expansion indicated")
                                    .Bold().FontColor(Colors.Red.Darken1);
                            }
                            if (r.RequiresMandibularExpansion)
                            {
                                diag.Item().Text(isAr ? "★ يحتاج الفك السفلي إلى توسعة" : "★ Mandibular expansion indicated")
                                    .Bold().FontColor(Colors.Red.Darken1);
                            }
                        });
                    });
            });
        }

        // ================================================================
        //  SPACE ANALYSIS REPORT
        // ================================================================
        public byte[] GenerateSpacePdf(SpaceReportData data, CephPrintConfig config)
        {
            // Same page setup, header and footer as the Pont's report; only the body composer
            // differs.
            return Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(config.MarginMm * Mm);
                    page.DefaultTextStyle(x => x.FontFamily(config.FontFamily).FontSize(10));

                    // Only clinic, patient and date are copied into the header data, exactly as in
                    // the other specialized reports.
                    page.Header().Element(h => ComposeHeader(h, new CephReportData
                    {
                        Clinic = data.Clinic,
                        Patient = data.Patient,
                        ReportDate = data.ReportDate
                    }, config));

                    page.Content().Element(c => ComposeSpaceContent(c, data, config));

                    page.Footer().Element(f => ComposeFooter(f, config));
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Composes the main body content of the Space Analysis A4 report.
        /// </summary>
        private void ComposeSpaceContent(IContainer container, SpaceReportData data, CephPrintConfig cfg)
        {
            // Only the Arabic setting switches the headings; the tooth names in the tables are
            // always English.
            bool isAr = cfg.Language == ReportLanguage.Arabic;
            // Both arch panels read their widths, totals and discrepancy from this result, and
            // nothing is recalculated here.
            var r = data.Result;

            container.Column(col =>
            {
                col.Item().PaddingBottom(10).Column(tcol =>
                {
                    tcol.Item().Text(isAr ? "تحليل المساحات" : "Space Analysis")
                        .FontSize(20).Bold();
                    tcol.Item().Text(isAr ? "مقارنة المساحة المتوفرة مع المساحة المطلوبة" : "Comparison of Available vs Required Space")
                        .FontSize(11).FontColor(Colors.Grey.Darken2);
                });

                col.Item().Element(e =>
                    PatientDemographics(e, new CephReportData
                    {
                        Patient = data.Patient
                    }, cfg));

                // Two equal relative items place the maxillary and mandibular panels side by side;
                // padding of 5 on the inner edges gives a 10 pt gap between them.
                col.Item().PaddingTop(15).Row(row =>
                {
                    // Maxillary Arch
                    row.RelativeItem(1).PaddingRight(5).Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(c =>
                    {
                        // The Arabic heading keeps the English term in parentheses.
                        c.Item().Text(isAr ? "الفك العلوي (Maxillary)" : "Maxillary Arch").FontSize(12).Bold();

                        // Three equal columns hold the tooth name and the right and left widths.
                        c.Item().PaddingTop(10).Table(t =>
                        {
                            t.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn(1);
                                cd.RelativeColumn(1);
                                cd.RelativeColumn(1);
                            });

                            t.Header(h =>
                            {
                                h.Cell().Text(isAr ? "السن" : "Tooth").Bold();
                                h.Cell().Text(isAr ? "اليمين" : "Right (UR)").Bold();
                                h.Cell().Text(isAr ? "اليسار" : "Left (UL)").Bold();
                            });

                            // The five names line up with offsets 0 to 4 of the loop, which read
                            // array positions 1 to 5.
                            var names = new[] { "Central (1)", "Lateral (2)", "Canine (3)", "1st Pre (4)", "2nd Pre (5)" };
                            // The width arrays are indexed 1..5 (central to second premolar); index 0 is unused.
                            for (int i = 0; i < 5; i++)
                            {
                                t.Cell().Text(names[i]);
                                // At i = 0 this reads position 1, the central incisor, so both
                                // width arrays must hold at least six elements or the loop throws
                                // an index exception; values print with two decimals and no unit.
                                t.Cell().Text($"{r.Maxillary.RightWidthsByTooth[i + 1]:F2}");
                                t.Cell().Text($"{r.Maxillary.LeftWidthsByTooth[i + 1]:F2}");
                            }
                        });

                        // Available, required and discrepancy are printed as supplied; this method
                        // does not check that the discrepancy equals available minus required.
                        c.Item().PaddingTop(10).Text($"Available (Arch Perimeter): {r.Maxillary.AvailableMm:F2} mm");
                        c.Item().Text($"Required (Sum of Widths): {r.Maxillary.RequiredMm:F2} mm");
                        // The colour threshold here is exactly zero, while the diagnosis below
                        // uses ±0.1 mm; so −0.05 prints red here but is diagnosed Normal in grey.
                        c.Item().PaddingTop(5).Text($"Discrepancy: {r.Maxillary.DiscrepancyMm:F2} mm")
                                .Bold().FontColor(r.Maxillary.DiscrepancyMm < 0 ? Colors.Red.Darken1 : Colors.Green.Darken1);

                        // Values below −0.1 mean crowding and values above +0.1 mean spacing;
                        // anything from −0.1 to +0.1 inclusive is Normal. For example, −2.40 gives
                        // Crowding and 0.10 gives Normal.
                        var diag = r.Maxillary.DiscrepancyMm < -0.1 ? (isAr ? "الازدحام (Crowding)" : "Crowding") :
                                   r.Maxillary.DiscrepancyMm > 0.1 ? (isAr ? "مسافات (Spacing)" : "Spacing") :
                                   (isAr ? "طبيعي (Normal)" : "Normal");

                        // The colour repeats the three-way test above, so crowding is red, spacing
                        // green and normal grey.
                        c.Item().Text($"Diagnosis: {diag}")
                            .Bold().FontColor(r.Maxillary.DiscrepancyMm < -0.1 ? Colors.Red.Darken1 :
                                              r.Maxillary.DiscrepancyMm > 0.1 ? Colors.Green.Darken1 : Colors.Grey.Darken2);
                    });

                    // Mandibular Arch
                    row.RelativeItem(1).PaddingLeft(5).Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(c =>
                    {
                        // The mandibular panel mirrors the maxillary one line for line, reading
                        // r.Mandibular instead.
                        c.Item().Text(isAr ? "الفك السفلي (Mandibular)" : "Mandibular Arch").FontSize(12).Bold();

                        c.Item().PaddingTop(10).Table(t =>
                        {
                            t.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn(1);
                                cd.RelativeColumn(1);
                                cd.RelativeColumn(1);
                            });

                            t.Header(h =>
                            {
                                h.Cell().Text(isAr ? "السن" : "Tooth").Bold();
                                h.Cell().Text(isAr ? "اليمين" : "Right (LR)").Bold();
                                h.Cell().Text(isAr ? "اليسار" : "Left (LL)").Bold();
                            });

                            // The same five names are used; the widths again come from positions 1
                            // to 5.
                            var names = new[] { "Central (1)", "Lateral (2)", "Canine (3)", "1st Pre (4)", "2nd Pre (5)" };
                            for (int i = 0; i < 5; i++)
                            {
                                t.Cell().Text(names[i]);
                                // Like the maxillary arrays, these need at least six elements
                                // because position i + 1 reaches 5.
                                t.Cell().Text($"{r.Mandibular.RightWidthsByTooth[i + 1]:F2}");
                                t.Cell().Text($"{r.Mandibular.LeftWidthsByTooth[i + 1]:F2}");
                            }
                        });

                        // Printed as supplied, with two decimals.
                        c.Item().PaddingTop(10).Text($"Available (Arch Perimeter): {r.Mandibular.AvailableMm:F2} mm");
                        c.Item().Text($"Required (Sum of Widths): {r.Mandibular.RequiredMm:F2} mm");
                        // Zero-threshold colouring, as in the maxillary panel.
                        c.Item().PaddingTop(5).Text($"Discrepancy: {r.Mandibular.DiscrepancyMm:F2} mm")
                                .Bold().FontColor(r.Mandibular.DiscrepancyMm < 0 ? Colors.Red.Darken1 : Colors.Green.Darken1);

                        // Same ±0.1 mm tolerance band as the maxillary diagnosis.
                        var diag = r.Mandibular.DiscrepancyMm < -0.1 ? (isAr ? "الازدحام (Crowding)" : "Crowding") :
                                   r.Mandibular.DiscrepancyMm > 0.1 ? (isAr ? "مسافات (Spacing)" : "Spacing") :
                                   (isAr ? "طبيعي (Normal)" : "Normal");

                        // The colour follows the same three cases as the diagnosis text.
                        c.Item().Text($"Diagnosis: {diag}")
                            .Bold().FontColor(r.Mandibular.DiscrepancyMm < -0.1 ? Colors.Red.Darken1 :
                                              r.Mandibular.DiscrepancyMm > 0.1 ? Colors.Green.Darken1 : Colors.Grey.Darken2);
                    });
                });
            });
        }

        // ================================================================
        //  BOLTON ANALYSIS REPORT
        // ================================================================
        public byte[] GenerateBoltonPdf(BoltonReportData data, CephPrintConfig config)
        {
            // Same page setup, header and footer as the other reports; the body is
            // ComposeBoltonContent.
            return Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(config.MarginMm * Mm);
                    page.DefaultTextStyle(x => x.FontFamily(config.FontFamily).FontSize(10));

                    // The header again receives only the clinic, patient and date.
                    page.Header().Element(h => ComposeHeader(h, new CephReportData
                    {
                        Clinic = data.Clinic,
                        Patient = data.Patient,
                        ReportDate = data.ReportDate
                    }, config));

                    // All Bolton figures come precomputed in BoltonReportData, and this report
                    // only lays them out.
                    page.Content().Element(c => ComposeBoltonContent(c, data, config));

                    page.Footer().Element(f => ComposeFooter(f, config));
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Composes the main body content of the Bolton Analysis A4 report.
        /// </summary>
        private void ComposeBoltonContent(IContainer container, BoltonReportData data, CephPrintConfig cfg)
        {
            // This flag only switches the title strings here; each sub-block computes its own flag
            // the same way.
            bool isAr = cfg.Language == ReportLanguage.Arabic;

            // The body stacks demographics, raw data, ratios and interpretation in that fixed
            // order, separated by 15 pt.
            container.Column(col =>
            {
                col.Item().PaddingBottom(10).Column(tcol =>
                {
                    tcol.Item().Text(isAr ? "تحليل بولتون" : "Bolton Analysis")
                        .FontSize(20).Bold();
                    tcol.Item().Text(isAr ? "تحليل بولتون — قياس التناسب بين حجم أسنان الفكين" : "Bolton Analysis — interarch tooth-size ratio measurement")
                        .FontSize(11).FontColor(Colors.Grey.Darken2);
                });

                // The demographics block reads only Patient, so only that is copied.
                col.Item().Element(e =>
                    PatientDemographics(e, new CephReportData
                    {
                        Patient = data.Patient
                    }, cfg));

                // The raw table sums left and right widths for each tooth number from the Widths
                // dictionary.
                col.Item().PaddingTop(15).Element(e =>
                    BoltonRawDataTable(e, data, cfg));

                // The two ratios are shown next to fixed normal ranges.
                col.Item().PaddingTop(15).Element(e =>
                    BoltonResults(e, data, cfg));

                // The interpretation texts are printed exactly as supplied in the data.
                col.Item().PaddingTop(15).Element(e =>
                    BoltonInterpretation(e, data, cfg));
            });
        }

        /// <summary>
        /// Returns 0.0 for a key that is absent, so a tooth with no measurement adds nothing to its
        /// row sum instead of throwing; a null dictionary would still throw.
        /// </summary>
        private double SafeGet(Dictionary<string, double> dict, string key)
        {
            // TryGetValue does only one lookup and leaves val at its default when the key is
            // missing.
            return dict.TryGetValue(key, out var val) ? val : 0.0;
        }

        /// <summary>
        /// Builds a table with one row per tooth number 1 to 6, giving the combined left and right
        /// width in each jaw, followed by two total rows.
        /// </summary>
        private void BoltonRawDataTable(IContainer container, BoltonReportData data, CephPrintConfig cfg)
        {
            bool isAr = cfg.Language == ReportLanguage.Arabic;

            container.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(col =>
            {
                col.Item().Text(isAr ? "البيانات الأولية - العرض الإنسي-الوحشي (ملم)" : "Raw Data - MD Widths (mm)").FontSize(12).Bold();

                col.Item().PaddingTop(8).Table(table =>
                {
                    // The tooth column takes one fifth of the width and each jaw column two
                    // fifths.
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(1); // Tooth
                        c.RelativeColumn(2); // Mandibular
                        c.RelativeColumn(2); // Maxillary
                    });

                    table.Header(h =>
                    {
                        // Header cells are centred, with a bottom rule and 5 pt of padding beneath
                        // the text.
                        h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).PaddingBottom(5).AlignCenter().Text(isAr ? "السن" : "Tooth").Bold();
                        h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).PaddingBottom(5).AlignCenter().Text(isAr ? "الفك السفلي (ملم)" : "Mandibular (mm)").Bold();
                        h.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten2).PaddingBottom(5).AlignCenter().Text(isAr ? "الفك العلوي (ملم)" : "Maxillary (mm)").Bold();
                    });

                    // Keys in Widths are a tooth number followed by a quadrant code, for example
                    // "3LR" or "3UL", and are built by string concatenation below.
                    string[] teeth = { "1", "2", "3", "4", "5", "6" };
                    // This runs six times, once for each tooth number from central incisor to
                    // first molar position, matching the six entries above.
                    for (int i = 0; i < 6; i++)
                    {
                        string tId = teeth[i];
                        // Example: "1LR" = 5.40 and "1LL" = 5.50 give a mandibular cell of 10.90;
                        // if one side is missing, only the other side's width is shown.
                        double mandSum = SafeGet(data.Widths, tId + "LR") + SafeGet(data.Widths, tId + "LL");
                        // The upper jaw uses the UR and UL quadrant codes in the same way.
                        double maxSum = SafeGet(data.Widths, tId + "UR") + SafeGet(data.Widths, tId + "UL");

                        // Each row fills exactly three cells: tooth number, mandibular sum and
                        // maxillary sum.
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4).AlignCenter().Text(tId);
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4).AlignCenter().Text(mandSum.ToString("F2"));
                        table.Cell().BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4).AlignCenter().Text(maxSum.ToString("F2"));
                    }

                    // Totals row
                    table.Cell().PaddingVertical(4).AlignCenter().Text("Sum 3-3").Bold();
                    // The totals come from the Mand33 and Max33 fields, not from adding the rows
                    // above, so they show whatever values the caller computed.
                    table.Cell().PaddingVertical(4).AlignCenter().Text(data.Mand33.ToString("F2")).Bold();
                    table.Cell().PaddingVertical(4).AlignCenter().Text(data.Max33.ToString("F2")).Bold();

                    // The total labels are always English, whatever the language setting.
                    table.Cell().PaddingVertical(4).AlignCenter().Text("Sum 6-6").Bold();
                    // The 6-6 totals also come from the data fields and are not recomputed from
                    // the rows.
                    table.Cell().PaddingVertical(4).AlignCenter().Text(data.Mand66.ToString("F2")).Bold();
                    table.Cell().PaddingVertical(4).AlignCenter().Text(data.Max66.ToString("F2")).Bold();
                });
            });
        }

        /// <summary>
        /// Shows the anterior and overall ratios side by side in two equal boxes, each with its
        /// formula label and fixed normal range.
        /// </summary>
        private void BoltonResults(IContainer container, BoltonReportData data, CephPrintConfig cfg)
        {
            bool isAr = cfg.Language == ReportLanguage.Arabic;

            container.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(col =>
            {
                col.Item().Text(isAr ? "المعادلات والنتائج" : "Equations and Results").FontSize(12).Bold();

                col.Item().PaddingTop(8).Row(row =>
                {
                    row.RelativeItem().PaddingRight(5).Border(1).BorderColor(Colors.Grey.Lighten3).Padding(10).Column(c =>
                    {
                        // The ratio box titles are English only; only the section heading follows
                        // the language.
                        c.Item().AlignCenter().Text("Anterior Ratio").Bold();
                        c.Item().AlignCenter().Text("Σ Mandibular 3 → 3 / Σ Maxillary 3 → 3 * 100").FontSize(8).FontColor(Colors.Grey.Darken1);
                        // The value is printed with two decimals and a percent sign, so 77.2
                        // becomes "77.20%"; the colour stays blue whether or not the value lies in
                        // the normal range.
                        c.Item().PaddingTop(10).AlignCenter().Text($"{data.AnteriorRatio:F2}%").FontSize(18).Bold().FontColor(Colors.Blue.Darken2);
                        // The printed range is fixed text: 77.2 ± 1.65 gives 75.55 to 78.85.
                        c.Item().AlignCenter().Text("Normal Range: 77.2% ± 1.65 (75.55% - 78.85%)").FontSize(8);
                    });

                    row.RelativeItem().PaddingLeft(5).Border(1).BorderColor(Colors.Grey.Lighten3).Padding(10).Column(c =>
                    {
                        c.Item().AlignCenter().Text("Overall Ratio").Bold();
                        c.Item().AlignCenter().Text("Σ Mandibular 6 → 6 / Σ Maxillary 6 → 6 * 100").FontSize(8).FontColor(Colors.Grey.Darken1);
                        // The overall ratio is formatted the same way as the anterior one.
                        c.Item().PaddingTop(10).AlignCenter().Text($"{data.OverallRatio:F2}%").FontSize(18).Bold().FontColor(Colors.Blue.Darken2);
                        // The printed range is fixed text: 91.3 ± 1.91 gives 89.39 to 93.21.
                        c.Item().AlignCenter().Text("Normal Range: 91.3% ± 1.91 (89.39% - 93.21%)").FontSize(8);
                    });
                });
            });
        }

        /// <summary>
        /// Lays out the interpretation texts carried in the data; only the two headings depend on
        /// the language.
        /// </summary>
        private void BoltonInterpretation(IContainer container, BoltonReportData data, CephPrintConfig cfg)
        {
            bool isAr = cfg.Language == ReportLanguage.Arabic;

            container.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(col =>
            {
                col.Item().Text(isAr ? "التفسير السريري" : "Clinical Interpretation").FontSize(12).Bold();
                // The two interpretation lines and the significance line are printed verbatim,
                // with no fallback for empty values.
                col.Item().PaddingTop(5).Text(data.ClinicalInterpretationText1);
                col.Item().PaddingTop(2).Text(data.ClinicalInterpretationText2);
                col.Item().PaddingTop(8).Text(data.ClinicalSignificance).Bold();

                // The educational note sits in a green-tinted, bordered box beneath the
                // interpretation.
                col.Item().PaddingTop(10).Background(Colors.Green.Lighten5).Border(1).BorderColor(Colors.Green.Lighten2).Padding(10).Column(c =>
                {
                    c.Item().Text(isAr ? "ملاحظة تعليمية" : "Educational Note").FontSize(11).Bold().FontColor(Colors.Green.Darken3);
                    c.Item().Text(data.EducationalNote).FontColor(Colors.Green.Darken4);
                });
            });
        }

        // ──────────────────────────────────────────────
        //  PDF COMPOSITION
        // ──────────────────────────────────────────────

        /// <summary>
        /// Generates a styled, bilingual PDF cephalometric report.
        /// </summary>
        public byte[] GeneratePdf(CephReportData data, CephPrintConfig config)
        {
            // This generator produces the general report; SaveToPdf and SilentPrint both go
            // through it.
            return Document.Create(doc =>
            {
                doc.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(config.MarginMm * Mm);
                    // The default style sets the font family and a 10 pt size for all text on the
                    // page; individual calls override the size.
                    page.DefaultTextStyle(x => x.FontFamily(config.FontFamily).FontSize(10));

                    // Unlike the specialized reports, the caller's CephReportData goes to the
                    // header unchanged.
                    page.Header().Element(h => ComposeHeader(h, data, config));
                    page.Content().Element(c => ComposeContent(c, data, config));
                    page.Footer().Element(f => ComposeFooter(f, config));
                });
            }).GeneratePdf();
        }

        /// <summary>
        /// Lays out a row with a fixed logo box on the left and the clinic name, report title and
        /// optional date filling the rest.
        /// </summary>
        private void ComposeHeader(IContainer container, CephReportData data, CephPrintConfig cfg)
        {
            container.Row(row =>
            {
                // Clinic logo (left)
                row.AutoItem().Element(c =>
                {
                    // The 48 × 48 pt box, about 17 mm square, keeps the header height the same
                    // whether a logo, a placeholder or a failed load ends up in it.
                    var frame = c.Width(48).Height(48);
                    // A blank path or a file that does not exist goes straight to the placeholder,
                    // without attempting to load an image.
                    if (!string.IsNullOrWhiteSpace(data.Clinic.ClinicLogoPath)
                        && File.Exists(data.Clinic.ClinicLogoPath))
                    {
                        // If loading the logo throws, the message goes to debug output and a
                        // placeholder is drawn instead, so a bad image file does not stop the
                        // report.
                        try { frame.Image(data.Clinic.ClinicLogoPath).FitArea(); }
                        catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[CephPrintManager] Load logo: {ex.Message}"); frame.Placeholder("R"); }
                    }
                    else
                    {
                        frame.Placeholder("R");
                    }
                });

                // Clinic name + report title (right)
                row.RelativeItem().PaddingLeft(8).Column(col =>
                {
                    // A blank clinic name is replaced by a fixed product title.
                    string clinicName = string.IsNullOrWhiteSpace(data.Clinic.ClinicName)
                        ? "Elvavo Cephalometric Analysis"
                        : data.Clinic.ClinicName;
                    // A blank configured title falls back to a language-specific default; a
                    // non-blank title is used as given in either language.
                    string reportTitle = string.IsNullOrWhiteSpace(cfg.ReportTitle)
                        ? (cfg.Language == ReportLanguage.Arabic ? "تقرير التحليل التقويمي النهائي" : "Final Cephalometric Report")
                        : cfg.ReportTitle;

                    col.Item().Text(clinicName).Bold().FontSize(14);
                    col.Item().Text(reportTitle).FontSize(11).FontColor(Colors.Grey.Darken2);
                    // The date line is left out completely when ReportDate is blank.
                    if (!string.IsNullOrWhiteSpace(data.ReportDate))
                    {
                        col.Item().Text(data.ReportDate).FontSize(9).FontColor(Colors.Grey.Darken1);
                    }
                });
            });
        }

        /// <summary>
        /// Writes centred text such as "Page 2 / 3", followed by the confidentiality note when the
        /// configuration asks for it.
        /// </summary>
        private void ComposeFooter(IContainer container, CephPrintConfig cfg)
        {
            container.AlignCenter().Text(text =>
            {
                string label = cfg.Language == ReportLanguage.Arabic ? "صفحة" : "Page";
                // QuestPDF fills in the current page number and the total page count at render
                // time, so the footer stays correct however many pages the content takes.
                text.CurrentPageNumber().Format(n => $"{label} {n}");
                text.Span(" / ");
                text.TotalPages();
                if (cfg.ShowConfidentialFooter)
                {
                    // Four spaces separate the page count from the confidentiality note on the
                    // same line.
                    text.Span("    ");
                    text.Span(cfg.Language == ReportLanguage.Arabic
                        ? "سرية — مخصص للاستخدام الطبي فقط"
                        : "Confidential — For Medical Use Only");
                }
            });
        }

        /// <summary>
        /// Stacks the six sections of the general report in a fixed order with 8 pt between them;
        /// sections with blank text still appear, showing a dash.
        /// </summary>
        private void ComposeContent(IContainer container, CephReportData data, CephPrintConfig cfg)
        {
            container.Column(col =>
            {
                // ── Patient demographics ──────────────────────────────────
                col.Item().Element(e => PatientDemographics(e, data, cfg));

                // ── Measurements table ───────────────────────────────────
                col.Item().PaddingTop(8).Element(e => MeasurementsTable(e, data, cfg));

                // ── Clinical summary ──────────────────────────────────────
                col.Item().PaddingTop(8).Element(e => ClinicalSummaryBlock(e, data, cfg));

                // ── Treatment plan ────────────────────────────────────────
                col.Item().PaddingTop(8).Element(e => TreatmentPlanBlock(e, data, cfg));

                // ── Physician notes ───────────────────────────────────────
                col.Item().PaddingTop(8).Element(e => PhysicianNotesBlock(e, data, cfg));

                // ── Signature + Stamp ─────────────────────────────────────
                col.Item().PaddingTop(8).Element(e => SignatureBlock(e, data, cfg));
            });
        }

        // ──────────────────────────────────────────────
        //  SECTION BLOCKS
        // ──────────────────────────────────────────────

        private void PatientDemographics(IContainer container, CephReportData data, CephPrintConfig cfg)
        {
            // Only data.Patient is read, which is why the specialized reports can pass a
            // CephReportData holding just the patient; a null Patient would throw.
            container.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10).Column(col =>
            {
                col.Item().Text(t =>
                {
                    // Only this title is localized; the field labels below are always English.
                    string title = cfg.Language == ReportLanguage.Arabic ? "بيانات المريض" : "Patient Demographics";
                    t.Span(title).FontSize(12).Bold();
                });

                // Each row holds two equal-width fields, apart from the last row, where the phone
                // number takes the whole width.
                col.Item().PaddingTop(6).Row(row =>
                {
                    // DemogField replaces any blank value with a dash, so a missing name or ID
                    // still leaves the layout intact.
                    row.RelativeItem().Element(c => DemogField(c,
                        "Patient Name", data.Patient.PatientName));
                    row.RelativeItem().Element(c => DemogField(c,
                        "Patient ID", data.Patient.PatientIdNumber));
                });

                col.Item().PaddingTop(4).Row(row =>
                {
                    row.RelativeItem().Element(c => DemogField(c,
                        "Age", data.Patient.Age));
                    row.RelativeItem().Element(c => DemogField(c,
                        "Gender", data.Patient.Gender));
                });

                col.Item().PaddingTop(4).Row(row =>
                {
                    row.RelativeItem().Element(c => DemogField(c,
                        "Phone", string.IsNullOrWhiteSpace(data.Patient.PhoneNumber) ? "—" : data.Patient.PhoneNumber));
                });
            });
        }

        /// <summary>
        /// Draws a small grey label above a bold value; a null, empty or whitespace-only value is
        /// shown as an em dash.
        /// </summary>
        private void DemogField(IContainer container, string label, string value)
        {
            container.Column(col =>
            {
                col.Item().Text(label).FontSize(8).FontColor(Colors.Grey.Darken1);
                col.Item().Text(string.IsNullOrWhiteSpace(value) ? "—" : value).FontSize(10).Bold();
            });
        }

        /// <summary>
        /// Lists each measurement in a four-column table with alternating row shading; an empty
        /// list leaves only the header row.
        /// </summary>
        private void MeasurementsTable(IContainer container, CephReportData data, CephPrintConfig cfg)
        {
            string title = cfg.Language == ReportLanguage.Arabic ? "القياسات التقويمية" : "Cephalometric Measurements";

            container.Column(col =>
            {
                col.Item().Text(title).FontSize(12).Bold();
                col.Item().PaddingTop(4).Table(table =>
                {
                    // The 2:1:1:1 ratio gives the name column 40% of the width and each other
                    // column 20%.
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(2);  // Name
                        c.RelativeColumn(1);  // Value
                        c.RelativeColumn(1);  // Normal
                        c.RelativeColumn(1);  // Unit
                    });

                    table.Header(header =>
                    {
                        // The header labels are English whatever the language setting; only the
                        // section title above is localized.
                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text("Measurement").FontSize(9).Bold();
                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text("Value").FontSize(9).Bold().AlignCenter();
                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text("Normal").FontSize(9).Bold().AlignCenter();
                        header.Cell().Background(Colors.Grey.Lighten3).Padding(5).Text("Unit").FontSize(9).Bold().AlignCenter();
                    });

                    // This counter tracks the row index only to choose the shading colour.
                    int r = 0;
                    foreach (var m in data.Measurements)
                    {
                        // Even rows (0, 2, …) are white and odd rows are light grey, so the first
                        // data row is always white.
                        string bgColor = (r % 2 == 0) ? Colors.White : Colors.Grey.Lighten5;
                        table.Cell().Background(bgColor).Padding(4).Text(m.Name).FontSize(9);
                        // ValueDisplay is printed as supplied, so any rounding or formatting is
                        // left to the measurement object.
                        table.Cell().Background(bgColor).Padding(4).Text(m.ValueDisplay).FontSize(9).AlignCenter();
                        table.Cell().Background(bgColor).Padding(4).Text(m.Normal).FontSize(9).AlignCenter();
                        table.Cell().Background(bgColor).Padding(4).Text(m.Unit).FontSize(9).AlignCenter();
                        r++;
                    }
                });
            });
        }

        /// <summary>
        /// Prints the summary in a shaded, bordered box, or a dash when it is blank.
        /// </summary>
        private void ClinicalSummaryBlock(IContainer container, CephReportData data, CephPrintConfig cfg)
        {
            string title = cfg.Language == ReportLanguage.Arabic ? "الملخص السريري والتشخيص" : "Clinical Summary & Diagnosis";
            container.Column(col =>
            {
                col.Item().Text(title).FontSize(12).Bold();
                col.Item().PaddingTop(4).Border(1).BorderColor(Colors.Grey.Lighten2)
                    .Padding(10).Background(Colors.Grey.Lighten5)
                    .Text(string.IsNullOrWhiteSpace(data.ClinicalSummary) ? "—" : data.ClinicalSummary)
                    .FontSize(10);
            });
        }

        /// <summary>
        /// Composes the treatment plan section.
        /// </summary>
        private void TreatmentPlanBlock(IContainer container, CephReportData data, CephPrintConfig cfg)
        {
            // The plan is always printed, with a dash when blank; the duration line is added only
            // when ExpectedDuration has text.
            string title = cfg.Language == ReportLanguage.Arabic ? "خطة العلاج والمدة المتوقعة" : "Treatment Plan & Expected Duration";
            container.Column(col =>
            {
                col.Item().Text(title).FontSize(12).Bold();
                col.Item().PaddingTop(4).Border(1).BorderColor(Colors.Grey.Lighten2)
                    .Padding(10).Background(Colors.Grey.Lighten5).Column(inner =>
                    {
                        inner.Item().Text(string.IsNullOrWhiteSpace(data.TreatmentPlan) ? "—" : data.TreatmentPlan)
                            .FontSize(10);
                        // A blank duration leaves out both the label and the value, not just the
                        // value.
                        if (!string.IsNullOrWhiteSpace(data.ExpectedDuration))
                        {
                            inner.Item().PaddingTop(4).Text(t =>
                            {
                                // The label and the value are separate spans in one text line, so
                                // only the label is bold.
                                string lbl = cfg.Language == ReportLanguage.Arabic ? "المدة المتوقعة: " : "Expected Duration: ";
                                t.Span(lbl).Bold().FontSize(10);
                                t.Span(data.ExpectedDuration).FontSize(10);
                            });
                        }
                    });
            });
        }

        /// <summary>
        /// Composes the physician notes section.
        /// </summary>
        private void PhysicianNotesBlock(IContainer container, CephReportData data, CephPrintConfig cfg)
        {
            // Prints the notes in a bordered box without the shading used by the summary and plan
            // boxes, with a dash when blank.
            string title = cfg.Language == ReportLanguage.Arabic ? "ملاحظات الطبيب" : "Physician Notes";
            container.Column(col =>
            {
                col.Item().Text(title).FontSize(12).Bold();
                col.Item().PaddingTop(4).Border(1).BorderColor(Colors.Grey.Lighten2).Padding(10)
                    .Text(string.IsNullOrWhiteSpace(data.PhysicianNotes) ? "—" : data.PhysicianNotes)
                    .FontSize(10);
            });
        }

        /// <summary>
        /// Composes the signature and stamp section at the bottom of the PDF.
        /// </summary>
        private void SignatureBlock(IContainer container, CephReportData data, CephPrintConfig cfg)
        {
            // Both captions follow the language setting; the rest of the block has no text.
            string sigLabel = cfg.Language == ReportLanguage.Arabic ? "توقيع الطبيب" : "Physician Signature";
            string stampLabel = cfg.Language == ReportLanguage.Arabic ? "ختم العيادة" : "Clinic Stamp";

            // Two equal halves separated by a 20 pt constant item hold the signature line and the
            // stamp area.
            container.Row(row =>
            {
                // Signature block
                row.RelativeItem().Column(col =>
                {
                    // This item has no content; its 24 pt top padding plus the bottom border draws
                    // the line to sign on.
                    col.Item().PaddingTop(24).BorderBottom(1).BorderColor(Colors.Black);
                    col.Item().PaddingTop(4).Text(sigLabel).FontSize(9).FontColor(Colors.Grey.Darken1);
                });

                // A fixed 20 pt gap keeps the two lines apart at any page width.
                row.ConstantItem(20);

                // Stamp block
                row.RelativeItem().Column(col =>
                {
                    // The stamp area draws its own bottom line and centres the clinic logo above
                    // it, when a logo is available.
                    col.Item().PaddingTop(24).BorderBottom(1).BorderColor(Colors.Black).AlignCenter().Element(c =>
                    {
                        // With no logo path, or a file that is missing, the stamp area keeps only
                        // its padding and line.
                        if (!string.IsNullOrWhiteSpace(data.Clinic.ClinicLogoPath)
                            && File.Exists(data.Clinic.ClinicLogoPath))
                        {
                            try
                            {
                                // The stamp logo is smaller than the header's, at 36 pt, and a
                                // failed load simply leaves the area blank with no placeholder.
                                var frame = c.Width(36).Height(36);
                                frame.Image(data.Clinic.ClinicLogoPath).FitArea();
                            }
                            catch (Exception ex) { System.Diagnostics.Debug.WriteLine($"[CephPrintManager] Load stamp logo: {ex.Message}"); }
                        }
                    });
                    // The caption is centred under the stamp line.
                    col.Item().PaddingTop(4).Text(stampLabel).FontSize(9).FontColor(Colors.Grey.Darken1).AlignCenter();
                });
            });
        }

        // ──────────────────────────────────────────────
        //  EXPORT METHODS
        // ──────────────────────────────────────────────

        /// <summary>Saves the PDF to a file.</summary>
        public void SaveToPdf(string filePath, CephReportData data, CephPrintConfig config)
        {
            // The PDF is built fully in memory first; WriteAllBytes then creates the file or
            // overwrites an existing one.
            var bytes = GeneratePdf(data, config);
            File.WriteAllBytes(filePath, bytes);
        }

        /// <summary>
        /// Sends the PDF silently to a printer (uses the default system printer or a named printer).
        /// Writes a temporary PDF and hands it to the shell's print handler.
        /// </summary>
        public void SilentPrint(CephReportData data, CephPrintConfig config, string printerName = "")
        {
            // The GUID in "N" format is 32 hex digits without hyphens, which gives every print
            // call its own file name in the temp folder.
            string tempFile = Helpers.SecurityHelper.SecurePathCombine(
                Path.GetTempPath(),
                $"ElvavoReport_{Guid.NewGuid():N}.pdf");

            // Set once the file is handed to a handler that may not have read it yet.
            bool keepFile = false;
            try
            {
                // This writes the general report only; the specialized reports have no print path
                // here.
                SaveToPdf(tempFile, data, config);

                // Print via Windows shell: "print" verb sends to default printer silently
                // When a specific printer is needed we use "printto" verb with the printer name as argument
                var psi = new ProcessStartInfo(tempFile)
                {
                    UseShellExecute = true,
                    Verb = string.IsNullOrWhiteSpace(printerName) ? "print" : "printto"
                };

                // Any double quotes are removed before the name is wrapped in quotes, so a name
                // like My "Office" Printer is passed as "My Office Printer" and cannot end the
                // argument early.
                if (!string.IsNullOrWhiteSpace(printerName))
                {
                    // Properly quote the printer name so spaces are preserved
                    psi.Arguments = $"\"{printerName.Replace("\"", string.Empty)}\"";
                }

                // Process.Start returns null when the shell reuses an existing handler process;
                // the wait is capped at 5000 ms so a viewer that stays open cannot block the caller
                // forever. Unless the handler has exited within the wait, it may not have read the
                // file yet, so the temp file is then left for the OS to purge.
                using var proc = Process.Start(psi);
                // Wait up to 5 seconds for the print job to be accepted
                keepFile = proc == null || !proc.WaitForExit(5000);
            }
            finally
            {
                // Clean up the temporary PDF
                if (!keepFile && File.Exists(tempFile))
                {
                    // A failed delete is ignored, so cleanup never replaces an exception from the
                    // try block or turns a finished print into an error.
                    try { File.Delete(tempFile); }
                    catch { /* Temp file will be purged by OS; non-critical */ }
                }
            }
        }

        // ──────────────────────────────────────────────
        //  FACTORY: Build CephReportData from AnalysisResult list
        // ──────────────────────────────────────────────

        /// <summary>Helper to build CephReportData from the analysis ViewModel.</summary>
        public static CephReportData BuildReportData(
            Patient patient,
            ClinicSettings clinic,
            List<AnalysisResult> measurements,
            string? clinicalSummary,
            string? treatmentPlan,
            string? expectedDuration,
            string? physicianNotes,
            string? reportDate = null)
        {
            // Copies the arguments into a new CephReportData; the nullable text fields can stay
            // null, because every block that prints them replaces blank values with a dash or
            // leaves the line out.
            return new CephReportData
            {
                Patient = patient,
                Clinic = clinic,
                Measurements = measurements,
                ClinicalSummary = clinicalSummary,
                TreatmentPlan = treatmentPlan,
                ExpectedDuration = expectedDuration,
                PhysicianNotes = physicianNotes,
                ReportDate = reportDate ?? DateTime.Now.ToString("yyyy/MM/dd HH:mm")
            };
        }
    }
}
