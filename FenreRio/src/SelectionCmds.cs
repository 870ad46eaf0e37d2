using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace FenreRio
{
#if (RHINO7 || RHINO8)
    public class SelectNodeWithAncestorCmd : ExceptionSafeCommand
#else
    public class SelectNodeWithAncestorCmd : ExceptionSafeCommand
#endif
    {
        static SelectNodeWithAncestorCmd _instance;
        public SelectNodeWithAncestorCmd()
        {
            _instance = this;
        }

        public static SelectNodeWithAncestorCmd Instance => _instance;

        public override string EnglishName => "J_SelectWithAncestor";

        protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Utility\\selectnodes.html#ancestor";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            List<PatternNode> nodes;

            using (CustomGetObject go = new CustomGetObject(doc, mode))
            {
                go.SetCommandPrompt(I18n.Tr("Pick the object to select with its generating entities"));
                if (go.GetMultiple(1, -1) != Rhino.Input.GetResult.Object)
                    return Result.Cancel;

                nodes = go.GetNodes(false).FindAll(n => n != null);
                if (nodes == null || nodes.Count == 0)
                {
                    RhinoApp.WriteLine(I18n.Tr("Selected object is not a pattern entity"));
                    return Result.Cancel;
                }

            }

            HashSet<PatternNode> toSelect = new HashSet<PatternNode>();
            foreach (PatternNode n in nodes)
            {
                toSelect.Add(n);
                if (n is DependantNode d)
                    toSelect.UnionWith(d.GetAllAncestors());
            }

            foreach(PatternNode n in toSelect)
            {
                doc.Objects.Show(n.RhinoId, false);
                doc.Objects.Select(n.RhinoId);
                if (n is MultiObjectNode m)
                    foreach (var o in m.ObjectIdList)
                        doc.Objects.Select(o);
            }

            doc.Views.Redraw();
            return Result.Success;
        }
    }


    /// <summary>
    /// SelectUnusedCurves command.
    /// </summary>
#if (RHINO7 || RHINO8)
    [System.Runtime.InteropServices.Guid("25c2c715-3949-4999-8fae-a7ed5419be7b")]
    public class SelectUnusedCurvesCmd : ExceptionSafeCommand
#else
    public class SelectUnusedCurvesCmd : ExceptionSafeCommand
#endif
    {
        public SelectUnusedCurvesCmd()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            _instance = this;
        }

        /// <summary>
        /// The only instance of this command.
        /// </summary>
        public static SelectUnusedCurvesCmd Instance => _instance;

        static SelectUnusedCurvesCmd _instance;

        /// <summary>
        /// The command name as it appears on the Rhino command line.
        /// </summary>
        public override string EnglishName => "J_SelectUnusedCurves";


        protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + "\\Utility\\selectnodes.html#unused";


        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var toggleNodeLike = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
            var toggleInPart = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
            var toggleOtherCurves = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");
            var toggleText = new Rhino.Input.Custom.OptionToggle(false, "No", "Yes");

            using (var go = new Rhino.Input.Custom.GetOption())
            {

                go.SetCommandPrompt(I18n.Tr("Which type of curves do you want to select?"));
                go.AddOptionToggle("EntitiesWithoutDependant", ref toggleNodeLike);
                go.AddOptionToggle("OtherCurves", ref toggleOtherCurves);
                go.AddOptionToggle("EntitiesNotInParts", ref toggleInPart);
                go.AddOptionToggle("TextNotInParts", ref toggleText);

                Selection(doc, toggleNodeLike.CurrentValue, toggleOtherCurves.CurrentValue,
                    toggleInPart.CurrentValue, toggleText.CurrentValue);
                doc.Views.Redraw();

                while (go.Get() != Rhino.Input.GetResult.Cancel)
                {
                    doc.Objects.UnselectAll();
                    Selection(doc, toggleNodeLike.CurrentValue, toggleOtherCurves.CurrentValue,
                        toggleInPart.CurrentValue, toggleText.CurrentValue);
                    doc.Views.Redraw();
                }
            }

            return Result.Success;
        }

        public HashSet<RhinoObject> Selection(RhinoDoc doc, bool nodeWithoutDependant, bool otherCurves, bool nodesNotInParts, bool textNotInParts, bool retrieveOnly = false)
        {

            var result = new HashSet<RhinoObject>();
            uint docId = Utility.GetIdFromDoc(doc);

            if (!(nodeWithoutDependant || otherCurves || nodesNotInParts || textNotInParts))
                return result;

            IxdeTo.Grade.GradeProcessor gradeProcessor = null;
            if (IxdeTo.Grade.GradeProcessor.ExistsForDocId(docId))
            {
                gradeProcessor = IxdeTo.Grade.GradeProcessor.FromDocId(docId);
                if (!gradeProcessor.IsTableValid(false))
                    gradeProcessor = null;
            }

            HashSet<Guid> markedIds = new HashSet<Guid>();
            if ((nodesNotInParts || textNotInParts) && IxdeTo.Parts.PartManager.ExistsForDoc(docId))
                foreach (var part in IxdeTo.Parts.PartManager.AcquireFromDocId(docId).GetPatternParts())
                {
                    MarkInPart(docId, gradeProcessor, part, markedIds, textNotInParts);
                }

            StatusBar.ShowProgressMeter(0, doc.Objects.Count, "Selecting objects", true, true);
            foreach (var o in doc.Objects)
            {
                StatusBar.UpdateProgressMeter(1, false);
                if (CanIgnoreObject(o))
                    continue;

                PatternNode node = NodeRegistry.Get(docId, o.Id);
                if (node is null)
                    node = MultiObjectUserData.GetMultiObjectNode(o);

                if (node is null)
                {
                    if ((o.ObjectType == ObjectType.Annotation || o.ObjectType == ObjectType.TextDot) && textNotInParts && !markedIds.Contains(o.Id))
                        result.Add(o);
                    else if (otherCurves)
                        result.Add(o);
                    continue;
                }

                if (nodesNotInParts && !markedIds.Contains(o.Id))
                {
                    result.Add(o);
                }

                if (nodeWithoutDependant)
                {
                    if (node is BaseCurveNode baseCurve)
                    {
                        if (NodeRegistry.GetDependentGradeLike(docId, baseCurve).Count != 0)
                            continue;
                        //don't take into account part dependance
                    }
                    else if (node.GetPartNames().Length != 0)
                        continue;

                    if (node.Dependant.Count == 0)
                    {
                        //null handle
                        List<IxdeTo.Grade.IntersectionGradeCenter> interDep = gradeProcessor?.GetDependantIntersectionCenter(o.Id, true);
                        if (interDep is not null && interDep.Count > 0)
                            continue;

                        HashSet<IxdeTo.Grade.GradeCenter> gradeCenterDep = gradeProcessor?.GetDependantLikeMarginCenters(node.RhinoId);
                        if (gradeCenterDep is not null && gradeCenterDep.Count > 0)
                            continue;

                        result.Add(o);
                    }
                }
            }
            Rhino.UI.StatusBar.HideProgressMeter();
            if (!retrieveOnly)
                foreach (RhinoObject o in result)
                    o.Select(true);

            return result;
        }

        bool CanIgnoreObject(RhinoObject rhObj)
        {
            return rhObj.Geometry is not Curve && rhObj.Geometry is not AnnotationBase && rhObj.Geometry is not TextEntity;
        }

        void MarkInPart(uint docId, IxdeTo.Grade.GradeProcessor gradeProc, IxdeTo.Parts.PatternPart part, HashSet<Guid> markedIds, bool textinparts)
        {
            Queue<PatternNode> queue = new Queue<PatternNode>(part.Nodes);

            while (queue.Count != 0)
            {
                PatternNode node = queue.Dequeue();
                if (markedIds.Contains(node.RhinoId))
                    continue;

                markedIds.Add(node.RhinoId);
                if (node is DependantNode dep)
                {
                    foreach (PatternNode anc in dep.GatherAncestors())
                        queue.Enqueue(anc);

                    if (node is MultiObjectNode multi)
                        markedIds.UnionWith(multi.ObjectIdList);
                    continue;
                }

                if (gradeProc is null)
                    continue;

                if (node is BaseCurveNode baseAnchor)
                {
                    HashSet<string> partsdep = new HashSet<string>();
                    var anchorsId = new HashSet<Guid>();
                    baseAnchor.AnchorRule.GetMasterCurves(gradeProc, anchorsId, partsdep);

                    foreach (Guid g in anchorsId)
                    {
                        PatternNode n = IxdeTo.NodeRegistry.Get(docId, g);
                        if (n is not null)
                            queue.Enqueue(n);
                    }
                }
            }

            if (textinparts)
                markedIds.UnionWith(part.GetValidAnnotations());
        }

        public HashSet<RhinoObject> GetUnusedObjects(RhinoDoc doc, bool noDep, bool other, bool notInParts)
        {
            return Selection(doc, noDep, other, notInParts, true, true);
        }
    }
}
