/*
 * Shows or hides pattern nodes picked by semantic flags, and can also show or hide annotation
 * objects and arrowhead curves, then redraws. The user sets four options: show, text, in and out.
 * Nodes whose semantic meets none of the out bits and at least one of the in bits are selected.
 * That set is narrowed to the part manager's active nodes when there are any. Each node's
 * visibility is then set, and text objects follow the same show value. When the entity filter
 * panel is picking, objects that the panel's pick semantics exclude are locked after being shown.
 */
using IxdeTo;
using IxdeTo.Parts;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FenreRio
{
    /// <summary>
    /// The Transparent style lets Rhino run this command while another command is in progress.
    /// </summary>
    [Guid("07da1b6f-7bd7-4b1e-8f2b-634ea1565684")]
    [CommandStyle(Style.Transparent)]
    public class ShowEntitiesCmd : ExceptionSafeCommand
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        private static ShowEntitiesCmd _instance;
        public ShowEntitiesCmd()
        {
            _instance = this;
        }

        ///<summary>The only instance of the ShowEntitiesCmd command.</summary>
        public static ShowEntitiesCmd Instance => _instance;
        
        public override string EnglishName => "J_ShowEntities";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var id = Utility.GetIdFromDoc(doc);

            // Collects the nodes that pass the in and out semantic test; later replaced by its
            // intersection with the active nodes.
            HashSet<PatternNode> nodes = new HashSet<PatternNode>();
            bool show = false;
            bool showText=false;

            var option1 = new OptionToggle(false,"False", "True");
            var option2 = new OptionToggle(false, "False", "True");
            OptionInteger inOption = new OptionInteger(0);
            OptionInteger outOption = new OptionInteger(0);

            // The selection is read before prompting, so the hide branch below works on what was
            // selected when the command started.
            var selectedObjects = Utility.GetSelectedObjects(doc);

            var manager = PartManager.AcquireFromDoc(doc);
            var activeParts= manager.GetActiveParts();
            var activeNodes = manager.GetActiveNodes();
            // Every active PatternNode in the document is a candidate for the semantic filter.
            var allNodes = NodeRegistry.GetAllActive<PatternNode>(doc);

            using (GetOption opt = new GetOption())
            {
                opt.SetCommandPrompt(I18n.Tr("Set entities to show or hide"));

                opt.AddOptionToggle("show", ref option1);
                opt.AddOptionToggle("text", ref option2);
                opt.AddOptionInteger("in", ref inOption);
                opt.AddOptionInteger("out", ref outOption);

                bool done = true;
                // The prompt repeats after each option change. A Cancel result leaves the loop and
                // applies the current option values. Any other non-option result returns
                // Result.Cancel before anything has changed.
                while (done)
                {
                    var res = opt.Get();
                    if (res == Rhino.Input.GetResult.Cancel) done=false;
                    else if (res != Rhino.Input.GetResult.Option) return Result.Cancel;
                }
                // The integer options are cast directly to NodeSemantic, so the user enters the
                // combined flag value as a number.
                NodeSemantic _in = (NodeSemantic)inOption.CurrentValue;
                NodeSemantic _out = (NodeSemantic)outOption.CurrentValue;
                show = option1.CurrentValue;
                showText = option2.CurrentValue;

                foreach (var node in allNodes)
                {
                    var semantic = node.GetNodeSemantic();
                    // A node is kept only when its semantic shares no bit with the out value and
                    // shares at least one bit with the in value.
                    if ((semantic & _out) == NodeSemantic.Invalid && (semantic & _in) != NodeSemantic.Invalid)
                    {
                        nodes.Add(node);
                    }
                }
            }
            
            // With no active nodes the full filtered set is used; otherwise only nodes that are
            // also active stay.
            if (activeNodes.Count > 0)
            {
                nodes = FilterActive(nodes,activeNodes);
            }

            foreach (var node in nodes)
            {
                node.SetVisibility(show);
            }
            
            // When hiding, objects that were selected at the start are shown again and reselected,
            // so the node hide pass does not take them off screen.
            if (!show)
            {
                foreach (var selectedObject in selectedObjects)
                {
                    doc.Objects.Show(selectedObject, false);
                    doc.Objects.Select(selectedObject.Id);
                }
            }
            
            // Hidden, locked and normal objects are all enumerated, so the toggle reaches
            // annotations and curves whatever state they are in now.
            ObjectEnumeratorSettings settings_texts = new ObjectEnumeratorSettings();
            settings_texts.ClassTypeFilter = typeof(AnnotationObjectBase);
            settings_texts.HiddenObjects = true;
            settings_texts.LockedObjects = true;
            settings_texts.NormalObjects = true;

            var settings_cuves = new ObjectEnumeratorSettings();
            settings_cuves.ClassTypeFilter = typeof(CurveObject);
            settings_cuves.HiddenObjects = true;
            settings_cuves.LockedObjects = true;
            settings_cuves.NormalObjects = true;

            RhinoObject[] allCurves = doc.Objects.FindByFilter(settings_cuves);

            // Gathers the objects behind every valid annotation of the active parts. The list is
            // used to limit text toggling when the master part is hidden.
            List<RhinoObject> relevantCurve = new List<RhinoObject>();
            foreach (var part in activeParts)
            { 
                foreach (var pguid in part.GetValidAnnotations()) 
                {
                    RhinoObject rhinoObject = Utility.FindObject(doc, pguid);
                    relevantCurve.Add(rhinoObject);
                }
            }

            var panel = EntityFilterPanel.Get(doc);

            // Text handling runs only when the text option is true; the show option still decides
            // the direction.
            if (showText)
            {
                RhinoObject[] allTexts = doc.Objects.FindByFilter(settings_texts);

                bool isLock = false;
                if (panel != null)
                {
                    // Shown text is locked when the panel is picking but its pick semantics leave
                    // out Annotation, so shown annotations cannot be picked.
                    isLock = (panel.IsPicking() && !panel.IncludePickSemantics().HasFlag(NodeSemantic.Annotation));
                }

                foreach (RhinoObject rhinoObject in allTexts)
                {
                    // With active parts and the master part hidden, only annotations belonging to
                    // those parts are toggled; otherwise every annotation is.
                    if (activeParts.Count != 0 && !MasterPart.IsVisible(doc))
                    {
                        if (relevantCurve.Contains(rhinoObject))
                        {
                            ShowOrHideObj(doc, rhinoObject, show, isLock);
                        }
                    }
                    else
                    {
                        ShowOrHideObj(doc, rhinoObject, show, isLock);
                    }
                }

                // Curves with an arrowhead at the start, end or both are treated as text as well,
                // and they get the same show and lock handling.
                foreach (RhinoObject rhinoObject in allCurves)
                {
                    ObjectDecoration objectDecoration = rhinoObject.Attributes.ObjectDecoration;
                    if(objectDecoration == ObjectDecoration.StartArrowhead || objectDecoration == ObjectDecoration.EndArrowhead || objectDecoration == ObjectDecoration.BothArrowhead)
                    {
                        ShowOrHideObj(doc, rhinoObject, show, isLock);
                    }
                }
            }

            // Locking applies only after showing while the panel is picking, because hidden nodes
            // need no lock.
            if (show && panel != null && panel.IsPicking())
            {

                List<PatternNode> toLockNodes = new List<PatternNode>();
                NodeSemantic unlockedSemantics = panel.IncludePickSemantics();
                foreach (var node in nodes)
                {
                    if (!node.SupportSemantic(unlockedSemantics))
                    {
                        toLockNodes.Add(node);
                    }
                }

                foreach (var node in toLockNodes)
                {
                    // A multi-object node locks each of its listed objects; any other node locks
                    // its single RhinoId.
                    if (node is MultiObjectNode multiObjectNode)
                    {
                        foreach (var guid in multiObjectNode.ObjectIdList)
                        {
                            doc.Objects.Lock(guid,true);
                        }
                    }
                    else
                    {
                        doc.Objects.Lock(node.RhinoId,true);
                    }
                }
            }


            doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Returns a new set with the nodes that are in both sets; the input sets are left as they
        /// are.
        /// </summary>
        HashSet<PatternNode> FilterActive(HashSet<PatternNode> nodes, HashSet<PatternNode> activeNodes)
        {
            HashSet<PatternNode> filteredNodes= new HashSet<PatternNode>();
            foreach (var node in nodes)
            {
                if (activeNodes.Contains(node))
                {
                    filteredNodes.Add(node);
                }
            }
            return filteredNodes;
        }

        /// <summary>
        /// Sets the object's mode to Normal or Hidden, then locks it only when it was just shown
        /// and isLock is true.
        /// </summary>
        private void ShowOrHideObj(RhinoDoc doc,RhinoObject obj,bool show, bool isLock)
        {
            if (show)
            {
                obj.Attributes.Mode = ObjectMode.Normal;
            }
            else
            {
                obj.Attributes.Mode = ObjectMode.Hidden;
            }
            // The changed attributes take effect in the document only after CommitChanges.
            obj.CommitChanges();
            if (isLock && show)
            {
                doc.Objects.Lock(obj, true);
            }
        }
    }
    }
