/*
 * Rhino commands that change pattern and auto parts: editing a part's name, type and settings,
 * leaving an assessment, adding selected objects to the parts chosen in the Parts panel, assigning
 * a category, and creating several parts that share the selected objects. Each command keeps its
 * last constructed object in a static Instance, which other commands use to reach shared state
 * such as the most-used name lists. Every command that changes parts first applies the change,
 * then passes a tuple describing it to RegisterUndo. Its UndoRedo override casts that tag back and
 * restores either the old or the new state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Parts;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace FenreRio
{
    /// <summary>
    /// Rhino identifies the command by this GUID, so it has to stay the same and be unique across
    /// the plugin.
    /// </summary>
    [System.Runtime.InteropServices.Guid("d89e0e7e-2506-4884-97a9-d967c7d29f05")]
    public class PartEditCmd : ExceptionSafeCommand
    {
        private static PartEditCmd _instance;

        public PartEditCmd()
        {
            // Instance is null until this constructor has run, and afterwards it refers to the
            // most recently constructed object.
            _instance = this;
        }

        public static PartEditCmd Instance => _instance;

        public override string EnglishName => "J_PartEdit";
        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Parts", "partcreate.html#edit");

        /// <summary>
        /// Prompts for a part name and looks it up in the document's part manager. It leaves any
        /// running assessment of that part, then hands off to the editor for the part's concrete
        /// type.
        /// </summary>
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            // get the name of the part to edit
            string partName;
            using (GetString get = new GetString())
            {
                get.SetCommandPrompt(I18n.Tr("Name of the part to edit"));
                if (get.Get() != GetResult.String)
                    return Result.Cancel;

                partName = get.StringResult();
            }

            var partMan = PartManager.AcquireFromDoc(doc);
            int partIdx = partMan.FindIndex(partName);
            // An unknown name cancels quietly, without writing a message.
            if (partIdx == -1) // no valid part with this name
                return Result.Cancel;

            // Exit the current assessment if the part being edited is being actively assessed.
            var assesser = partMan.GetPartAssesser(partName);
            // The assessment is only exited when the current layer is the assessment layer of this
            // part. Assessments of other parts are left running.
            if (assesser != null && doc.Layers.CurrentLayerIndex == assesser.GetLayerIndex(doc))
                PartAssessmentCmd.Instance.ExitAssessment();
            
            PartLike currentPart = partMan[partIdx];
            // Only PatternPart and AutoPart can be edited. Any other PartLike ends the command
            // with Failure.
            if (currentPart is PatternPart pp)
                return EditPatternPart(pp, doc, mode, partIdx, partName);
            else if (currentPart is AutoPart ap)
                return EditAutoPart(ap, doc, mode, partIdx, partName);
            else // unknown
                return Result.Failure;
        }

        /// <summary>
        /// Snapshots the types and name before and after the dialog. The part object itself goes to
        /// the dialog and is read again afterwards, so any changes the dialog made appear only in
        /// newData. When the command is not interactive, both snapshots are identical, yet the part
        /// is still stored and an undo step is still registered.
        /// </summary>
        private Result EditAutoPart(AutoPart part, RhinoDoc doc, RunMode mode, int partIndex, string partName)
        {
            AutoEditData oldData = new AutoEditData()
            {
                Part = part,
                Name = part.Name,
                Types = part.ListTypes()
            };
            // no command line option, use the panel
            if (mode == RunMode.Interactive)
            {
                using (global::FenreRio.UX.AutoPartDialog dial = new global::FenreRio.UX.AutoPartDialog(part))
                {
                    var oDial = IxdeTo.EtoUtils.ShowSemiModalEto(dial, doc, null);
                    if (!oDial)
                        return Result.Cancel;
                }
            }
            AutoEditData newData = new AutoEditData()
            {
                Part = part,
                Name = part.Name,
                Types = part.ListTypes()
            };

            // Saves the auto part definitions into the plugin settings so the edit persists beyond
            // the document's undo history.
            PartManager.StoreAutoPart(FenreRio.Instance.Settings);
            RegisterUndo(doc, "Undo auto part edit", Tuple.Create(oldData, newData));

            return Result.Success;
        }

        /// <summary>
        /// Interactive runs edit the part through a dialog and update the shared most-used name and
        /// category lists. Scripted runs read an optional new name and a Type option from the
        /// command line. The state is recorded before and after either path, and the pair becomes
        /// the undo tag.
        /// </summary>
        private Result EditPatternPart (PatternPart part, RhinoDoc doc, RunMode mode, int partIndex, string partName)
        {
            // record old state
            PatternEditData oldData = new PatternEditData(part);

            // no command line option, use the panel
            if (mode == RunMode.Interactive)
            {
                // These lists belong to PartCreateCmd and are loaded from its settings, so edits
                // and creations share one set of suggestions.
                var mostCommonNames = PartCreateCmd.Instance.CommonPartNames;
                mostCommonNames.Load(PartCreateCmd.Instance.Settings, PartCreateCmd.CommonPartKey);
                var mostCommonCat = PartCreateCmd.Instance.CategoryNames;
                mostCommonCat.Load(PartCreateCmd.Instance.Settings, PartCreateCmd.CategoryNameKey);
                var pm = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));
                using (var dial = new UX.PatternPartEtoDialog(doc, pm, part, mostCommonNames.GetMostUsed(), mostCommonCat.GetMostUsed())
                {
                    Title = I18n.Tr("Edit part")
                })
                {
                    var oDial = IxdeTo.EtoUtils.ShowSemiModalEto(dial, doc, null);
                    if (!oDial)
                        return Result.Cancel;
                    // sync the last used names with the dialog
                    mostCommonNames.Sync(dial.Names);
                    mostCommonCat.Sync(dial.Categories);
                }
                // Storing writes the list back under the same key it was loaded from. The category
                // is only recorded when the part actually has one.
                mostCommonNames.Add(part.Name);
                mostCommonNames.Store(PartCreateCmd.Instance.Settings, PartCreateCmd.CommonPartKey);
                if (!string.IsNullOrEmpty(part.Category))
                {
                    mostCommonCat.Add(part.Category);
                    mostCommonCat.Store(PartCreateCmd.Instance.Settings, PartCreateCmd.CategoryNameKey);
                }
            }
            else
            {
                // A null name means "keep the current name". The semantic starts from the part's
                // current value, so it stays unchanged unless an option is picked.
                string partNewName = null;
                PatternPart.Semantic partNewSemantic = part.PartSemantic;
                using (var gs = new GetString())
                {
                    gs.AddOptionEnumList("Type", partNewSemantic);
                    GetResult res = gs.Get();
                    // Each option click changes the pending semantic and prompts again. The loop
                    // ends on a typed string, on Enter, or on cancel.
                    while (res == GetResult.Option)
                    {
                        partNewSemantic = gs.GetSelectedEnumValue<PatternPart.Semantic>();
                        res = gs.Get();
                    }
                    if (res == GetResult.String)
                        partNewName = gs.StringResult();
                    // The semantic is applied even when the prompt ends without a string, for
                    // example on cancel.
                    part.SetSemantic(partNewSemantic);
                }
                // A rename happens only for a non-empty name that differs from the current one.
                if (!string.IsNullOrEmpty(partNewName) && partNewName != part.Name)
                    part.SetName(partNewName);
            }

            // record new state
            PatternEditData newData = new PatternEditData(part);

            RegisterUndo(doc, "Undo pattern part edit", Tuple.Create(oldData, newData));

            return Result.Success;
        }

        /// <summary>
        /// The type of the tag decides which kind of part is restored. Redo applies Item2 and undo
        /// applies Item1. In both cases the part is taken from Item1, because both snapshots refer
        /// to the same object.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            if(tag is Tuple<PatternEditData, PatternEditData> data)
            {
                PatternPart part = data.Item1.Part;
                PatternEditData thisData = isRedo ? data.Item2 : data.Item1;
                // Clearing first ensures that nodes and properties missing from the snapshot do
                // not survive the restore.
                part.Clear();
                part.SetName(thisData.Name);
                part.Category = thisData.Category;
                foreach (var node in thisData.Nodes)
                {
                    part.AddNode(node);
                }
                foreach (var key in thisData.Properties)
                {
                    // Each property key is copied from the snapshot's own PartProperties, which
                    // was built separately from the live part's properties when the snapshot was
                    // taken.
                    part.Properties.Set(key, thisData.Properties[key]);
                }
                part.SetSemantic(thisData.Semantic);
            }
            else if (tag is Tuple<AutoEditData, AutoEditData> data2)
            {
                AutoPart part = data2.Item1.Part;
                AutoEditData thisData = isRedo ? data2.Item2 : data2.Item1;
                // Removing all types first makes the part end up with exactly the snapshot's type
                // list.
                part.RemoveAllTypes();
                part.SetName(thisData.Name);
                part.LoadTypes(thisData.Types.ToArray());
            }
        }

        /// <summary>
        /// The list of nodes is copied into a new List, so later adds and removes on the part do
        /// not change the snapshot. The node objects themselves are shared with the part, though.
        /// </summary>
        public struct PatternEditData
        {
            public PatternPart Part;
            public string Name;
            public PatternPart.Semantic Semantic;
            public string Category;
            public PartProperties Properties;
            public List<PatternNode> Nodes;

            public PatternEditData(PatternPart part)
            {
                this.Part = part;
                this.Name = part.Name;
                this.Properties = new PartProperties(part.Properties);
                this.Nodes = new List<PatternNode>(part.Nodes);
                this.Semantic = part.PartSemantic;
                this.Category = part.Category;
            }
        }

        /// <summary>
        /// Filled in by EditAutoPart from part.ListTypes(). UndoRedo loads Types back in place of
        /// all current types.
        /// </summary>
        public struct AutoEditData
        {
            public AutoPart Part;
            public List<string> Types;
            public string Name;
        }
    }

    [System.Runtime.InteropServices.Guid("7af22727-8ad4-49fa-94a9-2c28eef5bed5")]
    public class PartExitAssessmentCmd : ExceptionSafeCommand
    {
        private static PartExitAssessmentCmd _instance;

        public PartExitAssessmentCmd()
        {
            _instance = this;
        }

        public static PartExitAssessmentCmd Instance => _instance;

        public override string EnglishName => "J_PartExitAssessment";
        protected override string CommandContextHelpUrl => Path.Combine(Utility.DocPath, "Parts", "assesspart.html#exit");

        /// <summary>
        /// Redraws after leaving the assessment so the views show the change.
        /// </summary>
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            PartAssessmentCmd.Instance.ExitAssessment();
            doc.Views.Redraw();
            return Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("debff9f1-fa85-459d-817c-106cd7684802")]
    public class PartMoveObjectCmd : ExceptionSafeCommand
    {
        private static PartMoveObjectCmd _instance;

        public PartMoveObjectCmd()
        {
            _instance = this;
        }

        public static PartMoveObjectCmd Instance => _instance;

        public override string EnglishName => "J_PartMoveObject";
        protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + @"\Parts\partmove.html";

        /// <summary>
        /// Collects the curves, points and annotations the user picks, then adds them to every
        /// pattern part selected in the Parts panel. It records what was newly added, and each
        /// node's original up/down state, so the step can be undone.
        /// </summary>
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            uint docId = Utility.GetIdFromDoc(doc);
            // A document without a part manager cancels the command before anything is prompted.
            if (!PartManager.ExistsForDoc(docId))
                return Result.Cancel;
            var partMan = PartManager.AcquireFromDocId(docId);

            UX.IPartPanel panel = UX.JPanels.GetPanel(UX.JPanels.PanelType.Parts, doc);

            if (panel == null)
                return Result.Failure;
            var selParts = panel.GetSelectedPartNames(partMan);

            List<RhinoObject> localObj = new List<RhinoObject>();

            using (CustomGetObject go = new CustomGetObject(doc, mode))
            { 
                go.SetCommandPrompt(I18n.Tr("Please select objects to add to the selected parts"));
                go.ChangeGeometryFilter(ObjectType.Curve | ObjectType.Annotation | ObjectType.Point);
                // GetMultiple(1, 0) requires at least one object and sets no upper limit.
                if (go.GetMultiple(1, 0) != GetResult.Object)
                    return Result.Cancel;

                for (int i = 0; i < go.ObjectCount; i++)
                    localObj.Add(go.ObjectAt(i).Object());
            }
                        
            if (localObj.Count == 0)
                return Result.Cancel;

            // Both are sets, so an object that turns up twice is added only once.
            HashSet<Guid> textEntitiesToAdd = new HashSet<Guid>();
            HashSet<PatternNode> objToAdd = new HashSet<PatternNode>();
            int ignored = 0;
            foreach (var item in localObj)
            {
                // Annotations are not turned into nodes here. Their ids are attached to each part
                // separately, further down.
                if (item is Rhino.DocObjects.AnnotationObjectBase ann)
                {
                    textEntitiesToAdd.Add(ann.Id);
                    continue;
                }

                if(item.ObjectType != ObjectType.Curve && item.ObjectType != ObjectType.Point)
                {
                    Rhino.RhinoApp.WriteLine(I18n.Tr("Object is not a curve, cannot add it to the part"));
                    continue;
                }

                // we want to add only the points that are already grade points
                if ( item.ObjectType == ObjectType.Point) 
                {
                    // A point is accepted only if it is already registered as a GradePointNode.
                    // Other points are counted and reported together after the loop.
                    var gp = NodeRegistry.Get<GradePointNode>(doc, item.Id);
                    if(gp == null)
                    {
                        ignored++;
                        continue;
                    }
                    objToAdd.Add(gp);
                    continue;
                }

                PatternNode pn = NodeRegistry.AcquireNode(doc, item);
                objToAdd.Add(pn);
            }
            if(ignored > 0)
            {
                Rhino.RhinoApp.WriteLine(ignored.ToString() + " " + I18n.Tr("objects couldn't be added as they weren't curves"));
            }

            // These three maps form the undo tag. The first two are keyed by part name and hold
            // only the nodes and text ids that were new to that part. The third maps a node's
            // RhinoId to its original IsUpper value.
            Dictionary<string, List<PatternNode>> addData = new Dictionary<string, List<PatternNode>>();
            Dictionary<string, List<Guid>> addDataTexts = new Dictionary<string, List<Guid>>();
            Dictionary<Guid, bool> dirChangeNodes = new Dictionary<Guid, bool>();
            // now finally update the parts
            foreach (var part in selParts)
            {
                // Parts that are not PatternPart are skipped without a message.
                PatternPart pp = part as PatternPart;
                if (pp == null)
                    continue;
                bool isUpper = pp.IsUpper;

                foreach (var node in objToAdd)
                {
                    // AddNode is called for every node, but only nodes that did not already belong
                    // to this part are recorded for undo.
                    if (!node.BelongToPart(part.Name))
                    {
                        if (addData.ContainsKey(part.Name))
                            addData[part.Name].Add(node);
                        else
                            addData.Add(part.Name, new List<PatternNode>() { node });
                        // only register the change of dir if we are adding a node to another part
                        if(isUpper != node.IsUpper)
                        {
                            // Only the first original value is kept. For example, a lower node
                            // added to two upper parts records false once, and undo restores false
                            // rather than the true set by the first part.
                            if (!dirChangeNodes.ContainsKey(node.RhinoId))
                                dirChangeNodes.Add(node.RhinoId, node.IsUpper);
                            node.IsUpper = isUpper;
                        }
                    }
                    pp.AddNode(node);

                    // Text entities that belong to an annotation node being added are removed from
                    // the shared set. This stops them from being attached a second time as loose
                    // annotation objects, and the removal also applies to every part processed
                    // later.
                    if (node is AnnotationNode ann)
                    {
                        foreach (var id in ann.TextEntitiesIdList)
                        {
                            textEntitiesToAdd.Remove(id);
                        }
                    }
                }
                foreach (var id in textEntitiesToAdd)
                {
                    // Only ids that AddAnnotationObj accepts (it returns true) are recorded, so
                    // undo removes only annotations this run actually added.
                    if (pp.AddAnnotationObj(id))
                    {
                        if (addDataTexts.ContainsKey(part.Name))
                            addDataTexts[part.Name].Add(id);
                        else
                            addDataTexts.Add(part.Name, new List<Guid>() { id });
                    }
                }
                pp.RequiresRedraw = true;
            }

            var tuple = Tuple.Create(addData, addDataTexts, dirChangeNodes);
            RegisterUndo(doc, "Undo add to part", tuple);

            return Result.Success;
        }

        /// <summary>
        /// Undo first restores each recorded node's original IsUpper, then removes the node. Redo
        /// gives each node the part's current IsUpper and adds it again. Annotation ids are handled
        /// in the same way, without any direction change.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            var partMan = PartManager.AcquireFromDoc(doc);
            var tuple = (tag as Tuple<Dictionary<string, List<PatternNode>>, Dictionary<string, List<Guid>>, Dictionary<Guid, bool>>);
            var data = tuple.Item1;
            var annData = tuple.Item2;
            var dirChangesData = tuple.Item3;
            if (!isRedo)
            {
                foreach (var pair in data)
                {
                    var part = partMan.Acquire(pair.Key);
                    foreach (var node in pair.Value)
                    {
                        if (dirChangesData.ContainsKey(node.RhinoId))
                            node.IsUpper = dirChangesData[node.RhinoId];
                        part.RemoveNode(node);
                    }
                }
                foreach (var pair in annData)
                {
                    var part = partMan.Acquire(pair.Key);
                    foreach (var annId in pair.Value)
                    {
                        part.RemoveAnnotationObj(annId);
                    }
                }
            }
            else
            {
                foreach (var pair in data)
                {
                    PatternPart part = partMan.Acquire(pair.Key);
                    bool isUpper = part.IsUpper;
                    foreach (var node in pair.Value)
                    {
                        if(isUpper != node.IsUpper)
                        {
                            node.IsUpper = isUpper;
                        }
                        part.AddNode(node);
                    }
                }
                foreach (var pair in annData)
                {
                    PatternPart part = partMan.Acquire(pair.Key);
                    foreach (var annId in pair.Value)
                    {
                        part.AddAnnotationObj(annId);
                    }
                }
            }
        }

    }

    [System.Runtime.InteropServices.Guid("87a1605a-6c67-4385-8677-ecbb309f535b")]
    public class PartAssignCategoryCmd : ExceptionSafeCommand
    {
        public static PartAssignCategoryCmd Instance { get; private set; }

        public PartAssignCategoryCmd()
        {
            Instance = this;
        }

        public override string EnglishName => "J_PartAssignCat";

        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            var partMan = PartManager.AcquireFromDoc(doc);
            // The offered categories are the union of those used in the document and the shared
            // most-used list. The set removes names that appear in both.
            var existingCats = new HashSet<string>(partMan.GetCategories());
            PartCreateCmd.Instance.CategoryNames.Load(PartCreateCmd.Instance.Settings, PartCreateCmd.CategoryNameKey);
            existingCats.UnionWith(PartCreateCmd.Instance.CategoryNames.GetMostUsed());

            var options = new List<string>(existingCats);
            // An empty list would give the dialog nothing to show, so an empty entry is offered
            // instead.
            if (options.Count == 0)
                options.Add("");

            var selectedCat = Dialogs.ShowComboListBox(I18n.Tr("Part categories"), I18n.Tr("Select category to assign"), options);
            // A null result means the dialog was dismissed, and nothing is changed.
            if (selectedCat == null)
                return Result.Nothing;
            var catName = selectedCat.ToString();
            PartCreateCmd.Instance.CategoryNames.Add(catName);

            var panel = UX.JPanels.GetPanel(UX.JPanels.PanelType.Parts, doc);

            // The panel's selection is copied into a new list so the undo tag keeps the same parts
            // in the same order.
            var selectedParts = new List<PatternPart>(panel.GetSelectedPartNames(partMan));
            var oldCatNames = new List<string>();
            // oldCatNames stays aligned by index with selectedParts. Undo relies on this pairing:
            // entry i restores part i.
            for (int i = 0; i < selectedParts.Count; i++)
            {
                var part = selectedParts[i];
                oldCatNames.Add(part.Category);
                part.Category = catName;
            }
            var undoData = Tuple.Create(selectedParts, catName, oldCatNames);

            RegisterUndo(doc, "Assign category to part", undoData);

            return Result.Success;
        }

        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            // Redo puts the single chosen category on every recorded part. Undo restores each
            // part's own previous category by position.
            base.UndoRedo(isRedo, doc, tag);
            var data = tag as Tuple<List<PatternPart>, string, List<string>>;
            var parts = data.Item1;
            var catName = data.Item2;
            var oldCatNames = data.Item3;
            if (isRedo)
            {
                foreach (var part in parts)
                {
                    part.Category = catName;
                }
            }
            else
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    parts[i].Category = oldCatNames[i];
                }
            }
        }
    }

    [System.Runtime.InteropServices.Guid("33dfdbc0-b935-4865-90d6-8288cd739311")]
    public class PartMultiCreateCmd : ExceptionSafeCommand
    {
        private static PartMultiCreateCmd _instance;
        internal MostOftenUsedString CommonPartNames = new MostOftenUsedString(25);
        public static readonly string CommonPartKey = "common-part-names";

        public PartMultiCreateCmd()
        {
            _instance = this;
        }

        public static PartMultiCreateCmd Instance => _instance;

        public override string EnglishName => "J_PartMultiCreate";
        protected override string CommandContextHelpUrl => IxdeTo.Utility.DocPath + @"\Parts\partmulti.html";

        /// <summary>
        /// Asks for a count n, turns the selected objects into nodes, and creates n parts with new
        /// names that each hold all of those nodes. The names and nodes become the undo tag.
        /// </summary>
        protected override Result SafeRun(RhinoDoc doc, RunMode mode)
        {
            int number = 0;

            using (GetNumber gns = new GetNumber())
            {
                gns.SetCommandPrompt(IxdeTo.I18n.Tr("Select the number of identical part to create"));
                // The limit is not exclusive, so 1 is allowed. The later cast truncates, so 2.7
                // creates two parts.
                gns.SetLowerLimit(1.0, false);

                if (gns.Get() == GetResult.Number)
                    number = (int)gns.Number();
                else
                {
                    // After a failed prompt the number stays at 0. No parts are created, but the
                    // command still continues, registers an undo step and returns Success.
                    Rhino.RhinoApp.WriteLine(I18n.Tr("Please insert a number"));
                }
            }
            
            Rhino.RhinoApp.WriteLine(I18n.Tr("Creating parts with selected objects"));

            // gather the nodes to add
            var objs = doc.Objects.GetSelectedObjects(false, false);
            List<PatternNode> nodes = new List<PatternNode>();
            foreach (var obj in objs)
            {
                var node = NodeRegistry.AcquireNode(doc, obj);
                // Selected objects for which no node can be acquired are left out without a
                // message.
                if (node != null) nodes.Add(node);
            }

            // create the parts
            var pm = PartManager.AcquireFromDocId(Utility.GetIdFromDoc(doc));
            List<string> newPartNames = new List<string>();
            for (int i = 0; i < number; i++)
            {
                // A fresh name is read on every iteration, and each one is recorded so undo can
                // remove the parts by name.
                string newName = pm.NextAvailablePartName;
                newPartNames.Add(newName);
                var part = pm.Acquire(newName);
                // All new parts share the same node objects. None of them gets its own copy.
                foreach (var node in nodes)
                {
                    part.AddNode(node);
                }
            }

            RegisterUndo(doc, "Pattern part create",
                Tuple.Create(newPartNames, nodes));
            doc.Views.Redraw();

            return Result.Success;
        }

        /// <summary>
        /// Undo removes the created parts by name. Redo acquires parts under those same names and
        /// adds the shared nodes to each of them again.
        /// </summary>
        protected override void UndoRedo(bool isRedo, RhinoDoc doc, object tag)
        {
            var partMan = PartManager.AcquireFromDoc(doc);
            var data = tag as Tuple<List<string>, List<PatternNode>>;
            var partNames = data.Item1;
            var nodes = data.Item2;

            if (!isRedo)
            {
                for (int i = 0; i < partNames.Count; i++)
                {
                    partMan.Remove(partNames[i]);
                }
            }
            else
            {
                for (int i = 0; i < partNames.Count; i++)
                {
                    var part = partMan.Acquire(partNames[i]);
                    foreach (var node in nodes)
                    {
                        part.AddNode(node);
                    }
                }
            }
        }
    }
}
