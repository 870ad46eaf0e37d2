/*
 * Writes pattern parts to HPGL plotter files (.plt) as text commands. Export checks the target
 * file and config, sizes a canvas with ComputeFinalBoundingBox, writes the header with
 * InitialiseDocument, then passes each part through AddPart, directly or via ExportSingle. AddPart
 * emits each kind of part geometry in a fixed order. For each item it resolves a colour with
 * GetColorToApply and a line style with SetPenLineStyleFromNode or SetPenLineStyleFromAttributes.
 * DrawCurve, DrawStabs, DrawText and DrawPrintBox then emit the pen commands, shifting every
 * coordinate by a per-part layout offset. Output goes either to one file or to one file per size.
 */
using IxdeTo.Parts;
using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace IxdeTo.PostProcess
{
    internal class HPGLExporter : IExporter
    {
        /// <summary>
        /// Standard numeric format with six decimals, used by Fmt for every coordinate, width and
        /// scale value written.
        /// </summary>
        private const string DoubleFormat = "F6";
        /// <summary>
        /// Maps each size key to a pen number. It is rebuilt from scratch on every multi-size
        /// single-file export, so it only reflects the most recent call.
        /// </summary>
        private static Dictionary<string, int> s_sizeColours = null;

        public HPGLExporter()
        { }

        /// <summary>
        /// Custom HPGL configurations may be created in addition to the application-defined ones.
        /// </summary>
        public bool AllowsCustomConfigs
        {
            get { return true; }
        }

        public string FileFilter
        {
            get { return "HPGL - Hewlett-Packard Graphics Language (*.plt)|*.plt"; }
        }

        public string FileExtension
        {
            get { return ".plt"; }
        }
        public string Identifier
        {
            get { return "HPGL.plt"; }
        }
        /// <summary>
        /// Nesting is not supported; ExportNestedParts below returns false accordingly.
        /// </summary>
        public bool SupportsNesting
        {
            get { return false; }
        }

        public List<ExportConfig> GetConfigurations()
        {
            // Only configurations of the HPGL config type are offered for this exporter.
            return ExportConfManager.GetConfigs<ExportConfManager.HPGLConfig>();
        }

        public bool Export(string filename, RhinoDoc doc, ExportConfig config, Dictionary<string, List<PatternPart>> sizePartMapping)
        {
            // Export gives up before creating any directory or file if the target is locked.
            if (Utility.IsFileLocked(filename))
            {
                RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
                return false;
            }

            // Any config that is not an HPGLConfig makes the export fail with false rather than
            // throwing.
            ExportConfManager.HPGLConfig hpglConfig = config as ExportConfManager.HPGLConfig;
            if (hpglConfig == null)
                return false;

            bool success = true;
            // basename is the full path without extension. For example, out/shirt.plt becomes
            // out/shirt.
            string basename = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
            // The key order captured here fixes both the per-size file loop and the row index i
            // used for vertical layout offsets.
            List<string> sizeList = sizePartMapping.Keys.ToList();
            RhinoCustomProgressReporter progressReporter = new RhinoCustomProgressReporter(0, sizeList.Count, "HPGL progress..", true, true);
            // In per-size mode a folder named after the file is created, and each size is written
            // there. For example, out/shirt.plt with size M gives out/shirt/shirt_M.plt.
            if (hpglConfig.UseOneFilePerSize)
            {
                try
                {
                    Directory.CreateDirectory(basename);
                    // basename now points inside the new folder, so every per-size file shares the
                    // original file stem.
                    basename = Path.Combine(basename, Path.GetFileNameWithoutExtension(filename));
                }
                catch (Exception)
                {
                    // Directory creation failure aborts the whole export; no size is written.
                    Logger.Error("Couldn't create directory for .plt export");
                    return false;
                }
                foreach (string size in sizeList)
                {
                    // Sizes are sanitized because they become part of a file name.
                    string sanitizedSize = Utility.SanitizeFileName(size);
                    string sizeOutputFilename = basename + "_" + sanitizedSize + ".plt";
                    double maxWidth = 0;
                    double maxHeight = 0;
                    // A one-entry dictionary is built so ComputeFinalBoundingBox sizes the canvas
                    // from this size's parts only, not from all sizes.
                    Dictionary<string, List<PatternPart>> dictionary = new Dictionary<string, List<PatternPart>>();
                    dictionary.Add(size, sizePartMapping[size]);
                    BoundingBox finalSizeBox = ComputeFinalBoundingBox(doc, config, dictionary, out maxWidth, out maxHeight);
                    try
                    {
                        using (StreamWriter file = new StreamWriter(sizeOutputFilename))
                        {
                            try
                            {
                                InitialiseDocument(doc, file, hpglConfig, finalSizeBox);
                                // Each per-size file lays out only its own parts, so maxWidth and
                                // maxHeight come from that size alone.
                                ExportSingle(file, doc, hpglConfig, size, dictionary[size], new Point2d(maxWidth, maxHeight));
                            }
                            catch (IOException ioe)
                            {
                                // An I/O error in one size marks the export as failed but the loop
                                // continues with the remaining sizes.
                                Logger.Error(ioe.Message + "\n" + ioe.StackTrace);
                                success = false;
                            }
                            finally
                            {
                                file.Close();
                            }
                        }
                    }
                    catch (IOException ioe)
                    {
                        Logger.Error(ioe.Message + "\n" + ioe.StackTrace);
                        success = false;
                    }

                    // Progress advances once per size, matching the total of sizeList.Count given
                    // to the reporter.
                    progressReporter.ReportProgress(1);
                }
                progressReporter.HideReportProgress();
            }
            else
            {
                double maxWidth = 0;
                double maxHeight = 0;
                // In single-file mode the canvas and the maximum part dimensions are computed
                // across every size together.
                BoundingBox finalSizeBox = ComputeFinalBoundingBox(doc, config, sizePartMapping, out maxWidth, out maxHeight);
                using (StreamWriter file = new StreamWriter(filename))
                {
                    try
                    {
                        InitialiseDocument(doc, file, hpglConfig, finalSizeBox);
                        
                        Point2d maxBBoxDimensions = new Point2d(maxWidth, maxHeight);
                        // A lone empty size key means the document has no sizes; parts are then
                        // exported as one group with an empty size string.
                        if (sizeList.Count == 1 && string.IsNullOrEmpty(sizeList[0]))
                            ExportSingle(file, doc, hpglConfig, "", sizePartMapping[sizeList[0]], maxBBoxDimensions);
                        else
                        {
                            // Pens start at 10 and step by 3 per size. For example, three sizes
                            // get pens 10, 13 and 16.
                            s_sizeColours = new Dictionary<string, int>();
                            int pen = 10;
                            for (int i = 0; i < sizeList.Count; ++i)
                            {
                                s_sizeColours.Add(sizeList[i], pen);
                                pen += 3;
                            }
                            Utility.GetIdFromDoc(doc);
                            for (int i = 0; i < sizeList.Count; ++i)
                            {
                                string size = sizeList[i];
                                List<PatternPart> parts = sizePartMapping[size];
                                for (int j = 0; j < parts.Count; ++j)
                                {
                                    PatternPart part = parts[j];
                                    // Offsets use the largest part width and height as a uniform
                                    // cell. With LayoutParts, part j moves j cells right. With
                                    // LayoutSizes as well, size i moves i cells up. With only
                                    // LayoutSizes, every part-size pair gets its own row: with 3
                                    // sizes, part j=1 of size i=2 sits at row 3*1+2=5.
                                    if (hpglConfig.LayoutParts || hpglConfig.LayoutSizes)
                                    {
                                        // offset x incrementally for each part
                                        double offsetX = hpglConfig.LayoutParts ? j * maxBBoxDimensions.X : 0;
                                        // offset y incrementally for each size
                                        double offsetY = 0;
                                        if (hpglConfig.LayoutSizes)
                                            offsetY = hpglConfig.LayoutParts ? i * maxBBoxDimensions.Y : (sizeList.Count * j + i) * maxBBoxDimensions.Y;
                                        Vector3d offset = new Vector3d(offsetX, offsetY, 0);
                                        AddPart(file, doc, part, hpglConfig, size, offset);
                                    }
                                    else
                                        AddPart(file, doc, part, hpglConfig, size);
                                }
                                // Progress here is reported once per size after all its parts are
                                // written.
                                progressReporter.ReportProgress(1);
                            }
                        }
                    }
                    catch (IOException ioe)
                    {
                        Logger.Error(ioe.Message + "\n" + ioe.StackTrace);
                        success = false;
                    }
                    finally
                    {
                        // Cleanup runs even when writing throws, so the progress UI is hidden on
                        // error as well.
                        progressReporter.HideReportProgress();
                        file.Close();
                    }
                }
                progressReporter.HideReportProgress();
            }
            return success;
        }
        /// <summary>
        /// The offset argument carries the maximum part width and height, not a position. With
        /// LayoutParts, part i is shifted right by i times the width: with a width of 120, the
        /// third part starts at x=240. The height is not used, and LayoutSizes has no effect here.
        /// </summary>
        protected void ExportSingle(StreamWriter file, RhinoDoc doc, ExportConfManager.HPGLConfig hpglConfig, string size, List<PatternPart> parts, Point2d offset)
        {
            // The document id is looked up before the parts are written.
            PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));
            for (int i = 0; i < parts.Count; ++i)
            {
                PatternPart part = parts[i];
                Vector3d offsetVector = Vector3d.Zero;
                if (hpglConfig.LayoutParts)
                {
                    offsetVector.X = offset.X * i;
                }
                AddPart(file, doc, part, hpglConfig, size, offsetVector);
            }
        }

        /// <summary>
        /// Writes the HPGL header that every later coordinate depends on. The header holds the
        /// comment, the reset, pen speeds for pens 1 to 8, pen widths in millimetres from
        /// LineWidth, a solid line type, and the scaling.
        /// </summary>
        private void InitialiseDocument(RhinoDoc doc, StreamWriter file, ExportConfManager.HPGLConfig hpglConfig, BoundingBox bbox)
        {
            file.WriteLine("CO\"---- File generated by Zalmedex Pattern v." + Persistency.CurrentVersionString + " ---- \";"); // comment
            file.WriteLine("INPU;"); // reset to default settings

            // make all pens visible
            for (int i = 1; i <= 8; ++i)
                file.WriteLine("VS32," + i.ToString() + ";");

            // width and color of line
            file.WriteLine("WU0;"); // pen widths in mm
            for (int i = 1; i <= 8; ++i)
                file.WriteLine("PW" + Fmt(hpglConfig.LineWidth) + "," + i.ToString() + ";");
                
            file.WriteLine("LT;");
            // Label text written later by DrawText and DrawPrintBox always ends with the '*'
            // character used in this instruction.
            file.WriteLine("DT*;"); // dump all current instructions in the buffer
            // The model-to-millimetre factor lets IP use plotter units whatever the model unit
            // system.
            double scaleUnit = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Millimeters);
            double scaleFactor = 40.0 * scaleUnit; // 40 PU = 1mm
            // IP places the canvas corners in plotter units at 40 per millimetre. For example,
            // with centimetre models the factor is 400, so a 40 by 15 canvas gives IP
            // 0,0,16000,6000.
            file.WriteLine("IP" + Fmt(bbox.Min.X * scaleFactor) + "," + Fmt(bbox.Min.Y * scaleFactor) + "," + Fmt(bbox.Max.X * scaleFactor) + "," + Fmt(bbox.Max.Y * scaleFactor) + ";");
            // SC maps those same corners back to model units (argument order xmin,xmax,ymin,ymax).
            // After this, all PU/PD coordinates can be written directly in model units.
            file.WriteLine("SC" + Fmt(bbox.Min.X) + "," + Fmt(bbox.Max.X) + "," + Fmt(bbox.Min.Y) + "," + Fmt(bbox.Max.Y) + ";");
        }

        /// <summary>
        /// Compute the final bounding box of the layout once the parts have been added
        /// </summary>
        private BoundingBox ComputeFinalBoundingBox(RhinoDoc doc, ExportConfig config, Dictionary<string, List<PatternPart>> dictionary, out double maxWidth, out double maxHeight)
        {
            // The outputs start at zero, so an empty dictionary yields a degenerate box at the
            // origin.
            maxWidth = 0.0;
            maxHeight = 0.0;
            int maxPerSize = 0;
            int sizeCount = dictionary.Keys.Count;
            foreach (string size in dictionary.Keys)
            {
                List<PatternPart> parts = dictionary[size];
                if (parts.Count > maxPerSize)
                    maxPerSize = parts.Count;
                foreach (PatternPart part in parts)
                {
                    // Part extents include print boxes only when ExportPrintBox is on, matching
                    // what AddPart draws.
                    BoundingBox bbox = part.GetBoundingBox(size, !config.ExportPrintBox);

                    if (maxWidth < bbox.Diagonal.X)
                        maxWidth = bbox.Diagonal.X;

                    if (maxHeight < bbox.Diagonal.Y)
                        maxHeight = bbox.Diagonal.Y;
                }
            }

            // The canvas always starts at the origin. It spans the widest part times the most
            // parts in any size when LayoutParts is set, and the tallest part times the size count
            // when LayoutSizes is set. For example, a width of 100, a height of 50, at most 4
            // parts and 3 sizes with both flags give a 400 by 150 box.
            double canvasWidth = config.LayoutParts ? maxWidth * maxPerSize : maxWidth;
            double canvasHeight = config.LayoutSizes ? maxHeight * sizeCount : maxHeight;
            return new BoundingBox(new Point3d(0, 0, 0), new Point3d(canvasWidth, canvasHeight, 0));
        }

        /// <summary>
        /// Emits one part between BEGIN and END comments. The order is accessory lines, notches,
        /// outer boundary, inner boundaries, simple cuts, stabs, annotations, print boxes, then
        /// markers. Every coordinate is shifted by layoutOffset, which defaults to zero.
        /// </summary>
        protected virtual void AddPart(StreamWriter file, RhinoDoc doc, PatternPart part, ExportConfManager.HPGLConfig cfg, string size, Vector3d layoutOffset = default(Vector3d))
        {
            file.WriteLine("CO\"---- [" + part.Name + " " + size + "] ---- BEGIN\";");

            if (cfg.ExportLines)
            {
                // draw accessory lines
                IList<PatternNode> accessoryLines = part.GetAccessoryLines();
                foreach (PatternNode pn in accessoryLines)
                {
                    // Notches are skipped here because they are drawn in the notch pass below,
                    // which also applies EvaluateNode.
                    if (pn is NotchNode)
                        continue;

                    System.Drawing.Color pen = GetColorToApply(doc, pn, cfg, NodeType.Base);

                    // Multi-object nodes contribute several curves per size; the rest contribute
                    // one cached curve.
                    MultiObjectNode multiNode = pn as MultiObjectNode;
                    if (multiNode == null)
                    {
                        Curve cachedCurve = pn.GetCachedCurve(size);
                        cachedCurve = cachedCurve.DuplicateCurve();
                        SetPenLineStyleFromNode(file, doc, pn);
                        DrawCurve(file, cfg, cachedCurve, pen, layoutOffset);
                    }
                    else
                    {
                        List<Curve> multiObjectCurves = multiNode.GetMultiCachedCurve(size);
                        foreach (Curve crv in multiObjectCurves)
                        {
                            Curve c = crv.DuplicateCurve();
                            SetPenLineStyleFromNode(file, doc, pn);
                            DrawCurve(file, cfg, c, pen, layoutOffset);
                        }
                    }
                }
            }

            // draw notches
            IList<NotchNode> notches = part.GetNotches();
            foreach (NotchNode pn in notches)
            {
                System.Drawing.Color pen = GetColorToApply(doc, pn, cfg, NodeType.Base);
                // A notch is written only if it evaluates true for this size.
                bool shouldBeDrawn = pn.EvaluateNode(size);
                if (shouldBeDrawn)
                {
                    Curve notchCurve = pn.GetCachedCurve(size);
                    notchCurve = notchCurve.DuplicateCurve();
                    SetPenLineStyleFromNode(file, doc, pn);
                    DrawCurve(file, cfg, notchCurve, pen, layoutOffset);
                }
            }

            // draw external boundaries
            GeometrySemantic extBoundarySemantic = cfg.ExportSizeCode ? GeometrySemantic.CutBoundary : GeometrySemantic.CutBoundaryNoSizeCodes;
            BoundaryNode externalNode = part.GetExternalBoundary();
            if (externalNode != null)
            {
                System.Drawing.Color pen = GetColorToApply(doc, externalNode, cfg, NodeType.Base);
                // no need for additional duplicate curve here
                Curve bbCurve = externalNode.CreateGeometryForSemantic(extBoundarySemantic, size).Curve;
                SetPenLineStyleFromNode(file, doc, externalNode);
                DrawCurve(file, cfg, bbCurve, pen, layoutOffset);
            }

            // draw internal boundary curves
            List<Curve> boundaryCurves = new List<Curve>();
            // GetBoundaryCurves fills curveAttributes alongside its result, so index i pairs each
            // curve with its own colour and linetype source.
            List<ObjectAttributes> curveAttributes = new List<ObjectAttributes>();
            if (cfg.ExportSizeCode)
                boundaryCurves = part.GetBoundaryCurves(size, GeometrySemantic.CutBoundary, externalNode != null, null, curveAttributes);
            else
                boundaryCurves = part.GetBoundaryCurves(size, GeometrySemantic.CutBoundaryNoSizeCodes, externalNode != null, null, curveAttributes);

            for (int i = 0; i < boundaryCurves.Count; i++)
            {
                System.Drawing.Color pen = GetColorToApply(doc, curveAttributes[i].ObjectColor, curveAttributes[i].ColorSource, curveAttributes[i].LayerIndex, cfg, NodeType.Base);
                SetPenLineStyleFromAttributes(file, doc, curveAttributes[i]);
                Curve crv = boundaryCurves[i].DuplicateCurve();
                DrawCurve(file, cfg, crv, pen, layoutOffset);
            }

            // draw simple cuts
            IList<PatternNode> cuts = part.GetAllSimpleCuts(size, onlyInternals: true);
            foreach (PatternNode pn in cuts)
            {
                Curve cachedCurve = pn.GetCachedCurve(size);
                System.Drawing.Color pen = GetColorToApply(doc, pn, cfg, NodeType.Base);
                SetPenLineStyleFromNode(file, doc, pn);
                DrawCurve(file, cfg, cachedCurve, pen, layoutOffset);
            }

            // draw stabs
            IList<PatternNode> stabNodes = part.GetNodesBySemantic(NodeSemantic.Stab);
            List<PatternNode> relevantStabNodes = new List<PatternNode>();
            foreach (PatternNode node in stabNodes)
            {
                // Mirror stab nodes are excluded from the list used to pick the stab colour and
                // line style.
                if (!(node is MirrorNode) && !(node is MultiObjectMirrorNode))
                    relevantStabNodes.Add(node);
            }

            System.Drawing.Color stabPen = NodeSettings.StabColor;
            if (relevantStabNodes.Count > 0)
            {
                // All stabs of a part share one pen: the colour and linetype of the first
                // non-mirror stab node. Without such a node the default stab colour and a solid
                // line are used.
                stabPen = GetColorToApply(doc, relevantStabNodes[0], cfg, NodeType.Stab);
                SetPenLineStyleFromNode(file, doc, relevantStabNodes[0]);

            }
            else
                file.WriteLine("LT;");    // reset pen style

            List<Circle> stabs = part.GetAllStabCurves(size);
            DrawStabs(file, cfg, stabs, stabPen, layoutOffset);
            // The line type is reset so the stab style does not carry over to later text and print
            // boxes.
            file.WriteLine("LT;");   // reset pen style


            // draw annotations
            HashSet<System.Guid> annotIds = part.GetValidAnnotations();
            foreach (System.Guid id in annotIds)
            {
                // Annotation ids are resolved against the document at export time.
                AnnotationObjectBase annotation = Utility.FindObject(doc, id) as AnnotationObjectBase;
                DrawText(file, annotation, layoutOffset);
            }

            // draw print boxes
            if (cfg.ExportPrintBox)
            {
                // Print boxes are written only when ExportPrintBox is on, the same flag that
                // includes them in the bounding boxes.
                IList<PrintBoxNode> printBoxes = part.GetPrintBoxes();
                foreach (PrintBoxNode printBox in printBoxes)
                {
                    DrawPrintBox(file, printBox, part.Name, size, layoutOffset);
                }
            }

            // draw markers
            if (cfg.ExportMarkers)
            {
                IList<PatternNode> markers = part.GetNodesBySemantic(NodeSemantic.Marker);
                foreach (PatternNode pn in markers)
                {
                    Curve cachedCurve = pn.GetCachedCurve(size);
                    cachedCurve = cachedCurve.DuplicateCurve();
                    System.Drawing.Color pen = GetColorToApply(doc, pn, cfg, NodeType.Marker);
                    SetPenLineStyleFromNode(file, doc, pn);
                    DrawCurve(file, cfg, cachedCurve, pen, layoutOffset);
                }
            }
            
            file.WriteLine("CO\"---- [" + part.Name + " " + size + "] ---- END\";");
        }

        /// <summary>
        /// Writes one curve as a polyline. Pen 2 is recoloured to the given colour, the pen moves
        /// up to the first vertex, draws down through the rest, and then pen 1 is reselected.
        /// </summary>
        private void DrawCurve(StreamWriter file, ExportConfManager.HPGLConfig config, Curve curve, System.Drawing.Color color, Vector3d offset)
        {
            // if the curve is degenerated (close to null) and the config doesn't want to export such
            // geometry, return
            if ((curve.IsShort(0.01)) && !config.ExportDegenerate)
                return;

            PolylineCurve pl = null;
            pl = GeometryUtility.CurveToPolyline(curve);

            // An empty polyline writes nothing, not even the pen colour.
            if (pl.PointCount <= 0)
                return;

            System.Drawing.Color penColor = color;
            // Pure white (255,255,255) is written as black; every other colour is written as
            // given.
            if (color.R == 255 && color.G == 255 && color.B == 255)
                penColor = System.Drawing.Color.Black;
            file.WriteLine("PC2," + penColor.R.ToString() + "," + penColor.G.ToString() + "," + penColor.B.ToString() + ";");
            file.WriteLine("SP2;");
            file.WriteLine("PU" + Fmt(pl.Point(0).X + offset.X) + "," + Fmt(pl.Point(0).Y + offset.Y) + ";");
            file.Write("PD");
            // Points after the first are comma-joined into a single PD instruction. A one-point
            // polyline produces an empty PD.
            for (int i = 1; i < pl.PointCount; ++i)
            {
                file.Write(Fmt(pl.Point(i).X + offset.X) + "," + Fmt(pl.Point(i).Y + offset.Y));
                if (i != pl.PointCount - 1)
                    file.Write(",");
            }
            file.WriteLine(";");
            file.WriteLine("SP1;");
        }

        /// <summary>
        /// Writes every stab circle with one pen colour, moving the pen up to each centre and
        /// drawing a circle of that radius with CI. An empty list writes nothing.
        /// </summary>
        private void DrawStabs(StreamWriter file, ExportConfManager.HPGLConfig config, IList<Circle> stabCurves, System.Drawing.Color color, Vector3d offset)
        {
            if (stabCurves.Count == 0)
                return;

            file.WriteLine("PC2," + color.R.ToString() + "," + color.G.ToString() + "," + color.B.ToString() + ";");
            file.WriteLine("SP2;");
            foreach (Circle circle in stabCurves)
            {
                file.WriteLine("PU" + Fmt(circle.Center.X + offset.X) + "," + Fmt(circle.Center.Y + offset.Y) + ";");
                file.WriteLine("CI" + Fmt(circle.Radius) + ";");
            }

            file.WriteLine("SP1;");
        }

        /// <summary>
        /// Places an annotation's text at its plane origin using pen 1. Annotations whose geometry
        /// is not an AnnotationBase are skipped.
        /// </summary>
        private void DrawText(StreamWriter file, AnnotationObjectBase annotation, Vector3d offset)
        {
            AnnotationBase anno = annotation.Geometry as AnnotationBase;

            if (anno == null)
                return;

            Point3d pos = anno.Plane.Origin;
            string text = Utility.GetTextString(anno);
            file.WriteLine("SP1;");
            file.WriteLine("PU" + Fmt(pos.X + offset.X) + "," + Fmt(pos.Y + offset.Y) + ";");
            // The font height is twice the annotation text height, truncated to an integer. For
            // example, 2.7 becomes 5.
            file.WriteLine("SD4," + ((int)(anno.TextHeight * 2.0)).ToString() + ",7,4;");
            file.WriteLine("SS;");
            file.WriteLine("LB" + text + "*;");
        }

        /// <summary>
        /// Writes the print box text at the anchor plus the box distance plus the layout offset,
        /// using pen 1 and a height truncated from printBox.Height.
        /// </summary>
        private void DrawPrintBox(StreamWriter file, PrintBoxNode printBox, string partName, string size, Vector3d offset)
        {
            Point3d corner = printBox.GetAnchorPoint(size, true) + printBox.GetDistance(size) + offset;
            file.WriteLine("SP1;");
            file.WriteLine("PU" + Fmt(corner.X) + "," + Fmt(corner.Y) + ";");
            file.WriteLine("SD4," + ((int)printBox.Height).ToString() + ",7,4;");
            file.WriteLine("SS;");
            double cosRotation = Math.Cos(printBox.Rotation);
            double sinRotation = Math.Sin(printBox.Rotation);
            // DI takes the cosine and sine of the rotation in radians. For example, a rotation of
            // pi/2 gives a direction of about 0,1, so the text runs upward.
            file.WriteLine("DI" + Fmt(cosRotation) + "," + Fmt(sinRotation) + ";");

            // Each text line becomes its own label instruction ending with '*'.
            string[] textToWrite = printBox.CreateText(partName, size);
            for (int i = 0; i < textToWrite.Length; ++i)
                file.WriteLine("LB" + textToWrite[i] + "*;");
        }

        private string Fmt(double value)
        {
            // A comma is swapped for a point so cultures with a decimal comma still produce HPGL
            // numbers. For example, 1.5 becomes "1.500000" rather than "1,500000".
            return value.ToString(DoubleFormat).Replace(",", ".");
        }

        /// <summary>
        /// Emits the line type for an object. The linetype index comes from the object or from its
        /// layer, depending on LinetypeSource. An out-of-range index writes nothing, so the
        /// previous style stays active.
        /// </summary>
        private void SetPenLineStyleFromAttributes(StreamWriter file, Rhino.RhinoDoc doc, ObjectAttributes attributes)
        {
            Rhino.DocObjects.Linetype lineType = null;

            int linetypeIndex = 0;
            if (attributes.LinetypeSource == ObjectLinetypeSource.LinetypeFromObject)
                linetypeIndex = attributes.LinetypeIndex;
            else
                linetypeIndex = doc.Layers[attributes.LayerIndex].LinetypeIndex;

            LinetypeTable linetypeTable = doc.Linetypes;
            if (linetypeIndex >= 0 && linetypeIndex < linetypeTable.Count)
                lineType = linetypeTable[linetypeIndex];

            if (lineType != null)
            {
                // A pattern of zero or one segment is written as a solid line.
                if (lineType.SegmentCount <= 1)
                {
                    file.WriteLine("LT;");
                }
                else
                {
                    double segmentLen = 0;
                    bool isGap = false;

                    file.Write("UL1,");

                    // Because sumLens and each relLen are both multiplied by 1.3, the factor
                    // cancels in the percentages. It only scales the total pattern length. For
                    // example, segments 5 and 2 give sumLens 9.1 and values 71.428571 and
                    // 28.571429.
                    double factor = 1.3;
                    double sumLens = 0.0;

                    for (int i = 0; i < lineType.SegmentCount; i++)
                    {
                        lineType.GetSegment(i, out segmentLen, out isGap);
                        sumLens += segmentLen * factor;
                    }

                    // UL values are written in segment order as percentages of the whole pattern,
                    // which together sum to 100.
                    for (int i = 0; i < lineType.SegmentCount; i++)
                    {
                        lineType.GetSegment(i, out segmentLen, out isGap);
                        if (i != 0) file.Write(",");
                        double relLen = (segmentLen * 100.0 / sumLens) * factor;
                        file.Write(Fmt(relLen));
                    }
                    file.WriteLine(";");

                    // Line type 1 uses the user pattern just defined, with sumLens as the pattern
                    // length and mode 1.
                    file.WriteLine("LT1," + Fmt(sumLens) + ",1;");
                }
            }
        }

        private void SetPenLineStyleFromNode(StreamWriter file, Rhino.RhinoDoc doc, PatternNode node)
        {
            // Nodes without a matching document object leave the current line style unchanged.
            RhinoObject rObj = Utility.FindObject(doc, node.RhinoId);
            if (rObj != null)
                SetPenLineStyleFromAttributes(file, doc, rObj.Attributes);
        }

        /// <summary>
        /// Chooses the colour for a drawn item. Layer-sourced colours use the layer colour when the
        /// index is valid. Other sources use the entity colour when UseEntityColors is set, or else
        /// the config colour for the node type. An invalid layer index falls back to the passed
        /// colour.
        /// </summary>
        private static System.Drawing.Color GetColorToApply(RhinoDoc doc, System.Drawing.Color color, ObjectColorSource source, int layerIdx,
            ExportConfManager.HPGLConfig cfg, NodeType nodeType)
        {
            if (source == ObjectColorSource.ColorFromLayer)
            {
                if (layerIdx >= 0 && layerIdx < doc.Layers.Count)
                    return doc.Layers[layerIdx].Color;
            }
            else
            {
                if (cfg.UseEntityColors)
                    return color;
                else
                {
                    switch (nodeType)
                    {
                        case NodeType.Stab:
                            return cfg.StabColor;
                        case NodeType.Marker:
                            return cfg.MarkerColor;
                        case NodeType.Base:
                        // Base and any node type not listed use the general line colour.
                        default:
                            return cfg.LineColor;
                    }
                }
            }
            return color;
        }

        private static System.Drawing.Color GetColorToApply(RhinoDoc doc, PatternNode node, ExportConfManager.HPGLConfig cfg, NodeType nodeType)
        {
            ObjectColorSource source;
            System.Drawing.Color baseColor = Utility.GetAppliedColor(doc, node, out source);
            // If the node has no document object, layer 0 is assumed when resolving a
            // layer-sourced colour.
            int layerIdx = 0;
            RhinoObject rObj = Utility.FindObject(doc, node.RhinoId);
            if (rObj != null)
                layerIdx = rObj.Attributes.LayerIndex;

            return GetColorToApply(doc, baseColor, source, layerIdx, cfg, nodeType);
        }

        public bool ExportNestedParts(string filename, RhinoDoc doc, ExportConfig config, string size, Dictionary<PatternPart, Transform> partsDict, Eto.Drawing.Size sheet)
        {
            return false;
        }
    }
}
