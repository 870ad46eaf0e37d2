/*
 * Exports a report of the document's pattern parts to one of four formats chosen by file type:
 * RTF, a paged PDF, all parts on a single PDF page, or an Excel workbook. SafeRun collects visible
 * parts with Upper-semantic parts placed first. It gets the target path either from a save dialog
 * or, in scripted runs, from a typed name whose extension selects the format, then dispatches to a
 * writer method. Each writer gathers its options from an Eto dialog when interactive, or from
 * defaults and command-line options otherwise. The chosen filter index and the paged PDF options
 * are written back to Settings for the next run.
 */
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using IxdeTo.PostProcess;
using Eto.Forms;
using PdfSharp;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using static IxdeTo.PostProcess.PdfReporter;

namespace FenreRio {

    [System.Runtime.InteropServices.Guid("beb6e7d8-6f5c-4d2b-a571-a18f6bcc7828")]
    public class WriteModelReportCmd : ExceptionSafeCommand {
        /// <summary>
        /// Values start at 1 and follow the order in which the filter list is filled, so the save
        /// dialog's 1-based FilterIndex lines up with a ReportType; SafeRun's switch matches on the
        /// same numbers.
        /// </summary>
        private enum ReportType {
            RichTextFormat = 1,
            PDF = 2,
            PDFOnePage = 3,
            Excel = 4,
            All = 5
        }

        private static WriteModelReportCmd _instance;
        /// <summary>
        /// Filled on first use and kept across runs; its entries supply the save dialog's filter
        /// text.
        /// </summary>
        private static Dictionary<ReportType, string> ReportFilter = new Dictionary<ReportType, string>();

        const string PaperSizeKey = "page-size";
        const string FontNameKey = "font-name";
        const string FontSizeKey = "pdf-table-font";
        const string ExportProcKey = "pdf-export-proc";
        const string ExportPortraitKey = "pdf-export-portrait";
        const string ViewModeKey = "pdf-view-mode";
        const string PartsPerPageKey = "parts-per-page";
        /// <summary>
        /// Remembers which filter the user picked last; the save dialog reopens with it, defaulting
        /// to 1 (RTF).
        /// </summary>
        const string SelectedReportFilterKey = "selected-report-filter-index";

        // OnePage PDF options
        const string PageMarginKeyOP = "pdf-page-margin-op";
        /// <summary>
        /// Line width and page margin for the single-page PDF are stored as integers, defaulting to
        /// 1 and 30.
        /// </summary>
        const string LineWidthKeyOP = "pdf-line-width-op";
        const string LineColorKeyOP = "pdf-line-color-op";

        public WriteModelReportCmd() {
            _instance = this;
        }

        ///<summary>The only instance of the WriteModelReportCmd command.</summary>
        public static WriteModelReportCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName { get { return "J_WriteReport"; } }

        protected override string CommandContextHelpUrl { get { return Utility.DocPath + @"\Parts\partutility.html#report"; } }

        /// <summary>
        /// Builds the Windows Forms filter string by joining each description|pattern entry with
        /// '|', with no separator after the last one. For example, the first two entries give
        /// 'RichTextFormat files (*.rtf)|*.rtf|PDF document (*.pdf)|*.pdf'.
        /// </summary>
        private string CreateFilterString() {
            // The Count check keeps the static dictionary from being filled twice, which would
            // throw on the duplicate keys.
            if (ReportFilter.Count == 0) {
                ReportFilter.Add(ReportType.RichTextFormat, "RichTextFormat files (*.rtf)|*.rtf");
                ReportFilter.Add(ReportType.PDF, "PDF document (*.pdf)|*.pdf");
                ReportFilter.Add(ReportType.PDFOnePage, "All parts in one PDF page (*.pdf)|*.pdf");
                ReportFilter.Add(ReportType.Excel, "Excel Document(*.xlsx) | *.xlsx");
                ReportFilter.Add(ReportType.All, "All files (*.*)|*.*");
            }
            var retval = "";
            int item = 0;
            foreach (var key in ReportFilter.Keys) {
                item++;
                retval += ReportFilter[key].ToString();
                if (item < ReportFilter.Keys.Count) {
                    retval += "|";
                }
            }
            return retval;
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode) {
            PartManager partMan = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));

            var parts = GetSortedParts(partMan);

            // selectedReportFilter stays 0 unless a dialog choice or a known extension sets it,
            // and 0 leads to Failure in the dispatch below.
            string filename = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "AssessmentReport.rtf");
            int selectedReportFilter = 0;

            if (mode == RunMode.Interactive) {
                var dialog = new System.Windows.Forms.SaveFileDialog();
                dialog.FileName = Path.GetFileNameWithoutExtension(doc.Name);
                dialog.Filter = CreateFilterString();
                dialog.FilterIndex = Settings.GetInteger(SelectedReportFilterKey, 1);

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                    filename = dialog.FileName;
                    // FilterIndex is 1-based; choosing 'All files' gives 5, which matches no
                    // writer in the switch below and ends the run with Failure.
                    selectedReportFilter = dialog.FilterIndex;
                    Settings.SetInteger(SelectedReportFilterKey, selectedReportFilter);
                } else {
                    return Result.Cancel;    // user cancel save file dialog
                }
            } else {
                using (var gs = new GetString()) {
                    gs.SetCommandPrompt(I18n.Tr("Choose the output file for the report"));
                    gs.Get();
                    // Scripted runs take the path as typed, and its lowercased extension selects
                    // the writer.
                    filename = gs.StringResult();
                    var ext = Path.GetExtension(filename).ToLower();
                    switch (ext) {
                        case ".rtf":
                            selectedReportFilter = 1;
                            break;
                        case ".pdf":
                            selectedReportFilter = 2;
                            break;
                        // A '.pdfop' extension requests the one-page PDF; dropping the last two
                        // characters turns, for example, 'parts.pdfop' into 'parts.pdf' before
                        // writing.
                        case ".pdfop":
                            selectedReportFilter = 3;
                            filename = filename.Remove(filename.Length - 2);
                            break;
                        case ".xlsx":
                            selectedReportFilter = 4;
                            break;
                    }
                }
            }

            Result ret;
            // Case numbers match the ReportType values; an unrecognised extension or the All files
            // entry reaches the default branch.
            switch (selectedReportFilter) {
                case 1:  //RTF
                    ret = WriteRTF(doc, mode, parts, filename);
                    break;
                case 2:  //PDF
                    ret = WritePDF(doc, mode, parts, filename);
                    break;
                case 3: //PDFOnePage
                    ret = WritePDFOnePage(doc, mode, parts, filename);
                    break;
                case 4:  //XLSX
                    ret = WriteXLSX(doc, mode, parts, filename);
                    break;
                default:
                    ret = Result.Failure;
                    break;
            }
            return ret;
        }

        private Result WriteRTF(RhinoDoc doc, RunMode mode, List<PatternPart> parts, string filename) {
            // Defaults for scripted runs: 3 is passed where the dialog would otherwise supply
            // ColNumber, and the report is laid out on one page.
            var range = 3;
            var paging = RTFReportOptEtoDialog.PagingOptions.OnePage;
            var partSelect = new List<string>();
            var propSelect = new List<string>();

            if (mode == RunMode.Interactive) {
                using (var dlg = new RTFReportOptEtoDialog(doc, RTFReportWriter.InfoDict)) {
                    var res = EtoUtils.ShowModalEto(dlg);
                    if (!res) {
                        return Result.Cancel;    // user cancel
                    }
                    range = dlg.ColNumber;
                    partSelect = dlg.CheckedPartNames;
                    propSelect = dlg.CheckedInfoKeys;
                    paging = dlg.PagingOption;
                }
            } else {
                // Without a dialog, every part except Upper-semantic ones is reported, together
                // with all info keys from RTFReportWriter.InfoDict.
                foreach (var p in parts) {
                    if (p.PartSemantic != PatternPart.Semantic.Upper) {
                        partSelect.Add(p.Name);
                    }
                }
                propSelect = new List<string>(RTFReportWriter.InfoDict.Keys);
            }
            // The writer receives the part manager and the chosen part names rather than the parts
            // list itself.
            var partMan = PartManager.AcquireFromDoc(doc);
            return RTFReportWriter.Write(doc, partMan, filename, range, partSelect, propSelect, paging);
        }

        private Result WritePDF(RhinoDoc doc, RunMode runMode, List<PatternPart> parts, string filename) {
            // Options start from the stored settings, so the dialog or command line opens with the
            // last used values; ViewMode defaults to its zero value.
            var options = new PdfReportOptions();
            options.PaperSize = Settings.GetEnumValue(PaperSizeKey, PageSize.A4);
            options.FontFamilyName = Settings.GetString(FontNameKey, Eto.Drawing.SystemFonts.Default().FamilyName);
            options.FontSize = Settings.GetDouble(FontSizeKey, 12.0);
            options.ExportProcessings = Settings.GetBool(ExportProcKey, false);
            options.ExportPortrait = Settings.GetBool(ExportPortraitKey, true);
            options.ViewOpt = Settings.GetEnumValue(ViewModeKey, (ViewMode)0);
            options.PartsPerPage = Settings.GetInteger(PartsPerPageKey, 1);

            if (runMode == RunMode.Interactive) {
                using (var dlg = new PdfOptionsDialog(doc, parts, options)) {
                    var res = EtoUtils.ShowModalEto(dlg);
                    if (!res || dlg.DialogResult != DialogResult.Ok) {
                        return Result.Cancel;    // user cancel
                    }
                    // The dialog may narrow the report to the parts the user ticked, replacing the
                    // sorted list.
                    parts = dlg.SelectedParts;
                }
            } else {
                // Font size entered on the command line is limited to the range 0.5 through 120.
                OptionDouble opFontSize = new OptionDouble(12, 0.5, 120);
                OptionToggle opDetail = new OptionToggle(options.ExportProcessings, "No", "Yes");
                OptionToggle opLayout = new OptionToggle(options.ExportPortrait, "Landscape", "Portrait");
                OptionInteger opPartsPerPage = new OptionInteger(options.PartsPerPage);

                using (GetOption go = new GetOption()) {
                    go.SetCommandPrompt("PDF report configuration");
                    // Free text typed at the prompt is treated as a font family name, and pressing
                    // Enter ends the option loop.
                    go.AcceptString(true);
                    go.AcceptNothing(true);
                    int enumOptionIndex = go.AddOptionEnumList("PaperSize", PageSize.A4);
                    go.AddOptionDouble("FontSize", ref opFontSize);
                    go.AddOptionToggle("ExportProcessings", ref opDetail);
                    go.AddOptionToggle("ExportLayout", ref opLayout);
                    go.AddOptionInteger("PartsPerPage", ref opPartsPerPage);
                    // Enum list options return their option index so the loop can tell which list
                    // was clicked; the double, toggle and integer options update their own
                    // objects.
                    int enumOptionView = go.AddOptionEnumList("ZoomMode", default(ViewMode));
                    GetResult rc = go.Get();
                    // Repeats until the result is neither typed text nor an option click, for
                    // example Enter or cancel.
                    while (rc == GetResult.String || rc == GetResult.Option) {
                        if (rc == GetResult.String) {
                            var fontName = go.StringResult();
                            bool fontFound = false;
                            // The typed name must match an installed System.Drawing font family
                            // name exactly, including case; otherwise the previous font is kept
                            // and a message is printed.
                            foreach (var fam in FontFamily.Families) {
                                if (fam.Name == fontName) {
                                    fontFound = true;
                                    break;
                                }
                            }
                            if (fontFound == false) {
                                RhinoApp.WriteLine(I18n.Tr("A font with the given name was not found"));
                            } else {
                                options.FontFamilyName = fontName;
                            }
                        } else if (go.OptionIndex() == enumOptionIndex) {
                            options.PaperSize = go.GetSelectedEnumValue<PageSize>();
                        } else if (go.OptionIndex() == enumOptionView) {
                            options.ViewOpt = go.GetSelectedEnumValue<ViewMode>();
                        }
                        rc = go.Get();
                    }
                    // The option objects' values are copied into the options only after the loop
                    // has ended.
                    options.FontSize = opFontSize.CurrentValue;
                    options.ExportProcessings = opDetail.CurrentValue;
                    options.PartsPerPage = opPartsPerPage.CurrentValue;
                    options.ExportPortrait = opLayout.CurrentValue;
                    // On cancel, nothing is written to Settings and no report is generated.
                    if (rc == GetResult.Cancel) {
                        return Result.Cancel;    // user escape
                    }
                }
            }
            // All options are stored before the report is generated, so they are kept even if
            // generation fails.
            Settings.SetEnumValue(PaperSizeKey, options.PaperSize);
            Settings.SetString(FontNameKey, options.FontFamilyName);
            Settings.SetDouble(FontSizeKey, options.FontSize);
            Settings.SetBool(ExportProcKey, options.ExportProcessings);
            Settings.SetBool(ExportPortraitKey, options.ExportPortrait);
            Settings.SetEnumValue(ViewModeKey, options.ViewOpt);
            Settings.SetInteger(PartsPerPageKey, options.PartsPerPage);

            var result = PdfReporter.GenerateReport(doc, filename, parts, options);
            if (!result) {
                RhinoApp.WriteLine(I18n.Tr("PDF parts not saved"));
                return Result.Failure;
            }
            return Result.Success;

        }

        private Result WritePDFOnePage(RhinoDoc doc, RunMode runMode, List<PatternPart> parts, string filename) {
            // Every part in the sorted list, Upper ones included, becomes an export candidate.
            var partNames = new List<string>();
            foreach (var p in parts) {
                partNames.Add(p.Name);
            }

            var config = new PDFUtils.Config();

            config.LineWidth = Settings.GetInteger(LineWidthKeyOP, 1);
            config.PageMargin = Settings.GetInteger(PageMarginKeyOP, 30);
            config.LineColor = Settings.GetColor(LineColorKeyOP, System.Drawing.Color.Black);
            config.PartsToExport = partNames;

            if (runMode == RunMode.Interactive) {
                // The same config object is handed to the dialog and afterwards to
                // PDFReportWriter.Write.
                using (var dlg = new PdfReportConfigDialog(doc, partNames, config, true)) {
                    var res = EtoUtils.ShowSemiModalEto(dlg, doc);
                    // Only the dialog's closing result decides whether the export continues.
                    if (dlg.DialogResult != DialogResult.Ok) {
                        return Result.Cancel;    // user cancel
                    }
                }
            }

            var success = PDFReportWriter.Write(filename, doc, config);
            if (success) {
                RhinoApp.WriteLine(I18n.Tr("PDF parts page saved to ") + filename);
                return Result.Success;
            } else {
                RhinoApp.WriteLine(I18n.Tr("PDF parts page not saved"));
                return Result.Failure;
            }
        }

        /// <summary>
        /// Follows the same pattern as WriteRTF but uses the XLSTechPackWriter info keys. The
        /// scripted path keeps every part, Upper ones included, and there is no column or paging
        /// setting.
        /// </summary>
        private Result WriteXLSX(RhinoDoc doc, RunMode mode, List<PatternPart> parts, string filename) {
            var partSelect = new List<string>();
            var propSelect = new List<string>();

            if (mode == RunMode.Interactive) {
                using (var dlg = new RTFReportOptEtoDialog(doc, XLSTechPackWriter.InfoDict, true)) {
                    var res = EtoUtils.ShowModalEto(dlg);
                    if (!res) {
                        return Result.Cancel;    // user cancel
                    }
                    partSelect = dlg.CheckedPartNames;
                    propSelect = dlg.CheckedInfoKeys;
                }
            } else {
                partSelect.Clear();
                foreach (var p in parts) {
                    partSelect.Add(p.Name);
                }
                propSelect = new List<string>(XLSTechPackWriter.InfoDict.Keys);
            }

            // Init receives the chosen property keys before Write is called with the part names.
            XLSTechPackWriter.Init(propSelect);
            XLSTechPackWriter.Write(filename, doc, partSelect);
            return Result.Success;
        }

        /// <summary>
        /// Orders parts with Upper-semantic parts first, then the remaining visible parts in their
        /// original order. Removing each Upper part from the visible list keeps it from appearing
        /// twice, and an Upper part missing from the visible list is still added. For example,
        /// visible [A, U1, B] with Upper [U1] gives [U1, A, B].
        /// </summary>
        List<PatternPart> GetSortedParts(PartManager partMan) {
            var normalParts = partMan.GetPatternParts(PartManager.VisibleState.Visible);
            var fabricParts = partMan.GetPatternPartsBySemantic(PatternPart.Semantic.Upper);

            var sorted = new List<PatternPart>();

            // firstly add fabric parts
            foreach (var p in fabricParts) {
                normalParts.Remove(p);
                sorted.Add(p);
            }
            foreach (var p in normalParts) {
                sorted.Add(p);
            }
            return sorted;
        }
    }
}
