/*
 * Lets the user set a grade center's sample length and width and their increments. The pick panel
 * opens on the given size and the center's current increment. Only the OK button writes both
 * values back to the center and closes with an Ok result; until then the center is left as it was.
 */
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using Rhino;
using Rhino.Geometry;

namespace FenreRio.UX
{
    internal class PromoteSoleDialog : PatternNodeEtoDialog
    {
        SampleIncrementPickPanel m_pickPanel;
        private GradeCenter m_center;
        private Point2d m_initialSize;
        private Button m_okBtn = new Button { ID = nameof(m_okBtn) };
        /// <summary>
        /// InitializeComponent must run first, because LocalizeForm and FillForm write into the
        /// pick panel; the center must also be stored before LocalizeForm reads its name for the
        /// title.
        /// </summary>
        public PromoteSoleDialog(RhinoDoc doc, GradeCenter center, Point2d size)
        {
            InitializeComponent(doc);
            m_center = center;
            m_initialSize = size;
            LocalizeForm();
            FillForm();
            MapEvents();
        }
        private void InitializeComponent(RhinoDoc doc)
        {
            m_pickPanel = new SampleIncrementPickPanel(doc);
            var mainLayout = EtoUtils.CreateTableLayout();
            mainLayout.Rows.Add(m_pickPanel);
            mainLayout.Rows.Add(TableLayout.Horizontal(null, m_okBtn));

            Padding = EtoUtils.DialogPadding;
            Content = mainLayout;
        }
        private void LocalizeForm()
        {
            Title = I18n.Tr("Promote center") + ": " + m_center.Name;
            m_pickPanel.BoxText = I18n.Tr("Center override");
            m_pickPanel.LengthText = I18n.Tr("Length");
            m_pickPanel.WidthText = I18n.Tr("Width");
            m_okBtn.Text = I18n.Tr("OK");
        }
        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }

        protected override void FillForm()
        {
            // The owner form is required by the panel's pick buttons; without it they only log an
            // error.
            m_pickPanel.OwnerForm = this;
            m_pickPanel.SampleMeasures = m_initialSize;
            m_pickPanel.Increments = m_center.Increment;
        }

        protected override void MapEvents()
        {
            m_okBtn.Click += (s, e) =>
            {
                m_center.SampleSizeDimension = m_pickPanel.SampleMeasures;
                m_center.Increment = m_pickPanel.Increments;
                DialogResult = DialogResult.Ok;
                Close();
            };
        }
    }
}
