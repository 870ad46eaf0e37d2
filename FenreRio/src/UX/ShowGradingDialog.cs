/*
 * Shows graded versions of the pattern in Rhino viewports: the user ticks sizes (optionally
 * combined with a fitting) and parts, and a display conduit draws the matching graded base curves,
 * generating lines, part curves and grading centers. Checkbox and combo events in the dialog call
 * SetSizeVisibility or SetPartVisibility on the conduit. The conduit evaluates a size or part the
 * first time it is shown and caches ColoredCurve lists keyed by size key and part name;
 * PostDrawObjects draws only entries whose flags are true. A size key is either the plain size
 * name or the size name plus "$&$" plus the fitting, and the dialog and conduit build keys the
 * same way. Pin passes the ticked parts and size keys to GradedLinePinningConduit and closes; the
 * measure button runs a point-picking loop that snaps to points taken from the conduit's visible
 * curves.
 */
using System.Collections.Generic;
using System.Drawing;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using IxdeTo.Grade;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;
using RhGeo = Rhino.Geometry;
using System;
using System.Linq;

using Rhino.Input;
using Rhino.DocObjects;
using Rhino.Input.Custom;
using RhInput = Rhino.Input;
using t = IxdeTo.I18n;
using Color = System.Drawing.Color;
using Size = Eto.Drawing.Size;

namespace FenreRio.UX
{
    /// <summary>
    /// Dialog that drives a GradingConduit supplied by the caller. It keeps no curve cache of its
    /// own and only turns control events into conduit calls or pinning requests.
    /// </summary>
    class ShowGradingDialog : PatternNodeEtoDialog
    {

        /// <summary>
        /// Holds per-size and per-part visibility flags plus cached evaluated curves, draws
        /// whatever is flagged visible, and supplies snap points for measuring. Disposing it
        /// switches drawing off.
        /// </summary>
        internal class GradingConduit : ZalmedexDisplayConduit, IDisposable
        {
            /// <summary>
            /// Numeric document id from Utility.GetIdFromDoc, used for PartManager and NodeRegistry
            /// lookups that take an id rather than the document.
            /// </summary>
            private uint m_docid;
            private GradeProcessor m_processor;
            /// <summary>
            /// The two flags are set by the dialog's "Show base curves" and "Show generating lines"
            /// checkboxes, and PostDrawObjects and GetSnapPoints both read them.
            /// </summary>
            private bool m_viewBaseLines = true;
            private bool m_viewGeneratingLine = true;
            //A map linking every size to a boolean that indicates if its contents are visible
            private Dictionary<string, bool> m_viewSize = new Dictionary<string, bool>();
            //A map linking every part to a boolean that indicates if its contents are visible
            private Dictionary<string, bool> m_viewPart = new Dictionary<string, bool>();

            //A map linking every size to itc generated curves
            private Dictionary<string, List<ColoredCurve>> m_gradedCurves = new Dictionary<string, List<ColoredCurve>>();
            //A map linking every size to its determined grading centers
            private Dictionary<string, List<GradeCenter>> m_gradedCenters = new Dictionary<string, List<GradeCenter>>();
            //Stores a map associating every reevaluated part to the corresponding sizes and their generated curves
            private Dictionary<string, Dictionary<string, List<ColoredCurve>>> m_partToSize = new Dictionary<string, Dictionary<string, List<ColoredCurve>>>();

            //Stores a map associating every reevaluated part generating lines to the corresponding sizes and their generated curves
            private Dictionary<string, Dictionary<string, List<ColoredCurve>>> m_partToGenLine = new Dictionary<string, Dictionary<string, List<ColoredCurve>>>();

            //A set containing the RhinoId of every pattern nodes that is currently visible
            private HashSet<Guid> m_visibleNodes = new HashSet<Guid>();

            //A set containing the name of every pattern nodes that is currently visible
            private HashSet<string> m_visibleParts = new HashSet<string>();

            //A set containing the RhinoId of every pattern nodes that already has been evaluated
            private HashSet<Guid> m_alreadyEvaluated = new HashSet<Guid>();

            /// <summary>
            /// Counts size keys that currently have centers, not individual centers: two visible
            /// sizes with three centers each give 2. The dialog only tests it against zero.
            /// </summary>
            public int VisibleGradeCentersCount { get { return m_gradedCenters.Count; } }
            /// <summary>
            /// Toggled by the dialog's grade-center and hide buttons and copied into the pinning
            /// conduit when curves are pinned.
            /// </summary>
            public bool ShowGradeCenters = true;
            /// <summary>
            /// Recomputed at the end of every FillGradedCenters call from the IsUpper flag of each
            /// visible pattern part.
            /// </summary>
            private bool m_drawUpperCenter = false;
            private bool m_drawSoleCenter = false;
            /// <summary>
            /// Replaced, not merged, each time SetSizeVisibility evaluates a size key for the first
            /// time, so it holds the extents of the most recently evaluated size.
            /// </summary>
            private BoundingBox m_boundingBox; //we need to compute it in order to have graded curves visible in "zoom extents"
            /// <summary>
            /// The upper and sole centers are drawn in this fixed color with these translated
            /// labels, while the other centers use their size's color.
            /// </summary>
            private Color m_centerColor = IxdeTo.NodeSettings.GradingCenterColor;
            private string m_upperName = IxdeTo.I18n.Tr("GC_Upper");
            private string m_soleName = IxdeTo.I18n.Tr("GC_Sole");

            /// <summary>
            /// Builds the visibility maps from the grading table and the document's current state,
            /// snapshots which Rhino objects are visible, and starts drawing at once.
            /// </summary>
            public GradingConduit(GradeProcessor proc, Rhino.RhinoDoc doc) : base(doc)
            {
                uint id = IxdeTo.Utility.GetIdFromDoc(doc);
                m_docid = id;
                m_processor = proc;
                // When the document has no PartManager, the part maps stay empty and only base
                // curves and centers can be shown.
                var manager = PartManager.ExistsForDoc(id) ? PartManager.AcquireFromDocId(id) : null;

                //init visibility
                foreach (var size in proc.Table.Sizes)
                {
                    // Every size gets a plain key plus one key per fitting, all hidden at first;
                    // with sizes "38", "39" and fitting "W" the keys are "38", "38$&$W", "39" and
                    // "39$&$W". The drawing code looks up m_viewSize with keys taken from the
                    // other maps, so every cached key must exist here. Dictionary.Add throws on a
                    // repeated key, so size names must be unique.
                    m_viewSize.Add(size.Name, false);
                    foreach(var fitting in proc.Table.Fittings.Keys)
                    {
                        m_viewSize.Add(size.Name + "$&$" + fitting, false);
                    }
                }

                //Init visibility for main curve
                ObjectEnumeratorSettings objEnumSet = new ObjectEnumeratorSettings();
                // Hidden objects are included so that every registered base node gets
                // CheckAndRepairRule. Only objects visible now go into m_visibleNodes, and that
                // snapshot later filters base nodes and decides what HideObjects and
                // ShowOldObjects touch.
                objEnumSet.HiddenObjects = true;
                foreach (var rhobj in doc.Objects.FindByFilter(objEnumSet))
                {
                    if (rhobj.Visible)
                    {
                        m_visibleNodes.Add(rhobj.Id);
                    }
                    // Each base curve node has its rule checked against the processor before any
                    // size is evaluated with it.
                    if (NodeRegistry.Get(doc, rhobj.Id) is BaseCurveNode nd) nd.CheckAndRepairRule(proc);
                }

                if (manager != null)
                {
                    //init visibility for part
                    foreach (var part in manager)
                    {
                        // AutoPart instances are left out here and in every other place that walks
                        // the parts.
                        if (part is AutoPart) continue;
                        if (part.IsVisible)
                        {
                            m_visibleParts.Add(part.Name);
                        }
                        // m_partToSize is still empty during construction, so every non-auto part
                        // gets a flag equal to its current visibility.
                        if (!m_partToSize.ContainsKey(part.Name))
                        {
                            m_viewPart[part.Name] = part.IsVisible;
                        }
                    }

                    //Init default visibility for extra objects
                    VirtualPart vpart = VirtualPart.Acquire(doc);
                    // The extra objects that belong to no part are registered under the virtual
                    // part's name and start out shown.
                    m_viewPart[vpart.Name] = true;
                }

                // Setting Enabled registers the conduit, so it draws from the next redraw onward.
                Enabled = true;
            }

            //Gen mapping for part
            private List<ColoredCurve> GenMappingForPart(PartLike part, string targetSize, ref BoundingBox bbox)
            {
                // Collects the cached curves of one part for one size key, each with its node's
                // color, and grows the caller's bounding box through the ref parameter so that
                // several parts add to one box.
                List<ColoredCurve> res = new List<ColoredCurve>();
                // For a part that was visible at construction, only nodes whose Rhino objects were
                // visible then are kept; for any other part every node is used.
                bool hasSpecifiedObjects = m_visibleParts.Contains(part.Name);
                PartManager manager = PartManager.AcquireFromDoc(m_doc);
                foreach (var nd in part.Nodes)
                {
                    if (hasSpecifiedObjects && !m_visibleNodes.Contains(nd.RhinoId)) continue;
                    // Print boxes follow the part manager's ShowPrintBoxes setting, and grade
                    // points are never drawn as curves.
                    if (nd is PrintBoxNode && !manager.ShowPrintBoxes) continue;
                    if (nd is GradePointNode) continue;

                    // A multi-object node can produce several curves per size, and all of them are
                    // added with the node's color.
                    if (nd is MultiObjectNode multiNd)
                    {
                        foreach (var crv in multiNd.GetMultiCachedCurve(targetSize))
                        {
                            //save to graphics and exclude graph nodes
                            res.Add(new ColoredCurve() { Crv = crv, Clr = ColoredCurve.Get(m_doc, nd.RhinoId) });
                            bbox.Union(crv.GetBoundingBox(false));
                        }
                        continue;
                    }

                    // A null cached curve means the node has no result for this size key, so it
                    // adds nothing.
                    var evaluatedCrv = nd.GetCachedCurve(targetSize);
                    if (evaluatedCrv != null)
                    {
                        //save to graphics and exclude graph nodes
                        res.Add(new ColoredCurve() { Crv = evaluatedCrv, Clr = ColoredCurve.Get(m_doc, nd.RhinoId) });
                        bbox.Union(evaluatedCrv.GetBoundingBox(false));
                    }
                }
                return res;
            }


            //Generating lines
            private List<ColoredCurve> GenGeneratingForPart(PatternPart part, string targetSize, ref BoundingBox bbox)
            {
                // Same scheme as GenMappingForPart but over the part's generating lines, skipping
                // invalid ones and without the visibility snapshot filter.
                List<ColoredCurve> res = new List<ColoredCurve>();
                foreach (var nd in part.GetGeneratingLines())
                {
                    if (!nd.IsValid) continue;

                    var evaluatedCrv = nd.GetCachedCurve(targetSize);
                    if (evaluatedCrv != null)
                    {
                        //save to graphics and exclude graph nodes
                        res.Add(new ColoredCurve() { Crv = evaluatedCrv, Clr = ColoredCurve.Get(m_doc, nd.RhinoId) });
                        bbox.Union(evaluatedCrv.GetBoundingBox(false));
                    }
                }
                return res;
            }


            //Gen mapping for virtual part
            private List<ColoredCurve> GenMappingForVirtualPart(string targetSize, ref BoundingBox bbox)
            {
                // Works like GenMappingForPart, applied to the nodes that belong to no part and
                // without the visibility-snapshot or print-box filters.
                List<ColoredCurve> genCrv = new List<ColoredCurve>();
                VirtualPart vpart = VirtualPart.Acquire(m_doc);
                foreach (var rhObj in vpart.GetNodesNotInParts())
                {
                    if (rhObj is GradePointNode) continue;

                    if (rhObj is MultiObjectNode multiNd)
                    {
                        foreach (var crv in multiNd.GetMultiCachedCurve(targetSize))
                        {
                            genCrv.Add(new ColoredCurve() { Crv = crv, Clr = ColoredCurve.Get(m_doc, rhObj.RhinoId) });
                            bbox.Union(crv.GetBoundingBox(false));
                        }
                        continue;
                    }

                    var evaluatedCrv = rhObj.GetCachedCurve(targetSize);
                    if (evaluatedCrv != null)
                    {
                        genCrv.Add(new ColoredCurve() { Crv = evaluatedCrv, Clr = ColoredCurve.Get(m_doc, rhObj.RhinoId) });
                        bbox.Union(evaluatedCrv.GetBoundingBox(false));
                    }
                }
                return genCrv;
            }


            //Generating lines
            private List<ColoredCurve> GenGeneratingForVirtualPart(string targetSize, ref BoundingBox bbox)
            {
                // Walks the same nodes-not-in-parts list as GenMappingForVirtualPart, taking one
                // cached curve per node with no grade-point or multi-object handling.
                var vPart = VirtualPart.Acquire(m_doc);

                List<ColoredCurve> genCrv = new List<ColoredCurve>();
                foreach (var rhObj in vPart.GetNodesNotInParts())
                {
                    var evaluatedCrv = rhObj.GetCachedCurve(targetSize);
                    if (evaluatedCrv != null)
                    {
                        genCrv.Add(new ColoredCurve() { Crv = evaluatedCrv, Clr = ColoredCurve.Get(m_doc, rhObj.RhinoId) });
                        bbox.Union(evaluatedCrv.GetBoundingBox(false));
                    }
                }

                return genCrv;
            }


            //Set accordingly the dictionnaries for display.
            //If not alredy done, reevaluate by reverse topological order and save result to graphics
            public void SetSizeVisibility(string sizeName, bool visibility)
            {
                // Looked up on every call because the part manager may or may not exist for the
                // document.
                var manager = PartManager.ExistsForDoc(m_docid) ? PartManager.AcquireFromDocId(m_docid) : null;

                // Keys that were never registered are ignored, but the views are still redrawn.
                if (m_viewSize.ContainsKey(sizeName))
                {
                    // Evaluation happens only the first time a size key is shown; later calls only
                    // change its flag and rebuild the centers, so hiding a size keeps its curves
                    // cached.
                    if (!m_gradedCurves.ContainsKey(sizeName)) //not already cached
                    {
                        //reevaluate using all basenodes
                        var basenodes = new List<BaseCurveNode>();
                        // Only base nodes whose objects were visible when the conduit was created
                        // take part in the evaluation.
                        foreach (var baseNd in NodeRegistry.GetAllActive<BaseCurveNode>(m_docid))
                        {
                            if (m_visibleNodes.Contains(baseNd.RhinoId))
                            {
                                basenodes.Add(baseNd as BaseCurveNode);
                            }
                        }
                        HashSet<Guid> unused = new HashSet<Guid>(); //unused, because we reevaluate everything
                        // Recomputes the chosen base nodes for this size key, and their cached
                        // curves are read back right after.
                        NodeRegistry.ReevaluateSize(basenodes, sizeName, unused);
                        // Lets Rhino process pending messages after a possibly long evaluation,
                        // before the cached results are collected.
                        RhinoApp.Wait();

                        // Nodes with no cached curve for this size are skipped; if all are
                        // skipped, no m_gradedCurves entry is made and no base curves are drawn
                        // for this key.
                        foreach (var basenode in basenodes)
                        {
                            var cachedCrv = basenode.GetCachedCurve(sizeName);
                            if (cachedCrv == null) continue;
                            var crv = new ColoredCurve() { Crv = cachedCrv, Clr = ColoredCurve.Get(m_doc, basenode.RhinoId) };
                            if (m_gradedCurves.ContainsKey(sizeName))
                            {
                                m_gradedCurves[sizeName].Add(crv);
                            }
                            else
                            {
                                m_gradedCurves.Add(sizeName, new List<ColoredCurve>() { crv });
                            }
                        }

                        // Collects the extents of everything produced for this size across all
                        // shown parts and the virtual part.
                        BoundingBox bbox = new BoundingBox();
                        if (manager != null)
                        {
                            foreach (var part in manager)
                            {
                                if (part is AutoPart) continue;
                                // Only parts flagged visible are computed now; a hidden part gets
                                // its lists for every size when SetPartVisibility later shows it.
                                if (m_viewPart.ContainsKey(part.Name) && m_viewPart[part.Name])
                                {
                                    // The first time a part is needed, its two per-size maps are
                                    // created and its nodes are evaluated once through
                                    // ReevaluatePart.
                                    if (!m_partToSize.ContainsKey(part.Name))
                                    {
                                        m_partToSize[part.Name] = new Dictionary<string, List<ColoredCurve>>();
                                        m_partToGenLine[part.Name] = new Dictionary<string, List<ColoredCurve>>();
                                        ReevaluatePart(part);
                                    }
                                    // Lists for this size key replace any earlier ones for the
                                    // part.
                                    m_partToGenLine[part.Name][sizeName] = GenGeneratingForPart(part as PatternPart, sizeName, ref bbox);
                                    m_partToSize[part.Name][sizeName] = GenMappingForPart(part, sizeName, ref bbox);
                                }
                            }

                            // The virtual part's lists are rebuilt whatever its view flag, so
                            // toggling it later needs no evaluation.
                            var virtualName = VirtualPart.Acquire(m_doc).Name;
                            if (!m_partToSize.ContainsKey(virtualName))
                            {
                                m_partToSize[virtualName] = new Dictionary<string, List<ColoredCurve>>();
                                m_partToGenLine[virtualName] = new Dictionary<string, List<ColoredCurve>>();
                            }
                            m_partToSize[virtualName][sizeName] = GenMappingForVirtualPart(sizeName, ref bbox);
                            m_partToGenLine[virtualName][sizeName] = GenGeneratingForVirtualPart(sizeName, ref bbox);
                        }
                        m_boundingBox = bbox;
                    }
                    // The flag is set after caching, so hiding a size never discards its curves.
                    m_viewSize[sizeName] = visibility;

                    // Centers depend on which size keys are flagged, so the map is rebuilt on
                    // every call.
                    FillGradedCenters(manager);
                }

                m_doc.Views.Redraw();
            }

            public void SetPartVisibility(string name, bool visibility)
            {

                var manager = PartManager.ExistsForDoc(m_docid) ? PartManager.AcquireFromDocId(m_docid) : null;

                // Curves for a part are rebuilt for every size each time it is shown; hiding it just
                // clears its view flag and keeps the cached curves.
                if (visibility && manager != null)
                {
                    var selectedPart = manager.Get(name);
                    if (!m_partToSize.ContainsKey(selectedPart.Name))
                    {
                        m_partToSize[selectedPart.Name] = new Dictionary<string, List<ColoredCurve>>();
                        m_partToGenLine[selectedPart.Name] = new Dictionary<string, List<ColoredCurve>>();
                        ReevaluatePart(selectedPart);
                    }
                    BoundingBox bbox = new BoundingBox();
                    // Rebuilds the part's lists for every registered size key, shown or not,
                    // including all fitting keys: with 3 sizes and 2 fittings that is 9 keys. Each
                    // list comes from the nodes' cached curve for that key.
                    foreach (var kvp in m_viewSize)
                    {
                        var size = kvp.Key;
                        m_partToGenLine[selectedPart.Name][size] = GenGeneratingForPart(selectedPart as PatternPart, size, ref bbox);
                        m_partToSize[selectedPart.Name][size] = GenMappingForPart(selectedPart, size, ref bbox);
                    }

                }
                // Only names registered by the constructor get a flag, and PostDrawObjects reads
                // that flag for the part.
                if (m_viewPart.ContainsKey(name))
                {
                    m_viewPart[name] = visibility;
                }

                // Shown parts decide which centers and which of the upper or sole centers appear,
                // so both are recomputed.
                FillGradedCenters(manager);
                m_doc.Views.Redraw();
            }

            //Fill grading centers map
            public void FillGradedCenters(PartManager manager)
            {
                // Rebuilt from scratch: each non-upper, non-sole center is listed under every size
                // key that is currently flagged visible.
                m_gradedCenters.Clear();
                VirtualPart vpart = VirtualPart.Acquire(m_doc);
                foreach (var center in m_processor.Centers)
                {
                    // The upper and sole centers are left out here because PostDrawObjects draws
                    // them separately, under m_drawUpperCenter and m_drawSoleCenter.
                    if (center.Name == GradeCenter.UpperCenterName) continue;
                    if (center.Name == GradeCenter.SoleCenterName) continue;

                    // The curves assigned to this center, used to find out whether it touches any
                    // part that has cached curves.
                    var crvs = m_processor.GetAssignedCurve(center.Name, false);

                    bool shouldDisplayCenter = false;

                    // A center marked visible is always shown. Otherwise it is shown when one of
                    // its assigned curves belongs to any part in m_partToSize, whether or not that
                    // part is currently flagged visible.
                    if (center.IsVisible)
                    {
                        shouldDisplayCenter = true;
                    }
                    else
                    {
                        foreach (var part in m_partToSize.Keys)
                        {
                            // An empty part key is treated as the virtual part, and its nodes are
                            // matched by Rhino id.
                            if (string.IsNullOrEmpty(part))//virtual part
                            {
                                var vparts = vpart.Nodes;
                                foreach (var crv in crvs)
                                {
                                    if (vparts.FindIndex((PatternNode n) => n.RhinoId == crv.Id) != -1)
                                    {
                                        shouldDisplayCenter = true;
                                        break;
                                    }
                                }
                            }
                            else //real part
                            {
                                // For a real part, the center's curves are matched against the
                                // part's generating lines.
                                var acquiredPart = manager.Get(part) as PatternPart;
                                var crvsInPart = acquiredPart.GetGeneratingLines();
                                foreach (var crv in crvs)
                                {
                                    if (crvsInPart.Contains(crv))
                                    {
                                        shouldDisplayCenter = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    if (shouldDisplayCenter)
                    {
                        // A shown center is added to the list of every visible size key; with "38"
                        // and "39" flagged visible it appears in both lists.
                        foreach (var kvp in m_viewSize)
                        {
                            if (kvp.Value) //if current size
                            {
                                if (m_gradedCenters.ContainsKey(kvp.Key))
                                {
                                    m_gradedCenters[kvp.Key].Add(center);
                                }
                                else
                                {
                                    m_gradedCenters.Add(kvp.Key, new List<GradeCenter>() { center });
                                }
                            }
                        }
                    }

                }

                //Set draw upper & sole
                m_drawSoleCenter = false;
                // Any visible pattern part with IsUpper turns on the upper center, and any other
                // visible pattern part turns on the sole center; names that do not resolve to a
                // PatternPart are skipped.
                m_drawUpperCenter = false;
                foreach (var kvp in m_viewPart)
                {
                    if (kvp.Value)
                    {
                        PatternPart? part = manager.Get(kvp.Key) as PatternPart;
                        if (part is null) continue; //skip if not a part
                        if (part.IsUpper)
                        {
                            m_drawUpperCenter = true;
                        }
                        else
                        {
                            m_drawSoleCenter = true;
                        }
                    }
                }
            }

            /// <summary>
            /// Both setters only change a flag and redraw; no curves are recomputed.
            /// </summary>
            public void SetBaseLineVisibility(bool visibility)
            {
                m_viewBaseLines = visibility;
                m_doc.Views.Redraw();
            }
            public void SetGeneratingLineVisibility(bool visibility)
            {
                m_viewGeneratingLine = visibility;
                m_doc.Views.Redraw();
            }

            /// <summary>
            /// Evaluates each node of the part at most once for the conduit's lifetime; the set is
            /// shared by all parts, so a node listed in two parts is evaluated once.
            /// </summary>
            private void ReevaluatePart(PartLike part)
            {
                foreach (var nd in part.Nodes)
                {
                    if (!m_alreadyEvaluated.Contains(nd.RhinoId))
                    {
                        nd.EvaluateNode("");
                        m_alreadyEvaluated.Add(nd.RhinoId);
                    }
                }
            }

            /// <summary>
            /// Draws in a fixed order: base curves, then grade centers, then generating lines, then
            /// part curves. Each group is filtered by the part and size flags.
            /// </summary>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e)) return;
                try
                {
                    if (m_viewBaseLines)
                    {
                        foreach (var kvp in m_gradedCurves)
                        {
                            // The m_viewSize lookup needs the key to be registered; cached keys
                            // come only from SetSizeVisibility, which checks for that.
                            if (!m_viewSize[kvp.Key]) continue; //skip if not visible;
                            var crvs = kvp.Value;
                            foreach (var crv in crvs)
                            {
                                e.Display.DrawCurve(crv.Crv, crv.Clr);
                            }
                        }
                    }

                    if (ShowGradeCenters)
                    {
                        var upper = m_processor.UpperCenter;
                        var sole = m_processor.SoleCenter;

                        foreach (var kvp in m_gradedCenters)
                        {
                            var sizeFittingJoinName = kvp.Key;
                            // The size color is looked up with the joined key and used for the
                            // center markers of that key.
                            var sizeColor = m_processor.Table.GetSizeItem(sizeFittingJoinName).Color;
                            if (m_viewSize[kvp.Key])
                            {
                                foreach (var center in kvp.Value)
                                {
                                    var centerName = center.Name;
                                    // The label shows only the size part of the key, so for
                                    // "38$&$W" the suffix is "38".
                                    var sizeOnlyName = GradeProcessor.SplitSizeAndFitting(sizeFittingJoinName).Item1;

                                    GradeCenter.Draw(e.Display, center.GetGradedPosition(m_processor, sizeFittingJoinName), centerName + "_" + sizeOnlyName, sizeColor);
                                }
                            }
                            // The upper and sole centers are drawn once for each size key with
                            // centers, and not at all when m_gradedCenters is empty; the sole
                            // center may be missing.
                            if (m_drawUpperCenter) GradeCenter.Draw(e.Display, upper.Position, m_upperName, m_centerColor);
                            if (m_drawSoleCenter && sole is not null) GradeCenter.Draw(e.Display, sole.Position, m_soleName, m_centerColor);
                        }
                    }

                    if (m_viewGeneratingLine)
                    {
                        foreach (var generatingLinesMap in m_partToGenLine)
                        {
                            if (!m_viewPart[generatingLinesMap.Key]) continue; //skip if not visible;
                            foreach (var size in generatingLinesMap.Value)
                            {
                                if (!m_viewSize[size.Key]) continue; //skip if not visible;
                                foreach (var crv in size.Value)
                                {
                                    e.Display.DrawCurve(crv.Crv, crv.Clr);
                                }
                            }
                        }
                    }

                    // Part curves are drawn whatever the base and generating-line toggles are;
                    // only the part and size flags filter them.
                    foreach (var mappingsMap in m_partToSize)
                    {
                        if (!m_viewPart[mappingsMap.Key]) continue; //skip if not visible;
                        foreach (var size in mappingsMap.Value)
                        {
                            if (!m_viewSize[size.Key]) continue; //skip if not visible;
                            foreach (var crv in size.Value)
                            {
                                e.Display.DrawCurve(crv.Crv, crv.Clr);
                            }
                        }
                    }
                }
                catch (Rhino.Runtime.DocumentCollectedException)
                {
                    // The document went away during drawing, so this frame is dropped.
                    return;
                }
            }

            protected override void CalculateBoundingBox(Rhino.Display.CalculateBoundingBoxEventArgs e)
            {
                // CalculateBoundingBoxEventArgs derives from DrawEventArgs, which allows the cast.
                // Adding the cached box makes zoom extents include the graded curves.
                if (!IsValidDoc((DrawEventArgs)e)) return;
                base.CalculateBoundingBox(e);
                if (m_boundingBox.IsValid)
                {
                    e.IncludeBoundingBox(m_boundingBox);
                }
            }

            private void FillSnapPoints(Curve crv, ref List<Point3d> points)
            {
                // A curve with no segments gives its own start and end points; otherwise each
                // segment gives its start and end, so a three-segment polyline yields six points
                // with shared corners repeated.
                var crvs = crv.DuplicateSegments();
                if (crvs.Length == 0)//linear
                {
                    points.Add(crv.PointAtStart);
                    points.Add(crv.PointAtEnd);
                    return;
                }
                foreach (var crvpart in crvs)
                {
                    points.Add(crvpart.PointAtStart);
                    points.Add(crvpart.PointAtEnd);
                }
            }

            internal List<Point3d> GetSnapPoints()
            {
                // Follows the visibility rules of PostDrawObjects. Grade center positions count
                // only when base lines are shown, and ShowGradeCenters is not checked here.
                var result = new List<Point3d>();
                if (m_viewBaseLines)
                {
                    foreach (var kvp in m_gradedCurves)
                    {
                        if (!m_viewSize[kvp.Key]) continue; //skip if not visible;
                        var crvs = kvp.Value;
                        foreach (var crv in crvs)
                        {
                            FillSnapPoints(crv.Crv, ref result);
                        }
                    }

                    // Each visible center adds its graded position for that size key as one more
                    // snap point.
                    foreach (var kvp in m_gradedCenters)
                    {
                        var sizeFittingJoinName = kvp.Key;
                        var sizeColor = m_processor.Table.GetSizeItem(sizeFittingJoinName).Color;
                        if (m_viewSize[kvp.Key])
                        {
                            foreach (var center in kvp.Value)
                            {
                                result.Add(center.GetGradedPosition(m_processor, sizeFittingJoinName));
                            }
                        }
                    }
                }

                if (m_viewGeneratingLine)
                {
                    foreach (var generatingLinesMap in m_partToGenLine)
                    {
                        if (!m_viewPart[generatingLinesMap.Key]) continue; //skip if not visible;
                        foreach (var size in generatingLinesMap.Value)
                        {
                            if (!m_viewSize[size.Key]) continue; //skip if not visible;
                            foreach (var crv in size.Value)
                            {
                                FillSnapPoints(crv.Crv, ref result);
                            }
                        }
                    }
                }

                foreach (var mappingsMap in m_partToSize)
                {
                    if (!m_viewPart[mappingsMap.Key]) continue; //skip if not visible;
                    foreach (var size in mappingsMap.Value)
                    {
                        if (!m_viewSize[size.Key]) continue; //skip if not visible;
                        foreach (var crv in size.Value)
                        {
                            FillSnapPoints(crv.Crv, ref result);
                        }
                    }
                }

                return result;
            }

            internal void HideObjects(Rhino.RhinoDoc doc)
            {
                // Hides the objects that were visible when the conduit was created, so the graded
                // curves can be seen on their own; ShowOldObjects shows the same set again.
                foreach (Guid gid in m_visibleNodes)
                {
                    doc.Objects.Hide(gid, true);
                }
                doc.Views.Redraw();
            }

            internal void ShowOldObjects(Rhino.RhinoDoc doc)
            {
                // Shows the same snapshot again without redrawing; OnHideModelCurves redraws after
                // calling it.
                foreach (Guid gid in m_visibleNodes)
                {
                    doc.Objects.Show(gid, true);
                }
            }

            /// <summary>
            /// Disabling the conduit stops its drawing, and the status bar progress meter is
            /// hidden.
            /// </summary>
            public void Dispose()
            {
                Enabled = false;
                Rhino.UI.StatusBar.HideProgressMeter();
            }

        }

        #region Members

        GradingConduit m_conduit;
        GradeProcessor m_processor;
        const int ButtonSize = 28;
        const int GridHeight = 300;
        const int SizeGridWidth = 120;
        const int PartsGridWidth = 180;
        /// <summary>
        /// Fitting part of the keys currently shown for the ticked sizes; an empty string means
        /// plain size names are in use.
        /// </summary>
        private string m_currentFitting = "";


        GroupBox m_partsBox;
        GroupBox m_sizeBox;

        /// <summary>
        /// Set while one of the size grid and the group combo is being changed in code, so that
        /// change does not start the other handler again.
        /// </summary>
        bool m_inhibitGroupComboUpdate = false;
        bool m_isModelHidden = false;

        DropDown m_fittingCombo;

        ZalmedexCheckBoxSizeGrid<ICheckable> m_sizeList;
        ZalmedexCheckBoxGrid<ICheckable> m_partList;

        CheckBox m_showGeneratingCheck;
        CheckBox m_showBaseCheck;
        CheckBox m_highlightSample;

        CheckBox m_selAllSizeCheck;
        CheckBox m_selAllPartCheck;
        DropDown m_selGroupSizesCombo;

        Button m_pinBtn;
        Button m_measureDistanceBtn;
        Button m_hideBtn;
        Button m_hideGradeCentersBtn;
        Button m_closeBtn;

        private Rhino.RhinoDoc m_doc;

        /// <summary>
        /// Mirror the two checkboxes and are exposed so the caller can read the final choices.
        /// </summary>
        private bool m_showGen;
        private bool m_showBase;

        public bool ShowGen { get { return m_showGen; } }
        public bool ShowBase { get { return m_showBase; } }
        #endregion

        #region Initialization
        /// <summary>
        /// Controls must exist before FillForm fills them and before LocalizeForm sets their texts,
        /// which fixes the order of these calls.
        /// </summary>
        internal ShowGradingDialog(Rhino.RhinoDoc doc, GradingConduit conduit, GradeProcessor proc, bool showGen, bool showBase)
        {
            InitializeComponent();
            m_showBase = showBase;
            m_showGen = showGen;
            m_conduit = conduit;
            m_processor = proc;
            m_doc = doc;
            FillForm();
            LocalizeForm();
            // The size stays fixed while the dialog builds and lays out, and SafeOnShown makes it
            // resizable again.
            this.Resizable = false; // Ensure the size remains fixed
            // Existing pins are cleared and object visibility is stored before the dialog takes
            // over the view; the redraw removes the old pins from the screen.
            var pinningConduit = GradedLinePinningConduit.Acquire(doc);
            pinningConduit.Clear();
            pinningConduit.StoreVisibility(doc);
            doc.Views.Redraw(); //clear the pin conduit
            MapEvents();
            // These handlers are attached only after FillForm, so filling the grids and setting
            // the group combo's first index do not reach them.
            m_partList.ItemChecked += OnPartListCellEdited;
            m_sizeList.ItemChecked += OnSizeListCellEdited;
            m_selGroupSizesCombo.SelectedKeyChanged += OnGroupComboSelChanged;
        }
        public override void SetDefaultButton()
        {
            // Pin is the default button of the dialog.
            DefaultButton = m_pinBtn;
        }
        protected override void SafeOnShown()
        {
            this.Resizable = true;
        }
        protected override void FillForm()
        {
            // One row per size; the third argument marks the table's sample size.
            foreach (var size in m_processor.Table.Sizes)
            {
                var item = new ZalmedexCheckBoxGridSizeItem(m_sizeList, size, size.Name == m_processor.Table.SampleSizeName);
                m_sizeList.AddItem(item);
            }
            m_sizeList.UpdateCheckedAll();
            m_sizeList.UpdateBindings(BindingUpdateMode.Source);

            // The parts list is filled only when a part manager exists; otherwise it is disabled.
            if (PartManager.ExistsForDoc(m_processor.DocId))
            {
                PartManager manager = PartManager.AcquireFromDocId(m_processor.DocId);
                VirtualPart vpart = VirtualPart.Acquire(m_doc);
                var inAutoParts = new List<PatternPart>();

                for (int i = 0; i < manager.Count; i++)
                {
                    PartLike part = manager[i];
                    if (part is AutoPart) continue;

                    // The grid item stores the manager index and the part name, and the conduit
                    // later finds the part by that name.
                    var item = new ZalmedexCheckBoxGridItem(m_partList, i, part.Name);
                    item.Checked = part.IsVisible;
                    m_partList.AddItem(item);

                    if ((part is PatternPart pp) && pp.IsVisible)
                    {
                        inAutoParts.Add(pp);
                    }
                }

                // The virtual part is cleared and then rebuilt from the visible pattern parts,
                // which sets the nodes its GetNodesNotInParts lists will return.
                vpart.Clear();
                vpart.SetNodesNotInParts(inAutoParts);

                m_partList.UpdateCheckedAll();
                m_partList.UpdateBindings(BindingUpdateMode.Source);
            }
            else
            {
                m_partList.Enabled = false;
            }

            // Each checkbox first pushes its starting state to the conduit, and its handler then
            // keeps the conduit flag and the exposed property in step with it.
            m_showBaseCheck.Checked = m_showBase;
            m_conduit.SetBaseLineVisibility(m_showBase);
            m_showBaseCheck.CheckedChanged += (sender, evt) =>
            {
                m_conduit.SetBaseLineVisibility(m_showBaseCheck.Checked.GetValueOrDefault());
                m_showBase = m_showBaseCheck.Checked.GetValueOrDefault();
            };

            m_showGeneratingCheck.Checked = m_showGen;
            m_conduit.SetGeneratingLineVisibility(m_showGen);
            m_showGeneratingCheck.CheckedChanged += (sender, evt) =>
            {
                m_conduit.SetGeneratingLineVisibility(m_showGeneratingCheck.Checked.GetValueOrDefault());
                m_showGen = m_showGeneratingCheck.Checked.GetValueOrDefault();
            };


            var fittingsMap = m_processor.Table.Fittings;

            // With no fittings the combo is disabled. Otherwise its first entry is an empty
            // string, which means plain size keys.
            if (fittingsMap.Count == 0)
            {
                m_fittingCombo.Enabled = false;
            }
            else
            {
                m_fittingCombo.Items.Add("");
                foreach (var fitting in fittingsMap.Keys)
                {
                    m_fittingCombo.Items.Add(fitting);
                }
                m_fittingCombo.SelectedIndexChanged += OnFittingComboSelectionChanged;
            }


            //Buttons

            m_closeBtn.Click += (s, e) => { Close(); };
            m_pinBtn.Click += OnPinClicked;
            m_measureDistanceBtn.Click += OnMeasureClicked;
            m_hideBtn.Click += OnHideModelCurves;
            // Flips whether the conduit draws grade centers and redraws at once.
            m_hideGradeCentersBtn.Click += (s, e) =>
            {
                m_conduit.ShowGradeCenters = !m_conduit.ShowGradeCenters;
                m_doc.Views.Redraw();
            };
            //disable if no visible
            m_hideGradeCentersBtn.Enabled = m_conduit.VisibleGradeCentersCount != 0;


            // Index 0 means no group; the table's groups follow in their own order.
            m_selGroupSizesCombo.Items.Add(t.Tr("No group"));
            foreach (var group in m_processor.Table.Groups)
            {
                m_selGroupSizesCombo.Items.Add(group.Name);
            }
            m_selGroupSizesCombo.SelectedIndex = 0;

        }

        /// <summary>
        /// For each ticked size, the key under the old fitting is hidden and the key under the new
        /// one is shown. With "38" ticked and the fitting changing from empty to "W", "38" is
        /// hidden and "38$&amp;$W" is shown.
        /// </summary>
        private void OnFittingComboSelectionChanged(object? snd, EventArgs e)
        {
            if (m_fittingCombo.SelectedValue is null) return;
            string selectedFiting = m_fittingCombo.SelectedValue.ToString();
            foreach (var radio in m_sizeList.CheckedItems)
            {
                if (radio is ZalmedexCheckBoxGridSizeItem gridItem)
                {
                    var sizeName = gridItem.SizeName;
                    if (m_currentFitting != "")
                    {
                        m_conduit.SetSizeVisibility(sizeName + "$&$" + m_currentFitting, false);
                    }
                    else
                    {
                        m_conduit.SetSizeVisibility(sizeName, false);
                    }
                    if (selectedFiting != "")
                    {
                        m_conduit.SetSizeVisibility(sizeName + "$&$" + selectedFiting, true);
                    }
                    else
                    {
                        m_conduit.SetSizeVisibility(sizeName, true);
                    }
                }
            }
            // Stored last so the next change knows which keys to hide.
            m_currentFitting = selectedFiting;
        }

        private void OnMeasureClicked(object? sender, EventArgs e)
        {
            PatternNodePushButton((object? ob, EventArgs ev) =>
            {
                var previewColor = NodeSettings.PreviewColor;

                // Snap points are taken once from what the conduit shows when measuring starts,
                // and every pick in the loop uses them.
                Point3d[] snapPoints = m_conduit.GetSnapPoints().ToArray();

                // Measures again and again until either pick returns anything other than a point,
                // such as when the user cancels.
                while (true)
                {
                    Vector3d distanceVec;
                    Point3d fstPoint = Point3d.Unset;

                    using GetPoint gp = new GetPoint();
                    gp.SetCommandPrompt(t.Tr("Select first point to start distance measurement"));
                    gp.AddConstructionPoints(snapPoints);
                    if (gp.Get() != RhInput.GetResult.Point)
                    {
                        break;
                    }

                    fstPoint = gp.Point();

                    using GetPoint gp2 = new GetPoint();
                    gp2.SetBasePoint(fstPoint, true);
                    gp2.AddConstructionPoints(snapPoints);
                    gp2.SetCommandPrompt(t.Tr("Select second point to end distance measurement"));

                    // Reset for each measurement. If the second point is picked before any dynamic
                    // draw, the vector stays unset and nothing is printed.
                    distanceVec = Vector3d.Unset;

                    gp2.DynamicDraw += (s, evt) =>
                    {
                        evt.Display.DrawPoint(fstPoint, previewColor);
                        evt.Display.DrawLine(fstPoint, evt.CurrentPoint, previewColor);
                        // Updated on each cursor move, so after the pick it holds the last
                        // previewed vector; from (0,0,0) to (3,4,0) the label reads 5.000.
                        distanceVec = evt.CurrentPoint - fstPoint;
                        var distanceTextAsString = distanceVec.Length.ToInvariantString("F3");
                        // The label is drawn 10 pixels right of and 20 pixels above the mouse
                        // position in view coordinates.
                        var mouseLoc = evt.Viewport.ScreenToClient(new System.Drawing.Point((int)Mouse.Position.X, (int)Mouse.Position.Y));
                        var textLoc = new RhGeo.Point2d(mouseLoc.X + 10, mouseLoc.Y - 20);
                        evt.Display.Draw2dText(distanceTextAsString, Color.White, textLoc, false, Utility.ScalePixels(16), "Arial bold");
                    };

                    if (gp2.Get() != RhInput.GetResult.Point)
                    {
                        break;
                    }

                    if (distanceVec.IsValid)
                    {
                        // Prints the length and the X and Y components with three decimals.
                        RhinoApp.WriteLine(t.Tr("Measured distance") + ": " + distanceVec.Length.ToInvariantString("F3") + " X:" + distanceVec.X.ToInvariantString("F3") + " Y:" + distanceVec.Y.ToInvariantString("F3"));
                    }
                }

            });
        }

        private void OnPartListCellEdited(object? sender, ZalmedexGridItemCheckedChangedEventArgs e)
        {
            if (e.Item is not ZalmedexCheckBoxGridItem item) return;

            // The part is found by the row's text, which is the part name put there by FillForm.
            m_conduit.SetPartVisibility(item.Text, item.Checked);

            //disable grade centers if 0 visible
            m_hideGradeCentersBtn.Enabled = m_conduit.VisibleGradeCentersCount != 0;
        }

        private void OnSizeListCellEdited(object? sender, ZalmedexGridItemCheckedChangedEventArgs evt)
        {
            if (evt.Item is not ZalmedexCheckBoxGridSizeItem radio) return;

            // The key gets the selected fitting when one is chosen, matching the keys the conduit
            // registered.
            string sizeFittingJoinName = radio.SizeName;
            if (m_fittingCombo.SelectedValue != null && !string.IsNullOrEmpty(m_fittingCombo.SelectedValue.ToString()))
            {
                sizeFittingJoinName = sizeFittingJoinName + "$&$" + m_fittingCombo.SelectedValue.ToString();
            }

            m_conduit.SetSizeVisibility(sizeFittingJoinName, radio.Checked);
            //disable grade centers if 0 visible
            m_hideGradeCentersBtn.Enabled = m_conduit.VisibleGradeCentersCount != 0;
            // A tick made by the user no longer matches a group, so the combo goes back to "No
            // group". The flag stops that index change from re-applying a group, and it also makes
            // the handler return early when the group combo is the one changing the ticks.
            if (m_inhibitGroupComboUpdate)
                return;
            m_inhibitGroupComboUpdate = true;
            m_selGroupSizesCombo.SelectedIndex = 0;
            m_inhibitGroupComboUpdate = false;
        }

        private void OnGroupComboSelChanged(object? sender, EventArgs e)
        {
            if (m_inhibitGroupComboUpdate)
                return;

            // The last group whose name matches the selection supplies the set of size names to
            // tick.
            HashSet<string> mapping = new HashSet<string>();
            string selectedName = m_selGroupSizesCombo.SelectedKey;
            foreach (var group in m_processor.Table.Groups)
            {
                if (group.Name == selectedName)
                {
                    mapping = new HashSet<string>(group.MappingValues);
                }
            }

            // "No group" and groups with no sizes leave the ticks unchanged.
            if (mapping.Count == 0) return;

            m_inhibitGroupComboUpdate = true;
            // Ticks exactly the sizes in the group: with {"38","39"} only those two stay ticked.
            // The flag keeps each tick from resetting the combo to "No group".
            foreach (var item in m_sizeList.DataStore)
            {
                if (item is ZalmedexCheckBoxGridSizeItem gridItem)
                {
                    gridItem.Checked = mapping.Contains(gridItem.SizeName);
                }
            }
            m_inhibitGroupComboUpdate = false;
        }

        private void OnHideModelCurves(object? sender, EventArgs e)
        {
            // Hiding the model also hides grade centers and disables their button; showing it
            // again turns centers back on and re-enables the button when some size key has
            // centers.
            if (m_isModelHidden) //unhide
            {
                m_conduit.ShowOldObjects(m_doc);
                m_isModelHidden = false;
                m_conduit.ShowGradeCenters = true;
                m_hideGradeCentersBtn.Enabled = m_conduit.VisibleGradeCentersCount != 0;
            }
            else //hide
            {
                m_conduit.HideObjects(m_doc);
                m_isModelHidden = true;
                m_conduit.ShowGradeCenters = false;
                m_hideGradeCentersBtn.Enabled = false;

            }

            m_doc.Views.Redraw();
        }
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);
        }
        #endregion

        protected override void MapEvents()
        {
            // E, R and T toggle the checkboxes, which fires their own change handlers; P, M, W and
            // Q click the buttons. The tooltips set in LocalizeForm name the same keys.
            MapKey(Keys.E, () =>
            {
                m_showBaseCheck.Checked = !m_showBaseCheck.Checked;
            });

            MapKey(Keys.R, () =>
            {
                m_showGeneratingCheck.Checked = !m_showGeneratingCheck.Checked;
            });

            MapKey(Keys.T, () =>
            {
                m_highlightSample.Checked = !m_highlightSample.Checked;
            });

            MapKey(Keys.P, () =>
            {
                m_pinBtn.PerformClick();
            });

            MapKey(Keys.M, () =>
            {
                m_measureDistanceBtn.PerformClick();
            });

            MapKey(Keys.W, () =>
            {
                m_hideBtn.PerformClick();
            });

            MapKey(Keys.Q, () =>
            {
                m_hideGradeCentersBtn.PerformClick();
            });
        }

        protected void LocalizeForm()
        {
            // Sets again the texts that InitializeComponent already set, with the shortcut letters
            // in the tooltips matching MapEvents.
            this.Title = t.Tr("Show graded lines");
            m_pinBtn.ToolTip = t.Tr("Pin curves to the document (P)");
            m_measureDistanceBtn.ToolTip = t.Tr("Measure distances on the model (M)");
            m_hideBtn.ToolTip = t.Tr("Hide the sample size objects in the model") + " (W)";
            m_highlightSample.ToolTip = t.Tr("Highlight sample size when pinning") + " (T)";
            m_hideGradeCentersBtn.ToolTip = t.Tr("Show or hide grading centers") + " (Q)";

            m_pinBtn.Text = t.Tr("Pin");
            m_closeBtn.Text = t.Tr("Close");

            m_partsBox.Text = t.Tr("Parts");

            m_sizeBox.Text = t.Tr("Sizes");

            m_showBaseCheck.Text = t.Tr("Show base curves");
            m_showGeneratingCheck.Text = t.Tr("Show generating lines");
            m_highlightSample.Text = t.Tr("Highlight sample size");

            m_selAllPartCheck.Text = m_selAllSizeCheck.Text = t.Tr("Select All");
        }

        private void OnPinClicked(object? sender, EventArgs e)
        {
            // Size keys are built the same way as in OnSizeListCellEdited, so the pinned sizes
            // match what is shown.
            List<string> sizes = new();
            foreach (var item in m_sizeList.CheckedItems)
            {
                if (item is ZalmedexCheckBoxGridSizeItem sizeItem)
                {
                    var sizeName = sizeItem.SizeName;
                    if (m_fittingCombo.SelectedValue != null && !string.IsNullOrEmpty(m_fittingCombo.SelectedValue.ToString()))
                    {
                        sizeName = sizeName + "$&$" + m_fittingCombo.SelectedValue.ToString();
                    }
                    sizes.Add(sizeName);
                }
            }

            // Generating lines are pinned when either the base-curve or the generating-line
            // checkbox is ticked.
            bool enableGenPinning = m_showBaseCheck.Checked.GetValueOrDefault() || m_showGeneratingCheck.Checked.GetValueOrDefault();

            var pinningConduit = GradedLinePinningConduit.Acquire(m_doc);
            pinningConduit.Enabled = true;

            // Each ticked part is pinned by name, and the virtual part is always added after them.
            foreach (var part in m_partList.CheckedItems)
            {
                if (part is ZalmedexCheckBoxGridItem catItem)
                {
                    string categoryName = catItem.Text;
                    pinningConduit.AddPart(categoryName, sizes, enableGenPinning);
                }
            }
            var vPart = VirtualPart.Acquire(m_doc);
            pinningConduit.AddPart(vPart.Name, sizes, enableGenPinning);
            pinningConduit.HighlightSampleSize = m_highlightSample.Checked.GetValueOrDefault();
            pinningConduit.ShowGradeCenters = m_conduit.ShowGradeCenters;
            // The dialog closes after pinning, which leaves the pins to GradedLinePinningConduit.
            Close();
        }

        /// <summary>
        /// Builds the layout: a top row with the two line checkboxes, the fitting combo and the
        /// sample highlight; a middle row with the parts box, which takes the spare width, next to
        /// the fixed-width sizes box, each topped by a "Select All" box that the grid receives; and
        /// a bottom row with three square icon buttons on the left and Pin and Close on the right.
        /// </summary>
        private void InitializeComponent()
        {
            ID = "ShowGradingDialog";
            MinimumSize = new Size(GridHeight, 400);
            Size = new Size(400, 500);

            Padding = 5;

            m_showGeneratingCheck = new CheckBox() { Text = t.Tr("Show generating lines") };

            m_showBaseCheck = new CheckBox() { Text = t.Tr("Show base curves") };

            m_highlightSample = new CheckBox() { Text = t.Tr("Highlight sample size") };

            m_fittingCombo = new DropDown();

            var left1 = new TableLayout
            {
                Rows =
                {
                    new TableRow(m_showGeneratingCheck, m_fittingCombo, null),
                    new TableRow(m_showBaseCheck, m_highlightSample, null),
                },
                Spacing = new Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing)
            };

            m_selAllPartCheck = new CheckBox() { TabIndex = 1, Text = t.Tr("Select All") };

            m_partList = new ZalmedexCheckBoxGrid<ICheckable>("Text", m_selAllPartCheck) { TabIndex = 0, Height = GridHeight, ShowHeader = false };

            m_partsBox = new GroupBox
            {
                TabIndex = 1,
                Text = t.Tr("Parts"),
                Padding = IxdeTo.EtoUtils.LayoutPadding,
                Content = new TableLayout
                {
                    Spacing = new Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
                    Rows =
                    {
                        m_selAllPartCheck,
                        new TableRow(m_partList) { ScaleHeight = true}
                    }
                }
            };

            m_selAllSizeCheck = new CheckBox() { Text = t.Tr("Select All"), TabIndex = 0 };
            m_selGroupSizesCombo = new DropDown() { TabIndex = -1 };
            m_sizeList = new ZalmedexCheckBoxSizeGrid<ICheckable>(m_selAllSizeCheck) { Height = GridHeight, ID = "m_sizeList", ShowHeader = false };

            m_sizeBox = new GroupBox
            {
                Width = SizeGridWidth,
                TabIndex = 0,
                Text = t.Tr("Sizes"),
                Padding = IxdeTo.EtoUtils.LayoutPadding,
                Content = new TableLayout
                {
                    Spacing = new Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
                    Rows =
                    {
                        TableLayout.Horizontal(IxdeTo.EtoUtils.ControlSpacing, m_selAllSizeCheck, m_selGroupSizesCombo),
                        new TableRow(m_sizeList) { ScaleHeight = true }
                    }
                }
            };

            var centerColumn = TableLayout.Horizontal(IxdeTo.EtoUtils.ControlSpacing,
                new TableCell(m_partsBox, false) { ScaleWidth = true },
                new TableCell(m_sizeBox, true)
            );
            centerColumn.TabIndex = 0;


            //col 1
            m_measureDistanceBtn = IxdeTo.EtoUtils.CreateSquareButton(ButtonSize);
            m_measureDistanceBtn.Image = IxdeTo.EtoUtils.ToEto(Icons.ic_pickon_curve_position_24);

            m_hideBtn = IxdeTo.EtoUtils.CreateSquareButton(ButtonSize);
            m_hideBtn.ID = "m_hideBtn";
            m_hideBtn.Image = IxdeTo.EtoUtils.ToEto(Icons.ic_hide_lines_24);

            m_hideGradeCentersBtn = IxdeTo.EtoUtils.CreateSquareButton(ButtonSize);
            m_hideGradeCentersBtn.Image = IxdeTo.EtoUtils.ToEto(Icons.ic_panel_toggle_grade_center);
            m_hideGradeCentersBtn.ID = "m_hideGradeCentersBtn";

            //col2
            m_pinBtn = new Button { Text = t.Tr("Pin"), ID = "m_pinBtn" };
            m_closeBtn = new Button { Text = t.Tr("Close"), TabIndex = 0 };

            var right = new TableLayout
            {
                TabIndex = 0,
                Rows = {
                    null,
                    TableLayout.Horizontal(IxdeTo.EtoUtils.ControlSpacing, m_pinBtn, m_closeBtn)
                }
            };

            var bottomRow = TableLayout.Horizontal(IxdeTo.EtoUtils.ControlSpacing, m_measureDistanceBtn, m_hideBtn, m_hideGradeCentersBtn, null, right);
            bottomRow.TabIndex = 1;

            Content = new TableLayout
            {
                Spacing = new Size(IxdeTo.EtoUtils.ControlSpacing, IxdeTo.EtoUtils.ControlSpacing),
                Rows =
                {
                    left1,
                    new TableRow(centerColumn) { ScaleHeight = true },
                    bottomRow
                }
            };
        }
    }
}
