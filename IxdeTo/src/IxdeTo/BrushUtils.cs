/*
 * Lets the user paint over selected curves with a circular brush and records, for each curve, the
 * parameter ranges the brush covered. GetClosedCurvesSelected resolves each curve to a
 * PatternNode, locks every other node, and runs a point-drag loop whose DynamicDraw handler calls
 * DynamicDrawing on each redraw. While dragging, DetectIntervalsFromCircle turns the circle's
 * crossings with a curve into intervals or one-sided start/end parameters, and UpdateMemo
 * accumulates them in a shared touchedNodes list. After the loop, one-sided hits become intervals,
 * intervals are merged, and touched curves are queued in NodesToFit. RunAsMacro feeds the same
 * accumulation from typed points through UpdateMacroIntervals instead of mouse drags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace IxdeTo
{
    /// <summary>
    /// One instance keeps the brush radius between redraws and collects fitting results; NodesToFit
    /// and DictFitList are only appended to here, never cleared.
    /// </summary>
    public class BrushUtils
    {
        #region members

        /// <summary>
        /// World-space brush radius, recomputed from m_brushRayScreen by UpdateCircleRay and
        /// overwritten with 2.0 by RunAsMacro.
        /// </summary>
        double m_brushRay;
        /// <summary>
        /// Brush radius in screen pixels, which keeps the brush the same on-screen size at any
        /// zoom.
        /// </summary>
        double m_brushRayScreen = 20.0;
        int m_brushThickness = 2;


        /// <summary>
        /// Maps a position in NodesToFit to that curve's index in the curves list given to
        /// GetClosedCurvesSelected, so callers can match fitted nodes back to their input.
        /// </summary>
        public Dictionary<int, int> DictFitList = new Dictionary<int, int>();
        public List<PatternNode> NodesToFit = new List<PatternNode>();

        RhinoDoc m_doc;

        #endregion

        #region public methods
        public BrushUtils(RhinoDoc doc)
        {
            m_doc = doc;
        }
        /// <summary>
        /// Runs the interactive brush over the given curves. Returns false only when the user
        /// cancels; curves left with a brushed interval after merging are queued in NodesToFit and
        /// DictFitList.
        /// </summary>
        public bool GetClosedCurvesSelected(RhinoDoc doc, List<Curve> curves, List<Guid> curvesId)
        {
            m_doc = doc;
            var selectedNodes = new List<PatternNode>();
            // Remembers each node's index in the input lists; it feeds DictFitList after brushing.
            var idxDict = new Dictionary<PatternNode, int>();

            for (var i = 0; i < curves.Count; i++)
            {
                // Null curves are skipped but i still advances, so the indexes stored in idxDict
                // stay aligned with curves and curvesId.
                if (curves[i] == null)
                {
                    continue;
                }

                var curvesIdItem = curvesId[i];
                var obj = Utility.FindObject(doc, curvesIdItem);
                var node = NodeRegistry.AcquireNode(doc, obj as CurveObject, false);
                idxDict.Add(node, i);
                selectedNodes.Add(node);
            }

            _ = m_doc.Views.ActiveView.ScreenRectangle;
            
            var brushList = new List<Circle>();
            var touchedNodes = new List<PartializeUtils.NodeMemo>();

            var selNodeIds = new List<Guid>();
            foreach (var node in selectedNodes)
            {
                selNodeIds.Add(node.RhinoId);
            }

            // Every other node stays locked for the duration of the using block, so the drag only
            // interacts with the selected curves.
            using (NodeLocker.AllExceptList(m_doc, selNodeIds))
            {
                using (var go = new CustomGetDragPoint())
                {
                    // The handler closes over the local brushList and touchedNodes, so every hit
                    // recorded during the drag lands in these lists.
                    go.DynamicDraw += (sender, e) => DynamicDrawing(selectedNodes, go, e, brushList, touchedNodes);

                    go.AcceptNothing(true);

                    // Each picked point just continues the session; it ends when the user accepts
                    // nothing or cancels, and any result other than Cancel counts as success.
                    var res = go.Get(true);
                    while(res == GetResult.Point)
                    {
                        res = go.Get(true);
                    }

                    if (res == GetResult.Cancel)
                    {
                        return false;
                    }
                }
            }

            // i1 counts the queued nodes, so it is the key of the matching DictFitList entry.
            // Example: if only input curves 2 and 0 are brushed, first touched in that order,
            // NodesToFit holds them at 0 and 1 and DictFitList is {0: 2, 1: 0}.
            var i1 = 0;
            foreach (var nodeMemo in touchedNodes)
            {
                // One-sided hits are turned into intervals first, so the merge also sees them.
                RemoveUnmatchedParams(nodeMemo);

                PartializeUtils.MergeIntervals(ref nodeMemo.Intervals);

                // Only brushed curves, those left with a merged interval, are queued for fitting.
                if (nodeMemo.Intervals.Count == 0)
                {
                    continue;
                }
                NodesToFit.Add(nodeMemo.Node);
                DictFitList.Add(i1, idxDict[nodeMemo.Node]);
                i1++;
            }
            return true;
        }

        /// <summary>
        /// Converts the pixel radius to world units for the active viewport. A one-pixel x vector
        /// transformed from screen to world space has the world length of one pixel. Example: at
        /// 0.5 units per pixel the radius becomes 20 × 0.5 = 10.
        /// </summary>
        public void UpdateCircleRay()
        {
            var xf = m_doc.Views.ActiveView.ActiveViewport.GetTransform(CoordinateSystem.Screen, CoordinateSystem.World);
            var refVector = new Vector3d(1, 0, 0);
            refVector.Transform(xf);
            var unitsPerPixel = refVector.Length;
            m_brushRay = m_brushRayScreen * unitsPerPixel;
        }

        public void DynamicDrawing(List<PatternNode> nodes, CustomGetDragPoint go
            , GetPointDrawEventArgs e, List<Circle> brushList, List<PartializeUtils.NodeMemo> touchedNodes)
        {
            // The circle uses the radius left by the previous call; the UpdateCircleRay call below
            // refreshes it for the next redraw.
            var crc = new Circle(e.CurrentPoint, m_brushRay);

            UpdateCircleRay();

            // Hits are recorded only while the drag flag is set, with the brush drawn violet;
            // otherwise the brush only hovers, drawn yellow, and nothing is recorded.
            if (go.Callback.DragFlag)
            {
                e.Display.DrawCircle(crc, Color.Violet, m_brushThickness);

                foreach (var node in nodes)
                {
                    brushList.Add(crc);

                    var intervals = DetectIntervalsFromCircle(node, crc, brushList, out var singleStarts
                        , out var singleEnds);
                    UpdateMemo(node, touchedNodes, intervals, singleStarts, singleEnds);
                }
            }
            else
            {
                e.Display.DrawCircle(crc, Color.Yellow, m_brushThickness);
            }

            var currentDisplay = e.Display;
            // The preview is redrawn on every frame from everything accumulated so far, whether
            // hovering or dragging.
            DrawPreview(touchedNodes, currentDisplay);
        }

        /// <summary>
        /// Draws in yellow each covered piece of each touched curve: each interval is trimmed
        /// directly, each single start is trimmed up to the domain end, and each single end is
        /// trimmed from the domain start.
        /// </summary>
        public void DrawPreview(List<PartializeUtils.NodeMemo> touchedNodes, DisplayPipeline display)
        {
            const int lineWidth = 3;
            for (int i = 0; i < touchedNodes.Count; i++)
            {
                var touchedNode = touchedNodes[i];
                var partialCurve = touchedNode.GetPartializedCurve();
                if ((partialCurve != null))
                {
                    for (int j = 0; j < touchedNode.Intervals.Count; j++)
                    {
                        display.DrawCurve(
                            partialCurve.Trim(touchedNode.Intervals[j].T0, touchedNode.Intervals[j].T1),
                            Color.Yellow, lineWidth);
                    }
                    for (int j = 0; j < touchedNode.SingleStarts.Count; j++)
                    {
                        double singleStart = touchedNode.SingleStarts[j];
                        display.DrawCurve(
                            partialCurve.Trim(singleStart, partialCurve.Domain.Max),
                            Color.Yellow, lineWidth);
                    }
                    for (int j = 0; j < touchedNode.SingleEnds.Count; j++)
                    {
                        double singleEnds = touchedNode.SingleEnds[j];
                        display.DrawCurve(
                            partialCurve.Trim(partialCurve.Domain.Min, singleEnds),
                            Color.Yellow, lineWidth);
                    }
                }
            }
        }

        /// <summary>
        /// Intersects one brush circle with a node's partialized curve and classifies the sorted
        /// crossing parameters. Pairs bound the parts inside the circle and are returned as
        /// intervals, while an unpaired crossing next to an end point inside the circle goes to
        /// singleEnds (start inside) or singleStarts (end inside). Example: on an open curve with
        /// domain [0,10], crossings at 3 and 5 with both ends outside give [3,5]; one crossing at 2
        /// with the start inside gives singleEnds [2].
        /// </summary>
        public List<Interval> DetectIntervalsFromCircle(PatternNode selNode, Circle crc, List<Circle> brushList, out List<double> singleStarts, out List<double> singleEnds)
        {
            singleStarts = new List<double>();
            singleEnds = new List<double>();

            var intervals = new List<Interval>();

            var curve = PartializeUtils.GetPartializedCurve(selNode);

            if (curve == null)
            {
                return intervals;
            }

            var pt0 = curve.PointAt(curve.Domain.Min);
            var pt1 = curve.PointAt(curve.Domain.Max);

            var curveCir = crc.ToNurbsCurve();

            // Containment is tested in the world XY plane, so the brush acts as a flat disc seen
            // from above.
            var planeCir = new Plane(Point3d.Origin, Vector3d.ZAxis);

            var tol = 0.001;

            // ParameterA of each event is a parameter on curve, the first argument; both 0.01
            // values are intersection and overlap tolerances.
            var xEvents = Intersection.CurveCurve(curve, curveCir, 0.01, 0.01);

            // With no crossing, the curve is either wholly inside the circle, judged by its start
            // point, or untouched; in both cases the circle is removed from brushList.
            if (xEvents.Count < 1)
            {
                if (curveCir.Contains(pt0, planeCir, tol) == PointContainment.Inside)
                {
                    intervals.Add(new Interval(curve.Domain.Min, curve.Domain.Max));
                }

                brushList.Remove(crc);
            }

            var xParams = new List<double>();

            for (int i = 0; i < xEvents.Count; i++)
            {
                xParams.Add(xEvents[i].ParameterA);
            }

            xParams.Sort();

            // On a closed curve whose seam lies inside the circle, the first and last crossings
            // bound the piece across the seam. It is split into [last, Max] and [Min, first], and
            // both values are removed so the rest still pair up. Example: domain [0,10], crossings
            // 1, 4, 6, 9 with the start inside give [9,10] and [0,1], leaving 4 and 6 to pair
            // below.
            if (xEvents.Count > 1 && curve.IsClosed)
            {
                if (curveCir.Contains(pt0, planeCir, tol) == PointContainment.Inside)
                {
                    var n = xParams[xEvents.Count - 1];
                    var m = xParams[0];

                    intervals.Add(new Interval(n, curve.Domain.Max));
                    intervals.Add(new Interval(curve.Domain.Min, m));

                    xParams.Remove(n);
                    xParams.Remove(m);

                    xParams.Sort();
                }
            }

            // isOdd receives the original crossing count modulo 2, so 1 means odd.
            Math.DivRem(xEvents.Count, 2, out var isOdd);

            if (isOdd > 0)
            {
                for (int i = 0; i < xParams.Count; i++)
                {
                    if (curveCir.Contains(pt0, planeCir, tol) == PointContainment.Inside)
                    {
                        var x = xEvents[0];
                        singleEnds.Add(x.ParameterA);
                        xParams.Remove(x.ParameterA);
                    }
                    else if (curveCir.Contains(pt1, planeCir, tol) == PointContainment.Inside)
                    {
                        var x = xEvents[xEvents.Count - 1];
                        singleStarts.Add(x.ParameterA);
                        xParams.Remove(x.ParameterA);
                    }
                    else
                    {
                        /// this only happens if a closed curve has odd curve intersections
                        /// and neither of the curve end points is inside the circle
                        /// three (odd) points intersect, but none of the end points is in the circle 
                        brushList.Remove(crc);
                    }
                }
            }

            // Remaining parameters are paired in order, (0,1), (2,3) and so on; with an odd count
            // the last one is left unpaired.
            for (var i = 0; i < xParams.Count - 1; i += 2)
            {
                intervals.Add(new Interval(xParams[i], xParams[i + 1]));
            }

            return intervals;
        }

        /// <summary>
        /// Adds one circle's hits for a node to the shared touchedNodes list, creating a NodeMemo
        /// on the node's first hit; a call with no hits of any kind changes nothing.
        /// </summary>
        public void UpdateMemo(PatternNode node, List<PartializeUtils.NodeMemo> touchedNodes
            , List<Interval> coupledValues, List<double> singleStarts, List<double> singleEnds)
        {
            if (coupledValues.Count < 1 && singleStarts.Count < 1 && singleEnds.Count < 1)
            {
                return;
            }

            var retrievedNode = RetrieveNode(node, touchedNodes);

            if (retrievedNode == null)
            {
                // The new memo keeps the passed lists themselves, so later AddRange calls extend
                // those same list objects.
                retrievedNode = new PartializeUtils.NodeMemo(node, coupledValues, singleStarts, singleEnds);
                // Partialization params are captured once, at first touch; if the node reports
                // none, both stay 0 and NodeMemo.GetPartializedCurve returns the full curve.
                if (node.GetPartializationParams(out var startParam, out var endParam))
                {
                    retrievedNode.PartNodeStartParam = startParam;
                    retrievedNode.PartNodeEndParam = endParam;
                }
                touchedNodes.Add(retrievedNode);
            }
            else
            {
                retrievedNode.Intervals.AddRange(coupledValues);
                retrievedNode.SingleStarts.AddRange(singleStarts);
                retrievedNode.SingleEnds.AddRange(singleEnds);
            }
        }

        /// <summary>
        /// Matches by RhinoId, so a different PatternNode instance for the same Rhino object still
        /// finds the existing memo; returns null if the node was never touched.
        /// </summary>
        public PartializeUtils.NodeMemo RetrieveNode(PatternNode node, List<PartializeUtils.NodeMemo> touchedNodes)
        {
            foreach (var nodeMemo in touchedNodes)
            {
                if (nodeMemo.Node.RhinoId == node.RhinoId)
                {
                    return nodeMemo;
                }
            }

            return null;
        }

        /// <summary>
        /// Folds one-sided hits into intervals anchored at the curve ends. The largest single end
        /// gives [Min, end] and the smallest single start gives [start, Max], which covers every
        /// other value of the same kind. Example: single ends 2 and 3 on [0,10] add [0,3]. The
        /// single lists are left unchanged.
        /// </summary>
        public static void RemoveUnmatchedParams(PartializeUtils.NodeMemo nodeMemo)
        {
            var curve = nodeMemo.GetPartializedCurve();
            if (curve == null)
            {
                return;
            }

            _ = curve.Domain.Min;
            _ = curve.Domain.Max;

            if (nodeMemo.SingleEnds.Count > 0)
            {
                var max = MathHelper.Max(nodeMemo.SingleEnds);
                nodeMemo.Intervals.Add(new Interval(curve.Domain.Min, max));
            }

            if (nodeMemo.SingleStarts.Count > 0)
            {
                var min = MathHelper.Min(nodeMemo.SingleStarts);
                nodeMemo.Intervals.Add(new Interval(min, curve.Domain.Max));
            }
        }

        /// <summary>
        /// Deletes the document object behind the node, looked up by its RhinoId.
        /// </summary>
        public void DeleteCurve(PatternNode node)
        {
            var id = node.RhinoId;
            RhinoObject obj = Utility.FindObject(m_doc, id);
            m_doc.Objects.Delete(obj);
        }

        /// <summary>
        /// Replays a stroke from points: for every node, every point becomes a circle of the
        /// current m_brushRay that goes through the same detection and memo update as a live drag.
        /// brushPoints must not be empty, since its first element is read up front.
        /// </summary>
        public void UpdateMacroIntervals(List<Point3d> brushPoints, List<PatternNode> nodes
            , List<Circle> brushList, List<PartializeUtils.NodeMemo> touchedNodes)
        {
            var crc = new Circle(brushPoints[0], m_brushRay);

            foreach (var node in nodes)
            {
                foreach (var brushPt in brushPoints)
                {
                    crc = new Circle(brushPt, m_brushRay);
                    brushList.Add(crc);

                    var intervals = DetectIntervalsFromCircle(node, crc, brushList, out var singleStarts, out var singleEnds);
                    UpdateMemo(node, touchedNodes, intervals, singleStarts, singleEnds);
                }
            }
        }
        /// <summary>
        /// Reads points until the user accepts nothing or cancels. Returns false on cancel or when
        /// no point was given; otherwise it brushes along a cubic curve interpolated through the
        /// points.
        /// </summary>
        public bool RunAsMacro(List<PatternNode> nodes, List<Circle> brushList, List<PartializeUtils.NodeMemo> touchedNodes)
        {
            /// Detects pasted string of points, 
            /// simulates dragging of brush with string as path

            var inputScaled = new List<Point3d>();
            var getPoint = new GetPoint();
            getPoint.AcceptNothing(true);
            var res = getPoint.Get();
            while (res == GetResult.Point)
            {
                inputScaled.Add(getPoint.Point());
                res = getPoint.Get();
            }
            if (res == GetResult.Cancel || inputScaled.Count < 1)
            {
                return false;
            }

            // This fixed radius replaces the screen-based one and stays in m_brushRay until
            // UpdateCircleRay next runs.
            m_brushRay = 2.0;
            var crvString = Curve.CreateInterpolatedCurve(inputScaled, 3);

            var t = 0.0;
            // Samples every half radius of arc length so consecutive circles overlap. Example:
            // with radius 2 the step is 1, so a curve 5.5 long is sampled at lengths 0 through 5,
            // six points.
            var incr = m_brushRay / 2.0;
            var points = new List<Point3d>();
            while (t < crvString.GetLength(0.1))
            {
                points.Add(crvString.PointAtLength(t));
                t += incr;
            }

            UpdateMacroIntervals(points, nodes, brushList, touchedNodes);

            return true;
        }

        #endregion
    }
}
