using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IxdeTo
{
  /// <summary>
  /// Node that extends one end of a curve until it meets another curve
  /// </summary>
  public class EndExtenderNode : DependantNode
  {
    /// <summary>
    /// Enum Type to Identify the extended extremity of the curve
    /// </summary>
    public enum EExtremity
    {
      /// <summary>
      /// None extremity
      /// </summary>
      Invalid = -1,
      /// <summary>
      /// Start extremity
      /// </summary>
      Start = 0,
      /// <summary>
      /// End extremity
      /// </summary>
      End = 1
    }
    // id of the next intersection
    AncestorRef m_nextIsecObj = new AncestorRef(Guid.Empty, null);

    /// <summary>
    /// Stored as an int in the archive, so the numeric values of EExtremity (Start 0, End 1) are
    /// part of the file format and index GetExtremityPoint/GetExtremityTangent.
    /// </summary>
    EExtremity m_Extremity;

    /// <summary>
    /// Rhino id of the next intersection node
    /// </summary>
    public Guid NextIsectObj
    {
      get { return m_nextIsecObj.Get(); }
      // Setting through the AncestorRef passes this node as owner, so the reference stays tied to
      // this node rather than being a plain Guid field.
      set { m_nextIsecObj.Set(value, this); }
    }
    /// <summary>
    /// Extremity of the curve which the extension is attached to
    /// </summary>
    public EExtremity Extremity
    {
      get { return m_Extremity; }
      set { m_Extremity = value; }
    }

    /// <summary>
    /// Standard constructor
    /// </summary>
    public EndExtenderNode() : base(null) { }
    /// <summary>
    /// Constructor for undo/redo
    /// </summary>
    internal EndExtenderNode(RhinoDoc doc) : base(doc) { }

    /// <summary>
    /// Creation method
    /// </summary>
    public static EndExtenderNode Create(PatternNode parent, EExtremity endExtremity, PatternNode next)
    {
      // The node is attached to the parent before any evaluation; the caller must evaluate and
      // either register it or drop it with LostObjectConnection.
      EndExtenderNode node = new EndExtenderNode(parent.GetDoc());
      node.NextIsectObj = next.RhinoId;
      node.Extremity = endExtremity;
      parent.AddChild(node);
      return node;
    }

    // inherited from DependantNode
    protected internal override void Write(IOutputArchive archive, UInt32 version)
    {
      // Field order here must match Read: base data, next intersection id, then extremity.
      base.Write(archive, version);
      // write next intersection object id
      archive.WriteGuid(NextIsectObj);
      archive.WriteInt((int)Extremity);
    }

    // inherited from DependantNode
    protected internal override void Read(IInputArchive archive, UInt32 version)
    {
      base.Read(archive, version);
      // id of the second intersecetion
      NextIsectObj = archive.ReadGuid();

      // No range check: an out-of-range int becomes an undefined enum value, which CreateGeometry
      // rejects only when it equals Invalid.
      Extremity = (EExtremity)archive.ReadInt();
    }

    /// <summary>
    /// Evaluates a single node
    /// </summary>
    /// <param name="size">Size to be evaluated</param>
    /// <returns>Returns true if the evaluation was successful</returns>
    public override bool EvaluateNode(string size = "")
    {
      Rhino.Geometry.Curve parentCrv;
      Rhino.Geometry.Curve nextCrv;
      Rhino.Geometry.Curve extended;
      Guid parentObjId = ParentObjectId;

      RhinoDoc doc = GetDoc();
      {
        // cached curve
        PatternNode pn = NodeRegistry.Get(DocId, parentObjId);
        if (pn == null)
        {
          Logger.Error(I18n.Tr("Cannot retrieve base line"));
          return false;
        }
        // Geometry comes from the per-size cache, so each size is extended against its own version
        // of both curves.
        parentCrv = pn.GetCachedCurve(size);
      }

      RhinoObject rh = Utility.FindObject(doc, NextIsectObj);
      PatternNode nextNode;

      // A deleted or missing second curve makes the evaluation fail without logging, unlike a
      // missing base curve.
      if (rh == null)
                return false;
            nextNode = NodeRegistry.AcquireNode(doc, rh, false);
      nextCrv = nextNode.GetCachedCurve(size);

      extended = CreateGeometry(parentCrv, m_Extremity, nextCrv, true);

      if (extended != null)
      {
        // An empty RhinoId means the curve has never been added, so this branch runs only on the
        // first successful evaluation.
        if (RhinoId == Guid.Empty)
        {
          ObjectAttributes attrs = doc.CreateDefaultAttributes();
          attrs.ColorSource = ObjectColorSource.ColorFromObject;
          attrs.ObjectColor = GetDefaultNodeColor();
          attrs.Name = GenerateName();
          RhinoId = AddCurve(doc, extended, attrs, size);
          // remove this node from children ancestor of the base
          PatternNode baseAncestor = NodeRegistry.Get(DocId, parentObjId);
          // Once the extension exists it is detached from the child lists of both ancestors by
          // replacing it with an empty id.
          baseAncestor.ReplaceChild(this, Guid.Empty);
          // remove this node from children ancestor of the second intersection
          nextNode.ReplaceDependent(this, Guid.Empty);
        }
        else
          ReplaceCurve(doc, RhinoId, extended, size, true, false);
      }
      else
        return false;


      // Children are evaluated only after this node's curve is up to date, because they read it.
      EvaluateChildren(doc, size);
      return true;
    }

    static Point3d GetExtremityPoint(Curve crv, int i)
    {
      if (i == 0)
        return crv.PointAtStart;
      else if (i == 1)
        return crv.PointAtEnd;
      else return Point3d.Origin;
    }

    static Vector3d GetExtremityTangent(Curve crv, int i)
    {
      // The start tangent is negated so the returned vector always points outward, away from the
      // curve body, at either end.
      if (i == 0)
        return -crv.TangentAtStart;
      else if (i == 1)
        return crv.TangentAtEnd;
      else return Vector3d.Zero;
    }

    /// <summary>
    /// Creates the geometry for this instance of the node
    /// </summary>
    /// <param name="anyConnect">Allow the results of a minimal connection only if true</param>
    /// <returns>Extension geometry iff a valid extension has been found</returns>
    public static Rhino.Geometry.Curve CreateGeometry(Rhino.Geometry.Curve baseCurve, EExtremity ext, Rhino.Geometry.Curve nextCurve, bool anyConnect = true)
    {
            // Invalid input yields no extension instead of throwing, so callers treat null as
            // failure.
            if (baseCurve == null || nextCurve == null || ext == EExtremity.Invalid)
      {
        return null;
      }
      Rhino.Geometry.Curve retVal;
      int i = (int)ext;
      int j = 0;

      Point3d start = GetExtremityPoint(baseCurve, i);
      Vector3d tan = GetExtremityTangent(baseCurve, i);
                tan.Unitize();

                BoundingBox bb = nextCurve.GetBoundingBox(true);
                // The ray is twice the diagonal of the target's bounding box; e.g. a 30 by 40 box
                // gives a 100-unit ray, long enough to cross the target from nearby starts.
                double diagonal = 2 * bb.Diagonal.Length;

                LineCurve xtended = new LineCurve(start, start + diagonal * tan);
      // find ext intersection
      double d0 = Double.MaxValue;
      // Only the first intersection is used; if there is none, d0 stays at MaxValue so the
      // endpoint-connect branch below always wins.
      CurveIntersections xs = Intersection.CurveCurve(xtended, nextCurve, 0.0001, 0.1);
      if (xs.Count > 0)
      {
        d0 = (xs[0].PointA - start).Length;
      }

      // point of the intersection
      {
        // sceglie tra start e end
        double d0start = (nextCurve.PointAtStart - start).Length;
        double d0end = (nextCurve.PointAtEnd - start).Length;
        double d0n = d0start;
        if (d0end < d0start)
        {
          d0n = d0end;
          j = 1;
        }
        // An endpoint of the target closer than a third of the straight-ray distance is preferred:
        // a 9-unit hit against a 2-unit endpoint connects to the endpoint.
        if (d0n < (d0 / 3))
        {
          Point3d pstart = GetExtremityPoint(nextCurve, j);
          Vector3d tan2 = GetExtremityTangent(nextCurve, j);
                    tan2.Unitize();

          LineCurve connectLine = new LineCurve(pstart, pstart + diagonal * tan2);
          // The two outward rays are crossed so the connection can be a two-segment corner: base
          // end, ray crossing, target end.
          CurveIntersections xs2 = Intersection.CurveCurve(xtended, connectLine, 0.0001, 0.1);
          if (xs2.Count > 0)
          {
            List<Point3d> newpts = new List<Point3d>(new Point3d[]{start, xs2[0].PointA, pstart});
            retVal = new PolylineCurve(newpts);
          }
          else
            if (anyConnect)
                        retVal = new LineCurve(start, pstart);
          else return null;
        }
        else
          retVal = new LineCurve(start, xs[0].PointA);
      }

      // At the start extremity the segment is reversed so it ends on the base curve's start point,
      // keeping direction continuous with the base.
      if (ext == EExtremity.Start)
        retVal.Reverse();

      // Extensions shorter than 0.01 are treated as no extension at all.
      if (retVal.GetLength() < 0.01)
        return null;

      return retVal;
    }

    /// <summary>
    /// Return the nearest endpoints to compose an extension line
    /// </summary>
    public static EExtremity FindNearestExtremity(PatternNode firstCrv, PatternNode secondCrv, bool nearestPts)
    {
      Rhino.Geometry.Curve crv1 = firstCrv.GetCachedCurve("");
      Rhino.Geometry.Curve crv2 = secondCrv.GetCachedCurve("");
      // Fixed 200-unit probe rays, independent of curve size, so targets farther than that are
      // never found by the ray test.
      double length = 200;

      Point3d start = GetExtremityPoint(crv1, 0);
      Vector3d tan = GetExtremityTangent(crv1, 0);
            tan.Unitize();
      LineCurve xtended = new LineCurve(start, start + length * tan);

      Point3d end = GetExtremityPoint(crv1, 1);
      Vector3d tan2 = GetExtremityTangent(crv1, 1);
      tan2.Unitize();

      // In nearest mode only the closest pair of endpoints matters; the extremity returned belongs
      // to the first curve, ties keeping the earlier pair.
      if (nearestPts)
      {
        Point3d[] pts1 = new Point3d[]{
          GetExtremityPoint(crv1, 0),
          GetExtremityPoint(crv1, 1)
        };
        Point3d[] pts2 = new Point3d[]{
          GetExtremityPoint(crv2, 0),
          GetExtremityPoint(crv2, 1)
        };

        EExtremity retVal = EExtremity.Invalid;
        double d = Double.MaxValue;
        for (int i = 0; i < 2; i++)
        {
          for (int j = 0; j < 2; j++)
          {
            double dlen = (pts2[j] - pts1[i]).Length;
            if (dlen < d)
            {
              d = dlen;
              retVal = (EExtremity)i;
            }
          }
        }
        return retVal;
      }

      LineCurve xtended2 = new LineCurve(end, end + length * tan2);

      // intersection
      int firstExtremity = -1;
      double position = Double.MaxValue;
      CurveIntersections xs = Intersection.CurveCurve(xtended, crv2, 0.01, 0.01);
      if (xs.Count > 0)
      {
        position = (xs[0].PointA - start).Length;
        firstExtremity = 0;
      }
      CurveIntersections xs2 = Intersection.CurveCurve(xtended2, crv2, 0.01, 0.01);
      if (xs2.Count > 0)
      {
        // The end hit is measured from the end point, just as position is measured from the
        // start point, so both distances are along their own probe rays.
        if ((xs2[0].PointA - end).Length < position)
        {
          firstExtremity = 1;
        }
      }
      if (firstExtremity > -1)
      {
        return (EExtremity)firstExtremity;
      }
      else
        return EExtremity.Invalid;
    }

    /// <summary>
    /// Extracs the default color of this node
    /// </summary>
    protected override System.Drawing.Color ExtractNodeColor()
    {
      return NodeSettings.ConstructionLineColor;
    }

    /// <summary>
    /// Generates a name for this node
    /// </summary>
    protected internal override string GenerateName()
    {
      if (ProgressiveId == -1)
        SetProgressiveId();

      return I18n.Tr("end extender") + " (" + ProgressiveId.ToString() + ")";
    }

    /// <summary>
    /// Fills the list of ancestors with objects specific of derived classes
    /// </summary>
    protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
    {
      PatternNode cs = NodeRegistry.Get(DocId, NextIsectObj);
      if (cs != null)
        ancestors.Add(cs);
    }
    /// <summary>
    /// Updates specific ancestors
    /// </summary>
    protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> substitutedIds)
    {
      bool retVal = false;
      if (substitutedIds.ContainsKey(this.ParentObjectId))
      {
        this.ParentObjectId = substitutedIds[this.ParentObjectId];
        retVal = true;
      }

      if (substitutedIds.ContainsKey(NextIsectObj))
      {
        NextIsectObj = substitutedIds[NextIsectObj];
        retVal = true;
      }

      return retVal;
    }

    /// <summary>
    /// Executes the replacement
    /// </summary>
    /// <param name="oldAncestor">Node to be replaced</param>
    /// <param name="newAncestor">Node to be put in place</param>
    /// <param name="type">Type of replacement</param>
    protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
    {

      if (oldAncestor.RhinoId == ParentObjectId)
      {
        oldAncestor.RemoveDependent(this);
        newAncestor.AddChild(this);
        ParentObjectId = newAncestor.RhinoId;
        // After a base swap the extremity is recomputed by nearest endpoints, since the old
        // start/end choice may not apply to the new curve.
        Extremity = FindNearestExtremity(newAncestor, NodeRegistry.Get(DocId, NextIsectObj), true);
      }
      else if (oldAncestor.RhinoId == NextIsectObj)
      {
        NextIsectObj = newAncestor.RhinoId;
        Extremity = FindNearestExtremity(NodeRegistry.Get(DocId, ParentObjectId), newAncestor, true);
      }

      return true;
    }

    /// <summary>
    /// Gets the resulting geometry after partialization
    /// </summary>
    public override Rhino.Geometry.Curve GetFullCurve()
    {
      // Extensions do not support partialization; callers receive null.
      Logger.Warning("Cannot partialize an end extender");
      return null;
    }

    /// <summary>
    /// Clones the node without including dependencies
    /// </summary>
    protected override DependantNode CloneNode()
    {
      PatternNode parent = NodeRegistry.Get(DocId, ParentObjectId);
      PatternNode next = NodeRegistry.Get(DocId, NextIsectObj);

      // Create attaches the clone to the same parent and target, so the copy starts unevaluated
      // like a new node.
      return EndExtenderNode.Create(parent, Extremity, next);
    }

    /// <summary>
    /// Provides a list of additional preview items
    /// </summary>
    protected internal override bool FillWithPreview(ref Dictionary<Guid, Rhino.Geometry.Curve> previewList)
    {
      return true;
    }

    /// <summary>
    /// Returns the semantic of this node
    /// </summary>
    public override NodeSemantic GetNodeSemantic()
    {
      return NodeSemantic.DependantLine | NodeSemantic.Construction;
    }
  }
}
