/*
 * The combo lists the names of the DXF configurations in the order GetConfigs returns them, so its
 * selected index is the configuration index passed to the importer and returned by ConfigIndex.
 * Selecting the first entry in the constructor fires the change handler, which reads the part
 * names from the file for that configuration. The caller reads ConfigIndex and SelectedParts after
 * the dialog closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using IxdeTo;
using IxdeTo.PostProcess;

namespace FenreRio.UX
{
    /// <summary>
    /// Asks which DXF configuration reads the file and which of the parts it finds to import. The
    /// part list is read again from the file whenever the configuration changes; all parts start
    /// checked.
    /// </summary>
    public class ImportDxfForm : Form
    {
        private readonly string m_filepath;
        private readonly ComboBox m_configCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top };
        private readonly CheckedListBox m_partsList = new CheckedListBox { CheckOnClick = true, Dock = DockStyle.Fill };
        private readonly Button m_okBtn = new Button { DialogResult = DialogResult.OK };
        private readonly Button m_cancelBtn = new Button { DialogResult = DialogResult.Cancel };

        /// <summary>Index of the chosen DXF configuration.</summary>
        public int ConfigIndex => m_configCombo.SelectedIndex;

        /// <summary>Names of the checked parts.</summary>
        public List<string> SelectedParts
        {
            get
            {
                var parts = new List<string>();
                // Only strings are added to the list, so each checked item casts to a string.
                foreach (var item in m_partsList.CheckedItems)
                    parts.Add((string)item);
                return parts;
            }
        }

        public ImportDxfForm(string filepath)
        {
            m_filepath = filepath;
            Text = I18n.Tr("Import DXF");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(300, 360);
            m_okBtn.Text = I18n.Tr("OK");
            m_cancelBtn.Text = I18n.Tr("Cancel");
            // Enter clicks OK and Escape clicks Cancel; both buttons carry a dialog result, so
            // either click closes the form with that result.
            AcceptButton = m_okBtn;
            CancelButton = m_cancelBtn;

            // With right-to-left flow the first added Cancel sits rightmost, with OK to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(m_cancelBtn);
            buttons.Controls.Add(m_okBtn);
            // Docked controls are laid out from the last added, so the buttons and the combo take
            // the bottom and top edges before the list fills the rest.
            Controls.Add(m_partsList);
            Controls.Add(m_configCombo);
            Controls.Add(buttons);

            foreach (var config in ExportConfManager.GetConfigs<ExportConfManager.DxfConfig>())
                m_configCombo.Items.Add(config.Name);
            // The handler is attached before the first selection so that selection fills the part
            // list.
            m_configCombo.SelectedIndexChanged += (s, e) => FillParts();
            if (m_configCombo.Items.Count > 0)
                m_configCombo.SelectedIndex = 0;
        }

        private void FillParts()
        {
            // Clearing first keeps parts of an earlier configuration out of the list.
            m_partsList.Items.Clear();
            foreach (var name in DxfImporter.GetPartNames(m_filepath, ConfigIndex))
                m_partsList.Items.Add(name, true);
            // OK is disabled when the chosen configuration finds no parts.
            m_okBtn.Enabled = m_partsList.Items.Count > 0;
        }
    }
}
