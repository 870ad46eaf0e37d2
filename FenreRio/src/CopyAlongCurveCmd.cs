/*
 * Copies one picked curve repeatedly along a path curve. The user picks the curve to copy and then
 * the path, and the intersection nearest to the click on the path is taken as the start point.
 * Which side of that point was clicked decides whether the copies step toward the start or the end
 * of the path. Each copy is rotated by the change in path tangent and moved to a point a fixed arc
 * length further along. A live preview follows the Distance and Count options, and pressing Enter
 * adds the copies to the document and stores the options.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [Guid("0c4639ad-9f4b-4f5c-9bf3-e4af79bc2e16")]
    public class CopyAlongCurveCmd : ExceptionSafeCommand
    {
        private static CopyAlongCurveCmd _instance;

        public CopyAlongCurveCmd()
        {
            _instance = this;
        }

        public static CopyAlongCurveCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_CopyAlongCurve"; }
        }

        protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Utility\\copyalong.html";

        private const string DistanceKey = "distance";
        private const string CountKey = "count";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            Curve curveToCopy = null;
            Curve pathCurve = null;

            // Select the objects to copy
            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(IxdeTo.I18n.Tr("Please select object to copy along the curve"));
                if (go.Get() != GetResult.Object)
                {
                    return Result.Cancel;
                }
                curveToCopy = go.Obj.Geometry as Curve;
            }

            // Holds the path parameter at the click point, which later selects the intersection
            // and the direction.
            double curveClickParameter = -1;

            // Select the curve to follow
            using (var go = new CustomGetObject(doc, mode))
            {
                go.DisablePreSelect();
                go.SetCommandPrompt(IxdeTo.I18n.Tr("Please select the path curve to copy the object along"));
                if (go.Get() != GetResult.Object)
                {
                    return Result.Cancel;
                }
                pathCurve = go.Obj.Geometry as Curve;
                curveClickParameter = go.SelectionParam;
            }

            // find where the click was in relation to the intersection
            var intersections = Rhino.Geometry.Intersect.Intersection.CurveCurve(pathCurve, curveToCopy, doc.ModelAbsoluteTolerance, doc.ModelAbsoluteTolerance);
            if (intersections.Count == 0)
            {
                RhinoApp.WriteLine(IxdeTo.I18n.Tr("The two curve do not intersect, cannot copy along"));
                return Result.Cancel;
            }
            // Keeps the intersection whose path parameter is closest to the click. For example,
            // with intersections at 2 and 8 and a click at 6, 8 wins because it is 2 away and 2 is
            // 4 away.
            var intersect = intersections[0];
            for (int i = 1; i < intersections.Count; ++i)
            {
                if (Math.Abs(intersect.ParameterA - curveClickParameter) > Math.Abs(intersections[i].ParameterA - curveClickParameter))
                {
                    intersect = intersections[i];
                }
            }
            bool goingBackward = false;
            // With the click at 6 and the intersection at 8, the click lies before it, so the
            // copies step toward the start of the path.
            if (curveClickParameter < intersect.ParameterA)
            {
                goingBackward = true;
            }

            // Defaults are a distance of 10 and one copy; the count option cannot go below 1.
            var distanceMax = Settings.GetDouble(DistanceKey, 10);
            var optionDistanceMax = new OptionDouble(distanceMax);
            var countMax = Settings.GetInteger(CountKey, 1);
            var optionCountMax = new OptionInteger(countMax, true, 1);

            var copies = new List<Curve>();
            Curve copy = null;

            using (var pc = new PreviewConduit(doc))
            {
                using (var go = new CustomGetObject(doc, mode))
                {
                    go.SetCommandPrompt(IxdeTo.I18n.Tr("Set the option and press enter when done"));
                    go.AddOptionDouble("Distance", ref optionDistanceMax);
                    go.AddOptionInteger("Count", ref optionCountMax);
                    go.DisablePreSelect();
                    go.AcceptNothing(true);
                    // Starting with Option makes the loop body run once, building the first
                    // preview before the prompt appears.
                    var res = GetResult.Option;
                    while (res == GetResult.Option)
                    {
                        distanceMax = optionDistanceMax.CurrentValue;
                        countMax = optionCountMax.CurrentValue;
                        // copy along the path
                        copies.Clear();
                        bool someFailed = false;

                        // Arc length from the start of the path to the intersection. For example,
                        // at length 30 with distance 10 and count 3, forward copies land at 40, 50
                        // and 60, and backward ones at 20, 10 and 0.
                        double distanceCurrent = pathCurve.GetLength(new Interval(pathCurve.Domain.Min, intersect.ParameterA));

                        double distanceIncrement = goingBackward ? -distanceMax : distanceMax;

                        // create each copies
                        for (int i = 0; i < countMax; i++)
                        {
                            copy = curveToCopy.DuplicateCurve();
                            distanceCurrent += distanceIncrement;
                            // A length past either end either fails to convert or falls outside
                            // the domain; that copy is skipped and reported.
                            if (pathCurve.LengthParameter(distanceCurrent, out double t)
                                && pathCurve.Domain.IncludesParameter(t))
                            {
                                var tangentParentCurve = pathCurve.TangentAt(intersect.ParameterA);
                                var tangentNewCurve = pathCurve.TangentAt(t);

                                // The signed angle of each tangent is acos of its X component,
                                // with the sign taken from Y. For a parent tangent along +X (0)
                                // and a new one along +Y (π/2), angle is -π/2, so the copy turns a
                                // quarter turn counterclockwise.
                                var angle = (tangentParentCurve.Y < 0 ? -1 : 1) * Math.Acos(tangentParentCurve.X) - (tangentNewCurve.Y < 0 ? -1 : 1) * Math.Acos(tangentNewCurve.X);
                                var fromPoint = pathCurve.PointAt(intersect.ParameterA);
                                var toPoint = pathCurve.PointAt(t) - fromPoint;
                                // Rotating about the crossing point happens before the move, so
                                // the copy turns in place and then shifts from the crossing point
                                // to the new path point.
                                copy.Rotate(-angle, Vector3d.ZAxis, fromPoint);
                                copy.Translate(toPoint);
                                copies.Add(copy);
                            }
                            else
                            {
                                someFailed = true;
                            }
                        }
                        if (someFailed)
                        {
                            RhinoApp.WriteLine(IxdeTo.I18n.Tr("Some curves cannot be copied properly, they looks outside of the path"));
                        }

                        // The preview is rebuilt from scratch on each pass so that old copies
                        // vanish when the options change.
                        pc.CurveList.Clear();
                        foreach (var c in copies)
                        {
                            pc.CurveList.Add(c);
                        }
                        doc.Views.Redraw();

                        // Changing an option returns Option and repeats the loop with the new
                        // values; Enter returns Nothing and ends it.
                        res = go.Get();
                    }

                    // Anything other than Enter, or a run where no copy fit on the path, adds
                    // nothing and saves no settings.
                    if (res != GetResult.Nothing || copies.Count == 0)
                    {
                        return Result.Failure;
                    }
                }
            }
            Settings.SetDouble(DistanceKey, distanceMax);
            Settings.SetInteger(CountKey, countMax);

            foreach (var c in copies)
            {
                doc.Objects.Add(c);
            }
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
