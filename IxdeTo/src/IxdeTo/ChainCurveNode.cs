/*
 * Builds one curve by chaining spans of other document curves, then splices modifier curves
 * (notches, smooth corners and size codes) into it. Each picked span is stored as a hint: a curve
 * id plus reference parameters. The core turns hints into links with BuildLinks and links into
 * geometry with CreateGeometry, and ExtractHints turns links back into hints. Modifiers sit in an
 * ordered up-node list, and CreateGeometry walks that list, intersecting each modifier with the
 * chain and trimming and joining. Edits go through PushHint or PushHintLegacyMode, which use
 * GetSplits and CheckSameSpan to decide which span a picked parameter selects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;

namespace IxdeTo
{
    /// <summary>
    /// Holds three pieces of shared state: the core with its links, the hint list the core is
    /// rebuilt from, and the up-node list of modifiers. Most edits change the hints or the up nodes
    /// first and then call InvalidateLinks and BuildLinks on the core so the two stay in step.
    /// RefreshHints refills an empty hint list from the core before lookups.
    /// </summary>
    public class ChainCurveNode : DependantNode
    {
        // Stores the reference parameters picked on a chain curve
        public class ChainHint
        {
            /// <summary>
            /// Id of the document curve whose spans this hint selects; hints are matched to
            /// document objects and registry nodes through it.
            /// </summary>
            public Guid RhinoId { get; internal set; }
            /// <summary>
            /// Parameters on that curve, one per selected span. CheckSameSpan treats two parameters
            /// in the same split piece as the same span, so a second pick inside a span that is
            /// already covered removes the stored parameter instead of adding one.
            /// </summary>
            public List<double> RefParam { get; internal set; }
            /// <summary>
            /// Direction of travel along the curve, set by PushHintLegacyMode. It decides which
            /// side of an intersection parameter counts as already walked when pending parameters
            /// are accepted or other hints get extra parameters.
            /// </summary>
            public bool GoingForward { get; internal set; }
            /// <summary>
            /// RefParam is not created here, so code that uses this constructor assigns the list
            /// before reading it.
            /// </summary>
            public ChainHint() { RhinoId = Guid.Empty; }
            /// <summary>
            /// Starts with an empty parameter list; the legacy Read path uses this constructor and
            /// then replaces the list with the stored array.
            /// </summary>
            public ChainHint(Guid id) { RhinoId = id; RefParam = new List<double>(); }
            /// <summary>
            /// Creates a hint selecting one span, with forward travel unless told otherwise.
            /// </summary>
            public ChainHint(Guid id, double t, bool forward = true) { RhinoId = id; RefParam = new List<double> { t }; GoingForward = forward; }
        }

        // Split of a chain curve with previous and next intersection parameters
        public class ChainSplit
        {
            /// <summary>
            /// Curve of the chain segment this split belongs to.
            /// </summary>
            public Guid Id { get; set; }
            /// <summary>
            /// Parameter on that curve where it meets the previous link, or the curve's domain
            /// start when there is no previous curve or no matching intersection.
            /// </summary>
            public double PrevIsectParam { get; set; }
            /// <summary>
            /// Parameter where the curve meets the next link, or the domain end in the same
            /// fallback cases; GetAllIntersections trims the segment between the two values.
            /// </summary>
            public double NextIsectParam { get; set; }

            public ChainSplit(Guid id, double prevIsectParam, double nextIsectParam)
            {
                Id = id;
                PrevIsectParam = prevIsectParam;
                NextIsectParam = nextIsectParam;
            }
        }

        // Up nodes to include when creating the geometry
        public enum Include
        {
            /// <summary>
            /// Flags are combined with bitwise OR and tested with bitwise AND in CreateGeometry.
            /// For example Notch | Smooth is 5, which applies notches and smooth corners and skips
            /// size codes because 5 &amp; 2 is 0.
            /// </summary>
            Nothing = 0,
            Notch = 1 << 0,
            SizeCode = 1 << 1,
            Smooth = 1 << 2,
            /// <summary>
            /// 7 equals 1 | 2 | 4, so every modifier kind passes the filter.
            /// </summary>
            All = 7
        }

        // Core of the node
        private ChainCore m_core;
        /// <summary>
        /// The private setter lets CloneCoreInto install a cloned core on a duplicate node.
        /// </summary>
        internal ChainCore Core { get { return m_core;} private set { m_core = value; } }

        /// <summary>
        /// Span selections that feed BuildLinks. An empty list is refilled from the core by
        /// RefreshHints and by EvaluateNode.
        /// </summary>
        protected List<ChainHint> m_hints = new List<ChainHint>();
        /// <summary>
        /// Modifier nodes that CreateGeometry applies to the chain in list order. PushNotch inserts
        /// at the front and PushSmoothNode appends; PushHint then moves every size code to the
        /// back. The add branches of PushNotch and PushSmoothNode also re-sort the list breadth
        /// first.
        /// </summary>
        protected List<AncestorRef> m_upNodes = new List<AncestorRef>();

        // Error reporter
        private ChainErrorReporter m_errorReporter = new ChainErrorReporter();
        /// <summary>
        /// Set by either AddCreationError overload and cleared by ResetCreationErrors or
        /// overwritten by Read; it is persisted from Version2020R1 onward.
        /// </summary>
        private bool m_hasCreationErrors = false;

        /// <summary>
        /// Parameterless constructor needed by the new() constraint of FromChainCore. It passes no
        /// document to the base, so FromChainCore sets DocId afterwards.
        /// </summary>
        public ChainCurveNode() : base(null)
        {
            m_core = new ChainCore(this);
        }

        /// <summary>
        /// Binds the node to a document and gives it a fresh core created with this node as owner.
        /// </summary>
        internal ChainCurveNode(RhinoDoc doc) : base(doc)
        {
            m_core = new ChainCore(this);
        }

        /// <summary>
        /// Factory that CloneNode uses to get a node bound to the same document.
        /// </summary>
        public static ChainCurveNode Create(RhinoDoc doc)
        {
            return new ChainCurveNode(doc);
        }

        /// <summary>
        /// Builds a node of subtype T around an existing core. The core made by the parameterless
        /// constructor is replaced by the given one, and hints are extracted from that core instead
        /// of being supplied. Up nodes pass through a HashSet first, so a node listed twice gets a
        /// single AncestorRef.
        /// </summary>
        public static T FromChainCore<T>(RhinoDoc doc, ChainCore core, List<DependantNode> upNodes) where T : ChainCurveNode, new()
        {
            T node = new T();
            node.DocId = Utility.GetIdFromDoc(doc);
            node.m_core = core;
            node.m_hints = core.ExtractHints(doc);
            foreach (var upNode in new HashSet<DependantNode>(upNodes))
            {
                node.UpNodes.Add(new AncestorRef(upNode.RhinoId, node));
            }

            return node;
        }

        public ChainCore GetCore()
        {
            return m_core;
        }

        public List<ChainHint> Hints { get { return m_hints; } private set { m_hints = value; } }
        internal List<AncestorRef> UpNodes { get { return m_upNodes; } private set { m_upNodes = value; } }
        /// <summary>
        /// Resolves each stored reference through the registry. The result has the same order and
        /// length as the up-node list, and entries are added without filtering.
        /// </summary>
        public List<PatternNode> GetUpNodes()
        {
            List<PatternNode> upNodes = new List<PatternNode>(m_upNodes.Count);
            foreach(var upNodeId in m_upNodes)
            {
                PatternNode upNodeDependant = NodeRegistry.Get(DocId, upNodeId.Get());
                upNodes.Add(upNodeDependant);
            }

            return upNodes;
        }
        
        public bool HasCreationErrors { get { return m_hasCreationErrors; } }
        /// <summary>
        /// Clears both the flag and the reporter's stored errors, so the next creation pass starts
        /// from an empty error set.
        /// </summary>
        internal void ResetCreationErrors()
        {
            m_hasCreationErrors = false;
            m_errorReporter.ClearErrors();
        }

        // Is used to store errors and visualise during creation
        internal void AddCreationError(ChainErrorReporter.ErrorType type, Point3d pt, Curve crv = null, string size = "")
        {
            // Any recorded error sets HasCreationErrors to true until the next reset; the size
            // text is passed to the reporter unchanged.
            m_hasCreationErrors = true;
            m_errorReporter.AddError(type, pt, crv, size);
        }

        // Is used to store errors and visualise during creation
        internal void AddCreationError(ChainErrorReporter.ErrorType type, List<Point3d> points, List<Curve> curves)
        {
            // Same effect on the flag as the single-point overload, for several points and curves
            // at once.
            m_hasCreationErrors = true;
            m_errorReporter.AddError(type, points, curves);
        }

        // Get all the stored errors for other uses externally
        public Dictionary<ChainErrorReporter.ErrorType, ChainErrorReporter.ErrorData> GetCreationErrors()
        {
            return m_errorReporter.Errors;
        }

        // Callback to draw all the errors
        public void DrawAllErrors(DisplayPipeline display)
        {
            m_errorReporter.Draw(display);
        }

        // Update hints from the chain network
        internal void RefreshHints()
        {
            // Fills only an empty list: once hints exist they are kept even if the core's links
            // have changed. WriteBackLinks is the method that re-extracts unconditionally.
            if (m_hints.Count == 0)
            { 
                m_hints = m_core.ExtractHints(GetDoc());
            }
        }

        /// <summary>
        /// Toggles a notch as an up node: a listed notch is released and removed, otherwise the
        /// notch is inserted at the front. When the notch already depends on this chain, it is
        /// moved under the chain segment that carries it, found by GetNodeFor. A distance-kind
        /// notch also has its distance rewritten from chain length to segment length.
        /// </summary>
        private void PushNotch(NotchNode node)
        {
            int upIdx = m_upNodes.FindIndex(x => x.Get() == node.RhinoId);

            // Removal returns before the breadth-first sort; RemoveAt leaves the order of the
            // remaining entries unchanged.
            if (upIdx != -1)
            {
                // Release the notch from the creation
                node.RemoveDependent(this);
                m_upNodes.RemoveAt(upIdx);
                return;
            }
            else
            {
                // When the node is up some flags have to set
                m_upNodes.Insert(0, new AncestorRef(node.RhinoId, this));

                // if the node is added as up node after the creation is completed must be also set parent and children
                if (FindDescendant(node.RhinoId) != null)
                {
                    PatternNode upNodeDependant = GetNodeFor<NotchNode>(node);
                    if (upNodeDependant != null)
                    {
                        // remove and add again for the DoAndUndo()
                        RemoveDependent(node);
                        upNodeDependant.AddChild(node);

                        // The distance is converted in three steps. The chain parameter at
                        // ActualDistance gives a point, that point is projected onto the segment,
                        // and the segment length from its domain start to the projection becomes
                        // the new ActualDistance. A notch 30 units along the chain that lands 10
                        // units into the segment ends up with ActualDistance 10.
                        Curve chainCrv = GetCachedCurve();
                        if (node.Kind == NotchNode.Sort.Distance && chainCrv != null)
                        {
                            // when distance from start is enabled the distance is only changed, but the reference curve must be updated
                            double t;
                            chainCrv.LengthParameter(node.ActualDistance, out t);
                            Point3d pt = chainCrv.PointAt(t);
                            Vector3d tan = chainCrv.TangentAt(t);

                            Curve upNodeCrv = upNodeDependant.GetCachedCurve();
                            double absDistanceParam;
                            bool onCurve = upNodeCrv.ClosestPoint(pt, out absDistanceParam);
                            if (onCurve)
                            {
                                // DistanceFromStart is set and the cached distance is refreshed
                                // against the segment curve, so the notch measures from the
                                // segment start.
                                node.DistanceFromStart = true;
                                node.ActualDistance = upNodeCrv.GetLength(new Interval(upNodeCrv.Domain.Min, absDistanceParam));
                                node.UpdateCachedDistance(upNodeCrv);
                                // when in a chain i must update the flip if the distance is flipped
                                // when the node is above the chain it is given for granted it is in the right position
                                if (upNodeCrv.TangentAt(absDistanceParam) * tan < 0)
                                {
                                    // A negative dot product means the segment runs opposite to
                                    // the chain at that point. For example, tangents (1,0,0) and
                                    // (-1,0,0) give -1, so Flip is toggled.
                                    node.Flip = !node.Flip;
                                }
                            }
                        }
                    }
                }
            }

            // Re-sorts the up-node list breadth first after an insertion; CreateGeometry applies
            // modifiers in this order.
            PatternUtility.SortBreadthFirst(GetDoc(), m_upNodes);
        }
        /// <summary>
        /// Same toggle as PushNotch, for size codes, with three differences: removal does not
        /// return early, no breadth-first sort is done, and the conversion uses Distance with no
        /// kind check. PushHint later moves the size code to the end of the list.
        /// </summary>
        private void PushSizeCode(SizeCodeNode node)
        {
            int upIdx = m_upNodes.FindIndex(x => x.Get() == node.RhinoId);

            if (upIdx != -1)
            {
                // Release the size code from the creation
                node.RemoveDependent(this);
                m_upNodes.RemoveAt(upIdx);
            }
            else
            {
                // When the node is up some flags have to set
                m_upNodes.Insert(0, new AncestorRef(node.RhinoId, this));

                // if the node is added as up node after the creation is completed must be also set parent and children
                if (FindDescendant(node.RhinoId) != null)
                {
                    PatternNode upNodeDependant = GetNodeFor<SizeCodeNode>(node);
                    if (upNodeDependant != null)
                    {
                        // remove and add again for the DoAndUndo()
                        RemoveDependent(node);
                        upNodeDependant.AddChild(node);

                        Curve chainCrv = GetCachedCurve();
                        if (chainCrv != null)
                        {
                            // the distance is only changed, but the reference curve must be updated
                            double t;
                            chainCrv.LengthParameter(node.Distance, out t);
                            Point3d pt = chainCrv.PointAt(t);
                            Vector3d tan = chainCrv.TangentAt(t);

                            Curve upNodeCrv = upNodeDependant.GetCachedCurve();
                            double absDistanceParam;
                            bool onCurve = upNodeCrv.ClosestPoint(pt, out absDistanceParam);
                            if (onCurve)
                            {
                                // Distance becomes the length along the segment from its domain
                                // start to the projected point, as in the notch case, but no start
                                // flag is set and no cached distance is refreshed.
                                node.Distance = upNodeCrv.GetLength(new Interval(upNodeCrv.Domain.Min, absDistanceParam));
                                // when in a chain i must update the flip if the distance is flipped
                                // when the node is above the chain it is given for granted it is in the right position
                                if (upNodeCrv.TangentAt(absDistanceParam) * tan < 0)
                                {
                                    node.Flip = !node.Flip;
                                }
                            }
                        }
                    }
                }
            }
        }

        // Gets the node in the chain related to the origin geometry of an upNode
        public PatternNode GetNodeFor<T>(T node) where T: PatternNode
        {
            // The anchor point comes from the modifier's parent geometry. A distance notch or a
            // size code takes the point at its length along that curve; an intersection notch
            // takes the intersection with its intersecting object nearest the stored hint. Hint
            // curves are tested before up-node curves, and the first curve within 0.1 of the point
            // wins. Null comes back when the intersecting object or the intersection is missing,
            // or when no curve is near enough.
            RhinoDoc doc = GetDoc();

            Curve upNodeCrv = node.GetCachedCurve();
            Curve chainCrv = node.GetParentGeometry("", true);
            Point3d pt = Point3d.Unset;

            switch (node)
            {
                // These upNodes have a point to retrieve
                case NotchNode notch:
                    if (notch.Kind == NotchNode.Sort.Distance)
                    {
                        double t;
                        chainCrv.LengthParameter(notch.ActualDistance, out t);
                        pt = chainCrv.PointAt(t);
                    }
                    else
                    {
                        RhinoObject obj = Utility.FindObject(doc, notch.IntersectingObject);
                        if (obj == null)
                        {
                            return null;
                        }

                        // The intersecting object's curve is the first argument, so PointA is the
                        // point on that curve.
                        IntersectionEvent ev = FastIntersection.GetClosestIntersection(obj.Geometry as Curve, chainCrv, notch.IntersectionHint);

                        if (ev == null)
                        {
                            return null;
                        }

                        pt = ev.PointA;
                    }
                    break;
                case SizeCodeNode sizecode:
                    // Unlike the notch branch, a failed LengthParameter here leaves pt as
                    // Point3d.Unset instead of returning null.
                    double tt;
                    if(chainCrv.LengthParameter(sizecode.Distance, out tt))
                    {
                        pt = chainCrv.PointAt(tt);
                    }
                    break;
            }

            // Find the closest ancestor to that point
            RefreshHints();
            // Hints are refreshed first, so a node loaded without hints searches the curves held
            // by its core links.
            foreach (ChainHint hint in m_hints)
            {
                // Candidates resolve through the registry, so a hint curve with no registered node
                // is skipped.
                PatternNode candidate = NodeRegistry.Get<PatternNode>(DocId, hint.RhinoId);
                if(candidate != null)
                {
                    // Check if it is closer than the unzoomed tolerance (5 pixels more or less)
                    double t;
                    if (candidate.GetCachedCurve().ClosestPoint(pt, out t, 0.1))
                        return candidate;
                }
            }

            // Up nodes are searched only when no hint curve matched. The modifier itself is
            // excluded so that it cannot match its own curve.
            foreach(AncestorRef upNodeRef in m_upNodes)
            {
                PatternNode upNode = NodeRegistry.Get<PatternNode>(DocId, upNodeRef.Get());
                if(upNode != null && upNode.RhinoId!= node.RhinoId)
                {
                    // Check if it is closer than the unzoomed tolerance (5 pixels more or less)
                    double t;
                    if (upNode.GetCachedCurve().ClosestPoint(pt, out t, 0.1))
                        return upNode;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks the link chain in order and reports, for each link, the span of its curve between
        /// the intersections with its neighbours. For an open chain of curves A, B and C: A gets
        /// (start of A, A∩B), B gets (A∩B, B∩C), and C gets (B∩C, end of C). Links[0] is read
        /// before anything else, so the core needs at least one link.
        /// </summary>
        public List<ChainSplit> GetSequentialSplits()
        {
            ChainCore.Link firstLink = m_core.Links[0];
            // A BoundaryNode starts at the first stored link. Other chains start at the link that
            // reports IsFirst, and fall back to Links[0] when none does.
            if (!(this is BoundaryNode))
            {
                foreach(var link in m_core.Links)
                {
                    if(link.IsFirst())
                    {
                        firstLink = link;
                        break;
                    }    
                }
            }

            List<ChainSplit> result = new List<ChainSplit>();
            RhinoDoc doc = GetDoc();

            // linkHistory records the visited links and is handed to GetNextLink, together with
            // this link's intersection points (Point3d.Unset when not found).
            ChainCore.Link iter = firstLink;
            HashSet<ChainCore.Link> linkHistory = new HashSet<ChainCore.Link>();

            while (iter != null)
            {
                // Neighbour lookups use null propagation, so a missing previous or next object
                // leaves that side at the domain end. The current link's curve is dereferenced
                // directly and must resolve.
                Curve prevNodeCurve = Utility.FindObject(doc, iter.PrevNode)?.Geometry as Curve;
                Curve currentNodeCurve = Utility.FindObject(doc, iter.ThisNode)?.Geometry as Curve;
                Curve nextNodeCurve = Utility.FindObject(doc, iter.NextNode)?.Geometry as Curve;

                // start from the start of the curve
                double splitPrevIsectParam = currentNodeCurve.Domain.Min;
                Point3d prevIsectPoint = Point3d.Unset;
                if (prevNodeCurve != null)
                {
                    // The intersection used is the one the link's stored PrevIsect value selects,
                    // not the nearest one; NextIsect plays the same role below.
                    IntersectionEvent prevIsectEv = FastIntersection.GetNumberIntersection(currentNodeCurve, prevNodeCurve, iter.PrevIsect);
                    if (prevIsectEv != null)
                    {
                        splitPrevIsectParam = prevIsectEv.ParameterA;
                        prevIsectPoint = currentNodeCurve.PointAt(splitPrevIsectParam);
                    }
                }

                // end to the end of the curve
                double splitNextIsectParam = currentNodeCurve.Domain.Max;
                Point3d nextIsectPoint = Point3d.Unset;
                if (nextNodeCurve != null)
                {
                    IntersectionEvent nextIsectEv = FastIntersection.GetNumberIntersection(currentNodeCurve, nextNodeCurve, iter.NextIsect);
                    if (nextIsectEv != null)
                    {
                        splitNextIsectParam = nextIsectEv.ParameterA;
                        nextIsectPoint = currentNodeCurve.PointAt(splitNextIsectParam);
                    }
                }

                result.Add(new ChainSplit(iter.ThisNode, splitPrevIsectParam, splitNextIsectParam));

                // The walk ends at a last link, when the next curve is missing, when GetNextLink
                // yields null, or when it comes back to the starting link, which marks a closed
                // loop.
                if (!iter.IsLast() && nextNodeCurve != null)
                {
                    linkHistory.Add(iter);
                    iter = m_core.GetNextLink(doc, iter, linkHistory, prevIsectPoint, nextIsectPoint);
                }
                else
                {
                    iter = null;
                }

                // Check if loop is closed
                if (iter == firstLink)
                {
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Toggles a smooth corner as an up node, appending new ones instead of inserting them at
        /// the front. When the smooth corner already depends on this chain, its CurveAId and
        /// CurveBId are moved from the chain to the segment curves under its start and end points.
        /// Its parameters are then reparametrized onto those curves.
        /// </summary>
        private void PushSmoothNode(SmoothCornerNode node)
        {
            int upIdx = m_upNodes.FindIndex(x => x.Get() == node.RhinoId);

            if (upIdx != -1)
            {
                // Release the smooth from the creation (it is a down node)
                m_upNodes.RemoveAt(upIdx);
                node.RemoveDependent(this);
                return;
            }
            else
            {
                // When the node is up some flags has to set
                m_upNodes.Add(new AncestorRef(node.RhinoId, this));

                // if the node is added as up node after the creation is completed must be also set parent and children
                if (FindDescendant(node.RhinoId) != null)
                {
                    Curve smoothCrv = node.GetCachedCurve();
                    double tA, tB;
                    // Each end of the smooth-corner curve is matched to the first hint or up-node
                    // curve within 0.1 of it.
                    PatternNode nodeA = GetNodeForPoint(smoothCrv.PointAtStart, out tA);
                    PatternNode nodeB = GetNodeForPoint(smoothCrv.PointAtEnd, out tB);

                    // The point at CurveAParam on the current A curve shows which end of the
                    // smooth curve belongs to side A; if that point is closer to the end, the two
                    // matches are swapped. Squared lengths are enough because only their order
                    // matters: distances 4 and 9 compare the same way as 16 and 81.
                    PatternNode nodeAB = NodeRegistry.Get<PatternNode>(DocId, node.CurveAId);
                    Point3d upPoint = nodeAB.GetCachedCurve().PointAt(node.CurveAParam);
                    double distA = (upPoint - smoothCrv.PointAtStart).SquareLength;
                    double distB = (upPoint - smoothCrv.PointAtEnd).SquareLength;
                    if (distA > distB)
                    {
                        Utility.Swap(ref nodeA, ref nodeB);
                    }

                    if (nodeA != null)
                    {
                        // A side is retargeted only when a curve was found for it; otherwise its
                        // id and parameter stay on the old curve.
                        PatternNode newA = NodeRegistry.Get<PatternNode>(DocId, nodeA.RhinoId);    

                        node.CurveAId = nodeA.RhinoId;
                        // The old parameter is carried from the old A curve onto the matched
                        // segment; B does the same below, using its own old curve.
                        node.CurveAParam = MathHelper.Reparametrize(node.CurveAParam, nodeAB, newA, false);
                    }

                    if (nodeB != null)
                    {
                        PatternNode nodeAB2 = NodeRegistry.Get<PatternNode>(DocId, node.CurveBId);
                        PatternNode newB = NodeRegistry.Get<PatternNode>(DocId, nodeB.RhinoId);

                        node.CurveBId = nodeB.RhinoId;
                        node.CurveBParam = MathHelper.Reparametrize(node.CurveBParam, nodeAB2, newB, false);
                    }
                }
            }

            // Only the add branch reaches this sort, because removal returns early.
            PatternUtility.SortBreadthFirst(GetDoc(), m_upNodes);
        }

        /// <summary>
        /// True when the smooth corner is among the descendant ids gathered breadth first by
        /// GetChildrenBreadthFirst.
        /// </summary>
        internal bool IsDownwardDependant(SmoothCornerNode node)
        {
            List<PatternNode> childrenBreadth = new List<PatternNode>();
            HashSet<Guid> childrenSet = new HashSet<Guid>();
            GetChildrenBreadthFirst(GetDoc(), ref childrenBreadth, ref childrenSet);
            return childrenSet.Contains(node.RhinoId);
        }

        /// <summary>
        /// Returns the first curve within 0.1 of pt, with its parameter. When nothing matches, t is
        /// 0 and the result is null, so callers check for null before using t.
        /// </summary>
        public PatternNode GetNodeForPoint(Point3d pt, out double t)
        {
            List<double> tout;
            List<PatternNode> nodes = GetNodesForPoint(pt, out tout, true);
            if (nodes.Count != 0)
            {
                t = tout[0];
                return nodes[0];
            }
            else
            {
                t = 0;
                return null;
            }
        }

        /// <summary>
        /// Collects every hint curve and up-node curve that passes within 0.1 of the point, hints
        /// first, with the parameters in a list parallel to the nodes. Hint curves are read from
        /// document objects, while up nodes use their cached curves. With returnFirstFound, the
        /// list holding only the first match is returned.
        /// </summary>
        public List<PatternNode> GetNodesForPoint(Point3d point, out List<double> parameters, bool returnFirstFound = false)
        {
            List<PatternNode> candidates = new List<PatternNode>();
            parameters = new List<double>();

            RhinoDoc doc = GetDoc();

            RefreshHints();
            foreach(ChainHint hint in m_hints)
            {
                RhinoObject curveObj = Utility.FindObject(doc, hint.RhinoId);
                if (curveObj != null)
                {
                    double t;
                    Curve curve = curveObj.Geometry as Curve;
                    if (curve.ClosestPoint(point, out t, 0.1))
                    {
                        // The node comes from the registry, while the parameter is measured on the
                        // document geometry.
                        candidates.Add(NodeRegistry.Get(DocId, hint.RhinoId));
                        parameters.Add(t);
                        if(returnFirstFound)
                        { 
                            return candidates;
                        }
                    }
                }
            }

            foreach (AncestorRef upNodeRef in m_upNodes)
            {
                PatternNode upNode = NodeRegistry.Get<PatternNode>(DocId, upNodeRef.Get());
                double t;
                if (upNode.GetCachedCurve().ClosestPoint(point, out t, 0.1))
                {
                    parameters.Add(t);
                    candidates.Add(upNode);
                    if (returnFirstFound)
                    {
                        return candidates;
                    }
                }
            }

            return candidates;
        }

        /// <summary>
        /// Resolves the base curve under a point. It first descends through nested chains by
        /// repeated GetNodeForPoint, then climbs ParentObjectId until the node is no longer a
        /// dependant. The final ClosestPoint overwrites t, so t is returned on the base curve, not
        /// on the segment found first. The result is null if the final node is not a BaseCurveNode.
        /// </summary>
        public BaseCurveNode GetBaseCurveNodeForPoint(Point3d pt, out double t)
        {
            PatternNode ret = GetNodeForPoint(pt, out t);

            // if is a chain curve look for the nodes of that chain
            while (ret != null && ret is ChainCurveNode)
            {
                ret = ((ChainCurveNode)ret).GetNodeForPoint(pt, out t);
            }

            // find the parent if it is a dependant
            while (ret != null && ret is DependantNode)
            {
                ret = NodeRegistry.Get(GetDoc(), ret.ParentObjectId);
            }


            // check if the base curve really has that point
            if (ret != null && !ret.GetCachedCurve().ClosestPoint(pt, out t))
            {
                return null;
            }

            return ret as BaseCurveNode;
        }

        /// <summary>
        /// Reports a cycle when any ancestor gathered from the candidate is also one of this node's
        /// direct dependants. Only this node's own Dependant list is compared, which is the
        /// single-level check described in PushHint.
        /// </summary>
        private bool HasImmediateCicrularDependacies(DependantNode node)
        {
            List<PatternNode> ancestors = node.GatherAncestors();
            HashSet<Guid> dependants = new HashSet<Guid>(Dependant);
            for (int i = 0; i < ancestors.Count; ++i)
            {
                if (dependants.Contains(ancestors[i].RhinoId))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Toggles one object in the chain. Modifier nodes go through the matching Push helper,
        /// after which size codes are moved to the back. Any other id is treated as a chain curve
        /// and toggled in the hint list, and then the links are invalidated and rebuilt.
        /// </summary>
        public void PushHint(Guid objId, double selectionParam = 0)
        {
            // Check to prevent circular dependacies.
            // With this first level is avoided a lot of troubles what about
            // a smooth added to a chain and how notches are managed
            // ASSUMPTION
            // i'm checking immediate dependencies so it is possible to create
            // a node upon as an ancestor a descendant of that node but not 2 levels deep
            // example: chain node B is created and becomes child of A
            // is possible to use child+child as modifier of B

            bool typeFound = false;
            // When the registry has no dependant node for the id, the cycle check is skipped and
            // the type casts below all yield null, so the id takes the curve path.
            DependantNode node = NodeRegistry.Get<DependantNode>(DocId, objId);
            if (node != null)
            {
                if (HasImmediateCicrularDependacies(node))
                {
                    Logger.Error("Cannot add the node as dependant as it would create a circular dependancy");
                    return;
                }
            }

            NotchNode notch = node as NotchNode;
            if (notch != null)
            {
                PushNotch(notch);
                typeFound = true;
            }

            SmoothCornerNode smooth = node as SmoothCornerNode;
            if (smooth != null)
            {
                PushSmoothNode(smooth);
                typeFound = true;
            }

            SizeCodeNode sizecode = node as SizeCodeNode;
            if(sizecode != null)
            {
                PushSizeCode(sizecode);
                typeFound = true;
            }

            // Push the size code to the back of the list so they are evaluated last (always both in variable and constant seach)
            if (typeFound)
            {
                // Walking from the end, each size code is appended and then removed from its old
                // index. Example: [S1, N, S2] stays [S1, N, S2] after i = 2, then becomes [N, S2,
                // S1] after i = 0. Other nodes keep their order, while the size codes land at the
                // back in reversed order.
                for(int i = m_upNodes.Count -1; i >= 0; --i)
                {
                    if(NodeRegistry.Get(DocId, m_upNodes[i].Get()) is SizeCodeNode)
                    {
                        m_upNodes.Add(m_upNodes[i]);
                        m_upNodes.RemoveAt(i);
                    }
                }
                // Done
                return;
            }

            // Check to not insert descendant
            if (FindDescendant(objId) != null)
            {
                // Reached only for ids that are not modifiers; a curve that already depends on
                // this chain is refused with a message and nothing changes.
                RhinoApp.WriteLine(I18n.Tr("Cannot add a dependant of this chain as its component"));
                return;
            }

            {
                double t = selectionParam;
                Guid curveId = objId;
                int symDiffIndex = -1;
                bool alreadyExists = false;

                // Check to add a param if both parameters define a single span or remove them if no params left
                for (int i = 0; i < m_hints.Count; ++i)
                {
                    // Only the first hint with the same id is examined. Example: hint A holds
                    // [0.3]; picking A at 0.35 removes 0.3, the list empties and the hint is
                    // dropped. Picking A at 0.8 in another span appends instead, giving [0.3,
                    // 0.8].
                    ChainHint candidateHint = m_hints[i];
                    if (candidateHint.RhinoId == curveId)
                    {
                        int tIndex = -1;
                        alreadyExists = true;
                        if (!CheckSameSpan(t, i, out tIndex))
                        {
                            candidateHint.RefParam.Add(t);
                            break;
                        }
                        else
                        {
                            candidateHint.RefParam.RemoveAt(tIndex);
                            if (candidateHint.RefParam.Count != 0)
                            { 
                                break;
                            }

                            symDiffIndex = i;
                            break;
                        }
                    }
                }

                // Remove the hint. It will be removed by the Core when executing BuildLinks
                if(symDiffIndex != -1)
                {
                    m_hints.RemoveAt(symDiffIndex);
                }
                else if(!alreadyExists)
                {
                    // Add the hint as a new entry
                    m_hints.Add(new ChainHint(curveId, t));
                }
            }

            // Links are invalidated before rebuilding so that BuildLinks starts from the edited
            // hints.
            m_core.InvalidateLinks(this);
            m_core.BuildLinks(GetDoc(), m_hints, this);
        }


        /// <summary>
        /// Sequential-selection variant. The picked curve must intersect the previous segment, its
        /// reference parameter is placed just past that intersection, and other hints get extra
        /// parameters where the picked curve cuts their spans. The returned list holds each (curve
        /// id, parameter) added, with the picked curve last, and crvToAdd receives the picked
        /// curve's piece beyond its nearest crossing. This method invalidates the links but does
        /// not call BuildLinks.
        /// </summary>
        public List<Tuple<Guid, double>> PushHintLegacyMode(RhinoObject hintObj, double t, RhinoObject previousSegObj, List<double> prevHintAdditionalParams, out Curve crvToAdd)
        {
            // Check if it is an upNode usage
            PatternNode selectedNode = NodeRegistry.Get(DocId, hintObj.Id);
            // Modifiers are handed to PushHint, and the method returns null with no curve.
            if(selectedNode != null)
            {
                if(selectedNode is NotchNode || selectedNode is SmoothCornerNode || selectedNode is SizeCodeNode)
                {
                    PushHint(hintObj.Id, t);
                    crvToAdd = null;
                    return null;
                }
            }

            m_core.InvalidateLinks(this);

            Curve currentCurve = hintObj.Geometry as Curve;
            Curve previousCurve = previousSegObj.Geometry as Curve;

            // The intersection nearest the pick parameter is taken; ParameterA lies on the picked
            // curve and ParameterB on the previous one.
            IntersectionEvent iEvent = FastIntersection.GetClosestIntersection(currentCurve, previousCurve, t);
            if (iEvent == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Please select only consecutive segments"));
                crvToAdd = null;
                return null;
            }

            // The direction follows the side of the intersection that was picked, and t is moved
            // 0.05 past the intersection on that side. Example: an intersection at 2.0 and a pick
            // at 3.5 give forward and t = 2.05; a pick at 1.0 gives backward and t = 1.95.
            bool goingForward = t >= iEvent.ParameterA;
            t = goingForward ? iEvent.ParameterA + 0.05 : iEvent.ParameterA - 0.05;

            List<Tuple<Guid, double>> result = new List<Tuple<Guid, double>>();

            // Pending parameters from the previous pick are kept only when they lie on the walked
            // side of the intersection, tested as GoingForward == (param < ParameterB). With
            // ParameterB = 5 and a forward previous hint, 4.2 is added and 6.1 is dropped.
            int previousIdx = m_hints.FindIndex(x => x.RhinoId == previousSegObj.Id);
            if (previousIdx != -1)
            {
                foreach (var alterParam in prevHintAdditionalParams)
                {
                    if (!(m_hints[previousIdx].GoingForward ^ alterParam < iEvent.ParameterB))
                    {
                        m_hints[previousIdx].RefParam.Add(alterParam);
                        result.Add(new Tuple<Guid, double>(previousSegObj.Id, alterParam));
                    }
                }
            }
            // The caller's list is emptied here and refilled below with pending parameters for
            // this curve.
            prevHintAdditionalParams.Clear();

            // If the picked curve is already in the chain, it is cut at the intersection so that
            // only the side being walked is tested for crossings; a failed trim aborts with null.
            int index = m_hints.FindIndex(x => x.RhinoId == hintObj.Id);
            if (index != -1)
            {
                if (goingForward)
                {
                    currentCurve = currentCurve.Trim(iEvent.ParameterA, currentCurve.Domain.Max);
                }
                else
                {
                    currentCurve = currentCurve.Trim(currentCurve.Domain.Min, iEvent.ParameterA);
                }
                if (currentCurve == null)
                {
                    Logger.Error("Trim failed pushing new line");
                    crvToAdd = null;
                    return null;
                }
            }

            // in single span chains if the curve has a backwards direction fix it
            if (m_hints.Count == 1 && previousIdx == 0)
            {
                // When the only hint is the previous one, its direction is set from where the new
                // intersection lies relative to its first parameter: a reference of 1.0 and a
                // ParameterB of 4.0 give forward.
                m_hints[0].GoingForward = iEvent.ParameterB >= m_hints[0].RefParam[0];
            }

            // Interval on the picked curve from its nearest crossing beyond the entry to the curve
            // end in the walking direction; it becomes crvToAdd.
            Interval backProp = Interval.Unset;

            for (int i = 0; i < m_hints.Count; ++i)
            {
                if (i != index)
                {
                    // Hint i's curve is split at its crossings with every other chain curve, so
                    // each piece is one candidate span.
                    Queue<Curve> existingSplits = GetSplits(i, false);

                    foreach (Curve existingSplit in existingSplits)
                    {
                        CurveIntersections csx;
                        if (FastIntersection.CurveCurve(currentCurve, existingSplit, out csx))
                        {
                            // Make a list of intersection events to push new parameter depending on the direction
                            SortedList<double, IntersectionEvent> tventries = new SortedList<double, IntersectionEvent>();

                            foreach (var ev in csx)
                            {
                                // do not insert an intersection already on the list or already having a param on the spline at that point
                                double tb = ev.ParameterB;
                                double ta = ev.ParameterA;
                                // Crossings within 0.01 of the entry intersection are ignored for
                                // both pending parameters and span choices.
                                if (!RhinoMath.EpsilonEquals(ta, iEvent.ParameterA, 0.01))
                                {
                                    // intersection has to be after the intersection point if going forward:

                                    // curve 1   |           A->---
                                    //           |                  \
                                    // curve 2   B   ---->          |
                                    // Accept      ^ here          |
                                    //                             |
                                    // curve 3    ---C ->---------
                                    //           ^ do not accept
                                    //           |
                                    if (goingForward)
                                    {
                                        // Going forward, a crossing past t adds a pending
                                        // parameter 0.1 beyond it and moves backProp's start down
                                        // to the nearest such crossing.
                                        if (ta > t)
                                        {
                                            prevHintAdditionalParams.Add(ta + 0.1);
                                            if (backProp == Interval.Unset || backProp.Min > ta)
                                            {
                                                double small = currentCurve.Domain.Max;
                                                backProp = new Interval(ta, small);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // intersection has to be before the intersection point if not going forward:

                                        // curve 1   |       ---A->
                                        //           |      /
                                        // curve 2   B   ---->
                                        // Accept      ^ here
                                        //             |   
                                        // curve 3    ---C ->
                                        //           ^ do not accept
                                        //           |
                                        if (ta < t)
                                        {
                                            // Going backward, the rule is mirrored: a crossing
                                            // before t adds a pending parameter 0.1 before it and
                                            // moves backProp's end up to the nearest such
                                            // crossing.
                                            prevHintAdditionalParams.Add(ta - 0.1);
                                            if (backProp == Interval.Unset || backProp.Max < ta)
                                            {
                                                double big = currentCurve.Domain.Min;
                                                backProp = new Interval(big, ta);
                                            }
                                        }
                                    }

                                    // do not intersect with existing point on the line

                                    // curve 1   |          
                                    //           |    
                                    // curve 2   B ----->o
                                    // Refuse      ^ refuse here
                                    //             | 
                                    if (!RhinoMath.EpsilonEquals(tb, existingSplit.Domain.Min, 0.01))
                                    {
                                        if (!RhinoMath.EpsilonEquals(tb, existingSplit.Domain.Max, 0.01))
                                        {
                                            // Entries are keyed by the parameter on the existing
                                            // piece, so a duplicate crossing at the same value is
                                            // stored once and the keys come out sorted.
                                            if (!tventries.ContainsKey(tb))
                                            {
                                                tventries.Add(tb, ev);
                                            }
                                        }
                                    }
                                }
                            }

                            // The loop runs Count + 1 times with the key index clamped, so the
                            // last pass re-tests the last crossing while choosing the gap after
                            // it. Example for hint 0 with crossings at 2 and 5 on a piece [0, 8]:
                            // midpoints 1, 3.5 and 6.5 are added when their tests pass.
                            if (tventries.Count != 0)
                            {
                                for (int tventry = 0; tventry < tventries.Count + 1; ++tventry)
                                {
                                    double newTSplit = tventries.Keys[Math.Min(tventry, tventries.Count - 1)];

                                    int tindex = -1;
                                    // A crossing inside a span that hint i already selects gets an
                                    // extra parameter for that hint, chosen below.
                                    bool spanAlreadyDefined = CheckSameSpan(newTSplit, i, out tindex);

                                    // For the previous hint the test is GoingForward XOR
                                    // (newTSplit > ParameterB). A forward previous hint skips
                                    // crossings beyond the entry point and handles those before
                                    // it, and a backward one does the opposite; other hints always
                                    // pass.
                                    if (spanAlreadyDefined)
                                    {
                                        // switch to a new span, need to make a different param choice, use the current span
                                        if (i != previousIdx || (m_hints[previousIdx].GoingForward ^ newTSplit > iEvent.ParameterB))
                                        {
                                            if (i == 0)
                                            {
                                                // boundary has to use a global lookup to determine the mid span
                                                double tmid = double.MinValue;
                                                if (tventry == 0)
                                                {
                                                    tmid = (existingSplit.Domain.Min + tventries.Keys[tventry]) * 0.5;
                                                }
                                                else if (tventry == tventries.Count)
                                                {
                                                    tmid = (existingSplit.Domain.Max + tventries.Keys[tventry - 1]) * 0.5;
                                                }
                                                else
                                                {
                                                    tmid = (tventries.Keys[tventry - 1] + tventries.Keys[tventry]) * 0.5;
                                                }
                                                m_hints[i].RefParam.Add(tmid);
                                                result.Add(new Tuple<Guid, double>(m_hints[i].RhinoId, tmid));
                                            }
                                            else
                                            {
                                                // Other hints take the midpoint between the crossing
                                                // and a piece end, picked by travel direction and by
                                                // which side of the existing parameter the crossing
                                                // lies. Example: forward, existing 3, crossing 5 and
                                                // piece [1, 9] give (5 + 9) / 2 = 7; a crossing at 2
                                                // would give (2 + 1) / 2 = 1.5.
                                                double existingT = m_hints[i].RefParam[tindex];

                                                // choose parameter corresponding to the closest curve end
                                                double param = 0;
                                                if (m_hints[i].GoingForward)
                                                {
                                                    if (newTSplit > existingT)
                                                    {
                                                        param = (newTSplit + existingSplit.Domain.Max) * 0.5;
                                                    }
                                                    else
                                                    {
                                                        param = (newTSplit + existingSplit.Domain.Min) * 0.5;
                                                    }
                                                }
                                                else
                                                {
                                                    if (newTSplit < existingT)
                                                    {
                                                        param = (newTSplit + existingSplit.Domain.Min) * 0.5;
                                                    }
                                                    else
                                                    {
                                                        param = (newTSplit + existingSplit.Domain.Max) * 0.5;
                                                    }
                                                }
                                                m_hints[i].RefParam.Add(param);
                                                result.Add(new Tuple<Guid, double>(m_hints[i].RhinoId, param));
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // add a new line at the end of the list
            if (index != -1)
            {
                // An existing hint for the picked curve gets the new parameter appended, and its
                // direction is overwritten by this pick.
                m_hints[index].RefParam.Add(t);
                m_hints[index].GoingForward = goingForward;
            }
            else
            {
                index = m_hints.Count;
                m_hints.Add(new ChainHint(hintObj.Id, t, goingForward));
            }

            // The picked curve's entry is listed last in the result. crvToAdd below is null when
            // no crossing beyond the entry was found.
            result.Add(new Tuple<Guid, double>(hintObj.Id, t));

            // keep only the needed trimming part of the curve as a new line
            crvToAdd = backProp != Interval.Unset ? currentCurve.Trim(backProp) : null;

            return result;
        }

        // check if two parameters defines a single span (that is useful if they are in between two intersect)
        private bool CheckSameSpan(double t, int hintIndex, out int tIndex, bool withUpNodesIsects = false)
        {
            // for parameters already on give a positive result
            for (int tIdx = 0; tIdx < m_hints[hintIndex].RefParam.Count; ++tIdx)
            {
                if (RhinoMath.EpsilonEquals(m_hints[hintIndex].RefParam[tIdx], t, 0.1))
                {
                    tIndex = tIdx;
                    return true;
                }
            }

            // Returns true earlier when t is within 0.1 of a stored parameter; otherwise it looks
            // for a stored parameter in the same split piece as t. Open curves use domain
            // inclusion, where endpoints count as inside; closed curves test whether both points
            // lie within 0.1 of the piece. Example: pieces [0,3], [3,7] and [7,10] with stored
            // [1.5]: t = 2 returns index 0, while t = 5 returns false and -1.
            Queue<Curve> splits = GetSplits(hintIndex, withUpNodesIsects);

            List<double> refParams = m_hints[hintIndex].RefParam;

            // The closed-curve test takes points from the registry's cached curve, while the
            // pieces come from GetSplits.
            Curve curve = NodeRegistry.Get(DocId, m_hints[hintIndex].RhinoId).GetCachedCurve();
            bool isClosed = curve.IsClosed;
            Point3d pt = curve.PointAt(t);
            double p = -1;

            // Check if the splits cover both the parameters
            foreach (Curve crvSplit in splits)
            {
                // Null pieces are logged and skipped instead of ending the search.
                if (crvSplit == null)
                {
                    Logger.Error("Null curve in splitted hint");
                    continue;
                }

                // For closed curves the first stored parameter within 0.1 of the same piece as t
                // is reported.
                if (isClosed)
                {
                    for (int i = 0; i < refParams.Count; i++)
                    {
                        Point3d ptOld = curve.PointAt(refParams[i]);
                        if (crvSplit.ClosestPoint(pt, out p, 0.1) && crvSplit.ClosestPoint(ptOld, out p, 0.1))
                        {
                            tIndex = i;
                            return true;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < refParams.Count; ++i)
                    {
                        if (crvSplit.Domain.IncludesParameter(refParams[i]))
                        {
                            if (crvSplit.Domain.IncludesParameter(t))
                            {
                                tIndex = i;
                                return true;
                            }
                        }
                    }
                }
            }

            tIndex = -1;
            return false;
        }

        /// <summary>
        /// Finds the first split piece that contains t together with at least one stored parameter,
        /// counts the stored parameters in that piece, and returns the piece's domain midpoint.
        /// Example: a piece [3, 7] with stored [4, 5] and t = 4 gives multipleParam 2 and tHalf 5.
        /// Only domain inclusion is used; there is no closed-curve branch.
        /// </summary>
        private bool SpanStatus(double t, int hintIndex, out double tHalf, out int multipleParam, bool withUpNodesIsects = false)
        {
            multipleParam = 0;
            tHalf = -1;

            Queue<Curve> splits = GetSplits(hintIndex, withUpNodesIsects);

            List<double> refParams = m_hints[hintIndex].RefParam;

            // Check if the splits cover both the parameters
            foreach (Curve crvSplit in splits)
            {
                if (crvSplit != null)
                {
                    for (int i = 0; i < refParams.Count; ++i)
                    {
                        if (crvSplit.Domain.IncludesParameter(refParams[i]))
                        {
                            if (crvSplit.Domain.IncludesParameter(t))
                            {
                                // Span already defined by two parameters, return
                                multipleParam++;
                                tHalf = crvSplit.Domain.Mid;
                            }
                        }
                    }

                    // The scan stops at the first piece holding any match, so later pieces are not
                    // counted.
                    if (multipleParam > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Helper method used to return a trimmed and split queue if the curve belongs to a chain
        private Queue<Curve> GetSplits(int hintIndex, bool withUpNodesIsects)
        {
            // Cuts the hint's curve at every crossing with the other hint curves, plus up-node
            // curves when requested. Example: a curve with domain [0, 10], crossed at 3 by one
            // curve and at 7 by another, ends as [0, 3], [3, 7], [7, 10]. An out-of-range index or
            // a hint with no registered node yields an empty queue.
            if (hintIndex >= m_hints.Count)
            {
                return new Queue<Curve>();
            }

            RhinoDoc doc = GetDoc();

            // Get all the chain curves
            List<Curve> chainCurves = new List<Curve>();
            for (int i = 0; i < m_hints.Count; ++i)
            {
                PatternNode n = NodeRegistry.Get(doc, m_hints[i].RhinoId);
                if (n == null)
                {
                    // A null placeholder keeps chainCurves indices aligned with m_hints, so
                    // hintIndex still selects the right curve.
                    chainCurves.Add(null);
                }
                else
                {
                    chainCurves.Add(n.GetCachedCurve());
                }
            }

            if(withUpNodesIsects)
            {
                // Up-node curves are appended after the hint curves, so they act only as cutters,
                // never as the curve being split.
                for (int i = 0; i < m_upNodes.Count; ++i)
                {
                    PatternNode n = NodeRegistry.Get(doc, m_upNodes[i].Get());
                    if (n.IsValid)
                    {
                        chainCurves.Add(n.GetCachedCurve());
                    }
                }
            }

            double tol = doc.ModelAbsoluteTolerance;

            // Get *only* the current curve to split from start
            Curve currentCrv = chainCurves[hintIndex];
            if (currentCrv == null)
            {
                return new Queue<Curve>();
            }

            Queue<Curve> queue = new Queue<Curve>();
            queue.Enqueue(chainCurves[hintIndex]);

            // For any chain curve that intersect with this, split the master one and remove the
            // intersected one from the current curve
            for (int i = 0; i < chainCurves.Count; ++i)
            {
                if (i != hintIndex)
                {
                    // Each cutter is first checked with a planar collision test in world XY
                    // against the whole curve, and cutters that do not collide are skipped.
                    Curve currentIsectCrv = chainCurves[i];
                    if(currentIsectCrv == null)
                    {
                        continue;
                    }

                    if (!Curve.PlanarCurveCollision(currentCrv, currentIsectCrv, Plane.WorldXY, tol))
                    {
                        continue;
                    }

                    // The count is captured before the pass, so pieces produced by this cutter are
                    // not cut by it again in the same pass.
                    for (int split = queue.Count, splitAcc = 0; splitAcc < split; splitAcc++)
                    {
                        var dequeued = queue.Dequeue();

                        CurveIntersections csx;
                        if (!FastIntersection.CurveCurve(dequeued, currentIsectCrv, tol, tol, out csx))
                        {
                            // Pieces that do not cross the cutter are put back unchanged.
                            queue.Enqueue(dequeued);
                            continue;
                        }

                        List<double> intersectParams = new List<double>();
                        for (int j = 0; j < csx.Count; ++j)
                        {
                            intersectParams.Add(csx[j].ParameterA);
                        }

                        // If splitting yields nothing, the piece is put back whole.
                        List<Curve> splitted = GeometryUtility.Split(dequeued, intersectParams);
                        if (splitted.Count == 0)
                        {
                            queue.Enqueue(dequeued);
                            continue;
                        }

                        foreach (Curve crv in splitted)
                        {
                            queue.Enqueue(crv);
                        }
                    }
                }
            }

            return queue;
        }

        /// <summary>
        /// Collects the chain's corner points. These are the ends of each segment span from
        /// GetSequentialSplits that lie within 0.001 of the chain curve, plus the intersections of
        /// each span with the modifiers attached to that segment. Points go into a HashSet, so only
        /// exactly equal points merge.
        /// </summary>
        public HashSet<Point3d> GetAllIntersections()
        {
            HashSet<Point3d> points = new HashSet<Point3d>();
            List<ChainSplit> splits = GetSequentialSplits();
            foreach (var split in splits)
            {
                // Spans whose node or curve is missing, or whose trim fails, are logged and
                // skipped.
                Curve splittedCrv = NodeRegistry.Get(GetDoc(), split.Id)?.GetCachedCurve()?.Trim(split.PrevIsectParam, split.NextIsectParam);
                if (splittedCrv == null)
                {
                    Logger.Error("Invalid split found");
                    continue;
                }

                double tempParam;
                if (GetCachedCurve().ClosestPoint(splittedCrv.PointAtStart, out tempParam, 0.001))
                {
                    points.Add(splittedCrv.PointAtStart);
                }

                // The end point is skipped when it coincides with the start within 0.001.
                if(!splittedCrv.PointAtStart.EpsilonEquals( splittedCrv.PointAtEnd, 0.001) && GetCachedCurve().ClosestPoint(splittedCrv.PointAtEnd, out tempParam, 0.001))
                {
                    points.Add(splittedCrv.PointAtEnd);
                }

                // The lambda adds into points directly, using a 0.01 tolerance, and returns that
                // same set.
                Func<Curve, PatternNode, HashSet<Point3d>> addIsects = (curve, upNode) =>
                            {
                                var tableIsect = Intersection.CurveCurve(curve, upNode.GetCachedCurve(), 0.01, 0.01);
                                if (tableIsect != null)
                                {
                                    foreach (var isectEvent in tableIsect)
                                    {
                                        points.Add(curve.PointAt(isectEvent.ParameterA));
                                    }
                                }

                                return points;
                            };

                foreach (AncestorRef upNodeRef in m_upNodes)
                {
                    // Notches and size codes count when their parent is this segment; an
                    // intersection-kind notch also counts when this segment is its intersecting
                    // object. Smooth corners count when either of their two curves is this
                    // segment.
                    PatternNode n = NodeRegistry.Get(GetDoc(), upNodeRef.Get());
                    NotchNode notch = n as NotchNode;
                    SizeCodeNode sizecode = n as SizeCodeNode;
                    SmoothCornerNode smooth = n as SmoothCornerNode;

                    if (notch != null || sizecode != null)
                    {
                        if (n.ParentObjectId == split.Id)
                        {
                            points.UnionWith(addIsects(splittedCrv, n));
                        }
                        if (notch != null && notch.Kind == NotchNode.Sort.Intersection && notch.IntersectingObject == split.Id)
                        { 
                            points.UnionWith(addIsects(splittedCrv, n));
                        }
                    }
                    // Add also nodes in the curve
                    else if (smooth != null)
                    {
                        if (smooth.CurveAId == split.Id)
                        {
                            points.UnionWith(addIsects(splittedCrv, smooth));
                        }
                        if (smooth.CurveBId == split.Id)
                        {
                            points.UnionWith(addIsects(splittedCrv, smooth));
                        }
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Builds the plain chain without modifiers. When pickPoints is given, it receives the
        /// point at every stored reference parameter. The links are then rebuilt from the hints and
        /// the core creates the curve for targetSize.
        /// </summary>
        public virtual Curve CreateGeometryNoUpnodes(RhinoDoc doc, List<Point3d> pickPoints = null, string targetSize = "", bool close = false)
        {
            if (pickPoints != null)
            {
                for (int i = 0; i < m_hints.Count; ++i)
                {
                    PatternNode node = NodeRegistry.Get(DocId, m_hints[i].RhinoId);
                    Curve crv = node.GetCachedCurve();

                    for (int j = 0; j < m_hints[i].RefParam.Count; ++j)
                    {
                        pickPoints.Add(crv.PointAt(m_hints[i].RefParam[j]));
                    }
                }
            }

            m_core.BuildLinks(doc, m_hints, this);

            // clean the cache if you are operating on the default size
            if (string.IsNullOrEmpty(targetSize))
            {
                this.ClearExtendedCurvesCache();
            }

            return m_core.CreateGeometry(doc, targetSize, this);
        }

        /// <summary>
        /// Builds the plain chain and then applies each up node in list order. A notch that crosses
        /// fewer than twice is lengthened first. With exactly two crossings the shorter part of the
        /// chain is replaced by the modifier piece between them; with one crossing on an open chain
        /// CheckIsectAndTrimJoin is tried; otherwise a warning is logged. Unknown or missing up
        /// nodes are dropped from the list afterwards.
        /// </summary>
        public virtual Curve CreateGeometry(List<Point3d> pickPoints = null, string targetSize = "", bool close = true, Include upNodesToInclude = Include.All)
        {
            Curve chainCrv = CreateGeometryNoUpnodes(GetDoc(), pickPoints, targetSize, close);

            if (chainCrv == null)
            {
                return null;
            }

            if (m_upNodes.Count == 0)
            {
                // With no up nodes the plain chain is returned and the list is not touched.
                return chainCrv;
            }

            // Set the origin
            var origDeviationPoint = chainCrv.PointAtStart;

            // Go in here only if there are upnodes attached
            // invalid up nodes are collected and unlinked after the loop
            List<AncestorRef> removeUpNodes = new List<AncestorRef>();
            // The start point captured above is used to restore the seam of closed results.
            // Removal of invalid entries is deferred because the list cannot be changed while
            // foreach enumerates it.
            foreach (AncestorRef upNode in m_upNodes)
            {
                PatternNode node = NodeRegistry.Get(DocId, upNode.Get());

                NotchNode notch = node as NotchNode;
                SmoothCornerNode smooth = node as SmoothCornerNode;
                SizeCodeNode sizecode = node as SizeCodeNode;

                if (node == null || (notch == null && sizecode == null && smooth == null))
                {
                    removeUpNodes.Add(upNode);
                    continue;
                }

                // Filter if necessary
                if (((upNodesToInclude & Include.Notch) == 0 && notch != null)
                    || ((upNodesToInclude & Include.SizeCode) == 0 && sizecode != null)
                    || ((upNodesToInclude & Include.Smooth) == 0 && smooth != null))
                {
                    // Kinds filtered out by upNodesToInclude are skipped but stay in the list.
                    continue;
                }

                // Invalid modifiers, and those with no curve for targetSize, are skipped but kept
                // in the list.
                if (!node.IsValid)
                {
                    continue;
                }

                Curve upNodeCrv = node.GetPureCachedCurve(targetSize);
                if(upNodeCrv == null)
                {
                    continue;
                }

                // Special case: upNodeCrv to trim chain
                Curve trimmingCurve = null;
                // When both parents of an intersection notch belong to this chain, the notch is
                // rebuilt against the chain's extended curves instead of using its cached curve.
                if (notch != null && notch.Kind== NotchNode.Sort.Intersection && this.ContainsBothParents(notch.ParentObjectId, notch.IntersectingObject, targetSize))
                {
                    trimmingCurve = notch.CreateIntersectionBasedGeometry(
                        this.GetExtendedCurve(notch.ParentObjectId, targetSize),
                        this.GetExtendedCurve(notch.IntersectingObject, targetSize),
                        notch.IntersectionHint, notch.Flip, targetSize);
                }

                // Special case: upNodeCrv built from chain (revolved forms)
                if(smooth != null && this.ContainsBothParents(smooth.CurveAId, smooth.CurveBId, targetSize))
                {
                    // A smooth corner whose two curves both belong to the chain is rebuilt from
                    // their extended curves, and that result replaces the cached curve.
                    SmoothCornerNode.GeometryData crvGeom = new SmoothCornerNode.GeometryData(smooth);
                    trimmingCurve = SmoothCornerNode.CreateTwoCurvesGeometry(this.GetExtendedCurve(smooth.CurveAId, targetSize), this.GetExtendedCurve(smooth.CurveBId, targetSize), crvGeom);
                }

                // In these cases the upNode will trim the Chain curve
                if (trimmingCurve != null)
                {
                    upNodeCrv = trimmingCurve;
                }

                // Keep a copy of the curve before it gets extended or trimmed
                Curve trimSplitCurveOriginal = upNodeCrv.DuplicateCurve();

                if (pickPoints != null)
                {
                    // The modifier's domain midpoint is reported as its pick point.
                    pickPoints.Add(upNodeCrv.PointAt(upNodeCrv.Domain.Mid));
                }

                // Trim and find the intersects
                CurveIntersections csx = null;

                // Extend notches to prevent faulty intersect
                if (notch != null)
                {
                    // A notch needs two crossings; with fewer, it is lengthened and the
                    // intersection is recomputed below.
                    if(!FastIntersection.CurveCurve(chainCrv, upNodeCrv, out csx) || csx.Count < 2)
                    {
                        // Check if the curves are tangent
                        if (csx != null && csx.Count == 1)
                        {
                            // With one touch, the end farther from it is extended by 0.75 of the
                            // notch height. Example: a domain [0, 1] and a touch at 0.1 give
                            // distances 0.1 and 0.9, so the end is extended.
                            double t0 = Math.Abs(csx[0].ParameterB - upNodeCrv.Domain.T0);
                            double t1 = Math.Abs(csx[0].ParameterB - upNodeCrv.Domain.T1);
                            // Extend on the other
                            if(t0 < t1)
                            { 
                                upNodeCrv = MathHelper.ExtendByLine(upNodeCrv, CurveEnd.End, notch.Height * 0.75);
                            }
                            else
                            {
                                upNodeCrv = MathHelper.ExtendByLine(upNodeCrv, CurveEnd.Start, notch.Height * 0.75);
                            }
                        }
                        else
                        {
                            // With no crossings, both ends grow by 0.2 of the notch height.
                            upNodeCrv = MathHelper.ExtendByLine(upNodeCrv, CurveEnd.Both, notch.Height * 0.2);
                        }

                        // Clearing csx forces a fresh intersection against the lengthened curve.
                        csx = null;
                    }
                }

                // A notch that already crossed at least twice reuses its csx; other modifiers are
                // intersected here.
                if (csx != null || FastIntersection.CurveCurve(chainCrv, upNodeCrv, out csx))
                {
                    // Keep only the first and last intersections for size codes
                    List<IntersectionEvent> csxPoints = new List<IntersectionEvent>(csx);
                    if (sizecode != null && csxPoints.Count > 2)
                    {
                        // Example: five events e0 to e4 lose indices 1 to 3, leaving e0 and e4.
                        csxPoints.RemoveRange(1, csxPoints.Count - 2);
                    }

                    // Check if curve has exactly two intersections - if so, join curves for more precise solution. If not, trim.
                    if (csxPoints.Count == 2)
                    {
                        // The two chain parameters are ordered so that min and max bound the inner
                        // span.
                        double min, max;
                        if (csxPoints[0].ParameterA > csxPoints[1].ParameterA)
                        {
                            min = csxPoints[1].ParameterA;
                            max = csxPoints[0].ParameterA;
                        }
                        else
                        {
                            min = csxPoints[0].ParameterA;
                            max = csxPoints[1].ParameterA;
                        }

                        // compute the length of the inner curve: if it's bigger we need to keep the outside
                        double chainLen = chainCrv.GetLength(new Interval(chainCrv.Domain.Min, min));
                        chainLen += chainCrv.GetLength(new Interval(max, chainCrv.Domain.Max));
                        bool keepInner = chainCrv.GetLength(new Interval(min, max)) > chainLen;

                        double upMin, upMax;
                        if (csxPoints[0].ParameterB > csxPoints[1].ParameterB)
                        {
                            upMin = csxPoints[1].ParameterB;
                            upMax = csxPoints[0].ParameterB;
                        }
                        else
                        {
                            upMin = csxPoints[0].ParameterB;
                            upMax = csxPoints[1].ParameterB;
                        }

                        // The modifier is trimmed to the stretch between its two crossings unless
                        // they already sit exactly at its domain ends.
                        if (upMin != upNodeCrv.Domain.Min || upMax != upNodeCrv.Domain.Max)
                        {
                            upNodeCrv = upNodeCrv.Trim(upMin, upMax);
                        }

                        Curve[] joint;
                        if (keepInner)
                        {
                            Curve temp = chainCrv.Trim(min, max);
                            joint = GeometryUtility.JoinCurves(new List<Curve> { temp, upNodeCrv });
                        }
                        else
                        {
                            Curve temp1 = chainCrv.Trim(chainCrv.Domain.Min, min);
                            Curve temp2 = chainCrv.Trim(max, chainCrv.Domain.Max);
                            joint = GeometryUtility.JoinCurves(new List<Curve> { temp1, upNodeCrv, temp2 });
                        }

                        // set the chainCrv cutted and glued
                        if (joint.Length == 1)
                        {
                            // Only a single joined curve replaces chainCrv; otherwise the chain
                            // keeps its previous value and this modifier has no effect.
                            chainCrv = GeometryUtility.RepairCurve(joint[0]);
                            // Resize only if it is closed
                            if (chainCrv.IsClosed)
                            {
                                // Set end of curve by parameters if close
                                double param;
                                // The seam of a closed result is moved to the point nearest the
                                // plain chain's start.
                                chainCrv.ClosestPoint(origDeviationPoint, out param);
                                chainCrv = GeometryUtility.SafeChangeClosedCurveSeam(chainCrv, param);
                            }
                        }
                    }
                    else
                    {
                        // Get the current outcome curve
                        bool trimmedJoin = false;
                        // A single crossing is handled only on open chains, using the unextended
                        // copy of the modifier curve.
                        if (csxPoints.Count == 1 && !chainCrv.IsClosed)
                        {
                            trimmedJoin = CheckIsectAndTrimJoin(chainCrv, trimSplitCurveOriginal, csxPoints[0], out Curve output);
                            if (trimmedJoin && output != null)
                            {
                                chainCrv = output;
                            }
                        }

                        // Manage fall back
                        if (!trimmedJoin)
                        {
                            // Warnings name the modifier kind, and the chain is left as it was.
                            if (smooth != null) 
                            {
                                Logger.Warning("Impossible to add one or more smoothes to the chain");
                            }
                            if (notch != null)
                            { 
                                Logger.Warning("Impossible to add one or more notches to the chain");
                            }

                            if (sizecode != null)
                            {
                                Logger.Warning("Impossible to add one or more size codes to the chain");
                            }
                        }
                    }
                } // Do nothing if there are no intersections found
            }

            // Remove the nodes returned no valid
            foreach (AncestorRef upNodeRef in removeUpNodes)
            {
                m_upNodes.Remove(upNodeRef);
            }

            return chainCrv;
        }

        // This functions is needed to manage curves the represents arcs and are not visible from eyes but produces wrong intersection results and parameter assignment
        protected static bool CheckIsectAndTrimJoin(Curve chainCrv, Curve upnodeCrv, IntersectionEvent isect, out Curve output)
        {
            // The intersection counts as being at an end when it lies within 5% of the domain
            // length from it; the part beyond is cut off and the rest is joined with the modifier.
            // Example: a domain [0, 10] gives 0.5, so an intersection at 0.3 keeps [0.3, 10]. If
            // both ends qualify, the end case runs last and wins. True is returned whenever an end
            // matched, even if joining fails; output then holds the trimmed chain alone.
            var smallFactor = chainCrv.Domain.Length * 0.05;
            output = null;

            bool startTangency = RhinoMath.EpsilonEquals(isect.ParameterA, chainCrv.Domain.T0, smallFactor);
            bool endTangency = RhinoMath.EpsilonEquals(isect.ParameterA, chainCrv.Domain.T1, smallFactor);
            if (!startTangency && !endTangency)
            {
                return false;
            }
            if (startTangency)
            {
                output = chainCrv.Trim(isect.ParameterA, chainCrv.Domain.T1);
            }

            if (endTangency)
            {
                output = chainCrv.Trim(chainCrv.Domain.T0, isect.ParameterA);
            }
            
            var joined = Curve.JoinCurves(new Curve[] { output, upnodeCrv });
            if (joined != null && joined.Length > 0)
            {
                output = joined[0];
                return true;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Rebuilds the chain for a size and pushes it into the document. With no hints, they are
        /// recovered from the core's links, and false is returned if the core or the result is
        /// empty; otherwise the links are rebuilt from the hints. A new node adds its curve with a
        /// generated name and colour, an existing node replaces its curve, and children are
        /// evaluated only after a curve was produced.
        /// </summary>
        public override bool EvaluateNode(string size = "")
        {
            RhinoDoc doc = GetDoc();

            if (m_hints.Count == 0)
            {
                // could be a valid empty chain
                if (m_core.Links.Count == 0)
                {
                    return false;
                }
                m_hints = m_core.ExtractHints(doc);
                if (m_hints.Count == 0)
                {
                    return false;
                }
            }
            else
            { 
                m_core.BuildLinks(doc, m_hints, this);
            }
            Curve crv = CreateGeometry(null, size);
            if (crv != null)
            {
                if (RhinoId == Guid.Empty)
                {
                    ObjectAttributes oa = doc.CreateDefaultAttributes();
                    oa.Name = GenerateName();
                    oa.ColorSource = ObjectColorSource.ColorFromObject;
                    oa.ObjectColor = GetDefaultNodeColor();

                    RhinoId = AddCurve(doc, crv, oa, size);

                    // These are not anymore up nodes and need to be updated
                    foreach (var link in m_core.Links)
                    {
                        RhinoObject obj = Utility.FindObject(doc, link.ThisNode);
                        if (obj == null)
                        {
                            Logger.Warning("Cannot retrieve ancestor object with ID: " + link.ThisNode.ToString());
                            continue;
                        }

                        PatternNode node = NodeRegistry.Get(DocId, obj.Id);
                        if(node != null)
                        {
                            node.ReplaceDependent(this, Guid.Empty);
                        }
                    }
                    foreach (var node in m_upNodes)
                    {
                        PatternNode n = NodeRegistry.Get(DocId, node.Get());
                        if(n != null)
                        {
                            n.ReplaceDependent(this, Guid.Empty);
                        }
                    }
                }
                else
                {
                    ReplaceCurve(doc, RhinoId, crv, size, true, true);
                }
            }
            else
            {
                return false;
            }

            EvaluateChildren(doc, size);

            return true;
        }

        /// <summary>
        /// Rebuilds the links from the hints, then replaces the hints with what the core extracts,
        /// unlike RefreshHints, which fills only an empty list.
        /// </summary>
        public void WriteBackLinks(RhinoDoc doc)
        {
            m_core.BuildLinks(doc, m_hints, this);
            m_hints = m_core.ExtractHints(doc);
        }

        /// <summary>
        /// Produces a localized "chain (N)" name, assigning a progressive id first when it is still
        /// -1.
        /// </summary>
        protected internal override string GenerateName()
        {
            if (ProgressiveId == -1) // called by someone not aware of push, set Progressive for him
            {
                SetProgressiveId();
            }
            return I18n.Tr("chain") + " (" + ProgressiveId.ToString() + ")";
        }

        protected override Color ExtractNodeColor()
        {
            return NodeSettings.ChainColor;
        }

        // Serialization

        protected internal override void Read(IInputArchive archive, uint version)
        {
            // Reads fields in the order Write writes them. Versions before ChainLegacyVersion
            // store the hints directly, as a count followed by an id and parameter array each, and
            // the links are invalidated so they get rebuilt from those hints. Later versions
            // delegate to the core and leave the hint list empty for RefreshHints or EvaluateNode
            // to extract. Existing up-node references are reset to Guid.Empty before the list is
            // cleared and reloaded.
            base.Read(archive, version);

            m_hints.Clear();

            if (version < Persistency.ChainLegacyVersion)
            {
                int count = archive.ReadInt();

                for (int i = 0; i < count; ++i)
                {
                    Guid id = archive.ReadGuid();
                    double[] refPt = archive.ReadDoubleArray();

                    ChainHint hint = new ChainHint(id);
                    hint.RefParam = new List<double>(refPt);
                    m_hints.Add(hint);
                }

                m_core.InvalidateLinks(this);
            }
            else
            { 
                m_core.Read(archive, version, this); 
            }

            // always cleanup first
            if (m_upNodes.Count > 0)
            {
                foreach(AncestorRef refUp in m_upNodes)
                {
                    refUp.Set(Guid.Empty, this);
                }

                m_upNodes.Clear();
            }
            
            Guid[] upNodes = archive.ReadGuidArray();

            foreach (Guid node in upNodes)
            {
                m_upNodes.Add(new AncestorRef(node, this));
            }


            if (version >= Persistency.Version2020R1)
            {
                // The error flag exists only in archives from Version2020R1 on.
                m_hasCreationErrors = archive.ReadBool();
            }
        }

        /// <summary>
        /// Writes the base data, the core, the up-node ids and, from Version2020R1, the error flag.
        /// Hints are not written separately; they are recovered from the core on load.
        /// </summary>
        protected internal override void Write(IOutputArchive archive, uint version)
        {
            base.Write(archive, version);

            m_core.Write(archive, version);

            List<Guid> upNodes = new List<Guid>();
            foreach (AncestorRef upNode in m_upNodes)
            {
                upNodes.Add(upNode.Get());
            }

            archive.WriteGuidArray(upNodes);

            if (version >= Persistency.Version2020R1)
            {
                archive.WriteBool(m_hasCreationErrors);
            }
        }

        // Collapse

        protected override void FillWithSpecificAncestors(List<PatternNode> ancestors)
        {
            // if links are missing use hints
            if (m_core.Links.Count != 0)
            { 
                // Link nodes are checked for duplicates before being added; the hint fallback and
                // the up-node loop add nodes without that check.
                foreach (var l in m_core.Links)
                {
                    PatternNode n = NodeRegistry.Get(DocId, l.ThisNode);
                    if (n != null && !ancestors.Contains(n))
                    {
                        ancestors.Add(n);
                    }
                }
            }
            else
            {
                foreach (var s in m_hints)
                {
                    PatternNode n = NodeRegistry.Get(DocId, s.RhinoId);
                    if (n != null)
                    {
                        ancestors.Add(n);
                    }
                }
            }

            foreach (AncestorRef a in m_upNodes)
            {
                PatternNode n = NodeRegistry.Get(DocId, a.Get());
                if (n != null)
                {
                    ancestors.Add(n);
                }
            }
        }

        /// <summary>
        /// Remaps hint and up-node ids through idMap. Starting from the core's answer, shouldRemove
        /// turns false when any hint or up-node id is neither a key nor a value of the map. For
        /// example, with the map {A: A2}, a hint on B keeps the node.
        /// </summary>
        protected internal override bool UpdateAncestors(Dictionary<Guid, Guid> idMap)
        {
            bool shouldRemove = m_core.UpdateAncestors(idMap, this);

            foreach (ChainHint hint in m_hints)
            {
                if (idMap.ContainsKey(hint.RhinoId))
                {
                    hint.RhinoId = idMap[hint.RhinoId];
                }
                else if (!idMap.ContainsValue(hint.RhinoId))
                {
                    shouldRemove = false;
                }
            }

            foreach (AncestorRef upNode in m_upNodes)
            {
                Guid upNodeId = upNode.Get();
                if (idMap.ContainsKey(upNodeId))
                {
                    upNode.Set(idMap[upNodeId], this);
                }
                else if (!idMap.ContainsValue(upNodeId))
                {
                    shouldRemove = false;
                }
            }

            return shouldRemove;
        }

        /// <summary>
        /// Reparametrization is skipped only for a mirror axis change where the old and new mirrors
        /// share the same parent.
        /// </summary>
        private bool CheckNeedReparam(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
        {
            if (type == ReplacementType.MirrorAxisChange)
            {
                MirrorNode oldMirror = oldAncestor as MirrorNode;
                MirrorNode newMirror = newAncestor as MirrorNode;

                if (oldMirror != null && newMirror != null)
                {
                    // do not reparam if just the axis is changed
                    if (oldMirror.ParentObjectId == newMirror.ParentObjectId)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Swaps an ancestor in three ways. If the new ancestor already depends on this chain, a
        /// transform goes to the core; otherwise an existing hint for the new ancestor absorbs the
        /// old hint's parameters. If the old ancestor is a hint, it becomes a notch or smooth up
        /// node, is handed to the core for transforms, or is renamed with reparametrized
        /// parameters. If the old ancestor is an up node, the new one is pushed as a hint at its
        /// domain midpoint.
        /// </summary>
        protected override bool ExecuteReplacement(PatternNode oldAncestor, PatternNode newAncestor, ReplacementType type)
        {
            RhinoDoc doc = GetDoc();

            RefreshHints();

            if (newAncestor.Dependant.Contains(RhinoId))
            {
                if (type == ReplacementType.Transform)
                {
                    return m_core.ReplaceAncestorLinks(this, oldAncestor, newAncestor);
                }
                else
                {
                    // return true if it has been replaced to avoid the lines below
                    ChainHint existingHint = m_hints.Find(hint => hint.RhinoId == newAncestor.RhinoId);
                    // When the new ancestor has no hint yet, control falls through to the hint and
                    // up-node cases below.
                    if (existingHint != null)
                    {
                        // Find the intersections of the newAncestor with all the curves
                        int oldIdx = m_hints.FindIndex(hint => hint.RhinoId == oldAncestor.RhinoId);
                        // should not be found, otherwise there is an inconsistency of the chain network
                        if(oldIdx == -1)
                        {
                            return false;
                        }

                        ChainHint oldHint = m_hints[oldIdx];
                        for(int i=0; i< oldHint.RefParam.Count; ++i)
                        {
                            double oldRefParam = oldHint.RefParam[i];
                            // Each old parameter is mapped to the closest point on the new curve
                            // unless CheckNeedReparam reports no need.
                            double newRefParam = CheckNeedReparam(oldAncestor, newAncestor, type) ? MathHelper.ReparamToClosestPoint(oldRefParam, oldAncestor, newAncestor) : oldRefParam;
                            
                            existingHint.RefParam.Add(newRefParam);
                        }

                        m_hints.RemoveAt(oldIdx);

                        oldAncestor.RemoveDependent(this);
                        m_core.InvalidateLinks(this);
                        m_core.BuildLinks(doc, m_hints, this);
                        return true;
                    }
                }
            }

            ChainHint checkOld = m_hints.Find(hint => hint.RhinoId == oldAncestor.RhinoId);

            if (checkOld != null)
            {
                // Here i am dealing with a situaion when the chain is created over the upNodes
                
                // Notch must be substituted by Object snap
                NotchNode notch = newAncestor as NotchNode;
                if (notch != null)
                {
                    // Remove the old hint from the list
                    m_hints.Remove(checkOld);

                    // The newAncestor NotchNode has just been created (or pulled in from a new snap)
                    // The PushNotch function will update the newAncestor correctly based on oldAncestor
                    // position and update relation among Chain and nodes. I cannot use parameters because
                    // it may not have the needed ChainNode as parent and therefore, the same param may
                    // indicate a completely different position
                    PushNotch(notch);
                }
                else
                {
                    SmoothCornerNode smooth = newAncestor as SmoothCornerNode;
                    if (smooth != null)
                    {
                        // Remove the old hint from the list
                        m_hints.Remove(checkOld);
                        PushSmoothNode(smooth);
                    }
                    else if(type == ReplacementType.Transform)
                    {
                        // in this case there is no need to change the hints, just the points of the curve
                        // just invalidate the links
                        if (m_core.ReplaceAncestorLinks(this, oldAncestor, newAncestor))
                        {
                            return true;
                        }
                    }
                    else
                    {
                        checkOld.RhinoId = newAncestor.RhinoId;
                        bool needReparam = CheckNeedReparam(oldAncestor, newAncestor, type);
                        for (int i = 0; i < checkOld.RefParam.Count; ++i)
                        {
                            double oldRefParam = checkOld.RefParam[i];
                            double newRefParam = needReparam ? MathHelper.ReparamToClosestPoint(oldRefParam, oldAncestor, newAncestor) : oldRefParam;
                            checkOld.RefParam[i] = newRefParam;
                        }
                    }
                }

                // Also reached when the core declines a transform: the links are invalidated and
                // rebuilt, and true is returned.
                m_core.InvalidateLinks(this);
                m_core.BuildLinks(doc, m_hints, this);

                return true;
            }

            // if instead the up node was an aggregated intersection it must be updated
            AncestorRef checkOldAggregate = m_upNodes.Find(x => x.Get() == oldAncestor.RhinoId);
            if(checkOldAggregate != null)
            {
                m_upNodes.Remove(checkOldAggregate);
                oldAncestor.RemoveDependent(this);
                CurveObject crvObj = Utility.FindObject(doc, newAncestor.RhinoId) as CurveObject;
                if(crvObj == null)
                {
                    return false;
                }
                // The new ancestor enters as a chain curve selecting the span at its domain
                // midpoint, and PushHint rebuilds the links.
                PushHint(newAncestor.RhinoId, crvObj.CurveGeometry.Domain.Mid);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Normalizes the hints. With no hints left, the curve is deleted when there are no up
        /// nodes either. Otherwise, parameters outside their curve's domain move to the domain
        /// midpoint and extra parameters in one span are removed. The rest are centred in their
        /// span unless the chain is a closed ConstrainedChainNode, and unused up nodes are then
        /// removed.
        /// </summary>
        public void CleanUp()
        {
            RhinoDoc doc = GetDoc();

            RefreshHints();

            if (m_hints.Count == 0)
            {
                if (m_upNodes.Count == 0)
                {
                    DeleteCurve(doc, RhinoId);
                }
                return;
            }

            m_core.InvalidateLinks(this);

            // clamp is false only for a closed ConstrainedChainNode; building the geometry here
            // also rebuilds the links that were just invalidated.
            bool clamp = !CreateGeometryNoUpnodes(doc).IsClosed || !(this is ConstrainedChainNode);
            foreach (var hint in m_hints)
            {
                int segmentIdx = m_hints.IndexOf(hint);

                for (int tIdx = hint.RefParam.Count - 1; tIdx >= 0; tIdx--)
                {
                    // Walking the parameters backwards keeps unvisited indices stable when one is
                    // removed. Example: [4, 5] in one piece [3, 7]: 5 is seen with a count of 2
                    // and removed, then 4 is seen alone and, when clamping, moved to 5.
                    double tRef = hint.RefParam[tIdx];

                    RhinoObject obj = Utility.FindObject(doc, hint.RhinoId);
                    if (obj == null)
                    {
                        Logger.Error("Chain ancestor refers to null object");
                        // A missing curve aborts the whole cleanup, including the up-node pass at
                        // the end.
                        return;
                    }
                    Curve crv = obj.Geometry as Curve;

                    // ensure that the parameter is in the curve domain
                    if (!crv.Domain.IncludesParameter(tRef))
                    {
                        hint.RefParam[tIdx] = crv.Domain.Mid;
                        continue;
                    }

                    double tHalf;
                    int multipleParam;
                    // Spans are computed with up-node crossings included, so modifiers also split
                    // spans here.
                    if (SpanStatus(tRef, segmentIdx, out tHalf, out multipleParam, true))
                    {
                        // If each span has multiple params just keep the first and delete the rest
                        if (multipleParam > 1)
                        {
                            hint.RefParam.RemoveAt(tIdx);
                        }                        
                        else if(clamp)
                        {
                            // Adjust bad parametrization (from bad selection snap) just by adjusting to half the curve segment
                            hint.RefParam[tIdx] = tHalf;
                        }
                    }
                }
            }

            // Remove unused up nodes
            RemoveUnusedUpNodes();
        }

        /// <summary>
        /// Builds the full chain with every modifier and drops each up node whose cached curve does
        /// not intersect it, releasing the dependency. Returns false without changes if no chain
        /// curve is produced.
        /// </summary>
        public bool RemoveUnusedUpNodes()
        {
            Curve chainCrv = CreateGeometry(null, "", true);
            if (chainCrv == null)
            {
                return false;
            }

            // Iterates backwards so that removals do not shift entries not yet visited.
            for (int upNodeIdx = m_upNodes.Count - 1; upNodeIdx >= 0; --upNodeIdx)
            {
                AncestorRef upNodeRef = m_upNodes[upNodeIdx];

                PatternNode node = NodeRegistry.Get(DocId, upNodeRef.Get());

                CurveIntersections csx;
                if (!FastIntersection.CurveCurve(node.GetCachedCurve(), chainCrv, out csx))
                {
                    m_upNodes.Remove(upNodeRef);
                    node.RemoveDependent(this);
                }
            }

            return true;
        }

        /// <summary>
        /// Losing a link curve invalidates the whole chain, while losing an up node only removes it
        /// from the list.
        /// </summary>
        protected internal override void UnlinkFromAncestor(PatternNode node)
        {
            // Remove curve only if not an upnode
            int linkIdx = m_core.Links.FindIndex(x => x.ThisNode == node.RhinoId);
            if (linkIdx != -1)
            {
                base.UnlinkFromAncestor(node);
                IsValid = false;
                return;
            }

            int upIdx = m_upNodes.FindIndex(x => x.Get() == node.RhinoId);
            if (upIdx != -1)
            {
                m_upNodes.RemoveAt(upIdx);
            }
        }

        /// <summary>
        /// Modifiers are re-added once and queued for late evaluation. For other nodes, relinking
        /// and validation happen only when every link's object exists again.
        /// </summary>
        protected internal override void RelinkAncestor(PatternNode node)
        {
            if (node is NotchNode || node is SmoothCornerNode || node is SizeCodeNode)
            {
                if (m_upNodes.FindIndex(x => x.Get() == node.RhinoId) == -1)
                {
                    m_upNodes.Add(new AncestorRef(node.RhinoId, this));
                }
                EnqueueForLateEvaluation();
                return;
            }

            RhinoDoc doc = GetDoc();
            foreach (ChainCore.Link l in m_core.Links)
            {
                RhinoObject obj = Utility.FindObject(doc, l.ThisNode);
                if (obj == null)
                {
                    return;
                }
            }

            base.RelinkAncestor(node);
            IsValid = true;
        }

        public override Curve GetFullCurve()
        {
            // this method is not reliable when used from outside, because it doesn't know what size to be updated to
            return null;
        }

        /// <summary>
        /// Duplicates onto a new node in the same document by cloning the core into it.
        /// </summary>
        protected override DependantNode CloneNode()
        {
            var duplicatedObject = ChainCurveNode.Create(GetDoc());
            CloneCoreInto(ref duplicatedObject);
            return duplicatedObject;
        }

        /// <summary>
        /// The duplicate gets a core cloned for it, hints extracted from that core rather than
        /// copied, and fresh up-node references owned by the duplicate that point to the same ids.
        /// </summary>
        protected void CloneCoreInto(ref ChainCurveNode duplicatedNode)
        {
            ChainCore core = m_core.Clone(duplicatedNode);
            duplicatedNode.Core = core;
            duplicatedNode.Hints = duplicatedNode.Core.ExtractHints(GetDoc());

            foreach (AncestorRef upNodeRef in m_upNodes)
            {
                AncestorRef cloneUpNode = new AncestorRef(upNodeRef.Get(), duplicatedNode);
                duplicatedNode.UpNodes.Add(cloneUpNode);
            }
        }

        /// <summary>
        /// Adds nothing to previewList and reports success.
        /// </summary>
        protected internal override bool FillWithPreview(ref Dictionary<Guid, Curve> previewList)
        {
            return true;
        }

        public override NodeSemantic GetNodeSemantic()
        {
            return NodeSemantic.ChainCurve;
        }
    }
}
