/*
 * Pins pattern parts in a Rhino document, each with its own list of sizes, and draws their graded
 * curves, grade centres and red sample-size highlights in the viewports. It also supports a
 * stacked layout in which every size is shifted so that one picked feature lines up. One conduit
 * exists per document, kept in a static dictionary keyed by the document's runtime serial number;
 * Acquire creates it and closing the document disables and drops it. AddPart fills m_vizInfo, and
 * the drawing, bounding-box, snapping and stack-preparation methods all walk it the same way: each
 * pinned part's nodes, its generating lines when requested, and the virtual part's nodes that lie
 * outside parts. PrepareStacking builds snap points, StackAtPoint turns a pick into per-size stack
 * offsets stored on the grade processor, and EndStacking or Clear resets them.
 */
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;

namespace FenreRio
{
    /// <summary>
    /// DisplayConduit that pins something, used for perusing the graded lines.
    /// </summary>
    public class GradedLinePinningConduit : ZalmedexDisplayConduit
    {
        /// <summary>
        /// Set once by Init from the document id and used to look up pinned parts by name; lookups
        /// that are not a PatternPart are skipped by the callers.
        /// </summary>
        private PartManager m_manager;
        /// <summary>
        /// Looked up from the document on every access rather than stored, so it can be null; Clear
        /// checks for that before resetting offsets.
        /// </summary>
        private GradeProcessor m_processor => GradeProcessor.FromDoc(m_doc);

        /// <summary>
        /// Holds the last point given to StackAtPoint; Clear sets it back to the origin.
        /// </summary>
        private Point3d m_point;

        /// <summary>
        /// Maps a document's runtime serial number to its single conduit; created on the first
        /// Acquire call.
        /// </summary>
        private static Dictionary<uint, GradedLinePinningConduit> s_instances;

        /// <summary>
        /// Returns the document's existing conduit or builds a new one, which its constructor
        /// enables. The close handler is attached only when the dictionary is first created, so it
        /// is subscribed once no matter how many documents acquire a conduit.
        /// </summary>
        public static GradedLinePinningConduit Acquire(RhinoDoc doc)
        {
            if(s_instances == null)
            {
                s_instances = new Dictionary<uint, GradedLinePinningConduit>();
                RhinoDoc.CloseDocument += OnCloseDocument;
            }
            if(!s_instances.TryGetValue(doc.RuntimeSerialNumber, out var existing))
            {
                existing = new GradedLinePinningConduit(doc);
                s_instances[doc.RuntimeSerialNumber] = existing;
            }
            return existing;
        }

        /// <summary>
        /// Disables the closed document's conduit so it stops drawing, and removes it so a later
        /// Acquire does not return it.
        /// </summary>
        private static void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            uint docsn = e.Document.RuntimeSerialNumber;
            if (s_instances.TryGetValue(docsn, out var val))
            {
                val.Enabled = false;
                s_instances.Remove(docsn);
            }
        }

        /// <summary>
        /// Disables the instance related to doc and removes all pinned curves
        /// </summary>
        /// <param name="doc">GradedLinePinningConduit related to this doc will be reset</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void UnpinAll(RhinoDoc doc)
        {
            // The null check lets this run before any Acquire has happened; no instance is created
            // here. Clear also sets Enabled to false and resets the stack offsets.
            if(s_instances != null && s_instances.TryGetValue(doc.RuntimeSerialNumber, out var existing))
            {
                existing.Enabled = false;
                existing.Clear();
            }
        }

        /// <summary>
        /// Per pinned part: the sizes to draw and whether the part's generating lines are drawn,
        /// snapped and stacked along with its own nodes.
        /// </summary>
        class PartVizItem
        {
            public List<string> Sizes;
            public bool ShowGenerating;
        }

        /// <summary>
        /// Keyed by part name and kept sorted, so Keys[0] and Values[0], used by GetPinnedSizes and
        /// StackAtPoint, are the first name in sort order. The virtual part is pinned under its own
        /// Name.
        /// </summary>
        private SortedList<string, PartVizItem> m_vizInfo = new SortedList<string, PartVizItem>();

        /// <summary>
        /// Generating lines per part name, filled lazily by GetOrCacheGenerating and emptied only
        /// by Clear, so changes to a part's generating lines are not seen until then.
        /// </summary>
        private Dictionary<string, HashSet<PatternNode>> m_partGeneratingCache = new Dictionary<string, HashSet<PatternNode>>();

        /// <summary>
        /// All points that can be snapped to are in this list
        /// </summary>
        private List<StackPoint> m_stackSnapPoints = new List<StackPoint>();
        /// <summary>
        /// Same points as the m_stackSnapPoints list but for accelaration to find the clicked feature
        /// </summary>
        private RTree m_stackPointsAccel = new RTree();

        /// <summary>
        /// One stack snap point on a node curve. NormalLength is the fraction of curve length from
        /// the start, and Size is "" for a visible node or the part's first pinned size otherwise,
        /// so StackAtPoint rereads the same curve.
        /// </summary>
        private struct StackPoint
        {
            public Guid Id;
            public double NormalLength;
            public bool PolylineJoint;
            public string Size;
        }

        /// <summary>
        /// Object ids gathered by StoreVisibility and shown again by RestoreVisibility; Clear
        /// empties the set.
        /// </summary>
        private HashSet<Guid> m_oldVisibileObjects = new HashSet<Guid>();

        Color m_gradeColor = NodeSettings.GradingCenterColor;

        string m_upperName = I18n.Tr("GC_Upper");
        string m_soleName = I18n.Tr("GC_Sole");

        public bool ShowGradeCenters = true;

        /// <summary>
        /// When true, PreDrawObjects draws the sample-size curves of pinned parts and of
        /// virtual-part nodes in red.
        /// </summary>
        internal bool HighlightSampleSize { get; set; } = true;

        /// <summary>
        /// Pens cached by Rhino object id and built on first use from that object's linetype and
        /// colour; later changes to the object are not picked up until Clear empties the cache.
        /// </summary>
        Dictionary<Guid, DisplayPen> m_pens = new Dictionary<Guid, DisplayPen>();

        /// <summary>
        /// Private so instances come only from Acquire. Each instance subscribes to NewDocument
        /// without checking which document it belongs to, so opening any new document clears every
        /// existing conduit.
        /// </summary>
        private GradedLinePinningConduit(RhinoDoc doc) : base(doc)
        {
            Enabled = true;
            RhinoDoc.NewDocument += OnNewDocument;

            Init(doc);
        }

        private void OnNewDocument(object sender, DocumentEventArgs e)
        {
            Enabled = false;
            Clear();
        }

        /// <summary>
        /// True while at least one part is pinned; SnapInput does nothing otherwise.
        /// </summary>
        internal bool HasCurves => m_vizInfo.Count != 0;

        internal bool GradeLayoutStackUsed { get; set; }

        /// <summary>
        /// Returns the sizes of the first pinned part in key order only. Sizes pinned only on other
        /// parts are left out, and an empty set comes back when nothing is pinned.
        /// </summary>
        public HashSet<string> GetPinnedSizes()
        {
            HashSet<string> sizes = new HashSet<string>();
            if(m_vizInfo.Count != 0)
            {
                foreach(var size in m_vizInfo[m_vizInfo.Keys[0]].Sizes)
                {
                    sizes.Add(size);
                }
            }
            return sizes;
        }

        /// <summary>
        /// Turns the part-to-sizes map into size-to-parts. For example, A pinned at 40 and 41 and B
        /// at 41 gives 40→[A] and 41→[A, B]; a size listed twice for one part adds that part twice.
        /// </summary>
        public Dictionary<string, List<string>> GetSizesAndParts()
        {
            Dictionary<string, List<string>> sizesAndParts = new Dictionary<string, List<string>>();
            foreach (var kvp in m_vizInfo)
            {
                string part = kvp.Key;
                foreach (var size in kvp.Value.Sizes)
                {
                    if (!sizesAndParts.TryGetValue(size, out var partList))
                    {
                        partList = new List<string>();
                        sizesAndParts[size] = partList;
                    }
                    partList.Add(part);
                }
            }
            return sizesAndParts;
        }


        /// <summary>
        /// Organizes the pinned curves into a structured dictionary for export, categorized by size and part.
        /// </summary>
        /// <returns>A dictionary of dictionaries organized into sizes and parts.</returns>
        public Dictionary<string, Dictionary<string, List<Curve>>> GetPinnedCurvesPerSizeAndPart()
        {
            Dictionary<string, Dictionary<string, List<Curve>>> pinnedCurvesPerSize = new Dictionary<string, Dictionary<string, List<Curve>>>();
            foreach (var kvp in m_vizInfo)
            {
                string partName = kvp.Key;
                PatternPart part = m_manager.Get(kvp.Key) as PatternPart;
                foreach (var size in kvp.Value.Sizes)
                {
                    List<Curve> curves = null;
                    if (part != null)
                    {
                        curves = part.GetAllCurves(size, m_manager.ShowPrintBoxes);
                        UpdatePinnedCurvesPerSize(ref pinnedCurvesPerSize, curves, size, partName);
                    }
                }
            }

            VirtualPart vpart = VirtualPart.Acquire(m_doc);
            string vpartName = vpart.Name;
            if (m_vizInfo.ContainsKey(vpartName))
            {
                foreach (var size in m_vizInfo[vpartName].Sizes)
                {
                    List<Curve> curves = vpart.GetAllcurves(size, true);
                    UpdatePinnedCurvesPerSize(ref pinnedCurvesPerSize, curves, size, vpartName);
                }
            }

            return pinnedCurvesPerSize;
        }

        /// <summary>
        /// Lists with no curves are skipped, so no empty entries appear. The first list stored for
        /// a size and part is the caller's own list object, and later lists for the same pair are
        /// appended into it.
        /// </summary>
        private void UpdatePinnedCurvesPerSize(ref Dictionary<string, Dictionary<string, List<Curve>>> pinnedCurvesPerSize, List<Curve> curves, string size, string partName)
        {
            if (curves.Count != 0)
            {
                if (pinnedCurvesPerSize.ContainsKey(size))
                {
                    if (pinnedCurvesPerSize[size].ContainsKey(partName))
                    {
                        pinnedCurvesPerSize[size][partName].AddRange(curves);
                    }
                    else
                    {
                        pinnedCurvesPerSize[size].Add(partName, curves);
                    }
                }
                else
                {
                    Dictionary<string, List<Curve>> dict = new Dictionary<string, List<Curve>>();
                    dict.Add(partName, curves);
                    pinnedCurvesPerSize.Add(size, dict);
                }
            }
        }

        /// <summary>
        /// Unlike GetPinnedCurvesPerSizeAndPart, this maps the "" size to the sample size name and
        /// creates an entry for every pinned size, even one that ends up with no curves.
        /// CalculateBoundingBox uses it.
        /// </summary>
        public Dictionary<string, List<Curve>> GetPinnedCurvesPerSizes()
        {
            Dictionary<string, List<Curve>> pinnedCurves = new Dictionary<string, List<Curve>>();
            foreach (var kvp in m_vizInfo)
            {
                PatternPart part = m_manager.Get(kvp.Key) as PatternPart;
                foreach (var size in kvp.Value.Sizes)
                {
                    // For example, with sample size "M", a pinned size "" is stored and fetched
                    // under "M", merging with any explicit "M" entry.
                    string sizeAsKey = size == "" ? m_processor.Table.SampleSizeName : size;
                    if (!pinnedCurves.ContainsKey(sizeAsKey))
                    {
                        pinnedCurves.Add(sizeAsKey, new List<Curve>());
                    }
                    if (part != null)
                    {
                        var curves = part.GetAllCurves(sizeAsKey, m_manager.ShowPrintBoxes);
                        pinnedCurves[sizeAsKey].AddRange(curves);
                    }
                }
            }
            VirtualPart vpart = VirtualPart.Acquire(m_doc);
            if (m_vizInfo.ContainsKey(vpart.Name))
            {
                foreach (var size in m_vizInfo[vpart.Name].Sizes)
                {
                    string sizeAsKey = size == "" ? m_processor.Table.SampleSizeName : size;
                    if (!pinnedCurves.ContainsKey(sizeAsKey))
                    {
                        pinnedCurves.Add(sizeAsKey, new List<Curve>());
                    }
                    List<Curve> curves = vpart.GetAllcurves(sizeAsKey, true);
                    pinnedCurves[sizeAsKey].AddRange(curves);
                }
            }


            return pinnedCurves;
        }

        /// <summary>
        /// Gathers nodes per pinned entry: the virtual part's key gives its nodes outside parts,
        /// and any other name gives the part's own nodes. Nothing is de-duplicated across entries.
        /// </summary>
        public List<PatternNode> GetNodesWithPinning()
        {
            List<PatternNode> nodes = new List<PatternNode>();

            VirtualPart vpart = VirtualPart.Acquire(m_doc);
            foreach (var kvp in m_vizInfo)
            {
                if (kvp.Key == vpart.Name)
                {
                    nodes.AddRange(vpart.GetNodesNotInParts());
                }
                else
                {
                    PatternPart part = m_manager.Get(kvp.Key) as PatternPart;
                    if (part != null)
                    {
                        nodes.AddRange(part.Nodes);
                    }
                }
            }
            return nodes;
        }

        /// <summary>
        /// Runs before objects are drawn and overlays sample-size ("") curves in red at 3 scaled
        /// pixels, plus grade centres for each pinned size.
        /// </summary>
        protected override void PreDrawObjects(DrawEventArgs e)
        {
            if (IsValidDoc(e) == false)
                return;

            base.PreDrawObjects(e);

            if (HighlightSampleSize)
            {
                Color highlightColor = Color.Red;

                // Records nodes already drawn for parts so the virtual-part pass below does not
                // draw them a second time.
                HashSet<PatternNode> nodesHighlighted = new HashSet<PatternNode>();
                foreach (var kvp in m_vizInfo)
                {
                    string part = kvp.Key;
                    PartVizItem vizItem = kvp.Value;
                    PatternPart parttodisplay = m_manager.Get(part) as PatternPart;
                    if (parttodisplay != null)
                    {
                        if (vizItem.ShowGenerating)
                        {
                            foreach (var node in GetOrCacheGenerating(parttodisplay))
                            {
                                Curve crv = node.GetCachedCurve("");
                                e.Display.DrawCurve(crv, highlightColor, Utility.ScalePixels(3));
                                nodesHighlighted.Add(node);
                            }
                        }
                        foreach (var node in parttodisplay.Nodes)
                        {
                            Curve crv = node.GetCachedCurve("");
                            e.Display.DrawCurve(crv, highlightColor, Utility.ScalePixels(3));
                            nodesHighlighted.Add(node);
                        }

                        if (ShowGradeCenters)
                        {
                            foreach (var size in vizItem.Sizes)
                            {
                                DrawGradeCenter(e.Display, parttodisplay, size);
                            }
                        }
                    }
                }

                // Draws virtual-part nodes outside parts whether or not the virtual part is
                // pinned.
                var vpart2 = VirtualPart.Acquire(m_doc);
                foreach (var node in vpart2.GetNodesNotInParts())
                {
                    if (nodesHighlighted.Contains(node) == false)
                    {
                        Curve crv = node.GetCachedCurve("");
                        e.Display.DrawCurve(crv, highlightColor, Utility.ScalePixels(3));
                    }
                }

            }
        }

        /// <summary>
        /// Widens the viewport bounding box by every pinned curve across all sizes, so zooming to
        /// extents takes in the graded curves as well.
        /// </summary>
        protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
        {
            if (IsValidDoc(e) == false)
                return;

            base.CalculateBoundingBox(e);

            Dictionary<string, List<Curve>> curvesToDisplay = GetPinnedCurvesPerSizes();
            if (curvesToDisplay.Count == 0)
                return;

            BoundingBox bbox = new BoundingBox();

            foreach (var item in curvesToDisplay)
            {
                foreach (var crv in item.Value)
                {
                    bbox.Union(crv.GetBoundingBox(false));
                }
            }

            // Included only when the union is valid; with no pinned sizes the method has already
            // returned.
            if (bbox.IsValid)
                e.IncludeBoundingBox(bbox);
        }

        /// <summary>
        /// Draws every pinned node once per pinned size, using that node's own linetype and colour,
        /// then the grade centres and the virtual part's nodes. Nothing is drawn in dynamic display
        /// frames.
        /// </summary>
        protected override void PostDrawObjects(DrawEventArgs e)
        {
            if (IsValidDoc(e) == false)
                return;

            if (e.Display.IsDynamicDisplay)
            {
                return;
            }

            base.PostDrawObjects(e);

            foreach (var kvp in m_vizInfo)
            {
                string part = kvp.Key;
                PartVizItem vizItem = kvp.Value;
                PatternPart parttodisplay = m_manager.Get(part) as PatternPart;
                if (parttodisplay != null)
                {
                    if (vizItem.ShowGenerating)
                    {
                        foreach (var node in GetOrCacheGenerating(parttodisplay))
                        {
                            foreach (var size in vizItem.Sizes)
                            {
                                DrawNode(e.Display, node, size);
                            }
                        }
                    }
                    foreach (var node in parttodisplay.Nodes)
                    {
                        // Print-box nodes are hidden when the manager hides print boxes; this
                        // check covers part nodes only, not generating lines.
                        if (m_manager.ShowPrintBoxes == false && node is PrintBoxNode)
                            continue;
                        foreach (var size in vizItem.Sizes)
                        {
                            DrawNode(e.Display, node, size);
                        }
                    }

                    if (ShowGradeCenters)
                    {
                        foreach (var size in vizItem.Sizes)
                        {
                            DrawGradeCenter(e.Display, parttodisplay, size);
                        }
                    }
                }
            }

            var vpart = VirtualPart.Acquire(m_doc);
            // The virtual part's nodes outside parts are drawn only if the virtual part itself is
            // pinned, unlike the red highlight pass.
            if (m_vizInfo.ContainsKey(vpart.Name))
            {
                foreach (var node in vpart.GetNodesNotInParts())
                {
                    foreach (var size in m_vizInfo[vpart.Name].Sizes)
                    {
                        DrawNode(e.Display, node, size);
                    }
                }
            }
        }

        /// <summary>
        /// Grade-point nodes draw nothing. Multi-object nodes draw each of their cached curves for
        /// the size, and any other node draws a duplicate of its cached curve.
        /// </summary>
        private void DrawNode(DisplayPipeline display, PatternNode node, string size)
        {
            if (node is GradePointNode)
                return;

            DisplayPen pen = AcquirePen(node);

            if (node is MultiObjectNode)
            {
                foreach (var crv in (node as MultiObjectNode).GetMultiCachedCurve(size))
                {
                    display.DrawCurve(crv, pen);
                }
            }
            else
            {
                Curve crv = node.GetCachedCurve(size)?.DuplicateCurve();
                if (crv != null)
                    display.DrawCurve(crv, pen);
                else
                {
                    // A missing graded curve is reported on the command line and logged with the
                    // node's id, type, target size and the start of its sample curve.
                    RhinoApp.WriteLine(I18n.Tr("Failed to generate some graded object"));
                    Curve sampleCurve = node.GetCachedCurve("");
                    Logger.Error("[GRADING FAIL] ID: " + node.RhinoId.ToString() + " - NodeType: " + node.GetType()?.ToString() + " Target size: " + size + " SampleSize crv start: " + sampleCurve.PointAtStart.ToString());
                }
            }
        }

        /// <summary>
        /// Returns early for a size unknown to the size table. Ordinary centres, which are all
        /// except upper and sole, are drawn if visible or if any of their assigned curves is among
        /// this part's generating lines, its nodes or the virtual part's nodes. Upper and sole
        /// follow their own rules below.
        /// </summary>
        private void DrawGradeCenter(DisplayPipeline display, PatternPart part, string size)
        {
            SizeItem szItem = m_processor.Table.GetSizeItem(size);
            string onlySize = GradeProcessor.SplitSizeAndFitting(size).Item1;

            if (szItem == null)
                return;

            Color sizeColor = szItem.Color;

            var generatingLines = part.GetGeneratingLines(false);

            var centers = m_processor.Centers;

            var vpart = VirtualPart.Acquire(m_doc);
            foreach (var ct in centers)
            {
                string ctName = ct.Name;
                if (ctName == GradeCenter.UpperCenterName || ctName == GradeCenter.SoleCenterName)
                    continue;

                bool shouldShow = false;
                if (ct.IsVisible)
                {
                    shouldShow = true;
                }
                else
                {
                    List<BaseCurveNode> assigned = m_processor.GetAssignedCurve(ct.Name);
                    List<PatternNode> vpartNodes = vpart.Nodes;
                    foreach (var crv in assigned)
                    {
                        if (generatingLines.Contains(crv) || part.ContainsNode(crv.RhinoId) || vpartNodes.FindIndex(n => n.RhinoId == crv.RhinoId) != -1)
                        {
                            shouldShow = true;
                            break;
                        }
                    }
                }

                if (shouldShow)
                {
                    ActualDrawCenter(display, ct, sizeColor, size, onlySize);
                }
                
            }

            var upperCt = m_processor.UpperCenter;
            var soleCt = m_processor.SoleCenter;
            // The upper centre shows for upper parts, or for any part when there is no sole
            // centre; the sole centre shows only for non-upper parts. Both also need to be
            // visible.
            bool showUpper = ((part.IsUpper || soleCt == null) && upperCt.IsVisible);
            bool showSole = (!part.IsUpper && soleCt != null && soleCt.IsVisible);

            // With no stack offset for this size, labels keep their plain name, the grading colour
            // and the unshifted position. Otherwise, for example with upper at (0,0,0) and offset
            // (10,0,0), the label moves to (10,0,0), gains "_" plus the size without its fitting,
            // and uses the size colour.
            bool ignoreOffset = m_processor.GetStackOffset(size) == Vector3d.Zero;

            Vector3d offset = m_processor.GetStackOffset(size);

            if (showUpper)
            {
                Point3d upperTextPt = ignoreOffset ? upperCt.Position : upperCt.Position + offset;
                Color upperTextColor = ignoreOffset ? m_gradeColor : sizeColor;
                string upperText = ignoreOffset ? m_upperName : m_upperName + "_" + onlySize;

                GradeCenter.Draw(display, upperTextPt, upperText, upperTextColor);
            }
            if (showSole)
            {
                Point3d soleTextPt = ignoreOffset ? soleCt.Position : soleCt.Position + offset;
                Color soleTextColor = ignoreOffset ? m_gradeColor : sizeColor;
                string soleText = ignoreOffset ? m_soleName : m_soleName + "_" + onlySize;

                GradeCenter.Draw(display, soleTextPt, soleText, soleTextColor);
            }
        }

        /// <summary>
        /// Ordinary centres are drawn at their graded position for the size, shifted by the stack
        /// offset unless they are intersection centres. The label is the centre name plus "_" and
        /// the size.
        /// </summary>
        private void ActualDrawCenter(DisplayPipeline display, GradeCenter ct, Color sizeColor, string size, string onlySize)
        {
            Point3d pt = ct.GetGradedPosition(m_processor, size);

            if (!(ct is IntersectionGradeCenter))
                pt += m_processor.GetStackOffset(size);

            GradeCenter.Draw(display, pt, ct.Name + "_" + onlySize, sizeColor);
        }

        /// <summary>
        /// Computes a part's generating lines once, with argument true, and reuses them by part
        /// name until Clear.
        /// </summary>
        private HashSet<PatternNode> GetOrCacheGenerating(PatternPart part)
        {
            if (m_partGeneratingCache.ContainsKey(part.Name))
            {
                return m_partGeneratingCache[part.Name];
            }
            var val = part.GetGeneratingLines(true);
            m_partGeneratingCache.Add(part.Name, val);
            return val;
        }

        /// <summary>
        /// Binds the conduit to its document and resolves the part manager through the id that
        /// Utility derives from the document.
        /// </summary>
        private void Init(RhinoDoc doc)
        {
            uint docId = Utility.GetIdFromDoc(doc);
            m_doc = doc;
            m_manager = PartManager.AcquireFromDocId(docId);
        }

        /// <summary>
        /// Adds every currently visible object id to the stored set without clearing it first, so
        /// repeated calls accumulate ids until Clear.
        /// </summary>
        public void StoreVisibility(RhinoDoc doc)
        {
            ObjectTable objs = doc.Objects;
            var findByFilter = new ObjectEnumeratorSettings();
            findByFilter.VisibleFilter = true;
            RhinoObject[] visibleObjects = objs.FindByFilter(findByFilter);

            foreach (var o in visibleObjects)
            {
                m_oldVisibileObjects.Add(o.Id);
            }
        }

        /// <summary>
        /// Shows each stored object again and leaves the set intact, so it can be restored more
        /// than once.
        /// </summary>
        public void RestoreVisibility(RhinoDoc doc)
        {
            foreach (var o in m_oldVisibileObjects)
            {
                doc.Objects.Show(o, false);
            }
        }

        /// <summary>
        /// SortedList.Add throws if the part name is already pinned, so a part must be cleared
        /// before it can be re-added. The sizes list is stored as given, not copied.
        /// </summary>
        public void AddPart(string partname, List<string> sizes, bool showGenerating = false)
        {
            m_vizInfo.Add(partname, new PartVizItem { Sizes = sizes, ShowGenerating = showGenerating });
        }

        /// <summary>
        /// Resets all pinning state and disables drawing. The stack snap points and their tree are
        /// left for EndStacking or the next PrepareStacking to clear.
        /// </summary>
        public void Clear()
        {
            if(m_processor != null)
                m_processor.ResetStackOffset();
            m_point = new Point3d();
            m_vizInfo.Clear();
            m_partGeneratingCache.Clear();
            m_oldVisibileObjects.Clear();
            m_pens.Clear();
            Enabled = false;
        }

        /// <summary>
        /// The pen width is fixed at 1. The object is looked up through Utility.FindObject using
        /// the node's Rhino id, and its attributes are read directly.
        /// </summary>
        private DisplayPen AcquirePen(PatternNode node)
        {
            if(m_pens.TryGetValue(node.RhinoId, out var penFromCache))
            {
                return penFromCache;
            }
            var rhobj = Utility.FindObject(m_doc, node.RhinoId);
            var pen = DisplayPen.FromLinetype(m_doc.Linetypes[rhobj.Attributes.LinetypeIndex], rhobj.Attributes.ObjectColor, 1);
            m_pens[node.RhinoId] = pen;
            return pen;
        }

        /// <summary>
        /// Collects the base-curve nodes of every pinned part, from both its generating lines and
        /// its own nodes, together with the virtual part's nodes outside parts for any key that is
        /// not a PatternPart. The set ensures each node is evaluated only once, at the sample size
        /// "".
        /// </summary>
        public void ReevaluatePinnedCurves()
        {
            var vpart = VirtualPart.Acquire(m_doc);

            HashSet<BaseCurveNode> reevaluate = new HashSet<BaseCurveNode>();

            foreach(var kvp in m_vizInfo)
            {
                if(m_manager.Get(kvp.Key) is PatternPart part)
                {
                    foreach(var gencrv in part.GetGeneratingLines(false))
                    {
                        if(gencrv is BaseCurveNode basecrv)
                        {
                            reevaluate.Add(basecrv);
                        }
                    }
                    foreach(var node in part.Nodes)
                    {
                        if(node is BaseCurveNode basecrv)
                        {
                            reevaluate.Add(basecrv);
                        }
                    }
                }
                else
                {
                    foreach(var node in vpart.GetNodesNotInParts())
                    {
                        if (node is BaseCurveNode basecrv)
                        {
                            reevaluate.Add(basecrv);
                        }
                    }
                }
            }

            // A progress meter is shown only for more than 20 nodes and advances by one per
            // evaluated node.
            bool enableProgress = reevaluate.Count > 20;

            if (enableProgress)
            {
                StatusBar.ShowProgressMeter(0, reevaluate.Count, I18n.Tr("Updating connected entities"), true, true);
            }

            foreach(var basecrv in reevaluate)
            {
                basecrv.EvaluateNode("");
                if(enableProgress)
                    StatusBar.UpdateProgressMeter(1, false);
            }

            if (enableProgress)
            {
                StatusBar.HideProgressMeter();
            }

            // Only the first node is inspected: if it still belongs to a document, stacking ends
            // and the method returns; otherwise the loop stops without ending stacking.
            foreach(var basecrv in reevaluate)
            {
                if(basecrv.GetDoc() == null)
                {
                    break;
                }
                EndStacking();
                return;
            }
        }

        /// <summary>
        /// Adds construction points from every pinned curve, per pinned size, to the point getter,
        /// following the same part and virtual-part walk as drawing.
        /// </summary>
        public void SnapInput(GetPoint gp)
        {
            if (!HasCurves)
                return;

            foreach (var kvp in m_vizInfo)
            {
                string part = kvp.Key;
                PartVizItem vizItem = kvp.Value;
                PatternPart parttodisplay = m_manager.Get(part) as PatternPart;
                if (parttodisplay != null)
                {
                    if (vizItem.ShowGenerating)
                    {
                        foreach (var node in GetOrCacheGenerating(parttodisplay))
                        {
                            foreach (var size in vizItem.Sizes)
                            {
                                SnapNode(gp, node, size);
                            }
                        }
                    }
                    foreach (var node in parttodisplay.Nodes)
                    {
                        foreach (var size in vizItem.Sizes)
                        {
                            SnapNode(gp, node, size);
                        }
                    }
                }
            }

            var vpart = VirtualPart.Acquire(m_doc);
            if (m_vizInfo.ContainsKey(vpart.Name))
            {
                foreach (var node in vpart.GetNodesNotInParts())
                {
                    foreach (var size in m_vizInfo[vpart.Name].Sizes)
                    {
                        SnapNode(gp, node, size);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the Greville points of the curve's NURBS form. If no NURBS form is returned, only
        /// the start and end points are added.
        /// </summary>
        private void AddCurvePoints(GetPoint gp, Curve crv)
        {
            NurbsCurve asNurbs = crv.ToNurbsCurve();
            if (asNurbs == null)
            {
                gp.AddConstructionPoint(crv.PointAtStart);
                gp.AddConstructionPoint(crv.PointAtEnd);
                return;
            }
            foreach (var t in asNurbs.GrevilleParameters())
            {
                gp.AddConstructionPoint(asNurbs.PointAt(t));
            }
        }

        /// <summary>
        /// Multi-object nodes give no snap points. A curve that splits into segments is fed segment
        /// by segment so each joint gets its own points; when no segments come back, the whole
        /// curve is used.
        /// </summary>
        private void SnapNode(GetPoint gp, PatternNode node, string size)
        {
            if (node is MultiObjectNode)
                return;

            var crv = node.GetCachedCurve(size);
            if (crv != null)
            {
                Curve[] crvs = crv.DuplicateSegments();
                if (crvs.Length != 0)
                {
                    foreach(var c in crvs)
                    {
                        AddCurvePoints(gp, c);
                    }
                    return;
                }

                AddCurvePoints(gp, crv);
            }
        }

        /// <summary>
        /// Returns one point per size at the given fraction of that size's curve length; for
        /// example, 0.5 gives each graded curve's length midpoint. Points follow the set's
        /// iteration order.
        /// </summary>
        internal Point3d[] GetPointsOnGrade(PatternNode node, double fractionLength, HashSet<string> sizes)
        {
            List<Point3d> pts = new List<Point3d>();
            foreach(var size in sizes)
            {
                Curve crv = node.GetCachedCurve(size);
                pts.Add(crv.PointAtNormalizedLength(fractionLength));
            }
            return pts.ToArray();
        }

        /// <summary>
        /// Rebuilds the stack snap data from scratch. In the tree, a non-negative id is an index
        /// into m_stackSnapPoints and a negative id encodes a grade centre; the returned list holds
        /// the same points for the caller to use.
        /// </summary>
        internal List<Point3d> PrepareStacking()
        {
            m_stackSnapPoints.Clear();
            m_stackPointsAccel.Clear();
            List<Point3d> snapPointList = new List<Point3d>();

            // Uses the sample curve, but an invisible node takes its curve at the part's first
            // pinned size instead, so a part pinned with no sizes would fail here. Curves without
            // a NURBS form give no points.
            Action<PatternNode, PartVizItem> AddSnapPointsOfNode = (PatternNode node, PartVizItem vizinfo) =>
            {
                Curve crv = node.GetCachedCurve("");
                string size = "";
                if (!node.IsVisible)
                {
                    size = vizinfo.Sizes[0];
                    crv = node.GetCachedCurve(size);
                }
                NurbsCurve nc = crv.ToNurbsCurve();
                if (nc == null)
                {
                    return;
                }
                PolyCurve polyCrv = crv as PolyCurve;
                PolylineCurve polylineCrv = crv as PolylineCurve;

                double[] parameters = nc.GrevilleParameters();
                Interval domain = nc.Domain;
                double len = nc.GetLength();
                foreach (double t in parameters)
                {
                    // Taken before Add, so the tree id equals this point's position in
                    // m_stackSnapPoints.
                    int index = m_stackSnapPoints.Count;
                    Point3d ptOnCrv = nc.PointAt(t);
                    bool jointOnPolyCurve = false;
                    // For a polycurve, the point counts as a joint when t lies within 0.01 of the
                    // start or end of the segment containing it.
                    if (polyCrv != null)
                    {
                        int segmentIndex = polyCrv.SegmentIndex(t);
                        Interval segmentInterval = polyCrv.SegmentDomain(segmentIndex);

                        jointOnPolyCurve = RhinoMath.EpsilonEquals(segmentInterval.T0, t, 0.01) || RhinoMath.EpsilonEquals(segmentInterval.T1, t, 0.01);
                    }

                    // For a polyline, the point counts as a joint when it lies within 0.01 of any
                    // vertex.
                    if (polylineCrv != null)
                    {
                        for (int i = 0; i < polylineCrv.PointCount; i++)
                        {
                            if (ptOnCrv.EpsilonEquals(polylineCrv.Point(i), 0.01))
                            {
                                jointOnPolyCurve = true;
                                break;
                            }
                        }
                    }

                    // Moves only the domain end to t, so the length is measured from the curve
                    // start. For example, a total length of 10 with 2.5 up to t stores
                    // NormalLength 0.25.
                    domain.T1 = t;
                    double curvelength = nc.GetLength(domain);
                    StackPoint stackPt = new StackPoint { Id = node.RhinoId, NormalLength = curvelength / len, PolylineJoint = jointOnPolyCurve, Size = size};
                    m_stackSnapPoints.Add(stackPt);
                    m_stackPointsAccel.Insert(ptOnCrv, index);
                    snapPointList.Add(ptOnCrv);
                }
            };
            foreach (var kvp in m_vizInfo)
            {
                string part = kvp.Key;
                PartVizItem vizItem = kvp.Value;
                PatternPart parttodisplay = m_manager.Get(part) as PatternPart;
                if (parttodisplay != null)
                {
                    if (vizItem.ShowGenerating)
                    {
                        foreach (var node in GetOrCacheGenerating(parttodisplay))
                        {
                            AddSnapPointsOfNode(node, vizItem);
                        }
                    }
                    foreach (var node in parttodisplay.Nodes)
                    {
                        AddSnapPointsOfNode(node, vizItem);
                    }
                }
            }
            var vpart = VirtualPart.Acquire(m_doc);
            foreach (var node in vpart.GetNodesNotInParts())
            {
                // Virtual-part nodes are added only when the virtual part is pinned.
                if (m_vizInfo.ContainsKey(vpart.Name))
                {
                    AddSnapPointsOfNode(node, m_vizInfo[vpart.Name]);
                }
            }

            // Ordinary centres whose assigned curves are visible are added with tree id -1 - i, so
            // centre 0 becomes -1 and centre 3 becomes -4; StackAtPoint reverses this as -(id +
            // 1).
            List<GradeCenter> centers = m_processor.Centers;
            for (int i = 0; i < centers.Count; i++)
            {
                var ct = centers[i];
                string ctName = ct.Name;
                if (ctName == GradeCenter.UpperCenterName || ctName == GradeCenter.SoleCenterName)
                    continue;

                if (m_processor.HasAssignedCurvesVisible(ctName))
                {
                    Point3d pt = ct.Position;
                    m_stackPointsAccel.Insert(pt, -1 - i);
                    snapPointList.Add(pt);
                }
            }

            return snapPointList;
        }

        /// <summary>
        /// For a polyline, returns the vertex nearest the point at the given length fraction. For a
        /// polycurve, returns the nearer end of the segment containing that point; for example, in
        /// segment [2,3] with t = 2.3 this is the point at 2. Any other curve, or a fraction that
        /// cannot be converted, gives the plain point at that fraction.
        /// </summary>
        private static Point3d GetClosestJoint(Curve crv, double normalLength)
        {
            if (crv.NormalizedLengthParameter(normalLength, out var t))
            {
                PolylineCurve polylineCrv = crv as PolylineCurve;
                if (polylineCrv != null)
                {
                    var samplePt = polylineCrv.PointAt(t);
                    var closestVertex = samplePt;
                    double minDist = double.MaxValue;
                    for (int i = 0; i < polylineCrv.PointCount; i++)
                    {
                        var vertex = polylineCrv.Point(i);
                        double dist = vertex.DistanceTo(samplePt);
                        if (dist < minDist)
                        {
                            closestVertex = vertex;
                            minDist = dist;
                        }
                    }
                    return closestVertex;
                }

                var polyCurve = crv as PolyCurve;
                if (polyCurve != null)
                {
                    var upperIndex = polyCurve.SegmentIndex(t);
                    var upperJointDomain = polyCurve.SegmentDomain(upperIndex);
                    var upperDist = Math.Abs(upperJointDomain.T0 - t);
                    var lowDist = Math.Abs(upperJointDomain.T1 - t);
                    //Return the closest vertex to the intersection
                    if(upperDist < lowDist)
                    {
                        return polyCurve.PointAt(upperJointDomain.T0);
                    }
                    else
                    {
                        return polyCurve.PointAt(upperJointDomain.T1);
                    }
                }
            }
            return crv.PointAtNormalizedLength(normalLength);
        }

        /// <summary>
        /// Maps a stored snap fraction onto the node's curve for a size, snapping to the nearest
        /// joint when the snap point was a joint, so corners stay aligned across sizes.
        /// </summary>
        internal static Point3d GetGradedStackPoint(PatternNode node, string size, bool polycrvJoint, double normalLength)
        {
            Curve crv = node.GetCachedCurve(size);
            if (!polycrvJoint)
            {
                return crv.PointAtNormalizedLength(normalLength);
            }
            else
            {
                return GetClosestJoint(crv, normalLength);
            }
        }

        /// <summary>
        /// Chainnodes "ignore" the "ExtendBeginning" and "ExtendEnd" properties of some of it's ancestors.
        /// To find the correct point, the ancestors that decided where the endpoint of this ChainNode is determined and the
        /// intersection of these is calculated.
        /// </summary>
        /// <param name="chainNode">The node selected to be stacked with</param>
        /// <param name="size">Stack size where to take the point from</param>
        /// <param name="stackSize">Reference size</param>
        /// <param name="samplePoint">The point that was picked</param>
        /// <returns>Corresponding stacking location in @size</returns>
        internal static Point3d GetGradedStackPointFromAncestors(ChainCurveNode chainNode, string size, string stackSize, Point3d samplePoint)
        {
            PatternNode intersectionOrigin = null;

            //Firstly, find the ancestors that the picked point lies on

            var ancestors = chainNode.GatherAncestors();

            // Keeps at most the first two ancestors, in GatherAncestors order, whose
            // reference-size curve passes within 0.01 of the picked point.
            List<PatternNode> ancestorsClosestAncestorsToPt = new List<PatternNode>();
            foreach(var ancestor in ancestors)
            {
                if(ancestor.GetCachedCurve(stackSize).ClosestPoint(samplePoint, out var _, 0.01))
                {
                    ancestorsClosestAncestorsToPt.Add(ancestor);
                }
                if (ancestorsClosestAncestorsToPt.Count == 2)
                    break;
            }


            // Check the 'MarginNode' ancestors that are in the two closest and found where to stack exactly.
            if(ancestorsClosestAncestorsToPt.Count == 2)
            {
                // Each margin node in the pair is asked for its graded intersection with the other
                // node. An unset result moves on to the next one, and then to the single-ancestor
                // fallback.
                for (int i = 0; i < ancestorsClosestAncestorsToPt.Count; i++)
                {
                    if (ancestorsClosestAncestorsToPt[i] is MarginNode m)
                    {
                        Point3d gradedIntersection = m.GetGradedIntersection(i == 0 ? ancestorsClosestAncestorsToPt[1] : ancestorsClosestAncestorsToPt[0], size);
                        if (gradedIntersection != Point3d.Unset)
                            return gradedIntersection;
                    }
                }
            }
            //But if one of the two was not a 'MarginNode' then continue with the below.

            if (ancestorsClosestAncestorsToPt.Count == 0)
            {
                // With no ancestor under the pick, the origin is returned, which leaves that size
                // offset by the full distance from the origin.
                Logger.Error("Picked point not found on chain node's ancestors.");
                //Failed to calculate for some reason.
                return Point3d.Origin;
            }

            // Fallback: finds the parameter closest to the pick on the first ancestor's
            // reference-size curve and evaluates the same parameter on its curve for the target
            // size.
            intersectionOrigin = ancestorsClosestAncestorsToPt[0];

            var intersectionoriginCrv = intersectionOrigin.GetCachedCurve(stackSize);

            var gradedSampleCrv = intersectionOrigin.GetCachedCurve(size);

            intersectionoriginCrv.ClosestPoint(samplePoint, out var t);

            return gradedSampleCrv.PointAt(t);
        }

        /// <summary>
        /// Put curves in the stacked layout as they would be graded with the offset being applied to the point on the curve wherein self was picked.
        /// Based on snap point information acquired with <see cref="PrepareStacking"/>, make the offset for all curves that should be stacked.
        /// 
        /// After calling this, repaint the viewport
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="point"></param>
        internal void StackAtPoint(RhinoDoc doc, Point3d point)
        {
            m_point = point;
            int index = -1;
            bool hit = false;
            // The search callback overwrites index on every hit, so when several snap points lie
            // within 0.01 of the pick the last one reported by the tree wins; hit stays false when
            // nothing is hit.
            m_stackPointsAccel.Search(new Sphere(point, 0.01), (s, e) =>
            {
                index = e.Id;
                hit = true;
            });

            var centers = m_processor.Centers;

            // Decodes a centre id: -1 gives centre 0. A curve index such as 5 gives -6, which
            // passes the range check and is not used as a centre.
            int centerIndex = -(index + 1);

            // A pick that hits nothing is ignored; index -1 alone is centre 0.
            if (!hit || index >= m_stackSnapPoints.Count || centerIndex >= centers.Count)
            {
                return;
            }

            // The sizes to offset come from the first pinned part in key order only.
            if (m_vizInfo.Values?.Count == 0)
                return;

            var sizesToLayout = m_vizInfo.Values[0].Sizes;

            // Offsets are cleared before setting new ones, so sizes not in this list end up with
            // no offset.
            m_processor.ResetStackOffset();

            // A centre pick sets each size's offset to sample position minus graded position, so
            // every graded centre lands on the sample one. For example, a centre at (0,0,0) graded
            // to (2,1,0) gives (-2,-1,0).
            if (index < 0)
            {
                var center = centers[centerIndex];
                foreach (var size in sizesToLayout)
                {
                    m_processor.SetStackOffset(size, center.Position - center.GetGradedPosition(m_processor, size));
                }
            }
            else
            {
                Guid crvId = m_stackSnapPoints[index].Id;
                var nodetoLayout = NodeRegistry.Get(doc, crvId);

                string referenceSz = m_stackSnapPoints[index].Size;
                Curve referenceCrv = nodetoLayout.GetCachedCurve(referenceSz);

                double normalLength = m_stackSnapPoints[index].NormalLength;
                bool polylineJoint = m_stackSnapPoints[index].PolylineJoint;

                // The reference point is recomputed from the stored fraction on the snap point's
                // own size curve, not taken from the raw pick.
                Point3d surfaceSamplePoint = referenceCrv.PointAtNormalizedLength(normalLength);

                foreach (var size in sizesToLayout)
                {
                    ChainCurveNode chainNode = nodetoLayout as ChainCurveNode;
                    Point3d gradedPointAtSamplePoint = Point3d.Origin;
                    if(chainNode != null)
                    {
                        // Chain nodes locate the matching point through their ancestors using the
                        // raw picked point, while other nodes use the stored fraction and joint
                        // flag.
                        gradedPointAtSamplePoint = GetGradedStackPointFromAncestors(chainNode, size, referenceSz, point);
                    }
                    else
                    {
                        gradedPointAtSamplePoint = GetGradedStackPoint(nodetoLayout, size, polylineJoint, normalLength);
                    }

                    // The offset moves each size's matching point onto the reference point, so all
                    // sizes coincide at the picked feature.
                    var graddedSampleOffset = surfaceSamplePoint - gradedPointAtSamplePoint;
                    
                    m_processor.SetStackOffset(size, graddedSampleOffset);
                }
            }
        }
        /// <summary>
        /// Put the curves into stacking layout
        /// </summary>
        /// <param name="doc"></param>
        internal void LayoutWithOffset(RhinoDoc doc, Vector3d offset)
        {
            // Gives each size a multiple of offset by its rank from the sample size, which stays
            // unshifted. With sizes 38, 39, 40, 41 and sample 40, the first loop leaves idx at -2,
            // so the multiples become -2, -1, (none), 1.
            var sizes = GetPinnedSizes();

            if (sizes.Count == 0)
                return;

            m_processor.ResetStackOffset();
            int idx = 0;
            bool passedSampleSize = true;
            foreach (var sz in sizes)
            {
                if (m_processor.Table.SampleSizeName == sz)
                    break;
                // If the first size after the sample in comparison order is reached, the sample is
                // not pinned. The second loop then skips one slot there, so with 38, 39, 41 and
                // sample 40 the multiples are -2, -1, 1.
                if(m_processor.Table.SampleSizeName.CompareTo(sz) < 0)
                {
                    passedSampleSize = false;
                    break;
                }
                idx--;
            }
            // The steps are consecutive only when the set yields sizes in ascending comparison
            // order.
            foreach (var sz in sizes)
            {
                if (!passedSampleSize && m_processor.Table.SampleSizeName.CompareTo(sz) < 0)
                {
                    idx++;
                    passedSampleSize = true;
                }
                if (m_processor.Table.SampleSizeName != sz)
                {
                    m_processor.SetStackOffset(sz, offset * idx);
                }
                idx++;
            }
        }

        /// <summary>
        /// Clears the offsets and the snap data, so PrepareStacking must run again before the next
        /// StackAtPoint.
        /// </summary>
        internal void EndStacking()
        {
            m_processor.ResetStackOffset();
            m_stackPointsAccel.Clear();
            m_stackSnapPoints.Clear();
        }
    }
}
