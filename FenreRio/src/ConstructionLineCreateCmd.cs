/*
 * Creates construction line nodes that depend on a base curve. If two or more intersecting curves
 * are preselected, the one with the most intersections becomes the base and its intersection list
 * seeds the dialog; otherwise the user picks a base. Interactive mode lets ConstructionDialog
 * produce the nodes, while scripted mode builds one node through RunAsMacro's command-line
 * options. Each resulting node is evaluated and then registered, and the command fails at the
 * first node that does not evaluate. RunAsMacro is also called by the edit command to re-prompt
 * the options of an existing node.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using FenreRio.UX;

namespace FenreRio
{
    [System.Runtime.InteropServices.Guid("49ae8a65-192f-4c41-91a9-196d6768e70c")]
    public class ConstructionLineCreateCmd : ExceptionSafeCommand
    {
        static ConstructionLineCreateCmd _instance;
        public ConstructionLineCreateCmd()
        {
            _instance = this;
        }
        public static ConstructionLineCreateCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "J_ConstructionLineCreate"; }
        }

        protected override string CommandContextHelpUrl
        {
            get { return (Utility.DocPath + "\\Pattern\\constructionline.html"); }
        }

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            PatternNode baseNode = null;
            System.Collections.Generic.List<ConstructionLineNode.IsectBasedData> isectData;
            // False means fewer than two objects are selected or no selected curves intersect; the
            // out values are then null and the user picks the base manually.
            if (!ProcessPreSelection(doc, out baseNode, out isectData))
            {
                RhinoObject baseObject = null;

                // Let the user pick the line to use as a guide.
                using (CustomGetObject gs = new CustomGetObject(doc, mode))
                {
                    gs.SetCommandPrompt(I18n.Tr("Please select the base line"));
                    if (gs.Get() != GetResult.Object) return Result.Cancel;
                    // baseObject is still null at this point, so the picked object is always used.
                    if (baseObject == null) baseObject = gs.Obj;
                }

                // Resolves the picked Rhino object to its PatternNode through NodeRegistry.
                baseNode = NodeRegistry.AcquireNode(doc, baseObject, false);
            }

            System.Collections.Generic.List<IConstructionLike> constructions = new System.Collections.Generic.List<IConstructionLike>();
            if (mode == RunMode.Interactive)
            {
                using (ConstructionDialog newShape = new ConstructionDialog(doc, baseNode, isectData))
                {
                    // The dialog's node and intersection lists are read before the result is
                    // checked, so nodes it created can be disconnected on cancel.
                    bool res = EtoUtils.ShowSemiModalEto(newShape, doc, null);
                    constructions = newShape.Nodes;
                    isectData = newShape.IntersectsList;
                    if (!res)
                    {
                        foreach (IConstructionLike node in constructions)
                        {
                            // The cast assumes that each IConstructionLike the dialog returns is a
                            // DependantNode.
                            DependantNode dnode = node as DependantNode;
                            dnode.LostObjectConnection(doc);
                        }
                        return Result.Cancel;
                    }
                }
            }
            else
            {
                // The node is created with Distance sort and is not null, so RunAsMacro skips its
                // default values and starts from whatever Create set.
                ConstructionLineNode node = ConstructionLineNode.Create(baseNode, ConstructionLineNode.Sort.Distance);
                if (!RunAsMacro(doc, baseNode, ref node))
                {
                    // On a cancelled or failed prompt the new node is deleted before the command
                    // reports Failure.
                    Utility.DeleteNodeAndReturnFailure(node, doc);
                    return Result.Failure;
                }

                constructions.Add(node);
            }

            // Nodes are registered one by one after they evaluate, so nodes registered before a
            // failing one stay registered.
            foreach (var node in constructions)
            {
                DependantNode dpnt = node as DependantNode;
                if (dpnt.EvaluateNode(""))
                    NodeRegistry.RegisterNode(dpnt, true);
                else
                    return Result.Failure;
            }

            doc.Views.Redraw();

            return Result.Success;
        }

        /// <summary>
        /// Prompts for the sort kind, length and angle, then for the setting that kind needs: a
        /// distance, a percentage, or an intersecting object with its click parameter. Values are
        /// written to the node only after each prompt ends without cancel, and the method returns
        /// false on any cancel. A null node is first created with defaults.
        /// </summary>
        internal static bool RunAsMacro(RhinoDoc doc, PatternNode baseNode, ref ConstructionLineNode node)
        {
            Curve base_line = baseNode.GetCachedCurve("");

            if (node == null)
            {
                // Prepare the default options.
                node = ConstructionLineNode.Create(baseNode, ConstructionLineNode.Sort.Distance);
                node.Length = 10;
                node.Angle = 90;
                node.DistanceFromStart = 0;
                // Derived from the distance: with distance 0 it is always 0; a distance of 25 on a
                // base of length 200 would give 25 * 100 / 200 = 12.5.
                node.PercentageFromStart = node.DistanceFromStart * 100 / base_line.GetLength();
                node.BothSides = false;
            }

            OptionDouble length = new OptionDouble(node.Length);
            OptionDouble angle = new OptionDouble(node.Angle);
            OptionDouble distance_from_start = new OptionDouble(node.DistanceFromStart);
            OptionDouble percent_from_start = new OptionDouble(node.PercentageFromStart);

            // Kept in a local so an Escape after changing Sort leaves node.Kind untouched.
            ConstructionLineNode.Sort sort = node.Kind;

            // This is just so options stay open once they're used, instead of using directly node.XYZ
            using (GetOption go = new GetOption())
            {
                go.SetCommandPrompt("Set the option for the Construction Line");
                // The enum option's index is kept so the loop can tell when Sort was clicked;
                // double options update their OptionDouble by themselves.
                var sortIndex = go.AddOptionEnumList<ConstructionLineNode.Sort>("Sort", sort);
                go.AddOptionDouble("Length", ref length);
                go.AddOptionDouble("Angle", ref angle);
                go.AcceptNothing(true);

                // The prompt repeats for as long as the user clicks options, and it ends on Enter,
                // which AcceptNothing turns into Nothing, or on cancel.
                while (go.Get() == GetResult.Option)
                {
                    if (sortIndex == go.OptionIndex())
                    {
                        sort = go.GetSelectedEnumValue<ConstructionLineNode.Sort>();
                    }

                }

                // Only an explicit cancel aborts; Enter accepts the current values.
                if (go.Result() == GetResult.Cancel)
                {
                    return false;
                }

                // Length, angle and kind are committed together only after the option loop is
                // accepted.
                node.Length = length.CurrentValue;
                node.Angle = angle.CurrentValue;
                node.Kind = sort;


                // Depending on the kind that has been chosen, retrieve the distance, the percentage or the intersecting object.
                if (sort == ConstructionLineNode.Sort.Distance)
                {
                    // The Distance kind asks only for the distance; PercentageFromStart is not
                    // recomputed from it here.
                    using (GetOption go2 = new GetOption())
                    {
                        go2.SetCommandPrompt(I18n.Tr("Configure the construction line node"));
                        go2.AddOptionDouble("Distance", ref distance_from_start);
                        go2.AcceptNothing(true);

                        while (go2.Get() == GetResult.Option);

                        if (go2.Result() == GetResult.Cancel)
                        {
                            return false;
                        }

                        node.DistanceFromStart = distance_from_start.CurrentValue;
                    }
                }
                else
                {
                    if (sort == ConstructionLineNode.Sort.Percentage)
                    {
                        // The Percentage kind asks only for the percentage, using the same
                        // repeat-until-Enter pattern.
                        using (GetOption go2 = new GetOption())
                        {
                            go2.SetCommandPrompt(I18n.Tr("Configure the construction line node"));
                            go2.AddOptionDouble("Percentage", ref percent_from_start);
                            go2.AcceptNothing(true);

                            while (go2.Get() == GetResult.Option);

                            if (go2.Result() == GetResult.Cancel)
                            {
                                return false;
                            }

                            node.PercentageFromStart = percent_from_start.CurrentValue;
                        }
                    }
                    else
                    {
                        // Let the user pick the line to use as an intersection.
                        using (CustomGetObject gi = new CustomGetObject(doc, RunMode.Scripted))
                        {
                            // Preselection is disabled so that the base curve, which may still be
                            // selected, is not taken as the intersecting object.
                            gi.DisablePreSelect();
                            gi.SetCommandPrompt(I18n.Tr("Please select intersecting object"));
                            if (gi.Get() != GetResult.Object) return false;

                            // Any kind other than Distance or Percentage stores the picked
                            // object's id and click parameter as the intersection hint.
                            node.IntersectingObject = gi.Obj.Id;
                            node.IntersectionHint = gi.SelectionParam;
                        }
                    }
                }
            }


            // All set
            return true;
        }

        /// <summary>
        /// Tests each pair of selected curves once (j &gt; i) and records every intersection event
        /// in both curves' lists. IsectParam is always the parameter on the other curve, ObjId. The
        /// curve with the most recorded events becomes the base node, and its list is returned as
        /// isectData. Non-curve selections are skipped.
        /// </summary>
        static bool ProcessPreSelection(RhinoDoc doc, out PatternNode baseNode, out System.Collections.Generic.List<ConstructionLineNode.IsectBasedData> isectData)
        {
            var sel = new System.Collections.Generic.List<RhinoObject>(doc.Objects.GetSelectedObjects(false, false));
            if (sel.Count < 2)
            {
                baseNode = null;
                isectData = null;
                return false;
            }

            // The array has one slot per selected object, and a slot stays null until that curve
            // gets its first intersection.
            System.Collections.Generic.List<ConstructionLineNode.IsectBasedData>[] isects = new System.Collections.Generic.List<ConstructionLineNode.IsectBasedData>[sel.Count];
            int maxCount = 0;
            int maxObj = -1;
            for (int i = 0; i < sel.Count; i++)
            {
                Curve curve1 = sel[i].Geometry as Curve;
                if (curve1 != null)
                {
                    for (int j = i + 1; j < sel.Count; j++)
                    {
                        Curve curve2 = sel[j].Geometry as Curve;
                        if (curve2 != null)
                        {
                            CurveIntersections res;
                            if (FastIntersection.CurveCurve(curve1, curve2, out res, 0.01))
                            {
                                foreach (IntersectionEvent ev in res)
                                {
                                    if (isects[i] == null)
                                        isects[i] = new System.Collections.Generic.List<ConstructionLineNode.IsectBasedData>();

                                    isects[i].Add(
                                        new ConstructionLineNode.IsectBasedData()
                                        {
                                            BaseId = sel[i].Id,
                                            ObjId = sel[j].Id,
                                            IsectParam = ev.ParameterB,
                                        });

                                    if (isects[j] == null)
                                        isects[j] = new System.Collections.Generic.List<ConstructionLineNode.IsectBasedData>();

                                    isects[j].Add(
                                        new ConstructionLineNode.IsectBasedData()
                                        {
                                            BaseId = sel[j].Id,
                                            ObjId = sel[i].Id,
                                            IsectParam = ev.ParameterA,
                                        });
                                }
                            }
                        }
                    }
                    // By the time index i is checked, its list already holds the pairs found with
                    // every earlier index, so the count is complete. The strict > lets the
                    // earliest curve win ties: if A crosses B and C while B and C cross only A,
                    // the counts are 2, 1 and 1, and A becomes the base.
                    if (isects[i] != null && isects[i].Count > maxCount)
                    {
                        maxCount = isects[i].Count;
                        maxObj = i;
                    }
                }
            }

            // maxObj is still -1 when no selected pair of curves intersects.
            if (maxObj != -1)
            {
                baseNode = NodeRegistry.AcquireNode(doc, sel[maxObj], false);
                isectData = isects[maxObj];
                return true;
            }

            baseNode = null;
            isectData = null;
            return false;
        }
    }
}
