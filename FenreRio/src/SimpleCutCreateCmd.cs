/*
 * Builds a simple cut node from one to three picked curves and a parameter on each. Interactively,
 * picks are taken one at a time with a preview conduit showing the picked curves and points. In
 * scripted mode, the command reads curve picks, curve ids and Param= values until Enter. The
 * number of objects gathered, together with the two constraint toggles, decides which curve is cut
 * and which curves act as start or end constraints. The node is then created, evaluated,
 * registered and left selected.
 */
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace FenreRio
{
    public class SimpleCutCreateCmd : ExceptionSafeCommand
    {
        public static SimpleCutCreateCmd Instance { get { return s_instance; } }
        static SimpleCutCreateCmd s_instance;

        public SimpleCutCreateCmd()
        {
            s_instance = this;
        }

        protected override string CommandContextHelpUrl { get { return Utility.DocPath + @"\Pattern\chain.html#simple_cut"; } }

        public override string EnglishName { get { return "J_SimpleCutCreate"; } }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // Get the selected curves
            List<RhinoObject> rhobjs = new List<RhinoObject>(); // keeps the rhobj references
            // In interactive mode each pick adds one value here, so it lines up with rhobjs by
            // index. In scripted mode only Param= strings add values, so they must come in the
            // same order as the curves.
            List<double> uValues = new List<double>();

            // The toggles matter only when exactly two curves are picked, where they choose the
            // role of the second pick.
            OptionToggle startConstraint = new OptionToggle(false, "No", "Yes");
            OptionToggle endConstraint = new OptionToggle(false, "No", "Yes");

            SimpleCutNode.SimpleCutData inputParams = null;

            if (mode == RunMode.Interactive)
            {
                List<Curve> curves = new List<Curve>(); // keeps the actual curves
                List<Point3d> points = new List<Point3d>();
                bool exit = false;

                using (var previewConduit = new PreviewConduit(doc))
                {

                    // Allows at most three picks: start constraint, cut curve and end constraint.
                    // Pressing Enter stops earlier.
                    for (int selectStep = 0; selectStep < 3; selectStep++)
                    {
                        using (GetObject go = new GetObject())
                        {
                            go.AcceptNothing(true);
                            go.SetCommandPrompt(I18n.Tr("Select a node over which to create a simple cut"));
                            go.GeometryFilter = ObjectType.Curve;


                            // Each toggle is offered only while the other is No, so at most one of
                            // them can be set to Yes from this prompt.
                            if (rhobjs.Count == 2 && !endConstraint.CurrentValue)
                            {
                                // display option list
                                go.AddOptionToggle("StartConstraint", ref startConstraint);
                            }
                            if (rhobjs.Count == 2 && !startConstraint.CurrentValue)
                            {
                                // display option list
                                go.AddOptionToggle("EndConstraint", ref endConstraint);
                            }

                            {
                                // The preview is rebuilt before every prompt. After two picks, the
                                // first curve turns green when StartConstraint is Yes and the
                                // second turns red when EndConstraint is Yes; otherwise the curves
                                // stay yellow.
                                previewConduit.ColoredCurves.Clear();
                                previewConduit.PointsToDraw.Clear();

                                var startConstraintColor = Color.Yellow;
                                var endConstraintColor = Color.Yellow;

                                if (rhobjs.Count == 2)
                                {
                                    startConstraintColor = startConstraint.CurrentValue ? Color.Green : Color.Yellow;
                                    endConstraintColor = endConstraint.CurrentValue ? Color.Red : Color.Yellow;

                                    previewConduit.ColoredCurves.Add(curves[0], startConstraintColor);
                                    previewConduit.ColoredCurves.Add(curves[1], endConstraintColor);
                                }
                                else if (rhobjs.Count == 1)
                                {
                                    previewConduit.ColoredCurves.Add(curves[0], Color.Yellow);
                                }

                                foreach (var pnt in points)
                                {
                                    previewConduit.PointsToDraw.Add(pnt);
                                }
                            }


                            doc.Views.Redraw();

                            var res = go.Get(); // Pick curve
                            if (res == GetResult.Option)
                            {
                                // Undoes the loop increment, so changing an option does not use up
                                // a pick.
                                selectStep--;
                                continue;
                            }
                            // Keeps prompting until a curve is picked. Cancel aborts the whole
                            // command, and Nothing (Enter) ends picking with the curves gathered
                            // so far.
                            while (res != GetResult.Object)
                            {
                                if (res == GetResult.Cancel)
                                {
                                    return Result.Cancel;
                                }
                                if (res == GetResult.Nothing)
                                {
                                    exit = true;
                                    break;
                                }
                                res = go.Get();
                            }

                            if (exit)
                            {
                                break;
                            }
                            rhobjs.Add(go.Object(0).Object());
                            // The parameter at the pick location becomes the cut or constraint
                            // parameter, and the point on the curve is stored for the preview.
                            var curve = go.Object(0).CurveParameter(out var u);
                            curves.Add(curve);
                            uValues.Add(u);
                            points.Add(curve.PointAt(u));
                            doc.Objects.UnselectAll();

                        }
                    }
                }


            }
            else // scripted
            {
                using (GetObject go = new GetObject())
                {
                    // Accepting strings lets a script pass a curve id and Param= values, as in
                    // "-_J_SimpleCutCreate <id> Param=0 _Enter".
                    go.AcceptString(true);
                    go.AcceptNothing(true);
                    go.GeometryFilter = ObjectType.Curve;

                    // display option list
                    go.AddOptionToggle("StartConstraint", ref startConstraint);
                    go.AddOptionToggle("EndConstraint", ref endConstraint);


                    // first to 3rd pick : the nodes
                    GetResult res = go.Get();
                    // Each result is handled and the next one read, until Enter returns Nothing or
                    // Cancel aborts.
                    while (true)
                    {
                        if (res == GetResult.Object)
                        {
                            rhobjs.Add(go.Object(0).Object());
                            doc.Objects.UnselectAll();
                        }
                        if (res == GetResult.Cancel)
                        {
                            // user cancelled
                            return Result.Cancel;
                        }

                        if (res == GetResult.String) // support to take Param=? or the "UUID" of a curve
                        {

                            string str = go.StringResult();
                            // For example, "Param=0.5" splits at '=' to "0.5" and parses as 0.5.
                            // The invariant culture keeps '.' as the decimal mark whatever the
                            // user's locale. Text that fails to parse adds no value.
                            if (str.StartsWith("Param="))
                            {
                                double parameter;
                                if (double.TryParse(str.Split('=')[1], NumberStyles.Float,
                                    CultureInfo.InvariantCulture, out parameter))
                                {
                                    uValues.Add(parameter);
                                }
                            }
                            else
                            {
                                // Any string that is not a Param= value is treated as an object id
                                // and looked up in the document.
                                if (System.Guid.TryParse(str, out var guid))
                                {
                                    RhinoObject rhObj = doc.Objects.Find(guid);
                                    rhobjs.Add(rhObj);
                                }
                            }

                        }
                        else if (res == GetResult.Nothing)
                        {
                            break;

                        }
                        res = go.Get();
                    }
                }
            }

            // Create the node
            SimpleCutNode snode = null;
            // The arguments are the main curve id, start constraint id and end constraint id,
            // followed by their parameters in the same order. A missing constraint gets Guid.Empty
            // and 0.0.
            switch (rhobjs.Count)
            {
                case 0:
                    RhinoApp.WriteLine(I18n.Tr("Select at least a curve"));
                    return Result.Failure;
                case 1:
                    inputParams = new SimpleCutNode.SimpleCutData(doc, rhobjs[0].Id, System.Guid.Empty, System.Guid.Empty,
                        uValues[0], 0.0, 0.0);
                    break;
                case 2:
                    // With StartConstraint set, the first pick is the start constraint and the
                    // second is the cut curve. With EndConstraint set, the first pick is cut and
                    // the second is the end constraint. With neither set, the second pick is
                    // ignored.
                    if (startConstraint.CurrentValue)
                    {
                        inputParams = new SimpleCutNode.SimpleCutData(doc, rhobjs[1].Id, rhobjs[0].Id, System.Guid.Empty,
                            uValues[1], uValues[0], 0.0); ;
                    }
                    else if (endConstraint.CurrentValue)
                    {
                        inputParams = new SimpleCutNode.SimpleCutData(doc, rhobjs[0].Id, System.Guid.Empty, rhobjs[1].Id,
                            uValues[0], 0.0, uValues[1]);
                    }
                    else
                    {
                        inputParams = new SimpleCutNode.SimpleCutData(doc, rhobjs[0].Id, System.Guid.Empty, System.Guid.Empty,
                            uValues[0], 0.0, 0.0);
                    }
                    break;
                case 3:
                    // With three picks, the middle one is cut between the first (start) and the
                    // third (end).
                    inputParams = new SimpleCutNode.SimpleCutData(doc, rhobjs[1].Id, rhobjs[0].Id, rhobjs[2].Id,
                        uValues[1], uValues[0], uValues[2]);
                    break;

            }
            snode = SimpleCutNode.Create(inputParams);

            if (snode == null)
            {
                Logger.Error("Could not create simple cut node");
                return Result.Failure;
            }

            // Evaluate the node (create the Rhino object tree)
            if (!snode.EvaluateNode())
            {
                Logger.Error("Could not evaluate simple cut node");
                return Utility.DeleteNodeAndReturnFailure(snode, doc);
            }

            NodeRegistry.RegisterNode(snode, true);
            doc.Objects.UnselectAll();
            // Leaves only the new cut selected, so it is the active object when the command ends.
            doc.Objects.Select(snode.RhinoId);
            doc.Views.Redraw();

            return Result.Success;
        }

    }
}
