/*
 * Writes the pattern parts for every size to a .jcp costing file as indented UTF-8 JSON. Export
 * walks the size-to-parts map and turns each part's boundary polyline into a point list through
 * GetPartShape. It wraps that list with material, allowance, rotation and per-pair quantity in a
 * WelroNor.Part and collects each part's JSON into a "Parts" array next to a "SampleSize" string.
 * A progress reporter advances once per size. Configurations and nesting are not offered.
 */
using Rhino;
using Rhino.Geometry;
using SimpleJSON;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using WelroNor;
using DeepNestLib;
using IxdeTo.PostProcess;

namespace IxdeTo.Exchange
{
    /// <summary>
    /// Export PatternParts to Zalmedex Costing part file (.jcp).
    /// </summary>
    internal class CostingExporter : IExporter
    {
        public bool AllowsCustomConfigs
        {
            get { return false; }
        }

        public string FileFilter
        {
            get { return I18n.Tr("Zalmedex Cost part files") + " (*.jcp)|*.jcp"; }
        }
        public string FileExtension
        {
            get { return ".jcp"; }
        }
        public string Identifier
        {
            get { return "PECUNIA.jcp"; }
        }

        public bool SupportsNesting
        {
            get { return false; }
        }

        /// <summary>
        /// Copies the part's boundary polyline for the given size into SvgPoints, keeping X and Y
        /// and dropping Z, as an NFPBase. The include flags are Nothing, plus SizeCode when
        /// useSizeCodes is set. Returns null when the part yields no polyline, and Export then
        /// skips that part.
        /// </summary>
        public NFPBase GetPartShape(Parts.PatternPart part, string size, bool useSizeCodes)
        {
            List<SvgPoint> myRect = new List<SvgPoint>();
            Guid nodeGuid = Guid.Empty;
            var polyLine = part.GetPolylineBoundaryRep(ref nodeGuid, size,
                    ChainCurveNode.Include.Nothing | (useSizeCodes? ChainCurveNode.Include.SizeCode : 0));

            if (polyLine == null)
                return null;

            for (int i = 0; i < polyLine.PointCount; i++)
            {
                Point3d p = polyLine.Point(i);
                myRect.Add(new SvgPoint(p.X, p.Y));
            }

            return new NFPBase() { Points = myRect };
        }

        public bool Export(string filename,
            Rhino.RhinoDoc doc,
            ExportConfig config,
            Dictionary<string, List<Parts.PatternPart>> sizePartMapping)
        {
            //If the target file is already open for writing - cancel export.
            if (Utility.IsFileLocked(filename))
            {
                RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
                return false;
            }

            JSONObject jsonRoot = new JSONObject();
            JSONArray partsArray = new JSONArray();

            // One progress step per size key, not per part: the total is the number of sizes, and
            // ReportProgress(1) runs after each size's parts are written.
            RhinoCustomProgressReporter progressReporter = new RhinoCustomProgressReporter(0,
                                                                      sizePartMapping.Count,
                                                                      "Zalmedex Costing progress..", true, true);
            string sampleSizeStr = "";
            // The grade table's sample size name is used only when a grade processor exists and
            // its table is valid; otherwise the fallback below picks one.
            var gradeProc = Grade.GradeProcessor.FromDoc(doc);
            if (gradeProc != null && gradeProc.IsTableValid(false))
                sampleSizeStr = gradeProc.Table.SampleSizeName;

            //Failsafe for sample size detection
            if (string.IsNullOrEmpty(sampleSizeStr))
            {
                // Fallback order is key "8.5", then key "42", else the middle key in the
                // dictionary's enumeration order; with five keys that is the one at index 5 / 2 =
                // 2.
                if (sizePartMapping.ContainsKey("8.5"))
                    sampleSizeStr = "8.5";
                else if (sizePartMapping.ContainsKey("42"))
                    sampleSizeStr = "42";
                else
                {
                    var sizes = new string[sizePartMapping.Keys.Count];
                    sizePartMapping.Keys.CopyTo(sizes, 0);
                    sampleSizeStr = sizes[sizes.Length / 2];
                }
            }

            foreach (var key in sizePartMapping.Keys)
            {
                var list = sizePartMapping[key];
                foreach (var part in list)
                {
                    var shape = GetPartShape(part, key, config.ExportSizeCode);
                    if (shape == null)
                        continue;

                    var allowStr = part.Properties.GetValue(Parts.PatternPart.AllowancePropName);
                    var allowanceReal = allowStr.ToDouble(2);

                    var rotStr = part.Properties.GetValue(Parts.PatternPart.RotationPropName);
                    var ratationReal = rotStr.ToDouble(2);

                    // Parts with no material get an empty material name rather than null.
                    var materialStr = part.GetMaterial()?.Name;
                    if (materialStr == null) materialStr = "";

                    var partJ = new WelroNor.Part(part.Name, key, shape, materialStr, allowanceReal);
                    // Rotation is treated as radians, converted to degrees and rounded to one
                    // decimal, so 0.7854 becomes 45.0.
                    partJ.InitialRotation = (float)Math.Round(RhinoMath.ToDegrees(ratationReal), 1);

                    var pairStr = part.Properties.GetValue(IxdeTo.Parts.PatternPart.PerPairPropName);
                    double pairCount;
                    // QuantityPerPair is set only when the property is present and parses as a
                    // number; otherwise it keeps whatever the Part constructor gave it.
                    if (!string.IsNullOrEmpty(pairStr) && double.TryParse(pairStr, out pairCount))
                        partJ.QuantityPerPair = pairCount;

                    partsArray.Add(partJ.WriteToJSON());
                }
                progressReporter.ReportProgress(1);
            }
            progressReporter.HideReportProgress();
            jsonRoot.Add("Parts", partsArray);

            jsonRoot.Add("SampleSize", sampleSizeStr);

            StringBuilder builder = new StringBuilder();
            // The whole JSON text is built in memory with SimpleJSON's indented mode before any
            // file is created.
            jsonRoot.WriteToStringBuilder(builder, 4, 2, JSONTextMode.Indent);

            //Write to disk
            using (FileStream fs = File.Create(filename))
            {
                // File.Create above replaces any existing file of that name with the new contents.
                var data = Encoding.UTF8.GetBytes(builder.ToString());
                // UTF-8 encoding keeps non-ASCII characters, and data.Length
                // equals the byte count.
                fs.Write(data, 0, data.Length);
                fs.Close();
            }
            return true;
        }

        public List<ExportConfig> GetConfigurations()
        {
            //This exporter doesn't support configs
            return new List<ExportConfig>();
        }

        public bool ExportNestedParts(string filename, Rhino.RhinoDoc doc, ExportConfig config,
                    string size, Dictionary<Parts.PatternPart, Transform> partsDict, Eto.Drawing.Size sheet)
        {
            //Does not support nesting
            return false;
        }
    }
}
