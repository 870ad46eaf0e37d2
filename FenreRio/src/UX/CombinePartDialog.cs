/*
 * Modal dialog that collects options for combining a part: mirrored or rotated, external and
 * internal allowances, and, when the grade processor has a table, a checklist of sizes. The
 * constructor builds the controls from the passed-in values, fills the size grid and then wires
 * the handlers. On OK the control values are copied back into the fields that callers read through
 * the public properties after the dialog closes. Cancel closes without copying, so the properties
 * keep the constructor values.
 */
using System;
using System.Collections.Generic;

using Eto.Forms;
using Eto.Drawing;
using IxdeTo;
using IxdeTo.Grade;

namespace FenreRio.UX
{
    public class CombinePartDialog : PatternNodeEtoDialog
    {
        private bool m_inhibitEvents = false;
        private GradeProcessor m_processor;

        public bool Mirrored => m_mirrored;
        private bool m_mirrored;

        private double m_extAllowance;
        private double m_intAllowance;

        public double ExtAllowance => m_extAllowance;
        public double IntAllowance => m_intAllowance;

        public List<string> CheckedSizes => m_checkedSizes;
        private List<string> m_checkedSizes = new List<string>();

        private const int GboxPadding = 5;

        private CustomEtoNumericStepper m_extAllowanceUpDown;
        private CustomEtoNumericStepper m_internalAllowanceUpDown;
        private RadioButton m_rotatedBtn;
        private RadioButton m_mirrorBtn;
        ZalmedexCheckBoxSizeGrid<ICheckable> m_sizeList;
        private GroupBox m_sizeBox;
        private CheckBox m_selAllSizeCheck;
        private Button m_okBtn;
        private Button m_cancelBtn;

        /// <summary>
        /// InitializeComponent must run first because FillForm adds items to the grid it creates.
        /// Handlers are attached last, so the initial Checked assignments never reach
        /// OnRadioClicked.
        /// </summary>
        public CombinePartDialog(bool isMirrored, double extAllowance, double intAllowance, GradeProcessor processor)
        {
            this.m_mirrored = isMirrored;
            this.m_extAllowance = extAllowance;
            this.m_intAllowance = intAllowance;
            this.m_processor = processor;

            InitializeComponent();

            FillForm();

            // Resizing is allowed only when the sizes group, the one row set to scale, is part of
            // the layout.
            Resizable = processor.Table != null;

            MinimumSize = new Size(200, 100);

            m_mirrorBtn.CheckedChanged += OnRadioClicked;
            m_rotatedBtn.CheckedChanged += OnRadioClicked;

            m_cancelBtn.Click += (s, e) => { this.DialogResult = DialogResult.Cancel; this.Close(); };
            m_okBtn.Click += OnOkClicked;
        }

        public override void SetDefaultButton()
        {
            this.DefaultButton = m_okBtn;
        }

        /// <summary>
        /// Each checked grid item that is a size item adds its size name to CheckedSizes, in grid
        /// order.
        /// </summary>
        private void OnOkClicked(object s, EventArgs e)
        {
            m_extAllowance = m_extAllowanceUpDown.Value;
            m_intAllowance = m_internalAllowanceUpDown.Value;
            m_mirrored = m_mirrorBtn.Checked == true;

            foreach (ICheckable chkItem in m_sizeList.CheckedItems)
            {
                ZalmedexCheckBoxGridSizeItem gridItem = chkItem as ZalmedexCheckBoxGridSizeItem;
                if (gridItem != null)
                    m_checkedSizes.Add(gridItem.SizeName);
            }

            this.DialogResult = DialogResult.Ok;
            this.Close();
        }

        protected override void FillForm()
        {
            // With no grade table the grid stays empty and is never added to the layout.
            if (m_processor.Table == null) return;

            foreach (SizeItem sizeItem in m_processor.Table.Sizes)
            {
                ZalmedexCheckBoxGridSizeItem gridItem = new ZalmedexCheckBoxGridSizeItem(m_sizeList, sizeItem, sizeItem.Name == m_processor.Table.SampleSizeName, 0);
                m_sizeList.AddItem(gridItem);
            }

            m_sizeList.UpdateCheckedAll();
            m_sizeList.UpdateBindings();
        }

        protected override void MapEvents()
        { }

        /// <summary>
        /// Keeps the two radio buttons opposite by hand. Setting one button's Checked raises that
        /// button's CheckedChanged, and the flag makes that nested call return at once. For
        /// example, checking Rotated sets Mirrored to false, and the handler call from Mirrored
        /// exits.
        /// </summary>
        private void OnRadioClicked(object sender, EventArgs e)
        {
            if (m_inhibitEvents)
                return;

            m_inhibitEvents = true;
            if (sender == m_rotatedBtn)
                m_mirrorBtn.Checked = !m_rotatedBtn.Checked;
            else
                m_rotatedBtn.Checked = !m_mirrorBtn.Checked;
            m_inhibitEvents = false;
        }

        private void InitializeComponent()
        {
            Padding = 7;
            Title = I18n.Tr("Combine part");

            m_extAllowanceUpDown = new CustomEtoNumericStepper { Value = m_extAllowance, Increment = 0.5, DecimalPlaces = 2 };
            m_internalAllowanceUpDown = new CustomEtoNumericStepper { Value = m_intAllowance, Increment = .5, DecimalPlaces = 2 };
            m_rotatedBtn = new RadioButton { Checked = m_mirrored == false, Text = I18n.Tr("Rotated") };
            m_mirrorBtn = new RadioButton { Text = I18n.Tr("Mirrored") };
            m_mirrorBtn.Checked = m_mirrored == true;

            GroupBox allowanceBox = new GroupBox { Padding = GboxPadding, Text = I18n.Tr("Allowance") };
            allowanceBox.Content = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = 
                {
                    new TableRow( (Control)new Label{Text=I18n.Tr("External") + ":" }, m_extAllowanceUpDown), 
                    new TableRow( (Control)new Label {Text=I18n.Tr("Internal") + ":" },m_internalAllowanceUpDown),
                }
            };

            m_selAllSizeCheck = new CheckBox { Text = I18n.Tr("Select All"), TabIndex = 0 };
            m_sizeList = new ZalmedexCheckBoxSizeGrid<ICheckable>(m_selAllSizeCheck)
            {
                Height = 200,
                ID = "m_sizeList",
            };

            m_sizeBox = new GroupBox
            {
                Width = -1,
                TabIndex = 0,
                Text = I18n.Tr("Sizes"),
                Padding = EtoUtils.LayoutPadding,
                Content = new TableLayout
                {
                    Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                    Rows = 
                    {
                        (Control)TableLayout.Horizontal(spacing: EtoUtils.ControlSpacing, cells: m_selAllSizeCheck),
                        new TableRow(m_sizeList) { ScaleHeight = true },
                    }
                }
            };

            m_okBtn = new Button { Text = I18n.Tr("OK") };
            m_cancelBtn = new Button { Text = I18n.Tr("Cancel") };

            TableLayout tablayout = TableLayout.Horizontal(spacing: EtoUtils.ControlSpacing, cells: new TableCell[]
            {
                new Label{Text = I18n.Tr("Combined") + ":" },
                m_mirrorBtn, m_rotatedBtn,
            });
            tablayout.Padding = new Padding(10, 0, 10, 0);

            TableLayout layout = new TableLayout
            {
                Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows = 
                {
                    tablayout,
                    allowanceBox,
                },
            };

            if (m_processor.Table != null)
                layout.Rows.Add(new TableRow(m_sizeBox) { ScaleHeight = true });

            layout.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, null, m_cancelBtn, m_okBtn));
            Content = layout;
        }
    }
}
