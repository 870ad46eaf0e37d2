/*
 * Builds tween curves between two profile curves and lays them out along a guide curve. The user
 * picks the origin profile, the target profile and the guide. Among the guide's intersections with
 * each profile, the one nearest the guide pick point gives the start and end parameters. Both
 * profiles are rotated about Z to undo the guide's tangent angle there before tweens are created.
 * Each tween is then moved to an evenly spaced guide point and turned to the local tangent. The
 * result is previewed while the Count option changes and added to the document when Enter is
 * pressed.
 */
using System;
using System.Linq;

using IxdeTo;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio;

[System.Runtime.InteropServices.Guid("4ae6c82f-c7fd-4e02-8922-d29c8c386284")]
public class TweenAlongCurveCmd : ExceptionSafeCommand
{
//\\\\\\\\\\\\\\\\\\\\\\\\
private static TweenAlongCurveCmd _instance;
public TweenAlongCurveCmd()
{ _instance = this; }

///<summary>The only instance of the TweenAlongCurveCmd command.</summary>
public static TweenAlongCurveCmd Instance => _instance;
//\\\\\\\\\\\\\\\\\\\\\\\\
public override string EnglishName => "J_TweenAlongCurve";
protected override string CommandContextHelpUrl => Utility.DocPath + "\\Utility\\tweenalong.html";

/// <summary>
/// Settings key under which the last tween count is kept between runs.
/// </summary>
const string CountKey = "object-count";

protected override Result SafeRun(RhinoDoc doc, RunMode mode)
{
    Curve curveFrom = null;
    Curve curveTo = null;
    Curve curveGuide = null;
    double selectPoint = -1.0;
    CurveIntersections ci;
    IntersectionEvent startPointIE;
    CurveIntersections ci1;
    IntersectionEvent endPointIE;

    // This conduit highlights the chosen profiles at thickness 3 during the later picks. It is
    // disposed before any computation starts.
    using (var conduit = new PreviewConduit(doc))
    {
        using (var go = new CustomGetObject(doc, mode))
        {
            go.SetCommandPrompt(I18n.Tr("Please select origin curve to tween along the curve"));
            if (go.Get() != GetResult.Object)
                return Result.Cancel;
            curveFrom = (go.Obj as CurveObject).CurveGeometry;
        }
        conduit.CurveThickness = 3;
        conduit.CurveList.Add(curveFrom);
        using (var go = new CustomGetObject(doc, mode))
        {
            go.DisablePreSelect();
            go.SetCommandPrompt(I18n.Tr("Please select target curve to tween along the curve"));
            if (go.Get() != GetResult.Object)
                return Result.Cancel;
            curveTo = (go.Obj as CurveObject).CurveGeometry;
        }
        conduit.CurveList.Add(curveTo);
        using (var go = new CustomGetObject(doc, mode))
        {
            go.DisablePreSelect();
            go.SetCommandPrompt(I18n.Tr("Please select the path curve to copy the object along"));
            if (go.Get() != GetResult.Object)
                return Result.Cancel;
            curveGuide = (go.Obj as CurveObject).CurveGeometry;
            // SelectionParam is the guide parameter at the pick point. It decides which
            // intersection is used when a profile crosses the guide more than once.
            selectPoint = go.SelectionParam;
        }
    }

    // find intersection between guide curve and curve from (not target; this allows flipping of the target)
    ci = Intersection.CurveCurve(curveGuide, curveFrom, doc.ModelAbsoluteTolerance, doc.ModelAbsoluteTolerance);
    if (ci.Count == 0)
    {
        RhinoApp.WriteLine(I18n.Tr("The first curve do not intersect, cannot copy along"));
        return Result.Cancel;
    }

    // Keeps the intersection whose guide parameter is closest to the pick parameter. For example,
    // with hits at 0.2 and 0.8 and a pick at 0.7, the hit at 0.8 wins. Because the comparison is
    // strict, a tie keeps the earlier hit.
    startPointIE = ci[0];
    for (var i = 1; i < ci.Count; i++)
    {
        if (Math.Abs(startPointIE.ParameterA - selectPoint)
            > Math.Abs(ci[i].ParameterA - selectPoint))
        {
            startPointIE = ci[i];
        }
    }

    // find intersection between guide curve and curve to
    ci1 = Intersection.CurveCurve(curveGuide, curveTo, doc.ModelAbsoluteTolerance, doc.ModelAbsoluteTolerance);
    if (ci1.Count == 0)
    {
        RhinoApp.WriteLine(I18n.Tr("The second curve do not intersect, cannot copy along"));
        return Result.Cancel;
    }

    // The target profile's hit on the guide is chosen by the same nearest-to-pick rule.
    endPointIE = ci1[0];
    for (var i = 1; i < ci1.Count; i++)
    {
        if (Math.Abs(endPointIE.ParameterA - selectPoint)
            > Math.Abs(ci1[i].ParameterA - selectPoint))
        {
            endPointIE = ci1[i];
        }
    }

    var startTangentVector = curveGuide.TangentAt(startPointIE.ParameterA);
    var endTangentVector = curveGuide.TangentAt(endPointIE.ParameterA);
    // Gives the signed angle of the unit tangent in the XY plane. Acos of X yields 0 to π, and the
    // sign of Y picks the half-plane, so a tangent of (0,-1,0) gives -π/2.
    var startRadAngle = Math.Sign(startTangentVector.Y) * Math.Acos(startTangentVector.X);
    var endRadAngle = Math.Sign(endTangentVector.Y) * Math.Acos(endTangentVector.X);
    // Rotating by the negative angle about each intersection point turns both profiles to a common
    // orientation, as if the guide ran along +X at each point.
    curveFrom.Rotate(-startRadAngle, Vector3d.ZAxis, curveGuide.PointAt(startPointIE.ParameterA));
    curveTo.Rotate(-endRadAngle, Vector3d.ZAxis, curveGuide.PointAt(endPointIE.ParameterA));

    var numberTween = Settings.GetInteger(CountKey, 1);

    // The Count option has a lower limit of 1 and starts from the stored count.
    var optCount = new OptionInteger(numberTween, true, 1);

    Curve[] curves = null;
    using (var conduit = new PreviewConduit(doc))
    {
        using (var go = new CustomGetObject(doc, mode))
        {
            go.SetCommandPrompt(I18n.Tr("Set the number of tweens and press enter when done"));

            go.AddOptionInteger("Count", ref optCount);
            go.DisablePreSelect();
            go.AcceptNothing(true);

            var gr = GetResult.Option;
            // The loop starts as if an option had been set, so the preview is built once before
            // the first prompt. Each Count change rebuilds the tweens, and Enter returns Nothing
            // and leaves the loop.
            while (gr == GetResult.Option)
            {
                numberTween = optCount.CurrentValue;
                curves = Curve.CreateTweenCurves(curveFrom, curveTo, numberTween, 0.01);
                if (curves == null || curves.Length == 0)
                {
                    RhinoApp.WriteLine(I18n.Tr("Cannot generate tween curves"));
                    return Result.Failure;
                }

                // Ordering the two parameters keeps the trim span valid whichever profile lies
                // first along the guide.
                var start = Math.Min(startPointIE.ParameterA, endPointIE.ParameterA);
                var end = Math.Max(startPointIE.ParameterA, endPointIE.ParameterA);
                var trimCut = curveGuide.Trim(start, end);
                if (trimCut == null)
                    return Result.Cancel;
                // Splits the span into numberTween+1 segments and returns only the numberTween
                // interior parameters, one for each tween. For example, a Count of 3 gives 4
                // segments and 3 parameters, which are then evaluated on the guide itself.
                var tweenParameters = trimCut.DivideByCount(numberTween + 1, false);
                var startPoint = curveGuide.PointAt(start);
                for (var i = 0; i < tweenParameters.Length; i++)
                {
                    var tweenParameter = tweenParameters[i];
                    // Each tween's bounding-box centre is moved onto its guide point. The tween is
                    // then rotated by the tangent angle there, reversing the earlier normalising
                    // rotation.
                    var tweenBoundingBox = curves[i].GetBoundingBox(false);
                    var newPoint = curveGuide.PointAt(tweenParameter);
                    var translationVector = newPoint - tweenBoundingBox.Center;
                    var tangentVector = curveGuide.TangentAt(tweenParameter);
                    curves[i].Translate(translationVector);
                    curves[i].Rotate(Math.Sign(tangentVector.Y) * Math.Acos(tangentVector.X), Vector3d.ZAxis, newPoint);
                }

                // The preview is replaced on every pass, so only the latest tween set is drawn.
                conduit.CurveList.Clear();
                foreach (var curve in curves)
                {
                    conduit.CurveList.Add(curve);
                }

                doc.Views.Redraw();
                gr = go.Get();
            }
            // Any result other than Enter, such as Escape, cancels without adding curves or saving
            // the count.
            if (gr != GetResult.Nothing)
                return Result.Cancel;
        }
    }

    // The count is stored only on this path, once the tweens are accepted.
    Settings.SetInteger(CountKey, numberTween);

    foreach (var curve in curves)
    {
        doc.Objects.Add(curve);
    }
    doc.Views.Redraw();

    return Result.Success;
}
}
