namespace FenreRio.UX
{
    partial class PartPanel
    {
        private PartPanelListView m_partListView;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button m_deletePartBtn;
        private System.Windows.Forms.Button m_downBtn;
        private System.Windows.Forms.Button m_upBtn;
        private System.Windows.Forms.Button m_toggleViewBtn;
        private System.Windows.Forms.Button m_newPartBtn;
        private System.Windows.Forms.CheckBox m_generatingLineChk;
        private System.Windows.Forms.Button m_showMasterBtn;
        private System.Windows.Forms.Button m_filterColumnBtn;
        private System.Windows.Forms.Button m_reassessBtn;
        private System.Windows.Forms.CheckBox m_printBoxesChk;
        private System.Windows.Forms.Button m_selectAllBtn;
        private System.Windows.Forms.Button m_findBtn;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.m_partListView = new global::FenreRio.UX.PartPanelListView();
            this.m_selectAllBtn = new System.Windows.Forms.Button();
            this.m_printBoxesChk = new System.Windows.Forms.CheckBox();
            this.m_reassessBtn = new System.Windows.Forms.Button();
            this.m_filterColumnBtn = new System.Windows.Forms.Button();
            this.m_showMasterBtn = new System.Windows.Forms.Button();
            this.m_generatingLineChk = new System.Windows.Forms.CheckBox();
            this.m_newPartBtn = new System.Windows.Forms.Button();
            this.m_toggleViewBtn = new System.Windows.Forms.Button();
            this.m_upBtn = new System.Windows.Forms.Button();
            this.m_downBtn = new System.Windows.Forms.Button();
            this.m_deletePartBtn = new System.Windows.Forms.Button();
            this.m_findBtn = new System.Windows.Forms.Button();
            this.SuspendLayout();

            // m_partListView
            this.m_partListView.AllowDrop = true;
            this.m_partListView.Anchor = (System.Windows.Forms.AnchorStyles)(
                System.Windows.Forms.AnchorStyles.Top
                | System.Windows.Forms.AnchorStyles.Bottom
                | System.Windows.Forms.AnchorStyles.Left
                | System.Windows.Forms.AnchorStyles.Right);
            this.m_partListView.HideSelection = false;
            this.m_partListView.Location = new System.Drawing.Point(3, 30);
            this.m_partListView.Name = "m_partListView";
            this.m_partListView.Size = new System.Drawing.Size(340, 484);
            this.m_partListView.TabIndex = 0;
            this.m_partListView.UseCompatibleStateImageBehavior = false;
            this.m_partListView.View = System.Windows.Forms.View.Details;

            // m_selectAllBtn
            this.m_selectAllBtn.Anchor = (System.Windows.Forms.AnchorStyles)(
                System.Windows.Forms.AnchorStyles.Top
                | System.Windows.Forms.AnchorStyles.Right);
            this.m_selectAllBtn.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this.m_selectAllBtn.Image = global::FenreRio.Icons.ic_select_unused_16;
            this.m_selectAllBtn.Location = new System.Drawing.Point(236, 5);
            this.m_selectAllBtn.Name = "m_selectAllBtn";
            this.m_selectAllBtn.Size = new System.Drawing.Size(23, 23);
            this.m_selectAllBtn.TabIndex = 14;
            this.m_selectAllBtn.UseVisualStyleBackColor = true;

            // m_printBoxesChk
            this.m_printBoxesChk.Image = global::FenreRio.Icons.ic_print_box_16;
            this.m_printBoxesChk.Location = new System.Drawing.Point(133, 4);
            this.m_printBoxesChk.Name = "m_printBoxesChk";
            this.m_printBoxesChk.Size = new System.Drawing.Size(41, 26);
            this.m_printBoxesChk.TabIndex = 13;
            this.m_printBoxesChk.UseVisualStyleBackColor = true;

            // m_reassessBtn
            this.m_reassessBtn.Anchor = (System.Windows.Forms.AnchorStyles)(
                System.Windows.Forms.AnchorStyles.Top
                | System.Windows.Forms.AnchorStyles.Right);
            this.m_reassessBtn.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this.m_reassessBtn.Image = global::FenreRio.Icons.ic_part_assessment_16;
            this.m_reassessBtn.Location = new System.Drawing.Point(257, 5);
            this.m_reassessBtn.Name = "m_reassessBtn";
            this.m_reassessBtn.Size = new System.Drawing.Size(23, 23);
            this.m_reassessBtn.TabIndex = 12;
            this.m_reassessBtn.UseVisualStyleBackColor = true;

            // m_filterColumnBtn
            this.m_filterColumnBtn.Anchor = (System.Windows.Forms.AnchorStyles)(
                System.Windows.Forms.AnchorStyles.Top
                | System.Windows.Forms.AnchorStyles.Right);
            this.m_filterColumnBtn.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this.m_filterColumnBtn.Image = global::FenreRio.Icons.ic_pannel_filter;
            this.m_filterColumnBtn.Location = new System.Drawing.Point(299, 5);
            this.m_filterColumnBtn.Name = "m_filterColumnBtn";
            this.m_filterColumnBtn.Size = new System.Drawing.Size(23, 23);
            this.m_filterColumnBtn.TabIndex = 11;
            this.m_filterColumnBtn.UseVisualStyleBackColor = true;

            // m_showMasterBtn
            this.m_showMasterBtn.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this.m_showMasterBtn.Image = global::FenreRio.Icons.ic_master_show_16;
            this.m_showMasterBtn.Location = new System.Drawing.Point(65, 5);
            this.m_showMasterBtn.Name = "m_showMasterBtn";
            this.m_showMasterBtn.Size = new System.Drawing.Size(23, 23);
            this.m_showMasterBtn.TabIndex = 10;
            this.m_showMasterBtn.UseVisualStyleBackColor = true;

            // m_generatingLineChk
            this.m_generatingLineChk.Image = global::FenreRio.Icons.ic_part_edit_selective_16;
            this.m_generatingLineChk.Location = new System.Drawing.Point(92, 4);
            this.m_generatingLineChk.Name = "m_generatingLineChk";
            this.m_generatingLineChk.Size = new System.Drawing.Size(41, 26);
            this.m_generatingLineChk.TabIndex = 9;
            this.m_generatingLineChk.UseVisualStyleBackColor = true;

            // m_newPartBtn
            this.m_newPartBtn.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this.m_newPartBtn.Image = global::FenreRio.Icons.ic_pannel_new;
            this.m_newPartBtn.Location = new System.Drawing.Point(2, 5);
            this.m_newPartBtn.Name = "m_newPartBtn";
            this.m_newPartBtn.Size = new System.Drawing.Size(23, 23);
            this.m_newPartBtn.TabIndex = 7;
            this.m_newPartBtn.UseVisualStyleBackColor = true;

            // m_toggleViewBtn
            this.m_toggleViewBtn.Anchor = (System.Windows.Forms.AnchorStyles)(
                System.Windows.Forms.AnchorStyles.Top
                | System.Windows.Forms.AnchorStyles.Right);
            this.m_toggleViewBtn.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this.m_toggleViewBtn.Image = global::FenreRio.Icons.ic_pannel_view_mode_mosaic;
            this.m_toggleViewBtn.Location = new System.Drawing.Point(320, 5);
            this.m_toggleViewBtn.Name = "m_toggleViewBtn";
            this.m_toggleViewBtn.Size = new System.Drawing.Size(23, 23);
            this.m_toggleViewBtn.TabIndex = 5;
            this.m_toggleViewBtn.UseVisualStyleBackColor = true;

            // m_upBtn
            this.m_upBtn.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this.m_upBtn.Image = global::FenreRio.Icons.ic_pannel_bring_forward;
            this.m_upBtn.Location = new System.Drawing.Point(44, 5);
            this.m_upBtn.Name = "m_upBtn";
            this.m_upBtn.Size = new System.Drawing.Size(23, 23);
            this.m_upBtn.TabIndex = 3;
            this.m_upBtn.UseVisualStyleBackColor = true;

            // m_downBtn
            this.m_downBtn.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this.m_downBtn.Image = global::FenreRio.Icons.ic_pannel_bring_backward;
            this.m_downBtn.Location = new System.Drawing.Point(23, 5);
            this.m_downBtn.Name = "m_downBtn";
            this.m_downBtn.Size = new System.Drawing.Size(23, 23);
            this.m_downBtn.TabIndex = 2;
            this.m_downBtn.UseVisualStyleBackColor = true;

            // m_deletePartBtn
            this.m_deletePartBtn.Anchor = (System.Windows.Forms.AnchorStyles)(
                System.Windows.Forms.AnchorStyles.Top
                | System.Windows.Forms.AnchorStyles.Right);
            this.m_deletePartBtn.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this.m_deletePartBtn.Image = global::FenreRio.Icons.ic_pannel_delet;
            this.m_deletePartBtn.Location = new System.Drawing.Point(278, 5);
            this.m_deletePartBtn.Name = "m_deletePartBtn";
            this.m_deletePartBtn.Size = new System.Drawing.Size(23, 23);
            this.m_deletePartBtn.TabIndex = 1;
            this.m_deletePartBtn.UseVisualStyleBackColor = true;

            // m_findBtn
            this.m_findBtn.Anchor = (System.Windows.Forms.AnchorStyles)(
                System.Windows.Forms.AnchorStyles.Top
                | System.Windows.Forms.AnchorStyles.Right);
            this.m_findBtn.FlatAppearance.BorderColor = System.Drawing.SystemColors.Control;
            this.m_findBtn.Image = global::FenreRio.Icons.ic_find_16;
            this.m_findBtn.Location = new System.Drawing.Point(215, 5);
            this.m_findBtn.Name = "m_findBtn";
            this.m_findBtn.Size = new System.Drawing.Size(23, 23);
            this.m_findBtn.TabIndex = 15;
            this.m_findBtn.UseVisualStyleBackColor = true;

            // PartPanel (UserControl)
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.m_findBtn);
            this.Controls.Add(this.m_selectAllBtn);
            this.Controls.Add(this.m_printBoxesChk);
            this.Controls.Add(this.m_reassessBtn);
            this.Controls.Add(this.m_filterColumnBtn);
            this.Controls.Add(this.m_showMasterBtn);
            this.Controls.Add(this.m_generatingLineChk);
            this.Controls.Add(this.m_newPartBtn);
            this.Controls.Add(this.m_toggleViewBtn);
            this.Controls.Add(this.m_upBtn);
            this.Controls.Add(this.m_downBtn);
            this.Controls.Add(this.m_deletePartBtn);
            this.Controls.Add(this.m_partListView);
            this.Name = "PartPanel";
            this.Size = new System.Drawing.Size(346, 514);
            this.ResumeLayout(false);
        }
    }
}
