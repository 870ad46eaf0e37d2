/*
 * Groups pattern nodes, the curves of a Rhino document, into one named part. It answers geometric
 * queries over those nodes: boundaries, the external boundary, area, perimeter, cuts, stabs and
 * bounding boxes. The boundary list and the external boundary are cached behind recalc flags,
 * which AddNode, RemoveNode and InvalidateBoundaryCache raise again. Area and perimeter are cached
 * behind an unset sentinel that is reset when RequiresRedraw is set to true. Visibility and
 * activation are worked out against the other parts of the same PartManager, because one node can
 * belong to several parts. Annotation ids, category, semantic and partial views go into Properties
 * in PreSaveHook, are read back in PostLoadHook and are stripped again in PostPersistencyHook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using IxdeTo.Exchange;
using IxdeTo.Grade;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace IxdeTo.Parts;

/// <summary>
/// A part owns a list of PatternNode plus side tables for annotation objects, partial views and
/// processing applications. Nodes learn that they belong to the part through AddPartName and
/// RemovePartName, keyed on ActualName.
/// </summary>
[DebuggerDisplay("Name = {ActualName}")]
public class PatternPart : PartLike
{
    /// <summary>
    /// Holds a value only while m_recalcExtBoundary is false. It can be null, which means no
    /// boundary was found that contains all the others.
    /// </summary>
    private BoundaryNode m_cachedExtBoundary = null;
    /// <summary>
    /// Left at the default enum value (Upper) until SetSemantic or PostLoadHook assigns it.
    /// </summary>
    private PatternPart.Semantic m_semantic;
    /// <summary>
    /// Matched by exact runtime type in GetAccessoryLines, so a subclass of one of these types is
    /// not counted as an accessory.
    /// </summary>
    private static HashSet<Type> s_accessoryTypes;
    /// <summary>
    /// Ignored while the semantic is Shell, and cleared whenever the part is hidden.
    /// </summary>
    private bool m_isActive;
    private bool m_requiresRedraw;

    /// <summary>
    /// These four private keys exist only between PreSaveHook and PostPersistencyHook. PostLoadHook
    /// reads them back.
    /// </summary>
    private static readonly string TextPropName = "zalmedex-part-text";
    private static readonly string SemanticPropName = "zalmedex-part-semantic";
    private static readonly string PartialViewPropName = "zalmedex-partial-views";
    private static readonly string CategoryPropName = "zalmedex-category";
    /// <summary>
    /// GetMaterial reads the material id key first and falls back to the material name key.
    /// </summary>
    public static readonly string MaterialGuidPropName = "Material-id";
    public static readonly string MaterialPropName = "Material";
    public static readonly string AllowancePropName = "Assess-allowance";
    public static readonly string RotationPropName = "Rotation-Grain";
    public static readonly string PerPairPropName = "Per-pair";

    /// <summary>
    /// Starts true so that the first GetBoundaries call builds the list.
    /// </summary>
    private bool m_recalcBoundaries = true;
    /// <summary>
    /// GetBoundaries returns this same instance, so any list a caller got earlier changes when the
    /// cache is rebuilt.
    /// </summary>
    private List<BoundaryNode> m_cachedBoundaries = [];
    private bool m_recalcExtBoundary = true;

    /// <summary>
    /// RhinoMath.UnsetValue marks "not computed". Area and Peripheral fill these in lazily.
    /// </summary>
    private double m_cachedArea = RhinoMath.UnsetValue;
    private double m_cachedPeripheral = RhinoMath.UnsetValue;
    private string m_category = "";
    /// <summary>
    /// Can hold invalid nodes. Most queries filter on IsValid, but IsUpper, GetBaseCurves,
    /// ContainsNode and GetGeneratingLines walk every entry.
    /// </summary>
    private List<PatternNode> m_nodes = [];
    /// <summary>
    /// Keyed by ParentObjectId, the id of the node the view is taken from, so each source node has
    /// at most one partial view.
    /// </summary>
    private Dictionary<Guid, PartialViewNode> m_partialViews = [];
    /// <summary>
    /// Maps an annotation object id to whether the object is currently present. Deleted objects
    /// stay in the map as false so that an undo can turn them back on. Only true entries are shown
    /// or hidden, saved or measured.
    /// </summary>
    private Dictionary<Guid, bool> m_annotationObjects = [];
    private List<ProcessingApplication> m_procApplications = [];
    /// <summary>
    /// NaN and Vector3d.Unset stand for "not set"; nothing in this class reads either value.
    /// </summary>
    public double AlignmentPointNormalizedLength { get; set; } = double.NaN;
    public Vector3d AlignmentVector { get; set; } = Vector3d.Unset;
    private bool m_isVisible = true;
    public PartProperties Properties { get; private set; } = new();

    /// <summary>
    /// Parts start inactive. Nodes are attached later through AddNode.
    /// </summary>
    internal PatternPart(string name)
    {
        ActualName = name;
        IsActive = false;
    }

    /// <summary>
    /// Fills the exact set of node types that GetAccessoryLines can report.
    /// </summary>
    static PatternPart()
    {
        s_accessoryTypes = [];
        s_accessoryTypes.Add(typeof(BaseCurveNode));
        s_accessoryTypes.Add(typeof(MirrorNode));
        s_accessoryTypes.Add(typeof(MarginNode));
        s_accessoryTypes.Add(typeof(NotchNode));
        s_accessoryTypes.Add(typeof(GimpNode));
        s_accessoryTypes.Add(typeof(ChainCurveNode));
        s_accessoryTypes.Add(typeof(ConstrainedChainNode));
        s_accessoryTypes.Add(typeof(TransformNode));
        s_accessoryTypes.Add(typeof(ConstructionLineNode));
        s_accessoryTypes.Add(typeof(MultiObjectTransfomNode));
        s_accessoryTypes.Add(typeof(MultiObjectMirrorNode));
        s_accessoryTypes.Add(typeof(DecorationNode));
    }

    /// <summary>
    /// Computed at the default size "" through GetArea and kept until RequiresRedraw is set to
    /// true.
    /// </summary>
    public double Area
    {
        get
        {
            if (m_cachedArea == RhinoMath.UnsetValue)
            {
                m_cachedArea = GetArea();
            }
            return m_cachedArea;
        }
    }
    /// <summary>
    /// Same lazy pattern as Area, built on GetPeripheral at the default size.
    /// </summary>
    public double Peripheral
    {
        get
        {
            if (m_cachedPeripheral == RhinoMath.UnsetValue)
            {
                m_cachedPeripheral = GetPeripheral();
            }
            return m_cachedPeripheral;
        }
    }
    public override string Category
    {
        get => m_category;
        set => m_category = value;
    }

    /// <summary>
    /// The part is marked hidden as soon as it finds any hidden tracked annotation object, whether
    /// it is flagged present or deleted, or any hidden valid node other than a print box or a
    /// hatch. The part is marked visible only when at least one such node was counted and none were
    /// hidden. With no countable nodes the previous value is kept.
    /// </summary>
    public void UpdateVisibility()
    {
        var doc = Utility.GetDocFromId(DocId);
        foreach (var objId in m_annotationObjects.Keys)
        {
            var rObj = Utility.FindObject(doc, objId) as RhinoObject;
            if (rObj != null && rObj.IsHidden)
            {
                m_isVisible = false;
                return;
            }
        }

        // We also need to go through all the nodes.
        var numValidNonHatchNodes = 0;
        // Print boxes, hatches and invalid nodes can be toggled on their own, so they must not
        // decide the part's visibility.
        foreach (var pn in m_nodes)
        {
            // filter out the PrintBox
            if (pn is PrintBoxNode || pn is HatchNode || !pn.IsValid)
            {
                continue;
            }
            numValidNonHatchNodes++;
            if (!pn.IsVisible)
            {
                m_isVisible = false;
                return;
            }
        }

        // A part made only of print boxes, hatches or invalid nodes keeps whatever visibility it
        // had before.
        if (numValidNonHatchNodes > 0)
        {
            m_isVisible = true;
        }
    }
    public override bool IsVisible
    {
        get
        {
            // Recomputed on every read, so visibility changed directly on nodes or objects in the
            // document shows up here.
            UpdateVisibility();
            return m_isVisible;
        }
        set
        {
            // The affected set is gathered from the manager's currently visible parts first, then
            // the flag is changed and applied to annotations and nodes.
            var manager = PartManager.AcquireFromDocId(DocId);
            // Compute visibility of first all the nodes affected by the hide/show command
            var visibilityAffectedNodes = GetVisibilityAffectedNodes(manager);

            m_isVisible = value;
            if (!m_isVisible)
            {
                // Hiding also deactivates the part. Showing it again does not reactivate it.
                m_isActive = false;
            }

            // we set the visibility on/off on the annotation objects as well
            if (m_annotationObjects.Count > 0)
            {
                var doc = Utility.GetDocFromId(DocId);
                foreach (var k in m_annotationObjects)
                {

                    // Only annotation objects flagged present are toggled. A deleted id has no
                    // object to show or hide. The false argument to Show and Hide is RhinoCommon's
                    // ignoreLayerMode flag.
                    if (k.Value)
                    {
                        if (m_isVisible)
                        {
                            doc.Objects.Show(k.Key, false);
                        }
                        else
                        {
                            doc.Objects.Hide(k.Key, false);
                        }
                    }
                }
            }

            // Update visibility to pattern nodes
            foreach (var pn in visibilityAffectedNodes)
            {
                pn.SetVisibility(m_isVisible);
            }
        }
    }

    public override bool IsActive
    {
        get
        {
            // A Shell part always reports inactive, and the setter below ignores writes, so it can
            // never become the active part.
            if (m_semantic == PatternPart.Semantic.Shell)
            {
                return false;
            }
            return m_isActive;
        }

        set
        {
            if (m_semantic == PatternPart.Semantic.Shell)
            {
                return;
            }
            m_isActive = value;
        }
    }

    public override bool RequiresRedraw
    {
        get => m_requiresRedraw;
        set
        {
            // Setting true drops the cached area and perimeter so the next read recomputes them.
            // Setting false leaves both caches alone.
            if (value)
            {
                // the part display dictionary needs to regenerate its data, so we regenerate on requests the cached data here
                m_cachedPeripheral = RhinoMath.UnsetValue;
                m_cachedArea = RhinoMath.UnsetValue;
            }
            m_requiresRedraw = value;
        }
    }

    public bool IsUpper
    {
        get
        {
            // Every stored node, invalid ones included, must be upper. An empty part is upper
            // unless its semantic is Sole.
            foreach (var pn in m_nodes)
            {
                if (!pn.IsUpper)
                {
                    return false;
                }
            }
            return m_semantic != PatternPart.Semantic.Sole;
        }
    }

    public PatternPart.Semantic PartSemantic => m_semantic;

    public override List<PatternNode> Nodes
    {
        get
        {
            // Returns a new list of the valid nodes. Changing it does not change the part.
            var nodes = new List<PatternNode>();
            foreach (var node in m_nodes)
            {
                if (node.IsValid)
                {
                    nodes.Add(node);
                }
            }
            return nodes;
        }
    }

    public double GetMaxEfficiency()
    {
        // Returns -1 when the manager has no assesser registered under this part's Name.
        var manager = PartManager.AcquireFromDocId(DocId);
        var assesser = manager.GetPartAssesser(Name);
        if (assesser == null)
        {
            return -1;
        }

        return assesser.CurrentMaxEfficiency;
    }
    public bool IsCurrentAssessValid()
    {
        // False when there is no assesser; otherwise the assesser decides against the manager.
        var manager = PartManager.AcquireFromDocId(DocId);
        var assesser = manager.GetPartAssesser(Name);
        if (assesser == null)
        {
            return false;
        }
        return assesser.GetIsCurrentValid(manager);
    }

    /// <summary>
    /// Maps a requested size through the grade group of the given boundary, or of the external
    /// boundary. The input is returned unchanged when there is no boundary or no grade processor,
    /// when the group name is empty, or when the table has no such group.
    /// </summary>
    public string GetActualSize(string forSize, BoundaryNode boundary = null)
    {
        if (boundary == null)
        {
            boundary = GetExternalBoundary();
        }

        if (boundary != null)
        {
            var gradeProcessor = GradeProcessor.FromDoc(boundary.GetDoc());
            if (gradeProcessor != null && !string.IsNullOrEmpty(boundary.GradeLikeGroup))
            {
                var group = gradeProcessor.Table.GetGroup(boundary.GradeLikeGroup);
                if (group != null)
                {
                    return gradeProcessor.GetMappedSize(forSize, group.Name);
                }
            }
        }
        return forSize;
    }

    /// <summary>
    /// When there is an external boundary, its own geometry is used and crvId is its RhinoId.
    /// Otherwise the longest cut boundary curve wins. For example, lengths 10, 25 and 18 pick the
    /// second curve and take its id from the parallel ids list.
    /// </summary>
    public PolylineCurve GetPolylineBoundaryRep(ref Guid crvId, string size = "", ChainCurveNode.Include upNodesToInclude = ChainCurveNode.Include.All)
    {
        var boundary = GetExternalBoundary();
        var curve = boundary?.CreateGeometry(size: size, upnodesToInclude: upNodesToInclude);
        // With no external boundary this sets crvId to Guid.Empty, and it stays empty if no curve
        // gets chosen below.
        crvId = boundary?.RhinoId ?? Guid.Empty;
        if (boundary == null)
        {
            var ids = new List<Guid>();
            var curves = GetBoundaryCurves(size, GeometrySemantic.CutBoundary, false, ids);
            double maxLen = 0;
            for (int i = 0; i < curves.Count; i++)
            {
                var crv = curves[i];
                var brepLen = crv.GetLength();
                if (maxLen < brepLen)
                {
                    curve = crv;
                    maxLen = brepLen;
                    crvId = ids[i];
                }
            }
        }
                
        // Null when neither path produced a curve, for example a part with no boundary nodes.
        if (curve == null)
            return null;

        return GeometryUtility.CurveToPolyline(curve);
    }

    /// <summary>
    /// Only the boundary caches are flagged. The cached area and perimeter are reset through
    /// RequiresRedraw instead.
    /// </summary>
    internal void InvalidateBoundaryCache()
    {
        m_recalcBoundaries = true;
        m_recalcExtBoundary = true;
    }

    /// <summary>
    /// The curves, crvIds and attributes lists stay parallel, with one entry per curve. A node
    /// whose geometry is a CurveList therefore repeats its id and attributes once for each curve it
    /// yields.
    /// </summary>
    internal List<Curve> GetBoundaryCurves(string size, GeometrySemantic semantic = GeometrySemantic.CutBoundary, bool onlyInternals = false,
        List<Guid> crvIds = null, List<ObjectAttributes> attributes = null)
    {
        var curves = new List<Curve>();
        var extBoundary = GetExternalBoundary();
        var doc = RhinoDoc.FromRuntimeSerialNumber(DocId);

        // The requested size is mapped once, through the external boundary's grade group, and that
        // mapped size is used for every boundary node.
        size = GetActualSize(size, extBoundary);

        var bdryNodes = GetNodesBySemantic(NodeSemantic.CutBoundary);
        foreach (var bdryNode in bdryNodes)
        {
            // With onlyInternals set, the external boundary node is skipped and only holes are
            // returned.
            if (extBoundary != null && bdryNode.RhinoId == extBoundary.RhinoId && onlyInternals)
            {
                continue;
            }

            var obj = Utility.FindObject(doc, bdryNode.RhinoId);
            var crv = bdryNode.CreateGeometryForSemantic(semantic, size);
            // Geometry kinds other than Curve and CurveList add nothing.
            if (crv.Sort == GeometryUnion.Kind.Curve)
            {
                curves.Add(crv.Curve);
                crvIds?.Add(bdryNode.RhinoId);
                attributes?.Add(obj.Attributes);
            }
            else if (crv.Sort == GeometryUnion.Kind.CurveList)
            {
                for (int i = 0; i < crv.CurveList.Count; i++)
                {
                    curves.Add(crv.CurveList[i]);
                    crvIds?.Add(bdryNode.RhinoId);
                    attributes?.Add(obj.Attributes);
                }
            }
        }
        return curves;
    }

    // Computes and store boundaries as a cache data
    // They can be useful to compute the external boundary
    public List<BoundaryNode> GetBoundaries()
    {
        // Only recalc when needed
        if (!m_recalcBoundaries)
        {
            return m_cachedBoundaries;
        }

        // Clears and refills the same list instance rather than allocating a new one.
        m_cachedBoundaries.Clear();

        foreach (var node in m_nodes)
        {
            if (node is BoundaryNode bd && node.IsValid)
            {
                m_cachedBoundaries.Add(bd);
            }
        }
        m_recalcBoundaries = false;
        return m_cachedBoundaries;
    }

    // Computes the external boundary
    // May fail apparently, if we deal with boundaries not positionned so that they contain each other...
    public BoundaryNode GetExternalBoundary()
    {
        // Only recalc when needed
        if (!m_recalcExtBoundary)
        {
            return m_cachedExtBoundary;
        }

        var boundaries = GetBoundaries();

        // Boundaries A, B and C with A enclosing both: i=A passes every j and is returned at once,
        // and B and C are never tested as candidates.
        for (var i = 0; i < boundaries.Count; ++i)
        {
            var curve_i = boundaries[i].GetCachedCurve();
            var contained = true;

            // Checking the union and intersect of the two curves
            for (var j = 0; j < boundaries.Count; ++j)
            {
                if (i == j)
                {
                    continue;
                }

                var curve_j = boundaries[j].GetCachedCurve();

                if (!GeometryUtility.CurveContained(curve_i, curve_j))
                {
                    contained = false;
                    break;
                }
            }

            if (contained)
            {
                m_recalcExtBoundary = false;
                m_cachedExtBoundary = boundaries[i];
                return boundaries[i];
            }
        }
        m_cachedExtBoundary = null;
        m_recalcExtBoundary = false;
        return null;
    }

    /// <summary>
    /// Works on a copy, so removing the external boundary does not touch the cached list. Without
    /// an external boundary, every boundary counts as internal.
    /// </summary>
    public List<BoundaryNode> GetInternalBoundaries()
    {
        //Gets the external boundary, find it to remove it from the list of boundaries
        var internals = new List<BoundaryNode>(GetBoundaries());
        var ext = GetExternalBoundary();
        if (ext != null)
        {
            internals.Remove(ext);
        }

        return internals;
    }

    /// <summary>
    /// Returns each outermost boundary, one that no other boundary contains, as a key. Its list
    /// holds the boundaries whose first container in node order is that key. With order [A, B, C]
    /// and A enclosing B enclosing C, both B and C first meet A, giving {A: [B, C]}.
    /// </summary>
    public Dictionary<BoundaryNode, List<BoundaryNode>> GetMaximalBoundaries()
    {
        var maxBoundaries = new Dictionary<BoundaryNode, List<BoundaryNode>>();
        var roots = new HashSet<BoundaryNode>();
        var boundaries = GetBoundaries();

        for (var i = 0; i < boundaries.Count; ++i)
        {
            // Entries are created for every boundary so a container found later can append to
            // them. Non-root keys are dropped at the end.
            if (!maxBoundaries.ContainsKey(boundaries[i]))
            {
                maxBoundaries[boundaries[i]] = new List<BoundaryNode>();
            }
            var curve_i = boundaries[i].GetCachedCurve();
            var contained = true;

            // Checking the union and intersect of the two curves
            for (var j = 0; j < boundaries.Count; ++j)
            {
                if (i == j)
                {
                    continue;
                }

                var curve_j = boundaries[j].GetCachedCurve();

                // The first container found in node order takes boundary i, and the scan stops
                // there, so i is recorded under exactly one key.
                if (GeometryUtility.CurveContained(curve_j, curve_i))
                {
                    // A missing entry, or one that is still empty, is replaced by a new
                    // single-item list.
                    if (maxBoundaries.TryGetValue(boundaries[j], out var containedBoundaries) && containedBoundaries.Count > 0)
                    {
                        containedBoundaries.Add(boundaries[i]);
                    }
                    else
                    {
                        maxBoundaries[boundaries[j]] = new List<BoundaryNode>() { boundaries[i] };
                    }
                    contained = false;
                    break;
                }
            }

            if (contained)
            {
                roots.Add(boundaries[i]);
            }
        }

        //remove the boundaries that are not roots i.e internal boundaries
        //that doesn't contain any other boundary
        var list = new List<BoundaryNode>(maxBoundaries.Keys);
        for (var i = 0; i < list.Count; ++i)
        {
            var boundary = list[i];
            if (!roots.Contains(boundary))
            {
                maxBoundaries.Remove(boundary);
            }
        }
        return maxBoundaries;
    }

    /// <summary>
    /// Collects the stab circles of valid nodes with the Stab semantic. A single Circle adds one
    /// entry, a CurveList is converted through ToCircleList, and other kinds add nothing.
    /// </summary>
    public List<Circle> GetAllStabCurves(string size = "")
    {
        var circles = new List<Circle>();
        foreach (var n in GetNodesBySemantic(NodeSemantic.Stab))
        {
            var collection = n.CreateGeometryForSemantic(GeometrySemantic.Stab, size);
            if (collection.Sort == GeometryUnion.Kind.Circle)
            {
                circles.Add(collection.Circle);
            }
            else if (collection.Sort == GeometryUnion.Kind.CurveList)
            {
                circles.AddRange(collection.ToCircleList());
            }
        }
        return circles;
    }

    /// <summary>
    /// Needs a closed external boundary curve at the given size; otherwise the list stays empty.
    /// With onlyInternals, a cut is kept only if it lies inside the boundary. Without it, the cut
    /// must pass CurveContainsPartially against the boundary.
    /// </summary>
    public List<PatternNode> GetAllSimpleCuts(string size, bool onlyInternals = true)
    {
        var cuts = new List<PatternNode>();
        var bdry = GetExternalBoundary()?.GetCachedCurve(size);
        if (bdry == null)
        {
            return cuts;
        }

        foreach (var cut in GetNodesBySemantic(NodeSemantic.SimpleCut))
        {
            if (cut != null && cut.IsValid && bdry.IsClosed)
            {
                var cutCurve = cut.GetCachedCurve(size);
                if (onlyInternals && GeometryUtility.CurveContained(bdry, cutCurve))
                {
                    cuts.Add(cut);
                }
                else if (!onlyInternals && GeometryUtility.CurveContainsPartially(bdry, cutCurve))
                {
                    cuts.Add(cut);
                }
            }
        }
        return cuts;
    }

    /// <summary>
    /// Only valid nodes are considered, and the match is decided by each node's SupportSemantic.
    /// </summary>
    public List<PatternNode> GetNodesBySemantic(NodeSemantic semantic)
    {
        var nodes = new List<PatternNode>();
        foreach (var n in m_nodes)
        {
            if (n.IsValid && n.SupportSemantic(semantic))
            {
                nodes.Add(n);
            }
        }

        return nodes;
    }

    /// <summary>
    /// Unlike most queries here, this one does not filter on IsValid.
    /// </summary>
    internal List<BaseCurveNode> GetBaseCurves()
    {
        var curves = new List<BaseCurveNode>();
        foreach (var node in m_nodes)
        {
            if (node is BaseCurveNode bc)
            {
                curves.Add(bc);
            }
        }
        return curves;
    }

    // Gets all nodes that are not simple cut, attached to a boundary or base curves and that does not support any semantic regarding the geometry
    internal List<PatternNode> GetAccessoryLines()
    {
        var pn = new List<PatternNode>();
        foreach (var node in m_nodes)
        {
            if (!node.IsValid)
            {
                continue;
            }
            var t = node.GetType();

            // We can't really highlight any semantic beyond that type
            if (s_accessoryTypes.Contains(t) && !node.SupportSemantic(NodeSemantic.CutBoundary | NodeSemantic.SimpleCut | NodeSemantic.Stab))
            {
                if (node is MirrorNode m && m.IsMirroredNotch())
                {
                    continue;
                }
                pn.Add(node);
            }
        }
        return pn;
    }


    /// <summary>
    /// A mirror node contributes the NotchNode registered under its ParentObjectId, not itself. If
    /// that parent is not a notch, the mirror adds nothing. A notch and its mirror in the same part
    /// both add that notch, so it can appear twice.
    /// </summary>
    public List<NotchNode> GetNotches()
    {
        var notches = new List<NotchNode>();
        foreach (var node in m_nodes)
        {
            if (!node.IsValid)
            {
                continue;
            }

            var notch = node as NotchNode;
            var mirror = node as MirrorNode;
            if (mirror != null)
            {
                notch = NodeRegistry.Get<NotchNode>(DocId, mirror.ParentObjectId);
            }

            if (notch != null)
            {
                notches.Add(notch);
            }
        }
        return notches;
    }

    public List<PrintBoxNode> GetPrintBoxes()
    {
        var pboxes = new List<PrintBoxNode>();
        foreach (var node in m_nodes)
        {
            if (!node.IsValid)
            {
                continue;
            }
            var pbox = node as PrintBoxNode;
            if (pbox != null)
            {
                pboxes.Add(pbox);
            }
        }
        return pboxes;
    }

    public List<HatchNode> GetHatches()
    {
        var hatches = new List<HatchNode>();
        foreach (var node in m_nodes)
        {
            if (!node.IsValid)
            {
                continue;
            }
            if (node is HatchNode hn)
            {
                hatches.Add(hn);
            }
        }
        return hatches;
    }

    /// <summary>
    /// Built from Nodes, so only valid annotation nodes are returned.
    /// </summary>
    public List<AnnotationNode> GetAnnotationNodes()
    {
        var annotNodes = new List<AnnotationNode>();
        foreach (var node in this.Nodes)
        {
            if (node is AnnotationNode an)
            {
                annotNodes.Add(an);
            }
        }
        return annotNodes;
    }

    /// <summary>
    /// Partial views are never stored in m_nodes; they only replace or join the partial view table.
    /// If the node refuses this part's name, nothing changes.
    /// </summary>
    public void AddNode(PatternNode node)
    {
        if (node is PartialViewNode pv)
        {
            RegisterPartialView(pv);
            return;
        }

        if (!node.AddPartName(ActualName))
        {
            return;
        }

        // Only a node that is new to the list invalidates the boundary caches and the cached area
        // and perimeter.
        if (!m_nodes.Contains(node))
        {
            m_nodes.Add(node);
            m_recalcExtBoundary = true;
            m_recalcBoundaries = true;

            RequiresRedraw = true;

            // Text entities owned by an annotation node stop being tracked as free annotation
            // objects, so they are not shown, hidden, saved or measured twice.
            if (node is AnnotationNode an)
            {
                // That object cannot be annotation object
                foreach (var t in an.TextEntitiesIdList)
                {
                    if (m_annotationObjects.ContainsKey(t))
                    {
                        m_annotationObjects.Remove(t);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The node leaves the list only if it confirms it carried this part's name.
    /// </summary>
    public void RemoveNode(PatternNode node)
    {
        if (node.RemovePartName(ActualName) == true)
        {
            m_nodes.Remove(node);
            m_recalcExtBoundary = true;
            m_recalcBoundaries = true;

            RequiresRedraw = true;
        }
    }

    /// <summary>
    /// After a rename, each node swaps the old part name for the current ActualName.
    /// </summary>
    protected override void RefreshNodes(string oldname)
    {
        foreach (var node in m_nodes)
        {
            node.RemovePartName(oldname);
            node.AddPartName(ActualName);
        }
    }

    /// <summary>
    /// Makes the node list match the given nodes. Shared nodes are kept, nodes only in this part
    /// are removed and the rest are added, each through RemoveNode or AddNode so part names and
    /// caches stay in step.
    /// </summary>
    public void RemapNodes(List<PatternNode> nodes)
    {
        var sharedNodes = m_nodes.Intersect(nodes);
        var nodesToDelete = m_nodes.Except(sharedNodes);
        var nodesToAdd = nodes.Except(sharedNodes);
        // Except is lazy over m_nodes, and RemoveNode changes m_nodes. Enumerating it while
        // removing would throw InvalidOperationException, so the nodes to remove are copied first.
        List<PatternNode> copy = [];
        foreach (var n in nodesToDelete)
        {
            copy.Add(n);
        }
        foreach (var t in copy)
        {
            RemoveNode(t);
        }
        foreach (var n in nodesToAdd)
        {
            AddNode(n);
        }
    }

    public bool ContainsNode(RhinoObject obj)
    {
        // A multi-object node is found by its shared multi-object id. Guid.Empty means the object
        // is not part of one, so its own Id is used.
        var objId = MultiObjectUserData.GetMultiObjectId(obj);
        if (objId == Guid.Empty)
        {
            objId = obj.Id;
        }
        return ContainsNode(objId);
    }
    public bool ContainsNode(Guid nodeid)
    {
        // Matches on RhinoId and includes invalid nodes.
        return m_nodes.FindIndex(x => x.RhinoId == nodeid) != -1;
    }

    /// <summary>
    /// Strips this part's name from every node before emptying the list.
    /// </summary>
    public override void Clear()
    {
        foreach (var node in m_nodes)
        {
            node.RemovePartName(ActualName);
        }
        m_nodes.Clear();
    }

    /// <summary>
    /// An active part always answers true. An inactive part answers false when the node also
    /// belongs to another active part whose valid node set is not the same as this one's, matched
    /// by RhinoId. A part with identical nodes does not block the hide.
    /// </summary>
    protected internal override bool CanNodeBeHidden(PatternNode node, PartManager manager)
    {
        if (IsActive)
        {
            // The part is active, the node can't be hidden
            return true;
        }

        var partNames = node.GetPartNames();
        foreach (var n in partNames)
        {
            if (n == ActualName)
            {
                continue;
            }
            var p = manager.Get(n) as PatternPart;

            if (p != null && p.IsActive && !p.HasSameNodes(this))
            {
                // The node is part of another active part, and shouldn't be hidden
                return false;
            }
        }

        // The node is not part of any active part, so it can be hidden
        return true;
    }

    public HashSet<PatternNode> OwnedGenLines(PartManager manager, PartManager.VisibleState visibleState)
    {
        // A generating line is owned when no other part in the requested visibility state lists it
        // among its part names. Boundary nodes never fail that check, so every boundary generating
        // line counts as owned.
        var parts = manager.GetPatternParts(visibleState);

        var gens = GetGeneratingLines(onlyVisible: false);
        var ownedGens = new HashSet<PatternNode>();
        foreach (var node in gens)
        {
            var allOwned = true;
            foreach (var part in parts)
            {
                // No need to check with ourself
                if (!ReferenceEquals(this, part) && !(node is BoundaryNode) && node.GetPartNames().Contains(part.Name))
                {
                    allOwned = false;
                    break;
                }
            }
            if (allOwned)
            {
                ownedGens.Add(node);
            }
        }
        return ownedGens;
    }

    // Gets the nodes that will be affected by the Hide/Show command
    protected internal HashSet<PatternNode> GetVisibilityAffectedNodes(PartManager manager)
    {
        var visibleParts = manager.GetPatternParts(PartManager.VisibleState.Visible);

        var nodesToAffect = manager.ShowGeneratingLines ?
            GetGeneratingLines(onlyVisible: false) :
            new HashSet<PatternNode>();

        // Null when generating lines are not shown, so the final subtraction below is skipped.
        var genLines = manager.ShowGeneratingLines ?
            new HashSet<PatternNode>() :
            null;

        foreach (var part in visibleParts)
        {
            // No need to check with ourself
            if (!ReferenceEquals(this, part) && part != null)
            {
                if (manager.ShowGeneratingLines)
                {
                    nodesToAffect.ExceptWith(part.GetGeneratingLines(onlyVisible: false));
                    genLines?.UnionWith(part.GetGeneratingLines(onlyVisible: false));
                }
                nodesToAffect.ExceptWith(part.Nodes);
            }
        }
        nodesToAffect.UnionWith(Nodes);
        if (genLines != null)
        {
            nodesToAffect.ExceptWith(genLines);
        }

        var pboxNodes = GetPrintBoxes();
        if (!manager.ShowPrintBoxes)
        {
            nodesToAffect.ExceptWith(pboxNodes);
        }

        var hatchNodes = GetHatches();
        if (!manager.ShowHatches)
        {
            nodesToAffect.ExceptWith(hatchNodes);
        }

        return nodesToAffect;
    }

    /// <summary>
    /// Keeps one partial view per parent id. A view with a different RhinoId replaces the
    /// registered one, whose document object is deleted after it is told it lost its connection. A
    /// view with the same RhinoId just overwrites the entry.
    /// </summary>
    public void RegisterPartialView(PartialViewNode partialView)
    {
        // We update or add the partial view
        if (m_partialViews.ContainsKey(partialView.ParentObjectId))
        {
            var doc = partialView.GetDoc();
            var pv = m_partialViews[partialView.ParentObjectId];
            if (pv.RhinoId != partialView.RhinoId)
            {
                // There is a new version of the partial view (old one were deleted and lost their object when undone), so we delete the registered partial view and write the new one
                pv.LostObjectConnection(doc);
                Utility.DeleteRhinoObject(doc, pv.RhinoId);
            }
        }
        m_partialViews[partialView.ParentObjectId] = partialView;
    }

    /// <summary>
    /// Walks breadth-first from every stored node up through the ancestors of valid dependant
    /// nodes. It collects nodes that do not belong to this part, and a node's valid registered
    /// partial view in place of the node itself. Nodes of this part without such a view are not
    /// collected. onlyVisible filters only what gets collected; the walk still climbs through
    /// hidden nodes.
    /// </summary>
    public HashSet<PatternNode> GetGeneratingLines(bool onlyVisible = false)
    {
        var visited = new HashSet<PatternNode>();
        var nodes = new Queue<PatternNode>(m_nodes);

        while (nodes.Count > 0)
        {
            var node = nodes.Dequeue();
            if (!onlyVisible || node.IsVisible)
            {
                var belongToPart = node.BelongToPart(Name);

                // A valid partial view registered for this node is reported instead of the node,
                // even when the node belongs to the part.
                if (m_partialViews.ContainsKey(node.RhinoId))
                {
                    var partialView = m_partialViews[node.RhinoId];
                    if (partialView != null && partialView.IsValid)
                    {
                        visited.Add(partialView);
                    }
                    else if (!belongToPart)
                    {
                        visited.Add(node);
                    }
                }
                else if (!belongToPart)
                {
                    visited.Add(node);
                }
            }

            // Ancestors are queued without a visited check. A shared ancestor is processed once
            // per path, and the HashSet removes the repeats.
            if (node is DependantNode dn && dn.IsValid)
            {
                foreach (var ancestor in dn.GatherAncestors())
                {
                    nodes.Enqueue(ancestor);
                }
            }
        }

        return visited;
    }

    public bool HasPrintBox()
    {
        foreach (var node in m_nodes)
        {
            if (!node.IsValid)
            {
                continue;
            }
            if (node is PrintBoxNode)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only ids flagged present; deleted annotation objects are skipped.
    /// </summary>
    public HashSet<Guid> GetValidAnnotations()
    {
        var validRhinoId = new HashSet<Guid>();
        foreach (var objId in m_annotationObjects)
        {
            if (objId.Value)
            {
                validRhinoId.Add(objId.Key);
            }
        }
        return validRhinoId;
    }
    /// <summary>
    /// Only present annotation text objects whose font is an engraving font are returned. Ids that
    /// no longer resolve to a text object are skipped.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public List<TextObject> GetFreeTexts()
    {
        // An engraved text is a text with the engraving font in the part
        var doc = Utility.GetDocFromId(DocId);
        var texts = new List<TextObject>();
        foreach (var objId in GetValidAnnotations())
        {
            var tobj = Utility.FindObject(doc, objId) as TextObject;
            if (tobj != null && tobj.TextGeometry.Font.IsEngravingFont)
            {
                texts.Add(tobj);
            }
        }
        return texts;
    }

    // This method handles the case of partname change : /!\ the partname of the node should be changed AFTER calling this method
    public bool AddAnnotationObj(Guid annotationObjId)
    {
        // we need to know we if it is an addition so we can see later if we need to regen
        bool added = false;

        foreach (var an in GetAnnotationNodes())
        {
            if (an.TextEntitiesIdList.Contains(annotationObjId))
            {
                return added;
            }
        }
        if (!m_annotationObjects.ContainsKey(annotationObjId) || !m_annotationObjects[annotationObjId])
        {
            added = true;
            RequiresRedraw = true;
        }
        m_annotationObjects[annotationObjId] = true;

        return added;
    }

    /// <summary>
    /// True whenever the id was tracked, even if it was only flagged deleted.
    /// </summary>
    public bool RemoveAnnotationObj(Guid annotationObjId)
    {
        if (m_annotationObjects.ContainsKey(annotationObjId))
        {
            m_annotationObjects.Remove(annotationObjId);
            return true; // even though it hasn't been added, we going to trigger the callback ManageOrphanObjects after...
        }
        return false;
    }

    /// <summary>
    /// Undo of a deletion: a known id is flagged present again and the part redraws. Unknown ids
    /// are ignored.
    /// </summary>
    internal void OnAnnotationRestored(Guid id)
    {
        if (m_annotationObjects.ContainsKey(id))
        {
            m_annotationObjects[id] = true;
            RequiresRedraw = true;
        }
    }

    /// <summary>
    /// Only the active part claims newly created annotation objects.
    /// </summary>
    internal void OnAnnotationAdded(Guid id)
    {
        if (IsActive)
        {
            AddAnnotationObj(id);
        }
    }

    /// <summary>
    /// The entry is kept as false rather than removed, so OnAnnotationRestored can bring it back
    /// after an undo.
    /// </summary>
    public void OnAnnotationDeleted(Guid annotationObjId)
    {
        if (m_annotationObjects.ContainsKey(annotationObjId))
        {
            RequiresRedraw = true;
            m_annotationObjects[annotationObjId] = false;
        }
    }

    public void ClearAnnotation()
    {
        m_annotationObjects.Clear();
    }

    #region Persistency
    /// <summary>
    /// Writes the present annotation ids as ';'-terminated entries (such as "id1;id2;"), the
    /// category, the semantic's enum name, and the partial view RhinoIds joined by ';' into
    /// Properties.
    /// </summary>
    public void PreSaveHook()
    {
        var sb = new StringBuilder();
        foreach (var objId in m_annotationObjects)
        {
            if (objId.Value)
            {
                sb.Append(objId.Key + ";");
            }
        }

        Properties.Add(CategoryPropName, m_category);
        Properties.Add(TextPropName, sb.ToString());

        // save the semantic info
        Properties.Add(SemanticPropName, m_semantic.ToString());

        var partialViewIds = new List<Guid>();
        foreach (var partialView in m_partialViews)
        {
            partialViewIds.Add(partialView.Value.RhinoId);
        }
        var pvIdsString = string.Join(";", partialViewIds);
        Properties.Add(PartialViewPropName, pvIdsString);
    }

    /// <summary>
    /// Reverses PreSaveHook. Empty pieces come from the trailing ';' and are skipped. Guid.Parse
    /// throws on a malformed annotation id, while partial view ids use TryParse and are skipped
    /// quietly.
    /// </summary>
    public void PostLoadHook()
    {
        if (Properties.HasProperty(TextPropName))
        {
            var data = Properties[TextPropName].Split(';');
            foreach (var id in data)
            {
                if (string.IsNullOrEmpty(id))
                {
                    continue;
                }
                var guid = Guid.Parse(id);
                m_annotationObjects[guid] = true;
            }
        }

        // retrieve the semantic info
        if (Enum.TryParse(Properties.GetValue(SemanticPropName), out PatternPart.Semantic s))
        {
            // A stored semantic name that parses restores the semantic directly.
            m_semantic = s;
        }
        else
        {
            // With no stored or parsable semantic, it is derived from the nodes. m_semantic is
            // still Upper at this point, so IsUpper only checks the nodes: any non-upper node
            // gives Sole.
            m_semantic = IsUpper ? PatternPart.Semantic.Upper : PatternPart.Semantic.Sole;
        }

        // Importing old material
        MaterialManager.ImportMaterialFromPartProps(this);

        // retriving partial views
        if (Properties.HasProperty(PartialViewPropName))
        {
            var data = Properties[PartialViewPropName].Split(';');
            foreach (var id in data)
            {
                if (Guid.TryParse(id, out Guid pvid) == false)
                {
                    continue;
                }

                // Ids that the registry does not resolve to a partial view are dropped.
                var pv = NodeRegistry.Get(DocId, pvid) as PartialViewNode;
                if (pv != null)
                {
                    RegisterPartialView(pv);
                }
            }
        }

        // retrieve the part category
        if (Properties.HasProperty(CategoryPropName))
        {
            m_category = Properties[CategoryPropName];
        }
    }

    /// <summary>
    /// Upper and Sole also push the matching IsUpper flag onto the nodes and their ancestors. Shell
    /// and Anything only change the field. Shell also makes IsActive read false without clearing
    /// m_isActive.
    /// </summary>
    public void SetSemantic(PatternPart.Semantic value)
    {
        m_semantic = value;
        switch (value)
        {
            case PatternPart.Semantic.Upper:
                SetSole(false);
                break;
            case PatternPart.Semantic.Sole:
                SetSole(true);
                break;
            default: break;
        }
    }

    /// <summary>
    /// True when the valid nodes and all their transitive ancestors include at least one upper node
    /// and at least one non-upper node. An empty part gives false.
    /// </summary>
    public bool HasMixedSemantic()
    {
        // We propagate the is upper information
        var nodes = new Queue<PatternNode>();

        var isUpper = false;
        var isSole = false;
        foreach (var node in this.Nodes)
        {
            isUpper |= node.IsUpper;
            isSole |= !node.IsUpper;

            if (node is DependantNode dn)
            {
                foreach (var ancestor in dn.GatherAncestors())
                {
                    nodes.Enqueue(ancestor);
                }
            }
        }

        while (nodes.Count > 0)
        {
            var node = nodes.Dequeue();

            isUpper |= node.IsUpper;
            isSole |= !node.IsUpper;

            if (node is DependantNode dn)
            {
                foreach (var ancestor in dn.GatherAncestors())
                {
                    nodes.Enqueue(ancestor);
                }
            }
        }
        return isUpper && isSole;
    }

    /// <summary>
    /// Sets IsUpper on every valid node and every transitive ancestor. Base curve nodes reached as
    /// ancestors also refresh their upper and sole connection; those listed directly in the part
    /// only get the flag.
    /// </summary>
    private void SetSole(bool isSole)
    {
        // We propagate the is upper information
        var nodes = new Queue<PatternNode>();

        var isUpper = !isSole;
        foreach (var node in this.Nodes)
        {
            node.IsUpper = isUpper;

            if (node is DependantNode dn)
            {
                foreach (var ancestor in dn.GatherAncestors())
                {
                    nodes.Enqueue(ancestor);
                }
            }
        }

        while (nodes.Count > 0)
        {
            var node = nodes.Dequeue();
            node.IsUpper = isUpper;

            if (node is DependantNode dn)
            {
                foreach (var ancestor in dn.GatherAncestors())
                {
                    nodes.Enqueue(ancestor);
                }
            }
            else if (node is BaseCurveNode bn)
            {
                bn.UpdateUpperSoleConnection();
            }
        }
    }

    /// <summary>
    /// Removes the four private keys written by PreSaveHook so they do not stay in Properties after
    /// persistence. The material, allowance, rotation and per-pair keys are left alone.
    /// </summary>
    public void PostPersistencyHook()
    {
        Properties.Remove(TextPropName);
        Properties.Remove(SemanticPropName);
        Properties.Remove(PartialViewPropName);
        Properties.Remove(CategoryPropName);
    }

    public IxdeTo.Exchange.Material GetMaterial()
    {
        // The material id has to be present, parse as a Guid and be known to MaterialManager. Any
        // failure falls back to a lookup by material name.
        if (Properties.HasProperty(MaterialGuidPropName) &&
            Guid.TryParse(Properties[MaterialGuidPropName], out Guid mGuid) &&
            MaterialManager.Materials.ContainsKey(mGuid))
        {
            return MaterialManager.Materials[mGuid];
        }

        return MaterialManager.GetMaterialByName(Properties[MaterialPropName], true);
    }
#endregion
    /// <summary>
    /// Unions the curves of valid nodes at the given size (every curve of a multi-object node), the
    /// geometry of present annotation objects, and processing geometry when includeProc is set.
    /// Annotation geometry does not depend on size.
    /// </summary>
    public BoundingBox GetBoundingBox(string size, bool excludePrintBox, bool includeProc)
    {
        var bbox = BoundingBox.Empty;

        foreach (var node in this.Nodes)
        {
            if (node is PrintBoxNode && excludePrintBox)
            {
                continue;
            }
            if (node is MultiObjectNode mn)
            {
                foreach (var crv in mn.GetMultiCachedCurve(size))
                {
                    bbox.Union(crv.GetBoundingBox(false));
                }
            }
            else
            {
                var crv = node.GetCachedCurve(size);
                if (crv != null)
                {
                    bbox.Union(crv.GetBoundingBox(false));
                }
            }
        }

        // we also have the texts we don't want to miss!!
        var doc = Utility.GetDocFromId(DocId);
        foreach (var objId in m_annotationObjects)
        {
            if (objId.Value)
            {
                var rhinoObj = Utility.FindObject(doc, objId.Key);
                if (rhinoObj != null)
                {
                    bbox.Union(rhinoObj.Geometry.GetBoundingBox(false));
                }
            }
        }

        if (includeProc)
        {
            foreach (var procAppl in m_procApplications)
            {
                bbox.Union(procAppl.Geometry.GetBoundingBox(false));
            }
        }

        return bbox;
    }

    /// <summary>
    /// Leaves processing geometry out.
    /// </summary>
    public BoundingBox GetBoundingBox(string s = "", bool excludePrintBox = false)
    {
        return GetBoundingBox(s, excludePrintBox, false);
    }

    /// <summary>
    /// None returns every application; any other value keeps those whose semantic has that flag
    /// set.
    /// </summary>
    public List<ProcessingApplication> GetProcApplications(ProcessingSemantic semantic = ProcessingSemantic.None)
    {
        var procApps = new List<ProcessingApplication>();
        foreach (var procApp in m_procApplications)
        {
            if (semantic == ProcessingSemantic.None || procApp.Semantic.HasFlag(semantic))
            {
                procApps.Add(procApp);
            }
        }
        return procApps;
    }

    public ProcessingApplication GetProcApplication(Guid id)
    {
        foreach (var pa in m_procApplications)
        {
            if (pa.Id == id)
            {
                return pa;
            }
        }
        return null;
    }

    public void AddProcApplication(ProcessingApplication procAppl)
    {
        m_procApplications.Add(procAppl);
    }

    /// <summary>
    /// A null processing creates nothing and returns null.
    /// </summary>
    public ProcessingApplication AddProcApplication(Processing proc, string notes, GeometryBase geo)
    {
        if (proc == null)
        {
            return null;
        }
        var pa = new ProcessingApplication(proc, geo)
        {
            Notes = notes,
        };
        m_procApplications.Add(pa);
        return pa;
    }

    public void RemoveProcApplication(Guid id)
    {
        m_procApplications.RemoveAll(item => item.Id == id);
    }

    /// <summary>
    /// None clears the list. Otherwise it removes applications with the flag and any whose
    /// Processing is null.
    /// </summary>
    public void ClearProcApplications(ProcessingSemantic semantic = ProcessingSemantic.None)
    {
        if (semantic == ProcessingSemantic.None)
        {
            m_procApplications.Clear();
            return;
        }
        List<int> toDelete = [];
        for (int i = 0; i < m_procApplications.Count; i++)
        {
            if (m_procApplications[i].Processing == null || m_procApplications[i].Semantic.HasFlag(semantic))
            {
                toDelete.Add(i);
            }
        }
        // Indices are removed from highest to lowest so earlier removals do not shift the ones
        // still pending. For example, [1, 3] removes 3 first, then 1.
        for (int i = toDelete.Count - 1; i >= 0; i--)
        {
            m_procApplications.RemoveAt(toDelete[i]);
        }
    }

    // Gets all the curves of the part (simple/boundary), with the print box or not.
    // Useful for highlighting and demoulded canvas creation
    public List<Curve> GetAllCurves(string size = "", bool addPrintBox = true)
    {
        var curves = new List<Curve>();
        foreach (var node in Nodes)
        {
            if (!(addPrintBox == false && node is PrintBoxNode))
            {
                if (node is MultiObjectNode mn)
                {
                    curves.AddRange(mn.GetMultiCachedCurve(size));
                }
                else
                {
                    curves.Add(node.GetCachedCurve(size));
                }
            }
        }
        return curves;
    }

    /// <summary>
    /// The external boundary area minus every internal boundary area. For example, an outer curve
    /// of 100 with holes of 10 and 5 gives 85. Curves missing at the target size are skipped.
    /// </summary>
    public double GetArea(string targetSize = "")
    {
        double area = 0;

        var boundary = GetExternalBoundary();
        // Without an external boundary the areas of all boundaries are simply added, so holes
        // increase the result instead of reducing it.
        if (boundary == null)
        {
            // The part is badly constructed, we make an approximation of the area with the sum of all boundary surface
            foreach (var b in GetBoundaries())
            {
                var crv = b.GetCachedCurve(targetSize);
                if (crv != null)
                {
                    area += MathHelper.CurveArea(crv);
                }
            }
            return area;
        }

        var extCurve = boundary.GetCachedCurve(targetSize);
        if (extCurve != null)
        {
            area = MathHelper.CurveArea(extCurve);
        }

        foreach (var internals in GetInternalBoundaries())
        {
            var internalCurve = internals.GetCachedCurve(targetSize);
            if (internalCurve != null)
            {
                area -= MathHelper.CurveArea(internalCurve);
            }
        }

        return area;
    }

    /// <summary>
    /// Sums the lengths of all boundaries, holes included. For example, an outline of 40 with a
    /// hole of 12 gives 52.
    /// </summary>
    public double GetPeripheral(string targetSize = "")
    {
        var bounds = GetBoundaries();
        double peri = 0;
        foreach (var b in bounds)
        {
            var curve = b.GetCachedCurve(targetSize);
            if (curve != null)
            {
                peri += curve.GetLength();
            }
        }

        return peri;
    }

    /// <summary>
    /// Compares the counts of valid nodes, then checks that each valid node here has the same
    /// RhinoId as some node in the other part.
    /// </summary>
    public bool HasSameNodes(PatternPart other)
    {
        // Checking size...
        if (m_nodes.Count(x => x.IsValid) != other.m_nodes.Count(x => x.IsValid))
        {
            return false;
        }

        // check each boundary are identical
        foreach (var node in m_nodes)
        {
            if (!node.IsValid)
            {
                continue;
            }
            if (other.m_nodes.FindIndex(x => x.RhinoId == node.RhinoId) < 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// True only when every valid node shares one non-empty GradeLikeGroup, which is returned. At
    /// the first different group the output becomes "Mixed" and the result is false. For example,
    /// groups "A", "A", "B" give "Mixed", and no nodes gives null and false.
    /// </summary>
    public bool IsGradingLikeGroup(out string gradeGroup)
    {
        gradeGroup = null;
        foreach (var node in Nodes)
        {
            // A node with a null group met before any group is found is passed over, because the
            // next node's group is taken instead.
            if (gradeGroup == null)
            {
                gradeGroup = node.GradeLikeGroup;
            }
            else if (gradeGroup != node.GradeLikeGroup)
            {
                gradeGroup = "Mixed";
                return false;
            }
        }

        if (string.IsNullOrEmpty(gradeGroup))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// The union of all grading groups reported by the valid nodes.
    /// </summary>
    public HashSet<GradeGroup> GetGradingGroups()
    {
        var groups = new HashSet<GradeGroup>();
        foreach (var n in Nodes)
        {
            groups.UnionWith(n.GetGradingGroups());
        }
        return groups;
    }

    /// <summary>
    /// Shell keeps a part from ever being active. Upper and Sole, applied through SetSemantic, set
    /// the IsUpper flag of the nodes.
    /// </summary>
    public enum Semantic
    {
        Upper, Sole, Shell, Anything
    }
}
