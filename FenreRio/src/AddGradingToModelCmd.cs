/*
 * Turns the curves pinned in the graded-line pinning conduit into document curves. Exec gathers
 * the pinned curves by size and by part and previews them. It can move them by a picked start and
 * end point, then adds a copy of each curve to the document. Each size and part pair gets its own
 * named group. Each new curve's node is taken out of every active part, then put into the part of
 * that name when one is found. On success the conduit is cleared and disabled.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using IxdeTo;
using IxdeTo.Grade;
using Rhino.DocObjects;

namespace FenreRio
{
    [Guid("a890e450-1cff-48d7-9d96-359dbc15e8ee")]
    public class AddGradingToModelCmd : GenericGradeCommand
    {
        private static AddGradingToModelCmd _instance;

        public AddGradingToModelCmd()
        {
            _instance = this;
        }

        public static AddGradingToModelCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_AddGradingToModel"; }
        }

        protected override string CommandContextHelpUrl
        {
            get
            {
                return System.IO.Path.Combine(IxdeTo.Utility.DocPath, "Grade", "gradeutils.html#convert");
            }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor proc = GradeProcessor.FromDoc(doc);
            GradedLinePinningConduit conduit = GradedLinePinningConduit.Acquire(doc);

            // With nothing pinned there is nothing to preview or add, so the command stops before
            // any prompt.
            if(!conduit.HasCurves)
            {
                RhinoApp.WriteLine(I18n.Tr("There are no pinned curves to add"));
                return Result.Failure;
            }

            // Outer keys are size names and inner keys are part names, as the loop at the end
            // reads them.
            Dictionary<string, Dictionary<string, List<Curve>>> curvesPerSizeAndPart = conduit.GetPinnedCurvesPerSizeAndPart();

            // A flat list of every pinned curve, used only by the two previews.
            List<Curve> allCurves = new List<Curve>();
            foreach(var localIt in curvesPerSizeAndPart)
            {
                foreach (var localSubIt in localIt.Value)
                {
                    allCurves.AddRange(localSubIt.Value);
                }
            }

            Point3d startPt = Point3d.Origin;
            Point3d endPt = Point3d.Origin;

            bool applyTranslate = true;

            using (GetPoint gp0 = new GetPoint())
            {
                gp0.SetCommandPrompt(I18n.Tr("Pick a point to start the alignment"));
                gp0.EnableSnapToCurves(true);
                // Pressing Enter without a point skips the move, and the curves are added where
                // they are pinned.
                gp0.AcceptNothing(true);

                // The colour is read once and captured by the draw handler.
                System.Drawing.Color color = NodeSettings.PreviewColor;
                gp0.DynamicDraw += (snd, e) =>
                {
                    foreach (var curve in allCurves)
                    {
                        e.Display.DrawCurve(curve, color);
                    }
                };

                var res = gp0.Get();

                if (res == GetResult.Nothing)
                {
                    applyTranslate = false;
                }
                else if (res != GetResult.Point)
                    return Result.Failure;

                startPt = gp0.Point();
            }

            if (applyTranslate)
            {
                using (GetPoint gp1 = new GetPoint())
                {
                    gp1.SetCommandPrompt(I18n.Tr("Pick a point to place the graded curves"));
                    gp1.EnableSnapToCurves(true);

                    // The preview draws duplicates moved by the vector from the start point to the
                    // cursor, so the pinned curves themselves stay unchanged while the mouse
                    // moves.
                    gp1.DynamicDraw += (snd, e) =>
                    {
                        Vector3d v = e.CurrentPoint - startPt;
                        foreach (var curve in allCurves)
                        {
                            var translatedCurve = curve.DuplicateCurve();
                            translatedCurve.Translate(v);
                            e.Display.DrawCurve(translatedCurve, NodeSettings.PreviewColor);
                        }
                    };

                    var res = gp1.Get();

                    if (res != GetResult.Point)
                        return Result.Failure;

                    endPt = gp1.Point();
                }
            }

            var pm = IxdeTo.Parts.PartManager.AcquireFromDoc(doc);

            foreach (var localIt in curvesPerSizeAndPart)
            {
                string sizeName = localIt.Key;

                foreach (var localSubIt in localIt.Value)
                {
                    string partName = localSubIt.Key;

                    IxdeTo.Parts.PatternPart part = pm.Get(partName) as IxdeTo.Parts.PatternPart;

                    // One group for each size and part pair, named like "Front [40]".
                    int gid = doc.Groups.Add();
                    doc.Groups.ChangeGroupName(gid, partName + " [" + sizeName + "]");

                    foreach (var curve in localSubIt.Value)
                    {
                        // A duplicate is added, so the conduit's own curve is not moved or handed
                        // to the document.
                        Curve newCurve = curve.DuplicateCurve();

                        if (applyTranslate)
                            newCurve.Translate(endPt - startPt);

                        Guid newId = doc.Objects.Add(newCurve);
                        RhinoObject newRhObj = IxdeTo.Utility.FindObject(doc, newId);
                        PatternNode newNode = NodeRegistry.AcquireNode(doc, newRhObj);

                        doc.Groups.AddToGroup(gid, newId);

                        // Removing the node from each active part, then adding it only when pm.Get
                        // finds a PatternPart with the pin's part name, keeps the curve out of
                        // whatever parts are currently active.
                        foreach (var activePart in pm.GetActiveParts())
                        {
                            activePart.RemoveNode(newNode);
                        }

                        if (part != null)
                        {
                            part.AddNode(newNode);
                        }
                    }
                }
            }

            // Clearing and disabling the conduit ends the pinning once the curves exist in the
            // document.
            conduit.Clear();
            conduit.Enabled = false;

            return Result.Success;
        }
    }
}
