namespace FenreRio.UX;

partial class ExportWarningDialog
{
  /// <summary>
  /// Required designer variable.
  /// </summary>
  private System.ComponentModel.IContainer components = null;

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

  #region Windows Form Designer generated code
  /// <summary>
  /// This method is required for Windows Forms designer support.
  /// Do not change the content of this method with the code editor.
  /// </summary>
  private void InitializeComponent()
  {
      this.m_msgLbl = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // m_msgLbl
      // 
      this.m_msgLbl.AutoEllipsis = true;
      this.m_msgLbl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.m_msgLbl.Dock = System.Windows.Forms.DockStyle.Fill;
      this.m_msgLbl.Location = new System.Drawing.Point(0, 0);
      this.m_msgLbl.Name = "m_msgLbl";
      this.m_msgLbl.Padding = new System.Windows.Forms.Padding(5);
      this.m_msgLbl.Size = new System.Drawing.Size(236, 108);
      this.m_msgLbl.TabIndex = 0;
      this.m_msgLbl.Text = "label1";
      // 
      // ExportWarningDialog
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.AutoSize = true;
      this.BackColor = System.Drawing.SystemColors.Window;
      this.ClientSize = new System.Drawing.Size(236, 108);
      this.Controls.Add(this.m_msgLbl);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
      this.Name = "ExportWarningDialog";
      this.Text = "ExportWarningDialog";
      this.ResumeLayout(false);

  }
  #endregion
  private System.Windows.Forms.Label m_msgLbl;
}
