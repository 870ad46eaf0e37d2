/*
 * Duplicates the dependant and pattern curves the user selects and leaves only the copies
 * selected. Selected curve objects are sorted into two kinds. Dependant nodes are cloned with
 * DuplicateNode, evaluated and registered. Other nodes are found through NodeRegistry; their
 * cached curve is added as a new object and given its own node. GroupMarkers runs for each cloned
 * marker and builds, in a shared list, one dictionary per sibling set keyed by original marker id,
 * and SafeRun then turns each dictionary into a document group for the clones.
 */
#pragma warning disable 1591
using System;
using System.Collections.Generic;
using IxdeTo;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("df7eef20-ca2b-4cd3-868c-b91de3f4bacc")]
    public class DuplicateNodeCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set by every construction, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        private static DuplicateNodeCmd _instance;
        public DuplicateNodeCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the DuplicateNodeCmd command.</summary>
        public static DuplicateNodeCmd Instance => _instance;

        public override string EnglishName => "J_DuplicateDependant";
        protected override string CommandContextHelpUrl => Utility.DocPath + @"\Utility\duplicate.html";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<DependantNode> chosenNodes = new List<DependantNode>();
            List<PatternNode> patternNodes = new List<PatternNode>();
            using (var selectCurve = new CustomGetObject(doc, mode))
            {
                selectCurve.SetCommandPrompt(I18n.Tr("Please select the curve to duplicate"));
                // GetMultiple(1, 0) asks for at least one object with no upper limit; any result
                // other than an object pick cancels.
                if (selectCurve.GetMultiple(1, 0) != GetResult.Object)
                {
                    return Result.Cancel;
                }
                for (int i = 0; i < selectCurve.ObjectCount; i++)
                {
                    // Objects in the selection that are not curves are skipped without a message.
                    if (selectCurve.ObjectAt(i).Object() is CurveObject)
                    {
                        var node = selectCurve.GetNodeAt(i, true) as DependantNode;
                        if (node != null)
                        {
                            // The same dependant node can come back for more than one picked
                            // object, so it is kept only once.
                            if (!chosenNodes.Contains(node))
                            {
                                chosenNodes.Add(node);
                            }
                        }
                        else
                        {
                            // A curve without a dependant node may still have a node in the
                            // registry; when it has none, the user is told and the curve is
                            // skipped.
                            var patternNode = NodeRegistry.AcquireNode(doc, selectCurve.ObjectAt(i).Object(), false);
                            if (patternNode != null)
                            {
                                patternNodes.Add(patternNode);
                            }
                            else
                            {
                                RhinoApp.WriteLine(I18n.Tr("Selected curve is not a dependant curve"));
                            }
                        }
                    }
                }
            }
            // Returns Cancel rather than Failure when no selected curve produced a usable node.
            if (chosenNodes.Count + patternNodes.Count == 0)
            {
                return Result.Cancel;
            }
            var clonedNodes = new List<Guid>();
            var markerGroups = new List<Dictionary<Guid,MarkerNode>>();
            foreach (var node in chosenNodes)
            {
                var clonedNode = node.DuplicateNode() as DependantNode;
                if (clonedNode == null)
                {
                    // A clone that is not a DependantNode stops the command at once; clones
                    // already made for earlier nodes stay registered.
                    return Result.Failure;
                }
                // Only a clone that evaluates is registered and later selected; one that fails is
                // disconnected through LostObjectConnection, and the loop goes on with the next
                // node.
                if (clonedNode.EvaluateNode(""))
                {
                    NodeRegistry.RegisterNode(clonedNode, true);
                    var markerNode = node as MarkerNode;
                    if (markerNode != null)
                    {
                        var clonedMarker = clonedNode as MarkerNode;
                        GroupMarkers(markerGroups, markerNode, clonedMarker);
                    }
                    clonedNodes.Add(clonedNode.RhinoId);
                }
                else
                {
                    clonedNode.LostObjectConnection(doc);
                    RhinoApp.WriteLine(I18n.Tr("Duplication of some entities has failed"));
                }
            }
            // Each sibling set gets one new document group; entries still null are originals whose
            // sibling was not duplicated, and they are left out.
            foreach (var group in markerGroups)
            {
                int groupIndex = doc.Groups.Add();
                foreach (var marker in group.Values)
                {
                    if (marker == null) continue;
                    doc.Groups.AddToGroup(groupIndex,marker.RhinoId);
                    marker.GroupIndex = groupIndex;
                }
            }
            foreach (var patternNode in patternNodes)
            {
                // A pattern curve is copied from its cached geometry, and the grade anchor rule is
                // cloned onto the new node when both nodes are BaseCurveNode.
                Guid curveId = doc.Objects.Add(patternNode.GetCachedCurve(""));
                var newPatternNode = NodeRegistry.AcquireNode(doc, Utility.FindObject(doc, curveId), true);
                if (patternNode is BaseCurveNode bcn && newPatternNode is BaseCurveNode newBcn)
                {
                    var processor = IxdeTo.Grade.GradeProcessor.FromDoc(doc);
                    newBcn.AssignGradeAnchorRule(processor, bcn.AnchorRule.CloneRule(processor));
                }
                clonedNodes.Add(curveId);
            }
            // Reached when every dependant clone failed to evaluate and there were no pattern
            // curves.
            if(clonedNodes.Count == 0)
            {
                return Result.Failure;
            }
            // Leaves just the new objects selected.
            doc.Objects.UnselectAll();
            foreach (var id in clonedNodes)
            {
                doc.Objects.Select(id);
            }
            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Dictionary values start null and are filled with clones as each original is duplicated,
        /// and every new clone is linked as a sibling to the clones already in its set. Example:
        /// originals A, B and C share the sibling list A, B, C. Cloning A finds no group and adds
        /// {A: A', B: null, C: null}. Cloning B then finds B, stores B', adds B' to A'.Siblings and
        /// adds A' to B'.Siblings.
        /// </summary>
        public static void GroupMarkers(List<Dictionary<Guid, MarkerNode>> markerGroups, MarkerNode originalNode, MarkerNode cloneNode)
        {
            bool foundGroup = false;
            foreach (var group in markerGroups)
            {
                foreach (var marker in group)
                {
                    if (marker.Key == originalNode.RhinoId)
                    {
                        foundGroup = true;
                        group[marker.Key] = cloneNode;
                        break;
                    }
                }
                if (foundGroup)
                {
                    foreach (var marker in group)
                    {
                        if(marker.Value != null && marker.Value.RhinoId != cloneNode.RhinoId)
                        {
                            marker.Value.Siblings.Add(cloneNode.RhinoId);
                            cloneNode.Siblings.Add(marker.Value.RhinoId);
                        }
                    }
                    break;
                }
            }
            // No group holds the original yet, so one is started from its Siblings list: the entry
            // for the original's own id gets the clone, and every other id starts as null.
            if (!foundGroup)
            {
                var newgroup = new Dictionary<Guid, MarkerNode>();
                foreach (var marker in originalNode.Siblings)
                {
                    if(marker == originalNode.RhinoId)
                    {
                        newgroup.Add(originalNode.RhinoId, cloneNode);
                    }
                    else
                    {
                        newgroup.Add(marker, null);
                    }
                }
                markerGroups.Add(newgroup);
            }
        }
    }
}
