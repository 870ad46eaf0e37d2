/*
 * Converts the picked dependant pattern nodes into base nodes and keeps the operation undoable.
 * The command runs in this order: it reads the Rebuild, Angle and Degree options, collects the
 * dependant nodes, and snapshots them along with their unselected children and ancestors. It then
 * replaces each node through PatternUtility.ReplaceWithBaseNode and can refit each resulting
 * curve. Four snapshot lists are packed into the undo tag. UndoRedo uses them to swap the base
 * nodes and the original dependants in and out of their parts and to restore the related nodes.
 */
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [CommandStyle(Style.ScriptRunner)]
    [Guid("176ddfa0-d392-4a01-aaa5-a837599ec6c8")]
    public class ConvertToBaselineCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        private static ConvertToBaselineCmd _instance;

        public ConvertToBaselineCmd()
        {
            _instance = this;
        }

        public static ConvertToBaselineCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_ConvertToBaseline"; }
        }

        protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Utility\\convert.html";

        /// <summary>
        /// Keys under which the option values persist between runs, so each run starts with the
        /// last values used.
        /// </summary>
        private const string RebuildSettingKey = "rebuild-curve";
        private const string AngleSettingKey = "angle-curve";
        private const string DegreeSettingKey = "degree-curve";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<IxdeTo.PatternNode> selectedNodes = new List<IxdeTo.PatternNode>();

            // Defaults when nothing is stored yet are no rebuild, a 45 degree angle and degree 3.
            var rebuildOption = new OptionToggle(Settings.GetBool(RebuildSettingKey, false), "No", "Yes");
            var angleOption = new OptionInteger(Settings.GetInteger(AngleSettingKey, 45));
            var degreeOption = new OptionInteger(Settings.GetInteger(DegreeSettingKey, 3));

            using (var go = new IxdeTo.CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(IxdeTo.I18n.Tr("Select the nodes to convert to a baseline"));
                go.AddOptionToggle( "Rebuild", ref rebuildOption);
                go.AddOptionInteger("Angle",   ref angleOption);
                go.AddOptionInteger("Degree",  ref degreeOption);

                // At least one object is required and there is no upper limit.
                GetResult result = go.GetMultiple(1, 0);

                // Each option click returns Option instead of objects, so the prompt is shown
                // again until the user picks objects or leaves.
                while (result == GetResult.Option)
                {
                    result = go.GetMultiple(1, 0);
                }

                if (result == GetResult.Nothing)
                {
                    return Result.Cancel;
                }

                if (result == GetResult.Object)
                {
                    for (int i = 0; i < go.ObjectCount; i++)
                    {
                        IxdeTo.PatternNode node = go.GetNodeAt(i, true);
                        if (node == null)
                        {
                            RhinoApp.WriteLine(IxdeTo.I18n.Tr("One of the selected curve isn't a dependant entity"));
                            continue;
                        }
                        IxdeTo.DependantNode depNode = node as IxdeTo.DependantNode;
                        if (depNode == null)
                        {
                            RhinoApp.WriteLine(IxdeTo.I18n.Tr("One of the selected curve isn't a dependant entity"));
                            continue;
                        }
                        if (node != null)
                        {
                            // The same node picked more than once is kept only once.
                            if (!selectedNodes.Contains(depNode))
                            {
                                selectedNodes.Add(depNode);
                            }
                        }
                    }
                }
                else
                {
                    return Result.Cancel;
                }
            }

            if (selectedNodes.Count == 0)
            {
                return Result.Cancel;
            }

            // The options are saved only after a non-empty valid selection, so a cancelled run
            // leaves the stored values unchanged.
            bool rebuild = rebuildOption.CurrentValue;
            Settings.SetBool(RebuildSettingKey, rebuild);
            int angle = angleOption.CurrentValue;
            Settings.SetInteger(AngleSettingKey, angle);
            int degree = degreeOption.CurrentValue;
            Settings.SetInteger(DegreeSettingKey, degree);

            // Sorts the selection breadth first; the replacement loop below walks this order from
            // the end.
            IxdeTo.PatternUtility.SortBreadthFirst(selectedNodes);

            var tweenDependants = new List<IxdeTo.PatternNode>();

            var beforeConvert = new List<IxdeTo.Snapshot>(selectedNodes.Count);
            var newTweens = new List<IxdeTo.Snapshot>();
            foreach (IxdeTo.PatternNode node in selectedNodes)
            {
                beforeConvert.Add(IxdeTo.Snapshot.Create(node));
                // Children that are not themselves selected are affected by the conversion, so
                // their state is snapshotted first. A child or ancestor shared by several selected
                // nodes is recorded once for each of those nodes.
                foreach (Guid childID in node.Dependant)
                {
                    IxdeTo.PatternNode child = IxdeTo.NodeRegistry.Get(doc, childID);
                    IxdeTo.PatternNode foundNode = selectedNodes.Find(x => x.RhinoId == childID);
                    if (foundNode == null)
                    {
                        tweenDependants.Add(child);
                        newTweens.Add(IxdeTo.Snapshot.Create(child));
                    }
                }
                foreach (IxdeTo.PatternNode ancestor in (node as IxdeTo.DependantNode).GatherAncestors())
                {
                    if (!selectedNodes.Contains(ancestor))
                    {
                        tweenDependants.Add(ancestor);
                        newTweens.Add(IxdeTo.Snapshot.Create(ancestor));
                    }
                }
            }

            // Clears the selection so that only the new base nodes end up selected.
            doc.Objects.UnselectAll();
            var resultNodes = new List<IxdeTo.PatternNode>();
            var newResults = new List<IxdeTo.Snapshot>();
            // Goes from the last node in breadth-first order back to the first, collecting every
            // node that each replacement returns.
            for (int i = selectedNodes.Count - 1; i >= 0; --i)
            {
                resultNodes.AddRange(IxdeTo.PatternUtility.ReplaceWithBaseNode(selectedNodes[i] as IxdeTo.DependantNode));
            }
            // These result snapshots are taken before any rebuild below.
            foreach (IxdeTo.PatternNode node in resultNodes)
            {
                newResults.Add(IxdeTo.Snapshot.Create(node));
                doc.Objects.Select(node.RhinoId);
            }

            if (rebuild)
            {
                for (int i = 0; i < resultNodes.Count; i++)
                {
                    var curve = resultNodes[i].GetCachedCurve();
                    if (curve != null)
                    {
                        // Fits with a 0.01 tolerance and the angle in radians; for example, 45
                        // becomes about 0.785.
                        var newCrv = curve.Fit(degree, 0.01, RhinoMath.ToRadians(angle));
                        doc.Objects.Replace(resultNodes[i].RhinoId, newCrv);
                    }
                }
            }

            // Snapshots the same nodes as newTweens, in the same order, but now in their state
            // after conversion, so redo can reapply it.
            var afterTween = new List<IxdeTo.Snapshot>(newTweens.Count);
            foreach (IxdeTo.PatternNode node in tweenDependants)
            {
                afterTween.Add(IxdeTo.Snapshot.Create(node));
            }
            // Tuple order is results, originals, related nodes before, related nodes after;
            // UndoRedo deconstructs it in this order.
            var tag = Tuple.Create(newResults, beforeConvert, newTweens, afterTween);
            RegisterUndo(doc, "Convert to base undo", tag);
            doc.Views.Redraw();
            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            // Each Restore call returns a new snapshot that is written back into its list, so the
            // next undo or redo works from the recreated nodes.
            var (results, before, tweensBefore, tweensAfter) = tag as Tuple<List<IxdeTo.Snapshot>, List<IxdeTo.Snapshot>, List<IxdeTo.Snapshot>, List<IxdeTo.Snapshot>>;
            var partMan = PartManager.AcquireFromDoc(doc);
            // Undo removes the base nodes from their parts, recreates the original dependants,
            // puts them back in their parts and restores the related nodes to their earlier state.
            if (!isRedo)
            {
                for (int i = 0; i < results.Count; i++)
                {
                    IxdeTo.Snapshot snapshot = results[i];
                    // Iterates over a copy of the part names so the loop does not enumerate a
                    // collection that RemoveNode could change.
                    foreach (string partName in new List<string>(snapshot.Node.GetPartNames()))
                    {
                        (partMan.Get(partName) as PatternPart).RemoveNode(snapshot.Node);
                    }
                }
                for (int i = 0; i < before.Count; i++)
                {
                    before[i] = before[i].RestoreAndRecreate(doc);
                    IxdeTo.Snapshot snapshot = before[i];
                    foreach (string partName in snapshot.Node.GetPartNames())
                    {
                        (partMan.Get(partName) as PatternPart).AddNode(snapshot.Node);
                    }
                }
                for (int i = 0; i < tweensBefore.Count; i++)
                {
                    tweensBefore[i] = tweensBefore[i].RestoreAndRecreate(doc);
                }
            }
            else
            {
                // Redo does the reverse: it recreates the base nodes in their parts, drops the
                // originals from theirs and restores the related nodes' converted state.
                for (var i = 0; i < results.Count; i++)
                {
                    results[i] = results[i].RestoreAndRecreate(doc);
                    IxdeTo.Snapshot snapshot = results[i];
                    foreach (string partName in snapshot.Node.GetPartNames())
                    {
                        (partMan.Get(partName) as PatternPart).AddNode(snapshot.Node);
                    }
                }
                for (var i = 0; i < before.Count; i++)
                {
                    IxdeTo.Snapshot snapshot = before[i];
                    foreach (string partName in new List<string>(snapshot.Node.GetPartNames()))
                    {
                        (partMan.Get(partName) as PatternPart).RemoveNode(snapshot.Node);
                    }
                }
                for (int i = 0; i < tweensAfter.Count; i++)
                {
                    tweensAfter[i] = tweensAfter[i].RestoreAndRecreate(doc);
                }
            }
        }
    }
}
