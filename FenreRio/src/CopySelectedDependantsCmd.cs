/*
 * Duplicates the picked pattern nodes together with all their ancestors and moves the copies by a
 * vector picked as two points. The picked nodes are split into base curve roots and dependant
 * nodes, and each dependant also brings in every ancestor. A dynamic preview draws translated
 * duplicates of each collected node's curves as the cursor moves. The copying itself is done by
 * CopyWithDependantsCmd.CopyNodes, and each returned node's object is then transformed by the
 * chosen translation.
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
using System.Drawing;

namespace FenreRio
{
    public class CopySelectedDependantsCmd : ExceptionSafeCommand
    {
        private static CopySelectedDependantsCmd _instance;

        public CopySelectedDependantsCmd()
        {
            _instance = this;
        }

        public static CopySelectedDependantsCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_CopySelectedDependants"; }
        }

        protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Utility\\duplicate.html#copy_selected";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var selectedNodes = new List<PatternNode>();
            // Sets keep an ancestor shared by several picked nodes from being copied twice.
            var rootAncestors = new HashSet <BaseCurveNode>();
            var dependantAncestors = new HashSet<DependantNode>();

            Point3d pointFrom;
            Vector3d translation;

            using (var go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(IxdeTo.I18n.Tr("Please select object to duplicate"));
                if (go.GetMultiple(1, 0) != GetResult.Object)
                {
                    return Result.Cancel;
                }

                var nodes = go.GetNodes(true);
                PatternUtility.SortBreadthFirst(nodes);
                foreach (var node in nodes)
                {
                    // Base curves are roots with no ancestors, so nothing more is gathered for
                    // them.
                    if (node is BaseCurveNode baseNode)
                    {
                        rootAncestors.Add(baseNode);
                        continue;
                    }
                    if (node is DependantNode depNode)
                    {
                        dependantAncestors.Add(depNode);
                        FillWithDependantAncestors(depNode, dependantAncestors, rootAncestors);
                    }
                }
            }


            // This combined list only drives the preview; the copy step reads the two sets
            // directly.
            selectedNodes.AddRange(rootAncestors);
            selectedNodes.AddRange(dependantAncestors);

            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(IxdeTo.I18n.Tr("Point from"));

                if (gp.Get() != GetResult.Point)
                    return Result.Cancel;

                pointFrom = gp.Point();
            }
            translation = new Vector3d();
            using (var gp = new GetPoint())
            {
                gp.SetCommandPrompt(IxdeTo.I18n.Tr("Point to"));
                // Runs on each cursor move. It draws duplicates so the document geometry is not
                // touched, and it draws every curve of a MultiObjectNode but only the cached curve
                // of any other node.
                gp.DynamicDraw += (sender, evt) =>
                {
                    translation = evt.CurrentPoint - pointFrom;
                    Color sampleColor = NodeSettings.PreviewColor;
                    evt.Display.DrawLine(pointFrom, evt.CurrentPoint, Color.Black, Utility.ScalePixels(1));
                    foreach (var node in selectedNodes)
                    {
                        if (node is MultiObjectNode multiNode)
                        {
                            foreach(var crvId in multiNode.ObjectIdList)
                            {
                                Curve crv = Utility.FindObject(doc, crvId).Geometry.Duplicate() as Curve;
                                crv.Translate(translation);
                                evt.Display.DrawCurve(crv, sampleColor);
                            }
                        }
                        else
                        {
                            var crv = node.GetCachedCurve().Duplicate() as Curve;
                            crv.Translate(translation);
                            evt.Display.DrawCurve(crv, sampleColor);
                        }
                    }
                };
                if (gp.Get() != GetResult.Point)
                    return Result.Cancel;

                // The final vector is taken from the confirmed point instead of the last preview
                // value.
                translation = gp.Point() - pointFrom;
            }

            Transform xform = Transform.Translation(translation);

            // Transforming with the original deleted replaces each copy's object in place rather
            // than adding a second one.
            foreach (BaseCurveNode newNode in CopyWithDependantsCmd.CopyNodes(doc, dependantAncestors, rootAncestors))
            {
                doc.Objects.Transform(newNode.RhinoId, xform, true);
            }

            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Sorts every ancestor of the node into the dependant set or the root set; an ancestor of
        /// neither type is not collected.
        /// </summary>
        private static void FillWithDependantAncestors(DependantNode depNode, HashSet<DependantNode> dependantAncestors, HashSet<BaseCurveNode> rootAncestors)
        {
            foreach (PatternNode parent in PatternUtility.GetAllAncestors(depNode))
            {
                if (parent is DependantNode depParent)
                {
                    dependantAncestors.Add(depParent);
                    continue;
                }
                if (parent is BaseCurveNode baseCurveNode)
                {
                    rootAncestors.Add(baseCurveNode);
                }
            }
        }
    }
}
