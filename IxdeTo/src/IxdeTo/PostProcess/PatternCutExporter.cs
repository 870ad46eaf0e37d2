/*
 * Writes pattern parts as text rows to .pcut files, either one file holding every size or one file
 * per size. Export calls CheckData to test whether all sizes map to the same parts; if they do,
 * GenLines builds one header plus part blocks that each nest a block per size, and otherwise each
 * size is written to its own file. GenSinglePart fills each size block with print box, stab,
 * marker, line, text and boundary sections, and turns curves into cubic Bezier control-point rows
 * through GenStringsForCurve. Export sets m_doc, which GenHeader and GetLineStyleString read, so
 * those helpers depend on Export having run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using IxdeTo.Grade;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using IxdeTo.Utils;

namespace IxdeTo.PostProcess {
    class PatternCutExporter : IExporter {
        /// <summary>
        /// Set at the start of each Export call; GenHeader reads its name and GetLineStyleString
        /// looks up objects and linetypes in it.
        /// </summary>
        RhinoDoc m_doc;
        /// <summary>
        /// Fixed codes written as the first field of boundary, marker and free-text rows.
        /// </summary>
        const String BoundaryColorStr = "7";
        const String MarkerColorStr = "3";
        const String LineColorStr = "6";
        const String StabColorStr = "1";

        /// <summary>
        /// This exporter offers no custom configurations, which matches GetConfigurations returning
        /// an empty list.
        /// </summary>
        public bool AllowsCustomConfigs {
            get {
                return false;
            }
        }

        /// <summary>
        /// Returns false when the target file is locked or when building or writing fails; in
        /// per-size mode, files written before a failing size stay on disk.
        /// </summary>
        public bool Export(String filename, RhinoDoc doc, ExportConfig config, Dictionary<String, List<PatternPart>> sizePartMapping) {
            if (Utility.IsFileLocked(filename)) {
                RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
                return false;
            }

            m_doc = doc;
            RhinoCustomProgressReporter reporter = new(0, sizePartMapping.Count, "PatternCut progress..", true, true);
            // When every size holds the same parts, all sizes go into one file; otherwise parts
            // differ per size and each size needs its own header and file.
            if (CheckData(sizePartMapping)) {
                try {
                    var allSizes = sizePartMapping.Keys.ToList();
                    // The part list of the first size is used for every size, since CheckData
                    // confirmed the lists match; per-size geometry comes from passing each size
                    // string down to GenSinglePart.
                    var allParts = sizePartMapping[allSizes[0]];
                    List<String> allLines = GenLines(allSizes, allParts, config);
                    // Recreated with the line count as its total so progress advances once per
                    // written line instead of once per size.
                    reporter = new RhinoCustomProgressReporter(0, allLines.Count, "PatternCut progress..", true, true);
                    using (StreamWriter outputFile = new StreamWriter(filename)) {
                        foreach (String line in allLines) {
                            outputFile.WriteLine(line);
                            reporter.ReportProgress(1);
                        }
                    }
                    reporter.HideReportProgress();
                } catch (Exception e) {
                    Logger.Error("Cannot export PCUT file: " + e.Message);
                    return false;
                }
            } else {
                // One file per size.
                reporter = new RhinoCustomProgressReporter(0, sizePartMapping.Count, "PatternCut progress..", true, true);
                RhinoApp.WriteLine(sizePartMapping.Count + " " + I18n.Tr(".pcut files will be created"));
                // Output names keep the chosen folder and base name and append the size, e.g.
                // shirt.pcut with size "M" gives shirt_M.pcut beside it.
                var dir = Path.GetDirectoryName(filename);
                var rawfilename = Path.GetFileNameWithoutExtension(filename);

                foreach (var s in sizePartMapping) {
                    // Finally write the lines
                    try {
                        // A single-size list makes the header and part blocks carry only this
                        // size.
                        List<String> lines = GenLines(new List<String>() { s.Key }, s.Value, config);
                        filename = Path.Combine(dir, rawfilename + "_" + s.Key + FileExtension);

                        using (StreamWriter outputFile = new StreamWriter(filename)) {
                            foreach (String line in lines) {
                                outputFile.WriteLine(line);
                            }
                        }
                    } catch (Exception e) {
                        Logger.Error("Cannot export PCUT file: " + e.Message);
                        return false;
                    }
                    reporter.ReportProgress(1);
                }
                reporter.HideReportProgress();
            }

            return true;
        }

        public string FileFilter {
            get {
                return "PatternCut (*.pcut)|*.pcut";
            }
        }

        public string FileExtension {
            get {
                return ".pcut";
            }
        }

        public string Identifier
        {
            get {
                return "PATTERNCUT.pcut";
            }
        }

        public bool SupportsNesting {
            get {
                return false;
            }
        }

        public List<ExportConfig> GetConfigurations() {
            return new List<ExportConfig>();
        }

        /// <summary>
        /// Header first, then part blocks, the order the file is written in.
        /// </summary>
        private List<String> GenLines(List<String> sizes, List<PatternPart> parts, ExportConfig config) {
            List<String> lines = GenHeader(sizes, parts);
            lines.AddRange(GenParts(parts, sizes, config));
            return lines;
        }

        /// <summary>
        /// Header rows are a version tag, the document name, an exporter line, ".", the part count,
        /// the size count and the part names, then the size names and one "   0" row per size per
        /// part. E.g. two parts with sizes S and M add S, M and four zero rows.
        /// </summary>
        private List<String> GenHeader(List<String> sizes, List<PatternPart> parts) {
            var partNames = new List<String>();

            foreach (PatternPart part in parts) {
                partNames.Add(part.Name);
            }

            var headerLines = new List<String>() { "Ver. 3000", m_doc.Name, "Exported from Zalmedex Pattern v." + Persistency.CurrentVersion.ToString(), ".", partNames.Count.ToString(), sizes.Count.ToString() };
            headerLines.AddRange(partNames);

            // With no sizes, or one empty size, the document's sample size is written as the only
            // size name, with one zero row per part.
            if (sizes.Count == 0 || ((sizes.Count == 1) && (string.IsNullOrEmpty(sizes[0])))) {
                headerLines.Add(GradeProcessor.GetSampleSize(m_doc));
                foreach (string p in partNames) {
                    headerLines.Add("   0");
                }
            } else {
                headerLines.AddRange(sizes);
                foreach (string s in sizes) {
                    foreach (string p in partNames) {
                        headerLines.Add("   0");
                    }
                }
            }

            return headerLines;
        }

        private List<String> GenParts(List<PatternPart> parts, List<String> sizes, ExportConfig config) {
            List<String> allPartStrgs = new List<String>();
            // A single empty size means ungraded output: each part gets its own $$PART$$ wrapper
            // around one size block.
            if (sizes.Count == 1 && String.IsNullOrEmpty(sizes[0])) {
                foreach (PatternPart part in parts) {
                    allPartStrgs.Add("$$PART$$");
                    allPartStrgs.AddRange(GenSinglePart(part, config));
                    allPartStrgs.Add("$$END$$");
                }
            } else {
                foreach (PatternPart part in parts) {
                    allPartStrgs.AddRange(GenSizedPart(part, sizes, config));
                }
            }
            return allPartStrgs;
        }

        /// <summary>
        /// One $$PART$$ marker, then one size block per size (each closed by its own $$END$$), then
        /// a closing $$END$$ for the part.
        /// </summary>
        private List<String> GenSizedPart(PatternPart patternPart, List<String> sizes, ExportConfig config) {
            List<String> allSizes = new List<String> { "$$PART$$" };
            foreach (String size in sizes) {
                allSizes.AddRange(GenSinglePart(patternPart, config, size));
            }
            allSizes.Add("$$END$$");

            return allSizes;
        }

        /// <summary>
        /// An empty size selects the ungraded geometry of the part; emits one $$SIZE$$ block with
        /// sections $stabs$, $marker$, $line$ and $boundary$, each closed by $end$.
        /// </summary>
        private List<String> GenSinglePart(PatternPart part, ExportConfig config, String size = "") {
            List<String> lines = new List<String>() { "$$SIZE$$" };
            bool isFirst = true;

            var boxes = part.GetPrintBoxes();
            // The warning is only given for ungraded export; only the first box is ever written.
            if (boxes.Count > 1 && String.IsNullOrEmpty(size)) {
                RhinoApp.WriteLine(part.Name + I18n.Tr(" contain more than one printbox, export only the first"));
            }

            // The print box row holds x and y of the box distance plus its anchor, the rotation,
            // the scale factor and a trailing 0; without a box or when disabled a fixed zero row
            // ending in -1 is written.
            if (config.ExportPrintBox && boxes.Count > 0) {
                var pos = boxes[0].GetDistance(size) + boxes[0].GetAnchorPoint(size, true);
                var rot = boxes[0].Rotation;

                string sbstr = string.Format("{0},{1},{2},{3}", StringOf(pos.X), StringOf(pos.Y), StringOf(rot), boxes[0].ScaleFactor);
                lines.Add(sbstr + ",0");
            } else {
                lines.Add("0.0000,0.0000,0.0000,0,-1");
            }

            lines.Add("$stabs$");

            var stabs = part.GetNodesBySemantic(NodeSemantic.Stab);
            foreach (var stab in stabs) {
                // "$new$" goes before every entry except the first; a trailing "$new$" is added
                // after the loop whenever the node list is not empty.
                if (!isFirst) lines.Add("$new$"); else isFirst = false;
                GeometryUnion geom = stab.CreateGeometryForSemantic(GeometrySemantic.Stab, size);
                // Only circle or circle-list geometry produces rows: a "1,0,radius" row, then one
                // centre row per circle.
                if (geom.Sort == GeometryUnion.Kind.Circle || geom.Sort == GeometryUnion.Kind.CurveList) {
                    lines.Add("1,0," + StringOf(geom.Radius));
                    if (geom.Sort == GeometryUnion.Kind.Circle) {
                        String stabstr = String.Format("{0},{1}", StringOf(geom.Circle.Center.X), StringOf(geom.Circle.Center.Y));
                        lines.Add(stabstr);
                    } else {
                        foreach (var c in geom.ToCircleList()) {
                            String stabstr = String.Format("{0},{1}", StringOf(c.Center.X), StringOf(c.Center.Y));
                            lines.Add(stabstr);
                        }
                    }
                }
            }
            if (stabs.Count > 0)
                lines.Add("$new$");
            lines.Add("$end$");

            isFirst = true;
            lines.Add("$marker$");// Markers
            List<PatternNode> possibleMarkers = new List<PatternNode>();
            possibleMarkers.AddRange(part.GetNodesBySemantic(NodeSemantic.Marker));

            foreach (var nd in possibleMarkers) {
                Curve cachedCurve = nd.GetCachedCurve(size);
                // Markers whose curve is null or too short give no rows and are skipped without a
                // header or separator.
                List<String> markerStrgs = GenStringsForCurve(cachedCurve, config.ExportDegenerate);
                if (markerStrgs.Count > 0) {
                    if (!isFirst) lines.Add("$new$"); else isFirst = false;
                    String lineTypeStr = GetLineStyleString(nd);
                    // Each marker's header row carries the marker code, its line style and fixed
                    // zero fields.
                    lines.Add(String.Format("{0},{1},-1.5000,0.0000,0.0000,0.0000,0.0000,0.0000,0.0000", MarkerColorStr, lineTypeStr));
                    lines.AddRange(markerStrgs);
                }
            }
            if (possibleMarkers.Count > 0)
                lines.Add("$new$");
            lines.Add("$end$");

            lines.Add("$line$");
            isFirst = true;

            // Lines
            List<PatternNode> lines_nodes = part.GetAccessoryLines();
            foreach (var nd in lines_nodes) {
                List<String> curveStrgs = new List<String>();
                // A MultiObjectNode contributes all its cached curves under a single header, in
                // the order returned.
                if (!(nd is MultiObjectNode mon)) {
                    Curve cachedCurve = nd.GetCachedCurve(size);
                    curveStrgs.AddRange(GenStringsForCurve(cachedCurve, config.ExportDegenerate));
                } else {
                    foreach (Curve crv in mon.GetMultiCachedCurve(size)) {
                        curveStrgs.AddRange(GenStringsForCurve(crv, config.ExportDegenerate));
                    }
                }
                if (curveStrgs.Count > 0) {
                    if (!isFirst) lines.Add("$new$"); else isFirst = false;
                    String lineTypeStr = GetLineStyleString(nd);
                    // Accessory line headers are "21," followed by the line style from
                    // GetLineStyleString.
                    lines.Add(String.Format("21," + lineTypeStr));
                    lines.AddRange(curveStrgs);
                }
            }
            if (lines_nodes.Count > 0)
                lines.Add("$new$");

            // Text
            Utility.ProcessPartFreeTextCurves(part, (crvs) => {
                int numL = 0;
                foreach (var crv in crvs) {
                    List<String> freeTextStrgs = GenStringsForCurve(crv, config.ExportDegenerate);
                    if (freeTextStrgs.Count > 0) {
                        lines.Add(String.Format("{0},{1}", LineColorStr, numL));
                        lines.AddRange(freeTextStrgs);
                        lines.Add("$new$");
                    }
                }
            });

            lines.Add("$end$");
            isFirst = true;

            lines.Add("$boundary$");// Boundary
            List<Curve> boundaries = new List<Curve>();
            // ExportSizeCode chooses whether boundaries are taken with or without size codes.
            if (config.ExportSizeCode) {
                boundaries = part.GetBoundaryCurves(size, GeometrySemantic.CutBoundary);
            } else {
                boundaries = part.GetBoundaryCurves(size, GeometrySemantic.CutBoundaryNoSizeCodes);
            }
            // Simple cuts are appended to the boundaries and are sorted and written with them.
            foreach (var smcut in part.GetAllSimpleCuts(size, true)) {
                boundaries.Add(smcut.GetCachedCurve(size));
            }
            // Keys are enclosed areas, so boundaries are written from smallest to largest; a curve
            // whose area cannot be computed counts as 0.
            SortedList<double, Curve> areaSortedCurves = new SortedList<double, Curve>(boundaries.Count);
            foreach (Curve crv in boundaries) {
                var amp = AreaMassProperties.Compute(crv);
                double baseArea = amp != null ? amp.Area : 0;

                // SortedList rejects duplicate keys, so equal areas are nudged upward until
                // unique; e.g. two open curves both at 0 end up with 0 and a tiny positive key.
                while (areaSortedCurves.ContainsKey(baseArea)) {
                    baseArea += 0.0000000149011600000000f;
                }

                areaSortedCurves.Add(baseArea, crv);
            }
            foreach (var sortedCurve in areaSortedCurves) {
                double area = sortedCurve.Key;
                var crv = sortedCurve.Value;
                double len = crv.GetLength();
                List<String> upperboundstrgs = null;
                // A straight boundary is written out and back as two rows, so its length is
                // doubled and its area set to a fixed small value; e.g. a 10-unit line gives
                // length 20.
                if (crv.IsLinear()) {
                    upperboundstrgs = GenStringForLine(crv, config.ExportDegenerate);
                    len *= 2;
                    area = 0.0002;
                } else {
                    upperboundstrgs = GenStringsForCurve(crv, config.ExportDegenerate);
                }
                // A single row is duplicated so every boundary has at least two rows.
                if (upperboundstrgs.Count == 1)
                    upperboundstrgs.AddRange(upperboundstrgs);
                if (upperboundstrgs.Count > 0) {
                    if (!isFirst) lines.Add("$new$"); else isFirst = false;
                    // Boundary header: code, 0, area and length with four decimals.
                    lines.Add(string.Format("{0},0,{1},{2}", BoundaryColorStr, StringOf(area), StringOf(len)));
                    lines.AddRange(upperboundstrgs);
                } else {
                    Logger.Error("Cannot create string for boundary curve");
                }
            }
            if (boundaries.Count > 0)
                lines.Add("$new$");
            lines.Add("$end$");

            lines.Add("$$END$$");

            return lines;
        }

        /// <summary>
        /// Writes a straight curve as one cubic through points at 0, 0.33, 0.66 and 1 of its
        /// length, then the same points reversed so the path returns to its start; curves shorter
        /// than 0.01 give nothing unless degenerate export is on.
        /// </summary>
        private List<String> GenStringForLine(Curve crv, bool exportDegenerate) {
            if (crv.IsShort(0.01) && !exportDegenerate)
                return new List<String>();

            Point3d pstart = crv.PointAtStart;
            Point3d pmid1 = crv.PointAtNormalizedLength(0.33);
            Point3d pmid2 = crv.PointAtNormalizedLength(0.66);
            Point3d pend = crv.PointAtEnd;
            var contourstrgs2 = new List<String>();
            contourstrgs2.Add(StringOf(pstart.X) + "," + StringOf(pstart.Y) + "," + StringOf(pmid1.X) + "," + StringOf(pmid1.Y) + "," + StringOf(pmid2.X) + "," + StringOf(pmid2.Y) + "," + StringOf(pend.X) + "," + StringOf(pend.Y));
            contourstrgs2.Add(StringOf(pend.X) + "," + StringOf(pend.Y) + "," + StringOf(pmid2.X) + "," + StringOf(pmid2.Y) + "," + StringOf(pmid1.X) + "," + StringOf(pmid1.Y) + "," + StringOf(pstart.X) + "," + StringOf(pstart.Y));

            return contourstrgs2;
        }

        /// <summary>
        /// Produces one row "x1,y1,x2,y2,x3,y3,x4,y4" per cubic Bezier span; null curves and curves
        /// shorter than 0.01 give an empty list unless degenerate export is on.
        /// </summary>
        private List<String> GenStringsForCurve(Curve crv, bool exportDegenerate = false) {
            if (crv == null)
                return new List<String>();

            if (crv.IsShort(0.01) && !exportDegenerate)
                return new List<String>();

            Func<Point3d, Point3d, Point3d, Point3d, String> bezierstring = (p1, p2, p3, p4) => {
                return StringOf(p1.X) + "," + StringOf(p1.Y) + "," + StringOf(p2.X) + "," + StringOf(p2.Y) + "," + StringOf(p3.X) + "," + StringOf(p3.Y) + "," + StringOf(p4.X) + "," + StringOf(p4.Y);
            };
            List<String> contourstrgs = new List<String>();

            // Conversion is tried at tolerance 0.01, then 0.05 on the whole curve, then 0.05 on
            // each segment; the first attempt yielding spans wins.
            var allbez = new List<BezierCurve>(BezierCurve.CreateCubicBeziers(crv, 0.01, 0.01));

            if (allbez.Count == 0) {
                allbez.AddRange(BezierCurve.CreateCubicBeziers(crv, 0.05, 0.05));
                if (allbez.Count == 0) {
                    Curve[] cs = crv.DuplicateSegments();
                    foreach (Curve c in cs) {
                        allbez.AddRange(BezierCurve.CreateCubicBeziers(c, 0.05, 0.05));
                    }
                    if (allbez.Count == 0) {
                        Logger.Error("Couldn't create any bezier from this curve");
                        return contourstrgs;
                    }
                }
            }

            for (int i = 0; i < allbez.Count; i++) {
                if (allbez[i] == null) continue;
                // Spans without exactly four control points are logged with their end points and
                // skipped, so the row count can be lower than the span count.
                if (allbez[i].ControlVertexCount != 4) {
                    Logger.Error("Some bezier did not have 4 control points");
                    var st = allbez[i].GetControlVertex3d(0);
                    var end = allbez[i].GetControlVertex3d(allbez[i].ControlVertexCount - 1);
                    Logger.Error("AT: (" + st.X + ", " + st.Y + ") -> (" + end.X + ", " + end.Y + ")");
                    continue;
                }
                String bezstr = bezierstring(allbez[i].GetControlVertex3d(0), allbez[i].GetControlVertex3d(1), allbez[i].GetControlVertex3d(2), allbez[i].GetControlVertex3d(3));
                contourstrgs.Add(bezstr);
            }
            return contourstrgs;
        }

        /// <summary>
        /// Four decimals with invariant culture so the decimal mark is always "."; e.g. 3.14159
        /// gives "3.1416", -0.5 gives "-0.5000".
        /// </summary>
        private String StringOf(double number) {
            return number.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
        }

        private String GetLineStyleString(PatternNode node) {
            RhinoObject rhinoObject = Utility.FindObject(m_doc, node.RhinoId);
            // Linetype index plus one, capped at 2: index 0 gives "1", any index of 1 or more
            // gives "2", and -1 gives "0".
            return Math.Min(m_doc.Linetypes.LinetypeIndexForObject(rhinoObject) + 1, 2).ToString();
        }

        /// <summary>
        /// True when each size's list has the same count as the first list and each of its parts is
        /// found in that first list with Contains.
        /// </summary>
        private bool CheckData(Dictionary<String, List<PatternPart>> sizePartMapping) {
            int countExpected = -1;
            List<PatternPart> expectedParts = new List<PatternPart>();

            foreach (String size in sizePartMapping.Keys) {
                List<PatternPart> parts = sizePartMapping[size];
                if (countExpected < 0) {
                    countExpected = parts.Count;
                    expectedParts = parts;
                } else {
                    if (countExpected != parts.Count)
                        return false;
                    else {
                        foreach (PatternPart p in parts) {
                            if (!expectedParts.Contains(p))
                                return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Nesting is not supported, matching SupportsNesting; always returns false without
        /// writing.
        /// </summary>
        public bool ExportNestedParts(string filename, RhinoDoc doc, ExportConfig config, string size, Dictionary<PatternPart, Transform> partsDict, Eto.Drawing.Size sheet) {
            return false;
        }
    }

}
