/*
 * Implements a Rhino dialog that moves or copies the dependants of one pattern node to another.
 * The two nodes are shown as side-by-side lists, with the left node in red and the right in blue.
 * Each list row pairs a display item with an object in a parallel list: a dependant node, a grade
 * intersection center, or the node itself standing for its grade anchor rule. Every button handler
 * turns selected row indices into those objects, changes ancestry or grade data, then calls
 * FillForm to rebuild both lists. A display conduit draws both curves and the selected dependants
 * in the viewport and is refreshed after each selection change or edit. Multimarker grouping is
 * snapshotted at construction, tracked as markers move, and passed to
 * MarkerNode.RegroupMultimarkers only when OK is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Color = System.Drawing.Color;

namespace FenreRio.UX
{
    public class ReparentNodeDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Side length in pixels of each square arrow button; also the height of the wider swap
        /// button.
        /// </summary>
        private const int ButtonSize = 30;
        /// <summary>
        /// Width of the swap button, which unlike the other arrow buttons is not square.
        /// </summary>
        private const int SwapButtonWidth = 64;

        /// <summary>
        /// Text of the extra row that stands for a base curve's grade anchor rule; translated once,
        /// when the class is first used.
        /// </summary>
        private static readonly string GradeRuleString = I18n.Tr("Grade rule");

        // Controls
        private Label m_leftLabel;
        private Label m_rightLabel;
        private MultiListBox m_leftListBox;
        private MultiListBox m_rightListBox;
        private Button m_toRightBtn;
        private Button m_toLeftBtn;
        private Button m_toRightCopyBtn;
        private Button m_toLeftCopyBtn;
        private Button m_swapAllBtn;
        private Button m_allToLeftBtn;
        private Button m_allToRightBtn;
        private Button m_okButton;
        private Button m_resetButton;

        // Node fields
        private PatternNode m_leftNode;
        private PatternNode m_rightNode;
        /// <summary>
        /// Objects behind the left list rows, in row order: index i matches row i of m_leftListBox,
        /// so SelectedRows values can be used directly as indices here. Replaced by FillForm on
        /// every refresh.
        /// </summary>
        private List<object> m_leftDependants = new List<object>();
        /// <summary>
        /// Same as m_leftDependants, for the right list.
        /// </summary>
        private List<object> m_rightDependants = new List<object>();
        /// <summary>
        /// Grouped markers whose side has changed an odd number of times, plus every marker clone;
        /// moving a marker back removes it again, so on OK only markers that ended up on another
        /// side are regrouped.
        /// </summary>
        private HashSet<MarkerNode> m_movedMarkers = new HashSet<MarkerNode>();
        /// <summary>
        /// Multimarker sets keyed by group index, seeded by SaveOriginalMarkerGroups and re-keyed
        /// as markers move or clones join groups.
        /// </summary>
        private Dictionary<int, HashSet<MarkerNode>> m_markerGroups = new Dictionary<int, HashSet<MarkerNode>>();
        private RhinoDoc m_doc;
        private SelectionConduit m_conduit;

        /// <summary>
        /// Maps each original dependant to its single clone. A key present here blocks a second
        /// copy of the same original, and the values mark list rows as clones.
        /// </summary>
        public Dictionary<DependantNode, DependantNode> ClonedNodes = new Dictionary<DependantNode, DependantNode>();

        /// <summary>
        /// Order matters here: controls must exist before the conduit reads their selections, and
        /// the conduit must exist before FillForm, which calls CheckSelected on it.
        /// </summary>
        public ReparentNodeDialog(PatternNode left, PatternNode right)
        {
            Title = I18n.Tr("Transfer dependencies");
            Resizable = true;
            m_leftNode = left;
            m_rightNode = right;
            m_doc = left.GetDoc();

            // Builds the controls; m_leftNode and m_rightNode must already be set because the
            // labels read their names.
            InitializeComponent();
            m_okButton.Focus();

            // Created before FillForm, which calls m_conduit.CheckSelected and would fail on a
            // null conduit.
            m_conduit = new SelectionConduit(this, m_doc);
            m_conduit.Enabled = true;

            LocalizeForm();
            FillForm();
            MapEvents();
            // Snapshot of multimarker groups taken before any button can change ancestry, so OK
            // can rebuild grouping from the original sets.
            SaveOriginalMarkerGroups(left, right);

            m_leftListBox.AllowMultipleSelection = true;
            m_leftListBox.SelectedItemsChanged += HighlightSelected;
            m_rightListBox.SelectedItemsChanged += HighlightSelected;

            m_toLeftBtn.Click += OnMoveButtonClicked;
            m_toLeftCopyBtn.Click += OnMoveButtonClicked;
            m_toRightBtn.Click += OnMoveButtonClicked;
            m_toRightCopyBtn.Click += OnMoveButtonClicked;
            m_swapAllBtn.Click += SwapAllChildren;
            m_allToLeftBtn.Click += (snd, e) => MoveAll(m_rightNode, m_leftNode);
            m_allToRightBtn.Click += (snd, e) => MoveAll(m_leftNode, m_rightNode);
            // OK regroups the moved markers using the collected group sets, then closes with Ok.
            m_okButton.Click += (snd, e) =>
            {
                MarkerNode.RegroupMultimarkers(m_doc, m_movedMarkers, m_markerGroups);
                DialogResult = DialogResult.Ok;
                Close();
            };
            // Reset only closes with Cancel; this handler does not reverse moves, copies or rule
            // changes made while the dialog was open.
            m_resetButton.Click += (snd, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okButton;
        }

        /// <summary>
        /// Collects the multimarkers among both nodes' dependants into m_markerGroups, keyed by
        /// GroupIndex.
        /// </summary>
        protected void SaveOriginalMarkerGroups(PatternNode left, PatternNode right)
        {
            // Union of both nodes' dependant ids, so an id listed under both nodes is looked at
            // only once.
            var guidSet = new HashSet<Guid>(left.Dependant);
            guidSet.UnionWith(right.Dependant);
            var docId = left.DocId;
            foreach (var key in guidSet)
            {
                var node = NodeRegistry.Get<MarkerNode>(docId, key);
                // Ids that yield no marker are skipped, as are markers that are not multimarkers.
                // Example: markers A and B with GroupIndex 4 and C with 9 give {4: {A, B}, 9:
                // {C}}.
                if (node != null && node.IsMultiMarker)
                {
                    var groupingId = node.GroupIndex;
                    if (m_markerGroups.ContainsKey(groupingId))
                    {
                        m_markerGroups[groupingId].Add(node);
                    }
                    else
                    {
                        m_markerGroups.Add(groupingId, new HashSet<MarkerNode>() { node });
                    }
                }
            }
        }

        /// <summary>
        /// Turns off the highlight conduit and redraws, so the red, blue and selection overlays
        /// disappear from the viewports once the dialog closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            m_conduit.Enabled = false;
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Besides setting tooltips, colors the left name red and the right name blue to match the
        /// curves drawn by SelectionConduit, and makes both bold.
        /// </summary>
        protected void LocalizeForm()
        {
            m_leftLabel.Text = m_leftNode.NodeName;
            m_leftLabel.TextColor = Colors.Red;
            m_leftLabel.Font = new Font(m_leftLabel.Font.FamilyName, m_leftLabel.Font.Size, FontStyle.Bold);
            m_rightLabel.Text = m_rightNode.NodeName;
            m_rightLabel.TextColor = Colors.Blue;
            m_rightLabel.Font = new Font(m_rightLabel.Font.FamilyName, m_rightLabel.Font.Size, FontStyle.Bold);

            m_toRightBtn.ToolTip = I18n.Tr("Move dependant to right curve");
            m_toRightCopyBtn.ToolTip = I18n.Tr("Copy dependant to right curve");
            m_allToRightBtn.ToolTip = I18n.Tr("Move all dependants to right curve");

            m_toLeftBtn.ToolTip = I18n.Tr("Move dependant to left curve");
            m_toLeftCopyBtn.ToolTip = I18n.Tr("Copy dependant to left curve");
            m_allToLeftBtn.ToolTip = I18n.Tr("Move all dependants to left curve");

            m_swapAllBtn.ToolTip = I18n.Tr("Swap all dependencies");

            m_leftLabel.ToolTip = I18n.Tr("First curve");
            m_rightLabel.ToolTip = I18n.Tr("Second curve");
        }

        /// <summary>
        /// Space and the alternate mouse button act as OK; Delete removes selected clones from
        /// whichever list has focus.
        /// </summary>
        protected override void MapEvents()
        {
            MapKey(Keys.Space, () => m_okButton.PerformClick());
            MapKey(Keys.Delete, () => DeleteSelectedClone());
            MapMouseButton(MouseButtons.Alternate, () => m_okButton.PerformClick());
        }

        /// <summary>
        /// Rebuilds both lists and their parallel object lists from the current node state; every
        /// change made in the dialog ends with a call here.
        /// </summary>
        protected override void FillForm()
        {
            var baseLeft = m_leftNode as BaseCurveNode;
            var baseRight = m_rightNode as BaseCurveNode;
            var bothBaseAndGrade = false;
            GradeProcessor gradeProc = null;
            if (GradeProcessor.ExistsForDoc(m_doc))
            {
                gradeProc = GradeProcessor.FromDoc(m_doc);
                // The anchor rule row appears only when a grade processor exists for the document,
                // both nodes are base curves, and the grade table passes IsTableValid(false).
                // Otherwise gradeProc stays null, which also hides the grade center rows.
                bothBaseAndGrade = baseLeft != null && baseRight != null && gradeProc.IsTableValid(false);
            }

            m_leftDependants = FillList(m_leftListBox, m_doc, m_leftNode, gradeProc, bothBaseAndGrade);
            m_rightDependants = FillList(m_rightListBox, m_doc, m_rightNode, gradeProc, bothBaseAndGrade);

            Invalidate();

            // Move and copy buttons for a side are disabled when that list has no selection;
            // HighlightSelected enables them again when rows are picked.
            var sels = new List<int>(m_leftListBox.SelectedRows);
            if (sels.Count == 0)
            {
                m_toRightBtn.Enabled = false;
                m_toRightCopyBtn.Enabled = false;
            }
            sels = new List<int>(m_rightListBox.SelectedRows);
            if (sels.Count == 0)
            {
                m_toLeftBtn.Enabled = false;
                m_toLeftCopyBtn.Enabled = false;
            }

            m_conduit.CheckSelected(this);
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Fills one list and returns the object for each row in the same order: real dependants
        /// first, then grade centers attached to the node, then at most one rule row. Both lists
        /// are appended in lockstep, which keeps each row index equal to its object index.
        /// </summary>
        private List<object> FillList(MultiListBox listBox, RhinoDoc doc, PatternNode node, GradeProcessor proc,
            bool bothBaseAndGrade)
        {
            var strList = new List<ListBoxDepItem>();
            var nodeList = new List<object>();

            // Base dependants
            foreach (var objectId in node.Dependant)
            {
                // Filter out grade dependants (rhinoObject == null)
                var rhinoObject = Utility.FindObject(doc, objectId);
                // Ids with no Rhino object in the document get no row.
                if (rhinoObject != null)
                {
                    var dep = NodeRegistry.Get<DependantNode>(doc, objectId);
                    var text = Utility.GenerateNodeName(rhinoObject, dep);
                    var isClone = false;
                    // A dependant found among the ClonedNodes values was made by a copy in this
                    // dialog. Its row gets a (*) prefix and IsClone, which the Delete key and the
                    // button states read.
                    if (ClonedNodes.ContainsValue(dep))
                    {
                        text = "(*) " + text;
                        isClone = true;
                    }

                    strList.Add(new ListBoxDepItem(dep.RhinoId, text) { IsClone = isClone });
                    nodeList.Add(dep);
                }
            }

            // Grade dependants (grade centers)
            if (proc != null)
            {
                var denpendantCenters = proc.GetDependantIntersectionCenter(node.RhinoId, true);
                foreach (var gradeCenter in denpendantCenters)
                {
                    // Only centers whose first or second object is this node are listed, even
                    // though they come from a query made for this node.
                    if (gradeCenter.FirstObjectId == node.RhinoId ||
                        gradeCenter.SecondObjectId == node.RhinoId)
                    {
                        // Grade center rows carry Guid.Empty as their Id.
                        strList.Add(new ListBoxDepItem(Guid.Empty, gradeCenter.Name) { IsGradeCenter = true });
                        nodeList.Add(gradeCenter);
                    }
                }
            }

            // Grade anchor rule
            if (bothBaseAndGrade)
            {
                strList.Add(new ListBoxDepItem(Guid.Empty, GradeRuleString) { IsAnchorRule = true });
                // The rule row maps to the node itself, cast to BaseCurveNode.
                nodeList.Add(node as BaseCurveNode);
            }

            listBox.DataStore = strList;
            listBox.Invalidate();
            return nodeList;
        }

        /// <summary>
        /// The sender decides direction and mode. The two left-arrow buttons take selected rows
        /// from the right list to the left node, and the others go the reverse way; the copy
        /// variants clone instead of reparenting. Each index is resolved through the parallel list
        /// from the last FillForm, so the lists are rebuilt only after every selected row is
        /// handled.
        /// </summary>
        private void OnMoveButtonClicked(object snd, EventArgs e)
        {
            var isCopy = snd == m_toLeftCopyBtn || snd == m_toRightCopyBtn;
            if (snd == m_toLeftBtn || snd == m_toLeftCopyBtn)
            {
                foreach (var selIndex in m_rightListBox.SelectedRows)
                {
                    var selObject = m_rightDependants[selIndex];
                    MoveSingle(m_rightNode, m_leftNode, selObject, isCopy);
                }
            }
            else
            {
                foreach (var selIndex in m_leftListBox.SelectedRows)
                {
                    var selObject = m_leftDependants[selIndex];
                    MoveSingle(m_leftNode, m_rightNode, selObject, isCopy);
                }
            }

            FillForm();
            m_conduit.CheckSelected(this);
        }

        /// <summary>
        /// Handles one row's object. A grade center is reparented in the grade processor, and the
        /// rule row copies fromNode's anchor rule to toNode; isCopy has no effect on either. A
        /// dependant node is either cloned onto toNode or reparented, with marker group
        /// bookkeeping.
        /// </summary>
        private void MoveSingle(PatternNode fromNode, PatternNode toNode, object selectedObject, bool isCopy)
        {
            // Reparent
            var centerRule = selectedObject as IntersectionGradeCenter;
            var dep = selectedObject as DependantNode;
            if (dep == null)
            {
                var baseFrom = fromNode as BaseCurveNode;
                var baseTo = toNode as BaseCurveNode;
                var proc = GradeProcessor.FromDoc(m_doc);
                if (centerRule != null)
                {
                    proc.ReparentIntersectionCenter(centerRule, fromNode, toNode);
                    proc.RefreshConnectedIntersectionCenters(m_doc, toNode);
                }
                else if (baseFrom != null && baseTo != null)
                {
                    CopyRule(proc, baseFrom, baseTo);
                }
            }
            else
            {
                var removeIndex = -1;
                if (isCopy)
                {
                    // An original is cloned at most once; copying it again does nothing.
                    if (!ClonedNodes.ContainsKey(dep))
                    {
                        var cloned = dep.DuplicateNode();
                        // The clone is evaluated and registered before its ancestor is switched
                        // from fromNode to toNode.
                        cloned.EvaluateNode("");
                        NodeRegistry.RegisterNode(cloned);
                        cloned.ReplaceAncestorNode(fromNode, toNode);

                        // A clone of a grouped marker joins a group: the same one as earlier
                        // clones from its source group, or a new document group. It is then
                        // tracked in m_markerGroups and m_movedMarkers for regrouping on OK.
                        if (dep is MarkerNode srcMarker && cloned is MarkerNode dstMarker && srcMarker.GroupIndex != -1)
                        {
                            SetClonedMarkerGroup(srcMarker, dstMarker);
                            if (m_markerGroups.ContainsKey(dstMarker.GroupIndex))
                            {
                                m_markerGroups[dstMarker.GroupIndex].Add(dstMarker);
                            }
                            else
                            {
                                m_markerGroups.Add(dstMarker.GroupIndex, new HashSet<MarkerNode>() { dstMarker });
                            }

                            m_movedMarkers.Add(dstMarker);
                        }

                        ClonedNodes.Add(dep, cloned);
                    }
                }
                else
                {
                    // Moving a grouped marker toggles its membership in m_movedMarkers, so a move
                    // there and back leaves it out.
                    var marker = dep as MarkerNode;
                    if (marker != null && marker.GroupIndex != -1)
                    {
                        if (m_movedMarkers.Contains(marker))
                        {
                            m_movedMarkers.Remove(marker);
                        }
                        else
                        {
                            m_movedMarkers.Add(marker);
                        }
                    }

                    // case 1 -> 2 -> 1
                    foreach (var key in m_markerGroups)
                    {
                        // Finds the recorded set holding this marker; for a non-marker dependant,
                        // marker is null and no set matches. The key is only noted here because
                        // m_markerGroups cannot be changed while it is being enumerated.
                        if (key.Value.Contains(marker))
                        {
                            removeIndex = key.Key;
                            break;
                        }
                    }

                    // A margin on a straight or polyline curve that runs the opposite way gets its
                    // Flip toggled before the ancestor changes.
                    if (dep is MarginNode margin)
                    {
                        FlipMarginOnLine(margin, fromNode, toNode);
                    }

                    dep.ReplaceAncestorNode(fromNode, toNode);
                }

                // remove key after enumeration
                if (removeIndex != -1)
                {
                    // The set under removeIndex is re-keyed under the first member whose
                    // GroupIndex differs, and the old key is then dropped. Example: {3: {A, B}}
                    // with A.GroupIndex 3 and B.GroupIndex 7 becomes {7: {A, B}}; if every member
                    // still has index 3, the set is removed altogether.
                    var set = m_markerGroups[removeIndex];
                    foreach (var m in set)
                    {
                        if (m.GroupIndex != removeIndex)
                        {
                            m_markerGroups[m.GroupIndex] = set;
                            break;
                        }
                    }

                    m_markerGroups.Remove(removeIndex);
                }
            }
        }

        /// <summary>
        /// Toggles the margin's Flip when both curves count as linear (IsLinear, LineCurve or
        /// PolyCurve) and their start tangents point within 45 degrees of opposite. Example: an old
        /// tangent of (1,0,0) and a new one of (-1,0,0) give 0 degrees against the negated new
        /// tangent, so Flip is toggled. A new tangent of (0,1,0) gives 90 degrees and leaves Flip
        /// unchanged.
        /// </summary>
        public void FlipMarginOnLine(MarginNode node, PatternNode oldAncestor, PatternNode newAncestor)
        {
            var oldCurve = oldAncestor.GetCachedCurve();
            var newCurve = newAncestor.GetCachedCurve();
            var linearTypes = (oldCurve.IsLinear() || oldCurve is LineCurve || oldCurve is PolyCurve) && 
                              (newCurve.IsLinear() || newCurve is LineCurve || newCurve is PolyCurve);
            if (linearTypes &&
                Rhino.Geometry.Vector3d.VectorAngle(oldCurve.TangentAtStart, -newCurve.TangentAtStart) < Math.PI / 4)
            {
                node.Flip = !node.Flip;
            }
        }

        /// <summary>
        /// Keeps clones of one source group together. It reuses the group index of the first
        /// earlier clone whose source shares sourceMarker's GroupIndex, or else adds a new group to
        /// the document's group table. This runs before the current pair enters ClonedNodes, so
        /// only earlier clones can match.
        /// </summary>
        private void SetClonedMarkerGroup(MarkerNode sourceMarker, MarkerNode clonedMarker)
        {
            var clonedMarkerExists = false;
            foreach (var pair in ClonedNodes)
            {
                if (pair.Key is MarkerNode m1 && pair.Value is MarkerNode m2 &&
                    sourceMarker.GroupIndex == m1.GroupIndex)
                {
                    clonedMarker.GroupIndex = m2.GroupIndex;
                    clonedMarkerExists = true;
                    break;
                }
            }

            if (!clonedMarkerExists)
            {
                var newGroup = m_doc.Groups.Add();
                clonedMarker.GroupIndex = newGroup;
            }
        }

        /// <summary>
        /// Assigns a clone of fromNode's anchor rule and its GradeLikeGroup to toNode. With swap,
        /// fromNode then takes toNode's saved rule and group, which exchanges the two. If toNode
        /// rejects the rule, an error box is shown and nothing else changes, including the swap
        /// half.
        /// </summary>
        private void CopyRule(GradeProcessor proc, BaseCurveNode fromNode, BaseCurveNode toNode, bool swap = false)
        {
            var baseFrom = fromNode as BaseCurveNode;
            var baseTo = toNode as BaseCurveNode;
            // Cloned before the assignment below replaces toNode's rule, so the swap can still
            // hand it to fromNode.
            var toRule = baseTo.AnchorRule.CloneRule(proc);
            var toGroup = baseTo.GradeLikeGroup;
            if (!baseTo.AssignGradeAnchorRule(proc, baseFrom.AnchorRule.CloneRule(proc)))
            {
                MessageBox.Show(I18n.Tr("Couldn't assign rule"), I18n.Tr("Error"), MessageBoxButtons.OK, MessageBoxType.Error);
                return;
            }
            else
            {
                baseTo.GradeLikeGroup = baseFrom.GradeLikeGroup;
            }

            if (swap)
            {
                baseFrom.AssignGradeAnchorRule(proc, toRule);
                baseFrom.GradeLikeGroup = toGroup;
            }
        }

        /// <summary>
        /// Sets each side's move and copy buttons from its selected rows: clones can be neither
        /// moved nor copied, and rule and grade center rows can only be moved. Each selected item
        /// overwrites the state, so with several rows the last one in SelectedItems decides. With
        /// no selection, the buttons keep their current state.
        /// </summary>
        private void HighlightSelected(object sender, EventArgs e)
        {
            foreach (var item in m_leftListBox.SelectedItems)
            {
                var depItem = item as ListBoxDepItem;
                var isClone = depItem != null && depItem.IsClone;
                var isRule = depItem != null && depItem.IsAnchorRule;
                var isGradeCenter = depItem != null && depItem.IsGradeCenter;

                m_toRightBtn.Enabled = !isClone;
                m_toRightCopyBtn.Enabled = !isClone && !isRule && !isGradeCenter;
            }

            foreach (var item in m_rightListBox.SelectedItems)
            {
                var depItem = item as ListBoxDepItem;
                var isClone = depItem != null && depItem.IsClone;
                var isRule = depItem != null && depItem.IsAnchorRule;
                var isGradeCenter = depItem != null && depItem.IsGradeCenter;

                m_toLeftBtn.Enabled = !isClone;
                m_toLeftCopyBtn.Enabled = !isClone && !isRule && !isGradeCenter;
            }

            m_conduit.CheckSelected(this);
        }

        /// <summary>
        /// Reparents every original dependant of from to to, then, if both are base curves, copies
        /// from's anchor rule to to and moves all of from's grade centers. Clones made in this
        /// dialog stay where they are. Both selections are cleared before FillForm because the old
        /// row indices no longer match.
        /// </summary>
        private void MoveAll(PatternNode from, PatternNode to)
        {
            // Dependants
            var depIds = new Guid[from.Dependant.Count];
            from.Dependant.CopyTo(depIds);
            foreach (var depId in depIds)
            {
                // Original dependant, not cloned
                var dep = NodeRegistry.Get<DependantNode>(m_doc, depId);
                if (!ClonedNodes.ContainsValue(dep))
                {
                    // Same toggle as a single move: a marker moved back again drops out of
                    // m_movedMarkers.
                    if (dep is MarkerNode marker && marker.GroupIndex != -1)
                    {
                        if (m_movedMarkers.Contains(marker))
                        {
                            m_movedMarkers.Remove(marker);
                        }
                        else
                        {
                            m_movedMarkers.Add(marker);
                        }
                    }

                    dep.ReplaceAncestorNode(from, to);
                }
            }

            var baseFrom = from as BaseCurveNode;
            var baseTo = to as BaseCurveNode;
            if (baseFrom != null && baseTo != null)
            {
                // Rule
                var proc = GradeProcessor.FromDoc(m_doc);
                CopyRule(proc, baseFrom, baseTo);

                // Centers
                var centers = proc.GetDependantIntersectionCenter(from.RhinoId, true);
                foreach (var center in centers)
                {
                    proc.ReparentIntersectionCenter(center, baseFrom, baseTo);
                }

                // One refresh on the target after all centers are reparented.
                proc.RefreshConnectedIntersectionCenters(m_doc, baseTo);
            }

            m_rightListBox.UnselectAll();
            m_leftListBox.UnselectAll();
            FillForm();
        }

        /// <summary>
        /// Exchanges all dependants, all grade centers, and, through CopyRule with swap, the anchor
        /// rules and grade-like groups of the two nodes. Both id lists and both center lists are
        /// captured before anything moves; otherwise dependants moved from right to left would be
        /// found on the left and sent straight back. Unlike MoveAll, this includes clones and
        /// leaves m_movedMarkers unchanged.
        /// </summary>
        private void SwapAllChildren(object sender, EventArgs e)
        {
            var oldLeftIds = new Guid[m_leftNode.Dependant.Count];
            m_leftNode.Dependant.CopyTo(oldLeftIds);
            var oldRightIds = new Guid[m_rightNode.Dependant.Count];
            m_rightNode.Dependant.CopyTo(oldRightIds);

            foreach (var depId in oldRightIds)
            {
                var dependant = NodeRegistry.Get<DependantNode>(m_doc, depId);
                dependant.ReplaceAncestorNode(m_rightNode, m_leftNode);
            }

            foreach (var depId in oldLeftIds)
            {
                var dependant = NodeRegistry.Get<DependantNode>(m_doc, depId);
                dependant.ReplaceAncestorNode(m_leftNode, m_rightNode);
            }

            var baseLeft = m_leftNode as BaseCurveNode;
            var baseRight = m_rightNode as BaseCurveNode;
            if (baseLeft != null && baseRight != null)
            {
                var proc = GradeProcessor.FromDoc(m_doc);
                var centers1 = proc.GetDependantIntersectionCenter(baseLeft.RhinoId, true);
                var centers2 = proc.GetDependantIntersectionCenter(baseRight.RhinoId, true);

                // Rule
                CopyRule(proc, baseLeft, baseRight, true);

                // Centers
                foreach (var c in centers1)
                {
                    proc.ReparentIntersectionCenter(c, baseLeft, baseRight);
                }

                foreach (var c in centers2)
                {
                    proc.ReparentIntersectionCenter(c, baseRight, baseLeft);
                }

                proc.RefreshConnectedIntersectionCenters(m_doc, baseLeft);
                proc.RefreshConnectedIntersectionCenters(m_doc, baseRight);
            }

            m_rightListBox.UnselectAll();
            m_leftListBox.UnselectAll();
            FillForm();
        }

        /// <summary>
        /// Deletes the Rhino objects behind the selected clone rows of the focused list, including
        /// every inner object of a multi-object clone. It then drops the matching ClonedNodes
        /// entries, so the original can be copied again. Non-clone rows, or a list without focus,
        /// delete nothing. The lists are rebuilt only when something was deleted, and the return
        /// value says whether anything was.
        /// </summary>
        private bool DeleteSelectedClone()
        {
            var selDeps = new List<ListBoxDepItem>();
            if (m_leftListBox.HasFocus)
            {
                foreach (var item in m_leftListBox.SelectedItems)
                {
                    selDeps.Add(item as ListBoxDepItem);
                }
            }
            else if (m_rightListBox.HasFocus)
            {
                foreach (var item in m_rightListBox.SelectedItems)
                {
                    selDeps.Add(item as ListBoxDepItem);
                }
            }

            var anyDeleted = false;
            foreach (var dep in selDeps)
            {
                var deleted = false;
                if (dep != null && dep.IsClone)
                {
                    // Delete all internal objects of empty multiobject nodes
                    var multi = NodeRegistry.Get(m_doc, dep.Id) as MultiObjectNode;
                    if (multi != null)
                    {
                        foreach (var id in multi.ObjectIdList)
                        {
                            deleted |= Utility.DeleteRhinoObject(m_doc, id);
                        }
                    }

                    deleted |= Utility.DeleteRhinoObject(m_doc, dep.Id);
                }

                if (deleted)
                {
                    // remove from cloned nodes
                    foreach (var pair in new List<KeyValuePair<DependantNode, DependantNode>>(ClonedNodes))
                    {
                        if (((PatternNode)pair.Value).RhinoId == dep.Id)
                        {
                            ClonedNodes.Remove(pair.Key);
                        }
                    }

                    anyDeleted |= deleted;
                }
            }

            if (anyDeleted == true)
            {
                FillForm();
            }

            return anyDeleted;
        }

        /// <summary>
        /// Lays out the two name labels above the two lists, with a middle column of move, copy and
        /// move-all buttons plus the swap button, and Reset and OK below. The null rows in the
        /// middle column take the spare height, which keeps the buttons vertically centered.
        /// </summary>
        private void InitializeComponent()
        {
            MinimumSize = new Size(550, 250);
            ID = "ReparentNodeDialog";
            Padding = 10;

            m_leftLabel = new Label { Text = m_leftNode.NodeName };
            m_leftLabel.TextAlignment = TextAlignment.Center;
            m_rightLabel = new Label { Text = m_rightNode.NodeName };
            m_rightLabel.TextAlignment = TextAlignment.Center;

            m_leftListBox = new MultiListBox { ID = "m_leftListBox" };
            m_rightListBox = new MultiListBox { ID = "m_rightListBox" };

            m_toLeftBtn = EtoUtils.CreateSquareButton(ButtonSize, null);
            m_toLeftBtn.ID = "m_toLeftBtn";
            m_toRightBtn = EtoUtils.CreateSquareButton(ButtonSize, null);
            m_toRightBtn.ID = "m_toRightBtn";
            m_allToLeftBtn = EtoUtils.CreateSquareButton(ButtonSize, null);
            m_allToRightBtn = EtoUtils.CreateSquareButton(ButtonSize, null);
            m_swapAllBtn = EtoUtils.CreateButton(SwapButtonWidth, ButtonSize);
            m_swapAllBtn.ImagePosition = ButtonImagePosition.Overlay;
            m_toLeftCopyBtn = EtoUtils.CreateSquareButton(ButtonSize, null);
            m_toRightCopyBtn = EtoUtils.CreateSquareButton(ButtonSize, null);
            m_toRightCopyBtn.ID = "m_toRightCopyBtn";

            m_toRightBtn.Image = EtoUtils.ToEto(Icons.ic_node_move_right_24);
            m_allToLeftBtn.Image = EtoUtils.ToEto(Icons.ic_nodes_move_all_left_24);
            m_allToRightBtn.Image = EtoUtils.ToEto(Icons.ic_nodes_move_all_right_24);
            m_swapAllBtn.Image = EtoUtils.ToEto(Icons.ic_nodes_swap_24);
            m_toLeftCopyBtn.Image = EtoUtils.ToEto(Icons.ic_node_copy_left_24);
            m_toRightCopyBtn.Image = EtoUtils.ToEto(Icons.ic_node_copy_right_24);
            m_toLeftBtn.Image = EtoUtils.ToEto(Icons.ic_node_move_left_24);

            m_okButton = new Button { Text = I18n.Tr("OK"), ID = "m_okButton" };
            m_resetButton = new Button { Text = I18n.Tr("Reset") };

            var spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);

            var moveButtons = new TableLayout();
            moveButtons.Rows.Add(new TableRow(m_toRightBtn, m_toLeftBtn));
            moveButtons.Rows.Add(new TableRow(m_toRightCopyBtn, m_toLeftCopyBtn));
            moveButtons.Rows.Add(new TableRow(m_allToRightBtn, m_allToLeftBtn));
            moveButtons.Spacing = spacing;

            var middleColumn = new TableLayout
            {
                Spacing = spacing,
                Rows = { null, moveButtons, m_swapAllBtn, null }
            };

            var dialogButtons = TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_resetButton, m_okButton);
            dialogButtons.TabIndex = 0;

            var listsLayout = new TableLayout();
            listsLayout.Spacing = spacing;
            listsLayout.Rows.Add(new TableRow(new TableCell(m_leftLabel, true), new TableCell(null, false), new TableCell(m_rightLabel, true)));
            listsLayout.Rows.Add(new TableRow(m_leftListBox, new TableCell(middleColumn, false), m_rightListBox));
            listsLayout.TabIndex = -1;

            var mainLayout = new TableLayout();
            mainLayout.Rows.Add(new TableRow(listsLayout) { ScaleHeight = true });
            mainLayout.Rows.Add(dialogButtons);
            mainLayout.Spacing = spacing;
            Content = mainLayout;
        }

        /// <summary>
        /// A single-column GridView used as a multi-select list of ListBoxDepItem rows, each drawn
        /// through ToolTipCell.
        /// </summary>
        class MultiListBox : GridView
        {
            public MultiListBox()
            {
                AllowMultipleSelection = true;
                var col = new GridColumn()
                {
                    DataCell = new ToolTipCell(),
                    Editable = false,
                };
                Columns.Add(col);
            }

            /// <summary>
            /// Draws each row as a non-wrapping label. Clones are bold and get a tooltip about the
            /// Delete key; selected rows use the system highlight colors, and other rows are black
            /// on white.
            /// </summary>
            class ToolTipCell : CustomCell
            {
                protected override Control OnCreateCell(CellEventArgs args)
                {
                    var label = new Label();
                    label.AllowDrop = false;
                    label.Wrap = WrapMode.None;
                    return label;
                }

                protected override void OnConfigureCell(CellEventArgs e, Control control)
                {
                    base.OnConfigureCell(e, control);
                    var item = e.Item as ListBoxDepItem;
                    if (item == null) { return; }

                    var label = control as Label;
                    label.Text = item.Text;
                    if (item.IsClone)
                    {
                        label.Font = new Font(label.Font.FamilyName, label.Font.Size, FontStyle.Bold);
                        label.ToolTip = I18n.Tr("Press DEL key to delete a selected cloned node");
                    }
                    else
                    {
                        label.Font = new Font(label.Font.FamilyName, label.Font.Size, FontStyle.None);
                        label.ToolTip = null;
                    }

                    if (e.IsSelected)
                    {
                        label.BackgroundColor = SystemColors.Highlight;
                        label.TextColor = SystemColors.HighlightText;
                    }
                    else
                    {
                        label.BackgroundColor = Colors.White;
                        label.TextColor = Colors.Black;
                    }
                }

                /// <summary>
                /// Row text serves as the cell identifier; a row that is not a ListBoxDepItem uses
                /// an empty string.
                /// </summary>
                protected override string OnGetIdentifier(CellEventArgs args)
                {
                    return (args.Item as ListBoxDepItem)?.Text ?? "";
                }
            }
        }

        /// <summary>
        /// Data for one list row. Id is the dependant's Rhino id, or Guid.Empty for grade center
        /// and rule rows; the flags drive button states, fonts, and whether Delete may remove the
        /// row.
        /// </summary>
        public class ListBoxDepItem : GridItem
        {
            public Guid Id;
            public string Text { get; set; }
            public bool IsClone;
            public bool IsAnchorRule;
            public bool IsGradeCenter;

            public ListBoxDepItem(Guid id, string text)
            {
                Id = id;
                Text = text;
            }
        }

        /// <summary>
        /// Viewport overlay for the dialog. It draws the right curve blue and the left curve red,
        /// the selected dependants of each side in orange or cornflower blue, and the grade rule of
        /// a selected rule row.
        /// </summary>
        internal class SelectionConduit : ZalmedexDisplayConduit
        {
            private Curve m_blueCrv;
            private Curve m_redCrv;
            private List<Curve> m_leftSelectedCrvs = new List<Curve>();
            private List<Curve> m_rightSelectedCrvs = new List<Curve>();
            private BaseCurveNode m_leftBaseNode = null;
            private BaseCurveNode m_rightBaseNode = null;

            public SelectionConduit(ReparentNodeDialog thisForm, RhinoDoc doc) : base(doc)
            {
                // Both base curves are read once here, so the overlay keeps drawing these same
                // curve objects for the dialog's lifetime.
                m_blueCrv = thisForm.m_rightNode.GetCachedCurve();
                m_redCrv = thisForm.m_leftNode.GetCachedCurve();
                CheckSelected(thisForm);
            }

            /// <summary>
            /// Rebuilds the selected curve lists from each list's SelectedRows through the parallel
            /// dependant lists, then redraws. Rows whose object is neither a DependantNode nor a
            /// BaseCurveNode, such as grade centers, add nothing to draw.
            /// </summary>
            public void CheckSelected(ReparentNodeDialog thisForm)
            {
                m_leftSelectedCrvs.Clear();
                m_leftBaseNode = null;
                foreach (var selIndex in thisForm.m_leftListBox.SelectedRows)
                {
                    // Negative row indices are ignored.
                    if (selIndex > -1)
                    {
                        var selObject = thisForm.m_leftDependants[selIndex];
                        var dep = selObject as DependantNode;
                        var baseNode = selObject as BaseCurveNode;
                        if (dep != null)
                        {
                            m_leftSelectedCrvs.Add(dep.GetCachedCurve());
                        }
                        else if (baseNode != null)
                        {
                            m_leftBaseNode = baseNode;
                        }
                    }
                }

                m_rightSelectedCrvs.Clear();
                m_rightBaseNode = null;
                foreach (var selIndex in thisForm.m_rightListBox.SelectedRows)
                {
                    if (selIndex > -1)
                    {
                        var selObject = thisForm.m_rightDependants[selIndex];
                        var dep = selObject as DependantNode;
                        var baseNode = selObject as BaseCurveNode;
                        if (dep != null)
                        {
                            m_rightSelectedCrvs.Add(dep.GetCachedCurve());
                        }
                        else if (baseNode != null)
                        {
                            m_rightBaseNode = baseNode;
                        }
                    }
                }

                thisForm.m_doc.Views.Redraw();
            }

            /// <summary>
            /// Draws nothing for other documents. Selected curves are drawn after the two base
            /// curves so they appear on top, all at a width of 5 pixels passed through
            /// Utility.ScalePixels.
            /// </summary>
            protected override void PostDrawObjects(DrawEventArgs e)
            {
                if (!IsValidDoc(e))
                {
                    return;
                }

                base.PostDrawObjects(e);

                var redColor = Color.Red;
                var blueColor = Color.Blue;
                var selectedColor = Color.Orange;
                var selectedColor2 = Color.CornflowerBlue;
                var pixels = Utility.ScalePixels(5);
                e.Display.DrawCurve(m_blueCrv, blueColor, pixels);
                e.Display.DrawCurve(m_redCrv, redColor, pixels);
                foreach (var crv in m_leftSelectedCrvs)
                {
                    e.Display.DrawCurve(crv, selectedColor, pixels);
                }

                if (m_leftBaseNode != null)
                {
                    GradeRuleVisualizer.DrawRule(null, m_leftBaseNode, e.Display);
                }
                
                foreach (var crv in m_rightSelectedCrvs)
                {
                    e.Display.DrawCurve(crv, selectedColor2, pixels);
                }

                if (m_rightBaseNode != null)
                {
                    GradeRuleVisualizer.DrawRule(null, m_rightBaseNode, e.Display);
                }
            }
        }
    }
}
