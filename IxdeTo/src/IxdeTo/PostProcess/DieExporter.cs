/*
 * Writes pattern parts as ATOM cutting-machine output: one .die shape file for each part and size
 * pair, plus a .shc article file that lists those shapes. Export creates a folder named after the
 * chosen file and then groups output by material, by category, or by part or flat. Each group
 * calls ExportShapeFile for every size that holds the part, then CreateShcFile for the group.
 * Shape names come from GetShapeName, which caches them in the static s_usedShapeNames map, so a
 * .shc file repeats the names its .die files were given. The map is cleared at the start of each
 * Export.
 */
using Eto.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using IxdeTo.Parts;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IxdeTo.PostProcess
{
    class DieExporter : IExporter
    {
        /// <summary>
        /// Maps a (part name, size) pair to the short shape name it was given, so later lookups for
        /// that pair return the same name. Its values are searched on each new name to detect
        /// collisions. The map is static and is cleared only by Export.
        /// </summary>
        static private Dictionary<Tuple<string /*partName*/, string /*size*/>, string /*shapeName*/> s_usedShapeNames = new Dictionary<Tuple<string, string>, string>();

        public bool AllowsCustomConfigs => true;

        /// <summary>
        /// The text before the bar is the label shown in the file dialog, and the text after it is
        /// the extension pattern.
        /// </summary>
        public string FileFilter => "ATOM cutting machine file (*.die)|.die";

        public string FileExtension => ".die";

        public string Identifier
        {
            get { return "ATOM.die"; }
        }

        /// <summary>
        /// Pairs with ExportNestedParts, which returns false.
        /// </summary>
        public bool SupportsNesting => false;

        /// <summary>
        /// Chooses one layout. OneFolderPerMaterial is checked first, then OneFolderPerCategory,
        /// then the per-part or flat layout, so setting both folder flags acts as material-only.
        /// Each branch returns true, whether or not single shapes failed; those failures only reach
        /// the log.
        /// </summary>
        public bool Export(string filename, RhinoDoc doc, ExportConfig config, Dictionary<string, List<PatternPart>> sizePartMapping)
        {
            // always start by clearing map of used shape names. 
            s_usedShapeNames.Clear();

            // always create an exported
            var exportedDir = Directory.CreateDirectory(
                Path.Combine //
          (Path.GetDirectoryName(filename), // 
          Path.GetFileNameWithoutExtension(filename)));

            // The cast assumes the caller passes a DieConfig; any other config gives null here and
            // the flag reads below would throw.
            ExportConfManager.DieConfig cfg = config as ExportConfManager.DieConfig;
            // Computed before the branch but used only by the per-part and flat layout; the
            // grouped exports fetch their own list.
            List<PatternPart> allExportedParts = PostProcessor.GetPartsToExport(sizePartMapping);

            RhinoCustomProgressReporter progressReporter;
            if (cfg.OneFolderPerMaterial)
            {
                // get all "groups" to export, in this case maerials
                List <Guid> materialsToExport = PostProcessor.GetMaterialsToExport(sizePartMapping);
                // The progress range counts materials here, not parts, so each step covers a whole
                // material folder.
                progressReporter = new RhinoCustomProgressReporter(0, materialsToExport.Count, "ATOM progress..", true, true);
                foreach (var materialId in materialsToExport)
                {
                    // export per material
                    ExportPerMaterial(materialId, sizePartMapping, exportedDir, cfg);
                    progressReporter.ReportProgress(1);
                }
                progressReporter.HideReportProgress();
                return true;
            }
            else if (cfg.OneFolderPerCategory)
            {
                HashSet<string> categoriesToExport = PostProcessor.GetCategoriesToExport(sizePartMapping);
                progressReporter = new RhinoCustomProgressReporter(0, categoriesToExport.Count, "ATOM progress...", true, true);
                foreach (var category in categoriesToExport)
                {
                    ExportPerCategory(category, sizePartMapping, exportedDir, cfg);
                    progressReporter.ReportProgress(1);
                }
                progressReporter.HideReportProgress();
                return true;

            }
            // Per-part or flat layout: the progress range counts parts, one step per part after
            // all its sizes are written.
            progressReporter = new RhinoCustomProgressReporter(0, allExportedParts.Count, "ATOM progress..", true, true);
            foreach (var part in allExportedParts)
            {
                string partName = Utility.SanitizeFileName(part.Name);
                // With OneFolderPerPart, each part gets its own subfolder, named after the
                // sanitized part name, inside the export folder.
                var partDir = cfg.OneFolderPerPart ? Directory.CreateDirectory(Path.Combine(exportedDir.FullName, partName)) : exportedDir;
                foreach (var size in sizePartMapping.Keys)
                {
                    // A part is exported only for the size keys whose list holds that exact
                    // instance, so a part missing from a size is skipped for that size.
                    if (sizePartMapping[size].Contains(part))
                    {
                        if (!ExportShapeFile(part, size, partDir.FullName, cfg))
                        {
                            Logger.Error("Failed to export part " + part.Name + " to size " + size);
                        }
                    }
                }
                if (cfg.OneFolderPerPart)
                {
                    // Each part folder gets its own .shc file that lists only that part's shapes.
                    // The article name is still the top export folder's name.
                    CreateShcFile(sizePartMapping, partDir, exportedDir.Name, cfg, part.Name);
                }
                progressReporter.ReportProgress(1);
            }
            progressReporter.HideReportProgress();
            if (!cfg.OneFolderPerPart)
            {
                // Flat layout: one .shc file in the export folder that lists every exported part.
                // It runs after all the .die files, so every name is already in s_usedShapeNames.
                CreateShcFile(sizePartMapping, exportedDir, exportedDir.Name, cfg);
            }

            return true;
        }

        /// <summary>
        /// Builds the whole .die text in memory and writes it once at the end, so any early return
        /// false leaves no file behind. Sections are written in this order: header, outline points,
        /// signs, holes, cuts, drills, labels. Every coordinate is shifted by the bounding-box
        /// centre.
        /// </summary>
        private bool ExportShapeFile(PatternPart part, string size, string folderFullPath, ExportConfManager.DieConfig config)
        {
            // The name is fixed here, before the file is written, so CreateShcFile later finds the
            // same name under the same (part, size) key.
            string shapeName = GetShapeName(part.Name, size);
            shapeName += ".die";

            var shapeFileFullPath = Path.Combine(folderFullPath, Utility.SanitizeFileName(shapeName));

            // Returns false before any geometry work if the target file is held open. The caller
            // only logs that part and size and carries on.
            if (Utility.IsFileLocked(shapeFileFullPath))
            {
                RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
                return false;
            }

            // From here on, shapeName is the sanitized file name with its .die extension; that is
            // the form written into name_of_die.
            shapeName = Path.GetFileName(shapeFileFullPath);
            double sizeNum;
            // Called only for sizeNum, the numeric size written into taglia and descrizione; the
            // returned short form is not needed here.
            string unused = FormatSizeName(size, out sizeNum);


            // Lines are joined with bare \n here; each one is turned into CR/LF just before the
            // write.
            StringBuilder sb = new StringBuilder("$$FUSTELLA.v3$$\n");
            sb.Append("name_of_die=" + shapeName + " " + folderFullPath + "\n");
            sb.Append("baseAngle=0\n");
            sb.Append("descrizione=" + GetShapeFullName(part.Name, "1", sizeNum, config) + "\n");
            sb.Append("type_of_die=\n");
            sb.Append("class=\n");
            sb.Append("taglia=" + sizeNum.ToInvariantString("F2") + "\n");
            sb.Append("part=" + part.Name + "\n");
            sb.Append("data_digit=\n");
            sb.Append("metodo=Zalmedex Pattern v." + Persistency.CurrentVersionString + "\n");
            sb.Append("area=" + part.Area.ToInvariantString("F6") + "\n");
            sb.Append("perimetro=" + part.Peripheral.ToInvariantString("F6") + "\n");
            sb.Append("num_of_shapes=1\n");
            sb.Append("SAGOMA 1\n");
            sb.Append("def_quality=1\n");

            // get bounding box, used to position data around (0 , 0) since the file format seems to require this.

            var bb = part.GetBoundingBox(size, !config.ExportPrintBox);
            Point3d bbCenter = bb.Center;

            // write internal points, in order to get the orientation correct

            var culture = CultureInfo.InvariantCulture;
            // Filled in through ref by GetPolylineBoundaryRep. It is then used to drop the
            // matching curve from the hole list, so the outline is not also written as a hole.
            Guid materialId = Guid.Empty;
            ChainCurveNode.Include includes = ChainCurveNode.Include.All;

            if (!config.ExportSizeCode)
            {
                // Clears only the SizeCode bit from All, so size codes are left out of the outline
                // when ExportSizeCode is off.
                includes &= ~(ChainCurveNode.Include.SizeCode);
            }

            // Geometry, marker, cut, drill and label lookups below use this returned size. The
            // shape name was built from the size key as the caller passed it.
            size = part.GetActualSize(size);
            var polyline = part.GetPolylineBoundaryRep(ref materialId, size, includes);
            if (polyline == null)
            {
                // With no boundary the outline section is left out, but the other sections are
                // still written.
                Logger.Error("Part has no polyline representation");
            }
            else 
            {
                if (!polyline.TryGetPolyline(out Polyline pl))
                {
                    Logger.Error("Couldn't get polyline from boundary");
                    return false;
                }
                else
                {
                    // The count is written before the points, so it must equal the number of point
                    // lines that follow; both come from the same polyline.
                    sb.Append("num_of_points=" + pl.Count + "\n");
                    foreach (Point3d pt in pl)
                    {
                        sb.Append(string.Format(culture, "point={0} {1} 0.000000\n",
                            (pt.X - bbCenter.X).ToInvariantString("F6"), (pt.Y - bbCenter.Y).ToInvariantString("F6")));
                    }
                }
            }

            // find all markers of type other than pilot holes
            var markerNodes = part.GetNodesBySemantic(NodeSemantic.Marker);
            // Base lines are turned into sign entries only when ExportBaseLine is set. Curves
            // shorter than 0.01 are dropped unless ExportDegenerate is on; the same length test
            // guards every curve list below.
            var baseNodes = part.GetBaseCurves();
            // One counter and one text buffer are shared by base lines and markers, because the
            // file wants a single num_of_sign total before all sign lines.
            int signCnt = 0;
            string signLines = "";
            if (config.ExportBaseLine)
            {
                foreach (var node in baseNodes)
                {
                    var crv = node.GetCachedCurve(size);
                    if (!crv.IsShort(0.01) || config.ExportDegenerate)
                    {
                        PolylineCurve plCrv = GeometryUtility.CurveToPolyline(crv);
                        signLines += ExportSign(plCrv, bbCenter, ref signCnt);
                    }
                }
                
            }
            if (config.MarkersExportStyle == ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsSigns || 
                config.MarkersExportStyle == ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsBoth)
            {
                List<Curve> allMarkerLines = new List<Curve>();
                foreach (var markerNode in markerNodes)
                {
                    // In MarkersAsBoth mode, a MarkerNode with a nonzero MarkerHeight is left for
                    // the cut section, and only zero-height markers become signs. The cut loop
                    // below checks the opposite condition, so each such marker lands in exactly
                    // one section. Markers that are not MarkerNode pass both checks.
                    if (config.MarkersExportStyle == ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsBoth)
                    {
                        if (markerNode is MarkerNode castMarker &&
                            castMarker.MarkerHeight != 0.0)
                        {
                            continue;
                        }
                    }
                    var semanticGeom = markerNode.CreateGeometryForSemantic(GeometrySemantic.PenMarker, size);
                    // Only results whose kind is Curve are kept; any other valid kind passes the
                    // length test but is not added.
                    if (semanticGeom.Sort != GeometryUnion.Kind.Invalid)
                    {
                        var singleCurve = semanticGeom.Curve;
                        if (!singleCurve.IsShort(0.01) || config.ExportDegenerate)
                        {
                            if (semanticGeom.Sort == GeometryUnion.Kind.Curve)
                            {
                                allMarkerLines.Add(singleCurve);
                            }
                        }
                    }
                }

                // handle also free text curves
                Utility.ProcessPartFreeTextCurves(part, crvs =>
                {
                    foreach (var crv in crvs)
                    {
                        if (!crv.IsShort(0.01) || config.ExportDegenerate)
                            allMarkerLines.Add(crv);
                    }
                });

                // Each marker curve is flattened to a polyline, and every segment adds one sign
                // entry and one count.
                foreach (Curve markCrv in allMarkerLines)
                {
                    PolylineCurve plCrv = GeometryUtility.CurveToPolyline(markCrv);
                    signLines += ExportSign(plCrv, bbCenter, ref signCnt);
                }

            }
            
            // The sign section, its count line included, is written only when at least one segment
            // was produced.
            if (signCnt != 0)
            {
                sb.Append("num_of_sign=" + signCnt + "\n");
                sb.Append(signLines);
            }
            
            var internalCurves = new List<PolylineCurve>();

            List<Guid> guidList = new List<Guid>();
            // Picks the boundary semantic that matches ExportSizeCode, the same way includes was
            // set for the outline.
            var semantics = config.ExportSizeCode ? GeometrySemantic.CutBoundary : GeometrySemantic.CutBoundaryNoSizeCodes;
            // guidList is filled alongside curves, one id for each curve, and the loop below reads
            // both by the same index.
            var curves = part.GetBoundaryCurves(size, semantics, true, guidList);
            string holeCurves = "";
            int holesCnt = 0;
            // Each closed internal boundary becomes a hole with its own num_of_hpoints block.
            // Holes are counted separately and written after the signs.
            for (int i = 0; i < curves.Count; i++)
            {
                var crv = curves[i];
                if (guidList[i] == materialId)
                    continue;
                if (!crv.IsShort(0.01) || config.ExportDegenerate)
                {
                    PolylineCurve plCrv = GeometryUtility.CurveToPolyline(crv);
                    if (plCrv == null)
                    {
                        Logger.Error("Couldn't convert internal bound to polyline");
                        return false;
                    }
                    // this actually happens where there's a hole too close to the border edge, probably impossible to pattern in real life
                    else if (plCrv.PointCount < 3) // have to check this so not to break .die file format where internal curves with less than 3 points break the file
                    {
                        // Polylines with fewer than three points move to the cut list. There they
                        // become num_of_cpoints entries, so they are kept in the file without
                        // forming a hole.
                        internalCurves.Add(plCrv);
                    }
                    else
                    {
                        holesCnt++;
                        holeCurves += "num_of_hpoints=" + plCrv.PointCount + "\n";
                        for (int p = 0; p < plCrv.PointCount; p++)
                        {
                            var pt = plCrv.Point(p);
                            holeCurves += string.Format(culture, "hpoint={0} {1} 0.000000\n",
                                (pt.X - bbCenter.X).ToInvariantString("F6"), (pt.Y - bbCenter.Y).ToInvariantString("F6"));
                        }
                    }
                }
            }
            // As with signs, the hole section is left out entirely when there are no holes.
            if (holesCnt != 0)
            {
                sb.Append("num_of_holes=" + holesCnt + "\n");
                sb.Append(holeCurves);
            }

            // In MarkersAsCuts mode every marker becomes a cut. In MarkersAsBoth mode only markers
            // with a nonzero height do, matching the sign filter above.
            if (config.MarkersExportStyle == ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsCuts ||
                config.MarkersExportStyle == ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsBoth)
            {

                foreach (var markerNode in markerNodes)
                {
                    if (config.MarkersExportStyle == ExportConfManager.DieConfig.MarkerExportStyle.MarkersAsBoth)
                    {
                        if (markerNode is MarkerNode castMarker &&
                            castMarker.MarkerHeight == 0.0)
                        {
                            continue;
                        }
                    }

                    var crv = markerNode.GetCachedCurve(size);
                    if (!crv.IsShort(0.01) || config.ExportDegenerate)
                    {
                        PolylineCurve plCrv = GeometryUtility.CurveToPolyline(crv);
                        internalCurves.Add(plCrv);
                    }
                }
            }

            // add cuts

            foreach (var cutNode in part.GetAllSimpleCuts(size, true))
            {
                var crv = cutNode.GetCachedCurve(size);
                if (!crv.IsShort(0.01) || config.ExportDegenerate)
                {
                    PolylineCurve plCrv = GeometryUtility.CurveToPolyline(crv);
                    internalCurves.Add(plCrv);
                }
            }

            // num_of_cuts counts polylines, not points. Each polyline writes its own
            // num_of_cpoints line followed by its cpoint lines.
            if (internalCurves.Count > 0)
            {
                string curveContent = "";
                foreach (PolylineCurve pl in internalCurves)
                {
                    curveContent += "num_of_cpoints=" + pl.PointCount + "\n";
                    for (int p = 0; p < pl.PointCount; p++)
                    {
                        var pt = pl.Point(p);
                        double xpt = pt.X - bbCenter.X;
                        double ypt = pt.Y - bbCenter.Y;
                        curveContent += "cpoint=" + xpt.ToInvariantString("F6") + " " +
                                ypt.ToInvariantString("F6") + " 0.000000\n";
                    }
                }
                sb.Append("num_of_cuts=" + internalCurves.Count + "\n");
                sb.Append(curveContent);
            }

            // Each stab curve becomes a drill. Its centre is shifted like every other point, and
            // the third value is always 0.
            var stabs = part.GetAllStabCurves(size);
            if (stabs.Count > 0)
            {

                sb.Append("num_of_drills=" + stabs.Count + "\n");
                foreach (var drill in stabs)
                {
                    sb.Append(string.Format(culture, "drill={0} {1} {2} ", (drill.Center.X - bbCenter.X).ToInvariantString("F6"), (drill.Center.Y - bbCenter.Y).ToInvariantString("F6"),
                        0));
                    // The radius is rounded to two decimals before an exact match, so 1.004
                    // becomes 1.00 and matches a Tool5Radius of 1.00. Tool 5 is checked first,
                    // then 6, then 8. Tools sharing a radius resolve to the first match.
                    double rad = Math.Round(drill.Radius, 2);
                    if (rad == config.Tool5Radius)
                    {
                        sb.Append("5 Tool5\n");
                    }
                    else if (rad == config.Tool6Radius)
                    {
                        sb.Append("6 Tool6\n");
                    }
                    else if (rad == config.Tool8Radius)
                    {
                        sb.Append("8 Tool8\n");
                    }
                    else
                    {
                        // shouldn't get here, just continue with Tool5
                        Logger.Error("Radius not recognized " + rad);
                        sb.Append("5 Tool5\n");
                    }
                }
            }
            
            // export of print boxes
            var printBoxNodes = part.GetPrintBoxes();
            // num_of_labels is always written, even as 0. Each label sits at the start point of
            // its print box curve, given with two decimals.
            sb.Append("num_of_labels=" + printBoxNodes.Count + "\n");
            foreach (var node in printBoxNodes)
            {
                var position = node.GetCachedCurve(size).PointAtStart;
                string oggix = (position.X - bbCenter.X).ToInvariantString("F2");
                string oggiy = (position.Y - bbCenter.Y).ToInvariantString("F2");
                sb.Append($"label={part.Name} {size}<Arial>" + 
                    oggix + " " + oggiy + " 0.18 0 100 1.00 0 Pen1\n");
            }

            // Converts every \n in the buffer, the header included, so the file uses CR/LF
            // throughout.
            sb = sb.Replace("\n", "\r\n"); // fix all newlines to CR/LF sequence which is okay for Windows
            File.WriteAllText(shapeFileFullPath, sb.ToString());
            return true;
        }

        /// <summary>
        /// A null part means the .shc lists every exported part; otherwise it lists only the named
        /// part. Both cases go to the list overload.
        /// </summary>
        private static void CreateShcFile(Dictionary<string, List<PatternPart>> dict, DirectoryInfo dir, string articleName, 
            ExportConfManager.DieConfig cfg, string part = null)
        {
            var parts = new List<string>();
            if (part == null)
            {
                parts = PostProcessor.GetPartsToExport(dict).Select(x => x.Name).ToList();
            }
            else
            {
                parts = new List<string>() {part};
            }
            CreateShcFile(dict, dir, articleName, parts, cfg);
        }

        /// <summary>
        /// Builds the .shc file in two passes over the same part and size order. The first pass
        /// writes the indexed list under [SHAPES], for example Shape0 and Shape1 for two sizes of
        /// one part. The second writes one section per shape, headed by that same name. The file is
        /// named after the sanitized folder name and saved inside that folder.
        /// </summary>
        private static void CreateShcFile(Dictionary<string, List<PatternPart>> dict, DirectoryInfo dir, string articleName, 
            List<string> parts, ExportConfManager.DieConfig cfg)
        {
            var shcFilePath = Path.Combine(dir.FullName, Utility.SanitizeFileName(dir.Name) + ".shc");
            var shcContent = "[ARTICLE]\n";
            shcContent += "Name=" + articleName + "\n";
            shcContent += "\n[SHAPES]\n";
            int idx = 0;
            foreach (var partName in parts)
            {
                foreach (string size in dict.Keys)
                {
                    // Parts are matched by name here, not by instance, so two different parts with
                    // the same name in one size list resolve to the first.
                    if (dict[size].Find(x => x.Name == partName) != null)
                    {
                        shcContent += "Shape" + idx + "=" + GetShapeName(partName, size) + "\n";
                        idx++;
                    }
                }
            }

            foreach (var partName in parts)
            {
                foreach (string size in dict.Keys)
                {
                    PatternPart part;
                    if ((part = dict[size].Find(x => x.Name == partName)) != null)
                    {
                        double sizeNum;
                        FormatSizeName(size, out sizeNum);
                        shcContent += "\n[" + GetShapeName(partName, size) + "]\n";
                        shcContent += "QuantityLeft=1\n";
                        shcContent += "QuantityRight=1\n";
                        shcContent += "Size=" + sizeNum.ToInvariantString("F2") + "\n";
                        // The material is read from the part found for this size, so each shape
                        // section can name its own material.
                        string materialName = part.GetMaterial().Name;
                        shcContent += "Material=" + materialName +  "\n";
                        shcContent += "Divisore=1\n";
                        shcContent += "Fitting=*\n";
                        // The part name is cut to at most eight characters and passed with "2";
                        // the .die descrizione passes the full name with "1".
                        var cutPartName = partName.Substring(0, Math.Min(partName.Length, 8));
                        shcContent += "FullName=" + GetShapeFullName(cutPartName, "2", sizeNum, cfg) + "\n";
                    }
                }
            }
            shcContent = shcContent.Replace("\n", "\r\n"); // fix all newlines to CR/LF sequence which is okay for Windows
            File.WriteAllText(shcFilePath, shcContent);
        }

        /// <summary>
        /// Returns the short size text used in shape names and puts the numeric size in sizeNum.
        /// formattedSize keeps only the leading run of digits, and sizeDblStr keeps the leading run
        /// of digits, commas and dots. Both stop at the first character that breaks their rule. For
        /// "38" the result is "38" and sizeNum is 38.
        /// </summary>
        static string FormatSizeName(string size, out double sizeNum)
        {
            string formattedSize = "";
            string sizeDblStr = String.Empty;
            bool isInt = true;
            bool isDecimalStr = true;
            foreach (Char idx in size)
            {
                isInt = isInt && char.IsDigit(idx);
                isDecimalStr = isDecimalStr && (char.IsDigit(idx) || idx == ',' || idx == '.');
                if (isInt)
                    formattedSize += idx;
                if (isDecimalStr)
                    sizeDblStr += idx;
            }
            sizeNum = sizeDblStr.ToDouble(-1d);
            // A half size is written with an "h" in place of the fraction. If "8.5" is read as
            // 8.5, the result is first "8h", and then the next check makes it "08h".
            if (sizeNum - (int)sizeNum == 0.5)
            {
                formattedSize = ((int)sizeNum).ToString() + "h";
            }
            // Sizes between 0 and 10 get a leading zero, so "7" becomes "07" and sorts with the
            // two-digit sizes.
            if (sizeNum > 0 && sizeNum < 10)
            {
                formattedSize = "0" + formattedSize;
            }
            return formattedSize;
        }

        /// <summary>
        /// Gives each (part, size) pair a name of at most eight characters. The part name is cut to
        /// leave room for the size text, and spaces are replaced with underscores. For "Front
        /// Panel" and size "38" the result is "Front_38". Later calls with the same pair return the
        /// stored name.
        /// </summary>
        static string GetShapeName(string partName, string size)
        {
            var shapeKey = Tuple.Create(partName, size);
            if (s_usedShapeNames.ContainsKey(shapeKey))
            {
                // no name collision, part has already an assigned shape name
                return s_usedShapeNames[shapeKey];
            }
            string sizeSt = "";
            if(!String.IsNullOrWhiteSpace(size))
            {
                double temp;
                sizeSt = FormatSizeName(size, out temp);
            }
            string shapeName = partName.Substring(0, Math.Min(partName.Length, 8 - sizeSt.Length)).Replace(" ", "_") + sizeSt;
            
            // handle name collisions
            int nameCollisions = 1;
            // On a collision, the last two characters are swapped for a two-digit counter. If
            // "Collar08" is already taken, the name becomes "Collar01"; if that is taken too,
            // "Collar02", and from ten on, "Collar10". Each loop strips the counter added in the
            // one before.
            while (s_usedShapeNames.ContainsValue(shapeName))
            {
                // remove incremented name
                shapeName = shapeName.Substring(0, shapeName.Length - 2);
                if (nameCollisions < 10)
                {
                    shapeName += "0";
                }
                shapeName += nameCollisions;
                nameCollisions++;
            }

            s_usedShapeNames.Add(shapeKey, shapeName);
            return shapeName;
        }

        /// <summary>
        /// With UseLegacyFullName, the result is an underscore, the part name, a semicolon,
        /// mysteryName, a bracket, mysteryNum, a space and the size with two decimals. Otherwise it
        /// is only the part name.
        /// </summary>
        static string GetShapeFullName(string partName, string mysteryNum, double sizeNum, ExportConfManager.DieConfig cfg)
        {
            string mysteryName = ""; // default empty
            if (cfg.UseLegacyFullName)
            {
                return "_" + partName + ";" + mysteryName + "[" + mysteryNum
                    + " " + sizeNum.ToInvariantString("F2");
            }
            else
                return partName;
        }

        public List<ExportConfig> GetConfigurations()
        {
            return ExportConfManager.GetConfigs<ExportConfManager.DieConfig>();
        }

        /// <summary>
        /// Writes one sign line for each segment of the polyline, with both end points shifted by
        /// the box centre, and adds one to signIdx per segment. For points A, B and C, the loop
        /// writes "sign=A B" and "sign=B C" and adds 2. Each inner point ends one line and starts
        /// the next.
        /// </summary>
        private string ExportSign(PolylineCurve polyline, Point3d bbCenter, ref int signIdx)
        {
            var culture = CultureInfo.InvariantCulture;
            string result = "";
            for (int i = 0; i < polyline.PointCount; i++)
            {
                var pt = polyline.Point(i);
                var signpX = pt.X - bbCenter.X;
                var signpY = pt.Y - bbCenter.Y;
                if (i == 0)
                {
                    result += string.Format(culture, "sign={0} {1} ",
                        signpX.ToInvariantString("F6"), signpY.ToInvariantString("F6"));
                }
                else
                {
                    result += string.Format(culture, "{0} {1}\n", signpX.ToInvariantString("F6"), signpY.ToInvariantString("F6"));
                    if (i != polyline.PointCount - 1)
                    {
                        result += string.Format(culture, "sign={0} {1} ",
                            signpX.ToInvariantString("F6"), signpY.ToInvariantString("F6"));
                    }
                    signIdx++; // increments sign count
                }
            }

            return result;
        }


        /// <summary>
        /// Writes every part whose material property equals this material's id into a subfolder
        /// named after the sanitized material name. It then writes that folder's .shc file, listing
        /// only those parts, with the parent export folder's name as the article name.
        /// </summary>
        private bool ExportPerMaterial(Guid materialId,
            Dictionary<string, List<PatternPart>> sizePartMapping,
            DirectoryInfo parentDir, ExportConfManager.DieConfig config)
        {
            List<PatternPart> allExportedParts = PostProcessor.GetPartsToExport(sizePartMapping);
            string materialName = Utility.SanitizeFileName(MaterialManager.Materials[materialId].Name);
            var materialDir = Directory.CreateDirectory(
                Path.Combine //
          (parentDir.FullName, // 
          materialName));

            List<string> exportedPartNames = new List<string>();
            foreach (PatternPart part in allExportedParts)
            {
                // The stored property is compared as a string to materialId.ToString(), so both
                // must use the same Guid text format to match.
                if (part.Properties[PatternPart.MaterialGuidPropName] != materialId.ToString()) continue;
                exportedPartNames.Add(part.Name);
                foreach (var size in sizePartMapping.Keys)
                {
                    if (sizePartMapping[size].Contains(part))
                    {
                        if (!ExportShapeFile(part, size, materialDir.FullName, config))
                        {
                            Logger.Error("Failed to export part " + part.Name + " to size " + size);
                        }
                    }
                }
            }
            CreateShcFile(sizePartMapping, materialDir, parentDir.Name, exportedPartNames, config);
            return true;

        }

        /// <summary>
        /// Same flow as ExportPerMaterial, but parts are picked by an exact Category match and the
        /// subfolder is named after the sanitized category.
        /// </summary>
        private bool ExportPerCategory(string category,
            Dictionary<string, List<PatternPart>> sizePartMapping,
            DirectoryInfo parentDir, ExportConfManager.DieConfig config)
        {
            List<PatternPart> allExportedParts = PostProcessor.GetPartsToExport(sizePartMapping);
            string categoryName = Utility.SanitizeFileName(category);
            var categoryDir = Directory.CreateDirectory(
                Path.Combine //
          (parentDir.FullName, // 
          categoryName));

            List<string> exportedPartNames = new List<string>();
            foreach (PatternPart part in allExportedParts)
            {
                if (part.Category != category) continue;
                exportedPartNames.Add(part.Name);
                foreach (var size in sizePartMapping.Keys)
                {
                    if (sizePartMapping[size].Contains(part))
                    {
                        if (!ExportShapeFile(part, size, categoryDir.FullName, config))
                        {
                            Logger.Error("Failed to export part " + part.Name + " to size " + size);
                        }
                    }
                }
            }
            CreateShcFile(sizePartMapping, categoryDir, parentDir.Name, exportedPartNames, config);
            return true;

        }

        /// <summary>
        /// Nesting is not supported: returning false tells the caller nothing was written.
        /// </summary>
        public bool ExportNestedParts(string filename, RhinoDoc doc, ExportConfig config, string size, Dictionary<PatternPart, Transform> partsDict, Eto.Drawing.Size sheet)
        {
            // doesn't support nesting
            return false;
        }
    }
}
