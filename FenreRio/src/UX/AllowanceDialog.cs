/*
 * The constructor builds the controls, fills them from the node and maps the keys before it hooks
 * the two controls to OnPreview, so filling does not trigger a preview; the explicit call then
 * draws the first preview on opening. Each change writes the form into the node, swaps the dynamic
 * draw function for one that draws the new curve, and redraws the document's views.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.UI;

namespace FenreRio.UX
{
    /// <summary>
    /// Edits the offset and the corner smoothing of an allowance. The node is changed live and its
    /// curve is previewed on every change; the caller restores or deletes it on a cancel.
    /// </summary>
    public class AllowanceDialog : PatternNodeEtoDialog
    {
        private AllowanceNode m_node;

        public AllowanceDialog(AllowanceNode node)
        {
            m_node = node;

            InitializeComponent();
            LocalizeForm();
            FillForm();
            MapEvents();

            // The offset and the smoothing check share one handler, so a change to either rebuilds
            // the whole preview from both values.
            m_offsetUpDown.ValueChanged += OnPreview;
            m_smoothCheck.CheckedChanged += OnPreview;
            m_okBtn.Click += OnOkButtonClick;
            OnPreview(null, null);
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("Allowance");
            m_propertyBox.Text = I18n.Tr("Allowance");
            m_offsetUpDown.ToolTip = I18n.Tr("Offset");
            m_offsetIcon.ToolTip = I18n.Tr("Offset");
            m_smoothCheck.Text = I18n.Tr("Smooth corners");
        }

        protected override void FillForm()
        {
            m_offsetUpDown.Value = m_node.Offset;
            m_smoothCheck.Checked = m_node.SmoothCorners;
        }

        protected override void MapEvents()
        {
            // Space and the alternate mouse button both act as a click on OK, closing with Ok.
            MapKey(Keys.Space, () => { m_okBtn.PerformClick(); });
            MapMouseButton(MouseButtons.Alternate, () => { m_okBtn.PerformClick(); });
        }

        /// <summary>
        /// Copies the form into the node and previews the allowance it gives.
        /// </summary>
        private void OnPreview(object sender, EventArgs evt)
        {
            m_node.Offset = m_offsetUpDown.Value;
            // Checked is a nullable bool; comparing with true turns an undetermined state into
            // false.
            m_node.SmoothCorners = m_smoothCheck.Checked == true;
            // The curve is computed once here and captured by the draw function, so redraws do not
            // recompute it.
            var preview = m_node.CreateGeometry();

            var previewColor = NodeSettings.PreviewColor;
            // Assigning replaces the previous draw function, so only the latest preview curve is
            // drawn.
            DynamicDraw.DrawFunc = (e) =>
            {
                if (preview != null)
                    e.Display.DrawCurve(preview, previewColor);
            };
            // Without a document nothing is redrawn, and the new draw function shows on the next
            // redraw.
            m_node.GetDoc()?.Views.Redraw();
        }

        private void OnOkButtonClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Ok;
            Close();
        }

        #region UI

        void InitializeComponent()
        {
            MinimumSize = new Size(100, 100);
            Padding = EtoUtils.DialogPadding;
            Width = DialogWidth;

            m_offsetIcon = new ImageView { Style = "dflt-dlg-icon", Image = Hires_Icons.ic_margin_distance.ToEto() };
            m_offsetUpDown = EtoUtils.CreateNumericUpDown(2, 0.5);
            m_offsetUpDown.ID = "m_offsetUpDown";
            m_smoothCheck = new CheckBox { ID = "m_smoothCheck" };
            m_okBtn = new Button { Text = "OK" };

            var props = new TableLayout { Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing) };
            props.Rows.Add(TableLayout.Horizontal(EtoUtils.ControlSpacing, m_offsetIcon, m_offsetUpDown));
            props.Rows.Add(m_smoothCheck);
            m_propertyBox = EtoUtils.CreateGroupBox(props);

            var tlo = new TableLayout();
            tlo.Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing);
            tlo.Rows.Add(m_propertyBox);
            tlo.Rows.Add(TableLayout.Horizontal(null, m_okBtn));

            Content = tlo;
        }

        private GroupBox m_propertyBox;

        public const int DialogWidth = 200;
        private CustomEtoNumericStepper m_offsetUpDown;
        private ImageView m_offsetIcon;
        private CheckBox m_smoothCheck;
        private Button m_okBtn;

        #endregion
    }
}
