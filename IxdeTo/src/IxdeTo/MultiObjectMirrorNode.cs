/*
 * Mirrors a group of parent curves across one mirror curve, keeping the mirror line's id in an
 * AncestorRef next to the inherited parent link. CreateGeometry reflects each cached parent curve
 * across a vertical plane through the mirror line, and EvaluateNode wraps the base evaluation to
 * keep the mirror line's dependent entry in step when the node's RhinoId changes. Read and Write
 * append the mirror line id after the base data, so both must keep that order. Replacement, id
 * remapping, previews and splitting into per-curve MirrorNodes all treat the mirror line as a
 * second ancestor.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;

namespace IxdeTo
{
  public class MultiObjectMirrorNode : MultiObjectNode
  {
    private AncestorRef m_mirrorLine = new AncestorRef(Guid.Empty, null);

    public MultiObjectMirrorNode() : base (null) { }
    internal MultiObjectMirrorNode(RhinoDoc doc) : base(doc) { }

    /// <summary>
    /// MirrorLine is set to the RhinoId of the node AcquireNode returns for the object, not to the
    /// object's id directly.
    /// </summary>
    public static MultiObjectMirrorNode Create(MultiObjectNode parent, RhinoObject mirrorLine)
    {
      MultiObjectMirrorNode newNode = new MultiObjectMirrorNode(parent.GetDoc());

      parent.AddChild(newNode);
      PatternNode returnNode = NodeRegistry.AcquireNode(parent.GetDoc(), mirrorLine, false);
      newNode.MirrorLine = returnNode.RhinoId;

      return newNode;
    }

    public Guid MirrorLine
    {
      get { return m_mirrorLine.Get(); }
      set { m_mirrorLine.Set(value, this); }
    }

    protected internal override void Write(IOutputArchive archive, uint version)
    {
      
      base.Write(archive, version);

      // Written after the base data; Read takes the id back in the same position.
      archive.WriteGuid(MirrorLine);
    }

    protected internal override void Read(IInputArchive archive, uint version)
    {
      base.Read(archive, version);

      MirrorLine = archive.ReadGuid();
    }

    public override List<Rhino.Geometry.Curve> CreateGeometry(Rhino.Geometry.Curve targetCurve = null, string size = "")
    {
      MultiObjectNode target = NodeRegistry.Get<MultiObjectNode>(DocId, ParentObjectId);
      if (target == null)
      {
        return new List<Curve>();
      }

      PatternNode mirrorLine = NodeRegistry.Get(DocId, MirrorLine);
      if (mirrorLine == null)
      {
        return new List<Curve>();
      }

      Curve mirrorCurve = mirrorLine.GetPureCachedCurve(size);
      // The plane normal is the start-to-end direction crossed with Z, so only the endpoints count
      // and a curved mirror line acts as its chord. Example: a line from (0,0,0) to (2,0,0) gives
      // (2,0,0) × (0,0,1) = (0,-2,0), unitized to (0,-1,0), so points are reflected in y.
      Vector3d mirrorDirection = mirrorCurve.PointAtEnd - mirrorCurve.PointAtStart;
      mirrorDirection = Vector3d.CrossProduct(mirrorDirection, Vector3d.ZAxis);
      mirrorDirection.Unitize();

      List<Curve> objectList = target.GetPureMultiCacheCurve(size);
      if(objectList == null || objectList.Count == 0)
      {
        return new List<Curve>();
      }

      List<Curve> returnedCopies = new List<Curve>();

      // Each curve is duplicated so the cached curves stay untouched; a curve whose Transform
      // fails is dropped, so the list can be shorter than the input.
      foreach(Curve curve in objectList)
      {
        Curve mirrored = curve.DuplicateCurve();
        Transform transform = Transform.Mirror(mirrorCurve.PointAtStart, mirrorDirection);
        if(mirrored.Transform(transform))
        {
          returnedCopies.Add(mirrored);
        }
      }

      return returnedCopies;
    }

    public override bool EvaluateNode(string size = "")
    {
      // A new RhinoId after base evaluation means the mirror line node still lists the old id as
      // its dependent, so that entry is replaced.
      Guid pastRhinoId = this.RhinoId;
      bool retValue = base.EvaluateNode(size);


      // If we changed the rhino id, we need to update the mirror line
      if(retValue && pastRhinoId != this.RhinoId)
      {
        var mirrorLine = NodeRegistry.Get(DocId, MirrorLine);
        if(mirrorLine != null)
        {
          mirrorLine.ReplaceDependent(this, pastRhinoId);
        }
      }

      return retValue;
    }

    protected override System.Drawing.Color ExtractNodeColor()
    {
      return NodeSettings.MirrorColor;
    }
    protected internal override string GenerateName()
    {
      if(ProgressiveId == -1)
      {
        SetProgressiveId();
      }
      return I18n.Tr($"mirrored multi-object") + " (" + ProgressiveId.ToString() + ")";
    }

    protected override DependantNode CloneNode()
    {
      var ancetre = NodeRegistry.Get<MultiObjectNode>(DocId, ParentObjectId);
      if (ancetre == null)
      {
        return null;
      }
      var mirrLine = Utility.FindObject(GetDoc(), MirrorLine);
      if (mirrLine == null)
      {
        return null;
      }
      return Create(ancetre, mirrLine);
    }

    protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
    {
      PatternNode mirrorNode = NodeRegistry.Get(this.DocId, MirrorLine);
      if (mirrorNode != null)
      {
        ancestors.Add(mirrorNode);
      }
    }

    protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
    {
      // Replacing the mirror line only rebinds its id; any other ancestor goes through the base
      // replacement.
      if(oldAncestor.RhinoId == MirrorLine)
      {
        MirrorLine = newAncestor.RhinoId;
        return true;
      }
      
      return base.ExecuteReplacement(oldAncestor, newAncestor, type);
    }
    protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewDict)
    {
      if(previewDict.ContainsKey(MirrorLine))
      {
        var curves = CreateGeometry(previewDict[MirrorLine]);

        // The i-th mirrored curve is stored under the i-th id of ObjectIdList, pairing results
        // with objects by position.
        for(int i =0; i < curves.Count; i++)
        {
          previewDict[ObjectIdList[i]] = curves[i];
        }

        return true;
      }

      return false;

    }

    public override List<DependantNode> GenerateForParentList(List<PatternNode> newParents)
    {
      List<DependantNode> retList = new List<DependantNode>();
      // One new parent is required per cached curve; on a count mismatch nothing is created, and
      // parents whose MirrorNode fails to evaluate are left out.
      if(GetMultiCachedCurve("").Count != newParents.Count)
      {
        return retList;
      }

      CurveObject mirror = Utility.FindObject(GetDoc(), MirrorLine) as CurveObject;
      if(mirror == null)
      {
        return retList;
      }

      foreach(PatternNode newParent in newParents)
      {
        MirrorNode newMirr = MirrorNode.Create(newParent, mirror);
        if(newMirr.EvaluateNode())
        {
          NodeRegistry.RegisterNode(newMirr);
          retList.Add(newMirr);
        }
      }

      return retList;
    }

    public override NodeSemantic GetNodeSemantic()
    {
      NodeSemantic sem = NodeSemantic.Mirror;

      PatternNode parent = NodeRegistry.Get(DocId, ParentObjectId);
      if (parent == null)
        return sem;

      return parent.GetNodeSemantic() | sem;
    }

    public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
    {
      GeometryUnion parentUnion = NodeRegistry.Get(DocId, ParentObjectId).CreateGeometryForSemantic(semantic, size);
      PatternNode mirrorLine = NodeRegistry.Get(DocId, MirrorLine);
      if (mirrorLine == null)
      {
        return GeometryUnion.Invalid;
      }

      Curve mirrorCurve = mirrorLine.GetCachedCurve(size);
      // The parent's semantic geometry is reflected across the mirror line cached at the given
      // size; a missing mirror node or failed transform returns Invalid.
      if (parentUnion.Transform(GeometryUtility.CreateMirrorTransform(mirrorCurve)))
      {
        return parentUnion;
      }

      return GeometryUnion.Invalid;
    }

    protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
    {
      bool result = base.UpdateAncestors(idMap);

      // A mirror id that is neither a key nor a value of idMap makes the result false; a value
      // match means it already holds a remapped id.
      if (idMap.ContainsKey(MirrorLine))
      {
        MirrorLine = idMap[MirrorLine];
      }
      else if (!idMap.ContainsValue(MirrorLine))
      {
        result = false;
      }

      return result;
    }
  }
}
