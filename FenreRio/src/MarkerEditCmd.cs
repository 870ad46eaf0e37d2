/*
 * Edits an existing marker, either a single one or a group of sibling markers. Exec picks a marker
 * while other node types are locked, finds its base object, and dispatches to SingleMarkerEdit or
 * MultiMarkerEdit. Both paths fill undo snapshots before any change and redo snapshots after it,
 * and restore the earlier state on cancel. The multi path rebuilds the sibling set: it creates
 * nodes for added markers, re-evaluates existing ones, deletes dropped ones, then regroups or
 * disconnects them all.
 */
using Eto.Forms;
using IxdeTo;
using FenreRio.UX;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Input;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace FenreRio
{
    [CommandStyle(Style.ScriptRunner)]
    [Guid("19ed0696-5419-473c-8ea3-0818a5c71038")]
    public class MarkerEditCmd : NodeEditCommand
    {
        static MarkerEditCmd _instance;

        public MarkerEditCmd()
        {
            _instance = this;
        }

        public static MarkerEditCmd Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "J_MarkerEdit";

        protected override string CommandContextHelpUrl => Utility.DocPath + "\\Pattern\\markerbase.html";
        /// <summary>
        /// Set at the start of Exec and read by every helper, so the helpers may only run after
        /// Exec has stored the document.
        /// </summary>
        private RhinoDoc m_doc;

        protected internal override Result Exec(RhinoDoc doc, RunMode mode)
        {
            CurveObject markerObj = null;
            MarkerNode markerNode = null;
            m_doc = doc;
            using (CustomGetObject go = new CustomGetObject(doc, mode))
            using (var locker = NodeLocker.AllExcept<MarkerNode>(doc))
            {
                go.SetCommandPrompt(I18n.Tr("Select the marker to edit"));

                if (go.GetMultiple(1, -1) != GetResult.Object)
                {
                    return Result.Cancel;
                }
                markerObj = go.Obj as CurveObject;
                markerNode = go.GetNode() as MarkerNode;
            }
            if (markerObj == null)
                return Result.Cancel;
            if (markerNode == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Selected curve is not a marker"));
                return Result.Cancel;
            }

            // A marker whose base object cannot be found is reported as a failure rather than a
            // cancel.
            RhinoObject referenceObject = markerNode.GetParentObject(doc);
            if (referenceObject == null)
            {
                RhinoApp.WriteLine(I18n.Tr("Cannot retrieve base line for marker"));
                return Result.Failure;
            }

            ShowNode(doc, markerNode);
            // The base node, looked up by the parent's id, becomes the parent of any markers added
            // in a multi edit.
            PatternNode baseNode = NodeRegistry.Get(doc, referenceObject.Id);

            if (markerNode.IsMultiMarker)
            {
                return MultiMarkerEdit(doc, markerNode, mode, baseNode);
            }
            else
            {
                return SingleMarkerEdit(markerNode, mode, markerObj);
            }
        }

        private Result MultiMarkerEdit(RhinoDoc doc, MarkerNode referenceMarkerNode, RunMode mode, PatternNode baseNode)
        {
            // Half a centimetre in model units, passed to the dialog. In a millimetre model
            // UnitScale gives 10, so scale is 5.
            double scale = 0.5 * RhinoMath.UnitScale(UnitSystem.Centimeters, m_doc.ModelUnitSystem);
            bool connectedMarkers = true;

            // Undo snapshots cover the reference marker and every valid registered sibling other
            // than itself, taken before anything can change them.
            FillUndoSnapshot(referenceMarkerNode);
            int initialCount = referenceMarkerNode.Siblings.Count;

            foreach (Guid siblingGuid in referenceMarkerNode.Siblings)
            {
                MarkerNode sibling = NodeRegistry.Get<MarkerNode>(doc, siblingGuid);
                if (sibling != null && sibling.IsValid && sibling.RhinoId != referenceMarkerNode.RhinoId)
                {
                    FillUndoSnapshot(sibling);
                }
            }

            bool activateGrips = false;
            MarkerGroupsManager allGroups = new MarkerGroupsManager();
            allGroups.AddGroup(new MarkerGroupHelper(doc, referenceMarkerNode));
            var referenceGroup = allGroups.AllGroups[0];
            // Only non-volatile entries count as original siblings; these are the markers that may
            // be deleted later if the edit drops them.
            HashSet<Guid> initialSiblings = new HashSet<Guid>();
            for (int i = 0; i < referenceGroup.Count; i++)
            {
                if (!referenceGroup.AllMarkersData[i].IsVolatile)
                {
                    initialSiblings.Add(referenceGroup.AllMarkersData[i].Id);
                }
            }

            // Cancel in either mode rolls the group back to this state.
            var preDialogSnapshot = allGroups.CreateSnapshot();


            if (mode == RunMode.Interactive)
            {
                // The original siblings stay locked while the dialog is open.
                using var dialogLocker = NodeLocker.List(m_doc, new List<Guid>(initialSiblings));
                using MarkerMultiDialog dialog = new MarkerMultiDialog(doc, allGroups, scale);
                if (!dialog.ShowSemiModalEto(m_doc))
                {
                    allGroups.RestoreSnapshot(preDialogSnapshot);
                    return Result.Failure;
                }
                connectedMarkers = dialog.Connect;
                activateGrips = dialog.ActivateGripsOnClose;
            }
            else if (mode == RunMode.Scripted)
            {
                if (!MarkerMultiCmd.RunAsMacro(doc, allGroups, referenceMarkerNode, out connectedMarkers))
                {
                    allGroups.RestoreSnapshot(preDialogSnapshot);
                    return Result.Cancel;
                }
            }


            int resultsCount = referenceGroup.Count;
            var newSiblings = referenceGroup.Siblings;

            var partManager = IxdeTo.Parts.PartManager.AcquireFromDoc(doc);

            //Will be used to save marker settings for future markers edits
            MarkerNode firstMarkerNode = null;
            for (int i = 0; i < referenceGroup.Count; i++)
            {
                MarkerNode.GeometryData data = referenceGroup.AllMarkersData[i];
                MarkerNode markerNode = NodeRegistry.Get<MarkerNode>(m_doc, data.Id);

                // A missing registered node means the dialog added this entry. A node is created
                // on baseNode and evaluated, then the entry's placeholder id is replaced by the
                // new node's Rhino id, both in newSiblings and in data.
                if (markerNode == null) //New marker
                {
                    markerNode = MarkerNode.Create(baseNode);
                    markerNode.ApplyProperties(referenceGroup.AllMarkersData[i], false);

                    MarkerMultiCmd.Instance.NewMarkerEvaluation(markerNode, newSiblings, m_doc);
                    newSiblings.Remove(data.Id);
                    data.Id = markerNode.RhinoId;
                    //markers parts
                    partManager.MoveNodeIntoSameParts(referenceMarkerNode, markerNode);
                    //Mirror nodes

                    foreach (MirrorNode depMirror in referenceMarkerNode.GetDependants<MirrorNode>())
                    {
                        // Each mirror depending on the reference marker gets a matching mirror of
                        // the new marker on the same mirror line. On success the new mirror joins
                        // the original mirror's parts and groups; on failure it is disconnected
                        // and its object deleted.
                        MirrorNode newMirrorNode = MirrorNode.Create(markerNode, Utility.FindObject(doc, depMirror.MirrorLine) as CurveObject);

                        if (newMirrorNode.EvaluateNode(""))
                        {
                            NodeRegistry.RegisterNode(newMirrorNode);
                            //Mirror parts
                            partManager.MoveNodeIntoSameParts(depMirror, newMirrorNode);
                            //Mirror group
                            RhinoObject pObj = m_doc.Objects.Find(depMirror.RhinoId);
                            if (pObj != null)
                            {
                                int[] existingGroups = pObj.GetGroupList();
                                if (existingGroups != null)
                                {
                                    foreach (int groupIndex in existingGroups)
                                    {
                                        m_doc.Groups.AddToGroup(groupIndex, newMirrorNode.RhinoId);
                                    }
                                }
                            }
                        }
                        else
                        {
                            newMirrorNode.LostObjectConnection(doc);
                            Utility.DeleteRhinoObject(doc, newMirrorNode.RhinoId);
                        }
                    }
                }
                else //Existing marker
                {
                    markerNode.ApplyProperties(referenceGroup.AllMarkersData[i], false);
                    // Existing markers are re-evaluated in place and added to newSiblings only if
                    // evaluation succeeds.
                    ExistingMarkerEvaluation(markerNode, newSiblings);
                }

                if (i == 0)
                {
                    firstMarkerNode = markerNode;
                }
            }

            //Delete markers that were not kept
            if (initialSiblings.Count > 0)
            {
                // Any original sibling that is not in newSiblings at this point has its object
                // deleted.
                HashSet<Guid> deletedSiblings = new HashSet<Guid>(initialSiblings);
                deletedSiblings.ExceptWith(newSiblings);
                foreach (Guid deletedSibling in deletedSiblings)
                {
                    Utility.DeleteRhinoObject(m_doc, deletedSibling);
                    newSiblings.Remove(deletedSibling);
                }
            }

            //Clear group of pervious markers
            m_doc.Groups.Delete(referenceMarkerNode.GroupIndex);

            // Picks one per-sibling action. Connected markers share a fresh group and list each
            // other as siblings; otherwise each loses its sibling list and gets group index -1.
            Action<Guid> updateSibling;
            if (connectedMarkers)
            {
                updateSibling = RecreateSiblingsConnection(newSiblings);
            }
            else
            {
                updateSibling = RemoveSiblingsConnection();
            }
            foreach (Guid newSibling in newSiblings)
            {
                updateSibling(newSibling);
            }

            FillRedoSnapshot(referenceMarkerNode);
            // Redo snapshots cover the original siblings. Ones deleted above are skipped,
            // because node is then null.
            foreach (Guid siblingGuid in initialSiblings)
            {
                PatternNode node = NodeRegistry.Get(doc, siblingGuid);
                if (node != null && node.RhinoId != referenceMarkerNode.RhinoId)
                {
                    FillRedoSnapshot(node);
                }
            }

            // The first marker in the group supplies the defaults for later marker commands.
            MarkerCreateCmd.Instance.StoreSettings(firstMarkerNode);
            if (activateGrips)
            {
                // With the grips option on, the final markers are selected so the grip command
                // acts on them.
                doc.Objects.UnselectAll();
                doc.Objects.Select(newSiblings);
                RhinoApp.RunScript("_" + MarkerGripOnCmd.Instance.EnglishName, false);
            }

            m_doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// Edits one marker in place: undo snapshot first, then the dialog or options, then
        /// EvaluateEdit. Cancel restores the marker from UndoSnapshot[0].
        /// </summary>
        private Result SingleMarkerEdit(MarkerNode markerNode, RunMode mode, RhinoObject markerObj)
        {
            FillUndoSnapshot(markerNode);
            if (mode == RunMode.Interactive)
            {
                //UI
                //Make marker invisible, so the user can see the line
                markerObj.Select(false);
                // The marker is hidden while the dialog is open and made visible again right after
                // it closes, whatever the result.
                markerObj.Attributes.Visible = false;
                markerObj.CommitChanges();

                using (MarkerDialog dialog = new MarkerDialog(markerNode))
                {
                    dialog.ShowSemiModalEto(m_doc);
                    markerObj.Attributes.Visible = true;
                    markerObj.CommitChanges();
                    if (dialog.DialogResult != Eto.Forms.DialogResult.Ok)
                    {
                        Utility.RestoreAndEvaluate(UndoSnapshot[0], markerNode, m_doc);
                        return Result.Cancel;
                    }
                }
            }
            else if (mode == RunMode.Scripted)
            {
                if (!MarkerCreateCmd.RunAsMacro(markerNode))
                {
                    Utility.RestoreAndEvaluate(UndoSnapshot[0], markerNode, m_doc);
                    return Result.Cancel;
                }
            }

            // EvaluateEdit gets the undo snapshot. On failure no redo snapshot is taken and
            // settings are not stored.
            if (!Utility.EvaluateEdit(m_doc, markerNode, UndoSnapshot[0]))
            {
                return Result.Failure;
            }

            FillRedoSnapshot(markerNode);

            MarkerCreateCmd.Instance.StoreSettings(markerNode);
            m_doc.Views.Redraw();
            return Result.Success;
        }

        /// <summary>
        /// On success the marker's id is added to newSiblings. On failure the marker is
        /// disconnected and logged, and stays out of the set.
        /// </summary>
        private void ExistingMarkerEvaluation(MarkerNode existingSibling, HashSet<Guid> newSiblings)
        {
            if (existingSibling.EvaluateNode(""))
            {
                newSiblings.Add(existingSibling.RhinoId);
            }
            else
            {
                existingSibling.LostObjectConnection(m_doc);
                Logger.Error("Couldn't create some marker");
            }
        }

        /// <summary>
        /// Adds one named group when called, then returns an action that moves each sibling into
        /// it. Each node's sibling list is replaced by the whole newSiblings set, its own id
        /// included: for markers A, B and C, every node ends with A, B and C.
        /// </summary>
        private Action<Guid> RecreateSiblingsConnection(HashSet<Guid> newSiblings)
        {
            int groupIndex = m_doc.Groups.Add();
            m_doc.Groups.ChangeGroupName(groupIndex, "Markers group");
            return sib =>
            {
                MarkerNode siblingNode = NodeRegistry.Get<MarkerNode>(m_doc, sib);
                if (siblingNode != null)
                {
                    siblingNode.Siblings.Clear();
                    m_doc.Groups.AddToGroup(groupIndex, sib);

                    HashSet<Guid> siblingsWithoutMyself = new HashSet<Guid>(newSiblings);
                    siblingNode.Siblings.AddRange(siblingsWithoutMyself);

                    siblingNode.GroupIndex = groupIndex;
                }
            };
        }
        private Action<Guid> RemoveSiblingsConnection()
        {
            // For each id looked up, clears the sibling list and sets GroupIndex to -1.
            return sib =>
            {
                MarkerNode siblingNode = NodeRegistry.Get<MarkerNode>(m_doc, sib);
                siblingNode.Siblings.Clear();
                siblingNode.GroupIndex = -1;
            };
        }
    }
}
