/*
 * Dialog that edits a grading table in place, with one panel for the upper and one for the sole,
 * covering the sample size's measures and the increments. The sole panel is disabled when there is
 * no sole. FillForm copies values from the table's sample size item into the panels, and the OK
 * button writes them back and closes with DialogResult.Ok.
 */
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using System;

namespace FenreRio.UX
{
    internal class EditGradeTableDialog : PatternNodeEtoDialog
    {
        
        GradeTable m_table;
        bool m_hasSole;

        SampleIncrementPickPanel m_upperPanel;
        SampleIncrementPickPanel m_solePanel;
        Button m_okBtn;

        /// <summary>
        /// Controls must exist before LocalizeForm runs, and m_table and m_hasSole must be set
        /// before FillForm reads them.
        /// </summary>
        public EditGradeTableDialog(RhinoDoc doc, GradeTable oldTable, bool hasSole)
        {
            InitializeComponent(doc);
            LocalizeForm();
            m_table = oldTable;
            m_hasSole = hasSole;
            FillForm();
            MapEvents();

            m_okBtn.Click += OnOkClicked;
        }

        protected void OnOkClicked(object sender, EventArgs e)
        {
            // The panel's point holds length in X and width in Y, matching how FillForm built it.
            // The table object passed to the constructor is changed directly.
            SizeItem sample = m_table.GetSampleSizeItem();
            sample.UpperLength = m_upperPanel.SampleMeasures.X;
            sample.UpperWidth = m_upperPanel.SampleMeasures.Y;
            // Runs only when there is a sole, so the disabled sole panel's values are not
            // written into the sample.
            if (m_hasSole)
            {
                sample.SoleLength = m_solePanel.SampleMeasures.X;
                sample.SoleWidth = m_solePanel.SampleMeasures.Y;
            }
            m_table.UpperIncrease = m_upperPanel.Increments;
            if (m_hasSole)
                m_table.SoleIncrease = m_solePanel.Increments;
            DialogResult = DialogResult.Ok;
            Close();
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("Edit grading table");
            m_upperPanel.BoxText = I18n.Tr("Upper");
            m_upperPanel.LengthText = I18n.Tr("Upper length");
            m_upperPanel.WidthText = I18n.Tr("Upper width");

            m_solePanel.BoxText = I18n.Tr("Sole");
            m_solePanel.LengthText = I18n.Tr("Sole length");
            m_solePanel.WidthText = I18n.Tr("Sole width");
            m_okBtn.Text = I18n.Tr("OK");
        }

        protected override void MapEvents()
        {
            // Pressing B acts as the OK button through PerformClick.
            MapKey(Keys.B, () =>
            {
                m_okBtn.PerformClick();
            });
        }

        protected override void FillForm()
        {
            SizeItem sampleSizeItem = m_table.GetSampleSizeItem();
            m_upperPanel.OwnerForm = this;
            m_upperPanel.SampleMeasures = new Rhino.Geometry.Point2d(
                sampleSizeItem.UpperLength,
                sampleSizeItem.UpperWidth);
            m_upperPanel.Increments = sampleSizeItem.UpperIncrement;

            if (m_hasSole)
            {
                m_solePanel.OwnerForm = this;
                m_solePanel.SampleMeasures = new Rhino.Geometry.Point2d(
                    sampleSizeItem.SoleLength,
                    sampleSizeItem.SoleWidth);
                m_solePanel.Increments = sampleSizeItem.SoleIncrement;
            }
            else
            {
                // Without a sole the panel receives no values from the table and cannot be edited;
                // OnOkClicked also skips it.
                m_solePanel.Enabled = false;
            }
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        void InitializeComponent(RhinoDoc doc)
        {
            m_upperPanel = new SampleIncrementPickPanel(doc);
            m_solePanel = new SampleIncrementPickPanel(doc);
            m_okBtn = new Button { ID = "m_okBtn" };

            Content = new TableLayout
            {
                Padding = new Eto.Drawing.Padding(EtoUtils.LayoutPadding),
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    m_upperPanel,
                    m_solePanel,
                    TableLayout.Horizontal(
                        null,
                        m_okBtn
                        )
                }
            };
        }
    }
}
