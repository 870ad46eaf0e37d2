/*
 * Edits existing transform nodes: the user selects transformed curves, and the chosen nodes must
 * share their rotation, translation, scale and rotation centre. Their values are packed into a
 * TransformUtils.Data together with the base curves and a start point. That data is then changed
 * either through the dependent-rotation point loop or through the dialog or the TransformUtils
 * apply steps. The result is written back to every node, which is then re-evaluated. Undo
 * snapshots are filled for each node before its values change and redo snapshots after, so the
 * order of these steps matters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

// ReSharper disable once CheckNamespace
namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("3aeef5e4-cbca-40a8-a504-2066ecadc852")]
    public class TransformEditCmd : NodeEditCommand
    {
        /// <summary>
        /// Each construction overwrites this static, so Instance returns the most recently created
        /// command object.
        /// </summary>
        static TransformEditCmd _instance;
        public TransformEditCmd()
        {
          _instance = this;
        }
        ///<summary>The only instance of the TransformEditCmd command.</summary>
        public static TransformEditCmd Instance => _instance;

        public override string EnglishName => "J_TransformEdit";
        protected override string CommandContextHelpUrl => Utility.DocPath + @"\Pattern\transform.html#edit";

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            // Tolerance passed to DecomposeSimilarity when the edited transform is split back into
            // translation, scale and rotation.
            const double tol = 0.001;
            List<CurveObject> baseCurveObjs = new List<CurveObject>();
            List<ITransformLike> transformNodes = new List<ITransformLike>();
            // Node types passed to NodeLocker.AllExceptThese; that lock lasts only for the
            // selection block below and is released when it ends.
            List<Type> onlyForThese = new List<Type>() {typeof(TransformNode), typeof(MultiObjectTransfomNode)};
            using (CustomGetObject getObj = new CustomGetObject(doc, mode))
            using (NodeLocker.AllExceptThese(doc, onlyForThese))
            {
                getObj.SetCommandPrompt(I18n.Tr("Please select the Transformed Curve to edit"));
                // At least one object is required, and 0 as the maximum places no upper limit on
                // the selection.
                GetResult res = getObj.GetMultiple(1, 0);
                if (res != GetResult.Object)
                    return Result.Cancel;
                // Selected nodes that do not implement ITransformLike are skipped; if none remain,
                // the command cancels below.
                foreach (PatternNode node in getObj.GetNodes(true))
                {
                    ITransformLike transformedNode = node as ITransformLike;
                    if (transformedNode != null)
                        transformNodes.Add(transformedNode);
                }
                if (transformNodes.Count == 0)
                {
                    RhinoApp.WriteLine(I18n.Tr("Selected item is not a Transformed Curve"));
                    return Result.Cancel;
                }
            }
            // The first node's values become the reference that every other selected node is
            // compared against.
            TransformUtils.Data data = new TransformUtils.Data
            {
                Translation = transformNodes[0].Translation,
                Rotation = transformNodes[0].Rotation,
                RotationCenter = transformNodes[0].RotationCenter,
                RotRefId = transformNodes[0].RotationRefId,
                RotRefUseStart = transformNodes[0].RotationUseStart,
                Scale = transformNodes[0].Scale,
                ScaleCenter = transformNodes[0].ScaleCenter
            };
            for (int i = 1; i < transformNodes.Count; i++)
            {
                ITransformLike transformNode = transformNodes[i];
                // Several nodes can only be edited together when they share the same rotation,
                // translation and scale, and the same scale centre when they are scaled.
                if (transformNode.Rotation != data.Rotation || transformNode.Translation != data.Translation
                    || transformNode.Scale != data.Scale || (data.Scale != 1 && transformNode.ScaleCenter != data.ScaleCenter))
                {
                    RhinoApp.WriteLine(I18n.Tr("Selected items haven't the same properties"));
                    return Result.Cancel;
                }
            }
            // A rotation tied to a reference curve requires all nodes to share the same curve and
            // the same end. The centre is then recomputed from that curve's current start or end
            // point, and the stored centre is ignored.
            Guid refId = transformNodes[0].RotationRefId;
            if (refId != Guid.Empty)
            {
                bool useStart = transformNodes[0].RotationUseStart;
                for (int i = 1; i < transformNodes.Count; i++)
                {
                    ITransformLike transformNode = transformNodes[i];
                    if (transformNode.RotationRefId != refId || transformNode.RotationUseStart != useStart)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Selected items haven't the same properties"));
                        return Result.Cancel;
                    }
                }
                Curve curveRef = NodeRegistry.Get(doc, refId).GetCachedCurve("");
                data.RotationCenter = useStart ? curveRef.PointAtStart : curveRef.PointAtEnd;
            }
            else
            {
                // Without a reference curve, the stored rotation centres must match exactly.
                for (int i = 1; i < transformNodes.Count; i++)
                {
                    ITransformLike transformNode = transformNodes[i];
                    if (transformNode.RotationCenter != data.RotationCenter)
                    {
                        RhinoApp.WriteLine(I18n.Tr("Selected items haven't the same properties"));
                        return Result.Cancel;
                    }
                }
            }

            foreach (ITransformLike transformNode in transformNodes)
            {
                // If the stored parameter lies outside the parent curve's domain, the domain
                // midpoint is used; for example, domain [0,10] with parameter 12 becomes 5.
                Curve geom = transformNode.GetParentGeometry("", true);
                if (!geom.Domain.IncludesParameter(transformNode.SelectedParam))
                    transformNode.SelectedParam = geom.Domain.Mid;

                PatternNode node = transformNode as PatternNode;
                PatternNode parentNode = node.GetParentNode();
                // Base curves are collected from each object id of a MultiObjectNode parent, or
                // from the parent's own RhinoId. Only ids that resolve to CurveObjects are kept.
                if (parentNode is MultiObjectNode multiObjectNode)
                {
                    foreach (Guid id in multiObjectNode.ObjectIdList)
                    {
                        if (Utility.FindObject(doc, id) is CurveObject curveObj)
                            baseCurveObjs.Add(curveObj);
                    }
                }
                else
                {
                    if (Utility.FindObject(doc, parentNode.RhinoId) is CurveObject curveObj)
                        baseCurveObjs.Add(curveObj);
                }
                ShowNode(doc, node);

                // fill undo snapshot info
                FillUndoSnapshot(node);
            }
            // The first node's selected parameter on its parent curve gives the start point, which
            // is used as both the original and the current start point.
            Curve thegeom = transformNodes[0].GetParentGeometry("", true);
            double selectedParam = transformNodes[0].SelectedParam;
            Point3d startPoint = thegeom.PointAt(selectedParam);

            data.CurrentXform = Transform.Identity;
            data.BaseCurveObjs = baseCurveObjs;
            data.OriginalStartPoint = startPoint;
            data.StartPoint = startPoint;
            List<ITransformLike> transformNodes1 = transformNodes;
            if (data.RotRefId != Guid.Empty)
            {
                // cannot apply all transformations directly since the data.RotationCenter depends on the current scale and translation
                data.CurrentXform = Transform.Scale(data.ScaleCenter, data.Scale) * data.CurrentXform;
                data.CurrentXform = Transform.Translation(data.Translation) * data.CurrentXform;
                data.CurrentXform = Transform.Rotation(data.Rotation, Vector3d.ZAxis, data.RotationCenter) * data.CurrentXform;
                // The data is passed by ref and is only replaced when the loop ends with Enter. A
                // Cancel or Failure result aborts the command with nodes unchanged.
                Result retRot = EditDepRotationOldWay(mode, transformNodes, ref data);
                if (retRot == Result.Cancel || retRot == Result.Failure)
                    return retRot;
            }
            else
            {
                // Independent transforms are composed as the node applies them (a rotation about
                // its own centre after the translation, else all about the world origin), so the
                // result can later be split back into translation, scale and rotation with the
                // centres reset to the origin.
                if (data.RotationCenter != Point3d.Unset && data.RotationCenter != Point3d.Origin)
                    data.CurrentXform = Transform.Rotation(data.Rotation, Vector3d.ZAxis, data.RotationCenter) * Transform.Translation(data.Translation);
                else
                {
                    // Each product is applied after the previous transform, so points are scaled
                    // about the origin, then rotated about the origin, then translated.
                    data.CurrentXform = Transform.Scale(Point3d.Origin, data.Scale) * data.CurrentXform;
                    data.CurrentXform = Transform.Rotation(data.Rotation, Vector3d.ZAxis, Point3d.Origin) * data.CurrentXform;
                    data.CurrentXform = Transform.Translation(data.Translation) * data.CurrentXform;
                }

                if (mode == RunMode.Interactive)
                {
                    // In interactive runs the dialog edits the data; any result other than Ok
                    // cancels the command.
                    using (TransformEditDialog dlg = new TransformEditDialog(doc, data, transformNodes1))
                    {
                        EtoUtils.ShowSemiModalEto(dlg, doc, null);
                        if (dlg.DialogResult != Eto.Forms.DialogResult.Ok)
                            return Result.Cancel;
                    }
                }
                else
                {
                    // In scripted runs, scale, translation and rotation are applied in that order,
                    // and any Cancel or Failure stops the command.
                    Result ret = TransformUtils.ApplyScale(doc, data, ref transformNodes);
                    if (ret == Result.Cancel || ret == Result.Failure)
                        return ret;
                    ret = TransformUtils.ApplyTranslation(doc, data, ref transformNodes1);
                    if (ret == Result.Cancel || ret == Result.Failure)
                        return ret;
                    ret = TransformUtils.ApplyRotations(doc, data, transformNodes1);
                    if (ret == Result.Cancel || ret == Result.Failure)
                        return ret;
                }
            }

            bool lostConnection = false;
            for (int i = 0; i < transformNodes1.Count; i++)
            {
                ITransformLike transformNode = transformNodes1[i];
                if (data.RotRefId == Guid.Empty)
                {
                    // The composed transform is split back into its parts, and both centres are
                    // reset to the origin. The angle is the Z rotation read from the matrix: for
                    // 90° the entries [1,0]=1 and [0,0]=0 give Atan2(1,0)=π/2.
                    data.CurrentXform.DecomposeSimilarity(out Vector3d transl, out double scaleFactor, out Transform rotXform, tol);
                    transformNode.Scale = scaleFactor;
                    transformNode.Rotation = Math.Atan2(rotXform[1, 0], rotXform[0, 0]);
                    transformNode.Translation = transl;
                    transformNode.RotationCenter = Point3d.Origin;
                    transformNode.ScaleCenter = Point3d.Origin;
                    // The selected parameter is reset to the start of the base curve paired by
                    // index with this node, or to 0 when that geometry is not a curve.
                    if (data.BaseCurveObjs[i].Geometry is Curve foo)
                        transformNode.SelectedParam = foo.Domain.Min;
                    else
                        transformNode.SelectedParam = 0;
                }
                else
                {
                    // Dependent-rotation edits copy the edited values back as they are, keeping
                    // the reference curve link.
                    transformNode.Rotation = data.Rotation;
                    transformNode.RotationCenter = data.RotationCenter;
                    transformNode.Translation = data.Translation;
                    transformNode.RotationRefId = data.RotRefId;
                    transformNode.RotationUseStart = data.RotRefUseStart;
                    transformNode.Scale = data.Scale;
                    transformNode.ScaleCenter = data.ScaleCenter;
                }

                // A node that fails to evaluate is detached and reported once after the loop, and
                // the remaining nodes are still processed.
                if (!transformNode.EvaluateNode(""))
                {
                    transformNode.LostObjectConnection(doc);
                    lostConnection = true;
                }

                // fill redo snapshot info
                FillRedoSnapshot(transformNode as PatternNode);
            }

            if (lostConnection)
                RhinoApp.WriteLine(I18n.Tr("Some objects were not transformed"));
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Tracks a node's selected point through each transform stage on a duplicate of its parent
        /// curve, so the parent geometry itself is not moved. The point is scaled about
        /// ScaleCenter, then translated, then rotated about RotationCenter around Z. The point is
        /// sampled at the same parameter after each step.
        /// </summary>
        void GetTransformedReferencePoint(ITransformLike node, TransformUtils.Data data, out Point3d scaledPnt, out Point3d translatedPnt, out Point3d rotatedPnt)
        {
            Curve geom = node.GetParentGeometry("", true);                              // base curve
            double tt = node.SelectedParam;										        // parameter on base curve
            Curve scaled = geom.DuplicateCurve();
            scaled.Transform(Transform.Scale(data.ScaleCenter, data.Scale));
            scaledPnt = scaled.PointAt(tt);                                             // scaled point
            scaled.Translate(data.Translation);
            translatedPnt = scaled.PointAt(tt);                                         // translated point
            scaled.Rotate(data.Rotation, Vector3d.ZAxis, data.RotationCenter);
            rotatedPnt = scaled.PointAt(tt);                                            // final point
        }

        /// <summary>
        /// Runs a point-picking loop on a copy of the data, so cancelling leaves the caller's data
        /// untouched. Clicking within 0.5 of the translated point, the rotation centre or the
        /// rotated point opens the matching edit, and the reference points are recomputed after any
        /// change. Enter commits the copy and Cancel aborts.
        /// </summary>
        Result EditDepRotationOldWay(RunMode mode, List<ITransformLike> transformNodes, ref TransformUtils.Data data)
        {
            Point3d rotatedPt, translatedPt;
            GetTransformedReferencePoint(transformNodes[0], data, out _, out translatedPt, out rotatedPt);
            TransformUtils.Data previewData = new TransformUtils.Data(data);
            bool remainInputLoop = true;
            while (remainInputLoop)
            {
                using (GetPoint getRot = new GetPoint())
                {
                    getRot.SetCommandPrompt(I18n.Tr("Click the point to change"));
                    getRot.AcceptNothing(true);
                    // The translated point is always a snap target; the centre and rotated point
                    // are added only when a rotation exists.
                    getRot.AddSnapPoint(translatedPt);
                    if (previewData.Rotation != 0)
                    {
                        getRot.AddSnapPoint(previewData.RotationCenter);
                        getRot.AddSnapPoint(rotatedPt);
                    }

                    // The arc's start tangent is perpendicular to the line towards the rotation
                    // centre, so the arc swings from the translated point to the rotated point.
                    Line line = new Line(translatedPt, previewData.RotationCenter);
                    Vector3d arcTan = line.UnitTangent;
                    arcTan.Rotate(Math.PI * -0.5, Vector3d.ZAxis);

                    Arc arc = new Arc(translatedPt, arcTan, rotatedPt);
                    // An arc longer than a half circle is rebuilt with the tangent flipped by π,
                    // so the shorter side is drawn.
                    if (arc.Angle > Math.PI)     // change arc to remove higher than half circle
                    {
                        arcTan.Rotate(-Math.PI, Vector3d.ZAxis);
                        arc = new Arc(translatedPt, arcTan, rotatedPt);
                    }
                    // The parameter at the arc end gives the tangent direction for the arrowhead
                    // drawn in the preview.
                    double tEnd = arc.ClosestParameter(arc.EndPoint);

                    List<Curve> toDraw = new List<Curve>();
                    Point3d startPoint = data.StartPoint;
                    // A new getter and handler are made each pass, so the closure always draws the
                    // points and arc of the current pass.
                    getRot.DynamicDraw += (sender, e) =>
                    {
                        e.Display.DrawPoint(translatedPt, NodeSettings.PreviewColor);
                        e.Display.DrawPoint(previewData.RotationCenter, NodeSettings.PreviewColor);
                        e.Display.DrawPoint(rotatedPt, NodeSettings.PreviewColor);

                        toDraw.Clear();
                        foreach (ITransformLike transformNode in transformNodes)
                        {
                            // Each node is previewed twice, with and without rotation, so both the
                            // translated and the final shapes are shown.
                            toDraw.AddRange(transformNode.CreateGeometryList(previewData, ""));
                            TransformUtils.Data previewDataWithoutRotation = new TransformUtils.Data(previewData)
                            {
                                Rotation = 0,
                                RotationCenter = Point3d.Unset
                            };
                            toDraw.AddRange(transformNode.CreateGeometryList(previewDataWithoutRotation, ""));
                        }
                        foreach (Curve curve in toDraw)
                            e.Display.DrawCurve(curve, NodeSettings.PreviewColor);

                        e.Display.DrawArrow(new Line(startPoint, translatedPt), Color.WhiteSmoke);
                        e.Display.DrawArc(arc, Color.WhiteSmoke);
                        e.Display.DrawArrowHead(rotatedPt, arc.TangentAt(tEnd), Color.WhiteSmoke, 16, 16);
                    };

                    var res = getRot.Get();
                    if (res == GetResult.Point)
                    {
                        Point3d pt = getRot.Point();
                        bool modified = false;
                        if (pt.EpsilonEquals(translatedPt, 0.5))
                        {
                            // translation vector
                            modified = TransformDepRotationCreateCmd.EditTranslation(transformNodes, previewData);
                        }
                        else if (pt.EpsilonEquals(previewData.RotationCenter, 0.5))
                        {
                            // rotation vector
                            modified = TransformDepRotationCreateCmd.EditDepRotationTransform(mode, transformNodes, previewData);
                        }
                        else if (pt.EpsilonEquals(rotatedPt, 0.5))
                        {
                            // rotation angle
                            modified = TransformDepRotationCreateCmd.EditRotation(transformNodes, translatedPt, rotatedPt, previewData);
                        }

                        // A pick that hits no handle, or an edit that changed nothing, simply
                        // repeats the prompt.
                        if (!modified)
                            continue;
                        GetTransformedReferencePoint(transformNodes[0], previewData, out _, out translatedPt, out rotatedPt);
                        continue;
                    }

                    if (res == GetResult.Cancel)
                        return Result.Cancel;

                    // Enter with no point ends the loop, and the edited copy replaces the caller's
                    // data.
                    if (res == GetResult.Nothing)
                        remainInputLoop = false;
                }
            }

            data = previewData;
            return Result.Success;
        }
    }
}
