/*
 * Builds one chain curve from an ordered list of links. Each link names a curve node, the
 * neighbouring nodes before and after it, and, for each neighbour, the index of the chosen point
 * in that curve pair's intersection list. CreateGeometry reads the links in order, trims each
 * curve between its previous and next intersection parameters, joins the pieces, then sets the
 * seam and the direction. BuildLinks makes links from hints by splitting curves at their
 * crossings, merging the pieces and turning each into a link; ExtractHints turns links back into
 * hints. An intersection cache gives each link side a runtime id, so that sized rebuilds can find
 * the same crossing again when the number of intersections changes. An unsized CreateGeometry call
 * clears that cache, so it must run before sized calls that depend on cached ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Eto.Drawing;

namespace IxdeTo
{
  /// <summary>
  /// The intersection cache exists only when the constructor that takes an owner node is used.
  /// Links are edited in place by the push, pop, remove, replace, constrain and unfold methods
  /// below.
  /// </summary>
  public class ChainCore
  {
    /// <summary>
    /// Stores one SampleSizeIsectData per registered curve-pair intersection. An entry's position
    /// in m_cachedIsections is its RuntimeId. The two dictionaries index entries by the id of curve
    /// A and of curve B, so a pair can be found in either orientation.
    /// </summary>
    private class IntersectionCache
    {
      /// <summary>
      /// Remembers one intersection between curve A and curve B. It also keeps, for each size
      /// string, the parameter on curve A that was picked. Later lookups for the same size then
      /// return the crossing at that parameter, even when the curves now meet a different number of
      /// times.
      /// </summary>
      public class SampleSizeIsectData
      {
        /// <summary>
        /// Holds the curve ids and parameters recorded at registration. Because Id is a field of a
        /// class instance, Update can assign TA and TB in place through the list element.
        /// </summary>
        public IsectId Id;
        /// <summary>
        /// Matches the entry's position in m_cachedIsections once Register sets it; stays -1 before
        /// that.
        /// </summary>
        public int RuntimeId = -1;
        public int IntersectionIdx = -1;
        /// <summary>
        /// Holds the intersection count seen when the entry was registered or last updated. The Get
        /// methods compare it with the current count to decide whether the stored index still
        /// holds.
        /// </summary>
        public int IntersectionCount = -1;
        ChainCurveNode m_referenceNode;
        /// <summary>
        /// Keyed by size string. Each value is the ParameterA of the intersection picked for that
        /// size, so later calls with the same size pick the same crossing.
        /// </summary>
        public Dictionary<string, double> ChosenIsections = new Dictionary<string, double>();

        /// <summary>
        /// node receives grading errors and may be null, which is why the calls below use ?.
        /// </summary>
        public SampleSizeIsectData(ChainCurveNode node)
        {
          m_referenceNode = node;
        }

        /// <summary>
        /// Takes a parameter match before an index. If a parameter is stored for size, the method
        /// returns the event whose ParameterA lies within ChainTolerance of it. Otherwise it uses
        /// isectIndex, remapped through GuessNewIsectIndex when the count has changed, and records
        /// the chosen ParameterA under size. It returns null when the index is past the end.
        /// </summary>
        public IntersectionEventEx GetNumberedIntersection(string size, int isectIndex, CurveIntersections isectSet)
        {
          int NewCount = isectSet.Count;
          int chosenIndex = isectIndex;
          if (ChosenIsections.ContainsKey(size))
          {
            double tVal = ChosenIsections[size];
            for (int i = 0; i < isectSet.Count; i++)
            {
              if (RhinoMath.EpsilonEquals(isectSet[i].ParameterA, tVal, ChainTolerance))
              {
                return new IntersectionEventEx { ObjectId = Id.CurveA, RhinoIsect = isectSet[i] };
              }
            }
          }
          // A changed count means the stored index may name a different crossing, so a new index
          // is guessed and a grading issue is reported at the chosen point. Example: registered
          // with 2 crossings at index 1, now 4 crossings: the index becomes 3.
          if (IntersectionCount != NewCount)
          {
            chosenIndex = GuessNewIsectIndex(isectIndex, IntersectionCount, NewCount);
            m_referenceNode?.AddCreationError(ChainErrorReporter.ErrorType.GradingIssue, isectSet[chosenIndex].PointA, null, size);
          }

          if (NewCount > chosenIndex)
          {
            var isect = isectSet[chosenIndex];
            // Stores the choice so that later calls with this size take the parameter branch
            // above.
            ChosenIsections[size] = isect.ParameterA;
            return new IntersectionEventEx { ObjectId = Id.CurveA, RhinoIsect = isect };
          }
          return null;
        }

        /// <summary>
        /// Used when the cached entry was registered from the other curve's side, so the entry's
        /// curve A is otherCrv. The reverse intersection has otherCrv as A and crv as B. A
        /// parameter match is returned with IsReversed set, so the wrapper's A accessors read crv's
        /// values. Without a match, the method falls back to picking by index from directIsects, as
        /// GetNumberedIntersection does.
        /// </summary>
        internal IntersectionEventEx GetReverseIntersection(string size, Curve otherCrv, Curve crv, int oldIsectIdx, CurveIntersections directIsects)
        {
          int NewCount = directIsects.Count;
          CurveIntersections rIsect;
          // If the reverse intersection fails, no event can be compared, so the method returns
          // null. The caller may then extend the curves and try again.
          if (!FastIntersection.CurveCurve(otherCrv, crv, out rIsect, ChainTolerance))
          {
            return null;
          }

          int chosenIndex;
          if (ChosenIsections.ContainsKey(size))
          {
            double tVal = ChosenIsections[size];
            for (int i = 0; i < rIsect.Count; i++)
            {
              if (RhinoMath.EpsilonEquals(rIsect[i].ParameterA, tVal, ChainTolerance))
              {
                return new IntersectionEventEx { ObjectId = Id.CurveA, RhinoIsect = rIsect[i], IsReversed = true };
              }
            }
          }

          chosenIndex = oldIsectIdx;
          if (IntersectionCount != NewCount)
          {
            // The guess starts from the index passed in.
            chosenIndex = GuessNewIsectIndex(oldIsectIdx, IntersectionCount, NewCount);
            m_referenceNode?.AddCreationError(ChainErrorReporter.ErrorType.GradingIssue, directIsects[chosenIndex].PointA, null, size);
          }

          if (NewCount > chosenIndex)
          {
            var isect = directIsects[chosenIndex];
            ChosenIsections[size] = isect.ParameterA;
            return new IntersectionEventEx { ObjectId = Id.CurveA, RhinoIsect = isect, IsReversed = false };
          }
          return null;
        }

        /// <summary>
        /// Maps an old index to a new list size when the intersection count changed. With one old
        /// crossing it takes the lower middle: new count 3 gives 1, and 4 gives (int)1.996 = 1.
        /// With one new crossing it takes 0. Otherwise it scales proportionally: old index 1 of 2
        /// with 4 new gives (2/2)*4-1 = 3; old index 0 of 3 with 2 new gives (int)0.67-1 = -1,
        /// which is clamped to 0.
        /// </summary>
        static private int GuessNewIsectIndex(int oldIdx, int oldCount, int newCount)
        {
          int newIdx;
          if (oldCount == 1)
          {
            newIdx = (int)(newCount * 0.499);
          }
          else if (newCount == 1)
          {
            newIdx = 0;
          }
          else
          {
            newIdx = (int)(((oldIdx + 1) / (double)oldCount) * newCount) - 1;
            if (newIdx < 0)
            {
              newIdx = 0;
            }
          }

          Logger.Info($"Found {newCount} intersections instead of {oldCount}, using isect[{newIdx}] (index was {oldIdx})", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
          return newIdx;
        }
      }

      /// <summary>
      /// Value type identifying a registered crossing by both curve ids and both parameters.
      /// </summary>
      public struct IsectId
      {
        public Guid CurveA;
        public Guid CurveB;
        public double TA;
        public double TB;
      }

      /// <summary>
      /// The chain node that receives grading errors raised by the cache.
      /// </summary>
      protected internal ChainCurveNode m_ownerNode;
      /// <summary>
      /// Lists, per curve id, the entries where that curve is curve A. m_curveBAccel does the same
      /// for curve B, so FindIsect can try the swapped orientation.
      /// </summary>
      private Dictionary<Guid, List<SampleSizeIsectData>> m_curveAAccel = new Dictionary<Guid, List<SampleSizeIsectData>>();
      private Dictionary<Guid, List<SampleSizeIsectData>> m_curveBAccel = new Dictionary<Guid, List<SampleSizeIsectData>>();
      /// <summary>
      /// Indexed by RuntimeId; entries are only appended, so ids stay valid until Clear.
      /// </summary>
      private List<SampleSizeIsectData> m_cachedIsections = new List<SampleSizeIsectData>();

      internal IntersectionCache(ChainCurveNode chain)
      {
        m_ownerNode = chain;
      }

      /// <summary>
      /// Ids held by links become stale after this, so ChainCore.ClearIntersectionCache resets them
      /// too.
      /// </summary>
      public void Clear()
      {
        m_cachedIsections.Clear();
        m_curveAAccel.Clear();
        m_curveBAccel.Clear();
      }

      /// <summary>
      /// Looks for an existing entry in both orientations. It first matches curveA as A with TA
      /// near paramA. It then matches curveA as B with TB near paramA. Only paramA and the curve
      /// ids are compared. The method returns the entry's RuntimeId, or -1 when nothing matches.
      /// </summary>
      public int FindIsect(Guid curveA, Guid curveB, double paramA, double paramB)
      {
        if (m_curveAAccel.ContainsKey(curveA)
          && m_curveBAccel.ContainsKey(curveB))
        {
          foreach (var sizeVar in m_curveAAccel[curveA])
          {
            if (RhinoMath.EpsilonEquals(sizeVar.Id.TA, paramA, ChainTolerance)
              && sizeVar.Id.CurveB == curveB)
            {
              return sizeVar.RuntimeId;
            }
          }
        }

        if (m_curveBAccel.ContainsKey(curveA)
          && m_curveAAccel.ContainsKey(curveB))
        {
          foreach (var sizeVar in m_curveBAccel[curveA])
          {
            if (RhinoMath.EpsilonEquals(sizeVar.Id.TB, paramA, ChainTolerance)
              && sizeVar.Id.CurveA == curveB)
            {
              return sizeVar.RuntimeId;
            }
          }
        }

        return -1;
      }

      /// <summary>
      /// Registers a crossing unless FindIsect already knows it. In that case the existing id is
      /// returned and its count is left unchanged. A new entry gets the next list position as its
      /// RuntimeId (0, 1, 2, …) and is added to both lookup maps.
      /// </summary>
      public int Register(Guid curveA, Guid curveB, IntersectionEvent isect, int oldIdxCount, ChainCurveNode ownerNode)
      {
        int RefIndex = FindIsect(curveA, curveB, isect.ParameterA, isect.ParameterB);
        if (RefIndex >= 0)
        {
          return RefIndex;
        }

        var data = new SampleSizeIsectData(ownerNode);
        data.Id = new IsectId { CurveA = curveA, CurveB = curveB, TA = isect.ParameterA, TB = isect.ParameterB };
        data.IntersectionCount = oldIdxCount;
        data.RuntimeId = m_cachedIsections.Count;
        m_cachedIsections.Add(data);

        if (!m_curveAAccel.ContainsKey(curveA))
        {
          m_curveAAccel[curveA] = new List<SampleSizeIsectData>();
        }
        if (!m_curveBAccel.ContainsKey(curveB))
        {
          m_curveBAccel[curveB] = new List<SampleSizeIsectData>();
        }

        m_curveAAccel[curveA].Add(data);
        m_curveBAccel[curveB].Add(data);
        return data.RuntimeId;
      }

      /// <summary>
      /// Main cache lookup used by CreateGeometry and GetNextLink. With applyRemap false, it takes
      /// crossing oldIsectIdx of crv against otherCrv and registers or refreshes the cache entry
      /// under isectRuntimeId. With applyRemap true, it hands the choice to the cached entry, which
      /// can follow a crossing whose index shifted for this size.
      /// </summary>
      internal IntersectionEventEx GetNumberIntersection(Guid thisId, Guid otherId, Curve crv, Curve otherCrv, int oldIsectIdx, ref int isectRuntimeId, bool applyRemap, string size)
      {
        // Remapping needs an entry registered earlier, for example by an unsized CreateGeometry
        // pass or by BuildLink. Without one, a grading issue is reported with both curves and no
        // points, and null is returned.
        if (isectRuntimeId < 0 && applyRemap)
        {
          Logger.Error($"Uncached intersection between node {thisId} and node {otherId}", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);

          var pnts = new List<Point3d>();
          var crvs = new List<Curve>() { crv, otherCrv };
          m_ownerNode.AddCreationError(ChainErrorReporter.ErrorType.GradingIssue, pnts, crvs);

          return null;
        }

        CurveIntersections rhinoRaw;
        if (!FastIntersection.CurveCurve(crv, otherCrv, ChainTolerance, ChainTolerance, out rhinoRaw))
        {
          return null;
        }

        // The unsized path keeps the cache current. Later remapping calls then compare against the
        // latest parameters and count.
        if (!applyRemap)
        {
          if (oldIsectIdx >= rhinoRaw.Count)
          {
            return null;
          }

          // The ref parameter is written back, so the link stores the new id and the next call
          // takes the Update branch.
          if (isectRuntimeId < 0)
          {
            isectRuntimeId = Register(thisId, otherId, rhinoRaw[oldIsectIdx], rhinoRaw.Count, m_ownerNode);
          }
          else
          {
            Update(isectRuntimeId, rhinoRaw[oldIsectIdx], rhinoRaw.Count);
          }

          return new IntersectionEventEx { RhinoIsect = rhinoRaw[oldIsectIdx], ObjectId = thisId };
        }

        var queriedPointEvent = m_cachedIsections[isectRuntimeId];
        // If the other curve is the entry's curve A, the entry was registered from the neighbour's
        // link, so the lookup has to run in reverse.
        if (otherId == queriedPointEvent.Id.CurveA)
        {
          return queriedPointEvent.GetReverseIntersection(size, otherCrv, crv, oldIsectIdx, rhinoRaw);
        }
        else
        {
          return queriedPointEvent.GetNumberedIntersection(size, oldIsectIdx, rhinoRaw);
        }
      }

      /// <summary>
      /// Ids outside the list, including -1, are ignored. Per-size choices in ChosenIsections are
      /// kept.
      /// </summary>
      internal void Update(int prevIsectRuntimeId, IntersectionEvent isect, int newCount)
      {
        if (prevIsectRuntimeId >= 0 && prevIsectRuntimeId < m_cachedIsections.Count)
        {
          m_cachedIsections[prevIsectRuntimeId].Id.TA = isect.ParameterA;
          m_cachedIsections[prevIsectRuntimeId].Id.TB = isect.ParameterB;
          m_cachedIsections[prevIsectRuntimeId].IntersectionCount = newCount;
        }
      }
    }

    /// <summary>
    /// ChainTolerance is used for intersections, parameter matching and point matching throughout.
    /// Split parameters closer than SplitPruneTolerance to a domain end are dropped in SplitDown.
    /// </summary>
    const double ChainTolerance = 0.0001;
    const double SplitPruneTolerance = 0.002;
    const double MaxDifference = 40;

    private List<Link> m_links = new List<Link>();
    /// <summary>
    /// Null when the parameterless constructor is used. Methods that touch the cache need an
    /// instance built with an owner node.
    /// </summary>
    private IntersectionCache m_isectCache;


    public ChainCore()
    {
    }

    public ChainCore(ChainCurveNode ownerNode)
    {
      m_isectCache = new IntersectionCache(ownerNode);
    }

    /// <summary>
    /// The getter returns the live list, so callers' changes act on the chain directly. The private
    /// setter is used by Clone.
    /// </summary>
    public List<Link> Links
    {
      get
      {
        return m_links;
      }
      private set
      {
        m_links = value;
      }
    }

    /// <summary>
    /// Returns the index of the first link on curve id whose trimmed span contains param, or -1.
    /// The first link accepts anything below nextT, the last link anything above prevT, and a
    /// middle link anything strictly between the two. Example: for a middle link with prevT 2 and
    /// nextT 6, a param of 4 matches. Comparisons with NaN are false, so a side with no neighbour
    /// node never matches.
    /// </summary>
    public int FindLinkIndex(RhinoDoc doc, Guid id, double param)
    {
      for (int i = 0; i < m_links.Count; i++)
      {
        var link = m_links[i];
        if (link.ThisNode == id)
        {
          double prevT;
          double nextT;
          link.GetConstrainParam(doc, out prevT, out nextT);
          if (link.IsFirst())
          {
            if (param < nextT)
            {
              return i;
            }
          }
          else if (link.IsLast())
          {
            if (param > prevT)
            {
              return i;
            }
          }
          else
          {
            var min = Math.Min(prevT, nextT);
            var max = Math.Max(prevT, nextT);
            if (param > min && param < max)
            {
              return i;
            }
          }
        }
      }
      return -1;
    }

    /// <summary>
    /// The chain counts as closed when the first and last links name each other as a neighbour on
    /// some side. The list must not be empty. A single link is closed only if it names itself.
    /// </summary>
    public bool IsClosed()
    {
      var lastIdx = m_links.Count - 1;
      var HadPrev = m_links[0].PrevNode == m_links[lastIdx].ThisNode || m_links[0].NextNode == m_links[lastIdx].ThisNode;
      var HadBack = m_links[lastIdx].PrevNode == m_links[0].ThisNode || m_links[lastIdx].NextNode == m_links[0].ThisNode;

      return HadPrev && HadBack;
    }

    /// <summary>
    /// Rotates the list left so that index newFirst comes first, and replaces m_links with a new
    /// list. Example: [A,B,C,D] with newFirst 1 gives [B,C,D,A]. A value of 0 or Count keeps the
    /// order.
    /// </summary>
    public void ShiftLinks(int newFirst)
    {
      var second = m_links.GetRange(newFirst, m_links.Count - newFirst);
      for (int i = 0; i < newFirst; i++)
      {
        second.Add(m_links[i]);
      }
      m_links = second;
    }

    /// <summary>
    /// Runtime ids index the cache list, so they are reset together with it. Otherwise a link would
    /// point at an unrelated entry after new registrations.
    /// </summary>
    public void ClearIntersectionCache()
    {
      m_isectCache.Clear();
      foreach (var link in m_links)
      {
        link.PrevIsectRuntimeId = -1;
        link.NextIsectRuntimeId = -1;
      }
    }

    /// <summary>
    /// Copies neighbour ids and intersection indices into new links owned by nuNode. Runtime ids
    /// are not copied, and the clone starts with its own empty cache.
    /// </summary>
    public ChainCore Clone(ChainCurveNode nuNode)
    {
      var res = new ChainCore(nuNode);

      var nuLinks = new List<Link>();
      foreach (var link in this.m_links)
      {
        var nLink = new Link(link.ThisNode, nuNode);
        nLink.PrevNode = link.PrevNode;
        nLink.PrevIsect = link.PrevIsect;
        nLink.NextNode = link.NextNode;
        nLink.NextIsect = link.NextIsect;
        nuLinks.Add(nLink);
      }

      res.Links = nuLinks;

      return res;
    }

    /// <summary>
    /// Swaps oldAncestor for newAncestor in every link that mentions it, keeping each chosen
    /// crossing by its location. For each affected side, it finds the point of the current crossing
    /// with a 0.01 intersection and asks UpdateIsect for the matching index on the new curve pair.
    /// On failure the index falls back to 0. Runtime ids are reset and the owner's hints are
    /// rebuilt. Chain-up ancestors are refused with false.
    /// </summary>
    internal bool ReplaceAncestorLinks(ChainCurveNode owner, PatternNode oldAncestor, PatternNode newAncestor)
    {
      if (oldAncestor.IsChainUpNodeType)
      {
        return false;
      }

      var doc = oldAncestor.GetDoc();

      var newCrv = newAncestor.GetCachedCurve();
      foreach (var link in m_links)
      {
        if (link.PrevNode == oldAncestor.RhinoId || link.ThisNode == oldAncestor.RhinoId || link.NextNode == oldAncestor.RhinoId)
        {
          var prevNode = NodeRegistry.Get(doc, link.PrevNode);
          var thisNode = NodeRegistry.Get(doc, link.ThisNode);
          var nextNode = NodeRegistry.Get(doc, link.NextNode);

          var prevCrv = prevNode?.GetCachedCurve();
          var thisCrv = thisNode?.GetCachedCurve();
          var nextCrv = nextNode?.GetCachedCurve();
          if (thisCrv != null)
          {
            if (prevCrv != null)
            {
              var prevIsects = Intersection.CurveCurve(thisCrv, prevCrv, 0.01, 0.01);
              if (prevIsects != null && link.PrevIsect != -1 && link.PrevIsect < prevIsects.Count)
              {
                // PointB lies on the neighbour curve, which the replacement keeps when only this
                // link's own curve changes.
                Point3d isect = prevIsects[link.PrevIsect].PointB;
                var res = true;
                if (link.ThisNode == oldAncestor.RhinoId)
                {
                  res = FastIntersection.UpdateIsect(newCrv, prevCrv, isect, out link.PrevIsect);
                }
                else if (link.PrevNode == oldAncestor.RhinoId)
                {
                  res = FastIntersection.UpdateIsect(thisCrv, newCrv, isect, out link.PrevIsect);
                }

                if (!res)
                {
                  Logger.Error("Couldn't update prev isect of some link", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
                  link.PrevIsect = 0;
                }
                link.PrevIsectRuntimeId = -1;
              }
            }

            if (nextCrv != null)
            {
              var nextIsects = Intersection.CurveCurve(thisCrv, nextCrv, 0.01, 0.01);
              if (nextIsects != null && link.NextIsect != -1 && link.NextIsect < nextIsects.Count)
              {
                Point3d isect = nextIsects[link.NextIsect].PointB;
                var res = true;
                if (link.ThisNode == oldAncestor.RhinoId)
                {
                  res = FastIntersection.UpdateIsect(newCrv, nextCrv, isect, out link.NextIsect);
                }
                else if (link.NextNode == oldAncestor.RhinoId)
                {
                  res = FastIntersection.UpdateIsect(thisCrv, newCrv, isect, out link.NextIsect);
                }

                if (!res)
                {
                  Logger.Error("Couldn't update next isect of some link", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
                  link.NextIsect = 0;
                }
                link.NextIsectRuntimeId = -1;
              }
            }
          }

          // Only one role is replaced per link, checked in the order this, prev, next.
          var replacedThis = link.ThisNode == oldAncestor.RhinoId;
          if (replacedThis)
          {
            link.SetNode(newAncestor.RhinoId, owner);
          }
          else if (link.PrevNode == oldAncestor.RhinoId)
          {
            link.PrevNode = newAncestor.RhinoId;
          }
          else if (link.NextNode == oldAncestor.RhinoId)
          {
            link.NextNode = newAncestor.RhinoId;
          }

          // If the replacement curve runs the other way, the sides are swapped. The prev side is
          // trimmed from Domain.T0 in CreateGeometry, so it must stay at the curve's start.
          if (replacedThis && thisCrv != null && !Curve.DoDirectionsMatch(thisCrv, newCrv))
          {
            var tmp = link.PrevIsect;
            link.PrevIsect = link.NextIsect;
            link.NextIsect = tmp;

            var tmpNode = link.PrevNode;
            link.PrevNode = link.NextNode;
            link.NextNode = tmpNode;
          }
        }
      }

      owner.Hints.Clear();
      owner.RefreshHints();

      return true;
    }

    /// <summary>
    /// Remaps link node ids through idMap (old id to new id) and keeps going after a failure. The
    /// method returns false if any id is neither a key nor a value, meaning it is neither a known
    /// old id nor an already-mapped new one. Empty neighbour ids are skipped.
    /// </summary>
    public bool UpdateAncestors(Dictionary<Guid, Guid> idMap, ChainCurveNode owner)
    {
      var result = true;
      foreach (var link in m_links)
      {
        if (idMap.ContainsKey(link.ThisNode))
        {
          link.SetNode(idMap[link.ThisNode], owner);
        }
        else
        {
          if (!idMap.ContainsValue(link.ThisNode))
          {
            result = false;
          }
        }

        if (link.PrevNode != Guid.Empty)
        {
          if (idMap.ContainsKey(link.PrevNode))
          {
            link.PrevNode = idMap[link.PrevNode];
          }
          else
          {
            if (!idMap.ContainsValue(link.PrevNode))
            {
              result = false;
            }
          }
        }

        if (link.NextNode != Guid.Empty)
        {
          if (idMap.ContainsKey(link.NextNode))
          {
            link.NextNode = idMap[link.NextNode];
          }
          else
          {
            if (!idMap.ContainsValue(link.NextNode))
            {
              result = false;
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// Each reference is set to Guid.Empty before the list is cleared, so the owner is detached
    /// from every node the links held. Read relies on this before loading.
    /// </summary>
    public void InvalidateLinks(ChainCurveNode owner)
    {
      foreach (var link in m_links)
      {
        link.SetNode(Guid.Empty, owner);
      }

      m_links.Clear();
    }


    /// <summary>
    /// Sets each reference to Guid.Empty and then back to its original id, so every reference is
    /// set again under owner. The node ids do not change.
    /// </summary>
    public void ResetOwnership(ChainCurveNode owner)
    {
      for (int i = 0; i < m_links.Count; i++)
      {
        var nodeId = m_links[i].ThisNode;
        m_links[i].SetNode(Guid.Empty, owner);
        m_links[i].SetNode(nodeId, owner);
      }
    }

    /// <summary>
    /// Cuts the hint's curve with every other hint's curve and keeps the pieces whose domain
    /// includes one of the hint's RefParam values. The queue is processed in rounds of its current
    /// size, so each piece is cut once per other curve. A null SplitDown result means no crossing,
    /// and the piece is put back unchanged.
    /// </summary>
    public List<Split> GetValidSplits(RhinoDoc doc, List<ChainCurveNode.ChainHint> hints, int hintIndex)
    {
      var hint = hints[hintIndex];
      var node = NodeRegistry.Get(doc, hint.RhinoId);
      var crv = node.GetCachedCurve();
      if (null == crv)
      {
        return new List<Split>();
      }

      var totalSplits = new Queue<Split>();
      totalSplits.Enqueue(new Split(this) { Crv = crv });

      for (int i = 0; i < hints.Count; i++)
      {
        if (hintIndex == i)
        {
          continue;
        }

        var inner = hints[i];
        var innerNode = NodeRegistry.Get(doc, inner.RhinoId);
        var innerCrv = innerNode.GetCachedCurve();
        if (innerCrv != null)
        {
          var splitCount = totalSplits.Count;
          for (int j = 0; j < splitCount; j++)
          {
            var oldSplit = totalSplits.Dequeue();
            var newSplits = oldSplit.SplitDown(innerCrv, innerNode.RhinoId);
            if (newSplits == null)
            {
              totalSplits.Enqueue(oldSplit);
            }
            else
            {
              foreach (var newSplit in newSplits)
              {
                totalSplits.Enqueue(newSplit);
              }
            }
          }
        }
      }

      var res = Split.KeepValid(totalSplits, hint.RefParam);
      if (hints.Count > 0 && res.Count == 0)
      {
        // For culling case, we might not have hints but still need to build a copy
        res.Add(new Split(this) { Crv = crv });
      }

      return res;
    }

    /// <summary>
    /// Does nothing if links already exist. The first pass makes sure every hint's node is in the
    /// registry, acquiring it from the document object when needed. Hints whose object cannot be
    /// found are dropped. The second pass turns each hint's merged valid splits into links, in hint
    /// order and then split order.
    /// </summary>
    public void BuildLinks(RhinoDoc doc, List<ChainCurveNode.ChainHint> hints, ChainCurveNode owner)
    {
      if (m_links.Count > 0)
      {
        return;
      }

      var acquired = new List<ChainCurveNode.ChainHint>();
      for (int i = 0; i < hints.Count; i++)
      {
        var hint = hints[i];
        var node = NodeRegistry.Get(doc, hint.RhinoId);

        const bool scanHistory = false;  // this is an align operation so scan "history" is no allowed
        if (node == null)
        {
          var rhObj = Utility.FindObject(doc, hint.RhinoId);
          if (rhObj == null)
          {
            continue;
          }

          NodeRegistry.AcquireNode(doc, rhObj, scanHistory);
        }

        acquired.Add(hint);
      }

      for (int i = 0; i < acquired.Count; i++)
      {
        var hint = acquired[i];
        var rhinoCurve = NodeRegistry.Get(doc, hint.RhinoId);

        var splits = GetValidSplits(doc, acquired, i);
        var mergedSplits = Split.MergeNear(splits);
        foreach (var split in mergedSplits)
        {
          m_links.Add(split.BuildLink(doc, hint.RhinoId, rhinoCurve.GetCachedCurve(), owner));
        }
      }
    }

    /// <summary>
    /// Reverses BuildLinks. Each link is rebuilt into the piece it trims, pieces are grouped by
    /// curve, and each group is cut again by every other grouped curve, so the pieces line up with
    /// what GetValidSplits would produce. The domain midpoint of each piece becomes a RefParam of
    /// that curve's hint.
    /// </summary>
    public List<ChainCurveNode.ChainHint> ExtractHints(RhinoDoc doc)
    {
      var segments = new Dictionary<Guid, Queue<Split>>();
      foreach (var link in m_links)
      {
        if (!segments.ContainsKey(link.ThisNode))
        {
          segments[link.ThisNode] = new Queue<Split>();
        }

        var split = Split.BuildFromLink(doc, this, link);
        if (null != split)
        {
          segments[link.ThisNode].Enqueue(split);
        }
        else
        {
          // A link that cannot be rebuilt discards everything collected so far for its curve. A
          // later link on the same curve starts a new queue.
          segments.Remove(link.ThisNode);
        }
      }

      // The keys are copied into an array so that each curve can be paired by index with every
      // other curve.
      var allKeys = new Guid[segments.Keys.Count];
      segments.Keys.CopyTo(allKeys, 0);
      for (int i = 0; i < allKeys.Length; i++)
      {
        var key = allKeys[i];
        var splitsForKey = segments[key];
        for (int j = 0; j < allKeys.Length; j++)
        {
          if (i == j)
          {
            continue;
          }

          var other = allKeys[j];
          var otherNode = NodeRegistry.Get(doc, other);
          var otherCrv = otherNode.GetCachedCurve();
          var splitCount = splitsForKey.Count;
          for (int k = 0; k < splitCount; k++)
          {
            var oldSplit = splitsForKey.Dequeue();
            var newSplits = oldSplit.SplitDown(otherCrv, other);
            if (newSplits == null)
            {
              splitsForKey.Enqueue(oldSplit);
            }
            else
            {
              foreach (var newSplit in newSplits)
              {
                splitsForKey.Enqueue(newSplit);
              }
            }
          }
        }
      }

      var hints = new List<ChainCurveNode.ChainHint>();
      foreach (var kvp in segments)
      {
        var hint = new ChainCurveNode.ChainHint(kvp.Key);
        foreach (var split in kvp.Value)
        {
          hint.RefParam.Add(split.Crv.Domain.Mid);
        }
        hints.Add(hint);
      }

      return hints;
    }

    /// <summary>
    /// Gives the parameter on curve A used for trimming. For an overlap it takes the midpoint of
    /// the overlap interval, for example [2,4] gives 3. The overlap test reads the wrapped event,
    /// while the parameter accessors respect IsReversed.
    /// </summary>
    static private double GetParamForTrim(IntersectionEventEx evt)
    {
      if (!evt.RhinoIsect.IsOverlap)
      {
        return evt.ParameterA;
      }

      return evt.OverlapA.Mid;
    }

    /// <summary>
    /// Same rule for a raw RhinoCommon event: ParameterA for a point crossing, the OverlapA
    /// midpoint for an overlap.
    /// </summary>
    static private double GetParamForTrim(IntersectionEvent evt)
    {
      if (!evt.IsOverlap)
      {
        return evt.ParameterA;
      }

      return evt.OverlapA.Mid;
    }

    /// <summary>
    /// Trims every link's curve between its neighbour crossings and joins the pieces. With no size,
    /// it resets creation errors and the cache, uses cached curves, and registers fresh runtime
    /// ids. With a size, it uses the owner's extended curve for that size or the pure cached curve.
    /// Only links next to a MirrorNode remap through the cache. Errors are recorded only on the
    /// unsized pass.
    /// </summary>
    public Curve CreateGeometry(RhinoDoc doc, string size, ChainCurveNode owner)
    {
      var tmpResult = new List<Curve>();

      if (string.IsNullOrEmpty(size))
      {
        owner.ResetCreationErrors();
        ClearIntersectionCache();
      }

      for (int i = 0; i < m_links.Count; i++)
      {
        var link = m_links[i];
        var thisNode = NodeRegistry.Get(doc, link.ThisNode);
        if (null == thisNode)
        {
          Logger.Warning("ChainCore link is not valid", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
          continue;
        }

        Curve targetCrv = null;

        // Curve trimming strategy:
        // - When creating final geometry WITHOUT knowing the size user, we want to use pure cached curves
        //   because that's what we would use to draw a view (no size has been chosen) OR because the 
        //   Treenode has no access to size values (eg. SegmentSum).
        // - When we do know the size, we extend pattern node curves according to size to ensure
        //   correct intersection results.

        if (string.IsNullOrEmpty(size))
        {
          targetCrv = thisNode.GetCachedCurve();
        }
        else
        {
          var cachedCurve = owner.GetExtendedCurve(thisNode.RhinoId, size);
          targetCrv = cachedCurve ?? thisNode.GetPureCachedCurve(size);
        }

        // Defaults to the domain start, so a first link, or one whose neighbour is missing, keeps
        // its full start.
        double prevT = targetCrv.Domain.T0;
        PatternNode prev = NodeRegistry.Get(doc, link.PrevNode);
        if (false == link.IsFirst() && prev != null)
        {
          Curve prevCrq = string.IsNullOrEmpty(size) ? prev.GetCachedCurve() : owner.GetExtendedCurve(prev.RhinoId, size);
          if (prevCrq == null)
          {
            prevCrq = prev.GetPureCachedCurve(size);
          }

          // Becomes applyRemap. Only sized builds involving a MirrorNode remap through the cache;
          // all others pick by the stored raw index.
          bool autoExtend = !string.IsNullOrEmpty(size) && ((thisNode is MirrorNode) || (prev is MirrorNode));
          var cachedIsect = m_isectCache.GetNumberIntersection(link.ThisNode, link.PrevNode, targetCrv, prevCrq, link.PrevIsect, ref link.PrevIsectRuntimeId, autoExtend, size);
          if (null != cachedIsect)
          {
            prevT = GetParamForTrim(cachedIsect);
          }
          else
          {
            // No crossing was found, so the curves are extended until they meet. The extended
            // versions are stored on the owner and read back below for one retry.
            GeometryUtility.ExtendToReach(owner, targetCrv, thisNode.RhinoId, prevCrq, prev.RhinoId, size);

            var extCrv = owner.GetExtendedCurve(thisNode.RhinoId, size);
            var extCrvPrev = owner.GetExtendedCurve(prev.RhinoId, size);
            if (null != extCrv)
            {
              targetCrv = extCrv;
            }
            if (null != extCrvPrev)
            {
              prevCrq = extCrvPrev;
            }

            cachedIsect = m_isectCache.GetNumberIntersection(link.ThisNode, link.PrevNode, targetCrv, prevCrq, link.PrevIsect, ref link.PrevIsectRuntimeId, autoExtend, size);
            if (null != cachedIsect)
            {
              prevT = GetParamForTrim(cachedIsect);
            }
          }
        }

        double nextT = targetCrv.Domain.T1;
        PatternNode next = NodeRegistry.Get(doc, link.NextNode);
        if (!link.IsLast() && next != null)
        {
          Curve nextCrv = string.IsNullOrEmpty(size) ? next.GetCachedCurve() : owner.GetExtendedCurve(next.RhinoId, size);
          if (nextCrv == null)
          {
            nextCrv = next.GetPureCachedCurve(size);
          }

          bool autoExtend = !string.IsNullOrEmpty(size) && ((thisNode is MirrorNode) || (next is MirrorNode));
          var cachedIsect = m_isectCache.GetNumberIntersection(link.ThisNode, link.NextNode, targetCrv, nextCrv, link.NextIsect, ref link.NextIsectRuntimeId, autoExtend, size);
          if (cachedIsect != null)
          {
            nextT = GetParamForTrim(cachedIsect);
          }
          else
          {
            GeometryUtility.ExtendToReach(owner, targetCrv, thisNode.RhinoId, nextCrv, next.RhinoId, size);

            var extCrv = owner.GetExtendedCurve(thisNode.RhinoId, size);
            var extCrvNext = owner.GetExtendedCurve(next.RhinoId, size);
            if (null != extCrv)
            {
              targetCrv = extCrv;
            }
            if (null != extCrvNext)
            {
              nextCrv = extCrvNext;
            }

            cachedIsect = m_isectCache.GetNumberIntersection(link.ThisNode, link.NextNode, targetCrv, nextCrv, link.NextIsect, ref link.NextIsectRuntimeId, autoExtend, size);
            if (cachedIsect != null)
            {
              nextT = GetParamForTrim(cachedIsect);
            }
          }
        }

        Curve extendedResult = null;
        // If the parameters span the whole domain in either order, the curve is kept as is and not
        // trimmed. Example: domain [0,10] with prevT 10 and nextT 0 keeps the whole curve.
        if (RhinoMath.EpsilonEquals(prevT, targetCrv.Domain.T0, ChainTolerance) && RhinoMath.EpsilonEquals(nextT, targetCrv.Domain.T1, ChainTolerance)
            || RhinoMath.EpsilonEquals(nextT, targetCrv.Domain.T0, ChainTolerance) && RhinoMath.EpsilonEquals(prevT, targetCrv.Domain.T1, ChainTolerance))
        {
          extendedResult = targetCrv;
        }
        else
        {
          // On a closed curve, Trim with prevT greater than nextT takes the part across the seam,
          // so the order is kept. Open curves need an increasing interval, so the parameters are
          // swapped when needed.
          if (targetCrv.IsClosed)
          {
            extendedResult = targetCrv.Trim(prevT, nextT);
          }
          else if (prevT < nextT)
          {
            extendedResult = targetCrv.Trim(prevT, nextT);
          }
          else
          {
            extendedResult = targetCrv.Trim(nextT, prevT);
          }
        }

        if (extendedResult != null)
        {
          tmpResult.Add(extendedResult);
        }
        else
        {
          Logger.Error("Invalid trimmed curve", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
          // The untrimmed curve is still added, so the join below keeps the same number of pieces.
          tmpResult.Add(targetCrv);

          if (string.IsNullOrEmpty(size))
          {
            owner.AddCreationError(ChainErrorReporter.ErrorType.TrimIssue, targetCrv.PointAtStart, targetCrv);
          }
        }
      }

      // A single piece is returned without the join, seam and direction steps.
      if (tmpResult.Count == 1)
      {
        return tmpResult[0];
      }

      const double JoinTolerance = 0.01;
      var joined = Curve.JoinCurves(tmpResult, JoinTolerance);
      if (joined.Length < 1)
      {
        if (string.IsNullOrEmpty(size))
        {
          var pnts = new List<Point3d>();
          foreach (var crv in tmpResult)
          {
            pnts.Add(crv.PointAtStart);
          }

          owner.AddCreationError(ChainErrorReporter.ErrorType.JoinIssue, pnts, tmpResult);
        }

        return null;
      }
      else if (joined.Length > 1)
      {
        // Only the first joined curve is used below.
        Logger.Warning("More than one curves were joined in ChainCore", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
        if (string.IsNullOrEmpty(size))
        {
          var pnts = new List<Point3d>() { joined[0].PointAtEnd };
          var crvs = new List<Curve>(joined);
          owner.AddCreationError(ChainErrorReporter.ErrorType.JoinIssue, pnts, crvs);
        }
      }

      var oldCrv = tmpResult[0];
      var nuCrv = joined[0];
      // Moves the seam to the point closest to the first piece's start, searched within 0.1, so
      // the closed result starts where the chain starts.
      if (nuCrv.IsClosed)
      {
        double param;
        nuCrv.ClosestPoint(oldCrv.PointAtStart, out param, 0.1);
        nuCrv = GeometryUtility.SafeChangeClosedCurveSeam(nuCrv, param);
      }

      var directionIsOk = true;
      if (m_links.Count > 1 && !nuCrv.IsClosed)
      {
        // This is the non-closed case with more than one links: ensure direction. Otherwise
        // there's no point telling a start from an end

        directionIsOk = nuCrv.PointAtStart.EpsilonEquals(oldCrv.PointAtStart, ChainTolerance);
        // The first piece may come out reversed in the join, so a start on either of its ends is
        // accepted.
        directionIsOk |= nuCrv.PointAtStart.EpsilonEquals(oldCrv.PointAtEnd, ChainTolerance);
      }
      else
      {
        // For closed results, and for a single link, the direction is compared with the first
        // piece using a 0.5 tolerance.
        directionIsOk = GeometryUtility.HaveCurvesSameDirection(oldCrv, nuCrv, 0.5);
      }

      if (!directionIsOk)
      {
        nuCrv.Reverse();
      }

      return nuCrv;
    }

    /// <summary>
    /// Writes the link count and then each link. Runtime ids are not written, so loaded links start
    /// at -1.
    /// </summary>
    internal void Write(IOutputArchive archive, uint version)
    {
      archive.WriteInt(this.m_links.Count);

      foreach (var link in m_links)
      {
        link.Write(archive, version);
      }
    }

    /// <summary>
    /// The count is read first, then the current links are released and cleared, then the new links
    /// are appended in the order they were written.
    /// </summary>
    internal void Read(IInputArchive archive, uint version, ChainCurveNode ownerChain)
    {
      int linkCount = archive.ReadInt();

      InvalidateLinks(ownerChain);
      for (int i = 0; i < linkCount; i++)
      {
        var nuLink = new Link(Guid.Empty, ownerChain);
        nuLink.Read(archive, version, ownerChain);
        this.m_links.Add(nuLink);
      }
    }

    /// <summary>
    /// Same as the full overload below, with the flag for this curve's direction discarded.
    /// </summary>
    public bool PushLink(RhinoDoc doc, ChainCurveNode owner, Guid id, double pickParam, double lastPick, out bool outReversed)
    {
      var dummy = false;
      return PushLink(doc, owner, id, pickParam, lastPick, out outReversed, out dummy);
    }

    /// <summary>
    /// Removes the link on curve id whose span contains param and returns false if none does.
    /// Removing an end link clears the facing side of its list neighbour. A middle link is removed
    /// first, and then its two list neighbours are joined to each other.
    /// </summary>
    public bool RemoveLink(RhinoDoc doc, Guid id, double param)
    {
      var index = FindLinkIndex(doc, id, param);
      if (index < 0)
      {
        return false;
      }

      var link = m_links[index];
      if (link.IsFirst())
      {
        var nuFirst = m_links[index + 1];
        nuFirst.PrevIsect = -1;
        nuFirst.PrevNode = Guid.Empty;
        m_links.RemoveAt(index);
        return true;
      }
      else if (link.IsLast())
      {
        var nuLast = m_links[index - 1];
        nuLast.NextIsect = -1;
        nuLast.NextNode = Guid.Empty;
        m_links.RemoveAt(index);
        return true;
      }

      // We need to remove a middle-link: here the link doesn't need to be "removed",
      // but we still need to update the neighbouring links to adapt to the new situation.
      // Also, though, the link must not be removed before those updates are done.
      var prev = m_links[index - 1];
      var tobe = m_links[index];
      var next = m_links[index + 1];

      m_links.RemoveAt(index);

      var prevNode = NodeRegistry.Get(doc, prev.ThisNode);
      var nextNode = NodeRegistry.Get(doc, next.ThisNode);

      var prevCrv = prevNode.GetCachedCurve();
      var nextCrv = nextNode.GetCachedCurve();

      CurveIntersections isections;
      // If the neighbouring curves do not meet within 0.01, the chain is split: both links lose
      // their facing side and become ends, and the method still returns true.
      if (!FastIntersection.CurveCurve(prevCrv, nextCrv, out isections, 0.01))
      {
        prev.NextIsect = -1;
        prev.NextNode = Guid.Empty;
        next.PrevIsect = -1;
        next.PrevNode = Guid.Empty;
        return true;
      }

      // The side of next that faced the removed link receives the previous link's curve; prev's
      // side is still the removed link, so UpdateLinksToClosest finds and sets it.
      if (next.PrevNode == tobe.ThisNode)
      {
        next.PrevNode = prev.ThisNode;
      }
      else
      {
        next.NextNode = prev.ThisNode;
      }

      UpdateLinksToClosest(doc, prev, tobe, next, prevCrv, nextCrv, isections);
      return true;
    }

    /// <summary>
    /// Connects prev and next after the link oldNext between them has gone. prev is on the new
    /// neighbour's prev side when prev no longer names oldNext as its next. next's facing side is
    /// decided the same way from next.PrevNode. With a single crossing both sides get index 0.
    /// Otherwise the crossing nearest prev's old parameter toward oldNext is chosen, and next's
    /// index on its own curve is found from that crossing's ParameterB.
    /// </summary>
    public void UpdateLinksToClosest(RhinoDoc doc, Link prev, Link oldNext, Link next, Curve prevCrv, Curve nextCrv, CurveIntersections isections)
    {
      var prevReplacement = (prev.NextNode != oldNext.ThisNode);  // (Will be register under "Next")
      var nextReplacement = (next.PrevNode != prev.ThisNode);  // (Will be register under "Prev")
      if (isections.Count == 1)
      {
        // If prev node has a new neighbour, it means that it's toked up on the left:
        if (prevReplacement)
        {
          prev.PrevIsect = 0;
          prev.PrevNode = next.ThisNode;
        }
        else
        {
          prev.NextIsect = 0;
          prev.NextNode = next.ThisNode;
        }

        if (nextReplacement)
        {
          next.NextIsect = 0;
        }
        else
        {
          next.PrevIsect = 0;
        }

        return;
      }

      // Read before prev is changed below, so this is still the parameter of prev's crossing with
      // the removed curve.
      var sourceParam = prevReplacement ? prev.GetPrevParam(doc) : prev.GetNextParam(doc);
      int closestIndex = (prevReplacement ? 0 : isections.Count - 1);
      // Example with ParameterA values 1, 4, 7 and sourceParam 5: on the prev side the index is 1
      // (value 4); otherwise it is 2 (value 7). A NaN sourceParam never compares greater, so the
      // default index stays.
      for (int i = 0; i < isections.Count; i++)
      {
        var isect = isections[i];
        if (prevReplacement)
        {
          if (isect.ParameterA > sourceParam)
          {
            if (i > 0)
            {
              closestIndex = i - 1;
            }
            else
            {
              closestIndex = 0;
            }
            break;
          }
        }
        else
        {
          if (isect.ParameterA > sourceParam)
          {
            closestIndex = i;
            break;
          }
        }
      }

      if (prevReplacement)
      {
        prev.PrevIsect = closestIndex;
        prev.PrevNode = next.ThisNode;
      }
      else
      {
        prev.NextIsect = closestIndex;
        prev.NextNode = next.ThisNode;
      }

      if (nextReplacement)
      {
        next.NextIsect = FastIntersection.GetIntersectionIndex(nextCrv, prevCrv, isections[closestIndex].ParameterB, 0.01);
      }
      else
      {
        next.PrevIsect = FastIntersection.GetIntersectionIndex(nextCrv, prevCrv, isections[closestIndex].ParameterB, 0.01);
      }
    }

    /// <summary>
    /// Appends a link for curve id after the current last link. The first link needs no crossing.
    /// pickParam is a pick on the new curve and lastPick a pick on the previous curve. The crossing
    /// nearest pickParam decides which side of each curve faces the other, reported through
    /// thisReversed and outReversed. The method returns false when the curves do not meet.
    /// </summary>
    public bool PushLink(
      RhinoDoc doc, ChainCurveNode owner,
      Guid id, double pickParam, double lastPick,
      out bool outReversed, out bool thisReversed)
    {
      thisReversed = false;
      outReversed = false;
      var newLink = new Link(id, owner);

      // The first link is fine: we don't need any intersection to begin
      if (m_links.Count == 0)
      {
        m_links.Add(newLink);
        return true;
      }

      var prev = m_links[m_links.Count - 1];
      var prevNode = NodeRegistry.Get(doc, prev.ThisNode);
      var prevCrv = prevNode.GetCachedCurve();
      var thisCrv = NodeRegistry.Get(doc, id).GetCachedCurve();

      var prevIsectIndex = FastIntersection.GetIntersectionIndex(thisCrv, prevCrv, pickParam, ChainTolerance);
      if (prevIsectIndex < 0)
      {
        Logger.Error("Cannot find any intersection", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
        return false;
      }

      var rawIsections = Intersection.CurveCurve(thisCrv, prevCrv, ChainTolerance, ChainTolerance);
      if (rawIsections == null || rawIsections.Count <= prevIsectIndex)
      {
        Logger.Error("Cannot perform reverse intersection", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
        return false;
      }

      // This is just to check, untrimmed curve direction hasn't been flipped here. We know
      // that chain 1st crv is extended at T1 and the 2nd crv at T0 while building
      var rawPrev = rawIsections[prevIsectIndex].ParameterA;
      // If the crossing lies past the pick on the new curve, the picked part is before it, so the
      // previous curve is attached on the new link's next side.
      thisReversed = rawPrev > pickParam;

      var rawThis = rawIsections[prevIsectIndex].ParameterB;
      // If the crossing lies before the last pick on the previous curve, the new curve is attached
      // to that link's prev side.
      var outReverted = rawThis < lastPick;

      // The same crossing is looked up from the previous curve's side, because each link stores
      // its index in its own curve's intersection list.
      var nextIsectIndex = FastIntersection.GetIntersectionIndex(prevCrv, thisCrv, rawThis, ChainTolerance);
      if (nextIsectIndex < 0)
      {
        Logger.Error("Cannot find reverse intersection index", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
        return false;
      }

      if (thisReversed)
      {
        newLink.NextNode = prevNode.RhinoId;
        newLink.NextIsect = prevIsectIndex;
      }
      else
      {
        newLink.PrevNode = prevNode.RhinoId;
        newLink.PrevIsect = prevIsectIndex;
      }

      if (outReverted)
      {
        prev.PrevNode = id;
        prev.PrevIsect = nextIsectIndex;
      }
      else
      {
        prev.NextNode = id;
        prev.NextIsect = nextIsectIndex;
      }
      outReversed = outReverted;

      m_links.Add(newLink);
      return true;
    }

    /// <summary>
    /// Removes the last link and clears the side of the new last link that pointed at it; reverse
    /// chooses the prev side. Runtime ids are reset so no stale cache entry is used. Returns false
    /// only for an empty chain.
    /// </summary>
    public bool PopLastLink(bool reverse)
    {
      if (m_links.Count == 0)
      {
        return false;
      }

      var last = m_links.Count - 1;
      m_links.RemoveAt(last);

      if (m_links.Count == 0)
      {
        return true;
      }

      var nuLast = m_links[last - 1];
      if (reverse)
      {
        nuLast.PrevNode = Guid.Empty;
        nuLast.PrevIsect = -1;
        nuLast.PrevIsectRuntimeId = -1;
      }
      else
      {
        nuLast.NextNode = Guid.Empty;
        nuLast.NextIsect = -1;
        nuLast.NextIsectRuntimeId = -1;
      }

      return true;
    }

    /// <summary>
    /// Like PopLastLink(bool) at the front, except the cleared index is set to 0. IsFirst and
    /// IsLast also accept an empty node id, so the link still counts as an end.
    /// </summary>
    public bool RemoveFirstLink(bool reverse)
    {
      if (m_links.Count == 0)
      {
        return false;
      }

      m_links.RemoveAt(0);

      if (m_links.Count == 0)
      {
        return true;
      }

      var nuFirst = m_links[0];

      if (reverse)
      {
        nuFirst.NextNode = Guid.Empty;
        nuFirst.NextIsect = 0;
        nuFirst.NextIsectRuntimeId = -1;
      }
      else
      {
        nuFirst.PrevNode = Guid.Empty;
        nuFirst.PrevIsect = 0;
        nuFirst.PrevIsectRuntimeId = -1;
      }

      return true;
    }

    /// <summary>
    /// Returns the first unvisited link whose curve is thisLink's prev or next neighbour and which
    /// names thisLink's curve back, provided the stored crossing lies within 0.01 of the given
    /// point. Otherwise it returns null. The lookup registers or refreshes thisLink's runtime ids
    /// as a side effect. When a link matches on both sides, the prev side is checked.
    /// </summary>
    public Link GetNextLink(
      RhinoDoc doc,
      Link thisLink,
      HashSet<Link> alreadyVisited,
      Point3d prevIntersectionPnt,
      Point3d nextIntersectionPnt)
    {
      Link res = null;
      foreach (var other in m_links)
      {
        if (alreadyVisited.Contains(other))
        {
          continue;
        }

        var commonPrev = other.ThisNode == thisLink.PrevNode && (other.NextNode == thisLink.ThisNode || other.PrevNode == thisLink.ThisNode);
        var commonNext = other.ThisNode == thisLink.NextNode && (other.NextNode == thisLink.ThisNode || other.PrevNode == thisLink.ThisNode);
        if (!(commonPrev || commonNext))
        {
          continue;
        }

        var thisCrv = NodeRegistry.Get<PatternNode>(doc, thisLink.ThisNode)?.GetCachedCurve();
        var otherCrv = NodeRegistry.Get<PatternNode>(doc, other.ThisNode)?.GetCachedCurve();
        if (thisCrv == null || otherCrv == null)
        {
          continue;
        }

        if (commonPrev)
        {
          var isectEvt = m_isectCache.GetNumberIntersection(thisLink.ThisNode, other.ThisNode, thisCrv, otherCrv, thisLink.PrevIsect, ref thisLink.PrevIsectRuntimeId, false, "");
          if (null == isectEvt)
          {
            continue;
          }

          var pnt = isectEvt.PointA;
          if (pnt.EpsilonEquals(prevIntersectionPnt, 0.01))
          {
            res = other;
            break;
          }
        }
        else
        {
          var isectEvt = m_isectCache.GetNumberIntersection(thisLink.ThisNode, other.ThisNode, thisCrv, otherCrv, thisLink.NextIsect, ref thisLink.NextIsectRuntimeId, false, "");
          if (isectEvt != null)
          {
            var pnt = isectEvt.PointA;
            if (pnt.EpsilonEquals(nextIntersectionPnt, 0.01))
            {
              res = other;
              break;
            }
          }
        }
      }

      return res;
    }

    /// <summary>
    /// Returns false with both ids empty when there are no links.
    /// </summary>
    public bool RetrieveFirstAndLast(out Guid firstId, out Guid lastId)
    {
      firstId = lastId = Guid.Empty;
      if (m_links.Count == 0)
      {
        return false;
      }

      firstId = m_links[0].ThisNode;
      lastId = m_links[m_links.Count - 1].ThisNode;
      return true;
    }

    /// <summary>
    /// Connects the two ends of an open chain. firstIsectParam is a parameter on the first curve
    /// and lastIsectParam one on the last curve. Each link's empty side is given the other link and
    /// its index, and the prev side is used when next is already set. One link, or the same curve
    /// meeting itself at the same parameter, counts as closed with no change.
    /// </summary>
    public bool CloseBoundary(RhinoDoc doc, double firstIsectParam, double lastIsectParam)
    {
      if (m_links.Count == 0)
      {
        return false;
      }

      if (m_links.Count == 1)
      {
        return true;
      }

      var firstLink = m_links[0];
      var lastLink = m_links[m_links.Count - 1];
      if (firstLink.ThisNode == lastLink.ThisNode && RhinoMath.EpsilonEquals(firstIsectParam, lastIsectParam, ChainTolerance))
      {
        return true;
      }

      var firstNode = NodeRegistry.Get(doc, firstLink.ThisNode);
      var lastNode = NodeRegistry.Get(doc, lastLink.ThisNode);

      var firstCrv = firstNode.GetCachedCurve();
      var lastCrv = lastNode.GetCachedCurve();

      var firstLastIsect = FastIntersection.GetIntersectionIndex(firstCrv, lastCrv, firstIsectParam, ChainTolerance);
      var lastFirstIsect = FastIntersection.GetIntersectionIndex(lastCrv, firstCrv, lastIsectParam, ChainTolerance);
      if (firstLastIsect < 0 || lastFirstIsect < 0)
      {
        return false;
      }

      if (firstLink.NextNode == Guid.Empty)
      {
        firstLink.NextNode = lastLink.ThisNode;
        firstLink.NextIsect = firstLastIsect;
      }
      else
      {
        firstLink.PrevNode = lastLink.ThisNode;
        firstLink.PrevIsect = firstLastIsect;
      }

      if (lastLink.NextNode == Guid.Empty)
      {
        lastLink.NextNode = firstLink.ThisNode;
        lastLink.NextIsect = lastFirstIsect;
      }
      else
      {
        lastLink.PrevNode = firstLink.ThisNode;
        lastLink.PrevIsect = lastFirstIsect;
      }

      return true;
    }

    /// <summary>
    /// Requires more than two links.
    /// </summary>
    public bool CanBeConstrained()
    {
      return m_links.Count > 2;
    }

    /// <summary>
    /// This and the three methods after it only move Link objects in and out of the list. The moved
    /// link's neighbour ids and indices are not touched.
    /// </summary>
    public Link PopFirstLink()
    {
      if (m_links.Count == 0)
      {
        return null;
      }

      var first = m_links[0];
      m_links.RemoveAt(0);
      return first;
    }

    public void PushFirstLink(Link firstLink)
    {
      m_links.Insert(0, firstLink);
    }

    public Link PopLastLink()
    {
      if (m_links.Count == 0)
      {
        return null;
      }

      var index = m_links.Count - 1;
      var last = m_links[index];
      m_links.RemoveAt(index);
      return last;
    }

    public void PushLastLink(Link lastLink)
    {
      this.m_links.Add(lastLink);
    }

    /// <summary>
    /// Cuts the first and last links off the curves they are constrained to, using
    /// ResetNeighbourForConstrain. When both ends are on the same curve, the last link's next
    /// neighbour moves to the first link's open side and the last link is dropped. The two parts of
    /// that curve then become one link.
    /// </summary>
    public void FinalizeConstrained(RhinoDoc doc, Link firstConstrain, Link lastConstrain)
    {
      // This is the constrain-a-single-curve-onto-another case: if it's constrained from both ends, 
      // there are no "prev" or "next" curves, so feed the curve with itself
      if (m_links.Count == 1)
      {
        m_links[0].PrevNode = Guid.Empty;
        m_links[0].NextNode = Guid.Empty;
        return;
      }

      Link firstToCut = null;
      Link lastToCut = null;
      if (firstConstrain != null)
      {
        firstToCut = m_links[0];
        firstToCut.ResetNeighbourForConstrain(doc, firstConstrain);
      }

      if (lastConstrain != null)
      {
        lastToCut = m_links[m_links.Count - 1];
        lastToCut.ResetNeighbourForConstrain(doc, lastConstrain);
      }

      if (firstToCut != null && lastToCut != null && firstToCut.ThisNode == lastToCut.ThisNode)
      {
        if (firstToCut.PrevNode == Guid.Empty)
        {
          if (lastToCut.NextNode != Guid.Empty)
          {
            firstToCut.PrevNode = lastToCut.NextNode;
            firstToCut.PrevIsect = lastToCut.NextIsect;
            m_links.RemoveAt(m_links.Count - 1);
          }
        }
        else if (firstToCut.NextNode == Guid.Empty && lastToCut.NextNode != Guid.Empty)
        {
          firstToCut.NextNode = lastToCut.NextNode;
          firstToCut.NextIsect = lastToCut.NextIsect;
          m_links.RemoveAt(m_links.Count - 1);
        }
      }
    }

    /// <summary>
    /// For each original link whose curve has a mirrored copy in mirrorMapping (original to copy),
    /// the method re-points any side facing mirrorLine to the copy. It then appends a mirrored
    /// link, looping only over the original count so appended links are not revisited. Finally the
    /// mirror line's own link is removed; if there is none, the method returns false.
    /// </summary>
    public bool Unfold(RhinoDoc doc, ChainCurveNode node, Dictionary<Guid, Guid> mirrorMapping, Guid mirrorLine)
    {
      var linkCount = m_links.Count;
      for (int i = 0; i < linkCount; i++)
      {
        var link = m_links[i];

        if (mirrorMapping.ContainsKey(link.ThisNode))
        {
          bool prevIsMirror = false;
          if (!link.IsFirst() && link.PrevNode == mirrorLine)
          {
            UpdateMirrorAdjacentLink(doc, link, mirrorLine, mirrorMapping[link.ThisNode], true);
            prevIsMirror = true;
          }

          bool nextIsMirror = false;
          if (!link.IsLast() && link.NextNode == mirrorLine)
          {
            UpdateMirrorAdjacentLink(doc, link, mirrorLine, mirrorMapping[link.ThisNode], false);
            nextIsMirror = true;
          }
          MirrorLink(link, node, mirrorMapping, prevIsMirror, nextIsMirror);
        }
      }

      int mirroredIndex = m_links.FindIndex((x) => { return x.ThisNode == mirrorLine; });
      if (mirroredIndex < 0)
      {
        Logger.Error("Cannot remove the mirror line", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
        return false;
      }

      m_links.RemoveAt(mirroredIndex);
      return true;
    }

    /// <summary>
    /// Finds the stored crossing of this curve with the mirror line, then the crossing of this
    /// curve with newNeighbour at the same parameter on this curve. If one exists, the link is
    /// re-pointed to newNeighbour and its cache entry gets the new parameters and count. If not,
    /// the link is left unchanged.
    /// </summary>
    private void UpdateMirrorAdjacentLink(RhinoDoc doc, Link link, Guid mirrorLine, Guid newNeighbour, bool isPrev)
    {
      var node0 = NodeRegistry.Get(doc, link.ThisNode);
      var nodeLine = NodeRegistry.Get(doc, mirrorLine);
      var node2 = NodeRegistry.Get(doc, newNeighbour);

      var isectIndex = isPrev ? link.PrevIsect : link.NextIsect;

      CurveIntersections isections;
      FastIntersection.CurveCurve(node0.GetCachedCurve(), nodeLine.GetCachedCurve(), out isections, ChainTolerance);
      var theIsect = isections[isectIndex];

      var crv0 = node0.GetCachedCurve();
      var crv2 = node2.GetCachedCurve();
      var idx = FastIntersection.GetIntersectionIndex(crv0, crv2, theIsect.ParameterA, ChainTolerance);
      if (idx < 0)
      {
        return;
      }

      CurveIntersections isect2;
      if (FastIntersection.CurveCurve(crv0, crv2, out isect2, ChainTolerance))
      {
        if (isPrev)
        {
          link.PrevNode = newNeighbour;
          link.PrevIsect = idx;
          m_isectCache.Update(link.PrevIsectRuntimeId, isect2[idx], isect2.Count);
        }
        else
        {
          link.NextNode = newNeighbour;
          link.NextIsect = idx;
          m_isectCache.Update(link.NextIsectRuntimeId, isect2[idx], isect2.Count);
        }
      }
    }

    /// <summary>
    /// Adds a link for the mirrored copy. Each neighbour is mapped through mirrorMapping with the
    /// original index kept. A side that faced the mirror line points back to the original curve, so
    /// both halves meet there. Unmapped neighbours are logged and the side is left empty.
    /// </summary>
    private void MirrorLink(Link link, ChainCurveNode node, Dictionary<Guid, Guid> mirrorMapping, bool prevIsMirror, bool nextIsMirror)
    {
      if (!mirrorMapping.ContainsKey(link.ThisNode))
      {
        return;
      }

      var aux = new Link(mirrorMapping[link.ThisNode], node);
      if (!link.IsFirst())
      {
        if (mirrorMapping.ContainsKey(link.PrevNode))
        {
          aux.PrevNode = mirrorMapping[link.PrevNode];
          aux.PrevIsect = link.PrevIsect;
        }
        else if (prevIsMirror)
        {
          aux.PrevNode = link.ThisNode;
          aux.PrevIsect = link.PrevIsect;
        }
        else
        {
          Logger.Warning("Cannot find previous link in mapping", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
        }
      }

      if (!link.IsLast())
      {
        if (mirrorMapping.ContainsKey(link.NextNode))
        {
          aux.NextNode = mirrorMapping[link.NextNode];
          aux.NextIsect = link.NextIsect;
        }
        else if (nextIsMirror)
        {
          aux.NextNode = link.ThisNode;
          aux.NextIsect = link.NextIsect;
        }
        else
        {
          Logger.Warning("Cannot find next link in mapping", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
        }
      }

      m_links.Add(aux);
    }

    /// <summary>
    /// Replaces the run of links that starts with source[0] (found by reference) with target, and
    /// reconnects the links on both sides through UpdateLinksToClosest. The method refuses if
    /// source covers every link, if either list is not a connected sequence, or if no reconnecting
    /// crossing exists. Replaced nodes lose owner as a dependent.
    /// </summary>
    public bool ReplaceLinks(RhinoDoc doc, ChainCurveNode owner, List<Link> source, List<Link> target)
    {
      /// The caller must ensure there is no edit chain belonging to another node between old and nuRanges
      /// Otherwise it would be more or less equivalent to undo all the subsequents edit chains
      if (source.Count == m_links.Count)
      {
        return false;
      }
      if (!Link.IsValidSequence(source))
      {
        return false;
      }
      if (!Link.IsValidSequence(target))
      {
        return false;
      }

      int start = -1;
      for (int i = 0; i < m_links.Count; i++)
      {
        Link l = m_links[i];
        if (source[0] == l)
        {
          start = i;
          break;
        }
      }

      // The end index is computed before start is checked; a start of -1 returns just below.
      int end = start + source.Count - 1;
      if (start < 0)
      {
        return false;
      }

      int circularAltered = -1;
      if (IsClosed())
      {
        // In a closed chain, a run that wraps past the end or starts at 0 is rotated so that it
        // starts at index 1 and has a neighbour before it. circularAltered records the rotation so
        // the list is rotated again after the replacement.
        if (end >= m_links.Count)
        {
          this.ShiftLinks(start - 1);
          circularAltered = start;
          start = 1;
          end = start + source.Count - 1;
        }
        else if (start == 0)
        {
          // If start is one, then previous end is none.
          this.ShiftLinks(m_links.Count - 1);
          circularAltered = start;
          start = 1;
          end = start + source.Count - 1;
        }
        // In a closed chain a run ending at the last position is followed by index 0. Setting end
        // to -1 makes m_links[end + 1] read index 0.
        if (end == (m_links.Count - 1))
        {
          end = -1;
        }
      }

      if (start != 0)
      {
        var newPrev = m_links[start - 1];
        var newPrevNode = NodeRegistry.Get(doc, newPrev.ThisNode);
        var newPrevCrv = newPrevNode.GetCachedCurve();
        var nextNew = target[0];
        var nextNewNode = NodeRegistry.Get(doc, nextNew.ThisNode);
        var nextNewCrv = nextNewNode.GetCachedCurve();

        CurveIntersections isects;
        // If the neighbour before does not meet target's first curve, target's last curve is tried
        // and target is reversed to match.
        if (!FastIntersection.CurveCurve(newPrevCrv, nextNewCrv, out isects, 0.01))
        {
          var otherNew = target[target.Count - 1];
          var otherNewNode = NodeRegistry.Get(doc, otherNew.ThisNode);
          var otherNewCrv = otherNewNode.GetCachedCurve();
          if (FastIntersection.CurveCurve(newPrevCrv, otherNewCrv, out isects, 0.01))
          {
            nextNew = otherNew;
            nextNewCrv = otherNewCrv;
            target.Reverse();
          }
          else
          {
            return false;
          }
        }
        // The new end link takes the neighbour on whichever side is still empty.
        if (nextNew.NextNode == Guid.Empty)
        {
          nextNew.NextNode = newPrevNode.RhinoId;
        }
        else
        {
          nextNew.PrevNode = newPrevNode.RhinoId;
        }
        this.UpdateLinksToClosest(doc, newPrev, this.m_links[start], nextNew, newPrevCrv, nextNewCrv, isects);
      }

      if (end < (m_links.Count - 1))
      {
        var newNext = m_links[end + 1];
        var newNextNode = NodeRegistry.Get(doc, newNext.ThisNode);
        var newNextCrv = newNextNode.GetCachedCurve();
        var prevNew = target[target.Count - 1];
        var prevNewNode = NodeRegistry.Get(doc, prevNew.ThisNode);
        var prevNewCrv = prevNewNode.GetCachedCurve();

        CurveIntersections isects;
        if (!FastIntersection.CurveCurve(prevNewCrv, newNextCrv, out isects, 0.01))
        {
          return false;
        }
        if (prevNew.NextNode == Guid.Empty)
        {
          prevNew.NextNode = newNextNode.RhinoId;
        }
        else
        {
          prevNew.PrevNode = newNextNode.RhinoId;
        }
        this.UpdateLinksToClosest(doc, newNext, this.m_links[(end == -1 ? this.m_links.Count - 1 : end)], prevNew, prevNewCrv, newNextCrv, isects);
      }

      // Replace operation
      for (int i = start; i < start + source.Count; i++)
      {
        var nodeId = m_links[i].ThisNode;
        NodeRegistry.Get(doc, nodeId).RemoveDependent(owner);
      }

      // Replacement happens only after both neighbours are reconnected, because
      // UpdateLinksToClosest reads the old link at start or end.
      this.m_links.RemoveRange(start, source.Count);
      this.m_links.InsertRange(start, target);

      if (circularAltered >= 0)
      {
        this.ShiftLinks(this.m_links.Count - circularAltered);
      }

      return true;
    }

    /// <summary>
    /// One curve in the chain. The prev side is trimmed from Domain.T0 and the next side from
    /// Domain.T1 in CreateGeometry. PrevIsect and NextIsect are indices into the intersection list
    /// of this curve against that neighbour's curve, and -1 marks no neighbour.
    /// </summary>
    public class Link
    {

      /// <summary>
      /// Holds the node id through an AncestorRef tied to the owner; change it only through
      /// SetNode.
      /// </summary>
      private AncestorRef m_thisNodeRef;
      public Guid ThisNode
      {
        get
        {
          return m_thisNodeRef.Get();
        }
      }

      internal void SetNode(Guid nodeId, ChainCurveNode owner)
      {
        m_thisNodeRef.Set(nodeId, owner);
      }

      public Guid PrevNode { get; set; } = Guid.Empty;
      public int PrevIsect;
      public Guid NextNode { get; set; } = Guid.Empty;
      public int NextIsect;

      /// <summary>
      /// Index into the core's intersection cache, or -1 when not registered. Not serialized.
      /// </summary>
      public int PrevIsectRuntimeId = -1;
      public int NextIsectRuntimeId = -1;

      public Link(Guid node, ChainCurveNode owner)
      {
        m_thisNodeRef = new AncestorRef(node, owner);
      }

      /// <summary>
      /// An empty neighbour id or a negative index marks the end.
      /// </summary>
      public bool IsFirst()
      {
        return PrevNode == Guid.Empty || PrevIsect < 0;
      }

      public bool IsLast()
      {
        return NextNode == Guid.Empty || NextIsect < 0;
      }

      public override string ToString()
      {
        return "Prev: " + PrevNode.ToString() + ", This: " + ThisNode.ToString() + ", Next: " + NextNode.ToString();
      }

      /// <summary>
      /// Field order must match Read. Runtime ids are not written.
      /// </summary>
      internal void Write(IOutputArchive archive, uint version)
      {
        archive.WriteGuid(ThisNode);
        archive.WriteGuid(PrevNode);
        archive.WriteInt(PrevIsect);
        archive.WriteGuid(NextNode);
        archive.WriteInt(NextIsect);
      }

      internal void Read(IInputArchive archive, uint version, ChainCurveNode owner)
      {
        Guid nodeId = archive.ReadGuid();
        SetNode(nodeId, owner);
        PrevNode = archive.ReadGuid();
        PrevIsect = archive.ReadInt();
        NextNode = archive.ReadGuid();
        NextIsect = archive.ReadInt();
      }

      /// <summary>
      /// Drops the side of this link that faces neighbour. If neighbour is on both sides, the two
      /// curves meet twice. The prev crossing is then compared with neighbour's own constrain
      /// parameter: a match cuts the prev side, otherwise the next side. Logs an error if neighbour
      /// is on neither side.
      /// </summary>
      internal void ResetNeighbourForConstrain(RhinoDoc doc, Link neighbour)
      {
        bool isPrev = PrevNode == neighbour.ThisNode;
        if (isPrev && NextNode == neighbour.ThisNode)
        {
          var thisNode = NodeRegistry.Get(doc, this.ThisNode);
          var otherNode = NodeRegistry.Get(doc, neighbour.ThisNode);
          var curve = thisNode.GetCachedCurve();
          var otherCurve = otherNode.GetCachedCurve();
          var isect = FastIntersection.GetNumberIntersection(curve, otherCurve, PrevIsect, ChainTolerance);
          var otherT = neighbour.GetConstrainParam(doc);

          isPrev = RhinoMath.EpsilonEquals(isect.ParameterB, otherT, ChainTolerance);
        }

        if (isPrev)
        {
          this.PrevNode = Guid.Empty;
          this.PrevIsect = -1;
          this.PrevIsectRuntimeId = -1;
        }
        else
        {
          if (NextNode == neighbour.ThisNode)
          {
            this.NextNode = Guid.Empty;
            this.NextIsect = -1;
            this.NextIsectRuntimeId = -1;
          }
          else
          {
            Logger.Error("Cannot replace last constrain", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
          }
        }
      }

      /// <summary>
      /// For a link with one neighbour: uses the next side when prev is empty, otherwise the prev
      /// side. Returns the crossing's parameter on this curve.
      /// </summary>
      public double GetConstrainParam(RhinoDoc doc)
      {
        bool hadNext = PrevNode == Guid.Empty;
        var thisNode = NodeRegistry.Get(doc, this.ThisNode);
        var otherNodeId = hadNext ? NextNode : PrevNode;
        var otherNode = NodeRegistry.Get(doc, otherNodeId);
        var crv = thisNode.GetCachedCurve();
        var otherCrv = otherNode.GetCachedCurve();

        IntersectionEvent isect = null;
        if (hadNext)
        {
          isect = FastIntersection.GetNumberIntersection(crv, otherCrv, NextIsect, ChainTolerance);
        }
        else
        {
          isect = FastIntersection.GetNumberIntersection(crv, otherCrv, PrevIsect, ChainTolerance);
        }

        return isect.ParameterA;
      }

      /// <summary>
      /// Returns NaN for a first link; otherwise the parameter on this curve of the prev crossing.
      /// GetNextParam mirrors this for the next side.
      /// </summary>
      public double GetPrevParam(RhinoDoc doc)
      {
        if (IsFirst())
        {
          return Double.NaN;
        }

        var thisNode = NodeRegistry.Get(doc, this.ThisNode);
        var otherNode = NodeRegistry.Get(doc, this.PrevNode);

        var crv = thisNode.GetCachedCurve();
        var otherCrv = otherNode.GetCachedCurve();

        return FastIntersection.GetNumberIntersection(crv, otherCrv, PrevIsect, ChainTolerance).ParameterA;
      }

      public double GetNextParam(RhinoDoc doc)
      {
        if (IsLast())
        {
          return Double.NaN;
        }

        var thisNode = NodeRegistry.Get(doc, this.ThisNode);
        var otherNode = NodeRegistry.Get(doc, this.NextNode);

        var crv = thisNode.GetCachedCurve();
        var otherCrv = otherNode.GetCachedCurve();

        return FastIntersection.GetNumberIntersection(crv, otherCrv, NextIsect, ChainTolerance).ParameterA;
      }

      /// <summary>
      /// Fills both crossing parameters on this curve, with NaN for a side whose neighbour node is
      /// not in the registry.
      /// </summary>
      public void GetConstrainParam(RhinoDoc doc, out double prevIsectT, out double nextIsectT)
      {
        var thisNode = NodeRegistry.Get(doc, this.ThisNode);
        var crv = thisNode.GetCachedCurve();

        IntersectionEvent isect = null;
        Curve otherCrv = null;
        var nextNode = NodeRegistry.Get(doc, this.NextNode);
        if (nextNode != null)
        {
          otherCrv = nextNode.GetCachedCurve();
          isect = FastIntersection.GetNumberIntersection(crv, otherCrv, NextIsect, ChainTolerance);
          nextIsectT = isect.ParameterA;
        }
        else
        {
          nextIsectT = Double.NaN;
        }

        var prevNode = NodeRegistry.Get(doc, this.PrevNode);
        if (prevNode != null)
        {
          otherCrv = prevNode.GetCachedCurve();
          isect = FastIntersection.GetNumberIntersection(crv, otherCrv, PrevIsect, ChainTolerance);
          prevIsectT = isect.ParameterA;
        }
        else
        {
          prevIsectT = Double.NaN;
        }
      }

      /// <summary>
      /// Each link must name the following one as a neighbour on either side. Only forward pairs
      /// are checked. An empty list is invalid and a single link is valid.
      /// </summary>
      public static bool IsValidSequence(List<Link> links)
      {
        if (links.Count == 0)
        {
          return false;
        }

        for (int i = 0; i < links.Count - 1; i++)
        {
          var sourceLink = links[i];
          var next = links[i + 1];
          if (sourceLink.NextNode != next.ThisNode && sourceLink.PrevNode != next.ThisNode)
          {
            return false;
          }
        }

        return true;
      }

      /// <summary>
      /// Orders links by following neighbours from an open end. The start is the first link with a
      /// neighbour outside the set. From there, next is followed if unvisited, otherwise prev.
      /// Links are keyed by curve id, so a repeated curve keeps only its last link in the map, and
      /// visited links are removed so none is added twice.
      /// </summary>
      public static List<Link> SortLinks(List<Link> links)
      {
        Dictionary<Guid, Link> map = new Dictionary<Guid, Link>();
        for (int i = 0; i < links.Count; i++)
        {
          var link = links[i];
          map[link.ThisNode] = link;
        }

        List<Link> res = new List<Link>();
        for (int i = 0; i < links.Count; i++)
        {
          var link = links[i];
          if (!map.ContainsKey(link.PrevNode) || !map.ContainsKey(link.NextNode))
          {
            res.Add(link);
            map.Remove(link.ThisNode);
            break;
          }
        }

        for (int roundIt = 0; roundIt < links.Count; roundIt++)
        {
          var lastLink = res[res.Count - 1];
          Link nextLink;
          if (map.TryGetValue(lastLink.NextNode, out nextLink))
          {
            res.Add(nextLink);
            map.Remove(lastLink.NextNode);
          }
          else if (map.TryGetValue(lastLink.PrevNode, out nextLink))
          {
            res.Add(nextLink);
            map.Remove(lastLink.PrevNode);
          }
        }

        return res;
      }
    }

    /// <summary>
    /// Wraps a RhinoCommon intersection event with the id of the other object. When IsReversed is
    /// set, the A and B accessors swap, so A refers to the caller's curve. Param reads the wrapped
    /// event directly and does not look at IsReversed.
    /// </summary>
    public class IntersectionEventEx
    {
      public Guid ObjectId;
      public IntersectionEvent RhinoIsect;
      public bool IsReversed = false;

      public double Param
      {
        get
        {
          return GetParamForTrim(RhinoIsect);
        }
      }

      public double ParameterA
      {
        get
        {
          return IsReversed ? RhinoIsect.ParameterB : RhinoIsect.ParameterA;
        }
      }

      public double ParameterB
      {
        get
        {
          return IsReversed ? RhinoIsect.ParameterA : RhinoIsect.ParameterB;
        }
      }

      public Point3d PointA
      {
        get
        {
          return IsReversed ? RhinoIsect.PointB : RhinoIsect.PointA;
        }
      }

      public Point3d PointB
      {
        get
        {
          return IsReversed ? RhinoIsect.PointA : RhinoIsect.PointB;
        }
      }

      public Interval OverlapA
      {
        get
        {
          return IsReversed ? RhinoIsect.OverlapB : RhinoIsect.OverlapA;
        }
      }

      public Interval OverlapB
      {
        get
        {
          return IsReversed ? RhinoIsect.OverlapA : RhinoIsect.OverlapB;
        }
      }
    }

    /// <summary>
    /// A piece of a curve bounded by the crossing at its start (Prev) and at its end (Next). A null
    /// bound means the piece runs to that end of the curve. OuterThis gives BuildLink access to the
    /// core's cache.
    /// </summary>
    public class Split
    {
      /// <summary>
      /// Describes how this split relates to another, as returned by Collide.
      /// </summary>
      public enum ContainmentState
      {
        Disjoint,
        Overlap,
        Contains,
        Adjacent,
      }

      public ChainCore OuterThis;
      public Curve Crv;
      public IntersectionEventEx Prev;
      public IntersectionEventEx Next;

      public Split(ChainCore core)
      {
        OuterThis = core;
      }

      /// <summary>
      /// Cuts Crv where it meets otherCrv and returns null when they do not meet or nothing was
      /// cut. Parameters within SplitPruneTolerance of a domain end are dropped, so no tiny end
      /// pieces appear. Example: domain [0,10] with crossings at 0.001 and 5 cuts only at 5. Each
      /// piece's end is matched to a crossing point to set its bounds, or inherits this split's
      /// bound.
      /// </summary>
      public List<Split> SplitDown(Curve otherCrv, Guid objId)
      {
        CurveIntersections isections;
        if (!FastIntersection.CurveCurve(Crv, otherCrv, ChainTolerance, ChainTolerance, out isections))
        {
          return null;
        }

        var Params = new List<double>();
        for (int i = 0; i < isections.Count; i++)
        {
          Params.Add(GetParamForTrim(isections[i]));
        }

        // Runs backward so that RemoveAt does not shift entries still to be checked.
        for (int i = Params.Count - 1; i >= 0; i--)
        {
          var crvParam = Params[i];
          if (RhinoMath.EpsilonEquals(crvParam, Crv.Domain.Min, SplitPruneTolerance) ||
            RhinoMath.EpsilonEquals(crvParam, Crv.Domain.Max, SplitPruneTolerance))
          {
            Params.RemoveAt(i);
          }
        }

        var result = new List<Split>();
        var splitted = GeometryUtility.Split(Crv, Params);
        if (splitted.Count == 0)
        {
          return null;
        }

        Func<Point3d, IntersectionEventEx> getMatchingIsect = (Point3d pt) =>
        {
          foreach (var isect in isections)
          {
            // Crossing points are evaluated on Crv at the trim parameter, so overlaps are matched
            // at their midpoint.
            var ptB = Crv.PointAt(GetParamForTrim(isect));
            if (ptB.EpsilonEquals(pt, ChainTolerance))
            {
              return new IntersectionEventEx { RhinoIsect = isect, ObjectId = objId };
            }
          }
          return null;
        };

        for (int i = 0; i < splitted.Count; i++)
        {
          var newCrv = splitted[i];
          // Splitted result could be wrong since we use isect param, which could
          // be overlap case, not good for split, also might fail for closed curves
          if (newCrv == null)
          {
            continue;
          }

          // Also, due to ghost isect splits, we allow fully-flat curves
          if (newCrv.PointAtStart.EpsilonEquals(newCrv.PointAtEnd, ChainTolerance))
          {
            continue;
          }

          var newSplit = new Split(OuterThis);
          newSplit.Crv = newCrv;
          newSplit.Prev = getMatchingIsect(newCrv.PointAtStart) ?? this.Prev;
          newSplit.Next = getMatchingIsect(newCrv.PointAtEnd) ?? this.Next;

          result.Add(newSplit);
        }

        return result;
      }

      /// <summary>
      /// Turns the split into a link on the original uncut curve. The original curve is intersected
      /// with each bounding neighbour, and the index whose trim parameter equals the bound's
      /// parameter becomes the link's index, registered in the cache. A bound with no matching
      /// index leaves that side empty, so the link becomes an end.
      /// </summary>
      public Link BuildLink(RhinoDoc doc, Guid id, Curve originalCurve, ChainCurveNode ownerChain)
      {
        CurveIntersections rhinoIsects;
        var link = new Link(id, ownerChain);
        if (this.Prev != null)
        {
          var prevNode = NodeRegistry.Get(doc, this.Prev.ObjectId);

          double prevParam = GetParamForTrim(Prev.RhinoIsect);
          if (FastIntersection.CurveCurve(originalCurve, prevNode.GetCachedCurve(), ChainTolerance, ChainTolerance, out rhinoIsects))
          {
            for (int i = 0; i < rhinoIsects.Count; i++)
            {
              var param = GetParamForTrim(rhinoIsects[i]);
              if (RhinoMath.EpsilonEquals(param, prevParam, ChainTolerance))
              {
                link.PrevNode = prevNode.RhinoId;
                link.PrevIsect = i;
                link.PrevIsectRuntimeId = OuterThis.m_isectCache.Register(id, prevNode.RhinoId, rhinoIsects[i], rhinoIsects.Count, ownerChain);
                break;
              }
            }
          }
        }

        if (this.Next != null)
        {
          var nextNode = NodeRegistry.Get(doc, this.Next.ObjectId);

          double nextParam = GetParamForTrim(Next.RhinoIsect);
          if (FastIntersection.CurveCurve(originalCurve, nextNode.GetCachedCurve(), ChainTolerance, ChainTolerance, out rhinoIsects))
          {
            for (int i = 0; i < rhinoIsects.Count; i++)
            {
              var param = GetParamForTrim(rhinoIsects[i]);
              if (RhinoMath.EpsilonEquals(param, nextParam, ChainTolerance))
              {
                link.NextNode = nextNode.RhinoId;
                link.NextIsect = i;
                link.NextIsectRuntimeId = OuterThis.m_isectCache.Register(id, nextNode.RhinoId, rhinoIsects[i], rhinoIsects.Count, ownerChain);
                break;
              }
            }
          }
        }

        return link;
      }

      /// <summary>
      /// Keeps each split whose domain includes at least one hint parameter, counted once. An empty
      /// parameter list keeps nothing.
      /// </summary>
      static public List<Split> KeepValid(IEnumerable<Split> totalSplits, List<double> hintParams)
      {
        var result = new List<Split>();
        foreach (var split in totalSplits)
        {
          for (int i = 0; i < hintParams.Count; i++)
          {
            if (split.Crv.Domain.IncludesParameter(hintParams[i]))
            {
              result.Add(split);
              break;
            }
          }
        }

        return result;
      }

      /// <summary>
      /// Splits are equal when they have the same bounds present and their bound parameters agree
      /// within ChainTolerance. Two unbounded splits are equal.
      /// </summary>
      public bool IsEqual(Split other)
      {
        if ((this.Prev == null) ^ (other.Prev == null))
        {
          return false;
        }

        if ((this.Next == null) ^ (other.Next == null))
        {
          return false;
        }

        if ((this.Prev != null) && !RhinoMath.EpsilonEquals(this.Prev.Param, other.Prev.Param, ChainTolerance))
        {
          return false;
        }

        if ((this.Next != null) && !RhinoMath.EpsilonEquals(this.Next.Param, other.Next.Param, ChainTolerance))
        {
          return false;
        }

        return true;
      }

      /// <summary>
      /// Compares parameter ranges, using a bound's Param or the curve domain end when there is no
      /// bound. Example with this at [0,5]: other at [5,9] is Adjacent, [3,8] is Overlap, [1,4] is
      /// Contains. A split missing a bound that the other has is Disjoint.
      /// </summary>
      public ContainmentState Collide(Split other)
      {
        if ((this.Prev == null) && (other.Prev != null))
        {
          return ContainmentState.Disjoint;
        }

        if ((this.Next == null) && (other.Next != null))
        {
          return ContainmentState.Disjoint;
        }

        var min1 = (this.Prev == null) ? Crv.Domain.Min : this.Prev.Param;
        var max1 = (this.Next == null) ? Crv.Domain.Max : this.Next.Param;

        var min2 = (other.Prev == null) ? Crv.Domain.Min : other.Prev.Param;
        var max2 = (other.Next == null) ? Crv.Domain.Max : other.Next.Param;

        if (RhinoMath.EpsilonEquals(max1, min2, ChainTolerance))
        {
          return ContainmentState.Adjacent;
        }
        else if ((min1 < min2) && (max1 > min2))
        {
          if (max1 < max2)
          {
            return ContainmentState.Overlap;
          }

          return ContainmentState.Contains;
        }
        else
        {
          return ContainmentState.Disjoint;
        }
      }

      /// <summary>
      /// Merges splits in place, pair by pair. An equal later split is removed. Otherwise the later
      /// split is absorbed into the earlier one if possible, or the earlier one into the later. In
      /// the second case the later split takes the earlier one's place at i. The index j advances
      /// only when nothing was removed.
      /// </summary>
      static public List<Split> MergeNear(List<Split> splits)
      {
        for (int i = 0; i < splits.Count; i++)
        {
          var self = splits[i];
          int j = i + 1;
          while (j < splits.Count)
          {
            var other = splits[j];
            if (self.IsEqual(other))
            {
              splits.RemoveAt(j);
            }
            else
            {
              var state = self.Collide(other);
              if (ActualMergeSplits(self, other, state))
              {
                splits.RemoveAt(j);
              }
              else
              {
                state = other.Collide(self);
                if (ActualMergeSplits(other, self, state))
                {
                  // When the other contains or absorbed self, it replaces self in the list.
                  if (state != ContainmentState.Disjoint)
                  {
                    self = other;
                    splits[i] = other;
                  }
                  splits.RemoveAt(j);
                }
                else
                {
                  ++j;
                }
              }
            }
          }
        }

        return splits;
      }

      /// <summary>
      /// Contains returns true with no change, so the contained split is just dropped. Adjacent
      /// joins all of the other curve. Overlap joins only the part of the other curve after this
      /// split's end. A successful join updates this split's curve and end bound; a failed join
      /// returns false so both splits stay.
      /// </summary>
      static private bool ActualMergeSplits(Split thisSplit, Split otherSplit, ContainmentState containment)
      {
        var succeeded = true;
        Curve joinMe = null;
        switch (containment)
        {
          case ContainmentState.Overlap:
            joinMe = otherSplit.Crv.Trim(thisSplit.Next.Param, otherSplit.Crv.Domain.Max);
            break;

          case ContainmentState.Adjacent:
            joinMe = otherSplit.Crv;
            break;

          case ContainmentState.Contains:
            return true;

          case ContainmentState.Disjoint:
            return false;
        }

        if (joinMe != null)
        {
          var joined = GeometryUtility.JoinCurves(new List<Curve>() { thisSplit.Crv, joinMe }, ChainTolerance, true);
          if (joined == null || joined.Length != 1)
          {
            Logger.Error("Failed to join overlapping splits", Utility.CurrentSourceFilePath, Utility.CurrentLineNumber);
            succeeded = false;
          }
          else
          {
            thisSplit.Crv = joined[0];
            thisSplit.Next = otherSplit.Next;
          }
        }

        return succeeded;
      }

      /// <summary>
      /// Rebuilds the piece a link trims, finding crossings with a 0.01 tolerance and following the
      /// same closed-curve and ordering rules as CreateGeometry. It returns null only when the
      /// link's curve is missing. If Trim fails, the whole curve is kept.
      /// </summary>
      static public Split BuildFromLink(RhinoDoc doc, ChainCore core, Link link)
      {
        var target = NodeRegistry.Get(doc, link.ThisNode)?.GetCachedCurve();
        if (null == target)
        {
          return null;
        }

        var crv = target;
        var prevParam = crv.Domain.T0;
        var nextParam = crv.Domain.T1;

        var result = new Split(core);
        var prevNode = NodeRegistry.Get(doc, link.PrevNode);
        if (!link.IsFirst() && prevNode != null)
        {
          var otherCrv = prevNode.GetCachedCurve();
          var isect = FastIntersection.GetNumberIntersection(crv, otherCrv, link.PrevIsect, 0.01);
          if (isect != null)
          {
            prevParam = GetParamForTrim(isect);
            result.Prev = new IntersectionEventEx() { ObjectId = link.PrevNode, RhinoIsect = isect };
          }
        }

        var nextNode = NodeRegistry.Get(doc, link.NextNode);
        if (!link.IsLast() && nextNode != null)
        {
          var otherCrv = nextNode.GetCachedCurve();
          var isect = FastIntersection.GetNumberIntersection(crv, otherCrv, link.NextIsect, 0.01);
          if (isect != null)
          {
            nextParam = GetParamForTrim(isect);
            result.Next = new IntersectionEventEx() { ObjectId = link.NextNode, RhinoIsect = isect };
          }
        }

        Curve nuCrv;
        if (crv.IsClosed)
        {
          nuCrv = crv.Trim(prevParam, nextParam);
        }
        else if (prevParam < nextParam)
        {
          nuCrv = crv.Trim(prevParam, nextParam);
        }
        else
        {
          nuCrv = crv.Trim(nextParam, prevParam);
        }

        result.Crv = (nuCrv != null) ? nuCrv : crv;
        return result;
      }
    }
  }
}
