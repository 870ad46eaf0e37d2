/*
 * Renders a pattern techpack to PDF with PDFsharp. PDFReportWriter.Write can first add a centred
 * two-column table of the document's pattern properties, then adds one landscape page per part
 * named in Config.PartsToExport. Each part page gets its name as a title, its node curves drawn at
 * model scale times Config.Scale, and a block of measurements at the bottom; the drawing is
 * centred in the space above that block. Curves become cubic Bézier control points, mapped from
 * model coordinates to page points through a PartPosition that carries the unit scale and centring
 * offsets. Config is shared mutable state: the table writer lowers its TableFontSize when the
 * table overflows, and the lower size stays in the Config after the call.
 */
using IxdeTo;
using IxdeTo.Exchange;
using IxdeTo.Parts;
using PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using Color = System.Drawing.Color;
using Font = System.Drawing.Font;

namespace FenreRio
{
    /// <summary>
    /// Page coordinates here are PDF points with Y growing downward, and model lengths reach them
    /// by way of millimetres.
    /// </summary>
    public static class PDFUtils
    {
        /// <summary>
        /// Draws every node of the part except print boxes onto the page, using each object's
        /// document linetype. The pen is shared across nodes, so a node whose object can't be
        /// found keeps the previous node's dash style.
        /// </summary>
        internal static void DrawNodes(RhinoDoc doc, PatternPart patternPart, XGraphics gfx, PDFUtils.Config config, PDFUtils.PartPosition posInfo)
        {
            LinetypeTable linetypes = doc.Linetypes;
            // Every curve is placed relative to this box (flag false): its Min.X lands at
            // CenteringXPadding and its Max.Y at CenteringYPadding.
            BoundingBox boundingbox = patternPart.GetBoundingBox("", false);
            // All nodes share one pen, which takes its colour and width from Config; only its dash
            // style changes from node to node.
            XPen pen = new XPen(XColor.FromArgb(config.LineColor.ToArgb()), (double)config.LineWidth);
            foreach (PatternNode node in ((PartLike)patternPart).Nodes)
            {
                if (!(node is PrintBoxNode))
                {
                    RhinoObject rhinoObject = Utility.FindObject(doc, node.RhinoId);
                    if (rhinoObject != null)
                    {
                        ObjectLinetypeSource linetypeSource = rhinoObject.Attributes.LinetypeSource;
                        Linetype linetype = null;
                        int linetypeIndex = 0;
                        // Any linetype source other than the object itself falls back to the
                        // linetype of the object's layer.
                        if (linetypeSource == ObjectLinetypeSource.LinetypeFromObject)
                        {
                            linetypeIndex = rhinoObject.Attributes.LinetypeIndex;
                        }
                        else
                        {
                            linetypeIndex = doc.Layers[rhinoObject.Attributes.LayerIndex].LinetypeIndex;
                        }

                        // An index outside the table, such as -1 for the default continuous
                        // linetype, leaves the linetype null and draws solid.
                        if (linetypeIndex >= 0 && linetypeIndex < linetypes.Count)
                        {
                            linetype = linetypes[linetypeIndex];
                        }
                        else
                        {
                            pen.DashStyle = XDashStyle.Solid;
                        }

                        if (linetype != null)
                        {
                            // With zero or one segment there is no dash and gap alternation to
                            // express, so the line is drawn solid.
                            if (linetype.SegmentCount <= 1)
                            {
                                pen.DashStyle = XDashStyle.Solid;
                            }
                            else
                            {
                                double length = 0.0;
                                bool segmentIsGap = false;
                                List<double> dashPattern = new List<double>();
                                // Each segment length becomes one dash-pattern entry, in stored
                                // order. Zero-length segments (dots) are widened to 0.2 so they
                                // stay visible. Example: segments 1.0, 0.5, 0.0, 0.5 give 2.5,
                                // 1.25, 0.5, 1.25.
                                for (int segmentIndex = 0; segmentIndex < linetype.SegmentCount; ++segmentIndex)
                                {
                                    linetype.GetSegment(segmentIndex, out length, out segmentIsGap);
                                    double dashLength = length == 0.0 ? 0.2 : length;
                                    dashPattern.Add(dashLength * 2.5);
                                }
                                pen.DashStyle = XDashStyle.Custom;
                                pen.DashPattern = dashPattern.ToArray();
                            }
                        }
                    }
                    // Multi-object nodes cache several curves, and each valid one is drawn
                    // separately. Other nodes draw their single cached curve. Null or invalid
                    // curves are skipped without notice.
                    switch (node)
                    {
                        case MultiObjectNode _:
                            var curvesAccurate = (node as MultiObjectNode).GetMultiCachedCurve("");
                            foreach (Curve curve in curvesAccurate)
                            {
                                if (curve != null && curve.IsValid)
                                    PDFUtils.DrawCurve(curve.ToNurbsCurve(), gfx, pen, config, boundingbox, posInfo);
                            }
                            break;
                        default:
                            Curve cachedCurve = node.GetCachedCurve("");
                            if (cachedCurve != null && cachedCurve.IsValid)
                            {
                                PDFUtils.DrawCurve(cachedCurve.ToNurbsCurve(), gfx, pen, config, boundingbox, posInfo);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Draws a NURBS curve as a chain of cubic Béziers, placed on the page by posInfo relative
        /// to boundingbox. A curve that yields no Béziers draws nothing.
        /// </summary>
        public static void DrawCurve(
          NurbsCurve curve,
          XGraphics gfx,
          XPen pen,
          PDFUtils.Config config,
          BoundingBox boundingbox,
          PDFUtils.PartPosition posInfo)
        {
            BezierCurve[] beziersInit = BezierCurve.CreateCubicBeziers(curve, 0.01, 0.01);
            if (beziersInit == null || beziersInit.Length == 0)
                return;
            // Adjacent Béziers share an endpoint, so only the first start point is added and each
            // segment adds its CVs from index 1 on. For k cubic segments that gives 1 + 3k points,
            // the layout DrawBeziers expects; two segments yield 7 points.
            List<Point2d> point2dList = new List<Point2d>();
            point2dList.Add(beziersInit[0].GetControlVertex2d(0));
            for (int index = 0; index < beziersInit.Length; ++index)
            {
                BezierCurve bezier = beziersInit[index];
                for (int cvIndex = 1; cvIndex < bezier.ControlVertexCount; ++cvIndex)
                    point2dList.Add(bezier.GetControlVertex2d(cvIndex));
            }
            XPoint[] points = new XPoint[point2dList.Count];
            for (int index = 0; index < point2dList.Count; ++index)
            {
                // Model X is offset from the box's left edge, scaled to millimetres, converted to
                // points and shifted by the centring pad. Example: X = 110, Min.X = 10 and
                // UnitScale 1 give 100 mm, about 283.46 pt, plus CenteringXPadding.
                double x = XUnit.FromMillimeter((point2dList[index].X - boundingbox.Min.X) * posInfo.UnitScale).Point + posInfo.CenteringXPadding;
                // Y is flipped because page Y grows downward, so it is measured down from the
                // box's top edge, Max.Y.
                double y = XUnit.FromMillimeter((-point2dList[index].Y + boundingbox.Max.Y) * posInfo.UnitScale).Point + posInfo.CenteringYPadding;
                points[index] = new XPoint(x, y);
            }
            gfx.DrawBeziers(pen, points);
        }
        /// <summary>
        /// Returns the width in points of txt drawn in font on this graphics. Both column sizing
        /// and word wrapping use it.
        /// </summary>
        private static double GetStringWidth(XGraphics gfx, string txt, XFont font)
        {
            return gfx.MeasureString(txt, font, XStringFormats.TopLeft).Width;
        }

        /// <summary>
        /// Adds one A3 landscape page holding a '&lt;Model Name&gt; Techpack' title and a key/value
        /// table centred on the page's vertical midline. If rows run past the bottom margin, the
        /// page is removed, config.TableFontSize drops by 5% (truncated to int) and the whole page
        /// is rebuilt. For example, 20 becomes 19, then 18, then 17. The page size ignores
        /// config.SelectedPageSize.
        /// </summary>
        public static void WritePropertiesTable(PdfDocument pdfDoc, Dictionary<string, string> props, PDFUtils.Config config)
        {
            // This is computed once, so the title keeps its first size on every retry even as the
            // table font shrinks.
            int titleFontSize = config.TableFontSize * 2;
            bool retry = true;
            while (retry)
            {
                retry = false;
                PdfPage page = pdfDoc.AddPage();
                page.Size = PdfSharp.PageSize.A3;
                page.Orientation = PageOrientation.Landscape;
                XGraphics gfx = XGraphics.FromPdfPage(page);
                XTextFormatter textFormatter = new XTextFormatter(gfx);
                string modelName = "";
                // A missing Model Name leaves modelName null, which concatenates as empty and
                // gives just ' Techpack'.
                props.TryGetValue("Model Name", out modelName);
                XRect funcRect = new XRect(new XPoint(0.0, (double)config.PageMargin), new XSize(page.Width.Point, (double)titleFontSize));
                textFormatter.Alignment = XParagraphAlignment.Center;
                textFormatter.DrawString(modelName + " Techpack", new XFont("Arial", (double)titleFontSize, XFontStyleEx.Bold), PDFUtils.TxtBrush, funcRect);
                textFormatter.Alignment = XParagraphAlignment.Left;
                // With the default TableFontSize of 20, rows are 30 pt tall, the separation is 5
                // pt and the padding is 6 pt.
                double rowHeight = (double)config.TableFontSize * 1.5;
                double tableRowSeparation = (double)config.TableFontSize * 0.25;
                // A pure downward translation by one row height, applied to both cell rectangles
                // after each single-line row.
                XMatrix xmatrix = new XMatrix(1.0, 0.0, 0.0, 1.0, 0.0, rowHeight);
                double tablePadding = (double)config.TableFontSize * 0.3;
                XFont font = new XFont(config.PageFont.Name, (double)config.TableFontSize);
                XPen xpen = XPens.Black;
                // Each column starts at a quarter of the page width and can only grow, to the
                // widest key or value plus the separation. It is capped at half the page minus the
                // margin, so both columns fit on either side of the centre. On A3 landscape (about
                // 1190.6 pt wide) that is 297.6 pt at first and about 565.3 pt at most.
                double tableWidth = page.Width.Point * 0.25;
                foreach (KeyValuePair<string, string> keyValuePair in props)
                {
                    double stringWidth = PDFUtils.GetStringWidth(gfx, keyValuePair.Key, font);
                    if (stringWidth > tableWidth)
                        tableWidth = Math.Min(stringWidth + tableRowSeparation, page.Width.Point * 0.5 - (double)config.PageMargin);
                    double valueWidth = PDFUtils.GetStringWidth(gfx, keyValuePair.Value, font);
                    if (valueWidth > tableWidth)
                        tableWidth = Math.Min(valueWidth + tableRowSeparation, page.Width.Point * 0.5 - (double)config.PageMargin);
                }
                // The table top sits below the title; with the defaults it is 30 + 12 + 5 + 40 =
                // 87 pt.
                double tableTop = (double)config.PageMargin + 2.0 * tablePadding + tableRowSeparation + (double)titleFontSize;
                // The key cell ends at the page centre and the value cell starts just past it.
                XRect leftRect = new XRect(new XPoint(page.Width.Point * 0.5 - tableWidth + tableRowSeparation, tableTop), new XSize(tableWidth - tableRowSeparation, rowHeight));
                XRect rightRect = new XRect(new XPoint(page.Width.Point * 0.5 + tableRowSeparation, tableTop), new XSize(tableWidth, rowHeight));
                // CurrY starts one separation above the first cell, which is where each row's top
                // rule is drawn.
                double top = leftRect.TopLeft.Y - tableRowSeparation;
                PDFUtils.LocationInTable locationInTable = new PDFUtils.LocationInTable(tableWidth, tableRowSeparation, leftRect, rightRect, top);
                foreach (KeyValuePair<string, string> keyValuePair in props)
                {
                    // Each row's top rule spans both columns and starts one separation left of the
                    // key cell.
                    gfx.DrawLine(xpen, locationInTable.LeftRect.TopLeft.X - tableRowSeparation, locationInTable.CurrY, locationInTable.RightRect.TopRight.X, locationInTable.CurrY);
                    textFormatter.DrawString(keyValuePair.Key, new XFont(font.FontFamily.Name, font.Size, XFontStyleEx.Bold), PDFUtils.TxtBrush, locationInTable.LeftRect);
                    // Column widening already covers values up to the cap, so only values wider
                    // than the capped width wrap here.
                    if (PDFUtils.GetStringWidth(gfx, keyValuePair.Value, font) > tableWidth)
                    {
                        PDFUtils.DrawMultiRow(keyValuePair.Value, gfx, font, locationInTable);
                    }
                    else
                    {
                        textFormatter.DrawString(keyValuePair.Value, font, PDFUtils.TxtBrush, locationInTable.RightRect);
                        locationInTable.CurrY += rowHeight;
                        locationInTable.LeftRect.Transform(xmatrix);
                        locationInTable.RightRect.Transform(xmatrix);
                    }
                    // The overflow test runs after each row, against the page height minus twice
                    // the margin. Write calls this method before it adds any part pages, so page 0
                    // is this table page when it is removed.
                    if (locationInTable.CurrY > page.Height.Point - (double)config.PageMargin * 2.0)
                    {
                        pdfDoc.Pages.RemoveAt(0);
                        config.TableFontSize = (int)((double)config.TableFontSize * 0.95);
                        retry = true;
                        break;
                    }
                }
                // Closing rules: the bottom edge, the outer left and right borders and the centre
                // divider, all running from the table top down to the final CurrY.
                gfx.DrawLine(xpen, locationInTable.LeftRect.TopLeft.X - tableRowSeparation, locationInTable.CurrY, locationInTable.RightRect.TopRight.X, locationInTable.CurrY);
                gfx.DrawLine(xpen, locationInTable.LeftRect.TopLeft.X - tableRowSeparation, tableTop - tableRowSeparation, locationInTable.LeftRect.TopLeft.X - tableRowSeparation, locationInTable.CurrY);
                gfx.DrawLine(xpen, locationInTable.RightRect.TopRight.X, tableTop - tableRowSeparation, locationInTable.RightRect.TopRight.X, locationInTable.CurrY);
                gfx.DrawLine(xpen, page.Width.Point * 0.5, tableTop - tableRowSeparation, page.Width.Point * 0.5, locationInTable.CurrY);
            }
        }

        /// <summary>
        /// Word-wraps txt into the value column. While the rest of the text is still too wide,
        /// words join a line as long as the line measures under TableWidth; a single word that is
        /// too wide on its own is taken alone. The lines go into one rectangle font.Height × rows
        /// tall, then CurrY and both cell rectangles move down by that height plus twice
        /// TextPadding.
        /// </summary>
        private static void DrawMultiRow(
          string txt,
          XGraphics gfx,
          XFont font,
          PDFUtils.LocationInTable locInTable)
        {
            int startIndex = 0;
            string wrapped = "";
            string remaining = txt;
            int rows = 1;
            // Empty entries are dropped, so runs of spaces collapse and the drawn text is rebuilt
            // from single-spaced words.
            string[] words = txt.Split(new string[1] { " " }, StringSplitOptions.RemoveEmptyEntries);
            while (PDFUtils.GetStringWidth(gfx, remaining, font) > locInTable.TableWidth)
            {
                string line = "";
                int index;
                for (index = startIndex; index < words.Length && PDFUtils.GetStringWidth(gfx, line + " " + words[index], font) < locInTable.TableWidth; ++index)
                    line = line + words[index] + " ";
                // Forces progress when the next word alone exceeds the width; otherwise remaining
                // would never shrink and the outer loop would not end.
                if (index == startIndex && index < words.Length)
                    line = words[index++] + " ";
                wrapped = wrapped + line + "\n";
                startIndex = index;
                ++rows;
                // remaining is rebuilt from the unused words and measured again by the loop
                // condition. rows counts every line, including the final unwrapped one.
                remaining = "";
                for (; index < words.Length; ++index)
                    remaining = remaining + words[index] + " ";
            }
            string text = wrapped + remaining;

            XRect layoutRect = new XRect(locInTable.RightRect.Location, new XSize(locInTable.RightRect.Width, (double)(font.Height * rows)));
            new XTextFormatter(gfx).DrawString(text, font, PDFUtils.TxtBrush, layoutRect);
            // Moves the shared LocationInTable down, so the caller's next row starts below the
            // wrapped block.
            locInTable.CurrY += (double)(font.Height * rows) + locInTable.TextPadding * 2.0;
            XMatrix xmatrix = new XMatrix(1.0, 0.0, 0.0, 1.0, 0.0, (double)(font.Height * rows) + locInTable.TextPadding * 2.0);
            locInTable.LeftRect.Transform(xmatrix);
            locInTable.RightRect.Transform(xmatrix);
        }

        public static readonly XBrush TxtBrush = XBrushes.Black;

        /// <summary>
        /// A mutable cursor shared by WritePropertiesTable and DrawMultiRow. The rectangles are
        /// fields rather than properties, so XRect.Transform on them moves the stored struct in
        /// place and not a copy.
        /// </summary>
        private class LocationInTable
        {
            public double TableWidth;
            /// <summary>
            /// Holds the row separation passed by WritePropertiesTable, used as vertical padding
            /// around wrapped values.
            /// </summary>
            public double TextPadding;
            public XRect LeftRect;
            public XRect RightRect;
            public double CurrY;

            public LocationInTable(
              double tableWidth,
              double txtPadding,
              XRect leftRect,
              XRect rightRect,
              double currY)
            {
                this.TableWidth = tableWidth;
                this.TextPadding = txtPadding;
                this.LeftRect = leftRect;
                this.RightRect = rightRect;
                this.CurrY = currY;
            }
        }

        /// <summary>
        /// Used by DrawCurve to map model coordinates to page points. UnitScale converts model
        /// units to page millimetres, and the paddings are point offsets for the bounding box's
        /// left and top edges.
        /// </summary>
        public class PartPosition
        {
            public double CenteringXPadding;
            public double CenteringYPadding;
            public double UnitScale = 1.0;

            public PartPosition(
              double unitScale,
              double centeringXPadding,
              double centeringYPadding)
            {
                this.UnitScale = unitScale;
                this.CenteringXPadding = centeringXPadding;
                this.CenteringYPadding = centeringYPadding;
            }
        }

        /// <summary>
        /// PageMargin, LineWidth and the font sizes are used as points. WritePropertiesTable lowers
        /// TableFontSize in place when the table overflows.
        /// </summary>
        public class Config
        {
            public PageSize SelectedPageSize = PageSize.A3;
            public int PageMargin = 30;
            public int LineWidth = 1;
            public static readonly Color DefaultColor = Color.Black;
            public Font PageFont = new Font("Arial", 15f);
            public int PartPropertiesFontSize = 15;
            public int TableFontSize = 20;
            public int PartNameFontSize = 30;
            /// <summary>
            /// Names are looked up in the document's PartManager, and each name gets one page, in
            /// list order.
            /// </summary>
            public List<string> PartsToExport = new List<string>();
            /// <summary>
            /// Page millimetres per model millimetre; the page prints it as the ratio 1:(1/Scale).
            /// </summary>
            public double Scale = 1.0;
            public Color LineColor = PDFUtils.Config.DefaultColor;

            public Config()
            {
            }
        }
    }

    public static class PDFReportWriter
    {
        /// <summary>
        /// Returns false without writing when the file is locked or when no page was produced.
        /// Otherwise it saves the PDF and returns true.
        /// </summary>
        public static bool Write(string filename, RhinoDoc doc, PDFUtils.Config config)
        {
            if (Utility.IsFileLocked(filename))
            {
                RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
                return false;
            }
            // Converts model units to millimetres, times the drawing scale. Example: a centimetre
            // model with Scale 0.5 gives 10 × 0.5 = 5 page mm per model unit.
            double unitScale = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters) * config.Scale;
            string unitSystemName = doc.GetUnitSystemName(true, false, true, true);
            PdfDocument pdfDocument = new PdfDocument();
            pdfDocument.Info.Title = doc.Name + " - Pattern Tech Report";
            pdfDocument.Info.Creator = "Zalmedex Pattern Tech";
            // When present, the properties table is written first, so it becomes page 0;
            // WritePropertiesTable depends on this when it discards an overflowing page.
            if (PatternProps.AreContained(doc))
            {
                Dictionary<string, string> patternProps = IxdeTo.PatternProps.Read(doc);
                PDFUtils.WritePropertiesTable(pdfDocument, patternProps, config);
            }
            PartManager partManager = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));
            foreach (string name in config.PartsToExport)
            {
                PatternPart patternPart = partManager.Get(name) as PatternPart;
                PdfPage page = pdfDocument.AddPage();
                page.Size = config.SelectedPageSize;
                page.Orientation = PageOrientation.Landscape;
                XGraphics gfx = XGraphics.FromPdfPage(page);
                XTextFormatter titleFormatter = new XTextFormatter(gfx);
                titleFormatter.Alignment = XParagraphAlignment.Center;
                XFont titleFont = new XFont(config.PageFont.Name, (double)config.PartNameFontSize);
                // A title band across the top, inside the margins, two margins tall.
                XRect layoutRectangle = new XRect((double)config.PageMargin, (double)config.PageMargin, page.Width.Point - (double)config.PageMargin * 2.0, (double)(config.PageMargin * 2));
                titleFormatter.DrawString(name, titleFont, PDFUtils.TxtBrush, layoutRectangle);
                XTextFormatter propertiesFormatter = new XTextFormatter(gfx)
                {
                    Alignment = XParagraphAlignment.Left
                };
                // Eight lines (7, then one more) are reserved for the bottom text block. That sets
                // both the block's top and the space left for the drawing.
                int lineCount = 7;
                double inverseScale = 1.0 / config.Scale;
                string scaleText = inverseScale.ToInvariantString("F3");
                // Whole inverse scales print without decimals: Scale 0.5 gives '1:2', and Scale
                // 0.3 gives '1:3.333'.
                if (inverseScale == (double)(int)inverseScale)
                    scaleText = ((int)inverseScale).ToString();
                string text = I18n.Tr("Image scale") + ": 1:" + scaleText + "\n";
                text = text + I18n.Tr("Model") + ": ";
                string modelName = patternPart.Properties.GetValue("Model Name");
                // Falls back to the document name when the part has no Model Name.
                text = string.IsNullOrEmpty(modelName) ? text + doc.Name + "\n" : text + modelName + "\n";
                text = text + "\n" + I18n.Tr("Area") + ": " + patternPart.Area.ToInvariantString("F3") + " " + unitSystemName + "2";
                text = text + "\n" + I18n.Tr("Peripheral") + ": " + patternPart.Peripheral.ToInvariantString("F3") + " " + unitSystemName;
                text = text + "\n" + I18n.Tr("Theoretic Yield") + ": ";
                double efficiency = patternPart.GetMaxEfficiency();
                // The yield shows 'Invalid' when the part's assessment is not current or when the
                // efficiency is not positive.
                text = (!patternPart.IsCurrentAssessValid() || efficiency <= 0.0 ? text + "Invalid" : text + patternPart.GetMaxEfficiency().ToInvariantString("F3") + "%") + "\n" + I18n.Tr("Material") + ": " + patternPart.GetMaterial().Name;
                ++lineCount;
                XFont propertiesFont = new XFont(config.PageFont.Name, (double)config.PartPropertiesFontSize, XFontStyleEx.Bold);
                double textTop = page.Height.Point - (double)config.PageMargin - propertiesFont.Height * (double)lineCount;
                XPoint loc = new XPoint((double)config.PageMargin, textTop);
                XPoint textBottomRight = new XPoint(page.Width.Point - (double)config.PageMargin, page.Height.Point - (double)config.PageMargin);
                XRect rect = new XRect(loc, textBottomRight);
                BoundingBox boundingBox = patternPart.GetBoundingBox("", true);
                // Half the part's width (and below, half its height) in page points, using the
                // same model-to-millimetre scale as the drawing.
                double halfWidth = XUnit.FromMillimeter((boundingBox.Center.X - boundingBox.Min.X) * unitScale).Point;
                double xPadding = page.Width.Point * 0.5 - halfWidth;
                double halfHeight = XUnit.FromMillimeter((boundingBox.Center.Y - boundingBox.Min.Y) * unitScale).Point;
                // Centres the part vertically within the page height minus the text block height,
                // which is propertiesFont.Height × 8.
                double yPadding = (page.Height.Point - (textBottomRight.Y - loc.Y)) * 0.5 - halfHeight;
                PDFUtils.PartPosition posInfo = new PDFUtils.PartPosition(unitScale, xPadding, yPadding);
                // The part is drawn before the text block, so the text paints over any curve that
                // reaches into it.
                PDFUtils.DrawNodes(doc, patternPart, gfx, config, posInfo);
                propertiesFormatter.DrawString(text, propertiesFont, PDFUtils.TxtBrush, rect);
            }
            if (pdfDocument.PageCount == 0)
                return false;
            pdfDocument.Save(filename);
            return true;
        }
    }
}
