/*
 * Shows a fixed-size dialog that collects three costing-run settings: export only active parts,
 * export only the sample size, and which allowance to apply. The constructor seeds the checkboxes
 * from the caller's earlier choices and selects the part-allowance radio, with a custom value of
 * 2. The public fields are written only when OK is clicked, so the caller reads them after the
 * dialog returns DialogResult.OK.
 */
using IxdeTo;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace FenreRio.UX
{
    /// <summary>
    /// GUI for run costing tool settings
    /// </summary>
    public class CostingRunSettingsForm : Form
    {
        public bool OnlyActive = true;
        public bool OnlySample = true;
        /// <summary>
        /// -1 means each part's own allowance value is used; any other value is the custom amount
        /// from the up-down.
        /// </summary>
        public double DefaultAllowance = -1;

        private IContainer components = null;
        private CheckBox m_onlyActiveCheck;
        private CheckBox m_onlySampleCheck;
        private Button m_okButton;
        private NumericUpDown m_allowanceUpDown;
        private GroupBox m_selectPartsBox;
        private GroupBox m_allowanceBox;
        private RadioButton m_customAllowanceRadio;
        private RadioButton m_partAllowanceRadio;

        public CostingRunSettingsForm(bool oldOnlyActive, bool oldOnlySample)
        {
            this.InitializeComponent();
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.LocalizeForm();
            // Ties the up-down's Enabled state to the custom radio; it updates only when that
            // radio's Checked value changes.
            m_customAllowanceRadio.CheckedChanged += (s, e) => { m_allowanceUpDown.Enabled = m_customAllowanceRadio.Checked; };
            m_okButton.Click += new EventHandler(this.OnOkClicked);
            m_onlyActiveCheck.Checked = oldOnlyActive;
            m_onlySampleCheck.Checked = oldOnlySample;
            m_partAllowanceRadio.Checked = true;
            // InitializeComponent sets one decimal place and an increment of 0.5, so the arrows
            // step 2.0, 2.5, 3.0 and so on.
            m_allowanceUpDown.Value = 2;
        }

        private void LocalizeForm()
        {
            Text = I18n.Tr("Run costing tool settings");
            m_allowanceBox.Text = I18n.Tr("Part allowance");
            m_partAllowanceRadio.Text = I18n.Tr("Part value");
            m_customAllowanceRadio.Text = I18n.Tr("Custom value");
            m_selectPartsBox.Text = I18n.Tr("Export");
            m_onlyActiveCheck.Text = I18n.Tr("Export only active parts");
            m_onlySampleCheck.Text = I18n.Tr("Export only sample size");
            m_okButton.Text = "OK";
        }

        /// <summary>
        /// If the dialog closes any other way, the fields keep their initializers (true, true, -1),
        /// not the values passed to the constructor.
        /// </summary>
        private void OnOkClicked(object sender, EventArgs e)
        {
            OnlyActive = m_onlyActiveCheck.Checked;
            OnlySample = m_onlySampleCheck.Checked;
            // The up-down's decimal is converted to double, so 2.5 stays 2.5. The part radio maps
            // to the -1 marker instead.
            if (m_partAllowanceRadio.Checked) DefaultAllowance = -1;
            else DefaultAllowance = (double)m_allowanceUpDown.Value;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_onlyActiveCheck = new System.Windows.Forms.CheckBox();
            this.m_onlySampleCheck = new System.Windows.Forms.CheckBox();
            this.m_okButton = new System.Windows.Forms.Button();
            this.m_allowanceUpDown = new System.Windows.Forms.NumericUpDown();
            this.m_selectPartsBox = new System.Windows.Forms.GroupBox();
            this.m_allowanceBox = new System.Windows.Forms.GroupBox();
            this.m_customAllowanceRadio = new System.Windows.Forms.RadioButton();
            this.m_partAllowanceRadio = new System.Windows.Forms.RadioButton();
            ((System.ComponentModel.ISupportInitialize)(this.m_allowanceUpDown)).BeginInit();
            this.m_selectPartsBox.SuspendLayout();
            this.m_allowanceBox.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_onlyActiveCheck
            // 
            this.m_onlyActiveCheck.AutoSize = true;
            this.m_onlyActiveCheck.Location = new System.Drawing.Point(6, 19);
            this.m_onlyActiveCheck.Name = "m_onlyActiveCheck";
            this.m_onlyActiveCheck.Size = new System.Drawing.Size(131, 17);
            this.m_onlyActiveCheck.TabIndex = 0;
            this.m_onlyActiveCheck.Text = "Export only active part";
            this.m_onlyActiveCheck.UseVisualStyleBackColor = true;
            // 
            // m_onlySampleCheck
            // 
            this.m_onlySampleCheck.AutoSize = true;
            this.m_onlySampleCheck.Location = new System.Drawing.Point(6, 42);
            this.m_onlySampleCheck.Name = "m_onlySampleCheck";
            this.m_onlySampleCheck.Size = new System.Drawing.Size(135, 17);
            this.m_onlySampleCheck.TabIndex = 1;
            this.m_onlySampleCheck.Text = "Export only sample size";
            this.m_onlySampleCheck.UseVisualStyleBackColor = true;
            // 
            // m_okButton
            // 
            this.m_okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_okButton.Location = new System.Drawing.Point(230, 86);
            this.m_okButton.Name = "m_okButton";
            this.m_okButton.Size = new System.Drawing.Size(75, 23);
            this.m_okButton.TabIndex = 2;
            this.m_okButton.Text = "OK";
            this.m_okButton.UseVisualStyleBackColor = true;
            // 
            // m_allowanceUpDown
            // 
            this.m_allowanceUpDown.DecimalPlaces = 1;
            this.m_allowanceUpDown.Increment = new decimal(new int[] {
            5,
            0,
            0,
            65536});
            this.m_allowanceUpDown.Location = new System.Drawing.Point(6, 65);
            this.m_allowanceUpDown.Name = "m_allowanceUpDown";
            this.m_allowanceUpDown.Size = new System.Drawing.Size(86, 20);
            this.m_allowanceUpDown.TabIndex = 3;
            // 
            // m_selectPartsBox
            // 
            this.m_selectPartsBox.Controls.Add(this.m_onlyActiveCheck);
            this.m_selectPartsBox.Controls.Add(this.m_onlySampleCheck);
            this.m_selectPartsBox.Location = new System.Drawing.Point(143, 12);
            this.m_selectPartsBox.Name = "m_selectPartsBox";
            this.m_selectPartsBox.Size = new System.Drawing.Size(162, 68);
            this.m_selectPartsBox.TabIndex = 5;
            this.m_selectPartsBox.TabStop = false;
            this.m_selectPartsBox.Text = "groupBox1";
            // 
            // m_allowanceBox
            // 
            this.m_allowanceBox.Controls.Add(this.m_customAllowanceRadio);
            this.m_allowanceBox.Controls.Add(this.m_partAllowanceRadio);
            this.m_allowanceBox.Controls.Add(this.m_allowanceUpDown);
            this.m_allowanceBox.Location = new System.Drawing.Point(12, 12);
            this.m_allowanceBox.Name = "m_allowanceBox";
            this.m_allowanceBox.Size = new System.Drawing.Size(125, 91);
            this.m_allowanceBox.TabIndex = 6;
            this.m_allowanceBox.TabStop = false;
            this.m_allowanceBox.Text = "Allowance";
            // 
            // m_customAllowanceRadio
            // 
            this.m_customAllowanceRadio.AutoSize = true;
            this.m_customAllowanceRadio.Location = new System.Drawing.Point(6, 42);
            this.m_customAllowanceRadio.Name = "m_customAllowanceRadio";
            this.m_customAllowanceRadio.Size = new System.Drawing.Size(89, 17);
            this.m_customAllowanceRadio.TabIndex = 7;
            this.m_customAllowanceRadio.TabStop = true;
            this.m_customAllowanceRadio.Text = "Custom value";
            this.m_customAllowanceRadio.UseVisualStyleBackColor = true;
            // 
            // m_partAllowanceRadio
            // 
            this.m_partAllowanceRadio.AutoSize = true;
            this.m_partAllowanceRadio.Location = new System.Drawing.Point(6, 18);
            this.m_partAllowanceRadio.Name = "m_partAllowanceRadio";
            this.m_partAllowanceRadio.Size = new System.Drawing.Size(94, 17);
            this.m_partAllowanceRadio.TabIndex = 8;
            this.m_partAllowanceRadio.TabStop = true;
            this.m_partAllowanceRadio.Text = "Use part value";
            this.m_partAllowanceRadio.UseVisualStyleBackColor = true;
            // 
            // CostingRunSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(312, 115);
            this.Controls.Add(this.m_allowanceBox);
            this.Controls.Add(this.m_selectPartsBox);
            this.Controls.Add(this.m_okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "CostingRunSettingsForm";
            this.Text = "Costing Run Settings";
            ((System.ComponentModel.ISupportInitialize)(this.m_allowanceUpDown)).EndInit();
            this.m_selectPartsBox.ResumeLayout(false);
            this.m_selectPartsBox.PerformLayout();
            this.m_allowanceBox.ResumeLayout(false);
            this.m_allowanceBox.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
