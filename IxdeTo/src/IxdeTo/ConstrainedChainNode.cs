using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxdeTo
{
    public class ConstrainedChainNode : ChainCurveNode
    {
        private AncestorRef m_startIsecObj = new AncestorRef(Guid.Empty, null);
        private AncestorRef m_endIsecObj = new AncestorRef(Guid.Empty, null);

        public ConstrainedChainNode()
        {
        }
        internal ConstrainedChainNode(RhinoDoc doc) : base(doc)
        {
        }
        public static ConstrainedChainNode Create(RhinoDoc doc)
        {
            return new ConstrainedChainNode(doc);
        }
        #region constraints getters/setters
        public Guid StartIsectObj { get { return m_startIsecObj.Get(); } }
        public double StartIsectParam { get; private set; }
        public bool SetStartConstraint(Guid obj, double param) => SetStartConstraint(obj, param, true);
        public bool SetStartConstraint(Guid obj, double param, bool checkDescendant = true)
        {
            if (checkDescendant && FindDescendant(obj) != null)
                return false;
            m_startIsecObj.Set(obj, this);
            StartIsectParam = param;
            return true;
        }
        public Guid EndIsectObj { get { return m_endIsecObj.Get(); } }
        public double EndIsectParam { get; private set; }
        public bool SetEndConstraint(Guid obj, double param) => SetEndConstraint(obj, param, true);
        public bool SetEndConstraint(Guid obj, double param, bool checkDescendant = true)
        {
            if (checkDescendant && FindDescendant(obj) != null)
                return false;
            m_endIsecObj.Set(obj, this);
            EndIsectParam = param;
            return true;
        }
        #endregion

        private Curve CreateConstrainGeometry(Curve target, string targetSize)
        {
            Interval TargetDomain = target.Domain;
            double StartParameter = TargetDomain.Min;
            double EndParameter = TargetDomain.Max;

            CurveIntersections events;
            PatternNode startConstraintNode = NodeRegistry.Get(DocId, StartIsectObj);
            PatternNode endConstraintNode = NodeRegistry.Get(DocId, EndIsectObj);

            // If chain is open and both constraints are the same node, we need manage in a specific way
            if (target.IsClosed == false && startConstraintNode != null && endConstraintNode != null && startConstraintNode == endConstraintNode)
            {
                Curve constrainedCrv = startConstraintNode.GetPureCachedCurve(targetSize);
                // CHECK CURVE INTERSECTION
                if (!FastIntersection.CurveCurve(target, constrainedCrv, out events, 0.01))
                {
                    Logger.Warning("No intersection with the given start and end curve");
                    return target;
                }
                // found all possible intersections
                // discard intersections that bring to non-unique points on target
                // discard intersections which end param are too much close to eatch other
                if (events.Count > 1)
                {
                    // Start pick: among all intersections, keep the one whose parameter on the
                    // constraint curve is nearest the stored StartIsectParam. A point that
                    // coincides with the last kept point within 0.01 is never taken again.
                    double mindist = Double.MaxValue;
                    Point3d knownA = Point3d.Unset;
                    for (int i = 0; i < events.Count; i++)
                    {
                        double currparam = events[i].ParameterA;
                        double currCrvBparam = Math.Abs(events[i].ParameterB - StartIsectParam);
                        Point3d currPointA = target.PointAt(currparam);
                        if (currCrvBparam < mindist && !currPointA.EpsilonEquals(knownA, 0.01))
                        {
                            StartParameter = currparam;
                            mindist = currCrvBparam;
                            knownA = currPointA;
                        }
                    }
                    mindist = Double.MaxValue;
                    knownA = Point3d.Unset;
                    // End pick works like the start pick but is measured against EndIsectParam.
                    // Any event whose chain parameter equals the chosen start is skipped, so a
                    // single shared hit can't become both ends. Because of that skip, each end can
                    // land on a separate intersection point.
                    for (int i = events.Count - 1; i >= 0; i--) //start with larger indexes because can give inverted events domain with EndParameter < StartParameter
                    {
                        double currparam = events[i].ParameterA;
                        if (currparam == StartParameter)
                            continue; // skip the start parameter and do not store he C reference value, to avoid min being the start parameter
                        double currCrvBparam = Math.Abs(events[i].ParameterB - EndIsectParam);
                        Point3d currPointA = target.PointAt(currparam);
                        if (currCrvBparam < mindist && !currPointA.EpsilonEquals(knownA, 0.01))
                        {
                            EndParameter = currparam;
                            mindist = currCrvBparam;
                            knownA = currPointA;
                        }
                    }
                }
                else
                {
                    // single intersection: move the nearest end of the domain onto it
                    double currparam = events[0].ParameterA;
                    // Distances are taken in chain parameter space. For example, on domain [0,10]
                    // a hit at 3 replaces the start and a hit at 7 replaces the end. A tie (hit at
                    // 5) moves the end.
                    double distFromStart = Math.Abs(TargetDomain.T0 - currparam);
                    double distFromEnd = Math.Abs(TargetDomain.T1 - currparam);
                    if (distFromStart < distFromEnd)
                        StartParameter = currparam;
                    else
                        EndParameter = currparam;
                }

                // TrimChainCurve orders the two parameters itself, so StartParameter may be
                // greater than EndParameter here.
                return TrimChainCurve(target, StartParameter, EndParameter);
            }
            

            // ADJUST START CONSTRAINT (if exists)
            if (startConstraintNode != null)
            {
                Curve starthit = startConstraintNode.GetPureCachedCurve(targetSize);
                // now find real intersection param on this chain
                StartParameter = FindIntersectionParam(target, starthit, StartIsectObj, StartIsectParam, targetSize);
                if (Double.IsNaN(StartParameter))
                    StartParameter = TargetDomain.Min;
            }

            // ADJUST END CONSTRAINT (if exists)
            if (endConstraintNode != null)
            {
                Curve endhit = endConstraintNode.GetPureCachedCurve(targetSize);
                // now find real intersection param on this chain
                EndParameter = FindIntersectionParam(target, endhit, EndIsectObj, EndIsectParam, targetSize);
                // As with the start, a NaN result means this end is left untrimmed at Domain.Max.
                if (Double.IsNaN(EndParameter))
                    EndParameter = TargetDomain.Max;
            }

            // Manage closed chain constraints (same node or not)
            if (target.IsClosed && Hints.Count > 1)
            {
                // I don't want use constraint select direction in closed chains(too confusing), I just want the chain to stay stable between recomputations
                // so I need some way to decide how to break the chain apart from the two constraints.
                // We do that looking at the section of the chain delimitated by the constraint that has the most hints on it
                int countIncluded = 0;
                // Hints count toward the inner [min, max] span or the outer wraparound span.
                // Whichever span holds more hint points is the one kept.
                int countExcluded = 0;
                foreach (ChainHint hint in Hints)
                { // For very near hints i can use ClosestPoint instead of IntersectCurves
                    PatternNode hintNode = NodeRegistry.Get(DocId, hint.RhinoId);
                    if (hintNode != null)
                    {
                        Curve hintCurve = hintNode.GetPureCachedCurve(targetSize);
                        foreach (double t in hint.RefParam) {
                        	Point3d pt = hintCurve.PointAt(t);
							double param; // find the closest point to the hint on the target curve
							// The 0.1 passed here is a maximum distance. If the hint point is
							// farther than that, param is not reliably set, and the point is still
							// counted.
							target.ClosestPoint(pt, out param, 0.1);
							
							if (param <= Math.Max(EndParameter, StartParameter) && param >= Math.Min(StartParameter, EndParameter)) // if the param interval is included in the start-end include it
							    countIncluded++;
							else
						    	countExcluded++;
                        }
                    }
                }
                // Ties go to the outer span. For example, 2 hints inside and 2 outside keep the
                // wraparound part, not the [min, max] interval.
                if (countIncluded <= countExcluded)
                {	// instead of domain trimming, split the curve in 2 and join in the order that will best match the hints and will result in direction constraints behaviour be respected
                     // at this point we need to split this curve and join the 2 parts in a way that result in a better direction constraint behaviour
                     // ( default OPEN trims always the smaller part between the two)
                    Interval targetDomain = target.Domain;
                    // The tail from max to the domain end is joined before the head from the
                    // domain start to min. This produces one curve that runs across the closed
                    // chain's seam.
                    Curve ex = target.Trim(Math.Max(EndParameter, StartParameter), TargetDomain.Max);
                    Curve ey = target.Trim(targetDomain.Min, Math.Min(EndParameter, StartParameter));
                    if (ex == null || ey == null)
	                    return target;
                    // If either trim or the join fails, the untrimmed closed chain is returned
                    // unchanged and no error is logged.
                    Curve[] joinres = GeometryUtility.JoinCurves(new List<Curve>() { ex, ey }, 0.01, true);
                    if (joinres == null || joinres.Length == 0)
                    	return target;
                    return joinres[0];
                }
            }
            return TrimChainCurve(target, StartParameter, EndParameter);
        }
        /// <summary>
        /// Trims the chain curve to the specified start and end parameters.
        /// </summary>
        /// <param name="target">The target chain curve to trim.</param>
        /// <param name="startParam">The start parameter for trimming.</param>
        /// <param name="endParam">The end parameter for trimming.</param>
        /// <returns>The trimmed curve.</returns>
        private Curve TrimChainCurve(Curve target, double startParam, double endParam)
        {
            // manage trivial trim
            if (RhinoMath.EpsilonEquals(startParam, endParam, 0.01))
            {
                Logger.Error("Trivial trim in constrained chain");
                return target;
            }

            // check and arrange domain
            Interval finalDomain = target.Domain;
            // Sorting the parameters lets callers pass the ends in either order. The chain's
            // direction is kept, since the curve is never reversed.
            if (endParam < startParam)
            {
                finalDomain.T0 = endParam;
                finalDomain.T1 = startParam;
            }
            else
            {
                finalDomain.T0 = startParam;
                finalDomain.T1 = endParam;
            }

            // If the trim covers the full domain, the original curve instance is returned instead
            // of a trimmed copy.
            if (target.Domain == finalDomain)
                return target;
            return target.Trim(finalDomain);
        }
        /// <summary>
        /// Finds the intersection parameter between a chain curve and a constrained curve that moved a little bit.
        /// </summary>
        /// <param name="chain">The chain curve to intersect.</param>
        /// <param name="constrainedCrv">The curve that bounds the chain.</param>
        /// <param name="endNodeId">The ID of the node that last moved</param>
        /// <param name="isectParam">The parameter of the intersection on the constraint curve.</param>
        /// <param name="size">The size of the curve hit by chain.</param>
        /// <returns>The intersection parameter on the chain curve, or NaN if no intersection is found.</returns>
        private double FindIntersectionParam(Curve chain, Curve constrainedCrv, Guid endNodeId, double isectParam, string size)
        {
            CurveIntersections events = null;
            double foundStartParam = Double.NaN;

            // In case this is not the first time the node is evaluated, we need to search the
            // extended curve (or the original curve in case the constrain hasn't moved).
            Curve extendedCurve = ExtendedCurvesCache.GetExtendedCurve(endNodeId, size);
            if (extendedCurve != null)
                constrainedCrv = extendedCurve;

            //centronode min radius shortish arcs can not give intersections on start... :(
            if (!FastIntersection.CurveCurve(chain, constrainedCrv, out events, 0.01))
            {   // try extend
                // ExtendToReach is expected to fill ExtendedCurvesCache for this constraint and
                // size. The cache is read again right after, and if it is still empty the original
                // curve is kept.
                GeometryUtility.ExtendToReach(this, chain, RhinoId, constrainedCrv, endNodeId, size);
                extendedCurve = ExtendedCurvesCache.GetExtendedCurve(endNodeId, size);
                if (extendedCurve != null)
                    constrainedCrv = extendedCurve;
            }

            // events from the first attempt is reused only if it holds hits. Otherwise
            // intersection is retried against the curve that may now be extended.
            if ((events != null && events.Count > 0) || FastIntersection.CurveCurve(chain, constrainedCrv, out events, 0.01))
            {
                // Found all possible intersections
                // Discard intersections too close to each other and
                // choose the closest found to the pick point

                Point3d knownA = Point3d.Unset;
                double dist = Double.MaxValue;
                for (int i = 0; i < events.Count; i++)
                {
                    double currparam = events[i].ParameterA;
                    // Distance is measured on the constraint curve (ParameterB) from the stored
                    // pick parameter. This keeps the chosen crossing the same one between
                    // recomputes, even if the chain crosses the constraint several times.
                    double curr_dist = Math.Abs(events[i].ParameterB - isectParam);
                    Point3d currPointA = chain.PointAt(currparam);
                    if (curr_dist < dist && !currPointA.EpsilonEquals(knownA, 0.01))
                    {
                        foundStartParam = currparam;
                        dist = curr_dist;
                        knownA = currPointA;
                    }
                }
            }
            else
                Logger.Warning("No intersection with the given start curve");

            return foundStartParam;
        }


        /// <summary>
        /// Get the visually shown up node for the given dependency node id
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        private DependantNode FindTerminalUpNodes(RhinoDoc doc, Guid id)
        {
            // Only SmoothCornerNode and NotchNode up-nodes are checked. The first one that
            // references id wins, and other node types are never returned.
            foreach (AncestorRef upNodeRef in UpNodes)
            {
                PatternNode upNode = NodeRegistry.Get(doc, upNodeRef.Get());
                if (upNode is SmoothCornerNode smoothNode)
                {
                    if (smoothNode.CurveAId == id || smoothNode.CurveBId == id)
                        return smoothNode;
                }
                else if (upNode is NotchNode notchNode)
                {
                    if (notchNode.IntersectingObject == id)
                        return notchNode;
                }
            }
            return null;
        }

        public override Curve CreateGeometry(List<Point3d> pickPoints = null, string targetSize = "", bool close = false, Include upNodesToInclude = Include.All)
        {
            RhinoDoc doc = GetDoc();

            Curve target = base.CreateGeometry(pickPoints, targetSize, close, upNodesToInclude);

            if (target == null)
                return null;

            // If we have a constraint that is also a result of a smooth corner or a notch, we need to limit the constraint calculation to the visible part of the ancestor
            // Otherwise we will see a fillet as a generator of a close junction, and two not intersecting squares for example
            DependantNode startTermAnc = null, endTermAnc = null;
            // A constraint whose Rhino object is missing still lets geometry build, but it records
            // a creation error at the chain start. If the chain's own object is also missing, the
            // whole creation returns null.
            if (StartIsectObj != Guid.Empty)
            {
                if (Utility.FindObject(doc, StartIsectObj) == null)
                {
                    RhinoObject Cur = Utility.FindObject(doc, RhinoId);
                    if (Cur == null)
                        return null;
                    Curve chainCurve = Cur.Geometry as Curve;
                    Point3d startErrorPoint = Point3d.Unset;
                    if (chainCurve != null)
                        startErrorPoint = target.PointAt(chainCurve.Domain.T0);
                    else
                        startErrorPoint = target.PointAt(target.Domain.T0);
                    AddCreationError(ChainErrorReporter.ErrorType.StartConstraintInvalid, startErrorPoint);
                }
                startTermAnc = FindTerminalUpNodes(doc, StartIsectObj);
            }
            if (EndIsectObj != Guid.Empty)
            {
                if (Utility.FindObject(doc, EndIsectObj) == null)
                {
                    RhinoObject Cur = Utility.FindObject(doc, RhinoId);
                    if (Cur == null)
                        return null;
                    Curve chainCurve = Cur.Geometry as Curve;
                    Point3d endErrorPoint = Point3d.Unset;
                    if (chainCurve != null)
                        endErrorPoint = target.PointAt(chainCurve.Domain.T1);
                    else
                        endErrorPoint = target.PointAt(target.Domain.T1);
                    AddCreationError(ChainErrorReporter.ErrorType.EndConstraintInvalid, endErrorPoint);
                }
                endTermAnc = FindTerminalUpNodes(doc, EndIsectObj);
            }
            // Trimming happens on the base chain before the smooth-corner or notch ancestors are
            // applied. Each of those ancestors then trims and joins at its first intersection
            // only.
            Curve constrained = CreateConstrainGeometry(target, targetSize);

            if (startTermAnc != null)
            {
                Curve startAnc = startTermAnc.GetPureCachedCurve(targetSize);
                if (FastIntersection.CurveCurve(constrained, startAnc, out CurveIntersections events, 0.01) && events.Count > 0)
                {
                    if (ChainCurveNode.CheckIsectAndTrimJoin(constrained, startAnc, events[0], out Curve joinChain) && joinChain != null)
                    {
                        constrained = joinChain;
                    }
                }
            }
            if (endTermAnc != null)
            {
                Curve endAnc = endTermAnc.GetPureCachedCurve(targetSize);
                if (FastIntersection.CurveCurve(constrained, endAnc, out CurveIntersections events, 0.01) && events.Count > 0)
                {
                    if (ChainCurveNode.CheckIsectAndTrimJoin(constrained, endAnc, events[0], out Curve joinChain) && joinChain != null)
                    {
                        constrained = joinChain;
                    }
                }
            }
            return constrained;
        }

        public override bool EvaluateNode(string size = "")
        {
            //store Rhinoid so we know if we need to update constraints observers
            Guid prevChainid = RhinoId;

            bool res = base.EvaluateNode(size);
            // FOR CHAIN SPECIAL CASE: we need to take care of not-my-fault changed ids, otherwise we couldnt get the ancestors at next eval
            if (res && prevChainid != RhinoId)
            {
                PatternNode startIsec = NodeRegistry.Get(DocId, StartIsectObj);
                if (startIsec != null)
                    startIsec.ReplaceDependent(this, prevChainid);
                // When both constraints are the same node, the remap is done once.
                if (StartIsectObj != EndIsectObj)
                {
                    PatternNode endIsec = NodeRegistry.Get(DocId, EndIsectObj);
                    if (endIsec != null)
                        endIsec.ReplaceDependent(this, prevChainid);
                }
            }

            return res;
        }

        public void SwapConstraints()
        {
            Guid tmpIsecObjId = StartIsectObj;
            double tmpIsecObjParam = StartIsectParam;
            Guid tmpIsecCrvId = EndIsectObj;
            double tmpIsecCrvParam = EndIsectParam;
            // Both constraints are cleared before they are reassigned. Otherwise the descendant
            // check in the setters could see a half-swapped state.
            SetStartConstraint(Guid.Empty, 0);
            SetEndConstraint(Guid.Empty, 0);
            SetStartConstraint(tmpIsecCrvId, tmpIsecCrvParam);
            SetEndConstraint(tmpIsecObjId, tmpIsecObjParam);
        }

        protected internal override void Read(IInputArchive archive, uint version)
        {
            base.Read(archive, version);
            // The descendant check is turned off during document load or import, because the node
            // graph may not be fully registered yet. The read order must match Write exactly:
            // start guid, start param, end guid, end param.
            SetStartConstraint(archive.ReadGuid(), archive.ReadDouble(), !NodeRegistry.IsDocumentLoadingOrImporting);
            SetEndConstraint(archive.ReadGuid(), archive.ReadDouble(), !NodeRegistry.IsDocumentLoadingOrImporting);
        }
        protected internal override void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);
            archive.WriteGuid(StartIsectObj);
            archive.WriteDouble(StartIsectParam);
            archive.WriteGuid(EndIsectObj);
            archive.WriteDouble(EndIsectParam);
        }
        protected internal override string GenerateName()
        {
            if (ProgressiveId == -1) SetProgressiveId();
            return I18n.Tr("constrained chain") + " (" + ProgressiveId + ")";
        }

        protected override System.Drawing.Color ExtractNodeColor()
        {
            return NodeSettings.ConstrainedColor;
        }

        protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
        {
            base.FillWithSpecificAncestors(ancestors);
            PatternNode n1 = NodeRegistry.Get(DocId, StartIsectObj);
            if (n1 != null && !ancestors.Contains(n1))
                ancestors.Add(n1);
            PatternNode n2 = NodeRegistry.Get(DocId, EndIsectObj);
            if (n2 != null && !ancestors.Contains(n2))
                ancestors.Add(n2);
        }

        protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
        {
            bool updated = base.UpdateAncestors(idMap);
            if (StartIsectObj != Guid.Empty)
            {
                // A constraint id found as a key is remapped. A constraint that is already a
                // mapped-to value counts as updated. Any other non-empty id makes the result
                // false, but the id is left unchanged.
                if (idMap.ContainsKey(StartIsectObj))
                    SetStartConstraint(idMap[StartIsectObj], StartIsectParam);
                else if (!idMap.ContainsValue(StartIsectObj))
                    updated = false;
            }
            if (EndIsectObj != Guid.Empty)
            {
                if (idMap.ContainsKey(EndIsectObj))
                    SetEndConstraint(idMap[EndIsectObj], EndIsectParam);
                else if (!idMap.ContainsValue(EndIsectObj))
                    updated = false;
            }
            return updated;
        }
        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
        {
            // A bad situation that should not happen, but it's here for when we start supporting choice during multiple replacement,
            // In this case we should check every replacement choice before choosing one, since siblings which were being processed already may have produced changes
            if ((newAncestor.RhinoId == StartIsectObj && oldAncestor.RhinoId != EndIsectObj) ||
                (newAncestor.RhinoId == EndIsectObj && oldAncestor.RhinoId != StartIsectObj))
            {
                Logger.Error("Cannot transfer other dependencies to a constraint of this chain!!");
                return false;
            }
            


            if (!base.ExecuteReplacement(oldAncestor, newAncestor, type))
            {
                // A Join replacement reverses the direction of the new curve. Because of this,
                // stored constraint parameters are remapped with reverse set.
                bool reverse = type == ReplacementType.Join;
                if (oldAncestor.RhinoId == StartIsectObj && oldAncestor.RhinoId == EndIsectObj)
                {
                    SetStartConstraint(newAncestor.RhinoId, MathHelper.Reparametrize(StartIsectParam, oldAncestor, newAncestor, reverse));
                    SetEndConstraint(newAncestor.RhinoId, MathHelper.Reparametrize(EndIsectParam, oldAncestor, newAncestor, reverse));
                    return true;
                }
                else if (oldAncestor.RhinoId == StartIsectObj)
                {
                    SetStartConstraint(newAncestor.RhinoId, MathHelper.Reparametrize(StartIsectParam, oldAncestor, newAncestor, reverse));
                    // This check can never be true in this branch, since the first branch already
                    // handles a shared start and end.
                    if(EndIsectObj == oldAncestor.RhinoId)
                        oldAncestor.AddDependent(this);
                    return true;
                }
                else if (oldAncestor.RhinoId == EndIsectObj)
                {
                    SetEndConstraint(newAncestor.RhinoId, MathHelper.Reparametrize(EndIsectParam, oldAncestor, newAncestor, reverse));
                    if (StartIsectObj == oldAncestor.RhinoId)
                        oldAncestor.AddDependent(this);
                    return true;
                }
            }
            // This returns true even when neither constraint refers to oldAncestor.
            return true; // everything went fine
        }

        protected override DependantNode CloneNode()
        {
            ConstrainedChainNode newNode = ConstrainedChainNode.Create(GetDoc());
            ChainCurveNode newNodeCasted = newNode;
            // CloneCoreInto is passed the base-typed reference. Constraints are copied afterward
            // with the descendant check on, so a clone whose constraint is its own descendant
            // keeps an empty constraint.
            CloneCoreInto(ref newNodeCasted);

            newNode.SetStartConstraint(StartIsectObj, StartIsectParam);
            newNode.SetEndConstraint(EndIsectObj, EndIsectParam);
            return newNode;
        }

        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.ChainCurve;
        }
    }
}
