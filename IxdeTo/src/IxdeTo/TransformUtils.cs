/*
 * Runs the interactive move, scale and rotate steps of a curve transform command in Rhino, and
 * rebuilds curves from the recorded values. CreateNodes turns the picked curve objects into
 * transform nodes. ApplyTranslation, ApplyScale and ApplyRotations then prompt for points, and for
 * rotation also typed angles, and write the result into one shared Data object. Every accepted
 * step multiplies its new matrix onto the left of Data.CurrentXform, so later steps act on the
 * already changed result, and the previews draw the base curves under that running matrix.
 * CreateFullGeometry replays stored values onto a fresh curve copy, and DecomposeMatrix splits a
 * matrix into translation, per-axis scale and a Z angle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Transform = Rhino.Geometry.Transform;
using Vector3d = Rhino.Geometry.Vector3d;

namespace IxdeTo;

public static class TransformUtils
{
    /// <summary>
    /// Works on a duplicate, so the passed curve keeps its geometry, and applies the whole matrix
    /// in one step.
    /// </summary>
    internal static Curve? CreateFullGeometry(Curve target, Transform xform)
    {
        var resultingCurve = target.DuplicateCurve();
        resultingCurve.Transform(xform);
        return resultingCurve;
    }

    /// <summary>
    /// Rebuilds a curve from the recorded values rather than from CurrentXform, and the order of
    /// the steps depends on the case. With no RotRefId and a rotation center that is set and not at
    /// the world origin, the curve is moved first and then turned about that center, and Scale is
    /// not used. With no RotRefId and no center, or a center at the origin, it is scaled and turned
    /// about the origin and then moved. With a RotRefId, it is scaled about ScaleCenter, moved,
    /// then turned about RotationCenter, and each part is skipped when its center is unset.
    /// </summary>
    internal static Curve? CreateFullGeometry(Curve target, Data data)
    {
        var resultingCurve = target.DuplicateCurve();
        if (data.RotRefId == Guid.Empty)
        {
            // The center is read in moved space. Point (1,0,0) with Translation (10,0,0), Rotation
            // π/2 and center (10,0,0) moves to (11,0,0) and then turns to (10,1,0).
            if (data.RotationCenter != Point3d.Unset &&
                data.RotationCenter != Point3d.Origin)
            {
                resultingCurve.Translate(data.Translation);
                if (data.Rotation != 0)
                {
                    resultingCurve.Transform(
                        Transform.Rotation(data.Rotation, data.RotationCenter));
                }
            }
            else
            {
                // Here the turn comes before the move. The same point, angle and move give (0,1,0)
                // after the turn and (10,1,0) after the move.
                if (data.Scale != 1)
                {
                    resultingCurve.Transform(
                        Transform.Scale(Point3d.Origin, data.Scale));
                }
                if (data.Rotation != 0)
                {
                    resultingCurve.Transform(
                        Transform.Rotation(data.Rotation, Point3d.Origin));
                }

                resultingCurve.Translate(data.Translation);
            }
        }
        else
        {
            // The scale needs both a factor other than 1 and a set ScaleCenter; a factor with an
            // unset center is dropped.
            if (data.Scale != 1 &&
                data.ScaleCenter != Point3d.Unset)
            {
                resultingCurve.Transform(
                    Transform.Scale(data.ScaleCenter, data.Scale));
            }

            resultingCurve.Translate(data.Translation);
            if (data.Rotation != 0 &&
                data.RotationCenter != Point3d.Unset)
            {
                resultingCurve.Transform(
                    Transform.Rotation(data.Rotation, data.RotationCenter));
            }
        }

        return resultingCurve;
    }

    /// <summary>
    /// Plain member-by-member assignment from source to target; any member not listed here keeps
    /// the target's value.
    /// </summary>
    internal static void CopyData(ITransformLike source,
        ITransformLike target)
    {
        target.Rotation = source.Rotation;
        target.RotationCenter = source.RotationCenter;
        target.SelectedParam = source.SelectedParam;
        target.Translation = source.Translation;
        target.RotationRefId = source.RotationRefId;
        target.RotationUseStart = source.RotationUseStart;
        target.Scale = source.Scale;
        target.ScaleCenter = source.ScaleCenter;
    }

    /// <summary>
    /// Returns one node per object, except for objects whose registry node is a MultiObjectNode.
    /// All such objects with the same RhinoId share one MultiObjectTransfomNode, built when the
    /// first of them is met. Null results from either Create call are left out, so the list can be
    /// shorter than objs. Its order follows the order in which the objects appear in objs.
    /// </summary>
    public static List<ITransformLike> CreateNodes(
        RhinoDoc doc,
        List<CurveObject> objs)
    {
        List<ITransformLike> nodes = [];

        var multiObjParentsAlreadyMakeIntoNode = new HashSet<Guid>();
        for (var i = 0; i < objs.Count; i++)
        {
            var instance = NodeRegistry.AcquireNode(doc, objs[i], false);
            if (instance is MultiObjectNode multiObjInstance)
            {
                if (!multiObjParentsAlreadyMakeIntoNode.Contains(
                        multiObjInstance.RhinoId))
                {
                    var createdMotNode =
                        MultiObjectTransfomNode.Create(multiObjInstance);

                    // The id is recorded even when Create returned null, so later members of that
                    // group do not try again.
                    multiObjParentsAlreadyMakeIntoNode.Add(
                        multiObjInstance.RhinoId);

                    if (createdMotNode != null)
                        nodes.Add(createdMotNode);
                }
            }
            else
            {
                var transformNode = TransformNode.Create(instance);
                if (transformNode != null)
                    nodes.Add(transformNode);
            }
        }

        return nodes;
    }

    /// <summary>
    /// Mutable record shared by the prompt steps, their previews and CreateFullGeometry; the steps
    /// read and overwrite it in place.
    /// </summary>
    public class Data
    {
        public Data()
        {
        }

        /// <summary>
        /// Copies every member, but BaseCurveObjs becomes the same list instance, so adding or
        /// removing curve objects through either Data changes both.
        /// </summary>
        public Data(Data d)
        {
            BaseCurveObjs = d.BaseCurveObjs;

            OriginalStartPoint = d.OriginalStartPoint;
            StartPoint = d.StartPoint;

            RotationCenter = d.RotationCenter;
            Rotation = d.Rotation;
            RotRefId = d.RotRefId;
            RotRefUseStart = d.RotRefUseStart;

            CurrentXform = d.CurrentXform;

            Translation = d.Translation;

            Scale = d.Scale;
            ScaleCenter = d.ScaleCenter;
        }

        /// <summary>
        ///     Rotation in Radians
        /// </summary>
        public double Rotation { get; set; }
        public bool RotRefUseStart { get; set; }

        /// <summary>
        /// In ApplyTranslation this holds only the vector of the latest pick pair, while
        /// CurrentXform holds all the moves.
        /// </summary>
        public Vector3d Translation { get; set; }

        public List<CurveObject> BaseCurveObjs { get; set; } = [];

        /// <summary>
        /// Anchor point whose image under CurrentXform ends the preview arrow and sets the start
        /// and radius of the rotation arc.
        /// </summary>
        public Point3d OriginalStartPoint { get; set; } = Point3d.Unset;

        /// <summary>
        /// Base of the translation rubber band; ApplyTranslation resets it to Unset before its
        /// first prompt.
        /// </summary>
        public Point3d StartPoint { get; set; } = Point3d.Unset;
        /// <summary>
        /// Running product of all accepted steps. New steps are multiplied on the left, so they
        /// apply after the earlier ones. A move by (5,0,0) followed by a 90 degree turn about the
        /// origin takes (1,0,0) to (6,0,0) and then to (0,6,0).
        /// </summary>
        public Transform CurrentXform { get; set; } = Transform.Identity;

        //Rotation
        public Point3d RotationCenter { get; set; } = Point3d.Unset;
        /// <summary>
        /// Guid.Empty selects the first two cases of CreateFullGeometry; any other value selects
        /// the third.
        /// </summary>
        public Guid RotRefId { get; set; } = Guid.Empty;

        /// <summary>
        /// 1 means no scaling and makes CreateFullGeometry skip the scale step.
        /// </summary>
        public double Scale { get; set; } = 1;

        public Point3d ScaleCenter { get; set; } = Point3d.Unset;
    }


    /// <summary>
    /// Repeats pairs of picks until the user presses Enter or right-clicks at the reference prompt,
    /// which returns Success. Cancel at the reference prompt returns Cancel at once. At the target
    /// prompt, any result other than a point or Enter makes TransformTranslation return Unset;
    /// every node then gets LostObjectConnection before Cancel.
    /// </summary>
    public static Result ApplyTranslation(RhinoDoc doc,
        Data data,
        ref List<ITransformLike> transformNodes)
    {
        // Clears the base point left by an earlier run; point1 gets the same Unset value.
        Point3d point1 = data.StartPoint = Point3d.Unset;

        // Nodes are built only when the caller passed none; through ref the caller then holds the
        // built list.
        if (transformNodes == null || transformNodes.Count == 0)
            transformNodes = CreateNodes(doc, data.BaseCurveObjs);

        var totalTranslation = Vector3d.Zero;
        while (true)
        {
            GetResult result;
            using (var getPointStart = new GetPoint())
            {
                getPointStart.AcceptNothing(true);
                getPointStart.SetCommandPrompt(
                    I18n.Tr(
                        "Pick reference point for translation or right click to finish translation"));
                // Shows the base curves under the moves made so far while the user picks the next
                // reference point.
                getPointStart.DynamicDraw += (snd, evt) =>
                {
                    foreach (var curveObj in data.BaseCurveObjs)
                    {
                        if (curveObj.DuplicateGeometry() is not Curve origCrv)
                            continue;
                        origCrv.Transform(data.CurrentXform);
                        evt.Display.DrawCurve(origCrv,
                            NodeSettings.PreviewColor);
                    }
                };

                result = getPointStart.Get();

                if (result == GetResult.Point)
                    point1 = getPointStart.Point();
                else if (result == GetResult.Cancel)
                    return Result.Cancel;
                else if (result == GetResult.Nothing)
                    break;
            }

            data.StartPoint = point1;
            // Enter at the target prompt gives a zero vector, so that round adds no movement and
            // the loop asks again.
            totalTranslation = TransformTranslation(data);

            if (totalTranslation == Vector3d.Unset)
            {
                foreach (var node in transformNodes)
                    node.LostObjectConnection(doc);

                return Result.Cancel;
            }

            // Picks (0,0,0) to (5,0,0), then (5,0,0) to (5,3,0), leave Translation at (0,3,0) and
            // a CurrentXform that moves by (5,3,0) in total.
            data.Translation = totalTranslation;
            // Left multiplication applies this move after all earlier steps, including any scales
            // or turns already recorded.
            data.CurrentXform = Transform.Translation(totalTranslation) *
                                data.CurrentXform;
        }

        return Result.Success;
    }

    /// <summary>
    /// Returns the vector from StartPoint to the picked point, or Vector3d.Zero on Enter or
    /// right-click. Any other result gives Vector3d.Unset, which ApplyTranslation reads as cancel.
    /// </summary>
    public static Vector3d TransformTranslation(Data data)
    {
        using var getPointStart = new GetPoint();

        getPointStart.SetCommandPrompt(I18n.Tr(
            "Click when the translation is completed"));
        getPointStart.AcceptNothing(true);

        getPointStart.SetBasePoint(data.StartPoint, true);
        getPointStart.DynamicDraw += (s, e) =>
        {
            // The live move goes on the left of CurrentXform, as ApplyTranslation stores it, so
            // the preview matches the result after the click.
            var temporalTranslation =
                Transform.Translation(e.CurrentPoint - data.StartPoint) *
                data.CurrentXform;

            for (var bco = 0; bco < data.BaseCurveObjs.Count; bco++)
            {
                if (data.BaseCurveObjs[bco].DuplicateGeometry() is not Curve
                    baseCrv)
                    continue;

                baseCrv.Transform(temporalTranslation);
                e.Display.DrawCurve(baseCrv, NodeSettings.PreviewColor);
            }

            e.Display.DrawArrow(
                new Line(data.StartPoint, e.CurrentPoint),
                NodeSettings.PreviewColor);
        };

        var result = getPointStart.Get();
        return
            result == GetResult.Point
                ? new Vector3d(getPointStart.Point() - data.StartPoint)
                : result == GetResult.Nothing
                    ? Vector3d.Zero
                    : Vector3d.Unset;
    }

    /// <summary>
    /// Each round takes three points: the scale center, a reference point and a target point. The
    /// factor is the ratio of the target's and the reference's distances from the center. Rounds
    /// repeat until Enter or right-click at any of the three prompts, which ends with Success and
    /// drops the points of that round; Cancel returns Cancel.
    /// </summary>
    public static Result ApplyScale(
        RhinoDoc doc,
        Data data,
        ref List<ITransformLike> transformNodes)
    {
        // points[0] is the center, points[1] the reference and points[2] the target; each round
        // overwrites them.
        var points = new Point3d[3];

        if (transformNodes == null || transformNodes.Count == 0)
            transformNodes = CreateNodes(doc, data.BaseCurveObjs);

        // A copy for the preview handler to use, because a lambda cannot capture a ref parameter
        // such as transformNodes.
        var nodesCopy = new List<ITransformLike>(transformNodes);

        var repeat = false;
        while (!repeat)
        {
            // A new conduit each round shows the curves as they stand after the earlier rounds;
            // using disposes it when the round ends.
            using var preview = new PreviewConduit(doc);
            DrawTranslatedCurve(preview, data);
            using var getPointStart = new GetPoint();
            getPointStart.AcceptNothing(true);
            getPointStart.SetCommandPrompt(
                I18n.Tr(
                    "Apply scale by picking points or right-click to maintain current size"));
            // One handler is added per pick, and each reads i when it runs. The for loop's i is
            // one variable shared across its iterations, so the drawing follows the pick that is
            // under way.
            for (var i = 0; i < 3; i++)
            {
                getPointStart.DynamicDraw += (s, e) =>
                {
                    switch (i)
                    {
                        case 1:
                            e.Display.DrawLine(points[0],
                                e.CurrentPoint,
                                Color.DarkRed);
                            break;
                        case 2:
                        {
                            e.Display.DrawLine(
                                points[0],
                                points[1],
                                Color.DarkRed);
                            e.Display.DrawLine(
                                points[0],
                                e.CurrentPoint,
                                Color.DarkGreen);
                            // Live factor: a reference 2 units from the center and a cursor 6
                            // units away give 3.
                            var newScale =
                                points[0].DistanceTo(
                                    e.CurrentPoint) /
                                points[0]
                                    .DistanceTo(points[1]);
                            var temporalTranslation =
                                Transform.Scale(
                                    points[0],
                                    newScale) * data.CurrentXform;
                            var textLoc =
                                    new Point2d(
                                        Utility.ScalePixels(15),
                                        -Utility.ScalePixels(20));
                            // The label shows the factor from the previous round times the live
                            // one.
                            e.Display.Draw2dText(
                                $"{data.Scale * newScale:0.##}",
                                Color.DarkGreen,
                                e.Viewport.WorldToClient(e.CurrentPoint) +
                                textLoc,
                                false,
                                Utility.ScalePixels(20));

                            foreach (var node in nodesCopy)
                            {
                                // Node geometry is drawn under the live scale placed after
                                // CurrentXform.
                                foreach (var gCurves in node.CreateGeometryList(
                                             temporalTranslation, ""))
                                    e.Display.DrawCurve(gCurves,
                                        NodeSettings.PreviewColor);
                            }

                            break;
                        }
                    }
                };


                var result = getPointStart.Get();
                // Results other than a point, Cancel or Enter, such as a typed option, ask again.
                while (result != GetResult.Point)
                {
                    if (result == GetResult.Cancel)
                        return Result.Cancel;

                    if (result == GetResult.Nothing)
                    {
                        // Enter ends both loops; any points already picked in this round are not
                        // applied.
                        repeat = true;
                        break;
                    }

                    result = getPointStart.Get();
                }

                if (repeat)
                    break;

                points[i] = getPointStart.Point();
            }

            if (!repeat)
            {
                // Scale keeps only this round's factor, while CurrentXform collects the product of
                // all rounds. Factors 3 then 2 leave Scale at 2 and a total scaling of 6.
                data.Scale = points[0].DistanceTo(points[2]) /
                             points[0].DistanceTo(points[1]);
                data.ScaleCenter = points[0];
                data.CurrentXform =
                    Transform.Scale(data.ScaleCenter, data.Scale) * data.CurrentXform;
            }
        }

        return Result.Success;
    }

    /// <summary>
    /// Runs Rotation rounds until one returns Nothing, then returns Success. Any other result that
    /// is not an angle calls LostObjectConnection on every node and returns Cancel. Each angle is
    /// stored as a turn about that round's center, placed on the left of CurrentXform. Every path
    /// that returns Nothing also sets Rotation to 0, so on Success the angles exist only inside
    /// CurrentXform. Unlike the other two steps, this one does not create the nodes.
    /// </summary>
    public static Result ApplyRotations(
        RhinoDoc doc,
        Data data,
        List<ITransformLike> transformNodes)
    {
        var result = Rotation(doc, data);
        while (result != GetResult.Nothing)
        {
            if (result != GetResult.Angle)
            {
                foreach (var node in transformNodes)
                    node.LostObjectConnection(doc);

                return Result.Cancel;
            }

            data.CurrentXform =
                Transform.Rotation(data.Rotation,
                    data.RotationCenter) *
                data.CurrentXform;
            doc.Objects.UnselectAll();
            result = Rotation(doc, data);
        }

        return Result.Success;
    }

    /// <summary>
    /// Asks for the center, then hands over to GetArcPoints. Enter returns Nothing and any other
    /// result that is not a point returns Cancel; both clear the center and the angle.
    /// </summary>
    public static GetResult Rotation(RhinoDoc doc, Data data)
    {
        // The conduit lives until this method returns, so it keeps the curves, as changed so far,
        // on screen during the GetArcPoints prompts too.
        using var preview = new PreviewConduit(doc);
        DrawTranslatedCurve(preview, data);
        using var getRotationPoint = new GetPoint();
        getRotationPoint.SetCommandPrompt(I18n.Tr(
            "Please select the rotation center point or right click to end the command here"));
        getRotationPoint.AcceptNothing(true);
        var result = getRotationPoint.Get();
        if (result == GetResult.Point)
            data.RotationCenter = getRotationPoint.Point();
        else if (result == GetResult.Nothing)
        {
            data.RotationCenter = Point3d.Unset;
            data.Rotation = 0;
            return GetResult.Nothing;
        }
        else
        {
            data.RotationCenter = Point3d.Unset;
            data.Rotation = 0;
            return GetResult.Cancel;
        }

        return GetArcPoints(data);
    }

    /// <summary>
    /// Gets the angle in one of three ways: a number at the first prompt, a number at the second
    /// prompt, or a reference point followed by a target point. With points, the angle lies between
    /// the center-to-reference and center-to-target directions. Typed numbers are degrees turned
    /// into radians, so 90 becomes about 1.5708. Enter gives Nothing and any other result gives
    /// Cancel, both with Rotation 0.
    /// </summary>
    public static GetResult GetArcPoints(Data data)
    {
        var startPoint = new Point3d();

        // OriginalStartPoint under CurrentXform; its distance from the center sets the radius of
        // the guide circle, and the preview arc starts there.
        var originalStartPoint = data.OriginalStartPoint;
        var translatedPoint = originalStartPoint;
        translatedPoint.Transform(data.CurrentXform);


        using var getReferencePoint = new GetPoint();
        getReferencePoint.SetCommandPrompt(I18n.Tr(
            "Please select the reference point OR type the rotation angle"));

        getReferencePoint.SetBasePoint(data.RotationCenter, true);
        // Typed numbers are enabled, but zero is not accepted.
        getReferencePoint.AcceptNumber(true, false);
        getReferencePoint.AcceptNothing(true);

        getReferencePoint.DynamicDraw += (sender, e) =>
        {
            var curLine = new Line(data.RotationCenter, e.CurrentPoint);

            e.Display.DrawLine(curLine, Color.WhiteSmoke);
            e.Display.DrawCircle(
                new Circle(data.RotationCenter, curLine.Length),
                Color.WhiteSmoke);
        };
        var result = getReferencePoint.Get();
        GetResult earlyResult;
        if (result == GetResult.Point)
        {
            startPoint = getReferencePoint.Point();
        }
        else if (result == GetResult.Number)
        {
            data.Rotation =
                getReferencePoint.Number() * Math.PI / 180;
            earlyResult = GetResult.Angle;
            return earlyResult;
        }
        else if (result == GetResult.Nothing)
        {
            data.Rotation = 0;
            earlyResult = GetResult.Nothing;
            return earlyResult;
        }
        else
        {
            data.Rotation = 0;
            earlyResult = GetResult.Cancel;
            return earlyResult;
        }

        var startLine = new Line(data.RotationCenter, startPoint);

        var circle = new Circle(data.RotationCenter,
            data.RotationCenter.DistanceTo(translatedPoint));

        using var getTargetPoint = new GetPoint();
        getTargetPoint.SetCommandPrompt(I18n.Tr(
            "Click when the rotation is completed"));
        getTargetPoint.SetBasePoint(data.RotationCenter, true);
        getTargetPoint.AcceptNumber(true, false);
        getTargetPoint.AcceptNothing(true);

        getTargetPoint.DynamicDraw += (sender, e) =>
        {
            var currentLine = new Line(data.RotationCenter, e.CurrentPoint);
            // Live angle from the reference direction to the cursor direction.
            var angle = GeometryUtility.VectorAngle(startLine.Direction,
                currentLine.Direction);

            // The turn is placed after CurrentXform, as ApplyRotations stores it, so the preview
            // matches the result.
            var previewTransform =
                Transform.Rotation(angle,
                    data.RotationCenter) *
                data.CurrentXform;
            var previewTranslated = originalStartPoint;
            previewTranslated.Transform(previewTransform);

            // The circle parameters of the start point and of its turned image give the tangents
            // used for the arc and its arrowhead.
            circle.ClosestParameter(translatedPoint, out var trans);
            circle.ClosestParameter(previewTranslated, out var now);

            var originalTangentVector = circle.TangentAt(trans);
            var previewTangentVector = circle.TangentAt(now);

            e.Display.DrawPoint(translatedPoint, Color.WhiteSmoke);
            e.Display.DrawPoint(previewTranslated, Color.WhiteSmoke);
            // The sign of the angle flips the tangents so the arc and arrowhead run the way of the
            // turn.
            var mult = angle > 0 ? 1 : -1;
            e.Display.DrawArc(new Arc(translatedPoint,
                    originalTangentVector * mult,
                    previewTranslated),
                Color.WhiteSmoke);
            e.Display.DrawArrowHead(
                previewTranslated,
                previewTangentVector * mult,
                Color.WhiteSmoke, 16, 16);

            e.Display.DrawLine(startLine, Color.WhiteSmoke);

            e.Display.DrawLine(currentLine, Color.WhiteSmoke);

            foreach (var curveObject in data.BaseCurveObjs)
            {
                if (curveObject.DuplicateGeometry() is not Curve baseCrv)
                    continue;
                baseCrv.Transform(previewTransform);
                e.Display.DrawCurve(baseCrv, NodeSettings.PreviewColor);
            }
        };

        var targetResult = getTargetPoint.Get();
        GetResult finalResult;
        if (targetResult == GetResult.Point)
        {
            var point = getTargetPoint.Point();
            // Measured against the reference direction the same way as in the preview.
            data.Rotation =
                GeometryUtility.VectorAngle(startLine.Direction,
                    point - data.RotationCenter);

            finalResult = GetResult.Angle;
        }
        else if (targetResult == GetResult.Number)
        {
            data.Rotation =
                getTargetPoint.Number() * Math.PI / 180;
            finalResult = GetResult.Angle;
        }
        else if (targetResult == GetResult.Nothing)
        {
            data.Rotation = 0;
            finalResult = GetResult.Nothing;
        }
        else
        {
            data.Rotation = 0;
            finalResult = GetResult.Cancel;
        }

        return finalResult;
    }

    /// <summary>
    /// Puts copies of the base curves under CurrentXform into the conduit and adds an arrow from
    /// OriginalStartPoint to its current image. It then redraws, so the state before the next
    /// prompt stays visible.
    /// </summary>
    public static void DrawTranslatedCurve(PreviewConduit preview, Data data)
    {
        var previewOriginalCurves = new List<Curve>();
        foreach (var curveObject in data.BaseCurveObjs)
        {
            var curve = curveObject.Geometry.Duplicate() as Curve;
            curve!.Transform(data.CurrentXform);
            previewOriginalCurves.Add(curve);
        }

        preview.CurveList.AddRange(previewOriginalCurves);

        var updatedStartPoint = data.OriginalStartPoint;
        updatedStartPoint.Transform(data.CurrentXform);

        var line = new Line(data.OriginalStartPoint, updatedStartPoint);
        preview.ArrowToDraw.Add(line);
        preview.Redraw();
    }

    public static void DecomposeMatrix(Transform xform,
        out Vector3d translation,
        out Point3d scale, out double rotationAngle)
    {
        // Extract the translation component (M03, M13, M23)
        translation = new Vector3d(xform.M03, xform.M13, xform.M23);

        // Extract the scaling factors by calculating the length of the first three columns
        var xBasis = new Vector3d(xform.M00, xform.M10, xform.M20);
        var yBasis = new Vector3d(xform.M01, xform.M11, xform.M21);
        var zBasis = new Vector3d(xform.M02, xform.M12, xform.M22);

        // Each component is the length of one basis column, so a uniform scale by 2 gives (2,2,2)
        // and a rotation alone gives 1s.
        scale = new Point3d(xBasis.Length, yBasis.Length, zBasis.Length);

        // Gives only the turn about the Z axis, taken from the first column. With 90 degrees and
        // scale 2, M10 is 2 and M00 is 0, and Atan2 gives π/2 because the scale cancels out.
        rotationAngle = Math.Atan2(xform[1, 0], xform[0, 0]);
    }
}
