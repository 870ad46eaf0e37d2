/*
 * Asks the user for a preset name, either typed or picked from a combo box of existing preset
 * names. On Save, a new name closes with Ok. An existing name first asks for confirmation and
 * closes with Yes if confirmed. Cancel closes with Cancel. The caller reads ChosenName together
 * with DialogResult to tell a new preset from an overwrite.
 */
using Eto.Forms;
using IxdeTo;
using IxdeTo.Grade;
using System;
using System.Collections.Generic;
using static IxdeTo.Grade.GradeTable;

namespace FenreRio.UX
{
    public class SavePresetDialog : PatternNodeEtoDialog
    {
        private Dictionary<int, TableCreationArgs> m_dict;
        private Label m_messageLbl;
        private ComboBox m_comboBox;
        private Button m_okBtn;
        private Button m_cancelBtn;
        private List<string> m_alreadyExistingNames = new List<string>();
        /// <summary>
        /// Set on every Save click, even when the overwrite is then declined and the dialog stays
        /// open.
        /// </summary>
        public string ChosenName = "";

        public SavePresetDialog(Dictionary<int, TableCreationArgs> presetDict)
        {
            // The controls must exist before FillForm and LocalizeForm write into them, and m_dict
            // must be set before FillForm reads it.
            InitializeComponent();
            m_dict = presetDict;
            FillForm();
            LocalizeForm();
            MapEvents();
            m_comboBox.AutoComplete = true;

            m_okBtn.Click += OnOkClick;
            m_cancelBtn.Click += OnCancelClick;
        }

        public override void SetDefaultButton()
        {
            DefaultButton = m_okBtn;
        }
        /// <summary>
        /// This does nothing; the button handlers are attached directly in the constructor.
        /// </summary>
        protected override void MapEvents()
        {
            return;
        }

        protected override void FillForm()
        {
            // Names from the preset dictionary's values fill both the combo box and the list that
            // OnOkClick checks against.
            foreach (var preset in m_dict.Values)
            {
                m_comboBox.Items.Add(preset.PresetName);
                m_alreadyExistingNames.Add(preset.PresetName);
            }
        }
        private void LocalizeForm()
        {
            Title = I18n.Tr("Save preset");
            m_messageLbl.Text = I18n.Tr("Enter preset name or choose an existing to overwrite");
            m_okBtn.Text = I18n.Tr("Save");
            m_cancelBtn.Text = I18n.Tr("Cancel");
        }

        private void OnOkClick(object sender, EventArgs e)
        {
            ChosenName = m_comboBox.Text;
            // List.Contains compares strings exactly, so a name differing only in letter case
            // counts as new and closes with Ok.
            if (m_alreadyExistingNames.Contains(m_comboBox.Text))
            {
                var answer = MessageBox.Show(I18n.Tr("A preset with this name already exists, do you want to overwrite it?"), I18n.Tr("Warning"), MessageBoxButtons.YesNo, MessageBoxType.Warning);
                // Answering No leaves the dialog open so another name can be entered.
                if (answer == DialogResult.Yes)
                {
                    DialogResult = DialogResult.Yes;
                    Close();
                }
            }
            else
            {
                DialogResult = DialogResult.Ok;
                Close();
            }
        }
        private void OnCancelClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        #region Eto Boilerplate
        private void InitializeComponent()
        {
            m_messageLbl = new Label { ID = "messageLbl" };
            m_comboBox = new ComboBox { ID = "m_dropDown" };
            m_okBtn = new Button { ID = "m_okBtn", Text = "Save" };
            m_cancelBtn = new Button { ID = "m_cancelBtn", Text = "Cancel" };

            var mainLayout = new TableLayout()
            {
                Padding = EtoUtils.DialogPadding,
                Spacing = new Eto.Drawing.Size(EtoUtils.ControlSpacing, EtoUtils.ControlSpacing),
                Rows =
                {
                    m_messageLbl,
                    m_comboBox,
                    TableLayout.Horizontal
                    (
                        EtoUtils.ControlSpacing,
                        null,
                        m_cancelBtn,
                        m_okBtn
                    )
                }
            };
            Content = mainLayout;
        }
        #endregion
    }
}
