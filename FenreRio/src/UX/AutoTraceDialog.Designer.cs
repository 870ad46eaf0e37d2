using Eto.Drawing;
using Eto.Forms;
using IxdeTo;

namespace FenreRio.UX
{
    public partial class AutoTraceDialog
    {
        void InitializeComponent()
        {
            Title = "Auto Tracing Options";
            MinimumSize = new Size(250, 100);

            Padding = 8;

            m_resolutionLbl = new Label{ ID = "m_resolutionLbl", Text = "Resolution accuracy", };
            m_resolutionStepper = EtoUtils.CreateNumericUpDown(2, .5);
            m_resolutionStepper.ID = "m_resolutionStepper";
            m_resolutionStepper.MinValue = 1;
            m_resolutionStepper.MaxValue = 10;

            m_blackThresholdLbl = new Label{ ID = "m_blackThresholdLbl", Text = "Black threashold (%)", };
            m_blackThresholdStepper = EtoUtils.CreateNumericUpDown(0, 1);
            m_blackThresholdStepper.ID = "m_blackThresholdStepper";
            m_blackThresholdStepper.MinValue = 1;
            m_blackThresholdStepper.MaxValue = 100;

            m_activityDrawable = new CustomActivityIndicator
            {
              ID = "m_activityDrawable",
              Visible = false,
            };

            m_cancelBtn = new Button { ID = "m_cancelBtn", Text = "Cancel" };
            m_okBtn = new Button { ID = "m_okBtn", Text = "OK" };

            var mainLayout = new TableLayout
            {
              Padding = EtoUtils.LayoutPadding,
              Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
              Rows =
              {
                new TableLayout
                {
                  Spacing = new Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                  Rows =
                  {
                    new TableRow(m_resolutionLbl, m_resolutionStepper),
                    new TableRow(m_blackThresholdLbl, m_blackThresholdStepper),
                  }
                },
                TableLayout.Horizontal(
                    EtoUtils.ControlSpacing,
                    m_activityDrawable,
                    null,
                    m_cancelBtn, m_okBtn)
              }
            };

            Content = mainLayout;
        }
    }
}
