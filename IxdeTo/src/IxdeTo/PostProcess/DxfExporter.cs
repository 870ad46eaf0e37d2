/*
 * Converts pattern parts from a Rhino document into DXF drawings with netDxf. Export reads a
 * DxfConfig and picks a file layout: one combined file, one file per size, or one file per
 * category. For each part it calls AddPart, which turns boundaries, simple cuts, accessory lines,
 * stabs, notches, annotations, print boxes and markers into DXF entities. Those entities go either
 * on a per-part layer or into a per-part block that is inserted at the origin. CurveToEntity is
 * the shared Rhino-curve converter and adds the layout offset to every coordinate it writes.
 * Static size colors and stab layers are reset at the start of Export, and a rebuilt-curve flag
 * set during conversion is reported once the export ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using IxdeTo.Exchange;
using IxdeTo.Grade;
using IxdeTo.Parts;
using netDxf;
using netDxf.Blocks;
using netDxf.Entities;
using netDxf.Tables;
using netDxf.Header;
using netDxf.Collections;
using netDxf.Units;
// netDxf types whose names clash with RhinoCommon
using Layer = netDxf.Tables.Layer;
using Linetype = netDxf.Tables.Linetype;
using Line = netDxf.Entities.Line;
using Circle = netDxf.Entities.Circle;

namespace IxdeTo.PostProcess
{
    /// <summary>
    /// Many members are protected or virtual, so a derived exporter can replace layer choice, layer
    /// naming, stab entities and curve conversion while reusing the export flow.
    /// </summary>
    class DxfExporter: IExporter
    {
        /// <summary>
        /// The fallback DXF version used when the caller doesn't specify one.
        /// </summary>
        public DxfVersion DocVersion = DefaultVersion;

        /// <summary>
        /// Set by CurveToEntity whenever a curve of degree above 3 is rebuilt. Export reads it
        /// after a successful export to print a single notice instead of one per curve.
        /// </summary>
        private bool m_hasRebuiltCrvs;

        /// <summary>
        /// Characters not allowed in Dxf file (layer or block names)
        /// </summary>
        static readonly char[] s_invalidCharacters = new[] { '\\', '/', ':', '*', '?', '\"', '<', '>', '|', ';', ',', '=','`',' ', '@', '#','.' };

        /// <summary>
        /// Maps each size name to a value that UpdateColor adds to an entity's ACI index. It is
        /// static, so all exporter instances share it. Export assigns a new dictionary only when
        /// OneColorPerSize is on, and UpdateColor does nothing while it is null or lacks the size.
        /// </summary>
        static Dictionary<string, int> s_sizeColors = null;
        /// <summary>
        /// A static readonly field, so it is already set when the instance field DocVersion is
        /// initialised from it.
        /// </summary>
        private static readonly DxfVersion DefaultVersion = DxfVersion.AutoCad2013;

        /// <summary>
        /// Static, so it is shared by all instances. Export clears it at the start of each call.
        /// The 4 is only an initial capacity.
        /// </summary>
        protected static Dictionary<double, string> s_stabLayers = new Dictionary<double, string>(4);

        /// <summary>DXF codes that must not appear unquoted inside text (case-insensitive matches).</summary>
        private static readonly string[] ForbiddenCodes = new[]
        {
            "HEADER","CLASSES","CLASS","TABLES","BLOCKS","ENTITIES","OBJECTS",
            "THUMBNAILIMAGE","ACDSDATA","SECTION","ENDSEC",
            "LAYER","VPORT","VIEW","UCS","BLOCK_RECORD","LTYPE","STYLE","DIMSTYLE","APPID","TABLE","ENDTAB",
            "BLOCK","ENDBLK",
            "ACAD_GROUP","ACAD_LAYOUT","ACAD_MLINESTYLE","ACAD_IMAGE_DICT","ACAD_IMAGE_VARS",
            "ACAD_DGNDEFINITIONS","ACAD_DWFDEFINITIONS","ACAD_PDFDEFINITIONS","EOF", "APPID",
            "DIMSTYLE", "BLOCK_RECORD", "LTYPE","LAYER", "VPORT", "STYLE", "MLINESTYLE", "VIEW",
            "UCS", "BLOCK","ENDBLK","LINE", "RAY", "XLINE", "ELLIPSE", "POLYLINE", "LWPOLYLINE",
            "CIRCLE", "POINT", "ARC", "SPLINE", "SOLID","ACAD_TABLE", "TRACE", "TEXT","MESH",
            "MTEXT", "MLINE","3DFACE", "INSERT","HATCH", "LEADER", "TOLERANCE", "WIPEOUT",
            "UNDERLAY", "PDFUNDERLAY","DWFUNDERLAY", "DGNUNDERLAY", "UNDERLAYDEFINITION",
            "PDFDEFINITION","DWFDEFINITION", "DGNDEFINITION", "ATTDEF", "ATTRIB","VERTEX",
            "SEQEND", "DIMENSION", "DICTIONARY", "IMAGE","VIEWPORT", "IMAGEDEF", "IMAGEDEF_REACTOR",
            "RASTERVARIABLES", "GROUP", "LAYOUT"
        };

        /// <summary>
        /// Reported to callers as true. Derived exporters can override it.
        /// </summary>
        public virtual bool AllowsCustomConfigs
        {
            get
            {
                return true;
            }
        }

        #region IExporter Members

        public DxfExporter()
        {
        }

        public virtual string FileFilter
        {
            get
            {
 
                // Uses the file-dialog filter form "label|pattern". Only the label is passed
                // through I18n.Tr, and the pattern stays "*.dxf".
                return I18n.Tr("DXF for cutting") + " (*.dxf)|*.dxf";
            }
        }

        public virtual string FileExtension
        {
            get
            {
                return ".dxf";
            }
        }

        public virtual string Identifier
        {
            get
            {
                // A fixed key for this exporter, separate from the file extension.
                return "DXF.dxf";
            }
        }

        public virtual bool SupportsNesting
        {
            get
            {
                // True, which signals that ExportNestedParts can be used with nesting transforms.
                return true;
            }
        }

        public virtual List<ExportConfig> GetConfigurations()
        {
            // Returns only the stored configurations of the DxfConfig type. Export later rejects
            // any configuration that is not a DxfConfig.
            return ExportConfManager.GetConfigs<ExportConfManager.DxfConfig>();
        }

        /// <summary>
        /// Looks a layer up by name and adds it only when it is missing. Repeated calls with the
        /// same name therefore return the same Layer object instead of creating duplicates.
        /// </summary>
        protected static Layer GetGenericLayer(DxfDocument doc, string name)
        {
            if (doc.Layers.Contains(name))
            {
                return doc.Layers[name];
            }
            else
            {
                return doc.Layers.Add(new Layer(name));
            }
        }

        /// <summary>
        /// Each of these helpers returns a layer with a fixed numeric name through GetGenericLayer.
        /// They are used in the AAMA branches to sort boundaries, grain lines, drawing, text,
        /// markers, notches and stabs onto separate layers.
        /// </summary>
        protected static Layer GetExternalBoundariesLayer(DxfDocument doc)
        {
            return GetGenericLayer(doc, "1");
        }

        static Layer GetGrainLineLayer(DxfDocument doc)
        {
            return GetGenericLayer(doc, "7");
        }

        /// <summary>
        /// Also used by ExportNestedParts for the sheet outline.
        /// </summary>
        static Layer GetDrawLayer(DxfDocument doc)
        {
            return GetGenericLayer(doc, "8");
        }

        static Layer GetTextLayer(DxfDocument doc)
        {
            return GetGenericLayer(doc, "19");
        }

        /// <summary>
        /// Virtual, so a derived exporter can move markers to another layer name.
        /// </summary>
        protected virtual Layer GetMarkersLayer(DxfDocument doc)
        {
            return GetGenericLayer(doc, "10");
        }

        protected static Layer GetInternalBoundariesLayer(DxfDocument doc)
        {
            return GetGenericLayer(doc,"11");
        }

        /// <summary>
        /// Virtual. AddPart writes notches only when this returns a non-null layer, so an override
        /// returning null turns notches off.
        /// </summary>
        protected virtual Layer GetNotchesLayer(DxfDocument doc)
        {
            return GetGenericLayer(doc, "4");
        }

        /// <summary>
        /// Base method. Override it in a derived class if you have a specific way to set stabs depending on their radius
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="radius"></param>
        /// <returns></returns>
        protected virtual Layer GetStabsLayer(DxfDocument doc,double radius)
        {
            // The radius parameter is unused here, and every stab goes to the same layer.
            return GetGenericLayer(doc, "13");
        }

        private void SetProperUnits(RhinoDoc doc, DxfDocument dxfDoc)
        {
            // Copies the Rhino model unit into the DXF InsUnits header variable. Only millimeters,
            // centimeters, meters and inches are mapped; any other unit system leaves netDxf's
            // default value in place.
            switch (doc.ModelUnitSystem)
            {
                case UnitSystem.Millimeters:
                    dxfDoc.DrawingVariables.InsUnits = DrawingUnits.Millimeters;
                    break;
                case UnitSystem.Centimeters:
                    dxfDoc.DrawingVariables.InsUnits = DrawingUnits.Centimeters;
                    break;
                case UnitSystem.Meters:
                    dxfDoc.DrawingVariables.InsUnits = DrawingUnits.Meters;
                    break;
                case UnitSystem.Inches:
                    dxfDoc.DrawingVariables.InsUnits = DrawingUnits.Inches;
                    break;
            }
        }

        /// <summary>
        /// Computes the step between layout slots: the size of the union bounding box of all given
        /// parts, enlarged by 15 percent, and scaled up further when a valid grading table exists.
        /// </summary>
        private Point2d GetBaseOffsetVector(RhinoDoc doc, List<PatternPart> parts)
        {
            var totalbbox = BoundingBox.Empty;
            // Uses the empty size name, so boxes are measured on the base shapes, and the union
            // grows from an empty box.
            foreach (var part in parts)
            {
                var bbox = part.GetBoundingBox("");
                totalbbox.Union(bbox);
            }
            const double breathfactor = 1.15;
            // Worked example: a union box 200 wide and 100 tall gives a step of (230, 115).
            var result = new Point2d(totalbbox.Diagonal.X * breathfactor, totalbbox.Diagonal.Y * breathfactor);

            if (GradeProcessor.ExistsForDoc(doc))
            {
                var grader = GradeProcessor.FromDoc(doc);
                // Only a table that passes validation affects the step. Otherwise the base-size
                // step is kept.
                if (grader.IsTableValid(false))
                {
                    var sample = grader.Table.GetSampleSizeItem();
                    var longer = grader.Table.GetLongerSize();
                    var wider = grader.Table.GetWiderSize();
                    // Scales by the ratio between the longest graded size and the sample size.
                    // With sample upper length 100 and longer size 120, a step X of 230 becomes
                    // 276, so the largest graded part still fits its slot. The Y step is scaled
                    // the same way by width.
                    result.X *= longer.UpperLength / sample.UpperLength;
                    result.Y *= wider.UpperWidth / sample.UpperWidth;
                }
            }

            return result;
        }
        
        /// <summary>
        /// Entry point for a normal export. It checks that the file is writable and that the config
        /// is a DxfConfig, resets the shared state, and then dispatches to the no-grading,
        /// per-size, per-category or combined path. It returns false on any failure it detects.
        /// </summary>
        public virtual bool Export(string filename, RhinoDoc doc, ExportConfig config, Dictionary<string, List<PatternPart>> sizePartMapping)
        {
            // Checked before any work so that a file still open elsewhere fails fast with a
            // message instead of failing at save time.
            if (Utility.IsFileLocked(filename))
            {
                
                RhinoApp.WriteLine(I18n.Tr("The file cannot be accessed for writing. Close the file if already open."));
                return false;
            }
            
            var dxfConfig = config as ExportConfManager.DxfConfig;
            if (dxfConfig == null)
            {
                Logger.Error("Invalid configuration passed with name " + config?.Name);
                return false;
            }

            var result = true;
            if (dxfConfig.OneColorPerSize)
            {
                // A fresh dictionary per export, so color offsets from an earlier run with other
                // sizes do not carry over.
                s_sizeColors = new Dictionary<string, int>();
            }

            s_stabLayers.Clear();

            var sizesToExport = new List<string>(sizePartMapping.Keys);
            var directoryPart = System.IO.Path.GetDirectoryName(filename);
            var filenamePart = System.IO.Path.GetFileNameWithoutExtension(filename);
            // The path without its extension. The per-size and per-category paths use it as a
            // folder name and as a file-name prefix.
            var modifiedFilename = System.IO.Path.Combine(directoryPart, filenamePart);

            
            // Check if it's a sample size
            if (sizesToExport.Count == 1 && string.IsNullOrEmpty(sizesToExport[0]))
            {
                //Means no grading
                if (dxfConfig.OneCategoryPerFile)
                {
                   // With no grading, categories are still split into separate files inside a
                   // folder named after the output file.
                   result = ExportCatergories(modifiedFilename, doc, dxfConfig, sizePartMapping);
                }
                else
                {
                    string size = "";
                    var parts = sizePartMapping[size];
                    result = ExportSingleSize(filename, doc, dxfConfig, size, parts);
                }
                // Both branches join here, so the rebuilt-curve notice is printed once, and only
                // when the export succeeded.
                if (result && m_hasRebuiltCrvs)
                    RhinoApp.WriteLine(I18n.Tr("Some curve has degree greater than 3 so they were rebuilt"));

                return result;
            }

            // Gives each size its own color shift, starting at 10 and growing by 3. With sizes
            // "38", "40", "42" the shifts are 10, 13 and 16, and UpdateColor adds them to the
            // entity's color index.
            if (dxfConfig.OneColorPerSize)
            {
                int offset = 10;
                for (int i = 0; i < sizesToExport.Count; i++)
                {
                    s_sizeColors.Add(sizesToExport[i], offset);
                    offset += 3;
                }
            }

            if (dxfConfig.OneSizePerFile)
            {
                try
                {
                    // For "out.dxf" this creates a folder "out" and sets the prefix to "out/out".
                    // The size files then become "out_38.dxf", "out_40.dxf", and so on.
                    System.IO.Directory.CreateDirectory(modifiedFilename);
                    modifiedFilename = System.IO.Path.Combine(modifiedFilename,
                        System.IO.Path.GetFileNameWithoutExtension(filename));
                }
                catch (Exception)
                {
                    Logger.Error("Couldn't create directory for .dxf export");
                    return false;
                }
                
                var customReporter =
                    new RhinoCustomProgressReporter(0, sizesToExport.Count, "DXF progress..", true, true);
                foreach (var size in sizesToExport)
                {
                    // Size names can contain characters that file systems reject, so the name is
                    // sanitized before it becomes part of the file name.
                    var sanitized = Utility.SanitizeFileName(size);
                    var sizeFilename = modifiedFilename + "_" + sanitized +".dxf";
                    // With && a failed size keeps result false and skips the export calls for the
                    // remaining sizes, while progress still advances.
                    result = result && ExportSingleSize(sizeFilename, doc, dxfConfig, size, sizePartMapping[size]);
                    customReporter.ReportProgress(1, false);
                    // Forces a collection after each size so the memory of the finished
                    // DxfDocument can be reclaimed before the next one is built.
                    GC.Collect();
                }
                
                customReporter.HideReportProgress();
            }
            else if (dxfConfig.OneCategoryPerFile)
            {
                // Grading with per-category files: each category file holds that category's parts
                // for all sizes.
                result = ExportCatergories(modifiedFilename, doc, dxfConfig, sizePartMapping);
            }
            else
            {
                // Get doc unique id
                var docId = Utility.GetIdFromDoc(doc);

                // Combined mode: every size and part goes into one document built with the
                // configured DXF version.
                var dxfDoc = new DxfDocument(dxfConfig.DocVersion);
                SetProperUnits(doc,dxfDoc);
                var customReporter =
                    new RhinoCustomProgressReporter(0, sizesToExport.Count, "DXF progress..", true, true);
                for (int i = 0; i < sizesToExport.Count; i++)
                {
                    var size = sizesToExport[i];
                    var parts = sizePartMapping[size];
                    // The step is recomputed for each size from that size's own part list, so
                    // different sizes can have different slot widths.
                    var baseOffset = GetBaseOffsetVector(doc, parts);
                    for (int iPart = 0; iPart < parts.Count; iPart++)
                    {
                        var part = parts[iPart];
                        // Parts are laid out in a grid, one column per part and one row per size.
                        // When neither layout flag is set, all parts stay at their original
                        // positions and may overlap.
                        if (dxfConfig.LayoutParts || dxfConfig.LayoutSizes)
                        {

                            double x = 0;
                            if (dxfConfig.LayoutParts)
                            {
                                x = baseOffset.X * iPart;
                            }

                            double y = 0;
                            if (dxfConfig.LayoutSizes)
                            {
                                y = baseOffset.Y * i;
                            }

                            // Example: with step (230, 115), part 2 of size 1 gets the offset
                            // (460, 115) before AddPart shifts it by its own box corner.
                            AddPart(dxfDoc, doc, part, dxfConfig, size, Transform.Identity, new Vector3d(x, y, 0));
                        }
                        else
                        {
                            AddPart(dxfDoc, doc, part, dxfConfig, size, Transform.Identity);
                        }
                    }
                    GC.Collect();
                    customReporter.ReportProgress(1, false);
                }
                try
                {
                    // This path returns straight from the save, so the rebuilt-curve notice at the
                    // end of Export is not reached here. Any exception is logged and turned into
                    // false, and the progress reporter is hidden in every case.
                    return dxfDoc.Save(filename);
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message + "\n" + e.StackTrace);
                    return false;
                }
                finally
                {
                    customReporter.HideReportProgress();
                }
            }

            if (result && m_hasRebuiltCrvs)
                RhinoApp.WriteLine(I18n.Tr("Some curve has degree greater than 3 so they were rebuilt"));


            return result;
        }

        /// <summary>
        /// Writes one file per part category into a folder named after baseFilename. Each file is
        /// filled by ExportByCategory with the parts of that category for every size.
        /// </summary>
        private bool ExportCatergories(string baseFilename, RhinoDoc doc, ExportConfManager.DxfConfig dxfConfig,
            Dictionary<string, List<PatternPart>> sizePartMapping)
        {
            var result = true;

            var categories = PostProcessor.GetCategoriesToExport(sizePartMapping);
            var customReporter = new RhinoCustomProgressReporter(0, categories.Count, "DXF progress...", true, true);
            try
            {
                // baseFilename already has no extension. It becomes the folder, and its last
                // component is reused as the prefix inside that folder.
                System.IO.Directory.CreateDirectory(baseFilename);
                baseFilename = System.IO.Path.Combine(baseFilename,
                    System.IO.Path.GetFileNameWithoutExtension(baseFilename));
            }
            catch (Exception)
            {
                Logger.Error("Couldn't create directory for .dxf export");
                return false;
            }

            foreach (var category in categories)
            {
                var fileName = baseFilename;
                var categoryEscaped = Utility.SanitizeFileName(category);
                // A category whose sanitized name is empty gets the bare prefix, for example
                // "out.dxf" instead of "out_Lining.dxf".
                if (!string.IsNullOrEmpty(categoryEscaped))
                {
                    fileName += "_" + categoryEscaped;
                }
                fileName += ".dxf";
                // With &= every category is still exported after one fails, and the overall result
                // only records the failure.
                result &= ExportByCategory(fileName, doc, dxfConfig,
                    category, sizePartMapping);
                customReporter.ReportProgress(1, false);
            }

            customReporter.HideReportProgress();
            return result;
        }

        /// <summary>
        /// Builds and saves one DXF file holding the given parts of a single size. Parts are spaced
        /// horizontally when LayoutParts is set. Only IOException from the save is caught here;
        /// other exceptions propagate to the caller.
        /// </summary>
        protected bool ExportSingleSize(string filename, RhinoDoc doc, ExportConfManager.DxfConfig dxfConfig, string size, List<PatternPart> parts)
        {
            var docId = Utility.GetIdFromDoc(doc);
            var baseOffset = GetBaseOffsetVector(doc, parts);

            var dxfDoc = new DxfDocument(dxfConfig.DocVersion);
            SetProperUnits(doc, dxfDoc);
            
            // Acquire part
            PartManager.AcquireFromDocId(docId);
            
            for (int i = 0; i < parts.Count; i++)
            {
                var part = parts[i];

                var layoutOffset = Vector3d.Zero;
                if (dxfConfig.LayoutParts)
                {
                    // Only X is laid out, because a single-size file has just one row.
                    layoutOffset.X = baseOffset.X * i;
                }

                AddPart(dxfDoc, doc, part, dxfConfig, size, Transform.Identity, layoutOffset);              
            }
            
            // Each pattern property is written as a DXF comment in the form "key=value". The
            // properties are read from the document looked up again by its id.
            if (dxfConfig.AnnotateProps)
            {
                var props = PatternProps.Read(Utility.GetDocFromId(docId));
                foreach (var prop in props)
                {
                    dxfDoc.Comments.Add(prop.Key + "=" + prop.Value);
                }
            }
            
            try
            {
                dxfDoc.Save(filename);
                return true;
            }
            catch (System.IO.IOException e)
            {
                Logger.Error(e.Message + "\n" + e.StackTrace);
                return false;
            }            
        }

        /// <summary>
        /// Builds one file for a single category across all sizes. Rows follow the order of the
        /// sizes in the dictionary, and columns follow the order of the matching parts.
        /// </summary>
        protected bool ExportByCategory(string filename, RhinoDoc doc, ExportConfManager.DxfConfig config,
            string category, Dictionary<string, List<PatternPart>> sizePartMapping)
        {
            var docId = Utility.GetIdFromDoc(doc);

            var dxfDoc = new DxfDocument(config.DocVersion);
            SetProperUnits(doc, dxfDoc);
            
            var sizesToExport = new List<string>(sizePartMapping.Keys);
            for (int i = 0; i < sizesToExport.Count; i++)
            {
                string size = sizesToExport[i];
                var parts = sizePartMapping[size];
                var baseOffset = GetBaseOffsetVector(doc, parts);
                // Counts only parts of this category, so the columns stay packed. With parts
                // A(cat1), B(cat2), C(cat1), category cat1 puts A in column 0 and C in column 1.
                int idx = 0;
                foreach (PatternPart part in parts)
                {
                    if (part.Category != category)
                        continue;
                    
                    var layoutOffset = Vector3d.Zero;
                    if (config.LayoutParts)
                    {
                        layoutOffset.X = baseOffset.X * idx;
                    }

                    // Uses the size index i, so a size with no part in this category still keeps
                    // its row empty.
                    if (config.LayoutSizes)
                    {
                        layoutOffset.Y = baseOffset.Y * i;
                    }

                    AddPart(dxfDoc, doc, part, config, size, Transform.Identity, layoutOffset);
                    idx++;
                }
            }
            
            if (config.AnnotateProps)
            {
                var props = PatternProps.Read(Utility.GetDocFromId(docId));
                foreach (var prop in props)
                {
                    dxfDoc.Comments.Add(prop.Key + "=" + prop.Value);
                }
            }
            
            try
            {
                dxfDoc.Save(filename);
                return true;
            }
            catch (System.IO.IOException e)
            {
                Logger.Error(e.Message + "\n" + e.StackTrace);
                return false;
            }
        }
        #endregion

        /// <summary>
        /// Builds the per-part layer name used when UseLayers is on. Example: part "Back Panel",
        /// size "7.5", underscore on gives "Back_Panel@7_50". The '@' is added after sanitizing, so
        /// it survives. With OneColorPerSize the suffix is left out, so all sizes of a part share
        /// one layer and are told apart by color.
        /// </summary>
        protected virtual string GenerateLayerName(string partname, string size, ExportConfManager.DxfConfig cfg)
        {
            string layerName = ToDxfString(partname);
            if (!string.IsNullOrEmpty(size) && !cfg.OneColorPerSize)
            {
                layerName += "@" + ConvertSizeName(size, cfg.AddUnderscore);
            }

            return layerName;
        }

        /// <summary>
        /// Convert the given part into a dxf block and add it to the doc
        /// </summary>
        /// <returns></returns>
        protected virtual Block AddPart(DxfDocument doc, RhinoDoc rhinodoc, PatternPart part,
            ExportConfManager.DxfConfig cfg, string size, Transform nestingTrans, Vector3d layoutOffset = default(Vector3d))
        {
            Layer layer = null;
            Block block = null;
            
            // The box is measured for the given size. When print boxes are exported, the flag
            // passed is false.
            var partBBox = part.GetBoundingBox(size, !cfg.ExportPrintBox);

            if (cfg.LayoutParts || cfg.LayoutSizes)
            {
                // Shifts the part so that its bounding-box minimum lands on the slot origin. With
                // box minimum (5, -3) and slot offset (230, 0), the offset becomes (225, 3).
                layoutOffset -= new Vector3d(partBBox.Min);
            }

            if (cfg.UseLayers)
            {
                string layerName = GenerateLayerName(part.Name, size, cfg);

                if (doc.Layers.Contains(layerName))
                {
                    layer = doc.Layers[layerName];
                }
                else
                {
                    layer = new Layer(layerName);
                    doc.Layers.Add(layer);
                }
            }
            else
            {
                string partname = part.Name;
                // In block names a dot in the size becomes '_', so "Back" at size "7.5" gives
                // block "Back-7_5". The same dot-free text is used for the SIZE/WIDTH attribute.
                var sizeNoPoint = size.Replace('.', '_');
                if (!string.IsNullOrEmpty(size))
                {
                    partname += "-" + sizeNoPoint;
                }

                block = new Block(ToDxfString(partname));
                
                if (cfg.WriteAttributes)
                {
                    string partNameAttribute = ToDxfString(part.Name);

                    // All attribute definitions sit at the part's box center, moved by the same
                    // nesting transform and layout offset as the geometry.
                    Point3d position = partBBox.Center;
                    position.Transform(nestingTrans);
                    position += layoutOffset;

                    Vector3 insertPoint = new Vector3(position.X, position.Y, position.Z);
                    
                    var nameAttr = new AttributeDefinition("PIECE-NAME")
                    {
                        Value = partNameAttribute,
                        Position = insertPoint
                    };
                    block.AttributeDefinitions.Add(nameAttr);
                    var sizeAttr = new AttributeDefinition("SIZE/WIDTH")
                    {
                        Value = sizeNoPoint,
                        Position = insertPoint
                    };
                    block.AttributeDefinitions.Add(sizeAttr);

                    if (part.Properties.HasProperty(PatternPart.MaterialPropName))
                    {
                        var mat = part.GetMaterial();
                        // When the part has a material property but no material object is found,
                        // the attribute value falls back to "Default".
                        var materialAttributeValue = mat != null ? ToDxfString(mat.Name) : "Default";
                        var materialAttr = new AttributeDefinition("MATERIAL")
                        {
                            Position = insertPoint,
                            Value = materialAttributeValue
                        };
                        block.AttributeDefinitions.Add(materialAttr);
                    }

                    if (part.Properties.HasProperty(PatternPart.PerPairPropName))
                    {
                        // PER PAIR property
                        var perPairPropValue = ToDxfString(part.Properties[PatternPart.PerPairPropName]);
                        var perPairPropAttr = new AttributeDefinition("PER-PAIR")
                        {
                            Position = insertPoint,
                            Value = perPairPropValue
                        };

                        block.AttributeDefinitions.Add(perPairPropAttr);
                    }
                }
            }
            // Shared converter for accessory lines and free-text curves. It duplicates the curve
            // so the nesting transform does not move the Rhino geometry, converts it, and places
            // it on the layer or in the block. It returns null when CurveToEntity drops the curve,
            // and callers then skip color and linetype.
            Func<Curve, EntityObject> addLineCurve = curve =>
            {
                var crv = curve.DuplicateCurve();
                crv.Transform(nestingTrans);
                var dxfCrv = CurveToEntity(crv, cfg, layoutOffset);
                if (dxfCrv != null)
                {
                    if (cfg.UseLayers)
                    {
                        dxfCrv.Layer = layer;
                        // The size color shift is added to the entity's current color index.
                        if (cfg.OneColorPerSize)
                            UpdateColor(dxfCrv, size);

                        doc.Entities.Add(dxfCrv);
                    }
                    else
                    {
                        if (cfg.AAMA)
                        {
                            dxfCrv.Layer = GetDrawLayer(doc);
                        }

                        block.Entities.Add(dxfCrv);
                    }
                }

                return dxfCrv;
            };

            //Add accessories lines
            if (cfg.ExportLines)
            {
                var accessoryLines = part.GetAccessoryLines();
                foreach (var node in accessoryLines)
                {
                    // In AAMA mode notch nodes are skipped here because they are written later on
                    // the notch layer.
                    if (cfg.AAMA && node is NotchNode)
                        continue; // Notches go on their own layer
                    EntityObject addedObj;
                    if (node is MultiObjectNode multiNode)
                    {
                        // A multi-object node can produce several curves for one size, and each
                        // one becomes its own entity with the node's color and linetype.
                        var curves = multiNode.GetMultiCachedCurve(size);
                        foreach (var curve in curves)
                        {
                            addedObj = addLineCurve(curve);
                            if (addedObj == null)
                                continue;
                            SetColor(rhinodoc, addedObj, node, cfg, NodeType.Base);
                            SetLineType(rhinodoc, addedObj, node);

                        }
                    }
                    else
                    {
                        var nCrv = node.GetCachedCurve(size);
                        addedObj = addLineCurve(nCrv);
                        if (addedObj == null)
                            continue;
                        SetColor(rhinodoc, addedObj, node, cfg, NodeType.Base);
                        SetLineType(rhinodoc, addedObj, node);
                    }
                }
            }

            if (cfg.AAMA)
            {
                //Add grain line
                if (cfg.ExportGrainLine)
                {
                    // The rotation property is passed to Math.Cos and Math.Sin as radians, and a
                    // missing value gives 0.
                    var rotateValue = part.Properties[PatternPart.RotationPropName].ToDouble(0.0);
                    Point3d dlp = partBBox.Center;
                    dlp.Transform(nestingTrans);
                    dlp += layoutOffset;
                    Vector2 pos = new Vector2(dlp.X, dlp.Y);
                    // The grain line starts at the part center and is 10 drawing units long in the
                    // rotation direction. With rotation 0 it runs from (x, y) to (x + 10, y).
                    Vector2 end = pos + new Vector2(10*Math.Cos(rotateValue), 10*Math.Sin(rotateValue));

                    Line gLine = new Line(pos, end);
                    gLine.Layer = GetGrainLineLayer(doc);
                    block.Entities.Add(gLine);
                }

                //Add notches
                if (GetNotchesLayer(doc) != null)
                {
                    var notches = part.GetNotches();
                    foreach (var notchNode in notches)
                    {
                        // Notches whose node does not evaluate for this size are left out.
                        if (!notchNode.EvaluateNode(size))
                            continue;

                        var notchCurve = notchNode.GetCachedCurve(size).DuplicateCurve();
                        notchCurve.Transform(nestingTrans);
                        var dxfCrv = CurveToEntity(notchCurve, cfg, layoutOffset);
                        if (dxfCrv != null)
                        {
                            dxfCrv.Layer = GetNotchesLayer(doc);
                            block.Entities.Add(dxfCrv);
                        }
                    }
                }
            }


            //Add Boundaries
            if (!AddBoundaries(doc, layer, block, rhinodoc, part, size, cfg, layoutOffset, nestingTrans))
            {
                // A boundary that cannot be added is logged and the part export carries on with
                // its other geometry.
                Logger.Error("Cannot add boundary for part: " + part.Name);
            }

            // Add other cuts
            AddSimpleCuts(rhinodoc, doc, layer, block, part, size, cfg, layoutOffset, nestingTrans);

            //Add stabs
            var allStabs = part.GetNodesBySemantic(NodeSemantic.Stab);
            // Despite its name, this list holds the stab nodes that are not mirror nodes. Its
            // first entry supplies the color and linetype for every stab circle of the part.
            var notStabs = new List<PatternNode>();
            foreach (var node in allStabs)
            {
                if (node is MirrorNode || node is MultiObjectMirrorNode)
                    continue;
                notStabs.Add(node);
            }
            // Stab circles for the size. Only the center is moved by the nesting transform, and
            // the radius is used as it is.
            var stabs = part.GetAllStabCurves(size);
            foreach (var stab_circle in stabs)
            {
                var circleCenter = stab_circle.Center;
                circleCenter.Transform(nestingTrans);
                EntityObject crv = GetEntityForStab(circleCenter, stab_circle.Radius, layoutOffset);
                if (cfg.UseLayers)
                {
                    crv.Layer = layer;
                    if (cfg.OneColorPerSize)
                        UpdateColor(crv, size);

                    doc.Entities.Add(crv);
                }
                else
                {
                    if (cfg.AAMA)
                    {
                        crv.Layer = GetStabsLayer(doc, stab_circle.Radius);
                    }

                    block.Entities.Add(crv);
                }

                if (!cfg.OneColorPerSize)
                {
                    if (notStabs.Count == 0)
                    {
                        // When no non-mirror stab node exists, the fixed stab color from
                        // NodeSettings is used instead of a node's color.
                        crv.Color = new AciColor(NodeSettings.StabColor);
                    }
                    else
                    {
                        SetColor(rhinodoc, crv, notStabs[0], cfg, NodeType.Stab);
                    }
                }

                if (notStabs.Count == 0)
                {
                    // Index -1 is out of range for FromRhinoLineType, which therefore returns
                    // Continuous.
                    crv.Linetype = FromRhinoLineType(rhinodoc, -1);
                }
                else
                {
                    SetLineType(rhinodoc, crv, notStabs[0]);
                }
            }

            // ----- Annotations
            var annotationsId = part.GetValidAnnotations();
            // Ensures the default dimension style is copied into the DXF document only once per
            // AddPart call, before the first dimension of the part.
            bool hasDimensionHasStyleForDocSet = false;
            var unsupportedDimensionTypes = new HashSet<string>();
            
            // Linked Annotations Ids
            foreach (var node in part.GetAnnotationNodes())
            {
                annotationsId.UnionWith(node.TextEntitiesIdList);
                
                foreach (var rectId in node.RectanglesIdList)
                {
                    var polyRectangle = Utility.FindObject(rhinodoc, rectId);
                    // Rectangle ids whose object no longer exists in the Rhino document are
                    // skipped.
                    if (polyRectangle == null)
                        continue;
                    
                    var rect = (polyRectangle.Geometry as Curve).DuplicateCurve();
                    rect.Transform(nestingTrans);
                    var dxfCrv = CurveToEntity(rect, cfg, layoutOffset);
                    if (dxfCrv != null)
                    {
                        if (cfg.UseLayers)
                        {
                            dxfCrv.Layer = layer;
                            if (cfg.OneColorPerSize)
                                UpdateColor(dxfCrv, size);
                            doc.Entities.Add(dxfCrv);
                        }
                        else
                        {
                            if (cfg.AAMA)
                            {
                                dxfCrv.Layer = GetTextLayer(doc);
                            }

                            block.Entities.Add(dxfCrv);
                        }
                    }
                }
            }

            // Free-text ids are collected so that, when free texts are exported as curves, they
            // are not written a second time as text entities.
            var freeTextsId = new List<Guid>();
            foreach (var text in part.GetFreeTexts())
            {
                freeTextsId.Add(text.Id);
            }

            foreach (var id in annotationsId)
            {
                if (cfg.FreeTextsAsLines && freeTextsId.Contains(id))
                {
                    continue;
                }

                var obj = Utility.FindObject(rhinodoc, id) as AnnotationObjectBase;
                if (obj == null)
                    continue;

                var annotation = obj.Geometry.Duplicate() as AnnotationBase;
                 
                // Transforms the duplicate, so the Rhino document's annotation stays untouched.
                annotation.Transform(nestingTrans);
                // The adapter check runs on the original object. When it succeeds, the annotation
                // is exported as a DXF dimension and does not reach the text path below.
                var dim = DimensionAdapter.GetDimensionAdapterObject(obj) != null ? new DimensionAdapterObject(annotation) : null;
                if (dim != null)
                {
                    // Dimensions receive the layout offset as a geometric translation, because
                    // they do not go through CurveToEntity.
                    annotation.Transform(Transform.Translation(layoutOffset));
                    // Only writes the definition we are going to use
                    if (!hasDimensionHasStyleForDocSet)
                    {
                        dim.CopyDefaultDimStyleToDxfDocument(doc);
                        hasDimensionHasStyleForDocSet = true;
                    }

                    if (!AddDimension(doc, layer, block, cfg, dim, size))
                    {
                        // Dimensions that cannot be converted are collected by type name so they
                        // are reported once, after all annotations of the part.
                        unsupportedDimensionTypes.Add(dim.DimensionType?.ToString() ??
                                                      I18n.Tr("Unknown dimension type"));
                    }

                    continue;
                }

                var pt = annotation.Plane.Origin;
                // Text is placed at the annotation plane origin plus the layout offset, with the
                // annotation's height. CleanStringForDxf removes line breaks and quotes text that
                // contains a DXF keyword.
                var textEntity = new Text(CleanStringForDxf(Utility.GetTextString(annotation)) ,
                    new Vector3(pt.X + layoutOffset.X, pt.Y + layoutOffset.Y, pt.Z + layoutOffset.Z), 
                    annotation.TextHeight);
                if (cfg.UseLayers)
                {
                    textEntity.Layer = layer;
                    if (cfg.OneColorPerSize)
                        UpdateColor(textEntity, size);

                    doc.Entities.Add(textEntity);
                }
                else
                {
                    if (cfg.AAMA)
                    {
                        textEntity.Layer = GetTextLayer(doc);
                    }

                    block.Entities.Add(textEntity);
                }
            }

            if (unsupportedDimensionTypes.Count != 0)
            {
                var str = I18n.Tr("Exporting for the following dimension types is not supported") + ": ";
                // Builds a comma-separated list, for example "Angular, Radial". ElementAt walks
                // the set each time, which is fine for a handful of types.
                for (var i = 0; i < unsupportedDimensionTypes.Count; i++)
                    str += ((i == 0 ? "" : ", ") + unsupportedDimensionTypes.ElementAt(i));
                RhinoApp.WriteLine(str);
            }

            //Add printed texts
            if (cfg.ExportPrintBox)
            {
                var printBoxes = part.GetPrintBoxes();
                foreach (var printbox in printBoxes)
                {

                    // The text height is half the print box height, so a box 20 tall gets text 10
                    // high.
                    double textHeight = printbox.Height * 0.5;
                    Point3d position = printbox.GetAnchorPoint(size, true) + printbox.GetDistance(size);
                    GeometryUtility.DecomposeRigid(nestingTrans, out var rotateTrans, out var translateVec);
                    // Print box lines are joined with "\P", the MText paragraph break.
                    string pbContent = string.Join("\\P", printbox.CreateText(part.Name, size));
                    var pos = new Vector3(position.X + layoutOffset.X, position.Y + layoutOffset.Y,
                                position.Z + layoutOffset.Z);
                    double charPos = 0;
                    if (cfg.CenterTextOnMiddle)
                    {
                        // When centering is on, the insertion point is moved along the box
                        // rotation by half the measured text width.
                        MoveTextReference(doc, printbox, textHeight, pbContent, ref pos, ref charPos);
                    }
                    // An MText with a rectangle width of 100, rotated to match the print box,
                    // whose rotation is converted from radians to degrees.
                    var textEntity = new MText(pbContent, pos, textHeight, 100);
                    textEntity.Rotation = RhinoMath.ToDegrees(printbox.Rotation);

                    //Apply the nesting transformation
                    netDxf.Matrix3 mat = new netDxf.Matrix3(
                        rotateTrans.M00, rotateTrans.M01, rotateTrans.M02,
                        rotateTrans.M10, rotateTrans.M11, rotateTrans.M12,
                        rotateTrans.M20, rotateTrans.M21, rotateTrans.M22);
                    // Only the rotation part of the rigid nesting transform is applied, about the
                    // origin, and the translation is added in the next step. This order keeps the
                    // text aligned with the geometry, which receives the full transform directly.
                    textEntity.TransformBy(mat, netDxf.Vector3.Zero);

                    //Move to the reference position.
                    var finalTrans = netDxf.Matrix3.Identity;
                    textEntity.TransformBy(finalTrans, new netDxf.Vector3(translateVec.X, translateVec.Y, translateVec.Z));
                    
                    if (cfg.UseLayers)
                    {
                        textEntity.Layer = layer;
                        if (cfg.OneColorPerSize)
                            UpdateColor(textEntity, size);
                        doc.Entities.Add(textEntity);
                    }
                    else
                    {
                        if (cfg.AAMA)
                        {
                            textEntity.Layer = GetTextLayer(doc);
                        }
                        block.Entities.Add(textEntity);
                    }
                }
            }

            // ----- Markers
            if (cfg.ExportMarker)
            {
                var markers = part.GetNodesBySemantic(NodeSemantic.Marker);
                foreach (var node in markers)
                {
                    // Markers go either as their pen stroke curve or as their contour. Both paths
                    // end in AddMarker, which places and colors the entity.
                    if (cfg.MarkerAsLine)
                        AddMarkerAsLine(doc, node, layer, block, cfg, size, layoutOffset, nestingTrans);
                    else
                        AddMarkerAsGeometry(doc, node, layer, block, cfg, size,layoutOffset, nestingTrans);
                }
            }

            if (cfg.FreeTextsAsLines)
            {
                // Free-text outlines are exported through addLineCurve and always take the
                // configured marker color. Their linetype index -1 maps to Continuous.
                Utility.ProcessPartFreeTextCurves(part, crvs =>
                {
                    foreach (var crv in crvs)
                    {
                        EntityObject dxfCrv = addLineCurve(crv);
                        if (dxfCrv == null)
                            continue;
                        SetColor(rhinodoc, dxfCrv, cfg.MarkerColor.ToColor(), ObjectColorSource.ColorFromObject, cfg,
                            NodeType.Marker);
                        SetLineType(rhinodoc, dxfCrv, -1, ObjectLinetypeSource.LinetypeFromObject);
                    }
                });
            }

            if (!cfg.UseLayers)
            {
                // The block is registered and inserted once at the origin with no transform. The
                // geometry inside already carries the nesting and layout placement.
                doc.Blocks.Add(block);
                var inserty = new Insert(block, Vector2.Zero);
                doc.Entities.Add(inserty);
            }

            return block;
        }

        /// <summary>
        /// Default stab entity: a 2D circle at the offset center with the stab's radius. Derived
        /// exporters can return another entity for stabs.
        /// </summary>
        protected virtual EntityObject GetEntityForStab(Point3d center, double radius, Vector3d layoutOffset)
        {
            return new Circle(new Vector2(center.X + layoutOffset.X, center.Y + layoutOffset.Y), radius);
        }

        /// <summary>
        /// Estimates the text width by summing a per-character width table scaled by the text
        /// height, and moves the insertion point by half that width along the print box rotation.
        /// Characters missing from the table count as 1.3 times the height and are logged. Example:
        /// "AB" with table widths 0.6 and 0.7 and height 10 gives charPos 13, so the point moves by
        /// 6.5.
        /// </summary>
        private static TextAlignment MoveTextReference(DxfDocument doc, PrintBoxNode printbox, double textHeight, string pbContent, ref Vector3 position, ref double charPos)
        {
            Dictionary<char, double> dicCharSizes = Utility.ReadDxfCharSizes();
            foreach (char s in pbContent)
            {
                if (!dicCharSizes.ContainsKey(s))
                {
                    Logger.Error("Cannot find size of char " + s);
                    charPos += (1.3 * textHeight);
                    continue;
                }

                var charsize = dicCharSizes[s];
                charPos += charsize * textHeight;
            }
            position = new Vector3(
                position.X + ((0.5 * charPos) * Math.Cos(printbox.Rotation)),
                position.Y + ((0.5 * charPos) * Math.Sin(printbox.Rotation)), 0);
            return TextAlignment.BottomCenter;
        }

        /// <summary>
        /// Writes the outer boundary and the inner cut boundaries of a part. Every path in the
        /// shown code returns true. A grader is used only when its table validates, and then only
        /// to offset the outer boundary of stacked sizes.
        /// </summary>
        internal virtual bool AddBoundaries(DxfDocument doc, Layer layer, Block block, RhinoDoc rhinodoc,
            PatternPart part, string size, ExportConfManager.DxfConfig cfg, Vector3d layoutOffset, Transform trans)
        {
            #region Check grading

            var grader = GradeProcessor.FromDoc(rhinodoc);
            
            if (grader != null)
            {
                if (!grader.IsTableValid(false))
                    grader = null;
            }
            #endregion
            
            // Outside boundary
            var outsideBoundary = part.GetExternalBoundary();
            if (outsideBoundary != null)
            {
                var include = ChainCurveNode.Include.All;
                // Without size-code export, the SizeCode bit is cleared from the include flags, so
                // the outer contour is built without size codes.
                if (!cfg.ExportSizeCode)
                {
                    include &= ~ChainCurveNode.Include.SizeCode;
                }
                
                // Replaces the requested size with the part's actual size. Everything after this
                // line, including UpdateColor and the inner boundaries, uses the replaced value.
                size = part.GetActualSize(size);
                var crvext = outsideBoundary.CreateGeometry(null, size, true, include);

                if (grader != null)
                {
                    // The outer boundary is moved by the grading stack offset of its size before
                    // the nesting transform is applied.
                    crvext.Translate(grader.GetStackOffset(size));
                }
                
                crvext.Transform(trans);
                var crv = CurveToEntity(crvext, cfg, layoutOffset);
                if (crv != null)
                {
                    if (cfg.UseLayers)
                    {
                        crv.Layer = layer;
                        if(cfg.OneColorPerSize)
                            UpdateColor(crv, size);
                       
                        doc.Entities.Add(crv);
                    }
                    else
                    {
                        if (cfg.AAMA)
                        {
                            crv.Layer = GetExternalBoundariesLayer(doc);
                        }

                        block.Entities.Add(crv);
                    }
                    if (!cfg.OneColorPerSize)
                        SetColor(rhinodoc, crv, outsideBoundary, cfg, NodeType.Base);
                    SetLineType(rhinodoc, crv, outsideBoundary);
                }
            }
            
            // Inside boundaries
            List<Curve> boundaries = new List<Curve>();
            List<ObjectAttributes> objAttrs = new List<ObjectAttributes>();
            if (cfg.ExportSizeCode)
            {
                // GetBoundaryCurves also fills objAttrs, one entry per returned curve. The loop
                // below relies on that index pairing for colors and linetypes.
                boundaries = part.GetBoundaryCurves(size, GeometrySemantic.CutBoundary,
                    outsideBoundary != null, null, objAttrs);
            }
            else
            {
                boundaries = part.GetBoundaryCurves(size, GeometrySemantic.CutBoundaryNoSizeCodes,
                    outsideBoundary != null, null, objAttrs);
            }

            for (int i = 0; i < boundaries.Count; i++)
            {
                boundaries[i].Transform(trans);
                EntityObject crv = CurveToEntity(boundaries[i], cfg, layoutOffset);
                if (crv != null)
                {
                    if (cfg.UseLayers)
                    {
                        crv.Layer = layer;
                        if(cfg.OneColorPerSize)
                            UpdateColor(crv, size);
                        doc.Entities.Add(crv);
                    }
                    else
                    {
                        if (cfg.AAMA)
                        {
                            // With no outer boundary, the inner curves go to the outer boundary
                            // layer, so the part still has an outline on that layer.
                            if (outsideBoundary == null)
                            {
                                crv.Layer = GetExternalBoundariesLayer(doc);
                            }
                            else
                            {
                                crv.Layer = GetInternalBoundariesLayer(doc);
                            }
                        }

                        block.Entities.Add(crv);
                    }
                    // Color and linetype come from each curve's own Rhino object attributes, not
                    // from a node.
                    if (!cfg.OneColorPerSize)
                        SetColor(rhinodoc, crv, objAttrs[i].ObjectColor, objAttrs[i].ColorSource, cfg, NodeType.Base);
                    SetLineType(rhinodoc, crv, objAttrs[i].LinetypeIndex, objAttrs[i].LinetypeSource);
                }
            }
            return true;
        }
        
        /// <summary>
        /// Writes a part's simple cuts for the given size. Nodes whose Rhino object cannot be found
        /// are skipped, because that object supplies the cut's color and linetype.
        /// </summary>
        internal virtual void AddSimpleCuts(RhinoDoc rhinoDoc, DxfDocument dxfDoc, Layer layer, Block block, PatternPart part, string size, ExportConfManager.DxfConfig cfg, Vector3d layoutOffset, Transform trans)
        {
            var cuts = part.GetAllSimpleCuts(size);
            foreach (var node in cuts)
            {
                var rhobject = rhinoDoc.Objects.Find( node.RhinoId);
                if (rhobject == null)
                    continue;
                var cutCurve = node.GetCachedCurve(size).DuplicateCurve();
                cutCurve.Transform(trans);
                EntityObject dxfCrv = CurveToEntity(cutCurve, cfg, layoutOffset);
                if (dxfCrv != null)
                {
                    if (cfg.UseLayers)
                    {
                        dxfCrv.Layer = layer;
                        if (cfg.OneColorPerSize)
                            UpdateColor(dxfCrv, size);

                        dxfDoc.Entities.Add(dxfCrv);
                    }
                    else
                    {
                        if (cfg.AAMA)
                        {
                            dxfCrv.Layer = GetInternalBoundariesLayer(dxfDoc);
                        }

                        block.Entities.Add(dxfCrv);
                    }

                    var obAttrs = rhobject.Attributes;
                    if (!cfg.OneColorPerSize)
                        SetColor(rhinoDoc, dxfCrv, obAttrs.ObjectColor, obAttrs.ColorSource, cfg, NodeType.Base);
                    SetLineType(rhinoDoc, dxfCrv, obAttrs.LinetypeIndex, obAttrs.LinetypeSource);
                }
            }
        }
        
        /// <summary>
        /// Converts one marker curve and places it on the layer, in the block, or on the marker
        /// layer in AAMA mode. Color and linetype come from the marker node, looked up in the
        /// document that owns the marker.
        /// </summary>
        private void AddMarker(DxfDocument doc, PatternNode marker, Curve crv, ExportConfManager.DxfConfig cfg,
            Layer layer, Block block, string size, Vector3d layoutOffset)
        {
            var dxfCrv = CurveToEntity(crv, cfg, layoutOffset);
            if (dxfCrv != null)
            {
                if (cfg.UseLayers)
                {
                    dxfCrv.Layer = layer;
                    if (cfg.OneColorPerSize)
                        UpdateColor(dxfCrv, size);

                    doc.Entities.Add(dxfCrv);
                }
                else
                {
                    if (cfg.AAMA)
                    {
                        dxfCrv.Layer = GetMarkersLayer(doc);
                    }

                    block.Entities.Add(dxfCrv);
                }

                var markerDoc = marker.GetDoc();
                if (!cfg.OneColorPerSize)
                    SetColor(markerDoc, dxfCrv, marker, cfg, NodeType.Marker);
                SetLineType(markerDoc, dxfCrv, marker);
            }
        }

        private void AddMarkerAsLine(DxfDocument doc, PatternNode marker, Layer layer, Block block,
            ExportConfManager.DxfConfig cfg, string size, Vector3d layoutOffset, Transform trans)
        {
            // Only a pen-marker geometry that is a curve is exported. Any other kind makes the
            // marker silently absent from the file.
            var pencrv = marker.CreateGeometryForSemantic(GeometrySemantic.PenMarker, size);
            if (pencrv.Sort != GeometryUnion.Kind.Curve)
                return;
            pencrv.Curve.Transform(trans);
            AddMarker(doc, marker, pencrv.Curve, cfg, layer, block, size, layoutOffset);
        }

        private void AddMarkerAsGeometry(DxfDocument doc, PatternNode marker, Layer layer, Block block,
            ExportConfManager.DxfConfig cfg, string size, Vector3d layoutOffset, Transform trans)
        {
            var contourCrv = marker.GetCachedCurve(size);
            // Duplicated because the cached curve would otherwise be moved by the nesting
            // transform.
            contourCrv = contourCrv.DuplicateCurve();
            contourCrv.Transform(trans);
            AddMarker(doc, marker, contourCrv, cfg, layer, block, size, layoutOffset);
        }

        /// <summary>
        /// Converts a Rhino curve into a DXF entity with offset added to its coordinates. It
        /// returns null for curves shorter than 0.01 unless degenerates are exported. It writes a
        /// 3D polyline when polylines are forced or no NURBS form exists, a 2D polyline for degree
        /// 1, and otherwise a spline. The idx parameter is not used.
        /// </summary>
        protected virtual EntityObject CurveToEntity(Curve crv, ExportConfManager.DxfConfig cfg, Vector3d offset,
            int idx = 0)
        {
            if (crv.IsShort(0.01) && !cfg.ExportDegenerate)
                return null;

            NurbsCurve nc = crv.ToNurbsCurve();
            if (nc == null || cfg.UseOnlyPolylines)
            {
                // The approximated polyline takes the X and Y offset and has Z set to 0.
                var polyCrv = GeometryUtility.CurveToPolyline(crv);
                // Create polyline
                var vertexes = new List<Vector3>();
                for (int pIndex = 0; pIndex < polyCrv.PointCount; pIndex++)
                {
                    var p = polyCrv.Point(pIndex);
                    vertexes.Add(new Vector3(p.X + offset.X, p.Y + offset.Y, 0));
                }
                return new Polyline3D(vertexes);
            }

            var degree = crv.Degree;

            var cpcoords = new List<Vector3>();
            var weights = new List<double>();
            var knots = new List<double>();
            var lwVertexes = new List<Vector2>();
            if (degree > 3)
            {
                // Only NURBS degree 1 and 3 are written
                degree = 3;
                // Curves above degree 3 are replaced by a rebuilt curve, and their control points
                // are taken from that rebuilt curve. The flag is set so Export prints one notice.
                nc = GeometryUtility.RebuildBySegments(crv).ToNurbsCurve();
                m_hasRebuiltCrvs = true;
            }

            foreach (var cp in nc.Points)
            {
                if (degree == 1)
                {
                    // Weights are ignored for polylines
                    lwVertexes.Add(new Vector2(cp.Location.X + offset.X, cp.Location.Y + offset.Y));
                }
                else
                {
                    cpcoords.Add(new Vector3(cp.Location.X + offset.X, cp.Location.Y + offset.Y, cp.Location.Z + offset.Z));
                    weights.Add(cp.Weight);
                }
            }

            // Return Polyline2D if possible
            if (degree == 1)
            {
                // A degree-1 NURBS is written as a 2D polyline through its control points, so
                // weights and Z are dropped.
                return new Polyline2D(lwVertexes);
            }

            // Rhino stores a knot vector with control point count plus degree minus 1 entries,
            // while DXF expects two more. Repeating the first and last knot closes the gap. A
            // cubic with 4 points has knots (0,0,0,1,1,1) and is written with (0,0,0,0,1,1,1,1).
            knots.Add(nc.Knots[0]);
            foreach (double knot in nc.Knots)
            {
                knots.Add(knot);
            }

            knots.Add(nc.Knots[nc.Knots.Count - 1]);

            var spline = new Spline(cpcoords, weights, knots, (short)degree);

            return spline;
        }

        /// <summary>
        /// Replaces each character from s_invalidCharacters with '_' one at a time. Characters not
        /// in the list, including non-ASCII letters, pass through unchanged.
        /// </summary>
        protected static string ToDxfString(string input)
        {
            for (int i = 0; i < s_invalidCharacters.Length; i++)
            {
                input = input.Replace(s_invalidCharacters[i], '_');
            }

            return input;
        }

        /// <summary>
        /// Shifts the entity's ACI index by the size's value and wraps at 256. Index 7 with shift
        /// 13 gives 20, and 250 with shift 10 gives 4. Sizes without an entry keep their color.
        /// </summary>
        protected static void UpdateColor(EntityObject obj, string size)
        {
            if (s_sizeColors != null && s_sizeColors.ContainsKey(size))
            {
                short color = (short)((int)obj.Color.Index + s_sizeColors[size]);
                color = (short)(color % 256);
                obj.Color = AciColor.FromCadIndex(color);
            }
        }

        /// <summary>
        /// Normalizes a size name for a layer suffix. Whole sizes such as "42" are only sanitized.
        /// Decimal sizes get two decimals: "7,5" becomes 7.50 and then "7_50" with underscores or
        /// "750" without. Text that does not parse, such as "S.M", is just sanitized to "S_M".
        /// </summary>
        protected static string ConvertSizeName(string size, bool addUnderscore)
        {
            size = size.Replace(",", ".");

            if (!size.Contains("."))
            {
                //Not decimal size like "42", no conversion needed
                return ToDxfString(size);
            }

            double result;
            if (!double.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture ,out result))
            {
                // Cannot convert => no conversion
                return ToDxfString(size);
            }
            
            if (addUnderscore)
            {
                size = result.ToInvariantString("F2").Replace(".", "_");
            }   
            else
            {
                size = result.ToInvariantString("F2").Replace(".", "");
            }

            return ToDxfString(size);
        }

        /// <summary>
        /// Converts an adapted dimension into a DXF entity and registers its style in the document.
        /// It returns false when no DXF dimension can be created, so AddPart can list the type as
        /// unsupported. Placement follows the same layer or block rules as other entities.
        /// </summary>
        private static bool AddDimension(DxfDocument doc, Layer layer, Block block,
            ExportConfManager.DxfConfig cfg, DimensionAdapterObject dimension, string size)

        {
            var entityObj = dimension.GetDxfDimension();
            if (entityObj == null)
                return false;
            dimension.AddDimStyle(doc, entityObj);

            if (cfg.UseLayers)
            {
                entityObj.Layer = layer;
                if(cfg.OneColorPerSize)
                    UpdateColor(entityObj, size);
                doc.Entities.Add(entityObj);
            }
            else
            {
                if (cfg.AAMA)
                {
                    entityObj.Layer = GetTextLayer(doc);
                }

                block.Entities.Add(entityObj);
            }

            return true;
        }
        
        /// <summary>
        /// Maps a Rhino linetype to one of netDxf's predefined types from its segment pattern. A
        /// zero-length segment with the isDashFirst flag set counts as a dot. An index outside the
        /// document's linetype table, such as -1, gives Continuous.
        /// </summary>
        private static Linetype FromRhinoLineType(RhinoDoc doc, int rhinoLineTypeIdx)
        {
            if (rhinoLineTypeIdx >= 0 && rhinoLineTypeIdx < doc.Linetypes.Count)
            {
                var linetype = doc.Linetypes[rhinoLineTypeIdx];
                
                if (linetype.SegmentCount == 2)
                {
                    // For two segments it looks at the first segment, or at the second when the
                    // first does not have the flag set. A zero-length flagged segment gives Dot,
                    // and anything else gives Dashed.
                    linetype.GetSegment(0, out var dxfValue, out var isDashFirst);
                    if (!isDashFirst)
                    {
                        linetype.GetSegment(1, out dxfValue, out isDashFirst);
                    }
                    if (isDashFirst && dxfValue == 0)
                    {
                        return Linetype.Dot;
                    }
                    else
                    {
                        return Linetype.Dashed;
                    }
                }
                else
                {
                    bool hasDot = false;
                    for (int i = 0; i < linetype.SegmentCount; i++)
                    {
                        linetype.GetSegment(i, out var dxfValue, out var isDashFirst);
                        if (isDashFirst && dxfValue == 0)
                        {
                            hasDot = true;
                            break;
                        }
                    }

                    // For any other segment count, a single dot segment anywhere gives DashDot,
                    // and otherwise Center.
                    return hasDot ? Linetype.DashDot : Linetype.Center;
                }
            }

            return Linetype.Continuous;
        }
        
        
        // Applies the object's linetype or the layer's one
        private static void SetLineType(RhinoDoc doc, EntityObject dxfEntity, int lineTypeIdx, ObjectLinetypeSource source)
        {
            // The mapping is computed up front, but it is used only when the source is the object
            // itself.
            var dxfLinetype = FromRhinoLineType(doc, lineTypeIdx);
            if (source == ObjectLinetypeSource.LinetypeFromLayer)
            {
                dxfEntity.Linetype = Linetype.ByLayer;
            }
            else if (source == ObjectLinetypeSource.LinetypeFromObject)
            {
                dxfEntity.Linetype = dxfLinetype;
            }
            // else use DXF default value i.e => LineType by layer
        }

        /// <summary>
        /// Resolves the linetype a node actually shows, with its source, through Utility and
        /// applies it with the rules of the overload above.
        /// </summary>
        protected static void SetLineType(RhinoDoc doc, EntityObject dxfEntity, PatternNode node)
        {
            var linetype = Utility.GetAppliedLinetype(doc, node, out var source);
            SetLineType(doc, dxfEntity, linetype.LinetypeIndex, source);
        }

        /// <summary>
        /// Layer-sourced colors become ByLayer, so the entity follows its DXF layer. Otherwise,
        /// with UseEntityColors, the Rhino color is turned into an AciColor. Without it, the
        /// configured color for the node type is used, with Base as the fallback for any other
        /// type.
        /// </summary>
        private static void SetColor(RhinoDoc doc, EntityObject dxfEntity, Color color, ObjectColorSource source, ExportConfManager.DxfConfig cfg, NodeType nodeType)
        {
            if (source == ObjectColorSource.ColorFromLayer)
            {
                dxfEntity.Color = AciColor.ByLayer;
                return;
            }
            

            AciColor dxfColor;
            if (cfg.UseEntityColors)
            {
                dxfColor = new AciColor(color);
            }
            else
            {
                switch (nodeType)
                {
                    case NodeType.Stab:
                        dxfColor = cfg.StabColor;
                        break;
                    case NodeType.Marker:
                        dxfColor = cfg.MarkerColor;
                        break;
                    default: //NodeType.Base
                        dxfColor = cfg.BaseColor;
                        break;
                }
            }

            dxfEntity.Color = dxfColor;
        }

        /// <summary>
        /// Resolves the color a node actually shows, with its source, and applies it with the rules
        /// of the overload above.
        /// </summary>
        private static void SetColor(RhinoDoc doc, EntityObject dxfEntity, PatternNode node, ExportConfManager.DxfConfig cfg,
            NodeType nodeType)
        {
            var color = Utility.GetAppliedColor(doc, node, out var source);
            SetColor(doc, dxfEntity, color, source, cfg, nodeType);
        }


        /// <summary>
        /// Replaces line breaks and tabs, and quotes the text if it contains a DXF code
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private static string CleanStringForDxf(string input)
        {
            bool hasForbiddenCode = false;
            // The keyword test is case-insensitive and matches substrings, so "Linen" contains
            // "LINE" and is quoted, giving "\"Linen\"".
            var upperCode = input.ToUpper();

            for (int i = 0; i < ForbiddenCodes.Length; i++)
            {
                if (upperCode.Contains(ForbiddenCodes[i]))
                {
                    hasForbiddenCode = true;
                    break;
                }
            }

            // Line breaks and tabs become spaces, because a single-line DXF text value cannot hold
            // them.
            input = input.Replace('\n', ' ').Replace('\t', ' ').Replace('\r', ' ');
            return hasForbiddenCode ? "\"" + input + "\"" : input;
        }

        #region Nesting
        /// <summary>
        /// Writes already-nested parts into one file. Each part goes through AddPart with its own
        /// placement transform and no layout offset. A sheet block with a closed rectangle from the
        /// origin to the sheet size is then added on the drawing layer, and the document is saved.
        /// Only IOException from the save is caught.
        /// </summary>
        public bool ExportNestedParts(string filename, RhinoDoc doc, ExportConfig config, string size,
            Dictionary<PatternPart, Transform> partsDict, Eto.Drawing.Size sheetSize)
        {
            var dxfConfig = config as ExportConfManager.DxfConfig;
            var dxfDoc = new DxfDocument(dxfConfig.DocVersion);
            SetProperUnits(doc, dxfDoc);
            foreach (var kvPair in partsDict)
            {
                var part = kvPair.Key;
                var transform = kvPair.Value;
                AddPart(dxfDoc, doc, part, dxfConfig, size, transform);
            }

            //Add sheet
            var sheetBlock = new Block(ToDxfString("Sheet"));
            var sheetAttr = new AttributeDefinition("SHEET")
            {
                Value = ToDxfString("SHEET"),
                Position = Vector3.Zero
            };
            sheetBlock.AttributeDefinitions.Add(sheetAttr);

            // The first vertex is repeated at the end, so the open polyline draws a closed
            // rectangle.
            var pl = new Polyline3D(new System.Collections.Generic.List<Vector3>
                {
                    new Vector3(0, 0, 0),
                    new Vector3(sheetSize.Width, 0, 0),
                    new Vector3(sheetSize.Width, sheetSize.Height, 0),
                    new Vector3(0, sheetSize.Height, 0),
                    new Vector3(0, 0, 0),
                }
            );
            pl.Color = dxfConfig.BaseColor;
            pl.Layer = GetDrawLayer(dxfDoc);

            if (pl != null)
            {
                sheetBlock.Entities.Add(pl);
                dxfDoc.Blocks.Add(sheetBlock);
                // The sheet block is inserted at the origin, matching the zero-based rectangle and
                // the nesting transforms of the parts.
                var inserty = new Insert(sheetBlock, Vector2.Zero);
                dxfDoc.Entities.Add(inserty);
            }

            try
            {
                dxfDoc.Save(filename);
                return true;
            }
            catch (System.IO.IOException e)
            {
                Logger.Error(e.Message + "\n" + e.StackTrace);
                return false;
            }
        }
        #endregion
    }
}
