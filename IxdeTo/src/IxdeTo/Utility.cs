using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using IxdeTo.Parts;

namespace IxdeTo
{
    /// <summary>
    /// Shared helpers of the plug-in: documents and their ids, objects and layers, node editing,
    /// colours and pixels, thumbnails, user files, the licence data file and the watermark.
    /// </summary>
    public static class Utility
    {
        #region Paths

        /// <summary>
        /// Folder holding the plug-in assemblies. Its parent is the product folder with the
        /// licence files, the docs and the costing tool.
        /// </summary>
        public static string AppPath
        {
            get { return Path.GetDirectoryName(typeof(Utility).Assembly.Location); }
        }

        static string ProductPath
        {
            get { return Directory.GetParent(AppPath)?.FullName ?? AppPath; }
        }

        /// <summary>
        /// Root of the help pages, the "docs" folder that DocsDownloadUtility unpacks next to the
        /// plug-in folder.
        /// </summary>
        public static string DocPath
        {
            get { return Path.Combine(ProductPath, "docs"); }
        }

        /// <summary>
        /// Executable of the costing tool, which reads the PECUNIA.jcp export.
        /// </summary>
        public static string CostingPath
        {
            get { return Path.Combine(ProductPath, CostingFolderName, CostingExecutableName); }
        }

        const string CostingFolderName = "Pecunia";
        const string CostingExecutableName = "Pecunia.exe";

        /// <summary>
        /// Argument telling the costing tool that the file it is given is temporary.
        /// </summary>
        public static string TemporaryFilesArgument
        {
            get { return WelroNor.Strings.TemporaryFilesArgument; }
        }

        public static string CurrentSourceFilePath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return new StackFrame(1, true).GetFileName() ?? ""; }
        }

        public static int CurrentLineNumber
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return new StackFrame(1, true).GetFileLineNumber(); }
        }

        #endregion Paths

        #region Documents and objects

        /// <summary>
        /// Id used by nodes that belong to no document, the one PartManager refuses.
        /// </summary>
        const uint NoDocumentId = int.MaxValue;

        /// <summary>
        /// Id of the document that a selective import reads into. It is never a runtime serial
        /// number of a real document, so the imported nodes and parts do not mix with open ones.
        /// </summary>
        const uint ImportDocumentId = int.MaxValue - 1;

        static uint s_importSourceDocId = 0;

        public static uint GetIdFromDoc(this RhinoDoc doc)
        {
            if (doc == null)
                return NoDocumentId;
            return doc.RuntimeSerialNumber;
        }

        public static RhinoDoc GetDocFromId(uint docId)
        {
            if (docId == NoDocumentId || docId == ImportDocumentId)
                return null;
            return RhinoDoc.FromRuntimeSerialNumber(docId);
        }

        /// <summary>
        /// Id of the import document opened for the given document. Only one import runs at a
        /// time, so 0 (no document given) returns the same id while that import is open.
        /// </summary>
        public static uint ImportDocId(uint docId)
        {
            if (docId != 0 && docId != ImportDocumentId)
                s_importSourceDocId = docId;
            return ImportDocumentId;
        }

        /// <summary>
        /// Drops every node, part and grading read into the import document of the given
        /// document.
        /// </summary>
        public static void CloseImportDoc(uint docId)
        {
            if (docId != 0 && s_importSourceDocId != 0 && docId != s_importSourceDocId)
                Logger.Warning("Closing the import document of another document");
            NodeRegistry.CloseDocument(ImportDocumentId);
            s_importSourceDocId = 0;
        }

        public static RhinoObject FindObject(RhinoDoc doc, Guid id)
        {
            if (doc == null || id == Guid.Empty)
                return null;
            return doc.Objects.FindId(id);
        }

        /// <summary>
        /// Deletes the object even when it is locked or hidden.
        /// </summary>
        public static bool DeleteRhinoObject(RhinoDoc doc, Guid id)
        {
            return DeleteRhinoObject(doc, FindObject(doc, id));
        }

        public static bool DeleteRhinoObject(RhinoDoc doc, RhinoObject obj)
        {
            if (doc == null || obj == null || obj.IsDeleted)
                return false;
            return doc.Objects.Delete(obj, true, true);
        }

        public static List<RhinoObject> GetSelectedObjects(RhinoDoc doc)
        {
            if (doc == null)
                return new List<RhinoObject>();
            return new List<RhinoObject>(doc.Objects.GetSelectedObjects(false, false));
        }

        /// <summary>
        /// True when neither the object nor its layer is hidden or locked.
        /// </summary>
        public static bool IsObjectNormal(RhinoDoc doc, RhinoObject obj)
        {
            if (doc == null || obj == null || obj.IsDeleted)
                return false;
            if (obj.IsHidden || obj.IsLocked || obj.Attributes.Mode != ObjectMode.Normal)
                return false;
            int layerIndex = obj.Attributes.LayerIndex;
            if (layerIndex < 0 || layerIndex >= doc.Layers.Count)
                return true;
            Layer layer = doc.Layers[layerIndex];
            return layer.IsVisible && !layer.IsLocked;
        }

        public static bool ReplaceCurve(RhinoDoc doc, Guid id, Curve curve)
        {
            if (doc == null || curve == null || !(FindObject(doc, id) is CurveObject))
                return false;
            return doc.Objects.Replace(id, curve);
        }

        /// <summary>
        /// Curve objects not lying on the world XY plane.
        /// </summary>
        public static List<RhinoObject> GetNonPlanarCurves(RhinoDoc doc)
        {
            var result = new List<RhinoObject>();
            if (doc == null)
                return result;
            foreach (RhinoObject obj in doc.Objects)
            {
                if (obj is CurveObject curveObj && !obj.IsDeleted && curveObj.CurveGeometry != null
                    && GeometryUtility.IsCurveNonPlanar(curveObj.CurveGeometry))
                {
                    result.Add(obj);
                }
            }
            return result;
        }

        /// <summary>
        /// The document tolerance times the given factor.
        /// </summary>
        public static double GetAbsoluteTolerance(RhinoDoc doc, int factor)
        {
            double tolerance = doc != null ? doc.ModelAbsoluteTolerance : 0.001;
            return tolerance * factor;
        }

        /// <summary>
        /// Objects on the layer and on all its sublayers.
        /// </summary>
        public static List<RhinoObject> GatherLayerObjects(RhinoDoc doc, Layer layer)
        {
            var result = new List<RhinoObject>();
            if (doc == null || layer == null)
                return result;
            var objects = doc.Objects.FindByLayer(layer);
            if (objects != null)
                result.AddRange(objects);
            var children = layer.GetChildren();
            if (children != null)
            {
                foreach (var child in children)
                    result.AddRange(GatherLayerObjects(doc, child));
            }
            return result;
        }

        /// <summary>
        /// Index of the layer with the given full path ("Parent::Child"), -1 when there is none.
        /// </summary>
        public static int FindLayerByFullPath(RhinoDoc doc, string fullPath)
        {
            if (doc == null || string.IsNullOrEmpty(fullPath))
                return -1;
            return doc.Layers.FindByFullPath(fullPath, -1);
        }

        /// <summary>
        /// Writes the changed copy of a layer back to the layer table of the active document,
        /// where the layers edited by the plug-in live.
        /// </summary>
        public static bool CommitLayerChanges(Layer layer)
        {
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            if (layer == null || doc == null)
                return false;
            int index = layer.Index;
            if (index < 0 || index >= doc.Layers.Count || doc.Layers[index].Id != layer.Id)
            {
                Logger.Error("Cannot commit changes of layer " + layer.Name + ": it is not in the active document");
                return false;
            }
            return doc.Layers.Modify(layer, index, true);
        }

        public static DimensionStyle GetStyleOrCurrent(RhinoDoc doc, string name)
        {
            if (doc == null)
                return null;
            return doc.DimStyles.FindName(name) ?? doc.DimStyles.Current;
        }

        public static string GetTextString(AnnotationBase annotation)
        {
            return annotation?.PlainText;
        }

        #endregion Documents and objects

        #region Commands

        // Ids of the host's own commands, looked up by English name; Guid.Empty when the host has
        // no such command.

        public static Guid UndoCommandId
        {
            get { return Command.LookupCommandId("Undo", true); }
        }

        public static Guid RedoCommandId
        {
            get { return Command.LookupCommandId("Redo", true); }
        }

        public static Guid PasteCommandId
        {
            get { return Command.LookupCommandId("Paste", true); }
        }

        public static Guid ReplaceProxyCommandId
        {
            get { return Command.LookupCommandId("ReplaceObjectProxy", true); }
        }

        /// <summary>
        /// True while the host's Undo or Redo command is running.
        /// </summary>
        public static bool IsUndoRedo()
        {
            Guid[] running = Command.GetCommandStack();
            if (running == null || running.Length == 0)
                return false;
            Guid undo = UndoCommandId;
            Guid redo = RedoCommandId;
            foreach (Guid id in running)
            {
                if (id != Guid.Empty && (id == undo || id == redo))
                    return true;
            }
            return false;
        }

        static FieldInfo s_semiModalField;

        /// <summary>
        /// True while EtoUtils.ShowSemiModalEto shows a dialog. EtoUtils keeps that flag private,
        /// so it is read by reflection.
        /// </summary>
        public static bool InSemiModal
        {
            get
            {
                if (s_semiModalField == null)
                    s_semiModalField = typeof(EtoUtils).GetField("s_inSemiModal", BindingFlags.Static | BindingFlags.NonPublic);
                return s_semiModalField != null && (bool)s_semiModalField.GetValue(null);
            }
        }

        /// <summary>
        /// Removes every key of the settings.
        /// </summary>
        public static void ResetSettings(PersistentSettings settings)
        {
            if (settings == null)
                return;
            foreach (string key in new List<string>(settings.Keys))
                settings.DeleteItem(key);
        }

        #endregion Commands

        #region Nodes

        /// <summary>
        /// Detaches a node that could not be completed, deletes its objects and gives the
        /// command result to return.
        /// </summary>
        public static Result DeleteNodeAndReturnFailure(this PatternNode node, RhinoDoc doc)
        {
            if (node == null || doc == null)
                return Result.Failure;

            node.LostObjectConnection(doc);
            if (node is MultiObjectNode multiNode)
            {
                for (int i = multiNode.ObjectIdList.Count - 1; i >= 0; --i)
                    DeleteRhinoObject(doc, multiNode.ObjectIdList[i]);
            }
            if (node.RhinoId != Guid.Empty)
                DeleteRhinoObject(doc, node.RhinoId);
            doc.Views.Redraw();
            return Result.Failure;
        }

        /// <summary>
        /// Puts the node back in the state stored in the snapshot and evaluates it with its
        /// dependants. The snapshot is filled again with that state, so it can still be used by
        /// the undo record.
        /// </summary>
        public static void RestoreAndEvaluate(Snapshot snapshot, PatternNode node, RhinoDoc doc)
        {
            if (snapshot != null)
            {
                snapshot.Restore();
                if (snapshot.Node != null)
                    snapshot.Node.Write(snapshot, Persistency.CurrentVersion);
            }
            if (node != null)
            {
                if (!node.EvaluateNode())
                    Logger.Warning("Restored node " + node.RhinoId + " did not evaluate");
            }
            doc?.Views.Redraw();
        }

        /// <summary>
        /// Evaluates an edited node. When the evaluation fails the node goes back to its state
        /// before the edit and false is returned.
        /// </summary>
        public static bool EvaluateEdit(RhinoDoc doc, PatternNode node, Snapshot undoSnapshot)
        {
            if (node == null)
                return false;

            if (node.EvaluateNode())
            {
                doc?.Views.Redraw();
                return true;
            }

            RhinoApp.WriteLine(I18n.Tr("The edited entity could not be evaluated, the previous values are restored"));
            RestoreAndEvaluate(undoSnapshot, node, doc);
            return false;
        }

        /// <summary>
        /// Draws the node's objects over every other object.
        /// </summary>
        public static void BringToFront(RhinoDoc doc, PatternNode node)
        {
            if (doc == null || node == null)
                return;

            var ids = new List<Guid>();
            if (node is MultiObjectNode multiNode)
                ids.AddRange(multiNode.ObjectIdList);
            ids.Add(node.RhinoId);

            foreach (Guid id in ids)
            {
                RhinoObject obj = FindObject(doc, id);
                if (obj == null)
                    continue;
                obj.Attributes.DisplayOrder = doc.Objects.Count;
                doc.Objects.ModifyAttributes(obj.Id, obj.Attributes, true);
            }
            doc.Views.Redraw();
        }

        /// <summary>
        /// Name shown for a node in lists: the object name when the user gave one, otherwise the
        /// node's generated name.
        /// </summary>
        public static string GenerateNodeName(RhinoObject obj, PatternNode node)
        {
            string generated = node?.GenerateNodeName();
            string objName = obj?.Attributes.Name;
            if (!string.IsNullOrEmpty(objName) && objName != generated)
                return string.IsNullOrEmpty(generated) ? objName : objName + " (" + generated + ")";
            if (!string.IsNullOrEmpty(generated))
                return generated;
            if (obj != null)
                return obj.ObjectType.ToString() + " " + obj.Id;
            return "";
        }

        /// <summary>
        /// Moves the nodes to the renamed parts. Part names missing from the map are dropped, as
        /// those parts are not created. Returns the node ids per new part name.
        /// </summary>
        public static Dictionary<string, List<Guid>> ChangeNodesPartNames(List<PatternNode> nodes, Dictionary<string, string> replaceNames)
        {
            var result = new Dictionary<string, List<Guid>>();
            if (nodes == null)
                return result;

            foreach (var node in nodes)
            {
                if (node == null)
                    continue;
                // All old names go first, so a new name that equals another old name stays.
                var newNames = new List<string>();
                foreach (string oldName in node.GetPartNames())
                {
                    node.RemovePartName(oldName);
                    if (replaceNames != null && replaceNames.TryGetValue(oldName, out string newName))
                        newNames.Add(newName);
                }
                foreach (string newName in newNames)
                {
                    node.AddPartName(newName);
                    if (!result.ContainsKey(newName))
                        result.Add(newName, new List<Guid>());
                    if (!result[newName].Contains(node.RhinoId))
                        result[newName].Add(node.RhinoId);
                }
            }
            return result;
        }

        /// <summary>
        /// For a group of duplicate nodes: names lists every node, ids names the node the others
        /// are merged into, the first one, as MergeDuplicateDependantsCmd keeps it.
        /// </summary>
        public static void BuildDuplicateNodesStrings(List<PatternNode> nodes, out string names, out string ids)
        {
            names = "";
            ids = "";
            if (nodes == null || nodes.Count == 0)
                return;

            names = string.Join(", ", nodes.Select(n => n?.NodeName ?? "-"));
            ids = nodes[0]?.NodeName ?? "-";
        }

        /// <summary>
        /// Hands the curves of each engraved free text of the part to the action, one call per
        /// text.
        /// </summary>
        public static void ProcessPartFreeTextCurves(PatternPart part, Action<Curve[]> process)
        {
            if (part == null || process == null)
                return;

            foreach (TextObject text in part.GetFreeTexts())
            {
                TextEntity entity = text.TextGeometry;
                if (entity == null)
                    continue;
                RhinoDoc doc = text.Document ?? RhinoDoc.ActiveDoc;
                DimensionStyle style = null;
                if (doc != null)
                {
                    foreach (DimensionStyle s in doc.DimStyles)
                    {
                        if (s.Id == entity.DimensionStyleId)
                        {
                            style = s;
                            break;
                        }
                    }
                    style ??= GetStyleOrCurrent(doc, "Default");
                }
                Curve[] curves = entity.CreateCurves(style, true, 1, 0);
                if (curves != null && curves.Length > 0)
                    process(curves);
            }
        }

        static RhinoObject FindNodeObject(RhinoDoc doc, PatternNode node)
        {
            RhinoObject obj = FindObject(doc, node.RhinoId);
            if (obj == null && node is MultiObjectNode multiNode)
            {
                foreach (Guid id in multiNode.ObjectIdList)
                {
                    obj = FindObject(doc, id);
                    if (obj != null)
                        break;
                }
            }
            return obj;
        }

        /// <summary>
        /// Colour the node's object is drawn with, and where that colour comes from. Without an
        /// object the node colour is given as an object colour.
        /// </summary>
        public static Color GetAppliedColor(RhinoDoc doc, PatternNode node, out ObjectColorSource source)
        {
            source = ObjectColorSource.ColorFromObject;
            if (node == null)
                return Color.Black;

            RhinoObject obj = doc != null ? FindNodeObject(doc, node) : null;
            if (obj == null)
                return node.GetNodeColor();

            ObjectAttributes attributes = obj.Attributes;
            source = attributes.ColorSource;
            Layer layer = attributes.LayerIndex >= 0 && attributes.LayerIndex < doc.Layers.Count ? doc.Layers[attributes.LayerIndex] : null;
            switch (source)
            {
                case ObjectColorSource.ColorFromObject:
                    return attributes.ObjectColor;
                case ObjectColorSource.ColorFromMaterial:
                    if (attributes.MaterialIndex >= 0)
                        return doc.Materials[attributes.MaterialIndex].DiffuseColor;
                    return layer != null ? layer.Color : attributes.ObjectColor;
                default:
                    // From the layer, or from the parent, which is the layer for objects that are
                    // not in a block.
                    return layer != null ? layer.Color : attributes.ObjectColor;
            }
        }

        /// <summary>
        /// Linetype the node's object is drawn with, and where it comes from. An object drawn
        /// continuous, or a node without object, gives a continuous linetype that is not in the
        /// document table.
        /// </summary>
        public static Linetype GetAppliedLinetype(RhinoDoc doc, PatternNode node, out ObjectLinetypeSource source)
        {
            source = ObjectLinetypeSource.LinetypeFromLayer;
            RhinoObject obj = doc != null && node != null ? FindNodeObject(doc, node) : null;
            if (obj == null)
                return new Linetype();

            source = obj.Attributes.LinetypeSource;
            int index = doc.Linetypes.LinetypeIndexForObject(obj);
            if (index >= 0 && index < doc.Linetypes.Count)
                return doc.Linetypes[index];
            return new Linetype();
        }

        #endregion Nodes

        #region Colours

        public enum ColorSpace
        {
            RGB,
            HSV
        }

        static readonly Random s_random = new Random();

        /// <summary>
        /// WCAG relative luminance, 0 for black to 1 for white.
        /// </summary>
        static double RelativeLuminance(int r, int g, int b)
        {
            double Channel(int c)
            {
                double v = c / 255.0;
                return v <= 0.03928 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * Channel(r) + 0.7152 * Channel(g) + 0.0722 * Channel(b);
        }

        /// <summary>
        /// WCAG contrast ratio, from 1 (same luminance) to 21 (black on white).
        /// </summary>
        public static double GetColorsContrast(Color first, Color second)
        {
            double l1 = RelativeLuminance(first.R, first.G, first.B);
            double l2 = RelativeLuminance(second.R, second.G, second.B);
            return (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);
        }

        /// <summary>
        /// Black on light backgrounds, white on dark ones.
        /// </summary>
        public static Color GetForeColorFromBack(Color back)
        {
            return RelativeLuminance(back.R, back.G, back.B) > 0.179 ? Color.Black : Color.White;
        }

        public static Eto.Drawing.Color GetForeEtoColorFromBack(Eto.Drawing.Color back)
        {
            return RelativeLuminance(back.Rb, back.Gb, back.Bb) > 0.179 ? Eto.Drawing.Colors.Black : Eto.Drawing.Colors.White;
        }

        /// <summary>
        /// Colour that stands out on the viewport background.
        /// </summary>
        public static Color GetForegroundColor()
        {
            return GetForeColorFromBack(Rhino.ApplicationSettings.AppearanceSettings.ViewportBackgroundColor);
        }

        /// <summary>
        /// The colour itself when it reads well on the background, otherwise the colour blended
        /// towards white (dark background) or black (light background) until it does.
        /// </summary>
        public static Color ComputeHighContrastColor(Color background, Color color)
        {
            const double minContrast = 3.0;
            if (GetColorsContrast(background, color) >= minContrast)
                return color;

            Color target = GetForeColorFromBack(background);
            Color result = color;
            for (int step = 1; step <= 10; ++step)
            {
                double t = step / 10.0;
                result = Color.FromArgb(color.A,
                    (int)Math.Round(color.R + (target.R - color.R) * t),
                    (int)Math.Round(color.G + (target.G - color.G) * t),
                    (int)Math.Round(color.B + (target.B - color.B) * t));
                if (GetColorsContrast(background, result) >= minContrast)
                    break;
            }
            return result;
        }

        /// <summary>
        /// "RRGGBB" without the leading '#'.
        /// </summary>
        public static string HexColor(Color color)
        {
            return color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        /// <summary>
        /// Colour of the AutoCAD colour index. Indices outside 1..255 wrap around.
        /// </summary>
        public static Color GetColorFromAciIndex(int index)
        {
            long wrapped = (((long)index - 1) % 255 + 255) % 255 + 1;
            return netDxf.AciColor.FromCadIndex((short)wrapped).ToColor();
        }

        /// <summary>
        /// A random opaque colour that is none of the excluded ones.
        /// </summary>
        public static Color GetRandomColor(ColorSpace space, List<Color> excluded)
        {
            var taken = new HashSet<int>();
            if (excluded != null)
            {
                foreach (var c in excluded)
                    taken.Add(c.ToArgb() | unchecked((int)0xFF000000));
            }

            Color color = Color.Black;
            for (int attempt = 0; attempt < 10000; ++attempt)
            {
                lock (s_random)
                {
                    if (space == ColorSpace.HSV)
                        color = ColorFromHsv(s_random.NextDouble() * 360.0, 0.5 + 0.5 * s_random.NextDouble(), 0.5 + 0.5 * s_random.NextDouble());
                    else
                        color = Color.FromArgb(255, s_random.Next(256), s_random.Next(256), s_random.Next(256));
                }
                if (!taken.Contains(color.ToArgb()))
                    break;
            }
            return color;
        }

        static Color ColorFromHsv(double hue, double saturation, double value)
        {
            double c = value * saturation;
            double x = c * (1 - Math.Abs(hue / 60.0 % 2 - 1));
            double m = value - c;
            double r, g, b;
            if (hue < 60) { r = c; g = x; b = 0; }
            else if (hue < 120) { r = x; g = c; b = 0; }
            else if (hue < 180) { r = 0; g = c; b = x; }
            else if (hue < 240) { r = 0; g = x; b = c; }
            else if (hue < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            return Color.FromArgb(255, (int)Math.Round((r + m) * 255), (int)Math.Round((g + m) * 255), (int)Math.Round((b + m) * 255));
        }

        #endregion Colours

        #region Pixels and bitmaps

        static double s_screenScale = -1;

        /// <summary>
        /// Scale of the primary screen (1 at 96 dpi), read once.
        /// </summary>
        static double ScreenScale
        {
            get
            {
                if (s_screenScale <= 0)
                {
                    double scale = 1.0;
                    try
                    {
                        var screen = Eto.Forms.Screen.PrimaryScreen;
                        if (screen != null && screen.RealScale > 0)
                            scale = screen.RealScale;
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Cannot read the screen scale: " + ex.Message);
                    }
                    s_screenScale = scale;
                }
                return s_screenScale;
            }
        }

        /// <summary>
        /// Pixels at 96 dpi turned into pixels of the actual screen.
        /// </summary>
        public static int ScalePixels(int pixels)
        {
            int scaled = (int)Math.Round(pixels * ScreenScale);
            if (pixels > 0 && scaled < 1)
                scaled = 1;
            return scaled;
        }

        /// <summary>
        /// The image resized for the actual screen; the same image when no scaling is needed.
        /// </summary>
        public static Image ScaleToActualDpi(Image image)
        {
            if (image == null)
                return null;
            int width = ScalePixels(image.Width);
            int height = ScalePixels(image.Height);
            if (width == image.Width && height == image.Height)
                return image;
            using (var source = new Bitmap(image))
                return ResizeBitmap(source, width, height);
        }

        public static Bitmap ResizeBitmap(Bitmap source, int width, int height)
        {
            if (source == null)
                return null;
            var result = new Bitmap(Math.Max(1, width), Math.Max(1, height));
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.SmoothingMode = SmoothingMode.HighQuality;
                g.DrawImage(source, 0, 0, result.Width, result.Height);
            }
            return result;
        }

        /// <summary>
        /// Fills every pixel with the colour, rows in parallel.
        /// </summary>
        public static void ConcurrentClearBitmap(Eto.Drawing.Bitmap bitmap, Eto.Drawing.Color color)
        {
            if (bitmap == null)
                return;
            int width = bitmap.Width;
            int height = bitmap.Height;
            using (var data = bitmap.Lock())
            {
                if (data == null)
                    return;
                if (data.BytesPerPixel == 4)
                {
                    int pixel = data.TranslateArgbToData(color.ToArgb());
                    IntPtr start = data.Data;
                    int scanWidth = data.ScanWidth;
                    Parallel.For(0, height, y =>
                    {
                        unsafe
                        {
                            int* row = (int*)((byte*)start + (long)y * scanWidth);
                            for (int x = 0; x < width; ++x)
                                row[x] = pixel;
                        }
                    });
                }
                else
                {
                    for (int y = 0; y < height; ++y)
                        for (int x = 0; x < width; ++x)
                            data.SetPixel(x, y, color);
                }
            }
        }

        /// <summary>
        /// Nearest pixel within the radius around (x, y) whose colour is not the background
        /// colour; PointF.Empty when there is none.
        /// </summary>
        public static Eto.Drawing.PointF GetNearestBitmapPixel(Eto.Drawing.Bitmap bitmap, int x, int y, int radius, Eto.Drawing.Color background)
        {
            if (bitmap == null || radius < 0)
                return Eto.Drawing.PointF.Empty;

            int width = bitmap.Width;
            int height = bitmap.Height;
            int backArgb = background.ToArgb();
            int bestDistance = int.MaxValue;
            var best = Eto.Drawing.PointF.Empty;
            using (var data = bitmap.Lock())
            {
                if (data == null)
                    return best;
                for (int j = Math.Max(0, y - radius); j <= Math.Min(height - 1, y + radius); ++j)
                {
                    for (int i = Math.Max(0, x - radius); i <= Math.Min(width - 1, x + radius); ++i)
                    {
                        int distance = (i - x) * (i - x) + (j - y) * (j - y);
                        if (distance > radius * radius || distance >= bestDistance)
                            continue;
                        if (data.GetPixel(i, j).ToArgb() == backArgb)
                            continue;
                        bestDistance = distance;
                        best = new Eto.Drawing.PointF(i, j);
                    }
                }
            }
            return best;
        }

        #endregion Pixels and bitmaps

        #region UI

        public static bool ShowEditBox(string title, string message, string defaultText, bool multiline, out string text)
        {
            return Dialogs.ShowEditBox(title, message, defaultText, multiline, out text);
        }

        /// <summary>
        /// Host shortcuts that are run from a panel when it has the focus. Undo and redo are left
        /// to text fields, which have their own.
        /// </summary>
        static readonly Dictionary<char, string> s_controlShortcuts = new Dictionary<char, string>
        {
            { 'Z', "_Undo" },
            { 'Y', "_Redo" },
            { 'S', "_Save" },
            { 'O', "_Open" },
            { 'N', "_New" },
            { 'P', "_Print" },
        };

        static string ShortcutMacro(char letter, bool control, bool f1Pressed, bool inTextField)
        {
            if (f1Pressed)
                return "_Help";
            if (!control || !s_controlShortcuts.TryGetValue(letter, out string macro))
                return null;
            if (inTextField && (letter == 'Z' || letter == 'Y'))
                return null;
            return macro;
        }

        static readonly ConditionalWeakTable<object, object> s_forwardingControls = new ConditionalWeakTable<object, object>();

        /// <summary>
        /// Records the control, false when its shortcuts are already forwarded.
        /// </summary>
        static bool StartForwarding(object control)
        {
            if (s_forwardingControls.TryGetValue(control, out _))
                return false;
            s_forwardingControls.Add(control, null);
            return true;
        }

        /// <summary>
        /// Makes the host shortcuts work while the panel or one of its controls has the focus.
        /// </summary>
        public static void ForwardRhinoShortcuts(this System.Windows.Forms.Control panel)
        {
            if (panel == null || !StartForwarding(panel))
                return;

            panel.KeyDown += (sender, e) =>
            {
                var keyCode = e.KeyCode;
                char letter = keyCode >= System.Windows.Forms.Keys.A && keyCode <= System.Windows.Forms.Keys.Z ? (char)('A' + (int)(keyCode - System.Windows.Forms.Keys.A)) : '\0';
                bool inText = sender is System.Windows.Forms.TextBoxBase || sender is System.Windows.Forms.NumericUpDown || sender is System.Windows.Forms.ComboBox;
                string macro = ShortcutMacro(letter, e.Control && !e.Alt, keyCode == System.Windows.Forms.Keys.F1 && e.Modifiers == System.Windows.Forms.Keys.None, inText);
                if (macro == null)
                    return;
                e.Handled = true;
                RhinoApp.RunScript(macro, false);
            };
            panel.ControlAdded += (sender, e) => e.Control.ForwardRhinoShortcuts();
            foreach (System.Windows.Forms.Control child in panel.Controls)
                child.ForwardRhinoShortcuts();
        }

        public static void ForwardRhinoShortcuts(this Eto.Forms.Control panel)
        {
            if (panel == null || !StartForwarding(panel))
                return;

            panel.KeyDown += (sender, e) =>
            {
                var key = e.Key;
                char letter = key >= Eto.Forms.Keys.A && key <= Eto.Forms.Keys.Z ? (char)('A' + (int)(key - Eto.Forms.Keys.A)) : '\0';
                bool control = (e.Modifiers & (Eto.Forms.Keys.Control | Eto.Forms.Keys.Application)) != 0 && (e.Modifiers & Eto.Forms.Keys.Alt) == 0;
                bool inText = sender is Eto.Forms.TextControl || sender is Eto.Forms.NumericStepper || sender is Eto.Forms.ComboBox;
                string macro = ShortcutMacro(letter, control, key == Eto.Forms.Keys.F1 && e.Modifiers == Eto.Forms.Keys.None, inText);
                if (macro == null)
                    return;
                e.Handled = true;
                RhinoApp.RunScript(macro, false);
            };
            if (panel is Eto.Forms.Container container)
            {
                foreach (var child in container.Children)
                    child.ForwardRhinoShortcuts();
            }
        }

        #endregion UI

        #region Thumbnails

        /// <summary>
        /// Anti-aliased drawing of curves, annotations and processings, fitted in the graphics'
        /// area.
        /// </summary>
        public static void RenderSmooth(Graphics g, List<Curve> curves, List<Color> colors, List<AnnotationObjectBase> annotations,
            PartThumbnailOptions options, bool drawPrintboxes, List<ProcessingApplication> processings)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            Render(g, curves, colors, annotations, options, drawPrintboxes, processings, 128, 1.5f);
        }

        /// <summary>
        /// Coarse, aliased drawing of the same content, for quick previews.
        /// </summary>
        public static void RenderFast(Graphics g, List<Curve> curves, List<Color> colors, List<AnnotationObjectBase> annotations,
            PartThumbnailOptions options, bool drawPrintboxes, List<ProcessingApplication> processings)
        {
            g.SmoothingMode = SmoothingMode.None;
            Render(g, curves, colors, annotations, options, drawPrintboxes, processings, 12, 1.0f);
        }

        static void Render(Graphics g, List<Curve> curves, List<Color> colors, List<AnnotationObjectBase> annotations,
            PartThumbnailOptions options, bool drawPrintboxes, List<ProcessingApplication> processings, int samples, float lineWidth)
        {
            options ??= new PartThumbnailOptions();
            RectangleF area = g.VisibleClipBounds;
            if (area.Width <= 0 || area.Height <= 0 || area.Width > 1e6)
                area = new RectangleF(0, 0, options.Side, options.Side);

            Color background = options.BackgroundColor;
            Color foreground = GetForeColorFromBack(background);
            g.Clear(background);

            bool rotate = options.Rotation != -1;
            var rotation = Transform.Identity;

            // Every geometry is first sampled into world points; the box of those points is what
            // gets fitted in the image.
            var polylines = new List<Tuple<List<Point3d>, Color, float>>();
            if (curves != null)
            {
                for (int i = 0; i < curves.Count; ++i)
                {
                    if (curves[i] == null)
                        continue;
                    Color color = colors != null && i < colors.Count ? colors[i] : foreground;
                    if (options.Monochrome)
                        color = foreground;
                    polylines.Add(Tuple.Create(SampleCurve(curves[i], samples), color, lineWidth));
                }
            }
            if (processings != null)
            {
                foreach (var processing in processings)
                {
                    Color color = options.Monochrome ? foreground : processing.DrawColor;
                    float width = Math.Max(lineWidth, processing.LineWidth);
                    if (processing.Geometry is Curve processingCurve)
                    {
                        polylines.Add(Tuple.Create(SampleCurve(processingCurve, samples), color, width));
                    }
                    else if (processing.Geometry is Rhino.Geometry.Point point)
                    {
                        polylines.Add(Tuple.Create(new List<Point3d> { point.Location }, color, width));
                    }
                    else if (processing.Geometry != null)
                    {
                        var box = processing.Geometry.GetBoundingBox(true);
                        if (box.IsValid)
                        {
                            var corners = box.GetCorners();
                            polylines.Add(Tuple.Create(new List<Point3d> { corners[0], corners[1], corners[2], corners[3], corners[0] }, color, width));
                        }
                    }
                }
            }

            var annotationBoxes = new List<BoundingBox>();
            if (annotations != null)
            {
                foreach (var annotation in annotations)
                {
                    var geometry = annotation?.AnnotationGeometry;
                    if (geometry != null)
                        annotationBoxes.Add(geometry.GetBoundingBox(true));
                }
            }

            var bbox = BoundingBox.Empty;
            if (options.OverrideBox.IsValid)
            {
                bbox = options.OverrideBox;
            }
            else
            {
                foreach (var pl in polylines)
                    foreach (var pt in pl.Item1)
                        bbox.Union(pt);
                foreach (var box in annotationBoxes)
                    if (box.IsValid)
                        bbox.Union(box);
            }
            if (!bbox.IsValid)
            {
                DrawPrintboxMark(g, area, foreground, drawPrintboxes);
                return;
            }

            Point3d center = bbox.Center;
            if (rotate)
            {
                rotation = Transform.Rotation(options.Rotation, Vector3d.ZAxis, center);
                var rotated = BoundingBox.Empty;
                foreach (var corner in bbox.GetCorners())
                {
                    var p = corner;
                    p.Transform(rotation);
                    rotated.Union(p);
                }
                if (!options.OverrideBox.IsValid)
                {
                    rotated = BoundingBox.Empty;
                    foreach (var pl in polylines)
                    {
                        foreach (var pt in pl.Item1)
                        {
                            var p = pt;
                            p.Transform(rotation);
                            rotated.Union(p);
                        }
                    }
                    foreach (var box in annotationBoxes)
                    {
                        if (!box.IsValid)
                            continue;
                        foreach (var corner in box.GetCorners())
                        {
                            var p = corner;
                            p.Transform(rotation);
                            rotated.Union(p);
                        }
                    }
                }
                bbox = rotated;
                center = bbox.Center;
            }

            float margin = Math.Max(1.0f, 0.05f * Math.Min(area.Width, area.Height));
            double availableWidth = Math.Max(1.0, area.Width - 2 * margin);
            double availableHeight = Math.Max(1.0, area.Height - 2 * margin);
            double boxWidth = bbox.Max.X - bbox.Min.X;
            double boxHeight = bbox.Max.Y - bbox.Min.Y;
            double scale;
            if (boxWidth <= 0 && boxHeight <= 0)
                scale = 1.0;
            else if (boxWidth <= 0)
                scale = availableHeight / boxHeight;
            else if (boxHeight <= 0)
                scale = availableWidth / boxWidth;
            else
                scale = Math.Min(availableWidth / boxWidth, availableHeight / boxHeight);

            float imageCenterX = area.X + area.Width * 0.5f;
            float imageCenterY = area.Y + area.Height * 0.5f;
            // World Y goes up, image Y goes down.
            Func<Point3d, PointF> toImage = pt =>
            {
                if (rotate)
                    pt.Transform(rotation);
                return new PointF((float)(imageCenterX + (pt.X - center.X) * scale), (float)(imageCenterY - (pt.Y - center.Y) * scale));
            };

            foreach (var pl in polylines)
            {
                var points = pl.Item1.Select(toImage).ToArray();
                using (var pen = new Pen(pl.Item2, pl.Item3))
                {
                    if (points.Length == 1)
                    {
                        float r = Math.Max(1.5f, pl.Item3 * 2);
                        g.DrawEllipse(pen, points[0].X - r, points[0].Y - r, 2 * r, 2 * r);
                    }
                    else if (points.Length > 1)
                    {
                        g.DrawLines(pen, points);
                    }
                }
            }

            if (annotations != null)
            {
                Color annotationColor = options.Monochrome ? foreground : GetForeColorFromBack(background);
                Func<double, double, PointAdapter> adapterTrafo = (x, y) =>
                {
                    var p = toImage(new Point3d(x, y, 0));
                    return new PointAdapter(p.X, p.Y);
                };
                foreach (var annotationObject in annotations)
                {
                    var geometry = annotationObject?.AnnotationGeometry;
                    if (geometry == null)
                        continue;
                    var adapter = DimensionAdapter.GetDimensionAdapterObject(annotationObject);
                    if (adapter != null)
                    {
                        adapter.RenderOnGraphics(new GDIGraphicsAdapter(g), adapterTrafo, (float)scale, annotationColor, annotationColor);
                    }
                    DrawAnnotationText(g, geometry, toImage, scale, rotate ? options.Rotation : 0.0, annotationColor);
                }
            }

            DrawPrintboxMark(g, area, foreground, drawPrintboxes);
        }

        static void DrawAnnotationText(Graphics g, AnnotationBase annotation, Func<Point3d, PointF> toImage, double scale, double rotation, Color color)
        {
            string text = GetTextString(annotation);
            if (string.IsNullOrWhiteSpace(text))
                return;
            float height = (float)(annotation.TextHeight * scale);
            if (height < 1.0f)
                return;

            Plane plane = annotation.Plane;
            PointF origin = toImage(plane.Origin);
            double angle = Math.Atan2(plane.XAxis.Y, plane.XAxis.X) + rotation;
            var state = g.Save();
            try
            {
                g.TranslateTransform(origin.X, origin.Y);
                g.RotateTransform((float)(-angle * 180.0 / Math.PI));
                using (var font = new System.Drawing.Font("Arial", height, GraphicsUnit.Pixel))
                using (var brush = new SolidBrush(color))
                {
                    var lines = text.Replace("\r", "").Split('\n');
                    float lineHeight = font.GetHeight(g);
                    for (int i = 0; i < lines.Length; ++i)
                        g.DrawString(lines[i], font, brush, 0, -lineHeight * (lines.Length - i));
                }
            }
            finally
            {
                g.Restore(state);
            }
        }

        /// <summary>
        /// Small box in the top right corner telling that the part holds print boxes.
        /// </summary>
        static void DrawPrintboxMark(Graphics g, RectangleF area, Color color, bool draw)
        {
            if (!draw)
                return;
            float side = Math.Max(4.0f, Math.Min(area.Width, area.Height) * 0.12f);
            float x = area.Right - side - 2;
            float y = area.Top + 2;
            using (var pen = new Pen(color, 1.0f))
            {
                g.DrawRectangle(pen, x, y, side, side * 0.7f);
                g.DrawLine(pen, x + side * 0.2f, y + side * 0.35f, x + side * 0.8f, y + side * 0.35f);
            }
        }

        static List<Point3d> SampleCurve(Curve curve, int samples)
        {
            var points = new List<Point3d>();
            if (curve == null)
                return points;

            if (curve.TryGetPolyline(out Polyline polyline))
            {
                points.AddRange(polyline);
                return points;
            }
            if (curve is PolyCurve polyCurve)
            {
                var segments = polyCurve.Explode();
                if (segments != null && segments.Length > 0)
                {
                    foreach (var segment in segments)
                    {
                        var segmentPoints = SampleCurve(segment, samples);
                        if (points.Count > 0 && segmentPoints.Count > 0)
                            segmentPoints.RemoveAt(0);
                        points.AddRange(segmentPoints);
                    }
                    return points;
                }
            }

            Interval domain = curve.Domain;
            int count = Math.Max(2, samples);
            for (int i = 0; i <= count; ++i)
                points.Add(curve.PointAt(domain.ParameterAt(i / (double)count)));
            return points;
        }

        #endregion Thumbnails

        #region Files

        const string UserFolderName = "Zalmedex";

        /// <summary>
        /// The product's folder in the user's application data, created when missing.
        /// </summary>
        public static string AcquireUserDataFolder()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), UserFolderName);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A subfolder of the user data folder, created when missing, hidden if asked.
        /// </summary>
        public static string AcquireDirFromUserFolder(string subFolder, bool hidden)
        {
            string folder = Path.Combine(AcquireUserDataFolder(), subFolder);
            var info = Directory.CreateDirectory(folder);
            if (hidden && (info.Attributes & FileAttributes.Hidden) == 0)
            {
                try
                {
                    info.Attributes |= FileAttributes.Hidden;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Cannot hide folder " + folder + ": " + ex.Message);
                }
            }
            return folder;
        }

        /// <summary>
        /// The user's copy of a settings file. A missing copy is taken from the one shipped in the
        /// plug-in folder. When the shipped file is newer than the user's copy, hasMerged is true
        /// and newerFile names the shipped file, whose content the caller merges in; the copy is
        /// then marked as up to date, so the merge is reported once.
        /// </summary>
        public static string AcquireFileFromUserFolder(string fileName, out bool hasMerged, out string newerFile)
        {
            hasMerged = false;
            newerFile = "";

            string userFile = Path.Combine(AcquireUserDataFolder(), fileName);
            string shippedFile = Path.Combine(AppPath, fileName);
            try
            {
                if (!File.Exists(userFile))
                {
                    if (File.Exists(shippedFile))
                    {
                        File.Copy(shippedFile, userFile);
                        File.SetLastWriteTimeUtc(userFile, DateTime.UtcNow);
                    }
                }
                else if (File.Exists(shippedFile) && File.GetLastWriteTimeUtc(shippedFile) > File.GetLastWriteTimeUtc(userFile))
                {
                    hasMerged = true;
                    newerFile = shippedFile;
                    File.SetLastWriteTimeUtc(userFile, DateTime.UtcNow);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot prepare user file " + userFile + ": " + ex.Message);
            }
            return userFile;
        }

        /// <summary>
        /// True when the file exists and cannot be opened for writing, e.g. it is open in another
        /// program.
        /// </summary>
        public static bool IsFileLocked(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName))
                return false;
            try
            {
                using (new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }

        /// <summary>
        /// The name with every character not allowed in file names replaced by '_'.
        /// </summary>
        public static string SanitizeFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return fileName ?? "";
            var invalid = new HashSet<char>(Path.GetInvalidFileNameChars()) { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };
            var chars = fileName.ToCharArray();
            for (int i = 0; i < chars.Length; ++i)
            {
                if (invalid.Contains(chars[i]) || chars[i] < 32)
                    chars[i] = '_';
            }
            return new string(chars).Trim();
        }

        const string DxfCharSizesFileName = "dxfcharsizes.cfg";
        static Dictionary<char, double> s_dxfCharSizes;

        /// <summary>
        /// Width of each character in text heights, for DXF texts. Read from the file shipped in
        /// the plug-in folder (lines "charCode width"); without the file the widths are measured
        /// on the Arial font.
        /// </summary>
        public static Dictionary<char, double> ReadDxfCharSizes()
        {
            if (s_dxfCharSizes != null)
                return s_dxfCharSizes;

            var sizes = new Dictionary<char, double>();
            string path = Path.Combine(AppPath, DxfCharSizesFileName);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    var parts = line.Split(new[] { ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 2)
                        continue;
                    if (int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int code)
                        && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double width)
                        && code >= 0 && code <= char.MaxValue)
                    {
                        sizes[(char)code] = width;
                    }
                }
            }
            else
            {
                const float emSize = 100.0f;
                using (var bitmap = new Bitmap(1, 1))
                using (var g = Graphics.FromImage(bitmap))
                using (var font = new System.Drawing.Font("Arial", emSize, GraphicsUnit.Pixel))
                using (var format = new StringFormat(StringFormat.GenericTypographic) { FormatFlags = StringFormatFlags.MeasureTrailingSpaces })
                {
                    for (int code = 32; code < 256; ++code)
                    {
                        char c = (char)code;
                        if (char.IsControl(c))
                            continue;
                        SizeF size = g.MeasureString(c.ToString(), font, PointF.Empty, format);
                        sizes[c] = size.Width / emSize;
                    }
                }
            }
            s_dxfCharSizes = sizes;
            return sizes;
        }

        #endregion Files

        #region Licence data and watermark

        const string LicenseDataFileName = "licenseinfo.dat";

        static string LicenseDataFilePath
        {
            get { return Path.Combine(ProductPath, LicenseDataFileName); }
        }

        /// <summary>
        /// Reads the licence details last stored by UpdateLicenseDataFile. Returns false when
        /// there is no such file or it cannot be read; the arguments are then left as they are.
        /// </summary>
        public static bool ReadLicenseDataFile(ref string serial, ref int type, ref DateTime expiry, ref int maxInstallations, ref int subType)
        {
            string path = LicenseDataFilePath;
            if (!File.Exists(path))
                return false;
            try
            {
                var json = SimpleJSON.JSONNode.Parse(JalriMex.EncryptionUtils.Decrypt(File.ReadAllText(path)));
                if (json == null || !json.IsObject)
                    return false;
                if (!DateTime.TryParse(json["expiry"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime storedExpiry))
                    return false;

                serial = json["serial"];
                type = json["type"].AsInt;
                expiry = storedExpiry;
                maxInstallations = json["maxInstallations"].AsInt;
                subType = json["subType"].AsInt;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot read the licence data file: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Asks the licence service for the licence details and stores them. After a passed
        /// licence check a file younger than refreshDays is kept as it is; after a failed one the
        /// details are always asked again. When the service gives no answer the file is left
        /// unchanged.
        /// </summary>
        public static void UpdateLicenseDataFile(bool licenseChecked, int refreshDays)
        {
            string path = LicenseDataFilePath;
            try
            {
                if (licenseChecked && File.Exists(path) && (DateTime.Now - File.GetLastWriteTime(path)).TotalDays < refreshDays)
                    return;

                var checker = new JalriMex.LicenseChecker(ProductPath, new List<string>(), I18n.Instance, Logger.Instance);
                string serial = "";
                int type = -1;
                DateTime expiry = DateTime.Now;
                int maxInstallations = 0;
                string feature = "";
                string publicKey = "";
                string error = checker.GetLicenseInfo(ref serial, ref type, ref expiry, ref maxInstallations, ref feature, ref publicKey);
                if (error != null)
                {
                    Logger.Warning("Licence details not updated: " + error);
                    return;
                }

                var json = new SimpleJSON.JSONObject();
                json["serial"] = serial;
                json["type"] = type;
                json["expiry"] = expiry.ToString("o", CultureInfo.InvariantCulture);
                json["maxInstallations"] = maxInstallations;
                // The service gives no sub type, so -1 ("none") is stored.
                json["subType"] = -1;
                json["feature"] = feature;
                json["checked"] = licenseChecked;
                File.WriteAllText(path, JalriMex.EncryptionUtils.Encrypt(json.ToString()));
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot update the licence data file: " + ex.Message);
            }
        }

        /// <summary>
        /// Hardware fingerprint of this machine, as the licence service knows it; empty when it
        /// cannot be read.
        /// </summary>
        public static string GetHardwareId()
        {
            try
            {
                return JalriMex.Fingerprint.Value();
            }
            catch (Exception ex)
            {
                Logger.Error("Cannot read the hardware id: " + ex.Message);
                return "";
            }
        }

        const string WatermarkSection = "IxdeToWatermark";
        const string WatermarkTextEntry = "text";
        const string WatermarkCountEntry = "count";

        /// <summary>
        /// Marks the document with a message that is shown when it is opened, for the given
        /// number of saves.
        /// </summary>
        public static void WatermarkFile(RhinoDoc doc, string message, int saves)
        {
            if (doc == null || string.IsNullOrEmpty(message) || saves <= 0)
                return;
            doc.Strings.SetString(WatermarkSection, WatermarkTextEntry, message);
            doc.Strings.SetString(WatermarkSection, WatermarkCountEntry, saves.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The document's watermark message, or an empty string when it has none left.
        /// </summary>
        public static string GetWatermark(RhinoDoc doc)
        {
            if (doc == null)
                return "";
            string text = doc.Strings.GetValue(WatermarkSection, WatermarkTextEntry);
            if (string.IsNullOrEmpty(text) || GetWatermarkCount(doc) <= 0)
                return "";
            return text;
        }

        /// <summary>
        /// Counts one save; the watermark goes away after the last one.
        /// </summary>
        public static void DecreaseWatermark(RhinoDoc doc)
        {
            if (doc == null || string.IsNullOrEmpty(doc.Strings.GetValue(WatermarkSection, WatermarkTextEntry)))
                return;
            int count = GetWatermarkCount(doc) - 1;
            if (count > 0)
            {
                doc.Strings.SetString(WatermarkSection, WatermarkCountEntry, count.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                doc.Strings.Delete(WatermarkSection, WatermarkTextEntry);
                doc.Strings.Delete(WatermarkSection, WatermarkCountEntry);
            }
        }

        static int GetWatermarkCount(RhinoDoc doc)
        {
            string value = doc.Strings.GetValue(WatermarkSection, WatermarkCountEntry);
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) ? count : 0;
        }

        #endregion Licence data and watermark

        #region Misc

        public static void Swap<T>(ref T first, ref T second)
        {
            T temp = first;
            first = second;
            second = temp;
        }

        public static bool ArrayContains(string[] array, string value)
        {
            return array != null && Array.IndexOf(array, value) >= 0;
        }

        const int ProgressiveLength = 3;

        /// <summary>
        /// Zero-padded three-digit string of the number: 7 gives "007".
        /// </summary>
        public static string GetProgressiveString(int progressive)
        {
            return Math.Max(0, progressive).ToString("D" + ProgressiveLength, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The number written by GetProgressiveString, -1 when the text is not one.
        /// </summary>
        public static int GetProgressiveFromString(string text)
        {
            if (string.IsNullOrEmpty(text) || text.Length < ProgressiveLength)
                return -1;
            foreach (char c in text)
            {
                if (c < '0' || c > '9')
                    return -1;
            }
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int value) ? value : -1;
        }

        #endregion Misc
    }
}
