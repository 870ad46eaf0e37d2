/*
 * Shows, for one pattern node, a tree of the nodes it is built from and a tree of the nodes built
 * from it, and lets the user preview, select or delete the objects listed. The constructor builds
 * the controls, fills two TreeGridItemCollections through FillForm and FillTree, then binds them
 * to the two TreeGridViews. Selecting a row draws its curve as a live preview and stores it in
 * m_lastObj, which Select and Delete then act on. CustomTreeGridItem is the tree model: each item
 * wraps one Rhino object, a caption and a node type used to choose its icon.
 */
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenreRio.UX
{
    /// <summary>
    /// After closing, Export tells the caller whether the Export button ended the dialog;
    /// DialogResult is set to Ok only by Select or by deleting a parent of the shown node.
    /// </summary>
    public class ShowDependantsDialog : PatternNodeEtoDialog
    {
        private RhinoDoc m_doc;
        /// <summary>
        /// Object of the curve most recently previewed; it stays set when the selection moves to a
        /// row that is not a curve, and it is the target of Select and Delete.
        /// </summary>
        private Rhino.DocObjects.RhinoObject? m_lastObj;
        private PatternNode m_node;
        private bool m_export = false;

        private Label m_nodeLbl;
        /// <summary>
        /// Holds the two trees side by side in one row; FillForm removes a tree's cell from it when
        /// that tree has nothing to show.
        /// </summary>
        private TableLayout m_treesLayout;
        private TreeGridView m_parentsTree;
        private TreeGridView m_dependantsTree;
        private Button m_deleteBtn;
        private Button m_exportBtn;
        private Button m_selectBtn;
        private Button m_okBtn;

        /// <summary>
        /// FillTree clears a store and adds a single caption-only root item with the nodes beneath
        /// it; the parents store stays empty unless the node is a DependantNode.
        /// </summary>
        private TreeGridItemCollection m_parentDataStore = new TreeGridItemCollection();
        private TreeGridItemCollection m_dependantDataStore = new TreeGridItemCollection();

        public ShowDependantsDialog(PatternNode node)
        {
            m_node = node;
            // Every object and node lookup in the dialog goes to the document that owns this node.
            m_doc = node.GetDoc();

            // Must run first: every control used below, including the trees that get their columns
            // next, is created here.
            InitializeComponent();

            // One column per tree, showing the item's icon and caption; IconBitmap is null for the
            // root rows, which therefore show text only.
            m_parentsTree.Columns.Add(new GridColumn { ID = "info", DataCell = new ImageTextCell { ImageBinding = Binding.Property<CustomTreeGridItem, Image>(i => (Image)i.IconBitmap), TextBinding = Binding.Property<CustomTreeGridItem, string>(i => i.Caption) } });
            m_dependantsTree.Columns.Add(new GridColumn { ID = "info", DataCell = new ImageTextCell { ImageBinding = Binding.Property<CustomTreeGridItem, Image>(i => (Image)i.IconBitmap), TextBinding = Binding.Property<CustomTreeGridItem, string>(i => i.Caption) } });

            LocalizeForm();
            MapEvents();
            // FillForm only fills the collections; they are attached as data stores afterwards, so
            // the views load the complete trees at once.
            FillForm();

            m_parentsTree.DataStore = m_parentDataStore;
            m_dependantsTree.DataStore = m_dependantDataStore;
            m_parentsTree.UpdateBindings();
            m_dependantsTree.UpdateBindings();
            m_parentsTree.Invalidate();

            this.MinimumSize = new Eto.Drawing.Size(500, 300);
            this.Size = new Eto.Drawing.Size(500, 400);
            this.Resizable = true;

            // Pressing Delete while a tree has focus deletes the previewed object.
            m_parentsTree.KeyDown += OnKeyPressed;
            m_dependantsTree.KeyDown += OnKeyPressed;
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        /// <summary>
        /// Replaces captions set in InitializeComponent with translated ones, so it must run after
        /// the controls exist.
        /// </summary>
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Parents and dependants");

            m_okBtn.Text = I18n.Tr("OK");
            m_selectBtn.Text = I18n.Tr("Select");
            m_exportBtn.Text = I18n.Tr("Export");
        }

        /// <summary>
        /// Connects the widgets events to their proper actions or blocks.
        /// </summary>
        protected override void MapEvents()
        {
            // Changing the selection in either tree redraws the preview for the newly selected
            // row.
            m_parentsTree.SelectedItemChanged += OnSelectedItemChanged;
            m_dependantsTree.SelectedItemChanged += OnSelectedItemChanged;

            // A click in one tree clears the other tree's selection, so after a click the two
            // trees do not both show a selected row.
            m_parentsTree.CellClick += (s, e) =>
            {
                m_dependantsTree.SelectedItem = null;
            };

            m_dependantsTree.CellClick += (s, e) =>
            {
                m_parentsTree.SelectedItem = null;
            };

            m_deleteBtn.Click += OnDeleteClicked;
            m_exportBtn.Click += OnExportClicked;
            m_selectBtn.Click += OnSelectClicked;

            m_okBtn.Click += OnOk;

            MapKey(Keys.Enter, () => m_okBtn.PerformClick());
            MapKey(Keys.Delete, () => m_deleteBtn.PerformClick());
            MapMouseButton(MouseButtons.Alternate, () => m_okBtn.PerformClick());
        }

        /// <summary>
        /// Fills the form with controls.
        /// </summary>
        protected override void FillForm()
        {
            // The caption is built from the node's own Rhino object, and the result of FindObject
            // is passed to GenerateNodeName as it is.
            string nodeInfo = Utility.GenerateNodeName(Utility.FindObject(m_doc, m_node.RhinoId), m_node);
            // An invalid node is flagged by turning the whole dialog dark red and making the label
            // bold white.
            if (!m_node.IsValid)
            {
                BackgroundColor = Colors.DarkRed;
                m_nodeLbl.TextColor = Colors.White;
                m_nodeLbl.Font = new Eto.Drawing.Font(m_nodeLbl.Font.Typeface.Family.Name, m_nodeLbl.Font.Size, Eto.Drawing.FontStyle.Bold);
                m_nodeLbl.Text = "INVALID NODE!!!!! " + nodeInfo;
            }
            else
                m_nodeLbl.Text = "Selected: " + nodeInfo;

            // Only a DependantNode has parents to list; for any other node the parents tree is
            // hidden and its cell removed so the row keeps no empty column.
            if (m_node is DependantNode)
                FillTree(true);
            else
            {
                m_parentsTree.Visible = false;
                m_treesLayout.Rows[0].Cells.Remove(m_treesLayout.Rows[0].Cells[0]);
            }

            // Likewise the dependants tree is shown only when the node has at least one direct
            // dependant.
            if (m_node.Dependant.Count > 0)
                FillTree(false);
            else
            {
                m_dependantsTree.Visible = false;
                m_treesLayout.Rows[0].Cells.Remove(m_treesLayout.Rows[0].Cells[1]);
            }
        }

        /// <summary>
        /// Selects the last previewed object and closes the dialog.
        /// </summary>
        private void OnSelectClicked(object? sender, EventArgs e)
        {
            // Nothing has been previewed yet, so there is nothing to select.
            if (m_lastObj == null) return;
            // Shown before selecting, so a hidden object becomes visible as well as selected.
            m_doc.Objects.Show(m_lastObj, false);
            m_lastObj.Select(true);
            // The node's own curve is deselected so it does not stay selected alongside the
            // previewed object.
            var masterCrv = Utility.FindObject(m_doc, m_node.RhinoId);
            if (masterCrv != null)
                masterCrv.Select(false);
            DialogResult = DialogResult.Ok;
            Close();
        }

        /// <summary>
        /// Removes a leaf from the tree and deletes the node + curve. 
        /// </summary>
        private void OnDeleteClicked(object? sender, EventArgs e)
        {
            // Acts on the last previewed curve, not necessarily on the row currently highlighted.
            if (m_lastObj == null) return;

            Utility.DeleteRhinoObject(m_doc, m_lastObj);
            // The node is looked up by the id kept in m_lastObj after its Rhino object has been
            // deleted.
            PatternNode foundNode = NodeRegistry.Get(m_doc, m_lastObj.Id);
            // Deleting a parent of the shown node ends the dialog with Ok instead of refreshing
            // the trees.
            if (foundNode.Dependant.Contains(m_node.RhinoId))
            {
                DialogResult = DialogResult.Ok;
                this.Close();
                return;
            }

            // Seeds RemoveSubTree's chain rule: when true, ChainCurveNode children of a removed
            // item are not followed into their own removal pass.
            bool avoidChainNodes = foundNode.IsChainUpNodeType;
            if (m_dependantDataStore.Count > 0)
                RemoveSubTree(m_dependantsTree,
                (m_dependantDataStore[0] as CustomTreeGridItem),
                m_lastObj.Id.ToString(),
                ref avoidChainNodes);
            // The view is detached while its collection is cleared and refilled, then reattached
            // and repainted.
            m_dependantsTree.DataStore = null;

            // The dependants tree is rebuilt from the node registry, so it shows whatever the
            // deletion left in m_node.Dependant.
            FillTree(false);
            m_dependantsTree.DataStore = m_dependantDataStore;
            m_dependantsTree.Invalidate();

            // Redraws the viewports so the deletion shows in the model.
            m_doc.Views.Redraw();
        }

        /// <summary>
        /// Handles key pressed in this form.
        /// </summary>
        private void OnKeyPressed(object? sender, KeyEventArgs e)
        {
            // Only Delete is handled, and only for events raised by a tree view.
            if (sender is TreeGridView tv)
            {
                if (e.Key == Keys.Delete)
                    OnDeleteClicked(sender, e);
            }
        }

        /// <summary>
        /// Handles the selection in a custom tree.
        /// </summary>
        private void OnSelectedItemChanged(object? sender, EventArgs e)
        {
            if (sender is not TreeGridView v) return;
            SelectedCurvePreview(v);
        }

        /// <summary>
        /// Sets IsSelected on the item and on every item below it, depth first; null children are
        /// skipped.
        /// </summary>
        private void SelectAll(CustomTreeGridItem modelItem, bool select)
        {
            modelItem.IsSelected = select;

            for (int x = 0; x < modelItem.Count; x++)
            {
                CustomTreeGridItem child = modelItem[x];
                if (child == null)
                    continue;

                child.IsSelected = select;
                SelectAll(child, select);
            }
        }

        /// <summary>
        /// Get a list of items according to their key value, passed as parameter.
        /// </summary>
        private List<CustomTreeGridItem> GetItemsByKey(CustomTreeGridItem tree, string key)
        {
            // Depth-first search of the descendants of tree, without testing tree itself; one
            // object can be listed under several parents, so several items may match, e.g.
            // dependants A→C and B→C give two items with C's id.
            List<CustomTreeGridItem> result = new List<CustomTreeGridItem>();
            for (int x = 0; x < tree.Count; x++)
            {
                CustomTreeGridItem child = tree[x];
                if (child.Id == key)
                    result.Add(child);

                if (child.Count > 0)
                    result.AddRange(GetItemsByKey(child, key));
            }

            return result;
        }

        /// <summary>
        /// Removes a subtree from the dependants tree.
        /// </summary>
        private void RemoveSubTree(TreeGridView tree, CustomTreeGridItem? root, string keyToDelete, ref bool avoidChains)
        {
            // Only the dependants tree is processed; for any other view nothing happens.
            if (tree == m_dependantsTree)
            {
                // Occurrences are collected from the top root of the store rather than from root,
                // so every copy of the key in the tree is handled.
                List<CustomTreeGridItem> itemsToDelete = GetItemsByKey(m_dependantDataStore[0] as CustomTreeGridItem, keyToDelete);
                foreach (CustomTreeGridItem item in itemsToDelete)
                {
                    // A copy is iterated because the recursive calls below remove items from the
                    // tree.
                    List<CustomTreeGridItem> children = item.ToListCopy();
                    foreach (CustomTreeGridItem child in children)
                    {
                        PatternNode node = NodeRegistry.Get(m_doc, child.Obj.Id);
                        // Children with no registered node are not followed; they go away with
                        // their parent item below.
                        if (node == null)
                            continue;

                        // After a chain-up node, a ChainCurveNode child is not followed into its
                        // own removal pass, though it still disappears with its parent item below.
                        if (avoidChains)
                        {
                            if (node is ChainCurveNode)
                                continue;
                        }
                        // avoidChains is passed by reference, so the value set here, and any
                        // change made deeper in the recursion, carries over to the next sibling in
                        // this loop and back to the caller.
                        avoidChains = node.IsChainUpNodeType;
                        // Removes every other occurrence of the child's id from the whole tree
                        // before this item is taken out.
                        RemoveSubTree(tree, m_dependantDataStore[0] as CustomTreeGridItem, child.Id, ref avoidChains);
                    }
                    // Removes every item with the deleted key, together with its subtree, from
                    // below root.
                    root.RemoveItemRecursively(keyToDelete);
                }
            }
        }

        /// <summary>
        /// Fill the tree with items.
        /// </summary>
        private void FillTree(bool fillParent)
        {
            // Each call clears one store and adds a single root row with no object and an empty
            // id, so the real nodes start one level down.
            if (fillParent)
            {
                m_parentDataStore.Clear();
                m_parentDataStore.Add(new CustomTreeGridItem(null, "Parents", null));
                FillParentTree(m_node as DependantNode, m_parentDataStore[0] as CustomTreeGridItem);
            }
            else
            {
                m_dependantDataStore.Clear();
                m_dependantDataStore.Add(new CustomTreeGridItem(null, "Dependants", null));
                FillDependantTree(m_node, m_dependantDataStore[0] as CustomTreeGridItem);
            }
        }

        private void FillParentTree(DependantNode node, CustomTreeGridItem treeItem)
        {
            // Ancestors are listed flat under the root, in the order GatherAncestors returns them;
            // any without a Rhino object in the document is left out.
            List<PatternNode> parents = node.GatherAncestors();
            foreach (PatternNode parent in parents)
            {
                var parentObj = Utility.FindObject(m_doc, parent.RhinoId);
                if (parentObj != null)
                {
                    string info = Utility.GenerateNodeName(parentObj, parent);
                    treeItem.AddItem(parentObj, info, parent.GetType());
                }
            }
        }

        private void FillDependantTree(PatternNode node, CustomTreeGridItem treeItem)
        {
            // Walks direct dependants recursively, so a node reachable through two paths is listed
            // under each; a key with no Rhino object is skipped together with everything below it.
            foreach (var key in node.Dependant)
            {
                var masterObj = Utility.FindObject(m_doc, key);
                if (masterObj != null)
                {
                    PatternNode depNode = NodeRegistry.Get(m_doc, key);
                    string info = Utility.GenerateNodeName(masterObj, depNode);
                    treeItem.AddItem(masterObj, info, depNode.GetType());

                    if (depNode.Dependant.Count > 0)
                        FillDependantTree(depNode, treeItem[treeItem.Count - 1]);
                }
            }
        }

        private void SelectedCurvePreview(TreeGridView treeView)
        {
            // Nothing is drawn or changed when no row is selected.
            if ((treeView.SelectedItem as CustomTreeGridItem) == null) return;
            Curve? crv = null;
            // Only curve objects are previewed; for any other row, such as a root, crv stays null
            // so nothing is drawn and m_lastObj keeps the previous curve.
            if ((treeView.SelectedItem as CustomTreeGridItem).Obj is CurveObject c)
            {
                m_lastObj = c;
                crv = c.CurveGeometry;
            }
            // Replaces the previous preview callback, so only the latest selected curve is drawn,
            // at a width scaled from 5 pixels by ScalePixels.
            DynamicDraw.DrawFunc = (e) =>
            {
                if (crv != null)
                    e.Display.DrawCurve(crv, NodeSettings.PreviewColor, Utility.ScalePixels(5));
            };
            // Redraws so the new DrawFunc takes effect at once.
            m_doc.Views.Redraw();
        }

        private void OnOk(object? sender, EventArgs e)
        {
            // Closes without changing DialogResult.
            Close();
        }

        private void OnExportClicked(object sender, EventArgs e)
        {
            // Callers read Export after the dialog closes to learn that this button was used.
            m_export = true;
            Close();
        }

        public bool Export
        {
            get { return m_export; }
        }

        /// <summary>
        /// The two trees are cells 0 and 1 of the single row of m_treesLayout, the indexes FillForm
        /// removes by; the null in the button row is a flexible spacer that keeps Delete at the
        /// left and the other buttons at the right.
        /// </summary>
        private void InitializeComponent()
        {
            Title = "Show Dependants";
            MinimumSize = new Eto.Drawing.Size(400, 300);
            Padding = 10;

            m_nodeLbl = new Label { Text = "Node info" };
            m_parentsTree = new TreeGridView();
            m_dependantsTree = new TreeGridView();
            m_deleteBtn = new Button { Text = "Delete" };
            m_exportBtn = new Button { Text = "Export" };
            m_selectBtn = new Button { Text = "Select" };
            m_okBtn = new Button { Text = "OK" };

            m_treesLayout = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(4, 4),
                Rows =
                {
                    new TableRow
                    {
                        Cells = { new TableCell(m_parentsTree, true), new TableCell(m_dependantsTree, true) }
                    }
                }
            };

            Content = new TableLayout
            {
                Spacing = new Eto.Drawing.Size(4, 4),
                Rows =
                {
                    new TableRow(m_nodeLbl),
                    new TableRow { ScaleHeight = true, Cells = { m_treesLayout } },
                    new TableLayout
                    {
                        Spacing = new Eto.Drawing.Size(4, 4),
                        Rows = { new TableRow(m_deleteBtn, null, m_exportBtn, m_selectBtn, m_okBtn) }
                    }
                }
            };
        }
    }

    /// <summary>
    /// Tree row that is also the store for its own children: it keeps the children in m_items and a
    /// parent link, and its Id, Caption, Obj, IsSelected and Expanded setters raise PropertyChanged
    /// so bound cells update.
    /// </summary>
    public class CustomTreeGridItem : ITreeGridItem, ITreeGridStore<CustomTreeGridItem>, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Used only to choose the icon; null for the root rows, which then have no icon.
        /// </summary>
        private System.Type? m_nodeType;
        private Rhino.DocObjects.RhinoObject m_obj;

        public string Id
        {
            get { return m_id; }
            set
            {
                m_id = value;
                OnPropertyChanged("Id");
            }
        }

        public string Caption
        {
            get { return m_caption; }
            set
            {
                m_caption = value;
                OnPropertyChanged("Caption");
            }
        }

        public RhinoObject Obj
        {
            get { return m_obj; }
            set
            {
                m_obj = value;
                OnPropertyChanged("Obj");
            }
        }

        private Eto.Drawing.Bitmap? m_iconBmp;
        /// <summary>
        /// The bitmap is picked again on every read by matching the node type's simple name; a name
        /// not in the list leaves m_iconBmp as it was, null at first.
        /// </summary>
        public Eto.Drawing.Icon IconBitmap
        {
            get
            {
                if (m_nodeType != null)
                {
                    if (m_nodeType.Name == "BaseCurveNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_line_edit_N_preview_16", false);
                    else if (m_nodeType.Name == "MarginNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_margin_create_16", false);
                    else if (m_nodeType.Name == "MarkerNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_marker_create_16", false);
                    else if (m_nodeType.Name == "MirrorNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_mirror_create_16", false);
                    else if (m_nodeType.Name == "StabIntersectionNode" || m_nodeType.Name == "StabNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_stab_create_16", false);
                    else if (m_nodeType.Name == "GimpNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_gimp_line_create_16", false);
                    else if (m_nodeType.Name == "DecorationNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_decorations_create_16", false);
                    else if (m_nodeType.Name == "BoundaryNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_boundary_create_16", false);
                    else if (m_nodeType.Name == "AnnotationNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_annotate_model__16", false);
                    else if (m_nodeType.Name == "AverageCurveNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_tween_curve_16", false);
                    else if (m_nodeType.Name == "ConstrainedChainNode" || m_nodeType.Name == "ChainCurveNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_chain_16", false);
                    else if (m_nodeType.Name == "NotchNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_notch_create_16", false);
                    else if (m_nodeType.Name == "PrintBoxNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_print_bopx_16", false);
                    else if (m_nodeType.Name == "SizeCodeNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_size_notch_create_16", false);
                    else if (m_nodeType.Name == "SmoothCornerNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_radius_24", false);
                    else if (m_nodeType.Name == "TransformNode")
                        m_iconBmp = UXUtils.GetEtoBitmap("ic_translation_line_create_16", false);
                }
                // Returns the chosen bitmap as a 24×24 icon, or null when none was ever chosen.
                return m_iconBmp?.WithSize(24, 24);
            }
        }

        private string m_id = "";
        private string m_caption = "";

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        protected List<CustomTreeGridItem> m_items = new List<CustomTreeGridItem>();

        private bool m_isSelected = false;
        /// <summary>
        /// Items start expanded, so filled trees open fully.
        /// </summary>
        private bool m_isExpanded = true;
        private ITreeGridItem m_parent;

        /// <summary>
        /// Id is the object's id as text, or an empty string when obj is null, as for the root
        /// rows.
        /// </summary>
        public CustomTreeGridItem(RhinoObject? obj, string caption, System.Type nodeType)
        {
            this.Id = obj?.Id.ToString() ?? "";
            this.Caption = caption;
            this.Obj = obj;
            m_nodeType = nodeType;
        }

        public CustomTreeGridItem this[int index]
        {
            get
            {
                // Out-of-range reads return null rather than throwing.
                if (index < m_items.Count && index > -1) return m_items[index];
                else
                    return null;
            }
            set
            {
                // Out-of-range writes are ignored.
                if (index < m_items.Count && index > -1)
                    m_items[index] = value;
            }
        }

        public int Count { get { return m_items.Count; } }

        public bool IsSelected
        {
            get { return m_isSelected; }
            set
            {
                m_isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool Expanded
        {
            get { return m_isExpanded; }
            set
            {
                m_isExpanded = value;
                OnPropertyChanged("Expanded");
            }
        }

        public bool Expandable
        {
            // Only items that have children can be expanded.
            get { return m_items.Count > 0; }
        }

        public ITreeGridItem Parent
        {
            get { return m_parent; }
            set { m_parent = value; }
        }

        public void AddItem(RhinoObject obj, string caption, System.Type nodeType)
        {
            CustomTreeGridItem item = new CustomTreeGridItem(obj, caption, nodeType);
            // Each new child records this item as its parent.
            item.Parent = this;
            m_items.Add(item);
        }

        public void RemoveItemRecursively(string id)
        {
            // Runs backwards so RemoveAt does not shift items still to be visited; a match is
            // dropped with its whole subtree, other items are searched in turn, and this item's
            // own id is never tested.
            for (int x = m_items.Count - 1; x >= 0; x--)
            {
                if (m_items[x].Id == id)
                {
                    m_items.RemoveAt(x);
                }
                else
                {
                    m_items[x].RemoveItemRecursively(id);
                }
            }
        }

        public List<CustomTreeGridItem> ToListCopy()
        {
            // Shallow copy holding the same child items in a new list, so callers can iterate
            // while items are removed from m_items.
            return new List<CustomTreeGridItem>(m_items);
        }
    }
}
