/*
 * Builds a modal options dialog for a parts report, with two checkbox grids (visible non-shell
 * pattern parts, and info fields from a caller-supplied key-to-label dictionary), a paging
 * drop-down and a column-count stepper. The constructor creates the controls, sets their texts,
 * fills the grids and only then attaches handlers. The handlers keep the public fields
 * CheckedPartNames, CheckedInfoKeys, ColNumber and PagingOption in step with the controls, and the
 * caller reads those fields once the dialog closes with Ok. OK refuses to close while no part is
 * checked.
 */
using IxdeTo.Parts;
using Rhino;
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;

namespace FenreRio.UX {
    public class RTFReportOptEtoDialog : PatternNodeEtoDialog {
        /// <summary>
        /// Starts at 3 to match the stepper value set in FillForm, which is assigned before the
        /// ValueChanged handler is attached.
        /// </summary>
        public int ColNumber = 3;
        public List<string> CheckedPartNames = new List<string>();
        public List<string> CheckedInfoKeys = new List<string>();

        private bool               m_inhibitEvents;
        /// <summary>
        /// Keys are report field keys and values are display labels; info grid items store their
        /// position in Keys, so OnInfoChecked relies on Keys enumerating in the same order as in
        /// FillForm.
        /// </summary>
        private Dictionary<string, string> m_infoDict;
        private PartManager        m_partManager;

        const int m_actualHeight = 472;
        const int m_actualWidth = 422;

        /// <summary>
        /// The values match the drop-down items by position: index 0 is OnePage and index 1 is
        /// OnePerMaterial, in the order FillForm adds them.
        /// </summary>
        public enum PagingOptions { OnePage, OnePerMaterial };
        public PagingOptions PagingOption;

        const int m_winWidth = 182;
        const int m_winHeight = 292;
        const int m_comboWidth = 150;

        private DropDown m_pagingComboBox;
        private CustomEtoNumericStepper m_colNumberUpDown;
        private Label m_colNumberLbl;
        private GroupBox m_layout;
        private CheckBox m_checkAllParts;
        private ZalmedexCheckBoxGrid<ICheckable> m_partsCheckList;
        private GroupBox m_partsBox;
        private CheckBox m_checkAllInfo;
        private ZalmedexCheckBoxGrid<ICheckable> m_infoCheckList;
        private GroupBox m_infoBox;
        private Button m_cancelBtn;
        private Button m_okBtn;


        /// <summary>
        /// ToString returns Label, so a control that shows items through ToString displays the
        /// label while Key stays available for lookup.
        /// </summary>
        public class KeyListItem {
            public string Key;
            public string Label;
            public KeyListItem(string key, string label) { Key = key; Label = label; }
            public override string ToString() => Label;
        }

        public RTFReportOptEtoDialog(Rhino.RhinoDoc doc, Dictionary<string, string> infoDict, bool isXls = false) {
            m_infoDict = infoDict;
            m_partManager = PartManager.AcquireFromDoc(doc);

            // InitializeComponent must run first because the later steps use its controls;
            // MapEvents comes after FillForm, so the values set while filling raise none of these
            // handlers.
            InitializeComponent();
            LocalizeForm();
            FillForm();
            MapEvents();

            m_checkAllParts.Checked = true;
            m_checkAllInfo.Checked  = true;

            // Turns off the paging and column controls, so ColNumber and PagingOption keep their
            // defaults of 3 and OnePage.
            if (isXls) m_layout.Enabled = false;
        }

        public override void SetDefaultButton() => DefaultButton = m_okBtn;

        protected override void SafeOnShown() {
            UpdateBindings();
            BringToFront();
        }

        protected override void FillForm() {
            var partList = m_partManager.GetPatternParts(PartManager.VisibleState.Visible);
            // The index passed to each item is its position in partList, so skipping shells leaves
            // gaps: parts [A, shell, B] give indices 0 and 2.
            for (int i = 0; i < partList.Count; i++) {
                var part = partList[i];

                // exclude group parts
                if (part.PartSemantic == PatternPart.Semantic.Shell) continue;

                // Every listed part starts out in CheckedPartNames, matching the all-checked
                // starting state.
                CheckedPartNames.Add(part.Name);
                m_partsCheckList.AddItem(new ZalmedexCheckBoxGridItem(m_partsCheckList, i, part.Name));
            }
            m_partsCheckList.UpdateCheckedAll();

            var infoKeys = new List<string>(m_infoDict.Keys);
            for (int i = 0; i < infoKeys.Count; i++) {
                string label = m_infoDict[infoKeys[i]];
                CheckedInfoKeys.Add(infoKeys[i]);
                var item = new ZalmedexCheckBoxGridItem(m_infoCheckList, i, label);
                // disable and uncheck group field when there are no groups
                if (infoKeys[i] == "group" && !m_partManager.HasAnyPartGroupLike()) {
                    item.Enabled = false;
                    item.Checked = false;
                }
                m_infoCheckList.AddItem(item);
            }
            m_infoCheckList.UpdateCheckedAll();

            UpdateBindings();

            m_colNumberUpDown.Value = 3;

            m_pagingComboBox.Items.Add(I18n.Tr("Single page"));
            m_pagingComboBox.Items.Add(I18n.Tr("One page per material"));
            // No selection handler is attached yet, so PagingOption keeps its default, OnePage,
            // which matches index 0.
            m_pagingComboBox.SelectedIndex = 0;
        }

        private void LocalizeForm() {
            this.Title = I18n.Tr("Parts report options");
            m_partsBox.Text  = I18n.Tr("Parts to export");
            m_checkAllParts.Text = I18n.Tr("Select all");
            m_infoBox.Text   = I18n.Tr("Info to export");
            m_checkAllInfo.Text = I18n.Tr("Select all");
            m_colNumberLbl.Text = I18n.Tr("Number of columns");
            m_cancelBtn.Text = I18n.Tr("Cancel");
            m_okBtn.Text = I18n.Tr("OK");
        }

        protected override void MapEvents() {
            m_colNumberUpDown.ValueChanged += OnColNumberChanged;
            m_pagingComboBox.SelectedIndexChanged += OnPagingComboBoxChanged;
            m_partsCheckList.ItemChecked += OnPartsChecked;
            m_infoCheckList.ItemChecked  += OnInfoChecked;
            m_cancelBtn.Click += OnCancelClick;
            m_okBtn.Click += OnOkClick;
        }

        private void OnPartsChecked(object sender, EventArgs e) {
            if (m_inhibitEvents) return;
            // Rebuilds the list from the grid's checked items, using each item's displayed text as
            // the part name.
            CheckedPartNames.Clear();
            foreach (ICheckable item in m_partsCheckList.CheckedItems) {
                if (item is ZalmedexCheckBoxGridItem cb) {
                    var name = cb.Text;
                    if (name != null) CheckedPartNames.Add(name);
                }
            }
        }

        private void OnInfoChecked(object sender, EventArgs e) {
            if (m_inhibitEvents) return;
            CheckedInfoKeys.Clear();
            var keys = new List<string>(m_infoDict.Keys);
            foreach (ICheckable item in m_infoCheckList.CheckedItems) {
                // cb.Index is the key position recorded in FillForm: with keys [name, group, area]
                // and the last two checked, indices 1 and 2 add "group" and "area".
                if (item is ZalmedexCheckBoxGridItem cb) CheckedInfoKeys.Add(keys[cb.Index]);
            }
        }

        private void OnColNumberChanged(object sender, EventArgs e) => ColNumber = (int)m_colNumberUpDown.Value;

        private void OnPagingComboBoxChanged(object sender, EventArgs e) {
            // Any other index, such as -1 for no selection, leaves PagingOption unchanged.
            switch(m_pagingComboBox.SelectedIndex) {
                case 0: PagingOption = PagingOptions.OnePage; break;
                case 1: PagingOption = PagingOptions.OnePerMaterial; break;
            }
        }

        private void OnOkClick(object sender, EventArgs e) {
            // Checks the grid's checked items directly rather than CheckedPartNames.
            var checkedParts = new List<object>(m_partsCheckList.CheckedItems);
            if (checkedParts.Count == 0) {
                MessageBox.Show(this, I18n.Tr("No parts selected"),
                    I18n.Tr("Select at least one part to include in the report") + ".", MessageBoxType.Information);
                return;
            }
            this.DialogResult = DialogResult.Ok;
            this.Close();
        }

        private void OnCancelClick(object sender, EventArgs e) {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Stacks three rows: the layout group, then the parts and info groups side by side, then
        /// the buttons, which the leading null cell pushes to the right.
        /// </summary>
        private void InitializeComponent() {
            this.MinimumSize = new Size(400, 300);
            this.Padding = EtoUtils.DialogPadding;
            m_pagingComboBox = EtoUtils.CreateDropDown(120, 21);
            m_pagingComboBox.Width = m_comboWidth;
            m_colNumberUpDown = EtoUtils.CreateNumericUpDown(0, 1);
            m_colNumberLbl = EtoUtils.CreateLabel(null, 21);

            m_layout = EtoUtils.CreateGroupBox(
                new TableLayout {
                    Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows = { new TableRow(new TableCell[]
                    {
                        m_pagingComboBox, null, m_colNumberLbl, m_colNumberUpDown
                    }) }
                }, 
                "Report layout");

            TableLayout tableLayout_0 = new TableLayout {
                Padding = EtoUtils.LayoutPadding,
                Rows =
                {
                    new TableRow(new TableCell[]
                    {
                        m_layout
                    })
                }
            };

            // Section 1 - Left
            m_checkAllParts = EtoUtils.CreateCheckBox(21);
            m_partsCheckList = new ZalmedexCheckBoxGrid<ICheckable>("Text", m_checkAllParts) {
                Height = 200,
                Width = m_winWidth,
                ShowHeader = false
            };
            m_partsBox = EtoUtils.CreateGroupBox(
                new TableLayout {
                    Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows = {
                        new TableRow(new TableCell[]
                        {
                            new TableCell(m_checkAllParts, true)
                        }),
                        new TableRow(new TableCell[]
                        {
                            new TableCell(m_partsCheckList, true)
                        })
                    }
                });

            // Section 2 - Right
            m_checkAllInfo = EtoUtils.CreateCheckBox(21);
            m_infoCheckList = new ZalmedexCheckBoxGrid<ICheckable>("Text", m_checkAllInfo) {
                Width = m_winWidth,
                ShowHeader = false
            };
            m_infoBox = EtoUtils.CreateGroupBox(
                new TableLayout {
                    Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows = {
                        m_checkAllInfo,
                        m_infoCheckList
                    }
                });

            TableLayout tableLayout_1 = new TableLayout {
                Rows =
                {
                    new TableRow(new TableCell[]
                    {
                        new TableCell(m_partsBox, true),
                        new TableCell(m_infoBox, true)
                    })
                }
            };

            // Section 3
            m_cancelBtn = EtoUtils.CreateButton(75, 22);
            m_okBtn = EtoUtils.CreateButton(75, 22);
            TableLayout tableLayout_2 = new TableLayout {
                Padding = EtoUtils.LayoutPadding,
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    new TableRow(new TableCell[]
                    {
                        null, m_cancelBtn, m_okBtn
                    })
                }
            };

            this.Content = new TableLayout { 
                Rows = {
                    tableLayout_0,
                    tableLayout_1,
                    tableLayout_2
                }
            };
        }
    }
}
