/*
 * Places a grade center at a chosen distance along an existing node's curve. The user picks an
 * anchorable node, then a point constrained to that node's cached curve. The arc length from the
 * curve's start to the closest parameter becomes the distance of a new distance-type construction
 * line node. Once that node evaluates and is registered, creating the center is handed to
 * GradeCenterIntersectionCmd, which receives the picked node and the construction line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using IxdeTo;
using IxdeTo.Grade;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio
{
    [Guid("e337d5ad-56be-45f4-859c-84f250ecc6b6")]
    public class GradeCenterDistanceCmd : GenericGradeCommand
    {
        static GradeCenterDistanceCmd _instance;

        public GradeCenterDistanceCmd()
        {
            _instance = this;
        }

        public static GradeCenterDistanceCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "J_GradeCenterDistance";

        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Grade", "gradecenter.html#distance");

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            var proc = GradeProcessor.FromDoc(doc);

            // Only these node types stay pickable while the locker below is active.
            List<Type> anchorableNodeTypes = new List<Type>(){
                typeof(BaseCurveNode),
                typeof (MarginNode),
                typeof (GimpNode),
                typeof(ChainCurveNode),
                typeof(ConstructionLineNode),
                typeof(NotchNode),
                typeof (MirrorNode),
                typeof (TransformNode),
            };

            PatternNode selectedCurve;
            using (var locker = NodeLocker.AllExceptThese(doc, anchorableNodeTypes))
            {
                using (var obj = new CustomGetObject(doc, mode))
                {
                    obj.SetCommandPrompt(I18n.Tr("Select the node to bind the grade center to"));
                    if (obj.Get() != GetResult.Object)
                    {
                        return Result.Cancel;
                    }

                    selectedCurve = obj.GetNode();
                }
            }

            var location = selectedCurve.GetCachedCurve();
            Point3d position;
            using (var getPoint = new GetPoint())
            {
                getPoint.SetCommandPrompt(I18n.Tr("Set the point where you want to place the grade center"));
                // The second argument keeps picked points on the curve rather than letting them
                // wander off it.
                getPoint.Constrain(location, false);

                var getResult = getPoint.Get();
                if (getResult != GetResult.Point)
                {
                    return Result.Cancel;
                }

                position = getPoint.Point();
            }

            double t = 0.0;
            // Arc length is measured from the curve's domain start up to t, so parameterisation
            // does not matter. For example, on a 10-unit straight line with domain 0 to 1, a point
            // picked at t = 0.4 gives a distance of 4.
            location.ClosestPoint(position, out t, 0.1);
            var distance = location.GetLength(new Interval(location.Domain.T0, t));

            var node = ConstructionLineNode.Create(selectedCurve, ConstructionLineNode.Sort.Distance);
            node.DistanceFromStart = distance;
           
            // If evaluation fails, the node is disconnected and never registered, and the command
            // reports Failure.
            if (!node.EvaluateNode(String.Empty))
            {
                node.LostObjectConnection(doc);
                return Result.Failure;
            }
            NodeRegistry.RegisterNode(node);

            // This uses the static Instance of GradeCenterIntersectionCmd, set when that command
            // was constructed. It passes the selected curve's id and the construction line's id.
            var result = GradeCenterIntersectionCmd.Instance.AddIntersectionCenter(doc, mode,selectedCurve.RhinoId, node.RhinoId, 0, Settings);
            // Only a cancel removes the construction line's Rhino object. Any other result is
            // returned as is, and the line stays.
            if (result == Result.Cancel)
            {
                Utility.DeleteRhinoObject(doc, node.RhinoId);
                return Result.Cancel;
            }

            return result;
        }
    }
}
