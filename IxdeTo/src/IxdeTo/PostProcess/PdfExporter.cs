/*
 * Writes pattern parts from a Rhino document to a PDF file with PdfSharp, using one of four paging
 * layouts or a single sheet of nested parts. Export picks page sizes from bounding boxes, then
 * hands each part, size and page to WritePart. WritePart builds a function that maps model points
 * to page points and draws hatches, lines, notches, boundaries, cuts, annotations, print boxes and
 * markers in that order. Curves become cubic Bézier control points before they are drawn. One XPen
 * is reused across these steps, so its colour and dash style carry from one group of curves to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using IxdeTo;
using IxdeTo.Exchange;
using IxdeTo.Parts;
using Point3d = Rhino.Geometry.Point3d;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using Rhino.DocObjects;

namespace IxdeTo.PostProcess
{
    /// <summary>
    /// Exporter that reports nesting support; ExportNestedParts handles the nested layout and
    /// Export handles the paged layouts.
    /// </summary>
    class PdfExporter : IExporter
    {
        /// <summary>
        /// Scale factor applied to annotation text heights to get font sizes, and passed to the
        /// dimension renderer.
        /// </summary>
        const float EmToMm = 4.21752f;
        /// <summary>
        /// Shared black brush used for every title, print box and annotation text.
        /// </summary>
        static XBrush m_txtBrush = XBrushes.Black;
        public bool AllowsCustomConfigs { get { return true; } }
        public string FileFilter { get { return "PDF document (*.pdf)|*.pdf"; } }
        public string FileExtension { get { return ".pdf"; } }
        public string Identifier { get { return "PDF.pdf"; } }
        public bool SupportsNesting { get { return true; } }

        /// <summary>
        /// Page size in points for a box: the box width and height plus a margin on each side,
        /// scaled to millimetres. For example, a 100-unit-wide box with margin 10 and unitScale 1
        /// gives 120 mm, about 340.16 pt.
        /// </summary>
        void GetBoundingBoxDimensions(BoundingBox bbox, ExportConfManager.PdfConfig pdfConfig, double unitScale,
            out double bboxWidth, out double bboxHeight)
        {
            bboxWidth = XUnit.FromMillimeter(((bbox.Max.X - bbox.Min.X) + 2 * pdfConfig.PageMargin) * unitScale).Point;
            bboxHeight = XUnit.FromMillimeter(((bbox.Max.Y - bbox.Min.Y) + 2 * pdfConfig.PageMargin) * unitScale).Point;
        }

        /// <summary>
        /// Returns false if the file is locked or saving fails, and true otherwise, including when
        /// no pages were produced. In OnePerMaterial mode the pages are built after the per-part
        /// loop. The other modes build their pages inside that loop.
        /// </summary>
        public bool Export(string filename, RhinoDoc doc, ExportConfig config, Dictionary<string, List<PatternPart>> sizePartMapping)
        {
            // Checked first so that no rendering work is done when the target cannot be written.
            if (Utility.IsFileLocked(filename))
            {
                RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
                return false;
            }

            var pdfConfig = config as ExportConfManager.PdfConfig;

            PdfDocument pdfDoc = new PdfDocument();
            pdfDoc.Info.Title = doc.Name + " - Zalmedex Export";
            pdfDoc.Info.Creator = "Zalmedex Pattern v." + Persistency.CurrentVersionString;

            PdfPage page = null;

            // Box that covers every exported part in every size. It sizes the single page in
            // OnePage mode and every material page.
            BoundingBox allnessBbox = pdfConfig.GetAllPartsBoundingBox(sizePartMapping);
            List<string> sizes = sizePartMapping.Keys.ToList();
            List<PatternPart> partsToExport = PostProcessor.GetPartsToExport(sizePartMapping);
            var progressReporter = new RhinoCustomProgressReporter(0, partsToExport.Count, "PDF progress..");

            // Model units to millimetres, multiplied by the user's scale factor. For example, a
            // document in centimetres with ScaleFactor 1 gives 10.
            double unitScale = Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Millimeters) * pdfConfig.ScaleFactor;
            double partWidth, partHeight;
            GetBoundingBoxDimensions(allnessBbox, pdfConfig, unitScale, out partWidth, out partHeight);

            // In OnePage mode this is the only page created, so every WritePart call below draws
            // onto it.
            if (pdfConfig.Paging==ExportConfManager.PdfConfig.PagingOptions.OnePage)
            {
                page = pdfDoc.AddPage();
                page.Width = new XUnit(partWidth);
                page.Height = new XUnit(partHeight);
            }
            Dictionary<IxdeTo.Exchange.Material,List<PatternPart>> materialParts = new Dictionary<IxdeTo.Exchange.Material, List<PatternPart>>();
            // Groups parts by material, using the material as the dictionary key, so equal
            // materials share one list. Nothing is drawn in this pass.
            if (pdfConfig.Paging==ExportConfManager.PdfConfig.PagingOptions.OnePerMaterial)
            {
                foreach (PatternPart part in partsToExport)
                {
                    IxdeTo.Exchange.Material m=part.GetMaterial();
                    if (!materialParts.Keys.Contains(m))
                    {
                        materialParts.Add(m, new List<PatternPart>() {part});
                    }
                    else
                    {
                        materialParts[m].Add(part);
                    }
                }
            }
            else
            {

                foreach (PatternPart part in partsToExport)
                {
                    // Defaults to the overall box. The paging branches below replace it with a
                    // per-part or per-size box.
                    BoundingBox partBox = allnessBbox;
                    BoundingBox sizeBox = part.GetBoundingBox("", false);
                    if (pdfConfig.Paging == ExportConfManager.PdfConfig.PagingOptions.OnePerPart)
                    {
                        // OnePerPart: one page per part, sized to the part across all sizes, so
                        // every size of the part is overlaid on that page.
                        page = pdfDoc.AddPage();

                        sizeBox = pdfConfig.GetAllSizesPartBoundingBox(part, sizes);
                        double pWidth, pHeight;
                        GetBoundingBoxDimensions(sizeBox, pdfConfig, unitScale, out pWidth, out pHeight);

                        page.Width = new XUnit(pWidth);
                        page.Height = new XUnit(pHeight);

                        partBox = sizeBox;
                    }
                    // Print the part of all the fitting sizes
                    if (sizes.Count > 0)
                    {
                        for (int i = 0; i < sizes.Count; i++)
                        {
                            string size = sizes[i];
                            // A part is drawn only for the sizes whose mapping lists it.
                            if (sizePartMapping[size].Contains(part))
                            {
                                // OnePerSize: a new page for each part and size pair, sized to the
                                // part's box in that size alone.
                                if (pdfConfig.Paging == ExportConfManager.PdfConfig.PagingOptions.OnePerSize)
                                {
                                    page = pdfDoc.AddPage();
                                    sizeBox = part.GetBoundingBox(size, false);
                                    
                                    double pWidth, pHeight;
                                    GetBoundingBoxDimensions(sizeBox, pdfConfig, unitScale, out pWidth, out pHeight);
                                    page.Width = new XUnit(pWidth);
                                    page.Height = new XUnit(pHeight);
                                    partBox = sizeBox;
                                }
                                WritePart(doc, pdfDoc, pdfConfig, page, part, size, partBox, Transform.Identity);
                            }
                         }
                    }
                    else // No size currentyl selected, default size exported
                    {
                        // With no sizes, OnePerSize still gives each part its own page, sized to
                        // the part's box for the empty size.
                        if (pdfConfig.Paging == ExportConfManager.PdfConfig.PagingOptions.OnePerSize)
                        {
                            page = pdfDoc.AddPage();
                            double pWidth, pHeight;
                            GetBoundingBoxDimensions(sizeBox, pdfConfig, unitScale, out pWidth, out pHeight);
                            page.Width = new XUnit(pWidth);
                            page.Height = new XUnit(pHeight);
                            partBox = sizeBox;
                        }

                        WritePart(doc, pdfDoc, pdfConfig, page, part, "", partBox, Transform.Identity);
                    }

                    // Progress advances once per part in these modes, regardless of how many sizes
                    // were drawn.
                    progressReporter.ReportProgress(1);
                }
            }

            // Add a page for each material
            foreach (var m in materialParts.Keys)
            { 
                // Without sizes, each material gets one page holding all of its parts in the
                // default size.
                if (sizes.Count == 0)
                {

                    page = pdfDoc.AddPage();
                    page.Width = new XUnit(partWidth);
                    page.Height = new XUnit(partHeight);

                    foreach (PatternPart part in materialParts[m])
                    {
                        WritePart(doc, pdfDoc, pdfConfig, page, part, "", allnessBbox, Transform.Identity);
                        progressReporter.ReportProgress(1);
                    }
                    continue;
                }
                // With sizes, each material gets one page per size. Every page is sized to the
                // overall box, so all parts share one coordinate frame. For example, 2 materials
                // and 3 sizes give 6 pages.
                foreach (string size in sizes)
                {
                    page = pdfDoc.AddPage();
                    page.Width = new XUnit(partWidth);
                    page.Height = new XUnit(partHeight);

                    foreach (PatternPart part in materialParts[m])
                    {
                        WritePart(doc, pdfDoc, pdfConfig, page, part, size, allnessBbox, Transform.Identity);
                        progressReporter.ReportProgress(1);
                    }
                }
            }
            progressReporter.HideReportProgress();
            // Happens when there were no parts in a non-OnePage mode. Nothing is written to disk,
            // and the call still counts as a success.
            if (pdfDoc.PageCount == 0) // No pages added
                return true;

            try
            {
                pdfDoc.Save(filename);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine(I18n.Tr("Couldn't write to target file"));
                Logger.Error(e.Message);
                Logger.Error(e.StackTrace);
                
                return false;
            }
            return true;
        }

        public List<ExportConfig> GetConfigurations() { return ExportConfManager.GetConfigs<ExportConfManager.PdfConfig>(); }

        /// <summary>
        /// Draws one part in one size onto a page. In most paging modes it draws into an XForm that
        /// is stamped onto the page at the end. In OnePerSize it draws onto the page's graphics
        /// directly. An empty bbox makes it fall back to the part's own box. nestingTrans is
        /// applied to every point before page mapping.
        /// </summary>
        void WritePart(RhinoDoc doc, PdfDocument pdfDoc, ExportConfManager.PdfConfig config, PdfPage page, PatternPart part, string size, BoundingBox bbox, Transform nestingTrans)
        {
            // Graphics on the page itself. The title is always drawn here, even when the rest of
            // the part goes into a form.
            XGraphics htmlGfx = XGraphics.FromPdfPage(page);

            XForm form = null;
            XGraphics gfx = null;

            XFont defaultFont = new XFont(config.PageFont.Name, config.PageFont.Size);
            

            // A default BoundingBox counts as "no box given". The part's box for this size is used
            // instead, and the second argument depends on whether print boxes are exported.
            if (bbox.Equals(new BoundingBox()))
            {
                bbox = part.GetBoundingBox(size, !config.ExportPrintBox);
            }

            // Page title
            if (config.Paging != ExportConfManager.PdfConfig.PagingOptions.OnePage)
            {
                string title = "";
                switch (config.Paging)
                {
                    case ExportConfManager.PdfConfig.PagingOptions.OnePerPart:
                        title = part.Name;
                        break;
                    case ExportConfManager.PdfConfig.PagingOptions.OnePerSize:
                        title = part.Name + " " + size;
                        break;
                    case ExportConfManager.PdfConfig.PagingOptions.OnePerMaterial:
                        // Trim removes the trailing space when size is empty. For example,
                        // material "Denim" with size "" gives "Denim".
                        title = (part.GetMaterial().Name + " " + size).Trim();
                        break;
                }
                XTextFormatter formatter = new XTextFormatter(htmlGfx);
                // The title band starts at the margin and is two margins tall. PageMargin is used
                // here directly as a point value.
                XRect titleRect = new XRect(config.PageMargin, config.PageMargin,
                    page.Width.Point - config.PageMargin * 2, config.PageMargin * 2);
                formatter.Alignment = XParagraphAlignment.Center;
                XFont titleFont = new XFont(config.PageFont.Name, config.PartNameSize, XFontStyleEx.Bold);
                formatter.DrawString(title, titleFont, m_txtBrush, titleRect);
            }

            // In OnePerSize mode gfx stays null and falls back to the page graphics below.
            if (config.Paging!=ExportConfManager.PdfConfig.PagingOptions.OnePerSize)
            {
                // This is to apply nesting transform to the whole part
                form = new XForm(pdfDoc, page.Width, page.Height);
                gfx = XGraphics.FromForm(form);
            }

            if (gfx == null)
                gfx = htmlGfx;
            
            
            // Compute a trafo matrix for apply to every point of the pattern
            double unitScale = Rhino.RhinoMath.UnitScale(doc.ModelUnitSystem, Rhino.UnitSystem.Millimeters) * config.ScaleFactor;

            Func<Point3d,XPoint> pointTrafo = null;
            // Built from the same unitScale and box used to size the page, which keeps the part
            // centred on the page.
            pointTrafo = ComputeTrafo(unitScale, bbox, page, nestingTrans);

            // Not used for drawing; it is replaced before the notches.
            XPen pen = new XPen(XColor.FromArgb(config.DrawLineColor.ToArgb()), config.CutLineWidth);
            

            // Hatches
            foreach (HatchNode hNode in part.GetHatches())
            {
                Hatch hatch = hNode.GetCachedHatch(size);
                Color hColor = hNode.Data.ObjectColor;
                XColor xHatchColor = XColor.FromArgb(hColor.ToArgb());
                XPen hatchPen = new XPen(xHatchColor, config.HatchLineWidth);
                XSolidBrush hatchBrush = new XSolidBrush(xHatchColor);
                Rhino.DocObjects.HatchPattern pattern = doc.HatchPatterns[hNode.Data.PatternIndex];

                Curve[] curves;
                Line[] hatchLines;
                Brep solidHatch;
                // The hatch's own scale is multiplied by the configured HatchScale. The output
                // curves are the fill boundaries, the lines are the pattern strokes, and the Brep
                // is set for solid fills.
                hatch.CreateDisplayGeometry(pattern, hNode.Data.Scale * config.HatchScale,
                    out curves, out hatchLines, out solidHatch);

                foreach (Line hLine in hatchLines)
                {
                    WriteCurve(hLine.ToNurbsCurve(), config, gfx, hatchPen,pointTrafo);
                }
                // Solid hatch get processed just if no "mathmatical" hatch block was found
                if (hatchLines.Length==0 && solidHatch != null)
                {
                    WriteSolidHatch(curves, config, gfx, hatchBrush,pointTrafo);
                }
            }

            // Others lines (construction, internal, creases,pence); notches are not included since they need a few different settings
            WriteLines(doc,config, gfx, part, size, pointTrafo);

            // Fresh pen for the notches, the boundary, cuts and stabs: cut width with the
            // draw-line colour, later overridden per node.
            pen = new XPen(XColor.FromArgb(config.DrawLineColor.ToArgb()), config.CutLineWidth);
            // Notches
            foreach (NotchNode node in part.GetNotches())
            {
                // The node is evaluated for this size before its cached curve for that size is
                // read.
                node.EvaluateNode(size);
                Curve curve = node.GetCachedCurve(size);

                // The pen is changed in place and carries over. A node whose object can't be found
                // keeps the previous node's dash style.
                SetPenLineStyleFromNode(doc, config, node, ref pen);
                WriteCurve(curve.ToNurbsCurve(), config, gfx, pen, pointTrafo);
            }


            var boundary = part.GetExternalBoundary();
            if (boundary != null)
            {
                // The semantic chooses whether the boundary includes size codes.
                var semantics = config.ExportSizeCode ? GeometrySemantic.CutBoundary : GeometrySemantic.CutBoundaryNoSizeCodes;
                var boundaryGeom = boundary.CreateGeometryForSemantic(semantics, size);
                Curve boundaryCurve = boundaryGeom.Curve;
                SetPenLineStyleFromNode(doc, config, boundary, ref pen);
                // When entity colours are off, the cut colour replaces the draw colour set on the
                // pen earlier.
                if (!config.UseEntityColors)
                    pen.Color = XColor.FromArgb(config.CutLineColor.ToArgb());
                WriteCurve(boundaryCurve.ToNurbsCurve(), config, gfx, pen, pointTrafo);
            }

            var cutBoundCurves = new List<Curve>();
            if (config.ExportSizeCode)
                cutBoundCurves = part.GetBoundaryCurves(size, GeometrySemantic.CutBoundary, boundary != null);
            else 
                cutBoundCurves = part.GetBoundaryCurves(size, GeometrySemantic.CutBoundaryNoSizeCodes, boundary != null);

            // Cut curves, simple cuts and stabs all reuse the pen as it was left by the boundary
            // or the last notch.
            foreach (Curve cutCurve in cutBoundCurves)
            {
                WriteCurve(cutCurve.ToNurbsCurve(), config, gfx, pen, pointTrafo);
            }

            // Simple cuts
            foreach (PatternNode node in part.GetAllSimpleCuts(size))
                WriteCurve(node.GetCachedCurve(size).ToNurbsCurve(), config, gfx, pen, pointTrafo);
            

            // Stabs
            foreach (var c in part.GetAllStabCurves(size))
            {
                WriteCurve(c.ToNurbsCurve(), config, gfx, pen, pointTrafo);
            }

            // Adapts the page mapping to the dimension renderer, which takes separate x and y
            // values and expects float points. Z is fixed at 0.
            Func<double, double, PointAdapter> ptrafo = (ptX, ptY) =>
            {
                XPoint pt = pointTrafo(new Point3d(ptX, ptY, 0));
                return new PointAdapter((float)pt.X, (float)pt.Y);
            };

            // IDs of free texts, used below to skip annotations that are drawn as curves when
            // FreeTextsAsLines is set.
            List<Guid> textEntitiesIdList = new List<Guid>();
            foreach(TextObject textObject in part.GetFreeTexts())
            {
                textEntitiesIdList.Add(textObject.Id);
            }

            foreach (var guid in part.GetValidAnnotations())
            {
                // An annotation is drawn as text unless free texts are rendered as lines and this
                // annotation is one of those free texts.
                if (!config.FreeTextsAsLines || !textEntitiesIdList.Contains(guid))
                {
                    RhinoObject obj = Utility.FindObject(doc, guid);
                    if (obj is AnnotationObjectBase annotationBase)
                    {
                        DimensionAdapterObject adapterObject;
                        adapterObject = DimensionAdapter.GetDimensionAdapterObject(annotationBase);
                        // Annotations with a dimension adapter are rendered through it. All others
                        // fall back to plain rotated text at the annotation plane's origin.
                        if (adapterObject != null)
                        {
                            PDFGraphicsAdapter adapter = new PDFGraphicsAdapter(gfx);
                            adapterObject.RenderOnGraphics(adapter, ptrafo, EmToMm, Color.Black, Color.Black);
                        }
                        else
                        {
                            AnnotationBase annotation = annotationBase.Geometry as AnnotationBase;
                            Point3d pt = annotation.Plane.Origin;
                            annotation.GetBoundingBox(true);
                            XPoint pd = pointTrafo(pt);
                            
                            double lineAngle = Vector3d.VectorAngle(Plane.WorldXY.XAxis, annotation.Plane.XAxis);
                            XGraphicsState state = gfx.Save();
                            // Rotates about the mapped anchor point. The sign is negated because
                            // page Y runs downward while model Y runs upward.
                            gfx.RotateAtTransform(-RhinoMath.ToDegrees(lineAngle), pd);
                            string s = Utility.GetTextString(annotation)?.Trim();
                            if (!string.IsNullOrEmpty(s))
                            {
                                XFont font = new XFont(annotation.Font.FamilyName, annotation.TextHeight * EmToMm);
                                WriteString(s, gfx, pd, font, m_txtBrush);
                            }
                            // Restores the saved state so the rotation does not affect later
                            // drawing on gfx.
                            gfx.Restore(state);
                        }
                    }
                }
            }

            if (config.ExportPrintBox)
            {
                foreach (PrintBoxNode printNode in part.GetPrintBoxes())
                {
                    // Text anchor is the print box anchor for this size, offset by its distance
                    // vector for the same size.
                    Point3d txtPt = printNode.GetAnchorPoint(size, true) +
                                    printNode.GetDistance(size);
                    XPoint trafoPt = pointTrafo(txtPt);
                    string[] lines = printNode.CreateText(part.Name, size);
                    WriteStrings(lines, gfx, trafoPt, defaultFont, m_txtBrush);
                }
            }

            // Resets the colour after annotations, so markers start from the cut colour.
            // SetPenLineStyleFromNode replaces it only when entity colours are on.
            pen.Color = XColor.FromArgb(config.CutLineColor.ToArgb());
            // White and black marker curves
            foreach (PatternNode node in part.GetNodesBySemantic(NodeSemantic.Marker))
            {
                Curve crv = node.GetCachedCurve(size);
                SetPenLineStyleFromNode(doc, config, node, ref pen);
                WriteCurve(crv.ToNurbsCurve(), config, gfx, pen, pointTrafo);
            }

            // Closes drawing on gfx. When a form was used, it is then drawn onto the page at the
            // origin with the same page size. In OnePerSize gfx is the page graphics, so this one
            // dispose closes it.
            gfx.Dispose();
            if (form != null)
            {
                // form must not be disposed... or not trivially... 
                htmlGfx.DrawImage(form, 0, 0);
                htmlGfx.Dispose();
            }
        }

        /// <summary>
        /// Splits on '\n' so that multi-line annotation text is written one line per row.
        /// </summary>
        void WriteString(string str,
           XGraphics gfx, XPoint pt, XFont font, XBrush  brush)
        {
            string[] substrings = str.Split('\n');
            WriteStrings(substrings, gfx, pt, font, brush);
        }

        /// <summary>
        /// Each line is drawn at pt, then pt moves down by that line's measured height. pt is a
        /// struct copy, so the caller's point is unchanged.
        /// </summary>
        void WriteStrings(string[] lines,
            XGraphics gfx, XPoint pt, XFont font, XBrush brush)
        {
            foreach (string s in lines)
            {
                XSize size = gfx.MeasureString(s, font);
                gfx.DrawString(s, font, brush, pt);
                pt.Y += size.Height;
            }
        }

        /// <summary>
        /// Draws accessory lines, annotation-node rectangles and texts, and optionally free texts
        /// as curves. All of them share one pen set to the draw-line colour and width.
        /// </summary>
        static void WriteLines(
            RhinoDoc doc,
            ExportConfManager.PdfConfig config, XGraphics gfx, PatternPart part, string size,
            Func<Point3d,XPoint> pointTrafo)
        {
            XPen pen = new XPen(XColor.FromArgb(config.DrawLineColor.ToArgb()), config.DrawLineWidth);
            foreach (PatternNode node in part.GetAccessoryLines())
            {
                // Notches are skipped here because WritePart draws them with the cut-line width.
                if(!(node is NotchNode))
                {
                    SetPenLineStyleFromNode(doc, config, node, ref pen);
                    // Multi-object nodes hold one cached curve per object for the size. Null
                    // entries are skipped.
                    if(node is MultiObjectNode moNode)
                    {
                        var curves = moNode.GetMultiCachedCurve(size);
                        foreach (var curve in curves)
                        {
                            if (curve != null)
                            {
                                // Write the line with the same color of the anchor curve, it's possible to be in the future indipendent for each line object
                                // Some calls to GetBoundingBox, otherwise it can lead to some NRE on faulty curves
                                curve.GetBoundingBox(true);
                                WriteCurve(curve.ToNurbsCurve(), config, gfx, pen, pointTrafo);
                            }
                        }
                    }
                    else
                    {
                        Curve curve = node.GetCachedCurve(size);
                        if (curve != null)
                        {
                            // Write the line with the same color of the anchor curve, it's possible to be in the future indipendent for each line object
                            // Some calls to GetBoundingBox, otherwise it can lead to some NRE on faulty curves
                            curve.GetBoundingBox(true);
                            NurbsCurve nurbs = curve.ToNurbsCurve();
                            if(nurbs!=null)
                                WriteCurve(nurbs, config, gfx, pen, pointTrafo);
                        }
                    }
                    
                }
            }

            foreach (var n in part.GetAnnotationNodes())
            {
                if(n.IsValid)
                {
                    // Rectangles are looked up by ID, and only polyline geometry is drawn. Each
                    // vertex is mapped, and the vertices are joined with straight segments.
                    foreach (Guid g in n.RectanglesIdList)
                    {
                        var rect = Utility.FindObject(doc, g);
                        if (rect != null)
                        {
                            var polyCrv = rect.Geometry as PolylineCurve;
                            if (polyCrv != null && polyCrv.TryGetPolyline(out Polyline polyline))
                            {
                                XPoint[] txrPts = new XPoint[polyline.Count];
                                for (int i = 0; i < polyline.Count; i++)
                                {
                                    txrPts[i] = pointTrafo(polyline[i]);
                                }
                                gfx.DrawLines(pen, txrPts);
                            }
                        }
                    }
                    // Annotation-node texts are drawn in black at the text plane's origin, sized
                    // by text height times EmToMm, with no rotation.
                    foreach (var g in n.TextEntitiesIdList)
                    {
                        var txt = Utility.FindObject(doc, g);
                        if (txt != null)
                        {
                            var txtEnt = txt.Geometry as TextEntity;
                            if (txtEnt != null)
                            {
                                string s = Utility.GetTextString(txtEnt)?.Trim();
                                if (!string.IsNullOrEmpty(s))
                                {
                                    XFont font = new XFont(txtEnt.Font.FamilyName, txtEnt.TextHeight * EmToMm);
                                    XPoint pd = pointTrafo(txtEnt.Plane.Origin);
                                    gfx.DrawString(s, font, new XSolidBrush(XColors.Black), pd);
                                }
                            }
                        }
                    }
                }
            }

            // Only the width changes here. Colour and dash style stay as the last accessory node
            // left them. Curves come through the callback.
            if (config.FreeTextsAsLines)
            {
                pen.Width = config.FreeTextWidth;
                Utility.ProcessPartFreeTextCurves(part, (Curve[] crvs) =>
                {
                    foreach (var crv in crvs)
                    {
                        WriteCurve(crv.ToNurbsCurve(), config, gfx, pen, pointTrafo);
                    }
                });
            }
        }

        /// <summary>
        /// Sets colour (when entity colours are on) and dash pattern on the pen, from the object's
        /// linetype or its layer's. An out-of-range index, such as -1 for the default continuous
        /// linetype, draws solid; a missing object leaves the dash style as it was.
        /// </summary>
        static void SetPenLineStyleFromNode(RhinoDoc doc,ExportConfManager.PdfConfig config,PatternNode node,ref XPen pen)
        {
            if (config.UseEntityColors)
            {
                pen.Color = XColor.FromArgb(node.GetNodeColor().ToArgb());
            }
            var o = Utility.FindObject(doc, node.RhinoId);
            if (o != null)
            {
                var linetypeSource = o.Attributes.LinetypeSource;
                Linetype linetype = null;
                int ltypeIndex = 0;
                // The linetype index comes from the object itself or from its layer, following the
                // object's linetype source.
                if (linetypeSource == ObjectLinetypeSource.FromObject)
                {
                    ltypeIndex = o.Attributes.LinetypeIndex;
                }
                else
                {
                    // from layer
                    ltypeIndex = doc.Layers[o.Attributes.LayerIndex].LinetypeIndex;
                }

                var linetypes = doc.Linetypes;
                if (ltypeIndex >= 0 && ltypeIndex < linetypes.Count)
                {
                    linetype = linetypes[ltypeIndex];
                }
                else
                {
                    pen.DashStyle = XDashStyle.Solid;
                }
                if (linetype!=null)
                {
                    if (linetype.SegmentCount > 1)
                    {
                        double segLen = 0;
                        bool isSpace = false;
                        List<double> dashArray = new List<double>();
                        // Each linetype segment, dash or space, becomes one dash-array entry at
                        // 2.5 times its length, and zero-length segments count as 0.2. For
                        // example, segments 1.0 and 0.5 give [2.5, 1.25].
                        for (int i = 0; i < linetype.SegmentCount; i++)
                        {
                            linetype.GetSegment(i, out segLen, out isSpace);
                            double length = segLen == 0 ? 0.2 : segLen;
                            dashArray.Add(length * 2.5);
                        }
                        pen.DashStyle = XDashStyle.Custom;
                        pen.DashPattern = dashArray.ToArray();
                    }
                    else
                    {
                        // A linetype with a single segment is drawn solid.
                        pen.DashStyle = XDashStyle.Solid;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static void WriteCurve(
            NurbsCurve curve, ExportConfig cfg, XGraphics gfx,
            XPen pen, Func<Point3d, XPoint> pointTrafo
        )
        {
            // Null curves are ignored, and so are curves rejected by CheckCurve: short curves
            // unless degenerate export is enabled.
            if (curve == null || !CheckCurve(curve,cfg))
                return;

            // The points form one chain: a start point, then three points per cubic segment, which
            // is the layout DrawBeziers takes.
            XPoint[] pts = GetBezierPoints(curve, pointTrafo);
            gfx.DrawBeziers(pen, pts);
        }

        /// <summary>
        /// Splits the NURBS curve into cubic Bézier spans and flattens their control points into
        /// one shared chain. Every span after the first reuses the previous span's end point. For
        /// example, two spans give 1 + 3 + 3 = 7 points. If no span can be created, it returns an
        /// empty array.
        /// </summary>
        static XPoint[] GetBezierPoints(NurbsCurve curve, Func<Point3d, XPoint> pointTrafo)
        {
            // This obtains 1 or *more* bezier curves..
            var beziers = BezierCurve.CreateCubicBeziers(curve, 0.01, 0.01);
            if (beziers == null || beziers.Length == 0)
            {
                Logger.Warning("BezierCurve was not created");
                return new XPoint[] { };
            }
            List<Point3d> pl = new List<Point3d>();

            // get the beginning points of first curve..
            pl.Add(beziers[0].GetControlVertex3d(0));
            for (int i = 0; i < beziers.Length; i++)
            {
                BezierCurve bez = beziers[i];
                for (int iVert = 1; iVert < bez.ControlVertexCount; iVert++)
                {
                    pl.Add(bez.GetControlVertex3d(iVert));
                }
            }

            XPoint[] pts = new XPoint[pl.Count];
            for (int i = 0; i < pl.Count; i++)
            {
                // Apply final transformation
                pts[i] = pointTrafo(pl[i]);
            }

            return pts;
        }

        static bool CheckCurve(NurbsCurve curve, ExportConfig cfg)
        {
            if (curve == null)
                return false;

            // Curves shorter than 0.01 model units count as degenerate and are dropped unless the
            // config exports them.
            if (curve.IsShort(0.01) && !cfg.ExportDegenerate)
            {
                Logger.Warning("Skipping degenerate curve");
                return false;
            }
            if (curve == null)
            {
                Logger.Warning("Null nurbs curve found exporting to PDF");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the hatch boundary curves as one path. Each curve becomes its own closed figure,
        /// and the even-odd fill turns inner loops into holes. If any curve fails CheckCurve,
        /// nothing is filled at all.
        /// </summary>
        static void WriteSolidHatch(Curve[] curves, ExportConfig cfg, XGraphics gfx, XBrush brush,
            Func<Point3d,XPoint> pointTrafo)
        {
            if (curves.Count() < 1)
                return;

            foreach (Curve c in curves)
            {
                if (!CheckCurve(c.ToNurbsCurve(),cfg))
                    return;
            }

            Curve curve1 = curves[0];
            XGraphicsPath gp = new XGraphicsPath();
            XPoint[] pts = GetBezierPoints(curve1.ToNurbsCurve(), pointTrafo);
            gp.FillMode = XFillMode.Alternate;
            gp.AddBeziers(pts);
            gp.CloseFigure();
            foreach (Curve c in curves)
            {
                // Reference comparison skips the first curve, which was already added above.
                if (c == curves[0])
                    continue;
                XPoint[] pts2 = GetBezierPoints(c.ToNurbsCurve(), pointTrafo);
                gp.AddBeziers(pts2);
                gp.CloseFigure();
            }

            // A transparent pen gives a fill without a visible outline.
            gfx.DrawPath(new XPen(XColors.Transparent), brush, gp);
        }

        /// <summary>
        /// Returns a function that maps a model point to page points. It applies the nesting
        /// transform, scales to millimetres and then points, flips Y, and shifts so the box centre
        /// lands on the page centre. For example, on a 340.16 pt page with a box 100 mm wide, the
        /// half-width is 141.73 pt, so the box's left edge maps to 28.35 pt.
        /// </summary>
        static Func<Point3d, XPoint> ComputeTrafo(double unitScale, BoundingBox bbox, PdfPage page, Transform nestingTrans)
        {
            double lpDeltaX = XUnit.FromMillimeter((bbox.Center.X - bbox.Min.X) * unitScale).Point;
            var pageCenterX = page.Width * 0.5;
            // Horizontal shift that places the box's minimum X so the box's centre ends up on the
            // page centre.
            double paddingFromCenterOffsetX = pageCenterX.Point - lpDeltaX;

            double lpDeltaY = XUnit.FromMillimeter((bbox.Center.Y - bbox.Min.Y) * unitScale).Point;
            var pageCenterY = page.Height * 0.5;
            double paddingFromCenterOffsetY = pageCenterY.Point - lpDeltaY;

            return (pt) =>
            {
                pt.Transform(nestingTrans);
                double xCoord = XUnit.FromMillimeter((pt.X - bbox.Min.X) * unitScale).Point + paddingFromCenterOffsetX;
                // Y is measured down from the box's maximum, because PDF Y grows downward. The top
                // of the box therefore maps to the top offset.
                double yCoord = XUnit.FromMillimeter(((-pt.Y + bbox.Max.Y)) * unitScale).Point + paddingFromCenterOffsetY;
                return new XPoint(xCoord, yCoord);
            };
        }

        /// <summary>
        /// Draws every nested part onto one page sized to the sheet. Each part is placed by its own
        /// nesting transform. Returns false only if saving throws.
        /// </summary>
        public bool ExportNestedParts(string filename, RhinoDoc doc, ExportConfig config, string size, Dictionary<PatternPart, Transform> nestingTrans, Eto.Drawing.Size sheet)
        {
            var pdfDoc = new PdfDocument();
            var pdfConfig = config as ExportConfManager.PdfConfig;

            var page = pdfDoc.AddPage();

            double scale = Units.GetUnitScale(doc.ModelUnitSystem);
            // The sheet dimensions are multiplied by the document's unit scale and treated as
            // millimetres.
            page.Width = XUnit.FromMillimeter((sheet.Width) * scale);
            page.Height = XUnit.FromMillimeter((sheet.Height) * scale);
            // Sheet size = square = not matter... the part is located at real position by the nesting transformtion
            BoundingBox bbox = new BoundingBox() { Min = Point3d.Origin, Max = new Point3d(sheet.Width, sheet.Height, 0) };
            foreach (var np in nestingTrans)
            {
                // The config's paging mode still applies inside WritePart, so it controls whether
                // a title is drawn and whether drawing goes through a form.
                WritePart(doc, pdfDoc, pdfConfig, page, np.Key, size, bbox, np.Value);
            }

            try
            {
                pdfDoc.Save(filename);
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e.Message + "\n" + e.StackTrace);
                return false;
            }
        }

    }
}
