/*
 * Asks the user how to continue when a pattern chain is broken, with a warning icon, a message and
 * a "don't ask again" box. The dialog closes with Yes, Abort (for opening chain analysis) or
 * Cancel as its result. DontAskAgain is taken from the box only on Yes or Abort, so Cancel leaves
 * it false.
 */
using Eto.Forms;
using Eto.Drawing;
using IxdeTo;

namespace FenreRio.UX
{
    /// <summary>
    /// Shows a warning message when the Pattern Chain is broken.
    /// </summary>
    public class BrokenChainDialog : PatternNodeEtoDialog
    {
        string m_message;

        public bool DontAskAgain;

        private Label m_messageLbl;

        private CheckBox m_dontAskAgainChk;

        private Button m_yesBtn;

        private Button m_showChainAnalysisBtn;

        private Button m_cancelBtn;

        private ImageView m_image;

        public BrokenChainDialog(string title, string message)
        {
            // The controls must exist before the title, texts, message and handlers are applied to
            // them.
            InitializeComponent();
            Title = title;
            m_message = message;
            // Swaps the placeholder English button texts set in InitializeComponent for translated
            // ones.
            LocalizeForm();
            FillForm();
            MapEvents();
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_yesBtn;
        }

        protected override void FillForm()
        {
            m_messageLbl.Text = m_message;
            m_image.Image = UXUtils.GetEtoBitmap("ic_warning");
        }

        protected void LocalizeForm()
        {
            m_yesBtn.Text = I18n.Tr("Yes");
            m_showChainAnalysisBtn.Text = I18n.Tr("Open chain analysis...");
            m_cancelBtn.Text = I18n.Tr("Cancel");
        }

        protected override void MapEvents()
        {
            m_showChainAnalysisBtn.Click += delegate
            {
                // Abort signals that the caller should open chain analysis instead of continuing.
                DialogResult = DialogResult.Abort;
                // A checkbox with no checked state counts as unchecked.
                DontAskAgain = m_dontAskAgainChk.Checked.GetValueOrDefault();
                Close();
            };
            m_yesBtn.Click += delegate
            {
                DialogResult = DialogResult.Yes;
                DontAskAgain = m_dontAskAgainChk.Checked.GetValueOrDefault();
                Close();
            };
            m_cancelBtn.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
        }

        private void InitializeComponent()
        {
            MinimumSize = new Size(350, 100);
            Padding = 8;
            ID = "BrokenChainDialog";
            m_messageLbl = new Label
            {
                Text = "Some text here"
            };
            m_dontAskAgainChk = new CheckBox
            {
                Text = "Don't ask again"
            };
            m_yesBtn = new Button
            {
                Text = "Yes"
            };
            m_showChainAnalysisBtn = new Button
            {
                Text = "Open Chain Analysis..."
            };
            m_cancelBtn = new Button
            {
                Text = "Cancel"
            };
            m_image = new ImageView
            {
                Width = 60,
                Height = 60
            };
            Content = new TableLayout
            {
                Rows = 
                {
                    new TableLayout
                    {
                        Rows = 
                        {
                            new TableRow
                            {
                                Cells = 
                                {
                                    new TableLayout
                                    {
                                        Padding = new Padding(10, 0, 10, 10),
                                        Rows = 
                                        {
                                            m_image
                                        }
                                    },
                                    new TableLayout
                                    {
                                        Padding = new Padding(10, 0, 10, 10),
                                        Rows = 
                                        {
                                            m_messageLbl,
                                            null,
                                            m_dontAskAgainChk
                                        }
                                    }
                                }
                            }
                        }
                    },
                    TableLayout.Horizontal(4, m_yesBtn, m_showChainAnalysisBtn, null, m_cancelBtn)
                }
            };
        }
    }
}
