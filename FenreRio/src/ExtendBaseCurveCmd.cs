/*
 * Extends or shrinks open base curves in place, in one of two flows chosen by the first prompt.
 * The one-side flow takes one curve and picks the end nearer to where it was clicked. It previews
 * the extension while the user moves a point or types an extra length, then replaces the curve
 * with ExtendCurve's result. The both-sides flow takes several curves and drops closed and
 * dependent ones. It asks for one amount and an Extend/Shrink action, replaces each remaining
 * curve, and stores the amount and action in Settings so the next run offers them again.
 */
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("07c6ae5c-cf70-40aa-9854-c976bcb3b7c4")]
    public class ExtendBaseCurveCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        private static ExtendBaseCurveCmd _instance;
        /// <summary>
        /// Settings keys for BothSides' last amount and action; the stored values are found by
        /// these exact strings.
        /// </summary>
        private const string AmountKey = "ExtensionAmountKey";
        private const string BothSidesActionKey = "BothSideActionKey";
        public ExtendBaseCurveCmd() { _instance = this; }

        public static ExtendBaseCurveCmd Instance { get { return _instance; } }

        public override string EnglishName { get { return "J_ExtendBaseCurve"; } }

        protected override string CommandContextHelpUrl => Utility.DocPath + "\\" + "Utility" + "\\" + "extendcrv.html";

        /// <summary>
        /// The side choice is asked first: Enter keeps one side, a toggle click (or Sides=value)
        /// sets the sides. Anything else returns Failure.
        /// </summary>
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // OneSide is the false state and TwoSides the true one; CurrentValue is read after the
            // prompt closes, because the ref binding updates it when the option is clicked.
            var bothSides = new OptionToggle(false, "OneSide", "TwoSides");
            using (var go = new GetOption())
            {
                go.AddOptionToggle("Sides", ref bothSides);
                go.AcceptNothing(true);
                var sidesRes = go.Get();
                if (sidesRes != Rhino.Input.GetResult.Option && sidesRes != Rhino.Input.GetResult.Nothing)
                    return Result.Failure;
            }

            return bothSides.CurrentValue ? BothSides(doc, mode) : OneSide(doc, mode);
        }

        private Result OneSide(RhinoDoc doc, RunMode mode)
        {
            CurveEnd crvend;
            CurveObject crvObj = null;
            double? length = null;
            Curve crvGeometry = null;
            System.Drawing.Color previewColor;

            using (var getObj = new CustomGetObject(doc, mode))
            {
                getObj.SetCommandPrompt(I18n.Tr("Please select the curve to extend"));
                if (getObj.Get() != Rhino.Input.GetResult.Object)
                    return Result.Failure;

                crvObj = getObj.Obj as CurveObject;
                var selParam = getObj.SelectionParam;
                var domain = crvObj.CurveGeometry.Domain;

                // Closed curves have no end to extend, so the command stops here with a message.
                if (crvObj.CurveGeometry.IsClosed)
                {
                    RhinoApp.WriteLine("You cannot extend a closed curve");
                    return Result.Failure;
                }

                // Only curves whose node is a BaseCurveNode are accepted; any other node is
                // refused with a message.
                if (!(getObj.GetNode(true) is BaseCurveNode))
                {
                    RhinoApp.WriteLine("You cannot extend a dependant entity");
                    return Result.Failure;
                }

                // The end nearer the pick in parameter space is extended: with a domain of [0, 4],
                // a pick at parameter 1.5 is below the midpoint 2 and selects Start.
                if (selParam < domain.Mid)
                    crvend = CurveEnd.Start;
                else
                    crvend = CurveEnd.End;
            }

            if (crvObj is null)
                return Result.Failure;

            var promptExtLen = I18n.Tr("Please select the extension point") + " (" + I18n.Tr("optionally type extension length") + ")";
            using (var dynPoint = new GetPoint())
            {
                crvGeometry = crvObj.CurveGeometry;
                // Geometry and colour are read once into locals that the DynamicDraw handler
                // captures.
                previewColor = NodeSettings.PreviewColor;

                dynPoint.SetCommandPrompt(promptExtLen);
                // A typed number, zero included, ends Get with GetResult.Number; the loop below
                // treats zero and negatives as clearing the length.
                dynPoint.AcceptNumber(true, true);
                // The handler captures length as a variable, so once a length is typed, every
                // later preview includes it.
                dynPoint.DynamicDraw += (sender, evt) =>
                {
                    var crv = ExtendCurve(crvGeometry, crvend, evt.CurrentPoint);
                    if (length.HasValue)
                        crv = ExtendCurve(crvGeometry, crvend, evt.CurrentPoint, length);
                    if (crv is not null)
                        evt.Display.DrawCurve(crv, previewColor);
                };

                var res = dynPoint.Get();
                // Typing numbers keeps the prompt open; only a picked point leaves the loop, and
                // any result other than a number or point ends the command with Failure.
                while (res != GetResult.Point)
                {
                    if (res != GetResult.Number)
                        return Result.Failure;
                    length = dynPoint.Number();
                    // Typing 2.5 sets the length and shows "<Length 2.5>" in the prompt; typing 0
                    // clears it and restores the optional-length prompt.
                    if (length.Value <= 0.0)
                        length = null;

                    var nextPrompt = I18n.Tr("Please select the extension point");
                    if (length.HasValue)
                        nextPrompt += " <" + I18n.Tr("Length") + " " + length?.ToString("0.##") + ">";
                    else
                        nextPrompt += " (" + I18n.Tr("optionally type extension length") + ")";
                    dynPoint.SetCommandPrompt(nextPrompt);

                    res = dynPoint.Get();
                }

                // The committed curve is computed the same way as the preview: the picked point
                // plus any typed length.
                var newCrv = ExtendCurve(crvGeometry, crvend, dynPoint.Point(), length);
                // Replace swaps the geometry under the existing object id.
                doc.Objects.Replace(crvObj.Id, newCrv);
            }

            doc.Views.Redraw();
            return Result.Success;
        }

        private Result BothSides(RhinoDoc doc, RunMode mode)
        {
            var curvesToExtend = new List<CurveObject>();
            using (var getObj = new CustomGetObject(doc, mode))
            {
                getObj.SetCommandPrompt(I18n.Tr("Please select the curves to extend"));
                // GetMultiple(1, -1) asks for at least one curve with no upper limit; option
                // clicks run it again, and any result other than objects cancels.
                var res = getObj.GetMultiple(1, -1);
                while (res == Rhino.Input.GetResult.Option)
                    res = getObj.GetMultiple(1, -1);
                if (res != GetResult.Object)
                    return Result.Cancel;

                var anyDependant = false;
                var anyClosed = false;
                foreach (var crvObj in getObj.ObjectList)
                {
                    // A curve is kept only if its node is a BaseCurveNode and it is open; the two
                    // flags record why others were dropped so the messages below can say so.
                    var node = NodeRegistry.AcquireNode(doc, crvObj, false) as BaseCurveNode;
                    if (node is not null && !crvObj.CurveGeometry.IsClosed)
                        curvesToExtend.Add(crvObj);

                    anyDependant |= node is null;
                    anyClosed |= crvObj.CurveGeometry.IsClosed;
                }

                // When nothing survives the filter, the reasons are printed and the command fails.
                if (curvesToExtend.Count == 0)
                {
                    if (anyDependant)
                        RhinoApp.WriteLine("You cannot extend dependant entities");
                    if (anyClosed)
                        RhinoApp.WriteLine("You cannot extend closed curves");
                    return Result.Failure;
                }

                // Partial drops are only reported; the remaining curves are still processed.
                if (anyDependant)
                    RhinoApp.WriteLine("Some curves depend on other curves and will not be extended");

                if (anyClosed)
                    RhinoApp.WriteLine("Some curves are closed and will not be extended");
            }

            var amount = 0.0;
            Settings.TryGetDouble(AmountKey, out amount);
            // Shrink is the false state and Extend the true one; when no action has been saved,
            // the default true offers Extend.
            var action = new OptionToggle(Settings.GetBool(BothSidesActionKey, true), "Shrink", "Extend");
            using (var getAmount = new GetNumber())
            {
                getAmount.SetCommandPrompt(I18n.Tr("Extension amount <") + amount.ToString() + ">");
                getAmount.AcceptNothing(true);
                getAmount.AddOptionToggle("Action", ref action);

                var res = getAmount.Get();
                // Enter accepts the current amount, option clicks prompt again, and a number
                // updates the amount and the prompt. Any other result cancels before the settings
                // are saved.
                while (res != GetResult.Nothing)
                {
                    if (res == GetResult.Option)
                        res = getAmount.Get();
                    else if (res == GetResult.Number)
                    {
                        amount = getAmount.Number();
                        getAmount.SetCommandPrompt(I18n.Tr("Extension amount <") + amount.ToString() + ">");
                        res = getAmount.Get();
                    }
                    else
                        return Result.Cancel;
                }
            }
            // Both values are saved even when the amount is zero.
            Settings.SetDouble(AmountKey, amount);
            Settings.SetBool(BothSidesActionKey, action.CurrentValue);

            // An amount of zero leaves every curve untouched, but the command still reports
            // Success.
            if (amount != 0)
            {
                foreach (var crvObj in curvesToExtend)
                {
                    // Each curve is handled independently; a null result skips only that curve and
                    // prints a message.
                    var newGeometry = action.CurrentValue ? crvObj.CurveGeometry.ExtendCurveBothSides(amount) : ShrinkBothSides(crvObj.CurveGeometry, amount);
                    if (newGeometry is null)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Some curves couldn't be shrinked"));
                        continue;
                    }

                    doc.Objects.Replace(crvObj.Id, newGeometry);
                }
            }

            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Returns the curve extended at the given end up to point, and further by distanceFromEnd
        /// when that is given; closed curves give null. The OneSide preview and the final replace
        /// both call it, so the preview matches what is committed.
        /// </summary>
        private Curve ExtendCurve(Curve geometry, CurveEnd end, Point3d point, double? distanceFromEnd = null)
        {
            if (geometry.IsClosed)
                return null;

            // It seems that Rhino's extension algorithm fails with lines, so the solution is to check whether
            // the closest point on the line is outside the segment, in which case the line is extended
            // in that direction.
            if (geometry.IsLinear())
            {
                var dir = geometry.PointAtEnd - geometry.PointAtStart;
                dir.Unitize();
                var line = new Line(geometry.PointAtStart, geometry.PointAtEnd);
                // Worked example: for a line from (0,0,0) to (10,0,0) and a point (13,2,0), the
                // parameter is 1.3, so the point lies beyond the segment. A parameter in [0, 1]
                // returns the line unchanged.
                var param = line.ClosestParameter(point);
                if (0.0 <= param && param <= 1.0)
                    return geometry;

                var closestPt = line.ClosestPoint(point, false);
                var distanceToStart = closestPt.DistanceTo(geometry.PointAtStart);
                var distanceToEnd = closestPt.DistanceTo(geometry.PointAtEnd);
                // The side is chosen from the point, not from end. In the example, the closest
                // point (13,0,0) is 13 from the start and 3 from the end, so the end moves 3 units
                // (3 plus the length, if one was typed) along dir to (13,0,0).
                if (distanceToStart < distanceToEnd)
                {
                    var amount = distanceFromEnd.HasValue ? distanceToStart + distanceFromEnd.Value : distanceToStart;
                    return new LineCurve(geometry.PointAtStart - dir * amount, geometry.PointAtEnd);
                }

                var amount2 = distanceFromEnd.HasValue ? distanceToEnd + distanceFromEnd.Value : distanceToEnd;
                return new LineCurve(geometry.PointAtStart, geometry.PointAtEnd + dir * amount2);
            }

            var newGeometry = geometry.Extend(end, CurveExtensionStyle.Smooth, point);
            // When the smooth extension fails, a straight line from the picked end to the pick is
            // joined to the curve.
            if (newGeometry is null)
                newGeometry = Curve.JoinCurves(new[] { geometry, new LineCurve(end == CurveEnd.Start ? geometry.PointAtStart : geometry.PointAtEnd, point) })[0];

            if (distanceFromEnd.HasValue)
            {
                // As for lines, the length goes on past the point: the target point is pushed that
                // much further along the tangent at the point.
                newGeometry.ClosestPoint(point, out var param);
                var dir = newGeometry.TangentAt(param);
                dir.Unitize();
                // At the start, the extension runs against the curve's tangent direction, hence
                // the flip.
                if (end == CurveEnd.Start)
                    dir *= -1;
                point += dir * distanceFromEnd.Value;
                // This second extension starts again from the original geometry towards the pushed
                // point and replaces the first result.
                newGeometry = geometry.Extend(end, CurveExtensionStyle.Smooth, point);
            }

            return newGeometry;
        }

        private Curve ShrinkBothSides(Curve src, double amount)
        {
            // Trimming amount from each end needs more than twice amount of length: a 10-unit
            // curve with amount 5 gives null, and with amount 4 keeps the middle 2 units.
            if (src.GetLength() <= amount * 2)
                return null;

            return src.Trim(CurveEnd.Both, amount);
        }
    }
}
