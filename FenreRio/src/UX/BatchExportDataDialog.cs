/*
 * Lets the user build a batch export plan for a Rhino document and then run it through one
 * IExporter. Picking a configuration in the drop-down, ticking parts and sizes and pressing
 * Confirm adds them to a three-level tree of configuration, part and size items held in
 * m_dataStore. Pressing Delete on a selected row removes that row and its children. Pressing OK
 * walks the tree, writes the dialog's option check boxes into each configuration, groups the parts
 * by size name and calls Export once per configuration into a folder derived from the given file
 * name. The constructor must build the controls before FillForm fills and enables them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using IxdeTo.Parts;
using IxdeTo.PostProcess;
using Rhino;
using Rhino.UI.Controls;
using Rhino.UI;

namespace FenreRio.UX
{
    /// <summary>
    /// Modal dialog whose result is Ok when every export succeeded, Abort when any export failed
    /// and Cancel when the user cancels.
    /// </summary>
    public class BatchExportDataDialog : PatternNodeEtoDialog
    {
        private bool m_lockRefresh;
        #region Private Members

        /// <summary>
        /// Root items are one layer per configuration, each holding part items whose children are
        /// size items; OnOkClicked reads this tree and OnTreeKeyUp edits it.
        /// </summary>
        private TreeGridItemCollection m_dataStore = new TreeGridItemCollection();

        /// <summary>
        /// Target path chosen by the caller; OnOkClicked derives the output folder, base name and
        /// extension from it.
        /// </summary>
        private string m_filename;
        private RhinoDoc m_doc;
        private IExporter m_exporter;
        /// <summary>
        /// Used as the dialog's minimum size, so the window can grow but never shrink below 600 by
        /// 500.
        /// </summary>
        private readonly Size DefaultSize = new Size(600, 500);

        private GroupBox m_containerBox;
        private GroupBox m_optionGroupBox;
        private GroupBox m_exportInfoGroupBox;

        private CheckBox m_sizeSelectAllCheck;
        /// <summary>
        /// The grid is tied to m_partSelectAllCheck at construction; FillForm adds one row per
        /// pattern part.
        /// </summary>
        private ZalmedexCheckBoxGrid<ICheckable> m_partListCheck;
        private CheckBox m_partSelectAllCheck;
        private CheckBox m_layoutPartsCheck;
        private CheckBox m_layoutSizesCheck;
        private ZalmedexCheckBoxGrid<ICheckable> m_sizeListCheck;
        private DropDown m_configCombo;
        private CheckBox m_expPrintboxCheck;
        private CheckBox m_expSizeCodeCheck;
        private TreeGridView m_treeView;

        private Button m_customBtn;
        private Button m_confirmBtn;
        private Button m_okBtn;
        private Button m_cancelBtn;

        /// <summary>
        /// Name given to the single layer created when no configurations exist; OnOkClicked exports
        /// that layer with a fresh NullConfig instead of a stored config.
        /// </summary>
        private const string NoConfigName = "STD_CONFIG";
        #endregion

        public BatchExportDataDialog(RhinoDoc doc, IExporter exporter, string filename)
        {
            // Controls must exist before FillForm and LocalizeForm touch them, so this call comes
            // first.
            InitializeComponent();

            // FillForm reads the document and exporter, so these fields are assigned before it
            // runs.
            m_filename = filename;
            m_doc = doc;
            m_exporter = exporter;

            FillForm();
            MapEvents();
            LocalizeForm();
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        protected override void FillForm()
        {
            // Register button callbacks
            m_okBtn.Click += OnOkClicked;
            m_cancelBtn.Click += OnCancelClicked;

            m_customBtn.Click += OnCustomClicked;
            m_confirmBtn.Click += OnConfirmClicked;

            // Register tree callbacks
            m_treeView.KeyUp += OnTreeKeyUp;

            // Add table column
            GridColumnCollection columns = m_treeView.Columns;
            GridColumn col1 = new GridColumn
            {
                DataCell = new TextBoxCell { Binding = Binding.Property<CustomTreeGridItem, string>(i => i.Name) },
            };
            columns.Add(col1);

            m_expSizeCodeCheck.Checked = true;
            // Only these four exporter identifiers get the print box option; for any other the box
            // is unchecked and disabled, which also stops OnOkClicked from writing ExportPrintBox.
            if (m_exporter.Identifier == "XGEOM.xgeom" ||
                m_exporter.Identifier == "PATTERNCUT.pcut" ||
                m_exporter.Identifier == "DXF.dxf" ||
                m_exporter.Identifier == "PDF.pdf")
            {
                m_expPrintboxCheck.Checked = true;
            }
            else
            {
                m_expPrintboxCheck.Checked = false;
                m_expPrintboxCheck.Enabled = false;
            }

            // If default exports cannot have custom configs, disable
            m_customBtn.Enabled = m_exporter.AllowsCustomConfigs;

            // Else, add export configs
            List<ExportConfig> configs = m_exporter.GetConfigurations();
            // Combo entries are added in the list's order because OnConfirmClicked maps the
            // selected index back into a new GetConfigurations() list. With no configurations the
            // combo and custom button are disabled, and Confirm then falls back to a single
            // default layer.
            if (configs.Count > 0)
            {
                foreach (ExportConfig cnf in configs)
                {
                    m_configCombo.Items.Add(cnf.Name);
                }
                m_configCombo.SelectedIndex = 0;
            }
            else
            {
                m_configCombo.Enabled = false;
                m_customBtn.Enabled = false;
            }

            // Fill sizes if any
            GradeProcessor gp = GradeProcessor.FromDoc(m_doc);
            // Without a grade table both size controls are disabled, so no size can be checked and
            // Confirm adds parts without size children.
            if (gp.Table != null)
            {
                for (int s = 0; s < gp.Table.Sizes.Count; s++)
                {
                    SizeItem size = gp.Table.Sizes[s];
                    // The item index is the size's position in the grade table; every size starts
                    // unchecked.
                    m_sizeListCheck.AddItem(new ZalmedexCheckBoxGridItem(
                                m_sizeListCheck,
                                s,
                                size.Name,
                                false));
                }
                m_sizeListCheck.UpdateCheckedAll();
                m_sizeListCheck.UpdateBindings();
            }
            else
            {
                m_sizeListCheck.Enabled = false;
                m_sizeSelectAllCheck.Enabled = false;
            }

            // Fill parts
            uint id = Utility.GetIdFromDoc(m_doc);
            if (PartManager.ExistsForDoc(id))
            {
                PartManager pm = PartManager.AcquireFromDocId(id);
                bool allVisible = true;
                int p = 0;
                // p counts every part the manager yields, pattern part or not, so a grid item's
                // index is the part's position in that enumeration rather than in the grid.
                // Pattern parts start checked when they are visible.
                foreach (PartLike part in pm)
                {
                    if (part is PatternPart)
                    {
                        m_partListCheck.AddItem(new ZalmedexCheckBoxGridItem(
                                    m_partListCheck,
                                    p,
                                    part.Name,
                                    part.IsVisible));
                        if (!part.IsVisible)
                            allVisible = false;
                    }
                    p++;
                }
                m_partListCheck.UpdateCheckedAll();
                m_partListCheck.UpdateBindings();
                // Update all button
                m_lockRefresh = true;
                // Select All ends up checked only when every pattern part is visible.
                m_partSelectAllCheck.Checked = allVisible;
                m_lockRefresh = false;
            }
            else
            {
                // Set button all and tree list as disabled
                m_partListCheck.Enabled = false;
                m_partSelectAllCheck.Enabled = false;
            }

            // Check Layout parts and layout sizes if supported
            m_layoutPartsCheck.Checked = false;
            m_layoutSizesCheck.Checked = false;
            // Both layout options start unchecked and can only be turned on for the DXF exporter.
            m_layoutPartsCheck.Enabled = m_exporter.Identifier == "DXF.dxf";
            m_layoutSizesCheck.Enabled = m_exporter.Identifier == "DXF.dxf";
        }

        /// <summary>
        /// Closes with Cancel and exports nothing.
        /// </summary>
        private void OnCancelClicked(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void OnOkClicked(object sender, EventArgs e)
        {
            // Example: for the file name out/model.DXF, ext is .dxf, the folder out/model is
            // created, and folder then becomes the base path out/model/model, to which each export
            // appends its suffix and extension.
            string ext = Path.GetExtension(m_filename).ToLower();
            string folder = Path.Combine(Path.GetDirectoryName(m_filename), Path.GetFileNameWithoutExtension(m_filename));
            try
            {
                Directory.CreateDirectory(folder);
                folder = Path.Combine(folder, Path.GetFileNameWithoutExtension(m_filename));
            }
            catch (Exception)
            {
                // On failure nothing is exported and the dialog stays open.
                Logger.Error("Couldn't create directory for batch export");
                return;
            }

            // Acquire part manager
            PartManager partman = PartManager.AcquireFromDoc(m_doc);

            // Get exports, except for null configuration
            bool success = true;
            // Each root item is one export run; a failed run is logged and marks the result, but
            // the loop carries on with the remaining configurations.
            for (int c = 0; c < m_dataStore.Count; c++)
            {
                CustomTreeGridItem layerItem = m_dataStore[c] as CustomTreeGridItem;
                ExportConfig config = new ExportConfManager.NullConfig();
                // The default layer has no stored config, so it exports with a new NullConfig.
                if (layerItem.Name != NoConfigName)
                {
                    config = layerItem.Config;
                }

                // Write export options explicitly from dialog
                config.LayoutParts = m_layoutPartsCheck.Checked.GetValueOrDefault();
                config.LayoutSizes = m_layoutSizesCheck.Checked.GetValueOrDefault();
                config.ExportSizeCode = m_expSizeCodeCheck.Checked.GetValueOrDefault();
                // When the print box check is disabled, the config keeps its own ExportPrintBox
                // value.
                if (m_expPrintboxCheck.Enabled)
                {
                    config.ExportPrintBox = m_expPrintboxCheck.Checked.GetValueOrDefault();
                }

                string filename = folder;

                // Ensure valid name
                string safeName = config.Name;
                // Each path-unsafe character becomes an underscore; for example, a config named
                // Cut A.1/B becomes Cut A_1_B and gives the file out/model/model_Cut A_1_B.dxf.
                foreach (char invalidFilenameChar in new char[] { '/', '\\', '.', '"', '*', ':', '<', '>', '?', '|' })
                {
                    safeName = safeName.Replace(invalidFilenameChar, '_');
                }
                // Construct filename for each export
                if (safeName != "Null")
                {
                    filename += "_" + safeName + ext;
                }
                else
                {
                    filename += ext;
                }

                // Cache items as lists of parts
                Dictionary<string, List<PatternPart>> cachedParts = new Dictionary<string, List<PatternPart>>();
                for (int i = 0; i < layerItem.Count; i++)
                {
                    CustomTreeGridItem sizeItem = layerItem[i];
                    // Part items are resolved by their display name; names that are missing from
                    // the manager or are not pattern parts are skipped.
                    PatternPart part = partman.Get(sizeItem.Name) as PatternPart;
                    if (part != null)
                    {
                        if (sizeItem.Count == 0)
                        {
                            if (cachedParts.ContainsKey(""))
                            {
                                cachedParts[""].Add(part);
                            }
                            else
                            {
                                cachedParts.Add("", new List<PatternPart>() { part, });
                            }
                        }
                        else
                        {
                            // Example: part Front with sizes S and M and part Back with no sizes
                            // give S mapped to Front, M mapped to Front, and the empty key mapped
                            // to Back.
                            for (int j = 0; j < sizeItem.Count; j++)
                            {
                                var sKey = sizeItem[j].Name;
                                if (cachedParts.ContainsKey(sKey))
                                {
                                    cachedParts[sKey].Add(part);
                                }
                                else
                                {
                                    cachedParts.Add(sKey, new List<PatternPart>() { part, });
                                }
                            }
                        }
                    }
                }

                // Export receives the built file name, the adjusted config and the size-keyed part
                // lists; a false return counts as a failure.
                if (!m_exporter.Export(filename, m_doc, config, cachedParts))
                {
                    Logger.Error("Export for " + config.Name + " failed");
                    success = false;
                }
            }

            // Abort signals that at least one export failed, even though others may already have
            // written their files.
            DialogResult = success ? DialogResult.Ok : DialogResult.Abort;
            Close();
        }

        /// <summary>
        /// Sets every visible caption through I18n.Tr; it runs after InitializeComponent, so it
        /// replaces the texts set there.
        /// </summary>
        protected void LocalizeForm()
        {
            Title = I18n.Tr("Export model");
            m_containerBox.Text = I18n.Tr("Export parts and sizes");
            m_partSelectAllCheck.Text = I18n.Tr("Select All");
            m_sizeSelectAllCheck.Text = I18n.Tr("Select All");
            m_optionGroupBox.Text = I18n.Tr("Options");

            m_expSizeCodeCheck.Text = I18n.Tr("Export size code");
            m_expPrintboxCheck.Text = I18n.Tr("Export printbox");
            m_layoutPartsCheck.Text = I18n.Tr("Layout parts");
            m_layoutSizesCheck.Text = I18n.Tr("Layout sizes");
            m_confirmBtn.Text = I18n.Tr("Confirm");

            m_exportInfoGroupBox.Text = I18n.Tr("Export");
            m_customBtn.ToolTip = I18n.Tr("Set custom configuration");
            m_okBtn.Text = I18n.Tr("OK");
            m_cancelBtn.Text = I18n.Tr("Cancel");
        }

        /// <summary>
        /// Adds the checked parts and sizes under the layer for the selected configuration,
        /// creating the layer if none has that name, so repeated confirms merge into existing
        /// layers instead of duplicating them.
        /// </summary>
        private void OnConfirmClicked(object sender, EventArgs evt)
        {
            // Acquire part manager
            PartManager partman = PartManager.AcquireFromDoc(m_doc);

            // Get config to use and find existing item with same name
            // If not, create new item
            CustomTreeGridItem layerItem = null;
            if (m_configCombo.Enabled)
            {
                int selIdx = m_configCombo.SelectedIndex;
                // Get config from ComboBox selection
                List<ExportConfig> configList = m_exporter.GetConfigurations();
                // An index outside the fresh list, such as -1 when nothing is selected, falls back
                // to a NullConfig.
                ExportConfig selConfig = (selIdx > -1 && selIdx < configList.Count)
                    ? configList[selIdx]
                    : new ExportConfManager.NullConfig();
                string configName = selConfig.Name;

                // Find same item
                foreach (CustomTreeGridItem item in m_dataStore)
                {
                    if (item.Name == configName)
                    {
                        layerItem = item;
                        break;
                    }
                }

                // If not found, create new
                if (layerItem == null)
                {
                    layerItem = new CustomTreeGridItem(configName);
                    layerItem.Name = configName;
                    layerItem.Config = selConfig;
                    m_dataStore.Add(layerItem);
                }
            }
            else
            {
                // With configurations disabled there is only ever one root: the first confirm
                // creates it and later ones reuse it.
                if (m_dataStore.Count == 0)
                {
                    layerItem = new CustomTreeGridItem(I18n.Tr("Default"));
                    // The constructor gives Name and Key the translated label; Name is then
                    // replaced so OnOkClicked can recognise this layer, while Key keeps the label.
                    layerItem.Name = NoConfigName;
                    // Add to datastore
                    m_dataStore.Add(layerItem);
                }
                else
                {
                    layerItem = m_dataStore[0] as CustomTreeGridItem;
                }
            }
            // Add expanded state
            layerItem.Expanded = true;

            // Update size items
            foreach (ICheckable checkedItem in m_partListCheck.CheckedItems)
            {
                ZalmedexCheckBoxGridItem viewItem = checkedItem as ZalmedexCheckBoxGridItem;
                if (viewItem != null)
                {
                    string partName = viewItem.Text;
                    CustomTreeGridItem partItem = layerItem.Find(partName);
                    CustomTreeGridItem exportItem = new CustomTreeGridItem(partName);

                    // An existing part item is reused, so its size children are extended rather
                    // than duplicated.
                    if (partItem == null)
                    {
                        exportItem = layerItem.AddItem(partName);
                    }
                    else
                    {
                        exportItem = partItem;
                    }

                    // Add collapsed state
                    exportItem.Expanded = false;

                    // Get grade sizes and add them to the part item
                    if (GradeProcessor.ExistsForDoc(m_doc))
                    {
                        GradeProcessor gp = GradeProcessor.FromDoc(m_doc);
                        foreach (ICheckable checkedSizeCheck in m_sizeListCheck.CheckedItems)
                        {
                            ZalmedexCheckBoxGridItem viewSizeItem = checkedSizeCheck as ZalmedexCheckBoxGridItem;
                            if (viewSizeItem != null)
                            {
                                var sizeName = viewSizeItem.Text;
                                SizeItem sizeItem = gp.Table.Sizes.Find(x => x.Name == sizeName);
                                if (exportItem.Find(sizeItem.Name) == null)
                                {
                                    exportItem.AddItem(sizeItem.Name);
                                }
                            }
                        }
                    }
                }
            }

            // Reset tree items
            layerItem.Expanded = true;
            // Both Select All boxes are cleared after each confirm, and the data store is assigned
            // again so the view shows the changed tree.
            m_partSelectAllCheck.Checked = false;
            m_sizeSelectAllCheck.Checked = false;
            m_treeView.DataStore = m_dataStore;
            m_treeView.ScrollToRow(0);
        }

        private void OnTreeKeyUp(object sender, KeyEventArgs e)
        {
            int selRow = m_treeView.SelectedRow;
            // Delete removes the selected row together with all its children; -1 means no row is
            // selected.
            if (e.Key == Keys.Delete && selRow != -1)
            {
                CustomTreeGridItem selItem = m_treeView.SelectedItem as CustomTreeGridItem;
                // Remove item
                RemoveTreeItem(selItem);
                // Reassigning the data store refreshes the view after the tree was edited in
                // place.
                m_treeView.DataStore = m_dataStore;
                // Set selection to row above if it existed
                if (selRow < CountTreeRows())
                {
                    // The same row index now holds the row that followed the removed one; if fewer
                    // visible rows remain than that index, nothing is selected.
                    m_treeView.ScrollToRow(selRow);
                    m_treeView.SelectedRow = selRow;
                }
            }
        }

        /// <summary>
        /// Checks each root and then its descendants breadth first, comparing Keys, and removes the
        /// first match from its parent's list, which drops its whole subtree; returns false when no
        /// item has that key.
        /// </summary>
        private bool RemoveTreeItem(CustomTreeGridItem itemToRemove)
        {
            // Iterate all items recursively to find section
            for (int i = 0; i < m_dataStore.Count; i++)
            {
                CustomTreeGridItem layerItem = m_dataStore[i] as CustomTreeGridItem;
                // Add children to queue
                Queue<CustomTreeGridItem> objQueue = new Queue<CustomTreeGridItem>();
                // Check if it's the same
                if (layerItem.Key == itemToRemove.Key)
                {
                    // A matching root removes the whole configuration layer with its parts and
                    // sizes.
                    m_dataStore.RemoveAt(i);
                    return true;
                }
                objQueue.Enqueue(layerItem);

                // While we have sections to check
                while (objQueue.Count > 0)
                {
                    CustomTreeGridItem currItem = objQueue.Dequeue();
                    // Add children to queue
                    for (int j = 0; j < currItem.Count; j++)
                    {
                        CustomTreeGridItem child = currItem[j];
                        if (child.Key == itemToRemove.Key)
                        {
                            // Match found, remove from tree and save changes
                            currItem.RemoveAt(j);
                            return true;
                        }
                        objQueue.Enqueue(child);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Counts the rows the tree view shows: every root plus the children of expanded items,
        /// recursively. Example: one expanded layer with two collapsed parts of three sizes each
        /// gives 3.
        /// </summary>
        public int CountTreeRows()
        {
            // Iterate all items recursively to find section
            Queue<CustomTreeGridItem> objQueue = new Queue<CustomTreeGridItem>();
            int count = 0;
            for (int i = 0; i < m_dataStore.Count; i++)
            {
                CustomTreeGridItem root = m_dataStore[i] as CustomTreeGridItem;
                objQueue.Enqueue(root);
                // While we have sections to check
                while (objQueue.Count > 0)
                {
                    CustomTreeGridItem currItem = objQueue.Dequeue();
                    // Add children to queue
                    if (currItem.Expanded)
                    {
                        for (int j = 0; j < currItem.Count; j++)
                        {
                            CustomTreeGridItem child = currItem[j];
                            objQueue.Enqueue(child);
                        }
                    }
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Tree node used for layers, parts and sizes. Name is what the column shows and what
        /// lookups compare, Key identifies the node for removal, and Config is set only on
        /// configuration layers.
        /// </summary>
        private class CustomTreeGridItem : ITreeGridItem, ITreeGridStore<CustomTreeGridItem>
        {
            private string m_name;
            private string m_key = string.Empty;
            private ExportConfig m_config;
            private CustomTreeGridItem m_parent;
            /// <summary>
            /// New nodes start expanded; OnConfirmClicked collapses part nodes after creating them.
            /// </summary>
            private bool m_isExpanded = true;

            public string Name
            {
                get { return m_name; }
                set { m_name = value; }
            }

            public string Key
            {
                get { return m_key; }
                set { m_key = value; }
            }

            public ExportConfig Config
            {
                get { return m_config; }
                set { m_config = value; }
            }

            protected List<CustomTreeGridItem> m_items = new List<CustomTreeGridItem>();

            public CustomTreeGridItem(string name)
            {
                m_name = name;
                m_key = name;
            }

            public CustomTreeGridItem AddItem(string name)
            {
                CustomTreeGridItem item = new CustomTreeGridItem(name);

                // Keys chain the parent key, so size S under part Front under layer Cut gets
                // Cut-k-Front-k-S. This key differs from the same size under another part.
                item.Key = m_key + "-k-" + name;
                item.Parent = this;
                m_items.Add(item);
                return item;
            }

            /// <summary>
            /// Looks only at direct children and returns the first one with that name, or null.
            /// </summary>
            public CustomTreeGridItem Find(string name)
            {
                foreach (CustomTreeGridItem item in m_items)
                {
                    if (item.Name == name)
                    {
                        return item;
                    }
                }
                return null;
            }

            public void RemoveAt(int index)
            {
                m_items.RemoveAt(index);
            }

            public bool Expanded
            {
                get { return m_isExpanded; }
                set { m_isExpanded = value; }
            }

            public ITreeGridItem Parent
            {
                get
                {
                    return m_parent;
                }
                set
                {
                    // A parent that is not a CustomTreeGridItem is stored as null.
                    m_parent = value as CustomTreeGridItem;
                }
            }

            public bool Expandable
            {
                get
                {
                    // A node is expandable only while it has children.
                    return m_items.Count > 0;
                }
            }

            public int Count
            {
                get
                {
                    return m_items.Count;
                }
            }

            public CustomTreeGridItem this[int index]
            {
                get
                {
                    // Out-of-range reads return null and out-of-range writes are ignored, instead
                    // of throwing.
                    return index < m_items.Count && index > -1 ? m_items[index] : null;
                }
                set
                {
                    if (index < m_items.Count && index > -1)
                    {
                        m_items[index] = value;
                    }
                }
            }
        }

        /// <summary>
        /// Padding constants used by the layouts built in InitializeComponent.
        /// </summary>
        private const int Padd = 25;
        private const int SmallPadding = 8;
        private const int OkRowPadding = 9;

        /// <summary>
        /// Opens the custom configuration dialog that matches the exporter, passing the selected
        /// combo key. Any other identifier opens nothing and leaves newConfigName null, so the
        /// combo stays unchanged.
        /// </summary>
        private void OnCustomClicked(object sender, EventArgs evt)
        {
            // Key mappings are turned off while the modal child dialog runs and are turned back on
            // at the end of this method.
            DisableKeyMappings();
            string exportName = m_configCombo.SelectedKey;
            string newConfigName = null;
            if (m_exporter.Identifier == "DXF.dxf")
            {
                using (CustomDxfConfigDialog dlg = new CustomDxfConfigDialog(exportName))
                {
                    EtoUtils.ShowModalEto(dlg);
                    if (dlg.DialogResult == DialogResult.Ok)
                    {
                        newConfigName = dlg.ChosenName;
                    }
                }
            }
            else if (m_exporter.Identifier == "ATOM.die")
            {
                using (CustomDieConfigDialog dlg = new CustomDieConfigDialog(exportName))
                {
                    EtoUtils.ShowModalEto(dlg);
                    if (dlg.DialogResult == DialogResult.Ok)
                    {
                        newConfigName = dlg.ChosenName;
                    }
                }
            }
            else if (m_exporter.Identifier == "PDF.pdf")
            {
                using (CustomPdfConfigDialog dlg = new CustomPdfConfigDialog(exportName))
                {
                    EtoUtils.ShowModalEto(dlg);
                    if (dlg.DialogResult == DialogResult.Ok)
                    {
                        newConfigName = dlg.ChosenName;
                    }
                }
            }
            bool contains = false;
            foreach (var item in m_configCombo.Items)
            {
                if (item.Text == newConfigName)
                {
                    contains = true;
                    break;
                }
            }
            // A chosen name already in the combo is not added twice; a new one is appended and
            // selected.
            if (!contains && newConfigName != null)
            {
                m_configCombo.Items.Add(newConfigName);
                m_configCombo.SelectedValue = newConfigName;
            }
            EnableKeyMappings();
        }

        protected override void MapEvents()
        {
            // Enter and the alternate mouse button both trigger OK, as a click on the button
            // would.
            MapKey(Keys.Enter, () => { m_okBtn.PerformClick(); });
            MapMouseButton(MouseButtons.Alternate, () => { m_okBtn.PerformClick(); });
        }

        /// <summary>
        /// Builds the controls and layout: options on top, the configuration, part and size pickers
        /// on the left, and the export tree with Cancel and OK on the right. No handlers are
        /// attached here; FillForm attaches them.
        /// </summary>
        private void InitializeComponent()
        {
            MinimumSize = DefaultSize;
            Resizable = true;
            Padding = EtoUtils.DialogPadding;

            m_expSizeCodeCheck = new CheckBox { Text = I18n.Tr("Export size code") };
            m_expPrintboxCheck = new CheckBox { Text = I18n.Tr("Export printbox") };
            m_layoutPartsCheck = new CheckBox { Text = I18n.Tr("Layout parts") };
            m_layoutSizesCheck = new CheckBox { Text = I18n.Tr("Layout sizes") };

            m_optionGroupBox = EtoUtils.CreateGroupBox();
            m_optionGroupBox.Content = new TableLayout
            {
                Padding = new Padding(Padd, 0, Padd, 0),
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow(
                            new TableCell(m_expSizeCodeCheck, true),
                            m_expPrintboxCheck
                            ),
                    new TableRow(
                            new TableCell(m_layoutPartsCheck, true),
                            m_layoutSizesCheck
                            ),
                },
            };

            // Create check grid first for select all check
            m_partSelectAllCheck = new CheckBox();
            m_sizeSelectAllCheck = new CheckBox();
            m_partListCheck = new ZalmedexCheckBoxGrid<ICheckable>("Text", m_partSelectAllCheck)
            {
                Border = BorderType.Line,
                BackgroundColor = Colors.Transparent,
                ShowHeader = false,
            };

            m_sizeListCheck = new ZalmedexCheckBoxGrid<ICheckable>("Text", m_sizeSelectAllCheck)
            {
                Border = BorderType.Line,
                BackgroundColor = Colors.Transparent,
                ShowHeader = false,
            };

            // Create combobox for conf
            m_configCombo = new DropDown();

            // Make export config button
            m_customBtn = EtoUtils.CreateSquareButton(32);
            m_customBtn.Image = Icons.ic_config_24.ToEto();

            // Create confirm button
            m_confirmBtn = new Button();

            TableLayout exportConfRow = TableLayout.Horizontal(
                m_customBtn,
                null
            );
            TableLayout addConfRow = TableLayout.Horizontal(
                null,
                (m_confirmBtn).NonStretchableInRow()
            );
            exportConfRow.Padding = new Padding(0, SmallPadding, 0, 0);
            addConfRow.Padding = new Padding(0, SmallPadding, 0, 0);

            // Create GroupBox for Main controls
            m_containerBox = EtoUtils.CreateGroupBox();
            m_containerBox.Content = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow(
                            m_configCombo,
                            new Label { Text = I18n.Tr("Configurations") }
                        ),
                    new TableRow(
                            m_partSelectAllCheck,
                            m_sizeSelectAllCheck
                        ),
                    new TableRow(
                            new TableCell(m_partListCheck, true),
                            new TableCell(m_sizeListCheck, true)
                        ) { ScaleHeight = true },
                    new TableRow(
                            exportConfRow,
                            addConfRow
                        ),
                },
            };

            // Create treeview with column and rows, add OK and Cancel buttons
            m_treeView = new TreeGridView();
            m_exportInfoGroupBox = EtoUtils.CreateGroupBox(m_treeView);

            m_cancelBtn = new Button();
            m_okBtn = new Button();

            TableLayout buttonRow = TableLayout.Horizontal(
                EtoUtils.ControlSpacing,
                null,
                m_cancelBtn,
                m_okBtn
            );
            buttonRow.Padding = OkRowPadding;

            TableLayout rightContainer = new TableLayout()
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    // Fairly non-sensical to stretch a groupbox in its own row,
                    // but this is needed for the button to not stretch
                    new TableRow(m_exportInfoGroupBox) { ScaleHeight = true },
                    (TableRow)buttonRow,
                },
            };

            // The main content
            TableLayout mainLayout = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    (TableRow)m_optionGroupBox,
                    (TableRow)TableLayout.Horizontal(
                            EtoUtils.ControlSpacing,
                            m_containerBox,
                            new TableCell(rightContainer, true)
                            ),
                },
            };
            Content = mainLayout;
        }
    }
}
