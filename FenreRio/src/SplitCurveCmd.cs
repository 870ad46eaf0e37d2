/*
 * Splits a base curve at points the user picks on it. A curve owned by a DependantNode is
 * rejected. Each pick is stored as a point, drawn by a preview conduit, and turned into a curve
 * parameter by a closest-point search. Undo removes the last pick. After picking, the curve is
 * split at the stored parameters. The first piece replaces the original object, and the rest are
 * added as new objects.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [Guid("286710e3-defe-4ad6-b256-f795569fcfe2")]
    public class SplitCurveCmd : ExceptionSafeCommand
    {
        private static SplitCurveCmd _instance;
        public SplitCurveCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the SplitCurveCmd command.</summary>
        public static SplitCurveCmd Instance => _instance;
        
        public override string EnglishName => "J_SplitCurve";

        protected override string CommandContextHelpUrl
        {
            get { return Utility.DocPath+ "\\Utility\\splitcurve.html"; }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            Curve curve = null;
            Guid id=Guid.Empty;

            using (var customGet = new CustomGetObject(doc, mode))
            {
                customGet.SetCommandPrompt(I18n.Tr("Please select the base curve to split"));
                // Fails when no object is picked or when the picked object's node is a
                // DependantNode, so only base curves get split.
                if (customGet.Get() != GetResult.Object || customGet.GetNode(true) is DependantNode)
                {
                    RhinoApp.WriteLine(I18n.Tr("Couldn't split the curve because is not a basecurve"));
                    return Result.Cancel;
                }
                RhinoObject rhinoObject = customGet.Obj;
                if (rhinoObject == null)
                {
                    RhinoApp.WriteLine(I18n.Tr("Couldn't find given object!"));
                    return Result.Cancel;
                }
                curve= rhinoObject.Geometry as Curve;
                id = rhinoObject.Id;
            }

            // Points and parameters are pushed and popped as a pair, so Undo removes the same pick
            // from both stacks and from the preview.
            Stack<Point3d> pointsStack=new Stack<Point3d>();
            Stack<double> parameters=new Stack<double>();
            using (PreviewConduit previewConduit = new PreviewConduit(doc))
            using (GetPoint gp = new GetPoint())
            {
                // Picks are constrained to the curve, so the closest-point parameter matches the
                // picked point.
                gp.Constrain(curve,false);
                gp.AcceptUndo(true);
                gp.AcceptNothing(true);
                gp.SetCommandPrompt(
                    I18n.Tr("Please select the points where to split the line"));
                
                while (true)
                {
                    var res = gp.Get();
                    if (res == GetResult.Cancel)
                    {
                        return Result.Cancel;
                    }
                    else if (res == GetResult.Undo && pointsStack.Count > 0)
                    {
                        parameters.Pop();
                        
                        Point3d removedPoint = pointsStack.Pop();
                        previewConduit.PointsToDraw.Remove(removedPoint);
                    }
                    else if(res == GetResult.Point)
                    {
                        Point3d point = gp.Point();
                        pointsStack.Push(point);
                        previewConduit.PointsToDraw.Add(point);
                        // Converts the picked point into the curve parameter used later by Split.
                        curve.ClosestPoint(gp.Point(),out double t);
                        parameters.Push(t);
                    }
                    else
                    {
                        break;
                    }
                    // Redraws after each change, so the preview conduit shows the current set of
                    // picked points.
                    doc.Views.Redraw();
                }
            }

            // Split returns null on failure, and the command then reports Failure without changing
            // the document.
            var segments= curve.Split(parameters);
            if (segments==null)
            {
                RhinoApp.WriteLine(I18n.Tr("Couldn't split the curve"));
                return Result.Failure;
            }

            foreach (Curve c in segments)
            {
                // The first piece takes the original curve's domain and replaces the original
                // object, so the original id stays with it. For example, two picks give three
                // pieces: one replacement and two new objects.
                if (c == segments[0])
                {
                    c.Domain=curve.Domain;
                    doc.Objects.Replace(id, c);
                }
                else
                {
                    doc.Objects.Add(c);
                }
            }
            doc.Views.Redraw();


            return Result.Success;

        }
    }


}
