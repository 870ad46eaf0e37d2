using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI.Gumball;
using IxdeTo;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;

#if RHINO_SDK

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("2f7cd780-54cf-4a4d-838f-ece81f95a509")]
    public class TransformDepRotationCreateCmd : ExceptionSafeCommand
    {
        static TransformDepRotationCreateCmd _instance;
        public TransformDepRotationCreateCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the TransformDepRotationCreateCmd command.</summary>
        public static TransformDepRotationCreateCmd Instance => _instance;

        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\transform.html#dep_rot";

        public override string EnglishName => "J_TransformDepRotationCreate";

        protected override Result SafeRun(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Get the base curves
            List<CurveObject> baseCurveObjs = new List<CurveObject>();
            using (CustomGetObject gbCurve = new CustomGetObject(doc, mode))
            {
                gbCurve.SetCommandPrompt(I18n.Tr("Please select the base lines to duplicate and transform"));
                gbCurve.GroupSelect = true;
                if (gbCurve.GetMultiple(1, 0) != GetResult.Object)
                    return Result.Cancel;
                for (int i = 0; i < gbCurve.ObjectCount; i++)
                {
                    if (gbCurve.ObjectAt(i).Object() is CurveObject crvObj)
                        baseCurveObjs.Add(crvObj);
                }
            }

            doc.Objects.UnselectAll();

            if (baseCurveObjs.Count == 0)
                return Result.Failure;

            List<ITransformLike> transformNodes = new List<ITransformLike>();
            TransformUtils.Data nodeData = new TransformUtils.Data { BaseCurveObjs = baseCurveObjs };

            Result transformStatus = TransformUtils.ApplyScale(doc, nodeData, ref transformNodes);
            if (transformStatus == Result.Cancel)
            {
                ResetNodesDependancies(doc, transformNodes);
                return transformStatus;
            }
            transformStatus = TransformUtils.ApplyTranslation(doc, nodeData, ref transformNodes);
            if (transformStatus == Result.Cancel)
            {
                ResetNodesDependancies(doc, transformNodes);
                return transformStatus;
            }
            else if (transformStatus == Result.Failure)       // if user enter 0, we use the same point for both
            {
                Curve ptCrv = baseCurveObjs[0].Geometry as Curve;
                nodeData.StartPoint = ptCrv.PointAt(ptCrv.Domain.Min);
            }

            nodeData.OriginalStartPoint = nodeData.StartPoint; // save for Jig

            using (PreviewConduit conduit = new PreviewConduit(doc))
            {
                TransformUtils.DrawTranslatedCurve(conduit, nodeData);

                // get the rotation ref
                using (CustomGetObject gbRef = new CustomGetObject(doc, mode))
                {
                    gbRef.SetCommandPrompt(I18n.Tr("Please select the curve to use as reference for the rotation center"));
                    gbRef.AcceptNothing(true);
                    gbRef.DisablePreSelect();
                    GetResult res = gbRef.Get();

                    if (res == GetResult.Nothing)
                    {
                        ResetNodesDependancies(doc, transformNodes);
                        return Result.Cancel;
                    }
                    while (res == GetResult.Object)
                    {
                        PatternNode node = gbRef.GetNode(true);
                        Curve crv = node.GetCachedCurve("");
                        nodeData.RotRefUseStart = gbRef.SelectionParam < crv.Domain.Mid;
                        nodeData.RotRefId = node.RhinoId;
                        nodeData.RotationCenter = nodeData.RotRefUseStart ? crv.PointAtStart : crv.PointAtEnd;
                        conduit.PointsToDraw.Clear();
                        conduit.PointsToDraw.Add(nodeData.RotationCenter);

                        res = gbRef.Get();
                    }
                    if (res == GetResult.Cancel)
                    {
                        ResetNodesDependancies(doc, transformNodes);
                        return Result.Cancel;
                    }
                }
                if (nodeData.RotationCenter != Point3d.Unset)
                {
                    // get the angle                
                    if (TransformUtils.GetArcPoints(nodeData) == GetResult.Cancel)
                    {
                        ResetNodesDependancies(doc, transformNodes);
                        return Result.Cancel;
                    }
                }
            }

            foreach (ITransformLike node in transformNodes)
            {
                node.Translation = nodeData.Translation;
                node.Rotation = nodeData.Rotation;
                node.RotationRefId = nodeData.RotRefId;
                node.RotationUseStart = nodeData.RotRefUseStart;
                node.Scale = nodeData.Scale;
                node.ScaleCenter = nodeData.ScaleCenter;

                if (!node.EvaluateNode())
                {
                    node.LostObjectConnection(doc);
                    continue;
                }
                NodeRegistry.RegisterNode(node as PatternNode);
            }

            return Result.Success;
        }

        private void ResetNodesDependancies(RhinoDoc doc, List<ITransformLike> transformNodes)
        {
            foreach (ITransformLike node in transformNodes)
                Utility.DeleteNodeAndReturnFailure(node as PatternNode, doc);
        }

        public static bool EditTranslation(List<ITransformLike> nodes, TransformUtils.Data nodeData)
        {
            TransformUtils.Data currentData = new TransformUtils.Data(nodeData);
            Curve origCurve = nodes[0].GetParentGeometry();
            double t = nodes[0].SelectedParam;
            Curve translatedCurve = origCurve.DuplicateCurve();
            translatedCurve.Transform(Transform.Scale(nodeData.ScaleCenter, nodeData.Scale));
            translatedCurve.Translate(nodeData.Translation);
            Point3d translatedPt = translatedCurve.PointAt(t);

            using (GetPoint getPointRot = new GetPoint())
            {
                getPointRot.SetCommandPrompt(I18n.Tr("You can now modify the translation. Click to confirm the transform"));
                getPointRot.DynamicDraw += (sender, e) =>
                {
                    currentData.Translation = nodeData.Translation + (e.CurrentPoint - translatedPt);
                    DrawCurrentPreview(e.Display, nodes, currentData);
                };
                GetResult res = getPointRot.Get();
                if (res != GetResult.Point)
                    return false;
                nodeData.Translation = nodeData.Translation + (getPointRot.Point() - translatedPt);
                return true;
            }
        }

        public static bool EditDepRotationTransform(RunMode mode, List<ITransformLike> transformNodes, TransformUtils.Data nodeData)
        {
            RhinoDoc doc = transformNodes[0].GetDoc();
            using (PreviewConduit conduit = new PreviewConduit(doc))
            {
                // get the rotation ref
                using (CustomGetObject gbRef = new CustomGetObject(doc, mode))
                {
                    gbRef.DisablePreSelect();
                    gbRef.AcceptNothing(true);
                    gbRef.SetCommandPrompt(I18n.Tr("Select a new reference curve for the rotation center"));
                    Guid refId = transformNodes[0].RotationRefId;
                    Curve refCrv = NodeRegistry.Get(doc, refId).GetCachedCurve("");

                    Point3d newCenter = nodeData.RotationCenter;
                    bool useRefStart = nodeData.RotRefUseStart;

                    GetResult res = GetResult.Object;
                    while (res == GetResult.Object)
                    {
                        if (gbRef.Obj != null)
                        {
                            refId = gbRef.Obj.Id;
                            refCrv = gbRef.GetNode(true).GetCachedCurve("");
                            useRefStart = gbRef.SelectionParam < refCrv.Domain.Mid;
                            newCenter = useRefStart ? refCrv.PointAtStart : refCrv.PointAtEnd;
                        }
                        conduit.PointsToDraw.Clear();
                        conduit.CurveList.Clear();
                        TransformUtils.Data newData = new TransformUtils.Data(nodeData) { RotationCenter = newCenter };
                        foreach (ITransformLike node in transformNodes)
                        {
                            conduit.CurveList.AddRange(node.CreateGeometryList(newData));
                        }
                        conduit.PointsToDraw.Add(newCenter);
                        doc.Views.Redraw();

                        res = gbRef.Get();
                    }
                    if (res != GetResult.Nothing)
                        return false;

                    nodeData.RotRefId = refId;
                    nodeData.RotRefUseStart = useRefStart;
                    nodeData.RotationCenter = newCenter;
                }
            }
            return true;
        }

        public static bool EditRotationCenter(List<ITransformLike> nodes, TransformUtils.Data nodeData)
        {
            using (GetPoint getPointRot = new GetPoint())
            {
                getPointRot.SetCommandPrompt(I18n.Tr("You can now modify the rotation center. Click to confirm the transform"));
                TransformUtils.Data currentData = nodeData;

                getPointRot.DynamicDraw += (sender, e) =>
                {
                    currentData.RotationCenter = e.CurrentPoint;
                    DrawCurrentPreview(e.Display, nodes, currentData);
                };
                GetResult res = getPointRot.Get();
                if (res != GetResult.Point)
                    return false;
                nodeData.RotationCenter = getPointRot.Point();
                return true;
            }
        }

        public static bool EditRotation(List<ITransformLike> nodes, Point3d translatedPoint, Point3d finalPoint, TransformUtils.Data nodeData)
        {
            // now that the translation is done, we will interact with the rotation
            using (GetPoint getPointRot = new GetPoint())
            {

                getPointRot.SetCommandPrompt(I18n.Tr("You can now modify the rotation angle. Click to confirm the transform"));
                Circle centerCircle = new Circle(nodeData.RotationCenter, nodeData.RotationCenter.DistanceTo(finalPoint));
                getPointRot.Constrain(centerCircle);
                getPointRot.AcceptNumber(true, false);
                Vector3d startVect = translatedPoint - nodeData.RotationCenter;


                TransformUtils.Data currentData = nodeData;
                getPointRot.DynamicDraw += (sender, e) =>
                {
                    Vector3d curVect = e.CurrentPoint - currentData.RotationCenter;
                    currentData.Rotation = GeometryUtility.VectorAngle(startVect, curVect);
                    DrawCurrentPreview(e.Display, nodes, currentData);
                };
                GetResult res = getPointRot.Get();
                if (res == GetResult.Point)
                {
                    Vector3d endVect = getPointRot.Point() - nodeData.RotationCenter;
                    nodeData.Rotation = GeometryUtility.VectorAngle(startVect, endVect);
                }
                else if (res == GetResult.Number)
                {
                    nodeData.Rotation = getPointRot.Number() * Math.PI / 180.0;
                }
                else
                    return false;
                return true;
            }
        }


        /// <summary>
        /// Draw the current transformation preview to sketch translation, rotation, etc
        /// </summary>
        /// <param name="display">The current display pipeline used to draw stuff</param>
        /// <param name="nodes">The desired nodes to modify</param>
        /// <param name="nodeData">Current nodeData used for translation or rotation</param>
        private static void DrawCurrentPreview(DisplayPipeline display, List<ITransformLike> nodes, TransformUtils.Data nodeData)
        {
            List<Curve> displayCurves = new List<Curve>();

            TransformUtils.Data baseNodeData = new TransformUtils.Data(nodeData)
            {
                Rotation = 0,
                RotationCenter = Point3d.Unset
            };
            List<Curve> baseCurves = nodes[0].CreateGeometryList(baseNodeData);
            List<Curve> transformedCurves = nodes[0].CreateGeometryList(nodeData);
            displayCurves.AddRange(baseCurves);
            displayCurves.AddRange(transformedCurves);

            double param = nodes[0].SelectedParam;
            Point3d origPt = nodes[0].GetParentGeometry().PointAt(param);
            Point3d transPt = baseCurves[0].PointAt(param);
            Point3d finalPt = transformedCurves[0].PointAt(param);


            for (int i = 1; i < nodes.Count; i++)
            {
                displayCurves.AddRange(nodes[i].CreateGeometryList(baseNodeData));
                displayCurves.AddRange(nodes[i].CreateGeometryList(nodeData));
            }

            foreach (Curve curve in displayCurves)
                display.DrawCurve(curve, NodeSettings.PreviewColor);

            display.DrawArrow(new Line(origPt, transPt), System.Drawing.Color.WhiteSmoke);
            Line tangentLine = new Line(transPt, nodeData.RotationCenter);
            Vector3d vectTangent = tangentLine.UnitTangent;
            vectTangent.Rotate(-Math.PI / 2, Vector3d.ZAxis);
                        
            Arc tangentArc = new Arc(transPt, vectTangent, finalPt);
            if (tangentArc.Angle > Math.PI)
            {
                vectTangent.Rotate(-Math.PI, Vector3d.ZAxis);
                tangentArc = new Arc(transPt, vectTangent, finalPt);
            }
            double t = tangentArc.ClosestParameter(tangentArc.EndPoint);

            display.DrawArc(tangentArc, System.Drawing.Color.WhiteSmoke);
            display.DrawArrowHead(finalPt, tangentArc.TangentAt(t), System.Drawing.Color.WhiteSmoke, 16, 16);
        }
    }
}
#endif
