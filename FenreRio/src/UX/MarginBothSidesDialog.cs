/*
 * Shows a live preview of margins on both sides of the given curves and lets the user pick a
 * single offset for them. On each change of the offset stepper, OnPreview copies the value into
 * the public Offset field and passes it, with the nodes and document, to
 * MarginBothSidesCmd.MarginPreview. It then replaces DynamicDraw.DrawFunc with a closure that
 * draws the returned curves and redraws the views. After the dialog closes, the caller reads the
 * chosen value from Offset. The controls must exist before LocalizeForm and FillForm run, so
 * InitializeComponent comes first in the constructor.
 */
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;
using IxdeTo;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.UI;



namespace FenreRio.UX
{
    /// <summary>
    /// Create a margin on both side of a curve
    /// </summary>
    public class MarginBothSidesDialog : PatternNodeEtoDialog
    {
        private RhinoDoc m_doc;
        public double Offset;

        private List<MarginNode> m_nodes;


        public MarginBothSidesDialog(List<MarginNode> nodes, double offset, RhinoDoc doc)
        {
            m_doc = doc;
            Offset = offset;
            m_nodes = nodes;

            Title = "MarginBothSideWindow";
            InitializeComponent();
            LocalizeForm();
            FillForm();
            MapEvents();


            // The handler is attached after FillForm sets the initial value, so the first preview
            // comes from the explicit call below rather than from that assignment.
            m_offsetUpDown.ValueChanged += (s, e) => { OnPreview(s, e); };
            m_okBtn.Click += OnOkButtonClick;
            OnPreview(null, null);
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        protected void LocalizeForm()
        {
            Title = I18n.Tr("Margin on both side");
            m_propertyBox.Text = I18n.Tr("Margins offset");

            m_offsetUpDown.ToolTip = I18n.Tr("Offset");
            m_offsetIcon.ToolTip = I18n.Tr("Offset");
        }

        protected override void FillForm()
        {
            m_offsetUpDown.Value = Offset;
        }

        protected override void MapEvents()
        {
            // Space and the alternate (right) mouse button both accept the dialog, the same as
            // clicking OK.
            MapKey(Keys.Space, () => { m_okBtn.PerformClick(); });
            MapMouseButton(MouseButtons.Alternate, () => { m_okBtn.PerformClick(); });
        }

        /// <summary>
        /// Updates the preview of the margins
        /// </summary>
        protected virtual void OnPreview(object sender, EventArgs evt)
        {
            // Offset is refreshed on every preview, so after OK it holds the last value shown.
            Offset = m_offsetUpDown.Value;
            var joined = MarginBothSidesCmd.MarginPreview(m_doc, m_nodes, Offset);

            // The color and the preview curves are captured once per change, and the draw closure
            // reuses them on every redraw until the next change replaces it.
            var previewColor = NodeSettings.PreviewColor;

            DynamicDraw.DrawFunc = (e) =>
            {
                foreach (var item in joined)
                {
                    e.Display.DrawCurve(item, previewColor);
                }
            };
            m_doc.Views.Redraw();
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


            m_offsetIcon = new ImageView { Style = "dflt-dlg-icon", Image = Hires_Icons.ic_margin_both_side.ToEto() };
            m_offsetUpDown = EtoUtils.CreateNumericUpDown(2, 0.5);
            m_offsetUpDown.ID = "m_offsetUpDown";
            m_okBtn = new Button { Text = "OK" };

            m_propertyBox = EtoUtils.CreateGroupBox(TableLayout.Horizontal(EtoUtils.ControlSpacing,
                m_offsetIcon,
                m_offsetUpDown));

            var tlo = new TableLayout();
            tlo.Spacing = new Size(EtoUtils.ControlSpacing,EtoUtils.ControlSpacing);
            tlo.Rows.Add(m_propertyBox);
            tlo.Rows.Add(TableLayout.Horizontal(null, m_okBtn));

            Content = tlo;
        }

        private GroupBox m_propertyBox;


        /// <summary>
        /// Used as the dialog's width in InitializeComponent.
        /// </summary>
        public const int DialogWidth = 200;
        private CustomEtoNumericStepper m_offsetUpDown;
        private ImageView m_offsetIcon;
        private Button m_okBtn;

        #endregion
    }
}
