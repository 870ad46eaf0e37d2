/*
 * Gives selected base curves a simple anchor rule tied to a grade center, with anchor points taken
 * from a dialog or from command-line input. Exec requires a valid grade table and lets the user
 * pick base curves while other nodes are locked. It asks before replacing a different anchor rule
 * that already has anchor points. The center is either the one shared by every selected curve or
 * one the user clicks among the centers' snap points. Node snapshots from before and after the
 * change form the undo tag, and UndoRedo restores one list or the other.
 */
using Rhino.Commands;
using Rhino;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using FenreRio.UX;
using IxdeTo;
using Eto.Forms;
using IxdeTo.Grade;


namespace FenreRio
{
    [Guid("bddc7c1b-b07d-4409-a307-a4c581020b25")]
    public class AnchorBaseLineCmd : GenericGradeCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command.
        /// </summary>
        static AnchorBaseLineCmd _instance;

        public AnchorBaseLineCmd() {
            _instance = this;
        }

        public static AnchorBaseLineCmd Instance {
            get { return _instance; }
        }

        public override string EnglishName {
            get { return "J_AnchorBaseLine"; }
        }

        protected override string CommandContextHelpUrl
        {
            get
            {
                return System.IO.Path.Combine(IxdeTo.Utility.DocPath, "Grade", "graderules.html#anchor_baseline");
            }
        }

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            GradeProcessor gradeProcessor = GradeProcessor.FromDoc(doc);
            if (!gradeProcessor.IsTableValid(false)) {
                RhinoApp.WriteLine(I18n.Tr("There is no valid grading table"));
                return Result.Failure;
            }

            List<BaseCurveNode> nodes = new List<BaseCurveNode>();

            // Called with true here and with false before each later return, so its effect does
            // not outlast the command.
            CenterHideShowRedraw(doc, true);
            
            // Nodes that are not base curves stay locked only while selecting; the lock ends with
            // the using block, before the checks below.
            using (var nodeLocker = NodeLocker.LockNodesExceptBaseCurves(doc))
            using (CustomGetObject gs = new CustomGetObject(doc, mode)) {
                gs.SetCommandPrompt(I18n.Tr("Please select a base curve to anchor"));
                // In RhinoCommon, GetMultiple(1, 0) asks for at least one object with no upper
                // limit.
                if (gs.GetMultiple(1, 0) != GetResult.Object) {
                    CenterHideShowRedraw(doc, false);
                    return Result.Failure;
                }
                for (int i = 0; i < gs.ObjectCount; i++) {
                    // Objects whose node is not a BaseCurveNode are skipped silently. The run is
                    // refused only when none remain.
                    var node = gs.GetNodeAt(i) as BaseCurveNode;
                    if (node != null)
                    {
                        nodes.Add(node);
                    }
                }
            }

            if (nodes.Count == 0) {
                RhinoApp.WriteLine(I18n.Tr("Selected curve is not a base curve"));
                CenterHideShowRedraw(doc, false);
                return Result.Failure;
            }

            // Check if the selected curve(s) have other anchor rules, prompt to overwrite
            bool overWriteRule = false;
            foreach (var node in nodes)
            {
                // Only a rule other than SimpleAnchorRule that has anchor points counts as a
                // conflict. Other curves are simply given the new rule.
                if (!(node.AnchorRule is SimpleAnchorRule) && node.AnchorPoints.Count != 0)
                {
                    // One Yes answer covers every selected curve, hence the break. A scripted run
                    // never overwrites and fails at the first conflicting curve.
                    if(mode == RunMode.Interactive)
                    {
                        if (MessageBox.Show(I18n.Tr("Lines selected have other anchor rule, do you want overwrite?"),
                            I18n.Tr("Warning"), MessageBoxButtons.YesNo, MessageBoxType.Warning, MessageBoxDefaultButton.Default) == DialogResult.No)
                        {
                            CenterHideShowRedraw(doc, false);
                            return Result.Failure;
                        }

                        overWriteRule = true;
                        break;
                    }

                    CenterHideShowRedraw(doc, false);
                    return Result.Failure;
                }
            }

            // Select Center
            GradeCenter center = null;
            // After an overwrite the existing centers are ignored, and the user always picks one.
            if (!overWriteRule) {
                foreach (var node in nodes) {
                    var anchorCenter = node.GetAnchorCenter(gradeProcessor);
                    if(anchorCenter == null)
                    {
                        continue;
                    }

                    // Curves without an anchor center are skipped. For example, curves on centers
                    // "A" and "A" reuse A, while "A" and "B" reset center to null and the user
                    // must pick one.
                    if (center != null && anchorCenter.Name != center.Name) {
                        center = null;
                        break;
                    }
                    else if (center == null) {
                        center = anchorCenter;
                    }
                }
            }

            if (center == null) {
                ToggleSnapPoint(true);
                using (GetPoint gp2 = new GetPoint()) {
                    // Each center's position becomes a snap point, so clicks can land exactly on a
                    // center.
                    foreach (GradeCenter gradeCenter in gradeProcessor.Centers) {
                        gp2.AddSnapPoint(gradeCenter.Position);
                    }

                    gp2.SetCommandPrompt(I18n.Tr("Please select the grade center to anchor"));
                    // The prompt repeats while GetCenter gives null for the clicked point. Any
                    // result other than a point ends the command.
                    while (center == null) {
                        if (gp2.Get() != GetResult.Point) {
                            ToggleSnapPoint(false);
                            CenterHideShowRedraw(doc, false);
                            return Result.Failure;
                        }

                        center = gradeProcessor.GetCenter(gp2.Point());
                    }

                    ToggleSnapPoint(false);
                }
            }

            var originals = new List<Snapshot>();

            for (int i = 0; i < nodes.Count; i++)
            {
                // Taken before any rule change, so cancel and undo return each node to its earlier
                // rule.
                originals.Add(Snapshot.Create(nodes[i]));

                // Nodes on another kind of rule get an empty SimpleAnchorRule before the dialog or
                // macro runs. Nodes already on one keep their rule and points.
                if (!(nodes[i].AnchorRule is SimpleAnchorRule)) {
                    nodes[i].AssignGradeAnchorRule(gradeProcessor, new SimpleAnchorRule());
                }
            }

            List<Snapshot> modifieds = new List<Snapshot>();

            if(mode == RunMode.Interactive)
            {
                // A single node and several nodes use different dialog constructors.
                using (AnchorPointDialog dlg = nodes.Count == 1 ? new AnchorPointDialog(nodes[0], center) : new AnchorPointDialog(nodes, center))
                {
                    EtoUtils.ShowSemiModalEto(dlg, doc, Rhino.UI.RhinoEtoApp.MainWindow);

                    if (dlg.DialogResult != DialogResult.Ok)
                    {
                        // On cancel every node is restored from its snapshot, including those
                        // given an empty rule above.
                        foreach (var orig in originals)
                        {
                            orig.Restore();
                        }

                        CenterHideShowRedraw(doc, false);
                        return Result.Failure;
                    }

                    // The dialog may return another center; a null Center keeps the one chosen
                    // above.
                    if (dlg.Center != null)
                    {
                        center = dlg.Center;
                    }

                    // With no anchor points from the dialog, nodes keep the rule set above and
                    // modifieds stays empty.
                    if (dlg.AnchorPoints.Count > 0)
                    {
                        bool hasWarning = false;
                        int removed = 0;

                        for (int i = 0; i < nodes.Count; i++)
                        {
                            // A failed assignment drops that node's snapshot by index. The index is
                            // offset by the snapshots already removed, as the list shrinks.
                            if (!nodes[i].AssignGradeAnchorRule(gradeProcessor, new SimpleAnchorRule(center, dlg.AnchorPoints)))
                            {
                                hasWarning = true;
                                // Example: with originals o0..o3 and nodes 1 and 2 failing, node 1
                                // removes o1, then node 2 removes index 2 - 1, which is now o2,
                                // leaving o0 and o3.
                                originals.RemoveAt(i - removed);
                                removed++;
                            }

                            // A snapshot is taken for every node, whether or not its assignment
                            // succeeded.
                            modifieds.Add(Snapshot.Create(nodes[i]));
                        }

                        if (hasWarning)
                        {
                            MessageBox.Show(I18n.Tr("Couldn't assign rule to some curves"), I18n.Tr("Warning"), MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
                        }
                    }
                }
            }
            else
            {
                // RunAsMacro assigns the rules itself, so only the after-snapshots are taken here.
                RunAsMacro(nodes, center, gradeProcessor);

                for (int i = 0; i < nodes.Count; i++)
                {
                    modifieds.Add(Snapshot.Create(nodes[i]));
                }
            }
            
            // The tag holds both snapshot lists, and UndoRedo restores one list or the other.
            RegisterUndo(doc, "Anchor base line", Tuple.Create(originals, modifieds));

            CenterHideShowRedraw(doc, false);
            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            base.UndoRedo(isRedo, doc, tag);

            var tuple = tag as Tuple<List<Snapshot>, List<Snapshot>>;
            var originals = tuple.Item1;
            var modifieds = tuple.Item2;

            if (!isRedo)
            {
                // After restoring, each entry is replaced by a fresh snapshot of the same node, so
                // the list matches the restored state for the next undo or redo.
                for (int i = 0; i < originals.Count; i++)
                {
                    originals[i].Restore();
                    originals[i] = Snapshot.Create(originals[i].Node);
                }
            }
            else
            {
                for (int i = 0; i < modifieds.Count; i++)
                {
                    modifieds[i].Restore();
                    modifieds[i] = Snapshot.Create(modifieds[i].Node);
                }
            }
        }


        /// <summary>
        /// Reads anchor points from the command line until an empty answer. A number adds a point
        /// at that normal parameter, the Mode option sets the mode, and typed text names a center,
        /// where unknown names are ignored. The rule is then assigned to every node, and the
        /// assignment result is not checked.
        /// </summary>
        public static void RunAsMacro(List<BaseCurveNode> nodes, GradeCenter center, GradeProcessor proc)
        {
            Rhino.Input.Custom.OptionDouble scaleAmount = new Rhino.Input.Custom.OptionDouble(1);
            var items = new List<GradeAnchorPoint>();
            AnchorMode mode = AnchorMode.AnchorXY;

            using (var gn = new GetNumber())
            {
                gn.AddOptionDouble("ScaleAmount", ref scaleAmount);
                gn.AcceptNothing(true);
                gn.AcceptString(true);

                int enumIndex = gn.AddOptionEnumList<AnchorMode>("Mode", AnchorMode.AnchorXY);
                GetResult res = GetResult.Option;
                // Only GetResult.Nothing ends the loop.
                while (res != GetResult.Nothing)
                {
                    res = gn.Get();

                    if (res == GetResult.Number)
                    {
                        double param = gn.Number();
                        // The scale is read when the number is entered, so a ScaleAmount change
                        // affects only later points. Example: 0.2 at scale 1, then 0.8 after
                        // setting scale 2, gives points (0.2, 1) and (0.8, 2).
                        items.Add(new GradeAnchorPoint()
                        {
                            NormalParam = param,
                            ScaleAmount = scaleAmount.CurrentValue
                        });
                    }

                    if (res == GetResult.Option && gn.OptionIndex() == enumIndex)
                    {
                        mode = gn.GetSelectedEnumValue<AnchorMode>();
                    }

                    if (res == GetResult.String)
                    {
                        string name = gn.StringResult();
                        GradeCenter newCenter = proc.GetCenter(name);
                        if (newCenter != null)
                            center = newCenter;
                    }
                }
            }

            foreach (var item in items)
            {
                // Applied after the loop, so the last mode chosen holds for every point, whenever
                // it was picked.
                item.Mode = mode;
            }

            foreach (var node in nodes)
            {
                // Each node gets a separate rule object built from the one items list.
                SimpleAnchorRule anchorRule = new SimpleAnchorRule(center, items);

                if (items.Count == 0)
                    anchorRule.Mode = mode;

                node.AssignGradeAnchorRule(proc, anchorRule);
            }
        }
    }
}
