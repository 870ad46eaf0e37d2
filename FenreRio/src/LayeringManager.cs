/*
 * Renders the visible pattern parts for a given size string into three kinds of bitmap and caches
 * them in static dictionaries keyed by that size. The scene image is filled with material colours.
 * The hover image gives each part its own flat colour for hit testing and area counting. The
 * outline images hold one bitmap per part. Material ways (named sets of part/material/visibility
 * assignments) are kept per instance, but the current one sits in a static field shared by every
 * instance. GetBitmap and GetBitmaps generate only the missing images, ComputePercentages reads
 * the hover image back through the colour map made in the same run, and the Invalidate methods
 * drop caches so the next request regenerates. Settings go to document strings, part properties
 * and an XML string of all ways.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using Rhino;
using Rhino.Geometry;
using IxdeTo;
using IxdeTo.Parts;
using IxdeTo.Exchange;
using System.Drawing;
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;


namespace FenreRio
{
    public class LayeringManager
    {
        /// <summary>
        /// Lets ComputePercentages hand progress updates from worker threads to
        /// RhinoApp.InvokeOnUiThread.
        /// </summary>
        private delegate void UpdateUIDelegate();

        /// <summary>
        /// Selects which cached image GetBitmap returns.
        /// </summary>
        public enum BitmapType
        {
            Scene,
            Hover,
            Outline
        }

        /// <summary>
        /// Filled during hover generation with one unique colour per drawn part and cleared at the
        /// start of each hover run, so it only describes the latest run; per-size copies live in
        /// s_sizeColorParts.
        /// </summary>
        internal static readonly Dictionary<Color, string> s_colorParts = new Dictionary<Color, string>();   //Colors (non-UI) used to distinguish parts in the Hover Bitmap
        /// <summary>
        /// Colour-to-part map for each size's hover bitmap; GetHoverPartName and ComputePercentages
        /// resolve pixel colours through it, so it must stay paired with s_hoverSizeBmps.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<Color, string>> s_sizeColorParts = new Dictionary<string, Dictionary<Color, string>>();   //Hover colour maps, stored by size
        internal static readonly Dictionary<string, Bitmap> s_sceneSizeBmps = new Dictionary<string, Bitmap>();  //Scene Bitmaps, stored by size
        internal static readonly Dictionary<string, Bitmap> s_hoverSizeBmps = new Dictionary<string, Bitmap>();   //Hover Bitmaps, stored by size
        /// <summary>
        /// Concurrent because outline bitmaps for one size are added from a Parallel.For; the inner
        /// per-size dictionary is locked when several threads add to it.
        /// </summary>
        internal static readonly ConcurrentDictionary<string, Dictionary<string, Bitmap>> s_outlineSizePartBmps = new ConcurrentDictionary<string, Dictionary<string, Bitmap>>(); //PartName/Outlined Bitmap, stored by size
        /// <summary>
        /// Element names shared by WriteToXml and ReadFromXml; changing one breaks reading of
        /// previously saved strings.
        /// </summary>
        internal const string PartMasterElementName = "layer_material_ways";
        internal const string MaterialWayElementName = "material_way";
        internal const string AssignmentElementName = "mat_assignment";

        /// <summary>
        /// Keys for values stored in the document strings (way name, XML, image width, preset) and
        /// in each part's properties (order, visibility, material id).
        /// </summary>
        private const string CurrentMaterialWayKey = "layering-current-material-way";
        private const string MaterialWaysKey = "layering-material-ways";
        private const string OrderPropKey = "Order-in-layering";
        private const string IsVisiblePropKey = "Is-visible-in-layering";
        private const string ImageSizeStringKey = "layering-image-width";
        private const string UsedPresetStringKey = "layering-preset-name";
        public const string MaterialPropertyName = "layering-material-code";
        /// <summary>
        /// Static, so constructing another LayeringManager, ReadSettings, LoadMaterialWay or
        /// SaveCurrentMaterialWay changes the current way seen by every instance.
        /// </summary>
        private static MaterialWay s_currentMaterialWay;

        /// <summary>
        /// Pixel progress counter shared between the parallel pixel loop, which increments it
        /// atomically, and UpdateUI on the UI thread.
        /// </summary>
        private static int s_pixelCount;

        private RhinoDoc m_doc;
        private PartManager m_partManager;

        private Dictionary<string, MaterialWay> m_materialWays = new Dictionary<string, MaterialWay>();
        /// <summary>
        /// Cleared by InvalidateSceneBmps.
        /// </summary>
        private Dictionary<string, List<KeyValuePair<string, double>>> m_sizeMaterialPercentages = new Dictionary<string, List<KeyValuePair<string, double>>>();  //Stores material percentages by size
        /// <summary>
        /// Fractions of counted hover pixels per part name, by size; cleared with the hover
        /// bitmaps, since the counts depend on that image.
        /// </summary>
        private Dictionary<string, Dictionary<string, double>> m_sizePartPercentages = new Dictionary<string, Dictionary<string, double>>();  //Stores percentages per each visible part, stored by size
        /// <summary>
        /// Pixel width of scene and outline bitmaps; their height follows from the aspect ratio of
        /// the visible bounding box. Zero if the stored value is missing or unparsable.
        /// </summary>
        public int ImageWidth;
        /// <summary>
        /// Model-space area of the visible bounding box (width times height), set by each
        /// GenerateLayeringImage call.
        /// </summary>
        public double TotalImageArea;
        /// <summary>
        /// Model-space area of the non-background pixels of the hover image, set by
        /// ComputePercentages.
        /// </summary>
        public double VisiblePartsArea;
        public MaterialWay CurrentMaterialWay
        {
            get { return s_currentMaterialWay; }
        }

        /// <summary>
        /// Registers the default way built with the given preset and makes it current, overwriting
        /// the shared static current way.
        /// </summary>
        public LayeringManager(RhinoDoc doc, PartManager manager, LayeringPreset preset)
        {
            m_doc = doc;
            m_partManager = manager;

            //Start off with default material way
            MaterialWay defaultMaterialWay = new MaterialWay(manager, MaterialWay.DefaultMaterialWayName, preset);
            m_materialWays.Add(MaterialWay.DefaultMaterialWayName, defaultMaterialWay);
            s_currentMaterialWay = defaultMaterialWay;
        }

        /// <summary>
        /// Runs on the UI thread and pushes the shared pixel count to the status bar meter opened
        /// by ComputePercentages.
        /// </summary>
        private void UpdateUI()
        {
            Rhino.UI.StatusBar.UpdateProgressMeter(s_pixelCount, true);
        }

        internal void InvalidateAllBitmaps()
        {
            InvalidateSceneBmps();
            InvalidateHoverBmps();
            InvalidateOutlineBmps();
        }

        /// <summary>
        /// Writes the current way's state into each ordered part's properties: its order key, its
        /// visibility and its material id. It then writes the image width, and finally all ways as
        /// XML. Every name in the ordered list must resolve to a PatternPart with a material in the
        /// current way. A visibility with no value is written as null.
        /// </summary>
        public void SaveSettings()
        {
            m_doc.Strings.SetString(CurrentMaterialWayKey, CurrentMaterialWay.Name);

            foreach (KeyValuePair<int, string> keyValue in MaterialWay.OrderedPartList)
            {
                string partName = keyValue.Value;
                PartProperties props = (m_partManager.Get(partName) as PatternPart).Properties;

                props.Set(OrderPropKey, keyValue.Key.ToString());

                var isVisible = s_currentMaterialWay.GetPartVisibility(partName);
                Material mat = s_currentMaterialWay.GetPartMaterial(partName);
                props.Set(IsVisiblePropKey, isVisible.HasValue ? isVisible.Value.ToString() : null);
                props.Set(MaterialPropertyName, mat.Id.ToString());
            }

            //Save the image size
            m_doc.Strings.SetString(ImageSizeStringKey, ImageWidth.ToString());

            // The part properties hold only the current way; the XML string carries every way, so
            // both are needed to restore.
            string xmlString = WriteToXml();
            m_doc.Strings.SetString(MaterialWaysKey, xmlString);
        }

        /// <summary>
        /// Restores what SaveSettings wrote. The XML is read first so that the stored current-way
        /// name can be looked up among the rebuilt ways. The visible parts are then re-added to the
        /// current way in their saved order.
        /// </summary>
        internal void ReadSettings()
        {
            int.TryParse(m_doc.Strings.GetValue(ImageSizeStringKey), out ImageWidth);

            m_doc.Strings.GetValue(UsedPresetStringKey);

            string wayString = m_doc.Strings.GetValue(MaterialWaysKey);
            if (!String.IsNullOrEmpty(wayString))
            {
                // ReadFromXml clears the ways dictionary first, so the default way added by the
                // constructor survives only if the XML contains it.
                ReadFromXml(wayString);
            }

            string currentWayName = m_doc.Strings.GetValue(CurrentMaterialWayKey);

            // With no stored name the default way is used; if it already exists, the current way
            // is left as it is.
            if (currentWayName == null || currentWayName == "")
            {
                currentWayName = MaterialWay.DefaultMaterialWayName;
                if (!m_materialWays.ContainsKey(currentWayName))
                {
                    MaterialWay way = new MaterialWay(m_partManager, currentWayName, null);
                    s_currentMaterialWay = way;
                    m_materialWays.Add(currentWayName, way);
                }
            }
            else
            {
                // The stored name must be one of the ways read from the XML; the dictionary
                // indexer throws otherwise.
                s_currentMaterialWay = m_materialWays[currentWayName];
            }

            var layerableParts = m_partManager.GetPatternParts(PartManager.VisibleState.Visible);

            // Saved parts are keyed by their stored order so they come out sorted; parts without
            // an order property are collected separately and appended after them.
            var unorganizedParts = new SortedDictionary<int, Tuple<string, System.Guid, bool>>();
            var unsavedParts = new List<Tuple<string, System.Guid, bool>>();
            // Next free order slot for unsaved parts. It becomes one past the last saved order met
            // in loop order, not the largest. For example, saved orders 5 then 2 give 3, so two
            // unsaved parts take 3 and 4, and a third would skip 5 and take 6.
            int furtherIndex = 1000;
            //Collect order, material and visibility of all parts
            for (int i = 0; i < layerableParts.Count; i++)
            {
                var part = layerableParts[i];
                string name = part.Name;
                bool isVisible = true;
                System.Guid matId = Material.DefaultMaterialId;

                PartProperties props = part.Properties;
                string orderStr = props.GetValue(OrderPropKey);
                // A part with no stored order keeps its own material and is shown as visible.
                if (orderStr == "")
                {
                    Material mat = part.GetMaterial();
                    unsavedParts.Add(new Tuple<string, System.Guid, bool>(name, mat.Id, isVisible));
                }
                else
                {
                    int order = 0;
                    // An unparsable order becomes 0.
                    int.TryParse(orderStr, out order);

                    bool hasLMaterial = false;

                    // The material id comes first from the current way; if none is found, the
                    // part's stored material GUID property is tried.
                    if (s_currentMaterialWay.GetLayeringMaterialForPart(part, out matId))
                        hasLMaterial = true;

                    if (!hasLMaterial)
                    {
                        string materialGuis = props.GetValue(PatternPart.MaterialGuidPropName);
                        if (!string.IsNullOrEmpty(materialGuis))
                            hasLMaterial = System.Guid.TryParse(materialGuis, out matId);
                    }

                    // If the stored value is not parsable, the part is treated as visible.
                    if (!bool.TryParse(props.GetValue(IsVisiblePropKey), out isVisible))
                        isVisible = true;
                    // Stored orders must be distinct; SortedDictionary.Add throws on a repeated
                    // key.
                    unorganizedParts.Add(order, new Tuple<string, System.Guid, bool>(name, matId, isVisible));
                    furtherIndex =  order + 1;
                }
            }
            foreach (var unsaved in unsavedParts)
            {
                while (unorganizedParts.ContainsKey(furtherIndex))
                    furtherIndex++;
                unorganizedParts.Add(furtherIndex, unsaved);
                furtherIndex++;
            }

            // The way is emptied and refilled in ascending order key, so the sorted dictionary
            // decides the layering order.
            s_currentMaterialWay.ClearPartsAndMaterials();
            //Add the parts in the appropriate order
            foreach (var kv in unorganizedParts)
            {
                Tuple<string, System.Guid, bool> piece = kv.Value;
                string name = piece.Item1;
                System.Guid matId = piece.Item2;
                bool isVisible = piece.Item3;

                // A material found in the preset by id is used directly. Otherwise the global
                // material table is tried, falling back to the default material. If the preset
                // already holds a different material with that name, the existing one is renamed
                // with a "(1)" suffix and its parts are reassigned before the new one is added.
                // For example, two materials both called "Wood" end up as "Wood(1)" and "Wood".
                Material mat = s_currentMaterialWay.CurrentPreset.GetMaterial(matId);
                if (mat != null)
                {
                    s_currentMaterialWay.CurrentPreset.AddMaterial(mat);
                    s_currentMaterialWay.AddPartAndMaterial(name, isVisible, mat, -1, true);
                }
                else
                {
                    mat = MaterialManager.Materials.ContainsKey(matId) ? MaterialManager.Materials[matId] : Material.DefaultMaterial;
                    if (s_currentMaterialWay.CurrentPreset.Contains(mat.Name))
                    {
                        Material existingMat = s_currentMaterialWay.CurrentPreset.GetMaterial(mat.Name);
                        UpdatePartMaterials(existingMat, existingMat.Name + "(1)", existingMat.GetColor());
                        s_currentMaterialWay.CurrentPreset.AddMaterial(mat);
                    }
                    s_currentMaterialWay.AddPartAndMaterial(name, isVisible, mat, -1, true);
                }
            }
        }
        /// <summary>
        /// Swaps oldMaterial in the current preset for a new material with the given name and
        /// colour, then moves every part of the current way that used the old name onto the new
        /// one.
        /// </summary>
        public void UpdatePartMaterials(Material oldMaterial, string newMaterialName, Color color)
        {
            s_currentMaterialWay.CurrentPreset.RemoveMaterial(oldMaterial.Id);
            s_currentMaterialWay.CurrentPreset.AddMaterial(new Material(newMaterialName, color));
            var partAssignaments = s_currentMaterialWay.GetPartsHavingMaterial(oldMaterial.Name);
            foreach (string part in partAssignaments)
            {
                s_currentMaterialWay.SetPartMaterial(part, newMaterialName);
            }
        }

        /// <summary>
        /// Draws the visible parts into new bitmaps for this size and stores only the kinds
        /// requested. Each requested kind is added with Dictionary.Add, which throws if that size
        /// is already cached; GetBitmaps therefore requests only the kinds that are missing.
        /// </summary>
        internal void GenerateLayeringImage(string size, bool generateScene = true, bool generateHover = false, bool generateOutline = false)
        {
            if (!generateScene && !generateHover && !generateOutline)
                return;

            BoundingBox visibleBB = BoundingBox.Empty;

            #region Calculate the bounding box of the visible parts

            // A visibility with no value counts as visible; only an explicit false excludes a part
            // from the box.
            foreach (KeyValuePair<int, string> keyValue in MaterialWay.OrderedPartList)
            {
                var isVisible = s_currentMaterialWay.GetPartVisibility(keyValue.Value);
                if (isVisible.HasValue && !isVisible.Value)
                    continue;

                PatternPart p = m_partManager.Get(keyValue.Value) as PatternPart;
                if (!visibleBB.IsValid)
                    visibleBB = p.GetBoundingBox(size, true);
                else
                    visibleBB.Union(p.GetBoundingBox(size, true));
            }

            // IsDegenerate counts the flat axes of the box. A flat pattern lying in a plane gives
            // 1 and is accepted; a line (2) or a point (3) is rejected, and an invalid box is
            // caught by the Diagonal check.
            if (visibleBB.IsDegenerate(1.0) > 1 || !visibleBB.Diagonal.IsValid)
            {
                Logger.Error("Visible bounding box is degenerate");
                return;
            }
            #endregion

            //Prepare the scene
            Bitmap sceneBmp = null;
            Graphics graph = null;
            Bitmap hoverBmp = null;
            Graphics hoverGraph = null;

            ConcurrentDictionary<string, List<GraphicsPath>> partPaths = new ConcurrentDictionary<string, List<GraphicsPath>>();

            int imageWidth = ImageWidth;
            // The width-to-height ratio of the box is kept. For example, width 2000 and a 400 x
            // 300 box give 2000 / 400 * 300 = 1500.
            double imageHeight = (imageWidth / visibleBB.Diagonal.X * visibleBB.Diagonal.Y);

            sceneBmp = new Bitmap(imageWidth, (int)imageHeight);
            graph = Graphics.FromImage(sceneBmp);

            // The hover width is fixed, so hit testing and percentage counting cost the same
            // whatever ImageWidth is.
            int hoverWidth = 1024;//Width of the image used for hover detection
            double hoverHeight = (hoverWidth / visibleBB.Diagonal.X * visibleBB.Diagonal.Y); //Height of the image used for hover detection
            TotalImageArea = visibleBB.Diagonal.X * visibleBB.Diagonal.Y;
            if (generateHover)
            {
                // The colour map is reset only when hover is regenerated, so it stays consistent
                // with the hover bitmap made below.
                s_colorParts.Clear();
                hoverBmp = new Bitmap(hoverWidth, (int)(hoverHeight));
                hoverGraph = Graphics.FromImage(hoverBmp);
            }

            if (generateOutline)
            {
                Bitmap outlineBmp = new Bitmap(imageWidth, (int)(imageHeight));
                Graphics.FromImage(outlineBmp);
            }

            Color backColor = NodeSettings.LayeringBackColor;

            // Model units to pixels; with a 400-unit-wide box and width 2000 this is 5 pixels per
            // unit.
            double sceneScaleFactor = Math.Min(imageWidth / visibleBB.Diagonal.X, imageHeight / visibleBB.Diagonal.Y);
            double hoverScaleFactor = Math.Min(hoverWidth / visibleBB.Diagonal.X, hoverHeight / visibleBB.Diagonal.Y);
            var parts = MaterialWay.OrderedPartList;
            // Drawn from the last entry to the first, so parts earlier in the ordered list paint
            // over later ones and the first part ends on top.
            for (int i = parts.Count - 1; i >= 0; i--)
            {
                string partName = parts[parts.Keys[i]];
                var partMaterial = s_currentMaterialWay.GetPartMaterial(partName);
                var isVisible = s_currentMaterialWay.GetPartVisibility(partName);
                if (isVisible.HasValue && !isVisible.Value)
                    continue;

                Color hoverColor = backColor;
                if (generateHover)
                {
                    //We create a different color for each layered part
                    List<Color> existingColors = new List<Color>(s_colorParts.Keys);
                    existingColors.Add(backColor);
                    // The background and every colour already given out are excluded, so each
                    // hover colour maps back to exactly one part.
                    hoverColor = Utility.GetRandomColor(Utility.ColorSpace.RGB, existingColors);
                    s_colorParts.Add(hoverColor, partName);
                }

                List<GraphicsPath> paths = new List<GraphicsPath>();
                List<Region> regions = new List<Region>();
                // Paths are used for borders and regions for fills; regions already have holes cut
                // out (see GetPathsAndRegionsForPart).
                GetPathsAndRegionsForPart(partName, size, visibleBB, sceneScaleFactor, ref paths, ref regions);

                #region Fill Hatched Curves
                foreach (Region r in regions)
                {
                    // An external mask paints background inside its region, hiding lower parts
                    // there. An internal mask clears everything outside its region, hiding lower
                    // parts there instead.
                    if (partMaterial.Id == LayeringPreset.ExternalMaskId)
                    {
                        graph.FillRegion(new SolidBrush(backColor), r);
                    }
                    else if (partMaterial.Id == LayeringPreset.InternalMaskId)
                    {
                        graph.ExcludeClip(r);
                        graph.Clear(backColor);
                        graph.ResetClip();
                    }
                    else
                    {
                        Color col = s_currentMaterialWay.GetPartMaterial(partName).GetColor();
                        graph.FillRegion(new SolidBrush(col), r);
                    }
                }
                #endregion

                #region Draw the borders of all curves
                // Integer division: a width of 2000 gives a 5-pixel border, 1000 gives 2.
                Pen p = new Pen(Color.White);
                p.Width = imageWidth / 400;

                foreach (GraphicsPath path in paths)
                {
                    // Internal masks get no border.
                    if (partMaterial.Id != LayeringPreset.InternalMaskId)
                        graph.DrawPath(p, path);
                }
                #endregion
                if (generateHover)
                {
                    #region Draw the same paths in a graph used for hover detection
                    List<GraphicsPath> hoverPaths = new List<GraphicsPath>();
                    List<Region> hoverRegions = new List<Region>();
                    // The paths are rebuilt at hover scale. Fills use the part's unique colour
                    // rather than its material colour, and no borders are drawn, so pixel colours
                    // map to parts.
                    GetPathsAndRegionsForPart(partName, size, visibleBB, hoverScaleFactor, ref hoverPaths, ref hoverRegions);

                    #region Fill Hatched Curves
                    foreach (Region r in hoverRegions)
                    {
                        if (partMaterial.Id == LayeringPreset.ExternalMaskId)
                        {
                            hoverGraph.FillRegion(new SolidBrush(backColor), r);
                        }
                        else if (partMaterial.Id == LayeringPreset.InternalMaskId)
                        {
                            hoverGraph.ExcludeClip(r);
                            hoverGraph.Clear(backColor);
                            hoverGraph.ResetClip();
                        }
                        else
                        {
                            hoverGraph.FillRegion(new SolidBrush(hoverColor), r);
                        }
                    }
                    #endregion
                    #endregion
                }

                if (generateOutline)
                {
                    // The scene-scale paths are kept so that each outline lines up with the scene
                    // image pixel for pixel.
                    partPaths.TryAdd(partName, paths);
                }
            }

            if (generateScene)
                s_sceneSizeBmps.Add(size, sceneBmp);
            if (generateHover)
            {
                s_hoverSizeBmps.Add(size, hoverBmp);
                // Copied so that the next hover run clearing s_colorParts leaves this size's map
                // intact.
                s_sizeColorParts[size] = new Dictionary<Color, string>(s_colorParts);
            }

            if (generateOutline)
            {
                List<string> partNames = new List<string>(MaterialWay.OrderedPartList.Values);
                // Runs over every ordered name; hidden parts have no entry in partPaths, so
                // TryGetValue leaves null and they get no outline. Each iteration creates its own
                // bitmap and Graphics. The first thread to TryAdd creates the size entry, and
                // later threads lock that dictionary to add theirs.
                Parallel.For(0, partNames.Count, partName =>
                {
                    string name = partNames[partName];
                    List<GraphicsPath> partPaths2 = new List<GraphicsPath>();
                    partPaths.TryGetValue(name, out partPaths2);
                    if (partPaths2 != null)
                    {
                        Bitmap outlineBmp = new Bitmap(imageWidth, (int)(imageHeight));
                        Graphics outlineGraph = Graphics.FromImage(outlineBmp);
                        outlineGraph.Clear(Color.Transparent);
                        Pen p = new Pen(NodeSettings.PreviewColor);
                        p.Width = imageWidth / 400;
                        foreach (GraphicsPath path in partPaths2)
                        {
                            outlineGraph.DrawPath(p, path);
                        }

                        var dict = new Dictionary<string, Bitmap>();
                        dict.Add(name, outlineBmp);
                        if (!s_outlineSizePartBmps.TryAdd(size, dict))
                        {
                            Dictionary<string, Bitmap> dict2 = s_outlineSizePartBmps[size];
                            lock (dict2)
                            {
                                if (!dict2.ContainsKey(name))
                                    dict2.Add(name, outlineBmp);
                            }
                        }
                    }
                });
            }
        }
        /// <summary>
        /// Appends to the given lists. A part without an external contour gets one filled region
        /// per boundary. Otherwise one region is built from the external contour, and the internal
        /// boundaries and stab circles are cut out of it as holes. The holes still get border
        /// paths.
        /// </summary>
        private void GetPathsAndRegionsForPart(string partName, string size, BoundingBox visibleBB, double scaleFactor, ref List<GraphicsPath> paths, ref List<Region> regions)
        {
            PatternPart part = m_partManager.Get(partName) as PatternPart;
            BoundaryNode externalContour = part.GetExternalBoundary();

            if (externalContour == null)
            {
                foreach (BoundaryNode node in part.GetBoundaries())
                {
                    var c = node.GetCachedCurve(size);
                    var p = c.CurveToPolyline();
                    GraphicsPath path = CurveToPath(p, visibleBB, scaleFactor);
                    paths.Add(path);
                    regions.Add(new Region(path));
                }
            }
            else
            {
                PolylineCurve externalCrv = externalContour.GetCachedCurve(size).CurveToPolyline();

                List<Curve> internalCurves = new List<Curve>();
                foreach (BoundaryNode node in part.GetInternalBoundaries())
                {
                    internalCurves.Add(node.GetCachedCurve(size));
                }

                // Stab circles become holes too; any that cannot be turned into a NURBS curve are
                // skipped.
                List<Circle> stabCircles = part.GetAllStabCurves(size);
                foreach (Circle crv in stabCircles)
                {
                    var nurbsCrv = crv.ToNurbsCurve();
                    if (nurbsCrv != null)
                        internalCurves.Add(nurbsCrv);
                }

                {
                    var path = CurveToPath(externalCrv, visibleBB, scaleFactor);
                    {
                        Region region = new Region(path);

                        paths.Add(path);
                        regions.Add(region);

                        foreach (var curve in internalCurves)
                        {
                            PolylineCurve c = curve.CurveToPolyline();
                            path = CurveToPath(c, visibleBB, scaleFactor);
                            paths.Add(path);
                            region.Exclude(path);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps model XY to pixels relative to the box's top-left corner, flipping Y because image
        /// rows grow downward; Z is ignored. With box min (0,0), max (400,300) and scale 5, the
        /// point (100,50) becomes (500,1250).
        /// </summary>
        private GraphicsPath CurveToPath(PolylineCurve externalCrv, BoundingBox visibleBB, double scaleFactor)
        {
                PointF[] pts = new PointF[externalCrv.PointCount];
                Byte[] bts = new Byte[externalCrv.PointCount];
                for (int i = 0; i < externalCrv.PointCount; i++)
                {
                    Point3d pt = externalCrv.Point(i);
                    pts[i] = new PointF((float)((pt.X - visibleBB.Min.X) * scaleFactor), (float)((visibleBB.Max.Y - pt.Y) * scaleFactor));
                    bts[i] = (Byte)PathPointType.Line;
                }
                return new GraphicsPath(pts, bts);
        }

        /// <summary>
        /// Fills materialPercs and partPercs for the size, reusing cached results where they exist.
        /// Returns false when both were already cached. Part shares are fractions of the
        /// non-background, non-transparent hover pixels, counted by colour. Material shares sum the
        /// part shares by material name, in the preset's material order; materials with no pixels
        /// are left out.
        /// </summary>
        public bool ComputePercentages(ref List<KeyValuePair<string, double>> materialPercs, ref Dictionary<string, double> partPercs, string size = "")
        {
            bool computeMat = true;
            if (m_sizeMaterialPercentages.ContainsKey(size))
            {
                materialPercs = m_sizeMaterialPercentages[size];
                computeMat = false;
            }

            bool computeParts = true;
            if (m_sizePartPercentages.ContainsKey(size))
            {
                partPercs = m_sizePartPercentages[size];
                computeParts = false;
            }
            if (!computeParts && !computeMat)
                return false;

            if (computeParts)
            {
                int totPixels = 0;
                s_pixelCount = 0;
                ConcurrentDictionary<Color, int> counts = new ConcurrentDictionary<Color, int>();
                // GetBitmap may generate the hover image here. If every part is hidden, it returns
                // an uncached background-only image, so no pixel is counted.
                Bitmap _bmp = GetBitmap(size, BitmapType.Hover);
                if (_bmp != null)
                {
                    Rhino.UI.StatusBar.ShowProgressMeter(0, _bmp.Height * _bmp.Width, I18n.Tr("Calculating percentages..."), true, true);
                    Rectangle BoundsRect = new Rectangle(0, 0, _bmp.Width, _bmp.Height);
                    BitmapData bmpData = _bmp.LockBits(BoundsRect, ImageLockMode.ReadOnly, _bmp.PixelFormat);

                    // Bytes per pixel. The loop reads four bytes per pixel in B, G, R, A order,
                    // which is the layout of the 32bpp ARGB format new Bitmap(w, h) uses.
                    int depth = Image.GetPixelFormatSize(bmpData.PixelFormat) / 8;
                    // The pixels are copied to a managed buffer so the bits can be unlocked before
                    // the parallel loop reads them.
                    byte[] buffer = new byte[Math.Abs(bmpData.Stride) * bmpData.Height];

                    Marshal.Copy(bmpData.Scan0, buffer, 0, buffer.Length);

                    _bmp.UnlockBits(bmpData);

                    #region Parallel

                    Parallel.For(0, bmpData.Height, j =>
                    {
                        for (int i = 0; i < bmpData.Width; i++)
                        {
                            // Row offset plus column offset. With stride 4096 and depth 4, pixel
                            // (10, 2) starts at 2 * 4096 + 40 = 8232.
                            int idx = j * Math.Abs(bmpData.Stride) + i * depth;
                            byte A = buffer[idx + 3];
                            byte R = buffer[idx + 2];
                            byte G = buffer[idx + 1];
                            byte B = buffer[idx + 0];
                            Color c = Color.FromArgb(A, R, G, B);
                            if (c.A != 0)
                            {
                                if (c.ToArgb() != NodeSettings.LayeringBackColor.ToArgb())
                                {
                                    Interlocked.Add(ref totPixels, 1);
                                    counts.AddOrUpdate(c, 1, (key, oldValue) => oldValue + 1);
                                }
                            }
                            Interlocked.Add(ref s_pixelCount, 1);
                        }
                        // The progress meter is refreshed only every fourth row to limit calls
                        // onto the UI thread.
                        if (j % 4 == 0)
                            RhinoApp.InvokeOnUiThread(new UpdateUIDelegate(UpdateUI));
                    }
                    );
                    #endregion

                    Rhino.UI.StatusBar.HideProgressMeter();
                    // Area is the box area scaled by the counted-pixel fraction. A 400 x 300 box
                    // gives a 1024 x 768 hover image; 393216 counted pixels give 120000 / 786432 *
                    // 393216 = 60000.
                    VisiblePartsArea = this.TotalImageArea / (_bmp.Width * _bmp.Height) * totPixels;
                }

                // Replaced even when no bitmap was found; an empty result is then cached for the
                // size.
                partPercs = new Dictionary<string, double>();
                foreach (var item in counts)
                {
                    // totPixels is nonzero here, because each entry in counts was counted into it.
                    double perc = (double)item.Value / (double)totPixels;
                    Color col = item.Key;
                    string partName = "";
                    // Every counted colour is in the colour map kept for this size, which comes
                    // from the same generation run as the hover bitmap.
                    partName = s_sizeColorParts[size][col];
                    partPercs.Add(partName, perc);
                }
                m_sizePartPercentages[size] = partPercs;
            }

            if (computeMat)
            {
                Dictionary<string, double> materialPercs_Temp = new Dictionary<string, double>();
                // Always built from the cached part shares, which were either just computed or
                // already present.
                foreach (KeyValuePair<string, double> partPerc in m_sizePartPercentages[size])
                {
                    Material m = s_currentMaterialWay.GetPartMaterial(partPerc.Key);
                    if (m == null)
                        continue;
                    if (materialPercs_Temp.ContainsKey(m.Name))
                    {
                        materialPercs_Temp[m.Name] += partPerc.Value;
                    }
                    else
                    {
                        materialPercs_Temp.Add(m.Name, partPerc.Value);
                    }
                }

                materialPercs = new List<KeyValuePair<string, double>>();
                foreach (Material m in s_currentMaterialWay.CurrentPreset.Materials)
                {
                    if (materialPercs_Temp.ContainsKey(m.Name))
                    {
                        materialPercs.Add(new KeyValuePair<string, double>(m.Name, materialPercs_Temp[m.Name]));
                    }
                }
                // The size is known to be absent here, so Add cannot collide.
                m_sizeMaterialPercentages.Add(size, materialPercs);
            }
            return true;
        }

        /// <summary>
        /// Computes the percentages for the size if none are cached, then formats the part's share
        /// with two decimals: 0.1234 gives "12.34%". Parts with no counted pixels, such as hidden
        /// ones, give "N/A".
        /// </summary>
        public string GetPercentageForPart(string name, string size)
        {
            if (m_sizePartPercentages == null || m_sizePartPercentages.Count == 0 || !m_sizePartPercentages.ContainsKey(size) ||
                m_sizePartPercentages[size] == null || m_sizePartPercentages[size].Count == 0)
            {
                var partPercs = new Dictionary<string, double>();
                var materialPercs = new List<KeyValuePair<string, double>>();
                this.ComputePercentages(ref materialPercs, ref partPercs, size);
            }
            if (m_sizePartPercentages[size].ContainsKey(name))
                return (m_sizePartPercentages[size][name] * 100).ToString("F2") + "%";
            else
                return "N/A";
        }

        /// <summary>
        /// Maps a mouse position in a maxWidth x maxHeight view to a hover pixel, assuming the
        /// image is fitted and centred with bars on two sides, then returns the part with that
        /// pixel's colour or an empty string. For a 1024 x 768 image in an 800 x 400 view, the
        /// scale is 768 / 400 = 1.92 and the side margin is (1536 - 1024) / 2 = 256, so mouse X 400
        /// maps to 400 * 1.92 - 256 = 512.
        /// </summary>
        public string GetHoverPartName(string size, System.Drawing.Point mouseLocation, int maxWidth, int maxHeight)
        {
            if (s_hoverSizeBmps == null || !s_hoverSizeBmps.ContainsKey(size))
                return "";

            Bitmap bmp = s_hoverSizeBmps[size];
            int bmpWidth = bmp.Width;
            int bmpHeight = bmp.Height;
            double maxBoundsRatio = (double)maxHeight / (double)maxWidth;
            double imageBoundsRatio = (double)bmpHeight / (double)bmpWidth;

            int mouseX = mouseLocation.X;
            int mouseY = mouseLocation.Y;


            double hoverX = 0;
            double hoverY = 0;

            Color col;
            // The view is relatively wider than the image, so the image fills the height and the
            // margins are left and right.
            if (maxBoundsRatio < imageBoundsRatio)
            {
                double scaleFactor = (double)bmpHeight / (double)maxHeight;
                double adjustedWidth = maxWidth * scaleFactor;
                double unusedWidth = (adjustedWidth - bmpWidth) / 2.0;

                hoverX = mouseLocation.X * scaleFactor - unusedWidth;
                hoverY = mouseY * scaleFactor;

            }
            else if (maxBoundsRatio > imageBoundsRatio)
            {
                double scaleFactor = (double)bmpWidth / (double)maxWidth;
                double adjustedHeight = maxHeight * scaleFactor;
                double unusedHeight = (adjustedHeight - bmpHeight) / 2.0;

                hoverY = mouseLocation.Y * scaleFactor - unusedHeight;
                hoverX = mouseX * scaleFactor;
            }
            else
            {
                double scaleFactor = (double)bmpWidth / (double)maxWidth;
                hoverX = mouseX * scaleFactor;
                hoverY = mouseY * scaleFactor;
            }

            if (hoverX >= 0 && hoverX < bmpWidth && hoverY >= 0 && hoverY < bmpHeight)
                col = bmp.GetPixel((int)hoverX, (int)hoverY);
            else
                return "";

            // The per-size map is used, not s_colorParts, because that only reflects the latest
            // hover run.
            if (s_sizeColorParts.TryGetValue(size, out var colorParts) && colorParts.ContainsKey(col))
                return colorParts[col];
            return "";
        }

        /// <summary>
        /// Reads the outline cache only and never generates; returns null when the size or part is
        /// absent.
        /// </summary>
        public Bitmap GetOutlinedBitmapForPart(string name, string size)
        {
            Dictionary<string, Bitmap> dict = null;
            s_outlineSizePartBmps.TryGetValue(size, out dict);

            if (dict != null && dict.ContainsKey(name))
                return dict[name];

            return null;
        }

        /// <summary>
        /// Generates every missing kind for the size in one pass, then reads the caches; a kind
        /// still missing, for example after a degenerate bounding box, comes back null.
        /// </summary>
        public void GetBitmaps(string size, out Bitmap sceneBmp, out Bitmap hoverBmp, out Dictionary<string, Bitmap> outlineBmps)
        {
            bool requiresSceneBmp = !s_sceneSizeBmps.ContainsKey(size);
            bool requiresHoverBmp = !s_hoverSizeBmps.ContainsKey(size);
            bool requiresOutlineBmps = !s_outlineSizePartBmps.ContainsKey(size);
            if (requiresSceneBmp || requiresHoverBmp || requiresOutlineBmps)
                GenerateLayeringImage(size, requiresSceneBmp, requiresHoverBmp, requiresOutlineBmps);


            sceneBmp = s_sceneSizeBmps.ContainsKey(size) ? s_sceneSizeBmps[size] : null;
            hoverBmp = s_hoverSizeBmps.ContainsKey(size) ? s_hoverSizeBmps[size] : null;
            outlineBmps = s_outlineSizePartBmps.ContainsKey(size) ? s_outlineSizePartBmps[size] : null;
        }

        /// <summary>
        /// If every ordered part is explicitly hidden, a 500 x 500 background image serves as both
        /// scene and hover image and is not cached. Otherwise the cached or freshly generated
        /// images are used. An outline needs a non-empty part name.
        /// </summary>
        public Bitmap GetBitmap(string size, BitmapType bitmapType, string partName = "")
        {
            bool everythingInvisible = true;
            foreach (KeyValuePair<int, string> keyValue in MaterialWay.OrderedPartList)
            {
                var isVisible = s_currentMaterialWay.GetPartVisibility(keyValue.Value);
                if (!isVisible.HasValue || isVisible.Value)
                {
                    everythingInvisible = false;
                    break;
                }
            }

            Bitmap bmp, hoverBmp;
            Dictionary<string, Bitmap> outlinedBmps;

            if (everythingInvisible)
            {
                bmp = new Bitmap(500, 500);
                Graphics graph = Graphics.FromImage(bmp);
                graph.FillRectangle(new SolidBrush(NodeSettings.LayeringBackColor), 0, 0, 500, 500);

                hoverBmp = bmp;
                outlinedBmps = new Dictionary<string, Bitmap>();
            }
            else
            {
                GetBitmaps(size, out bmp, out hoverBmp, out outlinedBmps);
            }

            switch (bitmapType)
            {
                case BitmapType.Scene:
                    return bmp;
                case BitmapType.Hover:
                    return hoverBmp;
                case BitmapType.Outline:
                    if (!partName.Equals("") && outlinedBmps != null)
                        return outlinedBmps.ContainsKey(partName) ? outlinedBmps[partName] : null;
                    else
                        return null;
            }
            return null;
        }

        /// <summary>
        /// Also drops cached material percentages, so the next ComputePercentages re-sums them from
        /// the part shares.
        /// </summary>
        public void InvalidateSceneBmps()
        {
            s_sceneSizeBmps.Clear();
            m_sizeMaterialPercentages.Clear();
        }

        /// <summary>
        /// Colour maps and part shares are dropped with the hover images because they only describe
        /// that generation run.
        /// </summary>
        public void InvalidateHoverBmps()
        {
            s_hoverSizeBmps.Clear();
            s_sizeColorParts.Clear();
            m_sizePartPercentages.Clear();
        }

        public void InvalidateOutlineBmps()
        {
            s_outlineSizePartBmps.Clear();
        }

        /// <summary>
        /// Returns false for an existing name. The new way lists the parts from the part manager,
        /// each set to the default material.
        /// </summary>
        public bool AddMaterialWay(string name)
        {
            if (m_materialWays.ContainsKey(name))
                return false;

            MaterialWay mWay = new MaterialWay(m_partManager, name, null);
            
            foreach (var tuple in mWay.GetPartsMaterials())
                mWay.SetPartMaterial(tuple.Item1, Material.DefaultMaterial.Name);
            m_materialWays.Add(name, mWay);
            return true;
        }

        /// <summary>
        /// Stores the given instance under its own name; returns false if that name is taken.
        /// </summary>
        public bool AddMaterialWay(MaterialWay mWay)
        {
            if (m_materialWays.ContainsKey(mWay.Name))
                return false;

            m_materialWays.Add(mWay.Name, mWay);
            return true;
        }
        public bool RemoveMaterialWay(string name)
        {
            if (m_materialWays.ContainsKey(name))
            {
                m_materialWays.Remove(name);
                return true;
            }
            else
                return false;
        }

        public bool ContainsMaterialWay(string name)
        {
            return m_materialWays.ContainsKey(name);
        }

        /// <summary>
        /// An unknown way name gives an empty list.
        /// </summary>
        public List<string> GetPartsHavingMaterial(string materialWayName, string materialName)
        {
            if (!m_materialWays.ContainsKey(materialWayName))
                return new List<string>();
            else
                return m_materialWays[materialWayName].GetPartsHavingMaterial(materialName);
        }

        public int GetMaterialWaysCount()
        {
            return m_materialWays.Count;
        }
        public List<string> GetMaterialWayNames()
        {
            return new List<string>(m_materialWays.Keys);
        }

        public List<MaterialWay> GetMaterialWays()
        {
            return new List<MaterialWay>(m_materialWays.Values);
        }

        /// <summary>
        /// The indices are ascending positions in the ordered part list and the list must be
        /// non-empty. Names are swapped between neighbouring keys, so the order keys themselves
        /// never change. Going upward in order moves a block as one: names A, B, C with indices [1,
        /// 2] become B, A, C and then B, C, A. Nothing moves if the first index is 0.
        /// </summary>
        public void MovePartsUp(List<int> indices)
        {
            if (indices[0] <= 0) return; //if the first part in selection can't go up, skip all parts


            SortedList<int, string> reverseOrderedParts = MaterialWay.OrderedPartList;
            List<int> keys = new List<int>(reverseOrderedParts.Keys);

            //Move selected parts up by one index
            for (int i = 0; i < indices.Count; i++)
            {
                int initialKey = keys[indices[i] - 1];
                int movedKey = keys[indices[i]];

                string tempName = reverseOrderedParts[initialKey];
                reverseOrderedParts[initialKey] = reverseOrderedParts[movedKey];
                reverseOrderedParts[movedKey] = tempName;
            }
        }

        /// <summary>
        /// Mirror of MovePartsUp, walking the indices from last to first so that a block moves
        /// together: A, B, C with indices [0, 1] become A, C, B and then C, A, B. Nothing moves if
        /// the last index is already at the end.
        /// </summary>
        public void MovePartsDown(List<int> indices)
        {
            SortedList<int, string> reverseOrderedParts = MaterialWay.OrderedPartList;
            List<int> keys = new List<int>(reverseOrderedParts.Keys);

            if (indices[indices.Count - 1] >= reverseOrderedParts.Count - 1)
                return; //if the last part in selection can't go down, skip all parts

            //Move selected parts down by one index
            for (int i = indices.Count - 1; i >= 0; i--)
            {
                int initialKey = keys[indices[i] + 1];
                int movedKey = keys[indices[i]];

                string tempName = reverseOrderedParts[initialKey];
                reverseOrderedParts[initialKey] = reverseOrderedParts[movedKey];
                reverseOrderedParts[movedKey] = tempName;
            }
        }

        /// <summary>
        /// Produces one root element containing one element per way with a name attribute, and one
        /// child per assignment holding the part name, material name and visibility. Materials are
        /// recorded by name only, so ReadFromXml resolves them by name.
        /// </summary>
        public string WriteToXml()
        {
            using (StringWriter writer = new StringWriter())
            {
                using (System.Xml.XmlWriter xml = System.Xml.XmlWriter.Create(writer))
                {
                    xml.WriteStartElement(LayeringManager.PartMasterElementName);
                    foreach (var wayPair in m_materialWays)
                    {
                        string wayname = wayPair.Key;
                        xml.WriteStartElement(LayeringManager.MaterialWayElementName);
                        xml.WriteAttributeString("name", wayname);
                        foreach (var tuple in wayPair.Value.GetPartsMaterials())
                        {
                            
                            xml.WriteStartElement(LayeringManager.AssignmentElementName);
                            xml.WriteAttributeString("name", tuple.Item1);
                            xml.WriteAttributeString("mat", tuple.Item3.Name);
                            xml.WriteAttributeString("viz", tuple.Item2.ToString());
                            xml.WriteEndElement();
                        }
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                }
                return writer.ToString();
            }
        }

        /// <summary>
        /// Rebuilds the ways dictionary from WriteToXml output. Each assignment is attached to the
        /// way element read most recently. Its material is looked up by name in the current way's
        /// preset and created there if absent. matsIndex counts assignments across the whole
        /// document.
        /// </summary>
        public void ReadFromXml(string xmlstring)
        {
            m_materialWays.Clear();
            using(StringReader reader = new StringReader(xmlstring))
            {
                using(XmlReader xml = XmlReader.Create(reader))
                {
                    string curWayName = "";
                    int matsIndex = 0;
                    while(xml.Read())
                    {
                        if (!xml.IsStartElement()) continue;
                        switch(xml.Name)
                        {
                            case PartMasterElementName:
                                //do nothing
                                break;
                            case MaterialWayElementName:
                                {
                                    var name = xml["name"];
                                    // A repeated way name does not create a second way.
                                    if (m_materialWays.ContainsKey(name))
                                        continue;

                                    curWayName = name;
                                    MaterialWay way = new MaterialWay(m_partManager, name, null);
                                    m_materialWays.Add(curWayName, way);
                                }
                                break;
                            case AssignmentElementName:
                                {
                                    var way = m_materialWays[curWayName];
                                    string partName = xml["name"];
                                    string matName = xml["mat"];
                                    bool visBool = true;
                                    Boolean.TryParse(xml["viz"], out visBool);
                                    Material newMat = null;
  
                                    //check material in current preset first
                                    newMat = CurrentMaterialWay.CurrentPreset.GetMaterial(matName);

                                    if(newMat == null)  //if not found, create new material
                                    {
                                        newMat = new Material(matName);
                                        CurrentMaterialWay.CurrentPreset.AddMaterial(newMat);
                                    }
                                    way.AddPartAndMaterial(partName, visBool, newMat, matsIndex, true);
                                    matsIndex += 1;
                                }
                                break;
                            default:
                                Logger.Warning("Reading materialways, unknown element: " + xml.Name);
                                break;
                        }
                    }
                }
            }
        }

        public bool LoadMaterialWay(string wayName)
        {
            if (!m_materialWays.ContainsKey(wayName))
                return false;
            s_currentMaterialWay = m_materialWays[wayName];
            return true;
        }

        /// <summary>
        /// Removing an unknown name does nothing.
        /// </summary>
        public void DeleteMaterialWay(string name)
        {
            m_materialWays.Remove(name);
        }

        /// <summary>
        /// For an existing name, only that way's preset is replaced and its assignments are kept. A
        /// new name gets a clone of the current way with the given preset. Either way, the named
        /// way becomes current.
        /// </summary>
        public void SaveCurrentMaterialWay(string name, LayeringPreset preset)
        {
            if (m_materialWays.ContainsKey(name))
            {
                m_materialWays[name].CurrentPreset = preset;
            }
            else
            {
                MaterialWay mWay = s_currentMaterialWay.CloneWithName(name);
                m_materialWays.Add(name, mWay);
                mWay.CurrentPreset = preset;
            }
            s_currentMaterialWay = m_materialWays[name];
        }
    }
}
