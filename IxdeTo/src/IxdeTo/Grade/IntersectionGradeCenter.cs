/*
 * Acts as a grade center placed where two pattern curves cross, with the curves held by their
 * Rhino ids and the crossing picked by IntersectionIndex. Create builds the center, adds it to the
 * processor and then tries to make a point node for it. ComputePosition intersects the two curves.
 * For a target size it also extends them when they do not meet, using this center's
 * ExtendedCurvesCache. UpdatePosition and GetGradedPosition both rely on it. IsectRead and
 * IsectWrite keep index and ids in the same order, and Reparent moves one id to a new node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace IxdeTo.Grade
{
    public class IntersectionGradeCenter : GradeCenter, IIntersectable
    {
        public Guid FirstObjectId { get; private set; }
        public Guid SecondObjectId { get; private set; }
        /// <summary>
        /// Picks which intersection event to use; ComputePosition clamps it into the valid range
        /// rather than failing.
        /// </summary>
        public int IntersectionIndex { get; internal set; }

        /// <summary>
        /// Extended curves for this center; ComputePosition reads them back with GetExtendedCurve
        /// after ExtendToReach.
        /// </summary>
        public ExtendedCurvesCache ExtendedCurvesCache { get; } = new ExtendedCurvesCache();

        /// <summary>
        /// Used only by FromNormalCenter; both object ids are left empty and the position is copied
        /// rather than computed.
        /// </summary>
        IntersectionGradeCenter(string name, Point3d position) :
            base(name, null)
        {
            Position = position;
        }

        /// <summary>
        /// An empty name lets the processor supply the next center name; the position is computed
        /// right away, so both curve nodes must already be registered or Position becomes Unset.
        /// </summary>
        public IntersectionGradeCenter(RhinoDoc doc,
                                                 GradeProcessor proc,
                                                 Guid fst, Guid snd, int isectIndex,
                                                 string name = "") :
            base(name == ""? proc.GetNextCenterName() : name, null)
        {
            FirstObjectId = fst;
            SecondObjectId = snd;
            IntersectionIndex = isectIndex;
            Position = ComputePosition(doc);
        }

        public static IntersectionGradeCenter Create(RhinoDoc doc,
                                                     GradeProcessor processor,
                                                     Guid fst,
                                                     Guid snd,
                                                     int isectIndex,
                                                     string name = "")
        {
            IntersectionGradeCenter center = new IntersectionGradeCenter(doc, processor, fst, snd, isectIndex, name);
            // The center is added to the processor before its point node is built from it.
            processor.AddCenter(center);

            GradePointNode point = GradePointNode.CreateFromCenter(center, doc);
            // The point is registered and linked only when it evaluates; otherwise PointId keeps
            // its default.
            if (point.EvaluateNode())
            {
                NodeRegistry.RegisterNode(point);
                center.PointId = point.RhinoId;
            }

            return center;
        }

        internal static IntersectionGradeCenter FromNormalCenter(RhinoDoc doc, GradeCenter center)
        {
            var isectCenter = new IntersectionGradeCenter(center.Name, center.Position);
            // Copied into a new dictionary so later edits to one center's increments do not reach
            // the other.
            isectCenter.m_increments = new Dictionary<string, Vector2d>(center.OverrideIncrements);
            isectCenter.SampleSizeDimension = center.SampleSizeDimension;
            isectCenter.Increment = center.Increment;
            isectCenter.IsOverride = center.IsOverride;
            isectCenter.GradeLike = center.GradeLike;

            // Reuses an existing point object; if there is none, one is created and registered
            // without the evaluation check Create applies.
            if (center.PointId == Guid.Empty)
            {
                GradePointNode point = GradePointNode.CreateFromCenter(isectCenter, doc);
                NodeRegistry.RegisterNode(point);
                isectCenter.PointId = point.RhinoId;
            }
            else
                isectCenter.PointId = center.PointId;

            return isectCenter;
        }

        internal void UpdatePosition(RhinoDoc doc, GradeProcessor proc, bool isUndoRedo)
        {
            // Position is read after MoveCenter, so the replaced point uses the moved location.
            proc.MoveCenter(this, ComputePosition(doc));
            // The Rhino point object is rewritten only outside undo/redo and only when one is
            // linked.
            if (!isUndoRedo && PointId != Guid.Empty)
                doc.Objects.Replace(PointId, new Rhino.Geometry.Point(Position));
        }

        protected internal Point3d ComputePosition(RhinoDoc doc, string targetSize = "")
        {
            PatternNode cp1 = NodeRegistry.Get<PatternNode>(Utility.GetIdFromDoc(doc), FirstObjectId);
            PatternNode cp2 = NodeRegistry.Get<PatternNode>(Utility.GetIdFromDoc(doc), SecondObjectId);
            // A missing node on either side yields Point3d.Unset instead of a point.
            if (cp1 == null || cp2 == null)
                return Point3d.Unset;

            var crv1 = cp1.GetPureCachedCurve(targetSize);
            var crv2 = cp2.GetPureCachedCurve(targetSize);

            // Fallback when no intersection is found: the start of the first curve.
            Point3d intersectionPoint = crv1.PointAtStart;

            
            if (FastIntersection.CurveCurve(crv1, crv2, out CurveIntersections intersectionEvents))
            {
                // Example: 2 events and index 5 give min(1,5)=1; index -1 gives
                // max(min(1,-1),0)=0.
                int idx = Math.Max(Math.Min(intersectionEvents.Count - 1, IntersectionIndex), 0);
                intersectionPoint = intersectionEvents[idx].PointA;
            }
            else if(!string.IsNullOrEmpty(targetSize))
            {
               
                // Extension is tried only for a named target size. Extended curves replace the
                // originals only where the cache returns one.
                GeometryUtility.ExtendToReach(this, crv1, FirstObjectId, crv2, SecondObjectId, targetSize);
                var extCrv1 = this.GetExtendedCurve(FirstObjectId, targetSize);
                var extCrv2 = this.GetExtendedCurve(SecondObjectId, targetSize);
                if (extCrv1 != null) crv1 = extCrv1;
                if (extCrv2 != null) crv2 = extCrv2;
               
                if (FastIntersection.CurveCurve(crv1, crv2, out intersectionEvents))
                {
                    int idx = Math.Max(Math.Min(intersectionEvents.Count - 1, IntersectionIndex), 0);
                    intersectionPoint = intersectionEvents[idx].PointA;
                }
            }


            return intersectionPoint;
        }

        public override bool SetMasterCenter(RhinoDoc doc, string value)
        {
            // Always refuses, whatever the value.
            return false;
        }

        /// <summary>
        /// Collects base curves reachable from both parents. Dependant nodes are expanded
        /// breadth-first through their ancestors, and each base curve found adds its id and asks
        /// its anchor rule for master curves and centers. Nodes reached twice are queued again, but
        /// the HashSet keeps curves unique.
        /// </summary>
        internal void CheckMastersOnParents(GradeProcessor proc,
                                            HashSet<Guid> crvIds,
                                            HashSet<string> centers)
        {
            HashSet<BaseCurveNode> curveNodes = new HashSet<BaseCurveNode>();
            HashSet<PatternNode> parentsOfParents = new HashSet<PatternNode>();

            var firstNode = NodeRegistry.Get<PatternNode>(proc.DocId, FirstObjectId);
            if (firstNode is BaseCurveNode cpn)
            {
                curveNodes.Add(cpn);
            }
            else if (firstNode is DependantNode dpn)
            {
                parentsOfParents.UnionWith(dpn.GatherAncestors());
            }

            var secondNode = NodeRegistry.Get<PatternNode>(proc.DocId, SecondObjectId);
            if (secondNode is BaseCurveNode cpn2)
            {
                curveNodes.Add(cpn2);
            }
            else if (secondNode is DependantNode dpn2)
            {
                parentsOfParents.UnionWith(dpn2.GatherAncestors());
            }

            var queue = new Queue<PatternNode>(parentsOfParents);

            while (queue.Count > 0)
            {
                var cp = queue.Dequeue();
                if (cp is BaseCurveNode cpn3)
                {
                    curveNodes.Add(cpn3);
                }
                else if (cp is DependantNode dpn3)
                {
                    foreach (var mirCommand in dpn3.GatherAncestors())
                    {
                        queue.Enqueue(mirCommand);
                    }
                }
            }

            foreach (var elm in curveNodes)
            {
                crvIds.Add(elm.RhinoId);
                elm.AnchorRule.GetMasterCurves(proc, crvIds, centers);
            }
        }

        internal bool IsectRead(RhinoDoc doc, IInputArchive archive, int version)
        {
            // Older archives carry no intersection data; nothing is read and the center is kept.
            if (version >= Persistency.Version2018R2)
            {
                IntersectionIndex = archive.ReadInt();
                FirstObjectId = archive.ReadGuid();
                SecondObjectId = archive.ReadGuid();

                // Returns false when either referenced object no longer exists in the document.
                if (Utility.FindObject(doc, FirstObjectId) == null ||
                    Utility.FindObject(doc, SecondObjectId) == null)
                {
                    //One of the curve used by intersection is gone so discard it
                    return false;
                }
            }
            return true;
        }

        internal void IsectWrite(IOutputArchive archive, int version)
        {
            if (version >= Persistency.Version2018R2)
            {
                archive.WriteInt(IntersectionIndex);
                archive.WriteGuid(FirstObjectId);
                archive.WriteGuid(SecondObjectId);
            }
        }

        public override Point3d GetGradedPosition(GradeProcessor proc, string targetSize, bool? isUpper = null)
        {
            // isUpper is not used; the position is always recomputed from the curves for
            // targetSize.
            return ComputePosition(Utility.GetDocFromId(proc.DocId), targetSize);
        }

        internal bool Reparent(PatternNode from, PatternNode to)
        {
            // Only one id is replaced; if both ids equal from, only FirstObjectId changes.
            if (FirstObjectId == from.RhinoId)
            {
                FirstObjectId = to.RhinoId;
                return true;
            }
            else if (SecondObjectId == from.RhinoId)
            {
                SecondObjectId = to.RhinoId;
                return true;
            }
            return false;
        }
    }
}
