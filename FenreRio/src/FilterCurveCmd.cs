/*
 * Rebuilds selected curves at a control-point count found by search, keeping each rebuilt curve
 * within a tolerance of its original, with a live preview. SafeRun gathers the picked base curves
 * that are not circles and runs FilterCurve on each. It redraws the preview through DrawPreview
 * whenever an option changes. FilterCurve bisects the point count, calling
 * AdaptiveRebuildCurveCmd.Rebuild and ComputeDeviation at each step. On acceptance, the options
 * are saved to Settings and the results replace the inputs or are added beside them.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using static IxdeTo.GeometryUtility;

namespace FenreRio
{
    public class FilterCurveCmd : ExceptionSafeCommand
    {
        private static FilterCurveCmd _instance;
        private const string ToleranceKey = "Filter-tolerance";
        private const string MinAngleKey = "Filter-corner-angle";
        private const string DeleteInputKey = "Filter-delete-input";

        public FilterCurveCmd()
        {
            _instance = this;
        }

        public static FilterCurveCmd Instance => _instance;

        public override string EnglishName => "J_FilterCurve";

        protected override string CommandContextHelpUrl => Utility.DocPath + "\\" + "Utility" + "\\" + "adaptiverebuild.html#filter";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var patternNodes = new List<PatternNode>();
            using (var getObj = new CustomGetObject(doc, mode))
            {
                getObj.SetCommandPrompt(I18n.Tr("Please select curves to rebuild"));
                if (getObj.GetMultiple(1, -1) != GetResult.Object)
                    return Rhino.Commands.Result.Cancel;

                // Nodes are gathered only when DeselectAllBeforePostSelect is true; otherwise the
                // list stays empty and the command cancels with "No curves selected".
                if (getObj.DeselectAllBeforePostSelect)
                {
                    foreach (var node in getObj.GetNodes(true))
                        if (node is BaseCurveNode && !node.GetCachedCurve().TryGetCircle(out var _))
                            patternNodes.Add(node);
                }

                if (patternNodes.Count == 0)
                {
                    RhinoApp.WriteLine(I18n.Tr("No curves selected"));
                    return Result.Cancel;
                }
            }

            // The settings default to the document's absolute tolerance and a cutoff angle of 90 when
            // nothing has been saved.
            var tolerance = new OptionDouble(Settings.GetDouble(ToleranceKey, doc.ModelAbsoluteTolerance));
            var cutoffAngle = new OptionDouble(Settings.GetDouble(MinAngleKey, 90.0));
            var deleteInput = new OptionToggle(Settings.GetBool(DeleteInputKey, true), "No", "Yes");

            // Holds one result per node, keyed by object id, so the option loop can overwrite
            // entries and the commit loop can address the source object.
            var datas = new Dictionary<Guid, DeviationData>(patternNodes.Count);

            doc.Objects.UnselectAll();

            // The conduit exists only during the options prompt and is disposed at the end of this
            // block, before anything is committed.
            using (var cond = new PreviewConduit(doc))
            {
                foreach (var node in patternNodes)
                {
                    var data = FilterCurve(doc, node.GetCachedCurve(), tolerance.CurrentValue, cutoffAngle.CurrentValue);
                    datas.Add(node.RhinoId, data);
                }

                DrawPreview(cond, datas.Values);
                doc.Views.Redraw();

                using (var go = new GetOption())
                {
                    go.SetCommandPrompt(I18n.Tr("Set the filtering options"));
                    go.AddOptionDouble("Tolerance", ref tolerance);
                    go.AddOptionDouble("CutoffAngle", ref cutoffAngle);
                    go.AddOptionToggle("DeleteInput", ref deleteInput);
                    go.AcceptNothing(true);

                    var res = go.Get();
                    // Every option change recomputes all curves from their cached originals with
                    // the current values, so each result starts from the input, not from the
                    // previous result.
                    while (res == GetResult.Option)
                    {
                        foreach (var node in patternNodes)
                            datas[node.RhinoId] = FilterCurve(doc, node.GetCachedCurve(), tolerance.CurrentValue, cutoffAngle.CurrentValue);
                        DrawPreview(cond, datas.Values);
                        doc.Views.Redraw();
                        res = go.Get();
                    }

                    // Only Cancel aborts; Enter and any other result fall through to saving and
                    // committing.
                    if (res == GetResult.Cancel)
                        return Result.Cancel;
                }
            }

            Settings.SetDouble(ToleranceKey, tolerance.CurrentValue);
            Settings.SetDouble(MinAngleKey, cutoffAngle.CurrentValue);
            Settings.SetBool(DeleteInputKey, deleteInput.CurrentValue);

            foreach (var kv in datas)
            {
                // Scripted runs always replace, whatever DeleteInput says. Interactive runs with
                // DeleteInput=No add the rebuilt curve and keep the original.
                if (deleteInput.CurrentValue || mode == RunMode.Scripted)
                    doc.Objects.Replace(kv.Key, kv.Value.RebuiltCurve);
                else
                    doc.Objects.Add(kv.Value.RebuiltCurve);
            }

            return Result.Success;
        }

        private static void DrawPreview(PreviewConduit preview, IEnumerable<DeviationData> crvDatas)
        {
            // The lists are cleared first, so only the current results are drawn.
            preview.ClearLists();
            foreach (var crvData in crvDatas)
            {
                var newCrv = crvData.RebuiltCurve;
                preview.CurveList.Add(newCrv);
                // This is a single property, so after the loop it holds the pair from the last
                // curve only.
                preview.SolidRedLine = new LineCurve(crvData.RebuiltPt, crvData.ClosestPoint);
                var polyline = new List<Point3d>();
                // Each rebuilt control point is drawn, and the points are also collected into a
                // dotted control polygon.
                foreach (var p in newCrv.ToNurbsCurve().Points)
                {
                    preview.PointsToDraw.Add(p.Location);
                    polyline.Add(p.Location);
                }

                preview.DottedPolylines.Add(polyline);
            }
        }

        /// <summary>
        /// This bisects on the control-point count. The search starts at half the original count,
        /// and the upper bound doubles once if the error exceeds twice the tolerance. For example,
        /// with 20 points it tries 10 first, and if that fits it tries 5.
        /// </summary>
        private DeviationData FilterCurve(RhinoDoc doc, Curve crv, double tolerance, double angle)
        {
            // Starts out holding the input curve, so a NURBS conversion failure returns the input
            // unchanged.
            var rebuiltResult = new DeviationData()
            {
                RebuiltCurve = crv,
            };

            var curToRebuild = crv.ToNurbsCurve();
            if (curToRebuild is null)
            {
                Logger.Error("ToNurbs failed");
                return rebuiltResult;
            }

            // Truncated half of the control-point count: 20 points and 21 points both start the
            // search at 10.
            var pointsCount = (int)(curToRebuild.Points.Count * 0.5);

            var end = curToRebuild.Points.Count;
            int start = 0;

            Curve newCurve = null;

            var preview = new PreviewConduit(doc);
            RegisterConduit(preview);
            var gp = new GetPoint();

            // The search stops when the midpoint meets either bound.
            while (pointsCount != end && pointsCount != start)
            {
                var rebuildResult = AdaptiveRebuildCurveCmd.Rebuild(doc, new List<Curve>() { crv }, angle, pointsCount, curToRebuild.Degree, out _);
                if (rebuildResult.Count == 0)
                {
                    Logger.Error("Rebuild failed");
                    return rebuiltResult;
                }

                // Rebuild can return several pieces; they are joined at 0.01 and the first joined
                // curve is used.
                newCurve = GeometryUtility.JoinCurves(rebuildResult, 0.01)[0];
                rebuiltResult = ComputeDeviation(crv, newCurve);

                // Trace with 20 points: 10 is tried, and an error above twice the tolerance
                // doubles end to 40, so start becomes 10 and the next try is 25. If 25 fits, end
                // becomes 25 and the next try is 17. The doubling can't repeat, because end is now
                // above 20.
                if (rebuiltResult.MaxDistance > tolerance * 2 && end <= curToRebuild.Points.Count)
                    end *= 2;

                if (rebuiltResult.MaxDistance > tolerance)
                {
                    start = pointsCount;
                    pointsCount = (int)((pointsCount + end) * 0.5);
                }
                else
                {
                    end = pointsCount;
                    pointsCount = (int)((pointsCount + start) * 0.5);
                }
            }

            // Go back to a valid state
            if (rebuiltResult.MaxDistance > tolerance)
            {
                // The rebuild uses end, the search's upper bound, and pointsCount is set to it so
                // the log reports the count actually used.
                pointsCount = end;

                var rebuildResult = AdaptiveRebuildCurveCmd.Rebuild(doc, new List<Curve>() { crv }, angle, pointsCount, curToRebuild.Degree, out _);
                if (rebuildResult.Count == 0)
                {
                    Logger.Error("Rebuild failed");
                    return rebuiltResult;
                }

                newCurve = GeometryUtility.JoinCurves(rebuildResult, 0.01)[0];
                rebuiltResult = ComputeDeviation(crv, newCurve);
            }

            rebuiltResult.RebuiltCurve = newCurve;
            // Reports the final maximum deviation to four decimals along with the point count.
            RhinoApp.WriteLine(I18n.Tr("Obtained tolerance") + ": " + rebuiltResult.MaxDistance.ToInvariantString("F4") + " " + I18n.Tr("with") + " " + pointsCount + " " + I18n.Tr("points"));
            gp.Dispose();

            return rebuiltResult;
        }
    }
}
