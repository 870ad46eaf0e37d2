/*
 * Creates smooth corner nodes, rounded by radius or cut by chamfer distances, either between two
 * picked intersecting curves or at one or more corners of a chain. SafeRun clears the two static
 * corner caches, restores the last distances and smoothing kind from Settings, and asks for a
 * first curve. If that curve is registered as a chain, GetChainCornerSmooths repeatedly resolves
 * picked points to corners through FindChainCorner, which records each resolved segment pair in
 * the caches. In scripted runs it may instead size every corner at once with
 * CalculateMaximumRadius or CalculateMaximumChamfer. Otherwise a second intersecting curve is
 * picked and a single node is built. In interactive mode a dialog confirms the nodes; scripted
 * mode takes values from command-line options gathered by GetSmoothOptions.
 */
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace FenreRio
{
    // store cached intersections in these caches, so that the same corner is not smoothed twice
    [System.Runtime.InteropServices.Guid("dde0ad86-631c-4ebb-94d0-1f8a935e07a6")]
    public class SmoothCornerCreateCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        private static SmoothCornerCreateCmd _instance;
        private const string DistanceAKey = "distance-a";
        private const string DistanceBKey = "distance-b";
        private const string KindKey = "kind";
        /// <summary>
        /// Committed corners as pairs of chain segment indices, stored symmetrically: a corner
        /// between segments 2 and 3 appears as [2]={3} and [3]={2}. It is static, so it survives
        /// between calls and is emptied only at the start of SafeRun.
        /// </summary>
        private static Dictionary<int, HashSet<int>> cacheDict = new Dictionary<int, HashSet<int>>();
        /// <summary>
        /// Corners resolved during the current GetChainCornerSmooths call. They are folded into
        /// cacheDict at the start of the next call and are dropped when the point prompt is
        /// cancelled.
        /// </summary>
        private static Dictionary<int, HashSet<int>> tempCacheDict = new Dictionary<int, HashSet<int>>();
        public SmoothCornerCreateCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the SmoothCornerCreateCmd command.</summary>
        public static SmoothCornerCreateCmd Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Name under which the command is typed on the command line.
        /// </summary>
        public override string EnglishName
        {
            get { return "J_SmoothCornerCreate"; }
        }

        protected override string CommandContextHelpUrl
        {
            // Built by plain string concatenation with backslash separators under Utility.DocPath.
            get { return Utility.DocPath + "\\Pattern\\smoothcorner.html"; }
        }

        /// <summary>
        /// Persists both distances and the kind, so the next run's defaults read in SafeRun start
        /// from these values. In the chain branch only the first node's values are saved.
        /// </summary>
        public void StoreSettings(SmoothCornerNode smoothNode)
        {
            base.Settings.SetDouble(DistanceAKey, smoothNode.CurveADistance);
            base.Settings.SetDouble(DistanceBKey, smoothNode.CurveBDistance);
            base.Settings.SetEnumValue<SmoothCornerNode.Sort>(KindKey, smoothNode.SmoothType);
        }

        /// <summary>
        /// Has two branches, chosen by whether the first picked object is a registered chain. Both
        /// branches end in a redraw and Success once at least one node has been created.
        /// </summary>
        protected override Rhino.Commands.Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // a new command run starts without any smoothed corners cached
            cacheDict.Clear();
            // Clearing both caches here means corners smoothed in an earlier run of the command
            // are not reported as duplicates in this run.
            tempCacheDict.Clear();

            // see if the curve is a chain, it would be nice to be as similar as the GetChain command does it
            CurveObject curveA = null;
            RhinoObject curveB = null;
            double paramA = RhinoMath.UnsetValue;
            double paramB = RhinoMath.UnsetValue;
            // These defaults stay in force if reading the stored settings throws.
            SmoothCornerNode.Sort kind = SmoothCornerNode.Sort.Radius;
            double distA = 1.0;
            double distB = 1.0;
            // Any exception while reading Settings is swallowed and leaves the defaults of 1.0,
            // 1.0 and Radius.
            try
            {
                distA = Settings.GetDouble(DistanceAKey, 1.0);
                distB = Settings.GetDouble(DistanceBKey, 1.0);
                kind = Settings.GetEnumValue<SmoothCornerNode.Sort>(KindKey, SmoothCornerNode.Sort.Radius);
            }
            catch(Exception)
            {
                // ignored
            }
            // Wrapped as OptionDouble so the command-line option code can edit them in place; the
            // edited values are read back through CurrentValue.
            var optionA = new OptionDouble(distA);
            var optionB = new OptionDouble(distB);

            ChainCurveNode chain;
            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Select the curve where you want the smooth to start, or the chain to add the smooth to"));
                go.DisablePreSelect();
                GetResult getResult;
                // Scripted runs expose the smoothing type and distances as command-line options
                // while picking. Interactive runs pick plainly and edit the values later in the
                // dialog.
                if (mode == RunMode.Scripted)
                {
                    // use these if the user uses the command line
                    getResult = GetSmoothOptions(go, ref kind, optionA, optionB);
                }
                else
                {
                    getResult = go.Get();
                }
                // Escape, Enter or any other non-object result ends the command before any node
                // exists.
                if (getResult != GetResult.Object)
                {
                    return Result.Cancel;
                }
                curveA = go.Obj as CurveObject;
                // Curve parameter at the pick location; it locates the corner in the chain branch
                // and becomes CurveAParam in the two-curve branch.
                paramA = go.SelectionParam;
            }

            // A non-null result means the picked object is the curve of a chain node.
            chain = NodeRegistry.Get<ChainCurveNode>(Utility.GetIdFromDoc(doc), curveA.Id);
            if(chain != null)
            {
                // if selected curve is a chain, then we're smoothing in the middle of the chain
                Utility.FindObject(doc, chain.RhinoId);

                // write back all links because we're gonna grab that chain
                chain.WriteBackLinks(doc);
                // Distances come from the options, so values typed on the command line in scripted
                // mode are used here.
                var smooths = GetChainCornerSmooths(doc, mode, chain, paramA, optionA.CurrentValue, optionB.CurrentValue, kind);
                // An empty list comes back when the point prompt was cancelled or no corner was
                // resolved; this is reported as Failure.
                if (smooths.Count == 0)
                {
                    return Result.Failure;
                }

                // if smooths are in command mode, do not show dialog
                if (mode == RunMode.Interactive)
                {
                    // The dialog may edit the proposed nodes, and its SmoothNodes list replaces
                    // the proposal.
                    using (var dlg = new SmoothCornerMultiDialog(smooths, chain))
                    {
                        EtoUtils.ShowSemiModalEto(dlg, doc);
                        if (dlg.DialogResult != Eto.Forms.DialogResult.Ok)
                        {
                            return Result.Cancel;
                        }
                        smooths = dlg.SmoothNodes;
                    }
                }

                // Each smooth is evaluated on its own, so one failing node is disconnected through
                // LostObjectConnection without stopping the others from registering.
                foreach (var smooth in smooths)
                {
                    if (smooth.EvaluateNode())
                    {
                        smooth.CleanUp();
                        NodeRegistry.RegisterNode(smooth);

                        // add the smooth to the chain and rebuild the chain
                        chain.PushHint(smooth.RhinoId, 0.0);
                        chain.EvaluateNode();
                    }
                    else
                    {
                        smooth.LostObjectConnection(doc);
                    }
                }
                // Only the first node's distances and kind are stored as defaults for the next
                // run.
                StoreSettings(smooths[0]);
            }
            else
            {
                // The lock lasts only while the second curve is being picked.
                using (NodeLocker.LockChains(doc))
                {
                    // if the selected curve isn't a chain, then we're smoothing the first two curves
                    // need to manually loop here because if someone selects a non-curve (like a cage)
                    // it's not selectable and double click will fail, but it still should
                    using (var go2 = new CustomGetObject(doc, mode))
                    {
                        go2.DisablePreSelect();
                        go2.SetCommandPrompt(I18n.Tr("Select the curve to smooth the intersection with"));
                        GetResult getResult;
                        // Repeats until the second pick intersects the first curve or the user
                        // leaves the prompt, which cancels the command.
                        while (true)
                        {
                            if (mode == RunMode.Scripted)
                            {
                                // use these if the user uses the command line
                                getResult = GetSmoothOptions(go2, ref kind, optionA, optionB);
                            }
                            else
                            {
                                getResult = go2.Get();
                            }
                            if (getResult != GetResult.Object)
                            {
                                return Result.Cancel;
                            }
                            curveB = go2.Obj;
                            // Both the intersection tolerance and the overlap tolerance are 0.01.
                            // Zero intersections only prints a message, and the loop asks again.
                            if (Intersection.CurveCurve((curveA).CurveGeometry, curveB.Geometry as Curve, 0.01, 0.01).Count == 0)
                            {
                                // user doesn't know where curves intersect, so we want them to try again
                                // until they succeed or hit escape
                                RhinoApp.WriteLine(I18n.Tr("Cannot find intersection between the two selected curves"));
                            }
                            else
                            {
                                break;
                            }
                        }
                        // Taken from the last pick, which is the one that intersected.
                        paramB = go2.SelectionParam;
                    }
                }

                // don't register or create attachments here because user can still cancel command through dialog box
                var nodeA = NodeRegistry.AcquireNode(doc, curveA, false);
                var nodeB = NodeRegistry.AcquireNode(doc, curveB, false);

                // Parameters, distances and kind are set on the new node before the dialog shows
                // it.
                SmoothCornerNode node = SmoothCornerNode.Create(doc, nodeA.RhinoId, nodeB.RhinoId);
                node.CurveAParam = paramA;
                node.CurveBParam = paramB;
                node.CurveADistance = optionA.CurrentValue;
                node.CurveBDistance = optionB.CurrentValue;
                node.SmoothType = kind;

                if (mode == RunMode.Interactive)
                {
                    using (var dlg = new SmoothCornerDialog(node))
                    {
                        EtoUtils.ShowSemiModalEto(dlg, doc);
                        if (dlg.DialogResult != Eto.Forms.DialogResult.Ok)
                        {
                            // Cancelling the dialog deletes the unregistered node and returns
                            // Failure rather than Cancel.
                            return Utility.DeleteNodeAndReturnFailure(node, doc);
                        }
                    }
                }

                // A node that cannot evaluate is deleted the same way.
                if (!node.EvaluateNode())
                {
                    return Utility.DeleteNodeAndReturnFailure(node, doc);
                }
                // Clean-up, registration and saving the settings happen only after a successful
                // evaluation.
                node.CleanUp();
                NodeRegistry.RegisterNode(node);
                StoreSettings(node);
            }

            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Each loop pass tries to turn the current paramA into a corner node with a preview curve,
        /// then asks for another point on the chain. The loop continues while points are picked.
        /// Enter, which AcceptNothing allows, returns the collected nodes; Cancel returns an empty
        /// list.
        /// </summary>
        internal static List<SmoothCornerNode> GetChainCornerSmooths(RhinoDoc doc, RunMode mode, ChainCurveNode chainNode, double paramA, double distA, double distB, SmoothCornerNode.Sort kind)
        {
            // fold the corners of the previous call into the committed cache
            foreach (var kv in tempCacheDict)
            {
                // Corners from the previous call become committed. Sets already present are
                // united, so no pair is lost when both calls touched the same segment.
                if (!cacheDict.ContainsKey(kv.Key))
                    cacheDict.Add(kv.Key, kv.Value);
                else
                    cacheDict[kv.Key].UnionWith(kv.Value);
            }
            // Emptied after the merge so that this call's corners can be dropped alone if the user
            // cancels.
            tempCacheDict.Clear();

            // get curveObject from chainNode
            CurveObject curveA = Utility.FindObject(doc, chainNode.RhinoId) as CurveObject;

            var smoothNodes = new List<SmoothCornerNode>();
            var smoothCurveList = new System.Collections.Generic.List<Curve>(); // used to preview the curves while selecting

            uint id = Utility.GetIdFromDoc(doc);
            RhinoObject curveB = null;
            // Starts as Point so the loop runs at least once, using the paramA the caller picked.
            GetResult getResult = GetResult.Point;
            while (getResult == GetResult.Point)
            {
                // Reset to the chain object on every pass, because FindChainCorner overwrites it
                // through ref with a segment's own curve object.
                CurveObject crCurveA = curveA;
                // A false result (duplicate corner, single-segment chain or unmatched point) adds
                // no node, but the prompt for the next point still appears.
                if (FindChainCorner(doc, chainNode, paramA, ref crCurveA, ref curveB, out double outPrevParamB, out double outParamB))
                {
                    var node = SmoothCornerNode.Create(doc, crCurveA.Id, curveB.Id);
                    node.CurveAParam = outPrevParamB;
                    node.CurveBParam = outParamB;
                    node.CurveADistance = distA;
                    node.CurveBDistance = distB;
                    node.SmoothType = kind;
                    smoothNodes.Add(node);
                    // Geometry is built only to preview the corner. A null curve prints a hint,
                    // but the node still stays in the returned list.
                    var curve = node.CreateGeometry(kind, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
                    if (curve != null)
                    {
                        smoothCurveList.Add(curve);
                    }
                    else
                    {
                        RhinoApp.WriteLine(I18n.Tr("Some smooth couldn't be created. Try to reduce the radius in the dialog"));
                    }
                }

                // Options are rebuilt every pass from the current distA and distB, so values
                // changed on one pass carry into the next.
                var optionA = new OptionDouble(distA);
                var optionB = new OptionDouble(distB);
                var toggle = new OptionToggle(false, "Off", "On");

                using (var gp = new GetPoint())
                {
                    // constrain the picked point to the chain curve
                    var chainCurve = chainNode.GetCachedCurve();
                    // Keeps picked points on the chain's cached curve, so ClosestPoint below can
                    // map them back to a chain parameter.
                    gp.Constrain(chainCurve, false);
                    gp.AcceptNothing(true);
                    gp.EnableTransparentCommands(false);

                    // Redrawn on every cursor move, showing every preview collected so far.
                    gp.DynamicDraw += (object s, GetPointDrawEventArgs e) =>
                    {
                        foreach (var crv in smoothCurveList)
                        {
                            e.Display.DrawCurve(crv, NodeSettings.PreviewColor);
                        }
                    };

                    Point3d selectPt;
                    if (mode == RunMode.Scripted)
                    {
                        // Starting at Option enters the option loop before the first Get.
                        getResult = GetResult.Option;
                        var option = gp.AddOptionEnumList<SmoothCornerNode.Sort>("SmoothingType", kind);

                        // The option list is rebuilt after each option pick so that only the
                        // distances that fit the current kind are shown. Radius shows one
                        // distance, Chamfer shows two, and both show MaximumSmooth.
                        while (getResult == GetResult.Option)
                        {
                            if (gp.OptionIndex() == option)
                            {
                                kind = gp.GetSelectedEnumValue<SmoothCornerNode.Sort>();
                            }
                            if (kind == SmoothCornerNode.Sort.Radius)
                            {
                                gp.ClearCommandOptions();
                                gp.AddOptionEnumList<SmoothCornerNode.Sort>("SmoothingType", kind);
                                gp.AddOptionDouble("Radius", ref optionA);
                                gp.AddOptionToggle("MaximumSmooth", ref toggle);
                            }
                            else
                            {
                                gp.ClearCommandOptions();
                                gp.AddOptionEnumList<SmoothCornerNode.Sort>("SmoothingType", kind);
                                gp.AddOptionDouble("FirstCurveDistance", ref optionA);
                                gp.AddOptionDouble("SecondCurveDistance", ref optionB);
                                gp.AddOptionToggle("MaximumSmooth", ref toggle);
                            }
                            getResult = gp.Get();
                        }
                        // With MaximumSmooth on, one common size is computed for every collected
                        // node and returned at once, without further picks or previews.
                        if (toggle.CurrentValue == true)
                        {
                            if (kind == SmoothCornerNode.Sort.Radius)
                            {
                                // A radius uses the same value on both curves, so distB mirrors
                                // distA.
                                distB = distA = CalculateMaximumRadius(doc, smoothNodes, chainNode);
                                kind = SmoothCornerNode.Sort.Radius;
                            }
                            else
                            {
                                // The chamfer limit keeps the ratio of the two option distances,
                                // and the B distance comes back through the out parameter.
                                distA = CalculateMaximumChamfer(doc, smoothNodes, chainNode, optionA.CurrentValue, optionB.CurrentValue, out double optionDistB);
                                distB = optionDistB;
                                kind = SmoothCornerNode.Sort.Chamfer;
                            }
                            foreach (var smoothNode in smoothNodes)
                            {
                                smoothNode.CurveADistance = distA;
                                smoothNode.CurveBDistance = distB;
                                smoothNode.SmoothType = kind;
                            }
                            return smoothNodes;
                        }
                    }
                    else
                    {
                        // interactive
                        getResult = gp.Get();
                    }
                    // Cancelling throws away every corner of this call, including the cache pairs,
                    // so a later call does not see them as duplicates.
                    if (getResult == GetResult.Cancel)
                    {
                        // user cancelled, drop the corners of this call
                        tempCacheDict.Clear();
                        return new List<SmoothCornerNode>();
                    }
                    selectPt = gp.Point();

                    // Values typed on this pass become the distances for the nodes built on the
                    // next pass.
                    distA = optionA.CurrentValue;
                    distB = optionB.CurrentValue;

                    // Converts the picked point back into a chain parameter, searching within 0.1,
                    // and that parameter drives the next FindChainCorner call.
                    chainCurve.ClosestPoint(selectPt, out paramA, 0.1);
                }
            }

            return smoothNodes;
        }

        /// <summary>
        /// Resolves paramA to a corner made of two adjacent segments: the segment under the point
        /// and a neighbour. It rejects a pair already present in either cache, records a new pair,
        /// and returns through the refs the document objects of the nodes on both segments.
        /// </summary>
        private static bool FindChainCorner(RhinoDoc doc, ChainCurveNode chainNode,  double paramA, ref CurveObject curveA, ref RhinoObject curveB, out double outT, out double paramB)
        {
            // Deselects the chain curve and redraws before resolving the corner.
            curveA.Select(false);
            doc.Views.Redraw();

            // get curveObject of chain w/ specific id
            var curveGeom = curveA.CurveGeometry;

            // get select point on chain
            var pointCurve = curveGeom.PointAt(paramA);

            // get specific curve node for point on curve
            var curveBNode = chainNode.GetNodeForPoint(pointCurve, out outT);

            // invalid selection if node not found
            if (curveBNode == null)
            {
                // Failure unlocks the chain object before returning.
                doc.Objects.Unlock(chainNode.RhinoId, true);
                RhinoApp.WriteLine(I18n.Tr("Looks like the selection does not match any line, impossible to create corner smooth"));
                paramB = RhinoMath.UnsetValue;
                return false;
            }

            // get indexes for segments in chain for curveA and paramA
            var segIdx = GeometryUtility.SegmentIndex(curveGeom, paramA, out var crvChainCrvs);
            // A chain with one segment or none has no internal corner.
            if(crvChainCrvs.Count <= 1)
            {
                RhinoApp.WriteLine(I18n.Tr("Selected chain has no corner to smooth"));
                paramB = RhinoMath.UnsetValue;
                return false;
            }
            // -1 means no neighbouring segment has been chosen yet.
            int segmentIndex2 = -1;

            // in case of closed curve pointCurve might be at starting/ending point
            // so find actual segment alongside the closed polyline
            for (int i = 0; i < crvChainCrvs.Count; i++)
            {
                var crv = crvChainCrvs[i];
                // A point within 0.1 of a segment's start sits on the vertex between that segment
                // and the previous one. Example: a pick on the start of segment 2 makes segIdx 2
                // and pairs it with the neighbour that GetPrevAdjacentSegmentIndex returns.
                if (crv.PointAtStart.DistanceTo(pointCurve) < 0.1)
                {
                    // found proper segment
                    segIdx = i;
                    // also get previous segment
                    segmentIndex2 = GeometryUtility.GetPrevAdjacentSegmentIndex(crvChainCrvs, curveGeom.IsClosed, segIdx);

                    // find actual parameter to provide it for curve node search
                    curveGeom.ClosestPoint(crv.PointAt(crv.Domain.Mid), out paramA);

                    // find node
                    pointCurve = curveGeom.PointAt(paramA);
                    // Looked up again at the segment's midpoint, because a point exactly on a
                    // vertex lies on two segments at once.
                    curveBNode = chainNode.GetNodeForPoint(pointCurve, out outT);
                    if (curveBNode == null)
                    {
                        doc.Objects.Unlock(chainNode.RhinoId, true);
                        RhinoApp.WriteLine(I18n.Tr("Looks like the selection does not match any line, impossible to create corner smooth"));
                        paramB = RhinoMath.UnsetValue;
                        return false;
                    }
                    break;
                }
            }

            // if no prev curve found -- pick next one
            // this may happen if curveGeom is a polyline
            if (segmentIndex2 == -1)
            {
                // A negative segIdx means SegmentIndex matched no segment.
                if (segIdx < 0)
                {
                    RhinoApp.WriteLine(I18n.Tr("Cannot find proper segment to add smooth"));
                    paramB = RhinoMath.UnsetValue;
                    return false;
                }
                var subCrv = crvChainCrvs[segIdx];
                double distToStart = pointCurve.DistanceTo(subCrv.PointAtStart);
                double distToEnd = pointCurve.DistanceTo(subCrv.PointAtEnd);

                // The neighbour is taken on the nearer end. Example: a point 1 unit from the
                // segment's start and 4 units from its end pairs it with the previous segment.
                if (distToStart < distToEnd)
                    segmentIndex2 = GeometryUtility.GetPrevAdjacentSegmentIndex(crvChainCrvs, curveGeom.IsClosed, segIdx);
                else
                    segmentIndex2 = GeometryUtility.GetNextAdjacentSegmentIndex(crvChainCrvs, curveGeom.IsClosed, segIdx);
            }

            // reject a corner that is already smoothed, either committed or picked in this call
            if ((cacheDict.ContainsKey(segmentIndex2) && cacheDict[segmentIndex2].Contains(segIdx)) ||
             (cacheDict.ContainsKey(segIdx) && cacheDict[segIdx].Contains(segmentIndex2)) ||
             (tempCacheDict.ContainsKey(segmentIndex2) && tempCacheDict[segmentIndex2].Contains(segIdx)) ||
             (tempCacheDict.ContainsKey(segIdx) && tempCacheDict[segIdx].Contains(segmentIndex2)))
            {
                // Both index orders are checked in both caches. paramB is set to 0.0 here, while
                // outT has already been set by the earlier lookup.
                paramB = 0.0;
                RhinoApp.WriteLine(I18n.Tr("Duplicated smooth detected"));
                return false;
            }

            // find corresponding node for this curve segment
            var seg2Crv = crvChainCrvs[segmentIndex2];
            // The node on the neighbouring segment is found at that segment's midpoint, and its
            // parameter comes back through paramB.
            var curveANode = chainNode.GetNodeForPoint(seg2Crv.PointAt(seg2Crv.Domain.Mid), out paramB);
            // this never should happen because corners are inside the chain
            if (curveANode == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot smooth selected corner"));
                return false;
            }

            // commit the pair to the cache so the next hover point can't resolve to the same pair
            if (tempCacheDict.ContainsKey(segIdx))
                tempCacheDict[segIdx].Add(segmentIndex2);
            else
                tempCacheDict.Add(segIdx, new HashSet<int> { segmentIndex2 });

            // The pair is stored under both indices so lookups match in either order. Example:
            // segIdx 3 with neighbour 2 leaves tempCacheDict[3]={2} and tempCacheDict[2]={3}.
            if (tempCacheDict.ContainsKey(segmentIndex2))
                tempCacheDict[segmentIndex2].Add(segIdx);
            else
                tempCacheDict.Add(segmentIndex2, new HashSet<int> { segIdx });

            // commit the segments which need to be smoothed
            curveA = Utility.FindObject(doc, curveANode.RhinoId) as CurveObject;
            // curveA now holds the neighbour segment's node and curveB the node under the pick.
            curveB = Utility.FindObject(doc, curveBNode.RhinoId);
            return true;
        }

        /// <summary>
        /// Shows the options on the object prompt and loops while the user picks options. It
        /// returns the first non-option result. The kind changes through ref, and the distances
        /// change through the shared OptionDouble instances.
        /// </summary>
        internal static GetResult GetSmoothOptions(CustomGetObject go, ref SmoothCornerNode.Sort kind, OptionDouble optionA, OptionDouble optionB)
        {
            // this index is only used to check if user has changed an option
            var optIdxSort = go.AddOptionEnumList<SmoothCornerNode.Sort>("SmoothingType", kind);

            // Radius mode shows one distance; the other modes show one distance for each curve.
            if (kind == SmoothCornerNode.Sort.Radius)
            {
                go.AddOptionDouble("Radius", ref optionA);
            }
            else
            {
                go.AddOptionDouble("FirstCurveDistance", ref optionA);
                go.AddOptionDouble("SecondCurveDistance", ref optionB);
            }

            GetResult event_result = go.Get();

            while (event_result == GetResult.Option)
            {
                // Only a change of the smoothing type changes kind; picking a distance edits its
                // OptionDouble directly.
                if (go.OptionIndex() == optIdxSort)
                { 
                    // only this event in which it does not clear all options
                    // because this change only may affect other options
                    kind = go.GetSelectedEnumValue<SmoothCornerNode.Sort>();
                }
                if (kind == SmoothCornerNode.Sort.Radius)
                {
                    // All options are cleared and added again so the visible distances match the
                    // current kind.
                    go.ClearCommandOptions();
                    go.AddOptionEnumList<SmoothCornerNode.Sort>("SmoothingType", kind);
                    go.AddOptionDouble("Radius", ref optionA);
                }
                else
                {
                    go.ClearCommandOptions();
                    go.AddOptionEnumList<SmoothCornerNode.Sort>("SmoothingType", kind);
                    go.AddOptionDouble("FirstCurveDistance", ref optionA);
                    go.AddOptionDouble("SecondCurveDistance", ref optionB);
                }
                event_result = go.Get();
            }
            return event_result;
        }

        /// <summary>
        /// Grows a common fillet radius in steps of 0.1 and tries it on every node at each step. It
        /// stops when a fillet cannot be built, when a fillet meets its curve outside the split
        /// interval holding its parameter, when two fillets cross, or when the iteration limit is
        /// reached. It returns the last radius that passed.
        /// </summary>
        public static double CalculateMaximumRadius(RhinoDoc doc, List<SmoothCornerNode> smoothNodes, ChainCurveNode chainNode)
        {
            double GapStart = 0.1;
            double radius = 0.05;
            // The trial value always runs 0.1 ahead of radius, which holds the last passing trial.
            // The first trial is 0.15 and the first fallback is 0.05.
            double ResultRadius = radius + GapStart;
            int iteration = 0;
            int max_iters = 998;
            var chainSplits = chainNode.GetSequentialSplits();
            // The meter range matches the iteration limit.
            StatusBar.ShowProgressMeter(0, max_iters, "Calculating maximum radius", true, true);
            // increase the radius step by step
            bool next = true;
            while (next)
            {
                var smoothCurveList = new System.Collections.Generic.List<Curve>(); // used to preview the curves while selecting
                
                foreach (var smooth in smoothNodes)
                {
                    // A fillet that cannot be built at the trial radius ends the search and
                    // returns the previous trial. Example: failing at 0.35 returns 0.25.
                    var curve = smooth.CreateGeometry(SmoothCornerNode.Sort.Radius, ResultRadius, ResultRadius, "");
                    if (curve != null)
                    {
                        smoothCurveList.Add(curve);
                    }
                    else
                    {
                        StatusBar.HideProgressMeter();
                        return radius;
                    }
                    // check intersections with chainSplits
                    var idA = smooth.CurveAId;
                    // The fillet is tested against the cached curves of both source curves.
                    var curveA = NodeRegistry.Get(doc, idA).GetCachedCurve();
                    var idB = smooth.CurveBId;
                    var curveB = NodeRegistry.Get(doc, idB).GetCachedCurve();

                    foreach (var split in chainSplits)
                    {
                        var chainId = split.Id;
                        // Only the split of this curve whose open interval holds the smooth's
                        // parameter bounds the fillet.
                        if (chainId == idA && smooth.CurveAParam > split.PrevIsectParam && smooth.CurveAParam < split.NextIsectParam) //smooth only intersects not the whole curve
                        {
                            CurveIntersections crvIsect = Intersection.CurveCurve(curveA, curve, 0.01, 0.01);
                            if (crvIsect != null && crvIsect.Count > 0)//got them
                            {

                                // The first intersection's parameter on curveA; a value outside
                                // (PrevIsectParam, NextIsectParam) means the fillet has reached
                                // past the split.
                                var intersectParam = crvIsect[0].ParameterA;
                                if (iteration >= max_iters || intersectParam > split.NextIsectParam || intersectParam < split.PrevIsectParam)
                                {
                                    // if intersection is outside - it means that smooth exceeded chain split
                                    // so reset gap to prev values to avoid this
                                    ResultRadius = radius;
                                    next = false;
                                    // This break leaves only the split loop; the check after the
                                    // loop also leaves the node loop.
                                    break;
                                }
                            }
                        }
                        // The same bound is applied on curve B with the smooth's B parameter.
                        if (chainId == idB && smooth.CurveBParam > split.PrevIsectParam && smooth.CurveBParam < split.NextIsectParam)
                        {
                            CurveIntersections crvIsect = Intersection.CurveCurve(curveB, curve, 0.01, 0.01);
                            if (crvIsect != null && crvIsect.Count > 0)//got them
                            {
                                var intersectParam = crvIsect[0].ParameterA;
                                if (iteration >= max_iters || intersectParam > split.NextIsectParam || intersectParam < split.PrevIsectParam)
                                {
                                    ResultRadius = radius;
                                    next = false;
                                    break;
                                }
                            }
                        }
                    }
                    // if splits intersections were found then we don't need to check intersections wirh other smooths
                    if (!next) break;
                }
                if(next)
                {
                    // check for smooth-to-smooth intersections as well. Otherwise smooths can override each others and even give non-G! results
                    for (int i = 0; i < smoothCurveList.Count; ++i)
                    {
                        var curve = smoothCurveList[i];
                        for(int j = i + 1; j < smoothCurveList.Count; ++j)
                        {
                            var curve2 = smoothCurveList[j];
                            // Every unordered pair of fillets is tested once (j > i), with the
                            // tighter tolerance of 0.001.
                            CurveIntersections crvIsect = Intersection.CurveCurve(curve, curve2, 0.001, 0.001);
                            if(iteration >= max_iters || crvIsect.Count > 0)
                            {
                                ResultRadius = radius;
                                next = false;
                                break;
                            }
                        }
                        if (!next) break;
                    }
                    // search for a sufficient radius has not failed but iterarions where over
                    // this corner is hopeless - quit the loop
                    if (next && iteration > max_iters) break;
                }
                if (next)
                {
                    //next iteration
                    radius += GapStart;
                    // Both values step together, keeping the trial 0.1 ahead of the last passing
                    // radius.
                    ResultRadius += GapStart;
                    iteration++;
                    int percent = (int)(Math.Round((iteration * 100.0) / max_iters));
                    // Advances the progress meter by one step as a relative update.
                    StatusBar.UpdateProgressMeter(1, false);
                }
            }
            StatusBar.HideProgressMeter();
            return ResultRadius;
        }

        /// <summary>
        /// Finds the largest chamfer distances that fit inside the split intervals used by every
        /// node, while keeping the ratio distA:distB. Each use of an interval yields an allowed
        /// length, and the smallest one found sets both results: A is returned and B goes out
        /// through minLenB.
        /// </summary>
        public static double CalculateMaximumChamfer(RhinoDoc doc, List<SmoothCornerNode> smoothNodes, ChainCurveNode chainNode, double distA, double distB, out double minLenB)
        {
            double minLenA = Double.MaxValue;
            minLenB = Double.MaxValue;
            // Shares used when the A side and the B side of two chamfers cut into the same
            // interval. Example: distA 1 and distB 3 give 0.25 and 0.75.
            double smallestScale = distA / (distB + distA);
            double greatestScale = distB / (distB + distA);

            // The ratio used to convert between the A and B lengths, for example 1/3 for distances
            // 1 and 3.
            double fullScale = distA / distB;

            var chainSplits = chainNode.GetSequentialSplits();

            var usedSplitsForA = new List<ChainCurveNode.ChainSplit>();
            var usedSplitsForB = new List<ChainCurveNode.ChainSplit>();

            foreach( var smooth in smoothNodes)
            {
                // check intersections with chainSplits
                var curve = smooth.GetCachedCurve();
                var idA = smooth.CurveAId;
                var idB = smooth.CurveBId;
                foreach (var split in chainSplits)
                {
                    var splitCurve = NodeRegistry.Get(doc, split.Id).GetCachedCurve();
                    var prevParam = split.PrevIsectParam;
                    var nextParam = split.NextIsectParam;
                    // The stretch between a split's neighbouring intersections; its arc length
                    // caps how far a chamfer may reach along it.
                    var interval = new Interval(prevParam, nextParam);
                    double minDistAB;
                    var lenFull = splitCurve.GetLength(interval);

                    var chainId = split.Id;
                    if (chainId == idA && smooth.CurveAParam > prevParam && smooth.CurveAParam < nextParam) //smooth only intersects not the whole curve
                    {
                        // An interval already used for an A side is shared by two chamfers, so
                        // each gets half of it.
                        if (usedSplitsForA.Contains(split))// minimum shortened for full length
                        {
                            minDistAB = lenFull / 2;
                        }
                        else if (usedSplitsForB.Contains(split))// minimum shortened for partial length
                        {
                            // An interval already used for a B side lets the A side have only its
                            // proportional share.
                            minDistAB = lenFull * smallestScale;
                        }
                        else
                        {
                            usedSplitsForA.Add(split);
                            // The first use of an interval is marked, and the chamfer gets its
                            // full length.
                            minDistAB = lenFull;
                        }
                        if (minDistAB < minLenA)
                        {
                            minLenA = minDistAB;
                            // B follows A through the ratio. Example: minLenA 2 with distances 1
                            // and 3 gives minLenB = 2 / (1/3) = 6.
                            minLenB = minLenA / fullScale;
                        }
                    }
                    if (chainId == idB && smooth.CurveBParam > prevParam && smooth.CurveBParam < nextParam)
                    {
                        if (usedSplitsForB.Contains(split))// minimum shortened for full length
                        {
                            // This is the same half-length rule seen from the B side.
                            minDistAB = splitCurve.GetLength(interval) / 2;
                        }
                        else if (usedSplitsForA.Contains(split))// minimum shortened for partial length
                        {
                            // The B side's proportional share uses the larger fraction,
                            // distB/(distA+distB).
                            minDistAB = splitCurve.GetLength(interval) * greatestScale;
                        }
                        else
                        {
                            usedSplitsForB.Add(split);
                            minDistAB = splitCurve.GetLength(interval);
                        }
                        if (minDistAB < minLenB)
                        {
                            minLenB = minDistAB;
                            // A is derived back from B, so the pair stays in the original ratio
                            // whichever side sets the limit.
                            minLenA = minLenB * fullScale;
                        }
                    }
                }
            }
            // If no node's parameter falls inside any split interval, both results stay at
            // Double.MaxValue.
            return minLenA;
        }
    }
}
