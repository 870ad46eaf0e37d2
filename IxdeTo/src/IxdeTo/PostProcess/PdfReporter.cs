/*
 * Lays out a PDF parts sheet with PdfSharp. GenerateReport fills pages with a fixed grid of part
 * boxes below a header. WriteSingleSheet draws each box's name, size, quantity, material,
 * processing notes, legend, scale label and a thumbnail image of the part. The helpers share
 * static state: GenerateReport stores the options, and WriteSingleSheet, DrawRectContent and
 * DrawLegend read and overwrite the static pen, brush, font and text formatter, so each
 * DrawRectContent call draws with whatever was set last. The calls must therefore run in the order
 * shown, for one report at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Eto.Drawing;
using IxdeTo.Exchange;
using IxdeTo.Parts;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using Rhino;
using Rhino.Geometry;

namespace IxdeTo.PostProcess;

public class PdfReporter
{
    /// <summary>
    /// Controls thumbnail scaling. FitToPage scales each part to fill its box, and UniformScale
    /// frames every part with the bounding box of all parts. FullScale prints the part at model
    /// size when it fits and scales it down otherwise.
    /// </summary>
    public enum ViewMode
    {
        FitToPage,
        UniformScale,
        FullScale,
    }

    /// <summary>
    /// PartsPerPage needs a text scale for the chosen orientation: 1, 2 or 6 in portrait, and 1, 2
    /// or 4 in landscape. FontSize is the base size for the bold name and the scaled regular text.
    /// </summary>
    public class PdfReportOptions
    {
        public bool ExportPortrait = true;
        public PageSize PaperSize = PageSize.A4;
        public int PartsPerPage = 1;
        public bool ExportProcessings;
        public PdfReporter.ViewMode ViewOpt;
        public string FontFamilyName = Eto.Drawing.SystemFonts.Default().FamilyName;
        public double FontSize = 12.0;
    }

    /// <summary>
    /// Page margin and text padding, in PDF points (1/72 inch).
    /// </summary>
    private static readonly int s_defaultPageMargin = 20;
    private static readonly int s_defaultTextPadding = 2;
    /// <summary>
    /// Maps each orientation and parts-per-page count to the factor that shrinks fonts and row
    /// heights as boxes get smaller.
    /// </summary>
    private static Dictionary<PageOrientation, Dictionary<int, double>> s_textAdaptScales = new Dictionary<PageOrientation, Dictionary<int, double>>();
    private static PdfReporter.PdfReportOptions s_options;
    private static XPen s_pen;
    private static XBrush s_brush;
    private static XFont s_font;
    private static XTextFormatter s_textFormatter;
    private static PartManager s_partManager;

    /// <summary>
    /// Rebuilt on every report. A PartsPerPage value with no key here makes the dictionary lookup
    /// in WriteSingleSheet throw KeyNotFoundException.
    /// </summary>
    private static void SetupTextScales()
    {
        PdfReporter.s_textAdaptScales.Clear();
        Dictionary<int, double> portraitScales = new Dictionary<int, double>();
        portraitScales[1] = 1.0;
        portraitScales[2] = 0.8;
        portraitScales[6] = 0.6;
        PdfReporter.s_textAdaptScales.Add(PageOrientation.Portrait, portraitScales);
        Dictionary<int, double> landscapeScales = new Dictionary<int, double>();
        landscapeScales[1] = 1.0;
        landscapeScales[2] = 0.8;
        landscapeScales[4] = 0.6;
        PdfReporter.s_textAdaptScales.Add(PageOrientation.Landscape, landscapeScales);
    }

    /// <summary>
    /// Returns false when the target is locked or saving throws. With no parts there are no pages,
    /// no file is written and the result is true.
    /// </summary>
    public static bool GenerateReport(
        RhinoDoc doc,
        string fileName,
        List<PatternPart> parts,
        PdfReporter.PdfReportOptions options)
    {
        PdfReporter.s_partManager = PartManager.AcquireFromDoc(doc);
        // Bounding box over all parts, used as the shared frame in UniformScale mode.
        BoundingBox allPartsBbox = PdfReporter.s_partManager.GetAllPartsBbox("", true, true);
        PdfReporter.SetupTextScales();
        PdfReporter.s_options = options;
        using (PdfDocument document = new PdfDocument())
        {
            document.Info.Title = fileName + " - Parts Sheets";
            document.Info.Creator = "Zalmedex Pattern Tech";
            // Ceiling division: 7 parts at 6 per page give 2 pages, the second holding one part.
            int pageCount = (int) Math.Ceiling((double) parts.Count / (double) options.PartsPerPage);
            for (int pageIndex = 0; pageIndex < pageCount; ++pageIndex)
            {
                PdfPage page = document.AddPage();
                page.Size = options.PaperSize;
                // Landscape swaps the page's width and height, so the layout math below can read
                // page.Width and page.Height as drawn.
                if (!options.ExportPortrait)
                {
                    PdfSharp.Drawing.XUnit width = page.Width;
                    page.Width = page.Height;
                    page.Height = width;
                }
                page.Orientation = options.ExportPortrait ? PageOrientation.Portrait : PageOrientation.Landscape;
                using (XGraphics gfx = XGraphics.FromPdfPage(page))
                {
                    string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
                    // The header is the top band inside the margins; every part box is placed
                    // below it with a 4 pt gap.
                    XRect headerRect = PdfReporter.WriteHeader(page, gfx, fileNameWithoutExtension, pageIndex + 1, pageCount);
                    for (int slotIndex = 0; slotIndex < options.PartsPerPage; ++slotIndex)
                    {
                        int partIndex = pageIndex * options.PartsPerPage + slotIndex;
                        if (partIndex >= parts.Count)
                            break;
                        XRect partRect = XRect.Empty;
                        if (options.ExportPortrait)
                        {
                            double height;
                            switch (options.PartsPerPage)
                            {
                                case 1:
                                    // On a portrait A4 page (595 x 842 pt) the header is (20, 20,
                                    // 555, 30), so this box starts at y 54 and is 842 - 40 - 30 -
                                    // 4 = 768 pt tall.
                                    partRect = new XRect(headerRect.X, headerRect.Y + headerRect.Height + 4.0, headerRect.Width, page.Height.Point - 2.0 * (double) PdfReporter.s_defaultPageMargin - headerRect.Height - 4.0);
                                    break;
                                case 2:
                                    // Two stacked rows. On A4 each is (842 - 30) / 2 - 20 - 4 =
                                    // 382 pt tall; the second starts 386 pt lower, at y 440, and
                                    // ends at 822, the bottom margin.
                                    height = (page.Height.Point - headerRect.Height) * 0.5 - (double) PdfReporter.s_defaultPageMargin - 4.0;
                                    double rowStep = height + 4.0;
                                    partRect = new XRect(headerRect.X, headerRect.Y + headerRect.Height + 4.0 + rowStep * (double) slotIndex, headerRect.Width, height);
                                    break;
                                case 6:
                                    // Three rows of two, with 12 pt reserved for three 4 pt gaps.
                                    // On A4 each row is (842 - 30 - 40 - 12) / 3 ≈ 253.3 pt and
                                    // each column is (595 - 4) / 2 - 20 = 275.5 pt, so the right
                                    // column starts at 299.5 and ends at 575.
                                    double rowHeight = (page.Height.Point - headerRect.Height - 2.0 * (double) PdfReporter.s_defaultPageMargin - 12.0) / 3.0;
                                    double width = (page.Width.Point - 4.0) * 0.5 - (double) PdfReporter.s_defaultPageMargin;
                                    // Two columns: even flat indices go left, odd go right, and
                                    // slotIndex / 2 picks the row.
                                    bool inLeftColumn = partIndex % 2 == 0;
                                    // Because pageIndex * 6 is even, partIndex has the same parity
                                    // as slotIndex, so slots 0, 2 and 4 land on the left.
                                    partRect = new XRect(inLeftColumn ? headerRect.X : headerRect.X + width + 4.0, headerRect.Y + headerRect.Height + 4.0 + (rowHeight + 4.0) * (double) (slotIndex / 2), width, rowHeight);
                                    break;
                            }
                        }
                        else
                        {
                            // Same value as options.PartsPerPage; a count with no case leaves
                            // partRect empty.
                            switch (PdfReporter.s_options.PartsPerPage)
                            {
                                case 1:
                                    partRect = new XRect(headerRect.X, headerRect.Y + headerRect.Height + 4.0, headerRect.Width, page.Height.Point - 2.0 * (double) PdfReporter.s_defaultPageMargin - headerRect.Height - 4.0);
                                    break;
                                case 2:
                                    // Two side-by-side columns. Landscape A4 is 842 x 595, so each
                                    // column is (842 - 40 - 4) / 2 = 399 pt wide and the second
                                    // starts at x 423.
                                    double width1 = (page.Width.Point - 2.0 * (double) PdfReporter.s_defaultPageMargin - 4.0) * 0.5;
                                    partRect = new XRect(headerRect.X + (double) slotIndex * (width1 + 4.0), headerRect.Y + headerRect.Height + 4.0, width1, page.Height.Point - 2.0 * (double) PdfReporter.s_defaultPageMargin - headerRect.Height - 4.0);
                                    break;
                                case 4:
                                    double width2 = (page.Width.Point - 2.0 * (double) PdfReporter.s_defaultPageMargin - 4.0) * 0.5;
                                    // Two rows of two; 2 * (20 + 4) covers both margins and two
                                    // gaps. On landscape A4 each row is (595 - 48 - 30) / 2 =
                                    // 258.5 pt, with rows starting at y 54 and 316.5.
                                    double height = (page.Height.Point - 2.0 * (double) (PdfReporter.s_defaultPageMargin + 4) - headerRect.Height) * 0.5;
                                    bool inLeftColumn = partIndex % 2 == 0;
                                    partRect = new XRect(inLeftColumn ? headerRect.X : headerRect.X + width2 + 4.0, headerRect.Y + headerRect.Height + 4.0 + (height + 4.0) * (double) (slotIndex / 2), width2, height);
                                    break;
                            }
                        }
                        PdfReporter.WriteSingleSheet(gfx, parts[partIndex], partRect, allPartsBbox);
                    }
                }
            }
            if (document.PageCount != 0)
            {
                try
                {
                    // A locked target aborts without saving. Any exception from Save is logged
                    // with its stack trace and also gives false.
                    if (Utility.IsFileLocked(fileName))
                        return false;
                    document.Save(fileName);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine(I18n.Tr("Couldn't write to target file"));
                    Logger.Error(ex.Message);
                    Logger.Error(ex.StackTrace);
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Draws the page header: an outer 30 pt box split into a title box over the left 80% and a
    /// date box over the rest, each inset 2 pt. On portrait A4 the outer box is (20, 20, 555, 30)
    /// and the title box is (22, 22, 441, 26). The date box starts at x 465 with width 108, ending
    /// 2 pt inside the outer edge. Returns the outer box, which GenerateReport uses to place the
    /// part boxes.
    /// </summary>
    private static XRect WriteHeader(
        PdfPage page,
        XGraphics gfx,
        string title,
        int pageIndex,
        int pageCount)
    {
        int headerHeight = 30;
        double headerWidth = page.Width.Point - (double) (2 * PdfReporter.s_defaultPageMargin);
        XRect headerRect = new XRect((double) PdfReporter.s_defaultPageMargin, (double) PdfReporter.s_defaultPageMargin, headerWidth, (double) headerHeight);
        double titleWidth = headerRect.Width * 0.8;
        int inset = 2;
        double titleX = (double) (PdfReporter.s_defaultPageMargin + inset);
        int titleY = PdfReporter.s_defaultPageMargin + inset;
        double titleBoxWidth = titleWidth - 1.5 * (double) inset;
        int titleInsets = 2 * inset;
        int titleBoxHeight = headerHeight - titleInsets;
        XRect titleRect = new XRect(titleX, (double) titleY, titleBoxWidth, (double) titleBoxHeight);
        double dateX = (double) PdfReporter.s_defaultPageMargin + titleWidth + 0.5 * (double) inset;
        int dateY = PdfReporter.s_defaultPageMargin + inset;
        double dateBoxWidth = headerWidth - 1.5 * (double) inset - titleWidth;
        int dateInsets = 2 * inset;
        int dateBoxHeight = headerHeight - dateInsets;
        XRect dateRect = new XRect(dateX, (double) dateY, dateBoxWidth, (double) dateBoxHeight);
        XTextFormatter xtextFormatter = new XTextFormatter(gfx);
        xtextFormatter.Alignment = XParagraphAlignment.Left;
        XFont xfont = new XFont(PdfReporter.s_options.FontFamilyName, 18.0, XFontStyleEx.Bold);
        XPen pen = new XPen(XColors.Black, 0.1);
        gfx.DrawRectangle(pen, headerRect);
        gfx.DrawRectangle(pen, titleRect);
        // The boxes are stroked first and then shrunk by the padding, so the text sits 2 pt inside
        // each border.
        titleRect.Inflate((double) -PdfReporter.s_defaultTextPadding, (double) -PdfReporter.s_defaultTextPadding);
        // The caller passes a 1-based page number, so the title reads like "name (1/3)".
        xtextFormatter.DrawString($"{title} ({pageIndex}/{pageCount})", xfont, XBrushes.Black, titleRect);
        gfx.DrawRectangle(pen, dateRect);
        xtextFormatter.Alignment = XParagraphAlignment.Right;
        dateRect.Inflate((double) -PdfReporter.s_defaultTextPadding, (double) -PdfReporter.s_defaultTextPadding);
        // Current date in the current culture's short format, right-aligned in its box.
        xtextFormatter.DrawString(DateTime.Now.ToShortDateString(), xfont, XBrushes.Black, dateRect);
        return headerRect;
    }

    /// <summary>
    /// Fills one part box from top to bottom. The first row holds the name (60% width, bold), the
    /// size (30%) and an optional pieces cell (10%), followed by an optional material row.
    /// Processing notes sit along the bottom, and a legend appears when processings are exported.
    /// The heights of these rows are subtracted, so the picture gets whatever is left. Returns at
    /// once for a null part.
    /// </summary>
    private static void WriteSingleSheet(
        XGraphics gfx,
        PatternPart patternPart,
        XRect targetRect,
        BoundingBox allPartsbbox,
        string size = "")
    {
        if (patternPart == null)
            return;
        // The scale comes from orientation and PartsPerPage, such as 0.6 for six portrait boxes,
        // and shrinks the fonts and row heights below.
        double textScale = PdfReporter.s_textAdaptScales[PdfReporter.s_options.ExportPortrait ? PageOrientation.Portrait : PageOrientation.Landscape][PdfReporter.s_options.PartsPerPage];
        // These statics are what DrawRectContent draws with, so they are reset here before the
        // first drawing call for this box.
        PdfReporter.s_pen = new XPen(XColors.Black, 0.1f);
        PdfReporter.s_textFormatter = new XTextFormatter(gfx);
        PdfReporter.s_textFormatter.Alignment = XParagraphAlignment.Left;
        PdfReporter.s_brush = new XSolidBrush(XColors.Black);
        PdfReporter.s_font = new XFont(PdfReporter.s_options.FontFamilyName, PdfReporter.s_options.FontSize, XFontStyleEx.Bold);
        List<ProcessingApplication> procApplications = patternPart.GetProcApplications(ProcessingSemantic.Processing);
        gfx.DrawRectangle(PdfReporter.s_pen, targetRect);
        int lineHeight = 20;
        double width = targetRect.Width * 0.6;
        XRect nameRect = new XRect(targetRect.X, targetRect.Y, width, (double) lineHeight);
        PdfReporter.DrawRectContent(gfx, nameRect, true, PdfReporter.s_defaultTextPadding, patternPart.Name);
        // Only the name uses the bold full-size font; text from here on is regular and scaled.
        PdfReporter.s_font = new XFont(PdfReporter.s_options.FontFamilyName, PdfReporter.s_options.FontSize * textScale, XFontStyleEx.Regular);
        XRect sizeRect = new XRect(targetRect.X + width, targetRect.Y, targetRect.Width * 0.3, (double) lineHeight);
        // An empty size prints the translated "Sample size" label.
        string sizeText = $"{I18n.Tr("Size")}: {(string.IsNullOrEmpty(size) ? I18n.Tr("Sample size") : size)}";
        PdfReporter.DrawRectContent(gfx, sizeRect, true, PdfReporter.s_defaultTextPadding, sizeText);
        if (patternPart.Properties.HasProperty(PatternPart.PerPairPropName))
        {
            XRect piecesRect = new XRect(targetRect.X + width + sizeRect.Width, targetRect.Y, targetRect.Width * 0.1, (double) lineHeight);
            string piecesText = $"{I18n.Tr("Pcs")}: {patternPart.Properties[PatternPart.PerPairPropName]}";
            PdfReporter.DrawRectContent(gfx, piecesRect, true, PdfReporter.s_defaultTextPadding, piecesText);
        }
        XRect materialRect = XRect.Empty;
        Material material = patternPart.GetMaterial();
        int materialRowHeight = 0;
        if (material != null)
        {
            // The material row height follows the text scale, (int)(20 * 0.8) = 16 pt for example.
            // Without a material it stays 0 and the later rows move up.
            materialRowHeight = (int) (20.0 * textScale);
            materialRect = new XRect(targetRect.X, targetRect.Y + (double) lineHeight, targetRect.Width, (double) materialRowHeight);
            double maxEfficiency = patternPart.GetMaxEfficiency();
            string usageText;
            // Usage shows the maximum efficiency with three decimals and a percent sign only when
            // the current assessment is valid and the value is positive; otherwise it shows N/A.
            if (patternPart.IsCurrentAssessValid() && maxEfficiency > 0.0)
                usageText = $"{patternPart.GetMaxEfficiency().ToInvariantString("F3")}%";
            else
                usageText = "N/A";
            string stringToDraw = $"{I18n.Tr("Material")}: {material.Name}\t(Usage: {usageText})";
            PdfReporter.DrawRectContent(gfx, materialRect, true, PdfReporter.s_defaultTextPadding, stringToDraw);
        }
        int notesHeight = 0;
        double notesTop = targetRect.Y + targetRect.Height;
        if (PdfReporter.s_options.ExportProcessings)
        {
            PdfReporter.s_font = new XFont(PdfReporter.s_options.FontFamilyName, 10.0 * textScale, XFontStyleEx.Regular);
            List<string> noteLines = new List<string>();
            List<Eto.Drawing.Color> noteColors = new List<Eto.Drawing.Color>();
            foreach (ProcessingApplication processingApplication in procApplications)
            {
                // Only applications with notes get a line, and each line keeps its processing's
                // colour.
                if (!string.IsNullOrEmpty(processingApplication.Notes))
                {
                    System.Drawing.Color color = processingApplication.Processing.Color;
                    noteColors.Add(EtoUtils.ToEto(color));
                    string noteLine = $"[{processingApplication.Processing.Name}] {processingApplication.Notes}";
                    noteLines.Add(noteLine);
                }
            }
            if (noteLines.Count != 0)
            {
                // The notes block sits at the bottom of the part box, one scaled line per note;
                // notesTop marks its top so the legend can sit just above it.
                notesHeight = (int) (20.0 * textScale) * noteLines.Count;
                // With textScale 0.8 each line is 16 pt, so three notes take the bottom 48 pt of
                // the box.
                XRect notesRect = new XRect(targetRect.X, targetRect.Y + targetRect.Height - (double) notesHeight, targetRect.Width, (double) notesHeight);
                notesTop = notesRect.Y;
                // Strokes only the outline of the notes block; empty text draws nothing inside.
                PdfReporter.DrawRectContent(gfx, notesRect, true, PdfReporter.s_defaultTextPadding, "");
                for (int index = 0; index < noteLines.Count; ++index)
                {
                    // The brush changes per line so each note prints in its processing's colour;
                    // DrawLegend later sets it back to black.
                    PdfReporter.s_brush = new XSolidBrush(XColor.FromArgb(noteColors[index].ToArgb()));
                    PdfReporter.DrawRectContent(gfx, notesRect, false, PdfReporter.s_defaultTextPadding, noteLines[index]);
                    notesRect.Y += (double) (int) (20.0 * textScale);
                }
            }
        }
        XRect legendRect = XRect.Empty;
        XRect pictureRect = XRect.Empty;
        if (PdfReporter.s_options.ExportProcessings)
        {
            // Wide boxes (one portrait or two landscape per page) get a 40 pt legend band across
            // the full width, just above the notes. Other layouts get a legend column on the right
            // quarter.
            bool horizontalLegend = PdfReporter.s_options.ExportPortrait && PdfReporter.s_options.PartsPerPage == 1 || !PdfReporter.s_options.ExportPortrait && PdfReporter.s_options.PartsPerPage == 2;
            int legendHeight = 40;
            if (horizontalLegend)
            {
                if (PdfReporter.s_options.ExportProcessings)
                    legendRect = new XRect(targetRect.X, notesTop - (double) legendHeight, targetRect.Width, (double) legendHeight);
                else
                    legendRect = new XRect(targetRect.X, targetRect.Y + targetRect.Height - (double) legendHeight, targetRect.Width, (double) legendHeight);
                // The picture takes the height left after the name row, material row, legend band
                // and notes: for a 768 pt box with one material row and three notes at scale 1,
                // that is 768 - 20 - 20 - 40 - 60 = 628 pt.
                pictureRect = new XRect(targetRect.X, targetRect.Y + (double) lineHeight + (double) materialRowHeight, targetRect.Width, targetRect.Height - (double) lineHeight - (double) materialRowHeight - (double) legendHeight - (double) notesHeight);
            }
            else
            {
                double legendWidth = targetRect.Width * 0.25;
                // The legend column starts below the name and material rows and stops at the
                // notes. The picture takes the remaining 75% of the width over the same height.
                legendRect = new XRect(targetRect.X + targetRect.Width * 0.75, materialRect.IsEmpty ? targetRect.Y + (double) lineHeight : targetRect.Y + (double) lineHeight + materialRect.Height, legendWidth, targetRect.Height - (double) lineHeight - (double) materialRowHeight - (double) notesHeight);
                pictureRect = new XRect(targetRect.X, targetRect.Y + (double) lineHeight + (double) materialRowHeight, targetRect.Width - legendRect.Width, targetRect.Height - (double) lineHeight - (double) materialRowHeight - (double) notesHeight);
            }
            PdfReporter.DrawRectContent(gfx, legendRect, false, PdfReporter.s_defaultTextPadding, "");
            PdfReporter.DrawLegend(gfx, legendRect, horizontalLegend, procApplications, textScale);
        }
        else
            pictureRect = new XRect(targetRect.X, targetRect.Y + (double) lineHeight + (double) materialRowHeight, targetRect.Width, targetRect.Height - (double) lineHeight - (double) materialRowHeight - (double) notesHeight);
        int pictureMargin = 10;
        // A 10 pt margin is kept around the picture on every side.
        pictureRect.Inflate((double) -pictureMargin, (double) -pictureMargin);
        // The cast truncates the shorter side before multiplying, giving 5 pixels per point; a
        // 200.4 pt side gives a 1000-pixel thumbnail.
        int thumbnailSide = (int) Math.Min(pictureRect.Width, pictureRect.Height) * 5;
        BoundingBox boundingBox = patternPart.GetBoundingBox("", excludePrintBox: false, includeProc: true);
        // UniformScale frames every part with the same all-parts box.
        if (PdfReporter.s_options.ViewOpt == PdfReporter.ViewMode.UniformScale)
            boundingBox = allPartsbbox;
        double aspectRatio = boundingBox.Diagonal.Y / boundingBox.Diagonal.X;
        // The shorter side of the picture area, converted from points to millimetres.
        double millimeter = PdfSharp.Drawing.XUnit.FromPoint(Math.Min(pictureRect.Width, pictureRect.Height)).Millimeter;
        // Printed width the box may take: the full side when the box is no taller than wide, else
        // the side divided by the ratio so the height fits.
        double availableWidth = aspectRatio <= 1.0 ? millimeter : millimeter / aspectRatio;
        double modelSize = Math.Max(boundingBox.Diagonal.X, boundingBox.Diagonal.Y);
        double scaleRatio = 1.0;
        // Scales down when the model's larger extent exceeds the area, or always in FitToPage. The
        // ratio is model width per printed millimetre: a 300 x 150 box in a 100 mm area gives
        // ratio 0.5, available width 100 and scale 3, printed as "1 : 3.00".
        if (millimeter < modelSize || PdfReporter.s_options.ViewOpt == PdfReporter.ViewMode.FitToPage)
        {
            scaleRatio = boundingBox.Diagonal.X / availableWidth;
        }
        else
        {
            // The model fits at 1 : 1, so the picture area shrinks by half the spare space on each
            // side; a 60 mm model in a 100 mm area loses 20 mm, about 56.7 pt, per side.
            double point = PdfSharp.Drawing.XUnit.FromMillimeter((millimeter - modelSize) * 0.5).Point;
            pictureRect.Inflate(-point, -point);
        }
        // DrawLegend may have left the shared formatter right-aligned, so the alignment is reset
        // before the scale label.
        PdfReporter.s_textFormatter.Alignment = XParagraphAlignment.Left;
        PdfReporter.s_font = new XFont(PdfReporter.s_options.FontFamilyName, PdfReporter.s_options.FontSize * textScale, XFontStyleEx.Regular);
        string scaleText = I18n.Tr("Scale: ");
        // The scale label sits in the material row right of the 60% mark, and its height is the
        // material row height.
        XRect scaleRect = new XRect(targetRect.X + width, targetRect.Y + (double) lineHeight, sizeRect.Width, (double) materialRowHeight);
        // Ratios within 0.001 of 1 print as "1 : 1"; others print with two decimals.
        if (RhinoMath.EpsilonEquals(1.0, scaleRatio, 1.0 / 1000.0))
            scaleText += "1 : 1";
        else
            scaleText = $"{scaleText}1 : {scaleRatio.ToInvariantString("F2")}";
        PdfReporter.DrawRectContent(gfx, scaleRect, true, PdfReporter.s_defaultTextPadding, scaleText);
        PartThumbnailOptions opt = new PartThumbnailOptions()
        {
            Side = thumbnailSide,
            Rotation = -1.0,
            Marks = PartThumbnailOptions.Mark.None,
            Monochrome = false,
            DrawProcessings = PdfReporter.s_options.ExportProcessings,
            BackgroundColor = System.Drawing.Color.White,
            AdaptColor = true
        };
        // FullScale and UniformScale give the thumbnail the same box used for the scale above;
        // FitToPage sets no override box.
        if (PdfReporter.s_options.ViewOpt == PdfReporter.ViewMode.FullScale)
            opt.OverrideBox = boundingBox;
        if (PdfReporter.s_options.ViewOpt == PdfReporter.ViewMode.UniformScale)
            opt.OverrideBox = boundingBox;
        System.Drawing.Bitmap bitmapSmooth = patternPart.GetThumbnailSmooth(opt);
        double xPoint = pictureRect.X;
        double yPoint = pictureRect.Y;
        double imageSide = Math.Min(pictureRect.Width, pictureRect.Height);
        // Centres the square image along the longer side, offset by pictureMargin as well.
        if (pictureRect.Width < pictureRect.Height)
            yPoint += (pictureRect.Height - pictureRect.Width) * 0.5 + (double) pictureMargin;
        else
            xPoint += (pictureRect.Width - pictureRect.Height) * 0.5 + (double) pictureMargin;
        // The System.Drawing bitmap reaches PdfSharp as PNG bytes through an in-memory stream.
        MemoryStream memoryStream = new MemoryStream();
        bitmapSmooth.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
        XImage ximage = PdfSharp.Drawing.XImage.FromStream(memoryStream);
        gfx.DrawImage(ximage, xPoint, yPoint, imageSide, imageSide);
    }

    /// <summary>
    /// Optionally strokes the box with s_pen. If the text is non-empty, it then draws the text
    /// inset by padding using the shared s_font, s_brush and s_textFormatter, so callers must set
    /// those first.
    /// </summary>
    private static void DrawRectContent(
        XGraphics gfx,
        XRect targetRect,
        bool stroke,
        int padding,
        string text)
    {
        if (stroke)
            gfx.DrawRectangle(PdfReporter.s_pen, targetRect);
        if (string.IsNullOrEmpty(text))
            return;
        targetRect.Inflate((double) -padding, (double) -padding);
        PdfReporter.s_textFormatter.DrawString(text, PdfReporter.s_font, PdfReporter.s_brush, targetRect);
    }

    /// <summary>
    /// Lists each distinct processing once, in first-seen order, with a colour swatch beside its
    /// name. It sets the shared font to a scaled 10 pt and the brush to black, which also resets
    /// the brush left coloured by the notes.
    /// </summary>
    private static void DrawLegend(
        XGraphics gfx,
        XRect targetRect,
        bool layOutHorizontally,
        List<ProcessingApplication> procAppls,
        double fontScale)
    {
        PdfReporter.s_font = new XFont(PdfReporter.s_options.FontFamilyName, 10.0 * fontScale, XFontStyleEx.Regular);
        PdfReporter.s_brush = XBrushes.Black;
        int swatchSize = (int) (10.0 * fontScale);
        List<Processing> processingList = new List<Processing>();
        foreach (ProcessingApplication procAppl in procAppls)
        {
            if (!processingList.Contains(procAppl.Processing))
                processingList.Add(procAppl.Processing);
        }
        if (layOutHorizontally)
        {
            // Horizontal layout uses equal columns, so 555 pt for three processings gives 185 pt
            // each. Each cell is shifted right by two swatch widths, and its name is inset 15 pt.
            double columnWidth = targetRect.Width / (double) processingList.Count;
            for (int index = 0; index < processingList.Count; ++index)
            {
                XRect cellRect = new XRect(targetRect.X + (double) index * columnWidth + (double) (2 * swatchSize), targetRect.Y, columnWidth, targetRect.Height);
                PdfReporter.DrawRectContent(gfx, cellRect, false, 15, processingList[index].Name);
                // The swatch sits at the cell's left edge, centred vertically, in the processing's
                // colour with alpha 120.
                XRect swatchRect = new XRect(cellRect.X, targetRect.Y + (cellRect.Height - (double) swatchSize) * 0.5, (double) swatchSize, (double) swatchSize);
                System.Drawing.Color color = processingList[index].Color;
                Eto.Drawing.Color swatchColor = Eto.Drawing.Color.FromArgb((int) color.R, (int) color.G, (int) color.B, 120);
                XSolidBrush xsolidBrush = new XSolidBrush(XColor.FromArgb(swatchColor.ToArgb()));
                gfx.DrawRectangle(xsolidBrush, swatchRect);
            }
        }
        else
        {
            // Vertical layout uses rows of 50 * fontScale pt with right-aligned names and the
            // swatch near the right edge at full opacity. The right alignment stays on the shared
            // formatter after this method returns.
            double rowHeight = 50.0 * fontScale;
            PdfReporter.s_textFormatter.Alignment = XParagraphAlignment.Right;
            for (int index = 0; index < processingList.Count; ++index)
            {
                XRect rowRect = new XRect(targetRect.X, targetRect.Y + (double) (2 * swatchSize) + (double) index * rowHeight, targetRect.Width, rowHeight);
                PdfReporter.DrawRectContent(gfx, rowRect, false, swatchSize, processingList[index].Name);
                XRect swatchRect = new XRect(targetRect.X + targetRect.Width - (double) (2 * swatchSize), targetRect.Y + (double) swatchSize + (double) index * rowHeight, (double) swatchSize, (double) swatchSize);
                System.Drawing.Color color = processingList[index].Color;
                XSolidBrush xsolidBrush = new XSolidBrush(XColor.FromArgb(color.ToArgb()));
                gfx.DrawRectangle(xsolidBrush, swatchRect);
            }
        }
    }
}
