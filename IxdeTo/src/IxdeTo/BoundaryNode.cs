/*
 * Builds a cut boundary curve from a chain of curves and keeps an ordered list of cut starts. Each
 * cut end is stored as two curve ids plus the index of an intersection between those curves.
 * CreateGeometry closes the chain and matches sized variants to the unsized curve's orientation.
 * It then moves the seam to the first cut's start point. SetCuttingInfo snaps picked points to
 * nearby intersections, builds a preview cut along the boundary and trims any existing cuts it
 * overlaps at an end. GetCutInfos resolves stored cuts back into lines and drops cuts it cannot
 * resolve; Write and Read persist the first cut in a fixed slot, followed by a count and the
 * remaining cuts.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using IxdeTo.Parts;

namespace IxdeTo
{
  public class BoundaryNode : ChainCurveNode
  {
    /// <summary>
    /// These three properties expose only the start data of the first cut. With no cuts they return
    /// -1 or Guid.Empty.
    /// </summary>
    public int IsectIndex
    {
      get => m_cuttingStarts.Count > 0 ? m_cuttingStarts[0].StartIsectIndex : -1;
    }
    public Guid CurveAId
    {
      get => m_cuttingStarts.Count > 0 ? m_cuttingStarts[0].StartCurveA : Guid.Empty;
    }
    public Guid CurveBId
    {
      get => m_cuttingStarts.Count > 0 ? m_cuttingStarts[0].StartCurveB : Guid.Empty;
    }
    #region Construction

    public BoundaryNode() : base() {}

    internal BoundaryNode(RhinoDoc doc) : base(doc) {}

    /// <summary>
    /// Used by CloneNode; forwards to the internal constructor that binds the node to the given
    /// document.
    /// </summary>
    public static BoundaryNode Create(RhinoDoc doc)
    {
      return new BoundaryNode(doc);
    }

    #endregion

    #region Properties

    /// <summary>
    /// The first entry is special: it feeds the top-level properties and the seam placement in
    /// CreateGeometry, and Write stores it in a fixed slot. GetCutInfos can remove entries as a
    /// side effect, so indices taken before calling it can go stale.
    /// </summary>
    private List<CutStartData> m_cuttingStarts = new List<CutStartData>();
    /// <summary>
    /// Copies the list but not the entries, so edits to a returned CutStartData change the stored
    /// cut.
    /// </summary>
    public List<CutStartData> CuttingStarts =>
      new List<CutStartData>(m_cuttingStarts);
    internal void ClearCuttingStarts() => m_cuttingStarts.Clear();
    /// <summary>
    /// Appends without checking validity or duplicates.
    /// </summary>
    internal void AddCuttingStart(CutStartData cut) => m_cuttingStarts.Add(cut);
    /// <summary>
    /// One cut, running from a start extreme to an end extreme. Each extreme is the intersection
    /// number StartIsectIndex or EndIsectIndex between curves A and B, as GetCutExtremePoint
    /// resolves it.
    /// </summary>
    public class CutStartData
    {
      Guid m_startCurveA,  m_startCurveB;
      int  m_startIsectIdx;
      Guid m_endCurveA,    m_endCurveB;
      int  m_endIsectIdx;
      /// <summary>
      /// Preview curve of the cut for each size code; "" is the base size. Write does not save it,
      /// so after Read it is empty until RefreshCutDataPreviews rebuilds it.
      /// </summary>
      internal Dictionary<string, Curve> CuttingCurve { get; private set; } =
        new Dictionary<string, Curve>();

      /// <summary>
      /// Empty ids make IsValid false until Read or the setters fill them in.
      /// </summary>
      public CutStartData()
      {
        m_startCurveA = Guid.Empty;
        m_startCurveB = Guid.Empty;
        m_startIsectIdx = 0;
        m_endCurveA = Guid.Empty;
        m_endCurveB = Guid.Empty;
        m_endIsectIdx = 0;
      }
      public CutStartData(
        Guid startA,
        Guid startB,
        int startIdx,
        Guid endA,
        Guid endB,
        int endIdx)
      {
        m_startCurveA = startA;
        m_startCurveB = startB;
        m_startIsectIdx = startIdx;
        m_endCurveA = endA;
        m_endCurveB = endB;
        m_endIsectIdx = endIdx;
      }

      internal Guid StartCurveA
      {
        get => m_startCurveA;
        set => m_startCurveA = value;
      }
      internal Guid StartCurveB
      {
        get => m_startCurveB;
        set => m_startCurveB = value;
      }
      internal int StartIsectIndex
      {
        get => m_startIsectIdx;
        set => m_startIsectIdx = value;
      }
      internal Guid EndCurveA
      {
        get => m_endCurveA;
        set => m_endCurveA = value;
      }
      internal Guid EndCurveB
      {
        get => m_endCurveB;
        set => m_endCurveB = value;
      }
      internal int EndIsectIndex
      {
        get => m_endIsectIdx;
        set => m_endIsectIdx = value;
      }

      /// <summary>
      /// A cut read from an archive older than Version2022R1 has no end data, so it fails this
      /// check and BoundaryNode.Read discards it.
      /// </summary>
      public bool IsValid => m_startCurveA != Guid.Empty &&
                        m_startCurveB != Guid.Empty &&
                        StartIsectIndex >= 0 &&
                        m_endCurveA != Guid.Empty &&
                        m_endCurveB != Guid.Empty &&
                        EndIsectIndex >= 0;
      /// <summary>
      /// Set when the preview runs against the boundary's direction. RefreshCutDataPreviews uses it
      /// to rebuild the preview on the same side of the boundary.
      /// </summary>
      public bool Reversed { get; internal set; } = false;

      /// <summary>
      /// The field order here must match Read exactly: start index and ids, then end index and ids,
      /// then Reversed.
      /// </summary>
      internal void Write(IOutputArchive archive, uint version)
      {
        archive.WriteInt(StartIsectIndex);
        archive.WriteGuid(StartCurveA);
        archive.WriteGuid(StartCurveB);

        archive.WriteInt(EndIsectIndex);
        archive.WriteGuid(EndCurveA);
        archive.WriteGuid(EndCurveB);

        archive.WriteBool(Reversed);
      }

      /// <summary>
      /// Before Version2022R1 only the start triple is in the archive. The end fields and Reversed
      /// then keep their constructor values.
      /// </summary>
      internal void Read(IInputArchive archive, uint version)
      {
        m_startIsectIdx = archive.ReadInt();
        m_startCurveA = archive.ReadGuid();
        m_startCurveB = archive.ReadGuid();

        if (version >= Persistency.Version2022R1)
        {
          m_endIsectIdx = archive.ReadInt();
          m_endCurveA = archive.ReadGuid();
          m_endCurveB = archive.ReadGuid();

          Reversed = archive.ReadBool();
        }
      }
    }

    #endregion

    #region Evaluation

    /// <summary>
    /// Runs in this order: chain from the base class, optional closing, orientation matching, then
    /// seam placement. The seam step depends on the final orientation, because it projects the
    /// first cut line onto the finished curve.
    /// </summary>
    public override Curve CreateGeometry(
      List<Point3d> pickedPoints = null,
      string size = "",
      bool close = true,
      Include upnodesToInclude = Include.All)
    {
      var boundCrv = base.CreateGeometry (pickedPoints, size, close, upnodesToInclude);
      if (boundCrv == null) return null;

      if (close) boundCrv = CloseBoundaryGeometry(boundCrv, size);

      // Sized variants are flipped to the winding of the unsized cached curve, so cut parameters
      // and directions mean the same thing for every size.
      if (!string.IsNullOrEmpty(size)) {
        var normalCurve = GetCachedCurve ("");
        if (boundCrv.ClosedCurveOrientation() != normalCurve.ClosedCurveOrientation())
          boundCrv.Reverse();
      }

      // GetCutInfos can also delete cuts whose extremes no longer resolve. A preview call can
      // therefore shrink m_cuttingStarts.
      var cuttingInfos = GetCutInfos(boundCrv, size);
      if (cuttingInfos.Count > 0) {
        if (cuttingInfos[0].IsValid) {
          var seamPt = cuttingInfos[0].From;
          boundCrv.ClosestPoint(seamPt ,out var t);
          boundCrv = GeometryUtility.SafeChangeClosedCurveSeam(boundCrv, t);
        }
      }
      return boundCrv;
    }
    /// <summary>
    /// True only when the node has exactly one link, no up nodes, and the linked node's unsized
    /// curve is closed. In that case the boundary is that one closed curve and there are no
    /// intersections to cut at.
    /// </summary>
    public bool IsLyingOnSingleClosedCurve()
    {
      if (Core.Links.Count != 1) return false;
      if (UpNodes.Count != 0) return false;
      var sourceNode = NodeRegistry.Get(GetDoc (), Core.Links[0].ThisNode);
      return sourceNode.GetCachedCurve("").IsClosed;
    }
    /// <summary>
    /// Projects cuttingPoint onto the boundary, within maxDistance, and finds the base curve node
    /// under it. It rotates that document curve's seam to the point, and reverses it when dirPoint
    /// is more than half the length ahead. The resulting single cut uses the base curve's id for
    /// all four ids with index 0, which passes IsValid. It replaces every stored cut.
    /// </summary>
    private bool SetStartOnSingleClosedCurve(Point3d cuttingPoint, Point3d dirPoint, double maxDistance)
    {
      var success = true;
      BaseCurveNode bn = null;

      double t0;
      Curve boundCrv = GetCachedCurve ("").DuplicateCurve();
      if (!boundCrv.ClosestPoint(cuttingPoint, out t0, maxDistance))
        success = false;
      else {
        var pt = boundCrv.PointAt (t0);
        bn = GetBaseCurveNodeForPoint (pt, out var t);
        if (bn == null)
          success = false;
        else {
          var baseCrv = Utility.FindObject(GetDoc (), bn.RhinoId).Geometry as Curve;
          baseCrv.ClosestPoint (dirPoint, out var t1);
          var reversed = ReverseClosedCurve (baseCrv, t, t1);
          success &= baseCrv.ChangeClosedCurveSeam (t);
          if (reversed)
            success &= baseCrv.Reverse ();
          var cutStart = new CutStartData (bn.RhinoId, bn.RhinoId, 0, bn.RhinoId, bn.RhinoId, 0);
          // The boundary copy is rotated and flipped the same way as the base curve, so the stored
          // preview starts at the cut and runs toward dirPoint.
          boundCrv = GeometryUtility.SafeChangeClosedCurveSeam(boundCrv, t0);
          if (reversed)
            boundCrv.Reverse ();
          cutStart.CuttingCurve[""] = boundCrv;
          cutStart.Reversed = reversed;

          m_cuttingStarts.Clear ();
          m_cuttingStarts.Add (cutStart);
          // This changes the base curve object in the Rhino document, not just this node's cache.
          success &= GetDoc ().Objects.Replace (bn.RhinoId, baseCrv);
        }
      }
      if (!success) {
        var errorMsg = I18n.Tr("Could not change boundary's parent start point");
        Logger.Error (errorMsg);
        RhinoApp.WriteLine (errorMsg);
      }
      return success;
    }

    /// <summary>
    /// Measures the arc length going forward from t0 to t1, wrapping past the domain end when t1 is
    /// below t0. Returns true when that is more than half the total. Example: domain [0,10],
    /// uniform length 100, t0=8. For t1=4: 20+40=60&gt;50 gives true. For t1=3: 50 is not more than
    /// 50, so false.
    /// </summary>
    public bool ReverseClosedCurve(Curve curve, double t0, double t1)
    {
      var length = curve.GetLength ();
      var length1 = t0 < t1 ? curve.GetLength (new Interval (t0, t1)) :
        curve.GetLength (new Interval (t0, curve.Domain.Max)) +
        curve.GetLength (new Interval (curve.Domain.Min, t1));
      if (length1 > length * 0.5)
        return true;
      return false;
    }

    /// <summary>
    /// Puts the candidate points in an RTree by list index. It collects those the sphere search
    /// reports, then keeps the closest by a linear scan. When nothing is collected the result stays
    /// Point3d.Unset, which callers test with IsValid.
    /// </summary>
    public Point3d GetNearestIsectPoint(Point3d position, double searchRadius = 20.0, List<Point3d> intersectionPoints = null)
    {
      if (intersectionPoints == null) intersectionPoints = new List<Point3d>(GetAllIntersections());
      var tree = new RTree();
      for (var i = 0; i < intersectionPoints.Count; i++)
        tree.Insert(intersectionPoints[i], i);

      var foundPoints = new List<Point3d>();

      var searchSphere = new Sphere(position, searchRadius);

      if (tree.Search(searchSphere, (s, rTreeEvt) => { foundPoints.Add(intersectionPoints[rTreeEvt.Id]); }))
      {
        var distanceOfNearestPoint = double.MaxValue;
        Point3d nearestPoint = Point3d.Unset;
        foreach (var pt in foundPoints)
        {
          var currentDistance = position.DistanceTo(pt);
          if (currentDistance < distanceOfNearestPoint)
          {
            distanceOfNearestPoint = currentDistance;
            nearestPoint = pt;
          }
        }
        return nearestPoint;
      }

      return Point3d.Unset;
    }

    /// <summary>
    /// Returns true only when the new cut ends up as the only stored cut. The single-closed-curve
    /// path always returns false, even when it succeeds.
    /// </summary>
    public bool SetCuttingInfo(Point3d cuttingPoint, Point3d dirPoint, double maxDistance = 20.0)
    {
      if (IsLyingOnSingleClosedCurve())
      {
        SetStartOnSingleClosedCurve(cuttingPoint, dirPoint, maxDistance);
        // Not tu use anyway for started curves as any change to values
        // will have no effect with the settings menu selection
        return false;
      }

      var boundCurve = GetCachedCurve("").DuplicateCurve();

      var isectA = GetNearestIsectPoint(cuttingPoint, maxDistance);
      var isectB = GetNearestIsectPoint(dirPoint, maxDistance);

      if (!isectA.IsValid || !isectB.IsValid) return false;

      // The non-short-circuit & makes both calls run, so every out value is assigned and both
      // failures are reported before the early return.
      if (!(GetCutExtremeData(isectA, boundCurve, true,  out var startCuA, out var startCuB, out var startIdx, out var paramA) &
            GetCutExtremeData(isectB, boundCurve, false, out var endCuA,   out var endCuB,   out var endIdx,   out var paramB)
      ))
      {
        Logger.Error ("Cannot find start/end intersections for cut");
        return false;
      }

      // reversedA records whether the preview had to run from paramB back to paramA, or around the
      // other side, to pass dirPoint.
      var newInfo = GetNewPreviewCurve (paramA, paramB, dirPoint, boundCurve, out var reversedA);
      var hasJoinError = false;
      var cutsToRemove = new HashSet<int>();
      CutStartData newCut;
      // Loop over the existing cut and recalculate their length
      for (var startIndex = 0; startIndex < m_cuttingStarts.Count; startIndex++)
      {
        var currentCut = m_cuttingStarts[startIndex];
        if (!currentCut.CuttingCurve.ContainsKey("")) {
          Logger.Error ("No cutting curve for some cut data setting new data");
          continue;
        }
        var crv = currentCut.CuttingCurve[""];
        if (crv == null) {
          Logger.Error ("No cutting curve for some cut data setting new data");
          continue;
        }
        var info = crv;

        if(FastIntersection.CurveCurve(newInfo, crv, out var result))
        {
          foreach (IntersectionEvent event_arg in result)
          {
            if (event_arg.IsOverlap)
            {
              if (event_arg.OverlapB.Min == crv.Domain.Min)
              {
                if (event_arg.OverlapA.Min == newInfo.Domain.Min)
                {
                  currentCut.StartCurveA = startCuA;
                  currentCut.StartCurveB = startCuB;
                  currentCut.StartIsectIndex = startIdx;
                  info = crv.Trim(event_arg.OverlapB.Max, crv.Domain.Max);
                  break;
                }
                else if (event_arg.OverlapA.Max == newInfo.Domain.Max)
                {
                  currentCut.StartCurveA = endCuA;
                  currentCut.StartCurveB = endCuB;
                  currentCut.StartIsectIndex = endIdx;
                  info = crv.Trim(event_arg.OverlapB.Max, crv.Domain.Max);
                  break;
                }
                else // Overlap which is not what we want to do.
                {
                  hasJoinError = true;
                  break;
                }
              }
              else if (event_arg.OverlapB.Max == crv.Domain.Max)
              {
                if (event_arg.OverlapA.Min == newInfo.Domain.Min)
                {
                  currentCut.EndCurveA = startCuA;
                  currentCut.EndCurveB = startCuB;
                  currentCut.EndIsectIndex = startIdx;
                  info = crv.Trim(crv.Domain.Min, event_arg.OverlapB.Min);
                  break;
                }
                else if (event_arg.OverlapA.Max == newInfo.Domain.Max)
                {
                  currentCut.EndCurveA = endCuA;
                  currentCut.EndCurveB = endCuB;
                  currentCut.EndIsectIndex = endIdx;
                  info = crv.Trim(crv.Domain.Min, event_arg.OverlapB.Min);
                  break;
                }
                else // Overlap which is not what we want to do.
                {
                  hasJoinError = true;
                  break;
                }
              }
              else // Overlap in the middle which is not what we want to do.
              {
                hasJoinError = true;
                break;
              }
            }
          }
        }
        // info is null when Trim could not produce a remaining piece. That cut is then removed
        // below instead of keeping an empty preview.
        if (info == null)
          cutsToRemove.Add (startIndex);
        else {
          currentCut.CuttingCurve[""] = info.DuplicateCurve ();
        }
        if (hasJoinError) break;
      }
      if (hasJoinError) return false;
      // Removes from the highest index down, so earlier removals do not shift the indices still
      // waiting in cutsToRemove.
      for (var i = m_cuttingStarts.Count - 1; i >= 0; i--)
        if (cutsToRemove.Contains (i))
          m_cuttingStarts.RemoveAt (i);
      // Add the new cut to the list
      newCut = new CutStartData(startCuA, startCuB, startIdx, endCuA, endCuB, endIdx);
      newCut.CuttingCurve[""] = newInfo;
      newCut.Reversed = reversedA;
      m_cuttingStarts.Add(newCut);
      return m_cuttingStarts.Count == 1;
    }

    /// <summary>
    /// Needs at least two curve nodes through pt. idA and idB come from the first two, and
    /// isectIndex identifies which of their intersections lies at pt. boundParam is taken on the
    /// boundary within 0.1 and falls back to an unbounded search. A point at the seam is mapped to
    /// T0 for a start and T1 for an end. On domain [0,10], an end at the seam becomes 10, so the
    /// cut runs start..10 instead of being inverted.
    /// </summary>
    bool GetCutExtremeData(Point3d pt, Curve boundCrv, bool isStart, out Guid idA, out Guid idB, out int isectIndex, out double boundParam)
    {
      var nodes = GetNodesForPoint(pt, out var pParams);
      if (nodes.Count < 2)
      {
        RhinoApp.WriteLine(I18n.Tr("Cannot set cutting point"));
        idA = idB = Guid.Empty;
        isectIndex = -1;
        boundParam = 0.0;
        return false;
      }
      idA = nodes[0].RhinoId;
      idB = nodes[1].RhinoId;
      var curA = nodes[0].GetCachedCurve("");
      var curB = nodes[1].GetCachedCurve("");
      curA.ClosestPoint(pt, out var curAParam, 0.1);
      isectIndex = FastIntersection.GetIntersectionIndex(curA, curB, curAParam);
      if(!boundCrv.ClosestPoint(pt, out boundParam, 0.1))
        boundCrv.ClosestPoint(pt, out boundParam);
      if (pt.DistanceTo(boundCrv.PointAtStart) < 0.1)
        boundParam = isStart ? boundCrv.Domain.T0 : boundCrv.Domain.T1;
      return true;
    }

    /// <summary>
    /// Example on domain [0,10] with startT=7 and endT=3: the swap gives (3,7) and reversed. The
    /// trim 3..7 is flipped to run 7 to 3. With dirPoint at parameter 5 that part is kept. With
    /// dirPoint at 9 the outside parts [0,3] and [7,10] are joined through the seam and turned to
    /// start at the point of t=7.
    /// </summary>
    static public Curve GetNewPreviewCurve(
      double startT,
      double endT,
      Point3d dirPoint,
      Curve boundCrv,
      out bool reversed)
    {
      // Make the initial curve
      reversed = false;
      var startPoint = boundCrv.PointAt(startT);
      if (endT < startT) {
        reversed = true;
        Utility.Swap (ref startT, ref endT);
      }
      var newInfo = boundCrv.Trim(startT, endT);
      if (newInfo == null) {
        // Equal parameters make Trim fail. The cut then becomes the whole closed curve with its
        // seam at startT. It is reversed when dirPoint projects into the first half of that
        // rotated domain.
        if (RhinoMath.EpsilonEquals (startT, endT, 0.001)) {
          newInfo = boundCrv.DuplicateCurve ();
          newInfo = GeometryUtility.SafeChangeClosedCurveSeam(newInfo, startT);
          newInfo.ClosestPoint (dirPoint, out var midT);
          if (newInfo.Domain.Max - midT > midT - newInfo.Domain.Min)
            reversed = true;
        }
        else {
          Logger.Error ("Cannot trim subcurve for cut");
          return null;
        }
      }

      if (reversed)
        newInfo.Reverse();
      boundCrv.ClosestPoint (dirPoint, out var midParam);
      // This uses midParam on the unrotated boundary against the swapped interval, so the side
      // test is skipped for the full-loop case.
      if (startT != endT)
      {
        // If midT is not in the cutting curve envelope, then take the other part
        if (midParam > endT || midParam < startT)
        {
          var curveList = new List<Curve>();
          var curvePart = boundCrv.Trim(boundCrv.Domain.T0, startT);
          if (curvePart != null) {
            curvePart.Reverse ();
            curveList.Add (curvePart);
          }
          curvePart = boundCrv.Trim(endT, boundCrv.Domain.T1);
          if (curvePart != null)
            curveList.Add (curvePart);
          var joined = GeometryUtility.JoinCurves(curveList, 0.01);
          if (joined != null && joined.Length > 0)
            newInfo = joined[0];
          if (newInfo == null) {
            Logger.Error ("Couldn't join other part of cut curve");
            return null;
          }
          // startPoint was taken before the swap, so the joined curve always begins where the
          // caller's startT pointed.
          if (newInfo.PointAtStart.DistanceTo (startPoint) > 0.1)
            newInfo.Reverse ();
          reversed = true;
        }
      }
      return newInfo;
    }
    /// <summary>
    /// Indices at or past Count are ignored. Negative indices are not checked, so callers must pass
    /// a non-negative index.
    /// </summary>
    public void RemoveCuttingStartAt(int i)
    {
      if (i >= m_cuttingStarts.Count) return;
      m_cuttingStarts.RemoveAt(i);
    }
    /// <summary>
    /// Does nothing and returns true when every cut already has a non-null preview for size.
    /// Otherwise it rebuilds previews for size from the unstacked boundary and the lines from
    /// GetCutInfos. Returns false when there are no lines or when any preview cannot be built.
    /// </summary>
    public bool RefreshCutDataPreviews(string size = "")
    {
      // If there is a null cutting info in the cache
      // remake all previews
      var emptyCutCrv = false;
      foreach (var cutData in m_cuttingStarts)
      {
        if (cutData.CuttingCurve == null || !cutData.CuttingCurve.ContainsKey (size) || cutData.CuttingCurve[size] == null) {
          emptyCutCrv = true;
          break;
        }
      }
      if (!emptyCutCrv)
        return true;
      var boundCrv = GetPureCachedCurve(size, false);
      var cutList = GetCutInfos(boundCrv, size, false);
      if (cutList.Count == 0)
        return false;
      var allSuccesfull = true;

      // First case, boundary is a closed curve and only has one cut
      if (IsLyingOnSingleClosedCurve())
      {
        // This basically tries to recompute the closed curve from the cut line
        if (cutList.Count != 1)
          return false;
        // Only the first stored cut is updated. The preview is the whole boundary, reversed when
        // the cut line's To projects before its From.
        var cutLine = cutList[0];
        boundCrv.ClosestPoint(cutLine.From, out var startT, 0.1);
        boundCrv.ClosestPoint(cutLine.To, out var endT, 0.1);
        var newCut = boundCrv.DuplicateCurve();
        if (startT > endT)
          newCut.Reverse();
        m_cuttingStarts[0].CuttingCurve[size] = newCut;
      }
      else
      {
        // Similar here but we cannot create a curve directly so we need to trim the boundary curve
        var cutIndex = 0;
        for (var i = 0; i < cutList.Count; i++)
        {
          var cutLine = cutList[i];
          // Lines with an unset end belong to cuts GetCutInfos already dropped; the others match
          // the stored cuts in the same order.
          if (!cutLine.From.IsValid || !cutLine.To.IsValid)
            continue;
          // cutIndex advances only for resolved lines, which keeps it in step with the cuts that
          // GetCutInfos left in the list.
          var previewData = m_cuttingStarts[cutIndex++];
          boundCrv.ClosestPoint(cutLine.From, out var startT, 0.1);
          boundCrv.ClosestPoint(cutLine.To, out var endT, 0.1);

          // Get a point out of the relevant interval, we can do this cause we use closed curve
          var step = previewData.Reversed ? 0.01 : -0.01;
          // A helper point 1% of the domain before endT, or after it when Reversed, sends
          // GetNewPreviewCurve to the same side as before. Domain [0,10], startT=2, endT=6: 5.9
          // lies inside [2,6] and keeps the inner part; 6.1 lies outside and takes the complement.
          var extraT = endT + step * boundCrv.Domain.Length;
          var extraPt = boundCrv.PointAt (extraT);

          var newInfo = GetNewPreviewCurve (startT, endT, extraPt, boundCrv, out var reversed);
          if (newInfo == null)
            allSuccesfull = false;
          previewData.CuttingCurve[size] = newInfo;
        }
      }

      return allSuccesfull;
    }
    /// <summary>
    /// Returns the start of the first resolved cut line, or Point3d.Unset when there is none.
    /// </summary>
    public Point3d GetCuttingPoint(RhinoDoc doc, string size)
    {
      var boundCrv = GetPureCachedCurve(size, false);
      var cutlines = GetCutInfos(boundCrv, size, false);
      if (cutlines.Count > 0)
        return cutlines[0].From;
      return Point3d.Unset;
    }

    /// <summary>
    /// Returns nothing when there are no cuts or the node is invalid. On a single closed curve it
    /// returns one line, from the boundary point nearest the base curve's start along the tangent
    /// there, whatever the number of cuts. Otherwise it returns one line per cut in list order. A
    /// cut whose extremes do not resolve still yields a line with an unset end, so indices match
    /// the list before this call. That cut is then removed from m_cuttingStarts.
    /// </summary>
    public List<Line> GetCutInfos(Curve boundCrv, string size = "", bool applyStacking = false)
    {
      var ret = new List<Line>();

      if (m_cuttingStarts == null || m_cuttingStarts.Count == 0)
        return ret;
      if (!IsValid)
        return ret;

      // Handle the Single Closed Curve case
      if (IsLyingOnSingleClosedCurve())
      {
        var bn = GetBaseCurveNodeForPoint(boundCrv.PointAtStart, out var t);
        if (bn != null)
        {
          var curve = bn.GetPureCachedCurve(size, applyStacking);
          var bnPt = curve.PointAtStart;
          var findClosestPt = boundCrv.ClosestPoint(bnPt, out t);
          var pt = boundCrv.PointAt(t);
          if (findClosestPt)
            return new List<Line>() { new Line(pt, pt + boundCrv.TangentAt(t)) };
          return ret;
        }
        return ret;
      }

      var tempLines = new List<Line>();
      var zombieCuttingStartData = new List<CutStartData>();
      foreach (var cutData in m_cuttingStarts)
      {
        var pt1 = GetCutExtremePoint(cutData.StartCurveA, cutData.StartCurveB, cutData.StartIsectIndex, boundCrv, size, applyStacking);
        var pt2 = GetCutExtremePoint(cutData.EndCurveA, cutData.EndCurveB, cutData.EndIsectIndex, boundCrv, size, applyStacking);
        if (!pt1.IsValid || !pt2.IsValid)
          zombieCuttingStartData.Add(cutData);
        tempLines.Add(new Line(pt1, pt2));
      }

      for (var i = 0; i < zombieCuttingStartData.Count; i++)
        m_cuttingStarts.Remove(zombieCuttingStartData[i]);

      return tempLines;
    }

    /// <summary>
    /// Resolves intersection number isectIdx between the two nodes' pure curves for size and
    /// projects its PointB onto the boundary within 0.1. Returns Point3d.Unset when a node is
    /// missing or invalid, the intersection does not exist, or the projection fails.
    /// </summary>
    Point3d GetCutExtremePoint(Guid idA, Guid idB, int isectIdx, Curve boundCrv, string size, bool applyStacking)
    {
      var nodeA = NodeRegistry.Get(DocId, idA);
      var nodeB = NodeRegistry.Get(DocId, idB);

      if (nodeA == null || !nodeA.IsValid || nodeB == null || !nodeB.IsValid) return Point3d.Unset;

      var curveA = nodeA.GetPureCachedCurve(size, applyStacking);
      var curveB = nodeB.GetPureCachedCurve(size, applyStacking);
      var intersection = FastIntersection.GetNumberIntersection(curveA, curveB, isectIdx);
      if (intersection == null) return Point3d.Unset;
      if (!boundCrv.ClosestPoint(intersection.PointB, out var param, 0.1))
        return Point3d.Unset;
      return boundCrv.PointAt(param);
    }

    #endregion

    #region Serialization

    /// <summary>
    /// The archive holds base data, then, from Version2019R2, exactly one cut record. From
    /// Version2022R1 it adds the count of further cuts and those cuts. With an empty list the count
    /// written is -1, and Read's loop runs zero times for it.
    /// </summary>
    protected internal override void Write(IOutputArchive archive, uint version)
    {
      base.Write(archive, version);

      if (version >= Persistency.Version2019R2)
      {
        if (m_cuttingStarts.Count > 0)
        {
          m_cuttingStarts[0].Write(archive, version);
        }
        else
        {
          // This placeholder writes the same seven values as CutStartData.Write. Its empty ids
          // make IsValid false, so Read drops it.
          archive.WriteInt(0); //IsectIndex
          archive.WriteGuid(Guid.Empty); //CurveAId
          archive.WriteGuid(Guid.Empty); //CurveBId
          archive.WriteInt(0);
          archive.WriteGuid(Guid.Empty);
          archive.WriteGuid(Guid.Empty);
          archive.WriteBool(false);
        }
      }

      if (version >= Persistency.Version2022R1 && m_cuttingStarts != null)
      {
        archive.WriteInt(m_cuttingStarts.Count - 1);
        for (var i = 1; i < m_cuttingStarts.Count; i++)
          m_cuttingStarts[i].Write(archive, version);
      }
    }

    /// <summary>
    /// Clears the list first, so reading replaces the cuts instead of adding to them. Invalid
    /// records are skipped, and the preview curves stay empty until RefreshCutDataPreviews runs.
    /// </summary>
    protected internal override void Read(IInputArchive archive, uint version)
    {
      base.Read(archive, version);

      m_cuttingStarts.Clear();
      if (version >= Persistency.Version2019R2)
      {
        var cut = new CutStartData();
        cut.Read(archive, version);
        if (cut.IsValid) m_cuttingStarts.Add(cut);
      }

      if (version >= Persistency.Version2022R1)
      {
        var nbCuts = archive.ReadInt();
        for (var i = 0; i < nbCuts; i++)
        {
          var cut = new CutStartData();
          cut.Read(archive, version);
          if (cut.IsValid) m_cuttingStarts.Add(cut);
        }
      }
    }

    #endregion

    #region Cutting Information

    /// <summary>
    /// Need to be called after all modifications of the size code make this node valid again!
    /// </summary>
    /// <returns></returns>
    public List<Curve> GetAllCutCurves(string size = "")
    {
      var ret = new List<Curve>();
      if (m_cuttingStarts == null)
        return ret;
      // Iterates a snapshot because RefreshCutDataPreviews can remove cuts through GetCutInfos.
      // Cuts removed that way are skipped instead of read.
      foreach (var cs in m_cuttingStarts.ToList())
      {
        if (!cs.CuttingCurve.ContainsKey (size) || cs.CuttingCurve[size] == null)
          RefreshCutDataPreviews (size);
        if (!m_cuttingStarts.Contains (cs))
          continue;
        ret.Add (cs.CuttingCurve[size]);
      }
      return ret;
    }

    #endregion

    #region Geometry Creation

    public override NodeSemantic GetNodeSemantic() { return NodeSemantic.CutBoundary; }

    /// <summary>
    /// Generic and default semantics return the cached curve as it is. CutBoundaryNoSizeCodes drops
    /// only the SizeCode up nodes, CutBoundaryPure drops all of them, and any other semantic keeps
    /// all. These rebuilt curves are then moved by the stacking vector for size.
    /// </summary>
    public override GeometryUnion CreateGeometryForSemantic(GeometrySemantic semantic, string size)
    {
      if (semantic == default(GeometrySemantic) || semantic == GeometrySemantic.Generic)
      {
        var curve = GetCachedCurve(size);
        if (curve == null)
          return GeometryUnion.Invalid;

        return new GeometryUnion(curve);
      }

      var option = Include.All;
      if (semantic == GeometrySemantic.CutBoundaryNoSizeCodes)
        option &= ~Include.SizeCode;
      else if (semantic == GeometrySemantic.CutBoundaryPure)
        option = Include.Nothing;

      var boundWithOptions = CreateGeometry(null, size, true, option);
      if (boundWithOptions == null)
        return GeometryUnion.Invalid;

      var stackingVector = GetStackingVector(size);
      boundWithOptions.Translate(stackingVector);

      return new GeometryUnion(boundWithOptions);
    }

    /// <summary>
    /// Open, non-linear chains are closed by extending the end forward along its tangent and the
    /// start backward along its tangent, 10 units each. Example: a 270° arc of radius 1 from (1,0)
    /// to (0,-1). The extensions meet at (1,-1), so two segments close the gap with a square
    /// corner. Segments that do not meet fall back to a straight chord.
    /// </summary>
    Curve CloseBoundaryGeometry(Curve chain, string size)
    {
      if (chain.IsClosed) return chain;
      if (chain.IsLinear())
        return chain;
      // The not-closed error is recorded only for the base size, so sized evaluations do not
      // report it again.
      if (string.IsNullOrEmpty(size))
        AddCreationError (ChainErrorReporter.ErrorType.NotClosed, chain.PointAtStart, null);

      var startLn = 10 * chain.TangentAtEnd;
      var endLn = 10 * chain.TangentAtStart;

      var extLn1 = new Line(chain.PointAtEnd, chain.PointAtEnd + startLn);
      var extLn2 = new Line(chain.PointAtStart, chain.PointAtStart - endLn);

      Curve[] joinCrvs;
      // Warning, the joined lines can be badly oriented such that the curve doesn't have the good seam
      // we there change the seam at least score.
      if (Intersection.LineLine(extLn1, extLn2, out var startLnT, out var endLnT, 0.01, true))
      {
        var interPt = extLn1.PointAt(startLnT);
        joinCrvs = GeometryUtility.JoinCurves(new List<Curve>
        {
          chain,
          new LineCurve(chain.PointAtEnd, interPt),
          new LineCurve(interPt, chain.PointAtStart)
        }, 0.001);
      }
      else
      {
        // We are in trouble as if they don't intersect
        // extend them should be a partial line
        using (var c = new LineCurve(chain.PointAtEnd, chain.PointAtStart))
          joinCrvs = GeometryUtility.JoinCurves (new List<Curve> { chain, c }, 0.01);
      }

      var startPt = chain.PointAtStart;
      // When the join gives several pieces, a warning is logged and the first piece is used. When
      // it gives none, the open chain is returned unchanged.
      if (joinCrvs.Length != 1)
      {
        Logger.Warning ("Cannot properly close the boundary");
        if (joinCrvs.Length < 1)
          return chain;
      }
      chain = joinCrvs[0];
      // Joining can move the seam, so it is set back to the chain's original start point. Cut and
      // seam logic depend on that start.
      chain.ClosestPoint (startPt, out var t, 0.1);
      chain = GeometryUtility.SafeChangeClosedCurveSeam(chain, t);
      return chain;
    }

    /// <summary>
    /// Closes the curve only when close is true, and then in the same way as CreateGeometry.
    /// </summary>
    public override Curve CreateGeometryNoUpnodes(
      RhinoDoc doc,
      List<Point3d> pickPoints = null,
      string targetSize = "",
      bool close = false)
    {
      var myCurve = base.CreateGeometryNoUpnodes (doc, pickPoints, targetSize, close);
      if (myCurve == null)
        return myCurve;
      if (!close)
        return myCurve;

      return CloseBoundaryGeometry(myCurve, targetSize);
    }

    #endregion


    #region Remote Consumption

    /// <summary>
    /// Adds/Removes a size code node (Used to batch transactions)
    /// </summary>
    /// <param name="sc">Sizecode node to toogle</param>
    public void ToggleSizeCode(SizeCodeNode sc)
    {
      // Returning right after Remove is what keeps the foreach from continuing over a modified
      // list. When sc is found, its reference is cleared and the node stops being its dependent;
      // otherwise sc is appended as a new up node.
      foreach (var upNode in m_upNodes)
      {
        if(upNode.Get() == sc.RhinoId)
        {
          upNode.Set(Guid.Empty, this);
          m_upNodes.Remove(upNode);
          sc.RemoveDependent(this);
          return;
        }
      }
      m_upNodes.Add(new AncestorRef(sc.RhinoId, this));
    }

    #endregion

    /// <summary>
    /// The progressive id is assigned on the first call, so names stay stable afterwards.
    /// </summary>
    protected internal override string GenerateName()
    {
      if (ProgressiveId == -1) SetProgressiveId ();
      return I18n.Tr("boundary") + " (" + ProgressiveId + ")";
    }

    protected override Color ExtractNodeColor()
    {
      return NodeSettings.BoundaryColor;
    }

    protected override DependantNode CloneNode()
    {
      ChainCurveNode clone = Create(GetDoc());
      CloneCoreInto(ref clone);
      return clone;
    }

    /// <summary>
    /// Deleting or restoring a related object changes this boundary. Every part that uses this node
    /// must then drop its cached boundary.
    /// </summary>
    internal override void ObjectDeleted(RhinoDoc doc, RhinoObject obj)
    {
      base.ObjectDeleted (doc, obj);
      InvalidateBoundaries ();
    }
    internal override void ObjectRestored(RhinoDoc doc)
    {
      base.ObjectRestored (doc);
      InvalidateBoundaries ();
    }

    /// <summary>
    /// Parts are looked up by the names GetPartNames returns. Nothing is done when the node belongs
    /// to no part.
    /// </summary>
    private void InvalidateBoundaries()
    {
      var partNamesUsingMe = GetPartNames ();
      if (partNamesUsingMe.Length != 0)
      {
        var pm = PartManager.AcquireFromDocId(DocId);
        foreach (var pn in partNamesUsingMe)
        {
          var p = pm.Acquire(pn);
          p.InvalidateBoundaryCache ();
        }
      }
    }

    #region Legacy columns

    public bool CloseLegacy(bool useIsect, double paramA, double paramB, RhinoObject prevSegment, List<double> extraParams, bool firstForward)
    {
      // Add this param to the columns info.
      // This is tricky and what's happening here is what happens in
      // BoundaryCoreNode.MergedTo plus what SimpleChainCurveNode does
      // I don't really see another way to handle both cuttingCurves and
      // boundaries separately
      if(useIsect)
      {
        // Fails when the previous segment has no hint, because its direction is needed to filter
        // the parameters.
        var prevSegmentHint = Hints.Find(x => x.RhinoId == prevSegment.Id);
        if (prevSegmentHint == null)
          return false;
        var prevSegmentForward = prevSegmentHint.GoingForward;
        var newParam = paramB;
        var segmentMaxT = paramA;
        // Keeps only parameters before paramB in the previous segment's direction. For a forward
        // segment with paramB=4 and extras {2,5}, only 2 is pushed.
        foreach (var p in extraParams)
        {
          if (prevSegmentForward)
          {
            if(p < newParam)
              PushHint(prevSegment.Id, p);
          }
          else
          {
            if(p > newParam)
              PushHint(prevSegment.Id, p);
          }
        }

        // Then clean up the current segment ht
        var lastHint = Hints[0];
        // Walks backwards so RemoveAt does not skip entries. It drops first-hint parameters on the
        // wrong side of paramA for the first segment's direction.
        for (var i = lastHint.RefParam.Count - 1; i >= 0; i--)
        {
          var currentParam = lastHint.RefParam[i];
          if (firstForward && currentParam < segmentMaxT)
            lastHint.RefParam.RemoveAt(i);
          else if (!firstForward && currentParam > segmentMaxT)
            lastHint.RefParam.RemoveAt(i);
        }
      }
      else
      {
        // Without an intersection, every extra parameter is pushed as a hint with no filtering.
        foreach (var p in extraParams)
          PushHint (prevSegment.Id, p);        
      }
      return true;
    }

    #endregion  

    #region Unfolding

    /// <summary>
    /// Maps each linked node except the fold curve to its mirrored counterpart and lets Core.Unfold
    /// rebuild the links from that map. It then rereads the hints from the core. Mirrored notches
    /// and smooth corners are added as hints at parameter 0, and the node is re-evaluated for the
    /// base size.
    /// </summary>
    public bool Unfold(RhinoDoc doc, CurveObject foldObj)
    {
      // First pass build a map of remapping for existing size codes
      var remapping = new Dictionary<Guid, Guid>();
      var unfoldLength = foldObj.CurveGeometry;

      foreach (var lk in Core.Links)
      {
        if (lk.ThisNode == foldObj.Id) continue;
        var cn = NodeRegistry.Get(doc, lk.ThisNode);

        if (cn == null)
          continue;
        var newMirror = MirrorUtils.AcquireMirroredNode(doc, cn, foldObj, out var _);
        if (newMirror != null)
          remapping[lk.ThisNode] = newMirror.RhinoId;
      }
      if (!Core.Unfold(doc, this, remapping, foldObj.Id))
        return false;

      // With this we don't need to set hints ourselves.
      m_hints = Core.ExtractHints(doc);

      foreach (var upn in GetUpNodes())
      {
        switch (upn)
        {
          case NotchNode n:
            if (MirrorUtils.MirrorNotch(doc, n, foldObj, out var newMirrorNotch))
              PushHint(newMirrorNotch.RhinoId, 0.0);
            break;
          case SmoothCornerNode smc:
            if (MirrorUtils.MirrorSmooth(doc, smc, foldObj, out var newMirrorSmoothCorner))
              PushHint(newMirrorSmoothCorner.RhinoId, 0.0);
            break;
        }
      }
      return EvaluateNode("");
    }

    #endregion
  }
}
