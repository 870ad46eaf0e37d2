/*
 * Collects the objects deleted during a Rhino command and, when the command ends, checks whether
 * removing them would break dependants, grade centers or parts. If so, it shows a modal tree of
 * what else will be affected, with the affected curves drawn in the viewport. AddNode fills two
 * index-aligned lists of ids and runtime serial numbers. OnEndCommand runs DeleteCheck, which
 * calls WithDependant first and then FillForm and FillTree to build the tree and the deletion
 * sets. Then either DeleteAll removes the dependants and records a custom undo event, or
 * RestoreObjects undeletes the originals. ClearAndRedraw resets all shared state after each check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.UI;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using Rhino.Geometry;

namespace FenreRio.UX
{
    /// <summary>
    /// Besides being a dialog, one instance holds the pending-delete state between the AddNode
    /// calls made during a command and the end of that command.
    /// </summary>
    public class DeleteCheckDialog : RestorableDialog, IDeleteCheck
    {
        /// <summary>
        /// Applied as MinimumSize in InitializeComponent, so the user can resize the dialog but not
        /// below 300 by 200.
        /// </summary>
        readonly Size MinSize = new Size(300, 200);

        public DeleteCheckDialog()
        {
            // Must run before LocalizeForm and the event hookups below, because it creates
            // m_mainLabel, m_treeView and the buttons they use.
            InitializeComponent();
            LocalizeForm();
            WindowStyle = WindowStyle.None;
            Resizable = true;
            Topmost = true;

            // The check runs once per finished command, not once per deleted object, so every id
            // collected during one command is judged together.
            Rhino.Commands.Command.EndCommand += OnEndCommand;
            m_treeView.SelectedItemChanged += SelectedCurvePreview;
            m_cancelBtn.Click += OnCancel;
            m_okBtn.Click += OnOk;
        }

        /// <summary>
        /// Turns off only the next check. OnEndCommand sets m_checkEnabled back to true after each
        /// check that runs.
        /// </summary>
        public void DisableChecking()
        {
            m_checkEnabled = false;
        }

        public void EnableChecking()
        {
            m_checkEnabled = true;
        }

        /// <summary>
        /// WithDependant must come first: it undeletes grade points of the upper and sole centers
        /// and drops them from the lists before the form is built. If neither branch applies, the
        /// deletion stands as it is and only the state is cleared.
        /// </summary>
        void DeleteCheck()
        {
            bool deleteDependency = WithDependant();
            // If the document no longer has a grade processor, this clears it so the grade steps
            // in FillTree and DeleteAll are skipped.
            if (!GradeProcessor.ExistsForDoc(m_doc))
                m_gradeProc = null;

            if (deleteDependency)
            {
                m_mainLabel.Text = I18n.Tr("Deleting the objects will affect other dependencies. Do you still want to delete them?");

                // FillForm is called even when checking is disabled, because it fills
                // m_dependantToDelete, m_chains and the grade sets that DeleteAll works from.
                var curveList = FillForm();

                if (!m_checkEnabled)
                    DeleteAll(false);
                else
                {
                    // The conduit draws every affected curve at thickness 3 while the dialog is
                    // open. It is stored in m_selectionPreview so SelectedCurvePreview can
                    // highlight the selected item, and the field is reset to null once the modal
                    // returns because the using block disposes the conduit.
                    using (var previewConduit = new PreviewConduit(m_doc))
                    {
                        previewConduit.CurveList = curveList;
                        previewConduit.CurveThickness = 3;
                        m_selectionPreview = previewConduit;

                        bool accepted = EtoUtils.ShowModalEto(this, RhinoEtoApp.MainWindow);
                        m_selectionPreview = null;
                        // Both conditions must hold. Closing the dialog any other way than through
                        // OK counts as a cancel and restores the deleted objects.
                        if (accepted && DialogResult == DialogResult.Ok)
                        {
                            DeleteAll(false);
                        }
                        else
                        {
                            // Only the original objects come back. The dependant and center sets
                            // built by FillForm are thrown away by ClearAndRedraw without being
                            // applied.
                            RestoreObjects();
                        }
                    }
                }
            }
            //  Deleting these node will result in detached parts. If the part is supposed to be
            //  decent(has container node), user may be prompt to confirm the action.
            else if (m_checkEnabled && IsObjectInPart() && NodeSettings.ConfirmObjectInPartDeletion)
            {
                // Reached only when WithDependant found nothing, checking is on, a deleted node
                // sits in a part, and the setting asks for confirmation. It uses the same
                // preview-and-confirm flow as the branch above.
                m_mainLabel.Text = I18n.Tr("One or more of the selected objects are contained in some parts. Do you still want to delete them?");
                var curveList = FillForm();
                using (var previewConduit = new PreviewConduit(m_doc))
                {
                    previewConduit.CurveList = curveList;
                    previewConduit.CurveThickness = 3;
                    m_selectionPreview = previewConduit;

                    bool accepted = EtoUtils.ShowModalEto(this, RhinoEtoApp.MainWindow);
                    m_selectionPreview = null;
                    if (accepted && DialogResult == DialogResult.Ok)
                    {
                        DeleteAll(false);
                    }
                    else
                    {
                        RestoreObjects();
                    }
                }
            }
            // Runs on every path, so ids and sets from this command never carry into the next one.
            // It also clears m_doc.
            ClearAndRedraw();
        }

        /// <summary>
        /// Replaces the literal texts set in InitializeComponent with translated ones. DeleteCheck
        /// overwrites the label again for whichever branch it shows.
        /// </summary>
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Delete Objects");
            m_mainLabel.Text = I18n.Tr("Deleting the objects will affect other dependencies. Do you still want to delete them?");
        }

        /// <summary>
        /// For Undo or Redo, DeleteAll(true) skips chain re-evaluation, center removal and the undo
        /// record. The following ClearAndRedraw drops whatever ids were collected during the undo,
        /// so they are never checked as a user deletion.
        /// </summary>
        void OnEndCommand(object sender, CommandEventArgs e)
        {
            if (e.CommandId == Utility.UndoCommandId || e.CommandId == Utility.RedoCommandId)
            {
                //  Remove all deleted objects when the command is Undone/Redo.
                //  Otherwise the plugin will think they are dependant and reminds the user.
                DeleteAll(true);
                ClearAndRedraw();
                return;
            }

            // Only commands that collected deletions trigger a check. Re-enabling afterwards
            // limits DisableChecking to a single check.
            if (m_deletedIds.Count > 0)
            {
                DeleteCheck();
                m_checkEnabled = true;
            }
        }

        /// <summary>
        /// Returns true at the first deleted id whose node is contained in a PatternPart found
        /// under one of the node's part names. It returns false for an empty list.
        /// </summary>
        bool IsObjectInPart()
        {
            var partManager = PartManager.AcquireFromDoc(m_doc);
            foreach(var id in m_deletedIds)
            {
                // Deleted ids without a registered node are skipped, as in WithDependant and
                // FillForm.
                var node = NodeRegistry.Get(m_doc, id);
                if (node == null)
                    continue;
                var partNames = node.GetPartNames();
                foreach (var partName in partNames)
                {
                    if(partManager.Get(partName) is PatternPart part)
                    {
                        if (part.ContainsNode(id))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if any deleted node needs confirmation. That happens when it is a grade
        /// point of a center other than upper or sole, has a dependant that is not itself being
        /// deleted, belongs to a Shell part, has intersection or grade-like-margin centers
        /// depending on it, or is a base curve with grade-like dependants. As a side effect, grade
        /// points of upper and sole centers are undeleted and removed from both lists.
        /// </summary>
        bool WithDependant()
        {
            // Indices into m_deletedIds of grade points whose deletion is undone at the end.
            List<int> noAct = new();
            bool flag = false;
            //  All objects that is going to be deleted
            var deletedNodesSet = new HashSet<Guid>(m_deletedIds);
            var pm = PartManager.AcquireFromDoc(m_doc);
            for (int i = 0; i < m_deletedIds.Count; i++)
            {
                PatternNode node = NodeRegistry.Get(m_doc, m_deletedIds[i]);
                if (m_gradeProc != null && node is GradePointNode gpn)
                {
                    GradeCenter center = gpn.GetCenter(m_gradeProc);
                    if (center != null)
                    {
                        if (center.Name == GradeCenter.UpperCenterName || center.Name == GradeCenter.SoleCenterName)
                            noAct.Add(i);
                        else
                            flag = true;
                    }
                    // Grade point nodes are judged only by their center. A null center neither
                    // flags nor restores them.
                    continue;
                }

                // Once the flag is set, the remaining non-grade-point nodes need no further
                // checks. The loop still continues so grade points later in the list can still
                // queue their upper or sole entries.
                if (flag)
                    continue;   //  continue for looking for deleted object

                if (node != null)
                {
                    foreach (var ch in node.Dependant)
                    {
                        if(!deletedNodesSet.Contains(ch))
                        {
                            flag = true;
                            break;
                        }
                    }
                    foreach(var partName in node.GetPartNames())
                    { 
                        //  If the node belongs to any guideline part, then it almost impossible
                        //  to delete any single one of it. In that case we prompt the user for confirmation,
                        //  instead of silently deleting the container part
                        if(pm.Get(partName) is PatternPart part)
                        {
                            if(part.PartSemantic == PatternPart.Semantic.Shell)
                            {
                                flag = true;
                                break;
                            }
                        }
                            
                    }
                }
            
                // Uses the raw id, so the intersection check runs even when no node is registered
                // for it.
                if (m_gradeProc != null)
                {
                    if(m_gradeProc.GetDependantIntersectionCenter(m_deletedIds[i], true).Count != 0)
                    {
                        flag = true;
                    }
                    if(node != null && m_gradeProc.GetDependantLikeMarginCenters(node.RhinoId).Count != 0)
                    {
                        flag = true;
                    }
                }

                if(node is BaseCurveNode baseCrv)
                {
                    if(NodeRegistry.GetDependentGradeLike(baseCrv.DocId, baseCrv).Count > 0)
                    {
                        flag = true;
                    }
                }
            }

            // Removing from the highest index down keeps the remaining indices valid. For noAct
            // {1,3}, index 3 is removed before index 1; removing 1 first would shift the old entry
            // 3 to position 2. Both parallel lists are cut at the same index to stay aligned.
            noAct.Sort();
            for (int i = noAct.Count - 1; i >= 0; i--)
            {
                var index = noAct[i];
                m_doc.Objects.Undelete(m_deletedRtIds[index]);
                m_deletedIds.RemoveAt(index);
                m_deletedRtIds.RemoveAt(index);
            }

            return flag;
        }

        /// <summary>
        /// Deletes every id in m_dependantToDelete, plus the member objects of multi-object nodes,
        /// and strips grade-like margins. Unless isUndo is set, it also re-evaluates cut-off
        /// chains, removes centers and records an undo event. Anchor rules are reset whenever a
        /// processor exists.
        /// </summary>
        void DeleteAll(bool isUndo)
        {
            // While this is false, AddNode ignores objects, so objects deleted here are not
            // collected as a new user deletion.
            m_addNodePermission = false;

            Dictionary<string, Guid> gradeMarginArgs = new();
            foreach (var ch in m_dependantToDelete)
            {
                if (NodeRegistry.Get(m_doc, ch) is MultiObjectNode mon)
                {
                    foreach(var subId in mon.ObjectIdList)
                    {
                        Utility.DeleteRhinoObject(m_doc, subId);
                    }
                }
                Utility.DeleteRhinoObject(m_doc, ch);

                if (m_gradeProc != null)
                {
                    foreach (var center in m_gradeProc.GetDependantLikeMarginCenters(ch))
                    {
                        //  When removing a grade like margin, do not delete node here,
                        //  Let it be deleted when processing undo/redo events
                        gradeMarginArgs.Add(center.Name, ch);
                        center.RemoveGradeLikeMargin();
                    }
                }
            }
            m_addNodePermission = true;

            if (!isUndo)
            {
                // Chains that FillTree kept instead of deleting are recomputed so they reflect the
                // loss of their deleted parent.
                foreach (var ch in m_chains)
                {
                    ch.EvaluateNode(String.Empty);
                }
            }

            // Old rules are stored in the same order as m_baseCrvToDisconnect so that OnUndoRedo
            // can pair them back by index.
            var deletedAnchorRules = new List<GradeAnchorRule>();
            if (m_gradeProc != null)
            {
                foreach (var baseCrv in m_baseCrvToDisconnect)
                {
                    deletedAnchorRules.Add(baseCrv.AnchorRule);
                    baseCrv.AssignGradeAnchorRule(m_gradeProc, new SimpleAnchorRule());
                }
            }

            if (!isUndo && m_gradeProc != null)
            {
                // Separator scalings are read in a separate pass before any RemoveCenter call, so
                // every master lookup sees the centers as they were before this deletion.
                foreach(var center in m_centersToDelete)
                {
                    if(m_gradeProc.GetCenter(center.MasterCenterName) is AoEGradeCenter aoeCenter)
                    {
                        m_areaGradeCenterScales.Add(center.Name, aoeCenter.GetSeparatorScaling(center));
                    }
                }

                foreach (var center in m_centersToDelete)
                {
                    m_gradeProc.RemoveCenter(center.Name);
                    // The center's point object is removed from the document along with the center
                    // itself.
                    m_doc?.Objects.Delete(center.PointId, true);
                }

                GradedLinePinningConduit.Acquire(m_doc).Clear();
                GradedLinePinningConduit.Acquire(m_doc).Enabled = false;
            }

            if (!isUndo)
            {
                // The tuple's item order must match the cast in OnUndoRedo. The two dictionaries
                // are copied because ClearAndRedraw clears m_oldMasters and
                // m_areaGradeCenterScales right after. The two collections can be passed as they
                // are because ClearAndRedraw replaces them with new instances rather than clearing
                // them.
                m_doc?.AddCustomUndoEvent("Delete", OnUndoRedo,
                    Tuple.Create(deletedAnchorRules, 
                                 //  BaseCurveNode that has reversed
                                 m_baseCrvToDisconnect, 
                                 //  Center that has been deleted
                                 m_centersToDelete, 
                                 //  new GradeLikeMargin to be assign
                                 gradeMarginArgs, 
                                 //  old master curve of Aoe Separator
                                 new Dictionary<string, string>(m_oldMasters),
                                 new Dictionary<string, double>(m_areaGradeCenterScales)));
            }

            ClearAndRedraw();
        }

        /// <summary>
        /// Replays only the grade-processor side of a deletion. On redo it resets rules, removes
        /// centers and strips margins again. On undo it restores centers, then anchor rules, then
        /// margins.
        /// </summary>
        void OnUndoRedo(object sender, CustomUndoEventArgs args)
        {
            var isRedo = args.CreatedByRedo;
            var data = args.Tag as Tuple<List<GradeAnchorRule>, List<BaseCurveNode>, HashSet<GradeCenter>, Dictionary<string, Guid>, Dictionary<string, string>, Dictionary<string, double>>;
            var anchorRules = data.Item1;
            var baseCrvToDisconnect = data.Item2;
            var centersToDelete = data.Item3;
            var gradeMarginArgs = data.Item4;
            var savedMasters = data.Item5;
            var savedScalings = data.Item6;
            var doc = args.Document;

            // Without a grade processor nothing is replayed, but the event is still registered
            // again below.
            if(GradeProcessor.ExistsForDoc(doc))
            {
                m_gradeProc = GradeProcessor.FromDoc(doc);
                if (isRedo)
                {
                    //  In that case, they are already not exist in Rhino
                    foreach (var baseCrv in baseCrvToDisconnect)
                    {
                        baseCrv.AssignGradeAnchorRule(m_gradeProc, new SimpleAnchorRule());
                    }
                
                    foreach (var center in centersToDelete)
                    {
                        m_gradeProc.RemoveCenter(center.Name);
                    }
                    
                    foreach(var entry in gradeMarginArgs)
                    {
                        m_gradeProc.GetCenter(entry.Key).RemoveGradeLikeMargin();
                    }
                }
                else
                {
                    //  Restore centers must be restore before rules,
                    //  as rule may require certain center to be present
                    foreach (var center in centersToDelete)
                    {
                        // The saved master name is set before AddCenter so the center is added
                        // under its old master.
                        if (savedMasters.ContainsKey(center.Name))
                            center.SetMasterCenter(doc, savedMasters[center.Name]);
                        m_gradeProc.AddCenter(center);

                        if (m_gradeProc.GetCenter(center.MasterCenterName) is AoEGradeCenter aoeCenter)
                        {
                            // Scalings were saved only for centers whose master was an AoE center
                            // when DeleteAll ran, which is the same condition checked here.
                            var scaling = savedScalings[center.Name];
                            aoeCenter.AddSeparator(doc, center, scaling);
                        }
                    }
                    //  No check on correctness of center, this may results in rule being assigned to center
                    //  that is not created by them.
                    for (int i = 0; i < baseCrvToDisconnect.Count; ++i)
                    {
                        // Index i pairs each curve with the rule it had before deletion, in the
                        // order DeleteAll captured them.
                        baseCrvToDisconnect[i].AssignGradeAnchorRule(m_gradeProc, anchorRules[i]);
                    }

                    foreach (var entry in gradeMarginArgs)
                    {
                        var center = m_gradeProc.GetCenter(entry.Key);
                        var curve = NodeRegistry.Get<BaseCurveNode>(doc, entry.Value);
                        // The margin is restored only if the base curve node is registered in the
                        // document again.
                        if (curve is not null)
                            center.SetGradeLikeMargin(m_gradeProc, curve);
                    }

                }
            }


            // Registers the same handler and data again so the opposite step (redo after undo, or
            // undo after redo) can replay it too.
            args.Document.AddCustomUndoEvent("Delete", OnUndoRedo, data);
        }

        /// <summary>
        /// Undeletes by runtime serial number, then re-evaluates each restored node so content
        /// computed while it was missing is refreshed.
        /// </summary>
        void RestoreObjects()
        {
            for (int i = 0; i < m_deletedIds.Count; ++i)
            {
                m_doc.Objects.Undelete(m_deletedRtIds[i]);

                //  Dependency restored, now re-evaluate node
                //  in case that it has outdated content
                PatternNode node = NodeRegistry.Get(m_doc, m_deletedIds[i]);
                if (node != null)
                    node.EvaluateNode(String.Empty);
            }
        }

        /// <summary>
        /// The center set and base-curve list are replaced rather than cleared, because the last
        /// undo record holds the old instances. m_doc is set to null so the next AddNode supplies
        /// the document.
        /// </summary>
        void ClearAndRedraw()
        {
            m_nodes.Clear();
            m_dependantToDelete.Clear();
            m_centersToDelete = new HashSet<GradeCenter>();
            m_baseCrvToDisconnect = new List<BaseCurveNode>();
            m_oldMasters.Clear();
            m_areaGradeCenterScales.Clear();

            m_chains.Clear();
            m_deletedIds.Clear();
            m_deletedRtIds.Clear();

            m_doc?.Views.Redraw();
            m_doc = null;
            m_addNodePermission = true;
        }

        /// <summary>
        /// Ignored while DeleteAll runs. Otherwise the document and grade processor from the latest
        /// call are used, and the id and serial number are appended at the same index.
        /// </summary>
        public void AddNode(RhinoObject deletingObj, RhinoDoc doc)
        {
            if (m_addNodePermission)
            {
                m_doc = doc;
                if (GradeProcessor.ExistsForDoc(m_doc))
                    m_gradeProc = GradeProcessor.FromDoc(m_doc);
                else
                    m_gradeProc = null;

                m_deletedIds.Add(deletingObj.Id);
                m_deletedRtIds.Add(deletingObj.RuntimeSerialNumber);
            }
        }

        /// <summary>
        /// Adds a top-level item for each deleted id that has a registered node and whose object
        /// can be found by serial number; ids without a findable object are logged and skipped. It
        /// adds each root to the delete set and expands its dependants through FillTree. The
        /// returned curves feed the preview conduit.
        /// </summary>
        protected List<Curve> FillForm()
        {
            List<Curve> curves = new();

            for (int i = 0; i < m_deletedIds.Count; i++)
            {
                PatternNode node = NodeRegistry.Get(m_doc, m_deletedIds[i]);
                if (node != null)
                {
                    RhinoObject rhinoObject = m_doc.Objects.Find(m_deletedRtIds[i]);
                    if (rhinoObject == null)
                    {
                        Logger.Error("Cannot find deleted object!");
                        continue;
                    }
                    string str = Utility.GenerateNodeName(rhinoObject, node);

                    Curve curve = (rhinoObject as CurveObject)?.CurveGeometry;
                    if (curve is not null)
                        curves.Add(curve);

                    var item = new NodeItem(str, curve)
                    {
                        Tag = rhinoObject
                    };
                    m_nodes.Add(item);
                    // Adding the root to the delete set also removes it from m_chains if an
                    // earlier root's subtree had queued it for re-evaluation.
                    AddToDeleteSet(node.RhinoId);
                    var list = FillTree(node, item, false);
                    curves.AddRange(list);
                }
            }
            
            // Only the top-level items are expanded; nested items keep their default state.
            foreach (var obj in m_nodes)
            {
                obj.Expanded = true;
            }

            m_treeView.DataStore = m_nodes;
            m_treeView.Invalidate();

            return curves;
        }

        /// <summary>
        /// Walks dependants depth-first. Once a chain-up node's dependant is a chain curve,
        /// stopDeleting becomes true; it then stays true for the later siblings in this loop and
        /// for every deeper call. Those nodes are listed in the tree but not deleted, and chain
        /// nodes among them are queued in m_chains for re-evaluation instead.
        /// </summary>
        List<Curve> FillTree(PatternNode node, TreeGridItem tree, bool stopDeleting)
        {
            List<Curve> curves = new();

            foreach (var child in node.Dependant)
            {
                var rhinoObject = Utility.FindObject(m_doc, child);
                if (rhinoObject is not null)
                {
                    bool isChainSideNode = node.IsChainUpNodeType;

                    curves.AddRange(GetAllNodeCurves(rhinoObject));

                    var childNode = NodeRegistry.Get(m_doc, child);
                    var chainNode = childNode as ChainCurveNode;

                    if (stopDeleting || (isChainSideNode && chainNode != null))
                    {
                        stopDeleting = true;
                        // A chain already marked for deletion is not also queued for
                        // re-evaluation.
                        if (chainNode != null && !m_dependantToDelete.Contains(chainNode.RhinoId))  // this curve has not been added to deletion list
                            m_chains.Add(chainNode);
                    }
                    else
                    {
                        AddToDeleteSet(rhinoObject.Id);
                    }

                    var childItem = new NodeItem(Utility.GenerateNodeName(rhinoObject, childNode), null)
                    {
                        Tag = rhinoObject
                    };
                    tree.Children.Add(childItem);

                    if (childNode.Dependant.Count > 0)
                    {
                        var subList = FillTree(childNode, childItem, stopDeleting);
                        curves.AddRange(subList);
                    }
                }
            }

            // A grade point's center is queued for removal, and the curves assigned to it are
            // queued to have their anchor rules reset. Centers assigned to it are only listed.
            if(node is GradePointNode)
            {
                var center = ((GradePointNode)node).GetCenter(null);
                m_centersToDelete.Add(center);
                m_baseCrvToDisconnect.AddRange(m_gradeProc.GetAssignedCurve(center.Name, true));

                foreach (GradeCenter c in m_gradeProc.GetAssignedCenters(center))
                {
                    var gcItem = new NodeItem(c.Name, null);
                    tree.Children.Add(gcItem);
                }

                // For an AoE center, its separator centers that have assigned curves are removed
                // too, and their masters are recorded. For other centers, only the center's own
                // master is recorded, if it has one.
                if (center is AoEGradeCenter c2)
                {
                    foreach (GradeCenter gc in c2.GetSeparatorCenters())
                    {
                        if (m_gradeProc.GetAssignedCurve(gc.Name, true).Count != 0)
                        {
                            var gcItem = new NodeItem(gc.Name, null);
                            tree.Children.Add(gcItem);
                            m_centersToDelete.Add(gc);
                            m_oldMasters[gc.Name] = gc.MasterCenterName;  
                        }
                    }
                }
                else if(!String.IsNullOrEmpty(center.MasterCenterName))
                {
                    m_oldMasters[center.Name] = center.MasterCenterName;
                }
            }
            else if (m_gradeProc != null)
            {
                // Intersection centers are queued for removal. Like-margin centers are only listed
                // here, because DeleteAll strips their margins.
                foreach (var center in m_gradeProc.GetDependantIntersectionCenter(node.RhinoId, true))
                {
                    var gcItem = new NodeItem(center.Name, null);
                    tree.Children.Add(gcItem);
                    m_centersToDelete.Add(center);
                }
                foreach(var center in m_gradeProc.GetDependantLikeMarginCenters(node.RhinoId))
                {
                    var gcItem = new NodeItem(center.Name, null);
                    tree.Children.Add(gcItem);
                }
            }

            if(node is BaseCurveNode baseCrv)
            {
                // Grade-like curves depending on this base curve are listed and queued so their
                // anchor rules get reset.
                var gradeLikes = NodeRegistry.GetDependentGradeLike(baseCrv.DocId, baseCrv);
                if (gradeLikes.Count > 0)
                {
                    foreach(var gradeLike in gradeLikes)
                    {
                        var obj = Utility.FindObject(m_doc, gradeLike.RhinoId);
                        if(obj is not null)
                        {
                            var gradeLikeItem = new NodeItem(Utility.GenerateNodeName(obj, gradeLike), null)
                            {
                                Tag = obj
                            };
                            tree.Children.Add(gradeLikeItem);
                            m_baseCrvToDisconnect.Add(gradeLike);
                        }
                    }
                }
            }

            return curves;
        }

        /// <summary>
        /// A node scheduled for deletion must not also be re-evaluated as a chain, so its first
        /// match in m_chains is removed. Returns true only if the id was new to the set.
        /// </summary>
        bool AddToDeleteSet(Guid id)
        {
            //  Attempts to remove it if exists
            var idx = m_chains.FindIndex(x => x.RhinoId == id);
            if (idx != -1)
                m_chains.RemoveAt(idx);

            return m_dependantToDelete.Add(id);
        }

        /// <summary>
        /// Only items tagged with a CurveObject react. It relies on m_selectionPreview, which is
        /// set only while the modal dialog is open.
        /// </summary>
        void SelectedCurvePreview(object? sender, EventArgs evt)
        {
            if (m_treeView.SelectedItem is not NodeItem nodeItem)
                return;

            if (nodeItem.Tag is not CurveObject crv)
                return;

            m_selectionPreview.HighlightCurve = GetAllNodeCurves(crv);
            m_doc.Views.Redraw();
        }

        void Dismiss()
        {
            Close();
        }

        void OnCancel(object? sender, EventArgs e)
        {
            // Both DialogResult and Result are set before closing because DeleteCheck requires
            // both to report OK.
            DialogResult = DialogResult.Cancel;
            Result = false;
            Dismiss();
        }

        void OnOk(object? sender, EventArgs e)
        {
            // DeleteCheck goes on to DeleteAll only when both values are set here.
            DialogResult = DialogResult.Ok;
            Result = true;
            Dismiss();
        }

        /// <summary>
        /// For a multi-object node, this returns the curves of its members found in the document,
        /// not the object's own geometry. For a plain curve it returns that curve. Otherwise it
        /// returns an empty list.
        /// </summary>
        List<Curve> GetAllNodeCurves(RhinoObject obj)
        {
            List<Curve> curves = new();
            if(NodeRegistry.Get(m_doc, obj.Id) is MultiObjectNode mon)
            {
                foreach(var crvId in mon.ObjectIdList)
                {
                    var sub = Utility.FindObject(m_doc, crvId);
                    if (sub is CurveObject c)
                        curves.Add(c.CurveGeometry);
                }
            }
            else if(obj is CurveObject cObj)
            {
                curves.Add(cObj.CurveGeometry);
            }
            return curves;
        }

        //! This method is to enable the Cancel Button. 
        //! Since the DeleteCheckDialog is shown when JPattern is executing another command 
        //! and requires "On_Cancel" click event to restore the deleted part.
        //! Thus it will resolve the display glitch.
        public override DialogResult DialogResult { get; protected set; }

        public override void SetDefaultButton()
        {
            // Makes OK the default button, the button the dialog treats as its default action.
            DefaultButton = m_okBtn;
        }

        /// <summary>
        /// The single column's text cell binds to the NodeItem.Name property. The tree row takes
        /// the extra height on resize, and the null spacer pushes both buttons to the right.
        /// </summary>
        void InitializeComponent()
        {
            Title = "Delete objects";
            Padding = new Padding(8);
            MinimumSize = MinSize;

            Height = DialogHeight;
            m_mainLabel = new Label()
            {
                Text = "Deleting the objects will affect other dependencies. Do you still want to delete them?",
                TextAlignment = TextAlignment.Left
            };

            m_treeView = new TreeGridView()
            {
                Columns =
                {
                    new GridColumn() {
                        HeaderText = "Node",
                        AutoSize = true,
                        DataCell = new TextBoxCell("Name")
                    },
                },
            };

            m_cancelBtn = new Button { Text = "Cancel" };
            m_okBtn = new Button { Text = "OK" };

            var layout = new TableLayout
            {
                Padding = 4,
                Spacing = new Size(4,4),
                Rows =
                {
                    new TableRow(m_mainLabel),
                    new TableRow(m_treeView) { ScaleHeight = true },
                    new TableRow( TableLayout.Horizontal(4, null, m_cancelBtn, m_okBtn) )
                },
            };
            Content = layout;
        }

        /// <summary>
        /// Tree row whose Name is bound to the cell. Preview highlighting reads the Tag, not the
        /// Curve property.
        /// </summary>
        internal class NodeItem : TreeGridItem
        {
            public string Name { get; set; }
            public Curve Curve { get; set; }

            public NodeItem(string nodeName, Curve curve)
            {
                Name = nodeName;
                Curve = curve;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        #region Eto Form

        #region private field

        /// <summary>
        /// Initial height set in InitializeComponent; the user can resize from there.
        /// </summary>
        const int DialogHeight = 300;

        bool m_checkEnabled = true;
        bool m_addNodePermission = true;
        List<ChainCurveNode> m_chains = new();

        List<Guid> m_deletedIds = new();    //! This is what to be restored once cancel button is pressed.
        /// <summary>
        /// Runtime serial numbers, index-aligned with m_deletedIds. Undelete and Find use these
        /// numbers.
        /// </summary>
        List<uint> m_deletedRtIds = new();
        /// <summary>
        /// Every id DeleteAll will remove, filled by AddToDeleteSet.
        /// </summary>
        HashSet<Guid> m_dependantToDelete = new();

        RhinoDoc m_doc;
        GradeProcessor m_gradeProc = null;
        /// <summary>
        /// Centers removed by DeleteAll. The set is replaced, not cleared, after each check because
        /// the undo record keeps it.
        /// </summary>
        HashSet<GradeCenter> m_centersToDelete = new();
        Dictionary<string, string> m_oldMasters = new();
        Dictionary<string, double> m_areaGradeCenterScales = new();
        List<BaseCurveNode> m_baseCrvToDisconnect = new();

        /// <summary>
        /// Data store of the tree view, rebuilt by FillForm.
        /// </summary>
        TreeGridItemCollection m_nodes = new();
        PreviewConduit m_selectionPreview;
        #endregion

        #region private control
        Label m_mainLabel;
        TreeGridView m_treeView;
        Button m_cancelBtn, m_okBtn;
        #endregion

        #endregion
    }
}
