/*
 * Adds smooth corner nodes at the segment joints of a picked chain curve. SafeRun asks for the
 * chain and a radius, then calls AddDiscontinuitySmooths. That method pairs the midpoints of
 * neighbouring segments and looks up the node under each midpoint. Where two different nodes meet,
 * it creates a smooth corner at their joint, unless a matching smooth already exists there. When
 * both midpoints fall on the same nested chain, it recurses into that chain. m_smoothedNodeIds,
 * cleared at the start of each run, makes sure each nested chain is handled only once per run.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [Guid("2f170db0-b170-4bc7-8e57-a8f75bd5715f")]
    public class SmoothAutoCreateCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Settings key under which the last radius is stored. It falls back to 2.0 when nothing
        /// has been stored.
        /// </summary>
        private const string RadiusKey = "radius";
        private const string IncludeDiscontKey = "include-disc";

        private static SmoothAutoCreateCmd _instance;
        /// <summary>
        /// Ids of nested chains already processed in the current run. This stops the recursion from
        /// revisiting a chain.
        /// </summary>
        List<System.Guid> m_smoothedNodeIds = new List<System.Guid>();

        public SmoothAutoCreateCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the SmoothAutoCreateCmd command.</summary>
        public static SmoothAutoCreateCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_SmoothAutoCreate"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return Utility.DocPath + @"\Pattern\smoothcorner.html#smooth_auto"; }
        }

        protected override Rhino.Commands.Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            m_smoothedNodeIds.Clear();

            OptionDouble optRadius = new OptionDouble(Settings.GetDouble(RadiusKey, 2.0));

            using (CustomGetObject go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Select the chain or boundary along which to create the smooths"));

                go.AddOptionDouble("Radius", ref optRadius);

                ChainCurveNode chainNode = null;
                double radius = optRadius.CurrentValue;


                // The locker is disposed when this block ends, after the pick and before any
                // smooth is created.
                using (NodeLocker locker = NodeLocker.AllExcept<ChainCurveNode>(doc))
                {
                    GetResult rc = go.Get();
                    // After each option change the radius is re-read, so the value in effect at
                    // the final pick is the one used.
                    while (rc == GetResult.Option)
                    {
                        radius = optRadius.CurrentValue;
                        rc = go.Get();
                    }

                    // A pick that is not a curve ends the command with Nothing, while a curve that
                    // is not a registered chain node ends it with Failure.
                    if (rc != GetResult.Object || !(go.Obj is CurveObject))
                    {
                        return Result.Nothing;
                    }
                    CurveObject curveObj = go.Obj as CurveObject;
                    chainNode = NodeRegistry.Get<ChainCurveNode>(doc, curveObj.Id);
                    if (chainNode == null)
                        return Result.Failure;
                }

                AddDiscontinuitySmooths(doc, chainNode, radius);
                // The radius is stored only when smooths were attempted, not after a cancelled or
                // failed pick.
                Settings.SetDouble(RadiusKey, radius);
            }

            return Result.Success;
        }

        private void AddDiscontinuitySmooths(RhinoDoc doc, ChainCurveNode chain, double radius,
            List<Point3d> finalChainSplitPnts = null, List<Point3d> finalIntersectionPnts = null)
        {
            // Debug builds check that the start of the chain curve resolves to a node.
            System.Diagnostics.Debug.Assert(chain.GetNodeForPoint(chain.GetCachedCurve().PointAt(0.0), out var u) != null);

            var curve = chain.GetCachedCurve();

            var chainSplitPnts = new List<Point3d>();
            var intersectionPnts = new List<Point3d>();

            // A recursive call reuses the parent chain's points, so a nested chain is tested at
            // the parent's joints rather than at its own segments.
            if (finalChainSplitPnts != null)
            {
                chainSplitPnts = finalChainSplitPnts;
                intersectionPnts = finalIntersectionPnts;
            }
            else
            {
                // Each segment gives its midpoint, used to find which node owns that stretch, and
                // its end point, which is the joint with the next segment. For three segments S0
                // to S2, joint i lies between Si and Si+1 at the end of Si.
                var segments = curve.DuplicateSegments();
                for (int i = 0; i < segments.Length; i++)
                {
                    double m = segments[i].Domain.Mid;
                    Point3d mP = segments[i].PointAt(m);
                    chainSplitPnts.Add(mP);

                    Point3d iP = segments[i].PointAtEnd;
                    intersectionPnts.Add(iP);
                }

            }

            var fixedUpcurve = chain.GetCachedCurve();

            for (int i = 0; i < chainSplitPnts.Count; i++)
            {
                // j wraps to 0 after the last index. For an open curve the last pair is skipped by
                // the test below, so three segments give the pairs (0,1) and (1,2), and a closed
                // curve adds (2,0) at the end of S2.
                int j = (i + 1) % chainSplitPnts.Count;

                if (i < chainSplitPnts.Count - 1 || curve.IsClosed)
                {
                    // A midpoint farther than 0.1 from the whole chain curve skips that corner.
                    if (fixedUpcurve.ClosestPoint(chainSplitPnts[i], out var paramA, 0.1) &&
                        fixedUpcurve.ClosestPoint(chainSplitPnts[j], out var paramB, 0.1))
                    {
                        // Each lookup returns the node that carries the point, along with the
                        // point's parameter on that node's curve, used as that side's corner
                        // parameter.
                        PatternNode upNodeA = chain.GetNodeForPoint(chainSplitPnts[i], out double uA);
                        PatternNode upNodeB = chain.GetNodeForPoint(chainSplitPnts[j], out double uB);

                        // A corner is handled only when both sides resolve to nodes that are not
                        // of the chain up-node type.
                        if (upNodeA != null && upNodeB != null && !upNodeA.IsChainUpNodeType &&
                            !upNodeB.IsChainUpNodeType)
                        {
                            Curve curveA = upNodeA.GetCachedCurve();
                            Curve curveB = upNodeB.GetCachedCurve();

                            // We do not want to wander too far from the initial point,
                            // This might be happening with dist=0 (as from ray cast).
                            SmoothCornerNode.CleanUpParamsFromIntersection(curveA, curveB, intersectionPnts[i],
                                ref uA, ref uB, radius);

                            // Both midpoints lying on one nested chain means the joint is inside
                            // that chain, so the search recurses into it instead of smoothing
                            // here.
                            if (upNodeA.RhinoId == upNodeB.RhinoId && upNodeA is ChainCurveNode)
                            {
                                if (!m_smoothedNodeIds.Contains(upNodeA.RhinoId))
                                {
                                    this.AddDiscontinuitySmooths(doc, upNodeA as ChainCurveNode, radius, chainSplitPnts, intersectionPnts);
                                    // The id is recorded after the recursion returns, so the same
                                    // nested chain found at a later joint is skipped.
                                    m_smoothedNodeIds.Add(upNodeA.RhinoId);
                                }
                            }
                            else
                            {
                                // Sometimes, it happens to have better results with the [Smooth Corner Create]
                                // command than with this command. So, we should avoid having a smooth where there
                                // is already one

                                bool existingSmooth = false;
                                var nodes = new List<PatternNode>();
                                nodes.Add(upNodeA);
                                nodes.Add(upNodeB);
                                // Only smooths that depend directly on both curves are candidates
                                // for a duplicate.
                                foreach (var id in PatternUtility.GetCommonDirectDependant(nodes))
                                {
                                    SmoothCornerNode scn = NodeRegistry.Get<SmoothCornerNode>(doc, id);
                                    if (scn != null)
                                    {
                                        // Existing smooths are matched in either curve order, each
                                        // stored parameter against the same curve's, where the two
                                        // points lie within 10.0 of each other.
                                        if ((scn.CurveAId == upNodeA.RhinoId &&
                                            curveA.PointAt(scn.CurveAParam).DistanceTo(curveA.PointAt(uA)) <= 10.0 &&
                                            curveB.PointAt(scn.CurveBParam).DistanceTo(curveB.PointAt(uB)) <= 10.0) ||
                                            (scn.CurveAId == upNodeB.RhinoId &&
                                            curveB.PointAt(scn.CurveAParam).DistanceTo(curveB.PointAt(uB)) <= 10.0 &&
                                            curveA.PointAt(scn.CurveBParam).DistanceTo(curveA.PointAt(uA)) <= 10.0))
                                        {
                                            existingSmooth = true;
                                            break;
                                        }
                                    }
                                }

                                if (!existingSmooth)
                                {
                                    // The new smooth uses the cleaned-up parameters and the same
                                    // radius as its distance on both curves.
                                    SmoothCornerNode smNode =
                                        SmoothCornerNode.Create(doc, upNodeA.RhinoId, upNodeB.RhinoId);
                                    smNode.CurveAParam = uA;
                                    smNode.CurveBParam = uB;
                                    smNode.CurveADistance = radius;
                                    smNode.CurveBDistance = radius;

                                    // Evaluate the node (create the Rhino object tree)
                                    if (smNode.EvaluateNode())
                                    {
                                        // Only a smooth that evaluates is registered and pushed as
                                        // a hint on the chain.
                                        NodeRegistry.RegisterNode(smNode, true);
                                        // Auto set the smooth to be a chain hint, because its proper functioning depend on it
                                        chain.PushHint(smNode.RhinoId, 0.0);
                                    }
                                }
                            }

                        }
                    }
                }
            }

            // Re-evaluates the chain once every joint has been handled. In a recursive call this
            // is the nested chain, before the caller continues with its remaining joints.
            chain.EvaluateNode();
        }
    }
}
