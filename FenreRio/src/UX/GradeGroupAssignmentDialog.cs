/*
 * Edits which grading group each group is graded like, for grade centers and base curves alike,
 * through a grid with one row per group in the processor's table. Each button handler reads the
 * selected rows, finds the matching curves or centers through the processor and the node registry,
 * lets the user pick in the Rhino viewport, and writes the new group name. Before any value is
 * changed, StoreUndoInfo records it in m_undoDict, keyed by center name or curve id. GetUndoData
 * hands back that record. The grid is rebuilt after each edit, and the Show preview lives in
 * DynamicDraw until the selection changes or another action replaces it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI.Controls;
using Rhino.UI;
using Rhino.PlugIns;
using Rhino.Input;
using Rhino.Input.Custom;
using IxdeTo;
using IxdeTo.Grade;
using System.Linq;
using Rhino.ApplicationSettings;

namespace FenreRio.UX
{
    public partial class GradeGroupAssignmentDialog : PatternNodeEtoDialog
    {
        /// <summary>
        /// Rows bound to the grid. RefreshGroupList rebuilds this one collection in place, and
        /// handlers index into it by grid row number.
        /// </summary>
        ObservableCollection<GroupItem> m_items = new ObservableCollection<GroupItem>();
        GradeProcessor m_processor;
        /// <summary>
        /// Key is a center's name or a base curve's RhinoId as a string. The first edit of a target
        /// fixes OldGroup, and later edits only overwrite NewGroup.
        /// </summary>
        Dictionary<string, UndoData> m_undoDict = new Dictionary<string, UndoData>();
        /// <summary>
        /// Set only by OnShowGroup, so a selection change clears the Show preview but leaves the
        /// previews of other actions alone.
        /// </summary>
        bool m_previewOn;

        RhinoDoc m_doc;
        /// <summary>
        /// InitializeComponent must run first because every later call attaches handlers to, or
        /// sets text on, the controls it creates.
        /// </summary>
        public GradeGroupAssignmentDialog(RhinoDoc doc, GradeProcessor proc)
        {
            InitializeComponent();

            m_processor = proc;
            m_doc = doc;

            m_assignmentGrid.SelectedItemsChanged += OnGroupListSelectionChange;
            MapEvents();
            LocalizeForm();
            SetupIcons();
            FillForm();
            RefreshFormState();
        }

        /// <summary>
        /// Pressing Enter triggers OK, which only closes the dialog.
        /// </summary>
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        /// <summary>
        /// Returns a new list, one entry per center or curve touched, with the first old value and
        /// the last new value of each.
        /// </summary>
        public List<UndoData> GetUndoData()
        {
            return new List<UndoData>(m_undoDict.Values);
        }

        void SetupIcons()
        {
            m_addBtn.Image = Icons.ic_add_24.ToEto();
            m_removeBtn.Image = Icons.ic_delete_24.ToEto();
        }

        /// <summary>
        /// Clears the Show preview so curves from a group that is no longer selected stay hidden.
        /// </summary>
        void OnGroupListSelectionChange(object sender, EventArgs e)
        {
            RefreshFormState();
            if (m_previewOn)
            {
                DynamicDraw.DrawFunc = null;
                m_doc.Views.Redraw();

                m_previewOn = false;
            }
        }

        /// <summary>
        /// Counted by enumerating SelectedItems. For example, three highlighted rows give 3.
        /// </summary>
        int SelectedItemCount
        {
            get
            {
                int sel = 0;
                foreach (GroupItem it in m_assignmentGrid.SelectedItems)
                    sel++;
                return sel;
            }
        }

        /// <summary>
        /// The remove button is left out, so it stays enabled with no selection. Its preview then
        /// draws no centers, but picking a center still works.
        /// </summary>
        void RefreshFormState()
        {
            bool enabled = SelectedItemCount > 0;
            m_addBtn.Enabled = enabled;
            m_curvesBtn.Enabled = enabled;
            m_clearBtn.Enabled = enabled;
            m_showBtn.Enabled = enabled;
        }

        /// <summary>
        /// Hotkeys Q to T fire the same click handlers as the buttons, in the order the buttons
        /// appear on screen.
        /// </summary>
        protected override void MapEvents()
        {
            MapKey(Keys.Q, () => m_removeBtn.PerformClick());
            MapKey(Keys.W, () => m_addBtn.PerformClick());
            MapKey(Keys.E, () => m_curvesBtn.PerformClick());
            MapKey(Keys.R, () => m_showBtn.PerformClick());
            MapKey(Keys.T, () => m_clearBtn.PerformClick());
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("Grading groups assignment");
            m_operationBox.Text = I18n.Tr("Assign");
            m_centerLbl.Text = I18n.Tr("Center");
            m_curvesBtn.Text = I18n.Tr("Curves");
            m_clearBtn.Text = I18n.Tr("Clear");
            m_showBtn.Text = I18n.Tr("Show");
            m_okBtn.Text = I18n.Tr("OK");

            m_removeBtn.ToolTip = I18n.Tr("Remove a group assignment from a center (Q)");
            m_addBtn.ToolTip = I18n.Tr("Assign the selected grading group to a center (W)");
            m_curvesBtn.ToolTip = I18n.Tr("Assign the selected grading group (E)");
            m_clearBtn.ToolTip = I18n.Tr("Clear all assignment to this group") + " (T)";
            m_showBtn.ToolTip = I18n.Tr("Show the curves assigned to the selected group (R)");
        }

        /// <summary>
        /// Click handlers are attached here, once, and the grid gets its first fill here.
        /// </summary>
        protected override void FillForm()
        {
            m_addBtn.Click += OnCenterAssignGroup;
            m_removeBtn.Click += OnCenterRemoveGroup;
            m_curvesBtn.Click += OnCurveAssignGroup;
            m_clearBtn.Click += OnClearGroups;
            m_showBtn.Click += OnShowGroup;
            m_okBtn.Click += (snd, e) => Close();

            RefreshGroupList();
        }

        /// <summary>
        /// Selected row indices are saved before the rebuild and restored after it. The rebuild
        /// relies on the group table keeping its order, so the same index still points at the same
        /// group.
        /// </summary>
        void RefreshGroupList()
        {
            int[] rows = new int[SelectedItemCount];

            int i = 0;
            foreach (int row in m_assignmentGrid.SelectedRows)
                rows[i++] = row;

            // Columns are recreated on every refresh. The cell strings must match GroupItem
            // property names exactly, or the column shows nothing.
            m_assignmentGrid.Columns.Clear();

            var c1 = new GridColumn
            {
                HeaderText = I18n.Tr("Group name"),
                AutoSize = true,
                DataCell = new TextBoxCell("Name")
            };
            m_assignmentGrid.Columns.Add(c1);

            var c2 = new GridColumn
            {
                HeaderText = I18n.Tr("Curve Assignment"),
                AutoSize = true,
                DataCell = new TextBoxCell("NodeCountString")
            };
            m_assignmentGrid.Columns.Add(c2);

            var c3 = new GridColumn
            {
                HeaderText = I18n.Tr("Center Assignment"),
                AutoSize = true,
                DataCell = new TextBoxCell("CenterCountString")
            };
            m_assignmentGrid.Columns.Add(c3);

            // Each GroupItem gets fresh curve and center lists for its group, so the counts
            // reflect the edits just made.
            m_items.Clear();
            foreach (GradeGroup group in m_processor.Table.Groups)
            {
                var nodes = NodeRegistry.GetGradeLike(m_processor.DocId, group, true);
                var centers = m_processor.GetGradeLikeCenters(group.Name);

                m_items.Add(new GroupItem(group.Name, nodes, centers));
            }

            m_assignmentGrid.DataStore = m_items;
            m_assignmentGrid.SelectedRows = rows;
            m_assignmentGrid.Invalidate();
        }

        /// <summary>
        /// Shows the centers of the selected groups as points and then lets the user pick one
        /// center to unassign.
        /// </summary>
        void OnCenterRemoveGroup(object sender, EventArgs evt)
        {
            PatternNodePushButton(delegate (object s, EventArgs e)
            {
                var centers = GetSelectedGroupCenters();
                DynamicDraw.DrawFunc = delegate(DrawEventArgs a)
                {
                    foreach (GradeCenter ct in centers)
                        a.Display.DrawPoint(ct.Position, PointStyle.Simple, 5, NodeSettings.PreviewColor);
                };
                m_doc.Views.Redraw();

                // An empty name is how a center's assignment is removed.
                AssignCenterGroup("");
                
                // Runs after the pick returns, so the points show only while the user is picking.
                DynamicDraw.DrawFunc = null;
                m_doc.Views.Redraw();
            });

            RefreshGroupList();
        }

        /// <summary>
        /// Only the first selected group is assigned, even when several rows are selected.
        /// </summary>
        void OnCenterAssignGroup(object sender, EventArgs e)
        {
            if (SelectedItemCount == 0)
                return;

            PatternNodePushButton(delegate (object s, EventArgs evt)
            {
                DynamicDraw.DrawFunc = null;
                Utility.GetDocFromId(m_processor.DocId).Objects.UnselectAll();
                string gradeGroupName = "";
                foreach (GroupItem it in m_assignmentGrid.SelectedItems)
                {
                    gradeGroupName = it.Name;
                    break;
                }

                AssignCenterGroup(gradeGroupName);
            });

            RefreshGroupList();
        }

        /// <summary>
        /// Osnap is limited to point snaps, and every center position is added as a snap point, so
        /// a click lands exactly on a center.
        /// </summary>
        void AssignCenterGroup(string gradeGroupName)
        {
            // We will use a point object here since it's basically impossible to pre-select centers
            OsnapModes snapModes = ModelAidSettings.OsnapModes;
            ModelAidSettings.OsnapModes = OsnapModes.Point;

            using (GetPoint picker = new GetPoint())
            {
                // Add centers to the snap cache

                foreach (var ct in m_processor.Centers)
                {
                    picker.AddSnapPoint(ct.Position);
                }

                GetResult r = picker.Get();
                // Restored before the result is checked, so the user's snap settings come back
                // even when the pick is cancelled.
                ModelAidSettings.OsnapModes = snapModes;

                if (r != GetResult.Point)
                    return;

                // When no center matches the picked point, nothing is changed or recorded.
                GradeCenter center = m_processor.GetCenter(picker.Point(), true);
                if (center == null)
                    return;

                // Must come before SetGradeLike so OldGroup captures the center's previous value.
                StoreUndoInfo(center, gradeGroupName);
                center.SetGradeLike(m_processor, gradeGroupName);
            }
        }

        /// <summary>
        /// Returns the curves whose own group is one of the selected groups. With onlyFirst, it
        /// stops after the first selected group found in the table.
        /// </summary>
        List<PatternNode> GetSelectedGroupNodes(bool onlyFirst = false)
        {
            var nodes = new List<PatternNode>();
            // Only groups found in the table count toward this limit. With onlyFirst and a first
            // selected group missing from the table, the next selected group is used.
            int numItemsup = onlyFirst ? 1 : SelectedItemCount;
            int numItemsdone = 0;
            // Get nodes from all curves assigned first
            foreach (GroupItem it in m_assignmentGrid.SelectedItems)
            {
                var group = m_processor.Table.Groups.Find(g => g.Name == it.Name);
                if (group == null)
                    continue;

                var assigned = NodeRegistry.GetGradeLike(m_processor.DocId, group, true);
                nodes.AddRange(assigned);

                numItemsdone++;
                if (numItemsdone == numItemsup)
                    break;
            }

            return nodes;
        }

        /// <summary>
        /// Returns the curves tied to the selected groups indirectly: for each center graded like
        /// the group, the curves assigned to that center.
        /// </summary>
        List<BaseCurveNode> GetNodesFromCenter(bool onlyFirst = false)
        {
            var nodes = new List<BaseCurveNode>();
            int numItemsup = onlyFirst ? 1 : SelectedItemCount;
            int numItemsdone = 0;
            // Get nodes from groups assigned to centers
            foreach (GroupItem it in m_assignmentGrid.SelectedItems)
            {
                var group = m_processor.Table.Groups.Find(g => g.Name == it.Name);
                if (group == null)
                    continue;

                var centers = m_processor.GetGradeLikeCenters(group.Name);
                foreach (var center in centers)
                {
                    var curve = m_processor.GetAssignedCurve(center.Name, false);
                    nodes.AddRange(curve);
                }

                numItemsdone++;
                if (numItemsdone == numItemsup)
                    break;
            }
            return nodes;
        }

        List<GradeCenter> GetSelectedGroupCenters()
        {
            var centers = new List<GradeCenter>();
            foreach (GroupItem it in m_assignmentGrid.SelectedItems)
            {
                var group = m_processor.Table.Groups.Find(g => g.Name == it.Name);
                if (group == null)
                    continue;

                var cents = m_processor.GetGradeLikeCenters(group.Name);
                centers.AddRange(cents);
            }
            return centers;
        }

        /// <summary>
        /// Draws the selected groups' own curves and their centers' curves, then labels each
        /// center. Centers within 1 model unit of each other share one label.
        /// </summary>
        void OnShowGroup(object sender, EventArgs evt)
        {
            var nodes = GetSelectedGroupNodes();
            nodes.AddRange(GetNodesFromCenter());
            var centers = GetSelectedGroupCenters();

            var basecol = NodeSettings.PreviewColor;
            // Created outside the draw delegate, so it persists across every redraw of this
            // preview.
            var skipCt = new List<GradeCenter>();
            DynamicDraw.DrawFunc = delegate(DrawEventArgs e)
            {
                foreach (PatternNode k in nodes)
                {
                    e.Display.DrawCurve(k.GetCachedCurve(), basecol, Utility.ScalePixels(3));
                }
                // The label sits 2 units right of and 2 units below the center, and an arrow runs
                // from the label to the point.
                var off = new Vector3d(2, -2, 0);
                for (int i = 0; i < centers.Count; i++)
                {
                    var ct = centers[i];
                    if (skipCt.Contains(ct))
                        continue;

                    var pos = ct.Position;
                    string name = centers[i].Name;
                    for (int j = i+1; j < centers.Count; j++)
                    {
                        var pos2 = centers[j].Position;
                        // Example: center A at (0,0,0) and B at (0.5,0,0) are 0.5 apart, so A is
                        // labelled "A, B" and B is skipped when its own turn comes.
                        if ((pos - pos2).Length <= 1)
                        {
                            name += ", " + centers[j].Name;
                            skipCt.Add(centers[j]);
                        }
                    }

                    var npos = centers[i].Position+off;
                    e.Display.DrawArrow(new Line(npos, pos), basecol, 0, 0.3);
                    e.Display.DrawPoint(pos, PointStyle.Simple, 5, basecol);
                    e.Display.Draw2dText(name, basecol, npos, false, Utility.ScalePixels(12), "Arial Black");
                }
            };
            m_doc.Views.Redraw();
            m_previewOn = true;
        }

        /// <summary>
        /// Replaces the curve membership of the first selected group with the curves the user
        /// selects. The group's current curves are preselected, so the user can keep, add or drop
        /// curves.
        /// </summary>
        void OnCurveAssignGroup(object sender, EventArgs e)
        {
            if (SelectedItemCount == 0)
                return;

            PatternNodePushButton(delegate (object s, EventArgs evt)
            {
                DynamicDraw.DrawFunc = null;

                var basecol = NodeSettings.PreviewColor;
                RhinoDoc doc = Utility.GetDocFromId(m_processor.DocId);
                doc.Objects.UnselectAll();
                // Index 0 is safe here because the guard above ensures at least one row is
                // selected.
                List<int> selIndices = new List<int>(m_assignmentGrid.SelectedRows);
                GroupItem selectedItem = m_items[selIndices[0]];
                if (selectedItem == null)
                    return;

                // Draw other curves
                var nodesFromCenter = GetNodesFromCenter(true);

                DynamicDraw.DrawFunc = delegate(DrawEventArgs a)
                {
                    foreach (BaseCurveNode k in nodesFromCenter)
                    {
                        a.Display.DrawCurve(k.GetCachedCurve(), basecol, Utility.ScalePixels(3));
                    }
                };

                // Preselecting the group's current curves gives the picker a starting selection
                // that the user adjusts.
                var nodesFromGroup = GetSelectedGroupNodes(true);
                foreach (PatternNode n in nodesFromGroup)
                {
                    doc.Objects.Select(n.RhinoId);
                }
                doc.Views.Redraw();

                // The lock lasts only for the pick, and the using block releases it on every path
                // out, including the early return.
                using (NodeLocker.LockNodesExceptBaseCurves(doc))
                {
                    using (GetObject picker = new GetObject())
                    {
                        picker.SetCommandPrompt(I18n.Tr("Please select the object to grade like ") + selectedItem.Name);

                        // A failed or cancelled pick returns before any group is cleared, so
                        // membership stays as it was.
                        if (!AddToSelection(picker))
                        {
                            DynamicDraw.DrawFunc = null;
                            doc.Views.Redraw();
                            return;
                        }

                        // Every old member is cleared first, then re-picked curves are reassigned
                        // below. Because each curve's undo record is created on its first edit,
                        // OldGroup keeps the value from before this action.
                        foreach (PatternNode n in nodesFromGroup)
                            ClearGroup(n);

                        int ndRejects = 0;
                        // The GetObject command will return base curves as well as other curves
                        // We will only assign base curves
                        for (int i = 0; i < picker.ObjectCount; i++)
                        {
                            // Objects that don't resolve to a BaseCurveNode are counted and
                            // reported, not assigned.
                            BaseCurveNode node = NodeRegistry.AcquireNode(doc, picker.Object(i).Object(), false) as BaseCurveNode;
                            if (node != null)
                            {
                                StoreUndoInfo(node, selectedItem.Name);
                                node.GradeLikeGroup = selectedItem.Name;
                            }
                            else
                            {
                                ndRejects++;
                            }
                        }
                        if (ndRejects > 0)
                            RhinoApp.WriteLine(ndRejects + I18n.Tr(" objects that were selected are not base curves."));
                    }
                }

                DynamicDraw.DrawFunc = null;
                doc.Objects.UnselectAll();
                doc.Views.Redraw();

                RefreshGroupList();
            });
        }

        /// <summary>
        /// After confirmation, removes the selected groups from their own curves, from the curves
        /// of their centers, and from the centers themselves.
        /// </summary>
        void OnClearGroups(object s, EventArgs e)
        {
            var res = MessageBox.Show(I18n.Tr("Are you sure you want to clear all assignments to this group?"), I18n.Tr("Clear group"), MessageBoxButtons.YesNo, MessageBoxType.Information, MessageBoxDefaultButton.Default);

            if (res != DialogResult.Yes)
                return;

            // Curves reached both directly and through a center can appear twice. Clearing twice
            // leaves the same result, and the undo record keeps its first OldGroup.
            var nodes = GetSelectedGroupNodes();
            nodes.AddRange(GetNodesFromCenter());

            foreach (PatternNode n in nodes)
                ClearGroup(n);

            var centers = GetSelectedGroupCenters();

            foreach (var ct in centers)
            {
                // Recorded before the change so OldGroup holds the center's current group.
                StoreUndoInfo(ct, "");
                ct.SetGradeLike(m_processor, "");
            }

            RefreshGroupList();
            DynamicDraw.DrawFunc = null;
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// One reversible edit. NodeId stays empty for a center entry, and CenterName stays empty
        /// for a curve entry.
        /// </summary>
        public class UndoData
        {
            public Guid NodeId { get; set; } = Guid.Empty;
            public string CenterName { get; set; } = "";
            public string OldGroup { get; set; }
            public string NewGroup { get; set; }

            /// <summary>
            /// Relies on curve entries always having a non-empty RhinoId, so an empty id marks a
            /// center entry.
            /// </summary>
            public bool IsCenter()
            {
                return NodeId == Guid.Empty;
            }
        }

        /// <summary>
        /// Example: a center graded like "X" is set to "Y" and later cleared. Its entry ends with
        /// OldGroup "X" and NewGroup "".
        /// </summary>
        void StoreUndoInfo(GradeCenter center, string newGroup)
        {
            // Store the info from each undo edit to an object so we can reset it if we hit cancel
            if (m_undoDict.ContainsKey(center.Name) == false)
            {
                m_undoDict.Add(center.Name, new UndoData()
                {
                    CenterName = center.Name,
                    OldGroup = center.GradeLike
                });
            }

            m_undoDict[center.Name].NewGroup = newGroup;
        }

        /// <summary>
        /// Clears the node's group; a base curve's old group is recorded first, so cancel restores it.
        /// </summary>
        void ClearGroup(PatternNode node)
        {
            // Other PatternNode kinds are cleared without an undo entry.
            if (node is BaseCurveNode baseCurve)
                StoreUndoInfo(baseCurve, "");
            node.GradeLikeGroup = "";
        }

        /// <summary>
        /// Keys on the Rhino id string so repeated edits of one curve share a single entry.
        /// </summary>
        void StoreUndoInfo(BaseCurveNode node, string newGroup)
        {
            // Store the info from each undo edit to an object so we can reset it if we hit cancel
            string key = node.RhinoId.ToString();
            if (m_undoDict.ContainsKey(key) == false)
            {
                m_undoDict.Add(key, new UndoData()
                {
                    NodeId = node.RhinoId,
                    OldGroup = node.GradeLikeGroup,
                });
            }

            m_undoDict[key].NewGroup = newGroup;
        }

        /// <summary>
        /// A snapshot of one group at refresh time. Its lists don't follow later edits until the
        /// grid is rebuilt.
        /// </summary>
        internal class GroupItem
        {
            public string Name { get; set; }
            public List<PatternNode> Nodes { get; set; }
            public List<GradeCenter> Centers { get; set; }

            /// <summary>
            /// Read by the grid's "Curve Assignment" column, for example "4 curves".
            /// </summary>
            public string NodeCountString
            {
                get { return Nodes.Count.ToString() + " " + I18n.Tr("curves"); }
            }
            public string CenterCountString
            {
                get { return Centers.Count.ToString() + " " + I18n.Tr("centers"); }
            }

            public GroupItem(string name, List<PatternNode> nodes, List<GradeCenter> centers)
            {
                Name = name;
                Nodes = nodes;
                Centers = centers;
            }
        }
    }
}
