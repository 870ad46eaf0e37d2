/*
 * Keeps a Rhino hatch filled inside the curve of a parent BoundaryNode, cut by hole curves from
 * the same pattern part. EvaluateNode takes the parent's curve for a size, subtracts the holes
 * chosen by HatchData.IncludeHoles, builds the hatch and caches it. Only the base size (empty size
 * string) adds or replaces the document object, while graded sizes live only in a per-size cache.
 * The m_objectReplacing flag marks replacements the node makes itself, so ObjectReplaced ignores
 * them and re-queues evaluation only after outside edits. HatchData holds the user settings and is
 * written after the base node data.
 */
namespace IxdeTo;

using System;
using System.Drawing;
using System.Collections.Generic;
using System.Runtime;

using IxdeTo.Parts;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;


public class HatchNode : DependantNode
{
    public HatchData? Data { get; set; }

    /// <summary>
    /// Base-size hatch, stored as a duplicate; graded results sit in m_gradedHatchCache keyed by
    /// size.
    /// </summary>
    private Hatch? m_cachedHatch = null;
    private Dictionary<string, Hatch> m_gradedHatchCache = new Dictionary<string, Hatch>();

    private void CacheHatch(Hatch hatch, string targetSize)
    {
        // A new base hatch clears all graded entries, since they were built from the old one; a
        // graded call stores the hatch itself, or the base hatch when given null.
        if (String.IsNullOrEmpty(targetSize))
        {
            m_cachedHatch = hatch.Duplicate() as Hatch;
            m_gradedHatchCache.Clear();
        }
        else
        {
            hatch ??= m_cachedHatch;
            m_gradedHatchCache[targetSize] = hatch;
        }
    }

    public Hatch? GetCachedHatch(string targetSize = "")
    {
        if (string.IsNullOrEmpty(targetSize))
        {
            return m_cachedHatch;
        }

        if (m_gradedHatchCache.TryGetValue(targetSize, out Hatch? cachedHatch))
        {
            return cachedHatch;
        }

        // No cache for this size - fall back to the ungraded hatch
        return m_cachedHatch;
    }

    /// <summary>
    ///   Caches the hatch and, for the base size, adds it to the document on the current layer.
    /// </summary>
    /// <param name="doc">context document</param>
    /// <param name="hatch">hatch to add</param>
    /// <param name="attr">object attributes</param>
    /// <param name="size">target size, empty for the base size</param>
    /// <returns>The id of the added object.</returns>
    private Guid AddHatch(RhinoDoc doc, Hatch hatch, ObjectAttributes attr, string size)
    {
        // The cache is filled before the size check, so a graded call still stores its hatch
        // before the exception below.
        CacheHatch(hatch, size);

        if (String.IsNullOrEmpty(size))
        {
            // The object goes on the document's current layer, not on the parent's layer.
            attr.LayerIndex = doc.Layers.CurrentLayer.Index;
            return doc.Objects.Add(hatch, attr);
        }

        throw new Exception("You are trying to grade a hatch that has not yet been evaluated");
    }

    private bool ReplaceHatch(RhinoDoc doc, Guid id, Hatch hatch, string size, bool cache = true,
        bool bringToFront = false)
    {
        if (cache)
        {
            CacheHatch(hatch, size);
        }

        // Graded sizes have no document object, so caching is all they need.
        if (!String.IsNullOrEmpty(size))
        {
            return true;
        }

        // The previous flag value is restored rather than cleared, so a nested call does not end
        // an outer replacement early; ObjectReplaced reads it to skip this change.
        var prevReplacing = m_objectReplacing;
        m_objectReplacing = true;
        bool value = doc.Objects.Replace(id, hatch);
        m_objectReplacing = prevReplacing;

        if (bringToFront)
        {
            var obj = Utility.FindObject(doc, id);
            if (obj != null)
            {
                // Setting DisplayOrder to the object count places the hatch after the existing
                // objects in draw order.
                obj.Attributes.DisplayOrder = doc.Objects.Count;
                doc.Objects.ModifyAttributes(obj.Id, obj.Attributes, true);
            }
        }

        if (!value || !IsVisible)
        {
            m_requireReevaluation = true; // the hatch was replaced -> re-evaluate, so we recreate it not visible
        }

        return value;
    }

    public HatchNode() : base((RhinoDoc?)null)
    {
    }

    internal HatchNode(RhinoDoc doc)
        : base(doc)
    {
    }

    /// <summary>
    /// Returns null unless the document has a PartManager and the parent is a BoundaryNode with at
    /// least one part name. Create assigns no RhinoId, and EvaluateNode adds a document object when
    /// RhinoId is Guid.Empty.
    /// </summary>
    public static HatchNode Create(PatternNode parent)
    {
        // Check that we have at least one part in the document.
        PartManager? manager = PartManager.AcquireFromDoc(parent.GetDoc());
        if (manager == null)
        {
            return null;
        }

        if (parent is not BoundaryNode parentBoundaryNode || parentBoundaryNode.GetPartNames().Length == 0)
        {
            return null;
        }

        var self = new HatchNode(parent.GetDoc());
        parent.AddChild(self);
        self.ParentObjectId = parent.RhinoId;

        return self;
    }

    protected override DependantNode? CloneNode()
    {
        // Clones by creating a fresh hatch under the same parent through Create, so it fails in
        // the same cases, then copies the settings and the colour of this hatch's object.
        var parentNode = NodeRegistry.Get(DocId, ParentObjectId);
        var node = Create(parentNode);
        if (node == null)
        {
            return null;
        }
        node.Data = Data?.Duplicate();

        var obj = Utility.FindObject(parentNode.GetDoc(), RhinoId);
        if (obj != null)
        {
            node.SetColor(obj.Attributes.ColorSource, obj.Attributes.ObjectColor);
        }

        return node;
    }

    public void SetColor(ObjectColorSource source, Color? objectColor = null)
    {
        // Writes straight to the document object's attributes; a null colour is stored as black,
        // and with no object nothing changes.
        var obj = GetDoc().Objects.Find(RhinoId);
        if (obj == null)
        {
            return;
        }

        obj.Attributes.ColorSource = source;
        obj.Attributes.ObjectColor = objectColor ?? Color.Black;
        obj.CommitChanges();
    }


    public Color Color
    {
        get
        {
            // Resolves the colour actually shown: layer colour, the parent boundary's node colour,
            // material diffuse colour, or the object's own colour; black when there is no object.
            var obj = GetDoc().Objects.Find(RhinoId);
            if (obj == null)
            {
                return Color.Black;
            }


            switch (obj.Attributes.ColorSource)
            {
                case ObjectColorSource.ColorFromLayer:
                    return GetDoc().Layers[obj.Attributes.LayerIndex].Color;
                case ObjectColorSource.ColorFromParent:
                    var parent = (NodeRegistry.Get(DocId, ParentObjectId) as BoundaryNode);
                    return parent.GetNodeColor();
                case ObjectColorSource.ColorFromMaterial:
                    return GetDoc().Materials[obj.Attributes.MaterialIndex].DiffuseColor;
                default:
                    return obj.Attributes.ObjectColor;
            }
        }
    }

    public override bool EvaluateNode(string targetSize = "")
    {
        RhinoDoc doc = GetDoc();
        // The parent's curve is fetched for this same size; a null curve, or a missing PartManager
        // or part, stops evaluation with false.
        var parentBoundary = NodeRegistry.Get(doc, ParentObjectId) as BoundaryNode;
        Curve? parentCurve = parentBoundary?.GetPureCachedCurve(targetSize);
        if (parentCurve == null)
            return false;

        PartManager? manager = PartManager.AcquireFromDoc(doc);
        if (manager == null)
            return false;

        var part = manager.Get(Data.PartName) as PatternPart;
        if (part == null)
            return false;


        // Collect explicit hole curves (inner boundaries, stabs, markers).
        List<Curve> holeCrvs = new List<Curve>();
        // Each flag of IncludeHoles adds its own set of curves; e.g. InternalBoundaries|Markers
        // (value 5) cuts inner boundaries and markers but not stabs.
        if (Data.IncludeHoles.HasFlag(HatchData.EHoleCurves.InternalBoundaries))
        {
            holeCrvs.AddRange(RetrieveInternalBoundaries(doc, part, targetSize, parentBoundary));
        }

        if (Data.IncludeHoles.HasFlag(HatchData.EHoleCurves.Stabs))
        {
            var stabs = part.GetNodesBySemantic(NodeSemantic.Stab);
            foreach (var stab in stabs)
            {
                // A stab built from several objects contributes all of its curves for this size.
                var multiObject = stab as MultiObjectNode;
                if (multiObject != null)
                {
                    holeCrvs.AddRange(multiObject.GetMultiCachedCurve(targetSize));
                    continue;
                }

                Curve? stabCurve = stab.GetCachedCurve(targetSize);
                if (stabCurve != null)
                    holeCrvs.Add(stabCurve);
            }
        }

        if (Data?.IncludeHoles.HasFlag(HatchData.EHoleCurves.Markers) == true)
        {
            var markers = part.GetNodesBySemantic(NodeSemantic.Marker);
            foreach (var marker in markers)
            {
                Curve? markerCurve = marker.GetCachedCurve(targetSize);
                if (markerCurve != null)
                    holeCrvs.Add(markerCurve);
            }
        }

        // Create boolean difference to produce a planar curve with holes.
        Curve[]? regions = null;
        // With no holes the parent curve is hatched as is, skipping the boolean operation.
        if (holeCrvs.Count != 0)
        {
            regions = Curve.CreateBooleanDifference(parentCurve, holeCrvs);
        }
        else
        {
            regions = new Curve[] { parentCurve };
        }

        var hatchObj2 = doc.Objects.Find(RhinoId) as HatchObject;

        // Only the first hatch is kept, even if the regions give several.
        Hatch[] hs = Hatch.Create(regions, Data.PatternIndex, Data.Rotation, Data.Scale);
        if (hs == null || hs.Length == 0)
        {
            return false;
        }

        // The first outer boundary curve of that hatch becomes the node's cached curve for the
        // size.
        Curve[] crvs = hs[0]?.Get3dCurves(true);
        if (crvs == null || crvs.Length == 0)
        {
            return false;
        }

        Curve crv = crvs[0];
        CacheCurve(crv, targetSize);

        // Add new hatch to document if this is a newly created hatch
        if (RhinoId == Guid.Empty)
        {
            // RhinoId is Guid.Empty here, so ReplaceChild gets the old empty id along with the
            // node, which now carries the new object's id; a graded call reaching this branch
            // throws in AddHatch.
            Guid prevRhinoId = RhinoId;
            ObjectAttributes attr = new ObjectAttributes();
            attr.Name = GenerateName();
            RhinoId = AddHatch(doc, hs[0], attr, targetSize);
            parentBoundary.ReplaceChild(this, prevRhinoId);
        }
        // Otherwise re-create the hatch
        else if (hatchObj2 != null)
        {
            // An id whose document object is not a HatchObject is neither added nor replaced, and
            // evaluation still reports success.
            ReplaceHatch(doc, RhinoId, hs[0], targetSize);
        }


        return true;
    }

    /// <summary>
    /// Gives the inner boundary curves to cut for this size. With a stored list, each id is looked
    /// up in NodeRegistry, and ids that no longer resolve or have no curve for the size are
    /// skipped.
    /// </summary>
    private List<Curve> RetrieveInternalBoundaries(RhinoDoc doc, PatternPart part, string targetSize, BoundaryNode? parentBoundary)
    {
        var crvs = new List<Curve>();

        if (Data.InternalBoundaries == null) // not initialized, null by default - regular behavior (all boundaries)
        {
            // use dynamic association
            var internalBoundaries = part.GetInternalBoundaries();
            if(internalBoundaries.Contains(parentBoundary))
                return crvs; // an internal boundary gets no holes
            
            foreach (var innerBoundary in part.GetInternalBoundaries())
            {
                Curve? innerCurve = innerBoundary?.GetPureCachedCurve(targetSize);
                if (innerCurve != null)
                    crvs.Add(innerCurve);
            }
        }
        else
        {
            // use stored association
            foreach (var guid in Data.InternalBoundaries)
            {
                var node = NodeRegistry.Get(doc, guid);
                var innerCurve = node?.GetPureCachedCurve(targetSize);
                if (innerCurve != null)
                    crvs.Add(innerCurve);
            }
        }
        
        return crvs;
    }

    public override Curve? GetFullCurve()
    {
        return null;
    }

    public override NodeSemantic GetNodeSemantic()
    {
        return NodeSemantic.Hatch;
    }

    protected override bool ExecuteReplacement(PatternNode? oldAncestor, PatternNode? newAncestor,
        DependantNode.ReplacementType type)
    {
        // Moves the hatch from one boundary to another. Both must be BoundaryNodes, and the hatch
        // is removed from the old one before joining the new one and taking its id as
        // ParentObjectId. If removal fails, the node stays where it was.
        BoundaryNode? boundaryOld = oldAncestor as BoundaryNode;
        BoundaryNode? boundaryNew = newAncestor as BoundaryNode;
        if (boundaryOld == null || boundaryNew == null)
        {
            Logger.Error("Cannot replace ancestor with non-boundary node");
            return false;
        }

        if (!boundaryOld.RemoveDependent(this))
        {
            Logger.Error("Cannot remove hatch node from parent boundary node");
            return false;
        }

        boundaryNew.AddChild(this);
        ParentObjectId = boundaryNew.RhinoId;

        return true;
    }

    protected override Color ExtractNodeColor()
    {
        return Color;
    }

    protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
    {
    }

    protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewList)
    {
        // Adds nothing to the preview list and reports success.
        return true;
    }

    protected internal override string GenerateName()
    {
        // Assigns a progressive id on first use, giving names such as "hatch (2)" in the current
        // language.
        if (ProgressiveId == -1)
            SetProgressiveId();
        return I18n.Tr("hatch") + " (" + ProgressiveId.ToString() + ")";
    }

    protected internal override void ObjectReplaced(RhinoDoc doc, RhinoObject oldObject, RhinoObject newObject)
    {
        // Base handling runs for every replacement; only outside edits queue a re-evaluation,
        // which rebuilds the hatch from the parent.
        base.ObjectReplaced(doc, oldObject, newObject);
        if (m_objectReplacing)
        {
            return; // this object was replaced by us, so we don't want to handle this
        }

        EnqueueForLateEvaluation();
    }

    protected internal override void Read(IInputArchive archive, uint version)
    {
        base.Read(archive, version);

        // HatchData follows the base node data in the archive, in the same order Write uses.
        Data = new HatchData();
        Data.Read(archive, version);
    }

    protected internal override void Write(IOutputArchive archive, uint version)
    {
        base.Write(archive, version);

        Data.Write(archive, version);
    }

    //need to be static since it is used also for the UI
    public static Dictionary<string, HatchData?> GetCurrentHatches(RhinoDoc doc)
    {
        // Maps each pattern part's name, visible or not, to the data of its first hatch. Parts
        // without hatches are left out, and a later part with the same name overwrites an earlier
        // one.
        var parts = PartManager.AcquireFromDoc(doc).GetPatternParts(PartManager.VisibleState.All);
        Dictionary<string, HatchData?> currentHatches = new Dictionary<string, HatchData?>();
        foreach (var part in parts)
        {
            var fundamentalHatches = part.GetHatches();
            if (fundamentalHatches?.Count > 0)
            {
                currentHatches[part.Name] = fundamentalHatches[0].Data;
            }
        }

        return currentHatches;
    }

    public class HatchData
    {
        [Flags]
        public enum EHoleCurves
        {
            None = 0,
            InternalBoundaries = 1 << 0,
            Stabs = 1 << 1,
            Markers = 1 << 2,
        }

        public Guid Id { get; set; }

        public string PartName { get; set; }

        public Color ObjectColor { get; set; }

        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromObject;

        public int PatternIndex { get; set; }

        /// <summary>
        /// Defaults for a new hatch: scale 4, opacity 180, and only inner boundaries cut as holes.
        /// </summary>
        public double Scale { get; set; } = 4.0;

        public double Rotation { get; set; }

        public byte Opacity { get; set; } = 180;

        public EHoleCurves IncludeHoles { get; set; } = EHoleCurves.InternalBoundaries;

        /// <summary>
        /// Null means boundaries are searched at every evaluation; an empty list means none are
        /// cut until it is saved, as it is read back as null.
        /// </summary>
        public List<Guid> InternalBoundaries { get; set; } // if initialized as null, will search dynamically at each grading

        public HatchData()
        {
        }

        public HatchData(Guid id, string partName, Color objColor, ObjectColorSource source, int patternIndex)
        {
            Id = id;
            PartName = partName;
            ObjectColor = objColor;
            ColorSource = source;
            PatternIndex = patternIndex;
        }

        internal protected void Read(IInputArchive archive, uint version)
        {
            // Fields are read in exactly the order Write stores them; Opacity is saved as an int
            // and cast back to a byte.
            Id = archive.ReadGuid();
            PartName = archive.ReadString();
            ObjectColor = archive.ReadColor();
            Opacity = (byte)archive.ReadInt();
            ColorSource = (ObjectColorSource)archive.ReadInt();
            PatternIndex = archive.ReadInt();
            Scale = archive.ReadDouble();
            Rotation = archive.ReadDouble();
            IncludeHoles = (EHoleCurves)archive.ReadInt();

            // Older files have no list, leaving it null, which selects the dynamic search. An empty
            // list is read as null too: Write stores the dynamic search as an empty list.
            if (version >= Persistency.Version2025R2)
            {
                Guid[] ids = archive.ReadGuidArray();
                InternalBoundaries = ids.Length > 0 ? new List<Guid>(ids) : null;
            }
        }

        internal protected void Write(IOutputArchive archive, uint version)
        {
            archive.WriteGuid(Id);
            archive.WriteString(PartName);
            archive.WriteColor(ObjectColor);
            archive.WriteInt(Opacity);
            archive.WriteInt((int)ColorSource);
            archive.WriteInt(PatternIndex);
            archive.WriteDouble(Scale);
            archive.WriteDouble(Rotation);
            archive.WriteInt((int)IncludeHoles);
            if (version >= Persistency.Version2025R2) archive.WriteGuidArray(InternalBoundaries ?? new List<Guid>());
        }

        public HatchData Duplicate()
        {
            return new HatchData(Id, PartName, ObjectColor, ColorSource, PatternIndex)
            {
                Opacity = Opacity,
                Scale = Scale,
                Rotation = Rotation,
                IncludeHoles = IncludeHoles,
            };
        }
    }
}
