/*
 * Creates rotated copies of selected curves. The selected curves are turned into transform nodes
 * by TransformUtils.CreateNodes, and the user sets the centre and angle through
 * TransformUtils.Rotation. If that prompt ends with anything but an angle, every new node is
 * detached and the command cancels. Otherwise each node takes the centre and angle, is evaluated
 * and registered, or is detached and reported.
 */
using System;
using System.Collections.Generic;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

// ReSharper disable once CheckNamespace
namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("fb6214a0-b959-4136-b7af-6acac821c57d")]
    public class TransformRotationCmd : ExceptionSafeCommand
    {
        static TransformRotationCmd _instance;
        public TransformRotationCmd()
        {
            _instance = this;
        }
        ///<summary>The only instance of the TransformRotationCmd command.</summary>
        public static TransformRotationCmd Instance => _instance;

        public override string EnglishName => "J_TransformRotation";
        protected override string CommandContextHelpUrl => Utility.DocPath + @"\Pattern\transform.html#rot";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<CurveObject> baseCurveObjs = new List<CurveObject>();
            using (CustomGetObject getObj = new CustomGetObject(doc, mode))
            {
                getObj.SetCommandPrompt(I18n.Tr("Please select the base lines to duplicate and rotate"));
                getObj.GroupSelect = true;
                // GroupSelect lets a picked group member select its whole group; a minimum of 1
                // with a maximum of 0 allows any number of objects.
                GetResult res = getObj.GetMultiple(1, 0);
                if (res != GetResult.Object)
                    return Result.Cancel;

                for (int i = 0; i < getObj.ObjectCount; i++)
                {
                    if (getObj.ObjectAt(i).Object() is CurveObject rhObj)
                        baseCurveObjs.Add(rhObj);
                }
            }

            // Non-curve selections are dropped, and the command cancels when no curve remains.
            if (baseCurveObjs.Count == 0) return Result.Cancel;

            // The first selected curve's start point serves as both the original and the current
            // start point for the rotation prompt.
            Point3d originalStartPoint = (baseCurveObjs[0].Geometry as Curve).PointAtStart;
            List<ITransformLike> transformNodes = TransformUtils.CreateNodes(doc, baseCurveObjs);
            TransformUtils.Data data = new TransformUtils.Data
            {
                BaseCurveObjs = baseCurveObjs,
                OriginalStartPoint = originalStartPoint,
                StartPoint = originalStartPoint
            };

            GetResult res1 = TransformUtils.Rotation(doc, data);
            if (res1 != GetResult.Angle)
            {
                // The nodes already exist, so an aborted prompt detaches each one through
                // LostObjectConnection.
                foreach (ITransformLike transformNode in transformNodes)
                {
                    transformNode.LostObjectConnection(doc);
                }
                return Result.Cancel;
            }

            doc.Objects.UnselectAll();
            bool lostConnection = false;
            foreach (ITransformLike transformNode in transformNodes)
            {
                transformNode.RotationCenter = data.RotationCenter;
                transformNode.Rotation = data.Rotation;
                // Only nodes that evaluate successfully are registered; the rest are detached, and
                // one warning is printed after the loop.
                if (transformNode.EvaluateNode(""))
                    NodeRegistry.RegisterNode(transformNode as PatternNode, true);
                else
                {
                    transformNode.LostObjectConnection(doc);
                    lostConnection = true;
                }
            }

            if (lostConnection)
                RhinoApp.WriteLine(I18n.Tr("Some objects were not transformed"));
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
