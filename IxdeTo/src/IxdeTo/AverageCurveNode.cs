/*
 * Builds a curve that blends a parent curve with a target curve by a tween fraction, optionally
 * trimmed to a fractional range, and keeps it in the Rhino document. EvaluateNode finds both
 * ancestor objects and their nodes and takes their cached curves for the requested size. It passes
 * them through CreateGeometry and CreateFullGeometry, then adds the result or replaces the
 * existing object, and finally evaluates children. The parent id comes from the base class, while
 * the target id lives in an AncestorRef. Write and Read must keep the same field order, with the
 * later fields gated on the archive version.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

using Utility = IxdeTo.Utility;
using Rhino.DocObjects.Custom;
using Rhino.FileIO;
using System.Drawing;

namespace IxdeTo
{
  /// <summary>
  /// This node represent an average curve connection
  /// 
  /// The average curve is computed between the parent curve and the target curve, weighted by the tween percentage
  /// </summary>
  public class AverageCurveNode : DependantNode
  {
    /// <summary>
    /// Holds the target curve's id; the property setter hands this node to the AncestorRef together
    /// with the new id.
    /// </summary>
    private AncestorRef m_targetLine = new AncestorRef(Guid.Empty, null);
    #region properties
    public Guid TargetLineId { get { return m_targetLine.Get (); } set { m_targetLine.Set (value, this); } }
    // We will use this piece of information to create a partial of this node
    private double m_percentagePartialStart = -1;
    private double PercentPartialStart { get { return m_percentagePartialStart; } set { m_percentagePartialStart = value; } }
    private double m_percentagePartialEnd = -1;
    private double PercentPartialEnd { get { return m_percentagePartialEnd; } set { m_percentagePartialEnd = value; } }

    private bool m_useRhinoMean; // legacy flag, kept for serialization compatibility, not used anymore

    /// <summary>
    /// The setter accepts any value unchecked; archives older than Version2026R0 leave it at 0.5.
    /// </summary>
    private double m_tweenPercentage = 0.5;
    public double TweenPercentage
    {
      get { return m_tweenPercentage; }
      set { m_tweenPercentage = value; }
    }
    #endregion
    #region ctors
    public AverageCurveNode ()
      : base (null)
    { }

    internal AverageCurveNode (RhinoDoc doc)
      : base (doc)
    { }

    /// <summary>
    /// The target id is set before the node is attached as a child of parent, so parent must be a
    /// live node.
    /// </summary>
    public static AverageCurveNode Create (RhinoDoc doc, PatternNode parent, Guid targetId)
    {
      AverageCurveNode node = new AverageCurveNode (doc);
      node.TargetLineId = targetId;
      parent.AddChild (node);
      return node;
    }
    #endregion
    public Curve CreateGeometry (Curve parentCurve, Curve targetCurve)
    {
      Curve fullCurve = CreateFullGeometry (parentCurve, targetCurve, this.m_tweenPercentage);

      if (fullCurve == null)
        return null;

      // Trimming applies when either bound is positive; for example start 0.2 and end -1 is
      // trimmed, while start 0 and end -1 returns the full curve.
      if (m_percentagePartialStart > 0 || m_percentagePartialEnd > 0) {
        return CreatePartializedGeometry (fullCurve, m_percentagePartialStart, m_percentagePartialEnd);
      }
      else
        return fullCurve;
    }

    /// <summary>
    /// Computes the average curve between the two curves, weighted by tweenPerc
    /// </summary>
    public static Curve CreateFullGeometry (Curve parentCurve, Curve secondCurve, double tweenPerc)
    {
      //v2.5 now we need to check if the direction of the two curves is similar;
      var firstCurve = parentCurve;
      // Only a duplicate is reversed, so the target node's cached curve is never flipped in place.
      var secondNewCurve = secondCurve;
      // we need to check if the curves are traversed in the same direction before comparing them:
      if (!Curve.DoDirectionsMatch (parentCurve, secondCurve)) {
          secondNewCurve = secondCurve.DuplicateCurve ();
          secondNewCurve.Reverse ();
      }

      return MathHelper.AverageCurve(firstCurve, secondNewCurve, tweenPerc);
    }

    public override bool EvaluateNode (string size = "")
    {
      var doc = GetDoc ();
      var rhLine = Utility.FindObject (doc, ParentObjectId);
      if (rhLine == null) {
        Logger.Error ("Cannot retrieve parent object for average curve");
        return false;
      }

      // Both ancestor nodes are needed, first to read their size-specific cached curves and later
      // to register this node with them.
      var firstNode = NodeRegistry.AcquireNode (doc, rhLine);
      if (firstNode == null) {
        Logger.Error ("Cannot retrieve node for average curve");
        return false;
      }

      var secondLine = Utility.FindObject (doc, TargetLineId);
      if (secondLine == null) {
        Logger.Error ("Cannot retrieve object for average curve");
        return false;
      }

      var secondNode = NodeRegistry.AcquireNode(doc, secondLine);
      if (secondNode == null) {
        Logger.Error ("Cannot retrieve node for average curve");
        return false;
      }

      // v2.1 Important, the size of the parent SHOULD be defined in the
      // evaluation of the parent node, so that we can skip the complicated
      // persistency process
      var firstCurve = firstNode.GetPureCachedCurve(size, false);
      
      // A missing parent curve fails silently, unlike the target curve check below.
      if (firstCurve == null)
        return false;

      var secondCurve = secondNode.GetPureCachedCurve (size, false);
      if (secondCurve == null) {
        Logger.Error ("Cannot retrieve target curve for average curve");
        return false;
      }

      var crv = CreateGeometry (firstCurve, secondCurve);
      if (crv != null) {

        // Only the first successful evaluation adds a document object with an object-sourced
        // default colour and a generated name, then passes this node to both ancestors with
        // Guid.Empty; later evaluations replace the existing object in place.
        if (this.RhinoId == Guid.Empty) {
          ObjectAttributes attributes = doc.CreateDefaultAttributes ();
          attributes.ColorSource = ObjectColorSource.ColorFromObject;
          attributes.ObjectColor = this.GetDefaultNodeColor ();
          attributes.Name = this.GenerateName ();
          this.RhinoId = AddCurve (doc, crv, attributes, size);
          firstNode.ReplaceChild(this, Guid.Empty);
          secondNode.ReplaceDependent(this, Guid.Empty);
        }
        else
          ReplaceCurve (doc, this.RhinoId, crv, size, true);
      }
      else {
        Logger.Error ("AverageCurve.CreateGeometry failed and returned null");
        return false;
      }

      // v2.1 upon evalutation of a node it automatically sends the evaluation
      // message to its children
      EvaluateChildren(doc, size);

      return true;
    }

    public override bool SetPartialization (double startParam, double endParam)
    {
      // Converts curve parameters into the stored start and end fractions that CreateGeometry uses
      // for trimming.
      return FromParamToPercentage (startParam, endParam, out m_percentagePartialStart, out m_percentagePartialEnd);
    }
    #region virtual methods
    protected internal override void Write (IOutputArchive archive, uint version)
    {
      base.Write (archive, version);
      archive.WriteGuid (TargetLineId);
      archive.WriteDouble (m_percentagePartialStart);
      archive.WriteDouble (m_percentagePartialEnd);
      archive.WriteBool (m_useRhinoMean);
      archive.WriteDouble (m_tweenPercentage);
    }

    protected internal override void Read (IInputArchive archive, uint version)
    {
      // Fields are read in the order Write emits them, so a mismatch would shift every later
      // value.
      base.Read (archive, version);
      this.TargetLineId = archive.ReadGuid ();
      m_percentagePartialStart = archive.ReadDouble ();
      if (m_percentagePartialStart > 1.0 || m_percentagePartialStart < 0.0)
        m_percentagePartialStart = -1.0;
      m_percentagePartialEnd = archive.ReadDouble ();
      if (m_percentagePartialEnd > 1.0 || m_percentagePartialEnd < 0.0)
        m_percentagePartialEnd = -1.0;
      // Bounds within 0.01 of each other collapse to an empty range and both revert to -1; for
      // example 0.5 and 0.505 give the untrimmed curve.
      if (RhinoMath.EpsilonEquals (m_percentagePartialEnd, m_percentagePartialStart, 0.01)) {
        m_percentagePartialEnd = -1.0;
        m_percentagePartialStart = -1.0;
      }

      // The legacy flag is still consumed from Version2020R1 onward so that the tween value after
      // it lines up.
      if (version >= Persistency.Version2020R1)
        m_useRhinoMean = archive.ReadBool ();
      if (version >= Persistency.Version2026R0) {
        m_tweenPercentage = archive.ReadDouble ();
      }
        
    }

    #endregion
    protected internal override string GenerateName ()
    {
      if (ProgressiveId == -1)
        SetProgressiveId ();
      return I18n.Tr ("average curve") + " (" + ProgressiveId + ")";
    }
    protected override Color ExtractNodeColor ()
    {
      return NodeSettings.AverageCurveColor;
    }
    protected override void FillWithSpecificAncestors (List<PatternNode> ancestors)
    {
      PatternNode targetNode = NodeRegistry.Get (DocId, TargetLineId);
      if (targetNode != null)
        ancestors.Add (targetNode);
    }

    public override Curve GetFullCurve ()
    {
      // Unlike EvaluateNode, this rebuilds from the parent geometry and the target object's raw
      // geometry rather than from size-specific caches.
      Curve crv = null;

      var sourcecrv = GetParentGeometry ("", true);
      var rhObj = Utility.FindObject (GetDoc (), TargetLineId);
      if (sourcecrv != null && rhObj != null) {
        var secondCrv = rhObj.Geometry as Curve;
        crv = CreateGeometry (sourcecrv, secondCrv);
      }

      return crv;
    }
    /// <summary>
    /// Tell this mapped node to replace its target map node by a new id
    /// </summary>
    /// <param name="idMap"></param>
    protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
    {
      // An id found as a map key is remapped; one that is only a map value is already new and
      // kept; one absent from both marks the result invalid while the other id is still processed.
      bool valid = true;
      if (idMap.ContainsKey(ParentObjectId))
        ParentObjectId = idMap[ParentObjectId];
      else if (!idMap.ContainsValue(ParentObjectId))
        valid = false;

      if (idMap.ContainsKey(TargetLineId))
        TargetLineId = idMap[TargetLineId];
      else if (!idMap.ContainsValue(TargetLineId))
        valid = false;
      return valid;
    }

    protected override bool ExecuteReplacement (PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
    {
      // Case one: the target itself was replaced, so the target follows the new node, and if that
      // new node is the parent, oldAncestor adopts this node as a child.
      if (oldAncestor.RhinoId == TargetLineId) {
        TargetLineId = newAncestor.RhinoId;
        if (newAncestor.RhinoId == ParentObjectId)
          oldAncestor.AddChild (this);
      }
      else if (newAncestor.RhinoId == TargetLineId) {
        // Case two: the new node already was the target, so parent and target swap roles.
        TargetLineId = oldAncestor.RhinoId;
        newAncestor.AddChild (this);
      }
      else {
        // Otherwise the parent was replaced: this node is detached from the old parent and
        // attached to the new one.
        oldAncestor.RemoveDependent (this);
        newAncestor.AddChild (this);
      }

      return true;
    }

    /// <summary>
    /// To copy paste, when the copy doesn't have an ancestor pasted together, an average curve node will be 
    /// created with the first ancestor found and the same target point
    /// </summary>
    protected override DependantNode CloneNode ()
    {
      PatternNode parentNode = NodeRegistry.Get (DocId, ParentObjectId);
      // RhinoId is not copied, so the clone adds its own document object on first evaluation; the
      // partial bounds and tween value are copied.
      AverageCurveNode newNode = Create (GetDoc (), parentNode, this.TargetLineId);
      newNode.PercentPartialStart = m_percentagePartialStart;
      newNode.PercentPartialEnd = m_percentagePartialEnd;
      newNode.m_tweenPercentage = m_tweenPercentage;
      return newNode;
    }

    protected internal override bool FillWithPreview (ref Dictionary<Guid, Curve> previewDict)
    {
      Curve curve1;
      // Curves already in previewDict take precedence over cached ones, so previews from ancestors
      // in the same pass feed through.
      if (!previewDict.ContainsKey (ParentObjectId)) {

        var parentNode = NodeRegistry.Get (DocId, ParentObjectId);
        if (parentNode == null)
          return false;
        curve1 = parentNode.GetCachedCurve ();
      }
      else {
        curve1 = previewDict [ParentObjectId];
      }

      Curve curve2;

      if (!previewDict.ContainsKey (TargetLineId)) {

        var node = NodeRegistry.Get (DocId, TargetLineId);
        if (node == null)
          return false;
        curve2 = node.GetCachedCurve ();
      }
      else {
        curve2 = previewDict [TargetLineId];
      }

      var geometry = CreateGeometry (curve1, curve2);

      // The result is stored under this node's id even when CreateGeometry returned null, and the
      // method still reports success.
      previewDict [RhinoId] = geometry;
      return true;
    }

    public override NodeSemantic GetNodeSemantic ()
    {
      return NodeSemantic.AverageCurve;
    }
  }
}
